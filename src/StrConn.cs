/*
 * Models one end of a stream: side 1 reads the last route point and joins a block's inlet list,
 * side 0 reads the first point and joins the outlet list. It ties the stream to a Port on a Block
 * and keeps three links in step: the port's connection list, the block's inlet or outlet list, and
 * m_BlockName. Connect(Port) attaches directly. Connect(Flowsheet, ...) matches a route point
 * against the block's ports, may clone ports so a port keeps one connection, and may move route
 * points onto the port. Disconnect and the Reconnect overloads undo or move these links, also
 * detaching the AcsStream from the block when both exist.
 */
using System;
using System.Drawing;

namespace pfslib
{
    /// <summary>
    /// PFDファイルのストリーム接続部を扱う。ディファクトを読むときに利用される
    /// </summary>
    public class StrConn : BaseObj
    {
        /// <summary>
        /// Offset from the icon port set by SetLocation; when both values are zero,
        /// Connect(Flowsheet, ...) uses the port's own location instead.
        /// </summary>
        internal float m_x;
        internal float m_y;
        /// <summary>
        /// Direction letter such as l, r, u or d; it starts as l, and a blank passed to SetLocation
        /// leaves it unchanged.
        /// </summary>
        internal char m_portdirection;
        /// <summary>
        /// Id of the block this end attaches to; used to find the block when no port is set.
        /// </summary>
        public string m_BlockName;
        Stream m_stream;
        /// <summary>
        /// Port currently holding this connection, or null while unattached; GetLocation,
        /// GetDirection and RerouteStream need it set.
        /// </summary>
        internal Port m_port;
        public int m_side;
        internal bool m_bHysysTerminal;

        /// <summary>
        /// Starts unattached with direction l.
        /// </summary>
        public StrConn(Stream stream, int side)
        {
            m_stream = stream;
            m_side = side;
            m_port = null;
            m_bHysysTerminal = false;
            m_portdirection = 'l';
        }

        public Stream Stream
        {
            set
            {
                m_stream = value;
            }
            get
            {
                return m_stream;
            }
        }

        /// <summary>
        /// Sets the port only; unlike Connect, neither the port's connection list nor the block's
        /// stream lists change.
        /// </summary>
        public void SetPort(Port port)
        {
            m_port = port;
        }

        public Port Port
        {
            get
            {
                return m_port;
            }
        }

        /// <summary>
        /// Moves this connection onto a new port built from the current one at (x, y): the new port
        /// joins the same block, this end leaves the old port's connection list and enters the new
        /// one's, so the old port keeps its other connections.
        /// </summary>
        public void ClonePort(float x, float y)
        {
            Port newPort = new Port(m_port, x, y);
            m_port.Block.Ports.Add(newPort);
            m_port.m_connections.Remove(this);
            newPort.m_connections.Add(this);
            m_port = newPort;
        }

        public void SetDirection(char direction)
        {
            m_portdirection = direction;
        }

        public void SetLocation(float x, float y, char portdirection)
        {
            m_x = x;
            m_y = y;

            if (portdirection != ' ')
            {
                m_portdirection = portdirection;
            }
        }

        /// <summary>
        /// Takes the end point of the stream's current route, subtracts the block's m_bx[0] and
        /// m_by[0], converts the result through ConvCoord and divides by the block scale; e.g. 20
        /// units right of that origin at ScaleX 2 gives x = 10 when ConvCoord leaves the value
        /// unchanged.
        /// </summary>
        public void GetLocation(out float x, out float y)
        {
            Vector v;
            if (m_side == 1)
            {
                int nCount = m_stream.m_Route[m_stream.m_nIndex].Count;
                v = m_stream.m_Route[m_stream.m_nIndex][nCount - 1];
            }
            else
            {
                v = m_stream.m_Route[m_stream.m_nIndex][0];
            }

            float fX = v.m_X - m_port.Block.m_bx[0];
            float fY = v.m_Y - m_port.Block.m_by[0];

            m_port.Block.ConvCoord(fX, fY, out float fx, out float fy, true, false);
            x = fx / m_port.Block.ScaleX;
            y = fy / m_port.Block.ScaleY;
        }

        /// <summary>
        /// Gets the direction letter for the route end's port attribute, from the icon port when
        /// there is one and from the block modifier otherwise; direct.X becomes -1 or 1 for l or r,
        /// direct.Y becomes 1 or -1 for u or d, and the other component keeps its passed-in value.
        /// </summary>
        public char GetDirection(ref Point direct)
        {
            Vector v;
            if (m_side == 1)
            {
                int nCount = m_stream.m_Route[m_stream.m_nIndex].Count;
                v = m_stream.m_Route[m_stream.m_nIndex][nCount - 1];
            }
            else
            {
                v = m_stream.m_Route[m_stream.m_nIndex][0];
            }

            char portDir;

            // アイコンにポートが無い場合、モディファイアを考慮した独自のロジックで処理する
            if (m_port.IconPort == null)
            {
                portDir = pfsicon.IOPort.ConvAttrib(m_port.Block.m_modifier, v.m_cPortAttrib);
            }
            else
            {
                portDir = m_port.IconPort.Attrib(m_port.Block.m_modifier, v.m_cPortAttrib);
            }

            if (portDir == 'l')
            {
                direct.X = -1;
            }
            else if (portDir == 'r')
            {
                direct.X = 1;
            }

            if (portDir == 'u')
            {
                direct.Y = 1;
            }
            else if (portDir == 'd')
            {
                direct.Y = -1;
            }

            // For side 0 the returned letter is flipped, l to r and u to d and back, while direct
            // keeps the unflipped value; other letters pass through unchanged.
            if (m_side == 0)
            {
                if (portDir == 'l')
                {
                    portDir = 'r';
                }
                else if (portDir == 'r')
                {
                    portDir = 'l';
                }
                else if (portDir == 'u')
                {
                    portDir = 'd';
                }
                else if (portDir == 'd')
                {
                    portDir = 'u';
                }
            }

            return portDir;
        }

        /// <summary>
        /// Finds the block through the port when attached, otherwise by m_BlockName; the port link
        /// is dropped first, then the AcsStream is detached with m_bOnAdsDisconnect set beforehand
        /// when stream, block and that stream end all exist, and last the stream leaves the block's
        /// list.
        /// </summary>
        public void Disconnect(Flowsheet flowsheet)
        {
            Block block = null;
            if (m_port == null)
            {
                block = flowsheet.SearchBlock(m_BlockName, Pfsobj.BLOCK);
            }
            else
            {
                m_port.RemoveConnection(this);
                block = m_port.Block;
            }

            if (block != null)
            {
                if (m_side == 1)
                {
                    if (m_stream.AcsStream != null && block.AcsBlock != null && m_stream.AcsStream.Destination.Record != null)
                    {
                        m_stream.m_bOnAdsDisconnect = true;
                        block.AcsBlock.DisconnectInlet(m_stream.AcsStream);
                    }

                    if (block.m_inletstreams.Contains(m_stream))
                    {
                        block.m_inletstreams.Remove(m_stream);
                    }
                }
                else
                {
                    if (m_stream.AcsStream != null && block.AcsBlock != null && m_stream.AcsStream.Source.Record != null)
                    {
                        m_stream.m_bOnAdsDisconnect = true;
                        block.AcsBlock.DisconnectOutlet(m_stream.AcsStream);
                    }

                    if (block.m_outletstreams.Contains(m_stream))
                    {
                        block.m_outletstreams.Remove(m_stream);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the direction from the icon port attribute when present, otherwise from the port's
        /// own, and records the block id. The stream joins the inlet list for side 1 or the outlet
        /// list otherwise, only if absent; a non-negative position inserts at that index, e.g. 0
        /// puts it first, while -1 appends.
        /// </summary>
        public void Connect(Port port, int position = -1)
        {
            m_port = port;
            m_port.AddConnection(this);
            if (m_port.IconPort != null)
            {
                m_portdirection = char.ToLower(m_port.IconPort.Attribute);
            }
            else
            {
                m_portdirection = char.ToLower(m_port.Attrib);
            }

            Block block = port.Block;
            if (block != null)
            {
                m_BlockName = block.GetID();
                if (m_side == 1)
                {
                    if (!block.m_inletstreams.Contains(m_stream))
                    {
                        if( position >= 0 )
                        {
                            block.m_inletstreams.Insert(position, m_stream);
                        }
                        else
                        {
                            block.m_inletstreams.Add(m_stream);
                        }
                    }
                }
                else
                {
                    if (!block.m_outletstreams.Contains(m_stream))
                    {
                        if (position >= 0)
                        {
                            block.m_outletstreams.Insert(position, m_stream);
                        }
                        else
                        {
                            block.m_outletstreams.Add(m_stream);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Links this end to block m_BlockName at route point v and returns true when v, and
        /// possibly a neighbor, moved so the stream needs rerouting. With a port name, the
        /// candidates are tried in order and the first lying within 0.01 of v is taken; if none
        /// does, the last is used and v snaps to it. Without a port name, a port is matched by
        /// side, position and the direction derived from the neighboring points.
        /// </summary>
        public bool Connect(Flowsheet flowsheet, Vector v, Vector vprev, Vector vnext)
        {
            bool bReroute = false;
            Block block = flowsheet.SearchBlock(m_BlockName, Pfsobj.BLOCK);
            if (block != null)
            {
                float fX = v.m_X;
                float fY = v.m_Y;

                string portName = m_stream.PortName(m_side);
                if (portName != null)
                {
                    System.Collections.Generic.List<Port> ports = new System.Collections.Generic.List<Port>();
                    int n = block.SearchPorts(portName, ports);
                    m_port = null;
                    for (int i = 0; i < n; i++)
                    {
                        m_port = ports[i];
                        float x, y;
                        // A zero offset keeps the port where it is; otherwise the offset is added
                        // to the icon port's location and set on the port or its copy.
                        if (m_x == 0 && m_y == 0)
                        {
                            m_port.GetLocation(out x, out y, false);
                        }
                        else
                        {
                            float x1, y1;
                            if (m_port.OffsetPort)
                            {
                                // アイコンのポートにオフセットが定義されていたら別名で新しい接続点を作ってそこに繋ぐ
                                Port port = new Port(m_port, 0, 0);
                                block.Ports.Add(port);
                                m_port = port;
                            }

                            m_port.IconPort.GetLocation(out x1, out y1);
                            m_port.SetOffset(x1 + m_x, y1 + m_y, m_portdirection);
                            m_port.GetLocation(out x, out y, false);
                        }

                        if (Math.Abs(fX - x) >= 0.01f || Math.Abs(fY - y) >= 0.01f)
                        {
                            // A mismatch on any candidate but the last moves on to the next one.
                            if (i != (n - 1))
                            {
                                continue;
                            }
                            // A ranged port gives a location for v through GetRangedLocation,
                            // using the next point's attribute if there is one, and a new port is
                            // created there; v is then set to that location.
                            if (m_port.RangedPort)
                            {
                                char portAttrib;
                                if (vnext != null)
                                {
                                    portAttrib = vnext.m_cAttrib;
                                }
                                else
                                {
                                    portAttrib = v.m_cAttrib;
                                }
                                m_port.GetRangedLocation(ref fX, ref fY, portAttrib);
                                Port port = new Port(m_port, fX, fY);
                                block.Ports.Add(port);
                                m_port = port;
                                x = fX;
                                y = fY;
                            }

                            v.m_X = x;
                            v.m_Y = y;
                            bReroute = true;
                            // When v's attribute is y and the previous point's is x, the previous
                            // point takes the new X; with x and y the other way round it takes the
                            // new Y; with no previous point, the next point takes the new Y for
                            // attribute x or the new X for attribute y.
                            if (vprev != null)
                            {
                                if (v.m_cAttrib == 'y' && vprev.m_cAttrib == 'x')
                                {
                                    vprev.m_X = x;
                                }
                                else if (v.m_cAttrib == 'x' && vprev.m_cAttrib == 'y')
                                {
                                    vprev.m_Y = y;
                                }
                            }
                            else if (vnext != null)
                            {
                                if (vnext.m_cAttrib == 'x')
                                {
                                    vnext.m_Y = y;
                                }
                                else if (vnext.m_cAttrib == 'y')
                                {
                                    vnext.m_X = x;
                                }
                            }
                        }
                        // Reached only by a matched candidate or the snapped last one; v's port
                        // attribute is marked with the port's attribute and t.
                        v.SetPortAttrib(m_port.Attrib, 't');
                        break;
                    }
                }
                else
                {
                    char portDir = GetDirection(v, vprev, vnext);
                    m_port = block.MatchPort(m_side, fX, fY, this, portDir);
                }
                if (m_port != null)
                {
                    m_port.AddConnection(this);
                    // A port that already had a connection is not shared: this end moves to a
                    // clone at (fX, fY).
                    if (m_port.m_connections.Count > 1)
                    {
                        ClonePort(fX, fY);
                    }
                }
            }
            else if (m_port != null)
            {
                // Without a found block, an existing port still supplies the block for the stream
                // lists below.
                block = m_port.Block;
            }

            if (block != null)
            {
                if (m_side == 1)
                {
                    if (!block.m_inletstreams.Contains(m_stream))
                    {
                        block.m_inletstreams.Add(m_stream);
                    }
                }
                else
                {
                    if (!block.m_outletstreams.Contains(m_stream))
                    {
                        block.m_outletstreams.Add(m_stream);
                    }
                }
            }
            return bReroute;
        }

        /// <summary>
        /// Prefers the previous point, else the next: a horizontal neighbor gives l when it lies
        /// left of v and r otherwise, a vertical one gives d when its Y is smaller and u otherwise;
        /// e.g. vprev (0,5) and v (3,5) give l. A neighbor at the same point ends as u because the
        /// vertical test runs last; no neighbor or a diagonal one gives l.
        /// </summary>
        private char GetDirection(Vector v, Vector vprev, Vector vnext)
        {
            char portDir = 'l';
            if(vprev != null)
            {
                if (Math.Abs(v.m_Y - vprev.m_Y) < 0.00001)
                {
                    if (vprev.m_X < v.m_X)
                    {
                        portDir = 'l';
                    }
                    else
                    {
                        portDir = 'r';
                    }
                }

                if (Math.Abs(v.m_X - vprev.m_X) < 0.00001)
                {
                    if (vprev.m_Y < v.m_Y)
                    {
                        portDir = 'd';
                    }
                    else
                    {
                        portDir = 'u';
                    }
                }
            }
            else if (vnext != null)
            {
                if (Math.Abs(v.m_Y - vnext.m_Y) < 0.00001)
                {
                    if (vnext.m_X < v.m_X)
                    {
                        portDir = 'l';
                    }
                    else
                    {
                        portDir = 'r';
                    }
                }

                if (Math.Abs(v.m_X - vnext.m_X) < 0.00001)
                {
                    if (vnext.m_Y < v.m_Y)
                    {
                        portDir = 'd';
                    }
                    else
                    {
                        portDir = 'u';
                    }
                }
            }

            return portDir;
        }

        /// <summary>
        /// Moves stream end 1 - m_side to the port's location with the port's attribute and flags
        /// the stream for rerouting; a port must be set.
        /// </summary>
        public void RerouteStream()
        {
            m_port.GetLocation(out float fX, out float fY, false);
            m_stream.MoveStreamEnd(1 - m_side, fX, fY, m_port.Attrib);
            m_stream.NeedReroute = true;
        }

        // 接続切り替え時はDisconnect, Connectで切り替えるが、
        // リストからのインスタンスは入れ替えない。なのでインスタンスを入れ替える処理が必要。
        internal void Reconnect(StrConn conn)
        {
            // Copies position, block id, terminal flag and port from conn, then has the port put
            // this instance in place of conn in its connection list.
            m_x = conn.m_x;
            m_y = conn.m_y;
            m_BlockName = conn.m_BlockName;
            m_bHysysTerminal = conn.m_bHysysTerminal;
            m_port = conn.m_port;
            m_port.Replace(conn, this);

            Block block = m_port.Block;
            Stream stream = conn.Stream;

            // This end's stream joins the block's list if absent, and conn's stream is removed
            // from it.
            if (m_side == 1)
            {
                if (!block.m_inletstreams.Contains(m_stream))
                {
                    block.m_inletstreams.Add(m_stream);
                }

                if (block.m_inletstreams.Contains(stream))
                {
                    block.m_inletstreams.Remove(stream);
                }
            }
            else
            {
                if (!block.m_outletstreams.Contains(m_stream))
                {
                    block.m_outletstreams.Add(m_stream);
                }

                if (block.m_outletstreams.Contains(stream))
                {
                    block.m_outletstreams.Remove(stream);
                }
            }
        }

        /// <summary>
        /// Attaches to the port named portname on block m_BlockName and adds the stream to the
        /// inlet or outlet list; nothing happens if the block is not found. Unlike Connect(Port),
        /// the direction is not updated and no port is cloned.
        /// </summary>
        public void Reconnect(Flowsheet flowsheet, string portname)
        {
            Block block = flowsheet.SearchBlock(m_BlockName, Pfsobj.BLOCK);
            if( block == null )
            {
                return;
            }

            m_port = block.SearchPort(portname);
            m_port.AddConnection(this);

            if (block != null)
            {
                if (m_side == 1)
                {
                    if (!block.m_inletstreams.Contains(m_stream))
                    {
                        block.m_inletstreams.Add(m_stream);
                    }
                }
                else
                {
                    if (!block.m_outletstreams.Contains(m_stream))
                    {
                        block.m_outletstreams.Add(m_stream);
                    }
                }
            }
        }

        /// <summary>
        /// Optionally detaches from the current block first, then rebinds m_BlockName and attaches
        /// to portname on the new block.
        /// </summary>
        public void Reconnect(Flowsheet flowsheet, string blockname, string portname, bool disconnect)
        {
            if (disconnect)
            {
                Disconnect(flowsheet);
            }
            m_BlockName = blockname;
            Reconnect(flowsheet, portname);
        }
    }
}
