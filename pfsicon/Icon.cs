using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace pfsicon
{
    /// <summary>
    /// One icon of the library: an Icon element in namespace http://localhost/pfs with the
    /// attributes name and displayName and these children (all coordinates in icon units, that is
    /// world units x100, with y up, except inside Xaml):
    ///   Range  MinX MinY MaxX MaxY   the extent of the icon around its origin
    ///   Label  X Y                    where the block label goes
    ///   Port   name io side X Y [Range="x1 y1 x2 y2"] [portType] [default] [group] [moniker]
    ///          io 0 inlet, 1 outlet; side l, r, u or d, the side of the icon the port faces
    ///   Field  MinX MinY MaxX MaxY   parts of the icon that lines must keep out of
    ///   Context                       data fields of a smart icon (elements with adsmap)
    ///   Xaml   WPF shapes as text, in icon units with y down (XAML's own direction)
    /// The element is live: the icon reads it on LoadXml and ReloadXml.
    /// </summary>
    public class Icon
    {
        private int m_family;
        private string m_model;
        private string m_iconname;
        private string m_displayName;
        private XmlElement m_node;
        private bool m_bCustom;
        private float m_minx, m_miny, m_maxx, m_maxy;
        private bool m_bLabel;
        private float m_labx, m_laby;
        private List<IOPort> m_ports;
        private List<float[]> m_fields;

        /// <summary>
        /// family: 0 first simulator kind, 1 second kind, 3 knowledge base. An icon made here is
        /// custom (its definition does not come from the library) until the library marks it.
        /// </summary>
        public Icon(int family)
        {
            m_family = family;
            m_bCustom = true;
            m_ports = new List<IOPort>();
            m_fields = new List<float[]>();
            m_model = "";
            m_iconname = "";
        }

        public void SetName(string model, string icon)
        {
            m_model = model ?? "";
            m_iconname = icon ?? "";
        }

        /// <summary>"Model.Icon"</summary>
        public string Name
        {
            get { return m_model + "." + m_iconname; }
        }

        public string DisplayName
        {
            get { return m_displayName ?? m_iconname; }
            internal set { m_displayName = value; }
        }

        internal bool Custom
        {
            set { m_bCustom = value; }
        }

        public XmlNode XmlNode
        {
            get { return m_node; }
        }

        /// <summary>The shape markup held in the Xaml child, "" when there is none.</summary>
        public string Xaml
        {
            get
            {
                XmlElement x = Child("Xaml");
                return x != null ? x.InnerText : "";
            }
        }

        /// <summary>True for icons of the knowledge-base family.</summary>
        public bool KBaseIcon()
        {
            return m_family == 3;
        }

        /// <summary>True when the definition is the block's own and not one of the library.</summary>
        public bool IsCustomModel
        {
            get { return m_bCustom; }
        }

        /// <summary>A smart icon carries data fields in a Context child.</summary>
        public bool SmartIcon
        {
            get { return Child("Context") != null; }
        }

        public int NumberOfPorts
        {
            get { return m_ports.Count; }
        }

        public IOPort GetPort(int index)
        {
            return m_ports[index];
        }

        public int FieldsCount
        {
            get { return m_fields.Count; }
        }

        /// <summary>Field i in icon-local world units: (x1, y1) lower left, (x2, y2) upper right.</summary>
        public void GetField(int index, ref double x1, ref double y1, ref double x2, ref double y2)
        {
            float[] f = m_fields[index];
            x1 = f[0];
            y1 = f[1];
            x2 = f[2];
            y2 = f[3];
        }

        /// <summary>The icon's extent in icon-local world units.</summary>
        public void getField(out float xl, out float xr, out float yt, out float yb)
        {
            xl = m_minx;
            xr = m_maxx;
            yt = m_maxy;
            yb = m_miny;
        }

        /// <summary>
        /// The label position in icon-local world units; without a Label child it is centred
        /// 0.15 below the icon.
        /// </summary>
        public void getLabelPos(ref float x, ref float y)
        {
            if (m_bLabel)
            {
                x = m_labx;
                y = m_laby;
            }
            else
            {
                x = (m_minx + m_maxx) / 2;
                y = m_miny - 0.15f;
            }
        }

        /// <summary>
        /// Takes node as this icon's definition and reads it. The node becomes the icon's live
        /// XmlNode; a missing name or displayName attribute is added so that the definition can
        /// be stored and read back on its own.
        /// </summary>
        public void LoadXml(XmlNode node)
        {
            m_node = (XmlElement)node;
            XmlAttribute a = m_node.Attributes["displayName"];
            if (a != null)
                m_displayName = a.Value;
            else
                m_node.SetAttribute("displayName", DisplayName);
            if (m_node.Attributes["name"] == null)
                m_node.SetAttribute("name", m_iconname);
            ReloadXml();
        }

        /// <summary>Reads range, label, ports and fields again from the XmlNode.</summary>
        public void ReloadXml()
        {
            m_ports.Clear();
            m_fields.Clear();
            m_bLabel = false;
            m_minx = m_miny = -0.4f;
            m_maxx = m_maxy = 0.4f;
            if (m_node == null)
                return;
            foreach (XmlNode n in m_node.ChildNodes)
            {
                XmlElement e = n as XmlElement;
                if (e == null)
                    continue;
                switch (e.LocalName)
                {
                    case "Range":
                        m_minx = Num(e, "MinX");
                        m_miny = Num(e, "MinY");
                        m_maxx = Num(e, "MaxX");
                        m_maxy = Num(e, "MaxY");
                        break;
                    case "Label":
                        m_bLabel = true;
                        m_labx = Num(e, "X");
                        m_laby = Num(e, "Y");
                        break;
                    case "Port":
                        m_ports.Add(new IOPort(e));
                        break;
                    case "Field":
                        m_fields.Add(new float[] { Num(e, "MinX"), Num(e, "MinY"), Num(e, "MaxX"), Num(e, "MaxY") });
                        break;
                }
            }
        }

        /// <summary>Icon units (world x100) to world units.</summary>
        private static float Num(XmlElement e, string name)
        {
            XmlAttribute a = e.Attributes[name];
            return a == null ? 0f : (float)(double.Parse(a.Value, CultureInfo.InvariantCulture) / 100.0);
        }

        private XmlElement Child(string localName)
        {
            if (m_node == null)
                return null;
            foreach (XmlNode n in m_node.ChildNodes)
            {
                if (n is XmlElement && n.LocalName == localName)
                    return (XmlElement)n;
            }
            return null;
        }

        /// <summary>A custom copy with its own definition node (a detached copy of this one).</summary>
        public Icon Clone()
        {
            Icon icon = new Icon(m_family);
            icon.SetName(m_model, m_iconname);
            icon.m_displayName = m_displayName;
            if (m_node != null)
            {
                icon.m_node = (XmlElement)m_node.CloneNode(true);
                icon.ReloadXml();
            }
            return icon;
        }

        /// <summary>
        /// A port added at run time for a smart icon; x, y are in icon units (world x100). It is
        /// the block's own and is not written into the definition.
        /// </summary>
        public IOPort AddIconPort(string name, int IOtype, char attrib, double x, double y)
        {
            return new IOPort(name, IOtype, attrib, x, y);
        }

        /// <summary>
        /// Stores the SVG form of the shapes in an Svg child (namespace ns) of the definition,
        /// replacing an earlier one.
        /// </summary>
        public void AddSvgCode(string ns)
        {
            if (m_node == null)
                return;
            string svg = SVGConverter.ConvElements("", PfsIcon.ParseShapes(Xaml));
            foreach (XmlNode n in m_node.ChildNodes)
            {
                if (n is XmlElement && n.LocalName == "Svg")
                {
                    m_node.RemoveChild(n);
                    break;
                }
            }
            XmlElement e = m_node.OwnerDocument.CreateElement("Svg", ns);
            e.AppendChild(m_node.OwnerDocument.CreateCDataSection(svg));
            m_node.AppendChild(e);
        }
    }
}
