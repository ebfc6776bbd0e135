/*
 * Reads a whitespace-separated edge list into a graph and gives every vertex the same starting
 * geometry. It then runs the layout algorithm whose key matches the first argument, and prints
 * each vertex centre and each edge's path points. The algorithm changes the shared layout object
 * in place, so the printing afterwards shows its result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using i2.NuGraph.Layout;
using i2.NuGraph.Layout.Algorithms.ForceDirected;
using i2.NuGraph.Layout.Algorithms.Miscellaneous;
using i2.NuGraph.Layout.Algorithms.Rank;
using i2.NuGraph.Layout.Algorithms.Tree;
using i2.NuGraph.Representations;

namespace i2.NuGraph.Layout.Example {
	using Graph = BidirectionalGraph<string,Edge<string>>;

	/// <summary>
	/// Reads an edge list ("a b" per line), lays the graph out with the algorithm named on the
	/// command line and prints each vertex's centre and each edge's path points.
	/// </summary>
	public static class Program {
		/// <summary>
		/// Each entry builds a new algorithm over the given graph and layout and calls Compute. The
		/// default string comparer is used, so names must match exactly, including case.
		/// </summary>
		private static readonly Dictionary<string,Action<Graph,Layout<string,Edge<string>>>> Algorithms = new Dictionary<string,Action<Graph,Layout<string,Edge<string>>>> {
			{ "dummy",(g,l) => new DummyLayoutAlgorithm<Graph,string,Edge<string>>(g,l).Compute() },
			{ "forcedirected",(g,l) => new ForceDirectedLayoutAlgorithm<Graph,string,Edge<string>>(g,l).Compute() },
			{ "peacock",(g,l) => new PeacockLayoutAlgorithm<Graph,string,Edge<string>>(g,l).Compute() },
			{ "tunkelang",(g,l) => new TunkelangLayoutAlgorithm<Graph,string,Edge<string>>(g,l).Compute() },
			{ "axial",(g,l) => new AxialAlignmentLayoutAlgorithm<Graph,string,Edge<string>>(g,l).Compute() },
			{ "rank",(g,l) => new RankLayoutAlgorithm<Graph,string,Edge<string>>(g,l).Compute() },
			{ "planarrank",(g,l) => new PlanarRankLayoutAlgorithm<Graph,string,Edge<string>>(g,l).Compute() },
			{ "radial",(g,l) => new RadialTreeLayoutAlgorithm<Graph,string,Edge<string>>(g,l).Compute() },
			{ "walkers",(g,l) => new WalkersTreeLayoutAlgorithm<Graph,string,Edge<string>>(g,l).Compute() },
		};

		public static int Main(string[] args) {
			// Any other argument count prints usage and exits with code 2.
			if ( args.Length != 2 ) {
				Console.Error.WriteLine("usage: Example <algorithm> <edge-list file>");
				return 2;
			}
			var g = new Graph(true,true);
			foreach ( string line in File.ReadAllLines(args[1]) ) {
				// A null separator array splits on whitespace. A line such as "a b c" adds the
				// edge a to b and ignores c, and blank or single-token lines are skipped.
				string[] ends = line.Split((char[])null,StringSplitOptions.RemoveEmptyEntries);
				if ( ends.Length < 2 )
					continue;
				g.AddVertex(ends[0]);
				g.AddVertex(ends[1]);
				g.AddEdge(new Edge<string>(ends[0],ends[1]));
			}
			var layout = new Layout<string,Edge<string>>(g.Vertices,g.Edges);
			// All vertices start from identical geometry, so any spread comes from the algorithm.
			foreach ( string v in g.Vertices )
				layout[v] = new VertexGeometry(0,0,40,20);
			Action<Graph,Layout<string,Edge<string>>> run;
			// An unknown name is reported but still exits with 0, printing the starting geometry.
			if ( Algorithms.TryGetValue(args[0],out run) )
				run(g,layout);
			else
				Console.Error.WriteLine("unknown algorithm '{0}', initial layout shown; known: {1}",args[0],string.Join(", ",Algorithms.Keys));
			foreach ( string v in g.Vertices )
				Console.WriteLine("{0}: {1:0.##}, {2:0.##}",v,layout.GetCentre(v).X,layout.GetCentre(v).Y);
			foreach ( Edge<string> e in g.Edges )
				Console.WriteLine("{0}: {1}",e,string.Join(" ",layout.GetPathPoints(e).Select(p => string.Format("({0:0.##}, {1:0.##})",p.X,p.Y))));
			return 0;
		}
	}
}
