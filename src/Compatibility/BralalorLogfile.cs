/*
 * Writes a text dump of a layered hierarchy through GmpLogfile. The dump covers the copied graph,
 * then each node's ID, lock state and rank, then every layer from rank 1 through MaxRank with each
 * node's ID and position. DumpHierarchy calls DumpLayer for each layer; DumpGraphCopy writes
 * nothing.
 */
#undef USING_LOG

using i2.NuGraph.Compatibility;

namespace i2.NuGraph.Layout.Compatibility
{
	public static class         BralalorLogfile
	{
    	public static void      DumpGraphCopy   (BralalorGraphCopy gc) {
		}

    	public static void      DumpHierarchy   (BralalorHierarchy hierarchy)  {
    		                      GmpLogfile.WriteLine ("===== DumpHierarchy");
    		var                 g = hierarchy.GraphCopy.CopyGraph;
				                  GmpLogfile.DumpGraph   (g);

				                  GmpLogfile.WriteLine   ("Node Locks/Ranks");
        						foreach (GmpNode node  in     g.AllNodes) {
									  GmpLogfile.WriteLine   (node.ID + " " + hierarchy.GetNodeLock (node) + " " +
                                                              hierarchy.NodeRank (node));
							  }

    							GmpLogfile.WriteLine ("Layers");
        						// Ranks are 1-based, so the loop runs up to and including MaxRank.
        						for (int l = 1; l <= hierarchy.MaxRank;  l++)         {
											 var layer = hierarchy.Layer(l);
											 DumpLayer (layer);
                        }


    							GmpLogfile.WriteLine ("===== End DumpHierarchy");
 
	    }
    	public static void      DumpLayer       (BralalorLayer layer)    {
                                  GmpLogfile.Write ("Layer " + layer.Rank + " :");
        						// Node indices within a layer are 1-based. Each node is written as
        						// "ID (pos)" on one line, which WriteLine then ends.
        						for (int i = 1;  i <= layer.Length;  i++)         {
                                                     var node=  layer.Node(i);
                                                     var pos = layer.NodePos (node);
                                                     GmpLogfile.Write(" " + node.ID + " (" + pos + ")");
									  }
								  GmpLogfile.WriteLine ();

	    }
    }
}
