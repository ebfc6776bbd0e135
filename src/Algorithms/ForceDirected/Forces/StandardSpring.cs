using System;

namespace i2.NuGraph.Layout.Algorithms.ForceDirected.Forces
{
	/// <summary>
	/// StandardSpring instances compute force items corresponding to a
	/// basic spring model. The spring coefficient is s linearly dependen on the 
	/// current length of the spring with the length unsrung. The constant of 
	/// proportionality is called coeff.
	/// </summary>
    public class StandardSpring : Spring
    {
        private double mLength;
        private double mCoeff;

		/// <summary>
		/// The current length of the force item.
		/// </summary>
		public double Length 
		{
			get { return mLength; }
		}

		/// <summary>
		/// The current spring constant of the force item.
		/// </summary>
		public double Coeff 
		{
			get { return mCoeff; }
		}

        private Random mRandom = new Random();

		/// <summary>
		/// Creates a new force item.
		/// </summary>
		/// <param name="item1">The first spring target.</param>
		/// <param name="item2">The second spring target.</param>
		/// <param name="springCoeff">The spring constant. If this parameter is 
		/// a negative value the default value of StandardSpring will be used</param>
		/// <param name="springLength">The unsprung spring length. If this 
		/// parameter is a negative value the default value of StandardSpring 
		/// will be used</param>
        public StandardSpring(
            ForceItem item1, ForceItem item2, 
            double springCoeff, double springLength) 
            : base(item1, item2) 
        {
            // A negative argument falls back to the static default in effect at construction time.
            // Zero is kept as given.
            mCoeff = springCoeff < 0 ? DefaultSpringCoeff : springCoeff;
            mLength = springLength < 0 ? DefaultSpringLength : springLength;
        }

		/// <summary>
		/// Creates a new force item.
		/// </summary>
		/// <param name="item1">The first spring target.</param>
		/// <param name="item2">The second spring target.</param>
        public StandardSpring(ForceItem item1, ForceItem item2) 
			: this(item1, item2, DefaultSpringCoeff, DefaultSpringLength)
		{
		}
        
		/// <summary>
		/// Overriden from ForceItem.
		/// </summary>
        public override void GetForce() 
        {
            ForceItem item1 = Item1, item2 = Item2;
            int dim = item1.Dimensions;
            double[] v = new double[dim];
            int i;
            for (i = 0; i < dim; ++i) 
            {
                v[i] = item2.Location[i] - item1.Location[i];
            }
            double d = ForceUtilities.VecLen(v);

            // With coincident endpoints there is no direction. A small random offset of at most
            // 0.01 per axis avoids dividing by zero below.
            if (d == 0) 
            {
                // randomize if too close so as not to fail
                for (i = 0; i < dim; ++i) 
                {
                    v[i] = (mRandom.NextDouble() - 0.5) / 50.0;
                }
				d = ForceUtilities.VecLen(v);
            }

            double dx = d - mLength;
            // Dividing by d makes v a unit direction. The magnitude is mCoeff*(d - mLength): it
            // pulls the items together when stretched and pushes them apart when compressed.
            double coeff = mCoeff * dx / d;

            for (int j = 0; j < dim; ++j) 
            {
                // Equal and opposite forces are added to the accumulated force, not assigned.
                item1.Force[j] += coeff * v[j];
                item2.Force[j] -= coeff * v[j];
            }
        }

		/// <summary>
		/// These are public, mutable statics. Changing them affects springs created later,
		/// including through the two-argument constructor.
		/// </summary>
		public static double DefaultSpringCoeff = 0.0001;
		public static double DefaultSpringLength = 50;
    }


}
