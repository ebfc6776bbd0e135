/*
 * Checks the radial and Walker tree layouts on small string trees built by TestGraphs.Make. Radial
 * tests read each centre in polar form about the origin through Distance and Angle, checking
 * rings, wedges, angular bounds, auto scaling and the choice of root. Walker tests read depth and
 * breadth coordinates, with AssertParentsCentred and Parent, to check levels, sibling and subtree
 * spacing, the four orientations, and that a second Compute repeats the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using i2.NuGraph.Layout.Algorithms.Tree;
using i2.NuGraph.Representations;
using Xunit;

namespace i2.NuGraph.Layout.Tests {
	using Graph = BidirectionalGraph<string,Edge<string>>;
	using Radial = RadialTreeLayoutAlgorithm<BidirectionalGraph<string,Edge<string>>,string,Edge<string>>;
	using Walkers = WalkersTreeLayoutAlgorithm<BidirectionalGraph<string,Edge<string>>,string,Edge<string>>;

	public class TreeLayoutTests {
		/// <summary>A root with three children and five grandchildren; edges point from parent to child.</summary>
		private static readonly string[] Tree = { "r a","r b","r c","a a1","a a2","b b1","c c1","c c2","c c3" };

		private static double Distance(Layout<string,Edge<string>> layout,string v) {
			return ((Vector)layout.GetCentre(v)).Length;
		}

		private static double Angle(Layout<string,Edge<string>> layout,string v) {
			Point p = layout.GetCentre(v);
			return Math.Atan2(p.Y,p.X);
		}

		[Fact]
		public void RadialPutsTheRootAtTheOriginAndEachDepthOnItsRing() {
			var g = TestGraphs.Make(Tree);
			var layout = TestGraphs.Sized(g,40,20);
			// With default settings the rings fall 80 apart, with depth 1 at 80 and depth 2 at
			// 160.
			new Radial(g,layout).Compute();
			Assert.Equal(new Point(0,0),layout.GetCentre("r"));
			foreach ( string v in new[] { "a","b","c" } )
				Assert.Equal(80,Distance(layout,v),6);
			foreach ( string v in new[] { "a1","a2","b1","c1","c2","c3" } )
				Assert.Equal(160,Distance(layout,v),6);
		}

		[Fact]
		public void RadialKeepsChildrenInsideTheirParentsWedgeAndTheAngularBounds() {
			var g = TestGraphs.Make(Tree);
			var layout = TestGraphs.Sized(g,40,20);
			var radial = new Radial(g,layout) { RadiusIncrement = 50 };
			// The check below allows angles from 0.25 to 0.25 + 2.5 = 2.75, so the second bound
			// acts as the sweep from the first.
			radial.SetAngularBounds(0.25,2.5);
			radial.Compute();
			// With RadiusIncrement 50 the depth 2 ring is at 100.
			Assert.Equal(100,Distance(layout,"c3"),6);
			foreach ( string v in g.Vertices.Where(v => v != "r") )
				Assert.InRange(Angle(layout,v),0.25,2.75);
			// Each child's subtree keeps to its own slice of the sweep: the slices do not interleave.
			var slices = new[] { new[] { "a","a1","a2" },new[] { "b","b1" },new[] { "c","c1","c2","c3" } }
				.Select(s => s.Select(v => Angle(layout,v)).ToArray()).OrderBy(s => s.Min()).ToArray();
			// Slices sorted by their least angle must each end before the next one starts.
			for ( int i = 1; i < slices.Length; i++ )
				Assert.True(slices[i - 1].Max() < slices[i].Min());
		}

		[Fact]
		public void RadialStartsAtLayoutRootAndFollowsEdgesEitherWay() {
			var g = TestGraphs.Make("a b","b c","d c","d e");
			var layout = TestGraphs.Sized(g,40,20);
			// Edges are followed either way from c. b and d, each with an edge into c, are at
			// depth 1, and a and e are at depth 2.
			new Radial(g,layout) { LayoutRoot = "c" }.Compute();
			Assert.Equal(new Point(0,0),layout.GetCentre("c"));
			Assert.Equal(80,Distance(layout,"b"),6);
			Assert.Equal(80,Distance(layout,"d"),6);
			Assert.Equal(160,Distance(layout,"a"),6);
			Assert.Equal(160,Distance(layout,"e"),6);
		}

		[Fact]
		public void RadialGivesZeroSizeVerticesEqualShares() {
			var g = TestGraphs.Make("r a","r b","r c","r d","a a1","a a2");
			// No layout is passed, so the algorithm builds its own, read back through
			// radial.Layout.
			var radial = new Radial(g);
			radial.Compute();
			var angles = new[] { "a","b","c","d" }.Select(v => Angle(radial.Layout,v)).OrderBy(t => t).ToArray();
			for ( int i = 1; i < angles.Length; i++ )
				Assert.Equal(Math.PI / 2,angles[i] - angles[i - 1],6);
			Assert.Equal(160,Distance(radial.Layout,"a1"),6);
			// a's two children split a's quarter between them, π/4 apart.
			Assert.Equal(Math.PI / 4,Math.Abs(Angle(radial.Layout,"a1") - Angle(radial.Layout,"a2")),6);
		}

		[Fact]
		public void RadialAutoScaleTakesTheIncrementFromTheBounds() {
			var g = TestGraphs.Make(Tree);
			var layout = TestGraphs.Sized(g,40,20);
			// AutoScale replaces the RadiusIncrement of 50 with 60, so depth 2 lands at 120.
			new Radial(g,layout) { AutoScale = true,Bounds = new Rect(0,0,400,300),RadiusIncrement = 50 }.Compute();
			// (300 / 2 - 30) / 2 levels
			Assert.Equal(60,Distance(layout,"a"),6);
			Assert.Equal(120,Distance(layout,"c3"),6);
		}

		[Fact]
		public void RadialLeavesAnEdgelessGraphAsItWas() {
			var g = TestGraphs.Make("a","b");
			var layout = TestGraphs.Sized(g,40,20);
			layout.SetCenter("b",100,50);
			new Radial(g,layout).Compute();
			// Sized puts each 40 by 20 box at the origin, so a's centre is (20,10); with no edges
			// neither vertex moves.
			Assert.Equal(new Point(20,10),layout.GetCentre("a"));
			Assert.Equal(new Point(100,50),layout.GetCentre("b"));
		}

		/// <summary>Asserts that every parent is centred over its first and last child.</summary>
		private static void AssertParentsCentred(Graph g,Func<string,double> breadth) {
			// Children are taken in OutEdges order, and only a parent's first and last child
			// matter.
			foreach ( string v in g.Vertices.Where(v => g.OutDegree(v) > 0) ) {
				var children = g.OutEdges(v).Select(e => e.Vertex2).ToArray();
				Assert.Equal((breadth(children.First()) + breadth(children.Last())) / 2,breadth(v),6);
			}
		}

		private static string Parent(Graph g,string v) {
			// Called only for non-root vertices of trees, where each has exactly one incoming
			// edge.
			return g.Edges.Single(e => e.Vertex2 == v).Vertex1;
		}

		[Fact]
		public void WalkersPutsEachDepthOnItsLevelAndParentsOverTheirChildren() {
			var g = TestGraphs.Make(Tree);
			var layout = TestGraphs.Sized(g,40,20);
			new Walkers(g,layout).Compute();
			Assert.Equal(new Point(0,0),layout.GetCentre("r"));
			// Levels are 100 apart: the 20 box height plus a depth spacing of 80.
			Assert.All(new[] { "a","b","c" },v => Assert.Equal(100,layout.GetCentre(v).Y));
			Assert.All(new[] { "a1","a2","b1","c1","c2","c3" },v => Assert.Equal(200,layout.GetCentre(v).Y));
			AssertParentsCentred(g,v => layout.GetCentre(v).X);
			// Siblings are BreadthSpacing apart, neighbours from different subtrees SubtreeSpacing.
			Assert.Equal(40 + 8,layout.GetCentre("a2").X - layout.GetCentre("a1").X,6);
			Assert.Equal(40 + 40,layout.GetCentre("b1").X - layout.GetCentre("a2").X,6);
		}

		[Fact]
		public void WalkersOrientationsPutTheDepthOnTheirAxis() {
			var g = TestGraphs.Make("r a","r b");
			var expected = new Dictionary<Walkers.Orientation,Vector> {
				{ Walkers.Orientation.TOP_BOTTOM,new Vector(0,1) },
				{ Walkers.Orientation.BOTTOM_TOP,new Vector(0,-1) },
				{ Walkers.Orientation.LEFT_RIGHT,new Vector(1,0) },
				{ Walkers.Orientation.RIGHT_LEFT,new Vector(-1,0) },
			};
			foreach ( var pair in expected ) {
				var layout = TestGraphs.Sized(g,40,20);
				new Walkers(g,layout) { Orientation1 = pair.Key }.Compute();
				Vector a = layout.GetCentre("a") - layout.GetCentre("r"), b = layout.GetCentre("b") - layout.GetCentre("r");
				bool vertical = pair.Value.X == 0;
				// The depth step is the root's extent along the depth axis plus DepthSpacing.
				Assert.Equal((vertical ? 20 : 40) + 80,a * pair.Value,6);
				Assert.Equal(a * pair.Value,b * pair.Value,6);
				// Along the breadth axis the two children sit either side of the root.
				Vector across = new Vector(Math.Abs(pair.Value.Y),Math.Abs(pair.Value.X));
				Assert.Equal(-(a * across),b * across,6);
				// The children sit symmetrically about the root, a box breadth plus 8 apart: 40 +
				// 8 = 48 vertically, 20 + 8 = 28 horizontally.
				Assert.Equal((vertical ? 40 : 20) + 8,b * across - a * across,6);
			}
		}

		[Fact]
		public void WalkersSpacesZeroSizeVerticesBySpacingsAlone() {
			var g = TestGraphs.Make("r a","r b","r c","a d","d e","c f");
			var walkers = new Walkers(g) { DepthSpacing = 30,BreadthSpacing = 5,SubtreeSpacing = 12 };
			walkers.Compute();
			var layout = walkers.Layout;
			// Vertices come in the order r, a, b, c, d, e, f, with depth steps of 30 for zero-size
			// boxes and e three levels down under d.
			Assert.Equal(new[] { 0.0,30,30,30,60,90,60 },g.Vertices.Select(v => layout.GetCentre(v).Y));
			// Siblings 5 apart would put d and f 10 apart; SubtreeSpacing parts them to 12, and b
			// takes half of that shift.
			Assert.Equal(new[] { 0.0,-6,0,6,-6,-6,6 },g.Vertices.Select(v => layout.GetCentre(v).X));
		}

		[Fact]
		public void WalkersKeepsSubtreesApartWhereTheirContoursMeet() {
			// a's subtree widens to the right at depth 3 and c's to the left, with the leaf b between.
			var g = TestGraphs.Make("r a","r b","r c","a a1","a a2","a2 x1","a2 x2","a2 x3","c c1","c c2","c1 y1","c1 y2","c1 y3");
			var layout = TestGraphs.Sized(g,40,20);
			var walkers = new Walkers(g,layout);
			walkers.Compute();
			AssertParentsCentred(g,v => layout.GetCentre(v).X);
			var levels = new[] { new[] { "a","b","c" },new[] { "a1","a2","c1","c2" },new[] { "x1","x2","x3","y1","y2","y3" } };
			foreach ( string[] level in levels ) {
				for ( int i = 1; i < level.Length; i++ ) {
					double gap = layout.GetCentre(level[i]).X - layout.GetCentre(level[i - 1]).X;
					bool siblings = Parent(g,level[i]) == Parent(g,level[i - 1]);
					// Each level lists its nodes left to right, and each neighbour gap must reach
					// the 40 width plus 8 for siblings or 40 otherwise, with 1e-9 of slack.
					Assert.True(gap >= 40 + (siblings ? 8 : 40) - 1e-9,level[i - 1] + " " + level[i] + " " + gap);
				}
			}
			// x3 and y1, the inner edges of the two widened subtrees, meet at exactly the subtree
			// gap, 40 + 40.
			Assert.Equal(40 + 40,layout.GetCentre("y1").X - layout.GetCentre("x3").X,6);
			// The shift that parts a and c is shared out, so the leaf b ends midway between them.
			Assert.Equal(layout.GetCentre("r").X,layout.GetCentre("b").X,6);
			// A second run on the same instance gives the same layout.
			var first = g.Vertices.Select(v => layout.GetCentre(v)).ToList();
			// Computing again on the same instance must not carry state from the first run into
			// the layout.
			walkers.Compute();
			Assert.Equal(first,g.Vertices.Select(v => layout.GetCentre(v)));
		}
	}
}
