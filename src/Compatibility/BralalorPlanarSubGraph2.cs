/*
 * Finds edges whose removal leaves a planar graph. Each undirected edge is a pair of directed
 * edges linked as reversals, and the removed list holds both edges of each pair next to each
 * other. If MPlanarHT.PlanarHT2 accepts the graph, nothing is removed. Otherwise
 * FindPlanarSubBlock numbers the nodes and one direction of each edge, runs PlanarSubGraphEngine,
 * and takes its pale edges as removed. ReConnectBlock then restores removed pairs that join
 * otherwise separate parts of the kept graph; with Embed, edges are reordered to the engine's
 * embedding and restored pairs are placed into faces.
 */
using System;
using System.Diagnostics;

using i2.NuGraph.Algorithms.Utilities.PlanarSubGraph;
using i2.NuGraph.Collections;
using i2.NuGraph.Compatibility;

namespace i2.NuGraph.Layout.Compatibility
{
	public class BralalorPlanarSubGraph2
	{
		private GmpGraph mobjGraph;
		private GmpEdgeList mobjNonPlanarEdges;
		/// <summary>
		/// A negative value lets FindPlanarSubBlock choose by node count.
		/// </summary>
		private double mdblAlpha;
		private int mlngMaxIter;
		private int mlngRandomSeed;
		private double mdblMaxRunTime;
		private double mdblRunTime;
		private bool mblnEmbed;


		public BralalorPlanarSubGraph2()
		{
			mobjGraph = null;
			mobjNonPlanarEdges = null;
			mdblAlpha = 0.0;
			mlngMaxIter = 64;
			mlngRandomSeed = 0;
			mdblMaxRunTime = 60.0;
			mdblRunTime = 0;
			mblnEmbed = false;
		}

		public GmpGraph Graph
		{
			get
			{
				return mobjGraph;
			}
		}

		public GmpEdgeList NonPlanarEdges
		{
			get
			{
				return mobjNonPlanarEdges;
			}
		}

		public double Alpha
		{
			get
			{
				return mdblAlpha;
			}
			set
			{
				mdblAlpha = value;
			}
		}

		public int MaxIter
		{
			get
			{
				return mlngMaxIter;
			}
			set
			{
				mlngMaxIter = value;
			}
		}

		public int RandomSeed
		{
			get
			{
				return mlngRandomSeed;
			}
			set
			{
				mlngRandomSeed = value;
			}
		}

		public double MaxRunTime
		{
			get
			{
				return mdblMaxRunTime;
			}
			set
			{
				mdblMaxRunTime = value;
			}
		}

		public double RunTime
		{
			get
			{
				return mdblRunTime;
			}
		}

		public bool Embed
		{
			get
			{
				return mblnEmbed;
			}
			set
			{
				mblnEmbed = value;
			}
		}

		public GmpEdgeList DoPlanarSubGraph(GmpGraph Graph)
		{
			mobjGraph = Graph;
			mobjNonPlanarEdges = new GmpEdgeList();

			if(MPlanarHT.PlanarHT2(mobjGraph,mblnEmbed))
			{
				// The engine did not run, so no run time is recorded.
				mdblRunTime = 0.0;

				return mobjNonPlanarEdges;
			}

			FindPlanarSubBlock();

			ReConnectBlock();

			return mobjNonPlanarEdges;
		}

		private void FindPlanarSubBlock()
		{
			int lngRandomSeed = mlngRandomSeed;

			// A negative seed draws a random seed from 1 to int.MaxValue, zero uses a fixed seed
			// so runs repeat, and a positive seed is used as given.
			if(mlngRandomSeed < 0)
			{
				Random objRandom = new Random();

				lngRandomSeed = objRandom.Next(int.MaxValue) + 1;
			}

			else if(mlngRandomSeed == 0)
			{
				lngRandomSeed = 270001;
			}

			// Halved because AllEdges lists both directions of each edge.
			int lngEdgeCount = mobjGraph.AllEdges.Count/2;
			var objPSG = new PlanarSubGraphEngine();

			objPSG.Initialise(mobjGraph.NodeCount,lngEdgeCount);

			if(mdblAlpha < 0.0)
			{
				// For example, 20 nodes give 0.5 and 30 or more give 0.1.
				objPSG.Alpha = mobjGraph.NodeCount < 30 ? 0.5 : 0.1;
			}

			else
			{
				objPSG.Alpha = mdblAlpha;
			}

			objPSG.Embed = mblnEmbed;
			objPSG.MaxIter = mlngMaxIter;
			objPSG.Seed = lngRandomSeed;
			objPSG.MaxRunTime = mdblMaxRunTime;

			var objNodeIndex = new GmpNodeMap<int>();
			int i = 0;

			foreach(GmpNode objNode in mobjGraph.AllNodes)
			{
				++i;
				objNodeIndex[objNode] = i;
			}

			int e = 0;
			// The engine numbers edges and nodes from 1, so slot 0 stays unused.
			var objEdgePair = new GmpEdge[lngEdgeCount+1];

			foreach(GmpEdge objEdge in mobjGraph.AllEdges)
			{
				// Only the direction with the lower Index is passed to the engine, so each pair is
				// sent once.
				if(objEdge.Index < objEdge.Reversal.Index)
				{
					++e;
					int lngNode1 = objNodeIndex[objEdge.Source];
					int lngNode2 = objNodeIndex[objEdge.Target];
					objPSG.SetEdge(e,lngNode1,lngNode2);
					objEdgePair[e] = objEdge;
				}
			}

			objPSG.Run();

			mdblRunTime = objPSG.RunTime;

			for(int j = 1; j <= objPSG.PaleCount; ++j)
			{
				int lngPale = objPSG.PaleEdges[j];
				GmpEdge objEdge = objEdgePair[lngPale];
				mobjNonPlanarEdges.AddLast(objEdge);
				// Both directions are added one after the other; ReConnectBlock walks the list in
				// such pairs.
				mobjNonPlanarEdges.AddLast(objEdge.Reversal);
			}

			// Gives each node's edges increasing numbers in the engine's adjacency order,
			// orienting each edge so its Source is that node, and then sorts the graph's edges by
			// those numbers.
			if(mblnEmbed)
			{
				int lngIndex = 0;
				var objEdgeIndex = new GmpEdgeMap<int>();

				foreach(GmpNode objNode in mobjGraph.AllNodes)
				{
					int lngNodeIndex = objNodeIndex[objNode];

					for(int j = 1; j <= objPSG.NodeDegrees[lngNodeIndex]; ++j)
					{
						int lngEdgeIndex = objPSG.GetAdjEdge(lngNodeIndex,j);
						GmpEdge objEdge = objEdgePair[lngEdgeIndex];

						if(!ReferenceEquals(objEdge.Source,objNode))
						{
							objEdge = objEdge.Reversal;
						}

						++lngIndex;
						objEdgeIndex[objEdge] = lngIndex;
					}
				}

				mobjGraph.SortEdges(new DictionaryComparer<GmpEdge,int>(objEdgeIndex));
			}
		}

		private void ReConnectBlock()
		{
			// Union-find over the nodes, counting the parts that remain connected without the
			// removed edges.
			var objBlocks = new Partition<GmpNode>(mobjGraph.AllNodes);
			int lngBlockCount = mobjGraph.NodeCount;

			foreach(GmpEdge objEdge in mobjGraph.AllEdges)
			{
				if(!mobjNonPlanarEdges.Contains(objEdge) && objEdge.Index < objEdge.Reversal.Index)
				{
					GmpNode objBlock1 = objBlocks.FindCanonical(objEdge.Source);
					GmpNode objBlock2 = objBlocks.FindCanonical(objEdge.Target);

					if(!ReferenceEquals(objBlock1,objBlock2))
					{
						objBlocks.UnionBlocks(objBlock1,objBlock2);
						--lngBlockCount;
					}
				}
			}

			// If the kept edges already connect every node, nothing needs restoring.
			if(lngBlockCount == 1)
			{
				return;
			}
			
			var objBridgeEdges = new GmpEdgeList();

			{
				GmpEdge objEdge1 = mobjNonPlanarEdges.First;

				// Walks removed edges two at a time as edge and reversal pairs, restoring a pair
				// whenever it joins two blocks, until none is left if the graph itself is disconnected.
				while(lngBlockCount > 1 && objEdge1 != null)
				{
					GmpEdge objEdge2 = mobjNonPlanarEdges.Succ(objEdge1);
					GmpNode objBlock1 = objBlocks.FindCanonical(objEdge1.Source);
					GmpNode objBlock2 = objBlocks.FindCanonical(objEdge1.Target);

					if(!ReferenceEquals(objBlock1,objBlock2))
					{
						objBridgeEdges.AddLast(objEdge1);
						objBridgeEdges.AddLast(objEdge2);
						objBlocks.UnionBlocks(objBlock1,objBlock2);
						--lngBlockCount;
					}

					objEdge1 = mobjNonPlanarEdges.Succ(objEdge2);
				}
			}

			// Restored pairs no longer count as removed.
			foreach(GmpEdge objEdge in objBridgeEdges)
			{
				mobjNonPlanarEdges.Remove(objEdge);
			}

			// Hides every removed and restored pair, then inserts the restored pairs one at a
			// time. It then brings back the still-removed edges and links each of them to its
			// reversal again.
			if(mblnEmbed)
			{
				mobjGraph.HideEdges(mobjNonPlanarEdges);
				mobjGraph.HideEdges(objBridgeEdges);

				{
					GmpEdge objEdge = objBridgeEdges.First;

					while(objEdge != null)
					{
						GmpEdge objReversal = objBridgeEdges.Succ(objEdge);
						EmbedBridgeEdge(objEdge,objReversal);
						objEdge = objBridgeEdges.Succ(objReversal);
					}
				}

				mobjGraph.RestoreEdges(mobjNonPlanarEdges);

				{
					GmpEdge objEdge = mobjNonPlanarEdges.First;

					while(objEdge != null)
					{
						GmpEdge objReversal = mobjNonPlanarEdges.Succ(objEdge);
						mobjGraph.SetReversal(objEdge,objReversal);

						objEdge = mobjNonPlanarEdges.Succ(objReversal);
					}
				}
			}
		}

		/// <summary>
		/// Takes a face edge at each endpoint from MUtility.MaxFaceOnNode before either direction
		/// is restored. It places each restored direction relative to that face edge with
		/// MoveEdge2, or leaves it where RestoreEdge put it when no face edge is found.
		/// </summary>
		private void EmbedBridgeEdge(GmpEdge objEdgeAB,GmpEdge objEdgeBA)
		{
			Debug.Assert(objEdgeAB.Source == objEdgeBA.Target);
			Debug.Assert(objEdgeAB.Target == objEdgeBA.Source);

			GmpNode objNodeA = objEdgeAB.Source;
			GmpNode objNodeB = objEdgeBA.Source;

			GmpEdge objFaceAB = MUtility.MaxFaceOnNode(objNodeA);
			GmpEdge objFaceBA = MUtility.MaxFaceOnNode(objNodeB);

			mobjGraph.RestoreEdge(objEdgeAB);

			if(objFaceAB != null)
			{
				mobjGraph.MoveEdge2(objEdgeAB,objFaceAB,objNodeB,GmpListPos.Pred);
			}

			mobjGraph.RestoreEdge(objEdgeBA);

			if(objFaceBA != null)
			{
				mobjGraph.MoveEdge2(objEdgeBA,objFaceBA,objNodeA,GmpListPos.Pred);
			}

			mobjGraph.SetReversal(objEdgeAB,objEdgeBA);
		}
	}
}
