using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using i2.NuGraph.Layout.Algorithms.OverlapRemoval;
using Xunit;

namespace i2.NuGraph.Layout.Tests {
	public class OverlapRemovalTests {
		/// <summary>Boxes 40x20 with the given top-left corners, named a, b, c, ...</summary>
		private static Dictionary<string,Rect> Boxes(params double[] corners) {
			var result = new Dictionary<string,Rect>();
			for ( int i = 0 ; i < corners.Length ; i += 2 )
				result[((char)('a' + i / 2)).ToString()] = new Rect(corners[i],corners[i + 1],40,20);
			return result;
		}

		private static void RemoveOverlaps(Dictionary<string,Rect> boxes,double horizontalGap = 10,double verticalGap = 10) {
			var parameters = new OverlapRemovalParameters { HorizontalGap = horizontalGap,VerticalGap = verticalGap };
			new FSAAlgorithm<string>(boxes,parameters).Compute();
		}

		[Fact]
		public void ThreeOverlappingBoxesMoveApartWithTheGaps() {
			var boxes = Boxes(0,0,20,10,10,15);
			var fsa = new FSAAlgorithm<string>(boxes,new OverlapRemovalParameters());
			fsa.Compute();
			Assert.Same(boxes,fsa.Rectangles);
			// c is pushed right along the line from a's centre, then down by what still overlaps.
			Assert.Equal(new Rect(0,0,40,20),boxes["a"]);
			Assert.Equal(new Rect(40,30,40,20),boxes["c"]);
			Assert.Equal(new Rect(90,25,40,20),boxes["b"]);
		}

		[Fact]
		public void BoxesThatKeepTheGapsAlreadyStayWhereTheyAre() {
			// b is exactly one gap right of a, c far off, d one gap below a.
			var boxes = Boxes(0,0,50,0,200,5,0,30);
			var before = new Dictionary<string,Rect>(boxes);
			RemoveOverlaps(boxes);
			Assert.Equal(before,boxes);
		}

		[Fact]
		public void BoxesOnTheSameCentreAreSetSideBySide() {
			var boxes = Boxes(0,0,0,0,0,0);
			RemoveOverlaps(boxes,4);
			Assert.Equal(new[] { 0.0,44,88 },boxes.Values.Select(r => r.X));
			Assert.All(boxes.Values,r => Assert.Equal(0,r.Y));
		}

		[Fact]
		public void EachScanUsesItsOwnGap() {
			// b sits on a's column: only the vertical scan moves it, by the vertical gap.
			var boxes = Boxes(0,0,0,10,10,0);
			RemoveOverlaps(boxes,0,30);
			Assert.Equal(new Point(0,50),boxes["b"].Location);
			Assert.Equal(new Point(40,0),boxes["c"].Location);
		}

		[Fact]
		public void BoxesSharingACentreXMoveTogether() {
			// b overlaps a; c, on b's column, overlaps nothing but keeps b's x.
			var boxes = Boxes(0,0,20,0,20,100);
			RemoveOverlaps(boxes);
			Assert.Equal(50,boxes["b"].X);
			Assert.Equal(50,boxes["c"].X);
			Assert.Equal(100,boxes["c"].Y);
		}

		[Fact]
		public void NoOverlapIsLeftAndTheOrderOfTheCentresIsKept() {
			var boxes = new Dictionary<string,Rect>();
			for ( int i = 0 ; i < 15 ; i++ )
				boxes["v" + i] = new Rect(i * 37 % 50,i * 23 % 40,10 + i * 7 % 40,5 + i * 11 % 30);
			var before = new Dictionary<string,Rect>(boxes);
			RemoveOverlaps(boxes);
			foreach ( string u in boxes.Keys )
				foreach ( string v in boxes.Keys.Where(v => string.CompareOrdinal(u,v) < 0) ) {
					Rect r = boxes[u], s = boxes[v];
					r.Inflate(5,5);
					s.Inflate(5,5);
					double width = Math.Min(r.Right,s.Right) - Math.Max(r.Left,s.Left);
					double height = Math.Min(r.Bottom,s.Bottom) - Math.Max(r.Top,s.Top);
					Assert.False(width > 1e-9 && height > 1e-9,u + " overlaps " + v);
					Assert.True(Order(before[u].GetCenter().X,before[v].GetCenter().X) * Order(boxes[u].GetCenter().X,boxes[v].GetCenter().X) >= 0);
					Assert.True(Order(before[u].GetCenter().Y,before[v].GetCenter().Y) * Order(boxes[u].GetCenter().Y,boxes[v].GetCenter().Y) >= 0);
					Assert.Equal(before[u].Size,boxes[u].Size);
				}
		}

		private static int Order(double x,double y) {
			return Math.Sign(x - y);
		}
	}
}
