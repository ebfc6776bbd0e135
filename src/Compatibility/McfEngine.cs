/*
 * Wraps a minimum-cost-flow problem, numbered by 1-based node and arc numbers, around a network
 * simplex solver. The constructor makes n nodes and m arcs with zero data. Callers then add node
 * supplies, fill arcs with SetArc, call Run, and read back flows, potentials and MinCost. Run
 * rebuilds a graph from the lists on each call and copies results back only when the solver
 * reports an optimal solution. The problem can also be written out as an attribute-record text
 * file or in DIMACS min format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using i2.NuGraph.Algorithms.MinimumCostFlow;
using i2.NuGraph.Concepts;
using i2.NuGraph.Representations;

namespace i2.NuGraph.Layout.Compatibility
{
    public class McfEngine
    {
        /// <summary>
        /// Each entry's Index equals its list position; the public methods use k-1 to turn 1-based
        /// numbers into that position.
        /// </summary>
        private List<Node> mNodeList;
        private List<Arc> mArcList;
        /// <summary>
        /// Total cost of the last optimal Run, and 0 until one succeeds.
        /// </summary>
        private long mMinCost;

        public McfEngine(int n, int m)
        {
            mNodeList = new List<Node>(n);
            for (int index = 0; index < n; index++)
            {
                Node node = new Node(index);
                mNodeList.Add(node);
            }

            mArcList = new List<Arc>(m);
            for (int index = 0; index < m; index++)
            {
                Arc arc = new Arc(index);
                mArcList.Add(arc);
            }

            mMinCost = 0L;
        }

        public int NodeCount
        {
            get { return mNodeList.Count; }
        }

        public int ArcCount
        {
            get { return mArcList.Count; }
        }

        public long MinCost
        {
            get { return mMinCost; }
        }

        /// <summary>
        /// Adds to the current supply rather than replacing it: SetNodeSupply(3, 5) followed by
        /// SetNodeSupply(3, -2) leaves node 3 at 3. Positive values are supplies and negative
        /// values are demands, as the DIMACS dump states.
        /// </summary>
        public void SetNodeSupply(int k, int bk)
        {
            mNodeList[k - 1].Supply += bk;
        }

        public int GetNodeSupply(int k)
        {
            return mNodeList[k - 1].Supply;
        }

        public int GetNodePotential(int k)
        {
            return mNodeList[k - 1].Potential;
        }

        /// <summary>
        /// tk and hk are 1-based node numbers for the tail and head; lk and uk bound the flow, and
        /// ck is the unit cost. Numbers out of range throw from the list indexers.
        /// </summary>
        public void SetArc(int k, int tk, int hk, int lk, int uk, int ck)
        {
            Arc arc = mArcList[k - 1];
            arc.Source = mNodeList[tk - 1];
            arc.Target = mNodeList[hk - 1];
            arc.MinFlow = lk;
            arc.MaxFlow = uk;
            arc.Cost = ck;
        }

        /// <summary>
        /// Converts node numbers back to 1-based, the same convention that SetArc takes.
        /// </summary>
        public void GetArc(int k, out int tk, out int hk, out int lk, out int uk, out int ck)
        {
            Arc arc = mArcList[k - 1];
            tk = arc.Source.Index + 1;
            hk = arc.Target.Index + 1;
            lk = arc.MinFlow;
            uk = arc.MaxFlow;
            ck = arc.Cost;
        }

        /// <summary>
        /// Flow from the last optimal Run, and 0 before any.
        /// </summary>
        public int GetArcFlow(int k)
        {
            return mArcList[k - 1].Flow;
        }

        public int Run()
        {
            // The graph is rebuilt on every call from all n nodes and m arcs, so each arc is
            // expected to have been given endpoints through SetArc.
            BidirectionalGraph<Node, Arc> graph = new BidirectionalGraph<Node, Arc>(false, true);
            foreach (Node node in mNodeList)
            {
                graph.AddVertex(node);
            }
            foreach (Arc arc in mArcList)
            {
                graph.AddEdge(arc);
            }

            // The solver reads supply, cost and flow bounds straight from the node and arc fields
            // through these lambdas.
            NetworkSimplexAlgorithm<BidirectionalGraph<Node, Arc>, Node, Arc> algorithm =
                new NetworkSimplexAlgorithm<BidirectionalGraph<Node, Arc>, Node, Arc>(
                    graph,
                    SupplyType.GreaterOrEqual,
                    v => v.Supply,
                    e => e.Cost,
                    e => e.MinFlow,
                    e => e.MaxFlow,
                    0,
                    false,
                    false);
            algorithm.Compute();

            // 0 means optimal; any other outcome returns 1 and leaves potentials, flows and
            // MinCost as they were.
            int result = algorithm.ProblemType == ProblemType.Optimal ? 0 : 1;
            if (result == 0)
            {
                foreach (Node node in mNodeList)
                {
                    int potential = algorithm.NodePotential(node);
                    // Index equals list position, so this writes back to the same object that was
                    // handed to the solver.
                    mNodeList[node.Index].Potential = potential;
                }
                foreach (Arc arc in mArcList)
                {
                    int flow = algorithm.ArcFlow(arc);
                    mArcList[arc.Index].Flow = flow;
                }
                mMinCost = algorithm.TotalCost;
            }
            return result;
        }

        public void DumpMcfToSgf(string sgfFilePath)
        {
            // Constructing a StreamWriter with a path creates the file or overwrites it.
            using (StreamWriter writer = new StreamWriter(sgfFilePath))
            {
                writer.WriteLine("*sgf");
                writer.WriteLine("*graph-attributes");
                writer.WriteLine("Directed,Boolean,true,sgf");
                writer.WriteLine("VertexCount,Integer," + NodeCount + ",sgf");
                writer.WriteLine("EdgeCount,Integer," + ArcCount + ",sgf");
                writer.WriteLine("*vertex-attributes");
                writer.WriteLine("Supply,Integer,mcf");
                writer.WriteLine("Dual,Double,mcf");
                writer.WriteLine("*edge-attributes");
                writer.WriteLine("MinFlow,Integer,mcf");
                writer.WriteLine("MaxFlow,Integer,mcf");
                writer.WriteLine("Cost,Integer,mcf");
                writer.WriteLine("Flow,Integer,mcf");
                writer.WriteLine("*vertex-records");
                // Writes one record per node, named n1 to nN, giving the supply and the potential,
                // which is stored under the Dual attribute.
                for (int k = 1; k <= NodeCount; k++)
                {
                    int supply = GetNodeSupply(k);
                    int potential = GetNodePotential(k);
                    writer.WriteLine("n" + k + "," + supply + "," + potential);
                }
                writer.WriteLine("*edge-records");
                // Arc records name the tail and head by their node records; for example, arc 2
                // from node 1 to node 3 with bounds 0 and 5, cost 2 and flow 4 is written as
                // a2,n1,n3,0,5,2,4.
                for (int k = 1; k <= ArcCount; k++)
                {
                    int tail, head, minFlow, maxFlow, cost;
                    GetArc(k, out tail, out head, out minFlow, out maxFlow, out cost);
                    int flow = GetArcFlow(k);
                    writer.WriteLine("a" + k + ",n" + tail + ",n" + head + "," + minFlow + "," + maxFlow + "," + cost + "," + flow);
                }
            }
        }

        public void DumpDimacsMcf(string dimacsFilePath, string headerComment)
        {
            using (StreamWriter writer = new StreamWriter(dimacsFilePath))
            {
                writer.WriteLine("c");
                writer.WriteLine("c DIMACS Minimum Cost Flow Problem");
                writer.WriteLine("c " + headerComment);
                writer.WriteLine("c");
                writer.WriteLine("c Problem line (nodes, arcs)");
                writer.WriteLine("p min " + NodeCount.ToString() + " " + ArcCount.ToString());
                writer.WriteLine("c");
                writer.WriteLine("c Node descriptor lines (id, flow)");
                writer.WriteLine("c The flow is positive for a supply and negative for a demand");
                // Nodes with zero supply are left out, so node lines appear only for supplies and
                // demands, such as n 4 -3.
                for (int k = 1; k <= NodeCount; k++)
                {
                    int supply = GetNodeSupply(k);
                    if (supply != 0)
                    {
                        writer.WriteLine("n " + k.ToString() + " " + supply.ToString());
                    }
                }
                writer.WriteLine("c");
                writer.WriteLine("c Arc descriptor lines (from, to, minflow, maxflow, cost)");
                for (int k = 1; k <= ArcCount; k++)
                {
                    int tail, head, minFlow, maxFlow, cost;
                    GetArc(k, out tail, out head, out minFlow, out maxFlow, out cost);
                    writer.WriteLine("a " + tail.ToString() + " " + head.ToString() + " " + minFlow.ToString() + " " + maxFlow.ToString() + " " + cost.ToString());
                }
                writer.WriteLine("c");
                writer.WriteLine("c End of file");
            }
        }

        /// <summary>
        /// Solver vertex; Run fills in Potential.
        /// </summary>
        private class Node
        {
            public int Index;
            public int Supply;
            public int Potential;

            public Node(int index)
            {
                Index = index;
                Supply = 0;
                Potential = 0;
            }
        }

        /// <summary>
        /// Solver edge; Vertex1 and Vertex2 give the graph Source and Target as the edge's two
        /// ends.
        /// </summary>
        private class Arc : IEdge<Node>
        {
            public int Index;
            public Node Source;
            public Node Target;
            public int Cost;
            public int MinFlow;
            public int MaxFlow;
            public int Flow;

            public Arc(int index)
            {
                Index = index;
                Source = null;
                Target = null;
                Cost = 0;
                MinFlow = 0;
                MaxFlow = 0;
                Flow = 0;
            }

            public Node Vertex1
            {
                get { return Source; }
            }

            public Node Vertex2
            {
                get { return Target; }
            }
        }
    }
}
