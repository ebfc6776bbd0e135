/*
 * Packs graph components that were laid out separately into one layout without overlap, by
 * approximating each component with a set of grid cells and placing those sets on a shared grid.
 * The constructor wraps each component layout. The compute step first derives a square grid step
 * from the components' padded bounding boxes. It then rasterizes each component's vertex boxes and
 * edge paths into cells relative to the component's own top-left corner. Components are placed
 * largest grid perimeter first, each on the first free offset found by spiralling outward from the
 * origin, and one occupied-cell set is shared by all placements so earlier components block later
 * ones.
 */
using System;
using System.Collections.Generic;
using System.Windows;

#pragma warning disable 1591

using i2.NuGraph.Concepts;

namespace i2.NuGraph.Layout.Algorithms.Component
{
	/// <summary>
	/// PolyominoLayoutAlgorithm packs the layouts of several graph components
	/// into one layout. Every component is approximated by a set of grid cells
	/// (a polyomino), and the components are placed one after another on
	/// free grid positions around the center.
	/// </summary>
	public sealed class PolyominoLayoutAlgorithm<TGraph, TVertex, TEdge> 
		: LayoutAlgorithmBase<TGraph, TVertex, TEdge>
		where TGraph : IVertexListGraph<TVertex, TEdge>, 
		IEdgeListGraph<TVertex, TEdge>
		where TEdge : IEdge<TVertex>
	{
		/// <summary>
		/// Weight on the component count in the grid-step quadratic; a larger value gives a finer
		/// grid.
		/// </summary>
		const double C = 100.0;

		/// <summary>
		/// Padding added on every side of each vertex box and of each component's bounding box.
		/// </summary>
		double mMargin = 10;
		double mAspectRatio = 1;
		Point mCenter;

		List<Component> mComponents;

		/// <summary>
		/// Wraps one component layout together with its rasterized cells; the cells and perimeter
		/// are filled only by GeneratePolyomino.
		/// </summary>
		class Component : IComparable<Component>
		{
			Layout<TVertex, TEdge> mLayout;
			Rect mBoundingBox;

			int mPerimeter = 0;
			List<CellPoint> mCells;

			public Component(Layout<TVertex, TEdge> componentLayout)
			{
				mLayout = componentLayout;
				mBoundingBox = mLayout.BoundingBox();
				mPerimeter = 0;
				mCells = null;
			}

			/// <summary>
			/// Sorts by descending perimeter, so List.Sort puts the largest components first.
			/// </summary>
			public int CompareTo(Component other)
			{
				return other.Perimeter - Perimeter;
			}

			public Rect BoundingBox
			{
				get { return mBoundingBox; }
			}

			public int Perimeter
			{
				get { return mPerimeter; }
			}

			/// <summary>
			/// Moves the layout and the cached box together, so later offset calculations in
			/// CanFitAt stay consistent with the layout.
			/// </summary>
			public void Translate(Vector delta)
			{
				mLayout.Translate(delta);
				mBoundingBox.Offset(delta);
			}

			public int VertexCount
			{
				get { return mLayout.VertexCount; }
			}

			public IEnumerable<TVertex> Vertices
			{
				get { return mLayout.Vertices; }
			}

			public int EdgeCount
			{
				get { return mLayout.EdgeCount; }
			}

			public IEnumerable<TEdge> Edges
			{
				get { return mLayout.Edges; }
			}

			public void GeneratePolyomino(double margin, int gridSize, Point center)
			{
				Rect bbox = mLayout.BoundingBox();

				// Shifts the component so its bounding-box corner sits at the center; with the
				// center at the origin, cell coordinates become offsets from that corner.
				double deltaX = center.X - bbox.X;
				double deltaY = center.Y - bbox.Y;

				PointSet pointSet = new PointSet();

				foreach (TVertex vertex in Vertices)
				{
					Rect r = mLayout.BoundingBox(vertex);
					r.Inflate(margin, margin);
					r.Offset(deltaX, deltaY);

					// Each vertex's padded box covers every cell between the cells of its two
					// corners, inclusive; the cast truncates toward zero.
					CellPoint p = GetCellPoint(r.X, r.Y, gridSize);
					CellPoint q = GetCellPoint(r.Right, r.Bottom, gridSize);

					for (int x = p.X; x <= q.X; x++)
					{
						for (int y = p.Y; y <= q.Y; y++)
						{
							pointSet.Add(x, y);
						}
					}
				}

				// Each edge path is rasterized segment by segment, so bends are covered.
				foreach (TEdge edge in Edges)
				{
					List<Point> points = mLayout.GetPathPoints(edge);
					for (int i = 1; i < points.Count; i++)
					{
						CellPoint p = GetCellPoint(points[i - 1].X + deltaX, points[i - 1].Y + deltaY, gridSize);
						CellPoint q = GetCellPoint(points[i].X + deltaX, points[i].Y + deltaY, gridSize);
						FillLine(p, q, pointSet);
					}
				}

				mCells = new List<CellPoint>(pointSet.Points);

				// Perimeter is grid width plus grid height of the padded box. For example, width
				// 95 with margin 10 and grid 10 gives (115 + 9) / 10 = 12.4, which becomes 12.
				int dimX = GridDist(bbox.Width + 2 * margin, (float)gridSize);
				int dimY = GridDist(bbox.Height + 2 * margin, (float)gridSize);
				mPerimeter = dimX + dimY;
			}

			/// <summary>
			/// Bresenham line that adds both endpoints and steps one cell along the longer axis per
			/// iteration. For example, (0,0) to (3,1) gives incx 6, incy 2, err -1 and adds (0,0),
			/// (1,0), (2,1), (3,1).
			/// </summary>
			private void FillLine(CellPoint p, CellPoint q, PointSet ps)
			{
				int p0x = p.X;
				int p0y = p.Y;
				int p1x = q.X;
				int p1y = q.Y;


				int dx = (p1x - p0x);
				int incx = Math.Abs(dx) << 1;
				int sx = Math.Sign(dx);

				int dy = (p1y - p0y);
				int incy = Math.Abs(dy) << 1;
				int sy = Math.Sign(dy);

				int x = p0x, y = p0y;

				int err;

				if (incx > incy)
				{
					err = incy - (incx >> 1);
					while (true)
					{
						ps.Add(x, y);
						if (x == p1x) break;
						if (err >= 0)
						{
							y += sy;
							err -= incx;
						}
						x += sx;
						err += incy;
					}
				}
				else
				{
					err = incx - (incy >> 1);
					while (true)
					{
						ps.Add(x, y);
						if (y == p1y) break;
						if (err >= 0)
						{
							x += sx;
							err -= incy;
						}
						y += sy;
						err += incx;
					}
				}
			}

			/// <summary>
			/// Testing and committing happen in one call: if any cell collides nothing changes and
			/// false is returned; otherwise the layout is moved and its cells are marked as
			/// occupied.
			/// </summary>
			public bool CanFitAt(int posX, int posY, PointSet pointSet, int gridSize)
			{
				foreach (CellPoint p in mCells)
				{
					int x = posX + p.X;
					int y = posY + p.Y;

					if (pointSet.Contains(x, y))
					{
						return false;
					}
				}

				// Moves the bounding-box corner to the cell origin of the chosen offset, which
				// matches the corner-relative cells.
				double dx = gridSize * posX - mBoundingBox.X;
				double dy = gridSize * posY - mBoundingBox.Y;

				Vector delta = new Vector(dx, dy);
				Translate(delta);

				foreach (CellPoint p in mCells)
				{
					int x = posX + p.X;
					int y = posY + p.Y;

					pointSet.Add(x, y);
				}

				return true;
			}

		}

		private struct CellPoint
		{
			public int X;
			public int Y;

			public CellPoint(int x, int y)
			{
				X = x;
				Y = y;
			}
		}

		private static CellPoint GetCellPoint(Point p, float ssize)
		{
			return GetCellPoint(p.X, p.Y, ssize);
		}

		private static CellPoint GetCellPoint(double x, double y, double ssize)
		{
			CellPoint p = new CellPoint(
				(int)(x / ssize),
				(int)(y / ssize)
			);
			return p;
		}

		/// <summary>
		/// Rounds a positive length up to whole grid cells.
		/// </summary>
		private static int GridDist(double x, double ssize)
		{
			return (int)((x + ssize - 1) / ssize);
		}

		/// <summary>
		/// Dictionary used as a set of cells; the stored value is ignored and adding a duplicate
		/// simply overwrites it.
		/// </summary>
		private class PointSet
		{
			private Dictionary<CellPoint, int> mPoints;

			public PointSet()
			{
				mPoints = new Dictionary<CellPoint, int>();
			}

			public void Add(CellPoint p)
			{
				mPoints[p] = 0;
			}

			public void Add(int x, int y)
			{
				Add(new CellPoint(x, y));
			}

			public IEnumerable<CellPoint> Points
			{
				get { return mPoints.Keys; }
			}

			public bool Contains(CellPoint p)
			{
				return mPoints.ContainsKey(p);
			}

			public bool Contains(int x, int y)
			{
				return Contains(new CellPoint(x, y));
			}
		}



		/// <summary>
		/// Constructs a new layout algorithm.
		/// </summary>
		/// <param name="visitedGraph"></param>
		/// <param name="visitedLayout"></param>
		/// <param name="componentLayouts"></param>
		public PolyominoLayoutAlgorithm(
			TGraph visitedGraph,
			Layout<TVertex, TEdge> visitedLayout,
			List<Layout<TVertex, TEdge>> componentLayouts)
			: base(visitedGraph, visitedLayout)
		{
			mComponents = new List<Component>(componentLayouts.Count);
			for (int i = 0; i < componentLayouts.Count; i++)
			{
				mComponents.Add(new Component(componentLayouts[i]));
			}
		}

		/// <summary>
		/// The aspect ratio.
		/// </summary>
		public double AspectRatio
		{
			get { return mAspectRatio; }
			set { mAspectRatio = value; }
		}

		/// <summary>
		/// The layout algorithm.
		/// </summary>
		protected override void InternalCompute()
		{
			DoPolyominoPacking();
		}

		/// <summary>
		/// Order matters: the grid step needs only the bounding boxes, Sort needs the perimeters
		/// that GeneratePolyomino sets, and all placements share one point set.
		/// </summary>
		private void DoPolyominoPacking()
		{
			int gridStep = ComputeGridStep();

			mCenter.X = 0.0;
			mCenter.Y = 0.0;

			foreach (Component c in mComponents)
			{
				c.GeneratePolyomino(mMargin, gridStep, mCenter);
			}

			mComponents.Sort();

			{
				PointSet pointSet = new PointSet();
				foreach (Component c in mComponents)
				{
					PositionComponent(c, pointSet, gridStep);
				}
			}
		}

		private int ComputeGridStep()
		{
			int n = mComponents.Count;

			// Solves a*s^2 + b*s + c = 0 for the positive root s. For example, one padded 100x100
			// box gives a = 99, b = -200, c = -10000, sp = 2000, and s = 2200 / 198 = 11.1, which
			// becomes 11.
			double a = C * n - 1;
			double b = 0;
			double c = 0;

			foreach (Component r in mComponents)
			{
				Rect bbox = r.BoundingBox;
				double width = bbox.Width + 2 * mMargin;
				double height = bbox.Height + 2 * mMargin;
				b -= width + height;
				c -= width * height;
			}

			double p = b * b - 4 * a * c;
			double sp = Math.Sqrt(p);
			double ss1 = (-b + sp) / (2 * a);

			return (int)ss1;
		}

		private void PositionComponent(
			Component g,
			PointSet pointSet,
			int gridSize
		)
		{
			// Placement is tried at the origin first; after that the loops below exit only by
			// returning when a position fits.
			if (g.CanFitAt(0, 0, pointSet, gridSize)) return;

			Rect bbox = g.BoundingBox;

			// A wider component starts each ring at (0,-r) and walks the ring clockwise (right,
			// down, left, up, then back toward x = 0), covering every cell of a square of radius
			// r.
			if (bbox.Width > bbox.Height)
			{
				for (int r = 1; ; r++)
				{
					// 0, -r
					int x = 0;
					int y = -r;

					for (; x < r; x++) if (g.CanFitAt(x, y, pointSet, gridSize)) return;
					for (; y < r; y++) if (g.CanFitAt(x, y, pointSet, gridSize)) return;
					for (; x > -r; x--) if (g.CanFitAt(x, y, pointSet, gridSize)) return;
					for (; y > -r; y--) if (g.CanFitAt(x, y, pointSet, gridSize)) return;
					for (; x < 0; x++) if (g.CanFitAt(x, y, pointSet, gridSize)) return;
				}
			}
			else
			{
				// A taller or square component starts each ring at (-r,0) and walks the same ring
				// from its left side.
				for (int r = 1; ; r++)
				{
					// -r, 0
					int x = -r;
					int y = 0;

					for (; y > -r; y--) if (g.CanFitAt(x, y, pointSet, gridSize)) return;
					for (; x < r; x++) if (g.CanFitAt(x, y, pointSet, gridSize)) return;
					for (; y < r; y++) if (g.CanFitAt(x, y, pointSet, gridSize)) return;
					for (; x > -r; x--) if (g.CanFitAt(x, y, pointSet, gridSize)) return;
					for (; y > 0; y--) if (g.CanFitAt(x, y, pointSet, gridSize)) return;
				}
			}
		}
	}
}
