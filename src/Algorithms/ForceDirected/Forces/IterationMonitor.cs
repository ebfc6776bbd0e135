/*
 * Records convergence statistics for a force simulation. Each NextIteration call advances the
 * counter, then appends a scaled residual and a scaled total node displacement to their lists.
 * Each of those values also gets a trailing average over its last ten or fewer values. Scaling
 * divides by the simulator's item count and target length, multiplies by 100 and caps the result
 * at 10. CheckConvergence looks only at the iteration counter, so the recorded statistics never
 * stop the run.
 */
using System;

namespace i2.NuGraph.Layout.Algorithms.ForceDirected.Forces {
  
    /// <summary>
    /// Handles a single iteration of the <see cref="ForceSimulator"/>, and the calculation of convergence statistics.
    /// </summary>
    public sealed class IterationMonitor {
        private ForceSimulator mForceSimulator;
        private int mSmoothCount;
        private int mMaxIterations;
        private int mIterationCount;
        private double mInitialResidual;
        private System.Collections.Generic.List<double> mResidualArray;
        private System.Collections.Generic.List<double> mSmoothedResiduals;
        private System.Collections.Generic.List<double> mDisplacementArray;
        private System.Collections.Generic.List<double> mSmoothedDisplacements;

        public ForceSimulator ForceSimulator {
            get { return mForceSimulator; }
        }

        public int MaxIterations {
            get { return mMaxIterations; }
        }

        public int IterationCount {
            get { return mIterationCount; }
        }

        public double InitialResidual {
            get { return mInitialResidual; }
        }

        public System.Collections.Generic.List<double> Residuals {
            get { return mResidualArray; }
        }

        public System.Collections.Generic.List<double> SmoothedResiduals {
            get { return mSmoothedResiduals; }
        }

        public System.Collections.Generic.List<double> Displacements {
            get { return mDisplacementArray; }
        }

        public System.Collections.Generic.List<double> SmoothedDisplacements {
            get { return mSmoothedDisplacements; }
        }

        public IterationMonitor(ForceSimulator fsim, int maxIterations, double initialResidual) {
            mForceSimulator = fsim;
            // Window size for the moving averages in AddResidual and AddDisplacement.
            mSmoothCount = 10;
            mMaxIterations = maxIterations;
            mIterationCount = 0;
            mInitialResidual = initialResidual;
            // Capacity is only a presize; the lists still grow if NextIteration is called more
            // than maxIterations times.
            mResidualArray = new System.Collections.Generic.List<double>(maxIterations);
            mSmoothedResiduals = new System.Collections.Generic.List<double>(maxIterations);
            mDisplacementArray = new System.Collections.Generic.List<double>(maxIterations);
            mSmoothedDisplacements = new System.Collections.Generic.List<double>(maxIterations);
        }
        /// <summary>
        /// Advances the iteration count and records the residual and displacement history.
        /// </summary>
        public void NextIteration(double residual) {
            // The counter rises before recording, so after n calls IterationCount is n and every
            // list holds n entries.
            mIterationCount++;
            AddResidual(residual);
            AddDisplacement();
        }

        private void AddResidual(double residual) {
            // Example: residual 50 over 10 items gives 5 per item; with target length 20 that is
            // 100 * 5 / 20 = 25, which the cap reduces to 10.
            double scaledResidual = residual / mForceSimulator.ItemCount;        //note that the residual is scaled here
            double targetLength = mForceSimulator.TargetLength;
            scaledResidual = Math.Min(100 * (scaledResidual / targetLength), 10);
            mResidualArray.Add(scaledResidual);

            int arrayCount = mResidualArray.Count;
            // The window covers the last mSmoothCount entries, or all of them early on: with 3
            // entries start is 0; with 15 entries start is 5 and entries 5 to 14 are averaged.
            int start = Math.Max(0, arrayCount - mSmoothCount);
            double sum = 0;
            for (int i = start; i < arrayCount; i++) {
                sum += mResidualArray[i];
            }
            // The divisor is at least 1 because an entry was just added.
            double smoothedResidual = sum / (arrayCount - start);
            mSmoothedResiduals.Add(smoothedResidual);
        }

        private void AddDisplacement() {
            // Uses the same per-item and target-length scaling as AddResidual, so the two series
            // share a 0 to 10 range.
            double totalDisplacement = CalculateTotalDisplacement();
            double scaledDisplacement = totalDisplacement / mForceSimulator.ItemCount;     //now the displacement is scaled
            double targetLength = mForceSimulator.TargetLength;
            scaledDisplacement = Math.Min(100 * (scaledDisplacement / targetLength), 10);
            mDisplacementArray.Add(scaledDisplacement);

            int arrayCount = mDisplacementArray.Count;
            int start = Math.Max(0, arrayCount - mSmoothCount);
            double sum = 0;
            for (int i = start; i < arrayCount; i++) {
                sum += mDisplacementArray[i];
            }
            double smoothedDisplacement = sum / (arrayCount - start);
            mSmoothedDisplacements.Add(smoothedDisplacement);
        }

        /// <summary>
        /// Sums VecDist between each item's PreviousLocation and Location, so the value reflects
        /// whatever step those two arrays currently describe.
        /// </summary>
        private double CalculateTotalDisplacement() {
            double totalDisplacement = 0;
            foreach (ForceItem item in mForceSimulator.Items) {
                double[] previousLocation = item.PreviousLocation;
                double[] currentLocation = item.Location;
                double displacement = ForceUtilities.VecDist(previousLocation, currentLocation);
                totalDisplacement += displacement;
            }
            return totalDisplacement;
        }

        public bool CheckConvergence() {
            // Only the iteration limit decides this; residuals and displacements play no part.
            return mIterationCount >= mMaxIterations;  
        }
    }
}
