/*
 * Models a junction block on an owner stream, where branch, join or signal streams attach. It
 * extends Block and uses the base's ports, inlet and outlet stream lists, coordinates and parent
 * flowsheet. m_streams and m_portnames are parallel lists filled by Connect and matched by index
 * in GetPortName, ScanPorts and GenXamlConnectors. Relocate and ResetPort move a stream connection
 * between the tee's ports by attribute, and CheckRemoval deletes the tee from its pipeline or loop
 * once only one attached stream is left. GenXamlConnectors and Dump serialize the tee for display
 * and for XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace pfslib
{
    public class Tee : Block
    {
        /// <summary>
        /// Kept as the base stream whenever the assigned stream has one; see the Owner setter.
        /// </summary>
        private Stream m_owner;
        /// <summary>
        /// m_streams and m_portnames grow together in Connect, so index i in one always pairs with
        /// index i in the other.
        /// </summary>
        List<Stream> m_streams;
        List<string> m_portnames;
        public Tee(Flowsheet parent = null) : base(false, parent, true)
        {
            m_owner = null;
            m_streams = new List<Stream>();
            m_portnames = new List<string>();
        }
        public Stream Owner
        {
            get { return m_owner; }
            // value must not be null, because its m_baseStream is read right after it is stored.
            set
            {
                m_owner = value;
                if (m_owner.m_baseStream != null)
                    m_owner = m_owner.m_baseStream;
            }
        }
        public List<Stream> Streams { get { return m_streams; } }
        /// <summary>
        /// A null stream is skipped along with its port name, which keeps the two lists aligned.
        /// Duplicates are not checked.
        /// </summary>
        public void Connect(Stream stream, string portname)
        {
            if (stream != null)
            {
                m_streams.Add(stream);
                m_portnames.Add(portname);
            }
        }
        /// <summary>
        /// Acts only when exactly one stream remains and it is the given one. It records history
        /// and removes the tee from its Pipeline, or else its Loop, which yields the removed stream
        /// and the preceding one. It then fires DeleteBlock and UpdateStream. Returns true, with
        /// todelete set to the removed stream's ID, only if a member was actually removed.
        /// </summary>
        public bool CheckRemoval(Flowsheet flowsheet, Stream stream, out string todelete)
        {
            todelete = null;
            if (m_streams.Count == 1 && m_streams.Contains(stream))
            {
                m_parent.AddToHistory(HistoryCode.Add, HistorySubcode.Delete, this, null, false);
                Stream prev = null;
                Stream gone = null;
                if (Pipeline != null) gone = Pipeline.DeleteMember(m_parent, this, out prev);
                else if (Loop != null) gone = Loop.DeleteMember(m_parent, this, out prev);
                // Detaches the removed stream from its base stream's split list, so the base
                // stream no longer lists it.
                if (gone != null && gone.m_baseStream != null && gone.m_baseStream.m_splitStreams.Contains(gone))
                {
                    gone.m_baseStream.m_splitStreams.Remove(gone);
                }
                m_parent.FireEvent("DeleteBlock", GetID());
                if (prev != null) m_parent.FireEvent("UpdateStream", prev.GetID());
                if (gone != null) todelete = gone.GetID();
                return gone != null;
            }
            return false;
        }
        /// <summary>
        /// Rebuilds each attached stream's data through UpdateKBaseXml(null).
        /// </summary>
        public void Update()
        {
            foreach (Stream str in m_streams)
            {
                str.UpdateKBaseXml(null);
            }
        }
        /// <summary>
        /// Moves the tee by dx,dy and optionally reconnects stream to a port facing direction. All
        /// recorded entries are bracketed in a history group labelled "Move &lt;id&gt;".
        /// </summary>
        public void Relocate(double dx, double dy, Stream stream, char direction, int iotype)
        {
            m_parent.AddToHistory(HistoryCode.Group, HistorySubcode.GroupBegin, null, "Move " + GetID(), false);
            m_parent.AddToHistory(HistoryCode.Move, HistorySubcode.Move, this, null, false);

            // Picks which end of stream is attached to this tee: iotype 0 gives 1, iotype 1 gives
            // 0, and -1 maps to 0, keeping the index at 0 or 1.
            int otherIO = 1 - iotype;
            if (iotype == -1) otherIO = 0;
            bool needUpdate = false;
            // When that end is not already on direction, it is moved to the first port with
            // matching IOtype and Attrib. The connection is removed from the old port, and becomes
            // the new port's first connection, replacing any existing one.
            if (stream.m_pPort[otherIO].m_portdirection != direction)
            {
                foreach (Port port in m_ports)
                {
                    if (port.IOtype == iotype && port.Attrib == direction)
                    {
                        StrConn conn = stream.m_pPort[otherIO];
                        conn.Port.m_connections.Remove(conn);
                        conn.SetPort(port);

                        if (port.m_connections.Count == 0)
                            port.m_connections.Add(conn);
                        else
                            port.m_connections[0] = conn;

                        conn.m_portdirection = direction;
                        needUpdate = true;
                        break;
                    }
                }
            }
            
            // Runs when the tee moved or a port changed. The inlet and outlet that are not the
            // branch stream are chosen, falling back to index 1 when index 0 is the branch. Their
            // NeedReroute is cleared and their IDs go to Move, and the inlet route is saved first.
            // Owner must be an Edge here, or the cast throws InvalidCastException.
            if (dx != 0 || dy != 0 || needUpdate)
            {

                Stream in1 = m_inletstreams[0];
                if (in1 == BranchStream(0)) in1 = m_inletstreams[1];
                in1.SaveRoute();
                List<string> strIDs = new List<string>();
                strIDs.Add(in1.GetID());
                in1.NeedReroute = false;
                Stream out1 = m_outletstreams[0];
                if (out1 == BranchStream(1)) out1 = m_outletstreams[1];
                strIDs.Add(out1.GetID());
                out1.NeedReroute = false;
                Move(m_parent, (int)dx, (int)dy, strIDs, false);
                ((Edge)m_owner).RefreshSplits(m_parent.Env);
            }
            m_parent.AddToHistory(HistoryCode.Group, HistorySubcode.GroupEnd, null, null, false);
        }

        /// <summary>
        /// Moves conn to the first port of this tee with the same IOtype and the given attrib,
        /// unless it already sits on such a port. A connection coming from another block is renamed
        /// to this tee, and its stream goes into slot 0 of the outlet list (side 0) or the inlet
        /// list.
        /// </summary>
        public void ResetPort(StrConn conn, char attrib)
        {
            Port port = conn.Port;
            if (port.Block == this && port.Attrib == attrib) return;

            foreach (Port nport in m_ports)
            {
                if (nport.IOtype == port.IOtype && nport.Attrib == attrib)
                {
                    if (port.Block != this)
                    {
                        conn.m_BlockName = GetID();
                        if (conn.m_side == 0)
                            m_outletstreams[0] = conn.Stream;
                        else
                            m_inletstreams[0] = conn.Stream;
                    }
                    port.m_connections.Remove(conn);
                    if (nport.m_connections.Count == 0)
                        nport.m_connections.Add(conn);
                    else
                        nport.m_connections[0] = conn;
                    conn.SetPort(nport);
                    break;
                }
            }
        }

        /// <summary>
        /// Flags which kinds of port names are present, converts the tee position to device
        /// coordinates, and asks the owner for a modifier there. Branch/join and signal pairs each
        /// emit two connectors. The names are OUT2/IN2 when the modifier is below 2 and OUT1/IN1
        /// otherwise, replaced by 3 or 4 according to the attached stream's port attribute.
        /// Example: a branch leaving from a 'd' port gives OUT3/IN3.
        /// </summary>
        public void GenXamlConnectors(Pfsenv env, StreamWriter writer)
        {
            bool bBranch = false;
            bool bJoin = false;
            bool bSignalIn = false;
            bool bSignalOut = false;
            foreach (string portname in m_portnames)
            {
                if (portname == "Branch")
                    bBranch = true;
                else if (portname == "Join")
                    bJoin = true;
                else if (portname == "SignalIn")
                    bSignalIn = true;
                else if (portname == "SignalOut")
                    bSignalOut = true;
            }

            double lx, ly;
            env.WcToDvc(m_bx[0], m_by[0], out lx, out ly);
            int modifier = Owner.GetModifier(env, m_bx[0], m_by[0], false);

            List<string> ioconndefs = new List<string>();
            if (bBranch || bJoin)
            {
                string PortName = modifier < 2 ? "OUT2" : "OUT1";
                string PortName2 = modifier < 2 ? "IN2" : "IN1";
                Stream str = BranchStream(bBranch ? 1 : 0);
                if (str != null)
                {
                    // A branch is read at its index 0 end and a join at its index 1 end, the ends
                    // attached to this tee.
                    char attrib = str.m_pPort[bBranch ? 0 : 1].Port.Attrib;
                    if ((!bBranch && attrib == 'u') || (bBranch && attrib == 'd'))
                    {
                        PortName = "OUT3";
                        PortName2 = "IN3";
                    }
                    else if ((!bBranch && attrib == 'r') || (bBranch && attrib == 'l'))
                    {
                        PortName = "OUT4";
                        PortName2 = "IN4";
                    }
                }
                ioconndefs.Add(PortName);
                string def = GenXamlConnector(PortName, Owner.m_ModelName, 1, modifier, lx, ly, "Branch", bBranch);
                writer.WriteLine(def);
                ioconndefs.Add(PortName2);
                def = GenXamlConnector(PortName2, Owner.m_ModelName, 0, modifier, lx, ly, "Join", bJoin);
                writer.WriteLine(def);
            }
            if (bSignalIn || bSignalOut)
            {
                string PortName = modifier < 2 ? "OUT2" : "OUT1";
                string PortName2 = modifier < 2 ? "IN2" : "IN1";
                Stream str = BranchStream(bSignalOut ? 1 : 0);
                if (str != null)
                {
                    char attrib = str.m_pPort[bSignalOut ? 0 : 1].Port.Attrib;
                    if ((!bSignalOut && attrib == 'u') || (bSignalOut && attrib == 'd'))
                    {
                        PortName = "OUT3";
                        PortName2 = "IN3";
                    }
                    else if ((!bSignalOut && attrib == 'r') || (bSignalOut && attrib == 'l'))
                    {
                        PortName = "OUT4";
                        PortName2 = "IN4";
                    }
                }
                ioconndefs.Add(PortName);
                string def = GenXamlConnector(PortName, "INS_LT_Proc", 1, modifier, lx, ly, "SignalOut", bSignalOut);
                writer.WriteLine(def);
                ioconndefs.Add(PortName2);
                def = GenXamlConnector(PortName2, "INS_LT_Proc", 0, modifier, lx, ly, "SignalIn", bSignalIn);
                writer.WriteLine(def);
            }

            foreach (var port in m_ports)
            {
                if (port.Connected)
                {
                    string IconPortName = port.IconPortName;
                    // Skips ports whose names were already emitted by the pairs above, so no
                    // connector is written twice.
                    if (!ioconndefs.Contains(IconPortName))
                    {
                        string def = GenXamlConnector(IconPortName, Owner.m_ModelName, port.IOtype, modifier, lx, ly, "", true);
                        writer.WriteLine(def);
                    }
                }
            }
        }
        /// <summary>
        /// Returns "&lt;owner id&gt;.&lt;port name&gt;" for stream0's index in m_streams. Failing
        /// that, it looks for a name equal to port.StreamPortName, stores stream0 at that index and
        /// returns that name. Returns "" if neither matches.
        /// </summary>
        public string GetPortName(Stream stream0, Port port)
        {
            int i = 0;
            foreach (Stream stream in m_streams)
            {
                if (stream == stream0)
                    return Owner.GetID() + "." + m_portnames[i];
                else
                    i++;
            }
            if (port.StreamPortName != null)
            {
                i = 0;
                foreach (string portname in m_portnames)
                {
                    if (portname == port.StreamPortName)
                    {
                        m_streams[i] = stream0; // update branch/joinstream0
                        return Owner.GetID() + "." + portname;
                    }
                    else
                        i++;
                }
            }
            return ""; // shouldn't get here
        }
        /// <summary>
        /// Appends each port name not yet in portnames, along with the model name of the stream at
        /// the same index into porttypes, so the caller's two lists stay parallel.
        /// </summary>
        public void ScanPorts(ref List<string> portnames, ref List<string> porttypes)
        {
            int i = 0;
            foreach (string portname in m_portnames)
            {
                if (portnames.IndexOf(portname) < 0)
                {
                    portnames.Add(portname);
                    porttypes.Add(m_streams[i].m_ModelName);
                }
                i++;
            }
        }

        /// <summary>
        /// Returns the first port with the same IOtype and Attrib2 as strport, or null if none
        /// matches.
        /// </summary>
        public Port MatchStreamPort(Port strport)
        {
            foreach (Port port in m_ports)
            {
                if (port.IOtype == strport.IOtype && port.Attrib2 == strport.Attrib2)
                {
                    return port;
                }
            }
            return null; // shouldn't happen
        }
        /// <summary>
        /// Returns the stream on the first port, of IOtype side, whose connected stream is Owner or
        /// has Owner as its base; null if none.
        /// </summary>
        public Stream GetStream(int side)
        {
            foreach (Port port in m_ports)
            {
                if (port.ConnectedStream != null)
                {
                    Stream stream = port.ConnectedStream;
                    if (stream == Owner || stream.m_baseStream == Owner)
                    {
                        if (port.IOtype == side)
                            return stream;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first inlet (side 0) or outlet (any other side) stream that has no base
        /// stream and is not Owner; null if there is none.
        /// </summary>
        public Stream BranchStream(int side)
        {
            if (side == 0)
            {
                foreach (Stream stream in m_inletstreams)
                {
                    if (stream.m_baseStream == null && stream != Owner)
                        return stream;
                }
            }
            else
            {
                foreach (Stream stream in m_outletstreams)
                {
                    if (stream.m_baseStream == null && stream != Owner)
                        return stream;
                }
            }
            return null;
        }

        /// <summary>
        /// Appends a Tee element with its ID and first coordinate pair. It adds one Inlet or Outlet
        /// child per stream in those lists, and one Port child per connected port, giving its icon
        /// port name and stream ID.
        /// </summary>
        public void Dump(XmlDocument doc, XmlNode root)
        {
            XmlNode node = doc.CreateElement("Tee");
            AddAttribute(doc, node, "ID", GetID(), null);
            AddAttribute(doc, node, "x", m_bx[0].ToString(), null);
            AddAttribute(doc, node, "y", m_by[0].ToString(), null);

            root.AppendChild(node);
            foreach (Stream str in m_inletstreams)
            {
                XmlNode n = doc.CreateElement("Inlet");
                AddAttribute(doc, n, "ID", str.GetID(), null);
                node.AppendChild(n);
            }
            foreach (Stream str in m_outletstreams)
            {
                XmlNode n = doc.CreateElement("Outlet");
                AddAttribute(doc, n, "ID", str.GetID(), null);
                node.AppendChild(n);
            }
            foreach (Port port in m_ports)
            {
                if (port.Connected)
                {
                    XmlNode n = doc.CreateElement("Port");
                    AddAttribute(doc, n, "ID", port.IconPortName, null);
                    AddAttribute(doc, n, "Stream", port.ConnectedStream.GetID(), null);
                    node.AppendChild(n);
                }
            }
        }
    }
}
