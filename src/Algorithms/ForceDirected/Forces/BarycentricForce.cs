namespace i2.NuGraph.Layout.Algorithms.ForceDirected.Forces
{
	/// <summary>
	/// Force function that applies a force for drawing nodes towards the
	/// centroid of the current visualization layout.
	/// 
	/// The default barycentric weighting is very small to avoid collapsing
	/// the layout. It has a positive weight, which causes attraction towards the
	/// centroid. A negative weight should cause repulsion from it.
	/// </summary>
	public class BarycentricForce : Force
	{
		/// <summary>
		/// This is a mutable static, so changing it affects every later instance built with the
		/// one-argument constructor.
		/// </summary>
		public static double DEFAULT_BARYCENTRIC_CONSTANT = 0.0001;

		private ForceSimulator mForceSimulator;
		private double mBarycentricConstant;
		private double[] mBarycentre;
		private double[] mBarycentricVector;
		private int mDimensions;

		/// <summary>
		/// Create a new BarycentricForce.
		/// </summary>
		public BarycentricForce(ForceSimulator fsim)
			: this(fsim, DEFAULT_BARYCENTRIC_CONSTANT)
		{ }

		/// <summary>
		/// Create a new BarycentricForce.
		/// </summary>
		/// <param name="barycentricConstant">the multiplicative constant factor for this force</param>
		public BarycentricForce(ForceSimulator fsim, double barycentricConstant)
		{
			mForceSimulator = fsim;
			// The dimension count is read once here and sizes both buffers, so the simulator's
			// dimensions must not change afterwards.
			mDimensions = fsim.Dimensions;
			mBarycentricConstant = barycentricConstant;
			mBarycentre = new double[mDimensions];
			mBarycentricVector = new double[mDimensions];
		}

		/// <summary>
		/// Returns the constant factor used in the barycentric weighting.
		/// This is a coefficient multiplied by the distance between each
		/// node and the barycentre of the graph vertices.
		/// </summary>
		/// <returns>the constant factor</returns>
		public double BarycentricConstant
		{
			get { return mBarycentricConstant; }
		}

		/// <see cref="Force.Init()"/>
		public override void Init()
		{
			// Recomputes the mass-weighted centre and must run before GetForce in each step. With
			// no items or zero total mass, the division gives NaN coordinates.
			int i;
			for (i = 0; i < mDimensions; i++)
			{
				mBarycentre[i] = 0;
			}
			double mass = 0;
			int j;
			foreach (ForceItem item in mForceSimulator.Items)
			{
				mass += item.Mass;
				for (j = 0; j < mDimensions; j++)
				{
					mBarycentre[j] += item.Location[j] * item.Mass;
				}
			}
			for (int k = 0; k < mDimensions; k++)
			{
				mBarycentre[k] /= mass;
			}
		}

		/// <see cref="Force.GetForce(ForceItem)"/>
		public override void GetForce(ForceItem item)
		{
			// mBarycentricVector is a shared scratch buffer, so GetForce must not run concurrently
			// on one instance.
			for (int i = 0; i < mDimensions; i++)
			{
				mBarycentricVector[i] = mBarycentre[i] - item.Location[i];
			}
			double length = ForceUtilities.VecLen(mBarycentricVector);
			// The vector is normalised, so the pull is constant times mass whatever the distance.
			// For example, 0.0001 with mass 2 gives 0.0002. Within 1e-6 of the centre no force is
			// applied, which avoids dividing by a near-zero length.
			double factor = (length > 1e-06
					? mBarycentricConstant * item.Mass / length : 0);
			for (int j = 0; j < mDimensions; j++)
			{
				item.Force[j] += factor * mBarycentricVector[j];
			}
		}
	}
}
