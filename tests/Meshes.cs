using System.IO;
using System.Linq;
using SlimDX;
using SlimDX.Direct3D9;
using VVVV.Hosting;
using VVVV.PluginInterfaces.V2.EX9;

namespace ObjFile.Tests
{
	/// <summary>Loads geometry files through the stand-in host and reads back the mesh a node makes.</summary>
	static class Meshes
	{
		public static string WriteFile(string extension, string text)
		{
			string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + extension);
			File.WriteAllText(path, text);
			return path;
		}

		/// <summary>Creates a geometry node with its File pin set to a new file holding text.</summary>
		public static PluginHost Load(System.Type nodeType, string extension, string text)
		{
			PluginHost host = new PluginHost(nodeType);
			host.Set("File", WriteFile(extension, text));
			return host;
		}

		static readonly Device device = new Device();

		public static Mesh Get(PluginHost host)
		{
			return ((DXMeshOutPluginBase)host.Node).GetMesh(device);
		}

		/// <summary>Each vertex slot as its position, normal and uv.</summary>
		public static (Vector3, Vector3, Vector2)[] Vertices(Mesh mesh)
		{
			DataStream stream = mesh.LockVertexBuffer(LockFlags.ReadOnly);
			return Enumerable.Range(0, mesh.VertexCount).Select(i => (stream.Read<Vector3>(), stream.Read<Vector3>(), stream.Read<Vector2>())).ToArray();
		}

		public static int[] Indices(Mesh mesh)
		{
			DataStream stream = mesh.LockIndexBuffer(LockFlags.ReadOnly);
			return Enumerable.Range(0, mesh.FaceCount * 3).Select(i => stream.Read<int>()).ToArray();
		}

		/// <summary>Each range as FaceStart, FaceCount, VertexStart, VertexCount.</summary>
		public static int[][] Ranges(Mesh mesh)
		{
			return mesh.GetAttributeTable().Select(r => new[] { r.FaceStart, r.FaceCount, r.VertexStart, r.VertexCount }).ToArray();
		}
	}
}
