namespace i2.NuGraph.Layout.Algorithms.ForceDirected.Forces
{
	/// <summary>
	/// Defines a template for a spring force that pulls two <see cref="ForceItem"/>s
	/// together in order to leap iteratively towards a configuration where the sum of all
	/// pushing spring forces are in equilibrium.
	/// </summary>
	/// <remarks>
	///   <para>
	///   Modified version of the Prefuse Spring class.  Accessors
	///   removed in this version since ForceDirected handles that
	///   too.  The internal members relied upon return a Spring has
	///   been coupled tightly with it for performance considerations.
	///   </para>
	/// </remarks>
	public abstract class Spring
	{
		private ForceItem item1;
		private ForceItem item2;

		/// <summary>
		/// Abstract method gets the spring force that forces this spring's force items together.
		/// </summary>
		public abstract void GetForce();

		/// <summary>
		/// Gets the first force item.
		/// </summary>
		public ForceItem Item1
		{
			get
			{
				return this.item1;
			}
		}

		/// <summary>
		/// Gets the second force item.
		/// </summary>
		public ForceItem Item2
		{
			get
			{
				return this.item2;
			}
		}

		/// <summary>
		/// Builder for a Spring that has pulled or pushed two <see cref="ForceItem"/>s together.
		/// Builder is protected in keeping with the <see cref="ForceItem"/> and
		/// <see cref="Force"/> conventions.
		/// </summary>
		/// <param name="item1">The first force item.</param>
		/// <param name="item2">The second force item.</param>
		protected Spring( ForceItem item1, ForceItem item2 )
		{
			// Items are stored by reference, so the spring reads live locations as the simulator
			// moves them.
			this.item1 = item1;
			this.item2 = item2;
		}
	}	// END: Spring
}	// END: namespace
