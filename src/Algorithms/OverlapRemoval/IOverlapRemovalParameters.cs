namespace i2.NuGraph.Layout.Algorithms.OverlapRemoval
{
    /// <summary>
    /// Defines parameters that control the execution of overlap removal algorithms.
    /// </summary>
    public interface IOverlapRemovalParameters
    {
        /// <summary>
        /// Gets the value of the y-axis gap inserted between overlaps when resolving them.
        /// </summary>
        /// <value>The y-axis gap.</value>
        double VerticalGap { get; }
        /// <summary>
        /// Gets the value of the x-axis gap inserted between overlaps when resolving them.
        /// </summary>
        /// <value>The x-axis gap.</value>
        double HorizontalGap { get; }
    }
}
