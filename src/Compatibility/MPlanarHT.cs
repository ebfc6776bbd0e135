namespace i2.NuGraph.Layout.Compatibility
{
  using System.Collections.Generic;
  using i2.NuGraph.Algorithms.Utilities.PlanarSubGraph;
  using i2.NuGraph.Collections;
  using i2.NuGraph.Compatibility;

  /// <summary>
  /// Planarity test and planar embedding of twin graphs, run on the planar subgraph engine.
  /// </summary>
  public static class MPlanarHT
  {
    /// <summary>
    /// Returns whether Graph, whose undirected edges are pairs linked by Reversal, is planar. With
    /// Embed, the edges of each node of a planar graph are reordered into a planar rotation, so
    /// FaceCycleSucc walks its faces; a non-planar graph is left as it is.
    /// </summary>
    public static bool PlanarHT2(GmpGraph Graph, bool Embed)
    {
      // The engine numbers nodes and edges from 1; each undirected edge is sent once, by its half
      // with the lower index.
      GmpNodeMap<int> mapNode = new GmpNodeMap<int>();
      foreach (GmpNode nodV in Graph.AllNodes)
        mapNode[nodV] = mapNode.Count + 1;

      List<GmpEdge> lstEdges = new List<GmpEdge> { null };
      foreach (GmpEdge edgE in Graph.AllEdges)
      {
        if (edgE.Index < edgE.Reversal.Index)
          lstEdges.Add(edgE);
      }

      PlanarSubGraphEngine objEngine = new PlanarSubGraphEngine();
      objEngine.Initialise(Graph.NodeCount, lstEdges.Count - 1);
      objEngine.Embed = Embed;
      for (int e = 1; e < lstEdges.Count; e++)
        objEngine.SetEdge(e, mapNode[lstEdges[e].Source], mapNode[lstEdges[e].Target]);
      objEngine.Run();

      // On a planar graph the maximal planar subgraph is the whole graph.
      if (objEngine.PaleCount > 0)
        return false;

      if (Embed)
      {
        // Ranks follow the engine's rotation node by node, given to the half leaving the node.
        GmpEdgeMap<int> mapRank = new GmpEdgeMap<int>();
        foreach (GmpNode nodV in Graph.AllNodes)
        {
          for (int j = 1; j <= objEngine.NodeDegrees[mapNode[nodV]]; j++)
          {
            GmpEdge edgE = lstEdges[objEngine.GetAdjEdge(mapNode[nodV], j)];
            mapRank[ReferenceEquals(edgE.Source, nodV) ? edgE : edgE.Reversal] = mapRank.Count + 1;
          }
        }
        Graph.SortEdges(new DictionaryComparer<GmpEdge, int>(mapRank));
      }

      return true;
    }
  }
}
