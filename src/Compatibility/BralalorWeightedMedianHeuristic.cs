/*
 * Reorders the nodes of one free layer to reduce edge crossings with an adjacent fixed layer. For
 * each node, DoCommand collects its neighbours' positions in the fixed layer. It computes their
 * weighted median as the main key and their barycentre as the tie-breaker, then falls back to the
 * node's current index. Locked nodes and nodes without neighbours get a key from their own index
 * instead. The records are sorted and each node's rank becomes its new position through
 * SetNodePos. All arrays are 1-based scratch space reused across calls.
 */
using System;

using i2.NuGraph.Compatibility;


namespace i2.NuGraph.Layout.Compatibility
{
    	public class		BralalorWeightedMedianHeuristic : IBralalorTwoLayerCrossMinModule
    {
    		BralalorHierarchy          mobjHierarchy;
    		/// <summary>
    		/// One record per layer slot, indexed from 1; slot 0 is never filled or sorted.
    		/// </summary>
    		NodeRecord[]         mobjNodeWeight;
    		/// <summary>
    		/// Scratch list of neighbour positions, filled from index 1 for one node at a time.
    		/// </summary>
    		int[]                 mlngAdjPosArray;
    		GmpNodeMap<int>      mobjNodePositions;

    		public BralalorHierarchy Hierarchy {
				  get {
				       return mobjHierarchy;
				  }
		}

        /// <summary>
        /// Orders by Weight1, then Weight2, then OldPos. OldPos values are distinct within a layer,
        /// so two records of one pass never compare equal.
        /// </summary>
        private class NodeRecord: IComparable<NodeRecord>
        {
            public GmpNode Node;
            public double Weight1;
            public double Weight2;
            public int OldPos;
            public bool Locked;
            public bool Comparable;

            public int CompareTo(NodeRecord other)
            {
                if (this.Weight1 < other.Weight1) return -1;
                else if (this.Weight1 > other.Weight1) return 1;

                if (this.Weight2 < other.Weight2) return -1;
                else if (this.Weight2 > other.Weight2) return 1;

                if (this.OldPos < other.OldPos) return -1;
                else if (this.OldPos > other.OldPos) return 1;
                
                return 0;
            }
        }

        public BralalorWeightedMedianHeuristic(BralalorHierarchy Hierarchy)
            {
                mobjHierarchy = Hierarchy;
                // Sized MaxLayerNodes+1 so indices 1 through MaxLayerNodes can be used directly.
                mobjNodeWeight = new NodeRecord[mobjHierarchy.MaxLayerNodes+1];
                for (int i = 0; i < mobjHierarchy.MaxLayerNodes; ++i)
                {
                    mobjNodeWeight[i+1] = new NodeRecord();
                }
                mlngAdjPosArray = new int[mobjHierarchy.MaxLayerNodes+1];
                mobjNodePositions = new GmpNodeMap<int>();
            }

              public void DoCommand(BralalorLayer FreeLayer, BralalorHierarchyDirection FixedDir)
            {
                var free_layer = FreeLayer;
                var fixed_layer = free_layer.AdjLayer(FixedDir);
                for (int i = 1; i <= free_layer.Length; ++i)
                {
                    var node    = free_layer.Node(i);
                    var adj_edges= free_layer.AdjEdges (node, FixedDir);
                    var nc      = 0;
                   
                    foreach (var edge in adj_edges)
                    {
                        var adj_node = edge.Opposite(node);
                        var adj_pos = fixed_layer.NodePos(adj_node);
                        ++nc;
                        // nc ends as the neighbour count; entries beyond nc left from an earlier
                        // node are never read.
                        mlngAdjPosArray[nc] = adj_pos;
                    }

                    mobjNodeWeight[i].Node = node;
                    mobjNodeWeight[i].Weight1 = WeightedMedian(mlngAdjPosArray, nc);
                    mobjNodeWeight[i].Weight2 = BarycentreValue(mlngAdjPosArray, nc);
                    mobjNodeWeight[i].OldPos = i;
                    mobjNodeWeight[i].Locked = mobjHierarchy.GetNodeLock(node);
                    // A node with no neighbours in the fixed layer has nothing to compare against.
                    mobjNodeWeight[i].Comparable = (nc > 0);
                    if (mobjNodeWeight[i].Locked || !mobjNodeWeight[i].Comparable)
                    {
                        // The key is the current index scaled by the free layer's length, so the
                        // third of four nodes gets 0.75.
                        mobjNodeWeight[i].Weight1 = (double) i / free_layer.Length;
                        mobjNodeWeight[i].Weight2 = 0;
                    }
                    else
                    {
                        // Dividing by the fixed layer's length scales these positions to roughly
                        // 0..1, matching the scale of the index-based keys above.
                        mobjNodeWeight[i].Weight1 /= fixed_layer.Length;
                        mobjNodeWeight[i].Weight2 /= fixed_layer.Length;
                    }
                }
                
                // Sorts only slots 1 through Length, leaving slot 0 and unused slots untouched.
                Array.Sort<NodeRecord>(mobjNodeWeight,1,free_layer.Length);

                for (int i = 1; i <= free_layer.Length; ++i)
                {
                    var node = mobjNodeWeight[i].Node;
                    // The new position is the node's rank in the sorted order.
                    mobjNodePositions[node] = i;
                }


                free_layer.SetNodePos(mobjNodePositions);
            }

              /// <summary>
              /// Sorts lngPos[1..lngN] in place and returns 0 when there are no positions. With an
              /// odd count it returns the middle value, for example the second of three. With two
              /// values it returns their mean. With a larger even count it interpolates between the
              /// two middle values, leaning toward the side whose outer half is more tightly
              /// packed. Example: 1, 2, 6, 10 give delta1 = 1, delta2 = 4 and weights 0.8 and 0.2,
              /// so the result is 0.8×2 + 0.2×6 = 2.8.
              /// </summary>
              private double WeightedMedian(int[] lngPos, int lngN)
              {
                  double res = 0;
                  if (lngN > 0)
                  {
                      Array.Sort(lngPos, 1, lngN);
                      int h = lngN/2;
                      int i = h+1;
                      if (lngN % 2 == 0)
                      {
                          if (lngN == 2)
                          {
                              res = 0.5*(lngPos[1] + lngPos[2]);
                          }
                          else
                          {
                              int delta1 = lngPos[h] - lngPos[1];
                              int delta2 = lngPos[lngN] - lngPos[i];
                              double D = delta1 + delta2;
                              double lower_weight = delta2/D;
                              double upper_weight = delta1/D;
                              res = lower_weight*lngPos[h] + upper_weight*lngPos[i];
                          }
                      }
                      else
                      {
                          res = lngPos[i];
                      }
                  }
                  return res;
              }

              /// <summary>
              /// Mean of lngPos[1..lngN], or 0 when lngN is 0; the earlier in-place sort does not
              /// change the sum.
              /// </summary>
              private double BarycentreValue(int[] lngPos, int lngN)
              {
                  double res = 0;
                  if (lngN > 0)
                  {
                      for (int i = 1; i <= lngN; ++i)
                      {
                          res = res + lngPos[i];
                      }
                      res = res/lngN;
                  }
                  return res;
              }
    }
}
