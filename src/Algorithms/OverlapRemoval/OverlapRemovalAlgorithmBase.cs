using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using i2.NuGraph.Algorithms;

namespace i2.NuGraph.Layout.Algorithms.OverlapRemoval
{
	/// <summary>
	/// Removes the overlaps between rectangles with the Force-Scan Algorithm: a horizontal scan,
	/// then a vertical scan, over the rectangles sorted by centre. The horizontal scan pushes every
	/// later group of rectangles right by the largest force that, along the line between two
	/// centres, just separates a rectangle of the current group from one of them, gaps included;
	/// the vertical scan pushes down by the rest of that move, what still overlaps in y. Only
	/// positions change, sizes stay, and the left-to-right and top-to-bottom order of the centres
	/// is kept.
	/// </summary>
	/// <typeparam name="TObject">The type of the objects the rectangles belong to.</typeparam>
	/// <typeparam name="TParam">The type of the parameters.</typeparam>
	public class OverlapRemovalAlgorithmBase<TObject, TParam>
		: ComputationBase, IOverlapRemovalAlgorithm<TObject, TParam>
			where TParam : IOverlapRemovalParameters
	{
		private IDictionary<TObject, Rect> mRectangles;
		private TParam mParameters;

		/// <summary>
		/// A rectangle being moved and the object it is written back to.
		/// </summary>
		private class Item
		{
			public TObject Key;
			public Rect Rect;

			public double CenterX
			{
				get { return Rect.X + Rect.Width / 2; }
			}

			public double CenterY
			{
				get { return Rect.Y + Rect.Height / 2; }
			}
		}

		/// <summary>
		/// Creates the algorithm; Compute moves the rectangles in the given dictionary.
		/// </summary>
		/// <param name="rectangles">The rectangles, by the object they belong to.</param>
		/// <param name="parameters">The gaps to leave between the rectangles.</param>
		public OverlapRemovalAlgorithmBase(IDictionary<TObject, Rect> rectangles, TParam parameters)
			: base(null)
		{
			mRectangles = rectangles;
			mParameters = parameters;
		}

		/// <summary>
		/// The rectangles passed to the constructor; Compute writes the results into them.
		/// </summary>
		public IDictionary<TObject, Rect> Rectangles
		{
			get { return mRectangles; }
		}

		/// <summary>
		/// The parameters passed to the constructor.
		/// </summary>
		public TParam Parameters
		{
			get { return mParameters; }
		}

		/// <summary>
		/// Returns the parameters passed to the constructor.
		/// </summary>
		public IOverlapRemovalParameters GetParameters()
		{
			return mParameters;
		}

		/// <summary>
		/// Runs the horizontal scan, then the vertical scan on the rectangles turned on their
		/// diagonal, and writes the moved rectangles back.
		/// </summary>
		protected override void InternalCompute()
		{
			List<Item> items = mRectangles.Select(pair => new Item { Key = pair.Key, Rect = pair.Value }).ToList();
			if (items.Count < 2)
			{
				return;
			}

			Scan(items, mParameters.HorizontalGap, mParameters.VerticalGap, true);
			Transpose(items);
			Scan(items, mParameters.VerticalGap, mParameters.HorizontalGap, false);
			Transpose(items);

			foreach (Item item in items)
			{
				mRectangles[item.Key] = item.Rect;
			}
		}

		/// <summary>
		/// A scan from left to right (the vertical scan runs on transposed rectangles). Items sharing
		/// the x of their centres form a group and move together; a repeated centre starts a new
		/// group, so that it is pushed off the item it sits on.
		/// </summary>
		private static void Scan(List<Item> items, double gapX, double gapY, bool alongCentreLine)
		{
			List<Item> sorted = items.OrderBy(item => item.CenterX).ThenBy(item => item.CenterY).ToList();
			double[] centerX = sorted.Select(item => item.CenterX).ToArray();
			double[] centerY = sorted.Select(item => item.CenterY).ToArray();

			int i = 0;
			while (i < sorted.Count)
			{
				int k = i;
				while (k + 1 < sorted.Count && centerX[k + 1] == centerX[i] && centerY[k + 1] != centerY[k])
				{
					k++;
				}

				double delta = 0;
				for (int u = i; u <= k; u++)
				{
					for (int v = k + 1; v < sorted.Count; v++)
					{
						delta = Math.Max(delta, ForceX(sorted[u], sorted[v], gapX, gapY, alongCentreLine));
					}
				}

				if (delta > 0)
				{
					for (int v = k + 1; v < sorted.Count; v++)
					{
						sorted[v].Rect.X += delta;
					}
				}
				i = k + 1;
			}
		}

		/// <summary>
		/// How far v, whose centre is not left of u's, must move right so that the two no longer
		/// overlap with the gaps; 0 when they do not. Along the centre line it is the x part of the
		/// shift along the line between the centres that just separates them; otherwise, and for a
		/// v on the same y, it is the whole distance still needed in x.
		/// </summary>
		private static double ForceX(Item u, Item v, double gapX, double gapY, bool alongCentreLine)
		{
			double dx = v.CenterX - u.CenterX;
			double dy = v.CenterY - u.CenterY;
			double needX = (u.Rect.Width + v.Rect.Width) / 2 + gapX;
			double needY = (u.Rect.Height + v.Rect.Height) / 2 + gapY;

			if (Math.Abs(dx) >= needX || Math.Abs(dy) >= needY)
			{
				return 0;
			}
			if (!alongCentreLine || dy == 0)
			{
				return needX - dx;
			}

			// With dx 0 its ratio is infinite, y decides, and the push in x is 0.
			double k = Math.Min(needX / Math.Abs(dx), needY / Math.Abs(dy));
			return (k - 1) * dx;
		}

		/// <summary>
		/// Swaps x and y of every rectangle, so that the horizontal scan does the vertical one.
		/// </summary>
		private static void Transpose(List<Item> items)
		{
			foreach (Item item in items)
			{
				item.Rect = new Rect(item.Rect.Y, item.Rect.X, item.Rect.Height, item.Rect.Width);
			}
		}
	}
}
