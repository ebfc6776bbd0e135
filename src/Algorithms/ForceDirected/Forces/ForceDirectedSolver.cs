using System;

namespace i2.NuGraph.Layout.Algorithms.ForceDirected.Forces {
	/// <summary>
	/// Abstract base class for a ForceDirectedSolver class.
	/// </summary>
	public abstract class ForceDirectedSolver {

		/// <summary>
		/// Holds the current positions and forces that a solver reads and moves.
		/// </summary>
		private ForceSimulator mForceSimulator;
		private Boolean mConverged;

		protected ForceDirectedSolver(ForceSimulator fsim) {
			mForceSimulator = fsim;
			mConverged = false;
		}

		/// <summary>
		/// The force set used to compute forces used during the iteration process.
		/// </summary>
		public ForceSimulator ForceSimulator {
			get { return mForceSimulator; }
		}

		/// <summary>
		/// Indicates if the force simulator has converged to a solution.
		/// </summary>
		public Boolean Converged {
			get { return mConverged; }
			// Only subclasses set this, once per ImproveSolution call.
			protected set { mConverged = value; }
		}

		/// <summary>
		/// Called by subclasses to retrieve the number of force objects being managed by the ForceSimulator.
		/// </summary>
		protected Int32 ItemCount {
			get { return mForceSimulator.ItemCount; }
		}

		/// <summary>
		/// Called by subclasses to retrieve the number of dimensions of the objects being managed by the
		/// ForceSimulator.
		/// </summary>
		protected Int32 Dimensions {
			get { return mForceSimulator.Dimensions; }
		}

		/// <summary>
		/// Improve the layout to the next state in the optimization procedure.
		/// Returns true if the layout is estimated to be converged.
		/// </summary>
		public abstract Boolean ImproveSolution();
	}

}
