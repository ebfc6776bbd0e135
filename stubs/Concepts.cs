// Replacement for the missing graph library, written from its callers: the graph concepts.
using System.Collections.Generic;

namespace i2.NuGraph.Concepts {
	/// <summary>
	/// An edge between two vertices, running from Vertex1 (source) to Vertex2 (target).
	/// </summary>
	public interface IEdge<TVertex> {
		/// <summary>The first (source) end.</summary>
		TVertex Vertex1 { get; }
		/// <summary>The second (target) end.</summary>
		TVertex Vertex2 { get; }
	}

	/// <summary>
	/// A graph whose vertices can be enumerated.
	/// </summary>
	public interface IVertexListGraph<TVertex,TEdge> where TEdge : IEdge<TVertex> {
		/// <summary>The vertices, in insertion order.</summary>
		IEnumerable<TVertex> Vertices { get; }
		/// <summary>The number of vertices.</summary>
		int VertexCount { get; }
		/// <summary>True when the graph has no vertices.</summary>
		bool IsVerticesEmpty { get; }
	}

	/// <summary>
	/// A graph whose edges can be enumerated.
	/// </summary>
	public interface IEdgeListGraph<TVertex,TEdge> where TEdge : IEdge<TVertex> {
		/// <summary>The edges, in insertion order.</summary>
		IEnumerable<TEdge> Edges { get; }
		/// <summary>The number of edges.</summary>
		int EdgeCount { get; }
	}

	/// <summary>
	/// A directed graph giving the out-edges of each vertex.
	/// </summary>
	public interface IDirectedAdjacencyListGraph<TVertex,TEdge> where TEdge : IEdge<TVertex> {
		/// <summary>The edges whose source is v.</summary>
		IEnumerable<TEdge> OutEdges(TVertex v);
		/// <summary>The number of edges whose source is v.</summary>
		int OutDegree(TVertex v);
		/// <summary>True when v has no out-edges.</summary>
		bool IsOutEdgesEmpty(TVertex v);
	}

	/// <summary>
	/// A graph giving the edges incident to each vertex, whatever their direction.
	/// </summary>
	public interface IAdjacencyListGraph<TVertex,TEdge> where TEdge : IEdge<TVertex> {
		/// <summary>The edges incident to v, in either direction.</summary>
		IEnumerable<TEdge> UEdges(TVertex v);
		/// <summary>The number of edges incident to v.</summary>
		int UDegree(TVertex v);
		/// <summary>The end of e that is not v.</summary>
		TVertex Opposite(TEdge e,TVertex v);
	}
}

namespace i2.NuGraph.Concepts {
	/// <summary>
	/// Operations on edges that IEdge itself does not declare.
	/// </summary>
	public static class EdgeExtensions {
		/// <summary>The end of e that is not v: Vertex2 when v is Vertex1, else Vertex1.</summary>
		public static TVertex GetOtherVertex<TVertex>(this IEdge<TVertex> e,TVertex v) {
			return EqualityComparer<TVertex>.Default.Equals(e.Vertex1,v) ? e.Vertex2 : e.Vertex1;
		}
	}
}

namespace i2.NuGraph {
	using i2.NuGraph.Concepts;

	/// <summary>
	/// Static helpers on graph elements.
	/// </summary>
	public static class GraphUtilities {
		/// <summary>The end of e as seen from v.</summary>
		public static TVertex Opposite<TVertex,TEdge>(TEdge e,TVertex v) where TEdge : IEdge<TVertex> {
			return e.GetOtherVertex(v);
		}
	}
}
