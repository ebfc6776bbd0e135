using System;
using System.Linq;
using System.Windows;
using i2.NuGraph.Compatibility;
using i2.NuGraph.Algorithms.Utilities.NetworkSimplex;

namespace i2.NuGraph.Layout.Compatibility
{
	// Provides all the methods necessary to assign a rank to each node in a directed graph,
    // as well as methods to return the assigned ranks to the caller, and needed user-defined parameters.
	// By default, BralalorNodeRanking ranks nodes from the top of the graph.
	public class BralalorOptNodeRanking
	{

		// ***** ***** private variables
		private GmpGraph mobjGraph;
		private GmpNodeMap<int> mobjNodeRanks;
		private bool mblnBalanceRanks;

		private GmpEdgeMap<int> mobjEdgeWeight;
		private GmpEdgeMap<int> mobjEdgeDelta;

		// Graph is acyclic?
		private bool mblnIsAcyclic;
		// Minimal feedbackset?
		private GmpEdgeList mobjFeedBackEdges;
		// ***** *****

		// * Constructor
		public BralalorOptNodeRanking ()
		{

			mobjGraph = null;
			mobjNodeRanks = null;

			mobjEdgeWeight = new GmpEdgeMap<int>();
			mobjEdgeDelta = new GmpEdgeMap<int>();

			mobjFeedBackEdges = null;

			mblnBalanceRanks = false;
			mblnIsAcyclic    = false;
		} 
		// * Constructor

		// ***** ***** public properties
		public GmpGraph Graph
		{
			get { return mobjGraph; }
		}

		// returns nothing until graph is actually processed.
		public GmpNodeMap<int> NodeRanks
		{
			get { return mobjNodeRanks; }
		}

		// returns a list of all edge reversals
		public GmpEdgeList FeedBackEdges
		{
			get { return mobjFeedBackEdges; }
		}

		public bool BalanceRanks
		{
			get { return mblnBalanceRanks; }
			set { mblnBalanceRanks = value; }
		}

		public int GetEdgeWeight(GmpEdge Edge)
		{
			int lngWeight;
			// Edges with no explicit weight count as 1.
			if (! mobjEdgeWeight.TryGetValue(Edge, out lngWeight))
			{
				// if you don't like 1 here, override the method and handle it yourself
				lngWeight = 1;
			}            
			return lngWeight;
		}
        public void SetEdgeWeight(GmpEdge Edge, int weight)
		{
			mobjEdgeWeight[Edge] = weight;
		}

		public int GetEdgeDelta(GmpEdge Edge)
		{
			int lngDelta;
			// Edges with no explicit delta, the minimum rank span along the edge, default to 1.
			if (! mobjEdgeDelta.TryGetValue(Edge,out lngDelta))
			{
				// if you don't like 1 here, override the method and handle it yourself
				lngDelta = 1;
			}            
			return lngDelta;
		}
        public void SetEdgeDelta(GmpEdge Edge, int delta)
		{
			mobjEdgeDelta[Edge] = delta;
		}

		public bool IsAcyclic
		{
			get { return mblnIsAcyclic; }
			set { mblnIsAcyclic = value; }
		}
		// ***** *****

		// * DoRankAssignment
		public GmpNodeMap<int> DoRankAssignment(GmpGraph Graph)
		{
			// entry
			mobjGraph = Graph;

			// make acyclic
			mobjFeedBackEdges = DoMakeAcyclic();

			// rank-assignment algorithm
			mobjNodeRanks = DoAssignRanks();

			// exit
			return mobjNodeRanks;

		}
		// * DoRankAssignment
		
		// * DoMakeAcyclic
		private GmpEdgeList DoMakeAcyclic()
		{
			GmpEdgeList objEdgeList = null;

			// we call BralalorCycleRanking only if user does not want to do own cycle removal
			if (mblnIsAcyclic) {
				objEdgeList = new GmpEdgeList();
			} else {
				BralalorGreedyCycleRemoval greedy = new BralalorGreedyCycleRemoval();
				// Greedy removal returns the edges that must be reversed; an empty list means the
				// graph was already acyclic.
				objEdgeList = greedy.DoCycleRemoval(mobjGraph);
			}

			// exit
			return objEdgeList;

			// * DoMakeAcyclic
		}

		// * DoAssignRanks
		private GmpNodeMap<int> DoAssignRanks()
		{
			// ***** ***** Setup Network Simplex.
			// we use network simplex algorithm to assign ranks to nodes
			NetworkSimplexEngine objNse = new NetworkSimplexEngine();

			// setup network simplex algorithm object
			objNse.Initialise(mobjGraph.NodeCount, mobjGraph.EdgeCount);

			// create a NodeArray to store NSA node ID for each node
			int lngNodeId = 0;
			GmpNodeArray<int> lngNodeIdArray = new GmpNodeArray<int>(mobjGraph);
			foreach (GmpNode objNode in mobjGraph.AllNodes) {
				// Network simplex node ids are 1-based, so the counter is incremented before it is
				// assigned.
				lngNodeId++;
				lngNodeIdArray[objNode] = lngNodeId;
			}

			// create an EdgeArray to store NSA arc ID for each edge
			int lngArcId = 0;
			GmpEdgeArray<int> lngEdgeIdArray = new GmpEdgeArray<int>(mobjGraph);

			// now pass edges to network simplex
			foreach (GmpEdge objEdge in mobjGraph.AllEdges) {
				lngArcId++;
				lngEdgeIdArray[objEdge] = lngArcId;

				// do the initialization
				int lngWeight = GetEdgeWeight(objEdge);
				int lngDelta  = GetEdgeDelta (objEdge);

				// Get source and target.
				int lngSource = lngNodeIdArray[objEdge.Source];
				int lngTarget = lngNodeIdArray[objEdge.Target];

				// reverse Edges that were reversed by 1) BralalorCycleRanking or 2) user.
				if (mobjFeedBackEdges.Contains(objEdge)) {
					int lngTemp = lngSource;
					lngSource = lngTarget;
					lngTarget = lngTemp;
				}

				// we finally add our arc to network simplex
				objNse.AddArc(lngArcId, lngSource, lngTarget);
				
				// and set weight and delta for this arc
				objNse.SetArcWeight(lngArcId, lngWeight);	
				objNse.SetArcDelta (lngArcId, lngDelta);	
			
			}

			// Ranks are read only after Run; each node's rank is taken from the solver by its
			// 1-based id.
			objNse.Run();
			// ***** ***** Setup Network Simplex.

			// ***** ***** Retrieve Results.

			// extract ranks from network simplex
			GmpNodeMap<int> objNodeRanks = new GmpNodeMap<int>();
			foreach (GmpNode objNode in mobjGraph.AllNodes) {

				// ranks are numbered o-up, NSA's are numbered o-up
				objNodeRanks[objNode] = objNse.GetNodeRank(lngNodeIdArray[objNode]);

			}

			// Balancing must run while ranks are still 0-based, because it indexes the per-rank
			// counts, which run from 0 to MaxRank.
			if (mblnBalanceRanks) DoBalanceRanks(objNodeRanks, objNse, lngNodeIdArray, lngEdgeIdArray);    // move ranks further down, if possible

			// By convention, ranks are numbered 1-up
			foreach (GmpNode objNode in mobjGraph.AllNodes) {
				// Shift to 1-based ranks; e.g. a solver rank of 0 becomes rank 1.
				objNodeRanks[objNode] = objNodeRanks[objNode] + 1;
			}
			
			// ***** ***** Retrieve Results.

			return objNodeRanks;

			// * DoAssignRanks
		}

		// * DoBalanceRanks
		private void DoBalanceRanks(
			GmpNodeMap<int>          objNodeRanks,
			NetworkSimplexEngine     objNse,
			GmpNodeArray<int>        lngNodeIdArray,
			GmpEdgeArray<int>        lngEdgeIdArray
		)
		{
			// count how many nodes there are per rank
			int[] lngCount;
			lngCount = new int[objNse.MaxRank + 1];
			int rank;
			for (rank = 0; rank <= objNse.MaxRank; rank++)
			{
				lngCount[rank] = 0;
			}
			foreach (GmpNode objNode in mobjGraph.AllNodes)
			{
				rank = objNodeRanks[objNode];
				lngCount[rank] = lngCount[rank] + 1;
			}
			
			foreach (GmpNode objNode in mobjGraph.AllNodes)
			{
				// now work out where we can move this node
				int lngDestMin;
				int lngDestMax;
				// The edges as the solver saw them: one reversed for cycle removal runs the other way.
				GmpEdgeList objOutEdges = new GmpEdgeList(objNode.OutEdges.Where(e => !mobjFeedBackEdges.Contains(e)).Concat(objNode.InEdges.Where(e => mobjFeedBackEdges.Contains(e))));
				GmpEdgeList objInEdges = new GmpEdgeList(objNode.InEdges.Where(e => !mobjFeedBackEdges.Contains(e)).Concat(objNode.OutEdges.Where(e => mobjFeedBackEdges.Contains(e))));

				// look for highest rank where this node can go
				int lngWeightOut = 0;
				// A node may move only between the rank its edge delta below its lowest predecessor and
				// the rank its edge delta above its highest successor, which keeps every edge pointing downward.
				if (objOutEdges.Count == 0) 
				{
					// no outgoing edges: node cannot move down
					lngDestMax = objNodeRanks[objNode];
				} 
				else 
				{
					// get the highest rank
					lngDestMax = objNse.MaxRank + 1;
					foreach(GmpEdge objEdge in objOutEdges) {

						GmpNode objNodeDest = objEdge.Opposite(objNode);
						int lngArcId = lngEdgeIdArray[objEdge];
						int lngNodeDestRank = objNodeRanks[objNodeDest] - GetEdgeDelta(objEdge) + 1;
 						int lngWeight = objNse.GetArcWeight(lngArcId);
 						lngWeightOut = lngWeightOut + lngWeight;

						if (lngNodeDestRank < lngDestMax) {
							lngDestMax = lngNodeDestRank;
						}
					}
					// One above the nearest successor; e.g. successors at ranks 3 and 5 give a
					// highest allowed rank of 2.
					lngDestMax = lngDestMax - 1;
				}

				// look for lowest rank where this node can go
				int lngWeightIn = 0;
				if (objInEdges.Count == 0) 
				{
					// no incoming edges: node cannot move up
					lngDestMin = objNodeRanks[objNode];
				} 
				else 
				{
					// get the lowest rank
					lngDestMin = -1;
					foreach(GmpEdge objEdge in objInEdges) {
						GmpNode objNodeSource = objEdge.Opposite(objNode);
						int lngArcId = lngEdgeIdArray[objEdge];
						int lngWeight = objNse.GetArcWeight(lngArcId);
						lngWeightIn = lngWeightIn + lngWeight;
						int lngNodeSourceRank = objNodeRanks[objNodeSource] + GetEdgeDelta(objEdge) - 1;
						if (lngNodeSourceRank > lngDestMin) {
							lngDestMin = lngNodeSourceRank;
						}
					}
					// One below the farthest predecessor; e.g. predecessors at ranks 0 and 2 give
					// a lowest allowed rank of 3.
					lngDestMin = lngDestMin + 1;
				}

				// if node in==out, and node can go somewhere, then move it!
				if ((lngWeightIn == lngWeightOut) & (lngDestMin < lngDestMax)) {

					// find the smallest layer between the dest limits
					int lngThisRank = objNodeRanks[objNode];
					int lngDest = lngThisRank;
					for (int lngCandRank = lngDestMin; lngCandRank <= lngDestMax; lngCandRank++) {
						// store the so-far smallest rank
						if (lngCount[lngCandRank] < lngCount[lngDest]) {
							lngDest = lngCandRank;
						}
					}

					// Move only if the target rank would still hold fewer nodes than the current
					// rank after the move, so moves never swap one crowded rank for another.
					if (lngCount[lngDest] < (lngCount[lngThisRank] - 1)) {
						// assign to new rank
						objNodeRanks[objNode] = lngDest;

						// adjust node counts
						lngCount[lngThisRank] = lngCount[lngThisRank] - 1;
						lngCount[lngDest] = lngCount[lngDest] + 1;
					}
				}
			}
		}
		// * DoBalanceRanks
	}
}
