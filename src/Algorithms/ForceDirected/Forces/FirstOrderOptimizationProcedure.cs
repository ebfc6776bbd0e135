/*
 * Minimizes a force simulation's energy with repeated gradient steps. Each ImproveSolution call
 * has the subclass turn the stored negative gradient into a descent direction. LineSearch then
 * moves every item along that direction until the new gradient is nearly perpendicular to it. The
 * negative gradient buffer is shared state: LineSearch leaves it holding the gradient at the final
 * position, so the next call's direction starts from there. When the simulator is constrained, a
 * scaled penalty vector is added to that gradient each time it is read.
 */
using System;
using System.Linq;

namespace i2.NuGraph.Layout.Algorithms.ForceDirected.Forces {
	/// <summary>
	/// Abstract base class for a first-order optimization procedure. Subclasses are provided that implement
	/// the steepest descent and conjugate gradient optimization procedures. This class implements the line
	/// search procedure employed by these first-order gradient algorithms.
	/// </summary>
	public abstract class FirstOrderOptimizationProcedure : ForceDirectedSolver {
		protected Double[][] mNegativeGradient;
		protected Double[][] mDescentDirection;

		protected Double[][] mPenaltyVector;
		protected Double mPenaltyFactor;

		/// <summary>
		/// Largest cosine between the new negative gradient and the descent direction that the line
		/// search accepts; it comes from the accuracy argument.
		/// </summary>
		protected Double mMaxCos;

		/// <summary>
		/// Kept across calls, so each line search starts from the step size the previous one ended
		/// on.
		/// </summary>
		private Double mStepSize;
		/// <summary>
		/// How far the items have already moved along the current direction; Step moves them only
		/// by the difference.
		/// </summary>
		private Double mPreviousStepSize;

		private Int32 mMaxIterations;

		protected IterationMonitor mIterationMonitor;


		protected FirstOrderOptimizationProcedure(ForceSimulator fsim,
										 Double accuracy,
										 Int32 maxIterations)
			: base(fsim) {
			this.mNegativeGradient = null;
			this.mDescentDirection = null;

			this.mPenaltyVector = null;
			this.mPenaltyFactor = 0.0;

			this.mMaxCos = accuracy;

			this.mStepSize = 0.1;
			this.mPreviousStepSize = 0;

			this.mMaxIterations = maxIterations;

			this.mIterationMonitor = null;
		}

		protected abstract void ComputeDescentDirection();

		public override Boolean ImproveSolution() {
			ForceSimulator.UpdatePreviousLocation();
			Int32 n = ItemCount;
			Int32 m = Dimensions;
			// The buffers, the first gradient and the monitor are created only on the first call
			// or when the item count changes; later calls reuse the gradient left by the previous
			// line search.
			if ( mNegativeGradient == null || mNegativeGradient.GetLength(0) != n ) {
				mNegativeGradient = ForceUtilities.CreateDoubleMatrix(n,m);
				mPenaltyVector = ForceUtilities.CreateDoubleMatrix(n,m);

				GetNegativeGradient();

				Double noise = L2Norm(mNegativeGradient);
				mIterationMonitor = new IterationMonitor(ForceSimulator,mMaxIterations,noise);
			}

			ComputeDescentDirection();

			Double stepSize = LineSearch();


			mIterationMonitor.NextIteration(stepSize);

			Converged = mIterationMonitor.CheckConvergence();

			return Converged;
		}

		#region internal methods for computing specific information

		private void GetNegativeGradient() {
			ForceSimulator.GetNegativeGradient(mNegativeGradient);

			if ( ForceSimulator.Constrained ) {
				GetPenaltyVector();
				// This runs before the loop below, so the factor is computed from the raw gradient
				// with no penalty added yet.
				ComputePenaltyFactor();

				Int32 n = ItemCount;
				Int32 m = Dimensions;
				for ( Int32 j = 0 ; j < n ; ++j ) {
					for ( Int32 i = 0 ; i < m ; ++i ) {
						mNegativeGradient[j][i] += mPenaltyFactor * mPenaltyVector[j][i];
					}
				}
			}
		}

		private void ComputePenaltyFactor() {
			Double gradientNorm = L2Norm(mNegativeGradient);
			Double penaltyNorm = L2Norm(mPenaltyVector);

			// both vectors shouldn't be zero vectors...
			if ( penaltyNorm == 0.0 ) {
				mPenaltyFactor = 0.0;
				return;
			}
			if ( gradientNorm == 0.0 ) {
				mPenaltyFactor = 1.0;
				return;
			}

			Double cos = DotProduct(mNegativeGradient,mPenaltyVector) / ( gradientNorm * penaltyNorm );
			// The factor grows as the penalty points against the gradient, and it scales the
			// penalty up to the gradient's length. With cos -0.5, gradient norm 4 and penalty norm
			// 2 the factor is about 0.5 × 2 = 1; with cos 0 or above it shrinks to 1e-08 times the
			// length ratio.
			mPenaltyFactor = Math.Max(1e-08,
				1e-08 - cos) * Math.Max(1.0,gradientNorm / penaltyNorm);
		}

		private void GetPenaltyVector() {
			ForceSimulator.GetPenaltyVector(mPenaltyVector);
		}

		#endregion

		#region line search procedure

		protected Double LineSearch() {
			mPreviousStepSize = 0.0;

			Int32 n = ItemCount;
			Double d = L2Norm(mDescentDirection);

			if ( d < .0001D )
				return 0;

			Double g = L2Norm(mNegativeGradient);
			Step();
			GetNegativeGradient();
			Double ng = L2Norm(mNegativeGradient);
			Double prod = d * ng;
			Double cosangle = DotProduct(mNegativeGradient,mDescentDirection) / prod;
			Double low = 0.0;
			Double high = Double.MaxValue;
			// Brackets the step size. A negative cosine means the step overshot, so it becomes the
			// upper bound and the step moves halfway toward the lower bound. Too large a cosine
			// means the step fell short, so it doubles until an upper bound exists and then
			// bisects. From 0.1, a short step goes to 0.2, and an overshoot there gives 0.15.
			while ( ( cosangle < 0 || cosangle > mMaxCos ) && high - low > 1e-08 ) {
				if ( cosangle < 0 ) {
					high = mStepSize;
					mStepSize = ( low + high ) / 2;
				} else if ( high < Double.MaxValue ) {
					low = mStepSize;
					mStepSize = ( low + high ) / 2;
				} else {
					low = mStepSize;
					mStepSize *= 2.0;
				}

				Step();
				GetNegativeGradient();

				ng = L2Norm(mNegativeGradient);
				prod = d * ng;
				cosangle = DotProduct(mNegativeGradient,mDescentDirection) / prod;
			}

			return L2Norm(mNegativeGradient);
		}

		private void Step() {
			Double stepDiff = mStepSize - mPreviousStepSize;
			ForceSimulator.UpdateLocation(stepDiff,mDescentDirection);
			mPreviousStepSize = mStepSize;
		}

		#endregion

		#region minor methods

		protected Double DotProduct(Double[][] u,Double[][] v) {
			Int32 n = ItemCount;
			Int32 m = Dimensions;
			Double dot = 0;
			for ( Int32 j = 0 ; j < n ; ++j ) {
				for ( Int32 i = 0 ; i < m ; ++i ) {
					dot += u[j][i] * v[j][i];
				}
			}
			return dot;
		}

		protected Double L2Norm(Double[][] vect) {
			return Math.Sqrt(DotProduct(vect,vect));
		}

		protected Double LInfinityNorm(Double[][] vect) {
			Int32 n = ItemCount;
			Int32 m = Dimensions;
			Double inf = 0;
			for ( Int32 j = 0 ; j < n ; ++j ) {
				for ( Int32 i = 0 ; i < m ; ++i ) {
					inf = Math.Max(inf,Math.Abs(vect[j][i]));
				}
			}
			return inf;
		}

		#endregion
	}

}
