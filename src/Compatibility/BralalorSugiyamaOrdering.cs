/*
 * Orders the nodes within each layer of a hierarchy to reduce edge crossings. DoOrderAssignment
 * does nothing when every node is locked. Otherwise it alternates layer-by-layer sweeps of a
 * two-layer module, picked by ConstrainedTwoLayerHeuristic, with optional adjacent-swap
 * transposition passes. After each pass the crossing count is compared with the best seen so far,
 * the best positions are stored, and they are restored when a run of trials ends worse.
 */
using i2.NuGraph.Compatibility;

namespace i2.NuGraph.Layout.Compatibility
{
	public class BralalorSugiyamaOrdering
	{
		#region Objects

		private BralalorHierarchy mobjHierarchy;

		#endregion

		#region Members

		/// <summary>
		/// Pass budget shared by all trials; the inner loop advances the pass counter i, not the
		/// trial counter j.
		/// </summary>
		private int mlngMaxPasses;
		/// <summary>
		/// Number of passes in a row without improvement allowed before the best order is checked;
		/// any improvement resets the count to zero.
		/// </summary>
		private int mlngMaxTrials;
		private bool mblnConstrainedTwoLayerHeuristic;
		private bool mblnTransposeHeuristic;
		private int mlngMaxTranspositions;

		#endregion

		#region Constructor

		public BralalorSugiyamaOrdering(BralalorHierarchy Hierarchy)
		{
			mobjHierarchy = Hierarchy;

			//Members
			mlngMaxPasses = 16;
			mlngMaxTrials = 4;
			mblnConstrainedTwoLayerHeuristic = false;
			mblnTransposeHeuristic = true;
			mlngMaxTranspositions = 1024;
		}

		#endregion


		#region Properties

		public BralalorHierarchy Hierarchy
		{
			get { return mobjHierarchy; }
		}

		public bool ConstrainedTwoLayerHeuristic
		{
			get { return mblnConstrainedTwoLayerHeuristic; }
			set { mblnConstrainedTwoLayerHeuristic = value; }
		}

		/// <summary>
		/// Shares its field with ConstrainedTwoLayerHeuristic as its inverse, so setting either one
		/// selects one of the two modules.
		/// </summary>
		public bool WeightedMedianHeuristic
		{
			get { return !mblnConstrainedTwoLayerHeuristic; }
			set { mblnConstrainedTwoLayerHeuristic = !value; }
		}

		public bool TransposeHeuristic
		{
			get { return mblnTransposeHeuristic; }
			set { mblnTransposeHeuristic = value; }
		}

		#endregion

		#region Publics

		public void DoOrderAssignment()
		{
			if (this.LockedConfig()) return;
			this.DoCrossingReduction();
		}

		#endregion

		#region Privates

		private bool LockedConfig()
		{
			GmpGraph Graph = mobjHierarchy.GraphCopy.CopyGraph;

            // An empty graph counts as locked, so no reduction runs.
            bool blnIsLocked = true;
            foreach (GmpNode objNode in Graph.AllNodes)
            {
                if (!mobjHierarchy.GetNodeLock(objNode))
                {
                    blnIsLocked = false;
                    break;
                }
            }
            return blnIsLocked;
		}
		private void DoCrossingReduction()
		{
			int lngStartCount = mobjHierarchy.CrossCount();
			int lngCmin = lngStartCount;
			int lngC = lngStartCount;

			GmpNodeMap<int> objBestOrder = null;
			mobjHierarchy.StoreNodePos(ref objBestOrder);

			//Heuristiken ausführen
			IBralalorTwoLayerCrossMinModule objTwoLayerCrossMinModule = LoadTwoLayerCrossMinModule();
			int i = 0;
			while (i < mlngMaxPasses && lngCmin > 0)
			{
				// The pass index picks the directions: i % 2 == 0 sweeps nodes left to right, i %
				// 4 < 2 sweeps layers bottom to top, and i % 8 < 4 also swaps tied pairs; pass 6,
				// for example, runs left to right and top to bottom with no tie swaps.
				for (int j = 0; i < mlngMaxPasses && j < mlngMaxTrials && lngCmin > 0; ++i)
				{
					bool blnLeftToRight = (i % 2 == 0);

					//Schritt 2
					bool blnBottomToTop = (i % 4 < 2);
					DoTwoLayerCrossMin(blnBottomToTop, objTwoLayerCrossMinModule);

					//Schritt 3
					if (mblnTransposeHeuristic)
					{
						bool blnImproved = true;		//backtrack
						// Transposition repeats while a sweep still improves, for at most
						// mlngMaxTranspositions sweeps.
						for (int a = 0; blnImproved && a < mlngMaxTranspositions; a++) blnImproved = DoTransposeHeuristic(blnBottomToTop, blnLeftToRight, (i % 8 < 4));
					}

					lngC = mobjHierarchy.CrossCount();	//this could be a significant performance drain !!
					if (lngC < lngCmin)
					{
						mobjHierarchy.StoreNodePos(ref objBestOrder);
						lngCmin = lngC;
						j = 0;
					}
					else ++j;
				}

				// The current order is worse than the stored best, so it is rolled back before the
				// next run of trials.
				if (lngC > lngCmin)
				{
					mobjHierarchy.RestoreNodePos(objBestOrder);
					lngC = lngCmin;
				}
			}
		}

		private IBralalorTwoLayerCrossMinModule LoadTwoLayerCrossMinModule()
		{
			IBralalorTwoLayerCrossMinModule objBralalorTwoLayerCrossMinModule = null;
			if (mblnConstrainedTwoLayerHeuristic) objBralalorTwoLayerCrossMinModule = new BralalorConstrainedCrossingReduction(mobjHierarchy);
			else objBralalorTwoLayerCrossMinModule = new BralalorWeightedMedianHeuristic(mobjHierarchy);
			return objBralalorTwoLayerCrossMinModule;
		}

		private void DoTwoLayerCrossMin(bool blnBottomToTop, IBralalorTwoLayerCrossMinModule objTwoLayerCrossMinModule)
		{
			// Bottom to top visits layers 2 through MaxRank as Downward; otherwise MaxRank-1 down
			// to 1 as Upward, so the layer a sweep starts from is never passed to the module.
			int lngFrom = 2;
			int lngTo = mobjHierarchy.MaxRank;
			int lngStep = 1;

			BralalorHierarchyDirection Direction = BralalorHierarchyDirection.Downward;
			if (!blnBottomToTop)
			{
				lngFrom = mobjHierarchy.MaxRank - 1;
				lngTo = 1;
				lngStep = -1;
				Direction = BralalorHierarchyDirection.Upward;
			}

			// Multiplying by the step lets one test serve both directions: with step -1 and lngTo
			// 1, l = 0 gives 1 > 0 and stops the loop.
			for (int l = lngFrom; (double)lngStep * (l - lngTo) <= 0; l += lngStep)
			{
				BralalorLayer objLayer = mobjHierarchy.Layer(l);
				objTwoLayerCrossMinModule.DoCommand(objLayer, Direction);
			}

			return;
		}

		private bool DoTransposeHeuristic(bool blnBottomToTop, bool blnLeftToRight, bool blnEqualPass)
		{
			int lngFromRank = 1;
			int lngToRank = mobjHierarchy.MaxRank;
			int lngRankStep = 1;
			if (!blnBottomToTop)
			{
				lngFromRank = mobjHierarchy.MaxRank;
				lngToRank = 1;
				lngRankStep = -1;
			}

			bool blnImproved = false;
			for (int k = lngFromRank; (double)lngRankStep * (k - lngToRank) <= 0; k += lngRankStep)
			{
				BralalorLayer objLayer = mobjHierarchy.Layer(k);
				// Each position m is paired with m + 1, so m runs from 1 to Length - 1.
				int lngNodeFrom = 1;
				int lngNodeTo = objLayer.Length - 1;
				int lngNodeStep = 1;
				if (!blnLeftToRight)
				{
					lngNodeFrom = objLayer.Length - 1;
					lngNodeTo = 1;
					lngNodeStep = -1;
				}
				for (int m = lngNodeFrom; (double)lngNodeStep * (m - lngNodeTo) <= 0; m += lngNodeStep)
				{
					int lngIndex1 = m;
					GmpNode objNode1 = objLayer.Node(lngIndex1);
					bool blnLocked1 = mobjHierarchy.GetNodeLock(objNode1);
					int lngIndex2 = m+1;
					GmpNode objNode2 = objLayer.Node(lngIndex2);
					bool blnLocked2 = mobjHierarchy.GetNodeLock(objNode2);
					// A pair is skipped only when both of its nodes are locked.
					if (blnLocked1 && blnLocked2) continue;
					int lngDelta = mobjHierarchy.CrossDelta3(objLayer, lngIndex1);
					// A negative CrossDelta3 result swaps the pair and counts as an improvement; a
					// tie swap on an equal pass changes the order without counting, so it cannot
					// extend the repeat loop.
					if (lngDelta < 0)
					{
						objLayer.SwapNodes(lngIndex1, lngIndex2);
						blnImproved = true;
					}
					else if (lngDelta == 0 && blnEqualPass) objLayer.SwapNodes(lngIndex1, lngIndex2);
				}
			}

			return blnImproved;
		}
	
		#endregion
	}
}
