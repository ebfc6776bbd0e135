/*
 * Picks feedback edges of a directed GmpGraph by greedily numbering its nodes. FindFeedBackSet
 * fills a workspace of per-node edge lists and degree buckets, then repeatedly deactivates sinks,
 * sources and otherwise a node chosen by SelectNodeFromBucket. Each deactivation shrinks the
 * neighbours' lists and rebuckets them. Every edge running from a higher number to a lower one is
 * returned and also kept in FeedBackEdges. Once those edges are set aside, all remaining edges
 * except self-loops go from lower to higher numbers.
 */
using i2.NuGraph.Compatibility;
using i2.NuGraph.Collections;
using System.Collections.Generic;

namespace i2.NuGraph.Layout.Compatibility
{
	/// <summary>
	/// Implements Greedy Cycle Removal
	/// source nodes correspond to popular callees etc.
	/// only sinks are removed at the beginning, optimal at the end
	/// otherwise: always remove the node with the smallest degree difference
	/// </summary>
	public class BralalorGreedyCycleRemoval
	{
		#region Public methods

		public BralalorGreedyCycleRemoval()
		{
			mobjGraph = null;
			mobjFeedBackEdges = null;
			mblnWorkspaceAllocated = false;
		}

		public GmpEdgeList DoCycleRemoval(GmpGraph Graph)
		{
			mobjGraph = Graph;

			mobjFeedBackEdges = FindFeedBackSet();

			return mobjFeedBackEdges;
		}

		#endregion

		#region Public properties

        public GmpGraph Graph
        {
            get { return mobjGraph; }
        }

        public GmpEdgeList FeedBackEdges
        {
            get { return mobjFeedBackEdges; }
        }

		#endregion

		#region Algorithm implementation

		private GmpGraph mobjGraph;
		private GmpEdgeList mobjFeedBackEdges;
		private GmpNodeArray<GmpEdgeList> mobjInEdges;
		private GmpNodeArray<GmpEdgeList> mobjOutEdges;

		private int mlngTopBucket;
		private int mlngZeroBucket;
		private int mlngMaxBuckets;
		private GmpNodeArray<GmpNodeList> mobjNodeBucket;
		private GmpNodeList[] mobjBucketArray;

		private GmpNodeList mobjSinkBucket;
		private GmpNodeList mobjSourceBucket;
		private int mlngActiveNodeCount;
		private GmpNodeArray<int> mlngNodeNum;

		bool mblnWorkspaceAllocated;

		#region Core

		/// <summary>
		/// For a-&gt;b, b-&gt;c, c-&gt;a with nodes enumerated in that order, all three sit in
		/// bucket 3, so a is selected and gets 1. Then c becomes a sink and gets 3, which leaves b
		/// edgeless and a sink that gets 2. Only c-&gt;a runs from 3 down to 1, so it alone is
		/// returned.
		/// </summary>
		private GmpEdgeList FindFeedBackSet()
		{
			InitialiseWorkspace();

			int lngLeftPointer = 0;
			// Sinks take NodeCount, NodeCount-1 and so on downward, and other nodes take 1, 2 and
			// so on upward, giving each node a distinct number in 1..NodeCount.
			int lngRightPointer = mobjGraph.NodeCount + 1;
			GmpNode objNode;
			
			while (mlngActiveNodeCount > 0)
			{
				// The count is re-checked each time because deactivating a node can turn its
				// neighbours into new sinks or sources.
				while (mobjSinkBucket.Count > 0)
				{
					objNode = mobjSinkBucket.First;
					DeActivateNode(objNode);
					lngRightPointer = lngRightPointer - 1;
					mlngNodeNum[objNode] = lngRightPointer;
				}
				while (mobjSourceBucket.Count > 0)
				{
					objNode = mobjSourceBucket.First;
					DeActivateNode(objNode);
					lngLeftPointer = lngLeftPointer + 1;
					mlngNodeNum[objNode] = lngLeftPointer;
				}
				if (mlngActiveNodeCount > 0)
				{
					objNode = SelectNodeFromBucket();
					DeActivateNode(objNode);
					lngLeftPointer = lngLeftPointer + 1;
					mlngNodeNum[objNode] = lngLeftPointer;
				}
			}
			GmpEdgeList lobjList = new GmpEdgeList();
			
			foreach (GmpEdge objEdge in mobjGraph.AllEdges)
			{
				// Self-loops have equal numbers at both ends and are never returned.
				if (mlngNodeNum[objEdge.Source] > mlngNodeNum[objEdge.Target])
					lobjList.AddLast(objEdge);
			}

			ReleaseWorkspace();
			return lobjList;
		}

		#endregion

		#region Workspace Management

		/// <summary>
		/// mobjNodeBucket records which list each active node sits in: the sink list, the source
		/// list or a degree bucket.
		/// </summary>
		private void InitialiseWorkspace()
		{
			int lngNodeCount = mobjGraph.NodeCount;

			// Bucket index is out minus in plus EdgeCount, so negative differences stay
			// non-negative, parallel edges included. For example, out 3, in 1 and EdgeCount 10 gives 12.
			mlngMaxBuckets = 2 * mobjGraph.EdgeCount;
			mlngZeroBucket = mobjGraph.EdgeCount;
			mlngTopBucket = 0;
			// Only nodes with both in- and out-edges are bucketed, so the index stays within
			// 1..2*EdgeCount-1.
			mobjBucketArray = new GmpNodeList[mlngMaxBuckets];

			mobjNodeBucket = new GmpNodeArray<GmpNodeList>(mobjGraph);
			mlngActiveNodeCount = lngNodeCount;
			mobjSinkBucket = new GmpNodeList();
			mobjSourceBucket = new GmpNodeList();

			mobjInEdges = new GmpNodeArray<GmpEdgeList>(mobjGraph);
			mobjOutEdges = new GmpNodeArray<GmpEdgeList>(mobjGraph);
			mlngNodeNum = new GmpNodeArray<int>(mobjGraph);
			
			foreach (GmpNode objNode in mobjGraph.AllNodes)
			{
				mobjInEdges[objNode] = new GmpEdgeList(objNode.InEdges);
				mobjOutEdges[objNode] = new GmpEdgeList(objNode.OutEdges);

				InsertNodeInBucket(objNode);
				mlngNodeNum[objNode] = 0;
			}
			mblnWorkspaceAllocated = true;
		}

		private void ReleaseWorkspace()
		{
			if (mblnWorkspaceAllocated)
			{
				mobjSinkBucket = null;
				mobjSourceBucket = null;
				mobjBucketArray = null;
				mobjNodeBucket = null;
				mobjInEdges = null;
				mobjOutEdges = null;
				mlngNodeNum = null;

				mblnWorkspaceAllocated = false;
			}
		}

		#endregion

		#region Operations

		private void InsertNodeInBucket(GmpNode objNode)
		{
			int lngInCount = mobjInEdges[objNode].Count;
			int lngOutCount = mobjOutEdges[objNode].Count;

			if (lngInCount == 0 & lngOutCount == 0)
			{
				mobjSinkBucket.AddLast(objNode);
				mobjNodeBucket[objNode] = mobjSinkBucket;
				return;
			}
			if (lngOutCount == 0)
			{
				mobjSinkBucket.AddLast(objNode);
				mobjNodeBucket[objNode] = mobjSinkBucket;
				return;
			}
			if (lngInCount == 0)
			{
				mobjSourceBucket.AddLast(objNode);
				mobjNodeBucket[objNode] = mobjSourceBucket;
				return;
			}

			int lngBucket = lngOutCount - lngInCount + mlngZeroBucket;

			GmpNodeList lobjList = mobjBucketArray[lngBucket];
			if (lobjList == null)
			{
				lobjList = new GmpNodeList();
				mobjBucketArray[lngBucket] = lobjList;
			}
			lobjList.AddLast(objNode);
			mobjNodeBucket[objNode] = lobjList;
			// The top index only rises here; SelectNodeFromBucket lowers it while skipping empty
			// buckets.
			if (lngBucket > mlngTopBucket)
			{
				mlngTopBucket = lngBucket;
			}
		}

		private void RemoveNodeFromBucket(GmpNode objNode)
		{
			GmpNodeList lobjList = mobjNodeBucket[objNode];

			lobjList.Remove(objNode);
			mobjNodeBucket[objNode] = null;
		}

		/// <summary>
		/// Chooses from the highest non-empty bucket, meaning the largest out-minus-in degree.
		/// Within it, the node with fewest remaining in-edges wins, the first in list order on
		/// ties.
		/// </summary>
		private GmpNode SelectNodeFromBucket()
		{
			for (int lngBucket = mlngTopBucket; lngBucket >= 0; lngBucket--)
			{
				GmpNodeList lobjBucket = mobjBucketArray[lngBucket];

				if (lobjBucket != null && lobjBucket.Count > 0)
				{
					mlngTopBucket = lngBucket;
					
					GmpNode lobjResult = lobjBucket.First;
					GmpNode lobjNode = lobjResult;
					int lngMinInDegree = mobjInEdges[lobjResult].Count;

					do 
					{
						int lngInDegree = mobjInEdges[lobjNode].Count;
						if (lngInDegree < lngMinInDegree)
						{
							lobjResult = lobjNode;
							lngMinInDegree = lngInDegree;
						}
						lobjNode = lobjBucket.Succ(lobjNode);
					}
					while (lobjNode != null);

					return lobjResult;
				}
			}
			return null;
		}

		/// <summary>
		/// Neighbours drop the shared edge and are rebucketed because their bucket depends on their
		/// degrees. This keeps the edge lists of active nodes limited to edges between active
		/// nodes.
		/// </summary>
		private void DeActivateNode(GmpNode objNode)
		{
			RemoveNodeFromBucket(objNode);
			mlngActiveNodeCount = mlngActiveNodeCount - 1;

			GmpEdgeList objInEdgeList = mobjInEdges[objNode];
            foreach (GmpEdge objEdge in objInEdgeList)
            {
				GmpNode objSource = objEdge.Source;
				// A self-loop joins the node to itself, which has just left its bucket.
				if (objSource == objNode) continue;
				RemoveNodeFromBucket(objSource);
				mobjOutEdges[objSource].Remove(objEdge);
				InsertNodeInBucket(objSource);
			}

			{
                GmpEdgeList objOutEdgeList = mobjOutEdges[objNode];
                foreach (GmpEdge objEdge in objOutEdgeList)
                {
					GmpNode objTarget = objEdge.Target;
					if (objTarget == objNode) continue;
					RemoveNodeFromBucket(objTarget);
					mobjInEdges[objTarget].Remove(objEdge);
					InsertNodeInBucket(objTarget);
				}
			}
		}

		#endregion

		#endregion
	}
}
