// Replacement for the missing graph library, written from its callers: the minimum-cost-flow solver.
using System;
using System.Collections.Generic;
using i2.NuGraph.Concepts;

namespace i2.NuGraph.Algorithms.MinimumCostFlow {
	/// <summary>
	/// How a vertex's supply bounds its net outflow.
	/// </summary>
	public enum SupplyType {
		/// <summary>Outflow less inflow is at least the supply; a negative supply is a demand.</summary>
		GreaterOrEqual
	}

	/// <summary>
	/// The outcome of a minimum-cost-flow computation.
	/// </summary>
	public enum ProblemType {
		/// <summary>No flow meets the bounds and supplies.</summary>
		Infeasible,
		/// <summary>A flow of least cost was found.</summary>
		Optimal
	}

	/// <summary>
	/// Minimum-cost flow by the primal network simplex method: integer flows within each edge's
	/// bounds, every vertex's net outflow at least its supply, least total cost. Each edge is a
	/// separate arc from Vertex1 to Vertex2, parallel ones included.
	/// </summary>
	public class NetworkSimplexAlgorithm<TGraph,TVertex,TEdge>
	where TGraph : IVertexListGraph<TVertex,TEdge>,IEdgeListGraph<TVertex,TEdge>
	where TEdge : IEdge<TVertex> {
		private const int Lower = 1, Tree = 0, Upper = -1;
		private const long Infinite = long.MaxValue / 4;

		private readonly TGraph mGraph;
		private readonly Func<TVertex,int> mSupply;
		private readonly Func<TEdge,int> mCost;
		private readonly Func<TEdge,int> mLowerBound;
		private readonly Func<TEdge,int> mUpperBound;
		private readonly Dictionary<TVertex,int> mVertexIndex = new Dictionary<TVertex,int>();
		private readonly Dictionary<TEdge,int> mEdgeIndex = new Dictionary<TEdge,int>();
		private ProblemType mProblemType = ProblemType.Infeasible;
		private long mTotalCost;

		// Arcs: the graph's edges, then per vertex a first tree arc to or from an added root, then
		// free arcs from the root that take up the slack of the supplies that are not demands.
		private int mArcCount;
		private int[] mSource, mTarget, mState;
		private long[] mCapacity, mArcCost, mFlow, mLower;
		private int mNextArc;

		// The spanning tree: the parent of each vertex, the arc to it and that arc's direction
		// (1 when it runs from the vertex to its parent), children lists, depth and potential.
		private int[] mParent, mPred, mDirection, mFirstChild, mNextSibling, mPrevSibling, mDepth;
		private long[] mPotential;
		private readonly Stack<int> mStack = new Stack<int>();

		/// <summary>
		/// Set up the problem on graph with the given supply per vertex, and cost and flow bounds
		/// per edge. blockSize, reserved1 and reserved2 are not used by this replacement.
		/// </summary>
		public NetworkSimplexAlgorithm(TGraph graph,SupplyType supplyType,Func<TVertex,int> supply,Func<TEdge,int> cost,Func<TEdge,int> lowerBound,Func<TEdge,int> upperBound,int blockSize,bool reserved1,bool reserved2) {
			mGraph = graph;
			mSupply = supply;
			mCost = cost;
			mLowerBound = lowerBound;
			mUpperBound = upperBound;
		}

		/// <summary>Optimal when a feasible flow was found, else Infeasible.</summary>
		public ProblemType ProblemType { get { return mProblemType; } }

		/// <summary>The total cost of the flow found.</summary>
		public long TotalCost { get { return mTotalCost; } }

		/// <summary>
		/// The dual potential of v: on every edge the reduced cost, cost + potential(Vertex1) -
		/// potential(Vertex2), is 0 when the flow lies strictly within its bounds, at least 0 when
		/// it is at the lower bound and at most 0 when it is at the upper bound.
		/// </summary>
		public int NodePotential(TVertex v) {
			return (int)mPotential[mVertexIndex[v]];
		}

		/// <summary>The flow on e.</summary>
		public int ArcFlow(TEdge e) {
			int a = mEdgeIndex[e];
			return (int)(mFlow[a] + mLower[a]);
		}

		/// <summary>Find a flow of least cost.</summary>
		public void Compute() {
			foreach ( TVertex v in mGraph.Vertices )
				mVertexIndex[v] = mVertexIndex.Count;
			int n = mVertexIndex.Count, m = 0;
			foreach ( TEdge e in mGraph.Edges )
				mEdgeIndex[e] = m++;
			int root = n;
			mSource = new int[m + 2 * n];
			mTarget = new int[m + 2 * n];
			mState = new int[m + 2 * n];
			mCapacity = new long[m + 2 * n];
			mArcCost = new long[m + 2 * n];
			mFlow = new long[m + 2 * n];
			mLower = new long[m];
			var supply = new long[n];
			foreach ( TVertex v in mGraph.Vertices )
				supply[mVertexIndex[v]] = mSupply(v);
			long maxCost = 0;
			bool feasible = true;
			foreach ( KeyValuePair<TEdge,int> pair in mEdgeIndex ) {
				int a = pair.Value;
				mSource[a] = mVertexIndex[pair.Key.Vertex1];
				mTarget[a] = mVertexIndex[pair.Key.Vertex2];
				mArcCost[a] = mCost(pair.Key);
				mLower[a] = mLowerBound(pair.Key);
				mCapacity[a] = mUpperBound(pair.Key) - mLower[a];
				feasible &= mCapacity[a] >= 0;
				supply[mSource[a]] -= mLower[a];
				supply[mTarget[a]] += mLower[a];
				mState[a] = Lower;
				maxCost = Math.Max(maxCost,Math.Abs(mArcCost[a]));
			}
			// An artificial arc costs more than any path of real arcs, so none carries flow at the
			// optimum unless no feasible flow exists.
			long artificialCost = (maxCost + 1) * (n + 1);
			mParent = new int[n + 1];
			mPred = new int[n + 1];
			mDirection = new int[n + 1];
			mFirstChild = new int[n + 1];
			mNextSibling = new int[n + 1];
			mPrevSibling = new int[n + 1];
			mDepth = new int[n + 1];
			mPotential = new long[n + 1];
			mParent[root] = -1;
			mFirstChild[root] = -1;
			mArcCount = m + n;
			for ( int u = n - 1; u >= 0; u-- ) {
				int a = m + u;
				mFirstChild[u] = -1;
				Attach(u,root);
				mPred[u] = a;
				mDepth[u] = 1;
				mState[a] = Tree;
				mCapacity[a] = Infinite;
				if ( supply[u] >= 0 ) {
					// The artificial arc u -> root carries the supply for now; a free arc
					// root -> u may later take up its slack.
					mDirection[u] = 1;
					mSource[a] = u;
					mTarget[a] = root;
					mFlow[a] = supply[u];
					mArcCost[a] = artificialCost;
					mPotential[u] = -artificialCost;
					mSource[mArcCount] = root;
					mTarget[mArcCount] = u;
					mCapacity[mArcCount] = Infinite;
					mState[mArcCount++] = Lower;
				} else {
					// The free arc root -> u meets the demand for now.
					mDirection[u] = -1;
					mSource[a] = root;
					mTarget[a] = u;
					mFlow[a] = -supply[u];
				}
			}
			if ( !feasible )
				return;
			int entering;
			while ( (entering = FindEnteringArc()) >= 0 )
				Pivot(entering);
			for ( int u = 0; u < n; u++ ) {
				if ( mArcCost[m + u] == artificialCost && mFlow[m + u] > 0 )
					return;
			}
			mProblemType = ProblemType.Optimal;
			for ( int a = 0; a < m; a++ )
				mTotalCost += mArcCost[a] * (mFlow[a] + mLower[a]);
		}

		private long ReducedCost(int a) {
			return mArcCost[a] + mPotential[mSource[a]] - mPotential[mTarget[a]];
		}

		// Block search: the arc of most negative violation in the first block that has one.
		private int FindEnteringArc() {
			int block = Math.Max(10,(int)Math.Sqrt(mArcCount)), count = block, best = -1;
			long min = 0;
			for ( int k = 0; k < mArcCount; k++ ) {
				int a = mNextArc;
				mNextArc = (mNextArc + 1) % mArcCount;
				long violation = mState[a] * ReducedCost(a);
				if ( violation < min ) {
					min = violation;
					best = a;
				}
				if ( --count == 0 ) {
					if ( best >= 0 )
						break;
					count = block;
				}
			}
			return best;
		}

		private void Pivot(int entering) {
			// Flow goes round the cycle from first along the entering arc to second.
			int first = mSource[entering], second = mTarget[entering];
			if ( mState[entering] == Upper ) {
				first = mTarget[entering];
				second = mSource[entering];
			}
			int join = first, other = second;
			while ( join != other ) {
				if ( mDepth[join] >= mDepth[other] )
					join = mParent[join];
				else
					other = mParent[other];
			}
			// The leaving arc is the last blocking one met from join round the cycle, which keeps
			// the tree strongly feasible and prevents cycling.
			long delta = mCapacity[entering];
			int leaving = -1, side = 0;
			for ( int u = first; u != join; u = mParent[u] ) {
				long d = mDirection[u] == -1 ? mCapacity[mPred[u]] - mFlow[mPred[u]] : mFlow[mPred[u]];
				if ( d < delta ) {
					delta = d;
					leaving = u;
					side = 1;
				}
			}
			for ( int u = second; u != join; u = mParent[u] ) {
				long d = mDirection[u] == 1 ? mCapacity[mPred[u]] - mFlow[mPred[u]] : mFlow[mPred[u]];
				if ( d <= delta ) {
					delta = d;
					leaving = u;
					side = 2;
				}
			}
			if ( delta > 0 ) {
				long value = mState[entering] * delta;
				mFlow[entering] += value;
				for ( int u = mSource[entering]; u != join; u = mParent[u] )
					mFlow[mPred[u]] -= mDirection[u] * value;
				for ( int u = mTarget[entering]; u != join; u = mParent[u] )
					mFlow[mPred[u]] += mDirection[u] * value;
			}
			if ( side == 0 ) {
				mState[entering] = -mState[entering];
				return;
			}
			int leavingArc = mPred[leaving];
			mState[leavingArc] = mFlow[leavingArc] == 0 ? Lower : Upper;
			mState[entering] = Tree;
			int uIn = side == 1 ? first : second, vIn = side == 1 ? second : first;
			// Hang the subtree cut off below the leaving arc from vIn, reversing the path from uIn
			// up to the leaving arc.
			int x = uIn, newParent = vIn, newPred = entering, newDirection = mSource[entering] == uIn ? 1 : -1;
			while ( true ) {
				int oldParent = mParent[x], oldPred = mPred[x], oldDirection = mDirection[x];
				Detach(x);
				Attach(x,newParent);
				mPred[x] = newPred;
				mDirection[x] = newDirection;
				if ( x == leaving )
					break;
				newParent = x;
				newPred = oldPred;
				newDirection = -oldDirection;
				x = oldParent;
			}
			long shift = mPotential[vIn] - mDirection[uIn] * mArcCost[entering] - mPotential[uIn];
			var stack = mStack;
			stack.Push(uIn);
			while ( stack.Count > 0 ) {
				int u = stack.Pop();
				mPotential[u] += shift;
				mDepth[u] = mDepth[mParent[u]] + 1;
				for ( int c = mFirstChild[u]; c >= 0; c = mNextSibling[c] )
					stack.Push(c);
			}
		}

		private void Detach(int x) {
			if ( mPrevSibling[x] >= 0 )
				mNextSibling[mPrevSibling[x]] = mNextSibling[x];
			else
				mFirstChild[mParent[x]] = mNextSibling[x];
			if ( mNextSibling[x] >= 0 )
				mPrevSibling[mNextSibling[x]] = mPrevSibling[x];
		}

		private void Attach(int x,int parent) {
			mParent[x] = parent;
			mPrevSibling[x] = -1;
			mNextSibling[x] = mFirstChild[parent];
			if ( mFirstChild[parent] >= 0 )
				mPrevSibling[mFirstChild[parent]] = x;
			mFirstChild[parent] = x;
		}
	}
}
