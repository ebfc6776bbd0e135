using System;
using System.Collections.Generic;

using i2.NuGraph.Concepts;

namespace i2.NuGraph.Layout.Algorithms.Tree
{
    /// <summary>
    /// Implements Andreas Buchheim's unified Walker algorithm extension of both the 
    /// Reingold/Tilford and Walker algorithms to run in linear time.
    /// </summary>
    public sealed class WalkersTreeLayoutAlgorithm<TGraph, TVertex, TEdge> :
        LayoutAlgorithmBase<TGraph, TVertex, TEdge>
        where TGraph : IVertexListGraph<TVertex, TEdge>, IEdgeListGraph<TVertex, TEdge>, IDirectedAdjacencyListGraph<TVertex, TEdge>
        where TEdge : IEdge<TVertex>
        where TVertex : class
    {
        /// <summary>
        /// Determines how the resulting tree gets laid out.
        /// </summary>
        public enum Orientation
        {
            /// <summary>
            /// Specifies that the tree is laid out with the root at the left and
            /// the tree extends to the right.
            /// </summary>
            LEFT_RIGHT,
            /// <summary>
            /// Specifies that the tree is laid out with the root at the right and
            /// the tree extends to the left.
            /// </summary>
            RIGHT_LEFT,
            /// <summary>
            /// Specifies that the tree is laid out with the root at the top and
            /// the tree extends to the bottom.
            /// </summary>
            TOP_BOTTOM,
            /// <summary>
            /// Specifies that the tree is laid out with the root at the bottom and
            /// the tree extends to the top.
            /// </summary>
            BOTTOM_TOP
        }

        /// <summary>
        /// Orientation decides which node extent counts as breadth or depth in Spacing and
        /// UpdateDepths, so it must be set before the layout is computed.
        /// </summary>
        Orientation m_orientation = Orientation.TOP_BOTTOM;

        double m_dspace = 80;					// space between depth-levels
        double m_bspace = 8;					// space between neighboring nodes
        double m_tspace = 40;					// space between subtrees

        int m_maxDepth = 0;					// depth of the current tree

        double m_ax = 0.0d;					// position offset (x)
        double m_ay = 0.0d;					// position offset (y)

        /// <summary>
        /// During FirstWalk this is indexed by depth with the root at 1. UpdateDepths grows it as
        /// deeper levels appear, and DetermineDepths turns it into cumulative offsets.
        /// </summary>
        double[] m_depths = new double[10];			// levels of the tree

        // node-params
        Dictionary<TVertex, Params> mVertexParams;

        /// <summary>
        /// Holds per-vertex state of the two passes. prelim and mod are relative to the parent, and
        /// ancestor starts as the vertex itself.
        /// </summary>
        sealed class Params
        {
            public double prelim;				// intermediate pos
            public double mod;					// pos-modify for subtree (1st pass)
            public double shift;				// pos-shift for subtree (2nd pass)
            public double change;				// pos-change for subtree (2nd pass)
            public int number;					// number of node from left

            public TVertex ancestor; 			// temporary
            public TVertex thread;				// temporary (part of contour)

            public Params(TVertex v)
            {
                prelim = 0;    				// intermediate pos
                mod = 0;			    		// pos-modify for subtree (1st pass)
                shift = 0;		    			// pos-shift for subtree (2nd pass)
                change = 0;					// pos-change for subtree (2nd pass)
                ancestor = v; 		// temporary
                thread = default(TVertex);				// temporary (part of contour)
                number = 0;					// number of node from left
            }
        }

        TreeGraph mTreeGraph;

        /// <summary>
        /// Child and sibling links are derived once from out-edges. Each edge source is the parent
        /// of its target, and sibling order follows the order OutEdges returns.
        /// </summary>
        sealed class TreeGraph
        {
            TGraph mVisitedGraph;
            TVertex mRootVertex;
            Dictionary<TVertex, TVertex> mParent = new Dictionary<TVertex, TVertex>();
            Dictionary<TVertex, TVertex> mFirstChild = new Dictionary<TVertex, TVertex>();
            Dictionary<TVertex, TVertex> mLastChild = new Dictionary<TVertex, TVertex>();
            Dictionary<TVertex, TVertex> mNextSibling = new Dictionary<TVertex, TVertex>();
            Dictionary<TVertex, TVertex> mPrevSibling = new Dictionary<TVertex, TVertex>();

            public TreeGraph(TGraph g)
            {
                mVisitedGraph = g;
                mRootVertex = default(TVertex);

                // This runs in O(|V|+|E|)
                foreach (TVertex vNext in mVisitedGraph.Vertices)
                {
                    // Every vertex gets explicit null entries, so sibling and parent lookups
                    // return null instead of throwing KeyNotFoundException.
                    mPrevSibling[vNext] = default(TVertex);
                    mNextSibling[vNext] = default(TVertex);
                    mParent[vNext] = default(TVertex);
                }

                // For each node, run through the edgelist and extract the nodes
                // edges. The edge nodes are "children" of the node.
                //
                // This runs in O(|V|+|E|)
                TVertex first, last, other, prev;
                foreach (TVertex vNext in mVisitedGraph.Vertices)
                {
                    first = default(TVertex);
                    last = default(TVertex);
                    prev = default(TVertex);
                    foreach (TEdge outEdgeNext in mVisitedGraph.OutEdges(vNext))
                    {
                        other = GraphUtilities.Opposite(outEdgeNext, vNext);
                        mParent[other] = vNext;
                        if (prev == null)
                        {
                            first = other;
                        }
                        else
                        {
                            mNextSibling[prev] = other;
                            mPrevSibling[other] = prev;
                        }
                        prev = other;
                        last = other;
                    }
                    // Leaves store null here too, which ends the sibling and contour walks.
                    mFirstChild[vNext] = first;
                    mLastChild[vNext] = last;
                }

                // find the root
                foreach (TVertex vNext in mVisitedGraph.Vertices)
                {
                    // The loop does not stop at the first match: with several parentless vertices,
                    // the last one enumerated becomes the root. If every vertex has a parent, Root
                    // stays null.
                    if (mParent[vNext] == null)
                    {
                        mRootVertex = vNext;
                    }
                }
            } // TreeGraph


            public bool IsRoot(TVertex v)
            {
                // The null test keeps IsRoot(null) false while no root exists.
                return (v == mRootVertex) && (v != null);
            }

            public TVertex Root
            {
                get
                {
                    return mRootVertex;
                }
            }

            public TVertex Parent(TVertex v)
            {
                return mParent[v];
            }

            public bool IsLeaf(TVertex v)
            {
                return mVisitedGraph.IsOutEdgesEmpty(v);
            }

            public int ChildCount(TVertex v)
            {
                return mVisitedGraph.OutDegree(v);
            }

            public TVertex FirstChild(TVertex v)
            {
                return mFirstChild[v];
            }

            public TVertex LastChild(TVertex v)
            {
                return mLastChild[v];
            }

            public TVertex NextSibling(TVertex c)
            {
                return mNextSibling[c];
            }

            public TVertex PreviousSibling(TVertex c)
            {
                return mPrevSibling[c];
            }
        } // TreeGraph


        /// <summary>
        /// Create an instance of the algorithm.
        /// </summary>
        /// <param name="visitedGraph">The graph.</param>
        public WalkersTreeLayoutAlgorithm(TGraph visitedGraph) :
            this(visitedGraph, new Layout<TVertex, TEdge>(visitedGraph.Vertices, visitedGraph.Edges))
        {
        } // WalkersTreeLayout()

        /// <summary>
        /// Create an instance of the algorithm.
        /// </summary>
        /// <param name="visitedGraph">The graph.</param>
        /// <param name="layout">A layout instance to operate on.</param>
        public WalkersTreeLayoutAlgorithm(TGraph visitedGraph, Layout<TVertex, TEdge> layout) :
            base(visitedGraph, layout)
        {
            // Tree links reflect the graph as it is now. Vertices added later have no entries, and
            // lookups for them throw KeyNotFoundException.
            mVertexParams = new Dictionary<TVertex, Params>();
            foreach (TVertex v in base.VisitedGraph.Vertices)
            {
                mVertexParams.Add(v, new Params(v));
            }
            mTreeGraph = new TreeGraph(base.VisitedGraph);
        } // WalkersTreeLayout()

        /// <summary>
        /// The orientation of the resulting tree layout.
        /// </summary>		
        /// <seealso cref="Orientation">Orientation</seealso>
        public Orientation Orientation1
        {
            get
            {
                return m_orientation;
            }

            set
            {
                m_orientation = value;
            }
        }

        /// <summary>
        /// The space between different tree levels (depth).
        /// </summary>
        public double DepthSpacing
        {
            get
            {
                return m_dspace;
            }

            set
            {
                m_dspace = value;
            }
        }

        /// <summary>
        /// The space between neighboring nodes (breadth).
        /// </summary>
        public double BreadthSpacing
        {
            get
            {
                return m_bspace;
            }

            set
            {
                m_bspace = value;
            }
        }

        /// <summary>
        /// The space between subtrees.
        /// </summary>
        public double SubtreeSpacing
        {
            get
            {
                return m_tspace;
            }

            set
            {
                m_tspace = value;
            }
        }

        protected override void InternalCompute()
        {
            if (VisitedGraph.IsVerticesEmpty)
            {
                return;
            }

            Layout.ClearAllEdgePaths();

            m_maxDepth = 0;
            m_ax = 0.0;
            m_ay = 0.0;
            // Each run starts from fresh level extents and per-vertex state.
            m_depths = new double[10];
            foreach (TVertex v in VisitedGraph.Vertices)
            {
                mVertexParams[v] = new Params(v);
            }

            // Root is null when every vertex has a parent, and the dictionary lookup then throws
            // on the null key.
            TVertex r = mTreeGraph.Root;
            Params p = GetParams(r);

            // FirstWalk fills m_depths and the relative positions, and DetermineDepths must turn
            // level extents into offsets before SecondWalk reads them. Starting from -prelim puts
            // the root at breadth 0 relative to the offsets.
            FirstWalk(r, 0, 1);
            DetermineDepths();
            SecondWalk(r, -p.prelim, 0);
        }

        Params GetParams(TVertex v)
        {
            return mVertexParams[v];
        }

        double Spacing(TVertex l, TVertex r, bool siblings)
        {
            bool vLayout = m_orientation == Orientation.TOP_BOTTOM || m_orientation == Orientation.BOTTOM_TOP;

            // Positions are node centers, so half of each node's breadth extent is added to the
            // gap. Siblings use BreadthSpacing; contour neighbours from different subtrees use
            // SubtreeSpacing. Example: widths 40 and 60 with spacing 8 give 58.
            return (siblings ? m_bspace : m_tspace) + 0.5d * 
                (vLayout ? GetWidth(l) + GetWidth(r) : GetHeight(l) + GetHeight(r));
        }

        void UpdateDepths(int depth, TVertex v)
        {
            bool vLayout = m_orientation == Orientation.TOP_BOTTOM || m_orientation == Orientation.BOTTOM_TOP;

            double h = vLayout ? GetHeight(v) : GetWidth(v);
            if (m_depths.Length <= depth)
            {
                // depth rises one level at a time, so a resize happens exactly when depth equals
                // the length. From 10 the array grows to 15, and the new entries start at 0.
                Array.Resize(ref m_depths, 3 * depth / 2);
            }
            // A level's extent is the largest among its nodes.
            m_depths[depth] = System.Math.Max(m_depths[depth], h);
            m_maxDepth = System.Math.Max(m_maxDepth, depth);
        }

        void DetermineDepths()
        {
            // FirstWalk records level k at index k, while SecondWalk reads index k - 1. So each
            // entry becomes the summed extents of all levels above it plus one DepthSpacing per
            // gap. Example: root height 30, child height 20, spacing 80: children sit at 110 and
            // grandchildren at 210. The deepest index is never read.
            for (int i = 1; i < m_maxDepth; ++i)
            {
                m_depths[i] += m_depths[i - 1] + m_dspace;
            }
        }

        void FirstWalk(TVertex n, int number, int depth)
        {
            Params np = GetParams(n);
            // number is the child's index among its siblings, and MoveSubtree divides shifts by
            // differences of it.
            np.number = number;
            UpdateDepths(depth, n);

            if (mTreeGraph.IsLeaf(n))
            {
                TVertex l = mTreeGraph.PreviousSibling(n);
                if (l == null)
                {
                    // A leftmost leaf starts at 0 relative to its parent. Later siblings go one
                    // Spacing right of their left neighbour.
                    np.prelim = 0;
                }
                else
                {
                    np.prelim = GetParams(l).prelim + Spacing(l, n, true);
                }
            } // if leaf
            else
            { // if !leaf
                TVertex leftmost = mTreeGraph.FirstChild(n);
                TVertex rightmost = mTreeGraph.LastChild(n);

                TVertex defaultAncestor = leftmost; //child(n,0)
                TVertex next = leftmost;
                int c = 0;
                // Children are walked post-order. Apportion pushes each one clear of its already
                // placed left siblings before the next is walked.
                while (next != null)
                {
                    FirstWalk(next, c, depth + 1);
                    defaultAncestor = Apportion(next, defaultAncestor);
                    c++;
                    next = mTreeGraph.NextSibling(next);
                }
                // Shifts queued by MoveSubtree for the siblings in between are applied once, after
                // all children are placed, which keeps the pass linear.
                ExecuteShifts(n);

                // A parent without a left sibling centers over its outermost children. One with a
                // left sibling keeps its own slot, and mod records how far its children must move
                // to sit under it. Example: children at 0 and 58 give midpoint 29, and a slot at
                // 100 gives mod 71.
                double midpoint = 0.5 * (GetParams(leftmost).prelim + GetParams(rightmost).prelim);

                TVertex l = mTreeGraph.PreviousSibling(n);
                if (l != null)
                {
                    np.prelim = GetParams(l).prelim + Spacing(l, n, true);
                    np.mod = np.prelim - midpoint;
                } // if l != NULL
                else
                { // if l == NULL
                    np.prelim = midpoint;
                } // if l == NULL
            } // if !leaf
        } // FirstWalk()

        /// <summary>
        /// Compares the right contour of the left siblings' subtrees with the left contour of v's
        /// subtree, level by level, and moves v's subtree right wherever the two are closer than
        /// Spacing allows. Returns the default ancestor for the next sibling.
        /// </summary>
        TVertex Apportion(TVertex v, TVertex a)
        {
            TVertex w = mTreeGraph.PreviousSibling(v);
            if (w != null)
            {
                // in buchheim notation:
                // i == inner; o == outer; r == right; l == left; r = +; l = -
                TVertex vir, vor, vil, vol;
                vir = vor = v;
                vil = w;
                // vol starts at the leftmost sibling, so the outer left contour spans the whole
                // sibling forest.
                vol = mTreeGraph.FirstChild(mTreeGraph.Parent(vir));

                double sir, sor, sil, sol;
                // The s values sum mod down each contour path; adding them to prelim puts nodes
                // from different subtrees in a common frame.
                sir = GetParams(vir).mod;
                sor = GetParams(vor).mod;
                sil = GetParams(vil).mod;
                sol = GetParams(vol).mod;

                TVertex nright = NextRight(vil);
                TVertex nleft = NextLeft(vir);
                while (nright != null && nleft != null)
                {
                    vil = nright;
                    vir = nleft;
                    vol = NextLeft(vol);
                    vor = NextRight(vor);
                    // Marks v as owner of the right outer contour, which Ancestor later uses to
                    // find the left sibling subtree involved in a conflict.
                    GetParams(vor).ancestor = v;
                    double shift = GetParams(vil).prelim + sil - (GetParams(vir).prelim + sir) + Spacing(vil, vir, false);
                    if (shift > 0)
                    {
                        // Only v and the conflicting subtree move now; siblings between them are
                        // moved later by ExecuteShifts.
                        MoveSubtree(Ancestor(vil, v, a), v, shift);
                        sir += shift;
                        sor += shift;
                    }
                    sil += GetParams(vil).mod;
                    sir += GetParams(vir).mod;
                    sol += GetParams(vol).mod;
                    sor += GetParams(vor).mod;
                    nright = NextRight(vil);
                    nleft = NextLeft(vir);
                }
                // The left forest is deeper, so v's right outer contour is threaded onto it. mod
                // is adjusted so positions along the thread stay correct.
                if (nright != null && NextRight(vor) == null)
                {
                    Params vorp = GetParams(vor);
                    vorp.thread = nright;
                    vorp.mod += sil - sor;
                }
                // v's subtree is deeper, so the leftmost contour is threaded into it and v becomes
                // the default ancestor for later siblings.
                if (nleft != null && NextLeft(vol) == null)
                {
                    Params volp = GetParams(vol);
                    volp.thread = nleft;
                    volp.mod += sir - sol;
                    a = v;
                }
            } // if w != NULL
            return a;
        } // Apportion()

        TVertex NextLeft(TVertex n)
        {
            TVertex c = mTreeGraph.FirstChild(n);
            // A leaf continues along its thread, so contours can be followed past shallower
            // subtrees.
            return (c != null) ? c : GetParams(n).thread;
        }

        TVertex NextRight(TVertex n)
        {
            TVertex c = mTreeGraph.LastChild(n);
            return (c != null) ? c : GetParams(n).thread;
        }

        void MoveSubtree(TVertex wm, TVertex wp, double shift)
        {
            Params wmp = GetParams(wm);
            Params wpp = GetParams(wp);
            // wm is expected to be a left sibling of wp, so the difference is positive. Example:
            // numbers 0 and 3 with shift 6: wp moves 6 now, and ExecuteShifts later moves siblings
            // 2 and 1 by 4 and 2, leaving wm in place.
            double subtrees = wpp.number - wmp.number;
            wpp.change -= shift / subtrees;
            wpp.shift += shift;
            wmp.change += shift / subtrees;
            wpp.prelim += shift;
            wpp.mod += shift;
        }

        void ExecuteShifts(TVertex n)
        {
            double shift = 0;
            double change = 0;

            // Walks right to left so each sibling picks up the shifts accumulated from the
            // siblings on its right.
            TVertex c = mTreeGraph.LastChild(n);
            while (c != null)
            {
                Params cp = GetParams(c);
                cp.prelim += shift;
                cp.mod += shift;
                change += cp.change;
                shift += (cp.shift + change);

                c = mTreeGraph.PreviousSibling(c);
            }
        }

        TVertex Ancestor(TVertex vim, TVertex v, TVertex a)
        {
            TVertex p = mTreeGraph.Parent(v);
            Params vimp = GetParams(vim);
            // The ancestor recorded by Apportion is used only when it is a sibling of v; otherwise
            // the default ancestor is used.
            return mTreeGraph.Parent(vimp.ancestor) == p ? vimp.ancestor : a;
        }

        void SecondWalk(TVertex n, double m, int depth)
        {
            Params np = GetParams(n);
            // m is the sum of mod over all ancestors, turning the relative prelim into an absolute
            // breadth.
            SetBreadth(n, (np.prelim + m));
            // Depth indexes here run one below those of FirstWalk; see DetermineDepths.
            SetDepth(n, m_depths[depth]);
            depth++;

            TVertex c = mTreeGraph.FirstChild(n);
            while (c != null)
            {
                SecondWalk(c, m + np.mod, depth);
                c = mTreeGraph.NextSibling(c);
            }
        } // SecondWalk()

        void SetBreadth(TVertex n, double b)
        {
            // Breadth runs along y for horizontal layouts and along x for vertical ones. The
            // reversed orientations do not mirror it.
            switch (m_orientation)
            {
                case Orientation.LEFT_RIGHT:
                case Orientation.RIGHT_LEFT:
                    SetPosY(n, (m_ay + b));
                    break;
                case Orientation.TOP_BOTTOM:
                case Orientation.BOTTOM_TOP:
                    SetPosX(n, (m_ax + b));
                    break;
                default:
                    {
                        break;
                    }
            }
        }

        void SetDepth(TVertex n, double d)
        {
            // The reversed orientations subtract the depth, so the tree grows from the root toward
            // negative coordinates.
            switch (m_orientation)
            {
                case Orientation.LEFT_RIGHT:
                    SetPosX(n, (m_ax + d));
                    break;
                case Orientation.RIGHT_LEFT:
                    SetPosX(n, (m_ax - d));
                    break;
                case Orientation.TOP_BOTTOM:
                    SetPosY(n, (m_ay + d));
                    break;
                case Orientation.BOTTOM_TOP:
                    SetPosY(n, (m_ay - d));
                    break;
                default:
                    {
                        break;
                    }
            }
        }
    } // WalkersTreeLayout
} // Algorithms
