/*
 * Computes vertex positions for a graph by running a force-directed layout in three dimensions and
 * then, in most cases, an axial alignment pass on the same Layout. Each vertex's Layout geometry
 * seeds a ForceModel, which keeps one TunkelangVertex per graph vertex. ConjugateGradientsSolver
 * repeatedly asks that model for forces (the negative gradient of the energy) and constraint
 * penalties, picks a Fletcher-Reeves direction and line-searches along it, moving every vertex.
 * Only x and y of each result are copied back to the Layout. QuadCell and the Barnes-Hut path are
 * used only when BarnesHutTheta is above zero, which the shown setup leaves at zero.
 */
using System;
using System.Collections.Generic;

using i2.NuGraph.Concepts;
using i2.NuGraph.Algorithms;
using i2.NuGraph.Layout.Algorithms.Miscellaneous;

namespace i2.NuGraph.Layout.Algorithms.ForceDirected
{
	/// <summary>
	/// Layout algorithm whose vertex positions come from minimizing a spring-and-repulsion energy.
	/// Vertices can be marked fixed so the solver keeps them in place, and the fixed count decides
	/// how the alignment pass runs.
	/// </summary>
	public sealed class TunkelangLayoutAlgorithm<TGraph, TVertex, TEdge> : LayoutAlgorithmBase<TGraph, TVertex, TEdge>
		where TGraph : IVertexListGraph<TVertex, TEdge>, IEdgeListGraph<TVertex, TEdge>
		where TEdge : IEdge<TVertex>
	{
		/// <summary>
		/// Builds a fresh Layout over the graph's current vertices and edges and hands it to the
		/// main constructor.
		/// </summary>
		public TunkelangLayoutAlgorithm(TGraph g) : this(g, new Layout<TVertex, TEdge>(g.Vertices, g.Edges))
		{
		}

		public TunkelangLayoutAlgorithm(TGraph g, Layout<TVertex, TEdge> layout) : base(g, layout)
		{
			// The default spacing of 80 is the distance scale used for both spring attraction and
			// repulsion.
			this.mTargetLength = 80.0;
			this.mFixedVertex = new Dictionary<TVertex, bool>();

			// Every vertex present now starts unfixed, so GetFixedVertex and the ForceModel
			// constructor can index the dictionary for it. A vertex added to the graph later has
			// no entry, and the dictionary indexer throws KeyNotFoundException for it.
			foreach (TVertex v in base.VisitedGraph.Vertices)
			{
				this.mFixedVertex[v] = false;
			}
		}

		/// <summary>
		/// Read only when DoTunkelangLayout builds its ForceModel, so a new value takes effect on
		/// the next Compute.
		/// </summary>
		public double TargetLength
		{
			get
			{
				return this.mTargetLength;
			}
			set
			{
				this.mTargetLength = value;
			}
		}

		/// <summary>
		/// Throws KeyNotFoundException for a vertex that was never registered.
		/// </summary>
		public bool GetFixedVertex(TVertex v)
		{
			return this.mFixedVertex[v];
		}

		/// <summary>
		/// Adds the entry if the vertex is new, so this can also register vertices added after
		/// construction.
		/// </summary>
		public void SetFixedVertex(TVertex v, bool fixedVertex)
		{
			this.mFixedVertex[v] = fixedVertex;
		}

		protected override void InternalCompute()
		{
			// Order matters: the alignment pass reads the positions the force layout has just
			// written into the shared Layout.
			this.DoTunkelangLayout();
			this.DoAxialAlignmentLayout();
		}

		/// <summary>
		/// Counts fixed vertices and stops counting at two. With none, the aligner runs with no
		/// fixed vertex. With exactly one, that vertex is passed to it. With two or more, the pass
		/// is skipped.
		/// </summary>
		private void DoAxialAlignmentLayout()
		{
			TVertex fixedVertex = default(TVertex);
			int fixedVertexCount = 0;

			foreach (TVertex v in base.VisitedGraph.Vertices)
			{
				if (this.GetFixedVertex(v))
				{
					fixedVertex = v;
					fixedVertexCount++;
					// Only whether the count reaches two matters, so scanning stops there. When it
					// does, fixedVertex holds the second fixed vertex found, and it is not used.
					if (fixedVertexCount > 1)
					{
						break;
					}
				}
			}

			if (fixedVertexCount < 2)
			{
				AxialAlignmentLayoutAlgorithm<TGraph, TVertex, TEdge> aaLayout;

				// no need to perform axial alignment if there is more than 1 fixed vertices
				aaLayout = new AxialAlignmentLayoutAlgorithm<TGraph, TVertex, TEdge>(base.VisitedGraph, this.Layout);
				if (fixedVertexCount == 1)
				{
					aaLayout.FixedVertex = fixedVertex;
				}
				aaLayout.Compute();

				// Raised once after alignment, so listeners see the aligned positions.
				if (base.HandlesIterationEnded)
				{
					OnIterationEnded(null);
				}
			}
		}

		private void DoTunkelangLayout()
		{
			// Edge paths are cleared before vertices move. The event that follows lets listeners
			// redraw without the old paths.
			this.Layout.ClearAllEdgePaths();

			if (base.HandlesIterationEnded)
			{
				OnIterationEnded(null);
			}

			// setup the force model
			ForceModel forceModel = new ForceModel(3, base.VisitedGraph, this.Layout, this.mTargetLength, this.mFixedVertex);
			forceModel.ProjectionConstraint = true;
			forceModel.RadiusFactor = 1.0;

			// setup the solver
			int maxIterationCount = 100;
			// The line search accepts a step once the cosine between the new negative gradient and
			// the direction lies in [0, 0.5]. The Fletcher-Reeves direction is replaced by
			// steepest descent when its cosine with the gradient falls below 0.2.
			double maxCos = 0.5;
			double restartThreshold = 0.2;
			ConjugateGradientsSolver solver = new ConjugateGradientsSolver(forceModel, maxCos, restartThreshold);

			// iterate
			for (int i = 0; i < maxIterationCount; i++)
			{
				solver.ImproveGraph();
				// Intermediate positions are copied into the Layout only when someone listens,
				// which spares a pass over all vertices per iteration.
				if (base.HandlesIterationEnded)
				{
					UpdateVertexPositions(forceModel);
					OnIterationEnded(null);
				}
			}

			// The final copy happens whether or not a listener exists, so the Layout always ends
			// with the solver's last positions.
			UpdateVertexPositions(forceModel);

			if (base.HandlesIterationEnded)
			{
				OnIterationEnded(null);
			}
		}

		/// <summary>
		/// Copies only coordinates 0 and 1 of each solver position into the Layout, narrowed to
		/// float. The third coordinate is dropped.
		/// </summary>
		private void UpdateVertexPositions(ForceModel forceModel)
		{
			foreach (TVertex v in base.VisitedGraph.Vertices)
			{
				double[] pos = forceModel.GetPosition(v);
				this.Layout.SetCenter(v, (float) pos[0], (float) pos[1]);
			}
		}

		private double mTargetLength;
		private Dictionary<TVertex, bool> mFixedVertex;

		#region TunkelangVertex
		/// <summary>
		/// Solver-side state for one vertex: its row index in the solver matrices, its weight, its
		/// current and starting centers, its size and the box around it. While a Barnes-Hut tree
		/// exists, it also holds the leaf cell that contains it.
		/// </summary>
		private class TunkelangVertex
		{
			#region Properties

			public int Index
			{
				get
				{
					return this.mIndex;
				}
			}

			public double Weight
			{
				get
				{
					return this.mWeight;
				}
			}

			public int Dimensions
			{
				get
				{
					return this.mDimensions;
				}
			}

			public double[] Center0
			{
				get
				{
					return this.mCenter0;
				}
			}

			public double[] Center
			{
				get
				{
					return this.mCenter;
				}
				set
				{
					// The setter copies element by element into the existing array. Any reference
					// already handed out, such as the one GetPosition returns, therefore sees the
					// new values.
					for (int i = 0; i < this.mDimensions; i++)
					{
						this.mCenter[i] = value[i];
					}
				}
			}

			public double[] Size
			{
				get
				{
					return this.mSize;
				}
			}

			public double[] Min
			{
				get
				{
					return this.mMin;
				}
			}

			public double[] Max
			{
				get
				{
					return this.mMax;
				}
			}

			public QuadCell LeafCell
			{
				get
				{
					return this.mLeafCell;
				}
				set
				{
					this.mLeafCell = value;
				}
			}

			#endregion Properties

			#region Constructor

			/// <summary>
			/// Copies center and size, and derives the box as center plus or minus half the size.
			/// For example, center (10,20,5) with size (40,30,35) gives Min (-10,5,-12.5) and Max
			/// (30,35,22.5).
			/// </summary>
			public TunkelangVertex(int index, int d, double weight, double[] center, double[] size)
			{
				this.mIndex = index;
				this.mWeight = weight;
				this.mDimensions = d;

				this.mCenter0 = new double[d];
				this.mCenter = new double[d];
				this.mSize = new double[d];
				this.mMin = new double[d];
				this.mMax = new double[d];

				for (int i = 0; i < this.mDimensions; i++)
				{
					this.mSize[i] = size[i];
					this.mCenter[i] = this.mCenter0[i] = center[i];
					this.mMin[i] = center[i] - size[i] / 2;
					this.mMax[i] = center[i] + size[i] / 2;
				}

				if (this.mDimensions > 2)
				{
					// Because Center0 keeps z at zero, the fixed-vertex penalty (Center0 minus
					// Center) pulls toward the z=0 plane rather than toward the random starting z.
					this.mCenter0[2] = 0; // flatten the z component
				}

				this.mLeafCell = null;
			}

			#endregion Constructor

			#region Methods

			public double RectangularRadius(double[] p)
			{
				return Utils.RectangularRadius(this.mDimensions, this.mCenter, this.mSize, p);
			}


			public double EllipsoidalRadius(double[] p)
			{
				return Utils.EllipsoidalRadius(this.mDimensions, this.mCenter, this.mSize, p);
			}

			public void Translate(double[] vector)
			{
				Translate(1.0, vector);
			}

			/// <summary>
			/// Shifts the center and both box corners by the same amount, so Min and Max stay
			/// centered on Center. Size is unchanged.
			/// </summary>
			public void Translate(double scalar, double[] vector)
			{
				for (int i = 0; i < this.mDimensions; i++)
				{
					double shift = scalar * vector[i];
					this.mCenter[i] += shift;
					this.mMin[i] += shift;
					this.mMax[i] += shift;
				}
			}

			#endregion Methods

			#region private region

			private int mIndex;
			private double mWeight;

			private int mDimensions;
			private double[] mCenter0;
			private double[] mCenter;
			private double[] mSize;
			private double[] mMin;
			private double[] mMax;

			private QuadCell mLeafCell;   // terminal cell that contains the point

			#endregion
		} 
		#endregion

		#region Force model
		/// <summary>
		/// Owns all solver-side vertex state, indexed by the order of mTVList, which is also the
		/// row order of every matrix the solver passes in. It supplies forces, penalties and
		/// translation, and it is the only place vertex coordinates change.
		/// </summary>
		private class ForceModel
		{
			#region Properties

			public TGraph VisitedGraph
			{
				get
				{
					return this.mVisitedGraph;
				}
			}

			public int Dimensions
			{
				get
				{
					return this.mDimensions;
				}
			}

			public int VertexCount
			{
				get
				{
					return this.mVertexCount;
				}
			}

			public RadiusFunction RadiusType
			{
				get
				{
					return this.mRadiusType;
				}
				set
				{
					this.mRadiusType = value;
				}
			}

			public double RadiusFactor
			{
				get
				{
					return this.mRadiusFactor;
				}
				set
				{
					this.mRadiusFactor = value;
				}
			}

			public bool ProjectionConstraint
			{
				get
				{
					return this.mProjectionConstraint;
				}
				set
				{
					this.mProjectionConstraint = value;
				}
			}

			public bool FixedVertexConstraint
			{
				get
				{
					return this.mFixedVertexConstraint;
				}
				set
				{
					this.mFixedVertexConstraint = value;
				}
			}

			public bool Constrained
			{
				get
				{
					// With the shown setup (three dimensions, ProjectionConstraint on), this is
					// true, so the solver always adds the penalty term.
					return ((this.mProjectionConstraint && (this.mDimensions > 2)) ||
						(this.mFixedVertexConstraint && (this.mFixedVertices.Count > 0)));
				}
			}

			public double Cap
			{
				get
				{
					// Each force coefficient is limited to Cap divided by the distance, which
					// bounds a single pair's contribution to about Cap per unit of weight. The
					// default is near double.MaxValue, so it rarely binds.
					return this.mCap;
				}
				set
				{
     				this.mCap = value;
				}
			}
			
			public double TargetLength
			{
				get
				{
					return this.mTargetLength;
				}
			}

			public double BarnesHutTheta
			{
				get
				{
					// Zero selects the all-pairs loop in ApplyVertexVertexRepulsions. Any positive
					// value switches to the tree approximation, and it is also the threshold in
					// WellSeparated.
					return this.mBarnesHutTheta;
				}
				set
				{
					this.mBarnesHutTheta = value;
				}
			}

			#endregion Properties

			#region Constructor

			public ForceModel(int dimensions,
				TGraph visitedGraph,
				Layout<TVertex, TEdge> layout,
				double targetLength,
				Dictionary<TVertex, bool> fixedVertex)
			{
				// A fixed seed makes the random start, and so the whole layout, repeatable for the
				// same input.
				this.mRandom = new System.Random(12345678);

				this.mDimensions = dimensions;
				this.mVertexCount = visitedGraph.VertexCount;

				this.mVisitedGraph = visitedGraph;

				this.mTargetLength = targetLength;

				this.mRadiusType = RadiusFunction.Rectangular;
				this.mRadiusFactor = 1.0;
				this.mCap = 1.7976931348623156E+305;
				this.mBarnesHutTheta = 0.0; // brute-force method

				// The box starts unbounded and is only meaningful after ComputeBoundingBox
				// recomputes it from the vertices.
				this.mBoxMin = new double[this.mDimensions];
				this.mBoxMax = new double[this.mDimensions];

				for (int i = 0; i < this.mDimensions; i++)
				{
					this.mBoxMin[i] = double.NegativeInfinity;
					this.mBoxMax[i] = double.PositiveInfinity;
				}

				this.mProjectionConstraint = false;
				this.mFixedVertexConstraint = false;

				this.mFixedVertices = new List<TVertex>();

				#region Create dictionary mapping graph vertex to algorithm vertex and add mapped vertics into list

				this.mTVTable = new Dictionary<TVertex, TunkelangVertex>();
				this.mTVList = new List<TunkelangVertex>();

				foreach (TVertex v in this.mVisitedGraph.Vertices)
				{
					// Throws if the graph gained a vertex that the fixed-vertex dictionary does
					// not hold.
					bool isFixed = fixedVertex[v];
					if (isFixed)
					{
						this.mFixedVertices.Add(v);
					}

					VertexGeometry geometry = layout.Geometry(v);

					double[] center = new double[this.mDimensions];
					// Unfixed vertices are moved by up to 0.01 in x and y. This separates vertices
					// that share a position, which would otherwise give a zero distance in the
					// repulsion divisions. Fixed vertices keep their exact position.
					center[0] = geometry.CenterX + ((isFixed) ? 0.0 : RandomDisplacement(0.01));
					center[1] = geometry.CenterY + ((isFixed) ? 0.0 : RandomDisplacement(0.01));
					if (this.mDimensions > 2)
					{
						// Unfixed vertices get a random z anywhere within plus or minus the target
						// length (±80 by default). The projection penalty later drives z back
						// toward zero. Fixed vertices sit at z=0.
						center[2] = (isFixed) ? 0.0 : RandomDisplacement(this.mTargetLength);
					}

					double[] size = new double[this.mDimensions];
					size[0] = geometry.Width;
					size[1] = geometry.Height;
					if (this.mDimensions > 2)
					{
						// The third extent is the mean of width and height; a 40 by 30 box gets
						// 35.
						size[2] = (geometry.Width + geometry.Height) / 2.0;
					}
					
					// Using the list count as the index makes vertex i equal mTVList[i] and row i
					// of the solver matrices. Every vertex gets weight 1.
					TunkelangVertex tv = new TunkelangVertex(this.mTVList.Count, this.mDimensions, 1.0, center, size);

					this.mTVList.Add(tv);
					this.mTVTable[v] = tv;
				}

				#endregion
			}

			#endregion Constructor

			#region Methods

			/// <summary>
			/// NextDouble lies in [0,1), so 2r-1 lies in [-1,1). The result is uniform in [-d, d).
			/// </summary>
			private double RandomDisplacement(double d)
			{
				double randDouble = this.mRandom.NextDouble();
				double displacement = d * (2 * randDouble - 1);
				return displacement;
			}

			/// <summary>
			/// Reports whether any fixed vertex has drifted more than 0.01 from its start in x or
			/// y. The z coordinate is not checked.
			/// </summary>
			public bool CheckFixedVertices()
			{
				double maxDisplacement = 0.0;

				foreach (TVertex v in mFixedVertices)
				{
					TunkelangVertex tv = mTVTable[v];
					maxDisplacement = Math.Max(maxDisplacement, Math.Abs(tv.Center[0] - tv.Center0[0]));
					maxDisplacement = Math.Max(maxDisplacement, Math.Abs(tv.Center[1] - tv.Center0[1]));
				}

				return (maxDisplacement > 0.01);
			}

			/// <summary>
			/// The caller's n-by-d matrix is zeroed, then spring and repulsion forces are
			/// accumulated into it.
			/// </summary>
			public void GetNegativeGradient(double[][] negativeGradient)
			{
				int n = this.mVertexCount;
				int d = this.mDimensions;

				// initialize the negativeGradient
				for (int i = 0; i < n; i++)
				{
					for (int j = 0; j < d; j++)
					{
						negativeGradient[i][j] = 0.0;
					}
				}

				// calculate the force contributed by edges (spring attraction)
				ApplySpringAttractions(negativeGradient);

				// calculate the force contributed by all vertex pairs (spring repulsion)
				ApplyVertexVertexRepulsions(negativeGradient);

				// FixedVertexConstraint is left false in the shown setup, so fixed vertices get
				// zero force. Their z is zero, so the projection penalty is zero for them too.
				// Their rows in every descent direction therefore stay zero and they do not move.
				if (!this.mFixedVertexConstraint)
				{
					// set to zero forces acting on those vertices whose positions are fixed (by setting negative gradient to zero)
					foreach (TVertex v in this.mFixedVertices)
					{
						int vIndex = this.mTVTable[v].Index;
						for (int j = 0; j < d; j++)
						{
							negativeGradient[vIndex][j] = 0.0;
						}
					}
				}
			}

			/// <summary>
			/// Zeroes the matrix before adding penalties. Without that, terms from the previous
			/// evaluation would carry over.
			/// </summary>
			public void GetPenaltyVector(double[][] penaltyVector)
			{
				int n = this.mVertexCount;
				int d = this.mDimensions;

				// initialize the penalty vector
				for (int i = 0; i < n; i++)
				{
					for (int j = 0; j < d; j++)
					{
						penaltyVector[i][j] = 0.0;
					}
				}

				// use and project planar constraint
				if (this.mProjectionConstraint)
				{
					ApplyProjectionConstraint(penaltyVector);
				}

				// pull the fixed vertices back towards their original positions
				if (this.mFixedVertexConstraint)
				{
					foreach (TVertex v in this.mFixedVertices)
					{
						ApplyFixedVertexConstraint(v, penaltyVector);
					}
				}
			}

			private void ApplyProjectionConstraint(double[][] penalty)
			{
				int n = this.mVertexCount;
				int d = this.mDimensions;

				for (int i = 0; i < n; i++)
				{
					double[] center = this.mTVList[i].Center;
					// Starting at coordinate 2 leaves x and y untouched. A vertex at z=12 gets
					// penalty -12 in that coordinate, pointing back to the plane.
					for (int j = 2; j < d; j++)
					{
						penalty[i][j] += (-center[j]);
					}
				}
			}

			private void ApplyFixedVertexConstraint(TVertex v, double[][] penalty)
			{
				TunkelangVertex tv = this.mTVTable[v];
				int vertexIndex = tv.Index;

				for (int d = 0; d < this.mDimensions; d++)
				{
					// Points from the current position back to the start. For example, Center0 x
					// of 100 and a current x of 103 give -3.
					penalty[vertexIndex][d] += (tv.Center0[d] - tv.Center[d]);
				}
			}

			public double[] GetPosition(TVertex v)
			{
				TunkelangVertex tv = this.mTVTable[v];
				// Returns the live array rather than a copy, so its values change with the next
				// Translate. UpdateVertexPositions reads it immediately.
				return tv.Center;
			}

			public void Translate(double alpha, double[][] direction)
			{
				for (int i = 0, n = this.mVertexCount; i < n; i++)
				{
					// Row i of direction moves mTVList[i]; the matrix must have at least
					// VertexCount rows.
					this.mTVList[i].Translate(alpha, direction[i]);
				}
			}

			/// <summary>
			/// The box becomes the union of every vertex's Min and Max, so the root tree cell
			/// contains all vertex centers.
			/// </summary>
			private void ComputeBoundingBox()
			{
				// initialize the box
				for (int i = 0; i < this.mDimensions; i++)
				{
					this.mBoxMin[i] = double.PositiveInfinity;
					this.mBoxMax[i] = double.NegativeInfinity;
				}

				foreach (TunkelangVertex tv in this.mTVList)
				{
					for (int i = 0; i < this.mDimensions; i++)
					{
						this.mBoxMin[i] = Math.Min(this.mBoxMin[i], tv.Min[i]);
						this.mBoxMax[i] = Math.Max(this.mBoxMax[i], tv.Max[i]);
					}
				}
			}

			private double SumOfRadii(TunkelangVertex v1, TunkelangVertex v2)
			{
				double sumOfRadii = 0.0;

				// A zero RadiusFactor skips the shape terms, and the gap then becomes plain center
				// distance.
				if (this.mRadiusFactor != 0.0)
				{
					double r1 = 0.0;
					double r2 = 0.0;

					switch (this.mRadiusType)
					{
						case RadiusFunction.Ellipsoidal:
						{
							r1 = v1.EllipsoidalRadius(v2.Center);
							r2 = v2.EllipsoidalRadius(v1.Center);

							break;
						}

						case RadiusFunction.Rectangular:
						default:
						{
							r1 = v1.RectangularRadius(v2.Center);
							r2 = v2.RectangularRadius(v1.Center);

							break;
						}
					}

					// Each radius is the vertex's extent measured in the direction of the other
					// vertex's center. The scaled sum approximates the center distance at which
					// the two shapes touch.
					sumOfRadii = this.mRadiusFactor * (r1 + r2);
				}

				return sumOfRadii;
			}

			/// <summary>
			/// Same as the pair version, but the cell side uses its weight-averaged center and size
			/// in place of a single vertex's shape.
			/// </summary>
			private double SumOfRadii(TunkelangVertex v, QuadCell c)
			{
				double sumOfRadii = 0.0;

				if (this.mRadiusFactor != 0.0)
				{
					double r1 = 0.0;
					double r2 = 0.0;

					switch (this.mRadiusType)
					{
						case RadiusFunction.Ellipsoidal:
						{
							r1 = v.EllipsoidalRadius(c.WeightedCenter);
							r2 = c.WeightedEllipsoidalRadius(v.Center);

							break;
						}

						case RadiusFunction.Rectangular:
						default:
						{
							r1 = v.RectangularRadius(c.WeightedCenter);
							r2 = c.WeightedRectangularRadius(v.Center);

							break;
						}
					}

					sumOfRadii = this.mRadiusFactor * (r1 + r2);
				}

				return sumOfRadii;
			}

			/// <summary>
			/// For each edge, delta is the center difference times scale. It is added to the first
			/// vertex and subtracted from the second, each scaled by the other vertex's weight. A
			/// positive scale pulls the ends together; a negative one, when the shapes overlap,
			/// pushes them apart.
			/// </summary>
			private void ApplySpringAttractions(double[][] negativeGradient)
			{
				int d = this.mDimensions;

				foreach (TEdge e in this.mVisitedGraph.Edges)
				{
					TunkelangVertex tv1 = this.mTVTable[e.Vertex1];
					TunkelangVertex tv2 = this.mTVTable[e.Vertex2];

					double weight1 = tv1.Weight;
					double weight2 = tv2.Weight;

					int index1 = tv1.Index;
					int index2 = tv2.Index;

					double scale = SpringAttraction(tv1, tv2);

					for (int j = 0; j < d; j++)
					{
						double delta = (tv2.Center[j] - tv1.Center[j]) * scale;

						negativeGradient[index1][j] += delta * weight2;
						negativeGradient[index2][j] -= delta * weight1;
					}
				}
			}

			private double SpringAttraction(TunkelangVertex v1, TunkelangVertex v2)
			{
				double sumOfRadii = SumOfRadii(v1, v2);

				double vdist = Utils.GetDistance(v1, v2);
				// Example: distance 200, radii sum 40 and target 80 give scale 2. An x gap of 120
				// then adds 240 to the first vertex's x force.
				double scale = (vdist - sumOfRadii) / this.mTargetLength;

				scale = Math.Min(scale, this.mCap / vdist);

				return scale;
			}

			/// <summary>
			/// The all-pairs branch visits each unordered pair once, n(n-1)/2 pairs. The difference
			/// runs from v2 to v1, so the force pushes the pair apart and is applied with opposite
			/// signs to the two rows.
			/// </summary>
			private void ApplyVertexVertexRepulsions(double[][] negativeGradient)
			{
				if (this.mBarnesHutTheta > 0.0)
				{
					ApplyUsingBarnesHut(negativeGradient);
					return;
				}

				int n = this.mVertexCount;
				int d = this.mDimensions;

				for (int i = 0; i < n - 1; i++)
				{
					TunkelangVertex v1 = this.mTVList[i];
					double weight1 = v1.Weight;

					for (int j = i + 1; j < n; j++)
					{
						TunkelangVertex v2 = this.mTVList[j];

						double scale = Math.Min(PairwiseRepulsion(v1, v2), this.mCap / Utils.GetDistance(v1, v2));

						double weight2 = v2.Weight;

						for (int k = 0; k < d; k++)
						{
							double delta = (v1.Center[k] - v2.Center[k]) * scale;

							negativeGradient[i][k] += delta * weight2;
							negativeGradient[j][k] -= delta * weight1;
						}
					}
				}
			}

			/// <summary>
			/// Compute the magnitude of the repulsion between v1 and v2,
			/// assuming a spherical repulsion field.
			/// </summary>
			/// <param name="v1"> first vertex, typically a leaf of the quad tree. </param>
			/// <param name="v2"> other vertex, typically a leaf or a cell of the quad tree. </param>
			private double PairwiseRepulsion(TunkelangVertex v1, TunkelangVertex v2)
			{
				double sumOfRadii = SumOfRadii(v1, v2);
				// p is the distance at which the repulsion law switches: the target length plus
				// the distance at which the two shapes touch.
				double p = this.mTargetLength + sumOfRadii;

				double dist2 = Utils.GetDistanceSquared(v1, v2);

				// Inside p the coefficient is p squared over distance squared. Beyond p it is (p
				// over distance) cubed. Both equal 1 at distance p, so the change is continuous.
				// For p=100, a distance of 50 gives 4 and a distance of 200 gives 0.125.
				if (dist2 < p * p)
				{
					return p * p / dist2;
				}

				return Utils.Cube(p / Utils.GetDistance(v1, v2));
			}

			private double PairwiseRepulsion(TunkelangVertex v, QuadCell c)
			{
				// The same law as for a vertex pair, measured to the cell's weighted center with
				// the cell's weighted size.
				double sumOfRadii = SumOfRadii(v, c);
				double p = this.mTargetLength + sumOfRadii;

				double dist2 = Utils.GetDistanceSquared(v, c);

				if (dist2 < p * p)
				{
					return p * p / dist2;
				}

				return Utils.Cube(p / Utils.GetDistance(v, c));
			}

			/// <summary>
			/// Compute forces due to repulsion using Barnes-Hut approximation
			/// </summary>
			private void ApplyUsingBarnesHut(double[][] negativeGradient)
			{
				int n = this.mVertexCount;
				int d = this.mDimensions;

				// With at most one vertex there is no pair to repel. Returning early also avoids
				// building a tree over an empty or zero-size box.
				if (n <= 1)
				{
					return;
				}

				// The tree is rebuilt from scratch on every gradient evaluation because vertices
				// move between calls. Inserting every vertex sets each one's LeafCell.
				ComputeBoundingBox();
				QuadCell qt = new QuadCell(d, this.mBoxMin, this.mBoxMax);

				// insert each point into the quad tree
				for (int i = 0; i < n; i++)
				{
					qt.InsertVertex(this.mTVList[i]);
				}

				// compute the forces acting on each vertex.
				for (int iVertex = 0; iVertex < n; iVertex++)
				{
					TunkelangVertex vertex = this.mTVList[iVertex];
					QuadCell leaf = vertex.LeafCell;

					// Walking from the vertex's leaf up to the root and visiting every sibling of
					// the current cell at each level covers every other vertex exactly once.
					for (QuadCell cell = leaf; cell.ParentCell != null; cell = cell.ParentCell)
					{
						QuadCell parent = cell.ParentCell;
						int N = Utils.Power(2, d);
						for (int j = 0; j < N; j++)
						{
							QuadCell q = parent.mSubTrees[j];
							if (cell != q)
							{
								ComputeQTRepulsion(vertex, q, negativeGradient);
							}
						}
					}
				}

				// Reaction forces were stored on whole cells, so they must be pushed down to the
				// leaves before each vertex can collect them.
				PushForcesDownTree(qt);

				// calculate the complete force acting on each vertex and cleanup
				for (int k = 0; k < n; k++)
				{
					TunkelangVertex vertex = this.mTVList[k];
					QuadCell leaf = vertex.LeafCell;
					for (int m = 0; m < d; m++)
					{
						// A leaf's force is its own share plus everything pushed down from its
						// ancestors.
						negativeGradient[k][m] += leaf.mForce[m];
					}

					// LeafCell is cleared so no vertex points into a tree that the next call
					// discards.
					vertex.LeafCell = null;
				}
			}

			private void ComputeQTRepulsion(TunkelangVertex leafVertex, QuadCell cell, double[][] negativeGradient)
			{
				// A null child contributes nothing, which is also how recursion ends below cells
				// that were never split.
				if (cell == null)
				{
					return;
				}

				int d = leafVertex.Dimensions;

				// If cell is a cell and it is not "well separated" from given leaf vertex,
				// then recurse on each of the children of the given cell
				if (cell.LeafVertex == null && (!WellSeparated(leafVertex, cell)))
				{
					// descend into children subtrees (if any)
					int nSubTrees = Utils.Power(2, d);
					for (int i = 0; i < nSubTrees; i++)
					{
						ComputeQTRepulsion(leafVertex, cell.mSubTrees[i], negativeGradient);
					}
					return;
				}

				// either cell is a leaf or two are well separated. Increment forces in leafVertex and cell.
				double scale = Math.Min(PairwiseRepulsion(leafVertex, cell), this.mCap / Utils.GetDistance(leafVertex, cell));
				double weight1 = leafVertex.Weight;
				double weight2 = cell.Weight;
				double[] center1 = leafVertex.Center;
				double[] center2 = cell.WeightedCenter;
				int index1 = leafVertex.Index;

				for (int i = 0; i < d; i++)
				{
					// The coefficient is halved because every pair is met twice: once when each
					// vertex processes the cell holding the other. Each vertex collects half
					// directly and half through the opposite side's cell force that is later
					// pushed to its leaf.
					double delta = (center1[i] - center2[i]) * (scale * 0.5);

					negativeGradient[index1][i] += delta * weight2;
					cell.mForce[i] -= delta * weight1;
				}
			}

			/// <summary>
			/// Assess whether the given quad cell is "well separated" relative to
			/// the given vertex, in the sense that all points in the quad cell are within
			/// the minimum separation size divided by the intersite parameter of the vertex.
			/// </summary>
			/// <param name="leafVertex"> leaf vertex. </param>
			/// <param name="cell"> tree cell. </param>
			/// <returns> true if the given cell is well separated from the vertex. </returns>
			private bool WellSeparated(TunkelangVertex leafVertex, QuadCell cell)
			{
				if (cell == null)
				{
					throw new System.ArgumentNullException("cell == null");
				}

				// A leaf holds a single vertex, so it is exact and always treated as separated.
				if (cell.LeafVertex != null)
				{
					return true;
				}

				int d = cell.Dimensions;

				double minSeparationSize = double.MaxValue;
				double[] cellMin = cell.Min;
				double[] cellMax = cell.Max;

				for (int i = 0; i < d; i++)
				{
					minSeparationSize = Math.Min(minSeparationSize, cellMax[i] - cellMin[i]);
				}
				double cellDist = Utils.GetDistance(leafVertex, cell);

				// Compares the cell's shortest side with the distance from the vertex to the
				// cell's weighted center. A side of 50 at distance 200 gives 0.25, which counts as
				// separated when theta is 0.5.
				return (minSeparationSize / cellDist < this.mBarnesHutTheta);
			}

			private void PushForcesDownTree(QuadCell qt)
			{
				// Stops at leaves, null cells and empty cells. Each child receives the parent's
				// accumulated force, so every leaf ends up with the sum of all its ancestors'
				// forces.
				if (qt != null && qt.LeafVertex == null && qt.Weight > 0)
				{
					int d = qt.Dimensions;

					int N = Utils.Power(2, d);
					for (int i = 0; i < N; i++)
					{
						for (int j = 0; j < d; j++)
						{
							qt.mSubTrees[i].mForce[j] += qt.mForce[j];
						}
					}

					for (int i = 0; i < N; i++)
					{
						PushForcesDownTree(qt.mSubTrees[i]);
					}
				}
			}

			#endregion Methods

			#region private region

			TGraph mVisitedGraph;

			private int mDimensions;
			private int mVertexCount;
			
			private double mCap;
			private double mTargetLength;
			private double mBarnesHutTheta;

			private Dictionary<TVertex, TunkelangVertex> mTVTable;
			private List<TunkelangVertex> mTVList;
			private double[] mBoxMin;
			private double[] mBoxMax;

			private RadiusFunction mRadiusType;
			private double mRadiusFactor;
			private bool mProjectionConstraint;

			private bool mFixedVertexConstraint;
			private List<TVertex> mFixedVertices;

			private System.Random mRandom;

			#endregion
		}
		#endregion

		#region QuadCell
		/// <summary>
		/// Node of a tree with 2^d children per split cell (eight in three dimensions). It keeps
		/// its box and midpoint, the total weight and weight-averaged center and size of the
		/// vertices beneath it, a single vertex when it is a leaf, and a force accumulator for
		/// Barnes-Hut.
		/// </summary>
		private class QuadCell
		{
			#region Properties

			public double Weight
			{
				get
				{
					return this.mWeight;
				}
				set
				{
					this.mWeight = value;
				}
			}
			
			public int Dimensions
			{
				get
				{
					return this.mDimensions;
				}
			}

			public double[] Center
			{
				get
				{
					return this.mCenter;
				}
			}

			public double[] Min
			{
				get
				{
					return this.mMin;
				}
			}

			public double[] Max
			{
				get
				{
					return this.mMax;
				}
			}

			public double[] WeightedCenter
			{
				get
				{
					return this.mWeightedCenter;
				}
				set
				{
					// The setter copies values into the cell's own array. Assigning a vertex's
					// Center therefore does not alias it, and the cell's weighted center stays a
					// separate copy.
					for (int i = 0; i < this.mDimensions; i++)
					{
						this.mWeightedCenter[i] = value[i];
					}
				}
			}

			public double[] WeightedSize
			{
				get
				{
					return this.mWeightedSize;
				}
				set
				{
					for (int i = 0; i < this.mDimensions; i++)
					{
						this.mWeightedSize[i] = value[i];
					}
				}
			}

			public TunkelangVertex LeafVertex
			{
				get
				{
					return this.mLeafVertex;
				}
				set
				{
					this.mLeafVertex = value;
				}
			}

			public QuadCell ParentCell
			{
				get
				{
					return this.mParentCell;
				}
				set
				{
					this.mParentCell = value;
				}
			}

			#endregion Properties

			#region Constructor

			/// <param name="d">dimensions</param>
			/// <param name="min">minimum extent of box</param>
			/// <param name="max">maximum extent of box</param>
			public QuadCell(int d, double[] min, double[] max)
			{
				this.mWeight = 0.0;
				this.mDimensions = d;
				this.mCenter = new double[d];
				this.mMin = new double[d];
				this.mMax = new double[d];

				this.mWeightedCenter = new double[d];
				this.mWeightedSize = new double[d];

				for (int i = 0; i < this.mDimensions; i++)
				{
					this.mMin[i] = min[i];
					this.mMax[i] = max[i];
					// The weighted center starts at the box midpoint, and InsertVertex replaces it
					// with the first vertex's center.
					this.mWeightedCenter[i] = this.mCenter[i] = (max[i] + min[i]) / 2; // midpoint
					this.mWeightedSize[i] = 0.0;
				}

				// parent cell is unknown
				this.mParentCell = null;

				// leaf vertex is unknown until InsertVertex adds a vertex
				this.mLeafVertex = null;

				// initialize the subtrees
				this.mSubTrees = new QuadCell[Utils.Power(2, d)];

				// initialize force for the Barnes-Hut
				this.mForce = new double[d];
				for (int i = 0; i < d; i++)
				{
					this.mForce[i] = 0.0;
				}
			}
			
			#endregion Constructor

			#region Methods

			public QuadCell(double[] min, double[] max, QuadCell p)
         : this(p.Dimensions, min, max)
			{
				// Child cells take the parent's dimension count and keep a back link used by the
				// upward walk in ApplyUsingBarnesHut.
				this.mParentCell = p;
			}

			public double WeightedRectangularRadius(double[] p)
			{
				return Utils.RectangularRadius(this.mDimensions, this.mWeightedCenter, this.mWeightedSize, p);
			}

			public double WeightedEllipsoidalRadius(double[] p)
			{
				return Utils.EllipsoidalRadius(this.mDimensions, this.mWeightedCenter, this.mWeightedSize, p);
			}

			public QuadCell LookUpVertex(TunkelangVertex v)
			{
				if (this.LeafVertex == v)
				{
					return this;
				}

				if (this.ParentCell != null)
				{
					return null;
				}

				return this.mSubTrees[GetSubCellIndex(v)].LookUpVertex(v);
			}

			/// <summary>
			/// Determine which subcell of this QuadCell forms a child of this QuadCell
			/// that should receive the vertex in InsertVertex.
			/// The method encapsulates knowledge about geometry. In this case, such
			/// knowledge comprises two items:
			/// 
			/// 1) The dimensionality of the set of possible child subcells.
			/// 2) Which traversal of the coordinates of the child subcells corresponds to
			/// the ordering amongst subcells in the mSubTrees array.
			/// </summary>
			/// <param name="v">a tunkelang vertex</param>
			/// <returns> index for sub cell indexing v (between 0 and 2^d - 1) </returns>
			private int GetSubCellIndex(TunkelangVertex v)
			{
				double[] p = v.Center;
				double[] c = this.Center;
				int dimensions = this.Dimensions;

				// Bit d of the index is set when the vertex lies strictly above the midpoint in
				// dimension d. For a midpoint of (0,0,0), the point (5,-3,2) gets index 1+4=5. A
				// coordinate equal to the midpoint goes to the lower half, matching the child
				// boxes SplitCell builds.
				int index = 0;
				int k = 1;

				for (int d = 0; d < dimensions; d++)
				{
					if (p[d] > c[d])
					{
						index = index + k;
					}
					k = k * 2;
				}

				return index;
			}

			public void InsertVertex(TunkelangVertex v)
			{
				double myWeight = this.Weight;
				double weight = v.Weight;
				int dimensions = this.Dimensions;

				// update center of mass and total weight
				if (myWeight == 0.0)
				{
					// this is leaf, and its first vertex
					v.LeafCell = this;
					this.Weight = v.Weight;
					this.WeightedCenter = v.Center;
					this.WeightedSize = v.Size;
					this.LeafVertex = v;
					return;
				}

				// An occupied leaf is split first, pushing its existing vertex one level down. The
				// running averages below still include that vertex through myWeight.
				if (this.LeafVertex != null)
				{
					// this is a leaf and it cannot accommodate more vertices
					// split the leaf
					SplitCell();
				}

				double[] weightedCenter = this.WeightedCenter;
				double[] weightedSize = this.WeightedSize;
				for (int i = 0; i < dimensions; i++)
				{
					// Running weighted mean. A cell of weight 1 centered at x=10 that receives a
					// vertex at x=30 gets x=20 and weight 2.
					weightedCenter[i] = (weightedCenter[i] * myWeight + v.Center[i] * weight) / (myWeight + weight);
					weightedSize[i] = (weightedSize[i] * myWeight + v.Size[i] * weight) / (myWeight + weight);
				}

				this.Weight = myWeight + weight;

				// insert recursively into appropriate subtree
				this.mSubTrees[GetSubCellIndex(v)].InsertVertex(v);
			}

			private void SplitCell()
			{
				// remove the vertex from the leaf;
				TunkelangVertex leafVertex = this.LeafVertex;
				this.LeafVertex = null;

				// Child boxes split each dimension at the midpoint. A set bit picks the upper half
				// [center, max] and a clear bit the lower half [min, center], matching
				// GetSubCellIndex.
				double[] min = this.Min;
				double[] max = this.Max;
				double[] center = this.Center;
				int dimensions = this.Dimensions;
				int nSubTrees = Utils.Power(2, dimensions);

				// The two scratch arrays are reused for every child. This works because the
				// QuadCell constructor copies them.
				double[] _min = new double[dimensions];
				double[] _max = new double[dimensions];

				for (int i = 0; i < nSubTrees; i++)
				{
					// create the bounding box for this subcell
					int j = 1;
					for (int d = 0; d < dimensions; d++)
					{
						if ((i & j) > 0)
						{
							_min[d] = center[d];
							_max[d] = max[d];
						}
						else
						{
							_min[d] = min[d];
							_max[d] = center[d];
						}
						j *= 2;
					}

					// create the subtree
					this.mSubTrees[i] = new QuadCell(_min, _max, this);
				}

				// re-insert the vertex
				this.mSubTrees[GetSubCellIndex(leafVertex)].InsertVertex(leafVertex);
			}
			
			#endregion Methods

			#region private region

			private double mWeight;
			private int mDimensions;
			private double[] mCenter;
			private double[] mMin;
			private double[] mMax;
			private double[] mWeightedCenter;
			private double[] mWeightedSize;
			private TunkelangVertex mLeafVertex;  // A leaf has a vertex with a
														// non-null value. A non-leaf has 
														// a null value for this value.

			private QuadCell mParentCell;
			/// <summary>
			/// mSubTrees and mForce are public because ForceModel reads children and accumulates
			/// forces directly. mSubTrees holds nulls until SplitCell fills it.
			/// </summary>
			public QuadCell[] mSubTrees;
			public double[] mForce;

			#endregion
		}
		#endregion

		#region Utils
		/// <summary>
		/// Geometry and arithmetic helpers shared by the vertex, cell and force code. Distances to
		/// a cell are measured to its weighted center.
		/// </summary>
		private static class Utils
		{
			// get distance of two vertices
			public static double GetDistance(TunkelangVertex v1, TunkelangVertex v2)
			{
				return Math.Sqrt(Utils.GetDistanceSquared(v1, v2));
			}

			public static double GetDistanceSquared(TunkelangVertex v1, TunkelangVertex v2)
			{
				return Utils.GetDistanceSquared(v1.Dimensions, v1.Center, v2.Center);
			}

			public static double GetDistance(TunkelangVertex v, QuadCell c)
			{
				return Math.Sqrt(Utils.GetDistanceSquared(v, c));
			}

			public static double GetDistanceSquared(TunkelangVertex v, QuadCell c)
			{
				return Utils.GetDistanceSquared(v.Dimensions, v.Center, c.WeightedCenter);
			}

			private static double GetDistanceSquared(int d, double[] p1, double[] p2)
			{
				double distanceSquared = 0.0;

				for (int i = 0; i < d; i++)
				{
					distanceSquared += Utils.Square(p1[i] - p2[i]);
				}

				return distanceSquared;
			}

			/// <summary>
			/// Returns the distance from center to the edge of a size-by-size box along the
			/// direction toward p. For size (40,30) and p 100 to the right, factor = min(40/100,
			/// 30/0) = 0.4, the scaled vector has length 40, and halving it gives 20, half the
			/// width.
			/// </summary>
			public static double RectangularRadius(int d, double[] center, double[] size, double[] p)
			{
				double maxRadius = 0.0;

				double totalSize = 0.0;
				double[] v = new double[d];
				for (int i = 0; i < d; i++)
				{
					v[i] = p[i] - center[i];
					totalSize += size[i];
				}

				// A zero total size means a point-like shape with no radius.
				if (totalSize != 0.0)
				{
					// find the factor to translate p so that it intersects with the rectangular bullet.
					double factor = double.MaxValue;
					for (int i = 0; i < d; i++)
					{
						factor = Math.Min(factor, Math.Abs(size[i] / v[i]));
					}

					// get length of v2
					double l2 = 0.0;
					for (int i = 0; i < d; i++)
					{
						l2 += Utils.Square(factor * v[i]);
					}

					maxRadius = Math.Sqrt(l2) / 2.0;
				}

				return maxRadius;
			}

			/// <summary>
			/// Returns the distance from center to an ellipsoid with diameters size, measured along
			/// the direction toward p. For size (40,30) and p 100 to the right, the sum is 6.25,
			/// factor = 1/(2·2.5) = 0.2, and the radius is 20.
			/// </summary>
			public static double EllipsoidalRadius(int d, double[] center, double[] size, double[] p)
			{
				double maxRadius = 0.0;

				double totalSize = 0.0;
				double[] v = new double[d];
				for (int i = 0; i < d; i++)
				{
					v[i] = p[i] - center[i];
					totalSize += size[i];
				}

				if (totalSize != 0.0)
				{
					// find the factor to translate p so that it intersects with the eclipsoidal bullet.
					double factor = 0.0;
					for (int i = 0; i < d; i++)
					{
						factor += Utils.Square(v[i] / size[i]);
					}
					factor = 1.0 / (2.0 * Math.Sqrt(factor));

					// get length of v2
					double l2 = 0.0;
					for (int i = 0; i < d; i++)
					{
						l2 += Utils.Square(factor * v[i]);
					}

					maxRadius = Math.Sqrt(l2);
				}

				return maxRadius;
			}

			/// <summary>
			/// Builds a jagged n-by-d matrix of zeros, one row per vertex, as the solver expects.
			/// </summary>
			public static double[][] CreateDoubleMatrix(int n, int d)
			{
			   double[][] matrix = new double[n][];

				for (int i = 0; i < n; i++)
				{
					double[] row = new double[d];
					matrix[i] = row;
					for (int j = 0; j < d; j++)
					{
						row[j] = 0.0;
					}
				}

				return matrix;
			}

			// calculate the square of x
			public static double Square(double x)
			{
				return x * x;
			}

			// calculate the cubic of x
			public static double Cube(double x)
			{
				return x * x * x;
			}

			// calculate the square of n
			public static int Square(int n)
			{
				return n * n;
			}

			// calculate x to the power of y
			public static int Power(int x, int y)
			{
				if (y == 0)
				{
					return 1;
				}
				if (y == 1)
				{
					return x;
				}
				if ((y % 2) == 0)
				{
					return Utils.Square(Utils.Power(x, y / 2));
				}
				return x * Utils.Square(Utils.Power(x, y / 2));
			}
		} 
		#endregion

		#region Conjugate gradients solver
		/// <summary>
		/// Nonlinear conjugate-gradient minimizer over the ForceModel's positions. It keeps the
		/// gradient, direction and step size between calls, so each ImproveGraph continues from
		/// where the previous one stopped.
		/// </summary>
		private class ConjugateGradientsSolver
		{
			#region Constructor

			public ConjugateGradientsSolver(ForceModel forceModel, double maxCos, double restartThreshold)
			{
     		  this.forceModel = forceModel;
				this.maxCos = maxCos;
				this.restartThreshold = restartThreshold;
			}

			#endregion Constructor

			#region Methods

			public double ImproveGraph()
			{
				int n = forceModel.VertexCount;
				int d = forceModel.Dimensions;

				// Only the first call, or a change in vertex count, allocates the matrices and
				// evaluates the gradient. Later calls reuse the gradient that the previous
				// LineSearch computed at its final position.
				if (negativeGradient == null || negativeGradient.GetLength(0) != n)
				{
					// initialize negative gradient and descent direction matrices
					negativeGradient = Utils.CreateDoubleMatrix(n, d);
					penaltyVector = Utils.CreateDoubleMatrix(n, d);
					GetNegativeGradient();
				}

				// calculate descent direction
				ComputeDescentDirection();

				// minimize
				return LineSearch();
			}

			/// <summary>
			/// Clears the stored gradient and direction, so the next ImproveGraph reallocates them
			/// and starts again with steepest descent.
			/// </summary>
			public void Reset()
			{
				negativeGradient = null;
				penaltyFactor = 0.0;

				this.negativeGradient = null;
				this.descentDirection = null;
			}

			private void ComputePenaltyFactor()
			{
				double gradientNorm = L2Norm(negativeGradient);
				double penaltyNorm = L2Norm(penaltyVector);

				// With no penalty the factor is 0, and with no gradient it is 1.
				if (penaltyNorm == 0.0)
				{
					penaltyFactor = 0.0;
					return;
				}

				if (gradientNorm == 0.0)
				{
					penaltyFactor = 1.0;
					return;
				}

				// When the penalty opposes the forces (cos < 0), the factor grows with that
				// opposition and with the norm ratio. For cos = -0.5, |g| = 10 and |p| = 2, the
				// factor is about 0.5·5 = 2.5. When they agree, the factor falls to about 1e-8.
				double cos = DotProduct(negativeGradient, penaltyVector) / (gradientNorm * penaltyNorm);
				penaltyFactor = Math.Max(1E-8, 1.0E-8 - cos) * Math.Max(1.0, gradientNorm / penaltyNorm);
			}

			/// <summary>
			/// Get the gradient of the function -E.
			/// </summary>
			private void GetNegativeGradient()
			{
				this.forceModel.GetNegativeGradient(this.negativeGradient);

				// Adding the scaled penalty to the forces turns the constraint into part of the
				// direction the solver follows.
				if (this.forceModel.Constrained)
				{
					// include penalty vectors
					GetPenaltyVector();
					ComputePenaltyFactor();

					int n = this.forceModel.VertexCount;
					int d = this.forceModel.Dimensions;

					for (int i = 0; i < n; i++)
					{
						for (int j = 0; j < d; j++)
						{
							this.negativeGradient[i][j] += this.penaltyFactor * this.penaltyVector[i][j];
						}
					}
				}
			}

			/// <summary>
			/// Get the penalty vector due to projection and/or fixed vertex constraints.
			/// </summary>
			private void GetPenaltyVector()
			{
				this.forceModel.GetPenaltyVector(this.penaltyVector);
			}

			/// <summary>
			/// Compute the descent direction. 
			/// 
			/// Implementation of Fletcher-Reeves direction selection, 
			/// Heath, Michael T. (2002), Scientific Computing (2nd ed.), McGraw Hill, ISBN 0-07-239910-4. p. 247.
			/// </summary>
			private void ComputeDescentDirection()
			{
				int n = this.forceModel.VertexCount;
				int d = this.forceModel.Dimensions;

				double curGradientSquared = 0.0;

				// On the first call, and after a restart has set descentDirection to null, the
				// direction is the negative gradient itself.
				if (this.descentDirection == null || descentDirection.GetLength(0) != n)
				{
					// use steepest descent method for first direction.
					this.descentDirection = Utils.CreateDoubleMatrix(n, d);
					this.previousDescentDirection = Utils.CreateDoubleMatrix(n, d);

					for (int i = 0; i < n; i++)
					{
						for (int j = 0; j < d; j++)
						{
							double g = this.negativeGradient[i][j];
							this.descentDirection[i][j] = g;
							curGradientSquared += Utils.Square(g);
						}
					}
				}
				else
				{
					int i;
					int j;

					for (i = 0; i < n; i++)
					{
						for (j = 0; j < d; j++)
						{
							double g = this.negativeGradient[i][j];
							curGradientSquared += Utils.Square(g);
						}
					}

					// A squared gradient norm below 1e-6 counts as converged. The direction is
					// zeroed, so LineSearch returns without moving anything.
					if (curGradientSquared < 0.000001)
					{
						for (i = 0; i < n; i++)
						{
							for (j = 0; j < d; j++)
							{
								this.previousDescentDirection[i][j] = 0.0;
								this.descentDirection[i][j] = 0.0;
							}
						}
						return;
					}

					// Fletcher-Reeves coefficient: this squared gradient norm over the previous
					// one. The new direction is the gradient plus that multiple of the old
					// direction.
					double c = curGradientSquared / this.magnitudeOfPreviousGradientSquared;
					double gNorm = 0.0;
					double hNorm2 = 0.0;

					for (int i1 = 0; i1 < n; i1++)
					{
						for (int j1 = 0; j1 < d; j1++)
						{
							this.descentDirection[i1][j1] = this.negativeGradient[i1][j1] + c * this.previousDescentDirection[i1][j1];
							gNorm += this.descentDirection[i1][j1] * this.negativeGradient[i1][j1];
							hNorm2 += Utils.Square(this.descentDirection[i1][j1]);
						}
					}

					double d1 = curGradientSquared * hNorm2;
					// When the cosine between the new direction and the gradient falls below
					// restartThreshold, the direction is discarded. The recursive call then takes
					// the steepest-descent branch and reallocates both matrices.
					if (gNorm / Math.Sqrt(d1) < this.restartThreshold)
					{
						this.descentDirection = null;
						ComputeDescentDirection();
						return;
					}
				}
				// Stored for the next call's Fletcher-Reeves ratio and direction blend.
				this.magnitudeOfPreviousGradientSquared = curGradientSquared;
				for (int i = 0; i < n; i++)
				{
					for (int j = 0; j < d; j++)
					{
						this.previousDescentDirection[i][j] = this.descentDirection[i][j];
					}
				}
			}

			/// <summary>
			/// Function minimization with line search.
			/// </summary>
			/// <returns>norm of the gradient at the line search end</returns>
			private double LineSearch()
			{
				// The position before the search counts as step 0, so the first Step moves by the
				// full stepSize. stepSize itself carries over from the last accepted step as the
				// first guess.
				this.previousStepSize = 0.0;

				double directionNorm = L2Norm(this.descentDirection);

				if (directionNorm < 0.0001)
				{
					return 0.0;
				}

				// Forces are re-evaluated at the trial point, because acceptance depends on the
				// new gradient's angle to the direction.
				Step();
				GetNegativeGradient();

				double gradientNorm = L2Norm(this.negativeGradient);
				double d = directionNorm * gradientNorm;
				
				double cos = DotProduct(this.negativeGradient, this.descentDirection) / d;

				double lowerStepSize = 0.0;
				double higherStepSize = double.MaxValue;

				// A negative cosine means the step overshot, so the upper bound shrinks. A cosine
				// above maxCos means the step is still short: it doubles until an upper bound
				// exists, then bisects. For example, 0.1 with cosine 0.8 moves to 0.2, and 0.2
				// with cosine -0.1 moves to 0.15. The search stops when the bracket is narrower
				// than 1e-8.
				while ((cos < 0.0 || cos > this.maxCos) && higherStepSize - lowerStepSize > 1E-8)
				{
					if (cos < 0.0)
					{
						higherStepSize = this.stepSize;
						this.stepSize = (lowerStepSize + higherStepSize) / 2;
					}
					else if (higherStepSize < double.MaxValue)
					{
						lowerStepSize = this.stepSize;
						this.stepSize = (lowerStepSize + higherStepSize) / 2;
					}
					else
					{
						lowerStepSize = this.stepSize;
						this.stepSize *= 2;
					}

					Step();
					GetNegativeGradient();

					d = directionNorm * L2Norm(this.negativeGradient);
					cos = DotProduct(this.negativeGradient, this.descentDirection) / d;
				}

				return L2Norm(this.negativeGradient);
			}

			private void Step()
			{
				// Moving by the difference from the previous trial leaves vertices at start plus
				// stepSize times direction, without storing the start.
				double delta = this.stepSize - this.previousStepSize;
				this.forceModel.Translate(delta, this.descentDirection);
				this.previousStepSize = this.stepSize;
			}

			private double DotProduct(double[][] u, double[][] v)
			{
				// Sums over all VertexCount rows and Dimensions columns, treating both matrices as
				// one long vector.
				int n = this.forceModel.VertexCount;
				int d = this.forceModel.Dimensions;

				double dotProduct = 0.0;

				for (int i = 0; i < n; i++)
				{
					for (int j = 0; j < d; j++)
					{
						dotProduct += u[i][j] * v[i][j];
					}
				}

				return dotProduct;
			}

			private double L2Norm(double[][] vect)
			{
				return Math.Sqrt(this.DotProduct(vect, vect));
			}

			private double LInfinityNorm(double[][] vect)
			{
				int nVertices = this.forceModel.VertexCount;
				int nDim = this.forceModel.Dimensions;

				double maxVal = 0.0;

				for (int i = 0; i < nVertices; i++)
				{
					for (int j = 0; j < nDim; j++)
					{
						maxVal = Math.Max(maxVal, Math.Abs(vect[i][j]));
					}
				}

				return maxVal;
			}

			#endregion Methods

			#region private region

			private ForceModel forceModel;
			private double maxCos = 1.0;
			/// <summary>
			/// The first trial step of the first line search, before any accepted step replaces it.
			/// </summary>
			private double stepSize = 0.1;

			private double[][] negativeGradient;
			private double[][] descentDirection;
			private double[][] penaltyVector;
			private double penaltyFactor = 0.0;
			double magnitudeOfPreviousGradientSquared = 0.0;
			private double[][] previousDescentDirection;
			private double restartThreshold = 0.0;
			private double previousStepSize = 0.0;

			#endregion
		}
		#endregion

		#region RadiusFunction
		/// <summary>
		/// Shape used to measure a vertex's extent toward another point. ForceModel defaults to
		/// Rectangular, and any unlisted value falls through to the rectangular branch.
		/// </summary>
		private enum RadiusFunction
		{
			Rectangular = 0,
			Ellipsoidal = 1
		}
		#endregion
	}
}
