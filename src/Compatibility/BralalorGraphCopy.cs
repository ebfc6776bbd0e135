namespace i2.NuGraph.Layout.Compatibility
{
  using System;
  using i2.NuGraph.Algorithms;
  using i2.NuGraph.Collections;
  using i2.NuGraph.Compatibility;

  /// <remarks>
  /// <P> A class providing an explicit copy of a graph with a mapping
  /// between the copy and the original one. A mapping from a component (a node or an edge) in the original
  /// graph to the corresponding component in the copy and vice versa is provided. In addition, an edge
  /// to chain mapping is computed for an original graph and its copy. The chain data structure stores a
  /// list of edges for each original edge. Those copies sorted in the order
  /// in which they occur on a path from source to target of the original edge. A chain is composed
  /// of exactly one non-dummy edge (corresponding to the primal edge in the original graph) and a 
  /// (possibly empty) sequence of dummy edges. The chain list is not changed if the copies are reversed
  /// in the copy, instead a function is provided to test whether a chain is reversed in the current copy.
  /// <P>
  /// When an dummy edge is created in a copy that edge is also inserted into the appropriate chain.
  /// In contrast, if a dummy edge is inserted into the rendering of a copy using <CODE>SplitEdge</CODE>
  /// a new chain consisting only of the new dummy edge is created and inserted into the chain mapping.
  /// </remarks>

  public class BralalorGraphCopy
  {
    //
    // members
    //

    private GmpGraph mobjGraphG;
    private GmpGraph mobjGraphH;
    private GmpNodeArray<GmpNode> mobjNodeInG_To_NodeInH;
    private GmpEdgeArray<GmpEdgeList> mobjEdgeInG_To_ChainInH;
    private GmpEdgeArray<bool> mblnReversedChainInH;
    private GmpNodeArray<GmpNode> mobjNodeInH_To_NodeInG;
    private GmpEdgeArray<GmpEdgeList> mobjEdgeInH_To_ChainInH;
    private GmpEdgeArray<GmpEdge> mobjEdgeInH_To_EdgeInG;

    //
    // construction
    //

    public BralalorGraphCopy(GmpGraph Graph)
        : this(Graph, (GmpEdgeList)null)
    {
    }

    /// <summary>
    /// Copies Graph into H and sets up both-way node maps and one-edge chains, then removes the
    /// copies of ExcludeEdges; their chains stay empty, which is what ContainsEdge tests.
    /// </summary>
    public BralalorGraphCopy(GmpGraph Graph, GmpEdgeList ExcludeEdges)
    {

      mobjGraphG = Graph;
      // The maps below are sized on the graphs as they stand now, so H must exist before they are
      // built.
      mobjGraphH = mobjGraphG.Copy();

      mobjNodeInG_To_NodeInH = new GmpNodeArray<GmpNode>(mobjGraphG);
      mobjEdgeInG_To_ChainInH = new GmpEdgeArray<GmpEdgeList>(mobjGraphG);
      mblnReversedChainInH = new GmpEdgeArray<bool>(mobjGraphG);

      mobjNodeInH_To_NodeInG = new GmpNodeArray<GmpNode>(mobjGraphH);
      mobjEdgeInH_To_ChainInH = new GmpEdgeArray<GmpEdgeList>(mobjGraphH);
      mobjEdgeInH_To_EdgeInG = new GmpEdgeArray<GmpEdge>(mobjGraphH);


      foreach (GmpNode node in mobjGraphH.AllNodes)
      {
        // The copy's indexer yields the original component; the maps are filled from that link.
        GmpNode OrgNode = (GmpNode)mobjGraphH[node];
        mobjNodeInG_To_NodeInH[OrgNode] = node;
        mobjNodeInH_To_NodeInG[node] = OrgNode;
      }

      // create with each G-edge a one element chain in H for it and
      // map against each other
      foreach (GmpEdge edge in mobjGraphH.AllEdges)
      {
        GmpEdge OrgEdge = (GmpEdge)mobjGraphH[edge];

        // Wegen symmetrischem Interface der GmpEdgeList-Klasse
        // ist Update-Check auf degenerierte (Kanten)Listen nicht noetig
        GmpEdgeList list = new GmpEdgeList();
        list.AddLast(edge);

        mobjEdgeInG_To_ChainInH[OrgEdge] = list;
        mobjEdgeInH_To_ChainInH[edge] = list;
        mobjEdgeInH_To_EdgeInG[edge] = OrgEdge;
        mblnReversedChainInH[OrgEdge] = false;
      }

      // exclude edges
      if (ExcludeEdges != null)
      {
        foreach (GmpEdge edgExcluded in ExcludeEdges)
        {
          GmpEdgeList chain = mobjEdgeInG_To_ChainInH[edgExcluded];

          // Only the first chain element is deleted, which covers the one-edge chains built just
          // above.
          GmpEdge edgCopy = chain.First;
          chain.Clear();

          // The maps are cleared before DeleteEdge so they no longer point at an edge that has
          // left H.
          mobjEdgeInH_To_ChainInH[edgCopy] = null;
          mobjEdgeInH_To_EdgeInG[edgCopy] = null;

          mobjGraphH.DeleteEdge(edgCopy);
        }
      }
    }

    //
    // additional private members
    //

    private void CheckArraySizeH(int lngIncEdges, int lngIncNodes)
    {
      //
      // check edge array size
      //

      int lngMaxSize = mobjEdgeInH_To_ChainInH.MaxIndex;
      int lngNewSize = mobjGraphH.EdgeIndex + lngIncEdges;
      if (lngNewSize > lngMaxSize)
      {
        lngNewSize += 500;
        mobjEdgeInH_To_ChainInH.MaxIndex = lngNewSize;
        mobjEdgeInH_To_EdgeInG.MaxIndex = lngNewSize;
      }

      //
      // check node array size
      //

      lngMaxSize = mobjNodeInH_To_NodeInG.MaxIndex;
      lngNewSize = mobjGraphH.NodeIndex + lngIncNodes;
      if (lngNewSize > lngMaxSize)
      {
        lngNewSize += 500;
        mobjNodeInH_To_NodeInG.MaxIndex = lngNewSize;
      }
    }

    //
    // public members
    //

    // original graph

    public GmpGraph OriginalGraph
    {
      get { return mobjGraphG; }
    }

    public GmpNode OriginalNode(GmpNode Node) 
    {
      return mobjNodeInH_To_NodeInG[Node]; 
    }

    public GmpEdge OriginalEdge(GmpEdge Edge) 
    { 
      return mobjEdgeInH_To_EdgeInG[Edge]; 
    }



    // copied graph

    public GmpGraph CopyGraph 
    {
      get { return mobjGraphH; }
    }

    public GmpNode CopyNode(GmpNode NodeInOriginal)
    { 
      return mobjNodeInG_To_NodeInH[NodeInOriginal]; 
    }

    /// <summary>
    /// Throws rather than returning false if the edge has no chain entry, since Count is read on
    /// the result.
    /// </summary>
    public bool ContainsEdge(GmpEdge EdgeInOriginal)
    {
      return CopyChain(EdgeInOriginal).Count > 0;
    }

    public GmpEdgeList CopyChain(GmpEdge EdgeInOriginal)
    { 
      return mobjEdgeInG_To_ChainInH[EdgeInOriginal]; 
    }

    public bool IsReversed(GmpEdge EdgeInOriginal)
    { 
      return mblnReversedChainInH[EdgeInOriginal]; 
    }

    public GmpEdgeList Chain(GmpEdge Edge) 
    { 
      return mobjEdgeInH_To_ChainInH[Edge]; 
    }

    /// <summary>
    /// Dummy nodes are marked by a null original; nodes created by SplitEdge get exactly that.
    /// </summary>
    public bool IsDummyNode(GmpNode Node)
    {
      return mobjNodeInH_To_NodeInG[Node] == null;
    }

    public bool IsDummyEdge(GmpEdge Edge)
    {
      return mobjEdgeInH_To_EdgeInG[Edge] == null;
    }



    // copy methods

    public void ReverseEdge(GmpEdge EdgeInOriginal)
    {
      // reverse embedded graph edges
      GmpEdgeList lstChain = CopyChain(EdgeInOriginal);
      mobjGraphH.ReverseEdges(lstChain);

      // reverse chain
      lstChain.Reverse();

      // update flag
      mblnReversedChainInH[EdgeInOriginal] = !mblnReversedChainInH[EdgeInOriginal];
    }


    /// <summary>
    /// Needs Edge to be an edge of H that has a chain. After the call Edge ends at the new node and
    /// the returned edge runs from that node to the old target; both belong to the same original
    /// edge.
    /// </summary>
    public GmpEdge SplitEdge(GmpEdge Edge)
    {
      // this method inserts one dummy node (and one dummy edge replacing the
      // single original edge) splitting up the original edge into two



      // check array size
      CheckArraySizeH(1, 1);

      GmpEdge edgToSplit = Edge;


      // insert new dummy vertex
      GmpNode nodNew = mobjGraphH.CreateNode();

      // insert new dummy edge
      GmpEdge edgNew = mobjGraphH.CreateEdge(nodNew, edgToSplit.Target);

      // reconnect edge target
      mobjGraphH.MoveEdge2(edgToSplit, edgToSplit, nodNew, GmpListPos.Preceeding);

      // set flag to test for dummy vertex
      mobjNodeInH_To_NodeInG[nodNew] = null;


      // append new edge after splitted edge

      GmpEdgeList chain = mobjEdgeInH_To_ChainInH[edgToSplit];     // get corresponding chain in copy
      mobjEdgeInH_To_ChainInH[edgNew] = chain;              // set both directions of the mapping

      // Inserting right after edgToSplit keeps the chain in path order from source to target.
      chain.AddAfter(edgNew, edgToSplit);                             // insert edge after source edge in chain hierarchy

      // set flag to find the original edge
      mobjEdgeInH_To_EdgeInG[edgNew] = mobjEdgeInH_To_EdgeInG[edgToSplit];

      return edgNew;
    }
  }
}
