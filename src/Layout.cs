using System;
using System.Collections.Generic;
using System.Linq;
using i2.NuGraph.Concepts;
using System.Windows;
using i2.NuGraph.Representations;

namespace i2.NuGraph.Layout {
	/// <summary>
	/// Defines a graph layout. A layout is a graph-like structure where the 'edges' (EdgeGeometry) correspond
	/// to a set of edges from an underlying graph (TEdge) and the set of 'vertices' (VertexGeometry) corresponds
	/// to a set of 'vertices' from the underlying graph (TVertex).
	/// 
	/// Layouts can be initialized to the contents of another layout, or to an existing graph, or simply created empty.
	/// </summary>
	public class Layout<TVertex,TEdge> where TEdge : IEdge<TVertex> {

		/// <summary>
		/// Keys are the layout's vertices and edges; an edge's end points are stored relative to
		/// its vertices' centres.
		/// </summary>
		protected Dictionary<TVertex,VertexGeometry> mVertexGeometry;
		protected Dictionary<TEdge,EdgeGeometry> mEdgeGeometry;

		/// <summary>
		/// Create an empty layout.
		/// </summary>
		public Layout() {
			this.mVertexGeometry = new Dictionary<TVertex,VertexGeometry>();
			this.mEdgeGeometry = new Dictionary<TEdge,EdgeGeometry>();
		}

		/// <summary>
		/// Create a layout which contains the given nodes and edges.
		/// </summary>
		public Layout(IEnumerable<TVertex> vertices, IEnumerable<TEdge> edges) : this() {
			foreach ( TVertex v in vertices ) {
				AddVertex(v);
			}
			foreach ( TEdge e in edges ) {
				AddEdge(e);
			}
		}

		/// <summary>
		/// Create a layout which contains the same nodes and edges as the given template layout.
		/// </summary>
		public Layout(Layout<TVertex,TEdge> layout) : this() {
			foreach ( TVertex v in layout.Vertices ) {
				// Geometry objects are copied so edits to the new layout do not change the
				// template.
				AddVertex(v,new VertexGeometry(layout.Geometry(v)));
			}
			foreach ( TEdge e in layout.Edges ) {
				AddEdge(e,new EdgeGeometry(layout.Geometry(e)));
			}
		}

		public void Clear() {
			this.mVertexGeometry.Clear();
			this.mEdgeGeometry.Clear();
		}

		public void AddVertex(TVertex v) {
			AddVertex(v,new VertexGeometry());
		}

		public void AddVertex(TVertex v,VertexGeometry vg) {
			// Replaces any geometry already stored for the vertex instead of throwing.
			mVertexGeometry[v] = vg;
		}

		public void RemoveVertex(TVertex v) {
			mVertexGeometry.Remove(v);
		}

		public void AddEdge(TEdge e) {
			AddEdge(e,new EdgeGeometry());
		}

		public void AddEdge(TEdge e,EdgeGeometry eg) {
			mEdgeGeometry[e] = eg;
		}

		public void RemoveEdge(TEdge e) {
			mEdgeGeometry.Remove(e);
		}

		public int VertexCount {
			get { return mVertexGeometry.Count; }
		}

		public IEnumerable<TVertex> Vertices {
			get { return mVertexGeometry.Keys; }
		}

		public bool ContainsVertex(TVertex v) {
			return mVertexGeometry.ContainsKey(v);
		}

		public VertexGeometry Geometry(TVertex v) {
			return mVertexGeometry[v];
		}

		public VertexGeometry this[TVertex v] {
			get { return this.mVertexGeometry[v]; }
			set { this.mVertexGeometry[v] = value; }
		}

		public int EdgeCount {
			get { return mEdgeGeometry.Count; }
		}

		public IEnumerable<TEdge> Edges {
			get { return mEdgeGeometry.Keys; }
		}

		public bool ContainsEdge(TEdge e) {
			return mEdgeGeometry.ContainsKey(e);
		}

		public EdgeGeometry Geometry(TEdge e) {
			return mEdgeGeometry[e];
		}

		public EdgeGeometry this[TEdge e] {
			get { return mEdgeGeometry[e]; }
			set { this.mEdgeGeometry[e] = value; }
		}

		/// <summary>
		/// Get the center point of the given vertex.
		/// </summary>
		public Point GetCentre(TVertex v) {
			return mVertexGeometry[v].Center;
		}

		/// <summary>
		/// Set the center point of the given vertex.
		/// </summary>
		public void SetCenter(TVertex v,Point pos) {
			mVertexGeometry[v].Center = pos;
		}

		public void SetCenter(TVertex v,double x,double y) {
			VertexGeometry vg = mVertexGeometry[v];
			vg.CenterX = x;
			vg.CenterY = y;
		}

		/// <summary>
		/// Get the full width of a vertex.
		/// </summary>
		public double GetWidth(TVertex v) {
			return mVertexGeometry[v].Width;
		}

		/// <summary>
		/// Get the half width of a vertex.
		/// </summary>
		public double GetSemiWidth(TVertex v) {
			return mVertexGeometry[v].SemiWidth;
		}

		/// <summary>
		/// Get the full height of a vertex.
		/// </summary>
		public double GetHeight(TVertex v) {
			return mVertexGeometry[v].Height;
		}

		/// <summary>
		/// Get the half height of a vertex.
		/// </summary>
		public double GetSemiHeight(TVertex v) {
			return mVertexGeometry[v].SemiHeight;
		}

		public Point GetEndPoint1(TEdge e) {
			EdgeGeometry g = mEdgeGeometry[e];
			VertexGeometry g1 = mVertexGeometry[e.Vertex1];
			// End points are offsets from the vertex centre, so the absolute point moves with the
			// vertex.
			return g1.Center.Add(g.EndPoint1);
		}

		public Point GetEndPoint2(TEdge e) {
			EdgeGeometry g = mEdgeGeometry[e];
			VertexGeometry g2 = mVertexGeometry[e.Vertex2];
			return g2.Center.Add(g.EndPoint2);
		}

		public int PathPointCount(TEdge e) {
			// Adds the two end points to the control points.
			return mEdgeGeometry[e].ControlPointCount + 2;
		}

		public List<Point> GetPathPoints(TEdge e) {
			EdgeGeometry g = mEdgeGeometry[e];
			List<Point> points = new List<Point>(g.ControlPointCount + 2);
			TVertex v1 = e.Vertex1;
			VertexGeometry g1 = mVertexGeometry[v1];
			points.Add(g1.Center.Add(g.EndPoint1));
			for ( int i = 0 ; i < g.ControlPointCount ; i++ ) {
				points.Add(g.GetControlPoint(i));
			}
			TVertex v2 = e.Vertex2;
			VertexGeometry g2 = mVertexGeometry[v2];
			points.Add(g2.Center.Add(g.EndPoint2));
			return points;
		}

		public int ControlPointCount(TEdge e) {
			return mEdgeGeometry[e].ControlPointCount;
		}

		public List<Point> GetControlPoints(TEdge e) {
			EdgeGeometry g = mEdgeGeometry[e];
			return g.GetControlPoints();
		}

		/// <summary>
		/// Get the control point at index i. Control points aren't translated, there is just the absolute position.
		/// i.e. it is the same spot no matter which side of the edge you're looking at it from.
		/// </summary>
		public Point GetControlPoint(TEdge e,int i) {
			EdgeGeometry g = mEdgeGeometry[e];
			return g.GetControlPoint(i);
		}

		/// <summary>
		/// Set the absolute position of the control point at index i.
		/// </summary>
		public void SetControlPoint(TEdge e,int i,Point pos) {
			EdgeGeometry g = mEdgeGeometry[e];
			g.SetControlPoint(i,pos);
		}

		/// <summary>
		/// Insert a control point at index i.
		/// </summary>
		public void InsertControlPoint(TEdge e,int i,Point pos) {
			EdgeGeometry g = mEdgeGeometry[e];
			g.InsertControlPoint(i,pos);
		}

		/// <summary>
		/// Add a control point to the end of the linked list this edge is drawn as.
		/// </summary>
		public void AddControlPoint(TEdge e,Point pos) {
			EdgeGeometry g = mEdgeGeometry[e];
			g.AddControlPoint(pos);
		}

		/// <summary>
		/// Remove the control point at index i.
		/// </summary>
		public void RemoveControlPoint(TEdge e,int i) {
			EdgeGeometry g = mEdgeGeometry[e];
			g.RemoveControlPoint(i);
		}

		/// <summary>
		/// Remove all the control points between the endpoints of the edge and set the endpoints touching
		/// each other.
		/// </summary>
		public void ClearEdgePath(TEdge e) {
			EdgeGeometry g = mEdgeGeometry[e];
			g.ClearControlPoints();
			g.EndPoint1 = new Vector(0,0);
			g.EndPoint2 = new Vector(0,0);
		}

		public void ClearAllEdgePaths() {
			foreach ( KeyValuePair<TEdge,EdgeGeometry> entry in mEdgeGeometry ) {
				ClearEdgePath(entry.Key);
			}
		}

		public void CompactAllEdgePaths() {
			foreach ( TEdge e in mEdgeGeometry.Keys ) {
				CompactEdgePath(e);
			}
		}

		public void CompactEdgePath(TEdge e) {
			List<Point> points = GetPathPoints(e);
			List<Int32> indexesToRemove = new List<Int32>();
			// Start stays on the last kept point, so a run of collinear points all collapse onto
			// one straight segment.
			Int32 start = 0, mid = 1, end = 2; // Indices to 3 adjacent path points.
			while ( end < points.Count ) {
				Point pointStart = points[start], pointMid = points[mid], pointEnd = points[end];
				// Path index mid maps to control point mid - 1, because path index 0 is the first
				// end point.
				if ( PointsAreCollinear(pointStart,pointMid,pointEnd) )
					indexesToRemove.Add(mid - 1);
				else
					start = mid;
				mid = end;
				++end;
			}
			if ( indexesToRemove.Count > 0 ) {
				EdgeGeometry g = Geometry(e);
				// Removing from the highest index down keeps the remaining indices valid.
				indexesToRemove.Reverse(); // so that removing doesn't change all the other indices.
				for ( Int32 i = 0 ; i < indexesToRemove.Count ; ++i ) {
					g.RemoveControlPoint(indexesToRemove[i]);
				}
			}
		}

		private Boolean PointsAreCollinear(Point p,Point q,Point r) {
			Double deltaXq = q.X - p.X;
			Double deltaYq = q.Y - p.Y;
			Double deltaXr = r.X - p.X;
			Double deltaYr = r.Y - p.Y;
			Double cross = Math.Abs(deltaXq * deltaYr - deltaXr * deltaYq);
			Double sum = deltaXr * deltaXr + deltaYr * deltaYr;
			// The cross product is compared against the squared length of the outer segment,
			// giving a relative tolerance; for p=(0,0), r=(10,0), q may stray at most 0.1 from the
			// line.
			return cross <= 0.01 * sum;
		}

		/// <summary>
		/// Get the bounding boxes of all the nodes and edges
		/// </summary>
		public Rect BoundingBox<TGraph>(TGraph g) where TGraph : IVertexListGraph<TVertex,TEdge>,IEdgeListGraph<TVertex,TEdge> {
			return BoundingBox(g.Vertices,g.Edges);
		}

		/// <summary>
		/// Get the bounding boxes of all the nodes and edges in this Layout.
		/// </summary>
		public Rect BoundingBox() {
			return BoundingBox(Vertices,Edges);
		}

		public Rect BoundingBox(IEnumerable<TVertex> vertices,IEnumerable<TEdge> edges) {
			// With no vertices and no edges the result stays Rect.Empty.
			Rect result = Rect.Empty;
			foreach ( TVertex v in vertices ) {
				result = GeometryExtensions.Union(result,BoundingBox(v));
			}
			foreach ( TEdge e in edges ) {
				result = GeometryExtensions.Union(result,BoundingBox(e));
			}
			return result;
		}

		public Rect BoundingBox(TVertex v) {
			VertexGeometry vg = mVertexGeometry[v];
			return vg.BoundingBox;
		}

		public Rect BoundingBox(TEdge e) {
			Point endPoint1 = GetEndPoint1(e);
			Point endPoint2 = GetEndPoint2(e);
			// Starts from the box spanned by the two absolute end points, then widens it for each
			// control point.
			Rect result = new Rect(endPoint1,endPoint2);
			EdgeGeometry eg = mEdgeGeometry[e];
			for ( int i = 0 ; i < eg.ControlPointCount ; i++ ) {
				Point cp = eg.GetControlPoint(i);
				result.Union(cp);
			}
			return result;
		}

		public void Translate(Vector delta) {
			foreach ( VertexGeometry vg in mVertexGeometry.Values ) {
				// End points are relative to vertex centres and follow them, so only positions and
				// absolute control points need shifting.
				vg.Position = vg.Position.Add(delta);
			}
			foreach ( EdgeGeometry eg in mEdgeGeometry.Values ) {
				for ( Int32 i = 0 ; i < eg.ControlPointCount ; ++i ) {
					Point cp = eg.GetControlPoint(i);
					eg.SetControlPoint(i,cp.Add(delta));
				}
			}
		}

		public void InvertX() {
			Rect outerBounds = BoundingBox();
			// Mirrors about the vertical centre line of the current bounds: x becomes Left + Right
			// - x, so the bounds stay where they were.
			double xSum = outerBounds.Right + outerBounds.Left;

			foreach ( VertexGeometry vg in mVertexGeometry.Values ) {
				vg.CenterX = xSum - vg.CenterX;
			}
			foreach ( EdgeGeometry eg in mEdgeGeometry.Values ) {
				Vector endPoint1 = eg.EndPoint1;
				// Relative end offsets are mirrored by negating them, not by reflecting against
				// the bounds.
				endPoint1.X = -1 * eg.EndPoint1.X;
				eg.EndPoint1 = endPoint1;
				Vector endPoint2 = eg.EndPoint2;
				endPoint2.X = -1 * eg.EndPoint2.X;
				eg.EndPoint2 = endPoint2;
				for ( Int32 i = 0 ; i < eg.ControlPointCount ; ++i ) {
					Point cp = eg.GetControlPoint(i);
					cp.X = xSum - cp.X;
					eg.SetControlPoint(i,cp);
				}
			}
		}

		public void InvertY() {
			Rect outerBounds = BoundingBox();
			// Same mirroring as InvertX, about the horizontal centre line.
			double ySum = outerBounds.Top + outerBounds.Bottom;
			foreach ( VertexGeometry vg in mVertexGeometry.Values ) {
				vg.CenterY = ySum - vg.CenterY;
			}
			foreach ( EdgeGeometry eg in mEdgeGeometry.Values ) {
				Vector endPoint1 = eg.EndPoint1;
				endPoint1.Y = -1 * eg.EndPoint1.Y;
				eg.EndPoint1 = endPoint1;
				Vector endPoint2 = eg.EndPoint2;
				endPoint2.Y = -1 * eg.EndPoint2.Y;
				eg.EndPoint2 = endPoint2;
				for ( Int32 i = 0 ; i < eg.ControlPointCount ; ++i ) {
					Point cp = eg.GetControlPoint(i);
					cp.Y = ySum - cp.Y;
					eg.SetControlPoint(i,cp);
				}
			}
		}
	}

}
