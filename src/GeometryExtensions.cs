/*
 * Point, Vector, Rect and Size helpers that compute their results directly from coordinates. Add,
 * GetLocation and GetCenter are extension methods; the others are called statically.
 */
using Vector = System.Windows.Vector;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;

namespace i2.NuGraph.Layout
{
	public static class GeometryExtensions
	{
		public static Point Add(this Point point,Vector vector)
		{
			return new Point(point.X+vector.X,point.Y+vector.Y);
		}

		public static Vector Subtract(Point point1,Point point2)
		{
			return new Vector(point1.X-point2.X,point1.Y-point2.Y);
		}

		public static Point Subtract(Point point,Vector vector)
		{
			return new Point(point.X-vector.X,point.Y-vector.Y);
		}

		public static Rect Offset(Rect rect,Vector offsetVector)
		{
			return Offset(rect,offsetVector.X,offsetVector.Y);
		}

		public static Rect Offset(Rect rect,double offsetX,double offsetY)
		{
			return new Rect(rect.X+offsetX,rect.Y+offsetY,rect.Width,rect.Height);
		}

		public static Rect Inflate(Rect rect,Size size)
		{
			return Inflate(rect,size.Width,size.Height);
		}

		public static Rect Inflate(Rect rect,double width,double height)
		{
			// Grows each side, so the width grows by twice the amount; for example, (0,0,10,10)
			// inflated by 1 and 2 gives (-1,-2,12,14). A negative amount shrinks the rectangle.
			return new Rect(rect.X-width,rect.Y-height,rect.Width+2*width,rect.Height+2*height);
		}

		public static bool IntersectsWith(Rect rect1,Rect rect2)
		{
			// The comparisons are strict, so rectangles that only touch along an edge count as
			// intersecting.
			if(rect1.Right < rect2.Left || rect1.Left > rect2.Right)
			{
				return false;
			}

			if(rect1.Bottom < rect2.Top || rect1.Top > rect2.Bottom)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// The smallest rectangle holding both; an empty side counts as absent, as in WPF (Mono's
		/// Rect.Union gives NaN sizes for it).
		/// </summary>
		public static Rect Union(Rect rect1,Rect rect2)
		{
			if(rect1.IsEmpty)
			{
				return rect2;
			}
			if(rect2.IsEmpty)
			{
				return rect1;
			}
			// Rect is a struct, so Union changes only this local copy, which is then returned.
			rect1.Union(rect2);
			return rect1;
		}

		public static Point GetLocation(this Rect rect)
		{
			return new Point(rect.X,rect.Y);
		}

		public static Point GetCenter(this Rect rect)
		{
			return new Point(rect.Left+(rect.Width/2.0),rect.Top+(rect.Height/2.0));
		}
	}
}
