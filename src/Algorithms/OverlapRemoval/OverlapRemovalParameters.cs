/*
 * Holds the vertical and horizontal gaps for overlap removal as two plain read-write values, each
 * 10 by default; the second constructor copies both values from another instance.
 */
namespace i2.NuGraph.Layout.Algorithms.OverlapRemoval
{
    public class OverlapRemovalParameters : IOverlapRemovalParameters
    {
        private double verticalGap;
        private double horizontalGap;

        public OverlapRemovalParameters()
        {
            verticalGap = 10d;
            horizontalGap = 10d;
        }

        /// <summary>
        /// A null settings argument throws as soon as VerticalGap is read, before either field is
        /// set.
        /// </summary>
        public OverlapRemovalParameters(OverlapRemovalParameters settings)
        {
            verticalGap = settings.VerticalGap;
            horizontalGap = settings.HorizontalGap;
        }

        public double VerticalGap
        {
            get { return verticalGap; }
            set { verticalGap = value; }
        }

        public double HorizontalGap
        {
            get { return horizontalGap; }
            set { horizontalGap = value; }
        }
    }
}
