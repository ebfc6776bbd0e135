namespace i2.NuGraph.Layout.Algorithms.ForceDirected.Forces
{
	/// <summary>
	/// Defines a template for a force that acts on each <see cref="ForceItem"/> of a
	/// <see cref="ForceSimulator"/>, which polls every force for every item in each pass.
	/// </summary>
	public abstract class Force
	{
		/// <summary>
		/// Prepares the force for a pass; called once before the force is polled for any item.
		/// Does nothing by default.
		/// </summary>
		public virtual void Init()
		{
		}

		/// <summary>
		/// Adds the force acting on the given item into its force accumulator.
		/// </summary>
		/// <param name="item">The force item to compute the force on.</param>
		public abstract void GetForce( ForceItem item );
	}	// END: Force
}	// END: namespace
