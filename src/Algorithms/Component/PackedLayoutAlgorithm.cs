/*
 * Places component layouts that were laid out separately next to each other, in a row or a column,
 * or passes them to a polyomino packer. The constructor copies the caller's list of component
 * layouts, and InternalCompute chooses the arrangement from Settings.PackMode. Row and column
 * modes first sort the components, largest first. They then move each component so the top-left of
 * its bounding box sits at a running cursor. After each component the cursor advances by that
 * box's width or height plus Settings.Offset.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using i2.NuGraph.Concepts;

namespace i2.NuGraph.Layout.Algorithms.Component
{
	/// <summary>
	/// Represents the algorithm to arrange the layouts of separate components.
	/// </summary>
	public sealed class PackedLayoutAlgorithm<TGraph,TVertex,TEdge> : LayoutAlgorithmBase<TGraph,TVertex,TEdge>
		where TGraph:IVertexListGraph<TVertex,TEdge>,IEdgeListGraph<TVertex,TEdge>
		where TEdge:IEdge<TVertex>
	{
		#region Private Members

		/// <summary>
		/// Starting cursor for the row and column arrangements; nothing shown here changes it, so
		/// it stays at (0,0).
		/// </summary>
		private Point mOrigin = new Point();
		private PackedLayoutSettings mSettings;
		private List<Layout<TVertex,TEdge>> mComponentLayouts;

		#endregion

		#region Public Members

		public PackedLayoutAlgorithm(TGraph visitedGraph,Layout<TVertex,TEdge> visitedLayout,List<Layout<TVertex,TEdge>> componentLayouts)
			: base(visitedGraph,visitedLayout)
		{
			mSettings = new PackedLayoutSettings();

			// Copies the list so the Sort calls below reorder only this copy; the layouts
			// themselves are shared and are translated in place.
			mComponentLayouts = new List<Layout<TVertex,TEdge>>(componentLayouts.Count);

			for(int i = 0;i < componentLayouts.Count;++i)
			{
				mComponentLayouts.Add(componentLayouts[i]);
			}
		}

		public PackedLayoutSettings Settings
		{
			get
			{
				return mSettings;
			}
			set
			{
				mSettings = value;
			}
		}

		/// <summary>
		/// Compute implementation.
		/// </summary>
		protected override void InternalCompute()
		{
			// Any PackMode other than Row or Column falls through to polyomino packing.
			switch(mSettings.PackMode)
			{
				case PackMode.Row:
					ArrangeRowFormat();
					break;

				case PackMode.Column:
					ArrangeColumnFormat();
					break;

				default:
					ArrangePackedFormat();
					break;
			}
		}

		#endregion

		#region Private Members

		/// <summary>
		/// Sorts in descending order: more vertices first, then more edges. For example, x with 5
		/// vertices and y with 3 gives 3-5 = -2, so x comes first.
		/// </summary>
		private int CompareComponentLayouts(Layout<TVertex,TEdge> x,Layout<TVertex,TEdge> y)
		{
			int lngResult = y.VertexCount-x.VertexCount;

			if(lngResult == 0)
			{
				lngResult = y.EdgeCount-x.EdgeCount;
			}

			return lngResult;
		}

		private void ArrangeRowFormat()
		{
			double y = mOrigin.Y;
			double x = mOrigin.X;
			double dblOffset = mSettings.Offset;

			mComponentLayouts.Sort(CompareComponentLayouts);

			for(int i = 0;i < mComponentLayouts.Count;++i)
			{
				var componentLayout = mComponentLayouts[i];
				var bbox = componentLayout.BoundingBox();
				// Moves the box's top-left corner onto the cursor. For example, a box at Left 10
				// with Width 40, cursor x 0 and Offset 5 is shifted by -10, and the next x is 45;
				// every box's top lands on the origin's Y.
				var delta = new Vector(x-bbox.Left,y-bbox.Top);
				componentLayout.Translate(delta);
				x = x+bbox.Width+dblOffset;
			}
		}

		private void ArrangeColumnFormat()
		{
			double y = mOrigin.Y;
			double x = mOrigin.X;
			double dblOffset = mSettings.Offset;

			mComponentLayouts.Sort(CompareComponentLayouts);

			for(int i = 0;i < mComponentLayouts.Count;++i)
			{
				var componentLayout = mComponentLayouts[i];
				var bbox = componentLayout.BoundingBox();
				var delta = new Vector(x-bbox.Left,y-bbox.Top);
				componentLayout.Translate(delta);
				// In a column every box's left edge lands on the origin's X, and y advances by the
				// height plus the offset.
				y = y+bbox.Height+dblOffset;
			}
		}

		private void ArrangePackedFormat()
		{
			// This path skips the sort, so the polyomino algorithm receives the components in the
			// order given to the constructor.
			var polyominoLayoutAlgorithm = new PolyominoLayoutAlgorithm<TGraph,TVertex,TEdge>(VisitedGraph,Layout,mComponentLayouts);
			polyominoLayoutAlgorithm.Compute();
		}

		#endregion
	}
}
