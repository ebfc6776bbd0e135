using System.Collections.Generic;
using i2.NuGraph.Compatibility;

namespace i2.NuGraph.Layout.Compatibility
{
    /// <summary>
    /// Gives the layers of a BralalorHierarchy an initial order: nodes are numbered per rank in
    /// the order a depth-first or breadth-first search reaches them, so a tree gets no
    /// crossings.
    /// </summary>
    public class BralalorHierarchyOrdering
    {
        private BralalorHierarchy mobjHierarchy;
        private bool mblnDfsOrder;
        private bool mblnTopDown;

        /// <summary>
        /// An ordering of the layers of Hierarchy, depth-first and top-down unless set otherwise.
        /// </summary>
        public BralalorHierarchyOrdering(BralalorHierarchy Hierarchy)
        {
            mobjHierarchy = Hierarchy;
            mblnDfsOrder = true;
            mblnTopDown = true;
        }

        /// <summary>
        /// The hierarchy whose layers are ordered.
        /// </summary>
        public BralalorHierarchy Hierarchy
        {
            get { return mobjHierarchy; }
        }

        /// <summary>
        /// True for a depth-first search, false for a breadth-first one.
        /// </summary>
        public bool DfsOrder
        {
            get { return mblnDfsOrder; }
            set { mblnDfsOrder = value; }
        }

        /// <summary>
        /// True to start at rank 1 and follow edges to the next rank, false to start at MaxRank
        /// and follow edges to the rank before.
        /// </summary>
        public bool TopDown
        {
            get { return mblnTopDown; }
            set { mblnTopDown = value; }
        }

        /// <summary>
        /// Visits the ranks from the starting one, and in each rank starts a search from every
        /// node not reached yet, in layer order. The pending nodes are kept in a list rather than
        /// on the call stack, since dummy chains can be very long: the search takes the first
        /// one, and puts children at the front for depth-first or at the back for breadth-first.
        /// </summary>
        public void DoOrderAssignment()
        {
            int lngMaxRank = mobjHierarchy.MaxRank;
            int[] lngCounter = new int[lngMaxRank + 1];
            GmpNodeMap<int> objPosMap = new GmpNodeMap<int>();
            BralalorHierarchyDirection enmDirection = mblnTopDown ? BralalorHierarchyDirection.Upward : BralalorHierarchyDirection.Downward;
            LinkedList<GmpNode> objPending = new LinkedList<GmpNode>();

            for (int i = 0; i < lngMaxRank; i++)
            {
                BralalorLayer objLayer = mobjHierarchy.Layer(mblnTopDown ? 1 + i : lngMaxRank - i);
                for (int lngPos = 1; lngPos <= objLayer.Length; lngPos++)
                {
                    objPending.AddLast(objLayer.Node(lngPos));
                    while (objPending.Count > 0)
                    {
                        GmpNode objNode = objPending.First.Value;
                        objPending.RemoveFirst();
                        if (objPosMap.ContainsKey(objNode)) continue;

                        int lngRank = mobjHierarchy.NodeRank(objNode);
                        lngCounter[lngRank]++;
                        objPosMap[objNode] = lngCounter[lngRank];

                        // Children go in in AdjEdges order, so the first child is taken next.
                        LinkedListNode<GmpNode> objLast = null;
                        foreach (GmpEdge objEdge in mobjHierarchy.Layer(lngRank).AdjEdges(objNode, enmDirection))
                        {
                            GmpNode objChild = objEdge.Opposite(objNode);
                            if (objPosMap.ContainsKey(objChild)) continue;
                            if (!mblnDfsOrder) objPending.AddLast(objChild);
                            else if (objLast == null) objLast = objPending.AddFirst(objChild);
                            else objLast = objPending.AddAfter(objLast, objChild);
                        }
                    }
                }
            }

            mobjHierarchy.RestoreNodePos(objPosMap);
        }
    }
}
