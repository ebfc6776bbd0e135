// Replacement for the missing graph library, written from its callers: the Gmp node and edge lists.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using i2.NuGraph.Concepts.Collections;

namespace i2.NuGraph.Compatibility {
	/// <summary>
	/// An ordered list addressed by its items: each item is in it at most once, and finding,
	/// inserting next to and removing an item take constant time.
	/// </summary>
	public abstract class GmpList<T> : ICursor<T> where T : class {
		private readonly LinkedList<T> mItems = new LinkedList<T>();
		private readonly Dictionary<T,LinkedListNode<T>> mPositions = new Dictionary<T,LinkedListNode<T>>();

		/// <summary>An empty list.</summary>
		protected GmpList() {
		}

		/// <summary>A list holding items, in their order.</summary>
		protected GmpList(IEnumerable<T> items) {
			foreach ( T item in items )
				AddLast(item);
		}

		/// <summary>The number of items.</summary>
		public int Count { get { return mItems.Count; } }

		/// <summary>The first item, or null when the list is empty.</summary>
		public T First { get { return mItems.First == null ? null : mItems.First.Value; } }

		/// <summary>The last item, or null when the list is empty.</summary>
		public T Last { get { return mItems.Last == null ? null : mItems.Last.Value; } }

		/// <summary>True when item is in the list.</summary>
		public bool Contains(T item) {
			return mPositions.ContainsKey(item);
		}

		/// <summary>The item after item, or null after the last; item must be in the list.</summary>
		public T Succ(T item) {
			LinkedListNode<T> next = mPositions[item].Next;
			return next == null ? null : next.Value;
		}

		/// <summary>The item after item, the first after the last.</summary>
		public T CyclicSucc(T item) {
			LinkedListNode<T> next = mPositions[item].Next ?? mItems.First;
			return next.Value;
		}

		/// <summary>The item before item, the last before the first.</summary>
		public T CyclicPred(T item) {
			LinkedListNode<T> previous = mPositions[item].Previous ?? mItems.Last;
			return previous.Value;
		}

		/// <summary>Insert item at the front; an item already in the list is refused.</summary>
		public void AddFirst(T item) {
			mPositions.Add(item,mItems.AddFirst(item));
		}

		/// <summary>Insert item at the end; an item already in the list is refused.</summary>
		public void AddLast(T item) {
			mPositions.Add(item,mItems.AddLast(item));
		}

		/// <summary>Insert item right before anchor, which is in the list.</summary>
		public void AddBefore(T item,T anchor) {
			mPositions.Add(item,mItems.AddBefore(mPositions[anchor],item));
		}

		/// <summary>Insert item right after anchor, which is in the list.</summary>
		public void AddAfter(T item,T anchor) {
			mPositions.Add(item,mItems.AddAfter(mPositions[anchor],item));
		}

		/// <summary>Remove item if it is in the list.</summary>
		public void Remove(T item) {
			LinkedListNode<T> position;
			if ( mPositions.TryGetValue(item,out position) ) {
				mItems.Remove(position);
				mPositions.Remove(item);
			}
		}

		/// <summary>Remove every item.</summary>
		public void Clear() {
			mItems.Clear();
			mPositions.Clear();
		}

		/// <summary>Reverse the order of the items.</summary>
		public void Reverse() {
			Refill(mItems.Reverse().ToList());
		}

		/// <summary>Append the items of other, in their order.</summary>
		public void ConcLast(GmpList<T> other) {
			foreach ( T item in other )
				AddLast(item);
		}

		/// <summary>Put the items in ascending order of comparer, keeping the order of equal ones.</summary>
		internal void Sort(IComparer<T> comparer) {
			Refill(mItems.OrderBy(item => item,comparer).ToList());
		}

		private void Refill(List<T> items) {
			Clear();
			foreach ( T item in items )
				AddLast(item);
		}

		/// <summary>The items in list order.</summary>
		public IEnumerator<T> GetEnumerator() {
			return mItems.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}
	}

	/// <summary>
	/// An ordered list of edges; the same edge may be in any number of lists.
	/// </summary>
	public class GmpEdgeList : GmpList<GmpEdge> {
		/// <summary>An empty list.</summary>
		public GmpEdgeList() {
		}

		/// <summary>A list holding edges, in their order.</summary>
		public GmpEdgeList(IEnumerable<GmpEdge> edges) : base(edges) {
		}
	}

	/// <summary>
	/// An ordered list of nodes; the same node may be in any number of lists.
	/// </summary>
	public class GmpNodeList : GmpList<GmpNode> {
		/// <summary>An empty list.</summary>
		public GmpNodeList() {
		}
	}
}
