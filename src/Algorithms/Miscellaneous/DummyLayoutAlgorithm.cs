namespace i2.NuGraph.Layout.Algorithms.Miscellaneous {
    /// <summary>
    /// This dummy layout algorithm does not modify the layout, and is used for algorithm testing.
    /// In order to use this dummy algorithm, simplement do:
    ///   DummyLayoutAlgorithm algorithm = new DummyLayoutAlgorithm(graph, layout);
    ///   algorithm.Compute();
    /// </summary>
    public class DummyLayoutAlgorithm<TGraph,TVertex,TEdge> 
    : LayoutAlgorithmBase<TGraph,TVertex,TEdge> 
    where TGraph : Concepts.IVertexListGraph<TVertex,TEdge>, Concepts.IEdgeListGraph<TVertex,TEdge> 
    where TEdge  : Concepts.IEdge<TVertex>
    {
        /// <summary>
        /// Passes the graph and layout to the base class only; InternalCompute does nothing, so the
        /// layout is left exactly as given.
        /// </summary>
        public DummyLayoutAlgorithm(TGraph g, Layout<TVertex,TEdge> layout) : base(g,layout) {
        }

        protected override void InternalCompute() { }
    }
}
