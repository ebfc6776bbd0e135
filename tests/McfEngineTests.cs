using System.IO;
using i2.NuGraph.Layout.Compatibility;
using Xunit;

namespace i2.NuGraph.Layout.Tests {
	public class McfEngineTests {
		// Suppliers 1 (3 units) and 2 (2 units), consumers 3 (2 units) and 4 (3 units).
		private static McfEngine Transport() {
			// Node and arc numbers start at 1.
			var mcf = new McfEngine(4,4);
			mcf.SetNodeSupply(1,3);
			mcf.SetNodeSupply(2,2);
			// A negative supply is a demand, and the supplies sum to zero.
			mcf.SetNodeSupply(3,-2);
			mcf.SetNodeSupply(4,-3);
			// The arguments are arc number, tail, head, lower bound, upper bound and cost.
			mcf.SetArc(1,1,3,0,5,1);
			mcf.SetArc(2,1,4,0,5,4);
			mcf.SetArc(3,2,3,0,5,2);
			mcf.SetArc(4,2,4,0,5,1);
			return mcf;
		}

		// Node 1 supplies node 2 through arcs 1 -> 2, each given as lower bound, upper bound, cost.
		private static McfEngine Between(int supply,params int[][] arcs) {
			var mcf = new McfEngine(2,arcs.Length);
			mcf.SetNodeSupply(1,supply);
			mcf.SetNodeSupply(2,-supply);
			for ( int k = 0; k < arcs.Length; k++ )
				mcf.SetArc(k + 1,1,2,arcs[k][0],arcs[k][1],arcs[k][2]);
			return mcf;
		}

		[Fact]
		public void RunFindsTheCheapestTransport() {
			McfEngine mcf = Transport();
			Assert.Equal(0,mcf.Run());
			// By hand: 1 sends 2 to 3 and 1 to 4, 2 sends 2 to 4: 2*1 + 1*4 + 2*1 = 8.
			Assert.Equal(new[] { 2,1,0,2 },new[] { mcf.GetArcFlow(1),mcf.GetArcFlow(2),mcf.GetArcFlow(3),mcf.GetArcFlow(4) });
			Assert.Equal(8L,mcf.MinCost);
			// Arcs strictly within their bounds have zero reduced cost.
			foreach ( int k in new[] { 1,2,4 } ) {
				int tail, head, lower, upper, cost;
				mcf.GetArc(k,out tail,out head,out lower,out upper,out cost);
				// Reduced cost is the cost plus the tail potential minus the head potential.
				Assert.Equal(0,cost + mcf.GetNodePotential(tail) - mcf.GetNodePotential(head));
			}
		}

		[Fact]
		public void RunReportsOneWhenTheSupplyCannotBeShipped() {
			McfEngine mcf = Between(3,new[] { 0,2,1 });
			// A capacity of 2 cannot carry the 3 units, so Run returns 1 and leaves flow and cost
			// at 0.
			Assert.Equal(1,mcf.Run());
			Assert.Equal(0,mcf.GetArcFlow(1));
			Assert.Equal(0L,mcf.MinCost);
		}

		[Fact]
		public void LowerBoundsForceFlowOntoDearArcs() {
			McfEngine mcf = Between(3,new[] { 0,5,1 },new[] { 2,5,5 });
			Assert.Equal(0,mcf.Run());
			// Arc 2's lower bound forces 2 units at cost 5 and the third unit takes the cheap arc:
			// 2*5 + 1*1 = 11.
			Assert.Equal(1,mcf.GetArcFlow(1));
			Assert.Equal(2,mcf.GetArcFlow(2));
			Assert.Equal(11L,mcf.MinCost);
		}

		[Fact]
		public void ParallelArcsAreKeptApart() {
			// The pair MDidimo sets per face corner: a free arc and one costing 1, each 0..1.
			McfEngine mcf = Between(2,new[] { 0,1,0 },new[] { 0,1,1 });
			Assert.Equal(0,mcf.Run());
			// Two units over two unit-capacity arcs means each carries one, at cost 0 + 1 = 1, so
			// parallel arcs are not merged.
			Assert.Equal(1,mcf.GetArcFlow(1));
			Assert.Equal(1,mcf.GetArcFlow(2));
			Assert.Equal(1L,mcf.MinCost);
		}

		[Fact]
		public void DumpMcfToSgfWritesProblemAndSolution() {
			McfEngine mcf = Transport();
			mcf.Run();
			string path = Path.GetTempFileName();
			mcf.DumpMcfToSgf(path);
			string[] lines = File.ReadAllLines(path);
			File.Delete(path);
			Assert.Equal("*sgf",lines[0]);
			Assert.Contains("VertexCount,Integer,4,sgf",lines);
			// Node lines read number, supply, potential.
			Assert.Contains("n1,3," + mcf.GetNodePotential(1),lines);
			// Arc lines read number, tail, head, lower, upper, cost, flow, and arc 2 carries 1.
			Assert.Contains("a2,n1,n4,0,5,4,1",lines);
			Assert.Equal("a4,n2,n4,0,5,1,2",lines[lines.Length - 1]);
		}

		[Fact]
		public void DumpDimacsMcfWritesTheProblemLines() {
			var mcf = new McfEngine(3,1);
			mcf.SetNodeSupply(1,2);
			mcf.SetNodeSupply(3,-2);
			mcf.SetArc(1,1,3,0,4,7);
			string path = Path.GetTempFileName();
			mcf.DumpDimacsMcf(path,"three nodes");
			string[] lines = File.ReadAllLines(path);
			File.Delete(path);
			Assert.Equal("c three nodes",lines[2]);
			Assert.Contains("p min 3 1",lines);
			// Node 2 has zero supply and gets no n line.
			Assert.Equal(new[] { "n 1 2","n 3 -2","a 1 3 0 4 7" },System.Array.FindAll(lines,l => !l.StartsWith("c") && !l.StartsWith("p")));
		}
	}
}
