// Replacement for the missing graph library, written from its callers: the network simplex rank assignment.
using System;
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
		// The tree grown over a component, its shift, and the arcs that leave it upwards and
		// downwards, by slack.
		private bool[] mInTree;
		private long mOffset;
		private readonly SortedSet<(long,int)> mOutgoing = new SortedSet<(long,int)>(), mIncoming = new SortedSet<(long,int)>();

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
		// tight arcs over each component instead, node by node: when no arc leaving the tree is
		// tight, shift the tree by the least slack of those arcs. At an optimum such a shift keeps
		// the cost, since the tree could move either way. Then each component starts at rank 0.
		private void TightenComponents(List<int>[] adjacent) {
			mInTree = new bool[mNodeCount + 1];
			var component = new List<int>();
			mMaxRank = 0;
			for ( int start = 1; start <= mNodeCount; start++ ) {
				if ( mInTree[start] )
					continue;
				component.Clear();
				mOutgoing.Clear();
				mIncoming.Clear();
				mOffset = 0;
				int next = start;
				while ( next > 0 ) {
					Join(next,adjacent,component);
					while ( mOutgoing.Count > 0 && mInTree[mHead[mOutgoing.Min.Item2]] )
						mOutgoing.Remove(mOutgoing.Min);
					while ( mIncoming.Count > 0 && mInTree[mTail[mIncoming.Min.Item2]] )
						mIncoming.Remove(mIncoming.Min);
					long up = mOutgoing.Count > 0 ? mOutgoing.Min.Item1 - mOffset : long.MaxValue;
					long down = mIncoming.Count > 0 ? mIncoming.Min.Item1 + mOffset : long.MaxValue;
					if ( up == long.MaxValue && down == long.MaxValue )
						break;
					next = up <= down ? mHead[mOutgoing.Min.Item2] : mTail[mIncoming.Min.Item2];
					mOffset += up <= down ? up : -down;
				}
				int min = int.MaxValue, max = int.MinValue;
				foreach ( int v in component ) {
					mRank[v] += (int)mOffset;
					min = Math.Min(min,mRank[v]);
					max = Math.Max(max,mRank[v]);
				}
				foreach ( int v in component )
					mRank[v] -= min;
				mMaxRank = Math.Max(mMaxRank,max - min);
			}
		}

		// Adds v to the tree, keeping its rank less the tree's shift, and queues its arcs that
		// leave the tree by their slack at no shift.
		private void Join(int v,List<int>[] adjacent,List<int> component) {
			mInTree[v] = true;
			component.Add(v);
			mRank[v] -= (int)mOffset;
			foreach ( int a in adjacent[v] ) {
				if ( mTail[a] == v && !mInTree[mHead[a]] )
					mOutgoing.Add(((long)mRank[mHead[a]] - mRank[v] - mDelta[a],a));
				else if ( mHead[a] == v && !mInTree[mTail[a]] )
					mIncoming.Add(((long)mRank[v] - mRank[mTail[a]] - mDelta[a],a));
			}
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
