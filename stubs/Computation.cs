// Replacement for the missing graph library, written from its callers: computations and their services.
using i2.NuGraph.Algorithms.Services;
using i2.NuGraph.Concepts;

namespace i2.NuGraph {
	/// <summary>
	/// Something that can host a computation; a hosted computation shares the host's services.
	/// </summary>
	public interface IComputationComponent {
		/// <summary>The services this component and the computations it hosts use.</summary>
		IAlgorithmServices Services { get; }
	}
}

namespace i2.NuGraph.Algorithms.Services {
	/// <summary>
	/// Tells a running computation that a stop was asked for.
	/// </summary>
	public interface ICancelManager {
		/// <summary>True once Abort has been called on the computation or its host.</summary>
		bool IsCanceling { get; }
	}

	/// <summary>
	/// The services a computation reaches through its Services property.
	/// </summary>
	public interface IAlgorithmServices {
		/// <summary>The cancel manager; never null.</summary>
		ICancelManager CancelManager { get; }
	}

	internal sealed class AlgorithmServices : IAlgorithmServices,ICancelManager {
		// Written by Abort on any thread, read on the computing one.
		private volatile bool mCanceling;

		public ICancelManager CancelManager { get { return this; } }

		public bool IsCanceling { get { return mCanceling; } set { mCanceling = value; } }
	}
}

namespace i2.NuGraph.Algorithms {
	/// <summary>
	/// A computation that runs with Compute and can be stopped with Abort.
	/// </summary>
	public interface IComputation {
		/// <summary>Run the computation on the calling thread.</summary>
		void Compute();
		/// <summary>Ask the running computation to stop.</summary>
		void Abort();
	}

	/// <summary>
	/// A computation over a graph.
	/// </summary>
	public interface IAlgorithm<TGraph,TVertex,TEdge> : IComputation where TEdge : IEdge<TVertex> {
		/// <summary>The graph the algorithm works on.</summary>
		TGraph VisitedGraph { get; }
	}

	/// <summary>
	/// Base of computations: Compute runs InternalCompute synchronously; a computation without a
	/// host has its own services, a hosted one shares its host's, so aborting the host stops it.
	/// </summary>
	public abstract class ComputationBase : IComputation,IComputationComponent {
		private readonly IComputationComponent mHost;
		private readonly AlgorithmServices mServices;

		/// <summary>Create a computation; host may be null.</summary>
		protected ComputationBase(IComputationComponent host) {
			mHost = host;
			if ( host == null )
				mServices = new AlgorithmServices();
		}

		/// <summary>Own services, or the host's when there is a host.</summary>
		public IAlgorithmServices Services { get { return mHost == null ? mServices : mHost.Services; } }

		/// <summary>Run the computation; without a host, an earlier Abort is forgotten first.</summary>
		public void Compute() {
			if ( mHost == null )
				mServices.IsCanceling = false;
			InternalCompute();
		}

		/// <summary>Ask the computation, and every computation sharing its services, to stop.</summary>
		public void Abort() {
			((AlgorithmServices)Services.CancelManager).IsCanceling = true;
		}

		/// <summary>The computation itself.</summary>
		protected abstract void InternalCompute();
	}
}
