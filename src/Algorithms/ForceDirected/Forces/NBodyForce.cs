namespace i2.NuGraph.Layout.Algorithms.ForceDirected.Forces
{
	/// <summary>
	/// Names the cell of an n-dimensional Barnes-Hut tree, on which item-cell interactions work.
	/// </summary>
	public class NBodyForce
	{
		/// <summary>
		/// A cell of the tree: the centre of mass, extent and mass of the items in it.
		/// </summary>
		public class Cell
		{
			/// <summary>The centre of mass, one entry per dimension.</summary>
			public double[] com;
			/// <summary>The extent of the cell, one entry per dimension.</summary>
			public double[] size;
			/// <summary>The total mass of the items in the cell.</summary>
			public double mass;
		}
	}
}
