using System.Windows;
using System.Windows.Interop;

using i2.NuGraph.Layout.Algorithms;

namespace i2.NuGraph.Layout.Compatibility
{
    internal interface IBralalorTwoLayerCrossMinModule
    {
        BralalorHierarchy Hierarchy { get; }
        /// <summary>
        /// FreeLayer is the layer being reordered, and FixedDir is the side of the neighbouring
        /// layer held fixed.
        /// </summary>
        void DoCommand(BralalorLayer FreeLayer, BralalorHierarchyDirection FixedDir);
    }

    /// <summary>
    /// Specifies the angle labels.
    /// </summary>
    public enum BralalorAngleLabel
    {
        Small,
        Flat,
        Large
    }

    /// <summary>
    /// Specifies the direction of hierarchical layout.
    /// </summary>
    public enum BralalorHierarchyDirection
    {
        /// <summary>
        /// The values are signed -1 and +1, so a direction can be used as a step or multiplier
        /// along the layer order.
        /// </summary>
        Downward = -1,
        Upward = 1
    }

    /// <summary>
    /// Specifies the orientation of a hierarchical layout.
    /// </summary>
    /// <remarks>
    /// This enumeration indicates the preferred layout orientation.
    /// </remarks>
    public enum BralalorHierarchyOrientation
    {
        LeftToRight,
        TopToBottom,
        RightToLeft,
        BottomToTop
    }

    /// <summary>
    /// Specifies the layer justification.
    /// </summary>
    public enum BralalorLayerJustification
    {
        Top,
        Middle,
        Bottom
    }
}
