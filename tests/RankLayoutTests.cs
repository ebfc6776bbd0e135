/*
 * Checks the rank (layered) layout of string graphs and the Bralalor stages beneath it on Gmp
 * graphs: node ranking, greedy cycle removal, and depth-first and Sugiyama layer ordering. Layout
 * tests build a graph with TestGraphs.Make and give every vertex a 40 by 20 box at the origin
 * through TestGraphs.Sized. They then run Compute and read back centres and edge paths, with
 * AssertLayered holding the checks shared by every orientation. Stage tests build Gmp graphs whose
 * nodes and edges carry their names, so Ranks and Names can compare ranks and layer orders by
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using i2.NuGraph.Compatibility;
using i2.NuGraph.Layout.Algorithms.Rank;
using i2.NuGraph.Layout.Compatibility;
using i2.NuGraph.Representations;
using Xunit;

namespace i2.NuGraph.Layout.Tests {
	using Graph = BidirectionalGraph<string,Edge<string>>;
	using Rank = RankLayoutAlgorithm<BidirectionalGraph<string,Edge<string>>,string,Edge<string>>;

	public class RankLayoutTests {
		/// <summary>Six vertices in layers; a to e spans four layers.</summary>
		private static readonly string[] Dag = { "a b","b c","c d","d e","a e","b f","f e" };

		private static readonly BralalorHierarchyOrientation[] Orientations = {
			BralalorHierarchyOrientation.TopToBottom,BralalorHierarchyOrientation.BottomToTop,
			BralalorHierarchyOrientation.LeftToRight,BralalorHierarchyOrientation.RightToLeft };

		/// <summary>
		/// Lays g out with vertices 40 by 20 and checks it as a layered drawing: layers the layer gap
		/// apart box to box, boxes in a layer at least the vertex gap apart, edges pointing to a later
		/// layer except at most backEdges of them, and long edges passing each layer between through a
		/// slot of their own. Vertical layouts take the layer gap from LayerSeparation, horizontal ones
		/// from VertexSeparation, and the gap in a layer from the other.
		/// </summary>
		private static Layout<string,Edge<string>> AssertLayered(Graph g,BralalorHierarchyOrientation orientation,int backEdges) {
			var layout = TestGraphs.Sized(g,40,20);
			// The two separations differ, so a layout that used one where the other belongs would
			// fail the spacing checks.
			new Rank(g,layout) { LayerSeparation = 60,VertexSeparation = 30,Orientation = orientation }.Compute();
			bool vertical = orientation == BralalorHierarchyOrientation.TopToBottom || orientation == BralalorHierarchyOrientation.BottomToTop;
			// Negating the coordinate for BottomToTop and RightToLeft makes along grow in the
			// direction edges should point, so one set of checks serves all four orientations.
			int sign = orientation == BralalorHierarchyOrientation.BottomToTop || orientation == BralalorHierarchyOrientation.RightToLeft ? -1 : 1;
			Func<Point,double> along = p => sign * (vertical ? p.Y : p.X);
			Func<Point,double> across = p => vertical ? p.X : p.Y;
			// The box's extent along and across the layers is height and width when vertical, and
			// the reverse when horizontal. For TopToBottom, consecutive layer centres must be 20 +
			// 60 = 80 apart; for LeftToRight, 40 + 30 = 70.
			double depth = vertical ? 20 : 40, breadth = vertical ? 40 : 20;
			double layerGap = vertical ? 60 : 30, vertexGap = vertical ? 30 : 60;

			// Layers are the distinct along-coordinates of the vertex centres, compared exactly,
			// so every vertex in a layer must get the identical value.
			List<double> layers = g.Vertices.Select(v => along(layout.GetCentre(v))).Distinct().OrderBy(y => y).ToList();
			for ( int i = 1; i < layers.Count; i++ )
				Assert.Equal(depth + layerGap,layers[i] - layers[i - 1],6);
			foreach ( double y in layers ) {
				// Within a layer, centres must be at least a box plus the gap apart, 40 + 30 = 70
				// when vertical, so neighbouring boxes keep the vertex gap.
				List<double> row = g.Vertices.Select(v => layout.GetCentre(v)).Where(p => along(p) == y).Select(across).OrderBy(x => x).ToList();
				for ( int i = 1; i < row.Count; i++ )
					Assert.True(row[i] - row[i - 1] >= breadth + vertexGap);
			}
			// An edge counts as backward when its target is not strictly further along, so an edge
			// lying inside one layer counts too.
			Assert.True(g.Edges.Count(e => along(layout.GetCentre(e.Vertex1)) >= along(layout.GetCentre(e.Vertex2))) <= backEdges);
			foreach ( Edge<string> e in g.Edges ) {
				List<Point> path = layout.GetPathPoints(e);
				Assert.Equal(layout.GetCentre(e.Vertex1),path[0]);
				Assert.Equal(layout.GetCentre(e.Vertex2),path[path.Count - 1]);
				double from = Math.Min(along(path[0]),along(path[path.Count - 1])), to = Math.Max(along(path[0]),along(path[path.Count - 1]));
				// Every bend point lies exactly on some layer strictly between the edge's two end
				// layers.
				foreach ( Point p in path.Skip(1).Take(path.Count - 2) )
					Assert.Contains(layers.Where(y => y > from && y < to),y => y == along(p));
				// Where the path crosses a layer between its ends, it keeps clear of that layer's boxes.
				for ( int i = 1; i < path.Count; i++ ) {
					double y0 = along(path[i - 1]), y1 = along(path[i]);
					// && binds before ||, so the layers checked are those strictly inside the
					// segment, plus the segment's own end layer when that end is a bend point
					// rather than the final vertex.
					foreach ( double y in layers.Where(y => y > Math.Min(y0,y1) && y < Math.Max(y0,y1) || y == y1 && i < path.Count - 1) ) {
						// Linear interpolation gives where the segment crosses layer y on the
						// across axis.
						double x = across(path[i - 1]) + (across(path[i]) - across(path[i - 1])) * (y - y0) / (y1 - y0);
						// Half a box plus the vertex gap from each centre leaves the path at least
						// the gap from the box's side.
						foreach ( string v in g.Vertices.Where(v => along(layout.GetCentre(v)) == y) )
							Assert.True(Math.Abs(across(layout.GetCentre(v)) - x) >= breadth / 2 + vertexGap);
					}
				}
			}
			return layout;
		}

		[Fact]
		public void RankPutsADagInLayersWithEdgesPointingDown() {
			var g = TestGraphs.Make(Dag);
			Layout<string,Edge<string>> layout = AssertLayered(g,BralalorHierarchyOrientation.TopToBottom,0);
			// There are five layers whose centres step by the 20 box height plus the 60
			// separation, with the first layer at 0.
			Assert.Equal(new[] { 0.0,80,160,240,320 },g.Vertices.Select(v => layout.GetCentre(v).Y).Distinct().OrderBy(y => y));
			Assert.Equal(320,layout.GetCentre("e").Y);
		}

		[Fact]
		public void TheOrientationTurnsTheLayersAndTheSeparationsKeepTheirAxes() {
			// Each graph comes with the number of backward edges it may keep. The cycle a b c a
			// needs one reversal and the opposed a b and b a edges need one. The two components,
			// one with the long edge d f, need none.
			var graphs = new[] {
				Tuple.Create(TestGraphs.Make(Dag),0),
				Tuple.Create(TestGraphs.Make("a b","b c","c a","c d"),1),
				Tuple.Create(TestGraphs.Make("a b","a b","a b","b a","b c","a c"),1),
				Tuple.Create(TestGraphs.Make("a b","b c","d e","e f","d f"),0) };
			foreach ( BralalorHierarchyOrientation orientation in Orientations )
				foreach ( Tuple<Graph,int> graph in graphs )
					AssertLayered(graph.Item1,orientation,graph.Item2);
		}

		/// <summary>
		/// Maps each node's name, read through g's indexer, to the rank DoRankAssignment gives it.
		/// </summary>
		private static Dictionary<string,int> Ranks(GmpGraph g,bool balance) {
			return new BralalorOptNodeRanking { BalanceRanks = balance }.DoRankAssignment(g).ToDictionary(p => (string)g[p.Key],p => p.Value);
		}

		private static BralalorHierarchy Hierarchy(GmpGraph g) {
			// The hierarchy is built over a copy of g, layered by the optimal ranking before any
			// ordering runs.
			return new BralalorHierarchy(new BralalorGraphCopy(g),new BralalorOptNodeRanking().DoRankAssignment(g));
		}

		/// <summary>The names of the real nodes of a layer, in order.</summary>
		private static string Names(BralalorHierarchy h,int rank) {
			BralalorLayer layer = h.Layer(rank);
			// Positions run from 1 to Length, and nodes with no original node in g are skipped.
			return string.Join(" ",Enumerable.Range(1,layer.Length).Select(i => h.GraphCopy.OriginalNode(layer.Node(i))).Where(n => n != null).Select(n => (string)n.Graph[n]));
		}

		[Fact]
		public void BralalorRankLayoutLaysOutAGmpGraphInItsOwnLayout() {
			GmpGraph g = TestGraphs.Gmp("a b","b c","a c");
			// Centres come out exactly LayerSeparation apart, at 0, 60 and 120.
			var rank = new BralalorRankLayout(g) { LayerSeparation = 60 };
			rank.Compute();
			GmpNode[] n = g.AllNodes.ToArray();
			// a to c passes rank 2 through its own slot, the vertex separation beside b.
			Assert.Equal(new[] { new Point(80,0),new Point(0,60),new Point(80,120) },n.Select(v => rank.Layout.GetCentre(v)));
			// The edge a c, created last, has no bend because its slot at x 80 lines up with both
			// ends.
			Assert.Equal(new[] { new Point(80,0),new Point(80,120) },rank.Layout.GetPathPoints(g.AllEdges.Last));
		}

		[Fact]
		public void RanksMakeEdgesShortAndStartEachComponentAtOne() {
			// Longest paths from the sources would put d on rank 1; the optimum keeps d to c one rank long.
			Dictionary<string,int> ranks = Ranks(TestGraphs.Gmp("a b","b c","d c","e f","g"),false);
			Assert.Equal(new Dictionary<string,int> { { "a",1 },{ "b",2 },{ "c",3 },{ "d",2 },{ "e",1 },{ "f",2 },{ "g",1 } },ranks);
		}

		[Fact]
		public void BalancedRanksSpreadNodesThatCanMove() {
			// a reaches d in three steps through b and c but in two through e or f, so e and f may
			// each sit on rank 2 or 3. Balancing puts one on each, giving ranks of sizes 1, 2, 2
			// and 1.
			Dictionary<string,int> ranks = Ranks(TestGraphs.Gmp("a b","b c","c d","a e","e d","a f","f d"),true);
			Assert.Equal(new[] { 1,2,2,1 },ranks.Values.GroupBy(r => r).OrderBy(r => r.Key).Select(r => r.Count()));
		}

		[Fact]
		public void CycleRemovalReversesAFeedbackSetAndNothingInADag() {
			// The two cycles a b c a and b c d b share b c. Reversing b c alone breaks both;
			// otherwise c a and d b are both needed, hence one or two feedback edges.
			GmpGraph g = TestGraphs.Gmp("a b","b c","c a","c d","d b");
			GmpEdgeList feedback = new BralalorGreedyCycleRemoval().DoCycleRemoval(g);
			Dictionary<string,int> ranks = Ranks(g,false);
			foreach ( GmpEdge e in g.AllEdges )
				Assert.Equal(feedback.Contains(e),ranks[(string)g[e.Source]] > ranks[(string)g[e.Target]]);
			Assert.InRange(feedback.Count,1,2);
			Assert.Equal(0,new BralalorGreedyCycleRemoval().DoCycleRemoval(TestGraphs.Gmp(Dag)).Count);

			// A ranking used on a DAG still removes the cycles of the next graph, and balancing keeps
			// the reversed edges reversed: here a c is reversed, and c must stay above a.
			var ranking = new BralalorOptNodeRanking { BalanceRanks = true };
			ranking.DoRankAssignment(TestGraphs.Gmp(Dag));
			g = TestGraphs.Gmp("b c","e j","f a","i h","a h","l a","c j","c j","j l","h e","a c","i e");
			GmpNodeMap<int> balanced = ranking.DoRankAssignment(g);
			foreach ( GmpEdge e in g.AllEdges )
				Assert.Equal(ranking.FeedBackEdges.Contains(e),balanced[e.Source] > balanced[e.Target]);
		}

		[Fact]
		public void CycleRemovalCopesWithParallelEdgesAndSelfLoops() {
			GmpGraph g = TestGraphs.Gmp("a b","a b","a b","b a","b b");
			// Only the single b a edge is reversed; the self loop b b is not reported.
			Assert.Equal(new[] { "ba" },new BralalorGreedyCycleRemoval().DoCycleRemoval(g).Select(e => (string)g[e]));
		}

		[Fact]
		public void DepthFirstOrderGivesATreeNoCrossings() {
			// Nodes are created r, x, y, y1, x1, and before ordering the edges x x1 and y y1 cross
			// once.
			BralalorHierarchy h = Hierarchy(TestGraphs.Gmp("r","x","y","y1","x1","r x","r y","x x1","y y1"));
			Assert.Equal(1,h.CrossCount());
			new BralalorHierarchyOrdering(h).DoOrderAssignment();
			Assert.Equal(0,h.CrossCount());
			Assert.Equal("x1 y1",Names(h,3));
		}

		[Fact]
		public void CrossingReductionNeverEndsWithMoreCrossingsThanItStarted() {
			// Ranks put a, b and c on rank 1 and d, e and f on rank 2, and before ordering each of
			// a f, b e and c d crosses the other two.
			BralalorHierarchy h = Hierarchy(TestGraphs.Gmp("a","b","c","d","e","f","a f","b e","c d"));
			Assert.Equal(3,h.CrossCount());
			new BralalorSugiyamaOrdering(h).DoOrderAssignment();
			Assert.Equal(0,h.CrossCount());
			var rnd = new Random(5);
			// Sixty random edges among 25 nodes are fixed by seed 5. A target offset of 1 to 24
			// modulo 25 never equals the source, so there are no self loops.
			h = Hierarchy(TestGraphs.Gmp(Enumerable.Range(0,60).Select(i => rnd.Next(25)).Select(i => "v" + i + " v" + (i + 1 + rnd.Next(24)) % 25).ToArray()));
			new BralalorHierarchyOrdering(h).DoOrderAssignment();
			int before = h.CrossCount();
			new BralalorSugiyamaOrdering(h).DoOrderAssignment();
			// Sugiyama ordering, starting from the depth-first order, may only keep or lower the
			// crossing count.
			Assert.InRange(h.CrossCount(),0,before);

			// The constrained heuristic keeps locked x, y and b in order; x and y, with no edge up,
			// take their place from b.
			GmpGraph g = TestGraphs.Gmp("x","y","u","a b","b c","b d","x d","y d","u d");
			h = Hierarchy(g);
			foreach ( GmpNode n in g.AllNodes.Where(n => new[] { "x","y","b" }.Contains((string)g[n])) )
				h.SetNodeLock(h.GraphCopy.CopyNode(n),true);
			// Ranks put a on rank 1, x, y, u and b on rank 2, and c and d on rank 3.
			Assert.Equal(3,h.CrossCount());
			new BralalorSugiyamaOrdering(h) { ConstrainedTwoLayerHeuristic = true }.DoOrderAssignment();
			// u moves in between the locked x and y, which keep their order ahead of b.
			Assert.Equal("x u y b",Names(h,2));
			Assert.Equal(0,h.CrossCount());
		}

		[Fact]
		public void TwoVerticesAreSetApartByTheirHalfSizesAndTheGap() {
			var g = TestGraphs.Make("a b");
			foreach ( BralalorHierarchyOrientation orientation in Orientations ) {
				var layout = TestGraphs.Sized(g,40,20);
				new Rank(g,layout) { LayerSeparation = 60,VertexSeparation = 30,Orientation = orientation }.Compute();
				Vector ab = layout.GetCentre("b") - layout.GetCentre("a");
				// Centres part by half of each box plus the layer gap. That is 10 + 60 + 10 = 80
				// vertically and 20 + 30 + 20 = 70 horizontally, where VertexSeparation is the
				// layer gap.
				Assert.Equal(orientation == BralalorHierarchyOrientation.TopToBottom ? new Vector(0,80) : orientation == BralalorHierarchyOrientation.BottomToTop ? new Vector(0,-80)
					: orientation == BralalorHierarchyOrientation.LeftToRight ? new Vector(70,0) : new Vector(-70,0),ab);
			}
		}

		[Fact]
		public void VerticesWithoutEdgesShareOneLayer() {
			foreach ( Graph g in new[] { TestGraphs.Make("a","b","c"),TestGraphs.Make("a","b") } ) {
				var layout = TestGraphs.Sized(g,40,20);
				// With no edges all vertices share one layer at 0, spaced the 40 width plus 30
				// apart in vertex order; Take trims the expected list for the two-vertex graph.
				new Rank(g,layout) { VertexSeparation = 30 }.Compute();
				Assert.Equal(new[] { new Point(0,0),new Point(70,0),new Point(140,0) }.Take(g.VertexCount),g.Vertices.Select(v => layout.GetCentre(v)));
			}
		}

		[Fact]
		public void SelfLoopsAreLeftOutAndTheirPathsCleared() {
			var g = TestGraphs.Make("a a","a b","b c");
			var layout = TestGraphs.Sized(g,40,20);
			Edge<string> loop = g.Edges.First();
			// The loop is given a control point and a moved end point before the layout runs.
			layout.AddControlPoint(loop,new Point(5,5));
			layout.Geometry(loop).EndPoint1 = new Vector(3,3);
			new Rank(g,layout) { LayerSeparation = 60 }.Compute();
			// After Compute the loop's path holds just two points, both at a's centre (0,0).
			Assert.Equal(new[] { new Point(0,0),new Point(0,0) },layout.GetPathPoints(loop));
			// The loop adds no layer, so a, b and c step down by 20 + 60.
			Assert.Equal(new[] { 0.0,80,160 },g.Vertices.Select(v => layout.GetCentre(v).Y));
		}
	}
}
