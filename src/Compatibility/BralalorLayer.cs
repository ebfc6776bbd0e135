using System;
using System.Linq;
using i2.NuGraph.Compatibility;
using i2.NuGraph.Concepts.Collections;

namespace i2.NuGraph.Layout.Compatibility
{
    /// <summary>
    /// One rank of a BralalorHierarchy: the copy graph's nodes on that rank, real and dummy, in
    /// left-to-right order at 1-based positions.
    /// </summary>
    public class BralalorLayer
    {
        private BralalorHierarchy mobjHierarchy;
        private int mlngRank;
        private GmpNode[] mobjNodeArray;
        private GmpNodeMap<int> mlngNodePosMap;
        private GmpNodeMap<GmpEdgeList> mobjUpwardEdges;
        private GmpNodeMap<GmpEdgeList> mobjDownwardEdges;

        /// <summary>
        /// Holds the nodes in list order, so the i-th entry is at position i. The copy graph and
        /// every node's rank are final once the layers are built, so each node's edges to the
        /// adjacent ranks are gathered here once.
        /// </summary>
        public BralalorLayer(BralalorHierarchy Hierarchy, GmpNodeList Nodes, int Rank)
        {
            mobjHierarchy = Hierarchy;
            mlngRank = Rank;
            mobjNodeArray = new GmpNode[Nodes.Count + 1];
            mlngNodePosMap = new GmpNodeMap<int>();
            mobjUpwardEdges = new GmpNodeMap<GmpEdgeList>();
            mobjDownwardEdges = new GmpNodeMap<GmpEdgeList>();
            int lngPos = 0;
            foreach (GmpNode objNode in Nodes)
            {
                lngPos++;
                mobjNodeArray[lngPos] = objNode;
                mlngNodePosMap[objNode] = lngPos;
                mobjUpwardEdges[objNode] = RankEdges(objNode.OutEdges, objNode, Rank + 1);
                mobjDownwardEdges[objNode] = RankEdges(objNode.InEdges, objNode, Rank - 1);
            }
        }

        /// <summary>
        /// The edges of Edges whose other end lies on rank AdjRank; same-rank edges are left out.
        /// </summary>
        private GmpEdgeList RankEdges(GmpEdgeList Edges, GmpNode Node, int AdjRank)
        {
            return new GmpEdgeList(Edges.Where(objEdge => mobjHierarchy.NodeRank(objEdge.Opposite(Node)) == AdjRank));
        }

        /// <summary>
        /// The rank of this layer, 1 to MaxRank.
        /// </summary>
        public int Rank
        {
            get { return mlngRank; }
        }

        /// <summary>
        /// The number of nodes in this layer.
        /// </summary>
        public int Length
        {
            get { return mobjNodeArray.Length - 1; }
        }

        /// <summary>
        /// The node at the 1-based position Pos.
        /// </summary>
        public GmpNode Node(int Pos)
        {
            return mobjNodeArray[Pos];
        }

        /// <summary>
        /// The 1-based position of Node, which belongs to this layer.
        /// </summary>
        public int NodePos(GmpNode Node)
        {
            return mlngNodePosMap[Node];
        }

        /// <summary>
        /// Orders this layer's nodes by their values in NewNodePos, which may hold nodes of other
        /// layers too. Equal values keep the current order, and nodes without a value go last.
        /// </summary>
        public void SetNodePos(GmpNodeMap<int> NewNodePos)
        {
            int lngValue;
            GmpNode[] objSorted = mobjNodeArray.Skip(1)
                .OrderBy(objNode => NewNodePos.TryGetValue(objNode, out lngValue) ? lngValue : int.MaxValue)
                .ToArray();
            SetNodePos(objSorted);
        }

        /// <summary>
        /// Puts Sequence[0] to Sequence[Length - 1] at positions 1 to Length; any further entries
        /// are ignored.
        /// </summary>
        public void SetNodePos(GmpNode[] Sequence)
        {
            for (int lngPos = 1; lngPos <= Length; lngPos++)
            {
                mobjNodeArray[lngPos] = Sequence[lngPos - 1];
                mlngNodePosMap[Sequence[lngPos - 1]] = lngPos;
            }
        }

        /// <summary>
        /// Swaps the nodes at two 1-based positions.
        /// </summary>
        public void SwapNodes(int Pos1, int Pos2)
        {
            GmpNode objNode1 = mobjNodeArray[Pos1];
            GmpNode objNode2 = mobjNodeArray[Pos2];
            mobjNodeArray[Pos1] = objNode2;
            mobjNodeArray[Pos2] = objNode1;
            mlngNodePosMap[objNode2] = Pos1;
            mlngNodePosMap[objNode1] = Pos2;
        }

        /// <summary>
        /// Puts the nodes in a random order drawn from RandomGenerator.
        /// </summary>
        public void Shuffle(Random RandomGenerator)
        {
            for (int lngPos = Length; lngPos > 1; lngPos--)
            {
                SwapNodes(lngPos, RandomGenerator.Next(1, lngPos + 1));
            }
        }

        /// <summary>
        /// The layer of rank Rank + Direction, or null when there is none.
        /// </summary>
        public BralalorLayer AdjLayer(BralalorHierarchyDirection Direction)
        {
            return mobjHierarchy.Layer(mlngRank + (int)Direction);
        }

        /// <summary>
        /// The edges at Node, a node of this layer, whose other end lies on the adjacent layer in
        /// Direction.
        /// </summary>
        public ICursor<GmpEdge> AdjEdges(GmpNode Node, BralalorHierarchyDirection Direction)
        {
            return Direction == BralalorHierarchyDirection.Upward ? mobjUpwardEdges[Node] : mobjDownwardEdges[Node];
        }
    }
}
