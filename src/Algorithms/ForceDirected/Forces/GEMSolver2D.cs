using i2.NuGraph.Layout.Algorithms.ForceDirected;
using System;

namespace i2.NuGraph.Layout.Algorithms.ForceDirected.Forces
{
    /// <summary>
    /// An implementation of the 2D Graph EMbedder (GEM) algorithm based on Frick, Ludwig and
    /// Mehldau's 1994 paper, "A Fast Adaptive Layout Algorithm for Undirected Graphs." This
    /// implementation is optimized for 2D scenarios.
    /// </summary>
    public class GEMSolver2D : ForceDirectedSolver
    {
        /// <summary>Value for PI.</summary>
        private const double PI = Math.PI;
        /// <summary>Value for twice PI.</summary>
        private const double TWO_PI = 2.0 * PI;

        /// <summary>Target edge length for layout.</summary>
        private double mTargetLength;
        /// <summary>Target edge length for layout, squared.</summary>
        private double mTargetLengthSquared;
        /// <summary>The initial "temperature" of the layout process, proportional
        /// to the distance any item moves.</summary>
        private double mInitialTemperature;
        /// <summary>The minimum "temperature" the layout can reach.</summary>
        private double mMinTemperature;
        /// <summary>The maximum "temperature" the layout can reach.</summary>
        private double mMaxTemperature;
        /// <summary>The computed temperature for the current iteration.</summary>
        private double mCurrentTemperature;

        /// <summary>The minimum number of iterations to run.</summary>
        private int mMinIterations;
        /// <summary>The maximum number of iterations to run.</summary>
        private int mMaxIterations;
        /// <summary>The current iteration count.</summary>
        private int mIterationCount;
        /// <summary>A critical value used by the algorithm for velocity update.</summary>
        private readonly double CRITICAL_VALUE = Math.Cos(0.39269908175);

        /// <summary>
        /// Create a new GEMSolver2D instance.
        /// </summary>
        /// <param name="fsim">the ForceSimulator instance with which this solver will run</param>
        public GEMSolver2D(ForceSimulator fsim) : base(fsim)
        {
            // Only exactly two dimensions are accepted, since every vector here is indexed 0 and
            // 1.
            if (fsim.Dimensions != 2)
            {
                throw new InvalidOperationException("Dimensionality too high for GEM2D solver");
            }

            mTargetLength = fsim.TargetLength;
            mTargetLengthSquared = mTargetLength * mTargetLength;
            mMinIterations = 10;
            mMaxIterations = 175;
            mIterationCount = 0;

            // These are all scaled by the target length. A target of 50 gives a floor of 1, a cap
            // of 150 and a starting step of 5.
            mMinTemperature = 0.02 * mTargetLength;
            mMaxTemperature = 3.0 * mTargetLength;
            mInitialTemperature = 0.1 * mTargetLength;
            mCurrentTemperature = 0;

            // initialize locations, displacing free items slightly at random
            foreach (ForceItem item in ForceSimulator.Items)
            {
                for (int d = 0; d < 2; ++d)
                {
                    // Layout restarts from the initial positions, with previous equal to current
                    // and no carried force or impulse.
                    item.Location[d] = item.PreviousLocation[d] = item.InitialLocation[d];
                    item.Impulse[d] = 0.0;
                    item.Force[d] = 0.0;
                }
                // Fixed items start at zero temperature. Free items start at the initial
                // temperature and get a small random offset.
                item.Temperature = 0.0;
                if (!item.Fixed)
                {
                    item.Temperature = mInitialTemperature;
                    item.Location[0] += ForceSimulator.RandomDisplacement(1.0);
                    item.Location[1] += ForceSimulator.RandomDisplacement(1.0);
                }
            }
        }

        /// <summary>
        /// Improves the graph layout solution by running an iteration. After the process has
        /// completed, returns true if the solution has converged to a stable state.
        /// </summary>
        /// <returns>true if the solution has found a converged layout position, false otherwise</returns>
        public override bool ImproveSolution()
        {
            // Step 1: compute edge forces
            ForceSimulator.Accumulate();

            // Step 2: move the nodes & compute errors
            UpdateVertices();

            // Step 3: compute current temperature
            mCurrentTemperature = ComputeTemperature();

            // Step 4: check if we've converged
            Converged = false;

            // On to the next iteration
            mIterationCount++;
            // Convergence is never reported before mMinIterations. After that it ends when the
            // hottest item has cooled to the floor, or when the iteration cap is reached.
            if (mIterationCount >= mMinIterations)
            {
                Converged = (mCurrentTemperature <= mMinTemperature ||
                    mIterationCount >= mMaxIterations);
            }
            return Converged;
        }

        private void UpdateVertices()
        {
            foreach (ForceItem item in ForceSimulator.Items)
            {
                UpdateVertex(item);
            }
            // The cap is recomputed after every move pass. It is the larger of 3 × target length
            // and 2% of the layout's bounding-box diagonal. For example, a target of 10 gives 30,
            // but an extent of 2000 gives 40, so the cap becomes 40.
            double extent = ComputeExtent();
            double t1 = 3.0 * mTargetLength;
            double t2 = 0.02 * extent;
            if (t1 > t2)
            {
                mMaxTemperature = t1;
            }
            else
            {
                mMaxTemperature = t2;
            }
        }

        private void UpdateVertex(ForceItem item)
        {
            // Fixed items have their temperature, impulse and force zeroed on every pass. They
            // never move, and their zero temperature cannot hold up convergence.
            if (item.Fixed)
            {
                item.Temperature = 0.0;
                for (int i = 0; i < 2; i++)
                {
                    item.Impulse[i] = 0.0;
                    item.Force[i] = 0.0;
                }
                return;
            }

            double[] uvec = new double[2];
            double force = ForceUtilities.VecUnit(item.Force, uvec);
            // Impulse holds the unit direction of this item's previous step (set below), so beat
            // is the cosine between the last and the new direction, in [-1, 1]. It is 0 on the
            // first pass because impulses start at zero.
            double beat = ForceUtilities.VecDot(item.Impulse, uvec);

            if (force < 1.0E-10)
            {
                // With no usable force there is no direction to follow, so the step only cools.
                item.Temperature = 0.5 * item.Temperature;
                if (item.Temperature < mMinTemperature)
                {
                    item.Temperature = mMinTemperature;
                }
            }
            else if (beat > CRITICAL_VALUE)
            {
                // The item keeps heading the same way, so its step grows by 20%, but never past
                // mMaxTemperature.
                item.Temperature = 1.2 * item.Temperature;
                if (item.Temperature > mMaxTemperature)
                {
                    item.Temperature = mMaxTemperature;
                }
            }
            else if (beat < -CRITICAL_VALUE)
            {
                // The item is reversing direction, so it is oscillating. Halving the step damps
                // the swing.
                item.Temperature = 0.5 * item.Temperature;
                if (item.Temperature < mMinTemperature)
                {
                    item.Temperature = mMinTemperature;
                }
            }
            else
            {
                // The turn is sideways, which suggests rotation, so the step shrinks gently.
                // mMinTemperature is the floor in every shrinking branch.
                item.Temperature = 0.9 * item.Temperature;
                if (item.Temperature < mMinTemperature)
                {
                    item.Temperature = mMinTemperature;
                }
            }
            for (int d = 0; d < 2; ++d)
            {
                // uvec is a unit vector, so the item moves exactly Temperature units along its
                // force.
                item.Location[d] += item.Temperature * uvec[d];
                item.Impulse[d] = uvec[d];
            }
        }

        // returns the bounding box size of the item locations
        private double ComputeExtent()
        {
            // With no items every bound stays 0, so the extent is 0 and the 3 × target length cap
            // applies.
            double minX = 0.0, minY = 0.0;
            double maxX = 0.0, maxY = 0.0;
            bool first = true;
            double x, y;
            foreach (ForceItem item in ForceSimulator.Items)
            {
                x = item.Location[0];
                y = item.Location[1];
                if (first)
                {
                    minX = maxX = x;
                    minY = maxY = y;
                    first = false;
                }
                else
                {
                    minX = (x < minX) ? x : minX;
                    maxX = (x > maxX) ? x : maxX;
                    minY = (y < minY) ? y : minY;
                    maxY = (y > maxY) ? y : maxY;
                }
            }
            double diffX = maxX - minX;
            double diffY = maxY - minY;
            double bboxDiag = Math.Sqrt(ForceUtilities.Square(diffX) + ForceUtilities.Square(diffY));
            return bboxDiag;
        }

        private double ComputeTemperature()
        {
            double temp = 0.0;
            foreach (ForceItem item in ForceSimulator.Items)
            {
                // This is the maximum over all items, so a single hot item keeps the layout
                // running. With no items the result is 0.
                temp = Math.Max(temp, item.Temperature);
            }
            return temp;
        }

    }
}
