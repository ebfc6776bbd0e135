using System;

namespace i2.NuGraph.Layout.Algorithms.ForceDirected.Forces {
    /// <summary>
    /// Adds a uniform random push in [-range, range) to each axis. The default seed is fixed, so
    /// runs repeat unless a generator is passed in.
    /// </summary>
    public class RandomForce : Force {
        /// <summary>
        /// The random number generator of this force.
        /// </summary>
        private System.Random mRandom;

        /// <summary>
        /// The default maximum range allowed for random number.
        /// </summary>
        public static double DEFAULT_COORDINATE_RANGE = 10;

        /// <summary>
        /// The dimensions used in the layout.
        /// </summary>
        private int mDimensions;

        /// <summary>
        /// The force simulator controling this force.
        /// </summary>
        private ForceSimulator mForceSimulator;

        /// <summary>
        /// The maximum range allowed for random number.
        /// </summary>
        private double mCoordinateRange;

        public double CcoordinateRange {
            get {
                return mCoordinateRange;
            }
        }

        /// <summary>
        /// Constructor that uses the default coordinate range.
        /// </summary>
        /// <param name="fsim">the force simulator for this force</param>
        public RandomForce(ForceSimulator fsim)
            : this(fsim, DEFAULT_COORDINATE_RANGE) {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="coordinateRange">the maximum range of random number</param>
        /// <param name="fsim">the force simulator to which this force is to belong</param>
        public RandomForce(ForceSimulator fsim, double coordinateRange)
            : this(fsim, coordinateRange, new Random(12345678)) {
        }


        /// <summary>
        /// Constructor that sets the random generator.
        /// </summary>
        /// <param name="fsim">the force simulator for this force</param>
        /// <param name="rand">the random generator to use</param>
        public RandomForce(ForceSimulator fsim, double coordinateRange, Random rand) {

            mForceSimulator = fsim;
            mDimensions = fsim.Dimensions;
            mCoordinateRange = coordinateRange;

            mRandom = rand;
        }

        /// <summary>
        /// Adds a random force within the coordinate range to the item.
        /// </summary>
        /// <param name="item">the item whose force is to be calculated</param>
        public override void GetForce(ForceItem item) {
            for (int i = 0; i < mDimensions; ++i) {
                // NextDouble is in [0,1), so 2x-1 lies in [-1,1) before scaling.
                item.Force[i] += mCoordinateRange * (2 * mRandom.NextDouble() - 1);
            }
        }
    }

  
    /// <summary>
    /// Descibes a constraint which can be applied during the <see cref="ForceSimulator"/> iteration step.
    /// </summary>
    public abstract class Constraint {
        private ForceSimulator mForceSimulator;

        public ForceSimulator ForceSimulator {
            get {
                return mForceSimulator;
            }
        }

        protected Constraint(ForceSimulator forceSimulator) {
            mForceSimulator = forceSimulator;
        }

        /// <summary>
        /// Applies the constraint.
        /// </summary>
        /// <param name="penalty">the computed forces that will be used to move nodes</param>
        public abstract void Apply(double[][] penalty);
    }

    /// <summary>
    /// A constraint which forces the items to project into a certain dimension layout hyperspace.
    /// </summary>
    public class ProjectionConstraint : Constraint {
        private int mDimensions;

        public int Dimensions {
            get {
                return mDimensions;
            }
        }

        public ProjectionConstraint(ForceSimulator forceSimulator, int dimensions)
            : base(forceSimulator) {
            mDimensions = dimensions;
        }

        /// <summary>
        /// Applies a constraint which forces the nodes to project into a certain dimension layout hyperspace.
        /// </summary>
        /// <param name="penalty">the force to apply to the contraint</param>
        public override void Apply(double[][] penalty) {
            int nodeCount = this.ForceSimulator.ItemCount;
            for (int i = 0; i < nodeCount; i++) {
                ForceItem item = this.ForceSimulator.Items[i];
                // Axes from mDimensions upward get a pull back toward 0 equal to the negated
                // coordinate, flattening the layout into the first mDimensions axes. The penalty
                // rows are indexed in the same order as Items.
                for (int j = mDimensions; j < this.ForceSimulator.Dimensions; j++) {
                    penalty[i][j] += -item.Location[j];
                }
            }
        }
    }
}
