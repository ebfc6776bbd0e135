/*
 * Lays out a graph in up to three stages that InternalCompute runs in order: an optional Peacock
 * layout that receives the pinned-vertex flags, a force simulation solved by conjugate gradients
 * in one or two phases, and an optional axial alignment pass. The nested XSimulator turns each
 * vertex into a ForceItem built from its current geometry, adds vertex-vertex repulsion and one
 * spring per edge, and writes item centres back to Layout through UpdateLayout. Both simulation
 * phases share one simulator, so phase 2 continues from the phase-1 positions. XForceMode decides
 * how vertex sizes enter the spring and repulsion formulas.
 */
namespace i2.NuGraph.Layout.Algorithms.ForceDirected
{
using System;
using System.Collections.Generic;
//
using i2.NuGraph;
using i2.NuGraph.Concepts;
using i2.NuGraph.Algorithms.Services;
using i2.NuGraph.Layout;
using i2.NuGraph.Layout.Algorithms;
using i2.NuGraph.Layout.Algorithms.Miscellaneous;
using i2.NuGraph.Layout.Algorithms.ForceDirected.Forces;

/// <summary>
/// Force directed layout of a graph.
/// </summary>
public sealed class ForceDirectedLayoutAlgorithm<TGraph, TVertex, TEdge>
    : LayoutAlgorithmBase<TGraph, TVertex, TEdge>
    where TGraph : IVertexListGraph<TVertex, TEdge>, IEdgeListGraph<TVertex, TEdge>
    where TEdge : IEdge<TVertex>
{
    
    /// <summary>
    /// Desired spring length, 80 by default; it feeds both the Peacock stage and the simulator,
    /// whose force cap is ten times this value.
    /// </summary>
    private double mTargetLength;
    /// <summary>
    /// Pinned flag per vertex, filled with false for every vertex present at construction; the same
    /// dictionary is handed to the simulator, which reads it once while creating items.
    /// </summary>
    private Dictionary<TVertex, bool> mFixedVertex;
    private bool mAxialAlignment;
    //
    private bool mRunPhase0;
    private bool mRunPhase1;
    private bool mRunPhase2;
    //
    private bool mVertexEdgeRepulsion;
    //
    private bool mEllipsoidalBoundaries;
    //
    private bool mUseBarnesHut;
    /// <summary>
    /// Opening threshold handed to the Barnes-Hut calculator, 0.7 by default; it matters only when
    /// UseBarnesHut is true.
    /// </summary>
    private double mBarnesHutTheta;
    
    public double TargetLength
    { get { return mTargetLength; } set { mTargetLength = value; } }
    //
    public bool AxialAlignment
    { get { return mAxialAlignment; } set { mAxialAlignment = value; } }
    /* Methods to annotate objects of the graph */
    public bool GetFixedVertex(TVertex v)
    { return mFixedVertex[v]; }
    /// <summary>
    /// Adds or overwrites the flag, which takes effect only if set before Compute, since each stage
    /// reads the flags when it starts; GetFixedVertex throws KeyNotFoundException for a vertex that
    /// was never added here.
    /// </summary>
    public void SetFixedVertex(TVertex v, bool fixedVertex)
    { mFixedVertex[v]= fixedVertex; }
    //
    public bool RunPhase0
    { get { return mRunPhase0; } set { mRunPhase0 = value; } }
    /// <summary>
    /// Phases 1 and 2 each run a conjugate-gradient solve on one shared simulator, which is built
    /// only when at least one of them is on.
    /// </summary>
    public bool RunPhase1
    { get { return mRunPhase1; } set { mRunPhase1 = value; } }
    public bool RunPhase2
    { get { return mRunPhase2; } set { mRunPhase2 = value; } }
    // Obstacle avoidance
    public bool VertexEdgeRepulsion
    { get { return mVertexEdgeRepulsion; } set { mVertexEdgeRepulsion = value; } }
    //
    public bool EllipsoidalBoundaries
    { get { return mEllipsoidalBoundaries; } set { mEllipsoidalBoundaries = value; } }

    /// <summary>
    /// When true, vertex-vertex repulsion goes through NBodyForce2D with BarnesHutTheta instead of
    /// the direct pairwise loop.
    /// </summary>
    public bool UseBarnesHut
    { get { return mUseBarnesHut; } set { mUseBarnesHut = value; } }
    public double BarnesHutTheta
    { get { return mBarnesHutTheta; } set { mBarnesHutTheta = value; } }
    
    //
    // Construction
    //
    
    public ForceDirectedLayoutAlgorithm(TGraph g,
        Layout<TVertex, TEdge> layout)
        : this(null, g, layout)
    {
    }    
    
    /// <summary>
    /// The vertex set must not change after this runs: a vertex added later has no pinned flag, and
    /// building the simulator then fails on the dictionary lookup.
    /// </summary>
    public ForceDirectedLayoutAlgorithm(IComputationComponent host,
        TGraph g,
        Layout<TVertex, TEdge> layout)
        : base(host, g, layout)
    {
        
        mAxialAlignment = false;
        //
        mTargetLength= 80;
        //
        mFixedVertex = new Dictionary<TVertex, bool>();
        //
        TGraph vg = VisitedGraph;
        foreach (TVertex v in vg.Vertices) {
            //
            mFixedVertex[v]= false;
        }
        //
        mRunPhase0 = true;
        // By default only the Peacock stage and phase 1 run; phase 2, vertex-edge repulsion,
        // ellipsoidal boundaries and axial alignment start off.
        mRunPhase1 = true;
        mRunPhase2 = false;
        //
        mVertexEdgeRepulsion = false;
        //
        mEllipsoidalBoundaries = false;
        //
        mUseBarnesHut = true;
        mBarnesHutTheta = 0.7;
    }
    
    //
    // --------------------------------------------------------------------
    // 
    
    protected override void InternalCompute()
    {
        // Existing edge paths are discarded before any vertex moves, and listeners are notified
        // once before the first stage runs.
        Layout.ClearAllEdgePaths();
        if (HandlesIterationEnded)
            OnIterationEnded(null);
        
        // Order matters: the simulator reads vertex centres from Layout when it is built, so it
        // starts from the Peacock result, and the alignment pass sees the final simulated
        // positions.
        DoPreconditionLayout();        
        DoForceDirectedLayout();
        DoAxialAlignmentLayout();
    }
    
    //
    private void DoPreconditionLayout()
    {
        //
        if (!mRunPhase0) { return; }
        
        // The Peacock stage gets the same target length and pinned flags; its own axial alignment
        // is turned off, and alignment is left to DoAxialAlignmentLayout.
        var alg = new PeacockLayoutAlgorithm<TGraph, TVertex, TEdge>(VisitedGraph,
            Layout);
        //
        alg.TargetLength = TargetLength;
        alg.AxialAlignment = false;
        alg.ClassicMode = true;
        //
        foreach (var v in mFixedVertex) {
            alg.SetFixedVertex(v.Key, v.Value);
        }
        //
        alg.Compute();
        if (HandlesIterationEnded)
            OnIterationEnded(null);
    }
    
    private void DoForceDirectedLayout()
    {
        if (!RunPhase1 && !RunPhase2) { return; }
        //
        var simulator = new XSimulator(VisitedGraph,
            Layout,
            mFixedVertex, mTargetLength,
            mUseBarnesHut, mBarnesHutTheta);
        //
        DoForceDirectedPhase1(simulator);
        // Phase 2 reuses the simulator after phase 1, keeping its item positions, and switches the
        // force mode itself.
        DoForceDirectedPhase2(simulator);
    }
    
    private void DoForceDirectedPhase1(XSimulator simulator)
    {
        if (!RunPhase1) { return; }
        //
        var cm = this.Services.CancelManager;
        // The loop runs until the solver reports convergence; Layout is refreshed each iteration
        // only when iteration events are handled, since UpdateLayout writes every vertex centre.
        ForceDirectedSolver solver = new ConjugateGradientsSolver(
            simulator, 0.5, 0.2, 200);
        while (!solver.Converged) {
            solver.ImproveSolution();
            //
            if (HandlesIterationEnded) {
                simulator.UpdateLayout();
                OnIterationEnded(null);
            }
            //
            if (cm.IsCanceling) { return; }
        }
        // On cancellation the method returns before this final write-back, so Layout keeps the
        // last per-iteration positions if events were handled, and otherwise the positions from
        // before this phase.
        simulator.UpdateLayout();
        if (HandlesIterationEnded)
            OnIterationEnded(null);
    }
    
    private void DoForceDirectedPhase2(XSimulator simulator)
    {
        if (!RunPhase2) { return; }
        //
        var cm = this.Services.CancelManager;
        //
        simulator.ForceMode = XForceMode.Phase2;
        //
        simulator.BoundaryType = mEllipsoidalBoundaries?
            XBoundaryType.Ellipsoidal : XBoundaryType.Rectangular;
        // Vertex-edge repulsion is added only here, so phase 1 never includes it; once added, it
        // stays in the simulator.
        XVertexEdgeRepulsion r = null;
        if (mVertexEdgeRepulsion) {
            r = new XVertexEdgeRepulsion(simulator);
            simulator.AddForce(r);
        }
        
        // Follows the same loop pattern as phase 1 with its own solver settings, and cancellation
        // likewise skips the final write-back.
        ForceDirectedSolver solver = new ConjugateGradientsSolver(
            simulator, 50);
        while (!solver.Converged) {
            solver.ImproveSolution();
            //
            if (HandlesIterationEnded) {
                simulator.UpdateLayout();
                OnIterationEnded(null);
            }
            //
            if (cm.IsCanceling) { return; }
        }
        
        simulator.UpdateLayout();
        if (HandlesIterationEnded)
            OnIterationEnded(null);
    }
    
    //
    private void DoAxialAlignmentLayout()
    {
        if (!mAxialAlignment) { return; }
        //
        TVertex vfix = default(TVertex);
        // The counting stops at two. After the loop, numFixed tells apart zero, exactly one, or more
        // than one pinned vertex.
        int numFixed = 0;
        TGraph vg = VisitedGraph;
        foreach (TVertex v in vg.Vertices) {
            if (GetFixedVertex(v)) {
                vfix = v;
                numFixed++;
                if (numFixed > 1) { break; }
            }
        }
        // With two or more pinned vertices the alignment stage is skipped entirely; with exactly
        // one, that vertex is passed on as the fixed vertex, and with none no fixed vertex is set.
        if (numFixed < 2) {
            AxialAlignmentLayoutAlgorithm<TGraph, TVertex, TEdge> alg;
            alg = new AxialAlignmentLayoutAlgorithm<TGraph, TVertex, TEdge>(VisitedGraph,
                Layout);
            if (numFixed == 1) {
                alg.FixedVertex = vfix;
            }
            alg.Compute();
            if (HandlesIterationEnded)
                OnIterationEnded(null);
        }
    }

    //
    private class XSpringAttraction : Spring
    {
        private XSimulator mForceSimulator;
        
        public double TargetLength { get {
            return mForceSimulator.TargetLength;
        } }
        
        public XSpringAttraction(XSimulator fsim, ForceItem item1, ForceItem item2)
            : base(item1, item2)
        {
            mForceSimulator = fsim;
        }
        
        public override void GetForce()
        {
            ForceItem item1 = Item1;
            ForceItem item2 = Item2;
            // Each endpoint is pulled toward the other by the factor times the offset vector, each
            // side scaled by the other item's mass; a negative factor, which can occur only in
            // phase 2, pushes the endpoints apart instead.
            double multFactor = SpringAttractionFactor(item1, item2);
            
            //
            double squareMultFactor1 = multFactor*item2.Mass;
            double squareMultFactor2 = multFactor*item1.Mass;
            for (int i = item1.Dimensions, j = 0; j < i; j++) {
                double d = item2.Location[j] - item1.Location[j];
                item1.Force[j] += squareMultFactor1*d;
                item2.Force[j] -= squareMultFactor2*d;
            }
        }
        
        /// <summary>
        /// Phase 1 compares the distance with the target length plus both RadiusHK values, while
        /// phase 2 subtracts the facing boundary radii from the distance and divides by the target
        /// length. Example: target 80, radii sum 20, distance 100 gives 100/100 = 1 in phase 1 and
        /// (100-20)/80 = 1 in phase 2; at distance 10, phase 2 gives -0.125.
        /// </summary>
        private double SpringAttractionFactor(ForceItem item1, ForceItem item2)
        {
            double delta = 0;
            if (mForceSimulator.ForceMode == XForceMode.Phase1) {
                delta = item1.RadiusHK + item2.RadiusHK;
            } else {
                delta = mForceSimulator.GetItemRadius(item1, item2.Location) +
                    mForceSimulator.GetItemRadius(item2, item1.Location);
            }
            double len = TargetLength;
            double vecDist = ForceUtilities.VecDist(item1.Location, item2.Location);
            return (mForceSimulator.ForceMode == XForceMode.Phase1) ?
                vecDist/(len + delta) : (vecDist - delta)/len;
        }
    }
    
    //
    private sealed class XSimulator : ForceSimulator
    {
        private TGraph mVisitedGraph;
        private Layout<TVertex, TEdge> mLayout;
        //
        private Dictionary<TVertex, bool> mFixedVertex;
        //
        private Dictionary<TVertex, ForceItem> mVertexItems;
        private Dictionary<TEdge, XSpringAttraction> mEdgeSprings;
        //
        private double mForceCap;
        //
        private XForceMode mForceMode;
        private XBoundaryType mBoundaryType;
        //
        private bool mBarnesHutRepulsions;
        private double mBarnesHutTheta;

        public TGraph VisitedGraph { get { return mVisitedGraph; } }
        public Layout<TVertex, TEdge> Layout { get { return mLayout; } }
        public Dictionary<TVertex, bool> FixedVertex { get { return mFixedVertex; } }

        public Dictionary<TVertex, ForceItem> VertexItems { get { return mVertexItems; } }
        public Dictionary<TEdge, XSpringAttraction> EdgeSprings { get { return mEdgeSprings; } }
        
        public double ForceCap { get { return mForceCap; } set { mForceCap = value; } }
        //
        public XForceMode ForceMode { get { return mForceMode; } set { mForceMode = value; } }
        public XBoundaryType BoundaryType { get { return mBoundaryType; } set { mBoundaryType = value; } }
        //
        public bool BarnesHutRepulsions { get { return mBarnesHutRepulsions; } }
        public double BarnesHutTheta { get { return mBarnesHutTheta; } }

        /// <summary>
        /// Each vertex becomes an item at its geometry centre, with its width and height as size
        /// and its pinned flag; every edge endpoint must be a graph vertex, or the item lookup
        /// throws.
        /// </summary>
        public XSimulator(TGraph visitedGraph, Layout<TVertex, TEdge> layout,
            Dictionary<TVertex, bool> fixedVertex,
            double targetLength, bool useBarnesHut, double theta)
            : base(targetLength)
        {
            mVisitedGraph = visitedGraph;
            mLayout = layout;
            //
            mFixedVertex = fixedVertex;
            //
            mVertexItems = new Dictionary<TVertex, ForceItem>();
            double[] pos = new double[2];
            double[] size = new double[2];
            foreach (TVertex v in mVisitedGraph.Vertices) {
                VertexGeometry g = mLayout.Geometry(v);
                //
                pos[0] = g.CenterX;
                pos[1] = g.CenterY;
                size[0] = g.Width;
                size[1] = g.Height;
                //
                bool isFixed = mFixedVertex[v];
                //
                ForceItem ir = CreateItem(pos, size, isFixed);
                mVertexItems[v]= ir;
            }
            mBarnesHutRepulsions = useBarnesHut;
            mBarnesHutTheta = theta;
            //
            XVertexVertexRepulsion ververt = new XVertexVertexRepulsion(this);
            // Repulsion is created before the springs, and its constructor reads
            // BarnesHutRepulsions and BarnesHutTheta, so those two fields must be assigned above
            // this line.
            AddForce(ververt);
            //
            mEdgeSprings = new Dictionary<TEdge, XSpringAttraction>();
            foreach(TEdge e in mVisitedGraph.Edges) {
                ForceItem i1 = mVertexItems[e.Vertex1];
                ForceItem i2 = mVertexItems[e.Vertex2];
                XSpringAttraction s = new XSpringAttraction(this, i1, i2);
                // Each edge, parallel ones included, gets its own spring; a self-loop joins an
                // item to itself, and with a zero offset it adds no force.
                AddSpring(s);
                //
                mEdgeSprings[e]= s;
            }
            //
            mForceCap = 10 * targetLength;
            //
            mForceMode = XForceMode.Phase1;
            mBoundaryType = XBoundaryType.Rectangular;
        }
        
        /// <summary>
        /// Copies the first two coordinates of every item back as vertex centres; pinned vertices
        /// are written too, with whatever location their item holds.
        /// </summary>
        public void UpdateLayout()
        {
            foreach(var kv in mVertexItems) {
                TVertex v = kv.Key;
                ForceItem ir = kv.Value;
                mLayout.SetCenter(v, ir.Location[0], ir.Location[1]);
            }
        }
        
        /// <summary>
        /// Chooses the rectangular or ellipsoidal ForceUtilities measure by BoundaryType, from the
        /// item's centre, its size and the point it faces; phase 2 uses it in both springs and
        /// repulsions.
        /// </summary>
        public double GetItemRadius(ForceItem item, double[] coords)
        {
            return (mBoundaryType == XBoundaryType.Rectangular) ?
                ForceUtilities.RectangularRadius(item.Location, item.Size, coords) :
                ForceUtilities.EllipsoidalRadius(item.Location, item.Size, coords);
        }

        /// <summary>
        /// Makes the same choice for a Barnes-Hut cell, using its centre of mass and size; there is
        /// one overload per cell type.
        /// </summary>
        public double GetCellRadius(NBodyForce.Cell cell, double[] coords)
        {
            return (mBoundaryType == XBoundaryType.Rectangular) ?
                ForceUtilities.RectangularRadius(cell.com, cell.size, coords) :
                ForceUtilities.EllipsoidalRadius(cell.com, cell.size, coords);
        }

        public double GetCellRadius(NBodyForce2D.QuadTreeNode cell, double[] coords)
        {
            return (mBoundaryType == XBoundaryType.Rectangular) ?
                ForceUtilities.RectangularRadius(cell.com, cell.size, coords) :
                ForceUtilities.EllipsoidalRadius(cell.com, cell.size, coords);
        }
    }

    //
    private class XVertexVertexRepulsion : Force
    {
        private XSimulator mForceSimulator;
        
        private NBodyForce2D mBarnesHutCalculator;
        private bool mUseForceCache;
        /// <summary>
        /// Counts the calls left before the next full evaluation; zero means evaluate now. A single
        /// counter is shared by all items.
        /// </summary>
        private int mCacheCounter;
        private int mCacheFrequency;
        /// <summary>
        /// Per-item record of the force the Barnes-Hut pass added at its last full evaluation.
        /// </summary>
        private Dictionary<ForceItem, double[]> mForceCache;
        
        public double TargetLength { get {
            return mForceSimulator.TargetLength;
        } }
        
        public XVertexVertexRepulsion(XSimulator fsim)
        {
            mForceSimulator = fsim;

            mBarnesHutCalculator = null;
            // With Barnes-Hut, each item is summed against tree nodes through PairwiseRepulsion2D;
            // without it, the calculator stays null and GetForce uses the direct loop.
            if (fsim.BarnesHutRepulsions) {
                mBarnesHutCalculator = new NBodyForce2D(fsim,
                    fsim.BarnesHutTheta,
                    new ItemQTNodeAction(PairwiseRepulsion2D));
                
                //
                mUseForceCache = false;
                if (mUseForceCache) {
                    int dim = fsim.Dimensions;
                    mForceCache = new Dictionary<ForceItem, double[]>(fsim.ItemCount);
                    foreach (ForceItem fi in fsim.Items) {
                        mForceCache.Add(fi, new double[dim]);
                    }
                    //
                    mCacheCounter = 0;
                    mCacheFrequency = 1;
                } else {
                    mForceCache = null;
                    mCacheCounter = 0;
                    mCacheFrequency = 0;
                }
            }
        }
        
        public override void Init()
        {
            // The calculator's Init is skipped only while cached forces are being reused.
            if (mBarnesHutCalculator != null && (!mUseForceCache || mCacheCounter == 0)) {
                mBarnesHutCalculator.Init();
            }
        }
        
        public override void GetForce(ForceItem item1)
        {
            if (mBarnesHutCalculator != null) {
                if (!mUseForceCache) {
                    mBarnesHutCalculator.GetForce(item1);
                    return;
                }
                
                //
                int dim = mForceSimulator.Dimensions;
                double[] fc = mForceCache[item1];
                //
                if (mCacheCounter == 0) {
                    // The cache keeps only this call's Barnes-Hut contribution: the force before
                    // the call is saved, then subtracted from the force after it.
                    for (int i = 0; i < dim; i++) {
                        fc[i] = item1.Force[i];
                    }
                    mBarnesHutCalculator.GetForce(item1);
                    for (int i = 0; i < dim; i++) {
                        fc[i] = item1.Force[i] - fc[i];
                    }
                    // The next mCacheFrequency calls add the stored vector instead of recomputing
                    // it.
                    mCacheCounter = mCacheFrequency;
                } else {
                    for (int i = 0; i < dim; i++) {
                        item1.Force[i] += fc[i];
                    }
                    mCacheCounter--;
                }
                return;
            }

            //
            int numDims = item1.Dimensions;
            double[] deltaP = new double[numDims];
            foreach (ForceItem item2 in mForceSimulator.Items) {
                // Only items that come before item1 in Items are visited, and each pair updates
                // both items, so a pair is handled once, when the later of its two items is
                // processed.
                if (item2 == item1) { break; }
                for (int i = 0; i < numDims; i++) {
                    deltaP[i] = item2.Location[i] - item1.Location[i];
                }
                //
                double d = ForceUtilities.VecLen(deltaP);
                //
                if (d == 0) {
                    // Coincident items get a small random offset, so the push has a direction and
                    // the division by d is not by zero.
                    for (int i = 0; i < numDims; i++) {
                        deltaP[i] = mForceSimulator.RandomDisplacement(0.01);
                    }
                    d = ForceUtilities.VecLen(deltaP);
                }
                //
                double delta = 0;
                // Phase 1 sizes both items by RadiusHK, while phase 2 uses each item's boundary
                // radius toward the other.
                if (mForceSimulator.ForceMode == XForceMode.Phase1) {
                    delta = item1.RadiusHK + item2.RadiusHK;
                } else {
                    delta = mForceSimulator.GetItemRadius(item1, item2.Location) +
                        mForceSimulator.GetItemRadius(item2, item1.Location);
                }
                double len = TargetLength + delta;
                // Inside the extended length the factor grows with the square of len/d, and
                // outside it falls with the cube. With len 100, d 50 gives 4 and d 200 gives
                // 0.125, which are force magnitudes of 200 and 25 per unit mass.
                double factor = (d < len) ?
                    ForceUtilities.Square(len / d) : ForceUtilities.Cube(len / d);
                //
                factor = Math.Min(factor, mForceSimulator.ForceCap / d);
                double squareMultFactor1 = factor * item2.Mass;
                double squareMultFactor2 = factor * item1.Mass;
                for (int i = 0; i < numDims; i++) {
                    item1.Force[i] -= squareMultFactor1 * deltaP[i];
                    item2.Force[i] += squareMultFactor2 * deltaP[i];
                }
            }
        }
        
        /// <summary>
        /// Repels one item from a whole tree node acting at its centre of mass; only the item's
        /// force changes, scaled by cell.mass, and the same square-or-cube law as the direct loop
        /// applies.
        /// </summary>
        private void PairwiseRepulsion2D(ForceItem item,
            NBodyForce2D.QuadTreeNode cell)
        {
            double dx = cell.com[0] - item.Location[0];
            double dy = cell.com[1] - item.Location[1];
            double dist = Math.Sqrt(dx*dx + dy*dy);
            if (dist == 0) {
                dx = mForceSimulator.RandomDisplacement(0.01);
                dy = mForceSimulator.RandomDisplacement(0.01);
                dist = Math.Sqrt(dx*dx + dy*dy);
            }
            //
            double delta = 0;
            if (mForceSimulator.ForceMode == XForceMode.Phase1) {
                delta = item.RadiusHK;
                // A node that carries an item uses that item's RadiusHK; any other node uses a
                // quarter of its width plus height, so a 40 by 20 node counts as 15.
                if (cell.value != null) {
                    delta += cell.value.RadiusHK;
                } else {
                    delta += (cell.size[0] + cell.size[1]) / 4;
                }
            } else {
                delta = mForceSimulator.GetItemRadius(item, cell.com) +
                    mForceSimulator.GetCellRadius(cell, item.Location);
            }
            double len = TargetLength + delta;
            double factor = len / dist;
            double squareFactor = (dist < len) ?
                (factor * factor) : (factor * factor * factor);
            squareFactor = Math.Min(squareFactor, mForceSimulator.ForceCap / dist);
            double squareMultFactor1 = squareFactor * cell.mass;
            item.Force[0] -= squareMultFactor1 * dx;
            item.Force[1] -= squareMultFactor1 * dy;
        }
    }
    
    //
    private class XVertexEdgeRepulsion : Force
    {
        private XSimulator mForceSimulator;
        //
        private double mStrength;

        public double TargetLength { get {
            return mForceSimulator.TargetLength;
        } }
        //
        public double Strength { get {
            return mStrength;
        } }
        
        /// <summary>
        /// Default strength is 1.
        /// </summary>
        public XVertexEdgeRepulsion(XSimulator fsim) : this(fsim, 1)
        {
        }
        public XVertexEdgeRepulsion(XSimulator fsim, double strength)
        {
            mForceSimulator = fsim;
            //
            mStrength = strength;
        }
        
        public override void Init()
        {
            // unused
        }
        
        /// <summary>
        /// Tests the item against every edge of the graph, so each call costs time in proportion to
        /// the edge count.
        /// </summary>
        public override void GetForce(ForceItem item)
        {
            TGraph vg = mForceSimulator.VisitedGraph;
            foreach (TEdge e in vg.Edges) {
                ComputeRepulsion(item, e);
            }
        }

        private void ComputeRepulsion(ForceItem item, TEdge e)
        {
            ForceItem item1 = mForceSimulator.VertexItems[e.Vertex1];
            ForceItem item2 = mForceSimulator.VertexItems[e.Vertex2];
            //
            if (item1.Equals(item) || item2.Equals(item)) { return; }
            //
            double alpha = ComputeEdgeAlpha(item, item1, item2);
            //
            int dim = mForceSimulator.Dimensions;
            double[] coords = new double[dim];
            
            for (int i = 0; i < dim; i++) {
                // coords is the point on the edge segment closest to the item, at fraction alpha
                // of the way from Vertex1 to Vertex2.
                coords[i] = (1- alpha)*item1.Location[i] + alpha*item2.Location[i];
            }
            
            // Strength scales the push, which is then capped at ForceCap; a zero result means the
            // item lies beyond the extended length.
            double p = Math.Min(mStrength*PairwiseRepulsion(item, coords),
                mForceSimulator.ForceCap);
            if (p == 0) { return; }
            //
            double len1 = ForceUtilities.VecDist(item.Location, item1.Location);
            double len2 = ForceUtilities.VecDist(item.Location, item2.Location);
            // An item on an endpoint has no direction from it; the vertex-vertex repulsion parts them.
            if (len1 == 0 || len2 == 0) { return; }
            // The push is split between the endpoints by alpha: the item moves away from each
            // endpoint along the unit direction from it, and each endpoint takes the opposite
            // share, weighted by mass. At alpha 0.3, 70% acts through Vertex1 and 30% through
            // Vertex2.
            for (int i = 0; i < dim; i++) {
                double sqmfactor1 = (1 - alpha)*p * ((item.Location[i] - item1.Location[i])/len1);
                double sqmfactor2 = alpha*p * ((item.Location[i] - item2.Location[i])/len2);
                item.Force[i] += sqmfactor1 * item1.Mass;
                item1.Force[i] -= sqmfactor1 * item.Mass;
                item.Force[i] += sqmfactor2 * item2.Mass;
                item2.Force[i] -= sqmfactor2 * item.Mass;
            }
        }
        
        /// <summary>
        /// Projects the item onto the edge and clamps the result to the segment. With Vertex1 at
        /// (0,0), Vertex2 at (10,0) and the item at (3,4), dot is 30 and dist² is 100, giving 0.3;
        /// an item at (-5,1) projects below 0 and is clamped to 0.
        /// </summary>
        private double ComputeEdgeAlpha(ForceItem item, ForceItem item1, ForceItem item2)
        {
            double dot = 0;
            double dist = ForceUtilities.VecDist(item1.Location, item2.Location);
            int dim = mForceSimulator.Dimensions;
            for (int i = 0; i < dim; i++) {
                dot += (item.Location[i] - item1.Location[i]) *
                    (item2.Location[i] - item1.Location[i]);
            }
            // If the two endpoints coincide, as for a self-loop, the segment is a point and a is 0.
            double a = dist == 0 ? 0 : dot/(dist*dist);
            if (a < 0) { a = 0; }
            if (a > 1) { a = 1; }
            return a;
        }
        
        /// <summary>
        /// Returns len*(len/dist - 1) within the item's radius plus the target length, and 0 beyond
        /// it; len 100 and dist 50 give 100. The distance is floored at 0.01, so a coincident point
        /// gives a large but finite value that the caller caps.
        /// </summary>
        private double PairwiseRepulsion(ForceItem item, double[] coords)
        {
            double delta = mForceSimulator.GetItemRadius(item, coords);
            double len = TargetLength + delta;
            double dist = ForceUtilities.VecDist(item.Location, coords);
            if (dist < 0.01) { dist = 0.01; }
            return (dist >= len) ? 0 : len*(len / dist - 1);
        }
    }
    
    //
    public class MultidimensionalArray<TItem>
    {
        private int mDimensions;
        private int[] mSize;
        private int mNumberOfCells;
        //
        private TItem[] mCells;
        
        public int Dimensions {
            get { return mDimensions; }
        }
        
        /// <summary>
        /// Stores the cells in one flat array whose length is the product of the sizes; s needs at
        /// least m entries, and any zero size leaves the array empty.
        /// </summary>
        public MultidimensionalArray(int m, int[] s)
        {
            mDimensions = m;
            //
            mSize = new int[m];
            mNumberOfCells = 1;
            for (int i = 0; i < m; i++) {
                mSize[i] = s[i];
                mNumberOfCells *= s[i];
            }
            //
            mCells = new TItem[mNumberOfCells];
        }
        
        public TItem this[int[] index] {
            get { return mCells[RankOf(index)]; }
            set { mCells[RankOf(index)] = value; }
        }
        
        /// <summary>
        /// The first index varies fastest: sizes {3,4} and index {2,1} give 2*1 + 1*3 = 5.
        /// </summary>
        private int RankOf(int[] index)
        {
            int rank = 0;
            int m = 1;
            for (int i = 0; i < mDimensions; i++) {
                rank += index[i]*m;
                m *= mSize[i];
            }
            return rank;
        }
    }
    
    //
    private enum XForceMode {
        /// <summary>
        /// Phase1 sizes vertices by RadiusHK; Phase2 uses boundary radii measured toward the other
        /// point.
        /// </summary>
        Phase1,
        Phase2
    }
    
    //
    private enum XBoundaryType {
        /// <summary>
        /// Selects the ForceUtilities radius measure that phase 2 uses.
        /// </summary>
        Rectangular,
        Ellipsoidal
    }
}
}
