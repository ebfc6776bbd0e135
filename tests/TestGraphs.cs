using System.Linq;
using i2.NuGraph.Representations;

namespace i2.NuGraph.Layout.Tests {
	using Graph = BidirectionalGraph<string,Edge<string>>;

	/// <summary>
	/// Graphs and layouts for the tests.
	/// </summary>
	internal static class TestGraphs {
		/// <summary>A graph from edges written "a b"; vertices in order of first mention.</summary>
		public static Graph Make(params string[] edges) {
			var g = new Graph(true,true);
			foreach ( string[] ends in edges.Select(s => s.Split(' ')) ) {
				foreach ( string v in ends )
					g.AddVertex(v);
				if ( ends.Length == 2 )
					g.AddEdge(new Edge<string>(ends[0],ends[1]));
			}
			return g;
		}

		/// <summary>A layout of g with every vertex width by height, all at the origin.</summary>
		public static Layout<string,Edge<string>> Sized(Graph g,double width,double height) {
			var layout = new Layout<string,Edge<string>>(g.Vertices,g.Edges);
			foreach ( string v in g.Vertices )
				layout[v] = new VertexGeometry(0,0,width,height);
			return layout;
		}
	}
}
