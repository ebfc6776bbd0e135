namespace i2.NuGraph.Layout.Algorithms.Rank
{
  using System.Collections.Generic;
  using i2.NuGraph.Compatibility;
  using i2.NuGraph.Layout.Compatibility;

  public sealed partial class PlanarRankLayoutAlgorithm<TGraph, TVertex, TEdge>
  {
    /// <summary>
    /// Builds the Gmp graph and its layout as the base class does, and finds the GmpEdge made for
    /// BaseEdge; null when no base edge is set or it is not in the built graph.
    /// </summary>
    private void BuildGmpGraph(out GmpGraph originalGraph, out BralalorLayout layout, out GmpEdge baseEdge)
    {
      BuildGmpGraph(out originalGraph, out layout);

      baseEdge = null;
      if (EqualityComparer<TEdge>.Default.Equals(mBaseEdge, default(TEdge)))
        return;

      foreach (GmpEdge edge in originalGraph.AllEdges)
      {
        if (EqualityComparer<TEdge>.Default.Equals((TEdge)originalGraph[edge], mBaseEdge))
        {
          baseEdge = edge;
          break;
        }
      }
    }
  }
}
