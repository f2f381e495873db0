/*
 * Holds a spline as a list of knots tied to an XmlGeomFile. Each knot has an integer type, a
 * point, and in and out vectors. Dispose releases nothing.
 */
using System;
using System.Collections.Generic;


using SlimDX;

namespace ObjFile
{
	public class XmlSplineData : IDisposable
	{
		internal XmlGeomFile xmlFile;
		internal List<XmlSplineDataKnot> knots = new List<XmlSplineDataKnot>();
		
		public XmlSplineData(XmlGeomFile xmGeomFile){
			xmlFile = xmGeomFile;
		}
		
		public class XmlSplineDataKnot {
			public int type;
			public Vector3 point;
			public Vector3 pIn;
			public Vector3 pOut;

			public XmlSplineDataKnot(){
				
			}
		}
		
		#region dispose
		public void Dispose()
		{
		}
		#endregion dispose
	}
}
