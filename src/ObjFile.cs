/*
 * Loads an OBJ text file into one ObjMeshData per "g " group and builds a single Direct3D 9 mesh
 * from all of the groups. A load happens when the File pin changes to an existing file, when the
 * Load bang fires, or from CreateMesh when nothing has been loaded yet. LoadObj gathers v, vt and
 * vn lines, then on each "g " line reads that group's faces up to a "#" line, with "s " lines
 * splitting the faces into attribute ranges. CreateMesh then joins all groups into one vertex
 * buffer and one index buffer, shifting each group's indices and ranges past the groups before it.
 */
#region usings
using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using SlimDX.Direct3D9;
using VVVV.PluginInterfaces.V2;
using VVVV.PluginInterfaces.V2.EX9;

using SlimDX;
using System.IO;
#endregion usings

namespace ObjFile
{
	#region PluginInfo
	[PluginInfo(Name = "ObjFile",
	            Category = "EX9.Geometry",
	            Shortcut = "",
	            Author = "Sample Author",
	            Help = "",
	            AutoEvaluate = true,
	            Version = "0.1a")]
	#endregion PluginInfo
	public class ObjFile : DXMeshOutPluginBase, IPluginEvaluate, IDisposable
	{
		#region fields & pins
		
		
		private IPluginHost2 plHost;
		
		// INPUTS
		Pin<string> inFileName;
		
		[Input("Load", IsSingle = true, IsBang=true)]
		ISpread<bool> inLoad;
		
		/// <summary>
		/// The last file name accepted from the pin. LoadObj and the Load bang read this field
		/// rather than the pin.
		/// </summary>
		string fileName = "";
		
		/// <summary>
		/// One entry per "g " group in file order. CreateMesh lays the groups out in this same
		/// order.
		/// </summary>
		List<ObjMeshData> objMeshDataList = new List<ObjMeshData>();
		
		#endregion fields & pins

		[ImportingConstructor()]
		public ObjFile(IPluginHost2 pluginHost, [Input("File", StringType=StringType.Filename, FileMask=@"*.obj|*.obj|*.bin|*.bin")] Pin<string> inFileNamePin)
			: base(pluginHost)
		{
			this.plHost = pluginHost;
			this.inFileName = inFileNamePin;			
			
			// A file change is handled here rather than in Evaluate, so a load happens once per
			// change of the name, not once per frame.
			inFileName.Updated += inFileName_Updated;
		}
		
		#region dispose
		//called when the node is deleted - last chance to dispose things
		public void Dispose()
		{
		}
		#endregion dispose
		
		#region evaluate
		public void Evaluate(int SpreadMax)
		{
			// The bang reloads whatever fileName currently holds, so the same file can be read
			// again after it changes on disk.
			if (inLoad[0])
			{
				//load from the file
				LoadObj();
			}
		}
		#endregion evaluate
		

		

		
		#region LoadOBJ
		/// <summary>
		/// Convert.ToSingle parses with the current culture, so "." is swapped for that culture's
		/// decimal separator first. For example, "1.5" becomes "1,5" where the separator is a
		/// comma.
		/// </summary>
		private float StringToSingle(string val)
		{
			
			return Convert.ToSingle(val.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator));
		}

        private void LoadObj()
        {
            // A missing file keeps the previous data; clearing first keeps repeated loads from
            // appending duplicate groups.
            if (!File.Exists(fileName)) return;
            objMeshDataList.Clear();

            using FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            using BinaryReader bReader = new BinaryReader(fileStream, System.Text.Encoding.ASCII);

			
			List<Vector3> vertices = new List<Vector3>();
			List<Vector2> uvs      = new List<Vector2>();
			List<Vector3> normals  = new List<Vector3>();
			

			// These count the v, vt and vn lines used by earlier groups. OBJ face indices count
			// across the whole file, so subtracting these totals makes them local to the group
			// being built.
			int totalVertices = 0;
			int totalUvs = 0;
			int totalNrms = 0;


            // The whole file is read as ASCII and split on '\n' into lines.
            string fileData = new string(bReader.ReadChars(Convert.ToInt32(fileStream.Length)));
			string[] split = fileData.Split('\n');


			for (int i=0; i<split.Length; i++)
			{
				string data = split[i].TrimStart('\r');
				
				// Vertex, normal and UV lines are only collected here, outside a group. A group
				// therefore uses only the data that came before its "g " line and after the
				// previous group.
				if (data.StartsWith("v "))
				{
					string data2 = data.Substring(2).TrimStart(' ');
					string[] sp = data2.Split(' ');
					Vector3 v = new Vector3(StringToSingle(sp[0]), StringToSingle(sp[1]), StringToSingle(sp[2]));
					vertices.Add(v);
				}
				else if (data.StartsWith("vn "))
				{
					string data2 = data.Substring(2).TrimStart(' ');
					string[] sp = data2.Split(' ');
					Vector3 n = new Vector3(StringToSingle(sp[0]), StringToSingle(sp[1]), StringToSingle(sp[2]));
					normals.Add(n);
				}
				else if (data.StartsWith("vt "))
				{
					string data2 = data.Substring(2).TrimStart(' ');
					string[] sp = data2.Split(' ');
					Vector2 u = new Vector2(StringToSingle(sp[0]), StringToSingle(sp[1]));
					uvs.Add(u);
				}
				
				
				
				//new obj start
				else if (data.StartsWith("g "))
				{
					// Starts a group. The inner do-loop below reads only "s " and "f " lines, up
					// to a line beginning with "#".
					ObjMeshData objMeshData = new ObjMeshData();
					
					string data2 = "";
					
					
					int faceCount = 0;
					int rangeFaceStart = 0;
					
					
					//all sizes
					int size = vertices.Count;
					// This records which list (0 for v, 1 for vt, 2 for vn) has the most entries.
					// That list's '/' field decides the output slot for each face corner. Only a
					// strictly larger count wins a tie, so equal v and vt counts keep 0.
					int largestList = 0;
					
					if (uvs.Count > size)
					{
						size = uvs.Count;
						largestList = 1;
					}
					
					if (normals.Count > size)
					{
						size = normals.Count;
						largestList = 2;
					}
					// A snapshot of the offsets at the start of the group, indexed by largestList
					// in the same 0, 1, 2 order.
					int[] totals = { totalVertices, totalUvs, totalNrms };
					
					
					// There is one zeroed slot per entry of the largest list, so faces can fill
					// the slots by index in any order. A slot that no face refers to stays zero.
					for (int c=0; c<size; c++)
					{
						objMeshData.vertices.Add(new Vector3());
						objMeshData.texc.Add(new Vector2());
						objMeshData.normals.Add(new Vector3());
					}
					
					do
					{
						// Advances the outer loop index too, so the outer for resumes on the line
						// after the "#" terminator, or ends with the file's last line.
						i++;
						data2 = split[i].TrimStart('\n');
						
						
						//smooth
						if (data2.StartsWith("s "))
						{
							
							// A new "s " line closes the range of faces gathered since the
							// previous one; nothing is emitted when no face came between them.
							if(faceCount>rangeFaceStart)
							{
								AttributeRange attrRange = new AttributeRange();
					
								attrRange.FaceCount    = faceCount-rangeFaceStart;
								attrRange.FaceStart    = rangeFaceStart;
								attrRange.VertexCount  = attrRange.FaceCount*3;
								// VertexStart is the first index of the range's first face, e.g.
								// rangeFaceStart 4 reads indices[12].
								attrRange.VertexStart  = objMeshData.indices[rangeFaceStart*3];
								objMeshData.attrTable.Add(attrRange);
							}
							//smoothstart
							rangeFaceStart = faceCount;
						}
						else if (data2.StartsWith("f "))
						{
							data2 = data2.Substring(2);
							
							string[] sp = data2.Split(' ');
							string[] tris1 = sp[0].Split('/');
							string[] tris2 = sp[1].Split('/');
							string[] tris3 = sp[2].Split('/');
							
							

							
							// OBJ indices are 1-based, hence the -1; the totals shift them into
							// this group's local range. Each corner's index is the slot it is
							// written to below: the '/' field of the largest list (v/vt/vn).
							objMeshData.indices.Add(Convert.ToInt32(tris1[largestList]) - 1 - totals[largestList]);
							objMeshData.indices.Add(Convert.ToInt32(tris2[largestList]) - 1 - totals[largestList]);
							objMeshData.indices.Add(Convert.ToInt32(tris3[largestList]) - 1 - totals[largestList]);
							
							// For each corner, the position, UV and normal are copied into the
							// slot chosen by the largest list. Example: with 8 v, 12 vt and 6 vn
							// entries, largestList is 1, and the corner "3/5/2" fills slot 4 with
							// vertices[2], uvs[4] and normals[1].
							switch (largestList)
							{
								case 0:
									objMeshData.vertices[Convert.ToInt32(tris1[0]) - 1 - totalVertices] = vertices[Convert.ToInt32(tris1[0]) - 1 - totalVertices];
									objMeshData.vertices[Convert.ToInt32(tris2[0]) - 1 - totalVertices] = vertices[Convert.ToInt32(tris2[0]) - 1 - totalVertices];
									objMeshData.vertices[Convert.ToInt32(tris3[0]) - 1 - totalVertices] = vertices[Convert.ToInt32(tris3[0]) - 1 - totalVertices];
									
									objMeshData.texc[Convert.ToInt32(tris1[0]) - 1 - totalVertices] = uvs[Convert.ToInt32(tris1[1]) - 1 - totalUvs];
									objMeshData.texc[Convert.ToInt32(tris2[0]) - 1 - totalVertices] = uvs[Convert.ToInt32(tris2[1]) - 1 - totalUvs];
									objMeshData.texc[Convert.ToInt32(tris3[0]) - 1 - totalVertices] = uvs[Convert.ToInt32(tris3[1]) - 1 - totalUvs];
									
									objMeshData.normals[Convert.ToInt32(tris1[0]) - 1 - totalVertices] = normals[Convert.ToInt32(tris1[2]) - 1 - totalNrms];
									objMeshData.normals[Convert.ToInt32(tris2[0]) - 1 - totalVertices] = normals[Convert.ToInt32(tris2[2]) - 1 - totalNrms];
									objMeshData.normals[Convert.ToInt32(tris3[0]) - 1 - totalVertices] = normals[Convert.ToInt32(tris3[2]) - 1 - totalNrms];
									break;
									
								case 1:
									objMeshData.vertices[Convert.ToInt32(tris1[1]) - 1 - totalUvs] = vertices[Convert.ToInt32(tris1[0]) - 1 - totalVertices];
									objMeshData.vertices[Convert.ToInt32(tris2[1]) - 1 - totalUvs] = vertices[Convert.ToInt32(tris2[0]) - 1 - totalVertices];
									objMeshData.vertices[Convert.ToInt32(tris3[1]) - 1 - totalUvs] = vertices[Convert.ToInt32(tris3[0]) - 1 - totalVertices];
									
									objMeshData.texc[Convert.ToInt32(tris1[1]) - 1 - totalUvs] = uvs[Convert.ToInt32(tris1[1]) - 1 - totalUvs];
									objMeshData.texc[Convert.ToInt32(tris2[1]) - 1 - totalUvs] = uvs[Convert.ToInt32(tris2[1]) - 1 - totalUvs];
									objMeshData.texc[Convert.ToInt32(tris3[1]) - 1 - totalUvs] = uvs[Convert.ToInt32(tris3[1]) - 1 - totalUvs];
									
									objMeshData.normals[Convert.ToInt32(tris1[1]) - 1 - totalUvs] = normals[Convert.ToInt32(tris1[2]) - 1 - totalNrms];
									objMeshData.normals[Convert.ToInt32(tris2[1]) - 1 - totalUvs] = normals[Convert.ToInt32(tris2[2]) - 1 - totalNrms];
									objMeshData.normals[Convert.ToInt32(tris3[1]) - 1 - totalUvs] = normals[Convert.ToInt32(tris3[2]) - 1 - totalNrms];
									break;
									
								case 2:
									objMeshData.vertices[Convert.ToInt32(tris1[2]) - 1 - totalNrms] = vertices[Convert.ToInt32(tris1[0]) - 1 - totalVertices];
									objMeshData.vertices[Convert.ToInt32(tris2[2]) - 1 - totalNrms] = vertices[Convert.ToInt32(tris2[0]) - 1 - totalVertices];
									objMeshData.vertices[Convert.ToInt32(tris3[2]) - 1 - totalNrms] = vertices[Convert.ToInt32(tris3[0]) - 1 - totalVertices];
									
									objMeshData.texc[Convert.ToInt32(tris1[2]) - 1 - totalNrms] = uvs[Convert.ToInt32(tris1[1]) - 1 - totalUvs];
									objMeshData.texc[Convert.ToInt32(tris2[2]) - 1 - totalNrms] = uvs[Convert.ToInt32(tris2[1]) - 1 - totalUvs];
									objMeshData.texc[Convert.ToInt32(tris3[2]) - 1 - totalNrms] = uvs[Convert.ToInt32(tris3[1]) - 1 - totalUvs];
									
									objMeshData.normals[Convert.ToInt32(tris1[2]) - 1 - totalNrms] = normals[Convert.ToInt32(tris1[2]) - 1 - totalNrms];
									objMeshData.normals[Convert.ToInt32(tris2[2]) - 1 - totalNrms] = normals[Convert.ToInt32(tris2[2]) - 1 - totalNrms];
									objMeshData.normals[Convert.ToInt32(tris3[2]) - 1 - totalNrms] = normals[Convert.ToInt32(tris3[2]) - 1 - totalNrms];
									break;
							}
							// The face count drives both the attribute ranges and the FaceStart
							// values. Only the first three corners of an "f " line are read, so
							// each face adds exactly three indices.
							faceCount++;
						}
					}
					while (!data2.StartsWith("#") && i < split.Length-1);
					
					// Closes the last range, from the final "s " line (or the group's start) to
					// the group's end. Without this, faces after the last "s " would have no
					// range.
					if (rangeFaceStart<faceCount)
					{
						AttributeRange attrRange = new AttributeRange();
					
						attrRange.FaceCount    = faceCount-rangeFaceStart;
						attrRange.FaceStart    = rangeFaceStart;
						attrRange.VertexCount  = attrRange.FaceCount*3;
						attrRange.VertexStart  = objMeshData.indices[rangeFaceStart*3];
						objMeshData.attrTable.Add(attrRange);
					}
					
					
					// This adds up the lines this group used before the lists are cleared, so the
					// next group's file-global indices map back to zero.
					totalVertices += vertices.Count;
					totalNrms += normals.Count;
					
					totalUvs += uvs.Count;
					
					vertices.Clear();
					normals.Clear();
					uvs.Clear();
					
					objMeshDataList.Add(objMeshData);
				}

			}
			
			

			
			Reinitialize();

        }


		
		#endregion  LoadOBJ
		
		#region input updated
		void inFileName_Updated(object sender, EventArgs args)
		{
			if (inFileName[0] != fileName)
				{
					fileName = inFileName[0];
					if (File.Exists(fileName))
				{
					LoadObj();
				}
			}
		}
		#endregion input updated

		#region mesh & texture
		//called once on plugin start when device is available
		//implement the create resources method of the IPluginDXMesh
		protected override Mesh CreateMesh(Device device)
		{
			// Each vertex takes 32 bytes: the position at 0, the normal at 12 and the texture
			// coordinate at 24. The write order in the vertex loop must match this layout.
			VertexElement[] VertexElements = new[]
					{
							new VertexElement ( 0,  0, DeclarationType.Float3 , DeclarationMethod.Default, DeclarationUsage.Position,  0 ),
							new VertexElement ( 0, 12, DeclarationType.Float3, DeclarationMethod.Default,  DeclarationUsage.Normal,    0 ),
							new VertexElement ( 0, 24, DeclarationType.Float2 , DeclarationMethod.Default, DeclarationUsage.TextureCoordinate,  0 ),
							VertexElement.VertexDeclarationEnd
					};
			
			
			// Loads lazily if nothing has been loaded yet, e.g. a file name set before a device
			// existed; with no file the mesh is empty.
			if (objMeshDataList.Count==0) {
				LoadObj();
			}
			
			
			//get sizes
			int totalverts = 0;
			int totaltrigs = 0;
			int totalattrs = 0;
			
			// Each group contributes its slot count as vertices, one triangle per three indices,
			// and its ranges to the shared attribute table.
			foreach (ObjMeshData objMeshData in objMeshDataList)
			{
				totalverts += objMeshData.vertices.Count;
				totaltrigs += objMeshData.indices.Count/3;
				
				totalattrs += objMeshData.attrTable.Count;
			}
			
			
			
			#region create the mesh
			//create resources
			var mesh = new Mesh(device, totaltrigs, totalverts, MeshFlags.Managed | MeshFlags.Use32Bit, VertexElements);
			var vertexStream = mesh.LockVertexBuffer(LockFlags.Discard);
			var indexStream = mesh.LockIndexBuffer(LockFlags.Discard);
				
				
				// These running offsets hold the vertices and faces already written by earlier
				// groups.
				int thisVertexStart = 0;
				int thisFaceStart   = 0;
				
				
				AttributeRange[] attrs = new AttributeRange[totalattrs];
				
				int k = 0;
				
				foreach (ObjMeshData objMeshData in objMeshDataList)
				{
					
					for (int i=0; i<objMeshData.attrTable.Count; i++)
					{
						AttributeRange attrOld = objMeshData.attrTable[i];
						
						AttributeRange attr = new AttributeRange();
						

						attr.FaceCount = attrOld.FaceCount;
						// The ranges are shifted into the combined buffers. Example: if the first
						// group had 10 faces and 24 vertices, a second-group range with FaceStart
						// 0 and VertexStart 5 becomes 10 and 29.
						attr.FaceStart = attrOld.FaceStart + thisFaceStart;
						attr.VertexCount = attrOld.VertexCount;
						attr.VertexStart = attrOld.VertexStart + thisVertexStart;
						
						attrs[k] = attr;
						k++;
					}
					

                    
                    
                    for (int i=0; i<objMeshData.vertices.Count; i++) {
                    	vertexStream.Write(objMeshData.vertices[i]);
                    	vertexStream.Write(objMeshData.normals[i]);
                    	vertexStream.Write(objMeshData.texc[i]);
                    }
                    
                    
                    
                    for (int i=0; i<objMeshData.indices.Count; i++) {
                    	// Indices are local to their group, so each is shifted by the vertices
                    	// written before it.
                    	indexStream.Write(objMeshData.indices[i] + thisVertexStart);
                    }
                    
                    
                    
                    thisVertexStart += objMeshData.vertices.Count;
                    
                    thisFaceStart += objMeshData.indices.Count/3;
				}
				

				

				// Both buffers are unlocked before SetAttributeTable is applied to the finished
				// mesh.
				mesh.UnlockIndexBuffer();
				mesh.UnlockVertexBuffer();
				mesh.SetAttributeTable(attrs);

			#endregion create the mesh
			
			
			
			return mesh;
		}

		//This methods is only called when an input pin changed, e.g vertexcount or billboarding
		//implement the update resource method of the IPluginDXMesh
		protected override void UpdateMesh(Mesh mesh)
		{
		}
		#endregion mesh & texture
	}
}
