// Plays the vvvv host's part through the stand-in host in stubs/, as a patch would connect the
// nodes: see README.md for the commands.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ObjFile;
using SlimDX;
using SlimDX.Direct3D9;
using VVVV.Hosting;
using VVVV.PluginInterfaces.V2;
using VVVV.PluginInterfaces.V2.EX9;

static class Program
{
	/// <summary>
	/// Formats with the invariant culture so components print with a dot as decimal separator,
	/// whatever the machine's locale.
	/// </summary>
	static string Show(Vector3 v) { return string.Format(CultureInfo.InvariantCulture, "({0} {1} {2})", v.X, v.Y, v.Z); }

	static void Main(string[] args)
	{
		// The first argument picks the mode: the word nodelink followed by input counts, or else
		// the path of a geometry file.
		if (args[0] == "nodelink")
		{
			PluginHost link = new PluginHost(typeof(NodeLink));
			// Each count is set and evaluated in turn on the same node, so the printed pin names
			// show how its inputs grow or shrink from one count to the next.
			foreach (string count in args.Skip(1))
			{
				link.Set("Input Count", int.Parse(count));
				link.Evaluate();
				Console.WriteLine("Input Count {0}: pins [{1}]; NodeLink output: {2}", count,
					string.Join(", ", link.NodeInputs.Select(p => p.Name)), link.GetPin<NodeLinkInternal>("NodeLink")[0] ?? (object)"(empty)");
			}
			return;
		}

		// Only an exact lower-case .xml extension selects XmlGeomFile; every other path is read by
		// ObjFile.
		bool xml = Path.GetExtension(args[0]) == ".xml";
		PluginHost geometry = new PluginHost(xml ? typeof(XmlGeomFile) : typeof(ObjFile.ObjFile));
		geometry.Set("File", Path.GetFullPath(args[0]));
		geometry.Evaluate();

		// A new Device has no mesh yet, so GetMesh creates one and then runs UpdateMesh on it.
		Mesh mesh = ((DXMeshOutPluginBase)geometry.Node).GetMesh(new Device());
		DataStream vertices = mesh.LockVertexBuffer(LockFlags.ReadOnly);
		for (int i = 0; i < mesh.VertexCount; i++)
		{
			// Each vertex is read as 32 bytes: position, normal, then uv.
			Vector3 position = vertices.Read<Vector3>(), normal = vertices.Read<Vector3>();
			Vector2 uv = vertices.Read<Vector2>();
			Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "vertex {0}: position {1} normal {2} uv ({3} {4})", i, Show(position), Show(normal), uv.X, uv.Y));
		}
		DataStream indices = mesh.LockIndexBuffer(LockFlags.ReadOnly);
		// Each index is read as a 4-byte int, three per face.
		Console.WriteLine("indices: " + string.Join(" ", Enumerable.Range(0, mesh.FaceCount * 3).Select(i => indices.Read<int>())));
		foreach (AttributeRange range in mesh.GetAttributeTable())
			Console.WriteLine("range: FaceStart {0} FaceCount {1} VertexStart {2} VertexCount {3}", range.FaceStart, range.FaceCount, range.VertexStart, range.VertexCount);
		if (!xml) return;

		// The optional second argument is the animation position, parsed with the invariant
		// culture; 0.5 when absent.
		float at = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 0.5f;
		// Each XmlSplineData slice gets its own XmlSpline and LineAnimation node, and that
		// spline's Points feed the animation.
		foreach (XmlSplineData data in geometry.GetPin<XmlSplineData>("XmlSplineData"))
		{
			PluginHost spline = new PluginHost(typeof(XmlSpline));
			spline.Set("XmlGeometryFile", data);
			spline.Evaluate();
			Pin<Vector3> points = spline.GetPin<Vector3>("Points");
			Console.WriteLine("spline points: " + string.Join(" ", points.Select(Show)));
			Console.WriteLine("point types: " + string.Join(" ", spline.GetPin<int>("PointTypes")));
			Console.WriteLine("point lengths: " + string.Join(" ", spline.GetPin<float>("PointLengths").Select(l => l.ToString(CultureInfo.InvariantCulture))));

			PluginHost animation = new PluginHost(typeof(LineAnimation));
			animation.Set("Points", points.ToArray());
			animation.Set("Position", at);
			animation.Evaluate();
			Console.WriteLine("CurrentPoint at {0}: {1}", at.ToString(CultureInfo.InvariantCulture), Show(animation.GetPin<Vector3>("CurrentPoint")[0]));
		}
	}
}
