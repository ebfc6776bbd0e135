using System;
using System.Windows;

using i2.NuGraph.Concepts;


namespace i2.NuGraph.Layout.Algorithms.Miscellaneous
{
    /// <summary>
    /// The centre, up vector and vertex coordinates the axial alignment works with.
    /// </summary>
    public sealed partial class AxialAlignmentLayoutAlgorithm<TGraph, TVertex, TEdge>
    {
        /// <summary>
        /// Computes the point the layout is rotated about: the centre of the fixed vertex when
        /// one is set, so that it stays where it is, else the mean of the vertex centres.
        /// </summary>
        /// <returns>The center point of the layout.</returns>
        Point ComputeCenter()
        {
            if (mHasFixedVertex)
                return new Point(GetX(mFixedVertex), GetY(mFixedVertex));

            double x = 0.0, y = 0.0;
            int count = 0;
            foreach (TVertex v in this.VisitedGraph.Vertices)
            {
                x += GetX(v);
                y += GetY(v);
                ++count;
            }
            return count == 0 ? new Point(0, 0) : new Point(x / count, y / count);
        }

        /// <summary>
        /// Computes the rotation that turns the axis of minimum moment of the vertex centres
        /// to the vertical; no rotation when the centres have no such axis.
        /// </summary>
        /// <param name="sine">The sine of the rotation angle.</param>
        /// <param name="cosine">The cosine of the rotation angle.</param>
        void ComputeUpVector(out double sine, out double cosine)
        {
            Point centre = ComputeCenter();
            double sxx = 0.0, syy = 0.0, sxy = 0.0;
            foreach (TVertex v in this.VisitedGraph.Vertices)
            {
                double x = GetX(v) - centre.X;
                double y = GetY(v) - centre.Y;
                sxx += x * x;
                syy += y * y;
                sxy += x * y;
            }

            sine = 0.0;
            cosine = 1.0;
            if (Math.Abs(sxx - syy) + Math.Abs(2 * sxy) <= 1e-6 * (sxx + syy))
                return;

            // phi is the direction of the major axis; rotating by phi - 90 degrees (or by
            // phi + 90, whichever is smaller) turns it vertical.
            double phi = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
            sine = -Math.Cos(phi);
            cosine = Math.Sin(phi);
            if (cosine < 0)
            {
                sine = -sine;
                cosine = -cosine;
            }
        }

        /// <summary>
        /// Gets the x coordinate of the vertex centre.
        /// </summary>
        double GetX(TVertex v)
        {
            return GetPosX(v);
        }

        /// <summary>
        /// Gets the y coordinate of the vertex centre.
        /// </summary>
        double GetY(TVertex v)
        {
            return GetPosY(v);
        }

        /// <summary>
        /// Sets the x coordinate of the vertex centre.
        /// </summary>
        void SetX(TVertex v, double x)
        {
            SetPosX(v, x);
        }

        /// <summary>
        /// Sets the y coordinate of the vertex centre.
        /// </summary>
        void SetY(TVertex v, double y)
        {
            SetPosY(v, y);
        }
    }
}
