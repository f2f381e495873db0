/*
 * Checks that NodeLink keeps one NodeLink n input per Input Count through the host's
 * CreateNodeInput and DeletePin, and fills its output on Evaluate.
 */
using System.Linq;
using VVVV.Hosting;
using Xunit;

namespace ObjFile.Tests
{
	public class NodeLinkTests
	{
		[Fact]
		public void KeepsInputCountLinkPinsAndOutputsItsLink()
		{
			PluginHost host = new PluginHost(typeof(NodeLink));
			// Two inputs exist right after construction, before any pin is set.
			Assert.Equal(new[] { "NodeLink 1", "NodeLink 2" }, host.NodeInputs.Select(p => p.Name));

			host.Set("Input Count", 3);
			Assert.Equal(new[] { "NodeLink 1", "NodeLink 2", "NodeLink 3" }, host.NodeInputs.Select(p => p.Name));
			Assert.All(host.NodeInputs, p => Assert.Equal(new[] { typeof(NodeLinkInternal).GUID }, p.SubType));
			host.Set("Input Count", 1);
			Assert.Equal(new[] { "NodeLink 1" }, host.NodeInputs.Select(p => p.Name));
			host.Set("Input Count", 0);
			Assert.Empty(host.NodeInputs);

			host.Evaluate();
			Assert.IsType<NodeLinkInternal>(host.GetPin<NodeLinkInternal>("NodeLink")[0]);
		}
	}
}
