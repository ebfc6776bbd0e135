// Replacement for the missing graph library, written from its callers: breadth-first search.
using System;
using System.Collections.Generic;
using i2.NuGraph.Concepts;

namespace i2.NuGraph.Algorithms.Search {
	/// <summary>
	/// Breadth-first search that follows edges in either direction.
	/// </summary>
	public class BreadthFirstSearchAlgorithm<TGraph,TVertex,TEdge>
	where TGraph : IVertexListGraph<TVertex,TEdge>,IAdjacencyListGraph<TVertex,TEdge>
	where TEdge : IEdge<TVertex> {
		private readonly TGraph mVisitedGraph;

		/// <summary>Create a search over the graph.</summary>
		public BreadthFirstSearchAlgorithm(TGraph visitedGraph) {
			mVisitedGraph = visitedGraph;
		}

		/// <summary>Raised for every vertex of the graph before the search starts.</summary>
		public event Action<TVertex> InitializeVertex;

		/// <summary>Raised with the edge by which each vertex is first reached, in search order.</summary>
		public event Action<TEdge> TreeEdge;

		/// <summary>Initialize every vertex, then search from root.</summary>
		public void Compute(TVertex root) {
			foreach ( TVertex v in mVisitedGraph.Vertices ) {
				if ( InitializeVertex != null )
					InitializeVertex(v);
			}
			var discovered = new HashSet<TVertex> { root };
			var queue = new Queue<TVertex>();
			queue.Enqueue(root);
			while ( queue.Count > 0 ) {
				TVertex v = queue.Dequeue();
				foreach ( TEdge e in mVisitedGraph.UEdges(v) ) {
					TVertex w = e.GetOtherVertex(v);
					if ( !discovered.Add(w) )
						continue;
					if ( TreeEdge != null )
						TreeEdge(e);
					queue.Enqueue(w);
				}
			}
		}
	}
}
