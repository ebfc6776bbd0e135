using System;
using System.Collections.Generic;

using i2.NuGraph.Algorithms;
using i2.NuGraph.Compatibility;
using i2.NuGraph.Concepts;
using i2.NuGraph.Layout.Compatibility;

namespace i2.NuGraph.Layout.Algorithms
{
    /// <summary>
    /// Base class of the layout algorithms: holds the graph and the layout that the algorithm
    /// changes in place, raises IterationEnded and reads and writes vertex centres.
    /// </summary>
    /// <typeparam name="TGraph">The graph type.</typeparam>
    /// <typeparam name="TVertex">The vertex type.</typeparam>
    /// <typeparam name="TEdge">The edge type.</typeparam>
    public abstract class LayoutAlgorithmBase<TGraph, TVertex, TEdge> : ComputationBase, ILayoutAlgorithm<TGraph, TVertex, TEdge>
        where TGraph : IVertexListGraph<TVertex, TEdge>, IEdgeListGraph<TVertex, TEdge>
        where TEdge : IEdge<TVertex>
    {
        private readonly TGraph mVisitedGraph;
        private readonly Layout<TVertex, TEdge> mLayout;

        /// <summary>
        /// Creates an algorithm without a host over the given graph and layout.
        /// </summary>
        protected LayoutAlgorithmBase(TGraph g, Layout<TVertex, TEdge> layout)
            : this(null, g, layout)
        {
        }

        /// <summary>
        /// Creates an algorithm over the given graph and layout; a host, when given, shares its
        /// services (and so its cancel manager) with the algorithm.
        /// </summary>
        protected LayoutAlgorithmBase(IComputationComponent host, TGraph g, Layout<TVertex, TEdge> layout)
            : base(host)
        {
            mVisitedGraph = g;
            mLayout = layout;
        }

        /// <summary>
        /// Gets the graph being laid out.
        /// </summary>
        public TGraph VisitedGraph
        {
            get { return mVisitedGraph; }
        }

        /// <summary>
        /// Gets the layout backing store.
        /// </summary>
        public Layout<TVertex, TEdge> Layout
        {
            get { return mLayout; }
        }

        /// <summary>
        /// Occurs after each layout iteration ends.
        /// </summary>
        public event EventHandler IterationEnded;

        /// <summary>
        /// Gets whether anyone listens to IterationEnded.
        /// </summary>
        protected bool HandlesIterationEnded
        {
            get { return IterationEnded != null; }
        }

        /// <summary>
        /// Raises IterationEnded.
        /// </summary>
        protected void OnIterationEnded(EventArgs e)
        {
            EventHandler handler = IterationEnded;
            if (handler != null)
                handler(this, e ?? EventArgs.Empty);
        }

        /// <summary>
        /// Gets the x coordinate of the vertex centre.
        /// </summary>
        protected double GetPosX(TVertex v)
        {
            return mLayout.Geometry(v).CenterX;
        }

        /// <summary>
        /// Gets the y coordinate of the vertex centre.
        /// </summary>
        protected double GetPosY(TVertex v)
        {
            return mLayout.Geometry(v).CenterY;
        }

        /// <summary>
        /// Sets the x coordinate of the vertex centre.
        /// </summary>
        protected void SetPosX(TVertex v, double x)
        {
            mLayout.Geometry(v).CenterX = x;
        }

        /// <summary>
        /// Sets the y coordinate of the vertex centre.
        /// </summary>
        protected void SetPosY(TVertex v, double y)
        {
            mLayout.Geometry(v).CenterY = y;
        }

        /// <summary>
        /// Gets the full width of the vertex.
        /// </summary>
        protected double GetWidth(TVertex v)
        {
            return mLayout.GetWidth(v);
        }

        /// <summary>
        /// Gets the full height of the vertex.
        /// </summary>
        protected double GetHeight(TVertex v)
        {
            return mLayout.GetHeight(v);
        }

        /// <summary>
        /// Builds a GmpGraph of the visited graph: a node per vertex and an edge per edge, from
        /// Vertex1 to Vertex2, each holding its vertex or edge as data. The BralalorLayout holds
        /// this layout's own geometry objects, so what is written there lands here. Self-loops
        /// are left out and their paths cleared.
        /// </summary>
        protected void BuildGmpGraph(out GmpGraph graph, out BralalorLayout layout)
        {
            graph = new GmpGraph();
            layout = new BralalorLayout();
            var nodes = new Dictionary<TVertex, GmpNode>();
            foreach (TVertex v in mVisitedGraph.Vertices)
            {
                nodes.Add(v, graph.CreateNodeWithData(v));
                layout.AddVertex(nodes[v], mLayout.Geometry(v));
            }
            foreach (TEdge e in mVisitedGraph.Edges)
            {
                if (EqualityComparer<TVertex>.Default.Equals(e.Vertex1, e.Vertex2))
                    mLayout.ClearEdgePath(e);
                else
                    layout.AddEdge(graph.CreateEdgeWithData(nodes[e.Vertex1], nodes[e.Vertex2], e), mLayout.Geometry(e));
            }
        }
    }
}
