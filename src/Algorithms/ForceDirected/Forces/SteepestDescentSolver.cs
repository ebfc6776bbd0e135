/*
 * Uses the plain negative gradient as each descent direction, with a default accepted cosine of
 * 0.5 and a default iteration limit of 200 passed to the base class.
 */
using System;

namespace i2.NuGraph.Layout.Algorithms.ForceDirected.Forces {
	public class SteepestDescentSolver : FirstOrderOptimizationProcedure {

		public static Double DefaultAccuracy = .5;
		public static Int32 DefaultMaxIterations = 200;


		public SteepestDescentSolver(ForceSimulator fsim)
			: this(fsim,DefaultAccuracy,DefaultMaxIterations) {
		}

		public SteepestDescentSolver(ForceSimulator fsim, Int32 maxIterations)
			: this(fsim,DefaultAccuracy,maxIterations) {
		}

		public SteepestDescentSolver(ForceSimulator fsim, Double accuracy, Int32 maxIterations)
			: base(fsim,accuracy,maxIterations) {
		}


		/// <summary>
		/// The gradient is copied into a separate array because the line search overwrites the
		/// gradient buffer while it is still moving along this direction.
		/// </summary>
		protected override void ComputeDescentDirection() {
			Int32 n = ItemCount;
			Int32 m = Dimensions;
			if ( mDescentDirection == null || mDescentDirection.GetLength(0) != n ) {
				mDescentDirection = ForceUtilities.CreateDoubleMatrix(n,m);
			}

			for ( Int32 j = 0 ; j < n ; ++j ) {
				for ( Int32 i = 0 ; i < m ; ++i ) {
					mDescentDirection[j][i] = mNegativeGradient[j][i];
				}
			}
		}

	}

}
