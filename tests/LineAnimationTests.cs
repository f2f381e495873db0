/*
 * Drives LineAnimation through PluginHost, checking where CurrentPoint lands along a path of
 * points and that it follows new points and survives an empty spread.
 */
using SlimDX;
using VVVV.Hosting;
using Xunit;

namespace ObjFile.Tests
{
	public class LineAnimationTests
	{
		[Fact]
		public void CurrentPointLiesAtThatFractionOfThePathLength()
		{
			PluginHost host = new PluginHost(typeof(LineAnimation));
			host.Set("Points", new Vector3(0, 0, 0), new Vector3(1, 1, 0), new Vector3(1, 0, 0), new Vector3(4, 1, 0));

			// Position, then the expected x and y; a position past 1 is clamped to the last point.
			foreach (float[] expected in new[] { new[] { 0.25f, 0.986f, 0.986f }, new[] { 0.5f, 1.355f, 0.118f }, new[] { 1f, 4f, 1f }, new[] { 1.5f, 4f, 1f } })
			{
				// Worked example for 0.5: segment lengths are √2≈1.414, 1 and √10≈3.162, total
				// ≈5.576; half is 2.788, which is 0.374 past the second point, a fraction 0.118 of
				// the last segment, giving (1.355, 0.118).
				host.Set("Position", expected[0]);
				host.Evaluate();

				Vector3 point = host.GetPin<Vector3>("CurrentPoint")[0];
				Assert.Equal(expected[1], point.X, 0.001f);
				Assert.Equal(expected[2], point.Y, 0.001f);
				Assert.Equal(0f, point.Z);
			}
		}

		[Fact]
		public void MovedPointsAreFollowedAndNoPointsAreTaken()
		{
			PluginHost host = new PluginHost(typeof(LineAnimation));
			host.Set("Points", new Vector3(0, 0, 0), new Vector3(2, 0, 0));
			host.Set("Position", 0.5f);
			host.Evaluate();

			host.Set("Points", new Vector3(0, 0, 0), new Vector3(0, 4, 0));
			host.Evaluate();
			Assert.Equal(new Vector3(0, 2, 0), host.GetPin<Vector3>("CurrentPoint")[0]);

			// Sets Points to no slices; the test passes when Evaluate does not throw.
			host.Set<Vector3>("Points");
			host.Evaluate();
		}
	}
}
