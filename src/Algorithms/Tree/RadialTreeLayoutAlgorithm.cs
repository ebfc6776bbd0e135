/*
 * Places the vertices of a graph on concentric circles around a root vertex, using a breadth-first
 * spanning tree as the hierarchy. InitializeLayout builds that tree from LayoutRoot (or the first
 * vertex) and a fresh Params record per vertex. PerformLayout then works bottom-up to give every
 * vertex an angular width, optionally rescales the ring spacing, and, when the root changed since
 * the previous run, rotates the sweep so the branch toward the old root keeps its direction. The
 * recursive PerformLayout overload splits each parent's angular range among its children in
 * proportion to their widths, in the order of their current angles around the parent. Each child
 * sits mid-slice one ring further out, and the root sits at mOrigin. mPreviousRoot, LayoutRoot and
 * the SetAngularBounds choice persist between runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using i2.NuGraph.Collections;
using i2.NuGraph.Concepts;
using i2.NuGraph.Algorithms.Search;

namespace i2.NuGraph.Layout.Algorithms.Tree
{
 public sealed partial class RadialTreeLayoutAlgorithm<TGraph, TVertex, TEdge>
    : LayoutAlgorithmBase<TGraph, TVertex, TEdge>
        where TGraph : IVertexListGraph<TVertex, TEdge>,
        IEdgeListGraph<TVertex, TEdge>,
        IAdjacencyListGraph<TVertex, TEdge>
        where TEdge : IEdge<TVertex>
    {
        /// <summary>
        /// Starting radius increment; AutoScale can replace it through SetScale.
        /// </summary>
        public static   int DEFAULT_RADIUS = 80;
        /// <summary>
        /// Subtracted from the half-size of Bounds in SetScale, so the outermost ring stays this
        /// far inside the bounds.
        /// </summary>
        static int MARGIN = 30;

        /// <summary>
        /// Depth of the deepest tree vertex, with the root at depth 0; CalculateAngularWidth
        /// rebuilds it on each run, and SetScale and PerformLayout read it.
        /// </summary>
        private int                                                                                                     mMaxDepth;
        /// <summary>
        /// Distance between successive rings: children of the root sit at this radius,
        /// grandchildren at twice it, and so on.
        /// </summary>
        private double                                                                                                  mRadiusIncrement = DEFAULT_RADIUS;
        /// <summary>
        /// Start and end angle of the root's sweep, in radians, since they feed Math.Cos and
        /// Math.Sin.
        /// </summary>
        private double                                                                                                  mTheta1;
        private double                                                                                                  mTheta2;
        /// <summary>
        /// Once SetAngularBounds sets this, nothing clears it, so later runs neither reset the
        /// sweep to a full circle nor rotate it for a new root.
        /// </summary>
        private bool                                                                                                    mSetTheta;
        private bool                                                                                                    mAutoScale;
        private Rect                                                                                                     mBounds;
        /// <summary>
        /// Centre of every ring; the root is placed exactly here.
        /// </summary>
        private Point                                                                                                    mOrigin;
        private TVertex                                                                                                  mLayoutRoot;
        /// <summary>
        /// Root of the previous run, compared with the current root in CalculateAngularBounds to
        /// decide whether the sweep must turn.
        /// </summary>
        private TVertex                                                                                                  mPreviousRoot;
        /// <summary>
        /// Per-vertex angular width and slice angle, rebuilt on every run.
        /// </summary>
        private Dictionary<TVertex, Params>                                                                              mVertexParams;
        private BfsTree                                                                                                 mTree;

        /// <summary>
        /// Builds a Layout over the graph's own vertex and edge collections.
        /// </summary>
        public                                                                                                          RadialTreeLayoutAlgorithm (TGraph visitedGraph)
                                                                                                                        : this(visitedGraph, new Layout<TVertex,  TEdge>(visitedGraph.Vertices, visitedGraph.Edges)) { }
        public                                                                                                          RadialTreeLayoutAlgorithm (TGraph visitedGraph, Layout<TVertex,  TEdge> layout) 
                                                                                                                        : base (visitedGraph, layout) { }
        public TVertex                                                                                                  LayoutRoot                                  {  get { return mLayoutRoot; } set { mLayoutRoot = value; }  }
        public double                                                                                                   RadiusIncrement                             {  get { return mRadiusIncrement; } set { mRadiusIncrement = value; }  }
        public bool                                                                                                     AutoScale                                   {  get { return mAutoScale; } set { mAutoScale = value; }  }
        public Rect                                                                                                      Bounds                                      {  get { return mBounds; } set { mBounds = value; }  }

        /// <summary>
        /// A graph without vertices or edges is left as it is.
        /// </summary>
        protected override void                                                                                         InternalCompute             ()              {  if (InitializeLayout())  PerformLayout( );  }
        /// <summary>
        /// Keeps the root of the last run, so CalculateAngularBounds can turn the sweep when the root
        /// changes. Unless SetAngularBounds was called, the sweep is a full circle starting at angle 0.
        /// </summary>
        bool                                                                                                            InitializeLayout        ()  {
        	// Runs first, so edge paths are cleared even when the graph turns out to have no
        	// vertices or edges.
        	Layout.ClearAllEdgePaths();
        
        //  perform initializations at the beginning of the algorithm
            if (! mSetTheta)  {  mTheta1 = 0;  mTheta2 = mTheta1 + 2 * Math.PI;  }

        //  are there any vertices in the graph?
            if (VisitedGraph.VertexCount == 0 || VisitedGraph.EdgeCount == 0 )  return false;

            // A chosen root stays in mLayoutRoot, so the next run reuses it instead of picking
            // again.
            if( null == mLayoutRoot )   mLayoutRoot = SelectRoot( );

        //  create a BFS tree
            mTree           = new BfsTree(VisitedGraph,  mLayoutRoot );

        //  add a Param blob to each vertex
            mVertexParams = new Dictionary<TVertex, Params>( );
            // Every vertex of the graph gets a record, including any the search does not reach, so
            // the dictionary lookups in the layout find an entry for each tree vertex.
            foreach (TVertex v in VisitedGraph.Vertices ) mVertexParams.Add(v, new Params( ));
            return true;
        }
        /// <summary>
        /// Returns the first vertex the graph enumerates; the default value is only reachable for
        /// an empty graph, which InitializeLayout rules out before calling.
        /// </summary>
        TVertex                                                                                                         SelectRoot              ()  {
            foreach (TVertex v in VisitedGraph.Vertices ) {  return v;  }
            return default(TVertex);
        }
        /// <summary>
        /// Fixes the sweep to start at theta and span width radians; for example theta 0 and width
        /// π lays the tree out on a half circle.
        /// </summary>
        public void                                                                                                     SetAngularBounds        (double theta, double width)  { mTheta1 = theta;  mTheta2 = theta + width;  mSetTheta = true; }
        void                                                                                                            PerformLayout           ()  {
            TVertex v       = mLayoutRoot;
                Params p    = mVertexParams[v];

        //  calculate the angular widths at each vertex
            mMaxDepth   = 0;
            // Widths come first because SetScale needs mMaxDepth and the sweep rotation needs
            // widths. The recursive layout reads positions from the previous run, so the sweep
            // must be decided before it moves any vertex.
            CalculateAngularWidth( v, 0 );

        //  if AutoScale is true, override the radius increment, using the Bounds property, if possible
            if( mAutoScale )  SetScale( Bounds );

        //  assume initial sweep is theta2 - theta1, unless user specified otherwise
            if( ! mSetTheta)  CalculateAngularBounds( v );

        //  if MaxDepth == 0, there is no graph to layout!
            if (mMaxDepth > 0)  PerformLayout( v, mRadiusIncrement, mTheta1, mTheta2 );

            // The root is placed last because the recursion only positions children.
            SetPosX( v, mOrigin.X);
            SetPosY( v, mOrigin.Y);

            // The root's slice is the whole sweep, for example 2π for a full circle.
            p.angle = mTheta2 - mTheta1;
        }
        void                                                                                                            SetScale                (Rect bounds) {
            // For example, Bounds of 400 by 300 gives r = 150. With depth 3 the increment becomes
            // (150 - 30) / 3 = 40. A depth of 0 leaves the increment unchanged.
            var r = Math.Min(bounds.Width, bounds.Height) / 2;
            if (mMaxDepth > 0)  {  mRadiusIncrement = (r - MARGIN) / mMaxDepth;  }
        }
        /// <summary>
        /// A leaf's width is its diameter divided by its depth, so a vertex of diameter 20 at depth
        /// 2 needs 10. An inner vertex needs the larger of that and the sum of its children's
        /// widths. The root at depth 0 has a minimum of 0, so its width is just its children's sum.
        /// The recursion also raises mMaxDepth to the deepest depth visited.
        /// </summary>
        double                                                                                                          CalculateAngularWidth   (TVertex v,  int d) {
            if (d > mMaxDepth)    mMaxDepth = d;

        //  calculate the angular width required by the children
            var width = 0.0;

            var size = Layout.Geometry(v);
            var minw = d == 0 ? 0 : size.Diameter / d;

                if (mTree.ChildCount(v) > 0)  {
                    foreach (TVertex c in mTree.ChildVertices(v) ) {
                        width += CalculateAngularWidth(c, d + 1);
                    }
                    width = Math.Max(minw, width); // don't let the width get too small
                }
                else  {
                    width = minw;
                }

        //  add a special Param blob to the vertex along with the angular width
            mVertexParams[v].width = width;
            return width;
        }
        /// <summary>
        /// When the root changes, the method walks up from the old root in the new tree until the
        /// next step is the new root r. That leaves last as r's child on the path to the old root.
        /// The start angle is then chosen so the centre of last's slice points where last currently
        /// lies. If the walk meets a null parent first, only the root is recorded and the sweep
        /// stays as it was.
        /// </summary>
        void                                                                                                            CalculateAngularBounds (TVertex r)  {
            if (null == mPreviousRoot || r.Equals(mPreviousRoot))  {
                mPreviousRoot = r;
                return;
            }

            // Holds the vertex being climbed from; it ends as the child of r that leads toward the
            // old root.
            TVertex last = mPreviousRoot;
            TVertex parent;
            while (true) {
                parent = mTree.ParentVertex (last);
                if (r.Equals(parent) )        {
                  break;
                }
                if (null == parent )  {
                  mPreviousRoot = r;
                  return;
                }
                last = parent;
            }

        //  determine how much the parent should be shifted in CCW and CW directions
            var weightED = 0.0;
            // Sums the widths of r's children that come before last in angular order, which gives
            // the offset of last's slice from the sweep start.
            foreach( TVertex child in  SortedChildren(r) )  {
                if (child.Equals(last))
                break;
                weightED += mVertexParams[child].width;
            }

            var weightVW = mVertexParams[r].width;
            var weightEW = mVertexParams[last].width;

            // Example: r has width 1.0, the children before last sum to 0.25 and last has width
            // 0.5, so the shift is -2π × 0.5 = -π. If last lies at angle π/2 from r, mTheta1
            // becomes -π/2 and last's slice centre lands at π/2 again.
            var shiftCCW = -2.0 * Math.PI * ((weightED + weightEW / 2.0) / weightVW);

            // These are still the previous run's positions, because the new layout has not yet
            // moved any vertex.
            var dy = GetPosY(last) - GetPosY(r);
            var dx = GetPosX(last) - GetPosX(r);

            mTheta1          = shiftCCW + Math.Atan2(dy, dx);
            mTheta2          = mTheta1  + 2.0 * Math.PI;
            mPreviousRoot    = r;
        }
        /// <summary>
        /// Brings an angle into the range 0 to 2π by whole turns, so -π/2 becomes 3π/2; exactly 2π
        /// is left as it is.
        /// </summary>
        static double                                                                                                   Normalize               (double angle) {
            for(; angle > 2 * Math.PI; angle -= 2 * Math.PI);
            for(; angle < 0.0;         angle += 2 * Math.PI);
            return angle;
        }
        /// <summary>
        /// Orders n's children by their angle around n, measured from the direction toward n's
        /// parent, so the sequence starts just after the parent's side and runs in increasing
        /// angle. For the root there is no parent and the offset is 0. Example: with the parent at
        /// angle π, a child at π/2 gets 3π/2 and a child at 3π/2 gets π/2, so the second child
        /// comes first.
        /// </summary>
        IEnumerable<TVertex>                                                                                            SortedChildren          (TVertex n )  {
            TVertex p       = mTree     .   ParentVertex(n);
            var     offset  = 0.0;

            if (null != p) {
                var y     = GetPosY(p) - GetPosY(n);
                var x     = GetPosX(p) - GetPosX(n);
                offset  = Normalize( Math.Atan2(y,x) );
            }

            var list = new List<TVertex>( mTree.ChildVertices(n) );
            var angles = new Dictionary<TVertex,double>();

            foreach (TVertex c in mTree.ChildVertices(n) ) {
                var y   = GetPosY(c) - GetPosY(n);
                var x   = GetPosX(c) - GetPosX(n);
                angles[c] = Normalize(-offset + Math.Atan2(y,x));
            }

            // The sort is driven by the angle table through this comparer.
            var comparer = new DictionaryComparer<TVertex,double>(angles);
            list.Sort(comparer);
            return list;
        }
        /// <summary>
        /// Gives each child of n a share of the range theta1 to theta2 equal to its width divided
        /// by n's width. It places the child mid-slice at radius r, recursing first into children
        /// that have children of their own. Example: n has width 0.6 and children of width 0.2 and
        /// 0.4 over a full circle, so they get slices of 2π/3 and 4π/3, centred at theta1 + π/3 and
        /// theta1 + 4π/3.
        /// </summary>
        void                                                                                                            PerformLayout           (TVertex n, double r, double theta1, double theta2)       {
            var     deltaTheta  = theta2 - theta1;
            var     deltaHalf   = deltaTheta / 2.0;
            var     parentWidth = mVertexParams[n].width;
            double  sj,ws         = 0.0;
            Params  p;

            foreach( TVertex v in  SortedChildren( n ) )  {
                p   = mVertexParams[v];
                // A zero parent width falls back to equal shares. When n's own minimum width
                // exceeded its children's sum, the shares add up to less than 1 and the end of the
                // range stays empty.
                sj  = parentWidth > 0 ? p.width / parentWidth : 1.0 / mTree.ChildCount(n);
                // The subtree is laid out before v itself is moved. This way the sorting inside
                // the recursion still sees the previous positions of v and its ancestors.
                if (mTree.ChildCount(v) > 0)   PerformLayout(v, r + mRadiusIncrement, theta1 + ws * deltaTheta, theta1 + (ws + sj) * deltaTheta);
                SetPolarLocation(v, n, r, theta1 + ws * deltaTheta + sj * deltaHalf);
                p.angle = sj * deltaTheta;

                ws += sj;
            }
        }
        /// <summary>
        /// Converts polar to Cartesian around mOrigin, so r = 80 and t = π/2 give (origin.X,
        /// origin.Y + 80).
        /// </summary>
        void                                                                                                            SetPolarLocation        (TVertex v, TVertex p, double r, double t) {
        //  just translate from polar to Cartesian coordinates
            SetPosX( v,mOrigin.X + ( r * Math.Cos( t ) ));
            SetPosY( v,mOrigin.Y + ( r * Math.Sin( t ) ));
        }
        #region BfsTree
            partial class BfsTree {
                /// <summary>
                /// Spanning tree produced by one breadth-first search from the root, stored as a
                /// parent edge and a child edge list per vertex.
                /// </summary>
                TGraph                                          mVisitedGraph;
                TVertex                                         mRootVertex;
                Dictionary<TVertex, TEdge>                      mParentEdge;
                Dictionary<TVertex, List<TEdge>>                mChildEdges;

                public                                          BfsTree (TGraph g,  TVertex root) {
                    mParentEdge                                 = new Dictionary<TVertex, TEdge     >();
                    mChildEdges                                 = new Dictionary<TVertex, List<TEdge>>();
                    mVisitedGraph                               = g;
                    mRootVertex                                 = root;

                    // The handlers are attached before Compute so they see every vertex
                    // initialization and tree edge the search reports.
                    BreadthFirstSearchAlgorithm<TGraph, TVertex, TEdge>    bfs   = new BreadthFirstSearchAlgorithm<TGraph, TVertex, TEdge>(mVisitedGraph);
                    bfs.InitializeVertex                       += InitializeVertex;
                    bfs.TreeEdge                               += TreeEdge;
                    bfs.Compute(mRootVertex);
                }
                /// <summary>
                /// Each vertex starts with a default parent edge and an empty child list, so leaves
                /// report zero children rather than missing entries.
                /// </summary>
                void                                            InitializeVertex        (TVertex v )  { mParentEdge[v] = default(TEdge);  mChildEdges[v] = new List<TEdge> (); }

                public TEdge                                    ParentEdge              (TVertex v)  { 
                    // The root has no parent edge, so the default value is returned without a
                    // lookup.
                    if( v.Equals(mRootVertex) )      return default(TEdge);
                    return mParentEdge[v];  
                }
                /// <summary>
                /// Uses the dictionary indexer, so a vertex the search never initialized raises
                /// KeyNotFoundException.
                /// </summary>
                public int                                      ChildCount              (TVertex v)  { return mChildEdges[v].Count; }
                public IEnumerable<TEdge>                       ChildEdges              (TVertex v)  { return mChildEdges[v]; }
                /// <summary>
                /// Yields lazily, taking from each child edge the end that is not v.
                /// </summary>
                public IEnumerable<TVertex>                     ChildVertices           (TVertex v)  { foreach (var e in mChildEdges[v]) yield return e.GetOtherVertex(v); }
            }
        #endregion
        /// <summary>
        /// width is the angular need computed by CalculateAngularWidth; angle is the slice size
        /// assigned during layout.
        /// </summary>
        class                                                                                                           Params {
            public double                                                                                               width;
            public double                                                                                               angle;
            public object                                                                                               clone ()              { return new Params() { width = this.width, angle = this.angle } ; }
        }
    }
}
