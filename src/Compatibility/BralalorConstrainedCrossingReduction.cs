/*
 * Reorders the nodes of one layer in a layered hierarchy by the barycentre of their neighbours in
 * an adjacent fixed layer, and honours node locks from the hierarchy. DoCommand builds one
 * NodeRecord per node, holding a barycentre, a degree, the original position, a lock flag and a
 * linked list containing the node. If any node is locked, it gives locked nodes without edges
 * interpolated barycentres and merges locked records that are out of order. It then sorts the
 * records and writes the new order back to the layer. Records, the sequence buffer and list nodes
 * are reused across calls.
 */
using System;
using System.Collections.Generic;

using i2.NuGraph.Compatibility;

namespace i2.NuGraph.Layout.Compatibility
{
	internal class BralalorConstrainedCrossingReduction : IBralalorTwoLayerCrossMinModule
	{
		private BralalorHierarchy mHierarchy;
		private NodeRecord[] mNodeRecordArray;
		private GmpNode[] mNodeSequence;
		/// <summary>
		/// Spare LinkedListNode objects that move between the pool and the records, so building
		/// records does not allocate a list node for every node on every call.
		/// </summary>
		private LinkedList<GmpNode> mListItemPool;

		#region Node List Item Pool

		private LinkedListNode<GmpNode> GetListItemFromPool(GmpNode v)
		{
			// When the pool is empty, adding v creates a fresh list node, so the lines below
			// always find a First to take.
			if(mListItemPool.Count == 0)
			{
				mListItemPool.AddFirst(v);
			}

			var listItem = mListItemPool.First;
			listItem.Value = v;
			// A LinkedListNode can belong to only one list, so it must leave the pool before a
			// record adds it.
			mListItemPool.RemoveFirst();

			return listItem;
		}

		private void ReturnListItemToPool(LinkedListNode<GmpNode> item)
		{
			item.Value = null;
			mListItemPool.AddFirst(item);
		}

		#endregion

		#region Public Members

		public BralalorHierarchy Hierarchy
		{
			get
			{
				return mHierarchy;
			}
		}

		public BralalorConstrainedCrossingReduction(BralalorHierarchy Hierarchy)
		{
			mHierarchy = Hierarchy;
			mListItemPool = new LinkedList<GmpNode>();
			// Records and the sequence buffer are sized by MaxLayerNodes; a layer longer than that
			// would index past their ends.
			mNodeRecordArray = new NodeRecord[mHierarchy.MaxLayerNodes];

			for(int i = 0;i < mHierarchy.MaxLayerNodes;++i)
			{
				mNodeRecordArray[i] = new NodeRecord();
			}

			mNodeSequence = new GmpNode[mHierarchy.MaxLayerNodes];
		}

		public void DoCommand(BralalorLayer freeLayer,BralalorHierarchyDirection fixedDir)
		{
			int lngSortableCount;
			int lngNonSortableCount;

			// Afterwards sortableCount plus nonSortableCount equals freeLayer.Length.
			bool blnAnyLocked = BuildNodeRecords(freeLayer,fixedDir,out lngSortableCount,out lngNonSortableCount);

			if(blnAnyLocked)
			{
				ProcessConstraints(freeLayer,ref lngSortableCount,ref lngNonSortableCount);
			}

			// Sorts only this layer's records. Records with barycentre -1 come first, which makes
			// them exactly the first nonSortableCount entries. Merged records hold +infinity, so
			// they fall after the sortable range.
			Array.Sort(mNodeRecordArray,0,freeLayer.Length);
			GeneratePositions(freeLayer,lngSortableCount,lngNonSortableCount);
		}

		#endregion

		#region Private Members

		private bool BuildNodeRecords(BralalorLayer freeLayer,BralalorHierarchyDirection fixedDir,out int sortableCount,out int nonSortableCount)
		{
			var fixedLayer = freeLayer.AdjLayer(fixedDir);
			sortableCount = 0;
			nonSortableCount = 0;
			bool blnAnyLocked = false;

			for(int i = 0;i < freeLayer.Length;++i)
			{
				// Layer accessors are 1-based (Node(i+1), NodePos-1) while records are 0-based.
				GmpNode v = freeLayer.Node(i+1);
				var adjEdges = freeLayer.AdjEdges(v,fixedDir);

				int lngDegree = 0;
				double dblPositionSum = 0.0;

				foreach(var e in adjEdges)
				{
					++lngDegree;
					GmpNode w = e.Opposite(v);
					int lngOppositePosition = fixedLayer.NodePos(w) - 1;
					dblPositionSum += lngOppositePosition;
				}

				double dblBarycentre;
        
				if(lngDegree == 0) 
				{
					++nonSortableCount;
					// -1 sorts ahead of every real barycentre, and real barycentres are at least 0
					// because positions are 0-based.
					dblBarycentre = -1.0;
				}
				else
				{
					++sortableCount;
					// For example, neighbours at 0-based positions 1 and 4 give 5/2 = 2.5.
					dblBarycentre = dblPositionSum/lngDegree;
				}

				var objRecord = mNodeRecordArray[i];
				var listItem = GetListItemFromPool(v);
				// At this point the record's list holds just v; GeneratePositions empties every
				// record it reads on the previous call.
				objRecord.AddFirst(listItem);
				objRecord.Barycentre = dblBarycentre;
				objRecord.Degree = lngDegree;
				objRecord.Position = i;

				bool blnLocked = mHierarchy.GetNodeLock(v);
				objRecord.Locked = blnLocked;
				blnAnyLocked |= blnLocked;
			}
			
			return blnAnyLocked;
		}
		
		private void ProcessConstraints(BralalorLayer freeLayer,ref int sortableCount,ref int nonSortableCount)
		{
			// lngPrevious and lngNext bracket the current index with the nearest locked records
			// that have edges; -1 marks that no such record exists on that side.
			int lngPrevious = -1;
			int lngNext = FindNextNonSlackLockedNode(lngPrevious,freeLayer);
          
			// When no locked record has edges there is nothing to interpolate from, and
			// CheckConstraints is skipped as well.
			if(lngNext == -1)
			{
				return;
			}

			for(int i = 0;i < freeLayer.Length;++i)
			{
				var objRecord = mNodeRecordArray[i];

				if(objRecord.Locked && objRecord.Degree == 0)
				{
					// A locked node without edges takes a barycentre from its locked neighbours
					// and moves into the sortable group.
					objRecord.Barycentre = InterpolateBarycentre(i,lngPrevious,lngNext);
					--nonSortableCount;
					++sortableCount;
				}

				// Once the scan reaches lngNext, that record becomes the left bracket for the
				// indices after it.
				if(i == lngNext)
				{
					lngPrevious = lngNext;
					lngNext	= FindNextNonSlackLockedNode(lngPrevious,freeLayer);
				}
			}

			CheckConstraints(freeLayer,ref sortableCount);
		}
  
		/// <summary>
		/// Walks the locked records in layer order and keeps an anchor. When a later locked
		/// record's barycentre is not above the anchor's, its nodes are appended to the anchor so
		/// the sort cannot swap the two. Otherwise the later record becomes the new anchor.
		/// </summary>
		private void CheckConstraints(BralalorLayer freeLayer,ref int sortableCount)
		{
			int i = FindNextLockedNode(-1,freeLayer);
          
			if(i == -1)
			{
				return;
			}

			var objRecord1 = mNodeRecordArray[i];

			for(int j = FindNextLockedNode(i,freeLayer);j != -1;j = FindNextLockedNode(j,freeLayer))
			{
				var objRecord2 = mNodeRecordArray[j];
              
				if(objRecord1.Barycentre >= objRecord2.Barycentre)
				{
					double dblBarycentre1 = objRecord1.Barycentre;
					int lngDegree1 = objRecord1.Degree;
					double dblBarycentre2 = objRecord2.Barycentre;
					int lngDegree2 = objRecord2.Degree;
					// Degree-weighted mean, for example 2 at 1.0 and 1 at 4.0 gives 2.0 with
					// degree 3. Two records without edges keep the first barycentre.
					if(lngDegree1+lngDegree2 > 0)
						objRecord1.Barycentre = (lngDegree1*dblBarycentre1+lngDegree2*dblBarycentre2)/(lngDegree1+lngDegree2);
					objRecord1.Degree = lngDegree1+lngDegree2;
					// Infinity pushes the emptied record past the sortable range, which is why
					// sortableCount is reduced.
					objRecord2.Barycentre = double.PositiveInfinity;
					objRecord2.Degree = 0;

					while(objRecord2.NodeCount > 0)
					{
						var listItem = objRecord2.PopFirst();
						objRecord1.AddLast(listItem);
					}
                  
					--sortableCount;
				}

				else
				{
					i = j;
					objRecord1 = mNodeRecordArray[i];
				}
			}
		}

		/// <summary>
		/// Returns the first index after k1 whose record is locked and has edges, or -1.
		/// </summary>
		private int FindNextNonSlackLockedNode(int k1,BralalorLayer freeLayer)
		{
			for(int i = k1+1;i < freeLayer.Length;++i)
			{
				var objRecord = mNodeRecordArray[i];
              
				if(objRecord.Locked && objRecord.Degree != 0)
				{
					return i;
				}
			}
          
			return -1;
		}

		private int FindNextLockedNode(int k1,BralalorLayer freeLayer)
		{
			for(int i = k1+1;i < freeLayer.Length;++i)
			{
				if(mNodeRecordArray[i].Locked)
				{
					return i;
				}
			}
          
			return -1;
		}

		/// <summary>
		/// Interpolates linearly by original position; at either end the single neighbour's
		/// barycentre is copied. For example, positions 1 (b 2.0) and 5 (b 6.0) with k at 3 give
		/// (2*2.0+2*6.0)/4 = 4.0.
		/// </summary>
		private double InterpolateBarycentre(int k,int k1,int k2)
		{
			if(k1 < 0)
			{
				return mNodeRecordArray[k2].Barycentre;
			}

			if(k2 < 0)
			{
				return mNodeRecordArray[k1].Barycentre;
			}

			var objRecord1 = mNodeRecordArray[k1];
			double x1 = objRecord1.Position;
			double b1 = objRecord1.Barycentre;
			var objRecord2 = mNodeRecordArray[k2];
			double x2 = objRecord2.Position;
			double b2 = objRecord2.Barycentre;
			double x = mNodeRecordArray[k].Position;
			double b = ((x2-x)*b1 + (x-x1)*b2)/(x2-x1);
			return b;
		}

		private void GeneratePositions(BralalorLayer freeLayer,int sortableCount,int nonSortableCount)
		{

			for(int i = 0;i < freeLayer.Length;++i)
			{
				mNodeSequence[i] = null;
			}

			// Unsortable records each hold one node and return it to its original slot.
			for(int i = 0;i < nonSortableCount;++i)
			{
				var objRecord = mNodeRecordArray[i];
				int lngPosition = objRecord.Position;
				var listItem = objRecord.PopFirst();
				GmpNode v = listItem.Value;
				mNodeSequence[lngPosition] = v;
				ReturnListItemToPool(listItem);
			}

			int j = 0;

			// Sortable records, in sorted order, fill the empty slots from left to right; a merged
			// record fills several consecutive slots.
			for(int i = nonSortableCount;i < nonSortableCount+sortableCount;++i)
			{
				var objRecord = mNodeRecordArray[i];
              
				while(objRecord.NodeCount > 0)
				{
					while(mNodeSequence[j] != null)
					{
						++j;
					}

					var listItem = objRecord.PopFirst();
					GmpNode v = listItem.Value;
					mNodeSequence[j++] = v;
					ReturnListItemToPool(listItem);
				}
			}

			freeLayer.SetNodePos(mNodeSequence);
		}

		#endregion

		#region Nested Type: NodeRecord

		/// <summary>
		/// Orders by barycentre and breaks ties by original position, so nodes with equal
		/// barycentres keep their previous order.
		/// </summary>
		private class NodeRecord : IComparable<NodeRecord>
		{
			#region Private Members

			private LinkedList<GmpNode> mNodeList;

			public int NodeCount
			{
				get
				{
					return mNodeList.Count;
				}
			}

			public void AddFirst(LinkedListNode<GmpNode> listItem)
			{
				mNodeList.AddFirst(listItem);
			}

			public void AddLast(LinkedListNode<GmpNode> listItem)
			{
				mNodeList.AddLast(listItem);
			}

			public LinkedListNode<GmpNode> PopFirst()
			{
				var listItem = mNodeList.First;
				mNodeList.RemoveFirst();
				return listItem;
			}

			#endregion

			#region Public Members

			public double Barycentre;
			public int Degree;
			public int Position;
			public bool Locked;

			public NodeRecord()
			{
				mNodeList = new LinkedList<GmpNode>();
				Degree = 0;
				Barycentre = 0;
				Position = 0;
				Locked = false;
			}

			public int CompareTo(NodeRecord other)
			{
				int lngResult = Barycentre.CompareTo(other.Barycentre);

				if(lngResult == 0)
				{
					lngResult = Position.CompareTo(other.Position);
				}

				return lngResult;
			}

			#endregion
		}

		#endregion
	}
}
