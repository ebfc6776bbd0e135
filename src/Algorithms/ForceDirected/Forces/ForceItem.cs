namespace i2.NuGraph.Layout.Algorithms.ForceDirected.Forces
{
	/// <summary>
	///   <para>
	///   Defines a location item for a force spring or force repulsion
	///   calculation and a position in the force simulator field. Contains
	///   the mechanical properties to allow location changing calculations for
	///   force springs and force repulsions.
	///   </para>
	///   <para>
	///   Modified version of the Prefuse ForceItem class.
	///   Accessors removed in this version since the user simulator,
	///   <see cref="ForceSimulator"/> and the <see cref="Force"/>s
	///   handle them instead.
	///   </para>
	///   <para>
	///   Mechanical properties for the item have been moved to the ForceItem
	///   instead of computing them during the accumulation phase, for performance.
	///   </para>
	/// </summary>
	public abstract class ForceItem
	{
		/// <summary>
		/// Number of dimensions for the force simulator.
		/// </summary>
		public int Dimensions;

		/// <summary>
		/// The not-float-around flag.
		/// </summary>
		public bool Fixed;

		/// <summary>
		/// Mass factors the change in position computation making heavy items harder to move.
		/// </summary>
		public double Mass;

		/// <summary>
		/// Temperature factors the squared change in speed computation making hot items faster.
		/// </summary>
		public double Temperature;

		/// <summary>
		/// Current point item is located at.
		/// </summary>
		public double[] Location;

		/// <summary>
		/// Previous point location. For fast convergence.
		/// </summary>
		public double[] PreviousLocation;

		/// <summary>
		/// The location the item started at.
		/// </summary>
		public double[] InitialLocation;

		/// <summary>
		/// The impulse of this item. Indexed [0] for X, [1] for Y, [2] for Z, etc.
		/// </summary>
		public double[] Impulse;

		/// <summary>
		/// The instantaneous velocity of this item in all dimensions.
		///
		/// Using standard vector representation since dealing with first power terms.
		/// </summary>
		public double[] Velocity;

		/// <summary>
		/// The force accumulated on this item in all dimensions.
		///
		/// Using standard vector representation since dealing with first power terms.
		/// </summary>
		public double[] Force;

		/// <summary>
		/// The size of this item in each dimension.
		///
		/// Using standard vector representation since dealing with first power terms.
		/// </summary>
		public double[] Size;

		/// <summary>
		/// Harel-Koren radii.
		/// </summary>
		public double RadiusHK;

		/// <summary>
		/// Protected construction initializes internals for the force item.
		/// </summary>
		/// <param name="dimensions">Number of dimensions to layout.</param>
		/// <param name="location">Initial vertex location.</param>
		/// <param name="size">Vertex size.</param>
		/// <param name="isFixed">The not-float-around flag.</param>
		protected ForceItem( int dimensions, double[] location, double[] size, bool isFixed )
		{
			this.Dimensions        = dimensions;
			// Arrays are copied from location and size, so callers may reuse their buffers, as the
			// simulator constructor does for every vertex.
			this.Location          = new double[dimensions];
			this.PreviousLocation  = new double[dimensions];
			this.InitialLocation   = new double[dimensions];
			this.Impulse           = new double[dimensions];
			this.Velocity          = new double[dimensions];
			this.Force             = new double[dimensions];
			this.Size              = new double[dimensions];
			this.Fixed             = isFixed;
			// Mass 1 makes pairwise forces symmetric unless a caller changes it.
			this.Mass              = 1.0;
			this.Temperature       = 0.0;
			// Computed from the size argument, which must have at least dimensions entries, as
			// must location.
			this.RadiusHK          = ForceUtilities.HarelKorenRadius( size );
			for ( int n = 0; n < dimensions; n++ )
			{
				this.Location[n]           = location[n];
				this.PreviousLocation[n]   = location[n];
				this.InitialLocation[n]    = location[n];
				this.Impulse[n]            = 0.0;
				this.Velocity[n]           = 0.0;
				this.Force[n]              = 0.0;
				this.Size[n]               = size[n];
			}
		}
	}	// END: ForceItem
}	// END: namespace
