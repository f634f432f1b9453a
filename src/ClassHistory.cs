/*
 * Undo and redo snapshots of flowsheet objects are taken with Save and written back with Restore,
 * so Save must run on an instance before its Restore. HistoryBlock is the top level: it builds
 * HistoryRoute, HistoryConnection, HistoryStream and HistoryPipingSegment records for the streams
 * around a block. HistoryRoute in turn holds HistoryPfsPort and HistoryText records, and
 * HistoryGroupElement nests itself for drawing groups. On Restore, live objects are found again by
 * their saved names through flowsheet.SearchBlock or SearchDeleted. Each touched object is
 * reported into the caller's modified list as a string prefixed "S ", "DS " or "DB ". Several
 * restores first save the current route and swap it in, so the same record can be applied again to
 * reverse the change.
 */
using System;
using System.Collections.Generic;

namespace pfslib
{
    /// <summary>
    /// Snapshot of one block and the streams attached to it. The constructor's mode and PID flag
    /// decide which lists exist. The other members read those lists, and several of them act only
    /// in particular modes.
    /// </summary>
    public class HistoryBlock : HistoryObj
    {
        /// <summary>
        /// Selects what is recorded. Mode 0 keeps whole routes, as for a multiport block; any other
        /// mode keeps connections. Mode 1 enables RestoreConnection, modes 2 and 3 enable
        /// RemoveStreams and RestoreStreams, and mode 4 also keeps the clone flag and icon XML.
        /// </summary>
        private int m_mode;
        private bool m_PID;

        private int m_modifier;
        private float m_scale;	//scale in display
        /// <summary>
        /// For a PID block all three values come from GetScale. For other blocks only the x and y
        /// scales are stored and the angle stays 0.
        /// </summary>
        private double m_scalex;
        private double m_scaley;
        private double m_angle;

        /// <summary>
        /// Filled only for non-PID snapshots in mode 0, with one route for each connected stream on
        /// each port.
        /// </summary>
        private List<HistoryRoute> m_routeList;
        /// <summary>
        /// Filled only for non-PID snapshots in a nonzero mode. Restore may rewrite each entry's
        /// route and terminal fields so that a later call can reverse the change.
        /// </summary>
        private List<HistoryConnection> m_connList;
        /// <summary>
        /// Centerlines of the PID block's inlet and outlet streams, followed by any centerlines
        /// taken from the owner segment of a plain inline component.
        /// </summary>
        internal List<HistoryStream> m_centerlines;
        /// <summary>
        /// Index order matters to Restore: [0] is the owner segment, [1] is the extra outlet
        /// segment of a reducer or branch, and [2] onward are the branch segments.
        /// </summary>
        internal List<HistoryPipingSegment> m_segments;

        /// <summary>
        /// For a reducer or branch this is the owner's outlet centerline; otherwise it is the first
        /// centerline returned by GetLines, which may be null. SaveInlineComponent snapshots it.
        /// </summary>
        private CenterLine m_line;
        /// <summary>
        /// Set together with m_branchname from a branch segment. When several segments qualify, the
        /// last one visited wins.
        /// </summary>
        private CenterLine m_line2;
        /// <summary>
        /// The last outlet stream of a reducer or branch. RestoreInlineComponent deletes it and
        /// reroutes its sink back to the owner.
        /// </summary>
        private PipingSegment m_segment;
        private string m_branchname;

        private bool m_cloned;
        private string m_icondef;

        //inline component
        private HistoryPipingSegment m_inlineseg;
        /// <summary>
        /// These four fields are filled only by SaveInlineComponent and read only by
        /// RestoreInlineComponent.
        /// </summary>
        private HistoryStream m_inlinestream;
        private HistoryPipingSegment m_branchseg;
        private HistoryStream m_branchstream;

        /// <summary>
        /// Only the lists the mode needs are created. A PID snapshot has no route or connection
        /// lists and a non-PID one has no centerline lists, so the flag must match the kind of
        /// block later passed to Save.
        /// </summary>
        public HistoryBlock(int mode, bool PID)
        {
            m_mode = mode;
            m_PID = PID;
            if (PID)
            {
                m_centerlines = new List<HistoryStream>();
                m_segments = new List<HistoryPipingSegment>();
            }
            else
            {
                if (m_mode == 0)
                {
                    m_routeList = new List<HistoryRoute>();
                }
                else
                {
                    m_connList = new List<HistoryConnection>();
                }
            }
        }

        /// <summary>
        /// Always records scale and modifier, then branches on whether the block is a PID block.
        /// The PID branch also covers inline components and their segments; the other branch walks
        /// every port connection.
        /// </summary>
        public void Save(Block block)
        {
            m_modifier = block.Modifier;
            m_scale = block.Scale;
            if (block is PIDBlock)
            {
                PIDBlock blk = (PIDBlock)block;
                blk.GetScale(out m_scalex, out m_scaley, out m_angle);
                // Inlet streams store their line at index 1 and outlet streams store the line at
                // index 0. Restore later finds all of these by name alone.
                foreach (PIDStream stream in blk.InletStreams)
                {
                    HistoryStream hstream = new HistoryStream();
                    hstream.Save(stream.GetLine(1));
                    m_centerlines.Add(hstream);
                }
                foreach (PIDStream stream in blk.OutletStreams)
                {
                    HistoryStream hstream = new HistoryStream();
                    hstream.Save(stream.GetLine(0));
                    m_centerlines.Add(hstream);
                }
                if (blk is InlineComponent)
                {
                    InlineComponent ic = (InlineComponent)blk;
                    HistoryPipingSegment h = new HistoryPipingSegment();
                    // The owner segment is added first so it sits at index 0, which Restore relies
                    // on.
                    h.Save(ic.Owner);
                    m_segments.Add(h);
                    // Reducers and components of class "PipingNetworkBranch" carry a second
                    // segment, the last outlet stream, stored at index 1.
                    if (ic is Reducer || ic.Common.ComponentClass == "PipingNetworkBranch")
                    {
                        m_segment = (PipingSegment)ic.OutletStreams[ic.OutletStreams.Count - 1];
                        h = new HistoryPipingSegment();
                        h.Save(m_segment);
                        m_segments.Add(h);
                        if (ic.Common.ComponentClass == "PipingNetworkBranch")
                        {
                            // Every inlet or outlet segment that is neither the owner nor
                            // m_segment counts as a branch segment. Each one is appended, and the
                            // name and line are overwritten each time.
                            foreach (PipingSegment s in ic.InletStreams)
                            {
                                if (s != ic.Owner && s != m_segment)
                                {
                                    h = new HistoryPipingSegment();
                                    h.Save(s);
                                    m_segments.Add(h);
                                    m_branchname = s.Name;
                                    m_line2 = s.GetLine(1);
                                }
                            }
                            foreach (PipingSegment s in ic.OutletStreams)
                            {
                                if (s != ic.Owner && s != m_segment)
                                {
                                    h = new HistoryPipingSegment();
                                    h.Save(s);
                                    m_segments.Add(h);
                                    m_branchname = s.Name;
                                    m_line2 = s.GetLine(0);
                                }
                            }
                        }
                        m_line = ic.Owner.GetLine(1); //outlet centerline
                    }
                    else
                    {
                        // GetLines fills up to two centerlines around this component; null entries
                        // are skipped, but m_line keeps the first even when it is null.
                        CenterLine[] centerlines = new CenterLine[2];
                        ic.Owner.GetLines(ic, out centerlines[0], out centerlines[1]);
                        m_line = centerlines[0];
                        for (int i = 0; i < 2; i++)
                        {
                            if (centerlines[i] != null)
                            {
                                HistoryStream h1 = new HistoryStream();
                                h1.Save(centerlines[i]); //save associated inline piping segment centerlines
                                m_centerlines.Add(h1);
                            }
                        }
                    }
                }
            }
            else
            {
                // Non-PID blocks keep only axis scales; no angle is read.
                m_scalex = block.ScaleX;
                m_scaley = block.ScaleY;
                foreach (Port port in block.Ports)
                {
                    // Connections without a stream are skipped. A block with two ports on the same
                    // stream records that stream twice.
                    foreach (StrConn strconn in port.m_connections)
                    {
                        if (strconn.Stream != null)
                        {
                            if (m_mode == 0)
                            {
                                HistoryRoute hs = new HistoryRoute();
                                hs.Save(strconn.Stream);
                                m_routeList.Add(hs);
                            }
                            else
                            {
                                HistoryConnection hc = new HistoryConnection();
                                hc.Save(strconn);
                                m_connList.Add(hc);
                            }
                        }
                    }
                }
                // Mode 4 also captures the clone flag and the icon's inner XML, so an icon change
                // can be reversed.
                if (m_mode == 4)
                {
                    m_cloned = block.Cloned;
                    m_icondef = block.Icon.XmlNode.InnerXml;
                }
            }
        }

        /// <summary>
        /// Applies scale and modifier first, then the PID or connection-specific state, and finally
        /// refreshes the block region. Only values that differ from the live block trigger their
        /// update calls.
        /// </summary>
        public void Restore(Flowsheet flowsheet, Block block, ref List<string> modified)
        {
            // The tolerance keeps float noise from forcing a rescale. For example, 1.0 against
            // 1.000004 differs by 4e-6 and is left alone.
            if (Math.Abs(m_scale - block.Scale) > 0.00001)
            {
                block.Scale = m_scale; //also restore scale
                block.UpdateScale(flowsheet.Env);
            }
            if (m_modifier != block.Modifier)
            {
                block.Modifier = m_modifier;
                block.UpdateModifier();
            }
            if (block is PIDBlock)
            {
                PIDBlock blk = (PIDBlock)block;
                blk.SetScale(m_scalex, m_scaley, m_angle);
                if (blk is InlineComponent)
                {
                    InlineComponent ic = (InlineComponent)blk;
                    // The owner segment's components are restored before the second segment is
                    // brought back and reconnected.
                    m_segments[0].Restore(flowsheet, ic.Owner);
                    if (blk is Reducer || blk.Common.ComponentClass == "PipingNetworkBranch")
                    {
                        // This is the mirror of RestoreInlineComponent: the extra segment is
                        // brought back and its sink is reconnected at index 0 from the owner to
                        // m_segment.
                        RestoreObject(flowsheet, ref modified, m_segment);
                        m_segments[1].Restore(flowsheet, m_segment);
                        m_segment.Sink.Reconnect(0, ic.Owner, m_segment);
                        if (blk.Common.ComponentClass == "PipingNetworkBranch")
                        {
                            // The branch segment is found by the name kept in Save and restored
                            // from index 2, the first branch segment that was appended.
                            PipingSegment ps = (PipingSegment)flowsheet.SearchBlock(m_branchname, Pfsobj.STREAM);
                            m_segments[2].Restore(flowsheet, ps);
                            AddToModified(ref modified, "S " + m_segments[2].m_name);
                        }
                    }
                }
                // Each centerline is looked up by its saved name. Missing ones are skipped, and
                // the owning segment's name is reported.
                foreach (HistoryStream hstream in m_centerlines)
                {
                    CenterLine centerline = (CenterLine)flowsheet.SearchBlock(hstream.m_name, Pfsobj.STREAM);
                    if (centerline != null)
                    {
                        AddToModified(ref modified, "S " + centerline.Owner.Name);
                        hstream.Restore(flowsheet, centerline);
                    }
                }
            }
            else
            {
                // The getters fall back to the uniform scale, so an axis scale is written back
                // only when it differs; writing the fallback would give the block an axis scale.
                if (block.ScaleX != (float)m_scalex)
                    block.ScaleX = (float)m_scalex;
                if (block.ScaleY != (float)m_scaley)
                    block.ScaleY = (float)m_scaley;
                // The icon XML is written before ReloadXml, and ports and the stored XML are
                // updated only after the reload.
                if (m_mode == 4)
                {
                    block.Cloned = m_cloned;
                    block.Icon.XmlNode.InnerXml = m_icondef;
                    block.Icon.ReloadXml();
                    block.UpdatePorts();
                    block.UpdateKBaseXml("icon");
                }
                if (m_mode == 0)
                { //multiport block
                    // Each stream is found by name. Streams no longer present are skipped
                    // silently.
                    foreach (HistoryRoute hs in m_routeList)
                    {
                        Stream stream = (Stream)flowsheet.SearchBlock(hs.m_streamName, Pfsobj.STREAM);
                        if (stream != null)
                        {
                            AddToModified(ref modified, "S " + stream.GetID());
                            hs.Restore(flowsheet, stream);
                        }
                    }
                }
                else
                { //break stream/connect block
                    // Each saved connection is re-established on the stream end given by m_side,
                    // and its route is replaced.
                    foreach (HistoryConnection hc in m_connList)
                    {
                        Stream stream = (Stream)flowsheet.SearchBlock(hc.m_route.m_streamName, Pfsobj.STREAM);
                        if (stream != null)
                        {
                            AddToModified(ref modified, "S " + stream.GetID());
                        }
                        if (stream != null)
                        {
                            // m_side is 0 or 1 and picks the stream's end that touched this block.
                            StrConn port = stream.m_pPort[hc.m_side];
                            // Both terminal bitmasks must share a bit. For example, a stream with
                            // 1 and a block with 3 give 1 & 3 = 1, so the block counts as a
                            // terminal.
                            if (stream.m_nTerminal != 0 && (stream.m_nTerminal & port.Port.Block.m_nTerminal) != 0)
                            { //handle terminal and connected block
                                // The terminal block and port are stored on the connection so
                                // RestoreConnection can reattach them later. This is skipped for
                                // class-0 streams when the block's group type is "Pipeline".
                                if (stream.m_nStrClass != 0 || block.GroupType != "Pipeline")
                                {
                                    hc.m_terminal = port.Port.Block;
                                    hc.m_terminalPort = port.Port.IconPortName;
                                    AddToModified(ref modified, "DB " + hc.m_terminal.GetID());
                                }
                            }
                            // The end is disconnected first and then reconnected to the block and
                            // port recorded in Save, without the flag RestoreConnection passes.
                            port.Disconnect(flowsheet);
                            port.Reconnect(flowsheet, hc.m_BlockName, hc.m_PortName, false);
                            // The current route is captured before the saved one is applied and
                            // then stored in its place, so the next Restore call swaps back.
                            HistoryRoute hr = new HistoryRoute(); //save for undo
                            hr.Save(stream);
                            hc.m_route.Restore(flowsheet, stream);
                            hc.m_route = hr;
                        }
                    }
                }
            }
            // The region is refreshed last because scale, ports and attached routes may all have
            // changed above.
            block.UpdateRegion(flowsheet);
        }

        /// <summary>
        /// Returns the stream of the first saved connection, or whatever SearchBlock returns when
        /// the name is gone. It needs a non-empty connection list, so it throws on PID or mode 0
        /// snapshots and when nothing was connected.
        /// </summary>
        public Stream GetStream(Flowsheet flowsheet)
        {
            HistoryConnection hc = m_connList[0];
            return (Stream)flowsheet.SearchBlock(hc.m_route.m_streamName, Pfsobj.STREAM);
        }

        public void RestoreConnection(Flowsheet flowsheet, Block block, ref List<string> modified)
        { //move block back to its original location
            if (m_mode != 1)
            {
                return;
            }
            foreach (HistoryConnection hc in m_connList)
            {
                Stream stream = (Stream)flowsheet.SearchBlock(hc.m_route.m_streamName, Pfsobj.STREAM);
                if (stream != null)
                {
                    AddToModified(ref modified, "S " + stream.GetID());
                    if (hc.m_terminal != null) //restore terminal
                    {
                        RestoreObject(flowsheet, ref modified, hc.m_terminal);
                        // The terminal is restored before reconnecting, and it is reconnected by
                        // its ID and saved port name with the flag set to true.
                        stream.m_pPort[hc.m_side].Reconnect(flowsheet, hc.m_terminal.GetID(), hc.m_terminalPort, true);
                    }
                    HistoryRoute hr = new HistoryRoute(); //save for undo
                    hr.Save(stream);
                    hc.m_route.Restore(flowsheet, stream);
                    hc.m_route = hr;
                }
            }
        }

        /// <summary>
        /// Works only in modes 2 and 3. For each saved stream other than the excluded one, the end
        /// away from this block is disconnected and the stream is reported as "DS ".
        /// </summary>
        public void RemoveStreams(Flowsheet flowsheet, Block block, Stream excluded, ref List<string> modified)
        {
            if (m_mode != 2 && m_mode != 3)
            {
                return;
            }
            foreach (HistoryConnection hc in m_connList)
            {
                Stream stream = (Stream)flowsheet.SearchBlock(hc.m_route.m_streamName, Pfsobj.STREAM);
                if (stream != null && stream != excluded)
                {
                    AddToModified(ref modified, "DS " + stream.GetID());
                    // 1 - m_side picks the opposite end: side 0 gives 1 and side 1 gives 0.
                    StrConn port = stream.m_pPort[1 - hc.m_side]; //the other side
                    port.Disconnect(flowsheet);
                    // A far block with nonzero terminal flags is reported as "DB " as well.
                    if (port.Port.Block.m_nTerminal != 0)
                    {
                        AddToModified(ref modified, "DB " + port.Port.Block.GetID());
                    }
                }
            }
        }

        /// <summary>
        /// Undoes RemoveStreams: streams are looked up among deleted objects, not live ones. The
        /// stream and the block on its far end are both restored before they are reconnected.
        /// </summary>
        public void RestoreStreams(Flowsheet flowsheet, Block block, Stream excluded, ref List<string> modified)
        {
            if (m_mode != 2 && m_mode != 3)
            {
                return;
            }
            foreach (HistoryConnection hc in m_connList)
            {
                Stream stream = (Stream)flowsheet.SearchDeleted(hc.m_route.m_streamName, Pfsobj.STREAM);
                if (stream != null && stream != excluded)
                {
                    RestoreObject(flowsheet, ref modified, stream);
                    StrConn port = stream.m_pPort[1 - hc.m_side]; //the other side
                    RestoreObject(flowsheet, ref modified, port.Port.Block);
                    // Reconnects using the block name and port name still held on the connection,
                    // so no saved values are needed here.
                    port.Reconnect(flowsheet, port.m_BlockName, port.Port.IconPortName, false);
                }
            }
        }

        /// <summary>
        /// Must follow Save, which sets m_line, m_line2 and m_branchname. It records the owner
        /// segment and the centerline as they are at this call, plus the branch segment and line
        /// for a "PipingNetworkBranch".
        /// </summary>
        public void SaveInlineComponent(Flowsheet flowsheet, InlineComponent ic)
        {
            m_inlineseg = new HistoryPipingSegment();
            m_inlineseg.Save(ic.Owner);
            m_inlinestream = new HistoryStream();
            m_inlinestream.Save(m_line);
            if (ic.Common.ComponentClass == "PipingNetworkBranch")
            {
                m_branchseg = new HistoryPipingSegment();
                PipingSegment seg = (PipingSegment)flowsheet.SearchBlock(m_branchname, Pfsobj.STREAM);
                m_branchseg.Save(seg);
                m_branchstream = new HistoryStream();
                m_branchstream.Save(m_line2);
            }
        }

        /// <summary>
        /// Reverses the segment insertion done in Restore: deletes m_segment, points its sink back
        /// at the owner, then reapplies the inline snapshot taken by SaveInlineComponent.
        /// </summary>
        public void RestoreInlineComponent(Flowsheet flowsheet, InlineComponent ic, ref List<string> modified)
        {
            if (ic is Reducer || ic.Common.ComponentClass == "PipingNetworkBranch")
            {
                AddToModified(ref modified, "DS " + m_segment.Name);
                flowsheet.DeleteObject(m_segment);
                m_segment.Sink.Reconnect(0, m_segment, ic.Owner);
            }
            // HistoryStream.Save returns at once for a null stream, so the inline line is restored
            // only when one existed.
            if (m_line != null)
            {
                m_inlinestream.Restore(flowsheet, m_line);
            }
            m_inlineseg.Restore(flowsheet, ic.Owner);
            if (ic.Common.ComponentClass == "PipingNetworkBranch")
            {
                // The branch centerline is restored before its segment, and the segment is found
                // again by name.
                m_branchstream.Restore(flowsheet, m_line2);
                PipingSegment seg = (PipingSegment)flowsheet.SearchBlock(m_branchname, Pfsobj.STREAM);
                m_branchseg.Restore(flowsheet, seg);
                AddToModified(ref modified, "S " + m_branchname);
            }
        }
    }

    /// <summary>
    /// Snapshot of one stream's route and end attachments. Centerlines keep their PID ports and
    /// port positions. Other streams keep source and sink names, terminal blocks and their
    /// position, and their place among split streams.
    /// </summary>
    public class HistoryStream : HistoryObj
    {
        internal string m_name;
        internal HistoryRoute m_route;
        /// <summary>
        /// Block IDs and icon port names of each connected end, left null for an unconnected end.
        /// </summary>
        internal string m_SourceBlock;
        internal string m_SinkBlock;
        internal string m_SourcePort;
        internal string m_SinkPort;
        /// <summary>
        /// Live block references rather than copies. m_terminal2 is set only for BOTH terminals
        /// with a connected sink.
        /// </summary>
        internal Block m_terminal;
        internal Block m_terminal2;
        internal Block m_block;
        /// <summary>
        /// Position of m_terminal, recomputed by SwapTerminal.
        /// </summary>
        internal float m_x;
        internal float m_y;
        //PID centerline
        internal PIDPort m_inport;
        /// <summary>
        /// Live port references, set back on the centerline in Restore, while the HistoryPIDPort
        /// fields keep their saved positions.
        /// </summary>
        internal PIDPort m_outport;
        internal HistoryPIDPort m_hinport;
        internal HistoryPIDPort m_houtport;

        //split stream for inline components
        internal int m_splitStreamPosition;
        /// <summary>
        /// A new list holding the same split stream objects, so later edits to the stream's own
        /// list do not change it.
        /// </summary>
        internal List<Stream> m_splitStreams;

        public HistoryStream()
        {
            m_terminal = null;
            m_block = null;
        }

        /// <summary>
        /// A null stream leaves the record empty, with m_route null.
        /// </summary>
        public void Save(Stream stream)
        {
            if (stream == null)
            {
                return;
            }
            m_name = stream.GetID();
            m_route = new HistoryRoute();
            m_route.Save(stream);
            if (stream is CenterLine)
            {
                CenterLine cl = (CenterLine)stream;
                m_inport = cl.GetPort(0);
                m_outport = cl.GetPort(1);
                if (m_inport != null)
                {
                    m_hinport = new HistoryPIDPort();
                    m_hinport.Save(m_inport);
                }
                if (m_outport != null)
                {
                    m_houtport = new HistoryPIDPort();
                    m_houtport.Save(m_outport);
                }
            }
            else
            {
                if (stream.m_pPort[0] != null)
                {
                    m_SourceBlock = stream.m_pPort[0].Port.Block.GetID();
                    m_SourcePort = stream.m_pPort[0].Port.IconPortName;
                }
                if (stream.m_pPort[1] != null)
                {
                    m_SinkBlock = stream.m_pPort[1].Port.Block.GetID();
                    m_SinkPort = stream.m_pPort[1].Port.IconPortName;
                }
                // IN takes the source block and OUT the sink block. BOTH takes each block whose
                // end is connected, the source into m_terminal and the sink into m_terminal2.
                if (stream.m_nTerminal == (int)StreamTerminal.IN && stream.m_pPort[0] != null)
                {
                    m_terminal = stream.m_pPort[0].Port.Block;
                }
                else if (stream.m_nTerminal == (int)StreamTerminal.OUT && stream.m_pPort[1] != null)
                {
                    m_terminal = stream.m_pPort[1].Port.Block;
                }
                else if (stream.m_nTerminal == (int)StreamTerminal.BOTH)
                {
                    if (stream.m_pPort[0] != null)
                    {
                        m_terminal = stream.m_pPort[0].Port.Block;
                    }
                    if (stream.m_pPort[1] != null)
                    {
                        m_terminal2 = stream.m_pPort[1].Port.Block;
                    }
                }
                if (m_terminal != null)
                {
                    m_x = m_terminal.m_bx[0]; //original location
                    m_y = m_terminal.m_by[0];
                }
                if (stream.m_baseStream != null)
                {
                    m_splitStreamPosition = stream.m_baseStream.m_splitStreams.IndexOf(stream);
                }
                else
                {
                    m_splitStreamPosition = -1;
                }
                if (stream.m_splitStreams != null && stream.m_splitStreams.Count > 0)
                {
                    m_splitStreams = new List<Stream>();
                    for (int i = 0; i < stream.m_splitStreams.Count; i++)
                    {
                        m_splitStreams.Add(stream.m_splitStreams[i]);
                    }
                }
            }
        }

        /// <summary>
        /// The route is restored first. The rest depends on whether the stream is a centerline or a
        /// plain stream.
        /// </summary>
        public void Restore(Flowsheet flowsheet, Stream stream)
        {
            m_route.Restore(flowsheet, stream);
            if (stream is CenterLine)
            {
                CenterLine cl = (CenterLine)stream;
                // The original port objects are reattached before their saved positions and
                // attributes are applied to them.
                cl.SetPort(0, m_inport);
                cl.SetPort(1, m_outport);
                if (m_hinport != null)
                {
                    m_hinport.Restore(flowsheet, cl.GetPort(0));
                }
                if (m_houtport != null)
                {
                    m_houtport.Restore(flowsheet, cl.GetPort(1));
                }
                // A zero shift is applied after the ports are placed.
                cl.Shift(flowsheet, 0, 0, float.NaN, float.NaN);
            }
            else
            {
                // Puts the stream back into its base stream's split list. In range, it goes at the
                // saved index; an empty list simply gets it added; otherwise it goes in before the
                // last element. For example, with 3 entries and a saved index of 5 it is inserted
                // at index 2.
                if (m_splitStreamPosition >= 0)
                {
                    Stream baseStream = stream.m_baseStream;
                    if (baseStream.m_splitStreams.Count <= m_splitStreamPosition)
                    {
                        if (baseStream.m_splitStreams.Count == 0)
                        {
                            baseStream.m_splitStreams.Add(stream);
                        }
                        else
                        {
                            baseStream.m_splitStreams.Insert(stream.m_baseStream.m_splitStreams.Count - 1, stream);
                        }
                    }
                    else
                    {
                        baseStream.m_splitStreams.Insert(m_splitStreamPosition, stream);
                    }
                }
                // Each saved split stream is re-pointed to this stream as its base and registered
                // through AddSplitStream.
                if (m_splitStreams != null)
                {
                    for (int i = 0; i < m_splitStreams.Count; i++)
                    {
                        m_splitStreams[i].m_baseStream = stream;
                        stream.AddSplitStream(m_splitStreams[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Swaps the two terminal blocks and reads the new m_terminal's position. m_terminal2 must
        /// be non-null beforehand or the position read throws.
        /// </summary>
        public void SwapTerminal()
        {
            Block t = m_terminal;
            m_terminal = m_terminal2;
            m_terminal2 = t;
            m_x = m_terminal.m_bx[0];
            m_y = m_terminal.m_by[0];
        }
    }
    
    /// <summary>
    /// Snapshot of a split stream's route and the Port objects at both ends. Save dereferences both
    /// ends, so both must be connected.
    /// </summary>
    public class HistorySplitStream : HistoryObj
    {
        internal string m_name;
        internal HistoryRoute m_route;
        internal Port m_source;
        internal Port m_sink;

        public HistorySplitStream()
        {
        }

        public void Save(Stream stream)
        {
            m_name = stream.GetID();
            m_route = new HistoryRoute();
            m_route.Save(stream);
            m_source = stream.m_pPort[0].Port;
            m_sink = stream.m_pPort[1].Port;
        }

        /// <summary>
        /// After the route, each end is reconnected at index 0 only when its current port differs
        /// from the saved one.
        /// </summary>
        public void Restore(Flowsheet flowsheet, Stream stream)
        {
            m_route.Restore(flowsheet, stream);
            StrConn conn = stream.m_pPort[0];
            if (conn.Port != m_source)
            {
                conn.Disconnect(flowsheet);
                conn.Connect(m_source, 0);
            }
            conn = stream.m_pPort[1];
            if (conn.Port != m_sink)
            {
                conn.Disconnect(flowsheet);
                conn.Connect(m_sink, 0);
            }
        }
    }

    /// <summary>
    /// Snapshot of a stream together with its tees and each of its split streams.
    /// </summary>
    public class HistorySuperStream : HistoryObj
    {
        internal HistorySplitStream m_stream;
        internal List<HistorySplitStream> m_splitStreams;
        internal List<Tee> m_tees;

        public HistorySuperStream()
        {
            m_splitStreams = new List<HistorySplitStream>();
            m_tees = new List<Tee>();
        }

        /// <summary>
        /// The tee objects themselves are kept, not copies. Each split stream gets its own
        /// HistorySplitStream in list order.
        /// </summary>
        public void Save(Stream stream)
        {
            foreach (Tee tee in stream.m_tees)
            {
                m_tees.Add(tee);
            }
            m_stream = new HistorySplitStream();
            m_stream.Save(stream);
            foreach (Stream s in stream.m_splitStreams)
            {
                HistorySplitStream h = new HistorySplitStream();
                h.Save(s);
                m_splitStreams.Add(h);
            }
        }

        /// <summary>
        /// Matches by position. Tees are written into existing slots, so stream.m_tees must have at
        /// least as many entries as were saved. Split stream i is restored from record i.
        /// </summary>
        public void Restore(Flowsheet flowsheet, Stream stream, ref List<string> modified)
        {
            int count = m_tees.Count;
            for (int i = 0; i < count; i++)
            {
                stream.m_tees[i] = m_tees[i];
            }
            m_stream.Restore(flowsheet, stream);
            AddToModified(ref modified, "S " + m_stream.m_name);
            count = m_splitStreams.Count;
            for (int i = 0; i < count; i++)
            {
                m_splitStreams[i].Restore(flowsheet, stream.m_splitStreams[i]);
                AddToModified(ref modified, "S " + m_splitStreams[i].m_name);
            }
        }
    }

    /// <summary>
    /// Position, angle and attribute of one PID port.
    /// </summary>
    public class HistoryPIDPort : HistoryObj
    {
        private double m_angle;
        private char m_attrib;	//N normal F flip
        private double m_x;
        private double m_y;

        public HistoryPIDPort()
        {
        }

        public void Save(PIDPort port)
        {
            m_x = port.X;
            m_y = port.Y;
            m_angle = port.Angle;
            m_attrib = port.Attrib;
        }

        /// <summary>
        /// Position is restored through SetPosition with false, then the attribute is set directly.
        /// </summary>
        public void Restore(Flowsheet flowsheet, PIDPort port)
        {
            port.SetPosition(m_x, m_y, m_angle, false);
            port.Attrib = m_attrib;
        }
    }
    
    /// <summary>
    /// Snapshot of a piping segment's ordered components and the IDs of the blocks at its two ends.
    /// </summary>
    public class HistoryPipingSegment : HistoryObj
    {
        internal string m_name;
        private List<BaseObj> m_orderedcomponents;
        private string m_fromid;
        private string m_toid;

        public HistoryPipingSegment()
        {
            m_orderedcomponents = new List<BaseObj>();
        }

        public void Save(PipingSegment segment)
        {
            m_name = segment.Name;
            m_fromid = segment._fromid;
            m_toid = segment._toid;
            segment.SaveComponents(ref m_orderedcomponents);
        }

        /// <summary>
        /// Components are restored first. An end is relinked only when its saved ID differs, and
        /// the ID is written even if no block with that ID is found.
        /// </summary>
        public void Restore(Flowsheet flowsheet, PipingSegment segment)
        {
            segment.RestoreComponents(ref m_orderedcomponents);
            if (m_fromid != segment._fromid)
            {
                segment._fromid = m_fromid;
                PIDBlock fromComponent = (PIDBlock)flowsheet.SearchBlock(m_fromid, Pfsobj.BLOCK); //a pidblock or inlinecomponent
                if (fromComponent != null)
                {
                    segment.Source = fromComponent;
                }
            }
            if (m_toid != segment._toid)
            {
                segment._toid = m_toid;
                PIDBlock toComponent = (PIDBlock)flowsheet.SearchBlock(m_toid, Pfsobj.BLOCK); //a pidblock or inlinecomponent
                if (toComponent != null)
                {
                    segment.Sink = toComponent;
                }
            }
        }
    }

    /// <summary>
    /// Records one property of a piping segment, chosen by the subcode: the diameter for Property,
    /// or the owner ID for Owner. Other subcodes and other object types do nothing.
    /// </summary>
    public class HistoryProperty : HistoryObj
    {
        //segment
        private HistorySubcode m_subcode;
        private string m_diameter;
        private string m_owner;

        /// <summary>
        /// The subcode is fixed at construction and cannot change afterwards.
        /// </summary>
        public HistoryProperty(HistorySubcode subcode)
        {
            m_subcode = subcode;
        }

        public HistorySubcode Subcode
        {
            get
            {
                return m_subcode;
            }
        }

        public void Save(Pfsobj obj)
        {
            if (obj is PipingSegment)
            {
                PipingSegment segment = (PipingSegment)obj;
                if (m_subcode == HistorySubcode.Property)
                {
                    m_diameter = segment.Diameter;
                }
                else if (m_subcode == HistorySubcode.Owner)
                {
                    m_owner = segment.Owner.GetID;
                }
            }
        }

        public void Restore(Flowsheet flowsheet, Pfsobj obj)
        {
            if (obj is PipingSegment)
            {
                PipingSegment segment = (PipingSegment)obj;
                if (m_subcode == HistorySubcode.Property)
                {
                    // The check runs before the assignment. If this segment held the maximum
                    // diameter, changing it may move the maximum, so a full rescan replaces the
                    // single-segment refresh. For example, with a maximum of 10 and this segment
                    // at 10, a rescan is done.
                    bool rescan = segment.GetDiameter() == flowsheet.PID.MaxDiameter;
                    segment.Diameter = m_diameter;
                    if (rescan)
                    {
                        flowsheet.PID.ScanMaxDiameter();
                    }
                    else
                    {
                        segment.SetColorAndWidth();
                        flowsheet.FireEvent("RefreshSegment", segment.Name);
                    }
                }
                else if (m_subcode == HistorySubcode.Owner)
                {
                    // The owner is not set here. Instead a "SegmentOwner" event is fired carrying
                    // "segmentName,ownerId", and only when the owner differs.
                    if (segment.Owner.GetID != m_owner)
                    {
                        flowsheet.FireEvent("SegmentOwner", segment.Name + "," + m_owner);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Snapshot of one stream-to-port connection with the stream's route. HistoryBlock uses it to
    /// disconnect, reconnect and reattach terminals.
    /// </summary>
    public class HistoryConnection : HistoryObj
    {
        internal HistoryRoute m_route;
        internal float m_x;
        internal float m_y;
        internal char m_portdirection;
        internal string m_BlockName;
        internal string m_PortName;
        /// <summary>
        /// Which end of the stream this is, 0 or 1, used as the index into m_pPort.
        /// </summary>
        internal int m_side;
        //disconnected terminal (used with split stream/merge connection)
        internal Block m_terminal;
        internal string m_terminalPort;

        public HistoryConnection()
        {
            m_terminal = null;
        }

        public void Save(StrConn conn)
        {
            m_route = new HistoryRoute();
            m_route.Save(conn.Stream);
            m_x = conn.m_x;
            m_y = conn.m_y;
            m_portdirection = conn.m_portdirection;
            m_BlockName = conn.m_BlockName;
            m_PortName = conn.Port.IconPortName;
            m_side = conn.m_side;
            if (conn.Port.Block.m_nTerminal != 0)
            {
                m_terminal = conn.Port.Block;
            }
        }

        /// <summary>
        /// Writes the plain fields back onto the connection and restores the route. The port name
        /// and terminal are left for HistoryBlock to use.
        /// </summary>
        public void Restore(Flowsheet flowsheet, StrConn conn)
        {
            conn.m_x = m_x;
            conn.m_y = m_y;
            conn.m_portdirection = m_portdirection;
            conn.m_BlockName = m_BlockName;
            conn.m_side = m_side;
            m_route.Restore(flowsheet, conn.Stream);
        }
    }

    /// <summary>
    /// Stored coordinates of one stream port.
    /// </summary>
    public class HistoryPfsPort : HistoryObj
    {
        internal float m_x;
        internal float m_y;

        public HistoryPfsPort()
        {
        }

        public void Save(Port port)
        {
            m_x = port.m_x;
            m_y = port.m_y;
        }

        public void Restore(Flowsheet flowsheet, Port port)
        {
            port.m_x = m_x;
            port.m_y = m_y;
        }
    }

    /// <summary>
    /// Snapshot of the route at the stream's current index: its vectors, the coordinates for that
    /// index, the terminal flags, and for an Edge its stream ports and texts.
    /// </summary>
    public class HistoryRoute : HistoryObj
    {
        internal string m_streamName;
        internal List<HVector> m_vectors;
        /// <summary>
        /// The stream's m_nIndex at save time. Restore writes back into that slot of every
        /// per-index array, whatever the current index is.
        /// </summary>
        internal int m_index;
        internal float m_bx;
        internal float m_by;
        internal float m_labx;
        internal float m_laby;
        internal float m_attachx;
        internal float m_attachy;
        internal int m_terminal;
        internal List<HistoryPfsPort> m_streamPorts;
        internal List<HistoryText> m_texts;

        public HistoryRoute()
        {
            m_vectors = new List<HVector>();
            m_streamPorts = new List<HistoryPfsPort>();
            m_texts = new List<HistoryText>();
        }

        public void Save(Stream stream)
        {
            m_index = stream.m_nIndex;
            m_streamName = stream.GetID();
            // Each vector is copied into an HVector, so later edits to the route do not reach the
            // snapshot.
            foreach (Vector vector in stream.m_Route[m_index])
            {
                HVector hvector = new HVector { attrib = vector.m_cAttrib, portattrib = vector.m_cPortAttrib, x = vector.m_X, y = vector.m_Y, pinned = vector.m_bPinned };
                m_vectors.Add(hvector);
            }
            m_bx = stream.m_bx[m_index];
            m_by = stream.m_by[m_index];
            m_labx = stream.m_labx[m_index];
            m_laby = stream.m_laby[m_index];
            m_attachx = stream.m_attachx[m_index];
            m_attachy = stream.m_attachy[m_index];
            m_terminal = stream.m_nTerminal;
            if (stream is Edge)
            {
                Edge edge = (Edge)stream;
                foreach (Port port in edge.StreamPorts)
                {
                    HistoryPfsPort hp = new HistoryPfsPort();
                    hp.Save(port);
                    m_streamPorts.Add(hp);
                }
                foreach (Text text in edge.Texts)
                {
                    HistoryText ht = new HistoryText();
                    ht.Save(text);
                    m_texts.Add(ht);
                }
            }
        }

        /// <summary>
        /// Rebuilds the route slot from the saved vectors, copies the coordinates back, then
        /// refreshes attachments, region and route.
        /// </summary>
        public void Restore(Flowsheet flowsheet, Stream stream)
        {
            stream.m_Route[m_index].Clear();
            foreach (HVector h in m_vectors)
            {
                Vector vector = new Vector(h.x, h.y, h.attrib);
                vector.m_cPortAttrib = h.portattrib;
                vector.m_bPinned = h.pinned;
                // Each rebuilt vector gets ToDvc with the flowsheet environment before it is
                // added.
                vector.ToDvc(flowsheet.Env);
                stream.m_Route[m_index].Add(vector);
            }
            stream.m_bx[m_index] = m_bx;
            stream.m_by[m_index] = m_by;
            stream.m_labx[m_index] = m_labx;
            stream.m_laby[m_index] = m_laby;
            stream.m_attachx[m_index] = m_attachx;
            stream.m_attachy[m_index] = m_attachy;
            stream.m_nTerminal = m_terminal;
            if (stream is Edge)
            {
                Edge edge = (Edge)stream;
                int count = 0;
                // Stream ports are matched by position, so the edge must not have more ports than
                // were saved.
                foreach (Port port in edge.StreamPorts)
                {
                    m_streamPorts[count++].Restore(flowsheet, port);
                }
                // Texts are matched by Index. A text with no saved match stays as it is.
                foreach (Text text in edge.Texts)
                {
                    for (int i = 0; i < m_texts.Count; i++)
                    {
                        if (m_texts[i].m_index == text.Index)
                        {
                            m_texts[i].Restore(flowsheet, text);
                            break;
                        }
                    }
                }
            }
            // Attachment, region and route are refreshed only after every field has been written
            // back.
            stream.FixAttachmentLoc(flowsheet.Env, false, false, true);
            stream.UpdateRegion(flowsheet);
            stream.UpdateRoute(false);
        }
    }

    /// <summary>
    /// Snapshot of a text item, keyed by m_index so HistoryRoute can match it to the edge's text
    /// with the same Index.
    /// </summary>
    public class HistoryText : HistoryObj
    {
        internal int m_index;

        internal bool m_diamond;
        internal double m_bx;
        internal double m_by;
        internal double m_x;
        internal double m_y;
        internal double m_px;
        internal double m_py;
        internal bool m_flipped;
        internal string m_text;
        internal int m_modifier;
        internal double m_width;
        internal double m_height;
        internal string m_color;
        internal string m_font;
        internal double m_size;
        internal bool m_bold;
        internal bool m_italic;
        internal bool m_underscore;

        public HistoryText()
        {
        }

        /// <summary>
        /// Index and diamond flag are read directly; geometry, content and font attributes come
        /// through the text's own Save and SaveAttrib.
        /// </summary>
        public void Save(Text text)
        {
            m_index = text.Index;
            m_diamond = text.Diamond;
            text.Save(ref m_bx, ref m_by, ref m_x, ref m_y, ref m_px, ref m_py, ref m_text, ref m_modifier, ref m_width, ref m_height, ref m_flipped);
            text.SaveAttrib(ref m_color, ref m_size, ref m_font, ref m_bold, ref m_italic, ref m_underscore);
        }

        public void Restore(Flowsheet flowsheet, Text text)
        {
            text.Restore(m_bx, m_by, m_x, m_y, m_px, m_py, m_text, m_modifier, m_width, m_height, m_flipped);
            text.RestoreAttrib(m_color, m_size, m_font, m_bold, m_italic, m_underscore);
        }
    }

    /// <summary>
    /// Holds a drawing element as its saved XAML string.
    /// </summary>
    public class HistoryElement : HistoryObj
    {
        internal String _xaml;

        public HistoryElement()
        {
        }

        public void Save(DrawingElement element)
        {
            // The flag is true for Cloud and Arrow. Restore computes it the same way, so both
            // directions use the same format.
            bool V6Flag = element is Cloud || element is Arrow;
            element.Save(ref _xaml, V6Flag);
        }

        public void Restore(Flowsheet flowsheet, DrawingElement element)
        {
            bool V6Flag = element is Cloud || element is Arrow;
            element.Restore(_xaml, V6Flag);
        }
    }

    /// <summary>
    /// Snapshot of a drawing group. Nested groups are saved recursively as HistoryGroupElement,
    /// elements as HistoryElement and texts as HistoryText.
    /// </summary>
    public class HistoryGroupElement : HistoryObj
    {
        private List<HistoryObj> _objects;
        private List<Pfsobj> _members;

        public HistoryGroupElement()
        {
        }

        /// <summary>
        /// Members of any other type get no record, so _objects can be shorter than the member
        /// list.
        /// </summary>
        public void Save(DrawingGroup group)
        {
            _objects = new List<HistoryObj>();
            foreach (Pfsobj obj in group.Members)
            {
                if (obj is DrawingGroup)
                {
                    HistoryGroupElement hge = new HistoryGroupElement();
                    hge.Save((DrawingGroup)obj);
                    _objects.Add(hge);
                }
                else if (obj is DrawingElement)
                {
                    HistoryElement he = new HistoryElement();
                    he.Save((DrawingElement)obj);
                    _objects.Add(he);
                }
                else if (obj is Text)
                {
                    HistoryText ht = new HistoryText();
                    ht.Save((Text)obj);
                    _objects.Add(ht);
                }
            }
        }

        /// <summary>
        /// Walks the members again in the same type order as Save and uses a separate counter into
        /// _objects. Members Save skipped do not advance it. For example, members [Text, Block,
        /// Element] saved as [text, element]: the Text uses index 0, the Block is skipped, and the
        /// Element uses index 1.
        /// </summary>
        public void Restore(Flowsheet flowsheet, DrawingGroup group)
        {
            int count = 0;
            foreach (Pfsobj obj in group.Members)
            {
                if (obj is DrawingGroup)
                {
                    ((HistoryGroupElement)_objects[count]).Restore(flowsheet, (DrawingGroup)obj);
                }
                else if (obj is DrawingElement)
                {
                    ((HistoryElement)_objects[count]).Restore(flowsheet, (DrawingElement)obj);
                }
                else if (obj is Text)
                {
                    ((HistoryText)_objects[count]).Restore(flowsheet, (Text)obj);
                }
                else
                {
                    continue;
                }
                count += 1;
            }
        }

        /// <summary>
        /// Keeps references to the current members in a new list, so later changes to the group's
        /// list do not change it.
        /// </summary>
        public void SaveMembers(DrawingGroup group)
        {
            _members = new List<Pfsobj>();
            foreach (Pfsobj obj in group.Members)
            {
                _members.Add(obj);
            }
        }

        public void RestoreMembers(Flowsheet flowsheet, DrawingGroup group)
        {
        }
    }
}
