/*
 * Checks axial alignment: a slanted path is turned about its fixed vertex until it lies flat, and
 * a circle stretched sideways by p and q is turned upright.
 */
using System;
using System.Linq;
using System.Windows;
using i2.NuGraph.Layout.Algorithms.Miscellaneous;
using i2.NuGraph.Representations;
using Xunit;

namespace i2.NuGraph.Layout.Tests {
	using Graph = BidirectionalGraph<string,Edge<string>>;

	public class AxialAlignmentTests {
		[Fact]
		public void AlignsASlantedPathAboutItsFixedVertex() {
			Graph g = TestGraphs.Make("a b","b c","c d");
			var layout = TestGraphs.Sized(g,40,20);
			int i = 0;
			foreach ( string v in g.Vertices )
				layout.SetCenter(v,100 + 80 * i,50 + 60 * i++);
			var alg = new AxialAlignmentLayoutAlgorithm<Graph,string,Edge<string>>(g,layout);
			alg.FixedVertex = "b";
			alg.Compute();
			Assert.Equal(180,layout.GetCentre("b").X,9);
			Assert.Equal(110,layout.GetCentre("b").Y,9);
			// Landscape: the path now runs across, its length unchanged.
			Vector ad = layout.GetCentre("d") - layout.GetCentre("a");
			Assert.Equal(300,ad.Length,6);
			Assert.InRange(Math.Abs(ad.Y),0,6);
		}

		[Fact]
		public void TurnsTheLongAxisOfARoundLayoutUpright() {
			var g = new Graph(true,true);
			foreach ( string v in Enumerable.Range(0,24).Select(k => "v" + k).Concat(new[] { "p","q" }) )
				g.AddVertex(v);
			var layout = TestGraphs.Sized(g,0,0);
			// p and q on a horizontal diameter give the circle its long axis; at the centre, none.
			foreach ( double pq in new[] { 95.0,0.0 } ) {
				for ( int k = 0 ; k < 24 ; k++ )
					layout.SetCenter("v" + k,100 * Math.Cos(k * Math.PI / 12),100 * Math.Sin(k * Math.PI / 12));
				layout.SetCenter("p",pq,0);
				layout.SetCenter("q",-pq,0);
				new AxialAlignmentLayoutAlgorithm<Graph,string,Edge<string>>(g,layout).Compute();
				// A quarter turn takes p from (95,0) onto the y axis, so X is 0 and |q.Y| is 95.
				// With pq 0, both stay at the centre.
				Assert.Equal(0,layout.GetCentre("p").X,9);
				Assert.Equal(pq,Math.Abs(layout.GetCentre("q").Y),9);
			}
			// After the pass with p and q at the centre, the circle has no long axis, so v0 stays
			// where the loop put it.
			Assert.Equal(new Point(100,0),layout.GetCentre("v0"));
		}
	}
}
