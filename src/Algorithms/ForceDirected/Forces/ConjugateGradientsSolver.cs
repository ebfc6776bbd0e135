using System;

namespace i2.NuGraph.Layout.Algorithms.ForceDirected.Forces {
	/// <summary>
	/// Conjugate gradients (Fletcher-Reeves) optimization procedure, restarting with steepest descent
	/// when the conjugate direction strays too far from the negative gradient.
	/// </summary>
	public class ConjugateGradientsSolver : FirstOrderOptimizationProcedure {

		/// <summary>
		/// Upper bound on the cosine between the new gradient and the search direction that the
		/// line search accepts.
		/// </summary>
		public static Double DefaultAccuracy = .5;
		/// <summary>
		/// A direction whose cosine with the negative gradient falls below this is dropped for
		/// the negative gradient itself.
		/// </summary>
		public static Double DefaultRestartThreshold = .2;
		/// <summary>
		/// Number of iterations after which the solver counts as converged.
		/// </summary>
		public static Int32 DefaultMaxIterations = 200;

		private Double mMagnitudeOfPreviousGradientSquared;
		private Double[][] mPreviousDescentDirection;
		private Double mRestartThreshold;


		/// <summary>
		/// Creates a solver with the default accuracy, restart threshold and iterations.
		/// </summary>
		public ConjugateGradientsSolver(ForceSimulator fsim)
			: this(fsim,DefaultAccuracy,DefaultRestartThreshold,DefaultMaxIterations) {
		}

		/// <summary>
		/// Creates a solver with the default accuracy and restart threshold.
		/// </summary>
		public ConjugateGradientsSolver(ForceSimulator fsim, Int32 maxIterations)
			: this(fsim,DefaultAccuracy,DefaultRestartThreshold,maxIterations) {
		}

		/// <summary>
		/// Creates a solver.
		/// </summary>
		public ConjugateGradientsSolver(ForceSimulator fsim, Double accuracy, Double restartThreshold, Int32 maxIterations)
			: base(fsim,accuracy,maxIterations) {
			mMagnitudeOfPreviousGradientSquared = 0.0;
			mPreviousDescentDirection = null;
			mRestartThreshold = restartThreshold;
		}


		/// <summary>
		/// The negative gradient plus the previous direction weighted by the ratio of the squared
		/// gradient magnitudes; plain steepest descent on the first call or after a restart.
		/// </summary>
		protected override void ComputeDescentDirection() {
			Int32 n = ItemCount;
			Int32 m = Dimensions;
			Double magSquared = DotProduct(mNegativeGradient,mNegativeGradient);
			if ( mDescentDirection == null || mDescentDirection.GetLength(0) != n ) {
				mDescentDirection = ForceUtilities.CreateDoubleMatrix(n,m);
				mPreviousDescentDirection = ForceUtilities.CreateDoubleMatrix(n,m);
				for ( Int32 j = 0 ; j < n ; ++j ) {
					for ( Int32 i = 0 ; i < m ; ++i ) {
						mDescentDirection[j][i] = mNegativeGradient[j][i];
					}
				}
			} else {
				// Force almost zero: don't move.
				if ( magSquared < 1e-6 ) {
					for ( Int32 j = 0 ; j < n ; ++j ) {
						for ( Int32 i = 0 ; i < m ; ++i ) {
							mPreviousDescentDirection[j][i] = 0.0;
							mDescentDirection[j][i] = 0.0;
						}
					}
					return;
				}

				Double beta = magSquared / mMagnitudeOfPreviousGradientSquared;
				for ( Int32 j = 0 ; j < n ; ++j ) {
					for ( Int32 i = 0 ; i < m ; ++i ) {
						mDescentDirection[j][i] = mNegativeGradient[j][i] + beta * mPreviousDescentDirection[j][i];
					}
				}

				// Cosine of the angle between the direction and the negative gradient.
				Double cos = DotProduct(mDescentDirection,mNegativeGradient) / Math.Sqrt(DotProduct(mDescentDirection,mDescentDirection) * magSquared);
				if ( cos < mRestartThreshold ) {
					mDescentDirection = null;
					ComputeDescentDirection();
					return;
				}
			}

			mMagnitudeOfPreviousGradientSquared = magSquared;
			for ( Int32 j = 0 ; j < n ; ++j ) {
				for ( Int32 i = 0 ; i < m ; ++i ) {
					mPreviousDescentDirection[j][i] = mDescentDirection[j][i];
				}
			}
		}

	}

}
