// Replacement for the missing graph library, written from its callers: edge and graph classes.
using System.Collections.Generic;
using System.Linq;
using i2.NuGraph.Concepts;

namespace i2.NuGraph.Representations {
	/// <summary>
	/// A plain edge from Vertex1 to Vertex2; equality is reference identity.
	/// </summary>
	public class Edge<TVertex> : IEdge<TVertex> {
		private readonly TVertex mVertex1;
		private readonly TVertex mVertex2;

		/// <summary>Create an edge from vertex1 to vertex2.</summary>
		public Edge(TVertex vertex1,TVertex vertex2) {
			mVertex1 = vertex1;
			mVertex2 = vertex2;
		}

		/// <summary>The source.</summary>
		public TVertex Vertex1 { get { return mVertex1; } }

		/// <summary>The target.</summary>
		public TVertex Vertex2 { get { return mVertex2; } }

		/// <summary>Shows the two ends.</summary>
		public override string ToString() {
			return mVertex1 + "->" + mVertex2;
		}
	}

	/// <summary>
	/// An undirected graph: each edge is listed at both of its ends. Vertices, edges and
	/// incidence lists keep insertion order.
	/// </summary>
	public class UndirectedGraph<TVertex,TEdge> : IVertexListGraph<TVertex,TEdge>,IEdgeListGraph<TVertex,TEdge>,IAdjacencyListGraph<TVertex,TEdge>
	where TEdge : IEdge<TVertex> {
		private readonly bool mAllowSelfLoops;
		private readonly bool mAllowParallelEdges;
		private readonly List<TEdge> mEdges = new List<TEdge>();
		/// <summary>The vertices in insertion order, each with its incident edges.</summary>
		protected readonly Dictionary<TVertex,List<TEdge>> mIncident = new Dictionary<TVertex,List<TEdge>>();
		private readonly List<TVertex> mVertices = new List<TVertex>();

		/// <summary>Create an empty graph; without allowParallelEdges a second edge between the same two vertices is refused.</summary>
		public UndirectedGraph(bool allowParallelEdges) : this(true,allowParallelEdges) {
		}

		/// <summary>Create an empty graph with the given rules for self-loops and parallel edges.</summary>
		protected UndirectedGraph(bool allowSelfLoops,bool allowParallelEdges) {
			mAllowSelfLoops = allowSelfLoops;
			mAllowParallelEdges = allowParallelEdges;
		}

		/// <summary>Add a vertex; false when it is already there.</summary>
		public bool AddVertex(TVertex v) {
			if ( mIncident.ContainsKey(v) )
				return false;
			mIncident.Add(v,new List<TEdge>());
			mVertices.Add(v);
			return true;
		}

		/// <summary>Add an edge between two vertices of the graph; false when the graph's rules refuse it.</summary>
		public virtual bool AddEdge(TEdge e) {
			bool loop = EqualityComparer<TVertex>.Default.Equals(e.Vertex1,e.Vertex2);
			if ( (loop && !mAllowSelfLoops) || (!mAllowParallelEdges && IsParallel(e)) )
				return false;
			mEdges.Add(e);
			mIncident[e.Vertex1].Add(e);
			if ( !loop )
				mIncident[e.Vertex2].Add(e);
			return true;
		}

		/// <summary>True when an edge already joins the two ends of e; directed graphs compare directions too.</summary>
		protected virtual bool IsParallel(TEdge e) {
			return mIncident[e.Vertex1].Any(f => EqualityComparer<TVertex>.Default.Equals(Opposite(f,e.Vertex1),e.Vertex2));
		}

		/// <summary>The vertices in insertion order.</summary>
		public IEnumerable<TVertex> Vertices { get { return mVertices; } }

		/// <summary>The number of vertices.</summary>
		public int VertexCount { get { return mVertices.Count; } }

		/// <summary>True when there are no vertices.</summary>
		public bool IsVerticesEmpty { get { return mVertices.Count == 0; } }

		/// <summary>The edges in insertion order.</summary>
		public IEnumerable<TEdge> Edges { get { return mEdges; } }

		/// <summary>The number of edges.</summary>
		public int EdgeCount { get { return mEdges.Count; } }

		/// <summary>The edges incident to v, in either direction.</summary>
		public IEnumerable<TEdge> UEdges(TVertex v) {
			return mIncident[v];
		}

		/// <summary>The number of edges incident to v.</summary>
		public int UDegree(TVertex v) {
			return mIncident[v].Count;
		}

		/// <summary>The end of e that is not v.</summary>
		public TVertex Opposite(TEdge e,TVertex v) {
			return EqualityComparer<TVertex>.Default.Equals(e.Vertex1,v) ? e.Vertex2 : e.Vertex1;
		}
	}

	/// <summary>
	/// A directed graph that also gives each vertex's edges in either direction, so it serves
	/// both the directed and the undirected algorithms.
	/// </summary>
	public class BidirectionalGraph<TVertex,TEdge> : UndirectedGraph<TVertex,TEdge>,IDirectedAdjacencyListGraph<TVertex,TEdge>
	where TEdge : IEdge<TVertex> {
		/// <summary>Create an empty graph with the given rules for self-loops and parallel edges.</summary>
		public BidirectionalGraph(bool allowSelfLoops,bool allowParallelEdges) : base(allowSelfLoops,allowParallelEdges) {
		}

		/// <summary>True when an edge already runs from the source of e to its target.</summary>
		protected override bool IsParallel(TEdge e) {
			return OutEdges(e.Vertex1).Any(f => EqualityComparer<TVertex>.Default.Equals(f.Vertex2,e.Vertex2));
		}

		/// <summary>The edges whose source is v.</summary>
		public IEnumerable<TEdge> OutEdges(TVertex v) {
			return mIncident[v].Where(e => EqualityComparer<TVertex>.Default.Equals(e.Vertex1,v));
		}

		/// <summary>The number of edges whose source is v.</summary>
		public int OutDegree(TVertex v) {
			return OutEdges(v).Count();
		}

		/// <summary>True when v has no out-edges.</summary>
		public bool IsOutEdgesEmpty(TVertex v) {
			return !OutEdges(v).Any();
		}
	}
}
