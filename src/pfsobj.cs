/*
 * Represents one vertex of a stream path as a Vector. It keeps float world coordinates, integer
 * device pixels computed through Pfsenv, and single-character segment and port attributes, and it
 * can be built from several XML layouts or scaled text points. Device coordinates are valid only
 * after Draw or ToDvc, and the XAML, SVG and marker generators read them. Draw, GenHandleXaml,
 * GenXamlForConnection and MapToMesh are called vertex by vertex, each taking the preceding point
 * through ref parameters and handing its own point on; -10000 means there is no preceding point
 * yet. ForeignObj simply keeps an XmlNode.
 */
using System;
using System.Xml;
using System.Diagnostics;

namespace pfslib
{
    /// <summary>
    /// Each instance is one vertex, and the segment it describes runs from the preceding vertex to
    /// this one.
    /// </summary>
    public class Vector : Pfsobj
    {
        // Coordinates in world coordinates
        public float m_X;
        /// <summary>
        /// World coordinates are the stored values; m_nX and m_nY are refreshed only by Draw or
        /// ToDvc, so they go stale when m_X or m_Y change until one of those runs.
        /// </summary>
        public float m_Y;

        // Integer Coordinates in device coordinates
        [DebuggerDisplay("{m_nX}")]
        public int m_nX;

        [DebuggerDisplay("{m_nY}")]
        public int m_nY;

        // Integer Coordinates in device coordinates of the preceding vector (parent vector)
        [DebuggerDisplay("{m_nX0}")]
        internal int m_nX0;

        /// <summary>
        /// m_nX0 and m_nY0 are written only by Draw, and only when a preceding point was passed in;
        /// for the first vertex they keep their earlier values.
        /// </summary>
        [DebuggerDisplay("{m_nY0}")]
        internal int m_nY0;

        // Orientation of the preceding vector (0 : Initial, 1 : Horizontal, 2 : Vertical)
        internal int m_orientation;

        // Attribute of a segment
        //  a : Free, x : Fixed Flow, y : Fixed Temperature, c : Connected, d : Detached, r : Reconnect, t : Retach
        [DebuggerDisplay("{m_cAttrib}")]
        internal char m_cAttrib;

        // Attribute of a port
        //  v : Vapor, l : Liquid, V : Vapor (solid), L : Liquid (solid), C : Continuous, D : Discontinuous
        [DebuggerDisplay("{m_cPortAttrib}")]
        internal char m_cPortAttrib;

        // Saved atrribute of a segment before connecting to a port
        //  a : Free, x : Fixed Flow, y : Fixed Temperature, c : Connected, d : Detached, r : Reconnect, t : Retach
        internal char m_cSavedAttrib;

        // Owner stream
        public Stream m_owner;

        // Connectioned to a port for a crossing line
        internal bool m_connectioned;

        // Pin Is unpinnable for a fixed point
        internal bool m_bPinned;

        private System.Drawing.Rectangle m_bullet;
        private System.Drawing.Rectangle m_pushpin;

        /// <summary>
        /// Constructor using xml data
        /// </summary>
        /// <param name="node">Xml node of the vector</param>
        public Vector(XmlNode node)
        {
            m_node = node;

            // Parsing uses the invariant culture, so "1.5" reads the same on every locale. A
            // missing attribute or an empty attrib or portattrib value makes this constructor
            // throw.
            m_X = Single.Parse(m_node.Attributes["x"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            m_Y = Single.Parse(m_node.Attributes["y"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            // Only the first character of each attribute string is kept.
            m_cAttrib = m_node.Attributes["attrib"].Value[0];
            m_cPortAttrib = m_node.Attributes["portattrib"].Value[0];
        }

        /// <summary>
        /// Constructor using K-base xml data
        /// </summary>
        /// <param name="node">Xml node of the vector</param>
        /// <param name="bKBase">Bool operator that indicates K-Base</param>
        public Vector(XmlNode node, bool bKBase)
        {
            m_node = node;

            m_X = Single.Parse(m_node.Attributes["x"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            m_Y = Single.Parse(m_node.Attributes["y"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            // Char.Parse accepts exactly one character, so an empty or longer attr value throws.
            m_cAttrib = Char.Parse(m_node.Attributes["attr"].Value);
            string str;
            str = m_node.Attributes["portAttr"].Value;
            // An empty portAttr leaves m_cPortAttrib at '\0', which GenXml(XmlDocument) writes
            // back as an empty string, so the two round-trip.
            if (str != "")
            {
                m_cPortAttrib = Char.Parse(str);
            }

        }

        /// <summary>
        /// Constructor using world coordinates
        /// </summary>
        /// <param name="x">X-coordinate portion of position vector in world coordinates</param>
        /// <param name="y">Y-coordinate portion of position vector in world coordinates</param>
        /// <param name="attrib">Attribute of a segment</param>
        public Vector(float x, float y, char attrib)
        {
            m_X = x;
            m_Y = y;
            m_cAttrib = attrib;
            // The port attribute starts with the same character as the segment attribute.
            m_cPortAttrib = attrib;
        }

        /// <summary>
        /// Constructor using a vector
        /// </summary>
        /// <param name="vector">Vector</param>
        public Vector(Vector vector)
        {
            // m_owner, m_cSavedAttrib, m_connectioned and the preceding-point coordinates are not
            // copied, so the copy starts with default values for them.
            m_X = vector.m_X;
            m_Y = vector.m_Y;
            m_nX = vector.m_nX;
            m_nY = vector.m_nY;
            m_cAttrib = vector.m_cAttrib;
            m_cPortAttrib = vector.m_cPortAttrib;
            m_orientation = vector.m_orientation;
            m_bPinned = vector.m_bPinned;
        }

        /// <summary>
        /// Parses "x,y" text, divides by 100 and flips y against yoffset. For example, "250,100"
        /// with yoffset 400 gives m_X 2.5 and m_Y (400-100)/100 = 3.0. Text without a comma throws,
        /// and both attributes stay '\0'.
        /// </summary>
        public Vector(string point, float yoffset)
        {
            string[] pos = point.Split(new char[] { ',' });

            m_X = Single.Parse(pos[0], System.Globalization.CultureInfo.InvariantCulture.NumberFormat) / 100.0f;
            m_Y = (yoffset - Single.Parse(pos[1], System.Globalization.CultureInfo.InvariantCulture.NumberFormat)) / 100.0f;
        }

        public Vector(string x, string y)
        {
            // Same scaling without a y flip; "150" becomes 1.5.
            m_X = Single.Parse(x, System.Globalization.CultureInfo.InvariantCulture.NumberFormat) / 100.0f;
            m_Y = Single.Parse(y, System.Globalization.CultureInfo.InvariantCulture.NumberFormat) / 100.0f;
        }

        /// <summary>
        /// Set attribute of a parent vetor
        /// </summary>
        /// <param name="v0">Parent vector</param>
        internal void SetAttrib(Vector v0)
        {
            // A segment whose x matches the parent's (vertical) gets 'y', and one whose y matches
            // (horizontal) gets 'x', set in both attribute fields. A diagonal segment keeps its
            // attributes. A vertex equal to its parent on both axes gets 'y' because the x test
            // runs first.
            if (Math.Abs(v0.m_X - this.m_X) < 1E-05)
            {
                m_cAttrib = m_cPortAttrib = 'y';
            }
            else if (Math.Abs(v0.m_Y - this.m_Y) < 1E-05)
            {
                m_cAttrib = m_cPortAttrib = 'x';
            }
        }

        /// <summary>
        /// Set attribute of a port
        /// </summary>
        /// <param name="cPortAttrib">Port attribute</param>
        /// <param name="cAttrib">Segment attribute</param>
        internal void SetPortAttrib(char cPortAttrib, char cAttrib)
        {
            // Only a switch to 'r' or 't' stores the current attribute in m_cSavedAttrib; any
            // other value overwrites m_cAttrib and leaves the saved one untouched.
            if (cAttrib == 'r' || cAttrib == 't')
            {
                m_cSavedAttrib = m_cAttrib;
            }
            m_cAttrib = cAttrib;
            m_cPortAttrib = cPortAttrib;
        }

        #region Virtual Methods

        /// <summary>
        /// Store a data of vector in xaml string 
        /// </summary>
        internal string GenXaml()
        {
            // Emits device coordinates as "x,y " with a trailing space so consecutive vertices
            // concatenate into a point list; Draw or ToDvc must have run first.
            return m_nX.ToString() + "," + m_nY.ToString() + " ";
        }

        internal string GenSvg()
        {
            return m_nX.ToString() + " " + m_nY.ToString() + " "; 
        }

        public override XmlNode GenXml(XmlDocument doc, string ns, Pfsenv env, bool bDeviceCoordinate)
        {
            // Writes world coordinates, not device ones, in the invariant culture, using the
            // attribute names the XmlNode constructor reads back.
            this.m_node = doc.CreateElement("Vector", ns);
            AddAttribute(doc, "attrib", m_cAttrib.ToString());
            AddAttribute(doc, "portattrib", m_cPortAttrib.ToString());
            AddAttribute(doc, "x", m_X.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, "y", m_Y.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));

            return this.m_node;
        }

        public XmlNode GenXml(XmlDocument doc)
        {
            // Uses the "Vertex" element and attr/portAttr names read by the K-base constructor,
            // with no namespace.
            XmlNode node = doc.CreateElement("Vertex");

            AddAttribute(doc, node, "x", m_X.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat), null);
            AddAttribute(doc, node, "y", m_Y.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat), null);

            AddAttribute(doc, node, "attr", m_cAttrib.ToString(), null);
            string str = (m_cPortAttrib == '\0') ? "" : m_cPortAttrib.ToString();
            AddAttribute(doc, node, "portAttr", str, null);
            
            return (node);
        }
        #endregion

        #region Graphics Display Control

        /// <summary>
        /// Convert the vector to device coordinates and update its region and orientation
        /// </summary>
        /// <param name="ix">X-coordinate in device coordinates of the preceding vector</param>
        /// <param name="iy">Y-coordinate in device coordinates of the preceding vector</param>
        internal void Draw(System.Drawing.Graphics g, Pfsenv env, ref int ix, ref int iy)
        {
            // World coordinates are converted first because the region and orientation below are
            // computed in device pixels.
            env.WcToDvc(m_X, m_Y, out m_nX, out m_nY);

            // -10000 marks the first vertex, which has no segment, so its region and orientation
            // are left unchanged.
            if (ix != -10000)
            {
                // The region is the box between the previous point and this one, grown 2 px on
                // every side. For example, (10,50) to (110,50) gives X 8, Y 48, Width 104, Height
                // 4.
                m_region.X = (ix <= m_nX) ? ix : m_nX;
                m_region.Y = (iy <= m_nY) ? iy : m_nY;
                m_region.Width = Math.Abs(m_nX - ix);
                m_region.Height = Math.Abs(m_nY - iy);
                m_region.Inflate(2, 2);

                // Orientation becomes 1 for a horizontal segment and 2 for a vertical one; a
                // diagonal segment keeps its previous value.
                if (m_nY == iy)
                {
                    m_orientation = 1;
                }
                else if (this.m_nX == ix)
                {
                    m_orientation = 2;
                }
                m_nX0 = ix;
                m_nY0 = iy;
            }

            // Hands this vertex to the caller as the preceding point for the next vertex.
            ix = m_nX;
            iy = m_nY;
        }

        public void GenHandleXaml(System.IO.StreamWriter writer, int ith, int streamindex, string strName, ref int ix, ref int iy, bool bTouchEnabled, bool endvector = false, bool nopushpin = false)
        {
            if (ix != -10000)
            {
                string str;

                string handleFill = "Transparent";

                // Unlike Draw, any segment whose y differs, diagonal included, is recorded as
                // orientation 2.
                m_orientation = (iy == m_nY) ? 1 : 2;

                str = "<yy:Handle Type=\"" + m_orientation.ToString() + "\" Index=\"" + ith.ToString() + "\" StreamIndex=\"" + streamindex.ToString() + "\" Stream=\"" + strName + "\" Visibility=\"Hidden\">";
                writer.WriteLine(str);

                // Touch mode uses an 11 px wide hit strip centred with a 5 px offset instead of 5
                // px with a 2 px offset.
                string height = (bTouchEnabled ? "11" : "5");
                int offset = (bTouchEnabled ? 5 : 2);

                // The strip runs along the larger extent: a mostly horizontal segment gets a
                // SizeNS strip spanning x, and otherwise a SizeWE strip spanning y.
                if (Math.Abs(iy - m_nY) < Math.Abs(ix - m_nX))
                {
                    int w = m_nX;
                    // For a connectioned vertex the strip stops 20 px short of it on the side
                    // facing the previous point. For example, ix 0 and m_nX 100 give w 80, so the
                    // strip covers x 0 to 80.
                    if (m_connectioned)
                    {
                        w = (ix < m_nX) ? (w - 20) : (w + 20);
                    }
                    int x = (w < ix) ? w : ix;
                    int width = Math.Abs(w - ix);
                    str = "<Rectangle Fill=\"" + handleFill + "\" Cursor=\"SizeNS\" Canvas.Top=\"" + (m_nY - offset).ToString() + "\" Canvas.Left=\"" + x.ToString() + "\" Width=\"" + width.ToString() + "\" Height=\"" + height + "\" />";
                }
                else
                {
                    int h = m_nY;
                    if (m_connectioned)
                    {
                        h = (iy < m_nY) ? (h - 20) : (h + 20);
                    }
                    int y = (h < iy) ? h : iy;
                    int height2 = Math.Abs(h - iy);
                    str = "<Rectangle Fill=\"" + handleFill + "\" Cursor=\"SizeWE\" Canvas.Top=\"" + y.ToString() + "\" Canvas.Left=\"" + (m_nX - offset).ToString() + "\" Height=\"" + height2.ToString() + "\" Width=\"" + height + "\" />";
                }
                writer.WriteLine(str);

                writer.WriteLine("</yy:Handle>");

                // Pushpin and move-box handles are written only for 'x' or 'y' segments; nopushpin
                // suppresses the pin but still writes the box.
                if (m_cAttrib == 'x' || m_cAttrib == 'y')
                {
                    // Flow Fixed or Temperature Fixed
                    if (!nopushpin)
                    {
                        // State 1 with a red pin means pinned, and state 0 with a gray pin means
                        // not pinned.
                        int state = m_bPinned ? 1 : 0;
                        writer.WriteLine("<yy:Handle Type=\"3\" State=\"" + state.ToString() + "\" Index=\"" + ith.ToString() + "\" Visibility=\"Hidden\">");

                        writer.WriteLine("<Canvas.RenderTransform>");
                        writer.WriteLine("<TransformGroup>");
                        int cx = m_nX;
                        int cy = m_nY;
                        // The scale is centred on the vertex, so a LabelScale binding grows the
                        // pin around this point.
                        str = "<ScaleTransform CenterX=\"" + cx.ToString() + "\" CenterY=\"" + cy.ToString() + "\" ScaleX=\"{Binding XPath=LabelScale}\" ScaleY=\"{Binding XPath=LabelScale}\"/>";

                        writer.WriteLine(str);

                        writer.WriteLine("</TransformGroup>");
                        writer.WriteLine("</Canvas.RenderTransform>");

                        string pinColor = m_bPinned? "Red":"Gray";

                        // The pin is a 10 px line running up and right from the vertex, capped by
                        // a 7 px dot.
                        str = "<Line Stroke=\"" + pinColor + "\" X1=\"" + m_nX.ToString() + "\" Y1=\"" + m_nY.ToString() + "\" X2=\"" + (m_nX + 10).ToString() + "\" Y2=\"" + (m_nY - 10).ToString() + "\" />";
                        writer.WriteLine(str);

                        str = "<Ellipse Fill=\"" + pinColor + "\" Canvas.Left=\"" + (m_nX + 7).ToString() + "\" Canvas.Top=\"" + (m_nY - 13).ToString() + "\" Width=\"7\" Height=\"7\" />";
                        writer.WriteLine(str);

                        writer.WriteLine("</yy:Handle>");
                    }

                    // The box origin is moved up-left by 8 px in touch mode or 4 px otherwise.
                    if (bTouchEnabled)
                        GenHandleBox(writer, m_nX - 8, m_nY - 8, 0, ith, streamindex, "SizeAll");
                    else
                        GenHandleBox(writer, m_nX - 4, m_nY - 4, 0, ith, streamindex, "SizeAll");
                }
            }
            // Updated even for the first vertex so the next call has a preceding point.
            ix = m_nX;
            iy = m_nY;
        }

        public string GenXamlForConnection(int ith, int streamindex, ref int ix, ref int iy, int bx, int by, bool endvector = false)
        {
            string strAll = "";

            // Connection Port
            if (ix != -10000)
            {
                string handleFill = "Red";

                // Orientation is derived here only if nothing has set it yet.
                if (m_orientation == 0) { m_orientation = (iy == m_nY) ? 1 : 2; }
                string height = "1";
                int offset = 0;
                // Draws a 1 px red line for the segment, shifted by bx and by into the target
                // canvas origin. The first vertex returns an empty string.
                if (iy == m_nY)
                {
                    int x = (m_nX < ix) ? m_nX : ix;
                    int width = Math.Abs(m_nX - ix);
                    strAll += "<Rectangle Fill=\"" + handleFill + "\"  Canvas.Top=\"" + (m_nY - by - offset).ToString() + "\" Canvas.Left=\"" + (x - bx).ToString() + "\" Width=\"" + width.ToString() + "\" Height=\"" + height + "\" />";
                }
                else
                {
                    int y = (m_nY < iy) ? m_nY : iy;
                    int height2 = Math.Abs(m_nY - iy);
                    strAll += "<Rectangle Fill=\"" + handleFill + "\"  Canvas.Top=\"" + (y - by).ToString() + "\" Canvas.Left=\"" + (m_nX - bx - offset).ToString() + "\" Height=\"" + height2.ToString() + "\" Width=\"" + height + "\" />";
                }
            }
            ix = m_nX;
            iy = m_nY;

            return (strAll);
        }

        internal void MapToMesh(Mesh mesh, ref double x0, ref double y0)
        {
            // Orientation 1 maps a horizontal line at y0 from x0 to m_X; any other value,
            // including 0, maps a vertical line at x0 from y0 to m_Y. x0 and y0 are the previous
            // vertex's world coordinates, and orientation comes from Draw, GenHandleXaml or
            // GenXamlForConnection.
            if (m_orientation == 1)
            {
                mesh.MapHLine(y0, x0, m_X, true);
            }
            else
            {
                mesh.MapVLine(x0, y0, m_Y, true);
            }
            x0 = m_X;
            y0 = m_Y;
        }

        internal void ToDvc(Pfsenv env)
        {
            // Refreshes device coordinates without touching region or orientation.
            env.WcToDvc(m_X, m_Y, out m_nX, out m_nY);
        }

        internal void ToWc(Pfsenv env)
        {
            // Overwrites world coordinates from the device ones, so m_nX and m_nY become the
            // source of truth.
            env.DvcToWc(m_nX, m_nY, out this.m_X, out this.m_Y);
        }

        internal string GenMarkers(int type, int ix, int iy)
        {
            string strPoint = "";
            // Markers are spaced 2*span = 30 px apart. A segment under 15 px gets none, and one
            // under 60 px gets a single marker at its midpoint.
            int span = 15;
            // Equal y means horizontal; anything else, including a diagonal, is handled as
            // vertical using the y difference.
            if (iy == m_nY)
            {
                if (Math.Abs(ix - m_nX) < span) { return (strPoint); }

                int x;
                if (Math.Abs(ix - m_nX) < span * 4)
                {
                    x = (ix + m_nX) / 2;
                    strPoint += Marker(type, x, m_nY, false);
                }
                else if (ix < m_nX)
                {
                    // Longer segments start 15 px in from the smaller coordinate and stop 7 px
                    // (span/2) before the far end. For example, from 0 to 100 this gives markers
                    // at 15, 45 and 75.
                    for (x = ix + span; x < m_nX - span / 2; x += span * 2)
                    {
                        strPoint += Marker(type, x, m_nY, false);
                    }
                }
                else
                {
                    for (x = m_nX + span; x < ix - span / 2; x += span * 2)
                    {
                        strPoint += Marker(type, x, m_nY, false);
                    }
                }
            }
            else
            {
                if (Math.Abs(iy - m_nY) < span) { return (strPoint); }

                int y;
                if (Math.Abs(iy - m_nY) < span * 4)
                {
                    y = (iy + m_nY) / 2;
                    strPoint += Marker(type, m_nX, y, true);
                }
                else if (iy < m_nY)
                {
                    for (y = iy + span; y < m_nY - span / 2; y += span * 2)
                    {
                        strPoint += Marker(type, m_nX, y, true);
                    }
                }
                else
                {
                    for (y = m_nY + span; y < iy - span / 2; y += span * 2)
                    {
                        strPoint += Marker(type, m_nX, y, true);
                    }
                }
            }

            return (strPoint);
        }

        private string Marker(int type, int x, int y, bool vertical)
        {
            string strPoint = "";
            // Type 1 draws two parallel 8 px slashes tilted to cross the line, and vertical
            // selects their tilt. Any other type draws an 8 by 8 cross and ignores vertical.
            if (type == 1)
            {
                if (vertical)
                {
                    strPoint += "M " + (x + 4).ToString() + "," + (y - 6).ToString() + " L " + (x - 4).ToString() + "," + (y + 2).ToString() + " ";
                    strPoint += "M " + (x + 4).ToString() + "," + (y - 2).ToString() + " L " + (x - 4).ToString() + "," + (y + 6).ToString() + " ";
                }
                else
                {
                    strPoint += "M " + (x + 2).ToString() + "," + (y - 4).ToString() + " L " + (x - 6).ToString() + "," + (y + 4).ToString() + " ";
                    strPoint += "M " + (x + 6).ToString() + "," + (y - 4).ToString() + " L " + (x - 2).ToString() + "," + (y + 4).ToString() + " ";
                }
            }
            else
            {
                strPoint += "M " + (x + 4).ToString() + "," + (y - 4).ToString() + " L " + (x - 4).ToString() + "," + (y + 4).ToString() + " ";
                strPoint += "M " + (x - 4).ToString() + "," + (y - 4).ToString() + " L " + (x + 4).ToString() + "," + (y + 4).ToString() + " ";
            }

            return (strPoint);
        }

        #endregion
    }

    #region ForeignObject
    /// <summary>
    /// Keeps the XmlNode it was built from without parsing it and exposes it read-only through
    /// Node.
    /// </summary>
    public class ForeignObj : BaseObj
    {
        private XmlNode _node;

        public ForeignObj(XmlNode node)
        {
            _node = node;
        }

        public XmlNode Node
        {
            get { return (_node); }
        }
    }
    #endregion
}
