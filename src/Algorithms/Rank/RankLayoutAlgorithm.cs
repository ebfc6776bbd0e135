/*
 * Computes a layered, ranked layout by handing the visited graph to BralalorRankLayout.
 * InternalCompute gets a GmpGraph and BralalorLayout from BuildGmpGraph. It copies the separation,
 * orientation, justification and curved-edge settings onto a new BralalorRankLayout and runs it.
 * CompareGmpNodes is passed in as the node ordering.
 */
using System;
using i2.NuGraph.Algorithms;
using i2.NuGraph.Collections;
using i2.NuGraph.Concepts;
using i2.NuGraph.Compatibility;
using i2.NuGraph.Layout.Compatibility;

namespace i2.NuGraph.Layout.Algorithms.Rank
{
	/// <summary>
	/// Lays the graph out in ranked layers by converting it to a GmpGraph and running BralalorRankLayout
	/// with the settings held here.
	/// </summary>
	public sealed class RankLayoutAlgorithm<TGraph, TVertex, TEdge> : LayoutAlgorithmBase<TGraph, TVertex, TEdge>
		where TGraph : IVertexListGraph<TVertex, TEdge>, IEdgeListGraph<TVertex, TEdge>, IDirectedAdjacencyListGraph<TVertex, TEdge>
		where TEdge : IEdge<TVertex>
	{
		/// <summary>
		/// Starts from a new Layout built over the graph's current vertex and edge collections.
		/// </summary>
		public RankLayoutAlgorithm(TGraph visitedGraph)
			: this(visitedGraph, new Layout<TVertex, TEdge>(visitedGraph.Vertices, visitedGraph.Edges))
		{
		}
		public RankLayoutAlgorithm(TGraph visitedGraph, Layout<TVertex, TEdge> layout)
			: base (visitedGraph, layout)
		{
		}

		#region Public Properties

		/// <summary>
		/// Gap between successive layers, 80.0 by default, passed on as LayerSeparation.
		/// </summary>
		public double LayerSeparation
		{
			get { return mLayerSeparation; }
			set { mLayerSeparation = value; }
		}

		/// <summary>
		/// Gap between neighbouring vertices within a layer, 80.0 by default, passed on as
		/// NodeSeparation.
		/// </summary>
		public double VertexSeparation
		{
			get { return mVertexSeparation; }
			set { mVertexSeparation = value; }
		}

		public BralalorHierarchyOrientation Orientation
		{
			get { return mOrientation; }
			set { mOrientation = value; }
		}

		public BralalorLayerJustification Justification
		{
			get { return mJustification; }
			set { mJustification = value; }
		}
	
		public bool CurvedEdges
		{
			get { return mCurvedEdges; }
			set { mCurvedEdges = value; }
		}

		/// <summary>
		/// Optional vertex ordering; when null, nodes are ordered by their ID strings instead.
		/// </summary>
		public Comparison<TVertex> CompareVertices
		{
			get { return mCompareVertices; }
			set { mCompareVertices = value; }
		}

		#endregion

		public bool TestFlag1
		{
			get { return mTestFlag1; }
			set { mTestFlag1 = value; }
		}
		public bool TestFlag2
		{
			get { return mTestFlag2; }
			set { mTestFlag2 = value; }
		}
		public bool TestFlag3
		{
			get { return mTestFlag3; }
			set { mTestFlag3 = value; }
		}

		/// <summary>
		/// The settings are copied onto a new BralalorRankLayout on every call, so a change made during
		/// a run does not affect that run.
		/// </summary>
		protected override void InternalCompute()
		{
			GmpGraph graph;
			BralalorLayout layout;

			BuildGmpGraph(out graph, out layout);

			new BralalorRankLayout(graph, layout)
			{
				LayerSeparation = this.LayerSeparation,
				NodeSeparation = this.VertexSeparation,
				Orientation = this.Orientation,
				Justification = this.Justification,
				CurvedEdges = this.CurvedEdges,
				CompareNodesFn = CompareGmpNodes
			}.Compute();
		}

		/// <summary>
		/// With no CompareVertices this falls back to String.Compare on node IDs. Otherwise both
		/// nodes are looked up through their own graph's indexer and cast to TVertex, so that
		/// indexer must yield TVertex objects or the cast throws.
		/// </summary>
		int CompareGmpNodes(GmpNode n1, GmpNode n2)
		{
			int res = 0;
			if (CompareVertices == null)
				res = String.Compare(n1.ID, n2.ID);
			else
			{
				GmpGraph graph = n1.Graph;
				TVertex v1 = (TVertex)graph[n1];
				TVertex v2 = (TVertex)graph[n2];
				res = CompareVertices(v1, v2);
			}
			return res;
		}

		bool mCurvedEdges = false;
		Comparison<TVertex> mCompareVertices = null;
		double mLayerSeparation = 80.0;
		double mVertexSeparation = 80.0;
		BralalorHierarchyOrientation mOrientation = BralalorHierarchyOrientation.TopToBottom;
		BralalorLayerJustification mJustification = BralalorLayerJustification.Middle;

		bool mTestFlag1 = false;
		bool mTestFlag2 = false;
		bool mTestFlag3 = false;
	}
}
