/*
 * Pushes and pulls whole groups of layout items as single bodies in two dimensions. The
 * constructor sorts vertices into groups by their string id and links two groups once in an
 * undirected meta graph if any original edge joins them. Init recomputes each group's bounding
 * box, centre and zeroed force, then adds spring attraction along meta edges and repulsion between
 * every pair of groups. GetForce adds the item's group force to the item's first two force
 * components, so Init must run before GetForce in each round.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using i2.NuGraph.Concepts;
using i2.NuGraph.Representations;
using System.Windows;

namespace i2.NuGraph.Layout.Algorithms.ForceDirected.Forces {

	public class GroupMetaForce<TGraph,TVertex,TEdge> : Force
		where TGraph : IVertexListGraph<TVertex,TEdge>, IEdgeListGraph<TVertex,TEdge>
		where TEdge : IEdge<TVertex> {

		private TGraph mVisitedGraph;
		private IDictionary<TVertex,ForceItem> mVertexItems;
		private Dictionary<ForceItem,Group> mItemGroups;
		private List<Group> mAllGroups;
		private double mGroupSeparation;

		private UndirectedGraph<Group,Edge<Group>> mMetaGraph;
		private Random mRandom;

		public TGraph VisitedGraph {
			get { return mVisitedGraph; }
		}

		public IDictionary<TVertex,ForceItem> VertexItems {
			get { return mVertexItems; }
		}

		public double GroupSeparation {
			get { return mGroupSeparation; }
		}

		public GroupMetaForce(TGraph visitedGraph,
		                      IDictionary<TVertex,ForceItem> vertexItems,
		                      IDictionary<TVertex,String> vertexGroupIds,
		                      double groupSeparation) {
			this.mVisitedGraph = visitedGraph;
			this.mVertexItems = vertexItems;
			this.mGroupSeparation = groupSeparation;
			// The fixed seed makes the random offsets for coincident groups repeat from run to
			// run.
			this.mRandom = new Random(12345678);

			BuildMetaGraph(vertexGroupIds);
		}

		public override void Init() {
			foreach ( Group group in mMetaGraph.Vertices ) {
				group.UpdateState();
			}

			foreach ( Edge<Group> edge in mMetaGraph.Edges ) {
				ComputeSpringAttraction(edge.Vertex1,edge.Vertex2);
			}

			// Visits each unordered pair once, since j stays below i.
			for ( int i = 0; i < mAllGroups.Count; i++ ) {
				for ( int j = 0; j < i; j++ ) {
					ComputePairwiseRepulsion(mAllGroups[i],mAllGroups[j]);
				}
			}
		}

		public override void GetForce(ForceItem item) {
			Group group = mItemGroups[item];
			item.Force[0] += group.Force[0];
			item.Force[1] += group.Force[1];
		}

		private void ComputeSpringAttraction(Group group1, Group group2) {

			double size1 = ForceUtilities.HarelKorenRadius(group1.Size);
			double size2 = ForceUtilities.HarelKorenRadius(group2.Size);
			double eqLen = this.GroupSeparation;
			double dist = ForceUtilities.VecDist(group1.Location,group2.Location);

			// Attraction grows linearly with distance relative to the rest length plus both radii,
			// and each side is weighted by the other group's mass. Groups at (0,0) and (10,0) with
			// rest length 2, radii 1.5 each and group2 mass 3 get scale 2, so group1 gains 2 × 3 ×
			// 10 = 60 in x.
			double scale = dist / (eqLen + size1 + size2);
			double scale1 = scale * group2.Mass;
			double scale2 = scale * group1.Mass;

			for ( int i = 0; i < 2; i++ ) {
				double direction = group2.Location[i] - group1.Location[i];
				group1.Force[i] += scale1 * direction;
				group2.Force[i] -= scale2 * direction;
			}
		}

		private void ComputePairwiseRepulsion(Group group1, Group group2) {
			int dimensions = 2;
			double[] diff = new double[dimensions];
			for ( int i = 0; i < dimensions; i++ ) {
				diff[i] = group2.Location[i] - group1.Location[i];
			}
			double diffLength = ForceUtilities.VecLen(diff);
			// Coincident centres give no direction, so a random offset of at most 0.01 per axis is
			// used instead.
			if ( diffLength == 0.0 ) {
				for ( int i = 0; i < dimensions; i++ ) {
					diff[i] = RandomDisplacement(.01d);
				}
				diffLength = ForceUtilities.VecLen(diff);
			}

			double size1 = ForceUtilities.HarelKorenRadius(group1.Size);
			double size2 = ForceUtilities.HarelKorenRadius(group2.Size);
			double minDistance = this.GroupSeparation + size1 + size2;

			// Uses the square of the distance ratio when the groups are closer than the minimum
			// spacing, and the cube otherwise. With a minimum of 5, a distance of 2.5 gives 4 and
			// a distance of 10 gives 0.125; the result multiplies the raw difference vector, not a
			// unit vector.
			double d = diffLength < minDistance ? ForceUtilities.Square(minDistance / diffLength) : ForceUtilities.Cube(minDistance / diffLength);

			double scale1 = d * group2.Mass;
			double scale2 = d * group1.Mass;

			for ( int i = 0; i < dimensions; i++ ) {
				group1.Force[i] -= scale1 * diff[i];
				group2.Force[i] += scale2 * diff[i];
			}
		}

		public double RandomDisplacement(double d) {
			return d * ( 2D * mRandom.NextDouble() - 1.0D );
		}

		private void BuildMetaGraph(IDictionary<TVertex,String> vertexGroupIds) {
			mMetaGraph = new UndirectedGraph<Group,Edge<Group>>(false);
			mAllGroups = new List<Group>();
			Dictionary<String,Group> idMap = new Dictionary<String,Group>();
			mItemGroups = new Dictionary<ForceItem,Group>();
			foreach ( TVertex v in mVisitedGraph.Vertices ) {
				// A group is created the first time its id is seen, so every group has at least
				// one member.
				String stringId = vertexGroupIds[v];

				Group group = null;
				if ( !idMap.TryGetValue(stringId,out group) ) {
					group = new Group(stringId);
					mMetaGraph.AddVertex(group);
					idMap.Add(stringId,group);
					mAllGroups.Add(group);
				}
				ForceItem item = mVertexItems[v];
				group.AddMember(item);
				mItemGroups[item] = group;
			}

			foreach ( TEdge e in mVisitedGraph.Edges ) {
				Group group1 = GetVertexGroup(e.Vertex1);
				Group group2 = GetVertexGroup(e.Vertex2);
				// Edges inside one group and repeated edges between the same pair of groups are
				// skipped, so the meta graph has no loops or parallel edges.
				if ( !ReferenceEquals(group1,group2) && !MetaEdgeExists(group1,group2) ) {
					mMetaGraph.AddEdge(new Edge<Group>(group1,group2));
				}
			}
		}

		private Group GetVertexGroup(TVertex v) {
			ForceItem vertexItem = mVertexItems[v];
			Group group = mItemGroups[vertexItem];
			return group;
		}

		private bool MetaEdgeExists(Group group1, Group group2) {
			// Scans the edge list of the group with the smaller degree.
			if ( mMetaGraph.UDegree(group1) < mMetaGraph.UDegree(group2) ) {
				foreach ( Edge<Group> edge in mMetaGraph.UEdges(group1) ) {
					if ( ReferenceEquals(mMetaGraph.Opposite(edge,group1),group2) ) {
						return true;
					}
				}
			} else {
				foreach ( Edge<Group> edge in mMetaGraph.UEdges(group2) ) {
					if ( ReferenceEquals(mMetaGraph.Opposite(edge,group2),group1) ) {
						return true;
					}
				}
			}
			return false;
		}

		#region Private class Group

		private class Group {

			private String mID;
			private List<ForceItem> mMembers;

			public double[] Size;
			public double[] Location;
			public double[] Force;

			public Group(String id) {
				this.mID = id;
				this.mMembers = new List<ForceItem>();
				this.Size = new double[2];
				this.Location = new double[2];
				this.Force = new double[2];
			}

			/// <summary>
			/// Member count, used to weight the force the other group receives.
			/// </summary>
			public double Mass {
				get { return mMembers.Count; }
			}

			public void AddMember(ForceItem item) {
				mMembers.Add(item);
			}

			public void UpdateState() {
				// Starting from Rect.Empty, the union grows to cover every member's box; the
				// group's location becomes that box's centre, and its force is reset here.
				Rect bounds = Rect.Empty;
				foreach ( ForceItem item in mMembers ) {
					bounds = GeometryExtensions.Union(bounds,GetBoundingBox(item));
				}
				Size[0] = bounds.Width;
				Size[1] = bounds.Height;
				Location[0] = ( bounds.Left + bounds.Right ) / 2;
				Location[1] = ( bounds.Top + bounds.Bottom ) / 2;
				Force[0] = 0;
				Force[1] = 0;
			}

			private Rect GetBoundingBox(ForceItem item) {
				float w = (float)item.Size[0];
				float h = (float)item.Size[1];
				// The box is centred on the item's location with the item's size, computed in
				// single precision.
				float x = (float)( item.Location[0] - w / 2 );
				float y = (float)( item.Location[1] - h / 2 );
				Rect bounds = new Rect(x,y,w,h);
				return bounds;
			}
		}

		#endregion
	}

}
