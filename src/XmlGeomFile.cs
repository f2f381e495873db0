/*
 * Loads an XML scene file and turns it into one DirectX mesh plus a list of splines. Loading
 * starts at the root "sc" element and walks every "chs" child recursively. Mesh objects become
 * ObjMeshData entries, and spline objects become XmlSplineData entries that are published on the
 * output pin one slice per spline. CreateMesh then packs all mesh entries into a single mesh,
 * shifting indices and attribute ranges as it goes. Packing empties the mesh list, so CreateMesh
 * loads the file again when the list is found empty.
 */
using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;
using VVVV.PluginInterfaces.V2.EX9;

using SlimDX;
using SlimDX.Direct3D9;

namespace ObjFile
{
	/// <summary>
	/// Per-object mesh data. vertices, normals and texc are parallel lists filled together, so slot
	/// i of each belongs to vertex i. The indices and attribute ranges are local to this object and
	/// are offset only when merged.
	/// </summary>
	public class ObjMeshData
	{
		public List<Vector3> vertices = new List<Vector3>();
		public List<Vector2> texc = new List<Vector2>();
		public List<Vector3> normals = new List<Vector3>();
		public List<int> indices = new List<int>();
		
		public List<Vector3> indNormals = new List<Vector3>();
		
		public List<AttributeRange> attrTable = new List<AttributeRange>();
	}
	
	#region PluginInfo
	[PluginInfo(Name = "XmlGeomFile", Category = "EX9.Geometry", Shortcut = "", Author = "Allalix Dalratro", Help = "", AutoEvaluate = true)]
	#endregion PluginInfo
	public class XmlGeomFile: DXMeshOutPluginBase, IPluginEvaluate
	{
		private IPluginHost2 plHost;

		#region fields & pins
		
		private Pin<string> inFileName;
		
		/// <summary>
		/// Filled by LoadXml with one slice for each loaded spline.
		/// </summary>
		[Output("XmlSplineData", Visibility = PinVisibility.OnlyInspector)]
		private ISpread<XmlSplineData> xmlSplineDataOut;

		[Input("Reload", IsBang=true, IsSingle=true)]
		private Pin<bool> inReload;

		string fileName = "";

		/// <summary>
		/// Filled by LoadMesh and consumed by CreateDXMesh, which leaves it empty.
		/// </summary>
		List<ObjMeshData> objMeshDataList = new List<ObjMeshData>();
		
		internal List<XmlSplineData> splineDataList = new List<XmlSplineData>();
		
		#endregion fields & pins

		[ImportingConstructor()]
		public XmlGeomFile(IPluginHost2 pluginHost, [Input("File", FileMask = "*.xml|*.xml", StringType = StringType.Filename)] Pin<string> inFileNamePin): base(pluginHost)
		{
			//assign host
			plHost = pluginHost;
			inFileName = inFileNamePin;
			inFileName.Updated += inFileName_Updated;
		}

		//the dispose
		public void Dispose()
		{
		}
		
		/// <summary>
		/// Returns null when nothing is loaded. Otherwise it merges every ObjMeshData into one
		/// 32-bit-indexed mesh and removes each entry as it is written.
		/// </summary>
		Mesh CreateDXMesh(Device dev)
		{
			
			Mesh msh;
			if (objMeshDataList.Count == 0) return null;
			
			int nF = 0, nv = 0;
			int i;
			
			// Interleaved 32-byte vertex: position at byte 0, normal at byte 12, texture
			// coordinate at byte 24. This matches the order of the three writes per vertex below.
			VertexElement[] vertexElements = new[] { 
				new VertexElement(0, 0 * 4, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0),
				new VertexElement(0, 3 * 4, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Normal, 0),
				new VertexElement(0, 6 * 4, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0),
				VertexElement.VertexDeclarationEnd
			};
			
			// Sizes the mesh from the totals, e.g. 9 indices and 6 vertices in each of two objects
			// give 6 faces and 12 vertices.
			for (i=0; i < objMeshDataList.Count; i++)
			{
				nF += objMeshDataList[i].indices.Count / 3;
				nv += objMeshDataList[i].vertices.Count;
			}
      
			msh = new Mesh(dev, nF, nv, MeshFlags.Use32Bit | MeshFlags.Managed, vertexElements);
			
			DataStream vb = msh.LockVertexBuffer(LockFlags.Discard);
			DataStream ib = msh.LockIndexBuffer(LockFlags.Discard);
			
			int vOffs = 0, fOffs = 0;
			
			List<AttributeRange> attrTable = new List<AttributeRange>();

			while (objMeshDataList.Count > 0)
			{
				ObjMeshData ms = objMeshDataList[0];
				int vn = ms.vertices.Count;
				
				for (i = 0; i < vn; i++)
				{
					vb.Write(ms.vertices[i]);
					vb.Write(ms.normals[i]);
					vb.Write(ms.texc[i]);
				}
				
				for (i = 0; i < ms.indices.Count; i++)
				{
					// Indices are local to their object, so each one is shifted by the number of
					// vertices already written. With a first object of 6 vertices, the second
					// object's index 0 becomes 6.
					ib.Write(ms.indices[i] + vOffs);
				}
				
				// Attribute ranges are shifted the same way: faces by the faces written so far,
				// vertices by the vertices written so far.
				foreach(AttributeRange ar in ms.attrTable)
				{
					AttributeRange newar = new AttributeRange();
				  newar.FaceCount = ar.FaceCount;
					newar.FaceStart = ar.FaceStart + fOffs;
					newar.VertexCount = ar.VertexCount;
					newar.VertexStart = ar.VertexStart + vOffs;
					attrTable.Add(newar);
				}
				
				vOffs += ms.vertices.Count;
				fOffs += ms.indices.Count / 3;
				
				objMeshDataList.RemoveAt(0); // remove used meshdata
			}
			
			msh.UnlockIndexBuffer();
			msh.UnlockVertexBuffer();
			
			msh.SetAttributeTable(attrTable.ToArray());
			
			return msh;
		}
		
		/// <summary>
		/// Turns every "." into the current culture's decimal separator before parsing with that
		/// culture. For example, "1.5" becomes "1,5" where the separator is a comma.
		/// </summary>
		float StringToSingle (string val)
		{
			return Convert.ToSingle(val.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator));
		}
		
		Vector3 GetVector3FromXmlElement(XmlElement vEl)
		{
			return new Vector3(StringToSingle(vEl.GetAttribute("x")), StringToSingle(vEl.GetAttribute("y")), StringToSingle(vEl.GetAttribute("z")));
		}

		Vector2 GetVector2UVFromXmlElement(XmlElement vEl)
		{
			return new Vector2(StringToSingle(vEl.GetAttribute("u")), StringToSingle(vEl.GetAttribute("v")));
		}
		
		/// <summary>
		/// Reads each "verts" child's p, n and uv elements into the parallel lists. It then reads
		/// plain triangles from "inds" and the grouped faces from each "smgs" entry. All of these
		/// are appended to one index list, with attribute ranges that describe where each part
		/// lies.
		/// </summary>
		void LoadMesh(XmlElement meshEl)
		{
			ObjMeshData mshD = new ObjMeshData();
			
			XmlElement vertsEl = meshEl["verts"];
			
			foreach(XmlElement vEl in vertsEl.ChildNodes)
			{
				Vector3 vp = GetVector3FromXmlElement(vEl["p"]);
				Vector3 vn = GetVector3FromXmlElement(vEl["n"]);
				Vector2 vuv = GetVector2UVFromXmlElement(vEl["uv"]);
				mshD.vertices.Add(vp);
				mshD.normals.Add(vn);
				mshD.texc.Add(vuv);
			}
			
			int vOffs = 0, fOffs = 0;
			
			XmlElement indsEl = meshEl["inds"];
			// The "c" attribute only gates the read. The actual count comes from the children
			// found.
			int indCount = Convert.ToInt32(indsEl.GetAttribute("c"));
			if (indCount > 0)
			{
				foreach(XmlElement iEl in indsEl.ChildNodes)
				{
					mshD.indices.Add(Convert.ToInt32(iEl.GetAttribute("i")));
				}
				
				int objIndCount = mshD.indices.Count;
				
				if (objIndCount > 0)
				{
					int nF = objIndCount / 3;
					
					// Every plain triangle gets its own one-face range; vOffs and fOffs end past the
					// last triangle, e.g. 9 indices leave vOffs 9 and fOffs 3.
					for(int i = 0; i < nF; i++)
					{
						AttributeRange atrs = new AttributeRange();
						atrs.FaceCount = 1;
						atrs.FaceStart = i;
						atrs.VertexCount = 3;
						atrs.VertexStart = i*3;
						
						vOffs = i*3 + 3;
						fOffs = i + 1;
						
						mshD.attrTable.Add(atrs);
					}
				}
			}
			
			// Offsets stay 0 when there are no plain triangles, so the first group then starts at
			// face 0.
			XmlElement smgsEl = meshEl["smgs"];
			foreach(XmlElement smgEl in smgsEl.ChildNodes)
			{
				XmlElement indsEl2 = smgEl["inds"];
				foreach(XmlElement iEl in indsEl2.ChildNodes)
				{
					mshD.indices.Add(Convert.ToInt32(iEl.GetAttribute("i")));
				}
				
        // The group's faces are the indices added past the fOffs faces before it; the offsets then
        // move past the group.
        int nFaces = (mshD.indices.Count - fOffs * 3) / 3;
				// Example: after 3 plain triangles, fOffs is 3 and vOffs is 9. A group of 6
				// indices gives 2 faces with FaceStart 3, VertexStart 9 and VertexCount 6, leaving
				// the offsets at 15 and 5.
				AttributeRange atrs = new AttributeRange();
				atrs.FaceCount = nFaces;
				atrs.FaceStart = fOffs;
				atrs.VertexStart = vOffs;
				atrs.VertexCount = nFaces * 3;
				mshD.attrTable.Add(atrs);
				vOffs += nFaces * 3;
				fOffs += nFaces;
			}
			
			objMeshDataList.Add(mshD);
		}
		
		#region splines
		
		private void LoadSpline(XmlElement spEl)
		{
			XmlSplineData spLine = new XmlSplineData(this);
			
			XmlElement spKnots = spEl["knots"];
			foreach (XmlElement spKnot in spKnots.ChildNodes)
			{
				XmlSplineData.XmlSplineDataKnot xmDataKnot = new XmlSplineData.XmlSplineDataKnot();
				xmDataKnot.type = Convert.ToInt32(spKnot.GetAttribute("type"));
				xmDataKnot.point = GetVector3FromXmlElement(spKnot["p"]);
				xmDataKnot.pIn = GetVector3FromXmlElement(spKnot["in"]);
				xmDataKnot.pOut = GetVector3FromXmlElement(spKnot["out"]);
				spLine.knots.Add(xmDataKnot);
			}
			
			splineDataList.Add(spLine);
		}
		
		private void LoadSplines(XmlElement spObjEl)
		{
			XmlElement spls = spObjEl["splines"];
			int n = spls.ChildNodes.Count;
			for(int i = 0; i < n; i++)
			{
				XmlElement spEl = (XmlElement)spls.ChildNodes[i];
				LoadSpline(spEl);
			}
		}
		
		#endregion splines
		
		/// <summary>
		/// Loads an "obj" element by its type attribute and ignores the "sc" root or any other
		/// name. It then recurses into every child of "chs", so nesting depth in the file becomes
		/// recursion depth.
		/// </summary>
		void LoadObject(XmlElement objEl)
		{
			switch(objEl.Name)
			{
				case "obj":
					switch (objEl.GetAttribute("type"))
					{
						case "mesh":
							LoadMesh(objEl);
							break;
						case "spline":
							LoadSplines(objEl);
							break;
					}
					
					break;
				
				case "sc":
					break;
					
			}
			
			// Every visited element is expected to have a "chs" child, even an empty one.
			XmlElement chsEl = objEl["chs"];
			if (chsEl.ChildNodes.Count > 0)
			{
				foreach (XmlElement ch in chsEl.ChildNodes)
				{
					LoadObject(ch);
				}
			}
		}
		
		/// <summary>
		/// Stops early when the file is missing, keeping what was loaded before. Otherwise it
		/// clears both lists so a reload replaces data rather than adding to it.
		/// </summary>
		void LoadXml()
		{
			if (!File.Exists(fileName)) return;
			
			objMeshDataList.Clear();
			splineDataList.Clear();
			
			XmlDocument xDoc = new XmlDocument();
			xDoc.Load(fileName);
			
			XmlElement scEl = xDoc["sc"];
			
			LoadObject(scEl);
			
			// One output slice per spline, in file order.
			xmlSplineDataOut.SliceCount = splineDataList.Count;
			for (int i = 0; i < splineDataList.Count; i++)
			{
				xmlSplineDataOut[i] = splineDataList[i];
			}
			
			xmlSplineDataOut.SliceCount = splineDataList.Count;
			Reinitialize();
		}
		
		// pin events
		void xmlSplineDataOut_Connected(object sender, PinConnectionEventArgs args)
		{
		}
		
		void inFileName_Updated(object sender, EventArgs args)
		{
			// Only a changed name triggers a load. The name is stored even when the file does not
			// exist, so the same name is not retried here later.
			if (inFileName[0] != fileName)
			{
				fileName = inFileName[0];
				if (File.Exists(fileName))
				{
					LoadXml();
				}
			}
		}

		//called when data for any output pin is requested
		public void Evaluate(int SpreadMax)
		{
			// Reload is a bang, so it is cleared after loading.
			if (inReload[0])
			{
				LoadXml();
				inReload[0] = false;
			}
		}
		
		protected override Mesh CreateMesh(Device device)
		{
			// CreateDXMesh empties the list, so an empty list here means the file must be read
			// again.
			if (objMeshDataList.Count == 0)
				LoadXml();
			
			Mesh msh = CreateDXMesh(device);
			return msh;
		}

		protected override void UpdateMesh(Mesh mesh)
		{
		}
	}
}
