/*
 * Measures faces of an embedded Gmp graph by following FaceCycleSucc from an edge until that same
 * edge returns. The results pick the largest face at a node, on either side of an edge, or in the
 * whole graph.
 */
namespace i2.NuGraph.Layout.Compatibility
{
  using i2.NuGraph.Compatibility;

  public static class MUtility
  {
    /// <summary>
    /// Counts edges on the face to the left of Edge; it needs the successor chain to lead back to
    /// Edge, or the loop never ends.
    /// </summary>
    public static int FaceCycleLength(GmpEdge Edge)
    {
      int lngLength = 0;
      GmpEdge edgCur = Edge;
      do
      {
        lngLength++;
        edgCur = edgCur.FaceCycleSucc;
      }
      while (!ReferenceEquals(edgCur, Edge));   // cycle has at least two edges

      return lngLength;
    }

    /// <summary>
    /// Returns the adjacent edge whose face is longest, keeping the first edge on ties and
    /// returning null when the node has no edges.
    /// </summary>
    public static GmpEdge MaxFaceOnNode(GmpNode Node) 
    {
      GmpEdge edgR = null;
      int lngMax = 0;
      int lngFaceLen;
      foreach (GmpEdge edgM in Node.AdjEdges)
      {
        lngFaceLen = FaceCycleLength(edgM);
        if (lngFaceLen > lngMax)
        {
          edgR = edgM;
          lngMax = lngFaceLen;
        }
      }

      return edgR;
    }

    public static GmpEdge MaxFaceOnEdge(GmpEdge Edge) 
    {
      GmpEdge edgR = null;
      // On equal lengths the reversal wins: faces of 4 and 4 return Edge.Reversal.
      if (FaceCycleLength(Edge) > FaceCycleLength(Edge.Reversal))
      {
        edgR = Edge;
      }
      else 
      {
        edgR = Edge.Reversal;
      }
      return edgR;
    }

    /// <summary>
    /// The visited map makes each face count once, although every edge is a starting candidate. For
    /// the longest face it returns the edge whose source has the highest out-degree, not the first
    /// edge found. Example: faces of lengths 3 and 5 pick the 5-edge face; on it, an edge whose
    /// source has out-degree 4 beats one with 2.
    /// </summary>
    public static GmpEdge MaxFaceOnGraph(GmpGraph Graph) 
    {
      GmpEdgeMap<bool> edgVisitedR = new GmpEdgeMap<bool>(Graph.AllEdges, false);
      GmpEdge edgR = null;
      int lngMaxLen = 0;

      GmpEdge edgCurRep;
      int lngRepMaxLen;
      int lngFaceLen;
      GmpEdge edgCur;

      foreach (GmpEdge edgRep in Graph.AllEdges)
      {
        if (!edgVisitedR[edgRep])
        {
          edgCurRep = null;
          lngRepMaxLen = 0;
          lngFaceLen = 0;
          edgCur = edgRep;
          do
          {
            lngFaceLen++;
            edgVisitedR[edgCur] = true;
            // get maximum source out degree on the face cycle of rep
            int lngOutDeg = edgCur.Source.OutDegree;
            if (lngOutDeg > lngRepMaxLen)
            {
              edgCurRep = edgCur;
              lngRepMaxLen = lngOutDeg;
            }
            edgCur = edgCur.FaceCycleSucc;
          }
          while (!ReferenceEquals(edgCur, edgRep));   // cycle has at least two edges
                                                      // get maximum face cycle length on graph
          if (lngFaceLen > lngMaxLen)
          {
            edgR = edgCurRep;
            lngMaxLen = lngFaceLen;
          }
        }
      }

      return edgR;
    } 
  }
}
