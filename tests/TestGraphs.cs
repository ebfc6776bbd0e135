using System.Collections.Generic;
using System.Linq;
using i2.NuGraph.Compatibility;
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

		/// <summary>A Gmp graph from edges written "a b", each node holding its name; nodes in order of first mention.</summary>
		public static GmpGraph Gmp(params string[] edges) {
			var g = new GmpGraph();
			var nodes = new Dictionary<string,GmpNode>();
			foreach ( string[] ends in edges.Select(s => s.Split(' ')) ) {
				foreach ( string v in ends.Where(v => !nodes.ContainsKey(v)) )
					nodes.Add(v,g.CreateNodeWithData(v));
				if ( ends.Length == 2 )
					g.CreateEdgeWithData(nodes[ends[0]],nodes[ends[1]],ends[0] + ends[1]);
			}
			return g;
		}

		/// <summary>A twin graph of n nodes, each link "i j" an edge pair, rotations in creation order.</summary>
		public static GmpGraph Twin(int n,params string[] links) {
			var g = new GmpGraph();
			GmpNode[] nodes = Enumerable.Range(0,n).Select(i => g.CreateNode()).ToArray();
			foreach ( int[] ends in links.Select(s => s.Split(' ').Select(int.Parse).ToArray()) )
				g.SetReversal(g.CreateEdge(nodes[ends[0]],nodes[ends[1]]),g.CreateEdge(nodes[ends[1]],nodes[ends[0]]));
			return g;
		}

		/// <summary>The face cycles of g, each walked once by FaceCycleSucc.</summary>
		public static List<List<GmpEdge>> Faces(GmpGraph g) {
			var seen = new HashSet<GmpEdge>();
			var faces = new List<List<GmpEdge>>();
			foreach ( GmpEdge e in g.AllEdges ) {
				var face = new List<GmpEdge>();
				for ( GmpEdge f = e; seen.Add(f); f = f.FaceCycleSucc )
					face.Add(f);
				if ( face.Count > 0 )
					faces.Add(face);
			}
			return faces;
		}
	}
}
