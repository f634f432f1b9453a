using System;
using System.Drawing;
using System.Globalization;
using System.Xml;

namespace pfsicon
{
    /// <summary>
    /// A connection point of a library icon: its name, in/out type, the side of the icon it faces
    /// (l, r, u, d) and its location in icon-local world units (y up). A ranged port may take a
    /// connection anywhere on the segment given by its range.
    /// </summary>
    public class IOPort
    {
        private string m_name;
        private int m_IOtype;
        private char m_attrib;
        private float m_x;
        private float m_y;
        private bool m_bRanged;
        private float m_x1, m_y1, m_x2, m_y2;
        private string m_porttype;
        private string m_defport;
        private string m_group;
        private string m_moniker;

        /// <summary>
        /// A port added at run time (smart icons); x, y are in icon units (world x100).
        /// </summary>
        internal IOPort(string name, int IOtype, char attrib, double x, double y)
        {
            m_name = name;
            m_IOtype = IOtype;
            m_attrib = attrib;
            m_x = (float)(x / 100.0);
            m_y = (float)(y / 100.0);
            m_porttype = "";
        }

        /// <summary>
        /// A port read from a Port element of an icon definition. Coordinates there are in icon
        /// units (world x100, y up).
        /// </summary>
        internal IOPort(XmlElement node)
        {
            m_name = Attr(node, "name", "");
            string io = Attr(node, "io", "0");
            m_IOtype = (io == "1" || io == "out") ? 1 : 0;
            string side = Attr(node, "side", "");
            m_attrib = side.Length > 0 ? side[0] : ' ';
            m_x = (float)(Num(node, "X") / 100.0);
            m_y = (float)(Num(node, "Y") / 100.0);
            string range = Attr(node, "Range", null);
            if (range != null)
            {
                string[] v = range.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (v.Length == 4)
                {
                    m_bRanged = true;
                    m_x1 = (float)(double.Parse(v[0], CultureInfo.InvariantCulture) / 100.0);
                    m_y1 = (float)(double.Parse(v[1], CultureInfo.InvariantCulture) / 100.0);
                    m_x2 = (float)(double.Parse(v[2], CultureInfo.InvariantCulture) / 100.0);
                    m_y2 = (float)(double.Parse(v[3], CultureInfo.InvariantCulture) / 100.0);
                }
            }
            m_porttype = Attr(node, "portType", "");
            m_defport = Attr(node, "default", null);
            m_group = Attr(node, "group", null);
            m_moniker = Attr(node, "moniker", null);
        }

        private static string Attr(XmlElement node, string name, string def)
        {
            XmlAttribute a = node.Attributes[name];
            return a != null ? a.Value : def;
        }

        private static double Num(XmlElement node, string name)
        {
            XmlAttribute a = node.Attributes[name];
            return a != null ? double.Parse(a.Value, CultureInfo.InvariantCulture) : 0.0;
        }

        /// <summary>0 for an inlet, 1 for an outlet.</summary>
        public int IOtype
        {
            get { return m_IOtype; }
        }

        public string PortName
        {
            get { return m_name; }
        }

        /// <summary>The kind of line the port takes (knowledge-base drawings), "" when not set.</summary>
        public string PortType
        {
            get { return m_porttype; }
        }

        /// <summary>The side letter as the icon defines it, before any orientation modifier.</summary>
        public char Attribute
        {
            get { return m_attrib; }
        }

        public bool Ranged
        {
            get { return m_bRanged; }
        }

        /// <summary>The name given by the port's default attribute, null when it has none.</summary>
        public string DefPort
        {
            get { return m_defport; }
        }

        public string Group
        {
            get { return m_group; }
        }

        /// <summary>Icon-local location in world units, y up.</summary>
        public void GetLocation(out float x, out float y)
        {
            x = m_x;
            y = m_y;
        }

        /// <summary>Moves the port to an icon-local location in world units.</summary>
        public void At(float x, float y)
        {
            m_x = x;
            m_y = y;
        }

        /// <summary>
        /// The end points of the port's range in icon-local world units. A port without a range
        /// gives its location for both ends and returns false.
        /// </summary>
        public bool GetRange(out float x, out float y, out float x2, out float y2)
        {
            if (m_bRanged)
            {
                x = m_x1;
                y = m_y1;
                x2 = m_x2;
                y2 = m_y2;
                return true;
            }
            x = x2 = m_x;
            y = y2 = m_y;
            return false;
        }

        private static bool IsSide(char c)
        {
            c = char.ToLower(c);
            return c == 'l' || c == 'r' || c == 'u' || c == 'd';
        }

        /// <summary>
        /// Turns a side letter by an orientation modifier, the same turn that Block.ConvCoord
        /// applies to a point: 1 mirrors x, 2 mirrors y, 3 turns a quarter counter-clockwise,
        /// 4 a quarter clockwise, 5 a half turn, 6 and 7 mirror across the diagonals. The case of
        /// the letter is kept; any other character comes back unchanged.
        /// </summary>
        public static char ConvAttrib(int modifier, char attrib)
        {
            if (!IsSide(attrib))
                return attrib;
            bool upper = char.IsUpper(attrib);
            int x = 0, y = 0;
            switch (char.ToLower(attrib))
            {
                case 'l': x = -1; break;
                case 'r': x = 1; break;
                case 'u': y = 1; break;
                case 'd': y = -1; break;
            }
            int t;
            switch (modifier)
            {
                case 1: x = -x; break;
                case 2: y = -y; break;
                case 3: t = x; x = -y; y = t; break;
                case 4: t = x; x = y; y = -t; break;
                case 5: x = -x; y = -y; break;
                case 6: t = x; x = -y; y = -t; break;
                case 7: t = x; x = y; y = t; break;
            }
            char c = x < 0 ? 'l' : x > 0 ? 'r' : y > 0 ? 'u' : 'd';
            return upper ? char.ToUpper(c) : c;
        }

        /// <summary>
        /// The port's side after the modifier. With bLower the letter is always lower case;
        /// otherwise an outlet is given in upper case, the form offset ports use for outlets.
        /// </summary>
        public char Attrib(int modifier, bool bLower)
        {
            char c = char.ToLower(ConvAttrib(modifier, m_attrib));
            if (!bLower && m_IOtype == 1)
                c = char.ToUpper(c);
            return c;
        }

        /// <summary>
        /// The side a route end takes at this port, in lower case. A port with a side of its own
        /// gives that side turned by the modifier; a port without one takes the given letter,
        /// turned the same way.
        /// </summary>
        public char Attrib(int modifier, char attrib)
        {
            char c = IsSide(m_attrib) ? m_attrib : attrib;
            return char.ToLower(ConvAttrib(modifier, c));
        }

        /// <summary>1 for a left or right side, 2 for up or down, 0 when the port has no side.</summary>
        public int PortDirection(int modifier)
        {
            return PortDirection(modifier, m_attrib);
        }

        public static int PortDirection(int modifier, char attrib)
        {
            char c = char.ToLower(ConvAttrib(modifier, attrib));
            if (c == 'l' || c == 'r')
                return 1;
            if (c == 'u' || c == 'd')
                return 2;
            return 0;
        }

        /// <summary>
        /// The outward unit vector of the port in world axes (y up). A side letter other than
        /// blank overrides the port's own side; both are taken before the modifier.
        /// </summary>
        public Point GetDirection(int modifier, char attrib)
        {
            char c = IsSide(attrib) ? attrib : m_attrib;
            switch (char.ToLower(ConvAttrib(modifier, c)))
            {
                case 'l': return new Point(-1, 0);
                case 'r': return new Point(1, 0);
                case 'u': return new Point(0, 1);
                case 'd': return new Point(0, -1);
            }
            return new Point(0, 0);
        }

        /// <summary>
        /// The hit area of the port around device point x, y: a square of side len, or 2 * w when
        /// that is larger. It does not depend on the orientation, so it fits a turned block too.
        /// </summary>
        public Rectangle GetRegion(int x, int y, int len, int w)
        {
            int size = Math.Max(len, 2 * w);
            return new Rectangle(x - size / 2, y - size / 2, size, size);
        }

        /// <summary>
        /// An arrow of length len at device point ix, iy along the flow: into the block for an
        /// inlet, out of it for an outlet. x[0], y[0] is the tip, 1 and 2 the ends of the head
        /// (head long), 3 the tail.
        /// </summary>
        public void PortArrow(int modifier, int ix, int iy, int len, int head, ref int[] x, ref int[] y)
        {
            // Outward direction in device axes, where y grows downward.
            int ox = 0, oy = 0;
            switch (char.ToLower(ConvAttrib(modifier, m_attrib)))
            {
                case 'l': ox = -1; break;
                case 'r': ox = 1; break;
                case 'u': oy = -1; break;
                case 'd': oy = 1; break;
                default: ox = (m_IOtype == 0) ? -1 : 1; break;
            }
            int tipx, tipy, dx, dy;
            if (m_IOtype == 0)
            {
                tipx = ix;
                tipy = iy;
                x[3] = ix + ox * len;
                y[3] = iy + oy * len;
                dx = -ox;
                dy = -oy;
            }
            else
            {
                x[3] = ix;
                y[3] = iy;
                tipx = ix + ox * len;
                tipy = iy + oy * len;
                dx = ox;
                dy = oy;
            }
            x[0] = tipx;
            y[0] = tipy;
            // The head points go back from the tip and out to either side.
            x[1] = tipx - dx * head - dy * head;
            y[1] = tipy - dy * head + dx * head;
            x[2] = tipx - dx * head + dy * head;
            y[2] = tipy - dy * head - dx * head;
        }

        /// <summary>
        /// The port's facing as a P&amp;ID angle in degrees (y down): r 0, l 180, u -90, d 90.
        /// </summary>
        public int GetAngle()
        {
            switch (char.ToLower(m_attrib))
            {
                case 'l': return 180;
                case 'u': return -90;
                case 'd': return 90;
            }
            return 0;
        }

        /// <summary>
        /// Whether a connection name of the second simulator kind belongs to this port: the
        /// port's moniker itself, or the moniker followed only by an index such as "1", " 2" or
        /// "[3]". Case is ignored. A port without a moniker matches nothing.
        /// </summary>
        public bool MatchMoniker(string name)
        {
            if (m_moniker == null || name == null)
                return false;
            if (!name.StartsWith(m_moniker, StringComparison.OrdinalIgnoreCase))
                return false;
            string rest = name.Substring(m_moniker.Length);
            foreach (char c in rest)
            {
                if (!char.IsDigit(c) && c != ' ' && c != '[' && c != ']' && c != '_' && c != '#')
                    return false;
            }
            return true;
        }
    }
}
