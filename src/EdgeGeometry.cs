/*
 * Holds the geometry of one edge: two end points and an ordered, zero-based list of control points
 * between them. The copy constructor rebuilds the list point by point. GetControlPoints hands out
 * a new list, so changes to the returned list do not reach the stored points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace i2.NuGraph.Layout
{
    public class EdgeGeometry
    {
        private Vector mEndPoint1;
        private Vector mEndPoint2;
        private List<Point> mControlPoints;

        public EdgeGeometry()
        {
            this.mControlPoints = new List<Point>();
        }

        public EdgeGeometry(EdgeGeometry edgeLayout)
        {
            this.mControlPoints = new List<Point>();
            this.mEndPoint1 = edgeLayout.EndPoint1;
            this.mEndPoint2 = edgeLayout.EndPoint2;
            // Points are inserted in order at increasing indices, so each insert appends and the
            // copy keeps the source order.
            for(int i = 0; i < edgeLayout.ControlPointCount; ++i)
            {
                this.InsertControlPoint(i, edgeLayout.GetControlPoint(i));
            }
        }
        public Vector EndPoint1 
        {
            get { return mEndPoint1; }
            set { mEndPoint1 = value; }
        }
        public Vector EndPoint2 {
            get { return mEndPoint2; }
            set { mEndPoint2 = value; }
        }
  
        public int ControlPointCount {
            get { return mControlPoints.Count; }
        }

        /// <summary>
        /// Indices are zero-based; an index outside the list throws ArgumentOutOfRangeException
        /// from the list.
        /// </summary>
        public Point GetControlPoint(int i)
        {
            return mControlPoints[i];
        }

        public void SetControlPoint(int i, Point pos)
        {
            mControlPoints[i] = pos;
        }

        public void InsertControlPoint(int i, Point pos)
        {
            // An index equal to Count is allowed and appends, so with three points, index 3 adds a
            // fourth at the end.
            if (i < 0 || i > mControlPoints.Count)
                throw new ArgumentOutOfRangeException("i");
            if (i < mControlPoints.Count)
                mControlPoints.Insert(i, pos);
            else
                mControlPoints.Add(pos);
        }

        public void RemoveControlPoint(int i)
        {
            mControlPoints.RemoveAt(i);
        }

        public void AddControlPoint(Point pos)
        {
            mControlPoints.Add(pos);
        }

        public void ClearControlPoints()
        {
            mControlPoints.Clear();
        }

        /// <summary>
        /// Returns a fresh list with capacity preset to the current count.
        /// </summary>
        public List<Point> GetControlPoints()
        {
            List<Point> points = new List<Point>(mControlPoints.Count);
            for (int i = 0; i < mControlPoints.Count; ++i)
            {
                points.Add(mControlPoints[i]);
            }
            return points;
        }
    }
}
