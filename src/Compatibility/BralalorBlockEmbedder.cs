using System;
using System.Collections.Generic;
using i2.NuGraph.Concepts.Collections;
using i2.NuGraph.Collections;
using i2.NuGraph.Compatibility;

namespace i2.NuGraph.Layout.Compatibility
{
	//---------------------------------------------------------------------------
	// Class: BralalorBlockEmbedder
	// Description: computes an embedding of a graph in which
	// the edges of each block appear contiguously
	// in the circular order of adjacency edges around each node
	// (computed from an optional given Compare function).
	//---------------------------------------------------------------------------
	public class BralalorBlockEmbedder
	{
		//----------------------------------------------------------------------
		// The Graph being embed, the base graph and its direction
		//----------------------------------------------------------------------

		// My graph
		private GmpGraph mobjGraph;

		// A base edge oriented from which the embedding is started
		private GmpEdge mobjBaseEdge;

		private bool mblnBaseFlip;


		//----------------------------------------------------------------------
		// The member functions used for edge comparison
		//----------------------------------------------------------------------

		// Use this function for comparing nodes within one block if the intended
		// comparison is delegated to this function. Otherwise the default comparison
		// goes over the Index fields.
		private Comparison<GmpNode> mobjCompareNodes;

		// Make the comparison between nodes/edges direct or translating directly
		// them as placeholders?
		private bool mblnCompareDirect;


		//----------------------------------------------------------------------
		// The resulting embedding and its representation
		//----------------------------------------------------------------------

		// The edge on the outer face of the root block
		private GmpEdge mobjOuterEdge;

		// Angle labels of the edges between blocks
		private GmpEdgeMap<BralalorAngleLabel> mobjAngleSpecs;


		//----------------------------------------------------------------------
		// Edge lists collected during the algorithm
		//----------------------------------------------------------------------
		private GmpEdgeList mobjInsertionEdges;
		private GmpEdgeList mobjExclusionEdges;
		private GmpEdgeList mobjBarrierEdges;

		//----------------------------------------------------------------------
		// Class methods: Constructor
		//----------------------------------------------------------------------
		public BralalorBlockEmbedder()
		{
			mobjGraph = null;
			mobjBaseEdge = null;
			mblnBaseFlip = false;

			mobjCompareNodes = null;
			mblnCompareDirect = true;

			mobjInsertionEdges = null;
			mobjExclusionEdges = null;
			mobjBarrierEdges = null;
			mobjAngleSpecs = null;

			mobjOuterEdge = null;
		}



		//----------------------------------------------------------------------
		// Implementation of the properties
		//----------------------------------------------------------------------
		public GmpGraph Graph
		{
			get
			{
				return mobjGraph;
			}
		}


		public GmpEdge BaseEdge
		{
			get
			{
				return (mobjBaseEdge);
			}
		}


		public Boolean BaseFlip
		{
			get
			{
				return mblnBaseFlip;
			}
		}

		public GmpEdge OuterEdge
		{
			get
			{
				return (mobjOuterEdge);
			}
		}


		public GmpEdgeList InsertionEdges
		{
			get
			{
				return (mobjInsertionEdges);
			}
		}


		public GmpEdgeList ExclusionEdges
		{
			get
			{
				return (mobjExclusionEdges);
			}
		}

		public GmpEdgeList BarrierEdges
		{
			get
			{
				return (mobjBarrierEdges);
			}
		}


		public GmpEdgeMap<BralalorAngleLabel> AngleSpecs
		{
			get
			{
				return (mobjAngleSpecs);
			}
		}


		public void GetCompareNodesFn(out Comparison<GmpNode> CompareNodesFn, out Boolean CompareDirect)
		{
			CompareNodesFn = mobjCompareNodes;
			CompareDirect = mblnCompareDirect;
		}

		public void SetCompareNodesFn(Comparison<GmpNode> CompareNodesFn, Boolean CompareDirect)
		{
			mobjCompareNodes = CompareNodesFn;
			mblnCompareDirect = CompareDirect;
		}



		//----------------------------------------------------------------------
		// Implementation of the public method
		//----------------------------------------------------------------------
		public void DoBlockEmbedding(GmpGraph Graph, GmpEdge BaseEdge, Boolean BaseFlip)
		{
			this.mobjGraph = Graph;
			this.mobjBaseEdge = BaseEdge;
			this.mblnBaseFlip = BaseFlip;


			//Build BlockArticTree from articpt and block decomposition.
			GmpBlockArticTree objBAT = new GmpBlockArticTree(mobjGraph);


			// Chose base edge if given and set it as root of the
			// articulation point hierarchy
			if (mobjBaseEdge != null)
				objBAT.RootBlock = objBAT.EdgeBlock(mobjBaseEdge);

			
			//Sort blocks around each articulation point.
			foreach(GmpArtic objArtic in objBAT.Artics)
				objArtic.SortBlocks(
					new CompareArticBlocks(objArtic, mobjCompareNodes, mblnCompareDirect, true));


			// Init the embedding iteration
			mobjInsertionEdges = new GmpEdgeList();
			mobjExclusionEdges = new GmpEdgeList();
			mobjBarrierEdges = new GmpEdgeList();
			// Maps each original edge to its rank in the final order. An edge is ranked once from
			// each end node; the later rank overwrites the earlier one.
			GmpEdgeMap<Int32> objEdgeEmbedMap = new GmpEdgeMap<Int32>();
			Int32 lngEdgeCount = 0;


			// The recursive embedding scheme
			EmbedBlockArticTree(
				objBAT.RootBlock,
				null,
				objEdgeEmbedMap,
				ref lngEdgeCount);

			// Excluded edges are ranked after every edge placed by the recursion, so they always
			// sort to the end of each node's order and never split a block.
			foreach(GmpEdge e in mobjExclusionEdges)
				objEdgeEmbedMap[e] = ++lngEdgeCount;

			// Sort the edges of the graph by their embedding rank
			mobjGraph.SortEdges(
				new DictionaryComparer<GmpEdge, Int32>(objEdgeEmbedMap));


			// Runs only after the edges are sorted, because it walks the final cyclic order around
			// each articulation point.
			mobjAngleSpecs = InterBlockEdgeAngles(objBAT);
		}





		//----------------------------------------------------------------------
		// Implementation of the sorting, recursive embedding
		//----------------------------------------------------------------------
		//recursive algorithm for block-embedding invocation:
		//first embeds the subblocks at all artic points but the previous one,
		//then ranks the edges of the current block.

		private void EmbedBlockArticTree(
			GmpBlock objCurrBlock,
			GmpArtic objPrevArtic,
			GmpEdgeMap<Int32> objEdgeEmbedMap,
			ref Int32 lngEdgeCount)
		{
			//Recursively call sort around known artic-pt. nodes
			foreach(GmpArtic objArtic in objCurrBlock.Artics)
			{
				// Skipping the articulation point we came from keeps the recursion moving away
				// from the root of the block tree. Without this check it would cycle between the
				// parent and child blocks.
				if (!Object.ReferenceEquals( objArtic, objPrevArtic)) 
				{
					foreach (GmpBlock objBlock in objArtic.Blocks)
					{
						// The current block is one of the blocks at its own articulation points,
						// so it has to be left out here.
						if (!Object.ReferenceEquals(objBlock, objCurrBlock) )
							EmbedBlockArticTree(
								objBlock,
								objArtic,
								objEdgeEmbedMap,
								ref lngEdgeCount);
					}
				}
			}


			// 1. Duplicate block graph BlockG;
			GmpGraph objBlockGraph = objCurrBlock.MakeGraph();

			//2. embed blockgraph as planar subgraph, removed edges are returned
			GmpEdgeList objEdgeList = EmbedBlockMpsg(objBlockGraph);

			//3. find the outer face of the block
			GmpEdgeList objOuterFaceOnBlock = FindOuterFaceOnBlock(
				objBlockGraph, objPrevArtic);


			// If a node appears twice on the outer face boundary, that node is a cut vertex of the
			// embedded face. The removed edges are then only excluded; they are not given for
			// insertion and no barrier is set.
			bool blnCommonNodes = false;
			GmpNodeList objCommonNodes = new GmpNodeList();
			// Collect the source nodes of the outer face and check
			// whether a node occurs more than once
			foreach(GmpEdge objOe in objOuterFaceOnBlock)
			{
				GmpNode objOn = objOe.Source;

				if (objCommonNodes.Contains(objOn))
					blnCommonNodes = true;
				else
					objCommonNodes.AddLast(objOn);
			}


			if (blnCommonNodes)
			{
				foreach (GmpEdge objE in objEdgeList)
				{
					mobjExclusionEdges.AddLast(objE);
				}
			}
			else 
			{
				foreach(GmpEdge objE in objEdgeList)
				{
					mobjInsertionEdges.AddLast(objE);
					mobjExclusionEdges.AddLast(objE);
				}

				foreach(GmpEdge objE in objOuterFaceOnBlock)
					mobjBarrierEdges.AddLast(objE);
			}


			// Each node is treated seperately
			foreach (GmpNode objBlockKeyNode in objBlockGraph.AllNodes)
			{
				// Indexing the block graph with a block node gives back the node of the original
				// graph. A node is an articulation point only in that original graph.
				GmpNode objKeyNode = (GmpNode) objBlockGraph[ objBlockKeyNode ];
				GmpArtic objKeyArtic = objCurrBlock.NodeArtic(objKeyNode);

				// Not an articulation point, order edges 
				// around in their embedded order
				if (objKeyArtic == null)
				{
					foreach(GmpEdge objBlockFaceEdge in objBlockKeyNode.AdjEdges)
					{
						// The count is increased before it is stored, so ranks start at 1. A leaf
						// block with edges a-b, b-c, c-a receives ranks 1 to 6, two for each edge.
						lngEdgeCount++;
						GmpEdge objFaceEdge = (GmpEdge) objBlockGraph[objBlockFaceEdge];

						objEdgeEmbedMap[objFaceEdge] = lngEdgeCount;
					}
				}
				// Articulation point on the outer face: start the
				// order at the outer face
				else if (objCommonNodes.Contains(objKeyNode))
				{
					if (Object.ReferenceEquals(objKeyArtic, objPrevArtic))
					{
						// The predecessor of the outer-face edge at this node, reversed, is the
						// edge leaving the node just after the outer face. Starting there lets the
						// sweep begin at the outer face, where the blocks attached at this node
						// sit.
						GmpEdge objStartOuterNodeEdge = FindOuterEdgeOnNode(
							objBlockKeyNode,
							objOuterFaceOnBlock)
							.FaceCyclePred.Reversal;

						GmpEdge objOuterNodeEdge = objStartOuterNodeEdge;
						do
						{
							lngEdgeCount++;
							GmpEdge objEdge = (GmpEdge) objBlockGraph[objOuterNodeEdge];
							objEdgeEmbedMap[ objEdge ]=lngEdgeCount;

							// Walks the full cyclic adjacency of the block node and stops when it
							// is back at the start edge, so every block edge at the node is ranked
							// exactly once.
							objOuterNodeEdge = objBlockKeyNode.AdjEdges.CyclicSucc(objOuterNodeEdge);
						}
						while (!Object.ReferenceEquals(
							objOuterNodeEdge,
							objStartOuterNodeEdge));
					}
					else
					{
						GmpEdge objStartOuterNodeEdge = FindOuterEdgeOnNode(
							objBlockKeyNode,
							objOuterFaceOnBlock)
							.FaceCyclePred.Reversal;

						GmpEdge objOuterNodeEdge = objStartOuterNodeEdge;
						do
						{
							lngEdgeCount++;
							GmpEdge objEdge = (GmpEdge) objBlockGraph[objOuterNodeEdge];

							objEdgeEmbedMap[objEdge] = lngEdgeCount;

							objOuterNodeEdge = objBlockKeyNode.AdjEdges.CyclicSucc(objOuterNodeEdge);
						}
						while (!Object.ReferenceEquals(
							objOuterNodeEdge,
							objStartOuterNodeEdge));
					}
				}
				// Articulation point inside the block: start the
				// order at the largest face on the node
				else
				{
					// An interior articulation point has no outer-face edge, so the largest face
					// at the node is taken as the place where the child blocks are attached.
					GmpEdge objStartOuterNodeEdge = MUtility.MaxFaceOnNode(objBlockKeyNode)
						.FaceCyclePred.Reversal;

					GmpEdge objOuterNodeEdge = objStartOuterNodeEdge;
					do
					{
						lngEdgeCount++;
						GmpEdge objEdge = (GmpEdge) objBlockGraph[objOuterNodeEdge];

						objEdgeEmbedMap[objEdge] = lngEdgeCount;

						objOuterNodeEdge = objBlockKeyNode.AdjEdges.CyclicSucc(objOuterNodeEdge);
					}
					while (!Object.ReferenceEquals(
						objOuterNodeEdge,
						objStartOuterNodeEdge));
				}
			}


			// The temporary block graph is discarded after the original edges have been ranked. No
			// block edge is used after this point.
			objBlockGraph.Clear();
		}




		//----------------------------------------------------------------------
		// Implementation of block graph embedding
		//----------------------------------------------------------------------

		private GmpEdgeList EmbedBlockMpsg(GmpGraph objBlockGraph)
		{
			BralalorPlanarSubGraph2 objEmbedding = new BralalorPlanarSubGraph2();

			objEmbedding.Embed = true;

			// The returned edges belong to the block graph. Each one is translated to its original
			// edge before it is deleted, because deleting it first would break the lookup.
			GmpEdgeList objEdgeList = objEmbedding.DoPlanarSubGraph(objBlockGraph);
			GmpEdgeList objRenamedList = new GmpEdgeList();

			foreach (GmpEdge objBlockEdge in objEdgeList)
			{
				GmpEdge objEdge = (GmpEdge) objBlockGraph[objBlockEdge];

				objRenamedList.AddLast(objEdge);

				// Deleting the non-planar edges leaves a planar embedded block, and the face walks
				// below rely on that.
				objBlockGraph.DeleteEdge(objBlockEdge);
			}

			return objRenamedList;
		}






		//----------------------------------------------------------------------
		//finds the boundary of the outer face of the block;
		//for the root block the face at the base edge (or the largest face),
		//else the largest face at the previous articulation point.
		// postconditions: returns elements of outerface cyclically ordered,
		//                 sets mobjOuterEdge for the root block

		private GmpEdgeList FindOuterFaceOnBlock(
			GmpGraph objBlockGraph,
			GmpArtic objPrevArtic)
		{
			GmpEdge objInnerFacingFaceEdge = null;

			// A null previous articulation point marks the root block. Only the root block may use
			// the base edge or fall back to the largest face of the whole block.
			if (objPrevArtic == null)
			{
				foreach(GmpEdge objBlockEdge in objBlockGraph.AllEdges)
				{
					GmpEdge objEdge = (GmpEdge) objBlockGraph[objBlockEdge];

					if (Object.ReferenceEquals(objEdge, mobjBaseEdge))
					{
						objInnerFacingFaceEdge = objBlockEdge;
						break;
					}
				}

				if (objInnerFacingFaceEdge == null)
				{
					objInnerFacingFaceEdge = MUtility.MaxFaceOnGraph(objBlockGraph);
				}
				else if (
					MUtility.FaceCycleLength(objInnerFacingFaceEdge)
					< MUtility.FaceCycleLength(objInnerFacingFaceEdge.Reversal))
				{
					objInnerFacingFaceEdge = objInnerFacingFaceEdge.Reversal;
				}
				if (mblnBaseFlip)
					objInnerFacingFaceEdge = objInnerFacingFaceEdge.Reversal;

				// Keep track of the outer edge
				mobjOuterEdge = (GmpEdge) objBlockGraph[objInnerFacingFaceEdge];
			}
			else
			{
				// There is an articulation point to avoid
				GmpNode objPrevArticNode = objPrevArtic.Node;

				foreach(GmpNode objBlockNode in objBlockGraph.AllNodes)
				{
					GmpNode objNode = (GmpNode) objBlockGraph[objBlockNode];

					if (Object.ReferenceEquals(objNode, objPrevArticNode))
					{
						// A child block must put its parent articulation point on its outer face,
						// so its largest face at that node is used.
						objInnerFacingFaceEdge = MUtility.MaxFaceOnNode(objBlockNode);
						break;
					}
				}
			}


			// Collect the original edges along the found face
			GmpEdgeList objOuterFaceOnBlock = new GmpEdgeList();
			GmpEdge objOuterFacingFaceEdge = objInnerFacingFaceEdge;

			// Follows the successors around the face until it returns to the start edge. The list
			// therefore holds the face boundary in cyclic order, with original edges.
			do
			{
				GmpEdge objEdge = (GmpEdge) objBlockGraph[objOuterFacingFaceEdge];

				objOuterFaceOnBlock.AddLast(objEdge);

				objOuterFacingFaceEdge = objOuterFacingFaceEdge.FaceCycleSucc;
			}
			while (!Object.ReferenceEquals(
				objOuterFacingFaceEdge,
				objInnerFacingFaceEdge));

			return objOuterFaceOnBlock;
		}




		//----------------------------------------------------------------------
		//returns the first edge at the node whose original edge
		//is one of the given outer edges, else null.

		private GmpEdge FindOuterEdgeOnNode(
			GmpNode objBlockNode,
			GmpEdgeList objOuterEdges)
		{
			GmpGraph objBlockGraph = objBlockNode.Graph;

			// Returns null if no adjacent edge maps to an outer edge. The callers dereference the
			// result, so the node must lie on the outer face.
			foreach(GmpEdge objBlockEdge in objBlockNode.AdjEdges)
			{
				GmpEdge objEdge = (GmpEdge) objBlockGraph[ objBlockEdge];

				if (objOuterEdges.Contains(objEdge))
					return (objBlockEdge);
			}
			return (null);
		}




		//----------------------------------------------------------------------
		//finds the edges at articulation points with three or more blocks
		//which lie between two blocks other than the parent block

		private GmpEdgeMap<BralalorAngleLabel> InterBlockEdgeAngles(
			GmpBlockArticTree objBAT)
		{
			//hide the excluded edges while the
			//articulation points are walked; they are restored afterwards
			mobjGraph.HideEdges(mobjExclusionEdges);


			GmpEdgeList objSmallAngleEdges = new GmpEdgeList();

			foreach(GmpArtic objArtic in objBAT.Artics)
			{
				// With fewer than three blocks, every pair of neighboring blocks includes the
				// parent, so no edges can qualify.
				if (objArtic.BlockCount >= 3)
				{
					GmpBlock objArticBlock = objArtic.ParentBlock;
					ICursor<GmpEdge> objCCursor = objArtic.Node.AdjEdges;
					GmpEdge objEdge = objCCursor.First;
					GmpBlock objBlock = objBAT.EdgeBlock(objEdge);

					do
					{
						GmpEdge objSuccEdge = objCCursor.CyclicSucc(objEdge);
						GmpBlock objSuccBlock = objBAT.EdgeBlock(objSuccEdge);

						// This marks the last edge of one child block that is directly followed by
						// a different child block. That edge receives a small angle.
						if  (!Object.ReferenceEquals(objBlock, objSuccBlock)	//not a block edge
							&&!Object.ReferenceEquals(objBlock, objArticBlock)		//not the parent edge
							&&!Object.ReferenceEquals(objSuccBlock, objArticBlock) )	//is not the parent edge
						{
							objSmallAngleEdges.AddLast(objEdge);
						}


						objEdge = objSuccEdge;
						objBlock = objSuccBlock;
					}
					while (!Object.ReferenceEquals( objEdge, objCCursor.First));
				}
			}


			GmpEdgeMap<BralalorAngleLabel> objResult = new GmpEdgeMap<BralalorAngleLabel>();

			foreach(GmpEdge objEdge in objSmallAngleEdges)
				objResult[ objEdge ] = BralalorAngleLabel.Small;

			// Reset state of exluded display
			mobjGraph.RestoreEdges(mobjExclusionEdges);

			return (objResult);
		}




		//----------------------------------------------------------------------
		// Private class nested to OBE for comparing the place of blocks with
		// respect to an articulation point
		private class CompareArticBlocks : IComparer<GmpBlock>
		{
			// The articulation point on which we compare
			private GmpArtic mobjPivotArtic;
			private GmpNode mobjPivotNode;

			// Comparison of nodes/edges by this functor
			private Comparison<GmpNode> mobjCompareNodes;
			private Boolean mblnCompareDirect;

			// Reverse the current object
			private Boolean mblnReverse;


			// Creator of the functor
			public CompareArticBlocks(
				GmpArtic objArtic,
				Comparison<GmpNode> objCompareNodes,
				Boolean blnCompareDirect,
				Boolean blnReverse)
			{
				mblnCompareDirect = blnCompareDirect;
				mblnReverse = blnReverse;
				mobjPivotArtic = objArtic;  // current articulation pt.
				mobjPivotNode = objArtic.Node;

				mobjCompareNodes = objCompareNodes; 
			}


			/// <summary>
			/// Orders blocks by node count first, then by the largest BeyondCount over their other
			/// articulation points, then by the node after the pivot. The constructor call passes
			/// true for reversing, which puts larger blocks first.
			/// </summary>
			public Int32 Compare(GmpBlock objBlockA, GmpBlock objBlockB)
			{
				Int32 lngResult = 0;

				if (objBlockA.NodeCount < objBlockB.NodeCount)
				{
					lngResult = -1;
				}
				else if (objBlockA.NodeCount > objBlockB.NodeCount)
				{
					lngResult = 1;
				}
				else
				{
					Int32 lngMaxABeyondPivotCount = MaxBeyondPivotCount(objBlockA);
					Int32 lngMaxBBeyondPivotCount = MaxBeyondPivotCount(objBlockB);

					if (lngMaxABeyondPivotCount < lngMaxBBeyondPivotCount)
					{
						lngResult = -1;
					}
					else if (lngMaxABeyondPivotCount > lngMaxBBeyondPivotCount)
					{
						lngResult = 1;
					}
					else
					{
						// Compare the nodes following the pivot node in each block
						GmpNode objNodeA = objBlockA.Nodes.CyclicSucc(mobjPivotNode);
						GmpNode objNodeB = objBlockB.Nodes.CyclicSucc(mobjPivotNode);

						lngResult = CompareNodes(objNodeA, objNodeB);
					}
				}


				if (mblnReverse)
					lngResult = -lngResult;


				return lngResult;
			}



			// Forwards the comparison function, or plain gives back the
			// index values of the nodes given
			private Int32 CompareNodes(GmpNode objNodeA, GmpNode objNodeB)
			{
				Int32 lngResult = 0;

				if (mobjCompareNodes == null)
				{
					if (objNodeA.Index < objNodeB.Index)
					{
						lngResult = -1;
					}
					else if (objNodeA.Index > objNodeB.Index)
					{
						lngResult = 1;
					}
					else
					{
						lngResult = 0;
					}
				}
				else
				{
					GmpNode objNode1 = objNodeA;
					GmpNode objNode2 = objNodeB;

					// If the compare function doesnt work on the place holders
					// give the real objects to it
					if (!mblnCompareDirect)
					{
						// When the comparison is not direct, the nodes are mapped through their
						// graph to the nodes behind them before the caller's function is applied.
						GmpGraph objGraph = objNodeA.Graph;

						objNode1 = (GmpNode) objGraph[objNodeA];
						objNode2 = (GmpNode) objGraph[objNodeB];
					}

					lngResult = mobjCompareNodes(objNode1, objNode2);
				}

				return lngResult;
			}




			// Calc the maximum of the BeyondCount values of the articulation points
			// of the block except that one I am looking at at the moment
			private Int32 MaxBeyondPivotCount(GmpBlock objBlock)
			{
				// Starting at 0 means a block with no other articulation point scores 0.
				Int32 lngResult = 0;

				foreach(GmpArtic objArtic in objBlock.Artics)
				{
					// The pivot is left out because its BeyondCount would be the same for both
					// blocks being compared.
					if (!(Object.ReferenceEquals(objArtic, mobjPivotArtic))
						&& objArtic.BeyondCount > lngResult)
					{
						lngResult = objArtic.BeyondCount;
					}
				}

				return lngResult;
			}
		}
	}
}
