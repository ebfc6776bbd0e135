/*
 * Builds a layered form of a graph copy from given node ranks and answers queries about it. The
 * constructor counts the dummy nodes that long edges need and puts each copied node into the layer
 * of its rank. It then splits every edge that spans several ranks into a chain through new dummy
 * nodes. Last, it measures the largest layer so that a BralalorCrossingCounter can size its
 * arrays; that counter is built after the layers and serves all crossing queries. Node ranks and
 * lock flags live in arrays over the copy graph, and layer positions can be saved to a map,
 * shuffled and handed back.
 */
using System;
using i2.NuGraph.Compatibility;

namespace i2.NuGraph.Layout.Compatibility
{
    public class BralalorHierarchy
    {
        private GmpGraph mobjGraph;
        private BralalorGraphCopy mobjGraphCopy;
        private GmpNodeArray<int> mlngNodeRankArray;
        private GmpNodeArray<bool> mblnNodeLockArray;
        private int mlngMaxRank;
        private BralalorLayer[] mobjLayerArray;
        private int mlngMaxLayerNodes;
        private int mlngMaxLayerEdges;
        private BralalorCrossingCounter mobjCrossingCounter;

        public BralalorHierarchy(BralalorGraphCopy GraphCopy, GmpNodeMap<int> NodeRanks)
        {
            mobjGraph = GraphCopy.OriginalGraph;
            mobjGraphCopy = GraphCopy;
            BuildHierarchyLayers(NodeRanks);
            // This must follow BuildHierarchyLayers, because the counter reads MaxLayerNodes and
            // MaxLayerEdges in its own constructor.
            mobjCrossingCounter = new BralalorCrossingCounter(this);
        }

        private void BuildHierarchyLayers(GmpNodeMap<int> objNodeRanks)
        {
            // First pass: each edge kept in the copy whose end ranks differ by d needs d-1 dummy
            // nodes; ranks 1 and 4, for example, need two dummies, at ranks 2 and 3.
            mlngMaxRank = 0;
            int lngDummyCount = 0;
            foreach (GmpEdge objEdge in mobjGraph.AllEdges)
            {
                if (mobjGraphCopy.ContainsEdge(objEdge))
                {
                    GmpNode objSource = objEdge.Source;
                    int lngSourceRank = objNodeRanks[objSource];
                    GmpNode objTarget = objEdge.Target;
                    int lngTargetRank = objNodeRanks[objTarget];
                    if (lngSourceRank < lngTargetRank)
                    {
                        lngDummyCount = lngDummyCount + lngTargetRank - lngSourceRank - 1;
                        mlngMaxRank = lngTargetRank > mlngMaxRank ? lngTargetRank : mlngMaxRank;
                    }
                    else if (lngSourceRank > lngTargetRank)
                    {
                        lngDummyCount = lngDummyCount + lngSourceRank - lngTargetRank - 1;
                        mlngMaxRank = lngSourceRank > mlngMaxRank ? lngSourceRank : mlngMaxRank;
                    }
                    else
                    {
                        mlngMaxRank = lngSourceRank > mlngMaxRank ? lngSourceRank : mlngMaxRank;
                    }
                }
            }

            // Nodes without kept edges can still hold the top rank.
            foreach (GmpNode objNode in mobjGraph.AllNodes)
                mlngMaxRank = Math.Max(mlngMaxRank, objNodeRanks[objNode]);

            // Sizes the rank and lock arrays for the copy's NodeIndex plus the dummies counted
            // above, so the dummy nodes split in later fit.
            int lngCapacity = mobjGraphCopy.CopyGraph.NodeIndex + lngDummyCount;
            mlngNodeRankArray = new GmpNodeArray<int>(mobjGraphCopy.CopyGraph, 0, lngCapacity);
            mblnNodeLockArray = new GmpNodeArray<bool>(mobjGraphCopy.CopyGraph, false, lngCapacity);

            // Indexed by rank with slot 0 left null, so every rank is expected to be at least 1.
            GmpNodeList[] objLayerNodes = new GmpNodeList[mlngMaxRank + 1];
            for (int lngRank = 1; lngRank <= mlngMaxRank; lngRank++)
            {
                objLayerNodes[lngRank] = new GmpNodeList();
            }

            // Real nodes enter their layers first, in AllNodes order, and dummies are appended
            // after them.
            foreach (GmpNode objNode in mobjGraph.AllNodes)
            {
                int lngRank = objNodeRanks[objNode];
                GmpNode objCopyNode = mobjGraphCopy.CopyNode(objNode);
                mlngNodeRankArray[objCopyNode] = lngRank;
                objLayerNodes[lngRank].AddLast(objCopyNode);
            }

            foreach (GmpEdge objEdge in mobjGraph.AllEdges)
            {
                if (mobjGraphCopy.ContainsEdge(objEdge))
                {
                    GmpNode objSource = objEdge.Source;
                    int lngSourceRank = objNodeRanks[objSource];
                    GmpNode objTarget = objEdge.Target;
                    int lngTargetRank = objNodeRanks[objTarget];
                    int lngFirstRank = lngSourceRank + 1;
                    int lngLastRank = lngTargetRank - 1;
                    // An edge whose source rank is not below its target rank is reversed in the
                    // copy, so every chain runs from lower to higher rank; for equal ranks the
                    // range is empty and no dummy is made.
                    if (lngSourceRank >= lngTargetRank)
                    {
                        mobjGraphCopy.ReverseEdge(objEdge);
                        lngFirstRank = lngTargetRank + 1;
                        lngLastRank = lngSourceRank - 1;
                    }

                    // Each split returns the edge leaving the new dummy, and that edge is split
                    // next; dummies are therefore created in increasing rank, and each one gets
                    // its rank and layer.
                    GmpEdge objChainEdge = mobjGraphCopy.CopyChain(objEdge).First;
                    for (int lngRank = lngFirstRank; lngRank <= lngLastRank; lngRank++)
                    {
                        objChainEdge = mobjGraphCopy.SplitEdge(objChainEdge);
                        GmpNode objDummyNode = objChainEdge.Source;
                        mlngNodeRankArray[objDummyNode] = lngRank;
                        objLayerNodes[lngRank].AddLast(objDummyNode);
                    }
                }
            }

            mobjLayerArray = new BralalorLayer[mlngMaxRank + 1];
            for (int lngRank = 1; lngRank <= mlngMaxRank; lngRank++)
            {
                mobjLayerArray[lngRank] = new BralalorLayer(this, objLayerNodes[lngRank], lngRank);
            }
            SetMaxDimensions();
        }

        /// <summary>
        /// Layer edge totals sum the OutDegree of the copy nodes in the layer, dummies included;
        /// together with the largest layer size, these set the counter's work arrays.
        /// </summary>
        private void SetMaxDimensions()
        {
            mlngMaxLayerNodes = 0;
            mlngMaxLayerEdges = 0;
            for (int lngRank = 1; lngRank <= mlngMaxRank; lngRank++)
            {
                BralalorLayer objLayer = mobjLayerArray[lngRank];
                int lngLength = objLayer.Length;
                if (lngLength > mlngMaxLayerNodes)
                {
                    mlngMaxLayerNodes = lngLength;
                }

                int lngEdgeCount = 0;
                for (int lngPos = 1; lngPos <= lngLength; lngPos++)
                {
                    GmpNode objNode = objLayer.Node(lngPos);
                    lngEdgeCount += objNode.OutDegree;
                }
                if (lngEdgeCount > mlngMaxLayerEdges)
                {
                    mlngMaxLayerEdges = lngEdgeCount;
                }
            }
        }

        public BralalorHierarchyDirection OppositeDirection(BralalorHierarchyDirection Direction)
        {
            // Any value other than Upward maps to Upward.
            if (Direction != BralalorHierarchyDirection.Upward)
            {
                return BralalorHierarchyDirection.Upward;
            }
            return BralalorHierarchyDirection.Downward;
        }

        public BralalorGraphCopy GraphCopy
        {
            get { return mobjGraphCopy; }
        }

        public int MaxLayerNodes
        {
            get { return mlngMaxLayerNodes; }
        }

        public int MaxLayerEdges
        {
            get { return mlngMaxLayerEdges; }
        }

        public int MaxRank
        {
            get { return mlngMaxRank; }
        }

        public BralalorLayer Layer(int Rank)
        {
            // Ranks outside 1 to MaxRank, including 0 and MaxRank+1, return null rather than
            // throw.
            if (Rank >= 1 && Rank <= mlngMaxRank)
            {
                return mobjLayerArray[Rank];
            }
            return null;
        }

        public BralalorLayer NodeLayer(GmpNode Node)
        {
            return Layer(NodeRank(Node));
        }

        public int NodeRank(GmpNode Node)
        {
            return mlngNodeRankArray[Node];
        }

        /// <summary>
        /// Position within the node's own layer, found through the node's rank.
        /// </summary>
        public int NodePos(GmpNode Node)
        {
            return NodeLayer(Node).NodePos(Node);
        }

        /// <summary>
        /// Lock flags start false for every copy node and dummy; this class only stores and returns
        /// them.
        /// </summary>
        public bool GetNodeLock(GmpNode Node)
        {
            return mblnNodeLockArray[Node];
        }

        public void SetNodeLock(GmpNode Node, bool value)
        {
            mblnNodeLockArray[Node] = value;
        }

        /// <summary>
        /// All crossing queries go to the one counter and reuse its shared work arrays.
        /// </summary>
        public int CrossCount()
        {
            return mobjCrossingCounter.CrossCount();
        }

        public int CrossCount2(BralalorLayer Layer, BralalorHierarchyDirection AdjDir)
        {
            return mobjCrossingCounter.CrossCount2(Layer, AdjDir);
        }

        public int CrossDelta2(BralalorLayer Layer, int Pos, BralalorHierarchyDirection AdjDir)
        {
            return mobjCrossingCounter.CrossDelta2(Layer, Pos, AdjDir);
        }

        public int CrossCount3(BralalorLayer Layer)
        {
            return mobjCrossingCounter.CrossCount3(Layer);
        }

        public int CrossDelta3(BralalorLayer Layer, int Pos)
        {
            return mobjCrossingCounter.CrossDelta3(Layer, Pos);
        }

        /// <summary>
        /// Creates the map when it is null, which is why it is passed by ref, then records each
        /// node's 1-based position in its layer.
        /// </summary>
        public void StoreNodePos(ref GmpNodeMap<int> OldNodePos)
        {
            if (OldNodePos == null)
            {
                OldNodePos = new GmpNodeMap<int>();
            }
            for (int lngRank = 1; lngRank <= mlngMaxRank; lngRank++)
            {
                BralalorLayer objLayer = mobjLayerArray[lngRank];
                for (int lngPos = 1; lngPos <= objLayer.Length; lngPos++)
                {
                    GmpNode objNode = objLayer.Node(lngPos);
                    OldNodePos[objNode] = lngPos;
                }
            }
        }

        /// <summary>
        /// Passes the same map to each layer's SetNodePos; paired with StoreNodePos, this lets a
        /// saved ordering be handed back after Shuffle.
        /// </summary>
        public void RestoreNodePos(GmpNodeMap<int> NewNodePos)
        {
            for (int lngRank = 1; lngRank <= mlngMaxRank; lngRank++)
            {
                BralalorLayer objLayer = mobjLayerArray[lngRank];
                objLayer.SetNodePos(NewNodePos);
            }
        }

        /// <summary>
        /// Layers are shuffled in rank order from one generator, so all of them draw from a single
        /// stream of values.
        /// </summary>
        public void Shuffle(Random RandomGenerator)
        {
            for (int lngRank = 1; lngRank <= mlngMaxRank; lngRank++)
            {
                BralalorLayer objLayer = mobjLayerArray[lngRank];
                objLayer.Shuffle(RandomGenerator);
            }
        }
    }
}
