/*
 * Exercises the compatibility graph types. It checks face cycles of planar twin graphs whose
 * rotations come from point positions, and splitting a face with a chord. It checks greedy cycle
 * removal with a topological sort. It also checks a graph copy that turns an edge into a chain
 * through dummy nodes, reverses it and leaves excluded edges out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using i2.NuGraph.Compatibility;
using i2.NuGraph.Layout.Compatibility;
using Xunit;

namespace i2.NuGraph.Layout.Tests {
	public class CompatibilityTests {
		/// <summary>A twin graph on nodes at the given points, each link "i j" an edge pair, rotations counter-clockwise.</summary>
		private static GmpGraph Embedded(Point[] at,params string[] links) {
			GmpGraph g = TestGraphs.Twin(at.Length,links);
			// Node indices run from 1, so index 1 takes at[0].
			foreach ( GmpNode node in g.AllNodes )
				g[node] = at[node.Index - 1];
			Func<GmpEdge,double> angle = e => {
				Vector v = (Point)g[e.Target] - (Point)g[e.Source];
				return Math.Atan2(v.Y,v.X);
			};
			// Atan2 lies in (-π, π], so each rotation runs counter-clockwise, starting just past
			// the negative x axis.
			g.SortEdges(Comparer<GmpEdge>.Create((e,f) => angle(e).CompareTo(angle(f))));
			return g;
		}

		private static readonly Point[] Square = { new Point(0,0),new Point(1,0),new Point(1,1),new Point(0,1) };

		/// <summary>The face lengths, each face walked once.</summary>
		private static List<int> FaceLengths(GmpGraph g) {
			List<int> lengths = TestGraphs.Faces(g).Select(face => MUtility.FaceCycleLength(face[0])).ToList();
			lengths.Sort();
			return lengths;
		}

		[Fact]
		public void FacesOfAnEmbeddedTwinGraphKeepEulersCount() {
			// This is the square plus diagonal 0-2: 5 links, so 10 edges. The two triangles and
			// the outer square give faces 3,3,4, which sum to 10 because each edge borders exactly
			// one face, and 4 - 5 + 3 = 2.
			GmpGraph g = Embedded(Square,"0 1","1 2","2 3","3 0","0 2");
			List<int> faces = FaceLengths(g);
			Assert.Equal(new[] { 3,3,4 },faces);
			Assert.Equal(g.EdgeCount,faces.Sum());
			Assert.Equal(2,g.NodeCount - g.EdgeCount / 2 + faces.Count);
			Assert.Equal(4,MUtility.FaceCycleLength(MUtility.MaxFaceOnGraph(g)));
			Assert.Equal(4,MUtility.FaceCycleLength(MUtility.MaxFaceOnNode(g.AllNodes.First)));
		}

		[Fact]
		public void AChordAddedAfterTwoCornersOfAFaceSplitsIt() {
			Point[] at = Square.Concat(new[] { new Point(0.5,-1),new Point(0.5,2) }).ToArray();
			// Nodes 4 and 5 sit below and above the square, adding triangles 0-4-1 and 2-5-3, so
			// the outer face runs round all six nodes.
			GmpGraph g = Embedded(at,"0 1","1 2","2 3","3 0","0 4","4 1","2 5","5 3");
			GmpNode a = g.AllNodes.First;
			GmpEdge atA = a.AdjEdges.First(e => (Point)g[e.Target] == Square[1]);
			GmpEdge atC = atA.FaceCycleSucc.FaceCycleSucc;
			GmpNode c = atC.Source;
			GmpEdge chord = g.CreateEdge2(atA,c,GmpListPos.End1);
			// Joined as reversals, the chord pair splits the square face into two triangles: 16
			// edges plus 2 give 3+3+3+3+6 = 18.
			g.SetReversal(chord,g.CreateEdge2(atC,a,GmpListPos.End1));
			Assert.Equal(new[] { 3,3,3,3,6 },FaceLengths(g));
			Assert.Equal(3,MUtility.FaceCycleLength(chord));
			Assert.Equal(3,MUtility.FaceCycleLength(chord.Reversal));
		}

		[Fact]
		public void GreedyCycleRemovalBreaksEveryCycle() {
			GmpGraph g = TestGraphs.Gmp("0 1","1 2","2 0","2 3","3 1","3 4","4 0");
			GmpEdgeList feedback = new BralalorGreedyCycleRemoval().DoCycleRemoval(g);
			Assert.InRange(feedback.Count,1,g.EdgeCount / 2);
			g.ReverseEdges(feedback);
			var inDegree = g.AllNodes.ToDictionary(v => v,v => v.InDegree);
			// In this Kahn-style sort, a node reaches in-degree zero only once all its
			// predecessors are sorted. Any cycle left after the reversal keeps its nodes out, so
			// sorted would fall short of NodeCount.
			var ready = new Queue<GmpNode>(g.AllNodes.Where(v => v.InDegree == 0));
			int sorted = 0;
			for ( ; ready.Count > 0; sorted++ ) {
				foreach ( GmpEdge e in ready.Dequeue().OutEdges ) {
					if ( --inDegree[e.Target] == 0 )
						ready.Enqueue(e.Target);
				}
			}
			Assert.Equal(g.NodeCount,sorted);
		}

		[Fact]
		public void GraphCopySplitsAnEdgeIntoAChainAndReversesIt() {
			var g = new GmpGraph();
			GmpNode a = g.CreateNode(), b = g.CreateNode(), c = g.CreateNode();
			GmpEdge ab = g.CreateEdge(a,b);
			g.CreateEdge(b,c);
			var copy = new BralalorGraphCopy(g);
			GmpEdge first = copy.CopyChain(ab).First;
			// Each split returns the new second half of the edge. Splitting first and then last
			// gives a chain of three edges through two dummy nodes, which with a, b and c makes
			// five copy nodes.
			GmpEdge last = copy.SplitEdge(first);
			copy.SplitEdge(last);
			GmpEdgeList chain = copy.CopyChain(ab);
			Assert.Equal(3,chain.Count);
			Assert.Same(copy.CopyNode(a),chain.First.Source);
			Assert.Same(copy.CopyNode(b),chain.Last.Target);
			for ( GmpEdge e = chain.First; e != chain.Last; e = chain.Succ(e) ) {
				Assert.Same(e.Target,chain.Succ(e).Source);
				Assert.True(copy.IsDummyNode(e.Target));
				Assert.Same(ab,copy.OriginalEdge(e));
			}
			Assert.Same(a,copy.OriginalNode(chain.First.Source));
			Assert.Equal(5,copy.CopyGraph.NodeCount);

			copy.ReverseEdge(ab);
			Assert.True(copy.IsReversed(ab));
			Assert.Same(copy.CopyNode(b),chain.First.Source);
			Assert.Same(copy.CopyNode(a),chain.Last.Target);
			Assert.Same(chain.First.Target,chain.Succ(chain.First).Source);
			// Reversing ab turns the whole chain, so the copy of b keeps only outgoing edges: into
			// the chain and on to c.
			Assert.Equal(0,copy.CopyNode(b).InDegree);
		}

		[Fact]
		public void GraphCopyLeavesExcludedEdgesOut() {
			var g = new GmpGraph();
			GmpNode a = g.CreateNode(), b = g.CreateNode();
			GmpEdge ab = g.CreateEdge(a,b), ba = g.CreateEdge(b,a);
			var copy = new BralalorGraphCopy(g,new GmpEdgeList(new[] { ba }));
			Assert.False(copy.ContainsEdge(ba));
			Assert.True(copy.ContainsEdge(ab));
			Assert.Equal(1,copy.CopyGraph.EdgeCount);
			Assert.Equal(0,copy.CopyNode(a).InDegree);
		}
	}
}
