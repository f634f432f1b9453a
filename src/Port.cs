/*
 * Models a block's connection point: its cached world and device location, an optional icon port
 * and the streams attached to it. The location comes from the offset for cloned or offset ports,
 * otherwise from the icon port, and otherwise from the stored m_x, m_y. GetLocation converts
 * block-local points to world points through ConvCoord and GetWc and writes the result back into
 * m_x, m_y. GetRegion, GenXmlNode and GenXaml read those cached values, so they show where the
 * port was last located. Connections are added and removed through internal methods, and
 * ReplaceIconPort and RerouteStreams re-route attached streams after the port moves.
 */
using System;
using System.Collections.Generic;
using pfsicon;

using System.Windows.Media;
using System.Windows.Controls;
using System.Windows;
using System.Drawing;
using System.IO;
using System.Xml;

namespace pfslib
{
    public class Port : Pfsobj {
        protected Block m_block;
        private IOPort m_iconPort;
        /// <summary>
        /// -1 when unknown. It is drawn red when 0 and blue otherwise, and a value of 1 upper-cases
        /// the stored attribute character.
        /// </summary>
        private int m_IOtype;
        private string m_sIconPortName;
        /// <summary>
        /// Only the first entry is used by ConnectedStream.
        /// </summary>
        public List<StrConn> m_connections;
        private bool m_bCloned;
        private bool m_bOffset;
        private bool m_bSmartPort;
        private bool m_bHidden;
        internal float m_x;     // world coordinate x
        internal float m_y;     // world coordinate y
        private float m_xoff;   // offset xlocation
        private float m_yoff;   // offset ylocation
        /// <summary>
        /// Direction character set by SetOffset, SetLocation or CopyAttrib. Attrib, Direction and
        /// GetDirection use it for offset ports and ports without an icon port.
        /// </summary>
        private char m_attrib;
        private int m_ix; //device x-coord
        private int m_iy; //device y-coord
        private string m_objID;
        private string m_porttype;
        private string m_streamPortName;

        public Port(Block block) {
            m_bCloned = false;
            m_bOffset = false;
            m_block = block;
            m_IOtype = -1;
            m_connections = new List<StrConn>();
        }

        public Port(Block block, string objID, int direction, string porttype) {
            m_bCloned = false;
            m_bOffset = false;
            m_block = block;
            m_objID = objID;
            // The given direction is stored as 2 - direction, so direction 1 becomes IOtype 1 and
            // direction 2 becomes IOtype 0.
            m_IOtype = 2 - direction;
            m_porttype = porttype;
            m_connections = new List<StrConn>();
        }

        public Port(Block block, IOPort iconPort, float bx, float by) {
            m_bCloned = false;
            m_bOffset = false;
            m_block = block;
            m_iconPort = iconPort;
            m_IOtype = iconPort.IOtype;
            m_sIconPortName = iconPort.PortName;
            m_connections = new List<StrConn>();
            float xx, yy;
            iconPort.GetLocation(out xx, out yy);
            // The world location is the icon port's location plus the block origin (bx,by).
            m_x = xx + bx;
            m_y = yy + by;
        }

        public Port(Block block, float x, float y) {
            m_bCloned = false;
            m_bOffset = false;
            m_block = block;
            m_IOtype = -1;
            m_connections = new List<StrConn>();
            m_x = x;
            m_y = y;
        }

        // clone ctor
        public Port(Port port, float bx, float by) {
            // The clone shares the block, IOtype and icon port but starts with no connections.
            // (bx,by) becomes both its location and its initial offset, and the offset goes
            // through the block's GetOffset except on Edge blocks.
            m_bCloned = true;
            m_bOffset = false;
            m_block = port.Block;
            m_IOtype = port.IOtype;
            m_sIconPortName = port.IconPortName;
            m_iconPort = port.m_iconPort;
            m_connections = new List<StrConn>();
            m_x = bx;
            m_y = by;
            m_xoff = bx;
            m_yoff = by;
            if(!(m_block is Edge))
                m_block.GetOffset(ref m_xoff, ref m_yoff);
        }

        // port class for smart port
        public Port(Block block, pfsicon.Icon icon, string name, int IOtype, string attrib, double xx, double yy, float bx, float by) {
            m_bCloned = false;
            m_bOffset = false;
            m_bSmartPort = true;
            m_block = block;
            // Creates a new port on the icon itself; only the first character of attrib is used,
            // so an empty attrib throws.
            m_iconPort = icon.AddIconPort(name, IOtype, attrib[0], xx, yy);
            m_IOtype = IOtype;
            m_sIconPortName = name;
            m_connections = new List<StrConn>();
            float px, py;
            m_iconPort.GetLocation(out px, out py);
            m_x = px + bx;
            m_y = py + by;
        }

        public Block Block {
            get { return m_block; }
        }

        public bool Cloned {
            get { return m_bCloned; }
        }

        public bool Hidden {
            get { return m_bHidden; }
        }

        public IOPort IconPort {
            get { return m_iconPort; }
        }

        public string IconPortName {
            // An object id, when set, takes precedence over the icon port name.
            get { return m_objID != null ? m_objID : m_sIconPortName; }
        }
        public string StreamPortName {
            get { return m_streamPortName; }
            set { m_streamPortName = value; }
        }
        public virtual int Direction
        {
            get {
                return m_iconPort != null ? m_iconPort.PortDirection(m_block.m_modifier) : IOPort.PortDirection(m_block.m_modifier, m_attrib);
            }
        }

        public int IOtype {
            get { return m_IOtype; }
        }

        public char Attrib {
            get {
                // The stored character is used for offset ports, and for ports with no icon port
                // on cloned, Edge or ABEBlock owners. It is upper-cased when IOtype is 1 and then
                // converted for the block's modifier. Any other port without an icon port reaches
                // m_iconPort and throws.
                if(m_bOffset || (m_iconPort == null && (m_bCloned || m_block is Edge || m_block is ABEBlock))) { // offset port or cloned port at ABE canvas
                    char cAttrib = m_attrib;
                    if(IOtype == 1) cAttrib = char.ToUpper(cAttrib);
                    return (IOPort.ConvAttrib(m_block.m_modifier, cAttrib));
                }
                return m_iconPort.Attrib(m_block.m_modifier, true);
            }
        }

        public char Attrib2 {
            get {
                if(m_bOffset || (m_iconPort == null && (m_bCloned || m_block is Edge || m_block is ABEBlock))) { // offset port or cloned port at ABE canvas
                    char cAttrib = m_attrib;
                    if(IOtype == 1) cAttrib = char.ToUpper(cAttrib);
                    return (IOPort.ConvAttrib(m_block.m_modifier, cAttrib));
                }
                // Same as Attrib, but passes false to the icon port.
                return m_iconPort.Attrib(m_block.m_modifier, false);
            }
        }

        public string PortType {
            get { return m_porttype; }
        }

        public virtual bool Connected {
            get { return m_connections.Count > 0; }
        }

        public Stream ConnectedStream {
            get { return m_connections.Count > 0 ? m_connections[0].Stream : null; }
        }

        public bool RangedPort {
            get { return m_iconPort.Ranged; }
        }

        public string DefaultPort {
            get { return m_iconPort.DefPort; }
        }

        public string GroupPort {
            get { return m_iconPort.Group; }
        }

        public bool OffsetPort {
            get { return m_bOffset; }
        }

        public bool Displaced {
            // Both offsets must be nonzero, so an offset of (5,0) does not count as displaced.
            get { return m_xoff != 0 && m_yoff != 0; }
        }
        public int IX {
            get { return m_ix; }
        }
        public int IY {
            get { return m_iy; }
        }

        /// <summary>
        /// Moves the port to the new icon port's location in world coordinates. It then reroutes
        /// each connected stream whose matching end (end 1 for IOtype 0, end 0 for IOtype 1) is
        /// more than 0.001 away on either axis.
        /// </summary>
        public void ReplaceIconPort(Block block, IOPort iconport) {
            m_iconPort = iconport;
            float xx, yy;
            iconport.GetLocation(out xx, out yy);
            float x1, y1;
            m_block.ConvCoord(xx, yy, out x1, out y1, false, false);
            m_block.GetWc(ref x1, ref y1);
            m_x = x1;
            m_y = y1;
            foreach(StrConn conn in m_connections) {
                Vector end = conn.Stream.GetEndVector(1 - m_IOtype);
                if(Math.Abs(end.m_X - m_x) > 0.001 || Math.Abs(end.m_Y - m_y) > 0.001) {
                    conn.RerouteStream();
                }
            }
        }

        private bool IsVisible(Pfsenv env) {
            // Locations beyond 1e10 are treated as infinite and therefore invisible.
            if(m_x > 10000000000.0f) return false;    //invisible if location is infinite
            return true;
        }

        public void Update(double xx, double yy, bool visible) {
            // The incoming coordinates are divided by 100 before they reach the icon port, which
            // must not be null.
            m_iconPort.At((float)(xx / 100.0), (float)(yy / 100.0));
            m_bHidden = !visible;
        }

        public void ChangeOwner(Block block) {
            m_block = block;
        }

        public void SetOffset(float x, float y, char direction = ' ') {
            // Once set, this flag makes GetLocation and Attrib use the offset and m_attrib; no
            // method in this class clears it.
            m_bOffset = true;
            m_xoff = x;
            m_yoff = y;
            if(direction != ' ') {
                m_attrib = direction;
            }
        }

        public void CopyAttrib(Port port) {
            m_attrib = port.m_attrib;
        }

        public void SetLocation(float x, float y, char attrib = ' ') {
            m_x = x;
            m_y = y;
            if(attrib != ' ')
                m_attrib = attrib;
        }

        //get block based world coordinates in m_x, m_y
        public void GetLocation(out float x, out float y, bool bNoConversion = false) {
            float ix, iy;
            // The offset comes first, then the icon port. A port with neither returns its stored
            // world location unchanged.
            if(m_bCloned || m_bOffset) {
                ix = m_xoff;
                iy = m_yoff;
            }
            else if(m_iconPort == null) {
                x = m_x;
                y = m_y;
                return;
            }
            else {
                m_iconPort.GetLocation(out ix, out iy);
            }

            // On Edge blocks, or when conversion is turned off, the block-local point is stored
            // and returned as is.
            if(bNoConversion || m_block is Edge) {
                m_x = ix;
                m_y = iy;
                x = m_x;
                y = m_y;
            }
            else {
                float wx, wy;
                m_block.ConvCoord(ix, iy, out wx, out wy, false, false);
                m_block.GetWc(ref wx, ref wy);
                m_x = wx;
                m_y = wy;
                x = m_x;
                y = m_y;
            }
        }

        /// <summary>
        /// Gives the distance from the port's own point to (xoff,yoff). For example, xoff 10 with
        /// the icon port at x 4 gives x 6. Without an icon port, the stored offset is used instead.
        /// </summary>
        public void GetOffset(float xoff, float yoff, out float x, out float y) {
            if(m_iconPort == null) {
                x = xoff - m_xoff;
                y = yoff - m_yoff;
                return;
            }
            float ix, iy;
            m_iconPort.GetLocation(out ix, out iy);
            x = xoff - ix;
            y = yoff - iy;
        }

        /// <summary>
        /// 'x' centers x in the port's range and 'y' centers y. On an axis where the range has zero
        /// width, the value is then snapped to it, so a range of x 2..2 turns x = 5 into 2.
        /// </summary>
        public void GetRangedLocation(ref float x, ref float y, char cAttrib) {
            float xx, xxmax, yy, yymax;
            GetRange(out xx, out yy, out xxmax, out yymax);
            if(cAttrib == 'x') { x = (xx + xxmax) * 0.5f; }
            else if(cAttrib == 'y') { y = (yy + yymax) * 0.5f; }
            if(Math.Abs(xx - xxmax) < 0.000001f) { if(Math.Abs(x - xx) > 0.0001f) x = xx; }
            if(Math.Abs(yy - yymax) < 0.000001f) { if(Math.Abs(y - yy) > 0.0001f) y = yy; }
        }

        /// <summary>
        /// Needs an icon port. Both range corners are converted to world coordinates, and the icon
        /// port's own result is passed back.
        /// </summary>
        public bool GetRange(out float x, out float y, out float x2, out float y2) {
            float xx, xxmax, yy, yymax;
            bool retVal = m_iconPort.GetRange(out xx, out yy, out xxmax, out yymax);
            float bx, by, bxmax, bymax;
            m_block.ConvCoord(xx, yy, out bx, out by, false, false);
            m_block.GetWc(ref bx, ref by);
            m_block.ConvCoord(xxmax, yymax, out bxmax, out bymax, false, false);
            m_block.GetWc(ref bxmax, ref bymax);
            x = bx;
            y = by;
            x2 = bxmax;
            y2 = bymax;
            return retVal;
        }
        //get device coordinate ix,iy
        public virtual void GetLocation(Pfsenv env, out int ix, out int iy) {
            // Also caches the device point in m_ix, m_iy, which IX and IY return.
            float xx = 0.0f, yy = 0.0f;
            if(m_bCloned || m_bOffset) {
                xx = m_xoff;
                yy = m_yoff;
            }
            else if(m_iconPort != null) {
                m_iconPort.GetLocation(out xx, out yy);
            }
            // Edges, and ports with neither an offset nor an icon location, keep their stored
            // m_x, m_y. Other blocks recompute them from the offset or the icon location.
            if(!(m_block is Edge) && (m_bCloned || m_bOffset || m_iconPort != null)) {
                float bx, by;
                m_block.ConvCoord(xx, yy, out bx, out by, false, false);
                m_block.GetWc(ref bx, ref by);
                m_x = bx;
                m_y = by;
            }
            env.WcToDvc(m_x, m_y, out m_ix, out m_iy);
            ix = m_ix;
            iy = m_iy;
        }

        // get direction with current icon port location
        public void GetDirection(ref System.Drawing.Point direct, bool bOffset = true) {
            // The stored character overrides the icon port's direction only for offset ports when
            // bOffset is true. A port with no icon port gets (0,0).
            char attrib = (bOffset && m_bOffset) ? m_attrib : ' ';
            if(m_iconPort != null) {
                System.Drawing.Point pt = m_iconPort.GetDirection(m_block.m_modifier, attrib);
                direct.X = pt.X;
                direct.Y = pt.Y;
            }
            else {
                direct.X = 0;
                direct.Y = 0;
            }
        }
        // return overwrap region of Icon port
        public System.Drawing.Rectangle GetRegion(Pfsenv env) {
            int dx, dy;
            env.WcToDvc(m_x, m_y, out dx, out dy);
            // Region around the cached world location, converted to device units; it needs an icon
            // port.
            return m_iconPort.GetRegion(dx, dy, 15, 6);
        }

        public void GenXmlNode(Pfsenv env, XmlDocument doc, XmlNode node) {
            env.WcToDvc(m_x, m_y, out m_ix, out m_iy);

            // Sets Stroke and Path attributes on the given node for the port arrow. It uses
            // m_block.m_modifier, while GenXaml uses the block's PortModifier.
            string strokecolor = (m_IOtype == 0) ? "Red" : "Blue";
            int[] x = new int[4];
            int[] y = new int[4];
            m_iconPort.PortArrow(m_block.m_modifier, m_ix, m_iy, 10, 4, ref x, ref y);

            XmlAttribute attr1 = doc.CreateAttribute("Stroke");
            attr1.Value = strokecolor;
            node.Attributes.Append(attr1);

            // The arrow runs from point 1 to the tip at point 0 and on to point 2, then from the
            // tip again to point 3.
            string d = "M " + x[1] + "," + y[1] + " L " + x[0] + "," + y[0] + " L " + x[2] + "," + y[2] + " M " + x[0] + "," + y[0] + " L " + x[3] + "," + y[3];
            XmlAttribute attr2 = doc.CreateAttribute("Path");
            attr2.Value = d;
            node.Attributes.Append(attr2);
        }

        public override void GenXaml(Pfsenv env, System.IO.StreamWriter writer, bool bStandAlone, bool bReadOnly, bool bSimplified = false, bool bLabelScale = true) {
            string strokecolor = (m_IOtype == 0) ? "Red" : "Blue";
            System.Drawing.Rectangle r = GetRegion(env);
            // A transparent rectangle over the port region gives the port an area that can be hit,
            // larger than its thin arrow.
            string line = "<Rectangle Fill=\"Transparent\" Width=\"" + r.Width + "\" Height=\"" + r.Height + "\" Canvas.Top=\"" + r.Top + "\" Canvas.Left=\"" + r.Left + "\" />";
            writer.WriteLine(line);

            env.WcToDvc(m_x, m_y, out m_ix, out m_iy);
            int[] x = new int[4];
            int[] y = new int[4];
            int portModifier = ((Block)(m_block)).PortModifier;
            m_iconPort.PortArrow(portModifier, m_ix, m_iy, 10, 4, ref x, ref y);

            line = "<Path Stroke=\"" + strokecolor + "\" StrokeThickness=\"2\" Data=\"";
            line += "M " + x[1] + "," + y[1] + " L " + x[0] + "," + y[0] + " L " + x[2] + "," + y[2] + " M " + x[0] + "," + y[0] + " L " + x[3] + "," + y[3];
            line += "\" />";
            writer.WriteLine(line);
        }

        internal void AddConnection(StrConn conn) {
            m_connections.Add(conn);
        }

        /// <summary>
        /// The new connection is added at the end, not at the old one's position.
        /// </summary>
        internal void Replace(StrConn oldconn, StrConn newconn) {
            m_connections.Remove(oldconn);
            m_connections.Add(newconn);
        }
        internal void RemoveConnection(StrConn conn) {
            m_connections.Remove(conn);
        }

        internal void RerouteStreams(List<string> excluded) {
            // A null list reroutes every connection; otherwise streams whose ID is in the list are
            // skipped.
            if(m_connections.Count == 0) return;
            foreach(StrConn conn in m_connections) {
                if(excluded == null || excluded.Contains(conn.Stream.GetID()) == false)
                    conn.RerouteStream();
            }
        }

        internal void UpdateSvg(Flowsheet flowsheet, StreamWriter writer) {
            foreach(StrConn conn in m_connections) {
                // Writes the SVG of each connected stream in stand-alone mode.
                conn.Stream.GenSvg(flowsheet.Env, writer, true, false);
            }
        }
    }
}
