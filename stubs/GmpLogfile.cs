// Replacement for the missing graph library, written from its callers: the Gmp debug log.
using System.Diagnostics;

namespace i2.NuGraph.Compatibility {
	/// <summary>
	/// A debug log written to System.Diagnostics.Trace; calls compile only where USING_LOG is defined.
	/// </summary>
	public static class GmpLogfile {
		/// <summary>Write text.</summary>
		[Conditional("USING_LOG")]
		public static void Write(string text) {
			Trace.Write(text);
		}

		/// <summary>End the line.</summary>
		[Conditional("USING_LOG")]
		public static void WriteLine() {
			Trace.WriteLine("");
		}

		/// <summary>Write text and end the line.</summary>
		[Conditional("USING_LOG")]
		public static void WriteLine(string text) {
			Trace.WriteLine(text);
		}

		/// <summary>Write a line per node (its ID) and per visible edge (source ID -> target ID).</summary>
		[Conditional("USING_LOG")]
		public static void DumpGraph(GmpGraph graph) {
			foreach ( GmpNode node in graph.AllNodes )
				Trace.WriteLine("node " + node.ID);
			foreach ( GmpEdge edge in graph.AllEdges )
				Trace.WriteLine("edge " + edge.Source.ID + " -> " + edge.Target.ID);
		}
	}
}
