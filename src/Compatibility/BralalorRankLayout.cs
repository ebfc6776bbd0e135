using System;

using i2.NuGraph.Concepts;
using i2.NuGraph.Compatibility;
using i2.NuGraph.Layout.Algorithms;

namespace i2.NuGraph.Layout.Compatibility
{
	/// <summary>
	/// Lays out a graph in ranked layers.
	/// </summary>
	public class BralalorRankLayout : LayoutAlgorithmBase<GmpGraph, GmpNode, GmpEdge>
	{
		private GmpGraph     mobjTheGraph;
		private BralalorLayout    mobjTheLayout;
		private double       mdblLayerSeparation;
		private double       mdblNodeSeparation;
		private BralalorHierarchyOrientation  menmOrientation;
		private BralalorLayerJustification    menmJustification;
		private bool         mblnCurvedEdges;
		private Comparison<GmpNode>       mobjCompareNodes;
		private bool             mTestFlag1;
		private bool             mTestFlag2;
		private bool             mTestFlag3;

		/// <summary>
		/// Constructs a new instance that layouts the graph given as a 
		/// parameter. The result is stored in a new default BralalorLayout.
		/// </summary>
		/// <param name="visitedGraph">the visited graph</param>
		public BralalorRankLayout(GmpGraph visitedGraph)
			: this(visitedGraph, new BralalorLayout(
				visitedGraph.AllNodes, visitedGraph.AllEdges))
		{
		}



		/// <summary>
		/// Constructs a new instance that layouts the graph given as a 
		/// parameter.  The layout is stored in the BralalorLayout object also 
		/// given as a parameter.
		/// </summary>
		/// <param name="visitedGraph">the visited graph</param>
		/// <param name="layout">the layout object that should store 
		/// the layout</param>
		public BralalorRankLayout(GmpGraph visitedGraph, BralalorLayout layout)
			: base(visitedGraph, layout)
			// default values of the attributes
		{
			mobjTheGraph                =  visitedGraph;	      
			mobjTheLayout               = layout;	      
			// Default spacing. These settings are only read in DoPositionAssignment, so changes
			// after InternalCompute have no effect until the next run.
			mdblLayerSeparation         = 80.0;
			mdblNodeSeparation          = 80.0;
			menmOrientation            = BralalorHierarchyOrientation.TopToBottom;
			menmJustification          = BralalorLayerJustification.Middle;
			mblnCurvedEdges             = false;
			mobjCompareNodes            = null;
			mTestFlag1                  = false;
			mTestFlag2                  = false;
			mTestFlag3                  = false;

		}
		/// <summary>
		/// <para>Returns the graph that is layouted.</para>
		/// </summary>
		public GmpGraph Graph 
		{
			get { return mobjTheGraph; }
		}
		/// <summary>
		/// <para>The distance between adjacent layers in readjusted cs.</para>
		/// </summary>
		public double LayerSeparation 
		{
			get { return mdblLayerSeparation; }
			set { mdblLayerSeparation = value; }
		}
		/// <summary>
		/// <para>The distance between adjacent nodes in the same layer in 
		/// readjusted cs.</para>
		/// </summary>
		public double NodeSeparation 
		{
			get { return mdblNodeSeparation; }
			set { mdblNodeSeparation = value; }
		}
		/// <summary>
		/// <para>The layout orientation (orientation of hierarchy layers).</para>
		/// </summary>
		public BralalorHierarchyOrientation Orientation 
		{
			get { return menmOrientation; }
			set { menmOrientation = value; }
		}
		/// <summary>
		/// <para>The layer justification,</para>
		/// </summary>
		public BralalorLayerJustification Justification 
		{
			get { return menmJustification; }
			set { menmJustification = value; }
		}
		/// <summary>
		/// <para>Indicates whether curved edge paths or poly lines shall be 
		/// drawn.</para>
		/// </summary>
		public bool CurvedEdges 
		{
			get { return mblnCurvedEdges; }
			set { mblnCurvedEdges = value; }
		}

		/// <summary>
		/// Optional comparer method that allows to induce a sorting of nodes
		/// in every layer.
		/// </summary>
		public Comparison<GmpNode> CompareNodesFn
		{
			get { return mobjCompareNodes; }
			set { mobjCompareNodes = value; }
		}
		/// <summary>
		/// <para>This flag can be set to true for experimenting purposes. It 
		/// simply is a boolean flag which is never used within this class, but 
		/// it can be used within sub classes or in external code.</para>
		/// </summary> 
		public bool TestFlag1 
		{
			get { return mTestFlag1; }
			set { mTestFlag1 = value; }
		}

		/// <summary>
		/// <para>This flag can be set to true for experimenting purposes. It 
		/// simply is a boolean flag which is never used within this class, but 
		/// it can be used within sub classes or in external code.</para>
		/// </summary> 
		public bool TestFlag2 
		{
			get { return mTestFlag2; }
			set { mTestFlag2 = value; }
		}

		/// <summary>
		/// <para>This flag can be set to true for experimenting purposes. It 
		/// simply is a boolean flag which is never used within this class, but 
		/// it can be used within sub classes or in external code.</para>
		/// </summary> 
		public bool TestFlag3 
		{
			get { return mTestFlag3; }
			set { mTestFlag3 = value; }
		}

		/// <summary>
		/// Template method that performs the diagram layout in general. Its 
		/// contents should be overridden in sub classes wher needed. 
		/// 
		/// Performs a layout consisting of three steps (following Sugiyama):
		/// (1)  acyclic partition of the ori graph into layers in the BralalorHierarchy
		/// (2)  performing the node ordering
		/// (3)  assigning x and y coordinates to the node order generated in 
		///      previous step. Edge path bend points are included
		/// </summary> 
		protected override void InternalCompute ()
		{
			// Graphs with at most two nodes skip the layering steps. The steps below must run in
			// this order, because each one works on the hierarchy produced by the one before.
			if (DoSmallLayout()) { return; }	//test for default cases

			//layer assignment
			BralalorHierarchy objHierarchy = DoLayerAssignment();

			//reduction of crossings
			DoOrderAssignment(objHierarchy);

			//coordinate assignment
			DoPositionAssignment (objHierarchy);
		}
		/// <summary>
		/// returns true if the graph to be layoutet is smaller than 3
		/// </summary>
		/// <returns></returns>
		private bool DoSmallLayout ()
		{
			bool blnIsSmall = false;

			// With zero nodes this still returns true, and the only change is that the edge paths
			// are cleared.
			if (mobjTheGraph.NodeCount <= 2) 
			{
				blnIsSmall = true;
				mobjTheLayout.ClearAllEdgePaths ();

				if(mobjTheGraph.NodeCount == 1)
				{
					GmpNode objFirstNode = mobjTheGraph.AllNodes.First;

					mobjTheLayout.SetCenter (objFirstNode , 0.0, 0.0);
				}

				else if(mobjTheGraph.NodeCount == 2) 
				{
					// With two nodes, the source of the first edge is placed at the origin. Two nodes
					// without an edge share one layer and are set apart along it, by the other separation.
					GmpEdge objEdge = mobjTheGraph.AllEdges.First;
					GmpNode objSource = objEdge != null ? objEdge.Source : mobjTheGraph.AllNodes.First;
					mobjTheLayout.SetCenter (objSource, 0.0, 0.0);

					bool isVertical = (menmOrientation == BralalorHierarchyOrientation.TopToBottom 
						| menmOrientation == BralalorHierarchyOrientation.BottomToTop);
					GmpNode objTarget = objEdge != null ? objEdge.Target : mobjTheGraph.AllNodes.Last;
					if (isVertical == (objEdge != null)) 
					{
						mobjTheLayout.SetCenter (objTarget, 0.0,
							mobjTheLayout.GetSemiHeight (objSource) + mdblLayerSeparation + mobjTheLayout.GetSemiHeight (objTarget));
					} 
					else 
					{
						mobjTheLayout.SetCenter (objTarget,
							mobjTheLayout.GetSemiWidth	(objSource) + mdblNodeSeparation + mobjTheLayout.GetSemiWidth	(objTarget), 0.0);
					}

					// Flips the layout to get the reversed orientations. TopToBottom and
					// LeftToRight need no flip.
					if (menmOrientation == BralalorHierarchyOrientation.BottomToTop) 
					{
						mobjTheLayout.InvertY ();
					} 
					else if (menmOrientation == BralalorHierarchyOrientation.RightToLeft)
					{
						mobjTheLayout.InvertX ();
					}
				} 
			}

			return blnIsSmall;
		}

		private BralalorHierarchy DoLayerAssignment ()
		{
			BralalorOptNodeRanking objRanking = new BralalorOptNodeRanking ();
			objRanking.BalanceRanks = true;
			// Ranks are computed on the original graph. The hierarchy is then built over a copy,
			// so the later steps do not alter mobjTheGraph.
			GmpNodeMap<int> objRankMap = objRanking.DoRankAssignment (mobjTheGraph);

			BralalorGraphCopy objOriCopy = new BralalorGraphCopy (mobjTheGraph);
			BralalorHierarchy objHierarchy = new BralalorHierarchy (objOriCopy, objRankMap);
			return objHierarchy;
		}

		private void DoOrderAssignment (BralalorHierarchy objHierarchy)
		{
			// Starts with a top-down depth-first order, which the Sugiyama pass then refines using
			// the transpose heuristic.
			BralalorHierarchyOrdering objOrdering = new BralalorHierarchyOrdering (objHierarchy);
			objOrdering.DfsOrder = true;
			objOrdering.TopDown = true;
			objOrdering.DoOrderAssignment ();

			BralalorSugiyamaOrdering objSugiyamaOrdering = 
				new BralalorSugiyamaOrdering (objHierarchy);
			objSugiyamaOrdering.ConstrainedTwoLayerHeuristic = false;
			objSugiyamaOrdering.TransposeHeuristic = true;
			objSugiyamaOrdering.DoOrderAssignment ();
		}

		private void DoPositionAssignment (BralalorHierarchy objHierarchy)
		{
			BralalorOptHierarchyLayout objLayout = new BralalorOptHierarchyLayout(
				objHierarchy, mobjTheLayout);

			// Copies the current settings into the positioning step, which writes the result into
			// mobjTheLayout.
			objLayout.LayerSeparation = this.mdblLayerSeparation;
			objLayout.NodeSeparation = this.mdblNodeSeparation;
			objLayout.Orientation = this.menmOrientation;
			objLayout.Justification = this.menmJustification;
			objLayout.CurvedEdges = this.mblnCurvedEdges;
			objLayout.DoLayout ();
		}
	}
}
