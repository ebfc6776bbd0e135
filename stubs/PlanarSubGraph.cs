// Replacement for the missing graph library, written from its callers: the planar subgraph engine.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace i2.NuGraph.Algorithms.Utilities.PlanarSubGraph {
	/// <summary>
	/// Chooses "pale" edges of an undirected multigraph whose removal leaves a maximal planar
	/// subgraph, and a planar rotation of the kept edges. Nodes, edges, the pale list and the
	/// rotation are 1-based. Edges are added greedily, a spanning forest first, in an order that
	/// Alpha perturbs at random; the best of the restarts is kept. A planar graph keeps every edge.
	/// </summary>
	public class PlanarSubGraphEngine {
		private int mNodeCount;
		private int[] mEdgeU, mEdgeV;
		private int[][] mAdjacency;

		/// <summary>How strongly the edge order is randomised, from 0 (not at all) to 1.</summary>
		public double Alpha { get; set; }

		/// <summary>Whether Run also gives a planar rotation of the edges at each node.</summary>
		public bool Embed { get; set; }

		/// <summary>The number of randomised restarts.</summary>
		public int MaxIter { get; set; }

		/// <summary>The seed of the random edge orders.</summary>
		public int Seed { get; set; }

		/// <summary>No restart begins after this many seconds.</summary>
		public double MaxRunTime { get; set; }

		/// <summary>The seconds the last Run took.</summary>
		public double RunTime { get; private set; }

		/// <summary>The number of pale edges.</summary>
		public int PaleCount { get; private set; }

		/// <summary>The pale edge ids at 1..PaleCount.</summary>
		public int[] PaleEdges { get; private set; }

		/// <summary>With Embed, the number of edges at each node 1..n, pale ones included.</summary>
		public int[] NodeDegrees { get; private set; }

		/// <summary>Make room for nodes 1..nodeCount and edges 1..edgeCount.</summary>
		public void Initialise(int nodeCount,int edgeCount) {
			mNodeCount = nodeCount;
			mEdgeU = new int[edgeCount + 1];
			mEdgeV = new int[edgeCount + 1];
		}

		/// <summary>Set edge e to join nodes u and v.</summary>
		public void SetEdge(int e,int u,int v) {
			mEdgeU[e] = u;
			mEdgeV[e] = v;
		}

		/// <summary>
		/// With Embed, the j-th edge (1-based) at node v: the kept edges in the cyclic order of a
		/// planar embedding, then the pale ones.
		/// </summary>
		public int GetAdjEdge(int v,int j) {
			return mAdjacency[v][j];
		}

		/// <summary>Choose the pale edges and, with Embed, the rotation.</summary>
		public void Run() {
			Stopwatch watch = Stopwatch.StartNew();
			int m = mEdgeU.Length - 1;
			// The first edge joining the same two nodes stands for all of them in planarity tests.
			var first = new Dictionary<long,int>();
			var representative = new int[m + 1];
			for ( int e = 1; e <= m; e++ ) {
				long key = (long)Math.Min(mEdgeU[e],mEdgeV[e]) * (mNodeCount + 1) + Math.Max(mEdgeU[e],mEdgeV[e]);
				if ( !first.TryGetValue(key,out representative[e]) )
					first[key] = representative[e] = e;
			}
			bool[] best = null;
			int bestPale = int.MaxValue;
			var random = new Random(Seed);
			var keys = new double[m];
			var tester = new LeftRightTest(mNodeCount,mEdgeU,mEdgeV);
			for ( int iteration = 0; iteration < (Alpha > 0 ? Math.Max(1,MaxIter) : 1); iteration++ ) {
				if ( iteration > 0 && watch.Elapsed.TotalSeconds > MaxRunTime )
					break;
				var order = new int[m];
				for ( int i = 0; i < m; i++ ) {
					order[i] = i + 1;
					keys[i] = (1 - Alpha) * i / m + Alpha * random.NextDouble();
				}
				Array.Sort((double[])keys.Clone(),order);
				int pale;
				bool[] kept = Greedy(order,representative,tester,out pale);
				if ( pale < bestPale ) {
					best = kept;
					bestPale = pale;
				}
				if ( pale == 0 )
					break;
			}
			PaleCount = bestPale == int.MaxValue ? 0 : bestPale;
			PaleEdges = new int[PaleCount + 1];
			for ( int e = 1, j = 0; e <= m; e++ ) {
				if ( !best[e] )
					PaleEdges[++j] = e;
			}
			if ( Embed )
				BuildRotation(best,representative,tester);
			RunTime = watch.Elapsed.TotalSeconds;
		}

		// Keeps the edges of a spanning forest, then each further edge whose representative keeps
		// the graph planar.
		private bool[] Greedy(int[] order,int[] representative,LeftRightTest tester,out int pale) {
			int m = order.Length;
			var kept = new bool[m + 1];
			var simple = new List<int>();
			for ( int e = 1; e <= m; e++ ) {
				if ( representative[e] == e )
					simple.Add(e);
			}
			if ( !tester.IsPlanar(simple,false) ) {
				simple.Clear();
				var component = new int[mNodeCount + 1];
				for ( int v = 1; v <= mNodeCount; v++ )
					component[v] = v;
				foreach ( int e in order ) {
					int a = Find(component,mEdgeU[e]), b = Find(component,mEdgeV[e]);
					if ( representative[e] == e && a != b ) {
						component[a] = b;
						kept[e] = true;
						simple.Add(e);
					}
				}
				foreach ( int e in order ) {
					if ( representative[e] != e || kept[e] || (mNodeCount >= 3 && simple.Count >= 3 * mNodeCount - 6) )
						continue;
					simple.Add(e);
					if ( tester.IsPlanar(simple,false) )
						kept[e] = true;
					else
						simple.RemoveAt(simple.Count - 1);
				}
			}
			pale = 0;
			foreach ( int e in simple )
				kept[e] = true;
			for ( int e = 1; e <= m; e++ ) {
				kept[e] = kept[representative[e]];
				if ( !kept[e] )
					pale++;
			}
			return kept;
		}

		private static int Find(int[] component,int v) {
			while ( component[v] != v )
				v = component[v] = component[component[v]];
			return v;
		}

		// Lists each node's kept edges in planar order, each parallel edge beside its
		// representative (after it at the representative's first node, before it at the other,
		// which makes the pair bound a face of two edges), then the pale edges.
		private void BuildRotation(bool[] kept,int[] representative,LeftRightTest tester) {
			int m = kept.Length - 1;
			var simple = new List<int>();
			var parallel = new List<int>[m + 1];
			for ( int e = 1; e <= m; e++ ) {
				if ( representative[e] == e && kept[e] )
					simple.Add(e);
				else if ( kept[e] ) {
					if ( parallel[representative[e]] == null )
						parallel[representative[e]] = new List<int>();
					parallel[representative[e]].Add(e);
				}
			}
			tester.IsPlanar(simple,true);
			var lists = new List<int>[mNodeCount + 1];
			for ( int v = 1; v <= mNodeCount; v++ ) {
				lists[v] = new List<int> { 0 };
				foreach ( int e in tester.Rotation(v) ) {
					if ( parallel[e] != null && v != mEdgeU[e] )
						for ( int i = parallel[e].Count - 1; i >= 0; i-- )
							lists[v].Add(parallel[e][i]);
					lists[v].Add(e);
					if ( parallel[e] != null && v == mEdgeU[e] )
						lists[v].AddRange(parallel[e]);
				}
			}
			for ( int e = 1; e <= m; e++ ) {
				if ( !kept[e] ) {
					lists[mEdgeU[e]].Add(e);
					lists[mEdgeV[e]].Add(e);
				}
			}
			mAdjacency = new int[mNodeCount + 1][];
			NodeDegrees = new int[mNodeCount + 1];
			for ( int v = 1; v <= mNodeCount; v++ ) {
				mAdjacency[v] = lists[v].ToArray();
				NodeDegrees[v] = lists[v].Count - 1;
			}
		}

		/// <summary>
		/// The left-right planarity test (de Fraysseix, Ossona de Mendez and Rosenstiehl, as set
		/// out by Brandes) on a simple graph given as a list of edge ids, with an embedding.
		/// Depth-first searches use explicit stacks.
		/// </summary>
		private class LeftRightTest {
			private class Pair {
				public int LeftLow = -1, LeftHigh = -1, RightLow = -1, RightHigh = -1;

				public void Swap() {
					int low = LeftLow, high = LeftHigh;
					LeftLow = RightLow;
					LeftHigh = RightHigh;
					RightLow = low;
					RightHigh = high;
				}
			}

			private readonly int mNodeCount;
			private readonly int[] mEdgeU, mEdgeV;
			private readonly int[] mHeight, mParentEdge, mNext;
			private readonly int[] mSource, mTarget, mLowpt, mLowpt2, mNesting, mRef, mSide, mLowptEdge;
			private readonly Pair[] mStackBottom;
			private readonly List<int>[] mAdjacent, mOrdered;
			private readonly List<Pair> mStack = new List<Pair>();
			private readonly List<int> mRoots = new List<int>();
			// Rotation: the clockwise and anticlockwise neighbours of each half edge, 2e at the
			// source of e and 2e+1 at its target, and one half edge per node.
			private readonly int[] mClockwise, mAnticlockwise, mFirst;

			public LeftRightTest(int nodeCount,int[] edgeU,int[] edgeV) {
				int m = edgeU.Length;
				mNodeCount = nodeCount;
				mEdgeU = edgeU;
				mEdgeV = edgeV;
				mHeight = new int[nodeCount + 1];
				mParentEdge = new int[nodeCount + 1];
				mNext = new int[nodeCount + 1];
				mFirst = new int[nodeCount + 1];
				mAdjacent = new List<int>[nodeCount + 1];
				mOrdered = new List<int>[nodeCount + 1];
				for ( int v = 0; v <= nodeCount; v++ ) {
					mAdjacent[v] = new List<int>();
					mOrdered[v] = new List<int>();
				}
				mSource = new int[m];
				mTarget = new int[m];
				mLowpt = new int[m];
				mLowpt2 = new int[m];
				mNesting = new int[m];
				mRef = new int[m];
				mSide = new int[m];
				mLowptEdge = new int[m];
				mStackBottom = new Pair[m];
				mClockwise = new int[2 * m];
				mAnticlockwise = new int[2 * m];
			}

			// The edge ids at v in clockwise order, after an embedding test.
			public IEnumerable<int> Rotation(int v) {
				if ( mFirst[v] < 0 )
					yield break;
				int h = mFirst[v];
				do {
					yield return h / 2;
					h = mClockwise[h];
				} while ( h != mFirst[v] );
			}

			public bool IsPlanar(List<int> edges,bool embed) {
				for ( int v = 1; v <= mNodeCount; v++ ) {
					mAdjacent[v].Clear();
					mOrdered[v].Clear();
					mHeight[v] = -1;
					mParentEdge[v] = -1;
					mFirst[v] = -1;
				}
				foreach ( int e in edges ) {
					mAdjacent[mEdgeU[e]].Add(e);
					mAdjacent[mEdgeV[e]].Add(e);
					mSource[e] = -1;
					mRef[e] = -1;
					mSide[e] = 1;
				}
				mStack.Clear();
				mRoots.Clear();
				Orient();
				foreach ( int e in edges )
					mOrdered[mSource[e]].Add(e);
				for ( int v = 1; v <= mNodeCount; v++ )
					mOrdered[v].Sort((a,b) => mNesting[a].CompareTo(mNesting[b]));
				foreach ( int root in mRoots ) {
					if ( !Test(root) )
						return false;
				}
				if ( embed )
					Embed(edges);
				return true;
			}

			// Orients the edges by a depth-first search and finds their lowpoints and nesting
			// depths.
			private void Orient() {
				var stack = new Stack<int>();
				for ( int root = 1; root <= mNodeCount; root++ ) {
					if ( mHeight[root] >= 0 )
						continue;
					mHeight[root] = 0;
					mRoots.Add(root);
					mNext[root] = 0;
					stack.Push(root);
					while ( stack.Count > 0 ) {
						int v = stack.Peek();
						if ( mNext[v] == mAdjacent[v].Count ) {
							stack.Pop();
							if ( mParentEdge[v] >= 0 )
								Finish(mParentEdge[v]);
							continue;
						}
						int e = mAdjacent[v][mNext[v]++];
						if ( mSource[e] >= 0 )
							continue;
						int w = mEdgeU[e] == v ? mEdgeV[e] : mEdgeU[e];
						mSource[e] = v;
						mTarget[e] = w;
						mLowpt[e] = mHeight[v];
						mLowpt2[e] = mHeight[v];
						if ( mHeight[w] < 0 ) {
							mParentEdge[w] = e;
							mHeight[w] = mHeight[v] + 1;
							mNext[w] = 0;
							stack.Push(w);
						} else {
							mLowpt[e] = mHeight[w];
							Finish(e);
						}
					}
				}
			}

			// Sets the nesting depth of e and passes its lowpoints to the parent edge of its source.
			private void Finish(int e) {
				int v = mSource[e], parent = mParentEdge[v];
				mNesting[e] = 2 * mLowpt[e] + (mLowpt2[e] < mHeight[v] ? 1 : 0);
				if ( parent < 0 )
					return;
				if ( mLowpt[e] < mLowpt[parent] ) {
					mLowpt2[parent] = Math.Min(mLowpt[parent],mLowpt2[e]);
					mLowpt[parent] = mLowpt[e];
				} else if ( mLowpt[e] > mLowpt[parent] )
					mLowpt2[parent] = Math.Min(mLowpt2[parent],mLowpt[e]);
				else
					mLowpt2[parent] = Math.Min(mLowpt2[parent],mLowpt2[e]);
			}

			private Pair Top() {
				return mStack.Count > 0 ? mStack[mStack.Count - 1] : null;
			}

			private Pair Pop() {
				Pair p = mStack[mStack.Count - 1];
				mStack.RemoveAt(mStack.Count - 1);
				return p;
			}

			private void SetRef(int e,int value) {
				if ( e >= 0 )
					mRef[e] = value;
			}

			private bool Conflicting(int low,int high,int b) {
				return (low >= 0 || high >= 0) && mLowpt[high] > mLowpt[b];
			}

			private int Lowest(Pair p) {
				if ( p.LeftLow < 0 && p.LeftHigh < 0 )
					return mLowpt[p.RightLow];
				if ( p.RightLow < 0 && p.RightHigh < 0 )
					return mLowpt[p.LeftLow];
				return Math.Min(mLowpt[p.LeftLow],mLowpt[p.RightLow]);
			}

			// The testing search from root: false when the graph is not planar.
			private bool Test(int root) {
				var stack = new Stack<int>();
				var started = new HashSet<int>();
				mNext[root] = 0;
				stack.Push(root);
				while ( stack.Count > 0 ) {
					int v = stack.Peek(), e = mParentEdge[v];
					if ( mNext[v] < mOrdered[v].Count ) {
						int ei = mOrdered[v][mNext[v]];
						if ( started.Add(ei) ) {
							mStackBottom[ei] = Top();
							if ( ei == mParentEdge[mTarget[ei]] ) {
								mNext[mTarget[ei]] = 0;
								stack.Push(mTarget[ei]);
								continue;
							}
							mLowptEdge[ei] = ei;
							mStack.Add(new Pair { RightLow = ei,RightHigh = ei });
						}
						mNext[v]++;
						if ( mLowpt[ei] < mHeight[v] ) {
							if ( ei == mOrdered[v][0] )
								mLowptEdge[e] = mLowptEdge[ei];
							else if ( !AddConstraints(ei,e) )
								return false;
						}
						continue;
					}
					stack.Pop();
					if ( e < 0 )
						continue;
					int u = mSource[e];
					TrimBackEdges(u);
					if ( mLowpt[e] < mHeight[u] ) {
						int hl = Top().LeftHigh, hr = Top().RightHigh;
						mRef[e] = hl >= 0 && (hr < 0 || mLowpt[hl] > mLowpt[hr]) ? hl : hr;
					}
				}
				return true;
			}

			private bool AddConstraints(int ei,int e) {
				var p = new Pair();
				// Merge the return edges of ei into the right side of p.
				do {
					Pair q = Pop();
					if ( q.LeftLow >= 0 || q.LeftHigh >= 0 )
						q.Swap();
					if ( q.LeftLow >= 0 || q.LeftHigh >= 0 )
						return false;
					if ( mLowpt[q.RightLow] > mLowpt[e] ) {
						if ( p.RightLow < 0 && p.RightHigh < 0 )
							p.RightHigh = q.RightHigh;
						else
							SetRef(p.RightLow,q.RightHigh);
						p.RightLow = q.RightLow;
					} else
						SetRef(q.RightLow,mLowptEdge[e]);
				} while ( Top() != mStackBottom[ei] );
				// Merge the conflicting return edges of the earlier edges at the node into the left
				// side of p.
				while ( Top() != null && (Conflicting(Top().LeftLow,Top().LeftHigh,ei) || Conflicting(Top().RightLow,Top().RightHigh,ei)) ) {
					Pair q = Pop();
					if ( Conflicting(q.RightLow,q.RightHigh,ei) )
						q.Swap();
					if ( Conflicting(q.RightLow,q.RightHigh,ei) )
						return false;
					SetRef(p.RightLow,q.RightHigh);
					if ( q.RightLow >= 0 )
						p.RightLow = q.RightLow;
					if ( p.LeftLow < 0 && p.LeftHigh < 0 )
						p.LeftHigh = q.LeftHigh;
					else
						SetRef(p.LeftLow,q.LeftHigh);
					p.LeftLow = q.LeftLow;
				}
				if ( p.LeftLow >= 0 || p.LeftHigh >= 0 || p.RightLow >= 0 || p.RightHigh >= 0 )
					mStack.Add(p);
				return true;
			}

			// Removes the back edges that end at u.
			private void TrimBackEdges(int u) {
				while ( mStack.Count > 0 && Lowest(Top()) == mHeight[u] ) {
					Pair p = Pop();
					if ( p.LeftLow >= 0 )
						mSide[p.LeftLow] = -1;
				}
				if ( mStack.Count == 0 )
					return;
				Pair q = Pop();
				while ( q.LeftHigh >= 0 && mTarget[q.LeftHigh] == u )
					q.LeftHigh = mRef[q.LeftHigh];
				if ( q.LeftHigh < 0 && q.LeftLow >= 0 ) {
					mRef[q.LeftLow] = q.RightLow;
					mSide[q.LeftLow] = -1;
					q.LeftLow = -1;
				}
				while ( q.RightHigh >= 0 && mTarget[q.RightHigh] == u )
					q.RightHigh = mRef[q.RightHigh];
				if ( q.RightHigh < 0 && q.RightLow >= 0 ) {
					mRef[q.RightLow] = q.LeftLow;
					mSide[q.RightLow] = -1;
					q.RightLow = -1;
				}
				mStack.Add(q);
			}

			// The side of e relative to its parent edge, resolving the chain of references.
			private int Sign(int e) {
				var chain = new List<int> { e };
				while ( mRef[chain[chain.Count - 1]] >= 0 )
					chain.Add(mRef[chain[chain.Count - 1]]);
				for ( int i = chain.Count - 2; i >= 0; i-- ) {
					mSide[chain[i]] *= mSide[chain[i + 1]];
					mRef[chain[i]] = -1;
				}
				return mSide[e];
			}

			private void Embed(List<int> edges) {
				foreach ( int e in edges )
					mNesting[e] *= Sign(e);
				for ( int v = 1; v <= mNodeCount; v++ ) {
					mOrdered[v].Sort((a,b) => mNesting[a].CompareTo(mNesting[b]));
					int previous = -1;
					foreach ( int e in mOrdered[v] ) {
						Insert(v,Half(e,v),previous,true);
						previous = Half(e,v);
					}
				}
				// Left and right reference half edges at each node.
				var left = new int[mNodeCount + 1];
				var right = new int[mNodeCount + 1];
				var stack = new Stack<int>();
				foreach ( int root in mRoots ) {
					mNext[root] = 0;
					stack.Push(root);
					while ( stack.Count > 0 ) {
						int v = stack.Peek();
						if ( mNext[v] == mOrdered[v].Count ) {
							stack.Pop();
							continue;
						}
						int ei = mOrdered[v][mNext[v]++], w = mTarget[ei];
						if ( ei == mParentEdge[w] ) {
							Insert(w,Half(ei,w),mFirst[w],false);
							mFirst[w] = Half(ei,w);
							left[v] = right[v] = Half(ei,v);
							mNext[w] = 0;
							stack.Push(w);
						} else if ( mSide[ei] == 1 )
							Insert(w,Half(ei,w),right[w],true);
						else {
							Insert(w,Half(ei,w),left[w],false);
							left[w] = Half(ei,w);
						}
					}
				}
			}

			// The half edge of e at node v.
			private int Half(int e,int v) {
				return 2 * e + (mEdgeU[e] == v ? 0 : 1);
			}

			// Puts half edge h at v clockwise (or anticlockwise) next to reference; the first half
			// edge at a node needs none.
			private void Insert(int v,int h,int reference,bool clockwise) {
				if ( reference < 0 ) {
					mFirst[v] = h;
					mClockwise[h] = mAnticlockwise[h] = h;
					return;
				}
				int before = clockwise ? reference : mAnticlockwise[reference];
				int after = mClockwise[before];
				mClockwise[before] = h;
				mAnticlockwise[h] = before;
				mClockwise[h] = after;
				mAnticlockwise[after] = h;
			}
		}
	}
}
