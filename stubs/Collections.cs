// Replacement for the missing graph library, written from its callers: collections.
using System.Collections.Generic;

namespace i2.NuGraph.Concepts.Collections {
	/// <summary>
	/// An ordered list that can be walked cyclically from any of its items.
	/// </summary>
	public interface ICursor<T> : IEnumerable<T> {
		/// <summary>The number of items.</summary>
		int Count { get; }
		/// <summary>The first item.</summary>
		T First { get; }
		/// <summary>The item after item, the first after the last.</summary>
		T CyclicSucc(T item);
		/// <summary>The item before item, the last before the first.</summary>
		T CyclicPred(T item);
	}
}

namespace i2.NuGraph.Collections {
	/// <summary>
	/// Compares keys by the values a dictionary holds for them.
	/// </summary>
	public class DictionaryComparer<TKey,TValue> : IComparer<TKey> {
		private readonly IDictionary<TKey,TValue> mValues;

		/// <summary>Compare keys by their values in values.</summary>
		public DictionaryComparer(IDictionary<TKey,TValue> values) {
			mValues = values;
		}

		/// <summary>The order of the two keys' values, ascending.</summary>
		public int Compare(TKey x,TKey y) {
			return Comparer<TValue>.Default.Compare(mValues[x],mValues[y]);
		}
	}

	/// <summary>
	/// Disjoint blocks of elements (union-find); each element starts in a block of its own.
	/// </summary>
	public class Partition<T> {
		private readonly Dictionary<T,T> mParent = new Dictionary<T,T>();

		/// <summary>Put each element in a block of its own.</summary>
		public Partition(IEnumerable<T> elements) {
			foreach ( T element in elements )
				mParent[element] = element;
		}

		/// <summary>The representative of the block holding element.</summary>
		public T FindCanonical(T element) {
			T root = element;
			while ( !EqualityComparer<T>.Default.Equals(mParent[root],root) )
				root = mParent[root];
			while ( !EqualityComparer<T>.Default.Equals(element,root) ) {
				T next = mParent[element];
				mParent[element] = root;
				element = next;
			}
			return root;
		}

		/// <summary>Merge the blocks of two representatives.</summary>
		public void UnionBlocks(T canonical1,T canonical2) {
			mParent[canonical2] = canonical1;
		}
	}
}
