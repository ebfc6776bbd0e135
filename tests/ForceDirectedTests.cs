/*
 * Runs the force-directed, Peacock, Tunkelang and clustered layouts over a path, a five-cycle and
 * two joined triangles, each with sized and with zero-size vertices. For each run it checks that
 * centres are finite and spread out, with edge lengths in range. Further tests switch the
 * force-directed phases on and off and compare phase 0 with Peacock's classic mode. Others check
 * that groups are pushed apart, pinned vertices keep their place, IterationEnded fires the
 * expected number of times, and a listener can abort a run. Several comparisons need exactly equal
 * centres, so they hold only while repeated runs give identical results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using i2.NuGraph.Layout.Algorithms.ForceDirected;
using i2.NuGraph.Representations;
using Xunit;

namespace i2.NuGraph.Layout.Tests {
	using Graph = BidirectionalGraph<string,Edge<string>>;
	using Layout = Layout<string,Edge<string>>;

	public class ForceDirectedTests {
		/// <summary>A path, a cycle and two triangles joined by an edge, each with 40x20 and with zero-size vertices, all at the origin.</summary>
		private static IEnumerable<Tuple<Graph,Layout>> Cases() {
			// Each graph instance is shared by both of its layouts, so every algorithm runs twice
			// on the same graph.
			var graphs = new[] {
				TestGraphs.Make("a b","b c","c d"),
				TestGraphs.Make("a b","b c","c d","d e","e a"),
				TestGraphs.Make("a b","b c","c a","d e","e f","f d","c d"),
			};
			foreach ( Graph g in graphs ) {
				yield return Tuple.Create(g,TestGraphs.Sized(g,40,20));
				yield return Tuple.Create(g,TestGraphs.Sized(g,0,0));
			}
		}

		/// <summary>Finite centres, no two closer than 30, every edge (but those in skip) between 40 and 160 long.</summary>
		private static void AssertSpread(Graph g,Layout layout,params Edge<string>[] skip) {
			List<Point> centres = g.Vertices.Select(v => layout.GetCentre(v)).ToList();
			// A NaN or infinite coordinate makes the sum NaN or infinite, so one check covers both
			// coordinates.
			Assert.All(centres,p => Assert.True(!double.IsNaN(p.X + p.Y) && !double.IsInfinity(p.X + p.Y),p.ToString()));
			for ( int i = 0 ; i < centres.Count ; i++ )
				for ( int j = i + 1 ; j < centres.Count ; j++ )
					Assert.True(( centres[i] - centres[j] ).Length > 30,centres[i] + " " + centres[j]);
			// Except compares edges by reference, so skip must hold the graph's own edge objects.
			foreach ( Edge<string> e in g.Edges.Except(skip) )
				Assert.InRange(Length(layout,e),40,160);
		}

		private static double Length(Layout layout,Edge<string> e) {
			return ( layout.GetCentre(e.Vertex1) - layout.GetCentre(e.Vertex2) ).Length;
		}

		private static Dictionary<string,Point> Centres(Graph g,Layout layout) {
			return g.Vertices.ToDictionary(v => v,v => layout.GetCentre(v));
		}

		[Fact]
		public void ForceDirectedSpreadsEachGraph() {
			foreach ( var c in Cases() ) {
				new ForceDirectedLayoutAlgorithm<Graph,string,Edge<string>>(c.Item1,c.Item2).Compute();
				AssertSpread(c.Item1,c.Item2);
			}
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void PeacockSpreadsEachGraph(bool classic) {
			foreach ( var c in Cases() ) {
				var alg = new PeacockLayoutAlgorithm<Graph,string,Edge<string>>(c.Item1,c.Item2);
				alg.ClassicMode = classic;
				alg.Compute();
				AssertSpread(c.Item1,c.Item2);
			}
			// A graph without vertices runs through as well.
			Graph empty = TestGraphs.Make();
			// There is no assertion: this run passes as long as Compute throws nothing.
			new PeacockLayoutAlgorithm<Graph,string,Edge<string>>(empty,TestGraphs.Sized(empty,40,20)) { ClassicMode = classic }.Compute();
		}

		[Fact]
		public void TunkelangSpreadsEachGraph() {
			foreach ( var c in Cases() ) {
				new TunkelangLayoutAlgorithm<Graph,string,Edge<string>>(c.Item1,c.Item2).Compute();
				AssertSpread(c.Item1,c.Item2);
			}
		}

		[Fact]
		public void ClusteredKeepsEachGroupTogether() {
			foreach ( var c in Cases() ) {
				Graph g = c.Item1;
				List<string> vertices = g.Vertices.ToList();
				// The first half of the vertices forms group x, the rest group y.
				var groups = vertices.ToDictionary(v => v,v => vertices.IndexOf(v) < vertices.Count / 2 ? "x" : "y");
				new ClusteredLayoutAlgorithm<Graph,string,Edge<string>>(g,c.Item2,groups).Compute();
				AssertSpread(g,c.Item2,g.Edges.Where(e => groups[e.Vertex1] != groups[e.Vertex2]).ToArray());
				// The groups are compared by the bounds of their centres only, with vertex sizes
				// ignored.
				Rect x = Bounds(c.Item2,vertices.Where(v => groups[v] == "x"));
				Rect y = Bounds(c.Item2,vertices.Where(v => groups[v] == "y"));
				Assert.False(x.IntersectsWith(y),x + " " + y);
			}
		}

		private static Rect Bounds(Layout layout,IEnumerable<string> vertices) {
			Rect r = Rect.Empty;
			foreach ( string v in vertices )
				r = GeometryExtensions.Union(r,new Rect(layout.GetCentre(v),new Size(0,0)));
			return r;
		}

		[Fact]
		public void ForceDirectedPhasesRunOnlyWhenOn() {
			Graph g = TestGraphs.Make("a b","b c","c a","d e","e f","f d","c d");
			Layout none = TestGraphs.Sized(g,40,20);
			var alg = new ForceDirectedLayoutAlgorithm<Graph,string,Edge<string>>(g,none);
			alg.RunPhase0 = false;
			alg.RunPhase1 = false;
			alg.Compute();
			// With phases 0 and 1 off, every centre stays at (20,10), where a fresh 40x20 layout
			// puts it.
			Assert.All(g.Vertices,v => Assert.Equal(new Point(20,10),none.GetCentre(v)));

			// Phase 0 alone is Peacock's classic mode without alignment.
			Layout phase0 = TestGraphs.Sized(g,40,20), peacock = TestGraphs.Sized(g,40,20);
			alg = new ForceDirectedLayoutAlgorithm<Graph,string,Edge<string>>(g,phase0);
			alg.RunPhase1 = false;
			alg.Compute();
			var classic = new PeacockLayoutAlgorithm<Graph,string,Edge<string>>(g,peacock);
			classic.ClassicMode = true;
			classic.AxialAlignment = false;
			classic.Compute();
			// Dictionary equality compares each vertex's point exactly, so phase 0 and classic
			// Peacock must agree to the last bit.
			Assert.Equal(Centres(g,peacock),Centres(g,phase0));

			// Phase 1 starts from there and moves the vertices on; phase 2 moves them again.
			Layout phase1 = TestGraphs.Sized(g,40,20), phase2 = TestGraphs.Sized(g,40,20);
			new ForceDirectedLayoutAlgorithm<Graph,string,Edge<string>>(g,phase1).Compute();
			Assert.NotEqual(Centres(g,phase0),Centres(g,phase1));
			// This run differs from the phase1 run only in RunPhase2 and VertexEdgeRepulsion, so
			// any change in the centres comes from those two settings.
			alg = new ForceDirectedLayoutAlgorithm<Graph,string,Edge<string>>(g,phase2);
			alg.RunPhase2 = true;
			alg.VertexEdgeRepulsion = true;
			alg.Compute();
			Assert.NotEqual(Centres(g,phase1),Centres(g,phase2));
			AssertSpread(g,phase2);
		}

		[Fact]
		public void ForceDirectedPhase2TakesASelfLoopAndVerticesOnOneSpot() {
			Graph g = TestGraphs.Make("a b","b c","c a","b b");
			Layout layout = TestGraphs.Sized(g,40,20);
			var alg = new ForceDirectedLayoutAlgorithm<Graph,string,Edge<string>>(g,layout);
			alg.RunPhase0 = false;
			// With phases 0 and 1 off, phase 2 starts with every vertex on the one spot a fresh
			// layout gives.
			alg.RunPhase1 = false;
			alg.RunPhase2 = true;
			alg.VertexEdgeRepulsion = true;
			alg.Compute();
			// Edges keep insertion order, so Last is the self-loop b b. Its length is zero, so it
			// is left out of the spread check.
			AssertSpread(g,layout,g.Edges.Last());
		}

		[Fact]
		public void ForceDirectedWithoutPhase0StartsFromTheGivenLayout() {
			Graph g = TestGraphs.Make("a b","b c","c d","d e","e a");
			Layout layout = TestGraphs.Sized(g,40,20);
			int i = 0;
			foreach ( string v in g.Vertices )
				layout.SetCenter(v,10 * i,7 * ( i++ % 3 ));
			layout.SetCenter("e",0,0); // on a's spot
			var alg = new ForceDirectedLayoutAlgorithm<Graph,string,Edge<string>>(g,layout);
			alg.RunPhase0 = false;
			alg.Compute();
			AssertSpread(g,layout);
		}

		[Fact]
		public void ClusteredPhase2PushesTheGroupsApart() {
			Graph g = TestGraphs.Make("a b","b c","c a","d e","e f","f d","c d");
			var groups = g.Vertices.ToDictionary(v => v,v => "abc".Contains(v) ? "x" : "y");
			Layout phase1 = TestGraphs.Sized(g,40,20), phase2 = TestGraphs.Sized(g,40,20);
			var alg = new ClusteredLayoutAlgorithm<Graph,string,Edge<string>>(g,phase1,groups);
			alg.RunPhase2 = false;
			alg.Compute();
			new ClusteredLayoutAlgorithm<Graph,string,Edge<string>>(g,phase2,groups).Compute();
			// The last edge, c to d, is the only one between the groups; phase 2 must stretch it
			// past 300.
			Edge<string> between = g.Edges.Last();
			Assert.InRange(Length(phase1,between),60,160);
			Assert.True(Length(phase2,between) > 300,Length(phase2,between).ToString());
		}

		[Fact]
		public void FixedVerticesStayFixed() {
			Graph g = TestGraphs.Make("a b","b c","c a","d e","e f","f d","c d");
			// With one pin the layouts align about it; with two they skip the alignment.
			foreach ( string[] pins in new[] { new[] { "a" },new[] { "a","e" } } ) {
				Layout fd = TestGraphs.Sized(g,40,20), peacock = TestGraphs.Sized(g,40,20), tunkelang = TestGraphs.Sized(g,40,20);
				foreach ( Layout layout in new[] { fd,peacock,tunkelang } ) {
					layout.SetCenter("a",100,100);
					layout.SetCenter("e",-100,50);
				}
				var forceDirected = new ForceDirectedLayoutAlgorithm<Graph,string,Edge<string>>(g,fd);
				forceDirected.AxialAlignment = true;
				var peacockAlg = new PeacockLayoutAlgorithm<Graph,string,Edge<string>>(g,peacock);
				var tunkelangAlg = new TunkelangLayoutAlgorithm<Graph,string,Edge<string>>(g,tunkelang);
				foreach ( string v in pins ) {
					forceDirected.SetFixedVertex(v,true);
					peacockAlg.SetFixedVertex(v,true);
					tunkelangAlg.SetFixedVertex(v,true);
				}
				forceDirected.Compute();
				peacockAlg.Compute();
				tunkelangAlg.Compute();
				foreach ( Layout layout in new[] { fd,peacock,tunkelang } ) {
					Assert.Equal(new Point(100,100),layout.GetCentre("a"));
					if ( pins.Length == 2 )
						Assert.Equal(new Point(-100,50),layout.GetCentre("e"));
					AssertSpread(g,layout,g.Edges.Last());
				}
			}
		}

		[Fact]
		public void IterationEndedReachesAListenerWithTheCurrentLayout() {
			Graph g = TestGraphs.Make("a b","b c","c d");
			Layout layout = TestGraphs.Sized(g,40,20);
			var alg = new ForceDirectedLayoutAlgorithm<Graph,string,Edge<string>>(g,layout);
			var seen = new List<Point>();
			// The listener reads the layout during the run, so each entry is a's centre at that
			// event.
			alg.IterationEnded += (sender,e) => seen.Add(layout.GetCentre("a"));
			alg.Compute();
			// Start, after phase 0, 200 phase-1 iterations and the end of phase 1.
			Assert.Equal(203,seen.Count);
			// seen[1] follows phase 0 and seen[2] the first phase-1 iteration, which must move a.
			Assert.NotEqual(seen[1],seen[2]);
			// The last event comes after the final move.
			Assert.Equal(layout.GetCentre("a"),seen.Last());
		}

		[Fact]
		public void AbortFromIterationEndedStopsPeacockBeforeItsAlignment() {
			Graph g = TestGraphs.Make("a b","b c","c d");
			Layout full = TestGraphs.Sized(g,40,20), aborted = TestGraphs.Sized(g,40,20);
			var alg = new PeacockLayoutAlgorithm<Graph,string,Edge<string>>(g,full);
			int events = 0;
			alg.IterationEnded += (sender,e) => events++;
			alg.Compute();

			// The last event follows the alignment, the one before it the solve.
			alg = new PeacockLayoutAlgorithm<Graph,string,Edge<string>>(g,aborted);
			Dictionary<string,Point> solved = null;
			int count = 0;
			alg.IterationEnded += (sender,e) => {
				// The abort comes at the second-to-last event, just after the solve. No further
				// event may follow, and the centres must stay as seen at the abort. They must also
				// differ from the full run's, which shows the alignment would have moved vertices
				// and was skipped.
				if ( ++count == events - 1 ) {
					solved = Centres(g,aborted);
					alg.Abort();
				}
			};
			alg.Compute();
			Assert.Equal(events - 1,count);
			Assert.Equal(solved,Centres(g,aborted));
			Assert.NotEqual(Centres(g,full),solved);
		}
	}
}
