// Replacement for the missing graph library, written from its callers: the Gmp node and edge maps and arrays.
using System;
using System.Collections.Generic;

namespace i2.NuGraph.Compatibility {
	/// <summary>
	/// A value per node, of any graph; reading a missing node throws.
	/// </summary>
	public class GmpNodeMap<T> : Dictionary<GmpNode,T> {
		/// <summary>An empty map.</summary>
		public GmpNodeMap() {
		}

		/// <summary>A map holding value for each of nodes.</summary>
		public GmpNodeMap(IEnumerable<GmpNode> nodes,T value) {
			foreach ( GmpNode node in nodes )
				this[node] = value;
		}
	}

	/// <summary>
	/// A value per edge, of any graph; reading a missing edge throws.
	/// </summary>
	public class GmpEdgeMap<T> : Dictionary<GmpEdge,T> {
		/// <summary>An empty map.</summary>
		public GmpEdgeMap() {
		}

		/// <summary>A map holding value for each of edges.</summary>
		public GmpEdgeMap(IEnumerable<GmpEdge> edges,T value) {
			foreach ( GmpEdge edge in edges )
				this[edge] = value;
		}
	}

	/// <summary>
	/// A value per index 0..MaxIndex, each slot starting at a fill value.
	/// </summary>
	public abstract class GmpArray<T> {
		private readonly T mFill;
		/// <summary>The slots.</summary>
		protected T[] mItems;

		/// <summary>Slots 0..maxIndex, each holding fill.</summary>
		protected GmpArray(int maxIndex,T fill) {
			mFill = fill;
			mItems = new T[0];
			MaxIndex = maxIndex;
		}

		/// <summary>The greatest index; setting it resizes the array, keeping the values and filling new slots.</summary>
		public int MaxIndex {
			get { return mItems.Length - 1; }
			set {
				int oldLength = mItems.Length;
				Array.Resize(ref mItems,value + 1);
				for ( int i = oldLength; i < mItems.Length; i++ )
					mItems[i] = mFill;
			}
		}
	}

	/// <summary>
	/// A value per node of one graph, addressed by the node's index.
	/// </summary>
	public class GmpNodeArray<T> : GmpArray<T> {
		/// <summary>A slot for every node index of graph so far, each holding default(T).</summary>
		public GmpNodeArray(GmpGraph graph) : base(graph.NodeIndex,default(T)) {
		}

		/// <summary>A slot for every node index of graph so far, each holding value.</summary>
		public GmpNodeArray(GmpGraph graph,T value) : base(graph.NodeIndex,value) {
		}

		/// <summary>Slots for node indices up to maxIndex, each holding value.</summary>
		public GmpNodeArray(GmpGraph graph,T value,int maxIndex) : base(maxIndex,value) {
		}

		/// <summary>Slots for node indices up to maxIndex, each holding default(T).</summary>
		public GmpNodeArray(int maxIndex) : base(maxIndex,default(T)) {
		}

		/// <summary>The value of node; an index beyond MaxIndex throws.</summary>
		public T this[GmpNode node] {
			get { return mItems[node.Index]; }
			set { mItems[node.Index] = value; }
		}
	}

	/// <summary>
	/// A value per edge of one graph, addressed by the edge's index.
	/// </summary>
	public class GmpEdgeArray<T> : GmpArray<T> {
		/// <summary>A slot for every edge index of graph so far, each holding default(T).</summary>
		public GmpEdgeArray(GmpGraph graph) : base(graph.EdgeIndex,default(T)) {
		}

		/// <summary>A slot for every edge index of graph so far, each holding value.</summary>
		public GmpEdgeArray(GmpGraph graph,T value) : base(graph.EdgeIndex,value) {
		}

		/// <summary>The value of edge; an index beyond MaxIndex throws.</summary>
		public T this[GmpEdge edge] {
			get { return mItems[edge.Index]; }
			set { mItems[edge.Index] = value; }
		}
	}
}
