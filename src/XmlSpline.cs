/*
 * Reads one XmlSplineData from its input pin and, whenever that pin updates, writes the spline's
 * knot points, knot types and running lengths to three outputs of equal slice count. A null input
 * clears all three outputs. Evaluate does no work; all output is produced in the update handler.
 */
using System;
using System.ComponentModel.Composition;

using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;

using SlimDX;

namespace ObjFile
{
	#region PluginInfo
	[PluginInfo(Name = "XmlSpline", Category = "VVVVjs", Shortcut = "", Author = "Allalix Dalratro", Help = "", AutoEvaluate = true, Version = "")]
	#endregion PluginInfo
	public class XmlSpline: IPluginEvaluate, IDisposable
	{
		internal XmlGeomFile xmFile;
		
		private IPluginHost2 plHost;

		#region fields & pins
		
		private XmlSplineData xmSplineData;
		
		private Pin<XmlSplineData> xmlSplineDataIn;
		
		[Output("Points")]
		private ISpread<Vector3> pointsOut;
		
		[Output("PointTypes")]
		private ISpread<int> pointTypesOut;
		
		[Output("PointLengths")]
		private ISpread<float> lensOut;

		#endregion fields & pins

		[ImportingConstructor()]
		public XmlSpline(IPluginHost2 pluginHost, [Input("XmlGeometryFile", IsSingle = true)] Pin<XmlSplineData> xmlSplineDataPin)
		{
			//assign host
			plHost = pluginHost;
			xmlSplineDataIn = xmlSplineDataPin;
			xmlSplineDataIn.Updated += new PinUpdatedEventHandler(xmlGeomFileIn_Updated);
		}

		//the dispose
		public void Dispose()
		{
		}

		//called when data for any output pin is requested
		public void Evaluate(int SpreadMax)
		{
		}
		
		// pin events
		void xmlGeomFileIn_Updated(object sender, EventArgs args)
		{
			xmSplineData = xmlSplineDataIn[0];
			
			if (xmSplineData == null)
			{
				pointsOut.SliceCount = 0; lensOut.SliceCount = 0; pointTypesOut.SliceCount = 0;
			}
			else
			{
				pointsOut.SliceCount = xmSplineData.knots.Count;
				lensOut.SliceCount = xmSplineData.knots.Count;
				pointTypesOut.SliceCount = xmSplineData.knots.Count;
				
				Vector3 nextPnt = new Vector3(0.0f, 0.0f, 0.0f);
				
				float prevLen = 0.0f;
				for (int i = 0; i < xmSplineData.knots.Count; i ++)
				{
					XmlSplineData.XmlSplineDataKnot knot = xmSplineData.knots[i];
					pointsOut[i] = knot.point;
					pointTypesOut[i] = knot.type;
					
					// Each knot measures the distance to the next knot. The last knot measures to
					// itself, so it adds zero.
					if (i != (xmSplineData.knots.Count - 1))
					{
						nextPnt = xmSplineData.knots[i+1].point;
					}
					else
					{
						nextPnt = xmSplineData.knots[i].point;
					}
					
					float dX = nextPnt.X - knot.point.X;
					float dY = nextPnt.Y - knot.point.Y;
					float dZ = nextPnt.Z - knot.point.Z;
					
					float dKnLen = Convert.ToSingle(Math.Sqrt(dX*dX + dY*dY + dZ*dZ));
					
					// Running total that includes the segment after this knot. For points (0,0,0),
					// (3,4,0) and (3,4,12), the lengths are 5, 17 and 17.
					prevLen += dKnLen;
					lensOut[i] = prevLen;
				}
			}
		}
	}
}
