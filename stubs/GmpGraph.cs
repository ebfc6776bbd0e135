// Replacement for the missing graph library, written from its callers: the Gmp graph, its nodes and edges.
using System.Collections.Generic;
using System.Globalization;
using i2.NuGraph.Concepts;

namespace i2.NuGraph.Compatibility {
	/// <summary>
	/// Where an edge goes in a node's rotation, next to an anchor edge.
	/// </summary>
	public enum GmpListPos {
		/// <summary>Right before the anchor.</summary>
		End0,
		/// <summary>Right after the anchor, inside the anchor's corner.</summary>
		End1,
		/// <summary>Right after the anchor, which becomes the edge's predecessor.</summary>
		Pred,
		/// <summary>Right before the anchor; an edge moved next to itself keeps its place.</summary>
		Preceeding
	}

	/// <summary>
	/// A node of a GmpGraph. Its out-edges, in order, are its rotation.
	/// </summary>
	public class GmpNode {
		private readonly GmpGraph mGraph;
		private readonly int mIndex;
		internal object mData;
		internal readonly GmpEdgeList mOutEdges = new GmpEdgeList();
		internal readonly GmpEdgeList mInEdges = new GmpEdgeList();

		internal GmpNode(GmpGraph graph,int index,object data) {
			mGraph = graph;
			mIndex = index;
			mData = data;
		}

		/// <summary>The index as a string: a stable key for ordering and logs.</summary>
		public string ID { get { return mIndex.ToString(CultureInfo.InvariantCulture); } }

		/// <summary>Unique in the graph, from 1 in creation order, never reused.</summary>
		public int Index { get { return mIndex; } }

		/// <summary>The graph owning the node.</summary>
		public GmpGraph Graph { get { return mGraph; } }

		/// <summary>The visible out-edges in rotation order, read cyclically; the same list as OutEdges.</summary>
		public GmpEdgeList AdjEdges { get { return mOutEdges; } }

		/// <summary>The visible out-edges in rotation order.</summary>
		public GmpEdgeList OutEdges { get { return mOutEdges; } }

		/// <summary>The visible in-edges.</summary>
		public GmpEdgeList InEdges { get { return mInEdges; } }

		/// <summary>The number of visible out-edges.</summary>
		public int OutDegree { get { return mOutEdges.Count; } }

		/// <summary>The number of visible in-edges.</summary>
		public int InDegree { get { return mInEdges.Count; } }
	}

	/// <summary>
	/// A directed edge of a GmpGraph, possibly paired with a reversal twin; the faces of an
	/// embedded twin graph are walked with FaceCycleSucc and FaceCyclePred.
	/// </summary>
	public class GmpEdge : IEdge<GmpNode> {
		private readonly int mIndex;
		internal GmpNode mSource;
		internal GmpNode mTarget;
		internal GmpEdge mReversal;
		internal object mData;
		internal bool mHidden;

		internal GmpEdge(int index,GmpNode source,GmpNode target,object data) {
			mIndex = index;
			mSource = source;
			mTarget = target;
			mData = data;
		}

		/// <summary>The current source.</summary>
		public GmpNode Source { get { return mSource; } }

		/// <summary>The current target.</summary>
		public GmpNode Target { get { return mTarget; } }

		/// <summary>The source.</summary>
		public GmpNode Vertex1 { get { return mSource; } }

		/// <summary>The target.</summary>
		public GmpNode Vertex2 { get { return mTarget; } }

		/// <summary>Unique in the graph, from 1 in creation order, never reused.</summary>
		public int Index { get { return mIndex; } }

		/// <summary>The twin running the other way, or null.</summary>
		public GmpEdge Reversal { get { return mReversal; } }

		/// <summary>The next edge on the face to the left of this one: the edge before the reversal in the target's rotation.</summary>
		public GmpEdge FaceCycleSucc { get { return mTarget.mOutEdges.CyclicPred(mReversal); } }

		/// <summary>The edge before this one on its face: the reversal of the edge after it in the source's rotation.</summary>
		public GmpEdge FaceCyclePred { get { return mSource.mOutEdges.CyclicSucc(this).mReversal; } }

		/// <summary>The end that is not node.</summary>
		public GmpNode Opposite(GmpNode node) {
			return node == mSource ? mTarget : mSource;
		}
	}

	/// <summary>
	/// A directed multigraph with a rotation system, item data and hidden edges. Nodes and edges
	/// are listed in creation order, the edges as SortEdges leaves them.
	/// </summary>
	public class GmpGraph : IVertexListGraph<GmpNode,GmpEdge>,IEdgeListGraph<GmpNode,GmpEdge> {
		private readonly GmpNodeList mNodes = new GmpNodeList();
		private readonly GmpEdgeList mEdges = new GmpEdgeList();
		private int mNodeIndex;
		private int mEdgeIndex;

		/// <summary>The nodes in creation order.</summary>
		public GmpNodeList AllNodes { get { return mNodes; } }

		/// <summary>The visible edges.</summary>
		public GmpEdgeList AllEdges { get { return mEdges; } }

		/// <summary>The number of nodes.</summary>
		public int NodeCount { get { return mNodes.Count; } }

		/// <summary>The number of visible edges.</summary>
		public int EdgeCount { get { return mEdges.Count; } }

		/// <summary>The greatest node index handed out so far.</summary>
		public int NodeIndex { get { return mNodeIndex; } }

		/// <summary>The greatest edge index handed out so far.</summary>
		public int EdgeIndex { get { return mEdgeIndex; } }

		/// <summary>The nodes in creation order.</summary>
		public IEnumerable<GmpNode> Vertices { get { return mNodes; } }

		/// <summary>The number of nodes.</summary>
		public int VertexCount { get { return mNodes.Count; } }

		/// <summary>True when the graph has no nodes.</summary>
		public bool IsVerticesEmpty { get { return mNodes.Count == 0; } }

		/// <summary>The visible edges.</summary>
		public IEnumerable<GmpEdge> Edges { get { return mEdges; } }

		/// <summary>The data of node, null when none was set.</summary>
		public object this[GmpNode node] {
			get { return node.mData; }
			set { node.mData = value; }
		}

		/// <summary>The data of edge, null when none was set.</summary>
		public object this[GmpEdge edge] {
			get { return edge.mData; }
			set { edge.mData = value; }
		}

		/// <summary>Append a node without data.</summary>
		public GmpNode CreateNode() {
			return CreateNodeWithData(null);
		}

		/// <summary>Append a node holding data.</summary>
		public GmpNode CreateNodeWithData(object data) {
			var node = new GmpNode(this,++mNodeIndex,data);
			mNodes.AddLast(node);
			return node;
		}

		/// <summary>Append an edge without data, last in the source's rotation.</summary>
		public GmpEdge CreateEdge(GmpNode source,GmpNode target) {
			return CreateEdgeWithData(source,target,null);
		}

		/// <summary>Append an edge holding data, last in the source's rotation.</summary>
		public GmpEdge CreateEdgeWithData(GmpNode source,GmpNode target,object data) {
			GmpEdge edge = NewEdge(source,target,data);
			source.mOutEdges.AddLast(edge);
			return edge;
		}

		/// <summary>Append an edge without data from the anchor's source to target, next to the anchor in the rotation.</summary>
		public GmpEdge CreateEdge2(GmpEdge anchor,GmpNode target,GmpListPos dir) {
			GmpEdge edge = NewEdge(anchor.mSource,target,null);
			Place(edge,anchor,dir);
			return edge;
		}

		private GmpEdge NewEdge(GmpNode source,GmpNode target,object data) {
			var edge = new GmpEdge(++mEdgeIndex,source,target,data);
			mEdges.AddLast(edge);
			target.mInEdges.AddLast(edge);
			return edge;
		}

		private static void Place(GmpEdge edge,GmpEdge anchor,GmpListPos dir) {
			if ( dir == GmpListPos.End1 || dir == GmpListPos.Pred )
				anchor.mSource.mOutEdges.AddAfter(edge,anchor);
			else
				anchor.mSource.mOutEdges.AddBefore(edge,anchor);
		}

		/// <summary>
		/// Make edge run from the anchor's source to target, next to the anchor in the rotation;
		/// moved next to itself it keeps its place. It keeps its identity, data and reversal.
		/// </summary>
		public void MoveEdge2(GmpEdge edge,GmpEdge anchor,GmpNode target,GmpListPos dir) {
			if ( edge != anchor ) {
				edge.mSource.mOutEdges.Remove(edge);
				Place(edge,anchor,dir);
			}
			edge.mTarget.mInEdges.Remove(edge);
			target.mInEdges.AddLast(edge);
			edge.mSource = anchor.mSource;
			edge.mTarget = target;
		}

		/// <summary>Pair two anti-parallel edges as each other's reversal.</summary>
		public void SetReversal(GmpEdge edge1,GmpEdge edge2) {
			edge1.mReversal = edge2;
			edge2.mReversal = edge1;
		}

		/// <summary>Sort every node's rotation and the edge list by comparer, visible edges only.</summary>
		public void SortEdges(IComparer<GmpEdge> comparer) {
			foreach ( GmpNode node in mNodes )
				node.mOutEdges.Sort(comparer);
			mEdges.Sort(comparer);
		}

		/// <summary>Take edge out of every list and count of the graph until it is restored.</summary>
		public void HideEdge(GmpEdge edge) {
			edge.mHidden = true;
			Unlink(edge);
		}

		/// <summary>Hide each edge of edges.</summary>
		public void HideEdges(GmpEdgeList edges) {
			foreach ( GmpEdge edge in edges )
				HideEdge(edge);
		}

		/// <summary>Make a hidden edge visible again, last in the lists.</summary>
		public void RestoreEdge(GmpEdge edge) {
			if ( !edge.mHidden )
				return;
			edge.mHidden = false;
			mEdges.AddLast(edge);
			edge.mSource.mOutEdges.AddLast(edge);
			edge.mTarget.mInEdges.AddLast(edge);
		}

		/// <summary>Restore each edge of edges.</summary>
		public void RestoreEdges(GmpEdgeList edges) {
			foreach ( GmpEdge edge in edges )
				RestoreEdge(edge);
		}

		/// <summary>Remove edge for good, hidden or not; its twin loses its reversal.</summary>
		public void DeleteEdge(GmpEdge edge) {
			edge.mHidden = false;
			Unlink(edge);
			if ( edge.mReversal != null && edge.mReversal.mReversal == edge )
				edge.mReversal.mReversal = null;
		}

		/// <summary>Delete each edge of edges.</summary>
		public void DeleteEdges(GmpEdgeList edges) {
			foreach ( GmpEdge edge in edges )
				DeleteEdge(edge);
		}

		private void Unlink(GmpEdge edge) {
			mEdges.Remove(edge);
			edge.mSource.mOutEdges.Remove(edge);
			edge.mTarget.mInEdges.Remove(edge);
		}

		/// <summary>Swap the ends of each edge in place; its place in AllEdges stays.</summary>
		public void ReverseEdges(GmpEdgeList edges) {
			foreach ( GmpEdge edge in edges ) {
				bool visible = mEdges.Contains(edge);
				if ( visible ) {
					edge.mSource.mOutEdges.Remove(edge);
					edge.mTarget.mInEdges.Remove(edge);
				}
				GmpNode source = edge.mSource;
				edge.mSource = edge.mTarget;
				edge.mTarget = source;
				if ( visible ) {
					edge.mSource.mOutEdges.AddLast(edge);
					edge.mTarget.mInEdges.AddLast(edge);
				}
			}
		}

		/// <summary>A new graph of the nodes and visible edges, in order, with rotations and reversals; each copy's data is its original.</summary>
		public GmpGraph Copy() {
			return CopyOf(mNodes,mEdges);
		}

		/// <summary>
		/// A new graph with a copy of each of nodes and of each of edges (whose ends are among
		/// nodes), in their order. Rotations and reversal pairs among the copies follow the
		/// originals; each copy's data is its original.
		/// </summary>
		internal static GmpGraph CopyOf(IEnumerable<GmpNode> nodes,IEnumerable<GmpEdge> edges) {
			var copy = new GmpGraph();
			var nodeCopies = new Dictionary<GmpNode,GmpNode>();
			var edgeCopies = new Dictionary<GmpEdge,GmpEdge>();
			foreach ( GmpNode node in nodes )
				nodeCopies.Add(node,copy.CreateNodeWithData(node));
			foreach ( GmpEdge edge in edges )
				edgeCopies.Add(edge,copy.NewEdge(nodeCopies[edge.mSource],nodeCopies[edge.mTarget],edge));
			foreach ( KeyValuePair<GmpNode,GmpNode> pair in nodeCopies ) {
				foreach ( GmpEdge edge in pair.Key.mOutEdges ) {
					GmpEdge edgeCopy;
					if ( edgeCopies.TryGetValue(edge,out edgeCopy) )
						pair.Value.mOutEdges.AddLast(edgeCopy);
				}
			}
			foreach ( KeyValuePair<GmpEdge,GmpEdge> pair in edgeCopies ) {
				GmpEdge reversalCopy;
				if ( pair.Key.mReversal != null && edgeCopies.TryGetValue(pair.Key.mReversal,out reversalCopy) )
					pair.Value.mReversal = reversalCopy;
			}
			return copy;
		}

		/// <summary>Drop every node and edge.</summary>
		public void Clear() {
			mNodes.Clear();
			mEdges.Clear();
		}
	}
}
