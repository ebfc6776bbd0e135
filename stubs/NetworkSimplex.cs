// Replacement for the missing graph library, written from its callers: the network simplex rank assignment.
using System.Collections.Generic;
using i2.NuGraph.Algorithms.MinimumCostFlow;
using i2.NuGraph.Concepts;
using i2.NuGraph.Representations;

namespace i2.NuGraph.Algorithms.Utilities.NetworkSimplex {
	/// <summary>
	/// Integer ranks that minimise the sum of weight times length over the arcs, where an arc's
	/// length is the rank of its head less the rank of its tail and must be at least its delta.
	/// Node and arc ids are 1-based. The ranks come from a spanning tree of tight arcs in each
	/// weakly connected component, shifted so that the component's least rank is 0. The problem
	/// is solved as the dual of a transshipment problem; arcs from a node to itself are ignored.
	/// </summary>
	public class NetworkSimplexEngine {
		private int mNodeCount;
		private int[] mTail, mHead, mWeight, mDelta, mRank;
		private int mMaxRank;

		/// <summary>Make room for nodes 1..nodeCount and arcs 1..arcCount.</summary>
		public void Initialise(int nodeCount,int arcCount) {
			mNodeCount = nodeCount;
			mTail = new int[arcCount + 1];
			mHead = new int[arcCount + 1];
			mWeight = new int[arcCount + 1];
			mDelta = new int[arcCount + 1];
			mRank = new int[nodeCount + 1];
		}

		/// <summary>Set arc arcId to run from tailNodeId to headNodeId.</summary>
		public void AddArc(int arcId,int tailNodeId,int headNodeId) {
			mTail[arcId] = tailNodeId;
			mHead[arcId] = headNodeId;
		}

		/// <summary>Set the weight (at least 0) of an arc's length in the sum minimised.</summary>
		public void SetArcWeight(int arcId,int weight) {
			mWeight[arcId] = weight;
		}

		/// <summary>Set the least length of an arc.</summary>
		public void SetArcDelta(int arcId,int delta) {
			mDelta[arcId] = delta;
		}

		/// <summary>The weight of an arc.</summary>
		public int GetArcWeight(int arcId) {
			return mWeight[arcId];
		}

		/// <summary>The rank of a node after Run.</summary>
		public int GetNodeRank(int nodeId) {
			return mRank[nodeId];
		}

		/// <summary>The largest rank after Run.</summary>
		public int MaxRank { get { return mMaxRank; } }

		/// <summary>
		/// Assign the ranks. The arcs must form no cycle of positive total delta.
		/// </summary>
		public void Run() {
			// Dual problem: a flow on each arc with cost -delta, each node supplying its outgoing
			// weight less its incoming weight. The tree potentials, negated, are optimal ranks.
			var graph = new BidirectionalGraph<int,Arc>(false,true);
			var supply = new int[mNodeCount + 1];
			var adjacent = new List<int>[mNodeCount + 1];
			int capacity = 1;
			for ( int v = 1; v <= mNodeCount; v++ ) {
				graph.AddVertex(v);
				adjacent[v] = new List<int>();
			}
			for ( int a = 1; a < mTail.Length; a++ ) {
				if ( mTail[a] == mHead[a] )
					continue;
				graph.AddEdge(new Arc(a,mTail[a],mHead[a]));
				supply[mTail[a]] += mWeight[a];
				supply[mHead[a]] -= mWeight[a];
				capacity += mWeight[a];
				adjacent[mTail[a]].Add(a);
				adjacent[mHead[a]].Add(a);
			}
			var solver = new NetworkSimplexAlgorithm<BidirectionalGraph<int,Arc>,int,Arc>(graph,SupplyType.GreaterOrEqual,v => supply[v],e => -mDelta[e.Id],e => 0,e => capacity,0,false,false);
			solver.Compute();
			for ( int v = 1; v <= mNodeCount; v++ )
				mRank[v] = -solver.NodePotential(v);
			TightenComponents(adjacent);
		}

		// The solver's tree may join parts of a component only through its root. Grow a tree of
		// tight arcs over each component instead: while it does not span the component, shift it
		// by the least slack of an arc leaving it. At an optimum every such shift keeps the cost,
		// since the tree could move either way. Then each component starts at rank 0.
		private void TightenComponents(List<int>[] adjacent) {
			var inTree = new bool[mNodeCount + 1];
			var component = new List<int>();
			mMaxRank = 0;
			for ( int start = 1; start <= mNodeCount; start++ ) {
				if ( inTree[start] )
					continue;
				component.Clear();
				Grow(start,adjacent,inTree,component);
				while ( true ) {
					int best = 0;
					long bestSlack = long.MaxValue;
					foreach ( int v in component ) {
						foreach ( int a in adjacent[v] ) {
							if ( inTree[mTail[a]] != inTree[mHead[a]] && Slack(a) < bestSlack ) {
								bestSlack = Slack(a);
								best = a;
							}
						}
					}
					if ( best == 0 )
						break;
					int shift = inTree[mTail[best]] ? (int)bestSlack : -(int)bestSlack;
					foreach ( int v in component )
						mRank[v] += shift;
					Grow(inTree[mTail[best]] ? mHead[best] : mTail[best],adjacent,inTree,component);
				}
				int min = int.MaxValue, max = int.MinValue;
				foreach ( int v in component ) {
					min = System.Math.Min(min,mRank[v]);
					max = System.Math.Max(max,mRank[v]);
				}
				foreach ( int v in component )
					mRank[v] -= min;
				mMaxRank = System.Math.Max(mMaxRank,max - min);
			}
		}

		// Adds to the tree every node joined to start by tight arcs outside it.
		private void Grow(int start,List<int>[] adjacent,bool[] inTree,List<int> component) {
			var stack = new Stack<int>();
			inTree[start] = true;
			component.Add(start);
			stack.Push(start);
			while ( stack.Count > 0 ) {
				int v = stack.Pop();
				foreach ( int a in adjacent[v] ) {
					int w = mTail[a] == v ? mHead[a] : mTail[a];
					if ( !inTree[w] && Slack(a) == 0 ) {
						inTree[w] = true;
						component.Add(w);
						stack.Push(w);
					}
				}
			}
		}

		private long Slack(int a) {
			return (long)mRank[mHead[a]] - mRank[mTail[a]] - mDelta[a];
		}

		private class Arc : IEdge<int> {
			public readonly int Id;
			private readonly int mTail, mHead;

			public Arc(int id,int tail,int head) {
				Id = id;
				mTail = tail;
				mHead = head;
			}

			public int Vertex1 { get { return mTail; } }

			public int Vertex2 { get { return mHead; } }
		}
	}
}
