using i2.NuGraph.Concepts;

namespace i2.NuGraph.Layout.Algorithms.Tree
{
    public sealed partial class RadialTreeLayoutAlgorithm<TGraph, TVertex, TEdge>
    {
        partial class BfsTree {
            /// <summary>
            /// Returns the other end of v's parent edge, or default for the root and for vertices
            /// the search did not reach.
            /// </summary>
            public TVertex                                  ParentVertex            (TVertex v)  {
                TEdge e = ParentEdge(v);
                return null == e ? default(TVertex) : e.GetOtherVertex(v);
            }
            /// <summary>
            /// Records an edge by which the search reached a new vertex. The edge may point either
            /// way: its parent end is the one already in the tree, the root or a vertex with a
            /// parent edge.
            /// </summary>
            void                                            TreeEdge                (TEdge e)  {
                TVertex parent = e.Vertex1.Equals(mRootVertex) || null != mParentEdge[e.Vertex1] ? e.Vertex1 : e.Vertex2;
                mParentEdge[e.GetOtherVertex(parent)] = e;
                mChildEdges[parent].Add(e);
            }
        }
    }
}
