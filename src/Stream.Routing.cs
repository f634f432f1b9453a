/*
 * Builds and maintains the axis-aligned vertex route of a flowsheet stream and keeps it in step
 * with its ports, blocks and saved XML. RouteMiddle searches the mesh for one or two pin vertices
 * that join the first two vertices of a list with few turns. FixRoute, OptimizeRoute and
 * VerifyRoute relabel, merge and insert vertices so that neighbours share an X or a Y coordinate.
 * The alignment methods move a block or port by a small offset taken from the route ends, and
 * MoveConnection flags the stream for rerouting. Port 0 is the source and port 1 the sink; a
 * stream with a base stream hands UpdateRoute and ChangeGroup to that base, which also covers its
 * split streams.
 */
using System.Collections.Generic;
using System.Xml;
using System.Drawing;
using System;

namespace pfslib
{
   
    /*
     *  Class CStream implements stream objects
     */

    public partial class Stream : Block
    {
        // Pin the route
        private void RouteMiddle(Pfsenv env, Mesh mesh, List<Vector> vlist, char direction, char direction2)
        {
            // Tries to join vlist[0] and vlist[1] with an orthogonal path that has the fewest
            // direction changes as scored by the mesh checks, with the best score so far kept in
            // minC. A one-turn result from the first corner checks, or a combined score of 2 from
            // the later searches, jumps straight to the insertion labels. Otherwise both ends are
            // shifted out and the search repeats; after MAXPINNED failed rounds the ends are
            // restored and one corner vertex is inserted instead.
            int j, count, half, shift, state, dir, pass, lineTurns, turns, bestShift = 0, tries = 0;
            // The mesh grid spacing serves as the search step, as the near-contact threshold and
            // as the first shift for both ends.
            float delta = (float)(mesh.GetMeshDelta);
            float step = delta, offset2 = delta, offset1 = delta;
            // va and vb are the list's own vertex objects, so shifts made in the retry loop land
            // directly in the route.
            Vector va = vlist[0], vb = vlist[1], vc;
            // Index in vlist where the first pin goes, right after va; the insertion labels bump
            // it so the second pin follows the first.
            int nPinPoint = 1;
            // If the stream only change attribute, just return
            if (va.m_cAttrib == 'x' && Math.Abs(va.m_Y - vb.m_Y) < 0.001 && Math.Abs(va.m_X - vb.m_X) < step)
                return;
            // Same test for a vertical start: the ends share X and are less than one grid step
            // apart in Y, so no pin is added.
            if (va.m_cAttrib == 'y' && Math.Abs(va.m_X - vb.m_X) < 0.001 && Math.Abs(va.m_Y - vb.m_Y) < step)
                return;
                    
            float candX = 0, posY = 0, posX = 0, pinX = 0, pinY = 0, vStep = 0;
            
            
            // Starting coordinates, kept so the fallback after the retry loop can undo every
            // shift.
            float origX1 = va.m_X, origY1 = va.m_Y, origX2 = vb.m_X, origY2 = vb.m_Y;
            float x1, y1, x2, y2;
            float minX, maxX, minY, maxY, gap;
        
            
            // Find a path across all the equipment so that the stream can be layed on it
            // While to connect, every vertex move one grid with abnormal situation
            // Deviate from source port if find a connection
            while (true)
            {
                // bMoved records which kind of path gave the best score this round: 1 sends
                // control to Position, 2 to position1, 0 means none.
                int bMoved = 0;  // 1 means stream moved horizontally, 2 means moved verticlely
                // minC starts far above any real score, so the first connecting check in each
                // round becomes the best so far.
                int minC = 100;

                // Read the end coordinates fresh each round, because the code at the bottom of the
                // loop shifts va and vb.
                x1 = va.m_X; y1 = va.m_Y;
                x2 = vb.m_X; y2 = vb.m_Y;

                // Determine the direction to check, increase or decrease
                if (va.m_cAttrib == 'x')
                {
                    // state picks the search phase: 1 and 2 test a single corner (CheckXY, then
                    // CheckYX), 3 and 4 test a leg from va plus a corner. Both ends horizontal
                    // with different port directions start at phase 3, both vertical with
                    // different directions at phase 4.
                    if (vb.m_cAttrib == 'x' && direction != direction2)
                        state = 3;
                    else
                        state = 1;
                    dir = 1;
                }
                else
                {
                    if (vb.m_cAttrib == 'y' && direction != direction2)
                        state = 4;
                    else
                        state = 2;
                    dir = -1;
                }

                // Trace of the two phase loops: from 1 they visit 1, 2, 3, 4; from 2 they visit 2,
                // 1 and stop at 0, so the line phases are not run; from 3 they visit 3, 4; from 4
                // they visit 4, 3.
                while (state >= 1 && state <= 2)
                {
                    if (state == 1)
                    {
                        // The code treats 0 as no connection and any other result as a turn count
                        // to minimise; a count of 1 is taken at once.
                        turns = mesh.CheckXY(x1, y1, x2, y2);
                        if (turns == 0)
                            goto Outside;
                        else
                        {
                            // A single corner keeps the path on va's row, so Position will place
                            // the pins at (x1, y1) and (x2, y1).
                            pinY = y1;
                            if (turns == 1)
                                goto Position;
                        }
                    }
                    else
                    {
                        turns = mesh.CheckYX(x1, y1, x2, y2);
                        if (turns != 0)
                        {
                            // Vertical-first counterpart: the pin column is x1, and position1 uses
                            // (x1, y1) and (x1, y2).
                            pinX = x1;
                            if (turns == 1)
                                goto position1;
                        }
                    }
// Reached from state 1 on a zero result and after every state 1 or 2 test; only a nonzero result
// below minC replaces the stored best.
Outside:
                    // Compare total direction change
                    if (turns > 0 && turns < minC)
                    {
                        bMoved = state;
                        minC = turns;
                    }
                    state = state + dir;
                }


                // Vertex to vertical line, break if not reach, continue if not connected
                pass = 0;
                // lineTurns is seeded with dir, which is 1 or -1 and never 0, so the exit test at
                // the end of a phase cannot fire before a line check has set it.
                lineTurns = dir;
                while (state >= 3 && state <= 4)
                {
                    // pass counts the line phases run in this round.
                    pass++;
                    if (state == 4)
                    {
                        // vStep is one grid step, signed toward y2.
                        vStep = y1 > y2 ? -step : step;
                        // To reach the same end, position must be in the same vertical direction as terminal
                        count = (int)((y2 - y1 + vStep / 2) / vStep);
                        // Candidate rows start at the middle and fan out: with y1 = 0, y2 = 1 and
                        // step 0.25, count = (1 + 0.125) / 0.25 = 4.5, truncated to 4, half = 2,
                        // and shift runs 0, 1, -1, 2, so rows 0.5, 0.75, 0.25 and 1.0 are tried in
                        // that order.
                        half = count >> 1;
                        shift = 0;
                        int bFound1 = 0;

                        for (j = 0; j < count; j++)
                        {
                            posY = y1 + (half + shift) * vStep;
                            // The vertical leg from va to the candidate row is checked first; a
                            // zero result ends the fan-out and leaves lineTurns at 0.
                            lineTurns = mesh.CheckVLine(x1, y1, posY);
                            if (lineTurns == 0) break;
                            // The score is the leg's turns plus the corner path's turns from the
                            // candidate row to vb.
                            turns = mesh.CheckXY(x1, posY, x2, y2);
                            if (turns != 0)
                            {
                                if (turns + lineTurns < minC)
                                {
                                    bFound1 = 1;
                                    minC = turns + lineTurns;
                                    // bestShift is shared by both line phases but is read only
                                    // right after the phase that set it.
                                    bestShift = shift;
                                }
                                // A one-turn corner ends the fan-out, but the path is used at once
                                // only when the combined score is 2.
                                if (turns == 1)
                                    break;
                            }
                            if (j % 2 == 0)
                                shift = -shift + 1;
                            else
                                shift = -shift;
                        }
                        if (bFound1 != 0)  // found the position
                        {
                            pinY = y1 + (half + bestShift) * vStep;
                            if (minC == 2) goto Position;
                            bMoved = 1;
                        }
                    }
                    else
                    {
                        // Horizontal line to vertex
                        posX = x1 > x2 ? -step : step;
                        // Here posX holds a signed grid step toward x2, not a position; the column
                        // fan-out mirrors the row fan-out above, using CheckHLine for the leg from
                        // va and CheckYX for the rest.
                        count = (int)((x2 - x1 + posX / 2) / posX);
                        half = count >> 1;
                        shift = 0;
                        int bFound1 = 0;
                        for (j = 0; j < count; j++)
                        {
                            candX = x1 + (half + shift) * posX;
                            lineTurns = mesh.CheckHLine(y1, x1, candX);
                            if (lineTurns == 0) break;
                            turns = mesh.CheckYX(candX, y1, x2, y2);
                            if (turns != 0)
                            {
                                if (turns + lineTurns < minC)
                                {
                                    bFound1 = 1;
                                    minC = turns + lineTurns;
                                    bestShift = shift;
                                }
                                if (turns == 1)
                                    break;
                            }
                            if (j % 2 == 0)
                                shift = -shift + 1;
                            else
                                shift = -shift;
                        }
                        if (bFound1 != 0)  // found the position
                        {
                            pinX = x1 + (half + bestShift) * posX;
                            if (minC == 2) goto position1;
                            bMoved = 2;
                        }
                    }
                    if (lineTurns == 0 && pass >= 2) break;
                    state = state + dir;
                }

            
                // Horizontal line to vertical line
                // Defformantion the least
                maxX = maxY = minY = minX = 0;
                mesh.QueryBound(ref minX, ref maxX, ref minY, ref maxY);
                // gap is the spacing of the outer search: twice the step when the step is below
                // 0.2, else one step, so step 0.1 gives 0.2 and step 0.5 gives 0.5.
                if (step < 0.2)
                    gap = step * 2;
                else
                    gap = step;                
                int found = 0;
                // Rows above both ends are tried first, one gap at a time up to the mesh's maxY,
                // each as a vertical leg from va plus CheckXY to vb; rows below both ends are
                // searched only when nothing above beat minC.
                posY = y1 > y2 ? y1 : y2;
                posY = posY + gap;
                while (posY < maxY)
                {
                    lineTurns = mesh.CheckVLine(x1, y1, posY);
                    if (lineTurns == 0) break;
                    turns = mesh.CheckXY(x1, posY, x2, y2);
                    if (turns != 0)
                    {
                        if (turns + lineTurns < minC)
                        {
                         // found is set only on an improvement, so rows above that merely connect
                         // do not stop the downward search.
                         found = 1;
                            minC = turns + lineTurns;
                            pinY = posY;
                        }
                        if (turns == 1)
                            break;
                    }
                    posY = posY + gap;
                }
                if (found == 0)
                {
                    posY = y1 < y2 ? y1 : y2;
                    posY -= gap;
                    while (posY > minY)
                    {
                        lineTurns = mesh.CheckVLine(x1, y1, posY);
                        if (lineTurns == 0) break;
                        turns = mesh.CheckXY(x1, posY, x2, y2);
                        if (turns != 0)
                        {
                            if (turns + lineTurns < minC)
                            {
                                found = 1;
                                minC = turns + lineTurns;
                                pinY = posY;
                            }
                            if (turns == 1)
                                break;
                        }
                        posY = posY - gap;
                    }
                }
                
                // Found one
                if (found != 0)
                {
                    // A score of 2 is taken at once; any other improvement is held in bMoved and
                    // pinY while the column search may still beat it.
                    if (minC == 2) goto Position;
                    bMoved = 1;
                }
                

                // Vertical line to horizontal line
                // Default deformation the least
                posX = x1 > x2 ? x1 : x2;
                // The column search mirrors the row search: columns right of both ends up to maxX
                // first, then left of both down to minX, each as a horizontal leg from va plus
                // CheckYX to vb.
                posX = posX + gap;
                found = 0;
                while (posX < maxX)
                {
                    lineTurns = mesh.CheckHLine(y1, x1, posX);
                    if (lineTurns == 0) break;
                    turns = mesh.CheckYX(posX, y1, x2, y2);
                    if (turns != 0)
                    {
                        if (turns + lineTurns < minC)
                        {
                            found = 1;
                            minC = turns + lineTurns;
                            pinX = posX;
                        }
                        if (turns == 1)
                            break;
                    }
                    posX = posX + gap;
                }
                if (found == 0)
                {
                    posX = x1 < x2 ? x1 : x2;
                    posX -= gap;
                    while (posX > minX)
                    {
                        lineTurns = mesh.CheckHLine(y1, x1, posX);
                        if (lineTurns == 0) break;
                        turns = mesh.CheckYX(posX, y1, x2, y2);
                        if (turns != 0)
                        {
                            if (turns + lineTurns < minC)
                            {
                                found = 1;
                                minC = turns + lineTurns;
                                pinX = posX;
                            }
                            if (turns == 1)
                                break;
                        }
                        posX = posX - gap;
                    }
                }
                // Found one
                if (found != 0)
                {
                    if (minC == 2) goto position1;
                    bMoved = 2;
                }
                // Take the best connection found
                switch (bMoved)
                {
                    // minC only falls, so the last improvement wins, and the pin row or column
                    // stored with it is the one bMoved selects.
                    case 1:
                        goto Position;
                    case 2:
                        goto position1;
                }
                // Each round with no path counts toward MAXPINNED; at the limit the fallback below
                // runs.
                if (++tries >= MAXPINNED) break;

                // Move the second point
                posX = vb.m_X;
                posY = vb.m_Y;
                // vb steps out along its port direction by a growing amount: offset2 rises by step
                // each round, so with step 0.5 vb moves 0.5, then 1.0 more, then 1.5 more, ending
                // 0.5, 1.5 and 3.0 from its start. 'u' raises Y and 'd' lowers it.
                switch (direction2)
                {
                    case 'l':
                        posX = posX - offset2;
                        break;
                    case 'r':
                        posX = posX + offset2;
                        break;
                    case 'u':
                        posY = posY + offset2;
                        break;
                    case 'd':
                        posY = posY - offset2;
                        break;
                }
                vb.m_X = posX;
                vb.m_Y = posY;
                offset2 += step;
                // ToDvc is called after each change of a vertex's m_X or m_Y here, and on every
                // vertex this file creates.
                vb.ToDvc(env);

                // Move the first point
                posX = va.m_X;
                posY = va.m_Y;
                // va steps out the same way along direction, so both ends move away from their
                // ports before the next round checks the mesh again.
                switch (direction)
                {
                    case 'l':
                        posX = posX - offset1;
                        break;
                    case 'r':
                        posX = posX + offset1;
                        break;
                    case 'u':
                        posY = posY + offset1;
                        break;
                    case 'd':
                        posY = posY - offset1;
                        break;
                }
                va.m_X = posX;
                va.m_Y = posY;
                offset1 += step;
                va.ToDvc(env);
            }


            // Not connected if reach here
            // Reset original position first
            va.m_X = origX1;
            va.m_Y = origY1;
            vb.m_X = origX2;
            vb.m_Y = origY2;
            // Fallback: one corner at (x of vb, y of va) for a horizontal start, or (x of va, y of
            // vb) for a vertical one, giving an L-shaped path with no mesh check.
            if (va.m_cAttrib == 'x')
            {
                vc = new Vector(origX2, origY1, 'x');
                vc.ToDvc(env);
                vlist.Insert(nPinPoint, vc);
                // Adjust beginning point is possible
                if ((direction == 'r' && origX2 < origX1) || (direction == 'l' && origX2 > origX1))
                    va.m_X = origX2;
                    
                // From the corner at vb's X, the last leg into vb is vertical, so an 'x' label on
                // vb becomes 'y'.
                if (vb.m_cAttrib == 'x')
                {
                    vb.m_cAttrib = 'y';
                }
            }
            else
            {
                vc = new Vector(origX1, origY2, 'y');
                vc.ToDvc(env);
                vlist.Insert(nPinPoint, vc);
                // Vertical counterpart: when the start port faces away from vb's row, va's Y is
                // moved onto it; the last leg from the corner is horizontal, so a 'y' label on vb
                // becomes 'x'.
                if ((direction == 'u' && origY2 < origY1) || (direction == 'd' && origY2 > origY1))
                    va.m_Y = origY2;
                if (vb.m_cAttrib == 'y')
                    vb.m_cAttrib = 'x';
            }
            va.ToDvc(env);
            vb.ToDvc(env);
            return ;


        // Row route: vertical from va to (x1, pinY), horizontal to (x2, pinY), then vertical into
        // vb, which is relabelled 'y'; x1 and x2 are the ends as shifted in the last round.
        Position:
            vc = new Vector(x1, pinY, 'y');
            vc.ToDvc(env);
            vlist.Insert(nPinPoint, vc);
            
            vc = new Vector(x2, pinY, 'x');
            vc.ToDvc(env);
            nPinPoint++;
            vlist.Insert(nPinPoint, vc);
            vb.m_cAttrib = 'y';
            return ;


        // Column route: horizontal from va to (pinX, y1), vertical to (pinX, y2), then horizontal
        // into vb, which is relabelled 'x'.
        position1:
            vc = new Vector(pinX, y1, 'x');
            vc.ToDvc(env);
            vlist.Insert(nPinPoint, vc);
            
            vc = new Vector(pinX, y2, 'y');

            vc.ToDvc(env);
            nPinPoint++;
            vlist.Insert(nPinPoint, vc);
            vb.m_cAttrib = 'x';

        }


        /* 
        * Update the route in the configuration file.
        * Pin legs and split streams update their base stream.
        * The route of this stream and of its split streams is
        * written to the 'Route' node.
        */
        public void UpdateRoute(bool bOverride = false)
        {

            // A stream with a base stream writes nothing itself; the base stream is asked instead
            // with bOverride false, so the load check below applies there whatever was passed
            // here.
            if (m_baseStream != null)  // pin legs and also spilt streams
            {
                m_baseStream.UpdateRoute(false);
                return;
            }
            // Without the stream's configuration element there is nowhere to write.
            if (m_kbaseroot == null)
                return;


            // During an initial load with no version change, the stored route is left as read;
            // bOverride forces the write anyway.
            if (!bOverride)
            {
                if (m_parent.m_initialLoad == true && m_parent.m_versionChange == false)
                    return;
            }
            // Select 'Route' node with hiddenend ='0'
            XmlNode node = m_kbaseroot.SelectSingleNode("Routing/Route[@hiddenEnd='0']");
            bool bDump = false;
            if (node != null)
            {
                // XmlNode.RemoveAll clears attributes as well as children, which is why hiddenEnd
                // is added back first below.
                node.RemoveAll();
                bDump = true;
            }
            // If no Route node with hiddenEnd='0' exists, nothing is created or written.
            if (bDump)
            {
                XmlDocument doc = node.OwnerDocument;
                AddAttribute(doc, node, "hiddenEnd", "0");

                // SourceOff attribute is available for old version
                if (m_pPort[0] != null && m_pPort[0].Port.OffsetPort)
                {
                    AddAttribute(doc, node, "SourceOff", "true");
                }

                // SinkOff attribute is available for old version, not available for split stream
                StrConn pPort = m_pPort[1];
                // With split streams the sink is port 1 of the last split stream, the far end of
                // the whole chain.
                if (m_splitStreams != null && m_splitStreams.Count > 0)
                {
                    Stream pStream = m_splitStreams[m_splitStreams.Count - 1];
                    pPort = pStream.m_pPort[1];
                }
                if (pPort != null && pPort.Port.OffsetPort)
                {
                    AddAttribute(doc, node, "SinkOff", "true");
                }

                // The route is a vector now, just dump to disk
                foreach (Vector v in m_Route[0])
                {
                    XmlNode vnode = v.GenXml(doc);
                    node.AppendChild(vnode);
                }
                // Split streams' vertices follow this stream's, in list order, all as children of
                // the same Route node.
                if (m_splitStreams != null)
                {
                    foreach (Stream stream in m_splitStreams)
                    {
                        foreach (Vector v in stream.m_Route[0])
                        {
                            XmlNode vnode = v.GenXml(doc);
                            node.AppendChild(vnode);
                        }
                    }
                }
            }
        }

        // Align the fixed terminal to source or sink
        public Block AlignTerminal(Flowsheet flowsheet, double dx, double dy, bool blockMoveOnly = false)
        {
            // Only an IN or OUT terminal moves anything, otherwise null is returned. The source
            // block moves by (dx, dy) and the sink block by (-dx, -dy); with an offset of end
            // minus start, as PortAligned gives, either move closes the same gap.
            Block pBlock = null;
            if (m_nTerminal == (int)StreamTerminal.IN)
            {
                pBlock = m_pPort[0].Port.Block;
                // blockMoveOnly skips the history entry and is also passed on to Move.
                if (!blockMoveOnly)
                {
                    flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.Align, pBlock);
                }
                pBlock.Move(flowsheet, dx, dy, false, blockMoveOnly);
            }
            else if (m_nTerminal == (int)StreamTerminal.OUT)
            {
                pBlock = m_pPort[1].Port.Block;
                if (!blockMoveOnly)
                {
                    flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.Align, pBlock);
                }
                pBlock.Move(flowsheet, -dx, -dy, false, blockMoveOnly);
            }
            return pBlock;
        }



        // Align the smallest connections block to the larger
        public virtual Block AlignBlock(Flowsheet flowsheet, double dx, double dy)
        {
            Block sourceBlock = m_pPort[0].Port.Block;
            Block sinkBlock = m_pPort[1].Port.Block;
            // Connections are counted on the side given by the offset, 1 for a vertical move (dy
            // != 0), else 2; a tie is settled with ConnectionCount(0).
            int side = dy != 0 ? 1 : 2;
            int sourceCount = sourceBlock.ConnectionCount(side);
            int sinkCount = sinkBlock.ConnectionCount(side);
            if (sourceCount == sinkCount)
            {
                sourceCount = sourceBlock.ConnectionCount(0);
                sinkCount = sinkBlock.ConnectionCount(0);
            }
            // The block with fewer connections moves: a source with 1 and a sink with 3 moves the
            // source by (dx, dy); equal counts on both tests move the sink by (-dx, -dy).
            if (sourceCount < sinkCount)
            {
                flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.Align, sourceBlock);
                sourceBlock.Move(flowsheet, dx, dy, false, false);
                return sourceBlock;
            }
            flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.Align, sinkBlock);
            sinkBlock.Move(flowsheet, -dx, -dy, false, false);
            return sinkBlock;
        }

        // Move port to align on stream end (drag a port)
        public void AlignPort(Flowsheet flowsheet, int side, double dx, double dy)
        {
            // The new point is the port's current location plus the offset converted by its block;
            // MoveConnection gets bStandAlone false, so the single Align history entry recorded
            // here covers the whole move.
            StrConn pPort = m_pPort[side];
            flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.Align, pPort);
            float oldx, oldy, x, y;
            pPort.Port.GetLocation(out oldx, out oldy, true);
            char c = pPort.m_portdirection;
            pPort.Port.Block.ConvCoord((float)dx, (float)dy, out x, out y, true, true);
            MoveConnection(flowsheet, side, oldx + x, oldy + y, c, false);
        }

        // Drag the port or dock
        // The side is the offset side (position which moves)
        public virtual void MoveConnection(Flowsheet flowsheet, int side, double x, double y, char direction, bool bStandAlone = true)
        {
            // The history entry is made only for a direct drag; callers that record their own
            // entry pass false.
            StrConn pPort = m_pPort[side];
            if (bStandAlone)
                flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.MoveConnection, pPort);
            float ox, oy, ox2, oy2;
            // GetOffset turns the absolute point into the offset ox, oy, which is stored on the
            // stream connection before the port itself changes.
            pPort.Port.GetOffset((float)x, (float)y, out ox, out oy);
            // For a nonzero StreamIndex the location goes to m_pPort[StreamIndex + 1] instead of
            // the side's own connection, so StreamIndex 1 writes m_pPort[2].
            if (StreamIndex != 0)
            {
                int side2 = StreamIndex + 1;
                m_pPort[side2].SetLocation(ox, oy, direction);
            }
            else
             pPort.SetLocation(ox, oy, direction);
  
            int ix, iy;
            // ClonePort(0, 0) runs before SetOffset whenever the port has more than one connection
            // or the stream is an Edge.
            if (pPort.Port.m_connections.Count > 1 || this is Edge)
            {
                pPort.ClonePort(0,0);
  
            }
            pPort.Port.SetOffset((float)x, (float)y, direction);
            pPort.Port.GetLocation(flowsheet.Env, out ix, out iy);
            // The port's new location, read with flag false, is passed to MoveStreamEnd for end 1
            // - side together with the port's attribute.
            pPort.Port.GetLocation(out ox2, out oy2, false);
            MoveStreamEnd(1 - side, ox2, oy2, pPort.Port.Attrib); //real port


            // Marks the route as out of date now that an end has moved.
            NeedReroute = true;
        }

        // Verify both port in matching directions
        public virtual bool PortAligned(out double dx, out double dy)
        {
            // Returns true with dx = dy = 0 when no nudge is needed. Only two ports on one axis
            // facing opposite ways are checked; if the end lies ahead of the source port and the
            // ends are off line by more than 0.001 and less than 0.5, false is returned with that
            // offset, end minus start.
            bool bYes = true;
            dx = dy = 0;
            // A connection without a port on either end counts as aligned.
            if (m_pPort[0].Port == null || m_pPort[1].Port == null) return true;
            // Start and end are the first and last vertices of the current route
            // m_Route[m_nIndex].
            Vector routebegin = m_Route[m_nIndex][0];
            Vector routeend = m_Route[m_nIndex][m_Route[m_nIndex].Count - 1];
            Point fromdir = new Point(), todir = new Point();
            m_pPort[0].Port.GetDirection(ref fromdir, false);
            m_pPort[1].Port.GetDirection(ref todir, false);
            if (fromdir.X == 0 && todir.X == 0)
            {
                // Port outside of each other, and the distance is less than 0.5 meter
                if (fromdir.Y != todir.Y && ((fromdir.Y > 0 && routeend.m_Y > routebegin.m_Y) ||
                    (fromdir.Y < 0 && routeend.m_Y < routebegin.m_Y)) && (Math.Abs(routeend.m_X - routebegin.m_X) > 0.001 &&
                    Math.Abs(routeend.m_X - routebegin.m_X) < 0.5))
                {
                    bYes = false;
                    // Example: start (2, 0), end (2.3, 5), source facing +Y and sink facing -Y
                    // give dx = 0.3 and a result of false.
                    dx = (routeend.m_X - routebegin.m_X);
                }
            }
            else if (fromdir.Y == 0 && todir.Y == 0 && fromdir.X != todir.X)
            {
                // reverse of above
                if ((fromdir.X > 0 && routeend.m_X > routebegin.m_X) ||
                    (fromdir.X < 0 && routeend.m_X < routebegin.m_X))
                {
                    if (Math.Abs(routeend.m_Y - routebegin.m_Y) > 0.001 && Math.Abs(routeend.m_Y - routebegin.m_Y) < 0.5)
                    {
                        bYes = false;
                        dy = (routeend.m_Y - routebegin.m_Y);
                    }

                }
            }
            return bYes;
        }

        /// <summary>
        /// Gives two device-coordinate points around the end vector of side after it is shifted by
        /// (dx, dy): (x2, y2) one unit along the port direction and (x, y) one unit against it.
        /// Example: a shifted end at device (100, 50) with direction (1, 0) gives (99, 50) and
        /// (101, 50).
        /// </summary>
        public void GetAlignedPortPosition(Pfsenv env, int side, double dx, double dy, out double x, out double y, out double x2, out double y2)
        {
            Vector vector = GetEndVector(side);
            env.WcToDvc(vector.m_X + dx, vector.m_Y + dy, out x, out y);
            Point direction = new Point();
            m_pPort[side].Port.GetDirection(ref direction, true);
            double dist = 1.0 * 1;
            x2 = x + dist * direction.X; y2 = y + dist * direction.Y;
            x = x - dist * direction.X; y = y - dist * direction.Y;
        }

        /// <summary>
        /// Merges redundant vertices of m_Route[m_nIndex]: a vertex is dropped when the next one
        /// arrives along the same axis, lies on it within 0.01, or is a 't' or 'r' end in line with
        /// it. A 't' vertex is never dropped this way, and a dropped vertex passes its pinned flag,
        /// labels and snapped coordinate to the next one unless that one is 't'.
        /// </summary>
        public void OptimizeRoute()
        {
            Vector curVertex = null;
            int count = m_Route[m_nIndex].Count;
            if (count > 2)
            {
                // The last vertex's port label is saved because a merge into it can copy
                // curVertex's m_cPortAttrib; it is restored after the loop.
                char nPortDir = m_Route[m_nIndex][count - 1].m_cPortAttrib;
                for (int i = 0; i < count; i++)
                {
                    Vector v = m_Route[m_nIndex][i];
                    if (curVertex != null && curVertex.m_cAttrib != 't')
                    {
                        // Example: [A 'r', B 'x', C 'x', D 't'] gives, at C, a shared 'x' label
                        // with B, so C takes B's labels and B is removed, leaving [A, C, D].
                        if (curVertex.m_cAttrib == v.m_cAttrib ||
                            (Math.Abs(curVertex.m_X - v.m_X) < 0.01 && Math.Abs(curVertex.m_Y - v.m_Y) < 0.01) ||
                            ((v.m_cAttrib == 't' || v.m_cAttrib == 'r') && (curVertex.m_cAttrib == 'x' && Math.Abs(curVertex.m_Y - v.m_Y) < 0.01
                            || curVertex.m_cAttrib == 'y' && Math.Abs(curVertex.m_X - v.m_X) < 0.01)))
                        {
                            if (v.m_cAttrib != 't')
                            {
                                if (curVertex.m_bPinned)
                                    v.m_bPinned = true;
                                v.m_cAttrib = curVertex.m_cAttrib;
                                v.m_cPortAttrib = curVertex.m_cPortAttrib;
                                if (curVertex.m_cAttrib == 'x' && Math.Abs(curVertex.m_Y - v.m_Y) < 0.01)
                                    v.m_Y = curVertex.m_Y;
                                else if (curVertex.m_cAttrib == 'y' && Math.Abs(curVertex.m_X - v.m_X) < 0.01)
                                    v.m_X = curVertex.m_X;
                            }
                            m_Route[m_nIndex].Remove(curVertex);
                            // Removing curVertex moves v down to index i - 1; i-- keeps the loop
                            // on the element after v.
                            count--; i--;
                        }
                    }
                    curVertex = v;
                }
                count = m_Route[m_nIndex].Count;
                m_Route[m_nIndex][count - 1].m_cPortAttrib = nPortDir;
            }
            // Also reached when merging has left two vertices, because count was refreshed above;
            // nearly level or plumb ends are snapped so the one segment is exactly straight.
            if (count == 2)     // no connection needed, two vertices not in same line
            {
                curVertex = m_Route[m_nIndex][0];
                Vector v = m_Route[m_nIndex][1];
                // If force them in the same direction, that will keep the direction when deleting block in origin port
                if (Math.Abs(curVertex.m_Y - v.m_Y) < 0.01)
                    v.m_Y = curVertex.m_Y;
                else if (Math.Abs(curVertex.m_X - v.m_X) < 0.01)
                    v.m_X = curVertex.m_X;
            }
        }

        /// <summary>
        /// Makes m_Route[0] strictly orthogonal: interior vertices are relabelled from their
        /// coordinates, OptimizeRoute merges the current route, a corner vertex is inserted
        /// wherever neighbours differ in both m_nX and m_nY, and the label is placed last.
        /// </summary>
        public void FixRoute(Pfsenv env)
        {

            Vector curSegment = m_Route[0][0];
            char c;
            // The first and last vertices keep their labels; an interior vertex becomes 'x' when
            // level with the previous one within 0.05, 'y' when plumb with it, and is otherwise
            // left as is.
            for (int i = 1; i < m_Route[0].Count - 1; i++)
            {
                Vector segment = m_Route[0][i];
                if (Math.Abs(segment.m_Y - curSegment.m_Y) < 0.05)   // X direction
                    segment.m_cAttrib = 'x';
                else if (Math.Abs(segment.m_X - curSegment.m_X) < 0.05)
                    segment.m_cAttrib = 'y';
                curSegment = segment;
            }
            OptimizeRoute();

            Vector cstart = m_Route[0][0];
            c = char.MinValue;
            // c holds the axis of the segment that reached cstart; an 'r' start takes it from the
            // port, up or down giving 'y', else it stays char.MinValue and the else branch below
            // applies.
            if (cstart.m_cAttrib == 'r')
            {
                if (cstart.m_cPortAttrib == 'd' || cstart.m_cPortAttrib == 'u')
                    c = 'y';
                else
                    c = 'x';
            }
            for (int i = 1; i < m_Route[0].Count; i++)
            {
                Vector v = m_Route[0][i], nv = null;
                // This test uses the m_nX and m_nY fields, not m_X and m_Y.
                if (cstart.m_nX != v.m_nX && cstart.m_nY != v.m_nY)
                {
                    // Into a 't' end the corner follows the end's port: 'u' or 'd' gives (v.X,
                    // start Y) so the last leg is vertical, any other gives (start X, v.Y) so it
                    // is horizontal.
                    if (v.m_cAttrib == 't')
                    {
                        if (v.m_cPortAttrib == 'd' || v.m_cPortAttrib == 'u')
                            nv = new Vector(v.m_X, cstart.m_Y, 'x');
                        else
                            nv = new Vector(cstart.m_X, v.m_Y, 'y');
                    }
                    else  // there must be a vertical or horizontal line
                    {
                        // Otherwise the path turns off the previous axis: after an 'x' segment it
                        // goes vertical first to (start X, v.Y), else horizontal first to (v.X,
                        // start Y).
                        if (c == 'x')
                            nv = new Vector(cstart.m_X, v.m_Y, 'y');
                        else
                            nv = new Vector(v.m_X, cstart.m_Y, 'x');
                    }
                    nv.ToDvc(m_parent.Env);
                    m_Route[0].Insert(i, nv);
                    // The insert pushes v to i + 1; i++ moves the index onto v so the loop carries
                    // on after it, and c and cstart come from v, not the corner.
                    i++;

                }
                c = v.m_cAttrib;
                cstart = v;

            }


            // Both label coordinates at zero for the current index mean no label has been placed,
            // so a default spot is computed; otherwise the existing label is adjusted.
            if (m_labx[m_nIndex] == 0 && m_laby[m_nIndex] == 0)   // left down corner as (0,0)
            {
                DefaultLabelLoc(env, m_nIndex);
                return;
            }
            // fix label position
            FixLabelLoc(env);
        }

        /// <summary>
        /// Repairs the current route after coordinates shift: an 'r' vertex next to a 't' vertex is
        /// lined up with it along that port's axis, moving stored positions through MoveTerminal,
        /// and two neighbours on the same axis get a corner vertex between them.
        /// </summary>
        private void VerifyRoute()
        {
            const double Epsilon = 0.00001;
            Vector curVertex = null;
            int count = m_Route[m_nIndex].Count;     // contains terminal vector  |
            for (int i = 0; i < count; i++)
            {
                Vector v = m_Route[m_nIndex][i];
                if (curVertex != null)
                {

                    if (v.m_cAttrib == 'r' && curVertex.m_cAttrib == 't')
                    {
                        // A left or right port means a horizontal leg, so the Y values are made
                        // equal; up or down makes the X values equal.
                        if (curVertex.m_cPortAttrib == 'l' || curVertex.m_cPortAttrib == 'r')
                        {
                            v.m_Y = curVertex.m_Y;
                            MoveTerminal(1, v.m_X, v.m_Y);
                        }
                        else
                        {
                            v.m_X = curVertex.m_X;
                            MoveTerminal(1, v.m_X, v.m_Y);
                        }
                    }
                    else if (curVertex.m_cAttrib == 'r' && v.m_cAttrib == 't')
                    {
                        if (v.m_cPortAttrib == 'l' || v.m_cPortAttrib == 'r')
                        {
                            curVertex.m_Y = v.m_Y;
                            MoveTerminal(0, curVertex.m_X, curVertex.m_Y);
                        }
                        else
                        {
                            curVertex.m_X = v.m_X;
                            MoveTerminal(0, curVertex.m_X, curVertex.m_Y);
                        }
                    }
                    else
                    {
                        // For 'r' and 't' vertices the saved label m_cSavedAttrib is compared
                        // instead, so the same-axis test works on axis labels.
                        char chThisAttr = v.m_cAttrib;
                        if (chThisAttr == 'r' || chThisAttr == 't')
                            chThisAttr = v.m_cSavedAttrib;
                        char chLastAttr = curVertex.m_cAttrib;
                        if (chLastAttr == 'r' || chLastAttr == 't')
                            chLastAttr = curVertex.m_cSavedAttrib;
                        if (chLastAttr == chThisAttr)    // error condition
                        {
                            // to correct this, add one pos between them
                            Vector middleV = null;
                            // Example: cur (0, 0) and v (4, 2), both 'x', get a 'y' corner at (0,
                            // 2), so the route rises, then runs across; neighbours within Epsilon
                            // on the other axis get no corner.
                            if (chLastAttr == 'x' && Math.Abs(curVertex.m_Y - v.m_Y) >= Epsilon)
                                middleV = new Vector(curVertex.m_X, v.m_Y, 'y');
                            else if (chLastAttr == 'y' && Math.Abs(curVertex.m_X - v.m_X) >= Epsilon)
                                middleV = new Vector(v.m_X, curVertex.m_Y, 'x');
                            if (middleV != null)
                            {
                                m_Route[m_nIndex].Insert(i, middleV);
                                // count++ grows the loop bound with the list and i++ keeps v as
                                // the next curVertex.
                                count++; i++;
                            }

                        }
                        else if (v.m_cAttrib == 't')   // directly to it, small distances changed due to Align
                        {
                            // The vertex before a 't' end takes the end's coordinate on its own
                            // axis, making the last leg straight; moving along its own axis leaves
                            // its arriving segment straight too.
                            if (curVertex.m_cAttrib == 'x' && Math.Abs(curVertex.m_X - v.m_X) > Epsilon)
                                curVertex.m_X = v.m_X;
                            else if (curVertex.m_cAttrib == 'y' && Math.Abs(curVertex.m_Y - v.m_Y) > Epsilon)
                                curVertex.m_Y = v.m_Y;
                        }
                    }

                }
                curVertex = v;
            }
        }
        private void MoveTerminal(int side, float x, float y)
        {
            // Element 0 of m_bx and m_by is set for this stream whatever side is given; the port's
            // block is moved so that its port lands on the point.
            m_bx[0] = x;
            m_by[0] = y;
            // If move endpoint of three change,then the first and second block's port itsef must  be changed
            Block pBlock = m_pPort[side].Port.Block;
            if (pBlock != null)
            {
                // Example: port at (3, 4) and target (3, 5) shift the block's stored position by
                // (0, +1).
                float px, py;
                m_pPort[side].Port.GetLocation(out px, out py, false);
                pBlock.m_bx[0] += x - px;
                pBlock.m_by[0] += y - py;
            }
        }

        public override void ChangeGroup(string grouptype, string groupid, ref List<string> moved, bool triggered)
        {

            // Split pieces and pin legs hand the change to their base stream, which switches the
            // whole family.
            if (m_baseStream != null)
            {
                m_baseStream.ChangeGroup(grouptype, groupid, ref moved, triggered);
                return;
            }
            // Nothing happens when the stream has no group of the requested type.
            if ((grouptype == "Loop" && this.Loop == null) ||
                (grouptype == "Pipeline" && this.Pipeline == null)) return;
            SwitchGroup(grouptype, groupid, triggered);
            // IDs of each switched stream, split stream and tee go into moved, which the checks
            // below use so a block already switched is not entered again.
            moved.Add(GetID());
            if (m_splitStreams != null)
            {
                foreach (Stream stream in m_splitStreams)
                {
                    stream.SwitchGroup(grouptype, groupid, triggered);
                    moved.Add(stream.GetID());
                }
            }
            if (m_tees != null)
            {
                foreach (Tee tee in m_tees)
                {
                    tee.SwitchGroup(grouptype, groupid, triggered);
                    moved.Add(tee.GetID());
                }
            }
            if (triggered) return;   // triggered move, only go through downstream blocks

            Block pBlock;
            pBlock = m_pPort[0].Port.Block;
            if (pBlock.IsPipingComponent && pBlock.GroupID != groupid && !moved.Contains(pBlock.GetID()))
                pBlock.ChangeGroup(grouptype, groupid, ref moved, triggered);

            // The downstream block is the sink of the last split stream when any exist, else this
            // stream's own sink.
            if (m_splitStreams == null || m_splitStreams.Count == 0)
                pBlock = m_pPort[1].Port.Block;
            else
                pBlock = m_splitStreams[m_splitStreams.Count - 1].m_pPort[1].Port.Block;
            if (pBlock.IsPipingComponent && pBlock.GroupID != groupid && !moved.Contains(pBlock.GetID()))
                pBlock.ChangeGroup(grouptype, groupid, ref moved, triggered);
        }

        /// <summary>
        /// Writes a Stream element with ID, Source and Sink block IDs and the vertices of
        /// m_Route[0]; split streams are written by this same method as nested Stream elements
        /// under SplitStreams, and tees under Tees, each wrapper being created whenever its list is
        /// not null.
        /// </summary>
        public void Dump(XmlDocument doc, XmlNode root)
        {
            XmlNode node = doc.CreateElement("Stream");
            AddAttribute(doc, node, "ID", GetID());
            AddAttribute(doc, node, "Source", m_pPort[0].Port.Block.GetID());
            AddAttribute(doc, node, "Sink", m_pPort[1].Port.Block.GetID());
            root.AppendChild(node);

            foreach (Vector v in m_Route[0])
            {
                XmlNode vnode = v.GenXml(doc);
                node.AppendChild(vnode);
            }
            if (m_splitStreams != null)
            {
                XmlNode snode = doc.CreateElement("SplitStreams");
                node.AppendChild(snode);
                foreach (Stream stream in m_splitStreams)
                {
                    stream.Dump(doc, snode);
                }
            }
            if (m_tees != null)
            {
                XmlNode tnode = doc.CreateElement("Tees");
                node.AppendChild(tnode);
                foreach (Tee tee in m_tees)
                {
                    tee.Dump(doc, tnode);
                }
            }
        }
    }
}
