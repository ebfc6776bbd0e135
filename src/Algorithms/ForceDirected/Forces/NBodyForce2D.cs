/*
 * Computes repulsion between every pair of simulator items with a Barnes–Hut style quadtree
 * approximation. Init must run before GetForce in each step. Init clears the previous tree, fits a
 * square box around all item locations and inserts every item by recursive quadrant subdivision.
 * It then fills in each node's total mass, centre of mass, item count and mean item size from the
 * bottom up. GetForce walks the tree from the root and passes the caller's interaction delegate
 * either a whole distant cell or single nodes, while tree nodes are drawn from and returned to a
 * pooling factory across rebuilds.
 */
using System;
using System.Collections.Generic;

namespace i2.NuGraph.Layout.Algorithms.ForceDirected.Forces
{
    /// <summary>
    /// Used to cause repulsion between each pair of items.
    /// </summary>
    public class NBodyForce2D : Force
    {
		private ForceSimulator forceSimulator;
        private ItemQTNodeAction interaction;
        /// <summary>
        /// Opening-angle threshold: a cell is treated as one body when its width divided by its
        /// distance from the item is below this value.
        /// </summary>
        private double theta;
         private double thetaSquared;

        public double Theta
        {
            get { return theta; }
        }
        /// <summary>
        /// Square bounding box of the current tree, set by Init; every insertion and every force
        /// traversal starts from these bounds at the root.
        /// </summary>
        double xMin;
        double xMax;
        double yMin;
        double yMax;
        QuadTreeNode root;
        Random rand;

        private QuadTreeNodeFactory factory = new QuadTreeNodeFactory();
        /// <summary>
        /// Only a positive value has an effect: ForceHelper then skips the interaction for nodes
        /// farther away than this distance, while at -1 every node it reaches is applied.
        /// </summary>
        private double minDistance = -1.0;

        public NBodyForce2D(ForceSimulator fsim, ItemQTNodeAction interaction) :
            this(fsim, -1.0, interaction) { }

        public NBodyForce2D(ForceSimulator fsim, double theta, 
			ItemQTNodeAction interaction)
        {
			this.forceSimulator = fsim;
            // A theta that is not positive, as the two-argument constructor passes, selects the
            // default 0.7.
            if (theta > 0) this.theta = theta;
            else this.theta = 0.7;
            this.thetaSquared = this.theta * this.theta;
            this.interaction = interaction;

            factory = new QuadTreeNodeFactory();
            root = factory.GetQuadTreeNode();
            // The fixed seed makes the jitter added for coincident items the same on every run.
            rand = new Random(12345678);
        }

        private void SetBounds(double xMin, double yMin, double xMax, double yMax)
        {
            this.xMin = xMin;
            this.yMin = yMin;
            this.xMax = xMax;
            this.yMax = yMax;
        }

        public void Clear()
        {
            // Returns every node of the old tree to the pool depth-first, then takes a fresh empty
            // root, so no reference to the old root may be used afterwards.
            ClearHelper(root);
            root = factory.GetQuadTreeNode();
        }

        private void ClearHelper(QuadTreeNode n)
        {
            for (int i = 0; i < n.children.Length; i++)
            {
                if (n.children[i] != null)
                    ClearHelper(n.children[i]);
            }
            factory.Reclaim(n);
        }

        public override void Init()
        {
            this.Clear();
            // Starting from opposite extremes lets the first item set all four bounds.
            double xMin = double.MaxValue; double yMin = double.MaxValue;
            double xMax = double.MinValue; double yMax = double.MinValue;
            double x, y;

            // Compute bounds
            foreach (ForceItem item in forceSimulator.Items)
            {
                x = item.Location[0];
                y = item.Location[1];
                if (x < xMin) xMin = x;
                if (y < yMin) yMin = y;
                if (x > xMax) xMax = x;
                if (y > yMax) yMax = y;
            }
            // Make the bounds square
            {
                double dx = (xMax - xMin);
                {
                    double dy = (yMax - yMin);
                    // Extends the shorter side from its minimum so the box is square; for x in
                    // 0..10 and y in 0..4, dx = 10 > dy = 4, so yMax becomes 10.
                    if (dx > dy) yMax = yMin + dx;
                    else xMax = xMin + dy;
                    SetBounds(xMin, yMin, xMax, yMax);

                    foreach (ForceItem item in forceSimulator.Items) Insert(item);
                    // Masses are computed only after all insertions, because each node's totals
                    // sum its whole subtree.
                    CalculateMass(root);
                }
            }
        }

        private void Insert(ForceItem item)
        {
            try
            {
                Insert(item, root, xMin, yMin, xMax, yMax);
            }
            catch (StackOverflowException)
            {
            }
        }

        /// <summary>
        /// Places p in the subtree of n that covers [x1,x2]×[y1,y2]. An empty leaf simply stores p.
        /// An occupied leaf whose item lies elsewhere pushes both items down one level, and this
        /// repeats until they fall into different quadrants.
        /// </summary>
        private void Insert(ForceItem p, QuadTreeNode n, double x1, double y1, double x2, double y2)
        {
            if (n.hasChildren)
                InsertHelper(p, n, x1, y1, x2, y2);
            else
            {
                if (n.value != null)
                {
                    // Items within 0.01 of each other on both axes would never separate by
                    // subdivision, so the stored item stays on this node and only the newcomer
                    // descends; this is how a node can hold a value and children at the same time.
                    if (IsSameLocation(n.value, p))
                    {
                        InsertHelper(p, n, x1, y1, x2, y2);
                    }
                    else
                    {
                        ForceItem v = n.value;
                        n.value = null;
                        InsertHelper(v, n, x1, y1, x2, y2);
                        InsertHelper(p, n, x1, y1, x2, y2);
                    }
                }
                else
                    n.value = p;
            }
        }// end fcn

        private bool IsSameLocation(ForceItem f1, ForceItem f2)
        {
            double dx = System.Math.Abs(f1.Location[0] - f2.Location[0]);
            double dy = System.Math.Abs(f1.Location[1] - f2.Location[1]);
            return (dx < .01 && dy < .01);
        }// end fcn

        private void InsertHelper(ForceItem p, QuadTreeNode n, double x1, double y1, double x2, double y2)
        {
            double x = p.Location[0];
            double y = p.Location[1];
            double splitX = (x1 + x2) / 2.0;
            double splitY = (y1 + y2) / 2.0;
            // Bit 0 of the index marks the larger-x half and bit 1 the larger-y half; in bounds
            // 0..10, item (7,3) splits at 5,5, giving i = 1 and child bounds x 5..10, y 0..5.
            int i = (x >= splitX ? 1 : 0)
                  + (y >= splitY ? 2 : 0);
            if (n.children[i] == null)
            {
                n.children[i] = factory.GetQuadTreeNode();
                n.hasChildren = true;
            }
            if (i == 1 || i == 3)
                x1 = splitX;
            else
                x2 = splitX;
            if (i > 1)
                y1 = splitY;
            else
                y2 = splitY;
            Insert(p, n.children[i], x1, y1, x2, y2);
        }// end fcn

        /// <summary>
        /// Post-order pass that fills in mass, mass-weighted centre of mass, item count and mean
        /// item size, drawn from the children plus any item stored on the node itself.
        /// </summary>
        private void CalculateMass(QuadTreeNode n)
        {
            n.mass = 0.0;
            double sx = 0.0, sy = 0.0;
            n.count = 0.0;

            double sizeX = 0.0;
            double sizeY = 0.0;


            if (n.hasChildren)
            {
                for (int i = 0; i < n.children.Length; i++)
                {
                    if (n.children[i] != null)
                    {
                        CalculateMass(n.children[i]);
                        n.mass += n.children[i].mass;
                        sx += n.children[i].mass * n.children[i].com[0];
                        sy += n.children[i].mass * n.children[i].com[1];
                        n.count += n.children[i].count;

                        // Sizes are weighted by item count, so the parent's size is the mean over
                        // all items below it rather than over its child cells.
                        sizeX += n.children[i].count * n.children[i].size[0];
                        sizeY += n.children[i].count * n.children[i].size[1];
                    }
                }
            }
            if (n.value != null)
            {
                n.mass += n.value.Mass;
                sx += n.value.Mass * n.value.Location[0];
                sy += n.value.Mass * n.value.Location[1];
                ++n.count;

                sizeX += n.value.Size[0];
                sizeY += n.value.Size[1];
            }
            n.com[0] = sx / n.mass;
            n.com[1] = sy / n.mass;

            n.size[0] = sizeX / n.count;
            n.size[1] = sizeY / n.count;
        }

        public override void GetForce(ForceItem item)
        {
            try
            {
                ForceHelper(item, root, xMin, yMin, xMax, yMax);
            }
            catch (StackOverflowException)
            {
            }
        }// end fcn

        /// <summary>
        /// dx, dy and r measure from the item to the node's centre of mass, and the branch below
        /// decides whether to apply the node as a whole or descend into its children.
        /// </summary>
        private void ForceHelper(ForceItem item, QuadTreeNode n, double x1, double y1, double x2, double y2)
        {
            double dx = n.com[0] - item.Location[0];
            double dy = n.com[1] - item.Location[1];
            double r = System.Math.Sqrt(dx * dx + dy * dy);
            bool same_location = false;

            if (r == 0.0f)
            {
                // if items are in the exact same place, add some noise
                dx = (rand.NextDouble() - 0.5) / 50d;
                dy = (rand.NextDouble() - 0.5) / 50d;
                r = System.Math.Sqrt(dx * dx + dy * dy);
                same_location = true;
            }// end if

            bool minDistanceValid = (minDistance > 0 && r > minDistance);

            // Precedence groups this as (leaf not holding the item) OR (not coincident AND width/r
            // < theta). With theta 0.7, a cell 10 wide seen from 20 away gives 0.5 and is applied
            // whole, while a leaf holding the item itself falls through and applies nothing.
            if (!(n.hasChildren) && !(n.value == item) || !(same_location) && ((x2 - x1) / r) < theta)
            {
                // Leaf node or if far enough away from a group of nodes, then just apply force of that node or group
                if (!minDistanceValid)
                {
                    interaction(item, n);
                }
                return;
            }
            else if (n.hasChildren)
            {
                double splitX = (x1 + x2) / 2.0, splitY = (y1 + y2) / 2.0;

                // Child bounds are rebuilt with the same quadrant rule as InsertHelper, so each
                // child is visited with the box it was built for.
                for (int i = 0; i < n.children.Length; i++)
                {
                    if (n.children[i] != null)
                        ForceHelper(
							item, n.children[i],
                            (i == 1 || i == 3) ? splitX : x1,
                            (i > 1) ? splitY : y1,
                            (i == 1 || i == 3) ? x2 : splitX,
                            (i > 1) ? y2 : splitY);
                }

                // The item kept on a node that also has children is not reached by the child loop,
                // so it is applied here on its own, skipping the item itself.
                if (!minDistanceValid && n.value != null && !(n.value == item))
                {
                    // A temporary one-item node hands the interaction that item's own mass,
                    // location and size, and goes straight back to the pool afterwards.
                    QuadTreeNode stored = factory.GetQuadTreeNode();
                    stored.value = n.value;
                    CalculateMass(stored);
                    interaction(item, stored);
                    factory.Reclaim(stored);
                }
            }
        }

        /// <summary>
        /// Used internally by NBodyForce to describe a quad tree child
        /// </summary>
        public class QuadTreeNode
        {
            public double mass;
            public double[] com = new double[2];
            public double count;
            public double[] size = new double[2];
            public ForceItem value = null;
            public bool hasChildren = false;
            public QuadTreeNode[] children = new QuadTreeNode[4];

            public QuadTreeNode() { mass = 0.0; }

        }//endclass QuadTreeNode

        /// <summary>
        /// Creates and caches QuadTreeNode instances, that are reclaimed
        /// from the underlying tree overtime.
        /// </summary>
        public class QuadTreeNodeFactory
        {
            /// <summary>
            /// Cap on pooled nodes; a node reclaimed beyond it is not kept and is left to the
            /// garbage collector.
            /// </summary>
            int maxNodes;
            List<QuadTreeNode> nodes;

            public QuadTreeNodeFactory()
            {
                maxNodes = 50000;
                nodes = new List<QuadTreeNode>();
            }

            /// <summary>
            /// Returns the next QuadTreeNode
            /// </summary>
            public QuadTreeNode GetQuadTreeNode()
            {
                QuadTreeNode qtn = null;

                // Pooled nodes are reused last in, first out, and a new node is allocated only
                // when the pool is empty.
                if (nodes.Count > 0)
                {
                    int last = nodes.Count - 1;
                    qtn = nodes[last];
                    nodes.RemoveAt(last);
                }
                else
                {
                    qtn = new QuadTreeNode();
                }

                return qtn;
            }

            /// <summary>
            /// Return a QuadTreeNode to this factory.
            /// Restores the QuadTreeNode's defaults settings. 
            /// </summary>
            /// <param name="n"></param>
            public void Reclaim(QuadTreeNode n)
            {
                n.mass = 0.0f;
                n.com[0] = 0.0;
                n.com[1] = 0.0;
                n.count = 0.0f;
                n.size[0] = 0.0;
                n.size[1] = 0.0;
                n.value = null;
                n.hasChildren = false;
                // Only the child links are cleared and the children themselves are not reclaimed
                // here; Clear walks the tree to reclaim each of them.
                n.children[3] = n.children[2] = n.children[1] = n.children[0] = null;
                if (nodes.Count < maxNodes) nodes.Add(n);
            }
        }// End: class QuadTreeNodeFactory

    }//endclass NBodyForce2D

}//endnamespace i2.NuGraph.Layout.Algorithms.ForceDirected.Forces
