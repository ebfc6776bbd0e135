using System;
using System.Windows;

using i2.NuGraph.Algorithms;
using i2.NuGraph.Algorithms.Services;
using i2.NuGraph.Concepts;


namespace i2.NuGraph.Layout.Algorithms.Miscellaneous
{
    /// <summary>
    /// A layout algorithm component that uses axial alignment to orient the layout.
    /// </summary>
    /// <remarks>
    /// This component implements an axial alignment layout. This algorithm orients the
    /// layout so that it's axis of minimum moment coincides with the vertical/horizontal
    /// axis, depending on the preference and shape of the layout.
    /// </remarks>
    /// <typeparam name="TGraph">The graph type.</typeparam>
    /// <typeparam name="TVertex">The vertex type.</typeparam>
    /// <typeparam name="TEdge">The edge type.</typeparam>
    public sealed partial class AxialAlignmentLayoutAlgorithm<TGraph, TVertex, TEdge> : LayoutAlgorithmBase<TGraph, TVertex, TEdge>
        where TGraph : IVertexListGraph<TVertex, TEdge>, IEdgeListGraph<TVertex, TEdge>
        where TEdge : IEdge<TVertex>
    {
        #region Constants

        const double PI = Math.PI;
        const double DEGREES_TO_RADIANS = PI / 180;

        #endregion

        #region Fields

        bool mPortraitMode;
        
        bool mHasFixedVertex;
        TVertex mFixedVertex;

        #endregion

        #region Constructors

        /// <overloads>
        /// Initializes a new instance of the AxialAlignmentLayoutAlgorithm class.
        /// </overloads>
        /// <summary>
        /// Initializes a new instance of the AxialAlignmentLayoutAlgorithm class using
        /// the specified visited graph and layout.
        /// </summary>
        /// <param name="visitedGraph">The graph to visit.</param>
        /// <param name="layout">The destination of layout output.</param>
        public AxialAlignmentLayoutAlgorithm(TGraph visitedGraph, Layout<TVertex, TEdge> layout)
            : this(null, visitedGraph, layout)
        {
        }
        /// <summary>
        /// Initializes a new instance of the AxialAlignmentLayoutAlgorithm class using
        /// the specified host, visited graph, and layout.
        /// </summary>
        /// <param name="host">The computation component that hosts this one.</param>
        /// <param name="visitedGraph">The graph to visit.</param>
        /// <param name="layout">The destination of layout output.</param>
        public AxialAlignmentLayoutAlgorithm(IComputationComponent host, TGraph visitedGraph,
            Layout<TVertex, TEdge> layout)
            : base(host, visitedGraph, layout)
        {
            mPortraitMode = false;

            mHasFixedVertex = false;
            mFixedVertex = default(TVertex);
        }

        #endregion

        #region...  Properties  ...

        /// <summary>
        /// Gets or sets a value indicating whether portrait mode is used.
        /// </summary>
        /// <value>
        /// <see langword="true"/> if portrait mode is used; <see langword="false"/> if
        /// landscape mode is used.
        /// </value>
        public bool PortraitMode
        {
            // When PortraitMode is true, ComputeRotation only uses it if the layout is neither
            // near-circular nor near-square.
            get { return mPortraitMode; }
            set { mPortraitMode = value; }
        }

        /// <summary>
        /// Gets a value indicating whether a fixed vertex is defined.
        /// </summary>
        /// <value>
        /// <see langword="true"/> if a vertex is fixed; otherwise, <see langword="false"/>.
        /// </value>
        public bool HasFixedVertex
        {
            get { return mHasFixedVertex; }
        }
        /// <summary>
        /// Gets or sets a vertex that is fixed, wherein no change to its location will occur.
        /// </summary>
        /// <value>The fixed vertex.</value>
        public TVertex FixedVertex
        {
            get { return mFixedVertex; }
            set
            {
                mFixedVertex = value;
                // Setting any value marks a vertex as fixed, including the default value. There is
                // no way to clear the flag once it is set.
                mHasFixedVertex = true;
            }
        }

        #endregion

        protected override void InternalCompute()
        {
            DoAlignmentLayout();
        }

        #region...  Methods  ...

        /// <summary>
        /// Runs the axial alignment layout algorithm.
        /// </summary>
        void DoAlignmentLayout()
        {
            ICancelManager cancelMgr = this.Services.CancelManager;

            // compute the center of the layout
            Point centre = ComputeCenter();

            if (cancelMgr.IsCanceling)
                return;

            // compute the bounding box and radius for each axis
            double[] dblWidth, dblHeight, dblRadius;
            ComputeBoundingBoxes(centre, out dblWidth, out dblHeight, out dblRadius);

            if (cancelMgr.IsCanceling)
                return;

            // apply a smoothing function and compute the mean
            double dblMeanRadius;
            double dblRangeRadius;
            double[] dblSmooth = ComputeSmoothedRadii(dblRadius, out dblMeanRadius,
                out dblRangeRadius);

            if (cancelMgr.IsCanceling)
                return;

            // find the axis of minimum variation
            int lngAxis = SelectOptimumAxis(dblSmooth);

            if (cancelMgr.IsCanceling)
                return;

            // determine the rotation
            double dblTheta = ComputeRotation(lngAxis, dblWidth, dblHeight,
                dblMeanRadius, dblRangeRadius);

            if (cancelMgr.IsCanceling)
                return;

            // align the layout about the chosen axis
            AlignLayout(dblTheta, centre);
        }

        /// <summary>
        /// Computes the bounding boxes of the layout.
        /// </summary>
        /// <param name="centre">The center point of the layout.</param>
        /// <param name="dblWidth">The computed bounding box width.</param>
        /// <param name="dblHeight">The computed bounding box height.</param>
        /// <param name="dblRadius">The computed bounding radius.</param>
        void ComputeBoundingBoxes(Point centre, out double[] dblWidth,
            out double[] dblHeight, out double[] dblRadius)
        {
            // The 90 entries cover rotations of 0 to 89 degrees in one-degree steps. A rectangle
            // rotated by 90 degrees only swaps width and height, so these angles cover every
            // distinct orientation.
            dblRadius = new double[90];
            dblWidth = new double[90];
            dblHeight = new double[90];

            // find the largest dimension in each direction
            for (int i = 0; i < 90; ++i)
            {
                double c = Math.Cos(i * DEGREES_TO_RADIANS);
                double s = Math.Sin(i * DEGREES_TO_RADIANS);

                // The extents start at 0 rather than at the first vertex, so the box always
                // contains the centre. With no vertices, every width, height and radius is 0.
                double left = 0.0;
                double right = 0.0;
                double top = 0.0;
                double bottom = 0.0;

                double x;
                double y;
                double u;
                double v;

                // track the bounding box extents
                foreach (TVertex v1 in this.VisitedGraph.Vertices)
                {
                    x = this.GetX(v1) - centre.X;
                    y = this.GetY(v1) - centre.Y;

                    // This rotates the offset by i degrees. At i = 0, u equals x and v equals y.
                    u = x * c + y * s;
                    v = y * c - x * s;

                    // track the bounding box extents
                    if (u <= left)
                        left = u;
                    else if (u >= right)
                        right = u;
                    // With the else-if, one value cannot update both extents in a single step.
                    // Because both start at 0, a value below 0 never belongs to the opposite side.
                    if (v <= top)
                        top = v;
                    else if (v >= bottom)
                        bottom = v;
                }

                // compute the width, height, and radius
                dblWidth[i] = right - left;
                dblHeight[i] = bottom - top;
                // This is the radius of a circle whose area equals the box area. For example, a 10
                // by 20 box gives sqrt(200 / PI), about 7.98.
                dblRadius[i] = Math.Sqrt(dblWidth[i] * dblHeight[i] / PI);
            }
        }

        /// <summary>
        /// Computes the smoothed radii for each axis in the layout.
        /// </summary>
        /// <param name="dblRadius">The array of radii.</param>
        /// <param name="dblMeanRadius">The output mean radius.</param>
        /// <param name="dblRangeRadius">The output range of radii.</param>
        /// <returns>The array of smoothed radii.</returns>
        double[] ComputeSmoothedRadii(double[] dblRadius, out double dblMeanRadius,
            out double dblRangeRadius)
        {
            dblMeanRadius = 0.0;
            dblRangeRadius = 0.0;

            // smooth the radius function
            double dblMin = 0.0;
            double dblMax = 0.0;

            double[] dblSmooth = new double[90];
            for (int i = 0; i < 90; ++i)
            {
                // smooth the radii around the axis
                dblSmooth[i] = dblRadius[i];
                // A seven-entry moving average over angles i-3 to i+3. The index wraps modulo 90,
                // so the average spans the 89/0 degree seam. The 90 + i - j term keeps the index
                // non-negative when i < j.
                for (int j = 1; j <= 3; ++j)
                {
                    dblSmooth[i] += dblRadius[(i + j) % 90]
                        + dblRadius[(90 + i - j) % 90];
                }

                dblSmooth[i] /= 7;

                dblMeanRadius += dblSmooth[i];

                // track the min and max of the radii
                if (i == 0)
                {
                    dblMin = dblSmooth[i];
                    dblMax = dblSmooth[i];
                }
                else if (dblSmooth[i] < dblMin)
                    dblMin = dblSmooth[i];
                else if (dblSmooth[i] > dblMax)
                    dblMax = dblSmooth[i];
            }

            // After this line, dblMeanRadius is the mean of the smoothed radii, not of the raw
            // ones.
            dblMeanRadius /= 90;
            dblRangeRadius = dblMax - dblMin;

            return dblSmooth;
        }

        /// <summary>
        /// Selects the optimum axis index.
        /// </summary>
        /// <param name="dblSmooth">The array of smoothed radii.</param>
        /// <returns>The index of the computed optimum axis.</returns>
        int SelectOptimumAxis(double[] dblSmooth)
        {
            // find the axis of minimum extent
            int lngAxis = 0;
            for (int i = 0; i < 90; ++i)
            {
                // The strict less-than keeps the lowest index when several angles tie for the
                // minimum.
                if (dblSmooth[i] < dblSmooth[lngAxis])
                    lngAxis = i;
            }

            // try to find the optimum axis by looking for regions around the minimum
            // where the extent in any direction doesn't exceed a stability bound of 5%
            // more than the minimum extent
            int lngDown = lngAxis;
            for (int i = 0; i < 90; ++i)
            {
                int index = (90 + lngAxis - i) % 90;
                // If every angle stays within 5% of the minimum, the loop never breaks. Both walks
                // then cover all 90 entries: lngDown ends at lngAxis + 1 and lngUp at lngAxis - 1,
                // both modulo 90.
                if (dblSmooth[index] > 1.05 * dblSmooth[lngAxis])
                    break;
                lngDown = index;
            }

            int lngUp = lngAxis;
            for (int i = 0; i < 90; ++i)
            {
                int index = (lngAxis + i) % 90;
                if (dblSmooth[index] > 1.05 * dblSmooth[lngAxis])
                    break;
                lngUp = index;
            }

            // make sure up is greater than down, implicitly crossing over a 0/90 degree
            // boundary only when needed
            if (lngUp < lngDown)
                lngUp += 90;

            // compress the axis range to a single value between 0 and 90
            int optimumAxis = ((lngDown + lngUp) / 2) % 90;

            return optimumAxis;
        }

        /// <summary>
        /// Computes the rotation angle that minimizes the moment about the computed
        /// optimum axis.
        /// </summary>
        /// <param name="lngAxis">The optimum axis index.</param>
        /// <param name="dblWidth">The computed bounding box width.</param>
        /// <param name="dblHeight">The computed bounding box height.</param>
        /// <param name="dblMeanRadius">The mean radius.</param>
        /// <param name="dblRangeRadius">The range of radii.</param>
        /// <returns>The angle to rotate the layout.</returns>
        double ComputeRotation(int lngAxis, double[] dblWidth, double[] dblHeight,
            double dblMeanRadius, double dblRangeRadius)
        {
            double theta = 0.0;
            // This is the relative difference between width and height, from 0 for a square to 2
            // for a degenerate line. The 0.001 keeps the division finite when both are zero.
            double ratio = 2 * Math.Abs(dblWidth[lngAxis] - dblHeight[lngAxis])
                / (dblWidth[lngAxis] + dblHeight[lngAxis] + 0.001);
            // This is the spread of the smoothed radii relative to their mean. The 0.001 avoids
            // dividing by zero for an empty or single-point layout.
            double stability = dblRangeRadius / (dblMeanRadius + 0.001);

            // The thresholds are tested in order. Near-circular layouts take precedence over the
            // near-square test, and both take precedence over the portrait/landscape preference.
            if (stability < 0.07)
            {
                // the layout is circular, so orient the axis to point vertically
                double dblSine;
                double dblCosine;
                ComputeUpVector(out dblSine, out dblCosine);
                theta = Math.Atan2(dblSine, dblCosine);
            }
            else if (ratio < 0.25)
            {
                // the layout as no preferred orientation, so orient it to present
                // the smallest axis to the display
                if (lngAxis < (90 - lngAxis))
                    theta = lngAxis * DEGREES_TO_RADIANS;
                else
                    theta = (lngAxis - 90) * DEGREES_TO_RADIANS;
            }
            else if (mPortraitMode)
            {
                // the user wants to see portrait orientation
                if (dblHeight[lngAxis] > dblWidth[lngAxis])
                    theta = lngAxis * DEGREES_TO_RADIANS;
                else
                    theta = (lngAxis - 90) * DEGREES_TO_RADIANS;
            }
            else
            {
                // the user wants to see landscape orientation
                if (dblHeight[lngAxis] < dblWidth[lngAxis])
                    theta = lngAxis * DEGREES_TO_RADIANS;
                else
                    theta = (lngAxis - 90) * DEGREES_TO_RADIANS;
            }

            return theta;
        }

        /// <summary>
        /// Aligns the layout at the specified center point by the specified angle.
        /// </summary>
        /// <param name="theta">The angle to rotate positions.</param>
        /// <param name="center">The center point of rotation.</param>
        void AlignLayout(double theta, Point center)
        {
            double sine = Math.Sin(theta);
            double cosine = Math.Cos(theta);

            double x, y;

            // transform the layout about the axis

            // transform the vertices
            foreach (TVertex v in this.VisitedGraph.Vertices)
            {
                x = this.GetX(v) - center.X;
                y = this.GetY(v) - center.Y;

                // This is the same rotation as the one used in ComputeBoundingBoxes, so a theta of
                // i degrees reproduces the box measured at index i.
                this.SetX(v, x * cosine + y * sine + center.X);
                this.SetY(v, y * cosine - x * sine + center.Y);
            }

            // transform the edges' control points
            foreach (TEdge e in this.VisitedGraph.Edges)
            {
                // Control points are rotated about the same centre, so edge routing stays
                // consistent with the moved vertices.
                EdgeGeometry edgeGeom = this.Layout.Geometry(e);
                for (int i = 0; i < edgeGeom.ControlPointCount; ++i)
                {
                    Point pt = edgeGeom.GetControlPoint(i);

                    x = pt.X - center.X;
                    y = pt.Y - center.Y;

                    // Coordinates are cast to float before being stored back, so control points
                    // lose precision compared with vertex positions.
                    pt.X = (float)(x * cosine + y * sine + center.X);
                    pt.Y = (float)(y * cosine - x * sine + center.Y);

                    // The rotated point has to be written back explicitly, because pt is a local
                    // copy of the control point.
                    edgeGeom.SetControlPoint(i, pt);
                }
            }
        }

        #endregion
    }
}
