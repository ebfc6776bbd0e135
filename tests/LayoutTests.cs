using System.Linq;
using System.Windows;
using i2.NuGraph.Layout;
using i2.NuGraph.Representations;
using Xunit;

namespace i2.NuGraph.Layout.Tests {
	public class LayoutTests {
		private static Layout<string,Edge<string>> TwoVertices(out Edge<string> e) {
			var g = TestGraphs.Make("a b");
			e = g.Edges.First();
			var layout = LayoutUtilities.CreateLayout<BidirectionalGraph<string,Edge<string>>,string,Edge<string>>(g);
			// Position is the top-left corner, so a's centre is 20,10 and b's is 120,60.
			layout["a"] = new VertexGeometry(0,0,40,20);
			layout["b"] = new VertexGeometry(100,50,40,20);
			return layout;
		}

		[Fact]
		public void BoundingBoxTranslateInvertAndCompact() {
			Edge<string> e;
			var layout = TwoVertices(out e);
			layout.AddControlPoint(e,new Point(70,-30));
			// a starts at 0, b reaches 140 across and 70 down, and the control point lifts the top
			// to -30, giving 140 wide by 100 high.
			Assert.Equal(new Rect(0,-30,140,100),layout.BoundingBox());

			layout.Translate(new Vector(10,5));
			Assert.Equal(new Point(30,15),layout.GetCentre("a"));
			// Control points move with the vertices: 70,-30 plus 10,5 gives 80,-25.
			Assert.Equal(new Point(80,-25),layout.GetControlPoint(e,0));
			Assert.Equal(new Rect(10,-25,140,100),layout.BoundingBox());

			layout.InvertX();
			// InvertX mirrors within the box 10..150: a's 30 becomes 130, b's 130 becomes 30, and
			// the control point at 80 stays.
			Assert.Equal(new Point(130,15),layout.GetCentre("a"));
			Assert.Equal(new Point(30,65),layout.GetCentre("b"));
			Assert.Equal(new Point(80,-25),layout.GetControlPoint(e,0));
			Assert.Equal(new Rect(10,-25,140,100),layout.BoundingBox());

			// A point on the straight line between the end points is dropped, a bend is kept.
			layout.SetControlPoint(e,0,new Point(90,15));
			layout.AddControlPoint(e,new Point(50,15));
			layout.CompactEdgePath(e);
			Assert.Equal(new[] { new Point(130,15),new Point(50,15),new Point(30,65) },layout.GetPathPoints(e).ToArray());
		}

		[Fact]
		public void BoundingBoxSkipsEmptyAndKeepsZeroSizeVertices() {
			var empty = new Layout<string,Edge<string>>();
			Assert.True(empty.BoundingBox().IsEmpty);

			var layout = new Layout<string,Edge<string>>(new[] { "a","b" },new Edge<string>[0]);
			layout.SetCenter("a",10,20);
			layout.SetCenter("b",-5,0);
			// Zero-size vertices count as points, so x runs from -5 to 10 and y from 0 to 20.
			Assert.Equal(new Rect(-5,0,15,20),layout.BoundingBox());
		}

		[Fact]
		public void EndPointsAreOffsetsFromTheCentresAndInvertWithThem() {
			Edge<string> e;
			var layout = TwoVertices(out e);
			layout.Geometry(e).EndPoint1 = new Vector(20,0);
			layout.Geometry(e).EndPoint2 = new Vector(0,-10);
			// a's centre 20,10 plus 20,0 gives 40,10, and b's 120,60 plus 0,-10 gives 120,50.
			Assert.Equal(new[] { new Point(40,10),new Point(120,50) },layout.GetPathPoints(e).ToArray());

			layout.InvertY();
			// Over the box 0..70, a's centre goes to y 60 and b's to y 10. The end point offset
			// flips to 0,10, giving 120,20.
			Assert.Equal(new[] { new Point(40,60),new Point(120,20) },layout.GetPathPoints(e).ToArray());
		}
	}
}
