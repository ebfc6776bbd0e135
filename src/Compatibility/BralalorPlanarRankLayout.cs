/*
 * Computes a layered drawing of a GmpGraph from an upward planar embedding and writes node centers
 * into a BralalorLayout. Graphs of up to two nodes are placed directly. Larger graphs go through
 * these steps: copy the graph with a reversed twin for each edge, block-embed it, set aside
 * non-planar edges, upward-embed the rest and rank the nodes. The ranks, plus initial per-layer
 * positions taken from the embedding's edge order, seed a BralalorHierarchy, which then goes
 * through Sugiyama crossing reduction and position assignment. The settings fields are read during
 * these stages, and the temporary graph's indexer links its items to data that several steps read
 * or null out.
 */
namespace i2.NuGraph.Layout.Compatibility
{
	using System;
	using System.Collections.Generic;
	using i2.NuGraph.Collections;
	using i2.NuGraph.Compatibility;
	using i2.NuGraph.Layout.Algorithms;

	public class BralalorPlanarRankLayout : LayoutAlgorithmBase<GmpGraph, GmpNode, GmpEdge>
	{
		private GmpGraph mobjTheGraph;
		private BralalorLayout mobjTheLayout;
		/// <summary>
		/// Original-graph edge that DoMakeTemporaryMap matches by reference against each copied
		/// edge's data; when it is null or matches nothing, a null base edge goes to the block
		/// embedder.
		/// </summary>
		private GmpEdge mobjTheBaseEdge;
		private bool mblnTheBaseFlip;
		/// <summary>
		/// When true, the hierarchy copies the whole graph and dummy nodes on non-planar edges get
		/// initial positions; when false, the originals behind the non-planar edges are handed to
		/// the hierarchy copy as a separate list.
		/// </summary>
		private bool mblnEmbedNonPlanar;
		private bool mblnCurvedEdges;
		/// <summary>
		/// Handed to the block embedder as is, together with a false flag.
		/// </summary>
		private Comparison<GmpNode> mobjCompareNodes;
		private double mdblLayerSeparation;
		private double mdblNodeSeparation;
		private BralalorHierarchyOrientation menmOrientation;
		private BralalorLayerJustification menmJustification;
		private Boolean mTestFlag1;
		private Boolean mTestFlag2;
		private Boolean mTestFlag3;

		/// <summary>
		/// Builds a fresh BralalorLayout over all of the graph's nodes and edges to receive the
		/// computed coordinates.
		/// </summary>
		public BralalorPlanarRankLayout(GmpGraph visitedGraph)
			: this(visitedGraph, new BralalorLayout(visitedGraph.AllNodes, visitedGraph.AllEdges))
		{
		}

		/// <summary>
		/// Defaults are 80 units for both separations, top-to-bottom layers, middle justification,
		/// embedded non-planar edges and straight edges.
		/// </summary>
		public BralalorPlanarRankLayout(GmpGraph visitedGraph, BralalorLayout layout)
			: base(visitedGraph, layout)
		{
			mobjTheGraph = visitedGraph;
			mobjTheLayout = layout;
			mobjTheBaseEdge = null;
			mblnTheBaseFlip = false;
			mblnEmbedNonPlanar = true;
			mblnCurvedEdges = false;
			mobjCompareNodes = null;

			mdblLayerSeparation = 80;
			mdblNodeSeparation = 80;
			menmOrientation = BralalorHierarchyOrientation.TopToBottom;
			menmJustification = BralalorLayerJustification.Middle;

			mTestFlag1 = false;
			mTestFlag2 = false;
			mTestFlag3 = false;
		}

		public GmpGraph Graph
		{
			get { return mobjTheGraph; }
		}

		public GmpEdge BaseEdge
		{
			get { return mobjTheBaseEdge; }
			set { mobjTheBaseEdge = value; }
		}

		public bool BaseFlip
		{
			get { return mblnTheBaseFlip; }
			set { mblnTheBaseFlip = value; }
		}

		public double LayerSeparation
		{
			get { return mdblLayerSeparation; }
			set { mdblLayerSeparation = value; }
		}

		public double NodeSeparation
		{
			get { return mdblNodeSeparation; }
			set { mdblNodeSeparation = value; }
		}

		public BralalorHierarchyOrientation Orientation
		{
			get { return menmOrientation; }
			set { menmOrientation = value; }
		}

		public BralalorLayerJustification Justification
		{
			get { return menmJustification; }
			set { menmJustification = value; }
		}

		public bool EmbedNonPlanar
		{
			get { return mblnEmbedNonPlanar; }
			set { mblnEmbedNonPlanar = value; }
		}

		public bool CurvedEdges
		{
			get { return mblnCurvedEdges; }
			set { mblnCurvedEdges = value; }
		}

		public Comparison<GmpNode> CompareNodesFn
		{
			get { return mobjCompareNodes; }
			set { mobjCompareNodes = value; }
		}

		public Boolean TestFlag1
		{
			get { return mTestFlag1; }
			set { mTestFlag1 = value; }
		}

		public Boolean TestFlag2
		{
			get { return mTestFlag2; }
			set { mTestFlag2 = value; }
		}

		public Boolean TestFlag3
		{
			get { return mTestFlag3; }
			set { mTestFlag3 = value; }
		}

		/// <summary>
		/// The order of the steps matters: crossing reduction starts from the positions and locks
		/// set while building the hierarchy, and position assignment uses the order that crossing
		/// reduction leaves.
		/// </summary>
		protected override void InternalCompute()
		{
			// simple cases that do not warrant a full layout algorithm
			if (DoSmallLayout())
			{
				return;
			}

			// step #1:  build a planar hierarchy
			BralalorHierarchy objHierarchy = DoBuildPlanarHierarchy();

			// step #2: reduce crossings
			DoCrossingReduction(objHierarchy);

			// step #3: assign positions
			DoPositionAssignment(objHierarchy);
		}

		/// <summary>
		/// Returns true when the graph has at most two nodes and has been laid out here, so the
		/// full pipeline is skipped.
		/// </summary>
		private bool DoSmallLayout()
		{
			bool blnResult = false;

			// An empty graph also ends here: paths are cleared, nothing is placed, and the result
			// is still true.
			if (mobjTheGraph.NodeCount <= 2)
			{
				blnResult = true;
				mobjTheLayout.ClearAllEdgePaths();

				if (mobjTheGraph.NodeCount == 1)
				{
					GmpNode objOnlyNode = mobjTheGraph.AllNodes.First;
					mobjTheLayout.SetCenter(objOnlyNode, 0, 0);
				}
				else if (mobjTheGraph.NodeCount == 2)
				{
					// Two nodes without an edge share one layer and are set apart along it, by the
					// other separation.
					GmpEdge objEdgeAB = mobjTheGraph.AllEdges.First;
					// With an edge, its source is anchored at the origin and its target is offset
					// from it; without one, the first and last nodes are used.
					GmpNode objNodeA = objEdgeAB != null ? objEdgeAB.Source : mobjTheGraph.AllNodes.First;
					mobjTheLayout.SetCenter(objNodeA, 0, 0);

					bool blnIsHeightLayer = (menmOrientation == BralalorHierarchyOrientation.TopToBottom |
					                        menmOrientation == BralalorHierarchyOrientation.BottomToTop);

					GmpNode objNodeB = objEdgeAB != null ? objEdgeAB.Target : mobjTheGraph.AllNodes.Last;
					double dblX = 0;
					double dblY = 0;

					// Offsets B along Y when the layout is vertical and an edge exists, or
					// horizontal and none exists. For example, TopToBottom with an edge,
					// semi-heights 20 and 10 and LayerSeparation 80 puts B at (0, 110); otherwise
					// B is offset along X by semi-widths plus NodeSeparation.
					if (blnIsHeightLayer == (objEdgeAB != null))
					{
						dblX = 0;
						dblY = mobjTheLayout.GetSemiHeight(objNodeA) + mdblLayerSeparation + mobjTheLayout.GetSemiHeight(objNodeB);
					}
					else
					{
						dblY = 0;
						dblX = mobjTheLayout.GetSemiWidth(objNodeA) + mdblNodeSeparation + mobjTheLayout.GetSemiWidth(objNodeB);
					}

					mobjTheLayout.SetCenter(objNodeB, (float) dblX, (float) dblY);

					// Coordinates are built for top-to-bottom or left-to-right, and the two
					// reversed orientations come from mirroring the finished layout.
					if (menmOrientation == BralalorHierarchyOrientation.BottomToTop)
					{
						mobjTheLayout.InvertY();
					}
					else if (menmOrientation == BralalorHierarchyOrientation.RightToLeft)
					{
						mobjTheLayout.InvertX();
					}
				}
			}
			return blnResult;
		}

		/// <summary>
		/// Returns a hierarchy whose ranks and initial positions come from a temporary embedded
		/// graph, which is discarded once they are read.
		/// </summary>
		private BralalorHierarchy DoBuildPlanarHierarchy()
		{
			GmpEdge objEdgeST;
			GmpEdgeList objNonPlanarEdges;

			// step #1.a: upward embed
			GmpGraph objTempGraph = DoUpwardBlockEmbed(out objEdgeST, out objNonPlanarEdges);

			// step #1.b: layer assignment
			BralalorHierarchy objHierarchy = DoLayerAssignment(objTempGraph, objEdgeST, objNonPlanarEdges);
			// Must run before the temporary graph is cleared, because it reads the links from
			// temporary edges to original edges; the hierarchy holds its own BralalorGraphCopy, so
			// it outlives the clear.
			DoInitialOrderAssignment(objTempGraph, objEdgeST, objNonPlanarEdges, objHierarchy);

			// clean up
			objTempGraph.Clear();

			return objHierarchy;
		}

		/// <summary>
		/// Returns the temporary graph after embedding, with non-planar edges hidden and returned
		/// separately. It also returns the edge the upward embedding added first, which later steps
		/// use as the ST edge.
		/// </summary>
		private GmpGraph DoUpwardBlockEmbed(out GmpEdge objEdgeST, out GmpEdgeList objNonPlanarEdges)
		{
			GmpEdge objBaseEdge;
			GmpGraph objGraph = DoMakeTemporaryMap(out objBaseEdge);

			GmpEdge objOuterEdge;
			GmpEdgeMap<BralalorAngleLabel> objAngleSpecs;
			GmpEdgeList objAllNonPlanarEdges;
			DoBlockEmbed(objGraph, objBaseEdge, out objOuterEdge, out objAngleSpecs, out objAllNonPlanarEdges);

			// Pruning has to come before the upward embedding, so that the hidden non-planar edges
			// take no part in the angle labels or the ST construction.
			objNonPlanarEdges = DoPruneNonPlanarEdges(objGraph, objAllNonPlanarEdges);

			// Upward embed the remaining edges
			DoUpwardEmbed(objGraph, objOuterEdge, objAngleSpecs, out objEdgeST);

			return objGraph;
		}

		/// <summary>
		/// Returns a copy of the graph in which each edge has a reversed twin linked through
		/// SetReversal, and reports which copied edge stands for BaseEdge.
		/// </summary>
		private GmpGraph DoMakeTemporaryMap(out GmpEdge objBaseEdge)
		{
			objBaseEdge = null;

			// make a copy of the graph and its edge structure
			GmpGraph objGraph = mobjTheGraph.Copy();

			// Snapshots the edge list so the loop visits only the copied edges and not the
			// reversals it creates.
			List<GmpEdge> objEdgeList = new List<GmpEdge>(objGraph.AllEdges);
			foreach (GmpEdge objEdge in objEdgeList)
			{
				// make sure each old edge is connected to its reverse edge copy
				GmpEdge objOld = (GmpEdge) objGraph[objEdge];
				// The twin carries the same data as its forward edge, so both map back to the same
				// original edge.
				GmpEdge objRev = objGraph.CreateEdgeWithData(objEdge.Target, objEdge.Source, objOld);
				objGraph.SetReversal(objEdge, objRev);

				// track the original base edge
				if (object.ReferenceEquals(objOld, mobjTheBaseEdge))
				{
					objBaseEdge = objEdge;
				}
			}

			return objGraph;
		}

		/// <summary>
		/// Runs the block embedder on the temporary graph and returns its outer edge, angle labels
		/// and excluded edges.
		/// </summary>
		private void DoBlockEmbed(GmpGraph objGraph, GmpEdge objBaseEdge, out GmpEdge objOuterEdge, 
			out GmpEdgeMap<BralalorAngleLabel> objAngleSpecs, out GmpEdgeList objNonPlanarEdges)
		{
			BralalorBlockEmbedder objEmbedder = new BralalorBlockEmbedder();
			objEmbedder.SetCompareNodesFn(mobjCompareNodes, false);
			objEmbedder.DoBlockEmbedding(objGraph, objBaseEdge, this.BaseFlip);

			objOuterEdge = objEmbedder.OuterEdge;
			objAngleSpecs = objEmbedder.AngleSpecs;
			objNonPlanarEdges = objEmbedder.ExclusionEdges;
		}

		/// <summary>
		/// Walks the excluded-edge list two entries at a time. In each pair, one edge is kept,
		/// hidden and returned, and the other is deleted, so only the returned edges can be
		/// restored later.
		/// </summary>
		private GmpEdgeList DoPruneNonPlanarEdges(GmpGraph objGraph, GmpEdgeList objAllNonPlanarEdges)
		{
			GmpEdgeList objPrunedNonPlanarEdges = new GmpEdgeList();

			GmpEdge objEdgeAB = objAllNonPlanarEdges.First;
			while (objEdgeAB != null)
			{
				GmpNode objNodeA = (GmpNode) objGraph[objEdgeAB.Source];
				GmpEdge objEdgeCD = (GmpEdge) objGraph[objEdgeAB];
				GmpEdge objCollapsedEdge = null;

				// If the original behind this edge starts at the node behind its source, this edge
				// is kept and its list successor is deleted; otherwise this edge is deleted and
				// its successor is kept.
				if (object.ReferenceEquals(objNodeA, objEdgeCD.Source))
				{
					// junction edge -- forward link to junction edge
					objPrunedNonPlanarEdges.AddLast(objEdgeAB);

					// Hiding rather than deleting lets DoRestoreNonPlanarEdges bring the edge back
					// for ranking.
					objGraph.HideEdge(objEdgeAB);
					objCollapsedEdge = objAllNonPlanarEdges.Succ(objEdgeAB);

					objEdgeAB = objAllNonPlanarEdges.Succ(objCollapsedEdge);
				}
				else
				{
					// reverse link edge -- forward link
					objCollapsedEdge = objEdgeAB;
					objEdgeAB = objAllNonPlanarEdges.Succ(objEdgeAB);
					objPrunedNonPlanarEdges.AddLast(objEdgeAB);

					objGraph.HideEdge(objEdgeAB);

					// and skip over reverse link
					objEdgeAB = objAllNonPlanarEdges.Succ(objEdgeAB);
				}

				// delete the collapsed edge from graph
				objGraph.DeleteEdge(objCollapsedEdge);
			}
			
			return objPrunedNonPlanarEdges;
		}

		/// <summary>
		/// Relabels the angles, upward-embeds from a large outer angle and adds the ST digraph
		/// edges. It then orders the graph's edges by a depth-first walk over the above lists and
		/// reports the first ST edge.
		/// </summary>
		private void DoUpwardEmbed(GmpGraph objGraph, GmpEdge objOuterEdge,
			GmpEdgeMap<BralalorAngleLabel> objAngleSpecs, out GmpEdge objEdgeST)
		{
			// label angles:  POST-PROCESSING of large/small angles
			GmpEdgeMap<BralalorAngleLabel> objNewAngles = MDidimo.DoOptimalUpwardLabel(objGraph, objOuterEdge, objAngleSpecs);

			// Upward embed the remaining edges
			GmpEdge objEdgeToST = SelectLargeOuterEdge(objOuterEdge, objNewAngles);
			GmpNodeMap<GmpEdgeList> objAbove, objBelow;
			MDidimo.DoOptimalUpwardEmbed(objGraph, objEdgeToST, objNewAngles, out objAbove, out objBelow);

			GmpEdgeList objEdgesST = MDidimo.Do_Upward_ST_Digraph(objGraph, objNewAngles, objAbove, objBelow);
			foreach (GmpEdge objEdge in objEdgesST)
			{
				// Null data marks these edges for DoCalculateRanks, and DoInitialOrderAssignment
				// skips them.
				objGraph[objEdge] = null;	// break two-way links
			}
			objEdgeST = objEdgesST.First;
			// With null data, these two endpoints get no entry when DoLayerAssignment re-keys the
			// ranks.
			objGraph[objEdgeST.Source] = null;
			objGraph[objEdgeST.Target] = null;

			// Numbers each above-list edge in depth-first preorder from the ST source; SortEdges
			// then uses these numbers as the edge order.
			GmpNodeMap<bool> objVisited = new GmpNodeMap<bool>(objGraph.AllNodes, false);
			GmpEdgeMap<int> objEdgeOrder = new GmpEdgeMap<int>();
			int lngOrderNum = 0;
			DoUpwardEmbedDfs(objEdgeST.Source, objGraph, objAbove, objVisited, objEdgeOrder, ref lngOrderNum);

			// remove "above/below" edges from graph (don't hide)
			foreach (KeyValuePair<GmpNode, GmpEdgeList> objPair in objBelow)
			{
				// The edges in the below lists are deleted, not hidden, so they leave the
				// temporary graph for good.
				GmpEdgeList objEdges = objPair.Value;
				objGraph.DeleteEdges(objEdges);
			}
			objGraph.SortEdges(new DictionaryComparer<GmpEdge, int>(objEdgeOrder));
		}

		/// <summary>
		/// Walks the outer face cycle once and returns the first Large-labelled edge, replaced only
		/// by a later one whose source has strictly more outgoing edges. Returns null if no edge on
		/// the face is Large.
		/// </summary>
		private GmpEdge SelectLargeOuterEdge(GmpEdge objOuterEdge, GmpEdgeMap<BralalorAngleLabel> objAngleLabels)
		{
			GmpEdge objSelectedEdge = null;
			GmpEdge objFaceEdge = objOuterEdge;
			do
			{
				if (objAngleLabels[objFaceEdge] == BralalorAngleLabel.Large)
				{
					if (objSelectedEdge == null)
					{
						objSelectedEdge = objFaceEdge;
					}
					else if (objFaceEdge.Source.OutDegree > objSelectedEdge.Source.OutDegree)
					{
						objSelectedEdge = objFaceEdge;
					}
				}
				objFaceEdge = objFaceEdge.FaceCycleSucc;
			}
			while (!object.ReferenceEquals(objFaceEdge, objOuterEdge));
			return objSelectedEdge;
		}

		/// <summary>
		/// Preorder numbering: every edge in a node's above list gets the next number before the
		/// walk descends into that edge's target.
		/// </summary>
		private void DoUpwardEmbedDfs(GmpNode objNodeA, GmpGraph objGraph, GmpNodeMap<GmpEdgeList> objAboveTable,
			GmpNodeMap<bool> objVisited, GmpEdgeMap<int> objEdgeOrder, ref int lngOrderNum)
		{
			objVisited[objNodeA] = true;
			GmpEdgeList objAboveList = objAboveTable[objNodeA];
			foreach (GmpEdge objEdgeAB in objAboveList)
			{
				lngOrderNum++;
				objEdgeOrder[objEdgeAB] = lngOrderNum;

				GmpNode objNodeB = objEdgeAB.Target;
				// The visited check keeps a node reached by several edges from being expanded
				// again, so each above list is numbered once.
				if (!objVisited[objNodeB])
				{
					DoUpwardEmbedDfs(objNodeB, objGraph, objAboveTable, objVisited, objEdgeOrder, ref lngOrderNum);
				}
			}
		}

		/// <summary>
		/// Ranks the temporary graph, builds the hierarchy's graph copy, and re-keys the ranks onto
		/// the copy's nodes through the temporary nodes' data.
		/// </summary>
		private BralalorHierarchy DoLayerAssignment(GmpGraph objGraph, GmpEdge objEdgeST, GmpEdgeList objNonPlanarEdges)
		{
			GmpNodeMap<int> objNodeRanks = DoCalculateRanks(objGraph, objEdgeST);
			// Ranks are computed again only if restoring reversed or oriented any non-planar edge,
			// since the first ranking did not include those edges.
			if (DoRestoreNonPlanarEdges(objGraph, objNodeRanks, objNonPlanarEdges))
			{
				objNodeRanks = DoCalculateRanks(objGraph, objEdgeST);
			}

			// re-key the node ranks to exclude the block links
			GmpNodeMap<int> objRecodedRanks = new GmpNodeMap<int>();
			// Nodes with null data, such as the ST endpoints, are dropped, and every other rank is
			// lowered by one, so rank 3 becomes 2.
			foreach (KeyValuePair<GmpNode, int> objPair in objNodeRanks)
			{
				GmpNode objNode = objPair.Key;
				int lngRank = objPair.Value;
				GmpNode objCopy = (GmpNode) objGraph[objNode];
				if (objCopy != null)
				{
					objRecodedRanks[objCopy] = lngRank - 1;
				}
			}

			BralalorGraphCopy objMap = null;
			// The non-embedded branch passes the originals behind the non-planar edges, taken from
			// the temporary edges' data.
			if (mblnEmbedNonPlanar)
			{
				objMap = new BralalorGraphCopy(mobjTheGraph);
			}
			else
			{
				GmpEdgeList objPlanarNonPlanarEdges = new GmpEdgeList();
				foreach (GmpEdge objNonPlanarEdge in objNonPlanarEdges)
				{
					GmpEdge objCopiedEdge = (GmpEdge) objGraph[objNonPlanarEdge];
					objPlanarNonPlanarEdges.AddLast(objCopiedEdge);
				}

				objMap = new BralalorGraphCopy(mobjTheGraph, objPlanarNonPlanarEdges);
			}
			BralalorHierarchy objHierarchy = new BralalorHierarchy(objMap, objRecodedRanks);
			// The non-planar edges are hidden again, so the AllEdges loop in
			// DoInitialOrderAssignment sees only planar edges.
			objGraph.HideEdges(objNonPlanarEdges);

			return objHierarchy;
		}

		/// <summary>
		/// Restores the hidden edges and makes each one point to a higher rank, so a new ranking
		/// can keep them acyclic. Returns true when any edge was reversed or had equal end ranks.
		/// </summary>
		private bool DoRestoreNonPlanarEdges(GmpGraph objGraph, GmpNodeMap<int> objNodeRanks, GmpEdgeList objNonPlanarEdges)
		{
			objGraph.RestoreEdges(objNonPlanarEdges);

			// sort back-directed and non-directed
			GmpEdgeList objBackwardEdges = new GmpEdgeList();
			GmpEdgeList objNonDirectedEdges = new GmpEdgeList();

			foreach (GmpEdge objEdge in objNonPlanarEdges)
			{
				int lngSourceRank = objNodeRanks[objEdge.Source];
				int lngTargetRank = objNodeRanks[objEdge.Target];
				// For example, with ranks 5 and 2 the edge points backward and is reversed; with
				// equal ranks the direction is decided below; with a lower source rank the edge is
				// left as is.
				if (lngSourceRank > lngTargetRank)
				{
					objBackwardEdges.AddLast(objEdge);
				}
				else if (lngSourceRank == lngTargetRank)
				{
					objNonDirectedEdges.AddLast(objEdge);
				}
			}

			// handle non-directed edges
			if (objNonDirectedEdges.Count > 0)
			{
				// Builds an auxiliary graph of only the equal-rank edges, with one node per
				// distinct endpoint, so that cycle removal sees just the cycles they form.
				GmpGraph objACGraph = new GmpGraph();
				GmpNodeMap<GmpNode> objCopyMap = new GmpNodeMap<GmpNode>();
				foreach (GmpEdge objEdge in objNonDirectedEdges)
				{
					GmpNode objNodeA = objEdge.Source;
					GmpNode objCopyA = null;
					// A node not yet copied leaves the copy null, which triggers creating it.
					objCopyMap.TryGetValue(objNodeA, out objCopyA);
					if (objCopyA == null)
					{
						objCopyA = objACGraph.CreateNodeWithData(objNodeA);
						objCopyMap[objNodeA] = objCopyA;
					}

					GmpNode objNodeC = objEdge.Target;
					GmpNode objCopyC = null;
					objCopyMap.TryGetValue(objNodeC, out objCopyC);
					if (objCopyC == null)
					{
						objCopyC = objACGraph.CreateNodeWithData(objNodeC);
						objCopyMap[objNodeC] = objCopyC;
					}

					objACGraph.CreateEdgeWithData(objCopyA, objCopyC, objEdge);
				}

				BralalorGreedyCycleRemoval objCycleRemover = new BralalorGreedyCycleRemoval();
				// The feedback edges map back through their data to temporary edges; reversing
				// them leaves the equal-rank edges acyclic. For example, of A→C and C→A, one is
				// reversed.
				GmpEdgeList objFeedbackEdges = objCycleRemover.DoCycleRemoval(objACGraph);

				foreach (GmpEdge objACEdge in objFeedbackEdges)
				{
					GmpEdge objEdge = (GmpEdge) objACGraph[objACEdge];
					objBackwardEdges.AddLast(objEdge);
				}
				objACGraph.Clear();
			}

			// The backward edges and the chosen equal-rank edges are reversed in a single pass.
			objGraph.ReverseEdges(objBackwardEdges);

			// return whether the ranks need recalculating
			return (objBackwardEdges.Count > 0 | objNonDirectedEdges.Count > 0);
		}

		/// <summary>
		/// Ranks the temporary graph with balancing on, telling the ranking that it is acyclic.
		/// </summary>
		private GmpNodeMap<int> DoCalculateRanks(GmpGraph objGraph, GmpEdge objEdgeST)
		{
			BralalorOptNodeRanking objNodeRanking = new BralalorOptNodeRanking();

			// very important
			objNodeRanking.BalanceRanks = true;
			objNodeRanking.IsAcyclic = true;

			// set the block edge weights to zero, except the base edge which is 1
			foreach (GmpEdge objEdge in objGraph.AllEdges)
			{
				// Only edges with null data get a weight here: the ST edge gets 1 and the other ST
				// digraph edges get 0. Edges that map to originals keep the ranking's default
				// weight.
				GmpEdge objRevEdge = (GmpEdge) objGraph[objEdge];
				if (objRevEdge == null)
				{
					if (object.ReferenceEquals(objEdge, objEdgeST))
					{
						objNodeRanking.SetEdgeWeight(objEdge, 1);
					}
					else
					{
						objNodeRanking.SetEdgeWeight(objEdge, 0);
					}
				}
			}

			return objNodeRanking.DoRankAssignment(objGraph);
		}

		/// <summary>
		/// Gives each hierarchy node on a planar edge's chain a 1-based position within its rank,
		/// in the sorted edge order, and locks those nodes. Dummy nodes on non-planar chains may
		/// then be appended after them.
		/// </summary>
		private void DoInitialOrderAssignment(GmpGraph objGraph, GmpEdge objEdgeST, GmpEdgeList objNonPlanarEdges, BralalorHierarchy objHierarchy)
		{
			// set layer counters to prevent overlapping
			int lngMaxRank = objHierarchy.MaxRank;
			// The array is indexed directly by rank, from 0 to MaxRank.
			int[] lngCounters = new int[lngMaxRank + 1];
			for (int i = 1; i <= lngMaxRank; i++)
			{
				lngCounters[i] = 0;
			}
			GmpNodeMap<int> objPosMap = new GmpNodeMap<int>();	// of objHierarchy

			BralalorGraphCopy objMap = objHierarchy.GraphCopy;
			
			// lock the block path nodes
			foreach (GmpEdge objEdge in objGraph.AllEdges)
			{
				// Null-data ST edges are skipped, and so are the hidden non-planar edges, since
				// they do not appear in AllEdges.
				GmpEdge objCopyEdge = (GmpEdge) objGraph[objEdge];
				if (objCopyEdge != null)
				{					
					GmpEdgeList objBlockPath = objMap.CopyChain(objCopyEdge);

					// it is possible for start/end of block path to not have a fan/junction edge
					GmpNode objNode1 = objBlockPath.First.Source;
					// Chain endpoints can be shared by several chains, so they are positioned only
					// the first time they are seen.
					if (!(objPosMap.ContainsKey(objNode1)))
					{
						int lngRank = objHierarchy.NodeRank(objNode1);
						lngCounters[lngRank] = lngCounters[lngRank] + 1;
						objPosMap[objNode1] = lngCounters[lngRank];
						objHierarchy.SetNodeLock(objNode1, true);
					}

					// Stops before the last edge, so only the targets of the earlier edges are
					// visited; a three-edge chain yields its two interior nodes.
					for (GmpEdge objP = objBlockPath.First; !object.ReferenceEquals(objP, objBlockPath.Last); objP = objBlockPath.Succ(objP))
					{
						GmpNode objNode = objP.Target;
						int lngRank = objHierarchy.NodeRank(objNode);
						lngCounters[lngRank] = lngCounters[lngRank] + 1;
						objPosMap[objNode] = lngCounters[lngRank];
						objHierarchy.SetNodeLock(objNode, true);
					}

					GmpNode objNode2 = objBlockPath.Last.Target;
					if (!(objPosMap.ContainsKey(objNode2)))
					{
						int lngRank = objHierarchy.NodeRank(objNode2);
						lngCounters[lngRank] = lngCounters[lngRank] + 1;
						objPosMap[objNode2] = lngCounters[lngRank];
						objHierarchy.SetNodeLock(objNode2, true);
					}
				}
			}

			// position the non-planar edges
			if (mblnEmbedNonPlanar)
			{
				foreach (GmpEdge objEdge in objNonPlanarEdges)
				{
					GmpEdge objCopyEdge = (GmpEdge) objGraph[objEdge];
					GmpEdgeList objBlockPath = objMap.CopyChain(objCopyEdge);

					// These interior nodes are placed after every planar node on their rank and
					// are not locked, so the ordering can move them.
					for (GmpEdge objP = objBlockPath.First; !object.ReferenceEquals(objP, objBlockPath.Last); objP = objBlockPath.Succ(objP))
					{
						GmpNode objNode = objP.Target;
						int lngRank = objHierarchy.NodeRank(objNode);
						lngCounters[lngRank] = lngCounters[lngRank] + 1;
						objPosMap[objNode] = lngCounters[lngRank];
					}
				}
			}

			// The positions collected so far are applied to the hierarchy as its starting order.
			objHierarchy.RestoreNodePos(objPosMap);
		}

		/// <summary>
		/// Reorders the nodes within each layer of the hierarchy, starting from the positions and
		/// locks set earlier, with the transpose heuristic on and the constrained two-layer
		/// heuristic off.
		/// </summary>
		private void DoCrossingReduction(BralalorHierarchy objHierarchy)
		{
			BralalorSugiyamaOrdering objOrdering = new BralalorSugiyamaOrdering(objHierarchy);
			objOrdering.ConstrainedTwoLayerHeuristic = false;
			objOrdering.TransposeHeuristic = true;

			objOrdering.DoOrderAssignment();
		}

		/// <summary>
		/// Copies the spacing, orientation, justification and edge-style settings into the position
		/// step, which writes the coordinates into the shared BralalorLayout.
		/// </summary>
		private void DoPositionAssignment(BralalorHierarchy objHierarchy)
		{
			BralalorOptHierarchyLayout objPosition = new BralalorOptHierarchyLayout(objHierarchy, mobjTheLayout);
			objPosition.LayerSeparation = mdblLayerSeparation;
			objPosition.NodeSeparation =  mdblNodeSeparation;
			objPosition.Orientation =  menmOrientation;
			objPosition.Justification =  menmJustification;
			objPosition.CurvedEdges =  mblnCurvedEdges;

			objPosition.DoLayout();
		}
	}
}
