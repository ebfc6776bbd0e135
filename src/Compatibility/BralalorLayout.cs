/*
 * Fixes the generic Layout to Gmp nodes and edges, giving the Gmp-based layout code one concrete
 * type.
 */
namespace i2.NuGraph.Layout.Compatibility
{
  using i2.NuGraph.Compatibility;

  public class BralalorLayout : Layout<GmpNode, GmpEdge>
  {
    public BralalorLayout()
      : base() { }

    public BralalorLayout(System.Collections.Generic.IEnumerable<GmpNode> nodes, System.Collections.Generic.IEnumerable<GmpEdge> edges)
      : base(nodes, edges) { }
  }
}
