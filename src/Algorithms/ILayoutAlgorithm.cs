using System;

using i2.NuGraph.Algorithms;
using i2.NuGraph.Concepts;

namespace i2.NuGraph.Layout.Algorithms
{
    /// <summary>
    /// Defines properties, methods and events common to algorithms that layout graphs.
    /// </summary>
    /// <typeparam name="TGraph">The graph type.</typeparam>
    /// <typeparam name="TVertex">The vertex type.</typeparam>
    /// <typeparam name="TEdge">The edge type.</typeparam>
    public interface ILayoutAlgorithm<TGraph, TVertex, TEdge> : IAlgorithm<TGraph, TVertex, TEdge>
        where TGraph : IVertexListGraph<TVertex, TEdge>, IEdgeListGraph<TVertex, TEdge>
        where TEdge : IEdge<TVertex>
    {
        /// <summary>
        /// Occurs after each layout iteration ends.
        /// </summary>
        /// <remarks>
        /// This event is raised once when using single step method calls e.g. <see
        /// cref="Compute()"/>.
        /// </remarks>
        event EventHandler IterationEnded;

        /// <summary>
        /// Gets the layout backing store.
        /// </summary>
        /// <value>The layout backing store.</value>
        Layout<TVertex, TEdge> Layout { get; }
    }
}
