/*
 * Checks that the dummy layout moves nothing. b stays at (100,50), and with a and c at their
 * starting centre (20,10) the 40x20 boxes span (0,0) to (120,60).
 */
using System.Windows;
using i2.NuGraph.Layout.Algorithms.Miscellaneous;
using i2.NuGraph.Representations;
using Xunit;

namespace i2.NuGraph.Layout.Tests {
	public class DummyLayoutTests {
		[Fact]
		public void ComputeLeavesTheLayoutAsItWas() {
			var g = TestGraphs.Make("a b","b c");
			var layout = TestGraphs.Sized(g,40,20);
			layout.SetCenter("b",100,50);
			new DummyLayoutAlgorithm<BidirectionalGraph<string,Edge<string>>,string,Edge<string>>(g,layout).Compute();
			Assert.Equal(new Point(100,50),layout.GetCentre("b"));
			Assert.Equal(new Rect(0,0,120,60),layout.BoundingBox());
		}
	}
}
