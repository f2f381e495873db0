/*
 * Loads OBJ text from temporary files into ObjFile and checks the vertex slots, 32-bit indices and
 * attribute ranges of the resulting mesh, including replacing the file and having no file.
 */
using SlimDX;
using VVVV.Hosting;
using Xunit;

namespace ObjFile.Tests
{
	public class ObjFileTests
	{
		/// <summary>
		/// Square has two smoothing groups of one face each and Triangle one; face indices are
		/// 1-based across the whole file, so Triangle's faces use positions 5 to 7 and normal 2.
		/// </summary>
		const string TwoGroups = "v 0.0 0.0 0.0\nv 1.0 0.0 0.0\nv 1.0 1.0 0.0\nv 0.0 1.0 0.0\nvn 0.0 0.0 1.0\n"
			+ "vt 0.0 0.0\nvt 1.0 0.0\nvt 1.0 1.0\nvt 0.0 1.0\ng Square\ns 1\nf 1/1/1 2/2/1 3/3/1\ns 2\nf 1/1/1 3/3/1 4/4/1\n# 2 faces\n"
			+ "v 0.0 0.0 1.0\nv 1.0 0.0 1.0\nv 0.5 1.0 1.0\nvn 0.0 1.0 0.0\nvt 0.0 0.0\nvt 1.0 0.0\nvt 0.5 1.0\n"
			+ "g Triangle\ns 1\nf 5/5/2 6/6/2 7/7/2\n# 1 faces\n";

		static PluginHost Load(string obj)
		{
			return Meshes.Load(typeof(ObjFile), ".obj", obj);
		}

		[Fact]
		public void LoadsEachGroupAndSmoothingGroupIntoOneMesh()
		{
			SlimDX.Direct3D9.Mesh mesh = Meshes.Get(Load(TwoGroups));

			var vertices = Meshes.Vertices(mesh);
			Assert.Equal(7, vertices.Length);
			Assert.Equal((new Vector3(1, 1, 0), new Vector3(0, 0, 1), new Vector2(1, 1)), vertices[2]);
			Assert.Equal((new Vector3(0.5f, 1, 1), new Vector3(0, 1, 0), new Vector2(0.5f, 1)), vertices[6]);
			Assert.Equal(new[] { 0, 1, 2, 0, 2, 3, 4, 5, 6 }, Meshes.Indices(mesh));
			// One range per smoothing group in file order, so faces 0, 1 and 2 each get their own
			// range.
			Assert.Equal(new[] { new[] { 0, 1, 0, 3 }, new[] { 1, 1, 0, 3 }, new[] { 2, 1, 4, 3 } }, Meshes.Ranges(mesh));
		}

		[Fact]
		public void MoreNormalsThanPositionsFillTheSlotOfTheNormalIndex()
		{
			// Four normals against three positions: vertex slots follow the normal index, so f
			// 1/1/2 lands in slot 1, slot 0 stays empty and the indices are 1, 2, 3.
			SlimDX.Direct3D9.Mesh mesh = Meshes.Get(Load("v 0.0 0.0 0.0\nv 1.0 0.0 0.0\nv 1.0 1.0 0.0\n"
				+ "vn 1.0 0.0 0.0\nvn 0.0 1.0 0.0\nvn 0.0 0.0 1.0\nvn 0.0 0.0 -1.0\nvt 0.1 0.1\nvt 0.2 0.2\nvt 0.3 0.3\n"
				+ "g Two\nf 1/1/2 2/2/3 3/3/4\n# 1 faces\n"));

			var vertices = Meshes.Vertices(mesh);
			Assert.Equal(4, vertices.Length);
			Assert.Equal(new[] { 1, 2, 3 }, Meshes.Indices(mesh));
			Assert.Equal((new Vector3(0, 0, 0), new Vector3(0, 1, 0), new Vector2(0.1f, 0.1f)), vertices[1]);
			Assert.Equal((new Vector3(1, 0, 0), new Vector3(0, 0, 1), new Vector2(0.2f, 0.2f)), vertices[2]);
			Assert.Equal((new Vector3(1, 1, 0), new Vector3(0, 0, -1), new Vector2(0.3f, 0.3f)), vertices[3]);
		}

		[Fact]
		public void MoreUvsThanPositionsIndexTheSlotsWrittenTo()
		{
			// Five uvs against three positions: slots follow the uv index, so f 1/3/1 lands in
			// slot 2; the second face reuses slot 2 for 1/3/1, giving 2, 3, 4, 0, 1, 2.
			SlimDX.Direct3D9.Mesh mesh = Meshes.Get(Load("v 0.0 0.0 0.0\nv 1.0 0.0 0.0\nv 1.0 1.0 0.0\nvn 0.0 0.0 1.0\n"
				+ "vt 0.1 0.1\nvt 0.2 0.2\nvt 0.3 0.3\nvt 0.4 0.4\nvt 0.5 0.5\n"
				+ "g Two\nf 1/3/1 2/4/1 3/5/1\nf 3/1/1 2/2/1 1/3/1\n# 2 faces\n"));

			var vertices = Meshes.Vertices(mesh);
			int[] indices = Meshes.Indices(mesh);
			Assert.Equal(new[] { 2, 3, 4, 0, 1, 2 }, indices);
			Assert.Equal((new Vector3(0, 0, 0), new Vector3(0, 0, 1), new Vector2(0.3f, 0.3f)), vertices[indices[0]]);
			Assert.Equal((new Vector3(1, 0, 0), new Vector3(0, 0, 1), new Vector2(0.4f, 0.4f)), vertices[indices[1]]);
			Assert.Equal((new Vector3(1, 1, 0), new Vector3(0, 0, 1), new Vector2(0.5f, 0.5f)), vertices[indices[2]]);
		}

		[Fact]
		public void LastGroupWithoutFacesLineEndsAtTheFilesEnd()
		{
			// Without the final # 1 faces line, Triangle's face must still be read up to the end
			// of the file.
			SlimDX.Direct3D9.Mesh mesh = Meshes.Get(Load(TwoGroups.Replace("# 1 faces\n", "")));

			Assert.Equal(new[] { 0, 1, 2, 0, 2, 3, 4, 5, 6 }, Meshes.Indices(mesh));
		}

		[Fact]
		public void NoFileGivesAnEmptyMeshOnLoadAndOnCreation()
		{
			// With no file set, the File pin keeps the single default slice every Pin starts with.
			PluginHost host = new PluginHost(typeof(ObjFile));
			Assert.Equal(0, Meshes.Get(host).FaceCount);

			host.Set("Load", true);
			host.Evaluate();
			Assert.Equal(0, Meshes.Get(host).FaceCount);
		}

		[Fact]
		public void AnotherFileOnTheFilePinGivesItsMesh()
		{
			PluginHost host = Load(TwoGroups);
			Assert.Equal(9, Meshes.Indices(Meshes.Get(host)).Length);

			// The mesh is read back right after Set, with no Evaluate in between, so the Updated
			// event on File alone must bring in the new file.
			host.Set("File", Meshes.WriteFile(".obj", "v 0.0 0.0 0.0\nv 1.0 0.0 0.0\nv 1.0 1.0 0.0\nvn 0.0 0.0 1.0\n"
				+ "vt 0.0 0.0\nvt 1.0 0.0\nvt 1.0 1.0\ng One\nf 3/3/1 2/2/1 1/1/1\n# 1 faces\n"));

			SlimDX.Direct3D9.Mesh mesh = Meshes.Get(host);
			Assert.Equal(new[] { 2, 1, 0 }, Meshes.Indices(mesh));
			Assert.Equal(new[] { new[] { 0, 1, 2, 3 } }, Meshes.Ranges(mesh));
		}
	}
}
