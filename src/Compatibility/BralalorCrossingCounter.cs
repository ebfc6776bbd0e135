/*
 * Counts edge crossings between adjacent layers of a BralalorHierarchy, and how many crossings a
 * swap of two neighbouring nodes would add or remove. Each count first fills the shared 1-based
 * record array with one entry per edge. The entries are ordered by position in one layer (north)
 * and then in the other layer (south). The south positions are then passed to
 * DoAccumulatorTreeCount, which counts inverted pairs. BiLayerCrossCount gets that order from a
 * bucket pass, while CrossDelta2 collects the edges of just two nodes and sorts them. The work
 * arrays are sized once from the hierarchy's maxima and are overwritten by every call.
 */
using System;
using i2.NuGraph.Compatibility;
using i2.NuGraph.Concepts.Collections;

namespace i2.NuGraph.Layout.Compatibility
{
    /// <summary>
    /// Counts edge crossings between adjacent layers of a BralalorHierarchy, using reusable work arrays
    /// sized once from the hierarchy's largest layer.
    /// </summary>
    public class BralalorCrossingCounter
    {
        private BralalorHierarchy mobjHierarchy;
        private int mlngMaxLayerNodes;
        private int mlngMaxLayerEdges;
        /// <summary>
        /// Edge records are used from index 1, and slot 0 is unused; the array is sized by the
        /// largest per-layer edge total so that one layer pair fits.
        /// </summary>
        private NorthSouthRecord[] mobjNorthSouthArray;
        /// <summary>
        /// Start of each north position's bucket, 1-based, with one extra slot that marks the end
        /// of the last bucket.
        /// </summary>
        private int[] mlngBucketPointer;
        private int mlngMaxTreeSize;
        /// <summary>
        /// Accumulator tree stored as a 0-based heap: the children of i sit at 2i+1 and 2i+2, and
        /// the leaves hold counts per south position.
        /// </summary>
        private int[] mlngTree;

        public BralalorCrossingCounter(BralalorHierarchy Hierarchy)
        {
            mobjHierarchy = Hierarchy;
            mlngMaxLayerNodes = mobjHierarchy.MaxLayerNodes;
            mlngMaxLayerEdges = mobjHierarchy.MaxLayerEdges;
            mobjNorthSouthArray = new NorthSouthRecord[mlngMaxLayerEdges + 1];
            mlngBucketPointer = new int[mlngMaxLayerNodes + 2];

            // Rounds the largest layer size up to a power of two, which is the leaf count; for 5
            // nodes this gives 8 leaves and a tree of 15 entries.
            int lngFirstIndex = 1;
            while (lngFirstIndex < mlngMaxLayerNodes)
            {
                lngFirstIndex = 2 * lngFirstIndex;
            }
            mlngMaxTreeSize = 2 * lngFirstIndex - 1;
            mlngTree = new int[mlngMaxTreeSize];
        }

        public int CrossCount()
        {
            int lngCount = 0;
            // Pairs each layer of ranks 1 to MaxRank-1 with its Upward neighbour; the last rank is
            // never a starting layer, and a layer with no Upward neighbour adds 0.
            for (int lngRank = 1; lngRank <= mobjHierarchy.MaxRank - 1; lngRank++)
            {
                BralalorLayer objLayer = mobjHierarchy.Layer(lngRank);
                lngCount += CrossCount2(objLayer, BralalorHierarchyDirection.Upward);
            }
            return lngCount;
        }

        public int CrossCount3(BralalorLayer Layer)
        {
            return CrossCount2(Layer, BralalorHierarchyDirection.Upward) + CrossCount2(Layer, BralalorHierarchyDirection.Downward);
        }

        public int CrossCount2(BralalorLayer Layer, BralalorHierarchyDirection AdjDir)
        {
            BralalorLayer objLayer = Layer;
            int lngLayerCount = objLayer.Length;
            // enmLayerDir leads from the neighbour back to this layer, and enmAdjLayerDir leads
            // from this layer to the neighbour; each direction is passed along with the layer it
            // leads to.
            BralalorHierarchyDirection enmLayerDir = mobjHierarchy.OppositeDirection(AdjDir);
            BralalorLayer objAdjLayer = objLayer.AdjLayer(AdjDir);
            if (objAdjLayer == null)
            {
                return 0;
            }
            int lngAdjCount = objAdjLayer.Length;
            BralalorHierarchyDirection enmAdjLayerDir = AdjDir;

            int lngCount = 0;
            // The larger layer becomes north and the smaller becomes south, because the tree is
            // built over south positions and so stays smaller; the crossing count is the same
            // either way.
            if (lngLayerCount > lngAdjCount)
            {
                lngCount = BiLayerCrossCount(objLayer, lngLayerCount, enmLayerDir, objAdjLayer, lngAdjCount, enmAdjLayerDir);
            }
            else
            {
                lngCount = BiLayerCrossCount(objAdjLayer, lngAdjCount, enmAdjLayerDir, objLayer, lngLayerCount, enmLayerDir);
            }
            return lngCount;
        }

        private int BiLayerCrossCount(BralalorLayer objNorthLayer, int lngNorthCount, BralalorHierarchyDirection enmNorthDir, BralalorLayer objSouthLayer, int lngSouthCount, BralalorHierarchyDirection enmSouthDir)
        {
            int lngEdgeCount = 0;
            // Counting sort by north position: bucket p starts at mlngBucketPointer[p], so north
            // degrees 2, 1, 3 give starts 1, 3, 4 and an end of 7.
            mlngBucketPointer[1] = 1;
            for (int lngNorthPos = 1; lngNorthPos <= lngNorthCount; lngNorthPos++)
            {
                GmpNode objNorthNode = objNorthLayer.Node(lngNorthPos);
                ICursor<GmpEdge> objEdges = objNorthLayer.AdjEdges(objNorthNode, enmSouthDir);
                int lngDegree = objEdges.Count;
                mlngBucketPointer[lngNorthPos + 1] = mlngBucketPointer[lngNorthPos] + lngDegree;
                lngEdgeCount += lngDegree;
            }

            // South nodes are visited left to right, and each edge goes into the next free slot of
            // its north node's bucket. This leaves the records ordered by north position and then
            // south position without a sort. Only SouthPos is written, since the tree reads
            // nothing else.
            for (int lngSouthPos = 1; lngSouthPos <= lngSouthCount; lngSouthPos++)
            {
                GmpNode objSouthNode = objSouthLayer.Node(lngSouthPos);
                ICursor<GmpEdge> objEdges = objSouthLayer.AdjEdges(objSouthNode, enmNorthDir);
                foreach (GmpEdge objEdge in objEdges)
                {
                    GmpNode objNorthNode = objEdge.Opposite(objSouthNode);
                    int lngNorthPos = objNorthLayer.NodePos(objNorthNode);
                    int lngIndex = mlngBucketPointer[lngNorthPos];
                    mobjNorthSouthArray[lngIndex].SouthPos = lngSouthPos;
                    mlngBucketPointer[lngNorthPos] = lngIndex + 1;
                }
            }

            int lngCount = DoAccumulatorTreeCount(lngSouthCount, lngEdgeCount);
            return lngCount;
        }

        public int CrossDelta3(BralalorLayer Layer, int Pos)
        {
            return CrossDelta2(Layer, Pos, BralalorHierarchyDirection.Upward) + CrossDelta2(Layer, Pos, BralalorHierarchyDirection.Downward);
        }

        public int CrossDelta2(BralalorLayer Layer, int Pos, BralalorHierarchyDirection AdjDir)
        {
            BralalorLayer objLayer = Layer;
            BralalorLayer objAdjLayer = objLayer.AdjLayer(AdjDir);
            if (objAdjLayer == null)
            {
                return 0;
            }

            // Here the neighbour layer plays north, and the two nodes are south positions 1 (left)
            // and 2 (right); position Pos+1 must exist in the layer.
            int lngLeftPos = Pos;
            int lngRightPos = Pos + 1;
            GmpNode objLeftNode = objLayer.Node(lngLeftPos);
            GmpNode objRightNode = objLayer.Node(lngRightPos);

            ICursor<GmpEdge> objEdges = objLayer.AdjEdges(objLeftNode, AdjDir);
            // A node with no edges on this side crosses nothing, so swapping it changes nothing
            // and 0 is returned.
            if (objEdges.Count == 0)
            {
                return 0;
            }

            int lngEdgeCount = 0;
            foreach (GmpEdge objEdge in objEdges)
            {
                lngEdgeCount++;
                GmpNode objAdjNode = objEdge.Opposite(objLeftNode);
                mobjNorthSouthArray[lngEdgeCount].NorthPos = objAdjLayer.NodePos(objAdjNode);
                mobjNorthSouthArray[lngEdgeCount].SouthPos = 1;
            }

            objEdges = objLayer.AdjEdges(objRightNode, AdjDir);
            if (objEdges.Count == 0)
            {
                return 0;
            }

            foreach (GmpEdge objEdge in objEdges)
            {
                lngEdgeCount++;
                GmpNode objAdjNode = objEdge.Opposite(objRightNode);
                mobjNorthSouthArray[lngEdgeCount].NorthPos = objAdjLayer.NodePos(objAdjNode);
                mobjNorthSouthArray[lngEdgeCount].SouthPos = 2;
            }

            // Sorting by neighbour position and then by label, then counting, gives the crossings
            // between the two nodes' edges in the current order. Crossings with all other nodes
            // keep their count when two neighbours swap, so only these crossings matter.
            Array.Sort<NorthSouthRecord>(mobjNorthSouthArray, 1, lngEdgeCount);
            int lngOldCount = DoAccumulatorTreeCount(2, lngEdgeCount);

            // 1 + s % 2 turns label 1 into 2 and 2 into 1, which models the swapped order. For
            // example, with left edges to position 3 and a right edge to position 1, the old count
            // is 1, the new count is 0, and the delta is -1.
            for (int lngIndex = 1; lngIndex <= lngEdgeCount; lngIndex++)
            {
                mobjNorthSouthArray[lngIndex].SouthPos = 1 + mobjNorthSouthArray[lngIndex].SouthPos % 2;
            }

            Array.Sort<NorthSouthRecord>(mobjNorthSouthArray, 1, lngEdgeCount);
            int lngNewCount = DoAccumulatorTreeCount(2, lngEdgeCount);

            int lngDelta = lngNewCount - lngOldCount;
            return lngDelta;
        }

        /// <summary>
        /// Leaves cover south positions 1 up to the next power of two at or above lngSouthCount.
        /// After the decrement, lngFirstIndex is the 0-based index of the first leaf, so south
        /// position s lands at s + lngFirstIndex - 1.
        /// </summary>
        private int DoAccumulatorTreeCount(int lngSouthCount, int lngEdgeCount)
        {
            int lngFirstIndex = 1;
            while (lngFirstIndex < lngSouthCount)
            {
                lngFirstIndex = 2 * lngFirstIndex;
            }
            int lngTreeSize = 2 * lngFirstIndex - 1;
            lngFirstIndex--;

            for (int lngIndex = 0; lngIndex < lngTreeSize; lngIndex++)
            {
                mlngTree[lngIndex] = 0;
            }

            int lngCrossCount = 0;
            // Edges are inserted in north-then-south order. At each step up the tree, a left child
            // (odd index) adds its right sibling's count, which is the number of earlier edges
            // with a larger south position; each of those edges crosses this one. Equal south
            // positions are never counted.
            for (int lngEdge = 1; lngEdge <= lngEdgeCount; lngEdge++)
            {
                int lngIndex = mobjNorthSouthArray[lngEdge].SouthPos + lngFirstIndex - 1;
                mlngTree[lngIndex] = mlngTree[lngIndex] + 1;
                while (lngIndex > 0)
                {
                    // For example, take edges north1-south2 and then north2-south1: south 2 is
                    // inserted first, so when south 1 is inserted its right sibling holds 1,
                    // giving 1 crossing.
                    if (lngIndex % 2 == 1)
                    {
                        lngCrossCount += mlngTree[lngIndex + 1];
                    }
                    lngIndex = (lngIndex - 1) / 2;
                    mlngTree[lngIndex]++;
                }
            }
            return lngCrossCount;
        }

        /// <summary>
        /// Positions of one edge; CompareTo orders records by NorthPos and then by SouthPos, which
        /// is the order Array.Sort applies in CrossDelta2.
        /// </summary>
        private struct NorthSouthRecord : IComparable<NorthSouthRecord>
        {
            public int NorthPos;
            public int SouthPos;

            public int CompareTo(NorthSouthRecord other)
            {
                int lngResult = 0;
                if (NorthPos < other.NorthPos)
                {
                    lngResult = -1;
                }
                else if (NorthPos > other.NorthPos)
                {
                    lngResult = 1;
                }
                else if (SouthPos < other.SouthPos)
                {
                    lngResult = -1;
                }
                else if (SouthPos > other.SouthPos)
                {
                    lngResult = 1;
                }
                else
                {
                    lngResult = 0;
                }
                return lngResult;
            }
        }
    }
}
