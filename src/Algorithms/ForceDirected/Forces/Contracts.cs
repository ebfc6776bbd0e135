using System;
using System.Windows;

namespace i2.NuGraph.Layout.Algorithms.ForceDirected.Forces
{
    /// <summary>
    /// Action for a specific cell.
    /// </summary>
    /// <param name="item">The object used to force the action.</param>
    /// <param name="cell">The targeted cell of the quad.</param>
    public delegate void ItemCellAction(ForceItem item, NBodyForce.Cell cell);
    /// <summary>
    /// Action for a specific quad node.
    /// </summary>
    /// <param name="item">The object used to force the action.</param>
    /// <param name="cell">The targeted node of the quad tree.</param>
    public delegate void ItemQTNodeAction(ForceItem item, NBodyForce2D.QuadTreeNode cell);
}
