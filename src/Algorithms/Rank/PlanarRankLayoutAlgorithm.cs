/*
 * Adapts a generic graph to the Gmp-based planar rank layout. InternalCompute has BuildGmpGraph
 * produce a GmpGraph, a BralalorLayout and the matching base edge. It then copies this object's
 * layout options onto a BralalorPlanarRankLayout and runs Compute. The properties only store
 * values and are read once, when InternalCompute runs, so they must be set before computing.
 * Vertex ordering inside the inner layout goes through CompareGmpNodes, which maps Gmp nodes back
 * to the caller's vertices when CompareVertices is set.
 */
namespace i2.NuGraph.Layout.Algorithms.Rank
{
  using System;
  using i2.NuGraph.Algorithms;
  using i2.NuGraph.Compatibility;
  using i2.NuGraph.Concepts;
  using i2.NuGraph.Layout;
  using i2.NuGraph.Layout.Compatibility;

  /// <summary>
  /// Represents a layout algorithm that uses the planarization approach to layout graphs.
  /// </summary>
  /// <typeparam name="TGraph">The type of the visited graph.</typeparam>
  /// <typeparam name="TVertex">The type of the visited graph vertices.</typeparam>
  /// <typeparam name="TEdge">The type of the visited graph edges.</typeparam>
  public sealed partial class PlanarRankLayoutAlgorithm<TGraph, TVertex, TEdge> : LayoutAlgorithmBase<TGraph, TVertex, TEdge>
    where TGraph : IVertexListGraph<TVertex, TEdge>,
                   IEdgeListGraph<TVertex, TEdge>,
                   IAdjacencyListGraph<TVertex, TEdge>
    where TEdge : IEdge<TVertex>
  {
    /// <summary>
    /// Holds default(TEdge) until a caller picks a base edge; InternalCompute never passes this
    /// field on directly, only the Gmp edge built from it.
    /// </summary>
    private TEdge mBaseEdge;
    private bool mBaseFlip;
    private bool mEmbedNonPlanar;
    private bool mCurvedEdges;
    private Comparison<TVertex> mCompareVertices;

    // layout options
    private double mLayerSeparation;
    private double mVertexSeparation;
    private BralalorHierarchyOrientation mOrientation;
    private BralalorLayerJustification mJustification;
    private bool mTestFlag1, mTestFlag2, mTestFlag3;


    /// <summary>
    /// Builds a fresh Layout over the graph's current vertices and edges, so vertices or edges
    /// added afterwards are not in it.
    /// </summary>
    public PlanarRankLayoutAlgorithm(TGraph visitedGraph)
      : this(visitedGraph, new Layout<TVertex, TEdge>(visitedGraph.Vertices, visitedGraph.Edges))
    { }

    public PlanarRankLayoutAlgorithm(TGraph visitedGraph, Layout<TVertex, TEdge> layout)
      : base(visitedGraph, layout)
    {
      // Defaults: no base edge, non-planar graphs are embedded, edges are straight, and vertices
      // are ordered by node ID; both separations start at 80.
      mBaseEdge = default(TEdge);
      mBaseFlip = false;
      mEmbedNonPlanar = true;
      mCurvedEdges = false;
      mCompareVertices = null;

      // initialize layout options
      mLayerSeparation = 80;
      mVertexSeparation = 80;
      mOrientation = BralalorHierarchyOrientation.TopToBottom;
      mJustification = BralalorLayerJustification.Middle;

      mTestFlag1 = false;
      mTestFlag2 = false;
      mTestFlag3 = false;
    }

    //
    // properties
    //

    public TEdge BaseEdge
    {
      get { return mBaseEdge; }
      set { mBaseEdge = value; }
    }

    public bool BaseFlip
    {
      get { return mBaseFlip; }
      set { mBaseFlip = value; }
    }

    public double LayerSeparation
    {
      get { return mLayerSeparation; }
      set { mLayerSeparation = value; }
    }

    public double VertexSeparation
    {
      get { return mVertexSeparation; }
      set { mVertexSeparation = value; }
    }

    public BralalorHierarchyOrientation Orientation
    {
      get { return mOrientation; }
      set { mOrientation = value; }
    }

    public BralalorLayerJustification Justification
    {
      get { return mJustification; }
      set { mJustification = value; }
    }

    public bool EmbedNonPlanar
    {
      get { return mEmbedNonPlanar; }
      set { mEmbedNonPlanar = value; }
    }

    public bool CurvedEdges
    {
      get { return mCurvedEdges; }
      set { mCurvedEdges = value; }
    }

    /// <summary>
    /// Null selects the node-ID ordering in CompareGmpNodes; a non-null comparison receives the
    /// original vertices instead.
    /// </summary>
    public Comparison<TVertex> CompareVertices
    {
      get { return mCompareVertices; }
      set { mCompareVertices = value; }
    }

    public bool TestFlag1
    {
      get { return mTestFlag1; }
      set { mTestFlag1 = value; }
    }

    public bool TestFlag2
    {
      get { return mTestFlag2; }
      set { mTestFlag2 = value; }
    }

    public bool TestFlag3
    {
      get { return mTestFlag3; }
      set { mTestFlag3 = value; }
    }

    //
    // overriden methods
    //

    protected override void InternalCompute()
    {
      // create a copy of the original graph (convert the graph too!)
      GmpGraph originalGraph = null;
      BralalorLayout layout = null;
      GmpEdge baseEdge = null;
      BuildGmpGraph(out originalGraph, out layout, out baseEdge);

      // compute layout
      new BralalorPlanarRankLayout(originalGraph, layout)
      {
        // Passes the Gmp edge produced by BuildGmpGraph, because the inner layout works only on
        // GmpGraph parts, not on TEdge values.
        BaseEdge = baseEdge,
        BaseFlip = this.BaseFlip,
        LayerSeparation = this.LayerSeparation,
        NodeSeparation = this.VertexSeparation,
        Orientation = this.Orientation,
        Justification = this.Justification,
        EmbedNonPlanar = this.EmbedNonPlanar,
        CurvedEdges = this.CurvedEdges,
        CompareNodesFn = CompareGmpNodes
      }
      .Compute();
    }

    /// <summary>
    /// Returns a negative, zero or positive value that orders two nodes for the inner layout; equal
    /// nodes give zero.
    /// </summary>
    private int CompareGmpNodes(GmpNode n1, GmpNode n2)
    {
      int value = 0;

      // Falls back to a culture-sensitive string comparison of node IDs, so "n10" sorts before
      // "n2".
      if (this.CompareVertices == null)
        value = string.Compare(n1.ID, n2.ID);
      else
      {
        // convert GmpNode's to TVertexes
        GmpGraph graph = n1.Graph;
        // The graph indexer returns an object, which is cast back to TVertex. A node whose stored
        // value is not a TVertex throws InvalidCastException, and n2 is looked up in n1's graph.
        TVertex v1 = (TVertex)graph[n1];
        TVertex v2 = (TVertex)graph[n2];

        value = this.CompareVertices(v1, v2);
      }

      return value;
    }
  }
}
