namespace i2.NuGraph.Layout.Algorithms.ForceDirected
{
	using System;
	using System.Collections.Generic;

	using i2.NuGraph.Layout.Algorithms.ForceDirected.Forces;
	using i2.NuGraph.Layout.Algorithms.Miscellaneous;
	using i2.NuGraph.Concepts;

	/// <summary>
	/// This class combines the concepts of Frank Eades' spring embedder
	/// for 2D and 3D layouts of undirected graphs with Harel and Koren's
	/// concept of a multiscale multilevel layout procedure.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Eades' spring embedder is discussed in the 1984 paper from the
	/// Australian National University, appropriately titled, "A heuristic for
	/// graph drawing." Harel and Koren's multiscale multilevel concepts
	/// are presented in the 2002 University of California, Santa Barbara
	/// paper titled, "Graph drawing by high-dimensional embedding."
	/// </para>
	/// <para>
	/// This class places the visit graph into groups based on the group identifier
	/// of each vertex held in a dictionary. Those edges having vertices from the
	/// same group as determined by the group identifiers, are assigned the edge
	/// class of <i>intra-group</i>.
	/// </para>
	/// <para>
	/// This class does not re-lay out the edge paths. Any previous edge paths
	/// are cleared, so the edges are simply straight line segments at the end of
	/// these passes over the data.
	/// </para>
	/// <para>
	/// In Phase1 the Harel and Koren radii of the vertices are used as the vertex
	/// size constraints. In Phase2 the distance to the boundary is calculated either
	/// for rectangular or for ellipsoidal boundaries, as selected by
	/// <see cref="EllipsoidalBoundaries"/>.
	/// </para>
	/// </remarks>
	public sealed class ClusteredLayoutAlgorithm<TGraph,TVertex,TEdge> : LayoutAlgorithmBase<TGraph,TVertex,TEdge>
		where TGraph : IVertexListGraph<TVertex,TEdge>, IEdgeListGraph<TVertex, TEdge>
		where TEdge : IEdge<TVertex>
	{
		private double mTargetLength;
		private IDictionary<TVertex, string> mVertexGroupIds;
		private bool mRunPhase1;
		private bool mRunPhase2;
		private bool mEllipsoidalBoundaries;

		/// <summary>
		/// The length used in spring force calculations.
		/// </summary>
		public double TargetLength
		{
			get
			{
				return this.mTargetLength;
			}
			set
			{
				this.mTargetLength = value;
			}
		}

		/// <summary>
		/// Gets the vertex group identifier for the passed vertex.
		/// </summary>
		/// <param name="v">The desired vertex.</param>
		/// <returns>The vertex group identifier.</returns>
		public string GetVertexGroup( TVertex v )
		{
			// Throws KeyNotFoundException when the vertex has no group entry.
			return this.mVertexGroupIds[v];
		}

		/// <summary>
		/// Sets the vertex group identifier for the passed vertex.
		/// </summary>
		/// <param name="v">The desired vertex.</param>
		/// <param name="vertexGroup">The vertex group identifier.</param>
		public void SetVertexGroup( TVertex v, string vertexGroup )
		{
			this.mVertexGroupIds[v] = vertexGroup;
		}

		/// <summary>
		/// Gets and sets that permission flag which allows Phase1 to be done.
		/// Usually Phase1 is done, but it's possible to schedule the layout
		/// algorithm to run only Phase2.
		/// </summary>
		public bool RunPhase1
		{
			get
			{
				return this.mRunPhase1;
			}
			set
			{
				this.mRunPhase1 = value;
			}
		}

		/// <summary>
		/// Gets and sets that permission flag which allows Phase2 to be done.
		/// Usually Phase2 is done.
		/// </summary>
		public bool RunPhase2
		{
			get
			{
				return this.mRunPhase2;
			}
			set
			{
				this.mRunPhase2 = value;
			}
		}

		/// <summary>
		/// Gets and sets that flag which can control whether ellipsoidal
		/// or rectangular boundaries are used. With a setting of false
		/// the default is used, which is rectangular boundaries.
		/// </summary>
		public bool EllipsoidalBoundaries
		{
			get
			{
				return this.mEllipsoidalBoundaries;
			}
			set
			{
				this.mEllipsoidalBoundaries = value;
			}
		}

		/// <summary>
		/// Construction with a visit graph.
		/// </summary>
		/// <param name="g">The visit graph.</param>
		/// <param name="vertexGroups">Identifiers for the vertex groups.</param>
		public ClusteredLayoutAlgorithm( TGraph g, IDictionary<TVertex,string> vertexGroups )
			: this(g, new Layout<TVertex,TEdge>( g.Vertices, g.Edges ), vertexGroups ) { }

		/// <summary>
		/// Construction with a visit graph and an initial layout.
		/// </summary>
		/// <param name="g">The visit graph.</param>
		/// <param name="layout">Initial layout to update.</param>
		/// <param name="vertexGroups">Identifiers for the vertex groups.</param>
		public ClusteredLayoutAlgorithm( TGraph g, Layout<TVertex,TEdge> layout, IDictionary<TVertex, string> vertexGroups )
			: base( g, layout )
		{
			this.mTargetLength         = 80;
			// The dictionary is kept by reference, not copied, so later changes through
			// SetVertexGroup or by the caller are seen by the simulator built in
			// DoForceDirectedLayout. Every vertex of the graph needs an entry before Compute runs,
			// or the spring setup throws on lookup.
			this.mVertexGroupIds       = vertexGroups;
			this.mRunPhase1            = true;
			this.mRunPhase2            = true;
			this.mEllipsoidalBoundaries = false;
		}

		/// <summary>
		/// Execute the computation.
		/// </summary>
		protected override void InternalCompute()
		{
			// Alignment runs after both force phases so it works on the final force-directed
			// positions; it also runs when both phases are switched off.
			this.DoForceDirectedLayout();
			this.DoAxialAlignmentLayout();
		}

		private void DoAxialAlignmentLayout()
		{
			AxialAlignmentLayoutAlgorithm<TGraph,TVertex,TEdge> aligner = new AxialAlignmentLayoutAlgorithm<TGraph,TVertex,TEdge>( this.VisitedGraph, this.Layout );
			aligner.Compute();
		
			// UI refresher called where the event is handled.
			//
			if ( this.HandlesIterationEnded ) this.OnIterationEnded( null );
		}

		private void DoForceDirectedLayout()
		{
			// Remove any fancy edge routes from previous layouts.
			//
			this.Layout.ClearAllEdgePaths();

			// UI refresher called where the event is handled.
			//
			if ( this.HandlesIterationEnded ) this.OnIterationEnded( null );

			// Making the clusterization solver workable.
			//
			XSimulator fsim = new XSimulator( this.VisitedGraph, this.Layout, this.mVertexGroupIds, this.mTargetLength );

			// Force directed layout to avoid high level overlap.
			//
			this.DoForceDirectedPhase1( fsim );

			// Group force directed layout to adjust clusters.
			//
			this.DoForceDirectedPhase2( fsim );
		}

		/// <summary>
		/// Performs the force directed layout designed to rapidly
		/// spread out topological features within the graph.
		/// </summary>
		private void DoForceDirectedPhase1( XSimulator simulator )
		{
			// Abort for early exit.
			//
			if ( !this.RunPhase1 ) return;

			// Using the nonlinear conjugate gradients solver method.
			//
			ForceDirectedSolver solver = new ConjugateGradientsSolver( simulator, 200 );
			while ( !solver.Converged )
			{
				solver.ImproveSolution();
		
				// UI refresher.
				//
				if ( this.HandlesIterationEnded )
				{
					// The layout is only written per iteration when someone listens, since the
					// copy is otherwise wasted work; the final copy after the loop always happens.
					simulator.UpdateLayout();
					this.OnIterationEnded( null );
				}
			}
			
			// Transfer solution to layout and let the UI know.
			//
			simulator.UpdateLayout();
			if ( this.HandlesIterationEnded ) this.OnIterationEnded( null );
		}

		/// <summary>
		/// Performs the force directed layout designed to pull vertices
		/// of the same group together.
		/// </summary>
		private void DoForceDirectedPhase2( XSimulator simulator )
		{
			// Abort for early exit.
			//
			if ( !this.RunPhase2 ) return;

			// The mode must be switched before the solver is built so its first gradient already
			// uses boundary radii and zero spring and repulsion coefficients.
			simulator.ForceMode    = XForceMode.Phase2;
			simulator.BoundaryType = this.EllipsoidalBoundaries ? XBoundaryType.Ellipsoidal : XBoundaryType.Rectangular;
			// This force is only added for Phase2; with RunPhase1 alone the group pull never acts.
			XGroupMetaForce gf     = new XGroupMetaForce( simulator );
			simulator.AddForce( gf );

			// Using the nonlinear conjugate gradients solver method.
			//
			ForceDirectedSolver solver = new ConjugateGradientsSolver( simulator, 50 );
			while ( !solver.Converged )
			{
				solver.ImproveSolution();
		
				// UI refresher.
				//
				if ( this.HandlesIterationEnded )
				{
					simulator.UpdateLayout();
					this.OnIterationEnded( null );
				}
			}
			
			// Transfer solution to layout and let the UI know.
			//
			simulator.UpdateLayout();
			if ( this.HandlesIterationEnded ) this.OnIterationEnded( null );
		}

		#region Nested types
		private enum XForceMode { Phase1, Phase2 };
		private enum XBoundaryType { Rectangular, Ellipsoidal };

		#region XSimulator
		private sealed class XSimulator : ForceSimulator
		{
			private TGraph mVisitedGraph;
			private Layout<TVertex,TEdge> mLayout;
			private IDictionary<TVertex,string> mVertexGroups;
			private Dictionary<TVertex,ForceItem> mVertexItems;
			private Dictionary<TEdge,XSpringAttraction> mEdgeSprings;
			private double mForceCap;
			private XForceMode mForceMode;
			private XBoundaryType mBoundaryType;
			private Dictionary<ForceItem,double> mHarelKorenRadius;

			/// <summary>
			/// Gets the visit graph to be laid out.
			/// </summary>
			public TGraph VisitedGraph
			{
				get
				{
					return this.mVisitedGraph;
				}
			}

			/// <summary>
			/// Gets the layout to be manipulated.
			/// </summary>
			public Layout<TVertex,TEdge> Layout
			{
				get
				{
					return this.mLayout;
				}
			}

			/// <summary>
			/// Gets the dictionary of vertex group ids.
			/// </summary>
			public IDictionary<TVertex,string> VertexGroups
			{
				get
				{
					return this.mVertexGroups;
				}
			}

			/// <summary>
			/// Gets the dictionary of vertex to force item dictionary of vertex items.
			/// </summary>
			public Dictionary<TVertex,ForceItem> VertexItems
			{
				get
				{
					return this.mVertexItems;
				}
			}

			/// <summary>
			/// Gets the dictionary of edge to spring dictionary of edge springs.
			/// </summary>
			public Dictionary<TEdge,XSpringAttraction> EdgeSprings
			{
				get
				{
					return this.mEdgeSprings;
				}
			}

			/// <summary>
			/// Gets and sets the upper bound on the attractive and repulsive
			/// forces that can be applied internally as the layout is done.
			/// </summary>
			public double ForceCap
			{
				get
				{
					return this.mForceCap;
				}
				set
				{
					this.mForceCap = value;
				}
			}

			/// <summary>
			/// Gets and sets the force mode to determine which calculations
			/// are done and how to do them. Either Phase1 forces or Phase2 forces.
			/// </summary>
			public XForceMode ForceMode
			{
				get
				{
					return this.mForceMode;
				}
				set
				{
					this.mForceMode = value;
				}
			}

			/// <summary>
			/// Gets and sets the boundary type of either Rectangular or
			/// Ellipsoidal. Only used in Phase2 force mode; in Phase1 force
			/// mode the Harel and Koren radius is used.
			/// </summary>
			public XBoundaryType BoundaryType
			{
				get
				{
					return this.mBoundaryType;
				}
				set
				{
					this.mBoundaryType = value;
				}
			}

			/// <summary>
			/// Gets the Harel and Koren radius of the passed item.
			/// </summary>
			/// <param name="item">The desired vertex item.</param>
			/// <returns>The Harel and Koren radius for the passed vertex item.</returns>
			public double GetRadiusHK( ForceItem item )
			{
				return this.mHarelKorenRadius[ item ];
			}

			/// <summary>
			/// Construction initializes the new instance with the graph to lay out;
			/// the layout to manipulate; the vertex group dictionary as described
			/// in the class notes; and a target length.
			/// </summary>
			/// <param name="visitedGraph">The graph to lay out.</param>
			/// <param name="layout">The layout to manipulate.</param>
			/// <param name="vertexGroups">The vertex grouping dictionary.</param>
			/// <param name="targetLength">The target edge length.</param>
			public XSimulator( TGraph visitedGraph, Layout<TVertex,TEdge> layout, IDictionary<TVertex,string> vertexGroups, double targetLength )
				: base( targetLength )
			{
				this.mVisitedGraph = visitedGraph;
				this.mLayout       = layout;
				this.mVertexGroups = vertexGroups;

				// All vertices must be spread out from each other.
				//
				XVertexVertexRepulsion vvr = new XVertexVertexRepulsion( this );
				this.AddForce( vvr );

				// Make force item for each vertex.
				//
				this.mVertexItems       = new Dictionary<TVertex,ForceItem>();
				// Radii are cached per item once, so Phase1 sizes are fixed at construction and
				// later changes to item sizes are not reflected.
				this.mHarelKorenRadius  = new Dictionary<ForceItem,double>();
				double[] l              = new double[2];
				double[] s              = new double[2];
				VertexGeometry g;
				ForceItem p;
				// Items are created in vertex enumeration order, which is the order the repulsion
				// force depends on when it stops at the polled item.
				foreach ( TVertex v in this.mVisitedGraph.Vertices )
				{
					g               = this.mLayout.Geometry( v );
					l[0]            = g.CenterX;
					l[1]            = g.CenterY;
					s[0]            = g.Width;
					s[1]            = g.Height;
					p               = this.CreateItem( l, s, false );
					this.mVertexItems[ v ] = p;
					this.mHarelKorenRadius[ p ] = ForceUtilities.HarelKorenRadius( p.Size );				
				}

				// Make force spring for each edge.
				//
				this.mEdgeSprings       = new Dictionary<TEdge,XSpringAttraction>();
				bool w;
				ForceItem s1, s2;
				XSpringAttraction fs;
				foreach ( TEdge e in this.mVisitedGraph.Edges )
				{
					w  = this.IsWithinGroupEdge( e );
					// Both endpoints must be graph vertices, otherwise this lookup throws.
					s1 = this.mVertexItems[e.Vertex1];
					s2 = this.mVertexItems[e.Vertex2];
					fs = new XSpringAttraction( this, s1, s2, w );
					this.AddSpring( fs );
					this.mEdgeSprings[e] = fs;
				}

				// Additional safeguards.
				//
				this.mForceCap    = 1.7976931348623156e+305;
				this.mForceMode   = XForceMode.Phase1;
				this.mBoundaryType = XBoundaryType.Rectangular;
			}

			/// <summary>
			/// Tells if the passed edge has its vertices within the same group.
			/// </summary>
			/// <param name="e">The desired edge.</param>
			/// <returns>True if both vertices in group; False otherwise.</returns>
			private bool IsWithinGroupEdge( TEdge e )
			{
				string gid1            = this.mVertexGroups[e.Vertex1];
				string gid2            = this.mVertexGroups[e.Vertex2];
				// Two null group ids compare equal, so vertices without a group name are treated
				// as one group.
				return String.Equals( gid1, gid2, StringComparison.InvariantCulture );
			}

			/// <summary>
			/// Transfers the locations of the vertex items to the layout.
			/// </summary>
			public void UpdateLayout()
			{
				// Update the vertex positions.
				//
				TVertex key;
				ForceItem item;
				foreach ( KeyValuePair<TVertex,ForceItem> p in this.mVertexItems )
				{
					key  = p.Key;
					item = p.Value;
					// Positions are narrowed from double to float when written back, so very large
					// or very precise values lose accuracy.
					this.mLayout.SetCenter( key, (float)(item.Location[0]), (float)(item.Location[1]) );
				}
			}

			/// <summary>
			/// In Phase1 the radius does not depend on the direction given by coords; in Phase2 it
			/// is the distance from the item center to its boundary towards coords.
			/// </summary>
			public double GetItemRadius( ForceItem item, double[] coords )
			{
				double radius          = 0.0;
				if ( this.ForceMode == XForceMode.Phase1 )
				{
					radius = this.GetRadiusHK( item );
				}
				else
				{
					radius =
						( this.BoundaryType == XBoundaryType.Rectangular )
						? ForceUtilities.RectangularRadius( item.Location, item.Size, coords )
						: ForceUtilities.EllipsoidalRadius( item.Location, item.Size, coords )
						;
				}
				return radius;
			}
		}
		#endregion

		#region XSpringAttraction
		private class XSpringAttraction : Spring
		{
			private XSimulator mForceSimulator;
			private bool mIsIntraEdge;
			public double TargetLength
			{
				get
				{
					return this.mForceSimulator.TargetLength;
				}
			}
			public bool IsIntraEdge
			{
				get
				{
					return this.mIsIntraEdge;
				}
			}
			public XSpringAttraction( XSimulator fsim, ForceItem item1, ForceItem item2 )
				: this( fsim, item1, item2, false ) { }
			public XSpringAttraction( XSimulator fsim, ForceItem item1, ForceItem item2, bool intraEdge )
				: base( item1, item2 )
			{
				this.mForceSimulator   = fsim;
				this.mIsIntraEdge      = intraEdge;
			}
			public override void GetForce()
			{
				ForceItem item1        = base.Item1;
				ForceItem item2        = base.Item2;
				double coeff           = this.SpringAttractionFactor( item1, item2 );

				// No spring forces during distance control phase.
				//
				if ( this.mForceSimulator.ForceMode == XForceMode.Phase2 )
				{
					// Springs stay registered but add nothing in Phase2, leaving the group force
					// to move items.
					coeff = 0.0;
				}

				double u2m             = coeff * item2.Mass;
				double u1m             = coeff * item1.Mass;
				int numDims            = item1.Dimensions;
				for ( int i = 0; i < numDims; i++ )
				{
					double deltaP      = item2.Location[i] - item1.Location[i];
					// Force is proportional to the offset vector, so equal and opposite for equal
					// masses; the spring pulls item1 toward item2.
					item1.Force[i]     += u2m * deltaP;
					item2.Force[i]     -= u1m * deltaP;
				}
			}
			private double SpringAttractionFactor( ForceItem item1, ForceItem item2 )
			{
				double rad1            = this.mForceSimulator.GetItemRadius( item1, item2.Location );
				double rad2            = this.mForceSimulator.GetItemRadius( item2, item1.Location );
				double rad             = rad1 + rad2;
				double len             = this.TargetLength;
				double dist            = ForceUtilities.VecDist( item1.Location, item2.Location );

				// Phase1 divides by target length plus radii; e.g. dist 160, len 80, radii 40
				// gives 160/120 = 1.33. Phase2 uses the gap beyond the boundaries: (160 - 40)/80 =
				// 1.5, which turns negative when boundaries overlap.
				double attractFactor   =
					( this.mForceSimulator.ForceMode == XForceMode.Phase1 )
					? dist / ( len + rad )
					: ( dist - rad ) / len;

				return attractFactor;
			}
		}
		#endregion

		#region XVertexVertexRepulsion
		private class XVertexVertexRepulsion : Force
		{
			private XSimulator mForceSimulator;
			public double TargetLength
			{
				get
				{
					return this.mForceSimulator.TargetLength;
				}
			}
			public XVertexVertexRepulsion( XSimulator fsim )
			{
				this.mForceSimulator = fsim;
			}
			public override void Init()
			{
			}
			public override void GetForce( ForceItem item1 )
			{
				// Retrieve the array of force items.  Only continue with them
				// up until the passed item.
				//
				List<ForceItem> items  = this.mForceSimulator.Items;
				int numDims            = item1.Dimensions;
				double[] deltaP        = new double[numDims];
				// Each pair is visited once: the simulator polls every item, and this loop only
				// pairs it with items listed earlier, applying the force to both.
				foreach ( ForceItem item2 in items )
				{
					// We have arrived at the first item.
					//
					if ( item2 == item1 ) break;

					// Subtract my position from that of the other item,
					// to get the delta vector, and get its length.
					//
					for ( int n = 0; n < numDims; n++ )
						deltaP[n] = item2.Location[n] - item1.Location[n];
					double l       = ForceUtilities.VecLen( deltaP );

					// If coincident, move anyway.
					//
					if ( l == 0.0 )
					{
						// Move semi-random amounts along semi-random directions.
						//
						for ( int n = 0; n < numDims; n++ )
							deltaP[n] = this.mForceSimulator.RandomDisplacement( 0.01 );

						// Get the delta vector and its length.
						//
						l          = ForceUtilities.VecLen( deltaP );
					}
					
					double rad1            = this.mForceSimulator.GetItemRadius( item1, item2.Location );
					double rad2            = this.mForceSimulator.GetItemRadius( item2, item1.Location );
					double r               = this.TargetLength + rad1 + rad2;

					// If too close move them apart without worrying about
					// instant velocity, otherwise use it.
					//
					double coeff           = ( l < r ) ? ForceUtilities.Square( r / l ) : ForceUtilities.Cube( r / l );

					// No forces between clusterized vertex items during distance control phase.
					//
					if ( this.mForceSimulator.ForceMode == XForceMode.Phase2 )
					{
						coeff = 0.0;
					}

					// Let them acquire force accordingly.
					//
					double u2m         = coeff * item2.Mass;
					double u1m         = coeff * item1.Mass;
					for ( int n = 0; n < numDims; n++ )
					{
						item1.Force[n] -= u2m * deltaP[n];
						item2.Force[n] += u1m * deltaP[n];
					}
				}	// end foreach
			}	// end GetForce()
		}	// end XVertexVertexRepulsion
		#endregion

		#region XGroupMetaForce
		/// <summary>
		/// Defines the simulator force to be exerted that will push vertices in
		/// the same group closer together so as to reflect their group connections.
		/// </summary>
		private sealed class XGroupMetaForce : GroupMetaForce<TGraph,TVertex,TEdge>
		{
			private XSimulator mForceSimulator;

			public XGroupMetaForce( XSimulator fsim )
				: base( fsim.VisitedGraph, fsim.VertexItems, fsim.VertexGroups, 5.0 * fsim.TargetLength )
			{
				this.mForceSimulator = fsim;
			}
		}
		#endregion

		#region MultidimensionalArray
		public class MultidimensionalArray<TItem>
		{
			private int mDimensions;
			private int[] mSize;
			private int mNumberOfCells;
			private TItem[] mCells;

			public int Dimensions
			{
				get
				{
					return this.mDimensions;
				}
			}

			/// <summary>
			/// s must hold at least m sizes; the cell count is their product, so any zero size
			/// gives an empty array and large sizes can overflow int.
			/// </summary>
			public MultidimensionalArray( int m, int[] s )
			{
				this.mDimensions     = m;
				this.mSize           = new int[m];
				this.mNumberOfCells  = 1;
				for ( int i = 0; i < m; i++ )
				{
					this.mSize[i]    = s[i];
					this.mNumberOfCells *= s[i];
				}
				this.mCells          = new TItem[this.mNumberOfCells];
			}
			public TItem this[int[] index]
			{
				get
				{
					return this.mCells[this.RankOf( index )];
				}
				set
				{
					this.mCells[this.RankOf( index )] = value;
				}
			}
			/// <summary>
			/// Column-major rank with the first index varying fastest; for sizes {3,4}, index {2,1}
			/// gives 2 + 1*3 = 5. Indexes are not range-checked per dimension.
			/// </summary>
			private int RankOf( int[] index )
			{
				int rank               = 0;
				int product            = 1;
				for ( int i = 0; i < this.mDimensions; i++ )
				{
					rank               += index[i] * product;
					product            *= this.mSize[i];
				}
				return rank;
			}
		}
		#endregion
		#endregion	// END: Nested Type Declarations
	}
}
