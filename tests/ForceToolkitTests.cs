using System;
using System.Linq;
using i2.NuGraph.Layout.Algorithms.ForceDirected.Forces;
using Xunit;

namespace i2.NuGraph.Layout.Tests {
	public class ForceToolkitTests {
		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void SolversBringAPathOfSpringsToRest(bool conjugateGradients) {
			var sim = new ForceSimulator(80);
			// Four items start 10 apart on a zigzag, well inside the spring rest length of 80, so
			// the springs must push them outward.
			ForceItem[] items = Enumerable.Range(0,4).Select(i => sim.CreateItem(new double[] { 10 * i,5 * ( i % 2 ) },new double[] { 40,20 },false)).ToArray();
			// An inverse-distance push from every other item (or cell of them).
			sim.AddForce(new NBodyForce2D(sim,(item,cell) => {
				double dx = item.Location[0] - cell.com[0], dy = item.Location[1] - cell.com[1];
				double d2 = dx * dx + dy * dy;
				item.Force[0] += 1000 * cell.mass * dx / d2;
				item.Force[1] += 1000 * cell.mass * dy / d2;
			}));
			for ( int i = 0 ; i < 3 ; i++ )
				sim.AddSpring(new StandardSpring(items[i],items[i + 1],1,80));
			ForceDirectedSolver solver = conjugateGradients ? (ForceDirectedSolver)new ConjugateGradientsSolver(sim,100) : new SteepestDescentSolver(sim,100);
			int iterations = 0;
			while ( !solver.Converged ) {
				solver.ImproveSolution();
				iterations++;
			}
			// For both methods the loop ends exactly at the limit of 100 given to the solver.
			Assert.Equal(100,iterations);
			double[][] gradient = Enumerable.Range(0,4).Select(i => new double[2]).ToArray();
			sim.GetNegativeGradient(gradient);
			// At rest the net force on every coordinate is within 0.01 of zero.
			Assert.All(gradient.SelectMany(f => f),f => Assert.InRange(f,-0.01,0.01));
			// The push stretches each spring a little past its rest length.
			for ( int i = 0 ; i < 3 ; i++ )
				Assert.InRange(ForceUtilities.VecDist(items[i].Location,items[i + 1].Location),80,110);
		}

		[Fact]
		public void FixedItemsStayWhereTheyAre() {
			var sim = new ForceSimulator(80);
			// The last argument pins a in place.
			ForceItem a = sim.CreateItem(new double[] { 0,0 },new double[] { 0,0 },true);
			ForceItem b = sim.CreateItem(new double[] { 10,0 },new double[] { 0,0 },false);
			sim.AddSpring(new StandardSpring(a,b,1,80));
			var solver = new ConjugateGradientsSolver(sim);
			while ( !solver.Converged )
				solver.ImproveSolution();
			Assert.Equal(new double[] { 0,0 },a.Location);
			// With no repulsive force, b settles at the spring rest length, 80 from a.
			Assert.InRange(b.Location[0],79.9,80.1);
		}
	}
}
