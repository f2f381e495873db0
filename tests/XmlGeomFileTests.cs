/*
 * Builds XML scene text from small helpers, loads it into XmlGeomFile and checks the merged mesh
 * and its ranges, the spline slices, and what XmlSpline gives for one of them.
 */
using System.Linq;
using SlimDX;
using SlimDX.Direct3D9;
using VVVV.Hosting;
using Xunit;

namespace ObjFile.Tests
{
	public class XmlGeomFileTests
	{
		/// <summary>
		/// The count text is copied into the tag, so " c=\"3\"" gives &lt;inds c="3"&gt;; smoothing
		/// groups pass "" and get no count.
		/// </summary>
		static string Inds(string count, int[] indices)
		{
			return "<inds" + count + ">" + string.Concat(indices.Select(i => "<i i=\"" + i + "\"/>")) + "</inds>";
		}

		/// <summary>A square of four vertices at height z, with plain indices and smoothing groups.</summary>
		static string MeshObj(int z, int[] plain, params int[][] groups)
		{
			// Vertices are (0,0), (1,0), (1,1), (0,1) in that order, each with normal +z and uv
			// equal to its x and y.
			string verts = string.Concat(new[] { "0 0", "1 0", "1 1", "0 1" }.Select(xy => xy.Split(' ')).Select(xy =>
				"<v><p x=\"" + xy[0] + "\" y=\"" + xy[1] + "\" z=\"" + z + "\"/><n x=\"0\" y=\"0\" z=\"1\"/><uv u=\"" + xy[0] + "\" v=\"" + xy[1] + "\"/></v>"));
			return "<obj type=\"mesh\"><verts>" + verts + "</verts>" + Inds(" c=\"" + plain.Length + "\"", plain)
				+ "<smgs>" + string.Concat(groups.Select(g => "<smg>" + Inds("", g) + "</smg>")) + "</smgs><chs/></obj>";
		}

		static string Knot(int type, int x)
		{
			string p = " x=\"" + x + "\" y=\"0\" z=\"0\"/>";
			// A knot's point and both handles sit at (x, 0, 0).
			return "<k type=\"" + type + "\"><p" + p + "<in" + p + "<out" + p + "</k>";
		}

		static PluginHost Load(params string[] objects)
		{
			return Meshes.Load(typeof(XmlGeomFile), ".xml", "<sc><chs>" + string.Concat(objects) + "</chs></sc>");
		}

		static PluginHost LoadScene()
		{
			// Two meshes (one with only two smoothing groups, one with only a plain triangle) and
			// one spline object holding a three-knot and a one-knot spline.
			return Load(MeshObj(0, new int[0], new[] { 0, 1, 2 }, new[] { 0, 2, 3 }), MeshObj(1, new[] { 0, 1, 2 }),
				"<obj type=\"spline\"><splines><spline><knots>" + Knot(0, 0) + Knot(1, 3) + Knot(2, 7) + "</knots></spline>"
				+ "<spline><knots>" + Knot(1, 0) + "</knots></spline></splines><chs/></obj>");
		}

		[Fact]
		public void LoadsMeshesIntoOneMeshAndSplinesIntoSlices()
		{
			PluginHost host = LoadScene();
			Mesh mesh = Meshes.Get(host);

			var vertices = Meshes.Vertices(mesh);
			// Two meshes of four vertices each, so the second mesh starts at slot 4 and its
			// indices 0, 1, 2 become 4, 5, 6.
			Assert.Equal(8, vertices.Length);
			Assert.Equal((new Vector3(1, 1, 0), new Vector3(0, 0, 1), new Vector2(1, 1)), vertices[2]);
			Assert.Equal((new Vector3(0, 0, 1), new Vector3(0, 0, 1), new Vector2(0, 0)), vertices[4]);
			Assert.Equal(new[] { 0, 1, 2, 0, 2, 3, 4, 5, 6 }, Meshes.Indices(mesh));
			Assert.Equal(new[] { new[] { 0, 1, 0, 3 }, new[] { 1, 1, 3, 3 }, new[] { 2, 1, 4, 3 } }, Meshes.Ranges(mesh));
			// One non-null slice for each of the two splines.
			Assert.Equal(2, host.GetPin<XmlSplineData>("XmlSplineData").Count(s => s != null));
		}

		[Fact]
		public void SmoothingGroupAfterPlainTrianglesStartsPastThem()
		{
			// The plain triangle becomes face 0, so the smoothing group's face is face 1.
			Mesh mesh = Meshes.Get(Load(MeshObj(0, new[] { 0, 1, 2 }, new[] { 0, 2, 3 })));

			Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, Meshes.Indices(mesh));
			Assert.Equal(new[] { new[] { 0, 1, 0, 3 }, new[] { 1, 1, 3, 3 } }, Meshes.Ranges(mesh));
		}

		[Fact]
		public void XmlSplineGivesTheKnotsOfOneSlice()
		{
			PluginHost spline = new PluginHost(typeof(XmlSpline));
			spline.Set("XmlGeometryFile", LoadScene().GetPin<XmlSplineData>("XmlSplineData")[0]);
			spline.Evaluate();

			Assert.Equal(new[] { new Vector3(0, 0, 0), new Vector3(3, 0, 0), new Vector3(7, 0, 0) }, spline.GetPin<Vector3>("Points"));
			Assert.Equal(new[] { 0, 1, 2 }, spline.GetPin<int>("PointTypes"));
			// With knots at x 0, 3 and 7 the expected lengths are 3, 7 and 7: the distance from
			// the first knot to each following knot, with the last slice repeating the total.
			Assert.Equal(new[] { 3f, 7f, 7f }, spline.GetPin<float>("PointLengths"));
		}
	}
}
