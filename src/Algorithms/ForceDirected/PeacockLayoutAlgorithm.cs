/*
 * Lays out a graph in two dimensions with springs along its edges and repulsion between its
 * vertices, then can straighten the result with an axial alignment pass. InternalCompute copies
 * vertex centres into a ForceSimulator. Classic mode pairs clump-tree repulsion with GEMSolver2D;
 * otherwise quad-tree repulsion runs under GEMSolver2Db with MaxIterations and Accuracy. The
 * solvers have the simulator sum spring forces, then repulsion, then zero fixed vertices, and they
 * move the shared ForceItem positions that the trees, monitors and UpdateLayout read. Positions
 * return to the Layout between steps when listeners exist, cancellation is polled between steps,
 * and every vertex needs an entry in the fixed-vertex map before a run.
 */
using System;
using System.Collections.Generic;
using i2.NuGraph;
using i2.NuGraph.Algorithms;
using i2.NuGraph.Algorithms.Services;
using i2.NuGraph.Concepts;
using i2.NuGraph.Layout;
using i2.NuGraph.Layout.Algorithms.Miscellaneous;

namespace i2.NuGraph.Layout.Algorithms.ForceDirected {
    /// <summary>
    /// Settings are plain fields read when InternalCompute runs. Each run builds a fresh
    /// ForceSimulator from the Layout's current centres, so a change to TargetLength, ClassicMode
    /// or a fixed flag takes effect on the next run. No solver state is kept between runs.
    /// </summary>
    public sealed class PeacockLayoutAlgorithm<TGraph,TVertex,TEdge> : LayoutAlgorithmBase<TGraph,TVertex,TEdge>
        where TGraph : IVertexListGraph<TVertex,TEdge>,IEdgeListGraph<TVertex,TEdge>
        where TEdge : IEdge<TVertex>
    {
        /// <summary>
        /// Ideal edge length in layout units, 80 by default. Spring weights, the repulsion radius,
        /// the force cap (ten times this value), the solvers' temperature bounds and the monitors'
        /// normalization all scale with it. With 80, the cap is 800 and GEMSolver2D's floor
        /// temperature is 1.6.
        /// </summary>
        private double                          mTargetLength;
        /// <summary>
        /// Filled with false for the vertices present at construction. ForceSimulator reads
        /// fixedVertex[v] for each vertex of the graph, so a vertex added later needs an entry
        /// through SetFixedVertex before a run, or the dictionary lookup throws
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<TVertex,bool>        mFixedVertex;
        /// <summary>
        /// True selects clump-tree repulsion with GEMSolver2D. False, the default, selects
        /// quad-tree repulsion with GEMSolver2Db, which is the only path that reads MaxIterations
        /// and Accuracy.
        /// </summary>
        private bool                            mClassicMode;
        /// <summary>
        /// When true, DoAxialAlignment runs after the solver, and only if fewer than two vertices
        /// are fixed.
        /// </summary>
        private bool                            mAxialAlignment;
        /// <summary>
        /// Iteration cap handed to GEMSolver2Db, where zero or a negative value falls back to 3000.
        /// DoForceDirectedPhase1 passes it to CGSolver unchanged.
        /// </summary>
        private int                             mMaxIterations;
        /// <summary>
        /// Convergence threshold for GEMMonitor on the smoothed, normalized displacement. Zero or a
        /// negative value falls back to 1.0, which means an average move of about 1% of
        /// TargetLength per iteration.
        /// </summary>
        private double                          mAccuracy;

        public double TargetLength
        {
            get { return mTargetLength; }
            set { mTargetLength = value; }
        }

        /// <summary>
        /// Reads the flag for a vertex; a vertex with no entry throws KeyNotFoundException.
        /// DoAxialAlignment uses this to count fixed vertices.
        /// </summary>
        public bool GetFixedVertex(TVertex v)
        {
            return mFixedVertex[v];
        }

        /// <summary>
        /// Adds or overwrites the entry. In the next run a fixed vertex starts at its layout centre
        /// without the random nudge, and ComputeForces zeroes its force. Both GEM solvers skip it,
        /// so the solver leaves it where the Layout put it.
        /// </summary>
        public void SetFixedVertex(TVertex v,bool fixedVertex)
        {
            mFixedVertex[v] = fixedVertex;
        }

        public bool ClassicMode
        {
            get { return mClassicMode; }
            set { mClassicMode = value; }
        }

        public bool AxialAlignment
        {
            get { return mAxialAlignment; }
            set { mAxialAlignment = value; }
        }

        public int MaxIterations
        {
            get { return mMaxIterations; }
            set { mMaxIterations = value; }
        }

        public double Accuracy
        {
            get { return mAccuracy; }
            set { mAccuracy = value; }
        }

        public PeacockLayoutAlgorithm(TGraph g,Layout<TVertex,TEdge> layout)
            : this(null,g,layout)
        {
        }

        /// <summary>
        /// Sets the defaults (length 80, GEM solver path, alignment on, 3000 iterations, accuracy
        /// 1.0) and marks each vertex present in VisitedGraph as not fixed. SetFixedVertex calls
        /// therefore only count if made after construction.
        /// </summary>
        public PeacockLayoutAlgorithm(IComputationComponent host,TGraph g,Layout<TVertex,TEdge> layout)
            : base(g,layout)
        {
            mTargetLength = 80.0;
            mClassicMode = false;
            mAxialAlignment = true;
            // 3000 is also the fallback DoGEMSolver uses when MaxIterations is zero or negative.
            mMaxIterations = 3000;
            // Same value as the fallback DoGEMSolver uses for a non-positive Accuracy.
            mAccuracy = 1.0;

            // Initially no vertex is fixed.
            mFixedVertex = new Dictionary<TVertex,bool>();
            // The map covers only the vertices present at this moment; a vertex added to the graph
            // afterwards has no entry.
            foreach (TVertex v in VisitedGraph.Vertices)
            {
                mFixedVertex[v] = false;
            }
        }

        /// <summary>
        /// Runs in a fixed order: clear edge paths and notify, run one solver, then align. Each
        /// cancellation check returns at once and leaves the Layout with the positions last copied
        /// into it.
        /// </summary>
        protected override void InternalCompute()
        {
            ICancelManager cancelManager = Services.CancelManager;

            // Edge paths are cleared before any vertex moves, and listeners are notified once so
            // they see the cleared paths before the first solver step.
            this.Layout.ClearAllEdgePaths();
            if (HandlesIterationEnded)
            {
                OnIterationEnded(null);
            }

            // A listener can cancel during the first event; then no solver runs and the Layout
            // keeps its positions, with its paths already cleared.
            if (cancelManager.IsCanceling)
            {
                return;
            }

            // ClassicMode chooses between the two solver paths. Only one runs per call, and each
            // builds its own ForceSimulator from the current Layout.
            if (ClassicMode)
            {
                DoClassicPeacock();
            }
            else
            {
                DoGEMSolver();
            }

            if (cancelManager.IsCanceling)
            {
                return;
            }

            // Alignment works on the positions the solver just wrote into the Layout, so it has to
            // come after the solver path's final UpdateLayout.
            if (AxialAlignment)
            {
                DoAxialAlignment();
            }
        }

        /// <summary>
        /// Classic path: clump-tree repulsion with vertex sizes ignored, because ExtentType.None
        /// makes every radius sum zero, plus plain inverse repulsion. GEMSolver2D stops on its own
        /// temperature rule or its 175-iteration cap, so MaxIterations and Accuracy have no effect
        /// here.
        /// </summary>
        private void DoClassicPeacock()
        {
            ICancelManager cancelManager = Services.CancelManager;

            // Building the simulator copies each vertex centre from the Layout and nudges
            // non-fixed vertices by a random unit vector. It also creates one spring per edge and
            // builds the clump tree from those nudged positions.
            ForceSimulator fsim = new ForceSimulator(VisitedGraph,this.Layout,mFixedVertex,mTargetLength,RepulsionMethod.ClumpTree);
            // These equal the values the ForceSimulator constructor already sets.
            fsim.ExtentType = ExtentType.None;
            fsim.RepulsionType = RepulsionType.Inverse;
            if (cancelManager.IsCanceling)
            {
                return;
            }

            // GEMSolver2D's constructor sets each item's temperature and clears impulses and
            // forces, so it must be created after the simulator holds its items.
            GEMSolver2D solver = new GEMSolver2D(fsim);
            while (!solver.Converged)
            {
                solver.ImproveSolution();
                // Positions are copied into the Layout on every iteration only when
                // HandlesIterationEnded is true. Otherwise only the copy after the loop touches
                // the Layout.
                if (HandlesIterationEnded)
                {
                    UpdateLayout(fsim);
                    OnIterationEnded(null);
                }

                // When canceled without listeners, the Layout still holds the positions it had
                // before the run, because no copy has happened yet.
                if (cancelManager.IsCanceling)
                {
                    return;
                }
            }

            // Final copy of the converged positions; the event after it lets listeners see the
            // finished state.
            UpdateLayout(fsim);
            if (HandlesIterationEnded)
            {
                OnIterationEnded(null);
            }
        }

        /// <summary>
        /// Default path: quad-tree repulsion with cells opened at theta 0.40, and HarelKorenRadius
        /// extents added to the spring and repulsion radii. GEMSolver2Db decides convergence from
        /// smoothed displacement.
        /// </summary>
        private void DoGEMSolver()
        {
            ICancelManager cancelManager = Services.CancelManager;

            // QuadTree2 repulsion pairs cells with cells and pushes the sums down to items. The
            // tree is rebuilt on every force evaluation.
            ForceSimulator fsim = new ForceSimulator(VisitedGraph,this.Layout,mFixedVertex,mTargetLength,RepulsionMethod.QuadTree2);
            if (cancelManager.IsCanceling)
            {
                return;
            }

            // With ModifiedSpring false the spring weight is r/(k+sumRadii). An edge therefore
            // keeps pulling at every length, and only repulsion balances it.
            fsim.ModifiedSpring = false;
            fsim.ExtentType = ExtentType.CircleHK;
            // GEMSolver2Db overwrites RepulsionType at each step: Inverse for its first
            // MinIterations steps, Hybrid afterwards. This value only lasts until the first
            // ImproveSolution.
            fsim.RepulsionType = RepulsionType.Hybrid;

            // GEMSolver2Db's constructor sets temperatures and clears impulses and forces. Its
            // monitor is only built at the first ImproveSolution.
            GEMSolver2Db solver = new GEMSolver2Db(fsim);
            // Guards against unusable settings: MaxIterations 0 becomes 3000 and Accuracy -1
            // becomes 1.0. Both are set before the first ImproveSolution, which is when
            // GEMSolver2Db builds its monitor from them.
            solver.MaxIterations = mMaxIterations > 0 ? mMaxIterations : 3000;
            solver.Accuracy = mAccuracy > 0.0 ? mAccuracy : 1.0;
            // On convergence GEMSolver2Db restores the positions of the iteration with the
            // smallest displacement. The copy after the loop therefore writes that snapshot rather
            // than the last step.
            while (!solver.Converged)
            {
                solver.ImproveSolution();
                if (HandlesIterationEnded)
                {
                    UpdateLayout(fsim);
                    OnIterationEnded(null);
                }

                if (cancelManager.IsCanceling)
                {
                    return;
                }
            }

            UpdateLayout(fsim);
            if (HandlesIterationEnded)
            {
                OnIterationEnded(null);
            }
        }

        /// <summary>
        /// Two-phase variant on one simulator: GEM steps for coarse placement, then conjugate
        /// gradient refinement that starts from the positions phase 0 left in the shared
        /// ForceItems. A cancellation between the phases skips the refinement.
        /// </summary>
        private void DoForceDirected()
        {
            ICancelManager cancelManager = Services.CancelManager;

            ForceSimulator fsim = new ForceSimulator(VisitedGraph,this.Layout,mFixedVertex,mTargetLength,RepulsionMethod.QuadTree2);
            // Both phases use QuadTree2 repulsion, and the same simulator and items carry over
            // from phase 0 to phase 1.
            if (cancelManager.IsCanceling)
            {
                return;
            }

            DoForceDirectedPhase0(fsim);
            if (cancelManager.IsCanceling)
            {
                return;
            }

            DoForceDirectedPhase1(fsim);
        }

        // Coarse placement with the adaptive temperature solver.
        private void DoForceDirectedPhase0(ForceSimulator fsim)
        {
            // GEMSolver2D here runs with CircleHK extents and inverse repulsion. Its constructor
            // resets temperatures, impulses and forces on the simulator passed in.
            ICancelManager cancelManager = Services.CancelManager;

            fsim.ModifiedSpring = false;
            fsim.ExtentType = ExtentType.CircleHK;
            fsim.RepulsionType = RepulsionType.Inverse;

            // GEMSolver2D uses its own limits of 10 to 175 iterations, not MaxIterations.
            GEMSolver2D solver = new GEMSolver2D(fsim);
            while (!solver.Converged)
            {
                solver.ImproveSolution();
                if (HandlesIterationEnded)
                {
                    UpdateLayout(fsim);
                    OnIterationEnded(null);
                }

                if (cancelManager.IsCanceling)
                {
                    return;
                }
            }

            // Copying here leaves the Layout at the phase 0 result even if phase 1 is canceled
            // before its first step.
            UpdateLayout(fsim);
            if (HandlesIterationEnded)
            {
                OnIterationEnded(null);
            }
        }

        // Refinement with the conjugate gradient solver.
        private void DoForceDirectedPhase1(ForceSimulator fsim)
        {
            // Hybrid repulsion makes the far-field force fall off as R³/d² instead of R²/d, which
            // weakens repulsion from distant parts of the graph during refinement.
            ICancelManager cancelManager = Services.CancelManager;

            fsim.ModifiedSpring = false;
            fsim.ExtentType = ExtentType.CircleHK;
            fsim.RepulsionType = RepulsionType.Hybrid;

            // DefaultAccuracy becomes the line search's cosine bound, and mMaxIterations caps the
            // IterationMonitor. The solver keeps stepping until that monitor reports convergence.
            CGSolver solver = new CGSolver(fsim,CGSolver.DefaultAccuracy,CGSolver.DefaultRestartThreshold,mMaxIterations);
            while (!solver.Converged)
            {
                solver.ImproveSolution();
                if (HandlesIterationEnded)
                {
                    UpdateLayout(fsim);
                    OnIterationEnded(null);
                }

                if (cancelManager.IsCanceling)
                {
                    return;
                }
            }

            UpdateLayout(fsim);
            if (HandlesIterationEnded)
            {
                OnIterationEnded(null);
            }
        }

        // Final refinement with modified springs and rectangular extents.
        private void DoForceDirectedPhase2(ForceSimulator fsim)
        {
            ICancelManager cancelManager = Services.CancelManager;

            // ModifiedSpring uses the weight (r-sumRadii)/k, which turns negative when two items
            // are closer than their radius sum. For example, r 10, sumRadii 20 and k 80 give
            // -0.125, which pushes the items apart.
            fsim.ModifiedSpring = true;
            // The spring and repulsion code only tests extentType against None, so Rectangle adds
            // the same RadiusHK sum there as CircleHK.
            fsim.ExtentType = ExtentType.Rectangle;
            fsim.RepulsionType = RepulsionType.Hybrid;

            // 50 is the monitor's iteration cap. Smoothed displacement can end the run sooner only
            // for graphs of more than 50 items, which need just 20 iterations first.
            CGSolver solver = new CGSolver(fsim,CGSolver.DefaultAccuracy,CGSolver.DefaultRestartThreshold,50);
            while (!solver.Converged)
            {
                solver.ImproveSolution();
                if (HandlesIterationEnded)
                {
                    UpdateLayout(fsim);
                    OnIterationEnded(null);
                }

                if (cancelManager.IsCanceling)
                {
                    return;
                }
            }

            UpdateLayout(fsim);
            if (HandlesIterationEnded)
            {
                OnIterationEnded(null);
            }
        }

        // Copy the simulated positions into the layout.
        private void UpdateLayout(ForceSimulator fsim)
        {
            // Writes every item's position as the vertex centre, fixed items included; the
            // Layout's sizes are left as they were.
            foreach (ForceItem item in fsim.ForceItems)
            {
                this.Layout.SetCenter(item.Vertex,item.Position[0],item.Position[1]);
            }
        }

        /// <summary>
        /// Counts fixed vertices up to two. With none, alignment runs freely; with exactly one,
        /// that vertex is handed to the alignment pass as its anchor. With two or more, the pass is
        /// skipped and the solver result stands.
        /// </summary>
        private void DoAxialAlignment()
        {
            ICancelManager cancelManager = Services.CancelManager;

            // Find out whether at most one vertex is fixed.
            TVertex fixedVertex = default(TVertex);
            int fixedCount = 0;
            foreach (TVertex v in VisitedGraph.Vertices)
            {
                if (GetFixedVertex(v))
                {
                    fixedVertex = v;
                    fixedCount++;
                    // Stopping at two is enough, because only the cases none, one and more than
                    // one are told apart. When the count ends at one, fixedVertex holds that
                    // single fixed vertex.
                    if (fixedCount > 1)
                    {
                        break;
                    }
                }
            }

            if (cancelManager.IsCanceling)
            {
                return;
            }

            if (fixedCount < 2)
            {
                // The alignment pass gets this algorithm as its host and edits the same Layout in
                // place, so it starts from the positions the solver wrote.
                AxialAlignmentLayoutAlgorithm<TGraph,TVertex,TEdge> alignment = new AxialAlignmentLayoutAlgorithm<TGraph,TVertex,TEdge>(this,VisitedGraph,this.Layout);
                if (fixedCount == 1)
                {
                    // With exactly one fixed vertex it becomes the alignment pass's FixedVertex;
                    // with none, the pass's own default applies.
                    alignment.FixedVertex = fixedVertex;
                }

                alignment.Compute();
                if (cancelManager.IsCanceling)
                {
                    return;
                }

                if (HandlesIterationEnded)
                {
                    OnIterationEnded(null);
                }
            }
        }

        #region ForceItem class

        /// <summary>
        /// Per-vertex simulation state. Its two-element arrays are returned by reference and
        /// changed in place by the simulator, solvers, trees and monitors, so every holder of an
        /// item sees its latest values.
        /// </summary>
        private class ForceItem : IRect
        {
            // Per Instance Variables.
            TVertex         mVertex;
            /// <summary>
            /// Set once at construction from the fixed-vertex map; later SetFixedVertex calls do
            /// not reach an existing item.
            /// </summary>
            bool            mFixed;

            /// <summary>
            /// Mass is 1.0 unless passed otherwise. The quad tree sums it into cell mass and centre
            /// of mass, and RKSolver divides the time step by it.
            /// </summary>
            double					mMass;
            /// <summary>
            /// Updated in place by the solvers; UpdateLayout copies it to the Layout as the centre.
            /// </summary>
            double[]				mPosition = new double[2];
            /// <summary>
            /// Holds the position before the latest move. Solvers write it before moving, and the
            /// monitors measure per-iteration displacement from it.
            /// </summary>
            double[]				mPreviousPosition = new double[2];
            /// <summary>
            /// Full width and height from the layout. GetSumRadii reads it for Ellipse and
            /// Rectangle, and quad cells average it.
            /// </summary>
            double[]				mSize = new double[2];
            /// <summary>
            /// Size-derived radius from HarelKorenRadius, added to the target length wherever the
            /// extent type is not None.
            /// </summary>
            double					mRadiusHK;
            /// <summary>
            /// Sum of spring and repulsion forces from the latest evaluation; cleared at the start
            /// of each ComputeForces.
            /// </summary>
            double[]				mForce = new double[2];
            /// <summary>
            /// Only RKSolver reads and updates it; it starts at zero.
            /// </summary>
            double[]				mVelocity = new double[2];
            /// <summary>
            /// Unit direction of the item's last GEM move. Comparing it with the new force
            /// direction tells the solver whether the item keeps going, reverses or turns.
            /// </summary>
            double[]				mImpulse = new double[2];
            /// <summary>
            /// GEM step length: each GEM iteration moves a non-fixed item this distance along its
            /// unit force direction.
            /// </summary>
            double					mTemperature;

            // Properties.
            public TVertex						Vertex				{ get { return mVertex; } }
            public bool							Fixed				{ get { return mFixed; } }
            public double						Mass				{ get { return mMass; } }
            public double[]						Position			{ get { return mPosition; } }
            public double[]						PreviousPosition	{ get { return mPreviousPosition; } }
            public double[]						Size				{ get { return mSize; } }
            public double						RadiusHK			{ get { return mRadiusHK; } }
            public double[]						Force				{ get { return mForce; } }
            public double[]						Velocity			{ get { return mVelocity; } }
            public double[]						Impulse				{ get { return mImpulse; } }
            public double						Temperature
            {
                get { return mTemperature; }
                set { mTemperature = value; }
            }
            
            public ForceItem(TVertex v,VertexGeometry vg, bool isFixed, Random rand)
                : this(v,vg,isFixed,1.0,rand)
            {				
            }

			/// <summary>
			/// Starts the item at the vertex centre. A non-fixed item is then moved by a random
			/// unit vector, e.g. centre (100,50) with vector (0.6,-0.8) starts at (100.6,49.2).
			/// This separates vertices that share a centre.
			/// </summary>
			public ForceItem(TVertex v,VertexGeometry vg, bool isFixed, double mass, Random rand)
            {
				mVertex = v;
                mFixed = isFixed;

                double[] rv;

				// Previous and current positions start equal, so the first displacement is
				// measured from the start point, not from the origin.
				mPreviousPosition[0] = mPosition[0] = vg.CenterX;
                mPreviousPosition[1] = mPosition[1] = vg.CenterY;

				if (!isFixed) {
					rv = new double[2];
					Utilities.VecRandom(rv,rand);
                    mPreviousPosition[0] = mPosition[0] = vg.CenterX + rv[0];
                    mPreviousPosition[1] = mPosition[1] = vg.CenterY + rv[1];
                }

				mMass = mass;

				// Generalization of rectangle and circle bounds.
				mSize[0] = vg.Width;
				mSize[1] = vg.Height;

				// Zero width and height give radius 0, since both logarithms become ln 1; a 10×10
				// vertex gives about 5.61.
				mRadiusHK = Utilities.HarelKorenRadius(vg.Width, vg.Height);

				mForce[0] = mForce[1] = 0.0;
				mVelocity[0] = mVelocity[1] = 0.0;
				mImpulse[0] = mImpulse[1] = 0.0;

				// Temperature starts at 0; a GEM solver's constructor sets the working value.
				mTemperature = 0.0;
            }
        }

        #endregion

        #region SpringItem class

        /// <summary>
        /// One spring per edge, built in edge order. Parallel edges give duplicate springs and so
        /// double the pull. A self-loop joins an item to itself, and its equal and opposite
        /// contributions cancel.
        /// </summary>
        private class SpringItem
        {
            // Class Variables
            public ForceItem Item1;
            public ForceItem Item2;

            public SpringItem(ForceItem item1,ForceItem item2)
            {
                Item1 = item1;
                Item2 = item2;
            }
        }

        #endregion

        #region ForceSimulator class

        /// <summary>
        /// Owns the force items and springs and accumulates forces into ForceItem.Force. Only one
        /// of clumpTree and quadTree exists, chosen by the repulsion method. Solvers read the
        /// result through ComputeForces or through GetNegativeGradient, which copies forces into a
        /// matrix in forceItems order.
        /// </summary>
        private class ForceSimulator
        {
			/// <summary>
			/// Fixed at 2; the ForceItem arrays and the Utilities vector helpers only handle two
			/// components.
			/// </summary>
			public int Dimensions
			{
				get { return 2; }
			}

			/// <summary>
			/// Reports no constraints, so FirstOrderSolver does not add a penalty vector to the
			/// gradient.
			/// </summary>
			public bool Constrained
			{
				get { return false; }
			}

			/// <summary>
			/// Random source seeded with 42 at construction, so nudges and zero-distance directions
			/// repeat exactly from run to run for the same input and order.
			/// </summary>
			public Random Random {
				get { return rand; }
			}

            private TGraph                      visitedGraph;
            /// <summary>
            /// Items in vertex enumeration order. Row i of every solver matrix and index i in the
            /// monitors' snapshots refer to forceItems[i].
            /// </summary>
            private List<ForceItem>             forceItems;
            /// <summary>
            /// Springs in edge enumeration order, each holding its two items by reference.
            /// </summary>
            private List<SpringItem>            springItems;
			private double						targetLength;
            private bool                        modifiedSpring;
            private ExtentType                  extentType;
            private RepulsionType               repulsionType;
            /// <summary>
            /// Fixed at construction; ComputeRepulsionForces dispatches on it.
            /// </summary>
            private RepulsionMethod             repulsionMethod;
            private ClumpTree                   clumpTree;
            private QuadTree                    quadTree;
            private Random                      rand;
            /// <summary>
            /// Cap on repulsion. Each repulsion is limited to forceCap/d, and the displacement it
            /// scales has length d, so a single pair's force is at most forceCap before any mass or
            /// count scaling.
            /// </summary>
            private double                      forceCap;
            /// <summary>
            /// Counts force evaluations; each ComputeForces call adds one.
            /// </summary>
            private int                         evaluationCount;

			public double TargetLength
			{
				get { return targetLength; }
			}

            /// <summary>
            /// Chooses between the default spring, which has no rest length, and the modified
            /// spring, whose rest length is the radius sum.
            /// </summary>
            public bool ModifiedSpring
            {
                get { return modifiedSpring; }
                set { modifiedSpring = value; }
            }

            /// <summary>
            /// None ignores vertex sizes; any other value adds both RadiusHK values to the spring
            /// and repulsion radii.
            /// </summary>
            public ExtentType ExtentType
            {
                get { return extentType; }
                set { extentType = value; }
            }

            /// <summary>
            /// Inverse, Hybrid or Weighted; GEMSolver2Db rewrites it at every step.
            /// </summary>
            public RepulsionType RepulsionType
            {
                get { return repulsionType; }
                set { repulsionType = value; }
            }

            public RepulsionMethod RepulsionMethod
            {
                get { return repulsionMethod; }
            }

            public int ForceItemCount
            {
                get { return forceItems.Count; }
            }

			/// <summary>
			/// Direct index into forceItems, used by RKSolver to pair items with its per-item
			/// arrays.
			/// </summary>
			public ForceItem ForceItem(int i)
			{
				return forceItems[i];
			}

			public IEnumerable<ForceItem> ForceItems
			{
				get { return forceItems; }
			}

			public int SpringItemCount
			{
				get { return springItems.Count; }
			}

			public SpringItem SpringItem(int i)
			{
				return springItems[i];
			}

			public IEnumerable<SpringItem> SpringItems
			{
				get { return springItems; }
			}

            /// <summary>
            /// Reads and writes the clump tree's setting, so it is usable only when the repulsion
            /// method is ClumpTree; with any other method clumpTree is null.
            /// </summary>
            public int RepulsionFrequency
            {
                get { return clumpTree.RepulsionFrequency; }
                set { clumpTree.RepulsionFrequency = value; }
            }

            public double ForceCap
            {
                get { return forceCap; }
                set { forceCap = value; }
            }

            public int EvaluationCount
            {
                get { return evaluationCount; }
            }

            public ForceSimulator(TGraph visitedGraph,Layout<TVertex,TEdge> layout,Dictionary<TVertex,bool> fixedVertex,double targetLength)
                : this(visitedGraph,layout,fixedVertex,targetLength,RepulsionMethod.QuadTree2)
            {
            }

            /// <summary>
            /// Builds items in vertex order and springs in edge order, then the repulsion
            /// structure. The ClumpTree is built here from the nudged positions, so the items must
            /// exist before it. The QuadTree starts with an empty root and is rebuilt by each
            /// repulsion call.
            /// </summary>
            public ForceSimulator(TGraph visitedGraph,Layout<TVertex,TEdge> layout,Dictionary<TVertex,bool> fixedVertex,double targetLength,RepulsionMethod repulsionMethod)
            {
                this.visitedGraph = visitedGraph;
                this.targetLength = targetLength;

                modifiedSpring = false;
                extentType = ExtentType.None;
                repulsionType = RepulsionType.Inverse;

				rand = new Random(42);

                // Build buffer for temporary vertex data.
				bool initialMassWithDegree = false;
				Dictionary<TVertex,int> vertexDegree = null;
				if (initialMassWithDegree) {
					vertexDegree = GetVertexDegrees(visitedGraph);
				}

                // Initial force items.
                forceItems = new List<ForceItem>(this.visitedGraph.VertexCount);
				// Maps each vertex to its item so springs can find their endpoints; Add throws if
				// the vertex list repeats a vertex.
				Dictionary<TVertex,ForceItem> forceItemForVertex = new Dictionary<TVertex,ForceItem>(this.visitedGraph.VertexCount);
                
                bool isFixed;
                double mass;
                ForceItem itm;
                foreach (TVertex v in this.visitedGraph.Vertices)
                {
					// Throws KeyNotFoundException for a vertex without an entry in the
					// fixed-vertex map.
					isFixed = fixedVertex[v];

					mass = 1.0;
					if (initialMassWithDegree) {
						mass = vertexDegree[v];
					}

                    // layout[v] supplies the centre, width and height for the item.
                    itm = new ForceItem(v,layout[v],isFixed,mass,rand);

                    forceItems.Add(itm);
                    forceItemForVertex.Add(v,itm);
                }

                // Initial spring items.
                springItems = new List<SpringItem>(this.visitedGraph.EdgeCount);

                ForceItem f1, f2;
                foreach (TEdge e in this.visitedGraph.Edges)
                {
                    // Each edge endpoint must be a vertex of the graph, or this lookup throws.
                    f1 = forceItemForVertex[e.Vertex1];
                    f2 = forceItemForVertex[e.Vertex2];
                    springItems.Add(new SpringItem(f1,f2));
                }

                this.repulsionMethod = repulsionMethod;
                // Theta sets how far away a cell must be before it counts as one mass: 0.70 for
                // QuadTree and a stricter 0.40 for QuadTree2. Pairwise keeps both structures null
                // and compares every pair directly.
                if (this.repulsionMethod == RepulsionMethod.QuadTree)
                {
                    quadTree = new QuadTree(this,0.70);
                    clumpTree = null;
                }
                else if (this.repulsionMethod == RepulsionMethod.QuadTree2)
                {
                    quadTree = new QuadTree(this,0.40);
                    clumpTree = null;
                }
                else if (this.repulsionMethod == RepulsionMethod.ClumpTree)
                {
                    clumpTree = new ClumpTree(this);
                    quadTree = null;
                }
                else
                {
                    clumpTree = null;
                    quadTree = null;
                }

				// For example, target length 80 gives a cap of 800.
				forceCap = 10.0*targetLength;

                evaluationCount = 0;
            }

			/// <summary>
			/// Counts edge endpoints per vertex; a self-loop adds two to its vertex.
			/// </summary>
			private Dictionary<TVertex,int> GetVertexDegrees(TGraph g)
			{
				Dictionary<TVertex,int> vertexDegree = new Dictionary<TVertex,int>(g.VertexCount);
				foreach (TVertex v in g.Vertices) {
					vertexDegree[v] = 0;
				}
				foreach (TEdge e in g.Edges) {
					// Endpoints missing from the table would throw here, so the edges must stay
					// within the vertex set.
					vertexDegree[e.Vertex1] = vertexDegree[e.Vertex1]+1;
					vertexDegree[e.Vertex2] = vertexDegree[e.Vertex2]+1;
				}
				return vertexDegree;
			}

            // Return to restart state, prior to updating any forces.
            public void Reset()
            {
                // Only the clump tree is rebuilt, from the current positions. The quad tree needs
                // no reset because each repulsion call rebuilds it.
                if (repulsionMethod == RepulsionMethod.ClumpTree)
                {
                    clumpTree = new ClumpTree(this);
                }
            }

            // Move all force items according to current direction vector.
            public void UpdatePosition(double alpha,double[][] direction)
            {
				// Adds alpha times the direction to every item, fixed ones included; row i of
				// direction belongs to forceItems[i]. FirstOrderSolver passes the increment
				// between two step sizes, not the full step.
				int N = ForceItemCount;
				int D = Dimensions;

				for (int i=0;i < N;i++)
				{
					ForceItem itm = forceItems[i];
					for (int d=0;d < D;d++)
					{
						itm.Position[d] += alpha*direction[i][d];
					}
				}
            }

            // Update previous position with current position for all force items.
            public void UpdatePreviousPosition()
            {
				// Snapshots positions so the monitor can measure how far items move during one
				// solver iteration.
				int N = ForceItemCount;
				int D = Dimensions;

				for (int i=0;i < N;i++)
                {
                    ForceItem itm = forceItems[i];
					for (int d=0;d < D;d++)
					{
						itm.PreviousPosition[d] = itm.Position[d];
					}
                }
            }

            // Obtain the objective function's negative gradient.
            public void GetNegativeGradient(double[][] negativeGradient)
            {
                // Forces here are the negative gradient of the layout energy, so the matrix is a
                // copy of ForceItem.Force in forceItems order.
                ComputeForces();

				int N = ForceItemCount;
				int D = Dimensions;

				for (int i=0;i < N;i++)
				{
					ForceItem itm = forceItems[i];
					for (int d=0;d < D;d++)
					{
						negativeGradient[i][d] = itm.Force[d];
					}
				}
            }

            // Obtain the penalty vector for constrained layout.
            public void GetPenaltyVector(double[][] penaltyVector)
            {
				// Fills the matrix with zeros, meaning no constraint pushes any item.
				int N = ForceItemCount;
				int D = Dimensions;
				for (int i=0;i < N;i++)
				{
					for (int d=0;d < D;d++)
					{
						penaltyVector[i][d] = 0.0;
					}
				}
            }

            // Compute the repulsive and spring forces (negative gradient) for all force items.
            public void ComputeForces()
            {
                // Alpha 0 makes the Weighted repulsion pure inverse square. Every force evaluation
                // in the solvers goes through this overload.
                ComputeForces(0.0);
            }

            // Compute the repulsive and spring forces (negative gradient) for all force items.
            public void ComputeForces(double alpha)
            {
                // Order matters: forces are cleared, springs add first, repulsion adds second, and
                // fixed items are zeroed last. Their share is removed while their neighbours still
                // feel them.
                evaluationCount++;

                // Initialize.
                foreach (ForceItem itm in forceItems)
                {
                    // Cleared first because every contribution below adds into Force.
                    itm.Force[0] = itm.Force[1] = 0.0;
                }

                ComputeSpringForces();
                // With the clump tree the full tree pass runs only on some calls; the others
                // reapply repulsions stored at the last full pass.
                ComputeRepulsionForces(alpha);

                // Fixed vertices do not move.
                foreach (ForceItem itm in forceItems)
                {
                    // Zeroing after everything else still lets a fixed item push and pull on
                    // others, because their forces were added symmetrically before this.
                    if (itm.Fixed)
                    {
                        // Zero out all force vectors.
                        itm.Force[0] = itm.Force[1] = 0.0;
                    }
                }
            }

            /// <summary>
            /// Each spring adds w·du to its first item and subtracts it from the second, with du
            /// pointing from first to second, so the two are pulled together. In the default mode
            /// the pull has size r²/(k+sumRadii): k 80, radii 0 and r 160 give w 2 and a pull of
            /// 320 on each end.
            /// </summary>
            private void ComputeSpringForces()
            {
                double[] du = new double[2];

                ForceItem f1,f2;
                double r,k,w,spring,sumRadii;
                foreach (SpringItem si in springItems)
                {
                    f1 = si.Item1;
                    f2 = si.Item2;

                    // Compute distance between objects.
                    du[0] = f2.Position[0] - f1.Position[0];
                    du[1] = f2.Position[1] - f1.Position[1];
                    r = Utilities.VecLen(du);
                    // Coincident endpoints get a random unit direction with r 1. This gives a
                    // small pull of 1/(k+sumRadii) in a random direction instead of a zero vector.
                    if (r == 0.0)
                    {
                        Utilities.VecRandom(du,rand);
                        r = 1.0;
                    }

                    // Modify spring length based on shape of nodes, as opposed to just placing at the node center.
                    sumRadii = 0.0;
                    // Any extent type other than None adds the two RadiusHK values, so the spring
                    // treats each vertex as a circle of that radius.
                    if (extentType != ExtentType.None)
                    {
						sumRadii = f1.RadiusHK + f2.RadiusHK;
                    }
                    
                    // k is the target length; sumRadii is 0 with ExtentType.None.
                    k = targetLength;
                    // Modified springs have rest length sumRadii and scale by 1/k. Default springs
                    // have no rest length and get softer as the radius sum grows.
                    if (modifiedSpring)
                    {
                        // Used for modified springs.
                        w = (r-sumRadii)/k;
                    }
                    else
                    {
                        // Scales best, since it handles both large and small objects well.
                        w = r/(k+sumRadii);
                    }

                    // Spring forces.
                    spring = w*du[0];
                    // Equal and opposite, so the spring forces over all items add up to zero.
                    f1.Force[0] += spring;
                    f2.Force[0] -= spring;
                    spring = w*du[1];
                    f1.Force[1] += spring;
                    f2.Force[1] -= spring;
                }
            }

            // Compute repulsive/attractive forces between item pairs (negative gradient).
            private void ComputeRepulsionForces(double alpha)
            {
                // Dispatches by method; Pairwise and any other value fall back to the quadratic
                // loop.
                switch (repulsionMethod)
                {
                    case RepulsionMethod.QuadTree2:
                        quadTree.ComputeRepulsions2(alpha);
                        break;
                    case RepulsionMethod.QuadTree:
                        quadTree.ComputeRepulsions(alpha);
                        break;
                    case RepulsionMethod.ClumpTree:
                        clumpTree.ComputeRepulsions(alpha);
                        break;
                    case RepulsionMethod.Pairwise:
                    default:
                        ComputePairwiseRepulsions(alpha);
                        break;
                }
            }

            // Compute repulsive/attractive forces between item pairs (negative gradient).
            private void ComputePairwiseRepulsions(double alpha)
            {
                // The inner loop stops when it reaches the outer item, so each unordered pair is
                // visited once: for items a, b, c the pairs are (b,a), (c,a) and (c,b).
                double[] diff = new double[2];
                foreach (ForceItem i1 in forceItems)
                {
                    foreach (ForceItem i2 in forceItems)
                    {
                        // Prevent n^2/2 interactions instead of n^2.
                        if (i1 == i2)
                            break;

                        // The quadratic loop passes the same scratch array to every call.
                        PairwiseInteraction(i1,i2,alpha,diff);
                    }
                }
            }

            // Force acting between points.
            public void PairwiseInteraction(ForceItem item1,ForceItem item2,
                                            double alpha,double[] du)
            {
                for (int i=0;i < 2;i++)
                {
                    du[i] = item2.Position[i] - item1.Position[i];
                }

                // Compute Euclidean distance between points.
                double d = Utilities.VecLen(du);
                // Coincident items get a random unit direction and distance 1, so they are pushed
                // apart in some direction instead of dividing by zero.
                if (d == 0.0)
                {
					Utilities.VecRandom(du,rand);
                    d = 1.0;
                }

                // Penalty for object overlap.
                double R = targetLength;
                // The overlap radius R grows by both items' RadiusHK, so large vertices repel from
                // further away.
                if (extentType != ExtentType.None)
                {
					R += item1.RadiusHK + item2.RadiusHK;
                }

				// Original (simple) repulsive force function.
				double r = R/d;
				// Inside R, r = R/d is above 1, so repulsion is r² and the force is R²/d for every
				// repulsion type.
				double repulsion = r*r;
				if (repulsionType != RepulsionType.Inverse && d > R)
				{
					// Hex inverse.
					double hex_r = repulsion*r;
					if (repulsionType == RepulsionType.Hybrid) {
						// Hybrid switches to the steeper law only beyond R.
						repulsion = hex_r;
					}
					else {
						// Weighted blends linearly, e.g. alpha 0.5 at r 0.5 gives 0.5·0.25 +
						// 0.5·0.125 = 0.1875; with alpha 0 from ComputeForces() it stays the
						// inverse law.
						repulsion = (1.0-alpha)*repulsion + alpha*hex_r;
					}
				}

                // Limit force.
                repulsion = Math.Min(repulsion,forceCap/d);

                // By here repulsion is at most forceCap/d. At d 5 with R 80 the raw value 256 is
                // cut to 160 with cap 800, so the force is 800 rather than 1280.
                for (int i=0;i < 2;i++)
                {
                    item1.Force[i] -= repulsion*du[i];
                    item2.Force[i] += repulsion*du[i];
                }
            }

            // Force acting between clump and clump.
            public void PairwiseInteraction(Clump clump1,Clump clump2,double alpha,double dSquared,double[] du)
            {
                // Compute Euclidean distance between points.
                double d = Math.Sqrt(dSquared);

                // Penalty for object overlap.
                double R = targetLength;
                // Same force law as for two items, but du points from clump2 to clump1, so clump1
                // gets +du. Each side's stored repulsion is scaled by the other side's vertex
                // count. GetRepulsions later adds it unchanged to every vertex in the clump, so
                // each vertex feels all of the other clump's vertices.
                if (extentType != ExtentType.None)
                {
					R += clump1.RadiusHK + clump2.RadiusHK;
                }
				
				// Original (simple) repulsive force function.
				double r = R/d;
				double repulsion = r*r;
				if (repulsionType != RepulsionType.Inverse && d > R)
				{
					// Hex inverse.
					double hex_r = repulsion*r;
					if (repulsionType == RepulsionType.Hybrid) {
						repulsion = hex_r;
					}
					else {
						repulsion = (1.0-alpha)*repulsion + alpha*hex_r;
					}
				}

                // Limit force.
                repulsion = Math.Min(repulsion,forceCap/d);

                // For example, with clump1 of 3 vertices and clump2 of 5, each vertex of clump1
                // receives 5 times the pair force and each vertex of clump2 receives 3 times.
                double repulsion1 = repulsion*clump1.Count;
                double repulsion2 = repulsion*clump2.Count;

                // Store repulsive forces (attractive springs were stored earlier into vertices, so do not overwrite).
                clump1.Repulsion[0] += repulsion2 * du[0];
                clump2.Repulsion[0] -= repulsion1 * du[0];
                clump1.Repulsion[1] += repulsion2 * du[1];
                clump2.Repulsion[1] -= repulsion1 * du[1];
            }

            // Force acting between a point and a quad cell.
			public void PairwiseInteraction(ForceItem item,QuadCell cell,double alpha,double dSquared,double[] du)
            {
                // Compute Euclidean distance between points.
                double d = Math.Sqrt(dSquared);

                // Penalty for object overlap.
                double R = targetLength;
                // du points from the item to the cell's centre of mass, so subtracting moves the
                // item away. Only the item's force changes; the cell's own items are updated when
                // each of them is queried in turn.
                if (extentType != ExtentType.None)
                {
					R += item.RadiusHK + cell.RadiusHK;
				}

				// Original (simple) repulsive force function.
				double r = R/d;
				double repulsion = r*r;
				if (repulsionType != RepulsionType.Inverse && d > R)
				{
					// Hex inverse.
					double hex_r = repulsion*r;
					if (repulsionType == RepulsionType.Hybrid) {
						repulsion = hex_r;
					}
					else {
						repulsion = (1.0-alpha)*repulsion + alpha*hex_r;
					}
				}

                // Limit force.
                repulsion = Math.Min(repulsion,forceCap/d);
                // Scaling by cell mass after the cap makes a cell of mass m act like m items
                // stacked at its centre. For example, mass 4 gives four times the capped
                // single-item repulsion.
                repulsion *= cell.mass;

                // Update regular vertex's force.
				item.Force[0] -= repulsion*du[0];
				item.Force[1] -= repulsion*du[1];
            }

            // Force acting between two quad cells.
            public void PairwiseInteraction(QuadCell n1,QuadCell n2,double alpha,double dSquared,double[] du)
            {
                // Compute Euclidean distance between points.
                double d = Math.Sqrt(dSquared);

                // Penalty for object overlap.
                double R = targetLength;
                // Cell-to-cell form for ComputeRepulsions2. du points from n1 to n2, and the
                // results go into the cells' force fields, to be passed down to their items later.
                if (extentType != ExtentType.None)
                {
					R += n1.RadiusHK + n2.RadiusHK;
                }
				
				// Original (simple) repulsive force function.
				double r = R/d;
				double repulsion = r*r;
				if (repulsionType != RepulsionType.Inverse && d > R)
				{
					// Hex inverse.
					double hex_r = repulsion*r;
					if (repulsionType == RepulsionType.Hybrid) {
						repulsion = hex_r;
					}
					else {
						repulsion = (1.0-alpha)*repulsion + alpha*hex_r;
					}
				}

                // Limit force.
                repulsion = Math.Min(repulsion,forceCap/d);

                // Each cell's force is scaled by the other cell's mass, so once the sum is pushed
                // down, every item under n1 feels the whole mass of n2.
                double repulsion1 = repulsion*n1.mass;
                double repulsion2 = repulsion*n2.mass;

                // Modify both cells' forces.
                n1.force[0] -= repulsion2*du[0];
                n2.force[0] += repulsion1*du[0];
                n1.force[1] -= repulsion2*du[1];
                n2.force[1] += repulsion1*du[1];

                // We update vertex forces of the quad cells after traversing the entire tree (i.e. "PushRepulsionsDownTree2").
            }

			/// <summary>
			/// Shape-aware radius sum along du. CircleHK ignores direction, while Ellipse and
			/// Rectangle measure each item's boundary along du: size (40,20) along du (30,40) gives
			/// 11.70 for the ellipse and 12.5 for the rectangle. A Clump's Size throws
			/// NotSupportedException, so clumps work here only with CircleHK or None.
			/// </summary>
			private double GetSumRadii(IRect item1,IRect item2,double d,double[] du)
			{
				double sumRadii = 0.0;
				switch (ExtentType)
				{
					case ExtentType.CircleHK:
						sumRadii = item1.RadiusHK + item2.RadiusHK;
						break;

					case ExtentType.Ellipse:
						double radius1 = Utilities.EllipsoidalRadius(item1.Size,d,du);
						double radius2 = Utilities.EllipsoidalRadius(item2.Size,d,du);
						sumRadii = radius1 + radius2;
						break;

					case ExtentType.Rectangle:
						double radii1 = Utilities.RectangularRadius(item1.Size,d,du);
						double radii2 = Utilities.RectangularRadius(item2.Size,d,du);
						sumRadii = radii1 + radii2;
						break;

					case ExtentType.None:
					default:
						sumRadii = 0.0;
						break;
				}

				return sumRadii;
			}
        }

        #endregion

        #region ClumpTree class

        /// <summary>
        /// Binary tree over the vertices, split at the median by alternating x and y. A full pass
        /// recomputes clump centres bottom-up and pairs sibling subtrees, opening the larger one
        /// when it is too close. It then pushes stored repulsions down to the leaves and regroups
        /// clumps toward their nearest neighbours for the next pass.
        /// </summary>
        private class ClumpTree
        {
            // Class Variables.
            private ForceSimulator              simulator;

            /// <summary>
            /// Root of the tree. It stays null when the graph has no vertices, and
            /// ComputeRepulsions checks for that.
            /// </summary>
            private Clump                       mobjTopClump;
            /// <summary>
            /// Running id counter: leaves take 1 to N and internal clumps N+1 to 2N-1, since every
            /// merge joins two clumps.
            /// </summary>
            private int                         mlngClumpCount;
            /// <summary>
            /// Leaf clumps, reordered in place by the sorts in BuildClumpTree, so their order no
            /// longer matches forceItems. Rearrange changes the tree above them but never this
            /// list.
            /// </summary>
            private List<Clump>                 mobjLeafClumps;

            private double						mdblTargetLength;
            private double						mdblTargetLengthSquared;
            /// <summary>
            /// Opening ratio: a clump is split when its radius exceeds 0.3 times the distance,
            /// tested on squares as radius² &gt; 0.09·distance².
            /// </summary>
            private double						mdblDelta;
            private double						mdblDeltaSquared;
            /// <summary>
            /// Number of calls per full tree pass; the calls in between reuse stored leaf
            /// repulsions.
            /// </summary>
            private int							mlngRepulsionFrequency;
            /// <summary>
            /// Countdown to the next full pass; it starts at 1 so the first call runs one.
            /// </summary>
            private int							mlngRepulsionCount;

            // Properties.
            public ForceSimulator Simulator
            {
                get { return simulator; }
            }

            public double TargetLength
            {
                get { return mdblTargetLength; }
            }

            public double TargetLengthSquared
            {
                get { return mdblTargetLengthSquared; }
            }

            public double Delta
            {
                get { return mdblDelta;}

                set
                {
                    mdblDelta = value;
                    // Keeps the squared value in step, because the interaction test only reads
                    // DeltaSquared.
                    mdblDeltaSquared = mdblDelta * mdblDelta;
                }
            }

            public double DeltaSquared
            {
                get { return mdblDeltaSquared; }
            }

            public int RepulsionFrequency
            {
                get { return mlngRepulsionFrequency; }

                set
                {
                    mlngRepulsionFrequency = value;
                    // Resetting the countdown to 1 makes the next ComputeRepulsions call a full
                    // pass under the new frequency.
                    mlngRepulsionCount = 1;
                }
            }
            
            // Constructor.
            public ClumpTree(ForceSimulator fsim)
            {
                // Remember force simulator.
                simulator = fsim;

                // Remember target length.
                mdblTargetLength = fsim.TargetLength;
                mdblTargetLengthSquared = mdblTargetLength * mdblTargetLength;

                mdblDelta = 0.3;
                mdblDeltaSquared = mdblDelta * mdblDelta;

                // Default: one full pass every four calls.
                mlngRepulsionFrequency = 4;
                mlngRepulsionCount = 1;

                // Create one clump for each force item.
                int lngForceItemCount = fsim.ForceItemCount;
                // Capacity only; one leaf per item is added below.
                mobjLeafClumps = new List<Clump>(lngForceItemCount);
                mlngClumpCount = 0;
                foreach (ForceItem vp in fsim.ForceItems)
                {
                    // Create leaf clump.
                    mlngClumpCount++;
                    // Each leaf copies its item's position and RadiusHK at construction; later
                    // passes refresh them in SetPositions.
                    Clump objClump = new Clump(vp,mlngClumpCount);
                    mobjLeafClumps.Add(objClump);
                }

                // Build a clump tree; a graph without vertices has none.
                if (lngForceItemCount > 0)
                    mobjTopClump = BuildClumpTree(0,lngForceItemCount - 1,0,0);
            }

            // Given leaf clumps, build a clump tree.
            private Clump BuildClumpTree(int lngFirstIndex,int lngLastIndex,
                                         int lngClumpLevel,int lngSortCoord)
            {
                // Determine how many uncombined clumps remain.
                int lngClumpsRemaining = lngLastIndex - lngFirstIndex + 1;

                // Sort uncombined clumps along X or Y coordinate.
                mobjLeafClumps.Sort(lngFirstIndex,lngClumpsRemaining,new ClumpComparer(lngSortCoord));

                // Sorts the range by the given coordinate and splits it at the middle index,
                // alternating the axis at each level. For indices 0 to 4 the middle is 2: the left
                // part 0-2 is sorted by the other axis and split again, and the right part 3-4 is
                // merged directly. A range of one returns its leaf, and a range of two merges
                // both.
                Clump objNewClump;
                int lngNextSortCoord;
                int lngMiddleIndex;
                // A single remaining clump is returned as it is; it already belongs to this range.
                if (lngClumpsRemaining == 1)
                {
                    // retrieve remaining clump.
                    objNewClump = mobjLeafClumps[lngFirstIndex];
                }
                else
                {
                    if (lngClumpsRemaining == 2)
                    {
                        // combine remaing two clumps.
                        Clump objLeftClump = mobjLeafClumps[lngFirstIndex];
                        Clump objRightClump = mobjLeafClumps[lngLastIndex];
                        mlngClumpCount++;
                        objNewClump = new Clump(objLeftClump,objRightClump,mlngClumpCount);
                    }
                    else
                    {
                        // combine some clumps.
                        lngNextSortCoord = ((lngSortCoord + 1) % 2);
                        // Integer middle: range 0..4 gives 2, so the left part gets the extra
                        // clump when the count is odd.
                        lngMiddleIndex = ((lngFirstIndex + lngLastIndex) / 2);

                        // Recursion.
                        Clump objLeftClump = BuildClumpTree(lngFirstIndex,lngMiddleIndex,lngClumpLevel + 1,lngNextSortCoord);
                        // Both halves use the other axis, so the tree alternates x, y, x going
                        // down.
                        Clump objRightClump = BuildClumpTree(lngMiddleIndex + 1,lngLastIndex,lngClumpLevel + 1,lngNextSortCoord);
                        mlngClumpCount++;
                        objNewClump = new Clump(objLeftClump,objRightClump,mlngClumpCount);
                    }
                }

                return objNewClump;
            }

            // Compute repulsion forces between vertices using Barnes-Hut approximations.
            public void ComputeRepulsions(double dblAlpha)
            {
                // With frequency 4, full passes run on the 1st, 5th and 9th calls. On the other
                // calls each leaf adds the repulsion it kept from the last full pass to its item.
                mlngRepulsionCount--;
                // A full pass updates positions, accumulates pair repulsions, pushes them to the
                // leaves, then regroups the tree. Each step needs the one before, since
                // interactions read fresh centres and regrouping reads the nearest-clump data they
                // record.
                if (mlngRepulsionCount == 0)
                {
                    // Correct repulsive forces.
                    if (mobjTopClump != null)
                        mobjTopClump.ComputeRepulsiveForces(dblAlpha,this);
                    // The countdown restarts only after a full pass.
                    mlngRepulsionCount = mlngRepulsionFrequency;
                }
                else
                {
                    // Update vertex forces to reflect changes.
                    foreach (Clump objSubClump in mobjLeafClumps)
                    {
                        // Leaf clumps hold the sum of their ancestors' repulsions from the last
                        // full pass. Adding that sum gives each item a complete, though stale,
                        // repulsion.
                        objSubClump.GetRepulsions();
                    }
                }
            }
        }

        #endregion

        #region Clump class

        // CLASS:   Clump
        //
        // MISSION: Represent a single vertex or a group of vertices as a clump
        //
        //
        private class Clump : IRect
        {
            // Class Variables.
            private int mlngId;
            /// <summary>
            /// Number of vertices under this clump, 1 for a leaf. SetPositions recomputes it from
            /// the children, because Rearrange moves subtrees.
            /// </summary>
            private int mlngCount;
            /// <summary>
            /// Rough bounding radius: half of the span between the child centres plus both child
            /// radii. It is 0 for a leaf, which is what ends the opening recursion in
            /// ComputeInteractions.
            /// </summary>
            private double mdblRadius;
            private double mdblRadiusSquared;
            /// <summary>
            /// Squared distance to the closest clump met in the last interaction pass. SetPositions
            /// resets it to 1E+80 so the first comparison wins.
            /// </summary>
            private double mdblNearDistSquared;
            /// <summary>
            /// Closest clump found in the interaction pass; Grab reads it to decide regrouping.
            /// </summary>
            private Clump mobjNearClump;
            private Clump mobjUpClump;
            private Clump mobjLeftClump;
            private Clump mobjRightClump;
            /// <summary>
            /// Non-null only for a leaf; IsLeaf and IsNonLeaf test it.
            /// </summary>
            private ForceItem mobjLeafItem;
            /// <summary>
            /// Marks clumps during Rearrange so Grab will not pull in a clump that is on the
            /// current path or was already moved in this pass.
            /// </summary>
            private bool mblnTag;

            private double mdblRadiusHK;
            private double[] mdblPosition = new double[2];
            private double[] mdblRepulsion = new double[2];


            // Properties.
            public double[] Position
            {
                get { return mdblPosition; }
            }

            public double[] Repulsion
            {
                get { return mdblRepulsion; }
            }

            public int Count
            {
                get { return mlngCount; }
            }

            public double Radius
            {
                get { return mdblRadius; }
            }

            public double RadiusSquared
            {
                get { return mdblRadiusSquared; }
            }

            public double NearDistSquared
            {
                get { return mdblNearDistSquared; }
                set { mdblNearDistSquared = value; }
            }

            // Nearest neighbour link.
            public Clump NearClump
            {
                get { return mobjNearClump; }
                set { mobjNearClump = value; }
            }

            // Parent link.
            public Clump UpClump
            {
                get { return mobjUpClump; }
                set { mobjUpClump = value; }
            }

            // Child link.
            public Clump LeftClump
            {
                get { return mobjLeftClump; }
                set { mobjLeftClump = value; }
            }

            // Child link.
            public Clump RightClump
            {
                get { return mobjRightClump; }
                set { mobjRightClump = value; }
            }

            public ForceItem LeafItem
            {
                get { return mobjLeafItem; }
            }

            /// <summary>
            /// Counts leaves by walking the subtree, unlike Count, which is the stored value from
            /// the last update.
            /// </summary>
            public int LeafCount
            {
                get
                {

                    if (IsLeaf)
                    {
                        return 1;
                    }
                    else
                    {
                        return mobjLeftClump.LeafCount + mobjRightClump.LeafCount;
                    }

                }
            }

            public bool IsRoot
            {
                get { return mobjUpClump == null; }
            }

            public bool IsLeaf
            {
                // A clump is a leaf exactly when it holds an item; Destroy clears the item, so a
                // destroyed leaf no longer counts as one.
                get { return mobjLeafItem != null; }
            }

            public bool IsNonLeaf
            {
                get { return mobjLeafItem == null; }
            }

            public bool Tag
            {
                get { return mblnTag; }
                set { mblnTag = value; }
            }

            /// <summary>
            /// Clumps have no width or height. Reading Size throws NotSupportedException, so clumps
            /// can only be used where RadiusHK is enough.
            /// </summary>
            public double[] Size { get { throw new NotSupportedException(); } }

            /// <summary>
            /// For a leaf, the item's RadiusHK; for an inner clump, the count-weighted mean over
            /// its leaves, refreshed in SetPositions.
            /// </summary>
            public double RadiusHK { get { return mdblRadiusHK; } }

            // Default Constructor.
            public Clump(ForceItem vp,int lngId)
            {
                // Leaf: radius 0, count 1, with position and RadiusHK copied from the item.
                mlngId = lngId;
                mdblPosition[0] = vp.Position[0];
                mdblPosition[1] = vp.Position[1];
                mdblRepulsion[0] = 0.0;
                mdblRepulsion[1] = 0.0;
                mlngCount = 1;
                mdblRadius = 0;
                mdblRadiusSquared = mdblRadius * mdblRadius;
                mdblNearDistSquared = 0.0;
                mobjNearClump = null;
                mobjUpClump = null;
                mobjLeftClump = null;
                mobjRightClump = null;
                mobjLeafItem = vp;
                mblnTag = false;
                mdblRadiusHK = vp.RadiusHK;
            }

            // General Constructor.
            public Clump(Clump objLeftClump,Clump objRightClump,int lngId)
            {
                // Places the clump at the count-weighted centre of its children. A leaf at (0,0)
                // and a 3-vertex clump at (40,0) with radius 10 get weights 0.25 and 0.75, which
                // give (30,0). The radius is (40+0+10)/2 = 25.
                mlngId = lngId;

                int lngLeftCount = objLeftClump.Count;
                int lngRightCount = objRightClump.Count;
                int lngTotalCount = lngLeftCount + lngRightCount;

                double leftRadius = objLeftClump.Radius;
                double rightRadius = objRightClump.Radius;

                double[] leftPos = objLeftClump.Position;
                double[] rightPos = objRightClump.Position;
                double[] vecSpan = new double[2];
                vecSpan[0] = leftPos[0] - rightPos[0];
                vecSpan[1] = leftPos[1] - rightPos[1];

                // Count fractions make the centre the mean of all leaf positions beneath, since
                // every leaf weighs 1.
                double fractLeft = (double)lngLeftCount / (double)lngTotalCount;
                double fractRight = (double)lngRightCount / (double)lngTotalCount;

                // Position of new clump is center of mass.
                mdblPosition[0] = (fractLeft * leftPos[0]) + (fractRight * rightPos[0]);
                mdblPosition[1] = (fractLeft * leftPos[1]) + (fractRight * rightPos[1]);	
                mdblRepulsion[0] = mdblRepulsion[1] = 0.0;
                mlngCount = lngTotalCount;
                
                // Radius equal to distance between clump + radii of children.
                mdblRadius = (Utilities.VecLen(vecSpan) + leftRadius + rightRadius) / 2.0;
                mdblRadiusSquared = mdblRadius * mdblRadius;

                mdblNearDistSquared = 0.0;
                mobjNearClump = null;

                // Double-link.
                mobjUpClump = null;
                mobjLeftClump = objLeftClump;
                // Children point back to the new clump; Grab relies on these UpClump links to find
                // parents and grandparents.
                objLeftClump.UpClump = this;
                mobjRightClump = objRightClump;
                objRightClump.UpClump = this;
                // An inner clump holds no item, which is what IsLeaf tests.
                mobjLeafItem = null;
                mblnTag = false;

                // RadiusHK is the count-weighted mean of the children's, e.g. 1 vertex at 4 and 3
                // at 8 give 7.
                mdblRadiusHK = (fractLeft * objLeftClump.RadiusHK) + (fractRight * objRightClump.RadiusHK);
            }

            // Unlink the tree below this clump.
            public void Destroy()
            {
                // Clears the links of this clump and of every clump below it, children before
                // parents, so the tree can no longer be walked.
                if (IsNonLeaf)
                {
                    mobjLeftClump.Destroy();
                    mobjRightClump.Destroy();
                }

                mobjNearClump = null;
                mobjUpClump = null;
                mobjLeftClump = null;
                mobjRightClump = null;
                mobjLeafItem = null;
            }

            // Basic Barnes-Hut algorithm.
            public void ComputeRepulsiveForces(double dblAlpha,ClumpTree clumpTree)
            {
                // Update parent clump positions
                SetPositions();

                // Calculate repulsion vectors.
                ComputeRepulsions(dblAlpha,clumpTree);

                // Retrieve repulsion vectors for each child vertex.
                GetRepulsions();

                // Regroup clumps with their nearest neighbours.
                Rearrange();
            }

            // Update parent clump positions relative to child clumps.
            private void SetPositions()
            {
                // End recursion at leaves.
                if (IsLeaf)
                {
                    // Transfer leaf info to clump.
                    mdblPosition[0] = mobjLeafItem.Position[0];
                    // SetPositions is post-order. Leaves copy their item's current position and
                    // RadiusHK, then each parent recomputes its centre, count and radius from the
                    // already-updated children. The whole tree thus matches the items before any
                    // interaction.
                    mdblPosition[1] = mobjLeafItem.Position[1];
                    mdblRadius = 0.0;
                    mdblRadiusSquared = mdblRadius * mdblRadius;
                    mdblRadiusHK = mobjLeafItem.RadiusHK;
                }
                else
                {
                    // Ensure children are positioned first.
                    mobjLeftClump.SetPositions();
                    // Both children must be updated first, because the parent reads their new
                    // counts, centres and radii.
                    mobjRightClump.SetPositions();
                
                    // Extract child data.
                    int lngLeftCount = mobjLeftClump.Count;
                    int lngRightCount = mobjRightClump.Count;
                    int lngTotalCount = lngLeftCount + lngRightCount;

                    double leftRadius = mobjLeftClump.Radius;
                    double rightRadius = mobjRightClump.Radius;
                    
                    double[] leftPos = mobjLeftClump.Position;
                    double[] rightPos = mobjRightClump.Position;

                    // Three slots, of which VecLen reads the first two.
                    double[] vecSpan = new double[3];
                    vecSpan[0] = leftPos[0] - rightPos[0];
                    vecSpan[1] = leftPos[1] - rightPos[1];

                    double fractLeft = lngLeftCount / (double)lngTotalCount;
                    double fractRight = lngRightCount / (double)lngTotalCount;

                    // Store mass center.
                    mdblPosition[0] = (fractLeft * leftPos[0]) + (fractRight * rightPos[0]);
                    mdblPosition[1] = (fractLeft * leftPos[1]) + (fractRight * rightPos[1]);

                    // Store clump summary data.
                    mlngCount = lngTotalCount;
                    // Same radius rule as the constructor, applied to the current child positions.
                    mdblRadius = (Utilities.VecLen(vecSpan) + leftRadius + rightRadius) / 2.0;
                    mdblRadiusSquared = mdblRadius * mdblRadius;

                    // Same count-weighted mean as the constructor, written with counts instead of
                    // fractions.
                    mdblRadiusHK = (lngLeftCount * mobjLeftClump.RadiusHK + lngRightCount * mobjRightClump.RadiusHK)/(lngTotalCount);
                }

                // Reset repulsion vectors.
                mdblRepulsion[0] = mdblRepulsion[1] = 0.0;
                // Every clump starts the pass with no repulsion, no nearest clump and a large
                // sentinel distance, so data from the previous pass cannot leak in.
                mdblNearDistSquared = 1E+80;
                mobjNearClump = null;
                mblnTag = false;
            }

            /// <summary>
            /// Post-order: each internal clump pairs its two children. Any two leaves meet at one
            /// place only, the children of their lowest common ancestor, so every pair is handled
            /// once, either exactly or through an approximating clump.
            /// </summary>
            private void ComputeRepulsions(double dblAlpha,ClumpTree clumpTree)
            {
                if (IsNonLeaf)
                {
                    // Children finish their own internal pairs before the two children are paired,
                    // so nested interactions are accumulated from the bottom up.
                    mobjLeftClump.ComputeRepulsions(dblAlpha,clumpTree);
                    mobjRightClump.ComputeRepulsions(dblAlpha,clumpTree);
                    mobjLeftClump.ComputeInteractions(mobjRightClump,dblAlpha,clumpTree);
                }
            }

			//
			// METHOD:  ComputeInteractions
			//
			// MISSION: compute the repulsive force that two clumps exert on each other
			//
			private void ComputeInteractions(Clump clump2,double alpha,ClumpTree clumpTree)
			{
                // Opening rule with tolerance = distance²·Delta²: the larger clump is split while
                // its radius² exceeds the tolerance, otherwise the pair is applied as a whole.
                // Distance 100 and Delta 0.3 give tolerance 900, so a clump with radius above 30
                // is opened. Leaves have radius 0 and are never opened, which ends the recursion.
                Clump clump1 = this;

				// Compute displacement vector between points.
				double[] du = new double[2];
                // du points from clump2 to clump1; PairwiseInteraction relies on this to push
                // clump1 along +du.
                du[0] = clump1.Position[0] - clump2.Position[0];
                du[1] = clump1.Position[1] - clump2.Position[1];
				
				// Squared L2 length of displacement vector.
				double distSquared = Utilities.VecNorm(du);

				// Kludge to avoid degenerate cases.
				if (distSquared < 1E-20)
				{
					// Nearly coincident clumps get du (1,1) and distance² 2, so they separate
					// diagonally instead of dividing by zero. The nearest-clump bookkeeping below
					// also records that distance.
					du[0] = du[1] = 1.0;
					distSquared = Utilities.VecNorm(du);
				}

				// Near node holds nearest neighbour.
				if (distSquared < clump1.NearDistSquared)
				{
					// Both clumps record each other when closer than anything seen so far. This
					// happens for every pair the recursion meets, including pairs at different
					// levels.
					clump1.NearClump = clump2;
					clump1.NearDistSquared = distSquared;
				}

				if (distSquared < clump2.NearDistSquared)
				{
					clump2.NearClump = clump1;
					clump2.NearDistSquared = distSquared;
				}

				// Distance tolerance.
				double tolerance = distSquared * clumpTree.DeltaSquared;

				// Test if repulsion between clumps is allowed without recursing to children.
				if (clump1.RadiusSquared > tolerance * 1 & clump1.RadiusSquared > clump2.RadiusSquared)
				{
					// Recursive step to clump1's children.
					clump1.LeftClump.ComputeInteractions(clump2,alpha,clumpTree);
					clump1.RightClump.ComputeInteractions(clump2,alpha,clumpTree);
				}
				else
				{
					// Reached when clump1 is small enough or not larger than clump2; clump2 is
					// opened only if it is itself too large for the tolerance.
					if (clump2.RadiusSquared > tolerance)
					{
						// Recursive step to clump2's children.
						clump1.ComputeInteractions(clump2.LeftClump,alpha,clumpTree);
						clump1.ComputeInteractions(clump2.RightClump,alpha,clumpTree);
					}
					else
					{
						// Apply repulsion force between clumps (affects vertices inside during gather stage).
						clumpTree.Simulator.PairwiseInteraction(clump1,clump2,alpha,distSquared,du);
					}
				}
			}

            // Retrieve node repulsions from clumps.
            public void GetRepulsions()
            {
                // Push-down: an internal clump adds its repulsion into both children before
                // recursing. A leaf thus ends with its own share plus all its ancestors', which is
                // then added to the item's force.
                if (IsLeaf)
                {
                    mobjLeafItem.Force[0] += mdblRepulsion[0];
                    mobjLeafItem.Force[1] += mdblRepulsion[1];
                }
                else
                {
                    // The parent's repulsion is added into each child, not copied over it, so each
                    // child keeps what it received from its own pairs.
                    mobjLeftClump.Repulsion[0] += mdblRepulsion[0];
                    mobjLeftClump.Repulsion[1] += mdblRepulsion[1];
                    mobjLeftClump.GetRepulsions();
                    mobjRightClump.Repulsion[0] += mdblRepulsion[0];
                    mobjRightClump.Repulsion[1] += mdblRepulsion[1];
                    mobjRightClump.GetRepulsions();
                }
            }

            /// <summary>
            /// Pre-order walk: a clump is tagged while Grab runs on it and while its subtree is
            /// walked. Every ancestor on the current path is therefore tagged, and Grab refuses to
            /// pull one of them in.
            /// </summary>
            private void Rearrange()
            {
                mblnTag = true;

                Grab();

                if (IsNonLeaf)
                {
                    mobjLeftClump.Rearrange();
                    mobjRightClump.Rearrange();
                }

                mblnTag = false;
            }

			/// <summary>
			/// Regroups this clump next to its nearest neighbour when that neighbour is closer than
			/// this clump's parent centre. The neighbour's sibling takes the neighbour's parent's
			/// place under the grandparent. The neighbour's parent moves into this clump's old
			/// slot, and this clump becomes the neighbour's new sibling.
			/// </summary>
			private bool Grab()
			{
                // This node will collect its nearest child.
                Clump highestNode = this;
                Clump parentNode = highestNode.UpClump;
                Clump nearestNode = highestNode.NearClump;

				// Exit if this is root node.
				if (parentNode == null | nearestNode == null)
				{
					// The root has no parent, and a clump with no recorded neighbour has nothing
					// to move toward.
					return false;
				}

				// Several parent nodes may all want the same child (identify child once!).
				if (nearestNode.Tag)
				{
					// Exit if identity exists.
					return false;
				}

				// Displacement vector between the child node and the root node.
				double[] vecDispRoot = {highestNode.Position[0] - parentNode.Position[0],highestNode.Position[1] - parentNode.Position[1]};

				// This node will be collected if its nearest neighbour is closer than the parent.
				double distParentSquared = Utilities.VecNorm(vecDispRoot);
				// Compared in squared units: a neighbour at distance 3 (9) and a parent centre at
				// distance 5 (25) trigger the move.
				if (highestNode.NearDistSquared < distParentSquared)
				{
                    // Traverse up the tree via the will-be new parent's children (along with the child to collect).
					Clump father_new = nearestNode.UpClump;
                    // The neighbour needs both a parent and a grandparent for the swap; otherwise
                    // nothing changes.
                    if (father_new == null)
                    {
                        return false;
                    }

					Clump uncle_new = father_new.UpClump;
                    if (uncle_new == null)
                    {
                        return false;
                    }

					Clump brother_new;
					if (nearestNode == father_new.RightClump)
					{
						brother_new = father_new.LeftClump;
					}
					else
					{
						brother_new = father_new.RightClump;
					}

					// Will this rearrangement punish someone who doesn't deserve it?
					if (highestNode.UpClump == nearestNode.UpClump)
					{
						// They are already siblings under one parent, so no move is made.
						return false;
					}

					// Adopt between the current parent and grandparent. 
					if (highestNode == parentNode.LeftClump)
					{
						parentNode.LeftClump = father_new;
					}
					else
					{
						parentNode.RightClump = father_new;
					}

					// Relinking is done in both directions at each of the three places, which
					// keeps UpClump, LeftClump and RightClump consistent. Counts, centres and
					// radii are only updated at the next SetPositions.
					father_new.UpClump = parentNode;

					// Add child to father_new's other child.
					if (nearestNode == father_new.RightClump)
					{
						father_new.LeftClump = highestNode;
					}
					else
					{
						father_new.RightClump = highestNode;
					}

					highestNode.UpClump = father_new;
				
					// Where the nearest neighbour originally had a paternal uncle, it now gets a sibling of adoption.
					if (father_new == uncle_new.RightClump)
					{
						uncle_new.RightClump = brother_new;
					}
					else
					{
						uncle_new.LeftClump = brother_new;
					}

					brother_new.UpClump = uncle_new;

					// Mark father_new visited.
					father_new.Tag = true;

					// Reset nearest-neighbour data.
					highestNode.NearClump = null;
					// Cleared nearest links stop these clumps from triggering another move later
					// in the same Rearrange walk. The neighbour's parent is also tagged above, so
					// no other clump can grab it in this pass.
					nearestNode.NearClump = null;
					parentNode.NearClump = null;
					father_new.NearClump = null;
					uncle_new.NearClump = null;
					brother_new.NearClump = null;

					// Rearrangement occured correctly.
					return true;
				}

				// No grab occured.
				return false;
			}

            public void PrintToFile(String strPathName)
            {
            }
        }

        #endregion

        #region ClumpComparer class

        /// <summary>
        /// Orders clumps by one coordinate for the median split. List.Sort is not stable, so clumps
        /// with equal coordinates may end up in either order.
        /// </summary>
        private class ClumpComparer : IComparer<Clump>
        {
            // Class Variables.
            private int mlngSortCoord;

            // Constructor.
            public ClumpComparer(int lngSortCoord)
            {
                mlngSortCoord = lngSortCoord;
            }

            // Compare two objects.
            public int Compare(Clump objClump1,Clump objClump2)
            {
                if (objClump1.Position[mlngSortCoord] < objClump2.Position[mlngSortCoord])
                {
                    return (-1);
                }
                else if (objClump1.Position[mlngSortCoord] > objClump2.Position[mlngSortCoord])
                {
                    return (1);
                }
                else
                {
                    return (0);
                }
            }
        }

        #endregion

        #region QuadTree class

        /// <summary>
        /// Rebuilt from the item positions on every repulsion call. ComputeRepulsions walks the
        /// tree once per item, while ComputeRepulsions2 pairs cells with cells and then pushes the
        /// sums down to the items. Cells are recycled through a pool between builds.
        /// </summary>
        private class QuadTree
        {
            // Class Variables.
            private ForceSimulator              simulator;
            private double                      theta;
            private double                      thetaSquared;
			private double						xMin,xMax,yMin,yMax;
			private QuadCell					root;
            /// <summary>
            /// Pool of cleared cells reused by GetQuadCell, so a rebuild allocates only when the
            /// tree needs more cells than the pool holds.
            /// </summary>
            private List<QuadCell>              nodes;
            /// <summary>
            /// Seeded random source for jitter when an item sits exactly at a cell's centre of
            /// mass; the fixed seed keeps runs repeatable.
            /// </summary>
            private Random                      rand;

            public double Theta
            {
                get { return theta; }
            }

            public QuadTree(ForceSimulator fsim) : this(fsim,-1.0) {}

			//
			// CONSTRUCTOR:  QuadTree
			//
			// MISSION: constructors
			//
            public QuadTree(ForceSimulator fsim,double theta)
            {
                // A theta of zero or below falls back to 0.7. thetaSquared is kept so the tests
                // can compare squared lengths without square roots.
                simulator = fsim;

                // Barnes-Hut threshold.
                if (theta > 0.0)
                {
                    this.theta = theta;
                }
                else
                {
                    this.theta = 0.7;
                }
                thetaSquared = this.theta * this.theta;

                // Initial quad-cell node.
                nodes = new List<QuadCell>();
                // The root is taken from the pool like any other cell; Init replaces it on every
                // rebuild.
                root = GetQuadCell();

                // Used to perturb calculations for coinciding objects.
                rand = new Random(12345678);
            }

			//
			// METHOD:  SetBounds
			//
			// MISSION: set the space bounds for discretizing
			//
            private void SetBounds(double xMin,double yMin,
						           double xMax,double yMax)
			{
				this.xMin = xMin;
				this.yMin = yMin;
				this.xMax = xMax;
				this.yMax = yMax;
				// Only the root's cell size is set here; child cells get theirs from the bounds
				// passed down in InsertHelper.
				root.cellSize = (xMax-xMin);
			}

			//
			// METHOD:  Clear
			//
			// MISSION: clear the quad tree and all its nodes
			//
			public void Clear()
			{
                // ClearHelper pushes children before their parent, so the old root goes onto the
                // pool last and is the first cell taken back as the new root.
                ClearHelper(root);
                root = GetQuadCell();
			}

            private void ClearHelper(QuadCell n)
            {
                for (int i=0;i < n.children.Length;i++)
                {
                    if (n.children[i] != null)
                        ClearHelper(n.children[i]);
                }
                // Reclaiming clears the cell, its children array included, so pooled cells hold no
                // links into the old tree.
                ReclaimQuadCell(n);
            }

			//
			// METHOD:  Init
			//
			// MISSION: initialize the quad tree for a new layout iteration
			//
			public void Init()
			{
                // Finds the bounding box of all items, stretches the shorter side so the box is
                // square, inserts every item, then computes masses. Items at (0,0) and (100,20)
                // give dx 100 and dy 20, so yMax becomes 100 and the root covers 100 by 100.
                Clear();

                // Determine the bounds of the current layout.
                double yMax,yMin,xMax,xMin;
				// Starting from the extreme values lets the first item set all four bounds.
				xMin = Double.MaxValue;
				yMin = Double.MaxValue;
				xMax = Double.MinValue;
				yMax = Double.MinValue;

                double x,y;
                foreach (ForceItem item in simulator.ForceItems)
                {
                    x = item.Position[0];
                    y = item.Position[1];

                    if (x < xMin)
                        xMin = x;

                    if (y < yMin)
                        yMin = y;

                    if (x > xMax)
                        xMax = x;

                    if (y > yMax)
                        yMax = y;
                }

                // Square the quad tree.
                double dx = xMax - xMin;
                double dy = yMax - yMin;
                // Squaring keeps quadrants square at every depth, so one cell size describes both
                // sides.
                if (dx > dy)
                {
                    yMax = yMin + dx;
                }
                else
                {
                    xMax = xMin + dy;
                }

                SetBounds(xMin,yMin,xMax,yMax);

                // Insert all the nodes into the quad tree.
                foreach (ForceItem item in simulator.ForceItems)
                {
                    // Insertion follows forceItems order; with coincident items that order decides
                    // which one stays on the inner cell.
                    Insert(item);
                }

                // Recursively compute cell masses for the tree.
                CalculateMass(root);
			}

			//
			// METHOD:  Insert
			//
			// MISSION: insert a node into the quad tree
			//
            private void Insert(ForceItem item)
            {
                try
                {
                    // Insertion starts at the root with the box set by Init.
                    Insert(item,root,xMin,yMin,xMax,yMax);
                }
                catch (StackOverflowException)
                {
                    // Brute-force solution to layout incrementing forever?
                }
            }

            // Recursive function.
            private void Insert(ForceItem p,QuadCell n,
						        double x1,double y1,
						        double x2,double y2)
            {
                // Do we currently have a subtree?
                if (n.hasChildren)
                {
                    // Three cases: a cell with children forwards the item to the right quadrant, a
                    // leaf holding an item splits, and an empty leaf takes the item.
                    InsertHelper(p,n,x1,y1,x2,y2);
                }
                // If we have an external node, we must insert.
                else if (n.value != null)
                {
                    // Are we trying to insert two points at the same location?
                    if (IsSameLocation(n.value,p))
                    {
                        // Create subcells until we arrive another cell with only one point inside.
                        InsertHelper(p,n,x1,y1,x2,y2);
                    }
                    else
                    {
                        // Re-add previously pushed point and increment.
                        ForceItem p2 = n.value;
                        // Here the two items are apart, so the held item moves down a level and
                        // the new one follows; if both land in the same quadrant the split repeats
                        // one level lower. Items within 0.01 on both axes take the branch above
                        // instead. There the held item stays on this cell and only the new one
                        // goes down, so such a cell carries both a value and children.
                        n.value = null;
                        InsertHelper(p2,n,x1,y1,x2,y2);

                        // Add new point.
                        InsertHelper(p,n,x1,y1,x2,y2);
                    }
                }
                // Only leaf nodes can have values.
                else
                {
                    // Only an empty leaf stores the item directly.
                    n.value = p;
                }
            }

            // Determine if two items exist in substantially the same location.
            private bool IsSameLocation(ForceItem f1,ForceItem f2)
            {
                // Absolute tolerance of 0.01 on each axis, independent of the target length.
                double dx = Math.Abs(f1.Position[0] - f2.Position[0]);
                double dy = Math.Abs(f1.Position[1] - f2.Position[1]);
                return ((dx < 0.01) && (dy < 0.01));
            }

            // Forking operator.
            private void InsertHelper(ForceItem p,QuadCell n,
                                      double x1,double y1,
                                      double x2,double y2)
            {
                // Identify which child a point should be added to.
                double px = p.Position[0];
                // Quadrant index is 1 for the right half plus 2 for the upper half, so 0 is low x
                // and low y and 3 is high x and high y; points on a split line go to the higher
                // half. In a 0-100 box the point (70,20) gives 1, and its child covers x 50-100, y
                // 0-50.
                double py = p.Position[1];
                double splitx = (x1 + x2) / 2;
                double splity = (y1 + y2) / 2;
                int i = (px >= splitx ? 1 : 0) + (py >= splity ? 2 : 0);
                if (i == 1 || i == 3)
                    x1 = splitx;
                else
                    x2 = splitx;
                if (i > 1)
                    y1 = splity;
                else
                    y2 = splity;

                // Create a new child node if the existing one is not populated.
                if (n.children[i] == null)
                {
                    // The child's cell size is the width of its box, half the parent's.
                    n.children[i] = GetQuadCell(x2 - x1);
                    n.hasChildren = true;
                }
                
                // Fork the tree.
                Insert(p,n.children[i],x1,y1,x2,y2);
            }

            // Recursive helper to compute total mass of each cell in tree.
            private void CalculateMass(QuadCell n)
            {
                // Post-order totals: mass and count add up, the centre of mass is the
                // mass-weighted mean, and Size and RadiusHK are count-weighted means. A cell
                // holding an item as well as children (coincident items) adds that item on top.
                // Children of mass 1 at (0,0) and 3 at (40,0) give mass 4 and centre (30,0).
                n.mass = 0.0;
                double x = 0.0,y = 0.0;
                n.count = 0;
                double sumSizeX = 0.0;
                double sumSizeY = 0.0;
                n.RadiusHK = 0.0;
                if (n.hasChildren)
                {
                    for (int i=0;i < n.children.Length;i++)
                    {
                        if (n.children[i] != null)
                        {
                            CalculateMass(n.children[i]);
                            n.mass += n.children[i].mass;
                            x += n.children[i].mass * n.children[i].com[0];
                            y += n.children[i].mass * n.children[i].com[1];
                            n.count += n.children[i].count;
                            sumSizeX += n.children[i].count * n.children[i].Size[0];
                            sumSizeY += n.children[i].count * n.children[i].Size[1];
                            n.RadiusHK += n.children[i].count * n.children[i].RadiusHK;
                        }
                    }
                }

                if ((n.value) != null)
                {
                    n.mass += n.value.Mass;
                    x += n.value.Mass * n.value.Position[0];
                    y += n.value.Mass * n.value.Position[1];
                    n.count += 1;
                    sumSizeX += n.value.Size[0];
                    sumSizeY += n.value.Size[1];
                    n.RadiusHK += n.value.RadiusHK;
                }

                n.com[0] = x / n.mass;
                n.com[1] = y / n.mass;
                n.Size[0] = sumSizeX / n.count;
                n.Size[1] = sumSizeY / n.count;
                n.RadiusHK = n.RadiusHK / n.count;
            }

			//
			// METHOD:  ComputeRepulsions
			//
			// MISSION: compute n-body forces using Barnes-Hut algorithm.
			//
            public void ComputeRepulsions(double alpha)
            {
                Init();

                // Get the force on particle p due to all items and set forces.
                foreach (ForceItem item in simulator.ForceItems)
                {
                    GetForce(item,alpha);
                }
            }

            private void GetForce(ForceItem item,double alpha)
            {
                try
                {
                    // Recursively compute forces.
                    ForceHelper(item,root,alpha,xMin,yMin,xMax,yMax);
                }
                catch (StackOverflowException)
                {
                    // Brute-force solution to layout incrementing forever.
                }
            }

            // Recursive helper to compute force of quad-tree cell on all vertices within.
            private void ForceHelper(ForceItem item,QuadCell n,
                                     double alpha,double x1,double y1,double x2,double y2)
            {
                double[] du = new double[2];
                du[0] = n.com[0] - item.Position[0];
                du[1] = n.com[1] - item.Position[1];
                double distSquared = du[0]*du[0] + du[1]*du[1];
                bool jitter = false;
                if (distSquared == 0.0)
                {
                    du[0] = (rand.NextDouble()-0.5)/50.0;
                    du[1] = (rand.NextDouble()-0.5)/50.0;
                    distSquared = du[0]*du[0] + du[1]*du[1];
                    jitter = true;
                }

                double s2 = (x2 - x1) * (x2 - x1);
                if (!n.hasChildren && (n.value) != item ||
                     !jitter && s2 < (thetaSquared * distSquared))
                {
                    // Compute force of quad cell on vertex.
                    simulator.PairwiseInteraction(item,n,alpha,distSquared,du);
                }
                else if (n.hasChildren)
                {
                    // Recurse child nodes:  0 = northwest, 1 = northeast, 2 = southwest, 3 = southeast.
                    double splitx = (x1 + x2) / 2;
                    double splity = (y1 + y2) / 2;
                    for (int i=0;i < n.children.Length;i++)
                    {
                        if (n.children[i] != null)
                        {
                            // Recursive descent.
                            ForceHelper(item,n.children[i],
                                        alpha,
                                        i == 1 || i == 3 ? splitx : x1,
                                        i > 1 ? splity : y1,
                                        i == 1 || i == 3 ? x2 : splitx,
                                        i > 1 ? y2 : splity);
                        }
                    }

                    // If external node...
                    if (n.value != null && n.value != item)
                    {
                        // Also compute individual interaction with cell's vertex (not node's kids).
                        simulator.PairwiseInteraction(item,n,alpha,distSquared,du);
                    }
                }
            }

            // Get a QuadCell node from the stack.
            private QuadCell GetQuadCell()
            {
                return GetQuadCell(0.0);
            }
            private QuadCell GetQuadCell(double cellSize)
            {
                QuadCell n = null;

                // Check if a disposed node exists on the stack.
                if (nodes.Count > 0)
                {
                    int back = nodes.Count-1;
                    n = nodes[back];
                    nodes.RemoveAt(back);
                }
                else
                {
                    n = new QuadCell();
                }

                n.cellSize = cellSize;
                return n;
            }

            // Reclaim the QuadCell object and push onto the stack for later re-use.
            private void ReclaimQuadCell(QuadCell n)
            {
                // Clear all cell data.
                n.cellSize = 0.0;
                n.mass = 0.0;
                n.com[0] = n.com[1] = 0.0;
                n.force[0] = n.force[1] = 0.0;
                n.count = 0.0;
                n.Size[0] = n.Size[1] = 0.0;
                n.RadiusHK = 0.0;
                n.value = null;
                n.hasChildren = false;
                n.children[0] = n.children[1] = n.children[2] = n.children[3] = null;

                nodes.Add(n);
            }

            public void ComputeRepulsions2(double alpha)
            {
                Init();
                ComputeRepulsions2(root,alpha);
                PushRepulsionsDownTree2(root);
            }

            // Root is dummy node.  Depth-first traversal, clearing forces as we go.
            private void ComputeRepulsions2(QuadCell n,double alpha)
            {
                // Clear cell's repulsion force.
                n.force[0] = n.force[1] = 0.0;

                if (n.hasChildren)
                {
                    // Recursive step: consider each child cell with a repulsion for each other child.
                    for (int i=0;i < 4;i++)
                    {
                        // Recurse child
                        if (n.children[i] != null)
                        {
                            ComputeRepulsions2(n.children[i],alpha);
                        }
                    }

                    for (int i=0;i < 4;i++)
                    {
                        if (n.children[i] != null)
                        {
                            // Consider all possible child cell interactions.
                            for (int j=i+1;j < 4;j++)
                            {
                                if (n.children[j] != null)
                                {
                                    ComputeInteractions2(n.children[i],n.children[j],alpha);
                                }
                            }
                        }
                    }
                }
            }

            // Compute the repulsion force between two cell nodes.
            private void ComputeInteractions2(QuadCell n1,QuadCell n2,double alpha)
            {
                double[] du = new double[2];
                du[0] = n2.com[0] - n1.com[0];
                du[1] = n2.com[1] - n1.com[1];
                double distSquared = du[0]*du[0] + du[1]*du[1];

                // If quad cell is small enough or is there is only one point inside, compute repulsion.
                bool c1 = !(n1.hasChildren) || (n1.cellSize * n1.cellSize) < (thetaSquared * distSquared);
                bool c2 = !(n2.hasChildren) || (n2.cellSize * n2.cellSize) < (thetaSquared * distSquared);
                if (c1 && c2)
                {
                    // Repulsion forces between quad cells.
                    simulator.PairwiseInteraction(n1,n2,alpha,distSquared,du);
                }
                else if (c1)
                {
                    // Compare n1 with child cell of n2.
                    for (int i=0;i < 4;i++)
                    {
                        if (n2.children[i] != null)
                        {
                            ComputeInteractions2(n1,n2.children[i],alpha);
                        }
                    }
                }
                else if (c2)
                {
                    // Compare child cell of n1 with n2.
                    for (int i=0;i < 4;i++)
                    {
                        if (n1.children[i] != null)
                        {
                            ComputeInteractions2(n1.children[i],n2,alpha);
                        }
                    }
                }
                else
                {
                    // Brute force.  Recurse cell with bigger cell size to split search space in half.
                    if (n1.cellSize > n2.cellSize)
                    {
                        // Recurse child cells of n1.
                        for (int i=0;i < 4;i++)
                        {
                            if (n1.children[i] != null)
                            {
                                ComputeInteractions2(n1.children[i],n2,alpha);
                            }
                        }
                    }
                    else
                    {
                        // Recurse child cells of n2.
                        for (int i=0;i < 4;i++)
                        {
                            if (n2.children[i] != null)
                            {
                                ComputeInteractions2(n1,n2.children[i],alpha);
                            }
                        }
                    }
                }
            }

            // Move computed repulsive forces to individual vertices.
            private void PushRepulsionsDownTree2(QuadCell n)
            {
                // The force stored on a cell applies to every item inside it. It is added into
                // each child on the way down, so a leaf ends up with the sum of the forces on all
                // its ancestors. Cells are only made when a point is inserted, so only the root of
                // an empty graph is a leaf without a value.
                if (n.hasChildren)
                {
                    // Visit each non-null child, modifying its repulsive force.
                    for (int i=0;i < 4;i++)
                    {
                        QuadCell cell = n.children[i];

                        if (cell != null)
                        {
                            // Assign parent cell's force to child nodes (affects lower nodes).
                            cell.force[0] += n.force[0];
                            cell.force[1] += n.force[1];

                            // Recursion.
                            PushRepulsionsDownTree2(cell);
                        }
                    }
                }
                else if (n.value != null)
                {
                    // Final assignment to force items from cells.
                    n.value.Force[0] += n.force[0];
                    n.value.Force[1] += n.force[1];
                }
            }
        }

        private class QuadCell : IRect
        {
            public double						cellSize;
            public double						mass;
            public double[]						com;
            public double[]						force;
			public double						count;
			private double[]						size;
			private double						radiusHK;
            public ForceItem					value;
            public bool							hasChildren;
            public QuadCell[]					children;

            // Simple constructor.
            public QuadCell()
            {
                cellSize = 0.0;
                mass = 0.0;
                com = new double[2];
                force = new double[2];
                count = 0.0;
                size = new double[2];
				radiusHK = 0.0;
                value = null;
                hasChildren = false;
                children = new QuadCell[4];
            }

			public double[] Size { get { return size; } }

			public double RadiusHK
			{
				get { return radiusHK; }
				set { radiusHK = value; }
			}
        }

        #endregion 

        #region Utilities class

        private static class Utilities
        {
            // Returns distance between two D-dimensional vectors.
            public static double VecDist(double[] v1,double[] v2)
            {
                double dsq = 0.0;
                for (int i=0;i < 2;i++)
                {
                    double d = v2[i] - v1[i];
                    dsq += d * d;
                }
                return Math.Sqrt(dsq);
            }

			//
			// METHOD:  VecLen
			//
			// MISSION: find length of 2D vector.
			//
			public static double VecLen(double[] v)
			{
				return Math.Sqrt(v[0]*v[0] + v[1]*v[1]);
			}

			//
			// METHOD:  VecNorm
			//
			// MISSION: find squared length of 2D vector.
			//
			public static double VecNorm(double[] v)
			{
				return v[0]*v[0] + v[1]*v[1];
			}

			//
			// METHOD:  VecDot
			//
			// MISSION: two vector dot product.
			//
			public static double VecDot(double[] v1,double[] v2)
			{
				return v1[0]*v2[0] + v1[1]*v2[1];
			}

			//
			// METHOD:  VecProd
			//
			// MISSION: two vector cross product.
			//
			public static double VecProd(double[] v1,double[] v2)
			{
				return v1[0]*v2[1] - v1[1]*v2[0];
			}

			//
			// METHOD:  VecScale
			//
			// MISSION: scale a two dimensional vector.
			//
			public static void VecScale(double dblScale,double[] v)
			{
				v[0] = dblScale * v[0];
				v[1] = dblScale * v[1];
			}

			//
			// METHOD:  VecCopy
			//
			// MISSION: copy vector assignment.
			//
			public static void VecCopy(double[] v1,double[] v2)
			{
				v2[0] = v1[0];
				v2[1] = v1[1];
			}

			//
			// METHOD:  VecUnit
			//
			// MISSION: return a unit magnitude version of v1.
			//
			public static double VecUnit(double[] v1,double[] v2)
			{
				double mag = Math.Sqrt(v1[0]*v1[0] + v1[1]*v1[1]) + 1e-16;
				v2[0] = v1[0]/mag;
				v2[1] = v1[1]/mag;
				return mag;
			}

			//
			// METHOD:  VecIncr
			//
			// MISSION: increment y with x.
			//
			public static void VecIncr(double[] y,double dblScale,double[] x)
			{
				y[0] = y[0] + dblScale * x[0];
				y[1] = y[1] + dblScale * x[1];
			}

			//
			// METHOD:  VecRandom
			//
			// MISSION: return a random 2D vector of unit L2 length.
			//
			public static void VecRandom(double[] v,Random objRandom)
			{
				// Create a random unit length 2D vector.
				v[0] = 2.0 * objRandom.NextDouble() - 1.0;
				v[1] = 2.0 * objRandom.NextDouble() - 1.0;

				double mag = Math.Sqrt(v[0]*v[0]+v[1]*v[1]) + 1e-16;
				v[0] /= mag;
				v[1] /= mag;
			}

            // Return a zero-initialized double matrix.
            public static double[][] CreateDoubleMatrix(int n,int m)
            {
                // Create the array as a sequence of rows, i.e. double[0].
                double[][] matrix = new double[n][];

                double[] column;
                for (int r=0;r < n;r++)
                {
                    // Create the column as a sequence of columns, i.e. double[0][0].
                    column = new double[m];
                    matrix[r] = column;

                    for (int c=0;c < m;c++)
                    {
                        column[c] = 0.0;
                    }
                }

                return matrix;
            }


            // Model the ellipsoidal boundary non-linearly.
            public static double HarelKorenRadius(double w,double h)
            {
                double diagonal = Math.Sqrt(w*w + h*h) + 1e-9;
                double h_r = h/diagonal;
                double w_r = w/diagonal;

                // Based on Harel-Koren's Graph Drawing by Stress Majorization 
                double radius = (w*Math.Log((1+h_r)/(1-h_r)) + h*Math.Log((1+w_r)/(1-w_r)))/6.28318531;

                return radius;
            }

            // Return radius of rectangle according to vector to center.
            public static double RectangularRadius(double[] size,double d,double[] du)
            {
                double radius = double.MaxValue;
                for (int dir=0;dir < 2;dir++)
                {
                    radius = Math.Min(radius,Math.Abs(size[dir]/du[dir]));
                }

                // Discrete:  Half of the geodesic through the polygon.
                double R = d*(radius/2);

                return R;
            }

            // Return radius of rectangle according to vector to center.
            public static double RectangularRadius(double[] center,double[] size,double[] p)
            {
                double d = 0.0;
                double[] du = new double[2];
                for (int dir=0;dir < 2;dir++)
                {
                    du[dir] = p[dir] - center[dir];
                    d += du[dir]*du[dir];
                }
                d = Math.Sqrt(d);
                double R = Utilities.RectangularRadius(size,d,du);

                return R;
            }

            // Return radius of ellipse according to vector to center.
            public static double EllipsoidalRadius(double[] size,double d,double[] du)
            {
                // Length-normalized direction.
                double denom = 0.0;
                for (int dir=0;dir < 2;dir++)
                {
                    double comp = du[dir]/size[dir];
                    denom += comp*comp;
                }
                denom = 1.0/(2.0*Math.Sqrt(denom));

                // Radius of ellipse according to vector to center node.
                double R = denom*d;

                return R;
            }

            // Return length to boundary via given center of ellipse and point.
            public static double EllipsoidalRadius(double[] center,double[] size,double[] p)
            {
                double d = 0.0;
                double[] du = new double[2];
                for (int dir=0;dir < 2;dir++)
                {
                    du[dir] = p[dir] - center[dir];
                    d += du[dir]*du[dir];
                }
                d = Math.Sqrt(d);
                double R = Utilities.EllipsoidalRadius(size,d,du);

                return R;
            }
        }

        #endregion

        #region Solver abstract class

        private abstract class Solver
        {
            private bool                        mConverged;
            private ForceSimulator              mSimulator;

            protected Solver(ForceSimulator fsim)
            {
                mSimulator = fsim;
                mConverged = false;
            }

			public ForceSimulator Simulator
			{
				get { return mSimulator; }
			}

            public bool Converged
            {
                get { return mConverged; }
                protected set { mConverged = value; }
            }

			public int ForceItemCount
			{
				get { return mSimulator.ForceItemCount; }
			}

			public IEnumerable<ForceItem> ForceItems
			{
				get { return mSimulator.ForceItems; }
			}

            protected int Dimensions
            {
                get { return mSimulator.Dimensions; }
            }

            public abstract bool ImproveSolution();
        }

        #endregion

        #region FirstOrderSolver abstract class

        private abstract class FirstOrderSolver : Solver
        {
            // Class Variables.
            protected double[][]                mNegativeGradient;
            protected double[][]                mDescentDirection;
            protected double[][]                mPenaltyVector;

            protected double                    mPenaltyFactor;
            protected double                    mMaxCos;
            private double                      mStepSize;
            private double                      mPreviousStepSize;

            private int                         mMaxIterations;
            protected IterationMonitor          mIterationMonitor;

            // Constructor.
            protected FirstOrderSolver(ForceSimulator fsim,double accuracy,int maxIterations)
                : base(fsim)
            {
                mNegativeGradient = null;
                mDescentDirection = null;
                mPenaltyVector = null;
                mPenaltyFactor = 0.0;
                
                mMaxCos = accuracy;
                mStepSize = 0.1;
                mPreviousStepSize = 0.0;

                mMaxIterations = maxIterations;
                mIterationMonitor = null;
            }

            // Compute the descent direction for a given technique.
            protected abstract void ComputeDescentDirection();

            // Improve the layout following the descent direction of the technique.
            public override bool ImproveSolution()
            {
                // Abort if already converged.
                if (Converged)
                {
                    return Converged;
                }

                // Update the position of each node to be the current position.
                Simulator.UpdatePreviousPosition();

                // Get storage.
                int N = ForceItemCount;
                int D = Dimensions;
                double initialResidual;
                if (mNegativeGradient == null || mNegativeGradient.GetLength(0) != N)
                {
                    // Initialize firt-order matrices.
                    mNegativeGradient = Utilities.CreateDoubleMatrix(N,D);
                    mPenaltyVector = Utilities.CreateDoubleMatrix(N,D);

                    // Compute forces.
                    GetNegativeGradient();

                    // Create new monitor for convergence.
                    initialResidual = L2Norm(mNegativeGradient);
                    mIterationMonitor = new IterationMonitor(Simulator,mMaxIterations,initialResidual);
                }

                // Compute produces the descent direction for a given technique.
                ComputeDescentDirection();

                // Normally this would include altering the algorithm and recomputing the direction.
                double residual = LineSearch();

                // Check if convergence achieved.
                mIterationMonitor.NextIteration(residual);
                Converged = mIterationMonitor.CheckConvergence();

                // If convergence achieved, restore best solution found.
                if (Converged)
                {
                    // Restore the index of the iteration with the lowest energy.
                    mIterationMonitor.RestoreBestSolution();
                }

                return Converged;
            }

            // Compute the negative gradient, and penalty if constrained layout.
            private void GetNegativeGradient()
            {
                // Force simulator computes forces and repulsion into negative gradient matrix.
                Simulator.GetNegativeGradient(mNegativeGradient);

                // Compute penalty factor.
                if (Simulator.Constrained)
                {
                    GetPenaltyVector();
                    ComputePenaltyFactor();

                    // Add the vector penalty for constrained layout.
                    int N = ForceItemCount;
                    int D = Dimensions;
                    for (int i=0;i < N;i++)
                    {
                        for (int d=0;d < D;d++)
                        {
                            mNegativeGradient[i][d] += mPenaltyFactor * mPenaltyVector[i][d];
                        }
                    }
                }
            }


            // Force simulator computes penalty components of the negative gradient matrix.
            // Typically, it provides a linear penalty for exceeding bounds (outward force) and does nothing
            //            otherwise.
            private void ComputePenaltyFactor()
            {
                // Determine norms of gradient and penalty vector.
                double gradNorm = L2Norm(mNegativeGradient);
                double penNorm = L2Norm(mPenaltyVector);

                // Short circuit.
                if (penNorm == 0.0)
                {
                    // No vector present for constraint.
                    mPenaltyFactor = 0.0;
                    return;
                }
                
                if (gradNorm == 0.0)
                {
                    // Uncertain; use a less-extreme zero constraint.
                    mPenaltyFactor = 1.0;
                    return;
                }

                // Compute the penalty factor from the angle between gradient and penalty vector.
                double cos_angle = DotProduct(mNegativeGradient,mPenaltyVector) / (gradNorm * penNorm);
                mPenaltyFactor = Math.Max(1E-8,1E-8 - cos_angle) * Math.Max(1.0,gradNorm / penNorm);
            }

            // Force simulator computes penalty vector constraint forces into penalty matrix.
            // Typically, it provides a linear penalty for exceeding bounds (outward force) and does nothing
            //            otherwise.
            private void GetPenaltyVector()
            {
                Simulator.GetPenaltyVector(mPenaltyVector);
            }

            // Monitor force simulator's L2 current and best error.
            protected double LineSearch()
            {
                mPreviousStepSize = 0.0;

                double fdiv = L2Norm(mDescentDirection);
                if (fdiv < 1E-4)
                {
                    return 0.0;
                }

                L2Norm(mNegativeGradient);
                Step();
                GetNegativeGradient();
                double normgrad = L2Norm(mNegativeGradient);
                double fprod = fdiv * normgrad;
                double cos_angle = DotProduct(mNegativeGradient,mDescentDirection) / fprod;

                // Adjust stepping distance according to how long steps are taken.
                double minimumStep = 0.0;
                double maximumStep = double.MaxValue;
                while ((cos_angle < 0.0 || cos_angle > mMaxCos)
                        && maximumStep - minimumStep > 1E-8)
                {
                    if (cos_angle < 0.0)
                    {
                        maximumStep = mStepSize;
                        mStepSize = (minimumStep+maximumStep)/2.0;
                    }
                    else if (maximumStep < double.MaxValue)
                    {
                        minimumStep = mStepSize;
                        mStepSize = (minimumStep+maximumStep)/2.0;
                    }
                    else
                    {
                        minimumStep = mStepSize;
                        mStepSize *= 2.0;
                    }

                    Step();
                    GetNegativeGradient();
                    fprod = fdiv * L2Norm(mNegativeGradient);
                    cos_angle = DotProduct(mNegativeGradient,mDescentDirection) / fprod;
                }

                return L2Norm(mNegativeGradient);
            }

            // Move all nodes a bit in the repulsion direction in an effort to alter the layout.
            private void Step()
            {
                // Increment relative to the previous step size.
                double q = mStepSize - mPreviousStepSize;

                // Update all force items' positions.
                Simulator.UpdatePosition(q,mDescentDirection);

                // Save step size for next step.
                mPreviousStepSize = mStepSize;
            }

            protected double DotProduct(double[][] u,double[][] v)
            {
                int N = ForceItemCount;
                int D = Dimensions;

                double sum = 0.0;
                for (int i=0;i < N;i++)
                {
                    for (int d=0;d < D;d++)
                    {
                        sum += u[i][d] * v[i][d];
                    }
                }

                return (sum);
            }

            protected double L2Norm(double[][] vect)
            {
                return (Math.Sqrt(DotProduct(vect,vect)));
            }

            protected double LInfinityNorm(double[][] vect)
            {
                int N = ForceItemCount;
                int D = Dimensions;
                double max = 0.0;
                for (int i=0;i < N;i++)
                {
                    for (int d=0;d < D;d++)
                    {
                        max = Math.Max(max,Math.Abs(vect[i][d]));
                    }
                }

                return (max);
            }
        }

        #endregion

        #region CGSolver class

        private class CGSolver : FirstOrderSolver
        {
            // Class Variables.
            public static double DefaultAccuracy = 0.50;
			public static double DefaultRestartThreshold = 0.20;
			public static int DefaultIterations = 200;

            // Computation variables.
            private double                      mMagnitudeOfPreviousGradientSquared;
            private double[][]                  mPreviousDescentDirection;
            private double                      mRestartThreshold;

            // Constructor.
            public CGSolver(ForceSimulator fsim)
                : this(fsim,DefaultAccuracy,DefaultRestartThreshold,DefaultIterations) { }
            public CGSolver(ForceSimulator fsim,int maxIterations)
                : this(fsim,DefaultAccuracy,DefaultRestartThreshold,maxIterations) { }
            public CGSolver(ForceSimulator fsim,double accuracy,double rt,int maxIterations)
                : base(fsim,accuracy,maxIterations)
            {
                mMagnitudeOfPreviousGradientSquared = 0.0;
                mPreviousDescentDirection = null;
                mRestartThreshold = rt;
            }

            // Compute the conjuagte gradient descent direction.
            protected override void ComputeDescentDirection()
            {
                int N = ForceItemCount;
                int D = Dimensions;

                // Determine magnitude of force vector.
                double magSquared = 0.0,val;
                if (mDescentDirection == null || mDescentDirection.GetLength(0) != N)
                {
                    mDescentDirection = Utilities.CreateDoubleMatrix(N,D);
                    mPreviousDescentDirection = Utilities.CreateDoubleMatrix(N,D);
                    for (int i=0;i < N;i++)
                    {
                        for (int d=0;d < D;d++)
                        {
                            val = mNegativeGradient[i][d];
                            mDescentDirection[i][d] = val;
                            magSquared += val*val;
                        }
                    }
                }
                else
                {
                    // find out n-dimensional beta
                    for (int i=0;i < N;i++)
                    {
                        for (int d=0;d < D;d++)
                        {
                            val = mNegativeGradient[i][d];
                            magSquared += val*val;
                        }
                    }

                    // Converged if force almost zero.
                    if (magSquared < 1E-6)
                    {
                        for (int i=0;i < N;i++)
                        {
                            for (int d=0;d < D;d++)
                            {
                                // Saved for later.
                                mPreviousDescentDirection[i][d] = 0.0;

                                // Don't move.
                                mDescentDirection[i][d] = 0.0;
                            }
                        }

                        // Done.
                        return;
                    }

                    // Using Fletcher-Reeves method
                    double beta = magSquared/mMagnitudeOfPreviousGradientSquared;
                    double dotProduct = 0.0;
                    double normprod = 0.0;
                    for (int i=0;i < N;i++)
                    {
                        for (int d=0;d < D;d++)
                        {
                            double newDescentValue = mNegativeGradient[i][d] + beta * mPreviousDescentDirection[i][d];
                            mDescentDirection[i][d] = newDescentValue;

                            dotProduct += newDescentValue * mNegativeGradient[i][d];
                            normprod += newDescentValue * newDescentValue;
                        }
                    }
                
                    normprod *= magSquared;

                    // Can make any angle (must restart), but can increment to get under 90 degrees.
                    if (dotProduct / Math.Sqrt(normprod) < mRestartThreshold)
                    {
                        mDescentDirection = null;
                        ComputeDescentDirection();
                        return;
                    }
                }

                // Save descent direction.
                mMagnitudeOfPreviousGradientSquared = magSquared;

                for (int i=0;i < N;i++)
                {
                    for (int d=0;d < D;d++)
                    {
                        mPreviousDescentDirection[i][d] = mDescentDirection[i][d];
                    }
                }
            }
        }

        #endregion

        #region SDSolver class

        private class SDSolver : FirstOrderSolver
        {
            // Class Variables.
            public static double DefaultAccuracy = 0.50;
            public static int DefaultMaxIterations = 200;

            // Constructor.
            public SDSolver(ForceSimulator fsim)
                : this(fsim,DefaultAccuracy,DefaultMaxIterations) { }
            public SDSolver(ForceSimulator fsim,int maxIterations)
                : this(fsim,DefaultAccuracy,maxIterations) { }
            public SDSolver(ForceSimulator fsim,double accuracy,int maxIterations)
                : base(fsim,accuracy,maxIterations) { }

            // Compute the steepest descent direction.
            protected override void ComputeDescentDirection()
            {
                int N = ForceItemCount;
                int D = Dimensions;
                if (mDescentDirection == null || mDescentDirection.GetLength(0) != N)
                {
                    mDescentDirection = Utilities.CreateDoubleMatrix(N,D);
                }

                // Use the simple descent direction of negative gradient.
                for (int i=0;i < N;i++)
                {
                    for (int d=0;d < D;d++)
                    {
                        mDescentDirection[i][d] = mNegativeGradient[i][d];
                    }
                }
            }
        }

        #endregion

        #region IterationMonitor class

        private class IterationMonitor
        {
            // Class Variables.
            private ForceSimulator              mSimulator;
            private int                         mSmoothCount;

            private int                         mMaxIterations;
            private int                         mIterationCount;
            private double                      mInitialResidual;
            private List<double>                mResidualArray;
            private List<double>                mSmoothedResiduals;
            private List<double>                mDisplacementArray;
            private List<double>                mSmoothedDisplacements;

            private int                         mMinimumIteration;
            private double                      mMinimumResidual;
            private double                      mMinimumDisplacement;
            private double[]                    mMinimumSolution;

            // Properties.
            public ForceSimulator Simulator
            {
                get { return mSimulator; }
            }

            public int MaxIterations
            {
                get { return mMaxIterations; }
            }

            public int IterationCount
            {
                get { return mIterationCount; }
            }

            public double InitialResidual
            {
                get { return mInitialResidual; }
            }

            public List<double> Residuals
            {
                get { return mResidualArray; }
            }

            public List<double> SmoothedResiduals
            {
                get { return mSmoothedResiduals; }
            }

            public List<double> Displacements
            {
                get { return mDisplacementArray; }
            }

            public List<double> SmoothedDisplacements
            {
                get { return mSmoothedDisplacements; }
            }

            // Constructor.
            public IterationMonitor(ForceSimulator fsim,int maxIterations,double initialResidual)
            {
                mSimulator = fsim;
                mSmoothCount = 10;

                // Store initial residual, NOT normalized.
                mMaxIterations = maxIterations;
                mIterationCount = 0;
                mInitialResidual = initialResidual;
                mResidualArray = new List<double>(maxIterations);
                mSmoothedResiduals = new List<double>(maxIterations);
                mDisplacementArray = new List<double>(maxIterations);
                mSmoothedDisplacements = new List<double>(maxIterations);

                // Copy the initial solution.
                mMinimumIteration = 0;
                mMinimumResidual = initialResidual;
                mMinimumDisplacement = Double.MaxValue;
                mMinimumSolution = new double[2*fsim.ForceItemCount];

                int i = 0;
                foreach (ForceItem item in fsim.ForceItems) {
                    mMinimumSolution[i++] = item.Position[0];
                    mMinimumSolution[i++] = item.Position[1];
                }
            }

            // Store data relative to next iteration of optimization.
            public void NextIteration(double residual)
            {
                mIterationCount++;

                AddResidual(residual);
                AddDisplacement();

                UpdateBestSolution();
            }

            // Normalize and update residual data.
            private void AddResidual(double residual)
            {
                // Normalize and constrain residual.
                double doubleResidual = residual / mSimulator.ForceItemCount;
                double targetLength = mSimulator.TargetLength;
                doubleResidual = Math.Min(100.0 * (doubleResidual / targetLength) , 10.0);

                // Store raw, noisy residual.
                mResidualArray.Add(doubleResidual);

                // Compute smoothned residual which is average of last 10 samples.
                int N = mResidualArray.Count;
                int low = Math.Max(0,N - mSmoothCount);
                double sum=0.0;
                for (int index = low;index < N;index++) {
                    sum += mResidualArray[index];
                }

                double meanResidual = sum/(N - low);
                mSmoothedResiduals.Add(meanResidual);
            }

            // Normalize and update displacement data.
            private void AddDisplacement()
            {
                double totalDisplacement = CalculateTotalDisplacement();
                double doubleDisplacement = totalDisplacement / mSimulator.ForceItemCount;
                double targetLength = mSimulator.TargetLength;

                // Cap overflows and scale by target length.
                doubleDisplacement = Math.Min(100.0 * (doubleDisplacement / targetLength),10.0);

                // Store raw, noisy residual.
                mDisplacementArray.Add(doubleDisplacement);

                // Compute smoothned residual which is average of last 10 samples.
                int N = mDisplacementArray.Count;
                int low = Math.Max(0,N - mSmoothCount);
                double sum = 0.0;
                for (int index=low;index < N;index++) {
                    sum += mDisplacementArray[index];
                }

                double meanDisplacement = sum/(N - low);
                mSmoothedDisplacements.Add(meanDisplacement);
            }

            // Determine total distance that nodes moved.
            private double CalculateTotalDisplacement()
            {
                double totalDisplacement = 0.0;
                double[] old,cur;
                double distance;
                foreach (ForceItem item in mSimulator.ForceItems) {
                    old = item.PreviousPosition;
                    cur = item.Position;

                    distance = Utilities.VecDist(old,cur);
                    totalDisplacement += distance;
                }

                return totalDisplacement;
            }

            // Update the best solution yet found.
            private void UpdateBestSolution()
            {
                // Retrieve "last" displacement, not smoothed.
                int lastIndex = mDisplacementArray.Count - 1;
                double displacement = mDisplacementArray[lastIndex];

                // Track down the iteration with the smallest displacement.
                if (displacement <= mMinimumDisplacement)
                {
                    mMinimumIteration = mIterationCount;
                    mMinimumDisplacement = displacement;
                    mMinimumResidual = mResidualArray[lastIndex];

                    // Copy the iteration's best solution.
                    int i=0;
                    foreach (ForceItem item in mSimulator.ForceItems)
                    {
                        mMinimumSolution[i++] = item.Position[0];
                        mMinimumSolution[i++] = item.Position[1];
                    }
                }
            }

            // Update the position of all force items to those in best solution.
            public void RestoreBestSolution()
            {
                // Update solution to best found.
                int i=0;
                foreach (ForceItem item in mSimulator.ForceItems)
                {
                    item.Position[0] = mMinimumSolution[i++];
                    item.Position[1] = mMinimumSolution[i++];
                }
            }

            // Determine if optimization has, for all intents and purposes, completed.
            public bool CheckConvergence()
            {
                int lastIndex = mDisplacementArray.Count - 1;
                double displacement = mSmoothedDisplacements[lastIndex];

                int minIterations = (mSimulator.ForceItemCount <= 50) ? (50) : (20);
                bool converged = (mIterationCount >= mMaxIterations) || (displacement <= 1 && mIterationCount > minIterations);

                return converged;
            }
        }

        #endregion

        #region GEMSolver2D class

        private class GEMSolver2D : Solver
        {
            // Data dependencies.
            private double                      mTargetLength,mTargetLengthSquared;
            private double                      mInitialTemperature;
            private double                      mMinTemperature;
            private double                      mMaxTemperature;
            private double                      mCurrentTemperature;
            private int                         mMinIterations;
            private int                         mMaxIterations;
            private int 						mIterationCount;

            // Stability versus speed (cosine of 22.5 degrees).
            private readonly double				CRITICAL_VALUE = Math.Cos(0.39269908175);
			private const double 			    PI = Math.PI;
			private const double	            TWO_PI = 2*Math.PI;	// 2 times PI.

            // Property.
            public double TargetLength
            {
                get { return mTargetLength; }
            }

            public int MaxIterations
            {
                get { return mMaxIterations; }
                set { mMaxIterations = value; }
            }

            public int IterationCount
            {
                get { return mIterationCount; }
            }

            public GEMSolver2D(ForceSimulator fsim)
                : base(fsim)
            {
                mTargetLength = fsim.TargetLength;
                mTargetLengthSquared = mTargetLength * mTargetLength;
                Converged = false;
                mMinIterations = 10;
                mMaxIterations = 175;
                mIterationCount = 0;

                mMinTemperature = 0.02*mTargetLength;
                mMaxTemperature = 3*mTargetLength;
                mInitialTemperature = 0.1*mTargetLength;
                mCurrentTemperature = 0.0;

                // Initialize per-node dynamic data.
                foreach (ForceItem item in fsim.ForceItems)
                {
                    // Adaptation settings.
                    item.Temperature = item.Fixed ? 0.0 : mInitialTemperature;

                    // Dynamic variables.
                    item.Impulse[0] = item.Impulse[1] = 0.0;
                    item.Force[0] = item.Force[1] = 0.0;
                }
            }

            // Determine vertex forces and apply to position.
            public override bool ImproveSolution()
            {
                // Compute node attraction and repulsion forces.
                Simulator.ComputeForces();

                // Use the sums of forces on each vertex of the visual graph to update positions.
                UpdateVertices();

                // Derive the current temperature from the vertices.
                mCurrentTemperature = ComputeTemperature();

                // Check whether convergence has been achieved to enough of a degree
                // to stop laying out.
                Converged = false;
                mIterationCount++;
                if (mIterationCount >= mMinIterations)
                {
                    Converged = mCurrentTemperature <= mMinTemperature || mIterationCount >= mMaxIterations;
                }

                return (Converged);
            }

			//
			// METHOD:  UpdateVertices
			//
			// MISSION: update the position of vertices.
			//
			private void UpdateVertices()
			{
                foreach (ForceItem item in ForceItems)
                {
                    UpdateVertex(item);
                }

                // max temp is 2 percent of the extent of the graph,
                // unless this is less than 3 times the  spring length;
                double extent = ComputeExtent();
                double minmaxTemp = 3 * mTargetLength;
                double minmaxTheory = 0.02*extent;
                if (minmaxTemp > minmaxTheory)
                {
                    mMaxTemperature = minmaxTemp;
                }
                else
                {
                    mMaxTemperature = minmaxTheory;
                }
			}

			private void UpdateVertex(ForceItem vp)
			{
				if (vp.Fixed)
				{
					// Do not update position and related quantities if vertex is fixed.
					vp.Temperature = 0.0;
					vp.Impulse[0] = vp.Impulse[1] = 0.0;
					vp.Force[0] = vp.Force[1] = 0.0;

					return;
				}
	
                double[] unit = new double[2];
                double len = Utilities.VecUnit(vp.Force,unit);
                double dotProduct = Utilities.VecDot(vp.Impulse,unit);

                // Update the "temperature" which is a measure of whether the node should
				// move a lot or a little.
				if (len < 1E-10)
				{
					// Node is stable, resulting in no movement, so decrease temperature.
					vp.Temperature = 0.5*vp.Temperature;
                    if (vp.Temperature < mMinTemperature)
                    {
						vp.Temperature = mMinTemperature;
                    }
				}
                else if (dotProduct > CRITICAL_VALUE)
                {
					// Force vector of a node consistent with its previous movement vectors,
					// so increase temperature (more should be done to speed up the node).
					vp.Temperature = 1.2*vp.Temperature;
                    if (vp.Temperature > mMaxTemperature)
                    {
						vp.Temperature = mMaxTemperature;
                    }
				}
                else if (dotProduct < -CRITICAL_VALUE)
				{
					// It appears that the node is about to oscillate, so decrease temperature.
					vp.Temperature = 0.5*vp.Temperature;
                    if (vp.Temperature < mMinTemperature)
                    {
						vp.Temperature = mMinTemperature;
                    }
				}
                else
				{
					// Otherwise, cool temperature at a cooling rate of 0.9.
					vp.Temperature = 0.9*vp.Temperature;
                    if (vp.Temperature < mMinTemperature)
                    {
						vp.Temperature = mMinTemperature;
                    }
				}

				// Save previous position and update with current.
                vp.PreviousPosition[0] = vp.Position[0];
                vp.PreviousPosition[1] = vp.Position[1];

				// Update the node's position, with step length of "temperature".
                vp.Position[0] += vp.Temperature*unit[0];
                vp.Position[1] += vp.Temperature*unit[1];

				// Save current movement for next iteration.
				vp.Impulse[0] = unit[0];
				vp.Impulse[1] = unit[1];
			}

            private double ComputeExtent()
            {
                double deltaX=0.0;
                double deltaY=0.0;
                double xmin = 0.0,xmax = 0.0,ymin = 0.0,ymax = 0.0;

                bool first = true;
                foreach (ForceItem item in ForceItems)
                {
                    deltaX = item.Position[0];
                    deltaY = item.Position[1];

                    if (first)
                    {
                        xmin = deltaX;
                        xmax = deltaX;
                        ymin = deltaY;
                        ymax = deltaY;
                        first = false;
                    }
                    else
                    {
                        xmin = (deltaX < xmin ? deltaX : xmin);
                        xmax = (deltaX > xmax ? deltaX : xmax);
                        ymin = (deltaY < ymin ? deltaY : ymin);
                        ymax = (deltaY > ymax ? deltaY : ymax);
                    }
                }

                deltaX = xmax - xmin;
                deltaY = ymax - ymin;

                double extent = Math.Sqrt(deltaX*deltaX + deltaY*deltaY);
                return extent;
            }

            private double ComputeTemperature()
            {
                double temperature = 0.0;
                foreach (ForceItem item in ForceItems)
                {
                    temperature = Math.Max(temperature, item.Temperature);
                }

                return temperature;
            }
        }

        #endregion

        #region GEMSolver2Db class

        private class GEMSolver2Db : Solver
        {
            // Class Variables.
            private double                      mTargetLength;

            private double                      mInitialTemperature;
            private double                      mMaximumTemperature;
            private double                      mCurrentTemperature;
            private double                      mCurrentDisplacement;

            private int                         mMinIterations;
            private int                         mMaxIterations;
            private int                         mIterationCount;
            private double                      mAccuracy;
            private GEMMonitor                  mMonitor;

            // Minimum stability versus speed difference (cosine of 22.5 degrees).
            private readonly double             CRITICAL_VALUE = Math.Cos(0.39269908175);

            private const double                PI = Math.PI;
			private const double                TWO_PI = 2 * Math.PI;

            // Properties.
            public double TargetLength
            {
                get { return mTargetLength; }
            }

            public double Accuracy
            {
                get { return mAccuracy; }
                set { mAccuracy = value; }
            }

            public int MinIterations
            {
                get { return mMinIterations; }
                set { mMinIterations = value; }
            }

            public int MaxIterations
            {
                get { return mMaxIterations; }
                set { mMaxIterations = value; }
            }

            public int IterationCount
            {
                get { return mIterationCount; }
            }

            public double CurrentTemperature
            {
                get { return mCurrentTemperature; }
            }

            public double CurrentDisplacement
            {
                get { return mCurrentDisplacement; }
            }

            // Constructor.
            public GEMSolver2Db(ForceSimulator fsim) : base(fsim)
            {
                mTargetLength = fsim.TargetLength;
                Converged = false;
                mAccuracy = 1.0;
                mMinIterations = 10;
                mMaxIterations = 1000;
                mIterationCount = 0;

                mMaximumTemperature = 3 * mTargetLength;
                mInitialTemperature = 0.1 * mTargetLength;
                mCurrentTemperature = 0.0;
                mCurrentDisplacement = 0.0;

                foreach (ForceItem item in fsim.ForceItems)
                {
                    // Adaptation settings.
                    item.Temperature = item.Fixed ? 0.0 : mInitialTemperature;

                    // Dynamic variables.
                    item.Impulse[0] = item.Impulse[1] = 0.0;
                    item.Force[0] = item.Force[1] = 0.0;
                }

                // Create monitor after layout area set.
                mMonitor = null;
            }

            // Determine force vectors for nodes and use to optimize.
            public override bool ImproveSolution()
            {
                // Create monitor iff not exists.
                if (mMonitor == null)
                {
                    mMonitor = new GEMMonitor(Simulator,mAccuracy,mMinIterations,mMaxIterations);
                }

                // Use fast but less accurate repulsion forces, then switch to accurate force for last few steps.
                Simulator.RepulsionType = (mIterationCount < mMinIterations) ? (RepulsionType.Inverse) : (RepulsionType.Hybrid);

                // Compute spring and repulsion forces into node fields.
                Simulator.ComputeForces();

                // Use the sums of forces on each vertex of the visual graph to update positions.
                UpdateVertices();

                // Derive the maximum temperature from the current model dimensions.
                mMaximumTemperature = ComputeMaximumTemperature();
                mCurrentTemperature = ComputeTemperature();
                mCurrentDisplacement = ComputeDisplacement();

                // Check whether convergence has been achieved to enough of a degree to stop laying out.
                mIterationCount++;
                mMonitor.NextIteration(mCurrentTemperature,mCurrentDisplacement);
                Converged = mMonitor.CheckConvergence();

                // Restore best solution found.
                if (Converged)
                {
                    mMonitor.RestoreBestSolution();
                }

                return (Converged);
            }

			//
			// METHOD:  UpdateVertices
			//
			// MISSION: update the position of vertices.
			//
			private void UpdateVertices()
			{
                foreach (ForceItem itm in ForceItems)
                {
                    UpdateVertex(itm);
                }
            }

			private void UpdateVertex(ForceItem itm)
			{
				if (itm.Fixed)
				{
					// Do not update position and related quantities if vertex is fixed.
					itm.Temperature = 0;
					itm.Impulse[0] = itm.Impulse[1] = 0;
					itm.Force[0] = itm.Force[1] = 0;

					return;
				}
	
                double[] uforce = new double[2];
                double fmag = Utilities.VecUnit(itm.Force,uforce);
                double dotProduct = Utilities.VecDot(itm.Impulse,uforce);

                // Update the "temperature" which is a measure of whether the node should
				// move a lot or a little.
				if (fmag < 1E-10)
				{
					// Node is stable, resulting in no movement, so decrease temperature.
					itm.Temperature = 0.5 * itm.Temperature;
                }
				else if (dotProduct > CRITICAL_VALUE)
                {
					// Force vector of a node consistent with its previous movement vectors,
					// so increase temperature (more should be done to speed up the node).
					itm.Temperature = 1.2 * itm.Temperature;
                    if (itm.Temperature > mMaximumTemperature)
                    {
						itm.Temperature = mMaximumTemperature;
                    }
				}
                else if (dotProduct < -CRITICAL_VALUE)
				{
					// It appears that the node is about to oscillate, so decrease temperature.
					itm.Temperature = 0.5 * itm.Temperature;
                }
                else
				{
					// Otherwise, cool temperature at a cooling rate of 0.9.
					itm.Temperature = 0.9 * itm.Temperature;
                }

				// Save previous position and update with current.
                itm.PreviousPosition[0] = itm.Position[0];
                itm.PreviousPosition[1] = itm.Position[1];

				// Update the node's position, with step length of "temperature".
                itm.Position[0] += itm.Temperature*uforce[0];
                itm.Position[1] += itm.Temperature*uforce[1];

				// Save current movement for next iteration.
				itm.Impulse[0] = uforce[0];
				itm.Impulse[1] = uforce[1];
			}

            // Compute temperature relative to node displacements.
            private double ComputeTemperature()
            {
                double sum = 0.0;
                foreach (ForceItem itm in ForceItems)
                {
                    sum += itm.Temperature * itm.Temperature;
                }
                sum = Math.Sqrt(sum) / Simulator.ForceItemCount;

                return (sum);
            }

            // Compute displacement on current iteration.
            private double ComputeDisplacement()
            {
                double totalDisplacement = 0.0;
                double[] oldPos,curPos;
                double nodeDisplacement;
                foreach (ForceItem itm in Simulator.ForceItems)
                {
                    oldPos = itm.PreviousPosition;
                    curPos = itm.Position;

                    nodeDisplacement = Utilities.VecDist(oldPos,curPos);
                    totalDisplacement += nodeDisplacement;
                }

                double displacement = totalDisplacement / Simulator.ForceItemCount;
                return displacement;
            }

			//
			// METHOD:  ComputeMaximumTemperature
			//
			// MISSION: compute the maximum "juice" per iteration.
			//
            private double ComputeMaximumTemperature()
			{
                // Node movment should scale along with layout space.
                double extent = ComputeExtent();
                double multipleTargetLength = 3 * mTargetLength;
				double minmaxTheory = 0.02*extent;

                double max = Math.Max(multipleTargetLength,minmaxTheory);
                return max;
			}

            private double ComputeExtent()
            {
                double deltaX = 0.0;
                double deltaY = 0.0;
                double xmin = 0.0;
                double xmax = 0.0;
                double ymin = 0.0;
                double ymax = 0.0;

                bool first = true;
                foreach (ForceItem itm in ForceItems)
                {
                    deltaX = itm.Position[0];
                    deltaY = itm.Position[1];

                    if (first)
                    {
                        xmin = deltaX;
                        xmax = deltaX;
                        ymin = deltaY;
                        ymax = deltaY;
                        first = false;
                    }
                    else
                    {
                        xmin = (deltaX < xmin ? deltaX : xmin);
                        xmax = (deltaX > xmax ? deltaX : xmax);
                        ymin = (deltaY < ymin ? deltaY : ymin);
                        ymax = (deltaY > ymax ? deltaY : ymax);
                    }
                }

                deltaX = xmax - xmin;
                deltaY = ymax - ymin;

                double extent = Math.Sqrt(deltaX*deltaX + deltaY*deltaY);
                return extent;
            }
        }

        #endregion

        #region GEMMonitor class

        private class GEMMonitor
        {
            // Class Variables.
            private ForceSimulator              mSimulator;
            private int                         mSmoothCount;

            private double						mAccuracy;
            private int                         mMinIterations;
            private int                         mMaxIterations;
            private int                         mIterationCount;
            private List<double>                mTemperatureArray;
            private List<double>                mSmoothedTemperatures;
            private List<double>                mDisplacementArray;
            private List<double>                mSmoothedDisplacements;

            private int                         mMinimumIteration;
            private double                      mMinimumTemperature;
            private double                      mMinimumDisplacement;
            private double[]                    mMinimumSolution;

            // Properties.
            public ForceSimulator Simulator
            {
                get { return mSimulator; }
            }

            public double Accuracy
            {
                get { return mAccuracy; }
            }

            public int MinIterations
            {
                get { return mMinIterations; }
            }

            public int MaxIterations
            {
                get { return mMaxIterations; }
            }

            public int IterationCount
            {
                get { return mIterationCount; }
            }

            public List<double> Residuals
            {
                get { return mTemperatureArray; }
            }

            public List<double> SmoothedResiduals
            {
                get { return mSmoothedTemperatures; }
            }

            public List<double> Displacements
            {
                get { return mDisplacementArray; }
            }

            public List<double> SmoothedDisplacements
            {
                get { return mSmoothedDisplacements; }
            }

            // Constructor.
            public GEMMonitor(ForceSimulator fsim,double accuracy,int minIterations,int maxIterations)
            {
                mSimulator = fsim;
                mSmoothCount = 10;

                mAccuracy = accuracy;
                mMinIterations = minIterations;
                mMaxIterations = maxIterations;
                mIterationCount = 0;
                mTemperatureArray = new List<double>(maxIterations);
                mSmoothedTemperatures = new List<double>(maxIterations);
                mDisplacementArray = new List<double>(maxIterations);
                mSmoothedDisplacements = new List<double>(maxIterations);

                // Copy the initial solution.
                mMinimumIteration = 0;
                mMinimumTemperature = Double.MaxValue;
                mMinimumDisplacement = Double.MaxValue;
                mMinimumSolution = new double[2*fsim.ForceItemCount];

                int i = 0;
                foreach (ForceItem item in fsim.ForceItems) {
                    mMinimumSolution[i++] = item.Position[0];
                    mMinimumSolution[i++] = item.Position[1];
                }
            }

            // Store data relative to next iteration of optimization.
            public void NextIteration(double temperature,double displacement)
            {
                mIterationCount++;

                AddTemperature(temperature);
                AddDisplacement(displacement);

                UpdateBestSolution();
            }

            // Normalize and update temperature data.
            private void AddTemperature(double temperature)
            {
                // Normalize and constrain residual.
                double doubleTemp = temperature;
                double targetLength = mSimulator.TargetLength;
                doubleTemp = Math.Min(100.0 * (doubleTemp / targetLength),10.0);

                // Store raw, noisy residual.
                mTemperatureArray.Add(doubleTemp);

                // Compute smoothned residual which is average of last 10 samples.
                int I = mTemperatureArray.Count;
                int low = Math.Max(0,I - mSmoothCount);
                double sumTemp = 0.0;
                for (int i = low;i < I;i++) {
                    sumTemp += mTemperatureArray[i];
                }

                double meanTemp = sumTemp / (I - low);
                mSmoothedTemperatures.Add(meanTemp);
            }

            // Normalize and update displacement data.
            private void AddDisplacement(double displacement)
            {
                // Normalize and constrain residual.
                double doubleDisp = displacement;
                double targetLength = mSimulator.TargetLength;
                doubleDisp = Math.Min(100.0 * (doubleDisp / targetLength),10.0);

                // Store raw, noisy residual.
                mDisplacementArray.Add(doubleDisp);

                // Compute smoothned residual which is average of last 10 samples.
                int N = mDisplacementArray.Count;
                int low = Math.Max(0,N - mSmoothCount);
                double sumDisp = 0.0;
                for (int i=low;i < N;i++) {
                    sumDisp += mDisplacementArray[i];
                }

                double meanDisp = sumDisp / (N - low);
                mSmoothedDisplacements.Add(meanDisp);
            }

            // Update the best solution yet found.
            private void UpdateBestSolution()
            {
                // Retrieve "last" displacement, not smoothed.
                int lastIndex = mDisplacementArray.Count - 1;
                double displacement = mDisplacementArray[lastIndex];

                // Track down the iteration with the smallest displacement.
                if (displacement <= mMinimumDisplacement)
                {
                    mMinimumIteration = mIterationCount;
                    mMinimumDisplacement = displacement;
                    mMinimumTemperature = mTemperatureArray[lastIndex];

                    // Copy the iteration's best solution.
                    int i = 0;
                    foreach (ForceItem item in mSimulator.ForceItems)
                    {
                        mMinimumSolution[i++] = item.Position[0];
                        mMinimumSolution[i++] = item.Position[1];
                    }
                }
            }

            // Update the position of all force items to those in best solution.
            public void RestoreBestSolution()
            {
                // Update solution to best found.
                int i = 0;
                foreach (ForceItem item in mSimulator.ForceItems)
                {
                    item.Position[0] = mMinimumSolution[i++];
                    item.Position[1] = mMinimumSolution[i++];
                }
            }

            // Determine if optimization has, for all intents and purposes, completed.
            public bool CheckConvergence()
            {
                int lastIndex = mDisplacementArray.Count - 1;
                double displacement = mSmoothedDisplacements[lastIndex];
                bool converged = (mIterationCount >= mMaxIterations) || (displacement <= mAccuracy && mIterationCount > mMinIterations);

                return converged;
            }
        }

        #endregion

        #region RKSolver class

        private class RKSolver : Solver
        {
            // Class Variables.
            private int                         mTimeStep;
            private double                      mSpeedLimit;

            private int                         mMaxIterations;
            private int                         mIterationCount;
            private List<double[,]>             mRungeKuttaTemp1;
            private List<double[,]>             mRungeKuttaTemp2;

            // Accessors.
            private double[,] GetRungeKuttaTemp1(int i)
            {
                return mRungeKuttaTemp1[i];
            }

            private double[,] GetRungeKuttaTemp2(int i)
            {
                return mRungeKuttaTemp2[i];
            }

            // Constructor.
            public RKSolver(ForceSimulator fsim)
                : this(fsim,100,1.0) { }

            public RKSolver(ForceSimulator fsim,int timestep,double speedLimit)
                : base(fsim)
            {
                mTimeStep = timestep;
                mSpeedLimit = speedLimit;

                mIterationCount = 0;
                mMaxIterations = 200;

                // Init Runge Kutta tempory arrays.
                int N = fsim.ForceItemCount;
                int D = fsim.Dimensions;
                mRungeKuttaTemp1 = new List<double[,]>(N);
                mRungeKuttaTemp2 = new List<double[,]>(N);
                for (int i=0;i < N;i++)
                {
                    double[,] tempArray1 = new double[4,D];
                    double[,] tempArray2 = new double[4,D];
                    for (int d=0;d < D;d++)
                    {
                        tempArray1[0,d] = tempArray1[1,d] = tempArray1[2,d] = tempArray1[3,d] = 0.0;
                        tempArray2[0,d] = tempArray2[1,d] = tempArray2[2,d] = tempArray2[3,d] = 0.0;
                    }

                    mRungeKuttaTemp1.Add(tempArray1);
                    mRungeKuttaTemp2.Add(tempArray2);
                }
            }

            // Fourth-order Runge-Kutta integration step.
            public override bool ImproveSolution()
            {
                int N = ForceItemCount;
                int D = Dimensions;
                double[] vel1 = new double[D];

                Simulator.ComputeForces();
                for (int i=0;i < N;i++)
                {
                    ForceItem item = Simulator.ForceItem(i);
                    double timeStepDivMass = mTimeStep / item.Mass;
                    double[,] tempArray1 = GetRungeKuttaTemp1(i);
                    double[,] tempArray2 = GetRungeKuttaTemp2(i);

                    for (int d=0;d < D;d++)
                    {
                        // Temporarily store the previous position.
                        double currentPos = item.Position[d];
                        item.PreviousPosition[d] = currentPos;

                        // Store the position.
                        tempArray1[0,d] = mTimeStep * item.Velocity[d];

                        // Store the velocity.
                        tempArray2[0,d] = timeStepDivMass * item.Force[d];

                        // Move onto the next part of the velocity performing the RK1 part.
                        item.Position[d] = currentPos + 0.5 * tempArray1[0,d];
                    }
                }

                Simulator.ComputeForces();
                for (int i=0;i < N;i++)
                {
                    ForceItem item = Simulator.ForceItem(i);
                    double timeStepDivMass = mTimeStep / item.Mass;
                    double[,] tempArray1 = GetRungeKuttaTemp1(i);
                    double[,] tempArray2 = GetRungeKuttaTemp2(i);

                    for (int d=0;d < D;d++)
                    {
                        vel1[d] = item.Velocity[d] + 0.5 * tempArray2[0,d];
                    }

                    ApplySpeedLimit(vel1);

                    for (int d=0;d < D;d++)
                    {
                        // Store the position.
                        tempArray1[1,d] = mTimeStep * vel1[d];

                        // Store the velocity.
                        tempArray2[1,d] = timeStepDivMass * item.Force[d];

                        // Move onto the next part of the velocity performing the RK2 part.
                        item.Position[d] = item.PreviousPosition[d] + 0.5 * tempArray1[1,d];
                    }
                }
                Simulator.ComputeForces();

                for (int i=0;i < N;i++)
                {
                    ForceItem item = Simulator.ForceItem(i);
                    double timeStepDivMass = mTimeStep / item.Mass;
                    double[,] tempArray1 = GetRungeKuttaTemp1(i);
                    double[,] tempArray2 = GetRungeKuttaTemp2(i);
                    for (int d=0;d < D;d++)
                    {
                        vel1[d] = item.Velocity[d] + 0.5 * tempArray2[1,d];
                    }

                    ApplySpeedLimit(vel1);

                    for (int d=0;d < D;d++)
                    {
                        // Store the position.
                        tempArray1[2,d] = mTimeStep * vel1[d];

                        // Store the velocity.
                        tempArray2[2,d] = timeStepDivMass * item.Force[d];

                        // Move onto the next part of the velocity performing the RK3 part.
                        item.Position[d] = item.PreviousPosition[d] + 0.5 * tempArray1[2,d];
                    }
                }
                Simulator.ComputeForces();

                for (int i=0;i < N;i++)
                {
                    ForceItem item = Simulator.ForceItem(i);
                    double timeStepDivMass = mTimeStep / item.Mass;
                    double[,] tempArray1 = GetRungeKuttaTemp1(i);
                    double[,] tempArray2 = GetRungeKuttaTemp2(i);
                    double[] oldPos = item.PreviousPosition;

                    for (int d=0;d < D;d++)
                    {
                        vel1[d] = item.Velocity[d] + tempArray2[2,d];
                    }

                    ApplySpeedLimit(vel1);
                
                    for (int d=0;d < D;d++)
                    {
                        // Store the position.
                        tempArray1[3,d] = mTimeStep * vel1[d];

                        // Store the velocity.
                        tempArray2[3,d] = timeStepDivMass * item.Force[d];

                        // Update the node's position based on an average.
                        item.Position[d] = oldPos[d] +
                                           (tempArray1[0,d] + tempArray1[3,d]) / 6.0 +
                                           (tempArray1[1,d] + tempArray1[2,d]) / 3.0;

                        // Update the node's velocity based on an average.
                        vel1[d] = (tempArray2[0,d] + tempArray2[3,d]) / 6.0 +
                                  (tempArray2[1,d] + tempArray2[2,d]) / 3.0;
                    }

                    ApplySpeedLimit(vel1);
                    for (int d=0;d < D;d++)
                    {
                        // Update the visual node with the new velocity.
                        item.Velocity[d] += vel1[d];
                    }
                }

                Converged = (mIterationCount++ > mMaxIterations);
                return (Converged);
            }

            // Max velocity.
            private void ApplySpeedLimit(double[] v)
            {
                int D = Dimensions;

                double sumNodeLength = 0.0;
                for (int i=0;i < D;i++)
                {
                    sumNodeLength += v[i] * v[i];
                }
                sumNodeLength = Math.Sqrt(sumNodeLength);

                if (sumNodeLength > mSpeedLimit)
                {
                    for (int i=0;i < D;i++)
                    {
                        v[i] = mSpeedLimit * v[i] / sumNodeLength;
                    }
                }
            }
        }

        #endregion

        #region Data structures

        private interface IRect
        {
            double[] Size { get; }
            double RadiusHK { get; }
        }

        private enum ExtentType
        {
            None,
            CircleHK,
            Ellipse,
            Rectangle
        }

        private enum RepulsionType
        {
            Inverse,
            Hybrid,
            Weighted
        }

        private enum RepulsionMethod
        {
            Pairwise,
            ClumpTree,
            QuadTree,
            QuadTree2
        }

        #endregion
    }
}
