namespace i2.NuGraph.Layout.Algorithms.ForceDirected.Forces
{
	/// <summary>
	/// Force simulator implementation of a simple gravity model. Pulls each item toward the
	/// center of mass of a Barnes-Hut simulator cell.
	/// </summary>
	public class   NewtonianGravity {
	    double     mGravConstant;
		public double     GravConstant {get {return mGravConstant; }}

		/// <summary>
		/// Create a new NewtonianGravity force simulator with the default constant
		/// </summary>
		public     NewtonianGravity() : this (-1) {}

		/// <summary>
		/// Create a new NewtonianGravity force simulator with the given constant
		/// </summary>
		/// <param name="gravConstant"> the gravitational constant to use </param>
		public     NewtonianGravity (double gravConstant)    {  mGravConstant = gravConstant;  }

		/// <summary>
		/// Compute the force between a given force item and Barnes-Hut simulator
		/// cell, modifying the item's force accumulator based on the result.
		/// </summary>
		/// <param name="item"> the ForceItem to compute forces on </param>
		/// <param name="cell"> the BHTree.Cell potentially exerting force on the item </param>
		public void    GetInteraction(ForceItem item, NBodyForce.Cell cell)    {
			var dist                    = ForceUtilities.VecDist (cell.com, item.Location);
			// Dividing by dist cubed and then multiplying by diff, whose length is dist, gives a
			// force of size G * m1 * m2 / dist². diff points toward the cell, so the default
			// negative constant pushes the item away from it.
			var coeff                   = mGravConstant * item.Mass * cell.mass / (dist * dist * dist);

			// Each dimension is accumulated into the existing force, never overwriting it.
			for (var i = 0;  i < item.Dimensions;  ++i)  {
				var diff                = cell.com[i] - item.Location[i];
				item.Force[i]          += coeff*diff;
			}
	    }
	}
}
