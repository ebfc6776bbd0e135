using System.Collections.Generic;
using System.Linq;
using System.Windows;
using i2.NuGraph.Layout.Algorithms.Component;
using i2.NuGraph.Representations;
using Xunit;

namespace i2.NuGraph.Layout.Tests {
	using Graph = BidirectionalGraph<string,Edge<string>>;
	using ComponentLayouts = List<Layout<string,Edge<string>>>;

	public class PackingTests {
		/// <summary>One layout per group of vertex names, sharing the main layout's geometry objects.</summary>
		private static ComponentLayouts Components(Graph g,Layout<string,Edge<string>> layout,params string[] groups) {
			var result = new ComponentLayouts();
			foreach ( string group in groups ) {
				var component = new Layout<string,Edge<string>>();
				foreach ( char v in group )
					component.AddVertex(v.ToString(),layout[v.ToString()]);
				foreach ( Edge<string> e in g.Edges.Where(e => group.Contains(e.Vertex1) && group.Contains(e.Vertex2)) )
					component.AddEdge(e,layout[e]);
				result.Add(component);
			}
			return result;
		}

		/// <summary>A triangle, a path of four and a single vertex, all 40x20 and laid over each other.</summary>
		private static ComponentLayouts ThreeComponents(PackMode mode,out Layout<string,Edge<string>> layout) {
			var g = TestGraphs.Make("a b","b c","c a","d e","e f","f g","h");
			layout = TestGraphs.Sized(g,40,20);
			layout["b"].PositionX = 60;
			layout["c"].Position = new Point(30,50);
			foreach ( string v in new[] { "d","e","f","g","h" } )
				layout[v].Position = new Point(10 + 60 * (v[0] - 'd'),10);
			layout["h"].Position = new Point(20,20);
			var components = Components(g,layout,"abc","defg","h");
			var packing = new PackedLayoutAlgorithm<Graph,string,Edge<string>>(g,layout,components);
			packing.Settings.PackMode = mode;
			packing.Compute();
			return components;
		}

		[Fact]
		public void RowPutsTheComponentsLeftToRightBiggestFirst() {
			Layout<string,Edge<string>> layout;
			var boxes = ThreeComponents(PackMode.Row,out layout).Select(c => c.BoundingBox()).ToArray();
			// The path (4 vertices), then the triangle, then the single vertex, 80 apart.
			Assert.Equal(new[] { new Rect(300,0,100,70),new Rect(0,0,220,20),new Rect(480,0,40,20) },boxes);
			Assert.Equal(new Point(20,10),layout.GetCentre("d"));
			Assert.Equal(new Point(350,60),layout.GetCentre("c"));
			Assert.Equal(new Point(500,10),layout.GetCentre("h"));
		}

		[Fact]
		public void ColumnStacksTheComponentsTopToBottom() {
			Layout<string,Edge<string>> layout;
			var boxes = ThreeComponents(PackMode.Column,out layout).Select(c => c.BoundingBox()).ToArray();
			Assert.Equal(new[] { new Rect(0,100,100,70),new Rect(0,0,220,20),new Rect(0,250,40,20) },boxes);
			Assert.Equal(new Point(80,110),layout.GetCentre("b"));
			Assert.Equal(new Point(20,260),layout.GetCentre("h"));
		}

		[Fact]
		public void PackedPlacesTheComponentsAroundTheCentreWithoutOverlap() {
			Layout<string,Edge<string>> layout;
			var boxes = ThreeComponents(PackMode.Packed,out layout).Select(c => c.BoundingBox()).ToArray();
			// The largest perimeter (the path) takes the centre cell; the others go round it.
			Assert.Equal(new Rect(0,0,220,20),boxes[1]);
			Assert.Equal(new Rect(45,45,100,70),boxes[0]);
			Assert.Equal(new Rect(0,-45,40,20),boxes[2]);
			Assert.Equal(new Point(65,55),layout.GetCentre("a"));
			Assert.Equal(new Point(20,-35),layout.GetCentre("h"));
		}

		[Fact]
		public void PolyominoFillsTheFreeCellsInsideAComponentButNotItsEdge() {
			// x and y sit at two corners far from the origin; their edge bends round the third corner.
			var g = TestGraphs.Make("x y","h");
			var layout = TestGraphs.Sized(g,40,20);
			layout["x"].Position = new Point(1000,1200);
			layout["y"].Position = new Point(1200,1000);
			layout["h"].Position = new Point(1000,1000);
			Edge<string> e = g.Edges.Single();
			layout.AddControlPoint(e,new Point(1010,1010));
			new PolyominoLayoutAlgorithm<Graph,string,Edge<string>>(g,layout,Components(g,layout,"xy","h")).Compute();

			Assert.Equal(new Point(0,200),layout["x"].Position);
			Assert.Equal(new Point(10,10),layout.GetControlPoint(e,0));
			// h lands in the hollow of the other component's box, clear of the bend and both vertices.
			Rect h = layout.BoundingBox("h");
			Assert.True(new Rect(0,0,240,220).Contains(h));
			Assert.False(h.Contains(new Point(10,10)));
			Assert.False(h.IntersectsWith(layout.BoundingBox("x")) || h.IntersectsWith(layout.BoundingBox("y")));
		}

		[Fact]
		public void SizeOrderBreaksVertexCountTiesOnEdgeCount() {
			var g = TestGraphs.Make("a b","b c","d e","e f","f d");
			var layout = TestGraphs.Sized(g,40,20);
			var components = Components(g,layout,"abc","def");
			new PackedLayoutAlgorithm<Graph,string,Edge<string>>(g,layout,components).Compute();
			Assert.Equal(0,layout["d"].PositionX);
			Assert.Equal(120,layout["a"].PositionX);
		}

		[Fact]
		public void TheOffsetIsMeasuredFromTheBoxIncludingEdgeBends() {
			var g = TestGraphs.Make("a b","c");
			var layout = TestGraphs.Sized(g,40,20);
			layout.AddControlPoint(g.Edges.Single(),new Point(20,60));
			var packing = new PackedLayoutAlgorithm<Graph,string,Edge<string>>(g,layout,Components(g,layout,"ab","c"));
			packing.Settings.PackMode = PackMode.Column;
			packing.Settings.Offset = 5;
			packing.Compute();
			// The bend makes the first box 60 high; c goes 5 below it.
			Assert.Equal(new Point(0,65),layout["c"].Position);
		}

		[Fact]
		public void PolyominoKeepsEveryVertexBoxApartFromOtherComponents() {
			// The wide path takes the centre, the tall one walks the rings from the left, the wide singles from the top.
			var g = TestGraphs.Make("a b","b c","d e","f","h","i","j","k");
			var layout = TestGraphs.Sized(g,40,20);
			layout["b"].PositionY = 60;
			layout["c"].PositionY = 120;
			layout["e"].PositionX = 160;
			var components = Components(g,layout,"abc","de","f","h","i","j","k");
			new PolyominoLayoutAlgorithm<Graph,string,Edge<string>>(g,layout,components).Compute();
			for ( int i = 0 ; i < components.Count ; i++ )
				for ( int j = i + 1 ; j < components.Count ; j++ )
					foreach ( string u in components[i].Vertices )
						foreach ( string v in components[j].Vertices ) {
							Rect r = layout.BoundingBox(u);
							r.Intersect(layout.BoundingBox(v));
							Assert.True(r.IsEmpty || r.Width * r.Height == 0,u + " overlaps " + v);
						}
		}
	}
}
