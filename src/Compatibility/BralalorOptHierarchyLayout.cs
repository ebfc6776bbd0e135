using System;
using System.Windows;
using i2.NuGraph.Compatibility;
using i2.NuGraph.Algorithms.Utilities.NetworkSimplex;

namespace i2.NuGraph.Layout.Compatibility {

	// Implements the coordinate assignment phase of a hierarchical layout algorithm.
	// BralalorHierarchyLayout() constructor accepts a BralalorHierarchy that has ranks and expanded hi-edges assigned,
	// and it assigns nodes to their respective x-coordinates using a network-simplex algorithm.
	// You setup the layout parameters, via the appropriate properties, and then you call DoLayout() in order to compute the layout.
	public class BralalorOptHierarchyLayout
	{

		// * private variables

		// input
		private BralalorHierarchy mobjHierarchy;
		private BralalorGraphCopy mobjGraphCopy;
		private GmpGraph     mobjGraph;
		private GmpGraph     mobjTheGraph;
		private BralalorLayout    mobjTheLayout;

		// options
		private double mdblLayerSeparation;
		private double mdblNodeSeparation;
		private BralalorLayerJustification menmJustification;
		private BralalorHierarchyOrientation     menmOrientation;
		private bool            mblnAlignVertical;
		private bool            mblnCurvedEdges;

		// tempo
		private GmpNodeArray<double> mdblNodeX;
		private double[] mdblRankY;

		// * end private variables

		// * Public methods

		// * Constructor
		public BralalorOptHierarchyLayout (
			BralalorHierarchy                   Hierarchy,
			BralalorLayout                     Layout
		)
		{

			mobjHierarchy = Hierarchy;
			mobjGraphCopy = mobjHierarchy.GraphCopy;
			mobjGraph     = mobjGraphCopy.CopyGraph;

			// * Initialised properties
			// Setup the traditional default values of these properties.

			// **** Output properties
			mobjTheGraph     = mobjGraphCopy.OriginalGraph;
			mobjTheLayout    = Layout;
			// **** Output properties

			mdblLayerSeparation  = 80;
			mdblNodeSeparation   = 80;

			menmOrientation      = BralalorHierarchyOrientation.TopToBottom;
			mblnAlignVertical    = true;
			
			menmJustification    = BralalorLayerJustification.Middle;
			mblnCurvedEdges      = false;
			// * Initialised properties

			mdblNodeX    = new GmpNodeArray<double>(1);
			mdblRankY    = new double[1];
		}
		// * Constructor

		// * Properties

		// ***** Read-Only Properties 

		// ***** A.  Input Properties
		public BralalorHierarchy Hierarchy
		{
			get { return mobjHierarchy; }
		}
		// ***** Input Properties

		// ***** B.  Output Properties
		public BralalorLayout Layout
		{
			get { return mobjTheLayout; }
		}
		// ***** Output Properties
		// ***** Read-Only Properties 

		// ***** Read-Write Properties 
		// ***** C.  Option Properties
		public double LayerSeparation
		{
			// layer spacing
			get { return mdblLayerSeparation; }
			set { mdblLayerSeparation = value; }
		}

		public double NodeSeparation
		{
			// node spacing
			get { return mdblNodeSeparation; }
			set { mdblNodeSeparation = value; }
		}

		public BralalorHierarchyOrientation Orientation
		{
			get { return menmOrientation; }
			set { 
				menmOrientation = value; 
				// Vertical alignment follows the orientation; LayerSep, NodeSep and the width and
				// height lookups all swap axes when it is false.
				mblnAlignVertical = (menmOrientation == BralalorHierarchyOrientation.TopToBottom)
									| (menmOrientation == BralalorHierarchyOrientation.BottomToTop);
			}
		}

		public BralalorLayerJustification Justification
		{
			// justification
			get { return menmJustification; }
			set { menmJustification = value; }
		}

		public bool CurvedEdges
		{
			// make edges curved or not
			get { return mblnCurvedEdges; }
			set { mblnCurvedEdges = value; }
		}

		// * DoLayout
		public void DoLayout()
		{
			// now actually do the layout calculation

			// x-coords
			// result is a list of x-coords for each node
			DoAssignCoordX();

			// y-coords
			// result is a list of y-coords for each rank
			DoAssignCoordY();

			// and save it now
			SaveLayout();

		}
		// * DoLayout

		// * Properties

		// ***** Utilities Properties 
		private double LayerSep
		{
			get {
				double dblSep;

				if (mblnAlignVertical) {
					dblSep = mdblLayerSeparation;
				}
				else {
					dblSep = mdblNodeSeparation;
				}

				return dblSep;
			}
		}

		private double NodeSep
		{
			get {
				double dblSep;

				if (mblnAlignVertical) {
					dblSep = mdblNodeSeparation;
				}
				else {
					dblSep = mdblLayerSeparation;
				}

				return dblSep;
			}
		}
		// ***** Utilities Properties 

		// * Properties

		// * Private methods

		// ***** Methods

		// ***** Utilitarian Methods 

		// * IsDummyNode
		private bool IsDummyNode(GmpNode objNode)
		{
			return mobjGraphCopy.IsDummyNode(objNode);
		}
		// * IsDummyNode

		// * IsCrossNode
		private bool IsCrossNode(GmpNode objNode)
		{
			// A dummy node with four outgoing edges is treated as a crossing node.
			return mobjGraphCopy.IsDummyNode(objNode) && objNode.OutDegree == 4;
		}
		// * IsCrossNode

		// * NodeRho
		private int NodeRho(GmpNode objNodeA, GmpNode objNodeB)
		{
			int p;

			// The minimum center-to-center gap between neighbours: half of each width plus the
			// separation, truncated to an integer because the solver works in integer lengths.
			p = (int)(NodeSemiWidth(objNodeA) + NodeSep + NodeSemiWidth(objNodeB));
			return p;
		}
		// * NodeRho

		// * EdgeOmega
		private int EdgeOmega(GmpEdge objEdge)
		{
			GmpNode objNodeA;
			GmpNode objNodeB;
			int p;

			objNodeA = objEdge.Source;
			objNodeB = objEdge.Target;

			// Edge segments that touch dummy nodes pull harder toward straightness: 8 between two
			// dummies, 2 with one dummy end, and 1 between real nodes.
			if (IsDummyNode(objNodeA)) {
				if (IsDummyNode(objNodeB)) {
					p = 8;
				} else {
					p = 2;
				}
			} else if (IsDummyNode(objNodeB)) {
				p = 2;
			} else {
				p = 1;
			}

			return p;
		}
		// * EdgeOmega
		// ***** Utilitarian Methods

		// ***** Data Retrieval Methods 

		// * NodeWidth
		private double NodeWidth(GmpNode objNode)
		{
			double p = 0;

			GmpNode objTheNode;

			// reverse mapping of node to node in main graph
			objTheNode = mobjGraphCopy.OriginalNode(objNode);

			// Dummy nodes have no original node, so their width and height are 0.
			if (objTheNode != null)
			{
				p = (mblnAlignVertical) ? mobjTheLayout.GetWidth(objTheNode) : mobjTheLayout.GetHeight(objTheNode);
			}

			return p;
		}
		// * NodeWidth

		// * NodeSemiWidth
		private double NodeSemiWidth(GmpNode objNode)
		{
			double p;

			p = NodeWidth(objNode) / 2;

			return p;
		}
		// * NodeSemiWidth

		// * NodeHeight
		private double NodeHeight(GmpNode objNode)
		{
			double p = 0;

			GmpNode objTheNode;

			// reverse mapping of node to node in main graph
			objTheNode = mobjGraphCopy.OriginalNode(objNode);

			if (objTheNode != null)
			{
				p = (mblnAlignVertical) ? mobjTheLayout.GetHeight(objTheNode) : mobjTheLayout.GetWidth(objTheNode);
			}

			return p;
		}
		// * NodeHeight

		// * NodeSemiHeight
		private double NodeSemiHeight(GmpNode objNode)
		{
			double p;

			p = NodeHeight(objNode) / 2;

			return p;
		}
		// * NodeSemiHeight

		// * NodeCoordX
		private double NodeCoordX(GmpNode objNode)
		{
			return mdblNodeX[objNode];
		}
		// * NodeCoordX

		// * NodeCoordY
		private double NodeCoordY(GmpNode objNode)
		{
			double p = 0;
			int rank;
			double offSet;

			rank = mobjHierarchy.NodeRank(objNode);
			// The Y value stored for a rank is its center line; Top and Bottom justification move
			// the node by half its height.
			offSet = mdblRankY[rank];

			switch (menmJustification)
			{
				case  BralalorLayerJustification.Top:
					p = offSet + NodeSemiHeight(objNode);
					break;
				case BralalorLayerJustification.Middle:
					p = offSet;
					break;
				case BralalorLayerJustification.Bottom:
					p = offSet - NodeSemiHeight(objNode);
					break;
			}

			return p;
		}
		// * NodeCoordY
		// ***** Data Retrieval Methods 

		// ***** Node X-Coordinate Assignment 

		// * DoAssignCoordX
		private void DoAssignCoordX()
		{

			int lngMaxRank;
			int lngNodeCount;
			int lngArcCount;

			// available node id numbers range from 1 .. (mobjGraph.NodeCount + mobjGraph.EdgeCount) [1-up]
			// edge weights measured in number of edges
			// (2.mobjGraph.EdgeCount + mobjGraph.NodeCount - lngMaxRank) = arc count

			lngMaxRank = mobjHierarchy.MaxRank;
			// Each edge gets an extra solver node for its body, so the node count is nodes plus
			// edges.
			lngNodeCount = mobjGraph.NodeCount + mobjGraph.EdgeCount;
			lngArcCount = 2 * mobjGraph.EdgeCount + mobjGraph.NodeCount - lngMaxRank;
			NetworkSimplexEngine objNse = new NetworkSimplexEngine();
			objNse.Initialise(lngNodeCount, lngArcCount);

			// create a NodeArray to store NSA node ID for each node
			int lngNodeId = 0;
			GmpNodeArray<int> lngNodeIdArray = new GmpNodeArray<int>(mobjGraph);
			foreach (GmpNode objNode in mobjGraph.AllNodes)
			{
				lngNodeId++;
				lngNodeIdArray[objNode] = lngNodeId;
			}

			// now we iterate over the hierarchy
			int lngArcId = 0;

			for (int rank = 1; rank <= lngMaxRank; rank++)
			{
				BralalorLayer layer = mobjHierarchy.Layer(rank);
				// The full layer length, since layer indices run from 1
				// to Length.
				int lngLength = layer.Length;

				// ***** 1.  Process Layer Nodes.
				for (int i = 1; i <= lngLength; i++)
				{
					GmpNode objNode = layer.Node(i);
					int lngNodeNsaId = lngNodeIdArray[objNode];

					// edges in same layer
					if (i < lngLength)
					{
						GmpNode objNextNode = layer.Node(i + 1);
						int lngNextNodeNsaId = lngNodeIdArray[objNextNode];

						// now we can add the arcs to network simplex
						lngArcId = lngArcId + 1;

						int lngOmega = 0; // ignored for same-layer edges
						int rho = NodeRho(objNode, objNextNode);

						// A same-layer arc with weight 0 and delta rho only keeps neighbours in
						// order at least rho apart; it does not pull them together.
						objNse.AddArc(lngArcId, lngNodeNsaId, lngNextNodeNsaId);
						objNse.SetArcWeight(lngArcId, lngOmega);
						objNse.SetArcDelta(lngArcId, rho);
					}

					// ***** 2.  Process Layer Edges.
					foreach(GmpEdge edge in objNode.OutEdges)
					{
						GmpNode objEndNode = edge.Target;
						int lngEndNodeNsaId = lngNodeIdArray[objEndNode];
						lngNodeId = lngNodeId + 1;

						int omega = EdgeOmega(edge);
						int rho = 0;

						// join edge source to edge body
						lngArcId = lngArcId + 1;

						// Both arcs run from the body node to the two end nodes with delta 0.
						// Minimising their weighted length draws the ends toward the same x, which
						// straightens the edge.
						objNse.AddArc(lngArcId, lngNodeId, lngNodeNsaId);
						objNse.SetArcWeight(lngArcId, omega);
						objNse.SetArcDelta(lngArcId, rho);

						// join edge body to edge target
						lngArcId = lngArcId + 1;

						objNse.AddArc(lngArcId, lngNodeId, lngEndNodeNsaId);
						objNse.SetArcWeight(lngArcId, omega);
						objNse.SetArcDelta(lngArcId, rho);
					}
				}
			}
			objNse.Run();

			// retrieve node->x-coord mapping
			mdblNodeX = new GmpNodeArray<double>(mobjGraph);
			foreach (GmpNode objNode in mobjGraph.AllNodes)
			{
				int lngNsaRank = objNse.GetNodeRank(lngNodeIdArray[objNode]);
				// The solver rank of each node is used directly as its x-coordinate.
				mdblNodeX[objNode] = lngNsaRank;
			}

		}
		// * DoAssignCoordX
		// ***** Node X-Coordinate Assignment 

		// ***** Node Y-Coordinate Assignment 

		// * DoAssignCoordY
		private void DoAssignCoordY()
		{

			int lngMaxRank = mobjHierarchy.MaxRank;

			mdblRankY = new double[lngMaxRank + 1];
			double thePrevHeightBelow = 0;

			for (int rank = 1; rank <= lngMaxRank; rank++)
			{
				BralalorLayer layer = mobjHierarchy.Layer(rank);
				int lngLength = layer.Length;

				double theHeightAbove = 0;
				double theHeightBelow = 0;
				double theHierEdgeOffSet = 0;

				for (int i = 1; i <= lngLength; i++)
				{
					GmpNode  objNode;
					objNode = layer.Node(i);

					double nodeHeight = NodeHeight(objNode);

					// 1. update max node height above&below
					double nodeHeightAbove = NodeSemiHeight(objNode);
					double nodeHeightBelow = nodeHeight - nodeHeightAbove;

					// offset for node justification
					switch (menmJustification)
					{
						case BralalorLayerJustification.Top:
							nodeHeightAbove = 0;
							nodeHeightBelow = nodeHeight;
							break;
						case BralalorLayerJustification.Bottom:
							nodeHeightAbove = nodeHeight;
							nodeHeightBelow = 0;
							break;
					}

					theHeightAbove = Math.Max(nodeHeightAbove, theHeightAbove);
					theHeightBelow = Math.Max(nodeHeightBelow, theHeightBelow);


					// 2. update max hi-edge offset
					double dblNodeX = NodeCoordX(objNode);

					foreach(GmpEdge objEdge in objNode.InEdges)
					{
						GmpNode objOppositeNode = objEdge.Opposite(objNode);

						double dblOppositeX = NodeCoordX(objOppositeNode);
						// The widest horizontal span of the edges entering this layer, used to
						// widen the gap above this layer.
						double dblHierEdgeOffSet = Math.Abs(dblNodeX - dblOppositeX);

						theHierEdgeOffSet = Math.Max(dblHierEdgeOffSet, theHierEdgeOffSet);
					}
				}

				// 3a. now process rank ym
				if (rank == 1)
				{
					mdblRankY[1] = 0;

				}
				else
				{
					// 3b. compute layer spacing us
					double theEdgeAngle = Math.Atan2(LayerSep, theHierEdgeOffSet);
					double theLayerOffSet;
					// Atan2 gives the angle of the steepest incoming edge. Below 10 degrees the
					// gap becomes about 0.1745 times the span, so for example a span of 1000 gives
					// about 175 instead of the normal separation.
					if (theEdgeAngle > (10.0 / (180.0 / Math.PI)))
					{
						theLayerOffSet = LayerSep;
					}
					else
					{
						theLayerOffSet = (10.0 / (180.0 / Math.PI)) * theHierEdgeOffSet;
					}

					// Each rank starts below the previous one by the tallest part below the
					// previous layer (thePrevHeightBelow), the gap, and the tallest part above this layer.
					mdblRankY[rank] = mdblRankY[rank - 1] + thePrevHeightBelow + theLayerOffSet + theHeightAbove;
				}

				thePrevHeightBelow = theHeightBelow;
			}

		}
		// * DoAssignCoordY
		// ***** Node Y-Coordinate Assignment 
		// ***** Methods

		// ***** Layout Transfer 

		// * SaveLayout
		private void SaveLayout()
		{

			// node layout
			foreach (GmpNode objNode in mobjTheGraph.AllNodes)
			{
				GmpNode objCopyNode = mobjGraphCopy.CopyNode(objNode);

				Point theXY = GetNodeCoordXY(objCopyNode);
				mobjTheLayout.SetCenter(objNode, theXY);
			}

			// edge layout
			mobjTheLayout.ClearAllEdgePaths();
			foreach (GmpEdge objEdge in mobjTheGraph.AllEdges) {
				GmpEdgeList chain = mobjGraphCopy.CopyChain(objEdge);

				foreach (GmpEdge objTempEdge in chain) {
					// Control points come from the dummy targets along the chain, so the final
					// real target adds none.
					GmpNode objNode = objTempEdge.Target;  // Note that in original graph, this was objTempEdge.Source.

					if (IsDummyNode(objNode)) {
						Point theXY = GetNodeCoordXY(objNode);
						if (mobjGraphCopy.IsReversed(objEdge)) {
							// For reversed edges the chain runs backward, so points are prepended
							// to keep the path in source-to-target order.
							mobjTheLayout.InsertControlPoint(objEdge, 0, theXY);
						} else {
							mobjTheLayout.AddControlPoint(objEdge, theXY);
						}
					}
				}
			}

			mobjTheLayout.CompactAllEdgePaths();

			// reverse x/y coordinates.
			if (menmOrientation == BralalorHierarchyOrientation.BottomToTop) {
                // Inversion happens after all points are placed, so nodes and edge paths flip
                // together.
                mobjTheLayout.InvertY();
			} else if (menmOrientation == BralalorHierarchyOrientation.RightToLeft) {
                mobjTheLayout.InvertX();
			}

		}
		// * SaveLayout

		// * GetNodeCoordXY
		private Point GetNodeCoordXY(GmpNode objNode)
		{
			float x = (float)NodeCoordX(objNode);
			float y = (float)NodeCoordY(objNode);

			Point p = new Point(x, y);

			// For horizontal layouts the axes are rotated: the rank axis becomes X and the
			// in-layer axis becomes negated Y.
			if (! mblnAlignVertical) {
				p.X = y;
				p.Y = -x;
			}

			return p;
		}
		// * GetNodeCoordXY
		// ***** Layout Transfer

		// * Private methods

	}
}
