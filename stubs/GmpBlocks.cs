// Replacement for the missing graph library, written from its callers: the Gmp block and articulation point tree.
using System.Collections.Generic;
using System.Linq;

namespace i2.NuGraph.Compatibility {
	/// <summary>
	/// The biconnected components (blocks) and articulation points of a graph, edge directions
	/// ignored, as a tree of blocks and articulation points rooted at RootBlock.
	/// </summary>
	public class GmpBlockArticTree {
		private readonly Dictionary<GmpEdge,GmpBlock> mEdgeBlocks = new Dictionary<GmpEdge,GmpBlock>();
		private readonly List<GmpBlock> mBlocks = new List<GmpBlock>();
		private readonly List<GmpArtic> mArtics = new List<GmpArtic>();
		private GmpBlock mRootBlock;

		/// <summary>Find the blocks and articulation points of graph, rooted at the block of its first edge.</summary>
		public GmpBlockArticTree(GmpGraph graph) {
			FindBlocks(graph);
			foreach ( GmpEdge edge in graph.AllEdges )
				mEdgeBlocks[edge].mEdges.AddLast(edge);
			var nodeBlocks = new Dictionary<GmpNode,List<GmpBlock>>();
			foreach ( GmpBlock block in mBlocks ) {
				foreach ( GmpEdge edge in block.mEdges ) {
					AddBlock(nodeBlocks,edge.Source,block);
					AddBlock(nodeBlocks,edge.Target,block);
				}
			}
			foreach ( GmpNode node in graph.AllNodes ) {
				List<GmpBlock> blocks;
				if ( !nodeBlocks.TryGetValue(node,out blocks) )
					continue;
				foreach ( GmpBlock block in blocks )
					block.mNodes.AddLast(node);
				if ( blocks.Count < 2 )
					continue;
				var artic = new GmpArtic(node,blocks);
				mArtics.Add(artic);
				foreach ( GmpBlock block in blocks )
					block.mArtics.Add(artic);
			}
			RootBlock = graph.EdgeCount == 0 ? null : mEdgeBlocks[graph.AllEdges.First];
		}

		private static void AddBlock(Dictionary<GmpNode,List<GmpBlock>> nodeBlocks,GmpNode node,GmpBlock block) {
			List<GmpBlock> blocks;
			if ( !nodeBlocks.TryGetValue(node,out blocks) )
				nodeBlocks.Add(node,blocks = new List<GmpBlock>());
			if ( !blocks.Contains(block) )
				blocks.Add(block);
		}

		/// <summary>
		/// Iterative depth-first search over the undirected edges: an edge to an earlier node
		/// other than the tree edge back is a back edge, so twins and parallel edges share a block.
		/// </summary>
		private void FindBlocks(GmpGraph graph) {
			var number = new Dictionary<GmpNode,int>();
			var low = new Dictionary<GmpNode,int>();
			var treeEdge = new Dictionary<GmpNode,GmpEdge>();
			var edgeStack = new Stack<GmpEdge>();
			foreach ( GmpNode root in graph.AllNodes ) {
				if ( number.ContainsKey(root) )
					continue;
				var path = new Stack<KeyValuePair<GmpNode,IEnumerator<GmpEdge>>>();
				number[root] = low[root] = number.Count;
				path.Push(new KeyValuePair<GmpNode,IEnumerator<GmpEdge>>(root,Incident(root).GetEnumerator()));
				while ( path.Count > 0 ) {
					GmpNode node = path.Peek().Key;
					IEnumerator<GmpEdge> edges = path.Peek().Value;
					if ( edges.MoveNext() ) {
						GmpEdge edge = edges.Current;
						GmpNode other = edge.Opposite(node);
						GmpEdge parentEdge;
						treeEdge.TryGetValue(node,out parentEdge);
						if ( edge == parentEdge )
							continue;
						if ( !number.ContainsKey(other) ) {
							edgeStack.Push(edge);
							treeEdge[other] = edge;
							number[other] = low[other] = number.Count;
							path.Push(new KeyValuePair<GmpNode,IEnumerator<GmpEdge>>(other,Incident(other).GetEnumerator()));
						}
						else if ( number[other] < number[node] ) {
							edgeStack.Push(edge);
							low[node] = System.Math.Min(low[node],number[other]);
						}
						continue;
					}
					path.Pop();
					if ( path.Count == 0 )
						break;
					GmpNode parent = path.Peek().Key;
					low[parent] = System.Math.Min(low[parent],low[node]);
					if ( low[node] >= number[parent] ) {
						var block = new GmpBlock();
						mBlocks.Add(block);
						GmpEdge popped;
						do {
							popped = edgeStack.Pop();
							mEdgeBlocks[popped] = block;
						} while ( popped != treeEdge[node] );
					}
				}
			}
		}

		private static IEnumerable<GmpEdge> Incident(GmpNode node) {
			return node.OutEdges.Concat(node.InEdges).ToList();
		}

		/// <summary>The root of the tree, by default the block of the graph's first edge; setting it re-roots the tree.</summary>
		public GmpBlock RootBlock {
			get { return mRootBlock; }
			set {
				mRootBlock = value;
				Root();
			}
		}

		/// <summary>
		/// Set each articulation point's parent block, on the path to the root, and count the
		/// nodes beyond it, in the blocks hanging below it, leaves first.
		/// </summary>
		private void Root() {
			var order = new List<GmpBlock>();
			var parentArtic = new Dictionary<GmpBlock,GmpArtic>();
			foreach ( GmpArtic artic in mArtics ) {
				artic.mParentBlock = null;
				artic.mBeyondCount = 0;
			}
			foreach ( GmpBlock start in new[] { mRootBlock }.Concat(mBlocks) ) {
				if ( start == null || parentArtic.ContainsKey(start) )
					continue;
				parentArtic.Add(start,null);
				order.Add(start);
				for ( int i = order.Count - 1; i < order.Count; i++ ) {
					foreach ( GmpArtic artic in order[i].mArtics ) {
						if ( artic.mParentBlock != null )
							continue;
						artic.mParentBlock = order[i];
						foreach ( GmpBlock child in artic.mBlocks ) {
							if ( child != order[i] ) {
								parentArtic.Add(child,artic);
								order.Add(child);
							}
						}
					}
				}
			}
			for ( int i = order.Count - 1; i >= 0; i-- ) {
				GmpArtic parent = parentArtic[order[i]];
				if ( parent == null )
					continue;
				int beyond = order[i].NodeCount - 1;
				foreach ( GmpArtic artic in order[i].mArtics ) {
					if ( artic.mParentBlock == order[i] )
						beyond += artic.mBeyondCount;
				}
				parent.mBeyondCount += beyond;
			}
		}

		/// <summary>The block holding edge; an edge and its reversal share a block.</summary>
		public GmpBlock EdgeBlock(GmpEdge edge) {
			return mEdgeBlocks[edge];
		}

		/// <summary>The articulation points, in node order.</summary>
		public IEnumerable<GmpArtic> Artics { get { return mArtics; } }
	}

	/// <summary>
	/// A block: a maximal biconnected part of the graph, or a bridge.
	/// </summary>
	public class GmpBlock {
		internal readonly GmpEdgeList mEdges = new GmpEdgeList();
		internal readonly GmpNodeList mNodes = new GmpNodeList();
		internal readonly List<GmpArtic> mArtics = new List<GmpArtic>();

		internal GmpBlock() {
		}

		/// <summary>The number of nodes in the block.</summary>
		public int NodeCount { get { return mNodes.Count; } }

		/// <summary>The block's nodes, articulation points included, in the graph's node order.</summary>
		public GmpNodeList Nodes { get { return mNodes; } }

		/// <summary>The articulation points in the block.</summary>
		public IEnumerable<GmpArtic> Artics { get { return mArtics; } }

		/// <summary>The articulation point of node in this block, or null when node is none.</summary>
		public GmpArtic NodeArtic(GmpNode node) {
			return mArtics.FirstOrDefault(artic => artic.Node == node);
		}

		/// <summary>A new graph of the block's nodes and edges, with rotations and reversals; each copy's data is its original.</summary>
		public GmpGraph MakeGraph() {
			return GmpGraph.CopyOf(mNodes,mEdges);
		}
	}

	/// <summary>
	/// An articulation point: a node lying in two or more blocks.
	/// </summary>
	public class GmpArtic {
		private readonly GmpNode mNode;
		internal List<GmpBlock> mBlocks;
		internal GmpBlock mParentBlock;
		internal int mBeyondCount;

		internal GmpArtic(GmpNode node,List<GmpBlock> blocks) {
			mNode = node;
			mBlocks = blocks;
		}

		/// <summary>The node.</summary>
		public GmpNode Node { get { return mNode; } }

		/// <summary>Every block at the node, the parent block included, in SortBlocks order.</summary>
		public IEnumerable<GmpBlock> Blocks { get { return mBlocks; } }

		/// <summary>The number of blocks at the node.</summary>
		public int BlockCount { get { return mBlocks.Count; } }

		/// <summary>The block next to the node on the way to the root block.</summary>
		public GmpBlock ParentBlock { get { return mParentBlock; } }

		/// <summary>The number of nodes in the blocks below the node, away from the root, the node itself left out.</summary>
		public int BeyondCount { get { return mBeyondCount; } }

		/// <summary>Sort the blocks by comparer, keeping the order of equal ones.</summary>
		public void SortBlocks(IComparer<GmpBlock> comparer) {
			mBlocks = mBlocks.OrderBy(block => block,comparer).ToList();
		}
	}
}
