namespace i2.NuGraph.Layout.Algorithms.ForceDirected.Forces
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Defines a class that describes a force simulator. It holds the
	/// force items, the forces, the springs and the constraints used by
	/// force directed layouts, and accumulates their forces.
	/// </summary>
	/// <remarks>
	///   <para>
	///   Modified version of the Prefuse ForceSimulator class. Many of the
	///   internal members are used by the force classes that derive from Force.
	///   They are coupled tight to this class for performance reasons.
	///   </para>
	/// </remarks>
	public class ForceSimulator
	{
		#region Members
		private int mDimensions;
		private double mTargetLength;
		private List<Force> mForces;
		private List<ForceItem> mItems;
		private List<Spring> mSprings;
		private List<Constraint> mConstraints;
		private Random mRandom;
		#endregion	// END: Members

		#region Accessors
		/// <summary>
		/// Gets the number of dimensions that the forcess are being
		/// calculated for. That is, the size of the vector that are
		/// the coordinate of the vertices. This number is set at creation.
		/// </summary>
		public int Dimensions
		{
			get
			{
				return this.mDimensions;
			}
		}

		/// <summary>
		/// Gets the Target Length which is the optimal distance that
		/// the spring wants to keep its endpoints from each other.
		/// </summary>
		public double TargetLength
		{
			get
			{
				return this.mTargetLength;
			}
		}

		/// <summary>
		/// Gets the number of forces in this simulator.
		/// </summary>
		public int ForceCount
		{
			get
			{
				return this.mForces.Count;
			}
		}

		/// <summary>
		/// Gets the list of forces being used.
		/// </summary>
		public List<Force> Forces
		{
			get
			{
				return this.mForces;
			}
		}

		/// <summary>
		/// Gets the number of items in this simulator.
		/// </summary>
		public int ItemCount
		{
			get
			{
				return this.mItems.Count;
			}
		}

		/// <summary>
		/// Gets the list of items.
		/// </summary>
		public List<ForceItem> Items
		{
			get
			{
				return this.mItems;
			}
		}

		/// <summary>
		/// Gets the number of springs in this simulator.
		/// </summary>
		public int SpringCount
		{
			get
			{
				return this.mSprings.Count;
			}
		}

		/// <summary>
		/// Gets the list of springs.
		/// </summary>
		public List<Spring> Springs
		{
			get
			{
				return this.mSprings;
			}
		}

		/// <summary>
		/// Retrieves the flag which determines whether to use constrained optimization.
		/// </summary>
		public bool Constrained
		{
			get
			{
				return false;
			}
		}
		#endregion	// END: Accessors

		#region Construction
		/// <summary>
		/// Builder sets the target length and uses a bi-dimensional (default) layout.
		/// </summary>
		/// <param name="targetLength">The desired target length for each spring.</param>
		public ForceSimulator( double targetLength ) : this(2, targetLength ) { }

		/// <summary>
		/// Builder sets the forces to use.
		/// </summary>
		/// <param name="dimensions">The number of dimensions to use.</param>
		/// <param name="targetLength">The desired target length for each spring.</param>
		public ForceSimulator( int dimensions, double targetLength )
		{
			this.mDimensions = dimensions;
			this.mTargetLength = targetLength;
			this.mForces = new List<Force>();
			this.mItems = new List<ForceItem>();
			this.mSprings = new List<Spring>();
			this.mConstraints = new List<Constraint>();
			// A fixed seed makes random displacements, and so layouts, repeatable between runs.
			this.mRandom = new Random( 12345678 );
		}
		#endregion

		#region Methods
		/// <summary>
		/// Adds an individual force to this simulator.
		/// </summary>
		/// <param name="force">The force to add.</param>
		public void AddForce( Force force )
		{
			this.mForces.Add( force );
		}

		/// <summary>
		/// Creates a <see cref="ForceItem"/> and adds it to this simulator.
		/// </summary>
		/// <param name="location">An array of coordinates of this item.</param>
		/// <param name="size">An array of the sizes of this item in each dimension.</param>
		/// <param name="isFixed">The not-float-around flag.</param>
		/// <returns>A <see cref="ForceItem"/> that was just created and added.</returns>
		public ForceItem CreateItem( double[] location, double[] size, bool isFixed )
		{
			ForceItem item = new ForceItemImpl( this.mDimensions, location, size, isFixed );
			this.mItems.Add( item );
			return item;
		}

		/// <summary>
		/// Adds a spring to this simulator.
		/// </summary>
		/// <param name="spring">The spring to add.</param>
		public void AddSpring( Spring spring )
		{
			this.mSprings.Add( spring );
		}

		/// <summary>
		/// Adds a constraint to this simulator.
		/// </summary>
		/// <param name="constraint">The constraint to add.</param>
		public void AddConstraint( Constraint constraint )
		{
			this.mConstraints.Add( constraint );
		}

		/// <summary>
		/// Accumulate forces on the items by polling each <see cref="Force"/>
		/// class for each item.
		/// </summary>
		public void Accumulate()
		{
			// Every force is initialized before any force is polled, so per-pass state is ready
			// before accumulation starts.
			Force force;
			for ( int i = 0; i < this.mForces.Count; i++ )
			{
				force = this.mForces[i];
				force.Init();
			}

			ForceItem forceItem;
			for ( int i = 0; i < this.mItems.Count; i++ )
			{
				forceItem = this.mItems[i];

				// Zero out the force vectors for each item.
				//
				for ( int d = 0; d < this.mDimensions; d++ )
					forceItem.Force[d] = 0.0;
			}

			// Accumulate forces from all forces on each force item.
			//
			for ( int i = 0; i < this.mForces.Count; i++ )
			{
				force = this.mForces[i];
				for ( int j = 0; j < this.mItems.Count; j++ )
				{
					forceItem = this.mItems[j];

					// Poll the force for that force item.
					//
					force.GetForce( forceItem );
				}
			}

			// Accumulate forces from all springs on their force items.
			//
			Spring spring;
			for ( int i = 0; i < this.mSprings.Count; i++ )
			{
				spring = this.mSprings[i];

				// Calculate spring forces for item pair.
				//
				spring.GetForce();
			}

			// Throw out attraction and repulsion forces for any fixed items.
			//
			for ( int i = 0; i < this.mItems.Count; i++ )
			{
				forceItem = this.mItems[i];
				
				// Zero out the force vectors for immovable items.
				//
				if ( forceItem.Fixed )
				{
					for ( int d = 0; d < this.mDimensions; d++ )
						forceItem.Force[d] = 0.0;
				}
			}
		}

		/// <summary>
		/// Returns the negative gradient of the energy function at the current location
		/// defined by the forces present.
		/// </summary>
		/// <param name="negativeGradient">A vector pass value return variable.</param>
		public void GetNegativeGradient( double[][] negativeGradient )
		{
			// Accumulate runs first so the gradient reflects current locations. The array needs
			// one row per item, in item order, each of at least Dimensions entries.
			this.Accumulate();
			int len = this.ItemCount;
			int numDims = this.Dimensions;
			ForceItem item;
			for ( int i = 0; i < len; i++ )
			{
				item = this.mItems[i];
					
				// Filling the negative gradient.
				//
				for ( int n = 0; n < numDims; n++ )
					negativeGradient[i][n] = item.Force[n];
			}
		}

		/// <summary>
		/// Returns the penalty vector given the current locations of all the items.
		/// </summary>
		/// <param name="penaltyVector">A vector pass value return variable.</param>
		public void GetPenaltyVector( double[][] penaltyVector )
		{
			// Zero out the vector of penalties.
			//
			int len = this.ItemCount;
			int numDims = this.Dimensions;
			// Without constraints the penalty vector is all zeros.
			for ( int i = 0; i < len; i++ )
			{
				for ( int n = 0; n < numDims; n++ )
				{
					penaltyVector[i][n] = 0.0;
				}
			}

			// Let each constraint apply its penalties.
			//
			foreach ( Constraint constraint in this.mConstraints )
			{
				constraint.Apply( penaltyVector );
			}
		}

		/// <summary>
		/// Updates the locations of every <see cref="ForceItem"/> in the items in this simulator.
		/// </summary>
		/// <param name="alpha">Value which controls the update.</param>
		/// <param name="direction">Array of solutions used for controlling overshoot.</param>
		public void UpdateLocation( double alpha, double[][] direction )
		{
			int len = this.ItemCount;
			int numDims = this.Dimensions;
			ForceItem item;
			for ( int i = 0; i < len; i++ )
			{
				item = this.mItems[i];
				for ( int n = 0; n < numDims; n++ )
				{
					// Alpha is the step length along direction; a negative alpha moves items
					// backwards.
					item.Location[n] += alpha * direction[i][n];
				}
			}
		}

		/// <summary>
		/// Updates the previous locations of every <see cref="ForceItem"/>
		/// in the items in this simulator for fast convergence.
		/// </summary>
		public void UpdatePreviousLocation()
		{
			int len = this.ItemCount;
			int numDims = this.Dimensions;
			ForceItem item;
			for ( int i = 0; i < len; i++ )
			{
				item = this.mItems[i];
				for ( int n = 0; n < numDims; n++ )
				{
					item.PreviousLocation[n] = item.Location[n];
				}
			}
		}

		/// <summary>
		/// Produces random displacement in [-d,d].
		/// </summary>
		/// <param name="d">Range.</param>
		/// <returns>Displaced amount.</returns>
		public double RandomDisplacement( double d )
		{
			// Maps NextDouble's [0,1) to [-d,d); e.g. 0.75 with d 0.01 gives 0.005.
			return d * (2.0 * this.mRandom.NextDouble() - 1.0);
		}
		#endregion	// END: Methods

		#region ForceItemImpl
		private class ForceItemImpl : ForceItem
		{
			public ForceItemImpl( int dimensions, double[] location, double[] size, bool isFixed )
				: base ( dimensions, location, size, isFixed ) { }
		}
		#endregion	// END: ForceItemImpl
	}	// END: ForceSimulator
}	// END: namespace
