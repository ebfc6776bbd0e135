using System;

namespace i2.NuGraph.Layout.Algorithms.ForceDirected.Forces
{
    public static class ForceUtilities
    {
        /// <summary>
        /// Square the given number (an int).
        /// </summary>
        /// <param name="n">The number to square.</param>
        /// <returns>The square of <paramref name="n"/>.</returns>
        public static int Square(int n)
        {
            // Multiplication is unchecked by default, so for n larger than 46340 in magnitude the
            // result wraps around instead of throwing.
            return n * n;
        }

        /// <summary>
        /// Square the given number (a
        /// <see cref="double">double</see>).
        /// </summary>
        /// <param name="x">The number to square.</param>
        /// <returns>The square of <paramref name="x"/>.</returns>
        public static double Square(double x)
        {
            return x * x;
        }

        /// <summary>
        /// Return the cube of the given number.
        /// </summary>
        /// <param name="x">The number to cube.</param>
        /// <returns>The cube of <paramref name="x"/>.</returns>
        public static double Cube(double x)
        {
            return x * x * x;
        }

        /// <summary>
        /// Ugly iterative power function.
        /// </summary>
        /// <param name="x">The number to raise.</param>
        /// <param name="y">The power to raise the number to.</param>
        /// <returns><paramref name="x"/> raised to <paramref name="y"/>.</returns>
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
            // The exponent halves on each call, so recursion depth grows with log2 of y. For
            // example, Power(3, 5) = 3 * Square(Power(3, 2)) = 3 * 81 = 243. Int overflow wraps as
            // in Square.
            if (y % 2 == 0)
            {
                return Square(Power(x, y / 2));
            }
            else
            {
                return x * Square(Power(x, y / 2));
            }
        }

        // optimized vector methods

        /// <summary>
        /// Calculate the distance between two n-dimensional vectors.
        /// </summary>
        /// <param name="v1">One vector.</param>
        /// <param name="v2">Another vector, perhaps the same size as <paramref name="v1"/>.</param>
        /// <returns>The distance between <paramref name="v1"/> and <paramref name="v2"/>.</returns>
        public static double VecDist(double[] v1, double[] v2)
        {
            // The dimension comes from v1 alone. Elements of v2 past that length are ignored, and
            // a shorter v2 throws IndexOutOfRangeException.
            int D = v1.GetLength(0);
            double distance = 0.0;
            for (int i = 0; i < D; i++)
            {
                double diff = v2[i] - v1[i];
                distance += diff * diff;
            }
            return Math.Sqrt(distance);
        }

        /// <summary>
        /// Calculates the squared distance between n-dimensional vectors.
        /// </summary>
        /// <param name="v1">One vector.</param>
        /// <param name="v2">Another vector of the same size as <paramref name="v1"/>.</param>
        /// <returns>The square of the distance between <paramref name="v1"/> and <paramref name="v2"/>.</returns>
        /// <remarks>vecDistSquared() is useful if one just wants to compare the
        /// relative sizes of distances, for instance in the Kamada-Kawai
        /// and Fruchterman-Reingold algorithms. Since taking a square root
        /// is computationally intensive, using vecDistSquared() can save
        /// a large amount of computational time.</remarks>
        public static double VecDistSquared(double[] v1, double[] v2)
        {
            // The same length rule as VecDist applies. The root is skipped because squared
            // distances sort in the same order as distances.
            int D = v1.GetLength(0);
            double distance = 0.0;
            for (int i = 0; i < D; i++)
            {
                double diff = v2[i] - v1[i];
                distance += diff * diff;
            }
            return distance;
        }

        /// <summary>
        /// Takes the dot product of two n-dimensional vectors.
        /// </summary>
        /// <param name="v1">One vector.</param>
        /// <param name="v2">Another vector, perhaps the same size as <paramref name="v1"/>.</param>
        /// <returns>The dot product of <paramref name="v1"/> with <paramref name="v2"/>.</returns>
        public static double VecDot(double[] v1, double[] v2)
        {
            // The same length rule as VecDist applies: only the first v1.Length elements of v2 are
            // read.
            int D = v1.GetLength(0);
            double dot = 0.0;
            for (int i = 0; i < D; i++)
            {
                dot += v1[i] * v2[i];
            }
            return dot;
        }

        /// <summary>
        /// Takes the length of a n-dimensional vector.
        /// </summary>
        /// <param name="v">A vector.</param>
        /// <returns>The length of <paramref name="v"/>.</returns>
        public static double VecLen(double[] v)
        {
            int D = v.GetLength(0);
            double dot = 0.0;
            for (int i = 0; i < D; i++)
            {
                dot += v[i] * v[i];
            }
            return Math.Sqrt(dot);
        }

        /// <summary>
        /// Finds the unit vector in the direction of v1 and stores it in v2.
        /// </summary>
        /// <param name="v1">One vector.</param>
        /// <param name="v2">Another vector of the same length as <paramref name="v1"/>.</param>
        /// <returns>The length of <paramref name="v1"/> plus a tiny
        /// offset that avoids division by zero.</returns>
        public static double VecUnit(double[] v1, double[] v2)
        {
            int D = v1.GetLength(0);
            double dot = 0.0;
            int i;
            for (i = 0; i < D; i++)
            {
                dot += v1[i] * v1[i];
            }
            // The offset keeps a zero vector from dividing by zero: v2 becomes all zeros and the
            // return value is 1E-16. For lengths of 1 or more the offset is below double precision
            // and has no effect.
            double len = Math.Sqrt(dot) + 1E-16;
            // The length is finished before any write, so v2 may be the same array as v1 and the
            // vector is normalised in place.
            for (i = 0; i < D; i++)
            {
                v2[i] = v1[i] / len;
            }
            return len;
        }

        /// <summary>
        ///Creates a matrix (a two-dimensional array) of doubles.
        /// </summary>
        /// <param name="n">The number of rows in the matrix.</param>
        /// <param name="m">The number of columns in the matrix.</param>
        /// <returns>An nxm array of doubles.</returns>
        public static double[][] CreateDoubleMatrix(int n, int m)
        {
            // The result is jagged: each row is its own array, so a row can be replaced or swapped
            // without touching the others. n = 0 gives an empty outer array.
            double[][] a = new double[n][];
            for (int i = 0; i < n; i++)
            {
                double[] v = new double[m];
                a[i] = v;
                for (int j = 0; j < m; j++)
                {
                    v[j] = 0;
                }
            }
            return a;
        }

        /// <summary>
        /// Calculate the unit radius of a rectangular shape in n dimensions
        /// containing the given point relative to its center.
        /// </summary>
        /// <param name="center">The center of the rectangle.</param>
        /// <param name="size">The dimensions of the rectangle.</param>
        /// <param name="p">A point.</param>
        /// <returns>The unit radius of a rectangular shape in n dimensions
        /// containing the given point relative to its
        /// <paramref name="center"/>.</returns>
        public static double RectangularRadius(double[] center, double[] size, double[] p)
        {
            double r = 0;
            double sizeSum = 0.0;
            int D = center.GetLength(0);
            double[] q = new double[D];

            for (int i = 0; i < D; i++)
            {
                // Only the first center.Length entries of size and p are read.
                q[i] = p[i] - center[i];
                sizeSum += size[i];
            }

            // When the sizes sum to zero, the radius stays 0.
            if (sizeSum != 0.0)
            {
                // Find the minimum signed distance over all dimensions. This is equal
                // to the length of the unit vector in the direction of the particle.
                double distanceScale = double.MaxValue;
                for (int i = 0; i < D; i++)
                {
                    // Where q[i] is 0 and size[i] is nonzero, the ratio is infinite and never the
                    // minimum. If p equals the center, every ratio is infinite, the scale stays at
                    // MaxValue and the radius comes out 0.
                    distanceScale =
                        Math.Min(distanceScale, Math.Abs(size[i] / q[i]));
                }

                // Calculate the distance from the node center to the fringe of the
                // node in the direction of p.
                double distance = 0.0;
                for (int i = 0; i < D; i++)
                {
                    distance += Square(distanceScale * q[i]);
                }
                // Scaling by the smallest ratio lands q on the border of a box twice the real
                // size, so halving gives the real border. Example: center (0,0), size (4,2), p
                // (1,1): the ratios are 4 and 2, the scaled point is (2,2) with length 2.83, and
                // the radius is 1.41.
                r =  Math.Sqrt(distance) / 2;

            }
            return r;
        }

        /// <summary>
        /// Calculates the unit radius of an elliptical shape in n dimensions
        /// containing the given point relative to its center.
        /// </summary>
        /// <param name="center">The center of the ellipse.</param>
        /// <param name="size">The dimensions of the ellipse.</param>
        /// <param name="p">A point.</param>
        /// <returns>The unit radius of an elliptical shape in n dimensions
        /// containing the given point relative to its
        /// <paramref name="center"/>.</returns>
        public static double EllipsoidalRadius(double[] center, double[] size, double[] p)
        {
            double r = 0.0;
            double sizeSum = 0.0;
            int D = center.GetLength(0);
            double[] q = new double[D];

            for (int i = 0; i < D; i++)
            {
                q[i] = p[i] - center[i];
                sizeSum += size[i];
            }

            if (sizeSum != 0.0)
            {
                double distance = 0.0;
                for (int i = 0; i < D; i++)
                {
                    distance += Square(q[i] / size[i]);
                }
                // This scale puts q on the ellipse whose semi-axes are half of size. Example:
                // center (0,0), size (4,2), p (2,0): the sum is 0.25, its root 0.5, the scale 1
                // and the radius 2, half the x size.
                distance = 1.0 / (2.0 * Math.Sqrt(distance));
                double scale = 0.0;
                for (int i = 0; i < D; i++)
                {
                    scale += Square(distance * q[i]);
                }
                r = Math.Sqrt(scale);
            }
            return r;
        }

        /// <summary>
        /// Calculates the unit radius of a spherical shape in n dimensions.
        /// </summary>
        /// <param name="size">The dimensions of the sphere.</param>
        /// <returns>The radius of a spherical shape in n dimensions
        /// with the same volume as a box of dimensions
        /// <paramref name="size"/>.</returns>
        public static double SphericalRadius(double[] size)
        {
            int D = size.GetLength(0);
            // cumulativeFactor becomes the volume of the unit ball in D dimensions: D = 1 gives 2,
            // D = 2 gives 2π/2 = π, and D = 3 gives 2 * 2π/3 = 4π/3. Even and odd D start from
            // different seeds.
            int initialFactor = (D % 2 == 0) ? 2 : 3;
            double cumulativeFactor = initialFactor - 1;
            const double TWO_PI = 2.0 * Math.PI;

            for (int i = initialFactor; i <= D; i += 2)
            {
                cumulativeFactor *= TWO_PI / i;
            }

            double prod = 1;
            for (int i = 0; i < D; i++)
            {
                prod *= size[i];
            }

            // This is the radius of the ball whose volume equals the box's. For size (2, 2), prod
            // is 4 and r = sqrt(4/π) ≈ 1.128.
            double r = Math.Pow(prod / cumulativeFactor, 1.0 / D);
            return r;
        }

        /// <summary>
        /// Calculates a Harel-Koren fast multiscale radius.
        /// </summary>
        /// <param name="size">The dimensions of the sphere.</param>
        /// <returns>The radius of a spherical shape in 2 dimensions
        /// approximating a rectangle of dimensions
        /// <paramref name="size"/>.</returns>
        public static double HarelKorenRadius(double[] size)
        {
            // Only the first two entries are read, so size needs at least two.
            double w = size[0];
            double h = size[1];
            double r = 0;

            // Sides within 1% of the larger one are treated as a square. For example, w 100 and h
            // 99.5 differ by 0.5 < 1 and give r ≈ 56.11.
            if (Math.Abs(w - h) <= 0.01 * Math.Max(w, h))
            {
                r = 0.56109985 * Math.Max(w, h);
            }
            else
            {
                double hyp = Math.Sqrt(w * w + h * h);
                double st = h / hyp;
                double ct = w / hyp;
                r = (w * Math.Log((1.0 + st) / (1.0 - st)) + h * Math.Log((1.0 + ct) / (1.0 - ct))) / (2.0 * Math.PI);
            }
            return r;
        }

        /// <summary>
        /// Calculates a Harel-Koren fast multiscale radius.
        /// </summary>
        /// <param name="c">The side length of the square to approximate.</param>
        /// <returns>The radius of a spherical shape in 2 dimensions
        /// approximating a rectangle.</returns>
        public static double HarelKorenRadius(double c)
        {
            // This uses the same factor as the near-square branch of the array overload, so both
            // overloads agree for squares.
            double r = 0.56109985 * c;
            return r;
        }

        /// <summary>
        /// Calculates the Euclidean distance between two points in
        /// N-dimensions.
        /// </summary>
        /// <param name="center1">The center of node 1.</param>
        /// <param name="size1">The size of node 1.</param>
        /// <param name="center2">The center of node 2.</param>
        /// <param name="size2">The size of node 2.</param>
        /// <returns>The Euclidean distance between the closest points on
        /// boundaries of nodes 1 and 2.</returns>
        public static double BoundarySeparation(double[] center1, double[] size1, double[] center2, double[] size2)
        {
            // Calculate the vector distance between the closest two points on the
            // surfaces of the given rectangles
            double distanceSquared = 0.0;
            int D = center1.GetLength(0);
            for (int i = 0; i < D; i++)
            {
                // Per axis, the gap between the two projected intervals counts only when they do
                // not overlap. Overlapping axes add 0, so intersecting boxes give 0. Example:
                // centers (0,0) and (10,0), sizes (2,2) and (4,4): the x gap is 8 - 1 = 7, y
                // overlaps, and the result is 7.
                double maxP1 = center1[i] + (size1[i] / 2.0);
                double minP2 = center2[i] - (size2[i] / 2.0);
                if (maxP1 < minP2)
                {
                    distanceSquared += Square(minP2 - maxP1);
                }
                else
                {
                    double minP1 = center1[i] - (size1[i] / 2.0);
                    double maxP2 = center2[i] + (size2[i] / 2.0);
                    if (minP1 > maxP2)
                    {
                        distanceSquared += Square(minP1 - maxP2);
                    }
                }
            }

            double distance = Math.Sqrt(distanceSquared);
            return distance;
        }
    }
}
