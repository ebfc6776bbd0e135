namespace i2.NuGraph.Layout
{
    /// <summary>
    /// A simple utility class for working with layouts
    /// </summary>
    public static class LayoutUtilities
    {
        /// <summary>
        /// Create a layout with the vertices and edges from a graph.
        /// </summary>
        /// <typeparam name="TGraph">The graph type</typeparam>
        /// <typeparam name="TVertex">The vertex type</typeparam>
        /// <typeparam name="TEdge">The edge type</typeparam>
        /// <param name="g">The graph with the vertices and edges to include in the layout.</param>
        /// <returns>A new <see cref="Layout"/></returns>
        public static Layout<TVertex, TEdge> CreateLayout<TGraph, TVertex, TEdge>(TGraph g)
            where TGraph : Concepts.IVertexListGraph<TVertex, TEdge>, Concepts.IEdgeListGraph<TVertex, TEdge>
            where TEdge : Concepts.IEdge<TVertex>
        {

            // Builds the same kind of layout the one-argument tree layout constructor makes, so a
            // layout from here can be passed to the two-argument constructor instead.
            return new Layout<TVertex, TEdge>(g.Vertices, g.Edges);
        }
    }
}
