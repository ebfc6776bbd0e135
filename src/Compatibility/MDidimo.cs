/*
 * Assigns each corner of a planar embedded graph a Small, Flat or Large angle label, turns those
 * labels into per-node above and below edge orders, and then adds edges so that the graph has one
 * source and one sink. DoOptimalUpwardLabel builds a min-cost flow network in McfEngine with one
 * node per graph node and one per face, and reads each corner's label from the flow on that
 * corner's two arcs. DoOptimalUpwardEmbed takes those labels and runs a breadth-first search from
 * a Large corner on the outer face, filling an above list and a below list for every node.
 * Do_Upward_ST_Digraph takes the labels and both tables, adds edge pairs inside every face, then
 * adds two new nodes linked to the outer face, and returns all added edges. It changes the graph
 * and the tables in place. Do_Upward_ST_Digraph2 runs labelling and then embedding, with two
 * corners fixed to Large beforehand.
 */
using System;
using System.Collections.Generic;

using i2.NuGraph.Compatibility;
using i2.NuGraph.Collections;

namespace i2.NuGraph.Layout.Compatibility
{
    public static class MDidimo
    {
        /// <summary>
        /// Labels every corner with no fixed labels, so the min-cost flow chooses all of them.
        /// </summary>
        public static GmpEdgeMap<BralalorAngleLabel> DoOptimalUpwardLabel(GmpGraph objGraph,
            GmpEdge objOuterEdge)
        {
            return DoOptimalUpwardLabel(objGraph, objOuterEdge, null);
        }

        /// <summary>
        /// A label stored under edge e describes the corner at e.Source inside the face that e
        /// bounds. objOuterEdge selects the outer face as the face cycle that contains it. Any edge
        /// present in objLabelSpecs has its corner fixed to that label instead of being chosen by
        /// the flow. The result has an entry for every edge.
        /// </summary>
        public static GmpEdgeMap<BralalorAngleLabel> DoOptimalUpwardLabel(GmpGraph objGraph,
            GmpEdge objOuterEdge, GmpEdgeMap<BralalorAngleLabel> objLabelSpecs)
        {
            // Small is only the initial fill value here. The loop after Run overwrites every edge
            // whose two arcs carry a total of 0, 1 or 2.
            GmpEdgeMap<BralalorAngleLabel> objResult =
                new GmpEdgeMap<BralalorAngleLabel>(objGraph.AllEdges, BralalorAngleLabel.Small);

            // objIdTable gives each node its 1-based flow-node id. objArcTable gives each edge the
            // id of the first of its two arcs. objDoneBits marks edges whose face has already been
            // turned into a flow node.
            GmpNodeArray<int> objIdTable = new GmpNodeArray<int>(objGraph);
            GmpEdgeArray<int> objArcTable = new GmpEdgeArray<int>(objGraph);
            GmpEdgeArray<bool> objDoneBits = new GmpEdgeArray<bool>(objGraph, false);

            // The count is graph nodes plus faces. If edges come in reversal pairs and the
            // embedding is connected and planar, Euler's formula gives V + F = EdgeCount/2 + 2.
            // For a triangle, EdgeCount is 6, so there are 5 flow nodes: 3 vertices and 2 faces.
            int iNumNodes = 2 + (objGraph.EdgeCount / 2);
            // Each directed edge stands for one corner, and each corner needs two unit arcs.
            int iNumArcs = 2 * objGraph.EdgeCount;

            McfEngine objEngine = new McfEngine(iNumNodes, iNumArcs);

            int iCounter = 0;
            foreach (GmpNode objNode in objGraph.AllNodes)
            {
                iCounter++;                 
                objIdTable[objNode] = iCounter;
                // Each vertex supplies 2 units of flow, spread over its corners, so the label
                // values at one vertex (Small 0, Flat 1, Large 2) always add up to 2.
                objEngine.SetNodeSupply(iCounter, 2);
            }

            int iArcCounter = 0;
            // Each unvisited edge starts a new face. The first loop counts the face's edges and
            // checks whether it is the outer face. The second loop adds the arcs for the face's
            // corners.
            foreach (GmpEdge objStartEdge in objGraph.AllEdges)
            {
                if (objDoneBits[objStartEdge] == false)
                {
                    bool boolEnclosesOuter = false;
                    int iCount = 0;
                    GmpEdge objEdge = objStartEdge;
                    do
                    {
                        iCount++;
                        objDoneBits[objEdge] = true;
                        if (object.ReferenceEquals(objEdge, objOuterEdge))
                        {
                            boolEnclosesOuter = true;
                        }
                        objEdge = objEdge.FaceCycleSucc;
                    } while (!object.ReferenceEquals(objEdge, objStartEdge));

                    // Face ids continue after the vertex ids. An inner face with k edges demands
                    // k-2 units and the outer face demands k+2. For the triangle, vertices supply
                    // 6 in total and the faces demand 1 + 5, so supply and demand balance.
                    iCounter++;
                    if (boolEnclosesOuter)
                    {
                        objEngine.SetNodeSupply(iCounter, -(iCount + 2));
                    }
                    else
                    {
                        objEngine.SetNodeSupply(iCounter, -(iCount - 2));
                    }

                    objEdge = objStartEdge;
                    do
                    {
                        int iTailId = objIdTable[objEdge.Source];
                        // Only the first arc id is stored. The reading loop after Run finds the
                        // second arc at that id plus one.
                        objArcTable[objEdge] = iArcCounter + 1;

                        // The three trailing values act as lower bound, upper bound and cost, so
                        // equal bounds fix an arc's flow. Small pins both arcs to 0, Flat pins
                        // them to 1 and 0, and Large pins both to 1. The second arc always costs
                        // 1.
                        if (HasLabelSpec(objEdge, objLabelSpecs))
                        {
                            BralalorAngleLabel objLabelSpec = objLabelSpecs[objEdge];
                            switch (objLabelSpec)
                            {
                                case BralalorAngleLabel.Small:
                                    objEngine.SetArc(iArcCounter + 1, iTailId, iCounter, 0, 0, 0);
                                    objEngine.SetArc(iArcCounter + 2, iTailId, iCounter, 0, 0, 1);
                                    break;

                                case BralalorAngleLabel.Flat:
                                    objEngine.SetArc(iArcCounter + 1, iTailId, iCounter, 1, 1, 0);
                                    objEngine.SetArc(iArcCounter + 2, iTailId, iCounter, 0, 0, 1);
                                    break;

                                case BralalorAngleLabel.Large:
                                    objEngine.SetArc(iArcCounter + 1, iTailId, iCounter, 1, 1, 0);
                                    objEngine.SetArc(iArcCounter + 2, iTailId, iCounter, 1, 1, 1);
                                    break;
                            }
                        }
                        else
                        {
                            // A free corner can take 0 to 2 units. The first unit costs nothing
                            // and the second unit costs 1, so the solver prefers Flat corners to
                            // Large ones.
                            objEngine.SetArc(iArcCounter + 1, iTailId, iCounter, 0, 1, 0);
                            objEngine.SetArc(iArcCounter + 2, iTailId, iCounter, 0, 1, 1);
                        }

                        iArcCounter += 2;
                        objEdge = objEdge.FaceCycleSucc;
                    } while (!object.ReferenceEquals(objEdge, objStartEdge));
                }
            }

            // Every arc must be added before Run. The flows are read only afterwards.
            objEngine.Run();

            foreach (GmpEdge objEdge in objGraph.AllEdges)
            {
                iArcCounter = objArcTable[objEdge];
                // The summed flow over the corner's two arcs becomes the label: 0 gives Small, 1
                // gives Flat and 2 gives Large. In the triangle, the outer face could take Large,
                // Large and Flat, which adds up to 5.
                int iFlow = objEngine.GetArcFlow(iArcCounter) + objEngine.GetArcFlow(iArcCounter + 1);
                if (iFlow == 0)
                {
                    objResult[objEdge] = BralalorAngleLabel.Small;
                }
                else if (iFlow == 1)
                {
                    objResult[objEdge] = BralalorAngleLabel.Flat;
                }
                else if (iFlow == 2)
                {
                    objResult[objEdge] = BralalorAngleLabel.Large;
                }
            }

            return objResult;
        }

        /// <summary>
        /// A null spec map means no corner is fixed.
        /// </summary>
        private static bool HasLabelSpec(GmpEdge objEdge, GmpEdgeMap<BralalorAngleLabel> objLabelSpecs)
        {
            return ((objLabelSpecs != null) && (objLabelSpecs.ContainsKey(objEdge)));
        }

        /// <summary>
        /// Builds, for each node, an ordered list of the edges leaving it upward and an ordered
        /// list of the edges leaving it downward. The order follows the labels. Both tables are
        /// created here and contain a list for every node that exists at the time of the call.
        /// </summary>
        public static void DoOptimalUpwardEmbed(GmpGraph objGraph,
            GmpEdge objOuterEdge, 
            GmpEdgeMap<BralalorAngleLabel> objAngleLabels,
            out GmpNodeMap<GmpEdgeList> objAboveTable,
            out GmpNodeMap<GmpEdgeList> objBelowTable)
        {
            objAboveTable = new GmpNodeMap<GmpEdgeList>();
            objBelowTable = new GmpNodeMap<GmpEdgeList>();

            foreach (GmpNode objNode in objGraph.AllNodes)
            {
                objAboveTable[objNode] = new GmpEdgeList();
                objBelowTable[objNode] = new GmpEdgeList();
            }

            // Walks the outer face from objOuterEdge and stops at the first corner labelled Large.
            // The method needs such a corner to exist, because its source node becomes the root of
            // the search.
            GmpEdge objUpwardLargeEdge = null;
            GmpEdge objCurrEdge = objOuterEdge;
            do
            {
                if (objAngleLabels[objCurrEdge] == BralalorAngleLabel.Large)
                {
                    objUpwardLargeEdge = objCurrEdge;
                    break;
                }
                objCurrEdge = objCurrEdge.FaceCycleSucc;
            } while (!object.ReferenceEquals(objCurrEdge, objOuterEdge));

            GmpNodeArray<bool> objDoneBits = new GmpNodeArray<bool>(objGraph, false);

            // The root is marked done before any other node is queued, so no edge can queue it
            // again.
            GmpNode objSourceNode = objUpwardLargeEdge.Source;
            objDoneBits[objSourceNode] = true;

            // Every edge at the root goes into its above list, in CyclicPred order, starting with
            // the Large corner's edge.
            GmpEdgeList objEdgeList = objAboveTable[objSourceNode];

            Queue<GmpNode> objNodeQueue = new Queue<GmpNode>();
            // objPredEdgeTable stores, for each queued node, the edge from its parent that
            // discovered it. Each node is discovered exactly once, because marking it done happens
            // at the same time as queuing it.
            GmpNodeArray<GmpEdge> objPredEdgeTable = new GmpNodeArray<GmpEdge>(objGraph);

            objCurrEdge = objUpwardLargeEdge;
            do
            {
                objEdgeList.AddLast(objCurrEdge);
                // A neighbour joined to the root by parallel edges is queued once, by the first.
                if (objDoneBits[objCurrEdge.Target] == false)
                {
                    objNodeQueue.Enqueue(objCurrEdge.Target);
                    objPredEdgeTable[objCurrEdge.Target] = objCurrEdge;
                    objDoneBits[objCurrEdge.Target] = true;
                }

                // The walk ends when it reaches the starting edge again, after each edge at the
                // root has been listed once.
                objCurrEdge = objSourceNode.AdjEdges.CyclicPred(objCurrEdge);

            } while (!object.ReferenceEquals(objCurrEdge, objUpwardLargeEdge));

            while (objNodeQueue.Count > 0)
            {
                GmpNode objNode = objNodeQueue.Dequeue();
                GmpEdgeList objAboveList = objAboveTable[objNode];
                GmpEdgeList objBelowList = objBelowTable[objNode];

                // The reversal of the discovering edge leads back to the parent. If the parent
                // lists the discovering edge as going up, then from this node the edge to the
                // parent goes down, and the other way round.
                GmpEdge objPredEdge = objPredEdgeTable[objNode];
                GmpEdge objOppPredEdge = objPredEdge.Reversal;
                GmpNode objOppNode = objOppPredEdge.Target;
                GmpEdgeList objOppAboveList = objAboveTable[objOppNode];

                if (objOppAboveList.Contains(objPredEdge))
                {
                    EmbedFirst(objBelowList, objOppPredEdge);
                }
                else
                {
                    EmbedFirst(objAboveList, objOppPredEdge);
                }

                GmpEdge objOldEdge = objOppPredEdge;
                // The remaining edges around the node are visited in CyclicPred order, starting
                // after the edge back to the parent and stopping when the walk is back at that
                // edge. Each new edge is placed relative to the one just handled, according to
                // the corner label between them.
                GmpEdge objNewEdge = objNode.AdjEdges.CyclicPred(objOppPredEdge);
                do
                {
                    BralalorAngleLabel objAngleLabel = objAngleLabels[objNewEdge];
                    // A Large corner keeps the new edge in the same list as the previous edge, but
                    // at the far end: last in the below list or first in the above list.
                    if (objAngleLabel == BralalorAngleLabel.Large)
                    {
                        if (objBelowList.Contains(objOldEdge))
                        {
                            EmbedLast(objBelowList, objNewEdge);
                        }
                        else
                        {
                            EmbedFirst(objAboveList, objNewEdge);
                        }
                    }
                    else if (objAngleLabel == BralalorAngleLabel.Small)
                    {
                        if (objBelowList.Contains(objOldEdge))
                        {
                            EmbedBefore(objBelowList, objNewEdge, objOldEdge);
                        }
                        else
                        {
                            EmbedAfter(objAboveList, objNewEdge, objOldEdge);
                        }
                    }
                    else if (objAngleLabel == BralalorAngleLabel.Flat)
                    {
                        if (objBelowList.Contains(objOldEdge))
                        {
                            EmbedFirst(objAboveList, objNewEdge);
                        }
                        else
                        {
                            EmbedLast(objBelowList, objNewEdge);
                        }
                    }

                    // Neighbours reached for the first time are queued with this edge as the edge
                    // that discovered them. Later visits only record the edge order at this node.
                    GmpNode objNewNode = objNewEdge.Target;
                    if (objDoneBits[objNewNode] == false)
                    {
                        objNodeQueue.Enqueue(objNewNode);
                        objDoneBits[objNewNode] = true;
                        objPredEdgeTable[objNewNode] = objNewEdge;
                    }

                    objOldEdge = objNewEdge;
                    objNewEdge = objNode.AdjEdges.CyclicPred(objNewEdge);
                
                } while (!object.ReferenceEquals(objNewEdge, objOppPredEdge));
            }
        }

        /// <summary>
        /// If the edge is already at the front, it is not added again. The same rule at the back
        /// applies in EmbedLast.
        /// </summary>
        private static void EmbedFirst(GmpEdgeList objEdgeList, GmpEdge objEdge)
        {
            if (!object.ReferenceEquals(objEdge, objEdgeList.First))
            {
                objEdgeList.AddFirst(objEdge);
            }
        }

        private static void EmbedLast(GmpEdgeList objEdgeList, GmpEdge objEdge)
        {
            if (!object.ReferenceEquals(objEdge, objEdgeList.Last))
            {
                objEdgeList.AddLast(objEdge);
            }
        }

        /// <summary>
        /// The new edge is inserted on the side of the anchor edge given by the method name. The
        /// anchor must already be in the list.
        /// </summary>
        private static void EmbedBefore(GmpEdgeList objEdgeList, GmpEdge objEdge,
            GmpEdge objBefore)
        {
            objEdgeList.AddBefore(objEdge, objBefore);
        }

        private static void EmbedAfter(GmpEdgeList objEdgeList, GmpEdge objEdge,
            GmpEdge objAfter)
        {
            objEdgeList.AddAfter(objEdge, objAfter);
        }

        /// <summary>
        /// Face saturation must come first. The two extra nodes and their edges are then built on
        /// the saturated graph. The returned list holds the edges added for the two extra nodes,
        /// followed by the saturation edges. In every added pair, the edge that is stored in an
        /// above list comes first.
        /// </summary>
        public static GmpEdgeList Do_Upward_ST_Digraph(GmpGraph objGraph,
            GmpEdgeMap<BralalorAngleLabel> objAngleLabels, 
            GmpNodeMap<GmpEdgeList> objAboveTable,
            GmpNodeMap<GmpEdgeList> objBelowTable)
        {
            GmpEdgeList objSatEdges = Saturate_Faces(objGraph, objAngleLabels, objAboveTable,
                objBelowTable);

            GmpEdgeList objRetList = Make_Upward_ST_Digraph(objGraph, objAngleLabels,
                objAboveTable, objBelowTable);

            objRetList.ConcLast(objSatEdges);

            return objRetList;
        }

        /// <summary>
        /// One representative edge is collected per face before any face is saturated.
        /// Saturate_Face adds edges that split faces, so walking AllEdges while adding edges would
        /// mix old faces with new ones.
        /// </summary>
        private static GmpEdgeList Saturate_Faces(GmpGraph objGraph,
            GmpEdgeMap<BralalorAngleLabel> objAngleLabels, 
            GmpNodeMap<GmpEdgeList> objAboveTable,
            GmpNodeMap<GmpEdgeList> objBelowTable)
        {
            GmpEdgeList objQueue = new GmpEdgeList();
            GmpEdgeMap<bool> objDoneBits = new GmpEdgeMap<bool>(objGraph.AllEdges, false);
            foreach (GmpEdge objEdge in objGraph.AllEdges)
            {
                if (objDoneBits[objEdge] == false)
                {
                    GmpEdge objFaceEdge = objEdge;
                    do
                    {
                        objDoneBits[objFaceEdge] = true;
                        objFaceEdge = objFaceEdge.FaceCycleSucc;
                    } while (!object.ReferenceEquals(objFaceEdge, objEdge));

                    objQueue.AddLast(objEdge);
                }
            }

            GmpEdgeList objSatEdges = new GmpEdgeList();

            // Each representative still lies on its original face cycle when its turn comes. Edges
            // added while saturating a face are appended to objSatEdges.
            foreach (GmpEdge objEdge in objQueue)
            {
                Saturate_Face(objEdge, objGraph, objAngleLabels,
                    objAboveTable, objBelowTable, objSatEdges);
            }

            return objSatEdges;
        }

        /// <summary>
        /// Repeatedly finds a Large switch followed by two Small switches, joins the first and
        /// third switch nodes with an edge pair, and replaces the three switches with one new Small
        /// switch. This continues until no such pattern is left in the face.
        /// </summary>
        private static void Saturate_Face(GmpEdge objFaceEdge,
            GmpGraph objGraph, GmpEdgeMap<BralalorAngleLabel> objAngleLabels, 
            GmpNodeMap<GmpEdgeList> objAboveTable, GmpNodeMap<GmpEdgeList> objBelowTable,
            GmpEdgeList objSatEdges)
        {
            GmpEdgeList objSwitchEdges;
            GmpEdgeMap<BralalorAngleLabel> objSwitchAngle;
            GmpEdgeMap<SwitchType> objSwitchType;
            GmpEdgeList objLargeSwitches;
            GmpEdge objProbeSwitch;

            Init_Switch_Arrays(objFaceEdge, objAngleLabels, objAboveTable, objBelowTable,
                out objSwitchEdges, out objSwitchAngle, out objSwitchType, out objLargeSwitches,
                out objProbeSwitch);

            GmpEdge objSwitchEdge1, objSwitchEdge2, objSwitchEdge3;
            while (Next_LSS_Triple(objSwitchEdges, objSwitchAngle, 
                objLargeSwitches, ref objProbeSwitch,
                out objSwitchEdge1, out objSwitchEdge2, out objSwitchEdge3))
            {
                // The type of the first switch decides the direction of the new pair. A source
                // switch is handled by Saturate_Face_Case_1 and a sink switch by
                // Saturate_Face_Case_2.
                if (objSwitchType[objSwitchEdge1] == SwitchType.Source_Switch)
                {
                    Saturate_Face_Case_1(objSwitchEdge1, objSwitchEdge3,
                        objSwitchEdges, objSwitchAngle, objSwitchType,
                        objAboveTable, objBelowTable, objSatEdges, objGraph);
                }
                else
                {
                    Saturate_Face_Case_2(objSwitchEdge1, objSwitchEdge3,
                        objSwitchEdges, objSwitchAngle, objSwitchType,
                        objAboveTable, objBelowTable, objSatEdges, objGraph);
                }

                // The case methods have already put the new switch in front of objSwitchEdge1.
                // Removing the three old switches therefore leaves one switch where there were
                // three, so the list shrinks by two on each pass.
                objSwitchEdges.Remove(objSwitchEdge1);
                objSwitchEdges.Remove(objSwitchEdge2);
                objSwitchEdges.Remove(objSwitchEdge3);
            }
        }

        /// <summary>
        /// Walks the face backward with FaceCyclePred and records each corner where both face edges
        /// leave upward (source switch) or both leave downward (sink switch), together with its
        /// angle label. Corners with one edge up and one down are not switches.
        /// </summary>
        private static void Init_Switch_Arrays(GmpEdge objFaceEdge, 
            GmpEdgeMap<BralalorAngleLabel> objAngleLabels, 
            GmpNodeMap<GmpEdgeList> objAboveTable,
            GmpNodeMap<GmpEdgeList> objBelowTable,
            out GmpEdgeList objSwitchEdges, out GmpEdgeMap<BralalorAngleLabel> objSwitchAngle,
            out GmpEdgeMap<SwitchType> objSwitchType, out GmpEdgeList objLargeSwitches,
            out GmpEdge objProbeSwitch)
        {
            objSwitchEdges = new GmpEdgeList();
            objSwitchAngle = new GmpEdgeMap<BralalorAngleLabel>();
            objSwitchType = new GmpEdgeMap<SwitchType>();

            GmpEdge objCurrEdge = objFaceEdge;
            do
            {
                if (IsSourceSwitch(objCurrEdge, objAboveTable))
                {
                    objSwitchEdges.AddLast(objCurrEdge);
                    objSwitchAngle[objCurrEdge] = objAngleLabels[objCurrEdge];
                    objSwitchType[objCurrEdge] = SwitchType.Source_Switch;
                }
                else if (IsSinkSwitch(objCurrEdge, objBelowTable))
                {
                    objSwitchEdges.AddLast(objCurrEdge);
                    objSwitchAngle[objCurrEdge] = objAngleLabels[objCurrEdge];
                    objSwitchType[objCurrEdge] = SwitchType.Sink_Switch;
                }
                // Because the walk goes backward, the switch list and CyclicSucc on it follow the
                // face in FaceCyclePred order.
                objCurrEdge = objCurrEdge.FaceCyclePred;
            } while (!object.ReferenceEquals(objCurrEdge, objFaceEdge));

            objLargeSwitches = new GmpEdgeList();
                foreach (GmpEdge objEdge in objSwitchEdges)
                {
                    if (objSwitchAngle[objEdge] == BralalorAngleLabel.Large)
                    {
                        objLargeSwitches.AddLast(objEdge);
                    }
                }

            // The probe starts at the first Large switch. It is null if the face has no Large
            // switch.
            objProbeSwitch = objLargeSwitches.First;
        }

        /// <summary>
        /// Returns true when a Large switch is followed, in cyclic switch order, by two Small
        /// switches. In that case it removes the Large switch from objLargeSwitches and moves the
        /// probe to the next Large switch. The search starts at the probe and goes round the Large
        /// switches until it comes back to the probe.
        /// </summary>
        private static bool Next_LSS_Triple(
            GmpEdgeList objSwitchEdges,
            GmpEdgeMap<BralalorAngleLabel> objSwitchAngle,
            GmpEdgeList objLargeSwitches,
            ref GmpEdge objProbeSwitch,
            out GmpEdge objSwitchEdge1,
            out GmpEdge objSwitchEdge2,
            out GmpEdge objSwitchEdge3)
        {
            objSwitchEdge1 = null;
            objSwitchEdge2 = null;
            objSwitchEdge3 = null;

            // Fewer than three switches cannot form a triple, and without a Large switch no triple
            // can start.
            if ((objSwitchEdges.Count < 3)
                || (objLargeSwitches.Count == 0))
            {
                return false;
            }

            objSwitchEdge1 = (objProbeSwitch == null) ? objLargeSwitches.First :
                objProbeSwitch;
            do
            {
                objSwitchEdge2 = objSwitchEdges.CyclicSucc(objSwitchEdge1);
                if (objSwitchAngle[objSwitchEdge2] == BralalorAngleLabel.Small)
                {
                    objSwitchEdge3 = objSwitchEdges.CyclicSucc(objSwitchEdge2);
                    if (objSwitchAngle[objSwitchEdge3] == BralalorAngleLabel.Small)
                    {
                        // The probe moves to the next Large switch so that the next search resumes
                        // there. It is set to null when this was the last Large switch, and the
                        // next call then starts from the first Large switch in the list.
                        if (objLargeSwitches.Count > 1)
                        {
                            objProbeSwitch = objLargeSwitches.CyclicSucc(objSwitchEdge1);
                        }
                        else
                        {
                            objProbeSwitch = null;
                        }

                        objLargeSwitches.Remove(objSwitchEdge1);

                        return true;
                    }
                }
                objSwitchEdge1 = objLargeSwitches.CyclicSucc(objSwitchEdge1);
            } while (!object.ReferenceEquals(objSwitchEdge1, objProbeSwitch));

            return false;
        }

        /// <summary>
        /// The first switch is a source switch. objNewEdge1 targets the first switch's node and
        /// objNewEdge2 targets the third switch's node, and the two are paired as reversals.
        /// objNewEdge1 is listed as going up from the third switch's node.
        /// </summary>
        private static void Saturate_Face_Case_1(GmpEdge objSwitchEdge1,
            GmpEdge objSwitchEdge3, GmpEdgeList objSwitchEdges,
            GmpEdgeMap<BralalorAngleLabel> objSwitchAngle,
            GmpEdgeMap<SwitchType> objSwitchType,
            GmpNodeMap<GmpEdgeList> objAboveTable, GmpNodeMap<GmpEdgeList> objBelowTable,
            GmpEdgeList objSatEdges, GmpGraph objGraph)
        {
            GmpEdge objNewEdge1 = objGraph.CreateEdge2(objSwitchEdge3, 
                objSwitchEdge1.Source, GmpListPos.End1);
            GmpEdge objNewEdge2 = objGraph.CreateEdge2(objSwitchEdge1,
                objSwitchEdge3.Source, GmpListPos.End1);
            objGraph.SetReversal(objNewEdge1, objNewEdge2);

            objSatEdges.AddLast(objNewEdge1);
            objSatEdges.AddLast(objNewEdge2);

            // Lists objNewEdge1 just before objSwitchEdge3 among the third node's upward edges,
            // and lists its reversal first among the first node's downward edges.
            GmpEdgeList objEdgeList;
            objEdgeList = objAboveTable[objSwitchEdge3.Source];
            objEdgeList.AddBefore(objNewEdge1, objSwitchEdge3);
            
            objEdgeList = objBelowTable[objSwitchEdge1.Source];
            objEdgeList.AddFirst(objNewEdge2);

            // objNewEdge1 becomes the Small source switch that replaces the triple, placed ahead
            // of objSwitchEdge1 in switch order.
            objSwitchEdges.AddBefore(objNewEdge1, objSwitchEdge1);
            objSwitchAngle[objNewEdge1] = BralalorAngleLabel.Small;
            objSwitchType[objNewEdge1] = SwitchType.Source_Switch;
        }

        /// <summary>
        /// This is the mirror of Saturate_Face_Case_1 for a sink switch. objNewEdge1 goes up from
        /// the first switch's node to the third switch's node, and objNewEdge2 becomes the new
        /// Small sink switch.
        /// </summary>
        private static void Saturate_Face_Case_2(GmpEdge objSwitchEdge1,
            GmpEdge objSwitchEdge3, GmpEdgeList objSwitchEdges,
            GmpEdgeMap<BralalorAngleLabel> objSwitchAngle,
            GmpEdgeMap<SwitchType> objSwitchType,
            GmpNodeMap<GmpEdgeList> objAboveTable, GmpNodeMap<GmpEdgeList> objBelowTable,
            GmpEdgeList objSatEdges, GmpGraph objGraph)
        {
            GmpEdge objNewEdge1 = objGraph.CreateEdge2(objSwitchEdge1,
                objSwitchEdge3.Source, GmpListPos.End1);
            GmpEdge objNewEdge2 = objGraph.CreateEdge2(objSwitchEdge3,
                objSwitchEdge1.Source, GmpListPos.End1);
            objGraph.SetReversal(objNewEdge1, objNewEdge2);

            objSatEdges.AddLast(objNewEdge1);
            objSatEdges.AddLast(objNewEdge2);

            // Lists objNewEdge1 first among the first node's upward edges, and lists its reversal
            // just after objSwitchEdge3 among the third node's downward edges.
            GmpEdgeList objEdgeList;
            objEdgeList = objAboveTable[objSwitchEdge1.Source];
            objEdgeList.AddFirst(objNewEdge1);

            objEdgeList = objBelowTable[objSwitchEdge3.Source];
            objEdgeList.AddAfter(objNewEdge2, objSwitchEdge3);

            objSwitchEdges.AddBefore(objNewEdge2, objSwitchEdge1);
            objSwitchAngle[objNewEdge2] = BralalorAngleLabel.Small;
            objSwitchType[objNewEdge2] = SwitchType.Sink_Switch;
        }

        /// <summary>
        /// Adds a new node objNode1 and a new node objNode2 joined by an edge pair. Every Large
        /// sink switch in one stretch of the start face is then linked up to objNode2, and every
        /// Large source switch in the matching stretch is linked down from objNode1.
        /// </summary>
        private static GmpEdgeList Make_Upward_ST_Digraph(GmpGraph objGraph,
            GmpEdgeMap<BralalorAngleLabel> objAngleLabels,
            GmpNodeMap<GmpEdgeList> objAboveTable,
            GmpNodeMap<GmpEdgeList> objBelowTable)
        {
            // The start edge comes from the first node with no downward edges or no upward edges.
            // The search below assumes that the face of this edge has a Large source switch
            // followed by a Large sink switch.
            GmpEdge objStartEdge = FindOuterEdge(objGraph, objAboveTable, objBelowTable);

            // The new nodes are not in the tables built earlier, so each one gets empty above and
            // below lists before edges are listed on them.
            GmpNode objNode1 = objGraph.CreateNode();
            objAboveTable[objNode1] = new GmpEdgeList();
            objBelowTable[objNode1] = new GmpEdgeList();
            GmpNode objNode2 = objGraph.CreateNode();
            objAboveTable[objNode2] = new GmpEdgeList();
            objBelowTable[objNode2] = new GmpEdgeList();

            // objNewEdge1 goes up from objNode1 to objNode2. objNewEdge2 is listed below objNode2.
            GmpEdge objNewEdge1 = objGraph.CreateEdge(objNode1, objNode2);
            GmpEdge objNewEdge2 = objGraph.CreateEdge(objNode2, objNode1);
            objGraph.SetReversal(objNewEdge1, objNewEdge2);
            
            GmpEdgeList objEdgeList;

            objEdgeList = objAboveTable[objNode1];
            objEdgeList.AddFirst(objNewEdge1);

            objEdgeList = objBelowTable[objNode2];
            objEdgeList.AddFirst(objNewEdge2);

            GmpEdgeList objRetList = new GmpEdgeList();
            objRetList.AddFirst(objNewEdge1);
            objRetList.AddLast(objNewEdge2);

            GmpEdge objLargeSource = null;
            GmpEdge objLargeSink = null;

            // Walks forward along the face and keeps the latest Large source switch seen. It stops
            // at the first Large sink switch found after one has been seen, so the sink always
            // comes after a source.
            GmpEdge objCurrEdge = objStartEdge;
            while (true)
            {
                if (IsLargeSourceSwitch(objCurrEdge, objAboveTable, objAngleLabels))
                {
                    objLargeSource = objCurrEdge;
                }
                else if (IsLargeSinkSwitch(objCurrEdge, objBelowTable, objAngleLabels)
                    && (objLargeSource != null))
                {
                    objLargeSink = objCurrEdge;
                    break;
                }
                objCurrEdge = objCurrEdge.FaceCycleSucc;
            }

            // Collects Large sink switches forward from the chosen sink and stops at the next
            // Large source switch.
            GmpEdgeList objLargeSinks = new GmpEdgeList();
            objCurrEdge = objLargeSink;
            do
            {
                if (IsLargeSinkSwitch(objCurrEdge, objBelowTable, objAngleLabels))
                {
                    objLargeSinks.AddLast(objCurrEdge);
                }
                objCurrEdge = objCurrEdge.FaceCycleSucc;
            } while (!IsLargeSourceSwitch(objCurrEdge, objAboveTable, objAngleLabels));

            // Collects Large source switches backward from the chosen source and stops at the
            // previous Large sink switch.
            GmpEdgeList objLargeSources = new GmpEdgeList();
            objCurrEdge = objLargeSource;
            do
            {
                if (IsLargeSourceSwitch(objCurrEdge, objAboveTable, objAngleLabels))
                {
                    objLargeSources.AddLast(objCurrEdge);
                }
                objCurrEdge = objCurrEdge.FaceCyclePred;
            } while (!IsLargeSinkSwitch(objCurrEdge, objBelowTable, objAngleLabels));

            // Each sink's node gets an edge up to objNode2, listed first among its upward edges.
            // The reversal is appended to objNode2's below list.
            foreach (GmpEdge objEdge in objLargeSinks)
            {
                GmpNode objNode = objEdge.Source;
                GmpEdge objNewEdgeA = objGraph.CreateEdge2(objEdge, objNode2, GmpListPos.End1);
                GmpEdge objNewEdgeB = objGraph.CreateEdge2(objNewEdge2, objNode, GmpListPos.End0);
                objGraph.SetReversal(objNewEdgeA, objNewEdgeB);

                objBelowTable[objNode2].AddLast(objNewEdgeB);

                objEdgeList = objAboveTable[objNode];
                objEdgeList.AddFirst(objNewEdgeA);

                objRetList.AddLast(objNewEdgeA);
                objRetList.AddLast(objNewEdgeB);
            }

            // Each source's node gets an edge down from objNode1. The edge from objNode1 is
            // appended to objNode1's above list, and its reversal becomes the first downward edge
            // at the source node.
            foreach (GmpEdge objEdge in objLargeSources)
            {
                GmpNode objNode = objEdge.Source;
                GmpEdge objNewEdgeA = objGraph.CreateEdge2(objEdge, objNode1, GmpListPos.End1);
                GmpEdge objNewEdgeB = objGraph.CreateEdge2(objNewEdge1, objNode, GmpListPos.End1);
                objGraph.SetReversal(objNewEdgeA, objNewEdgeB);

                objEdgeList = objAboveTable[objNode1];
                objEdgeList.AddLast(objNewEdgeB);

                objBelowTable[objNode].AddFirst(objNewEdgeA);

                objRetList.AddLast(objNewEdgeB);
                objRetList.AddLast(objNewEdgeA);
            }

            return objRetList;
        }

        /// <summary>
        /// Returns the first upward edge of the first node that has no downward edges. If a node
        /// with no upward edges is found first, it returns that node's last downward edge instead.
        /// It returns null if every node has edges in both directions.
        /// </summary>
        private static GmpEdge FindOuterEdge(GmpGraph objGraph,
            GmpNodeMap<GmpEdgeList> objAboveTable,
            GmpNodeMap<GmpEdgeList> objBelowTable)
        {
            GmpEdgeList objAboveList;
            GmpEdgeList objBelowList;
            foreach (GmpNode objNode in objGraph.AllNodes)
            {
                objAboveList = objAboveTable[objNode];
                objBelowList = objBelowTable[objNode];

                // means it is rooted at this vertex
                if (objBelowList.Count == 0)
                {
                    return objAboveList.First;
                }
                // means it is terminal at this vertex
                else if (objAboveList.Count == 0)
                {
                    return objBelowList.Last;
                }
            }
            return null;
        }

        /// <summary>
        /// A corner at objEdge.Source is bounded by objEdge and by the reversal of the face
        /// predecessor, and both of these leave that node. The corner is a source switch when both
        /// are upward edges. IsSinkSwitch makes the same test for downward edges.
        /// </summary>
        private static bool IsSourceSwitch(GmpEdge objEdge, GmpNodeMap<GmpEdgeList> objAboveTable)
        {
            GmpEdgeList objAboveList = objAboveTable[objEdge.Source];
            if (objAboveList.Contains(objEdge) && objAboveList.Contains(objEdge.FaceCyclePred.Reversal))
            {
                return true;
            }
            return false;
        }

        private static bool IsSinkSwitch(GmpEdge objEdge, GmpNodeMap<GmpEdgeList> objBelowTable)
        {
            GmpEdgeList objBelowList = objBelowTable[objEdge.Source];
            if (objBelowList.Contains(objEdge) && objBelowList.Contains(objEdge.FaceCyclePred.Reversal))
            {
                return true;
            }
            return false;
        }

        private static bool IsLargeSourceSwitch(GmpEdge objEdge,
            GmpNodeMap<GmpEdgeList> objAboveTable, GmpEdgeMap<BralalorAngleLabel> objAngleLabels)
        {
            // Edges added by saturation have no angle label. ContainsKey makes such corners count
            // as not Large instead of reading a missing entry.
            if (objAngleLabels.ContainsKey(objEdge) &&
                (objAngleLabels[objEdge] == BralalorAngleLabel.Large))
            {
                GmpEdgeList objAboveList = objAboveTable[objEdge.Source];
                if (objAboveList.Contains(objEdge) && objAboveList.Contains(objEdge.FaceCyclePred.Reversal))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsLargeSinkSwitch(GmpEdge objEdge,
            GmpNodeMap<GmpEdgeList> objBelowTable, GmpEdgeMap<BralalorAngleLabel> objAngleLabels)
        {
            if (objAngleLabels.ContainsKey(objEdge) &&
                (objAngleLabels[objEdge] == BralalorAngleLabel.Large))
            {
                GmpEdgeList objBelowList = objBelowTable[objEdge.Source];
                if (objBelowList.Contains(objEdge) && objBelowList.Contains(objEdge.FaceCyclePred.Reversal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fixes two corners of the face of objSourceEdge to Large, labels the remaining corners by
        /// min-cost flow, and embeds the result with that face as the outer face.
        /// </summary>
        public static void Do_Upward_ST_Digraph2(GmpGraph objGraph, GmpEdge objSourceEdge, 
            GmpEdge objSinkEdge, 
            out GmpNodeMap<GmpEdgeList> objAboveTable, 
            out GmpNodeMap<GmpEdgeList> objBelowTable)
        {
            GmpEdgeMap<BralalorAngleLabel> objLabelSpecs = new GmpEdgeMap<BralalorAngleLabel>();
            // This fixes the corner at the node where objSourceEdge starts.
            objLabelSpecs[objSourceEdge] = BralalorAngleLabel.Large;
            // A label belongs to an edge's source, so the successor of objSinkEdge carries the
            // corner at the node where objSinkEdge ends.
            objLabelSpecs[objSinkEdge.FaceCycleSucc] = BralalorAngleLabel.Large;

            GmpEdgeMap<BralalorAngleLabel> objAngleLabels = DoOptimalUpwardLabel(objGraph,
                objSourceEdge, objLabelSpecs);

            DoOptimalUpwardEmbed(objGraph, objSourceEdge, objAngleLabels,
                out objAboveTable, out objBelowTable);
        }

        #region Private Enumerations

        /// <summary>
        /// Records whether a face corner has both of its edges going up (Source_Switch) or both
        /// going down (Sink_Switch).
        /// </summary>
        private enum SwitchType
        {
            Source_Switch,
            Sink_Switch
        }

        #endregion
    }
}
