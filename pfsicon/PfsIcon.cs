using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace pfsicon
{
    /// <summary>
    /// The icon library. Its document (namespace http://localhost/pfs) is
    ///   IconLibrary [family]            family 0 first simulator kind, 1 second kind, 3 knowledge base
    ///     Model name [displayName] [default] [family]   only Icon children
    ///       Icon ...                    see Icon
    ///     Alias name model              another name of a model
    /// Models are found by name, exactly or else ignoring case; default names the icon taken when
    /// the icon asked for is not there. Icons are looked up as "Model.Icon".
    /// </summary>
    public class PfsIcon
    {
        private const string PresentationNamespace = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

        private XmlDocument m_doc;
        private XmlDocument m_default;
        private Dictionary<string, Icon> m_icons;
        private Dictionary<XmlNode, Icon> m_removed;
        private bool m_bCoeff;
        private double m_c1;
        private double m_c3;

        public PfsIcon()
        {
            m_icons = new Dictionary<string, Icon>();
            m_removed = new Dictionary<XmlNode, Icon>();
        }

        /// <summary>The live library document, null until a library is loaded.</summary>
        public XmlDocument IconDoc
        {
            get { return m_doc; }
        }

        /// <summary>
        /// True when the library keeps the knowledge-base icons in the older form: all under one
        /// model "KBase", each named "Model_Icon".
        /// </summary>
        public bool KBaseV1Icon
        {
            get { return FindModel("KBase", false) != null; }
        }

        public void LoadFile(string path)
        {
            using (StreamReader sr = new StreamReader(path))
            {
                LoadIcons(sr);
            }
        }

        /// <summary>
        /// Replaces the library with the one read. A copy of it is kept as the default that
        /// UseDefault goes back to.
        /// </summary>
        public void LoadIcons(TextReader reader)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(reader);
            m_doc = doc;
            m_default = (XmlDocument)doc.CloneNode(true);
            m_icons.Clear();
            m_removed.Clear();
            foreach (XmlElement model in Models())
            {
                foreach (XmlNode n in model.ChildNodes)
                {
                    XmlElement e = n as XmlElement;
                    if (e != null && e.LocalName == "Icon")
                        AddIcon(model, e);
                }
            }
        }

        private Icon AddIcon(XmlElement model, XmlElement node)
        {
            Icon icon = new Icon(Family(model));
            icon.Custom = false;
            icon.SetName(model.GetAttribute("name"), node.GetAttribute("name"));
            icon.LoadXml(node);
            m_icons[icon.Name] = icon;
            return icon;
        }

        private List<XmlElement> Models()
        {
            List<XmlElement> list = new List<XmlElement>();
            if (m_doc == null || m_doc.DocumentElement == null)
                return list;
            foreach (XmlNode n in m_doc.DocumentElement.ChildNodes)
            {
                if (n is XmlElement && n.LocalName == "Model")
                    list.Add((XmlElement)n);
            }
            return list;
        }

        private XmlElement FindModel(string name, bool ignoreCase)
        {
            if (name == null)
                return null;
            foreach (XmlElement m in Models())
            {
                if (m.GetAttribute("name") == name)
                    return m;
            }
            if (ignoreCase)
            {
                foreach (XmlElement m in Models())
                {
                    if (string.Equals(m.GetAttribute("name"), name, StringComparison.OrdinalIgnoreCase))
                        return m;
                }
            }
            return null;
        }

        /// <summary>The family of a model: its own attribute, else the library's, else 0.</summary>
        private int Family(XmlElement model)
        {
            string f = (model != null) ? model.GetAttribute("family") : "";
            if (f == "" && m_doc != null && m_doc.DocumentElement != null)
                f = m_doc.DocumentElement.GetAttribute("family");
            int v;
            return int.TryParse(f, out v) ? v : 0;
        }

        /// <summary>
        /// The library's name for a model: the target of an alias, or the model's own spelling
        /// when it is found ignoring case. An unknown name comes back unchanged.
        /// </summary>
        public string GetMappedType(string model)
        {
            if (model == null || m_doc == null || m_doc.DocumentElement == null)
                return model;
            foreach (XmlNode n in m_doc.DocumentElement.ChildNodes)
            {
                XmlElement e = n as XmlElement;
                if (e != null && e.LocalName == "Alias" && e.GetAttribute("name") == model)
                    return e.GetAttribute("model");
            }
            XmlElement m = FindModel(model, true);
            return m != null ? m.GetAttribute("name") : model;
        }

        /// <summary>
        /// The icon of a model by name, or the model's default icon when that name is not there
        /// (or null). Null when the model is unknown or has no such icon and no default.
        /// </summary>
        public Icon SelectIcon(string type, string icon)
        {
            XmlElement m = FindModel(type, true);
            if (m == null)
                return null;
            string model = m.GetAttribute("name");
            Icon ic;
            if (icon != null && m_icons.TryGetValue(model + "." + icon, out ic))
                return ic;
            string def = m.GetAttribute("default");
            if (def != "" && m_icons.TryGetValue(model + "." + def, out ic))
                return ic;
            return null;
        }

        /// <summary>
        /// "Model.Icon" of the default icon for a database record kind (its type name without
        /// prefix, e.g. "Mixer"), found through GetMappedType among the models of the first
        /// simulator kind, or of the second kind when secondKind is set. "" when there is none.
        /// </summary>
        public string SearchDefaultIcon(string name, bool secondKind)
        {
            if (string.IsNullOrEmpty(name))
                return "";
            XmlElement m = FindModel(GetMappedType(name), true);
            if (m == null || Family(m) != (secondKind ? 1 : 0))
                return "";
            string def = m.GetAttribute("default");
            if (def == "" || !m_icons.ContainsKey(m.GetAttribute("name") + "." + def))
                return "";
            return m.GetAttribute("name") + "." + def;
        }

        /// <summary>
        /// Keeps the x and y scale of a view's world-to-device coefficients (c1, c3); the offsets
        /// (c2, c4) are dropped. Output whose device rectangle has no size takes its scale from them.
        /// </summary>
        public void SetViewCoeff(double c1, double c2, double c3, double c4)
        {
            m_bCoeff = true;
            m_c1 = c1;
            m_c3 = c3;
        }

        /// <summary>
        /// Device pixels per icon unit along the icon's own axes. r is the device rectangle of the
        /// icon's field after the block's turn (without its scale); a quarter turn swaps its sides.
        /// </summary>
        private void DeviceScale(Icon icon, Rectangle r, int angle, out double kx, out double ky)
        {
            float xl, xr, yt, yb;
            icon.getField(out xl, out xr, out yt, out yb);
            double spanx = (xr - xl) * 100.0;
            double spany = (yt - yb) * 100.0;
            bool quarter = Math.Abs(angle) % 180 == 90;
            double w = quarter ? r.Height : r.Width;
            double h = quarter ? r.Width : r.Height;
            kx = (spanx > 0 && w > 0) ? w / spanx : 0;
            ky = (spany > 0 && h > 0) ? h / spany : 0;
            if (kx == 0)
                kx = ky;
            if (ky == 0)
                ky = kx;
            if (kx == 0 && m_bCoeff)
            {
                kx = Math.Abs(m_c1) / 100.0;
                ky = Math.Abs(m_c3) / 100.0;
            }
        }

        /// <summary>
        /// The icon's shapes as plain XAML elements in icon units: a single bare Canvas around
        /// them is taken away, namespace declarations and prefixed attributes (x:Name) are dropped
        /// and point lists are written with single spaces, so the result can be put into any
        /// canvas or read on its own.
        /// </summary>
        public string ParseCode(string code)
        {
            return ParseShapes(code).InnerXml;
        }

        /// <summary>ParseCode's result as the children of an element "Shapes".</summary>
        internal static XmlElement ParseShapes(string code)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Shapes");
            doc.AppendChild(root);
            if (string.IsNullOrEmpty(code) || code.Trim() == "")
                return root;
            XmlDocument src = new XmlDocument();
            src.LoadXml("<r xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">" + code + "</r>");
            XmlNode parent = src.DocumentElement;
            List<XmlElement> top = new List<XmlElement>();
            foreach (XmlNode n in parent.ChildNodes)
            {
                if (n is XmlElement)
                    top.Add((XmlElement)n);
            }
            if (top.Count == 1 && top[0].LocalName == "Canvas" && BareCanvas(top[0]))
                parent = top[0];
            foreach (XmlNode n in parent.ChildNodes)
            {
                if (n is XmlElement)
                    root.AppendChild(Plain(doc, (XmlElement)n));
            }
            return root;
        }

        /// <summary>A Canvas that neither moves nor transforms what it holds.</summary>
        private static bool BareCanvas(XmlElement canvas)
        {
            if (canvas.HasAttribute("Canvas.Left") || canvas.HasAttribute("Canvas.Top"))
                return false;
            foreach (XmlNode n in canvas.ChildNodes)
            {
                if (n is XmlElement && n.LocalName.StartsWith("Canvas."))
                    return false;
            }
            return true;
        }

        private static XmlElement Plain(XmlDocument doc, XmlElement e)
        {
            XmlElement c = doc.CreateElement(e.LocalName);
            foreach (XmlAttribute a in e.Attributes)
            {
                if (a.Prefix != "" || a.LocalName == "xmlns")
                    continue;
                string v = a.Value;
                if (a.LocalName == "Points" || a.LocalName == "Data")
                    v = Regex.Replace(Regex.Replace(v, @"\s*,\s*", ","), @"\s+", " ").Trim();
                c.SetAttribute(a.LocalName, v);
            }
            foreach (XmlNode n in e.ChildNodes)
            {
                if (n is XmlElement)
                    c.AppendChild(Plain(doc, (XmlElement)n));
                else if (n is XmlText || n is XmlCDataSection)
                    c.AppendChild(doc.CreateTextNode(n.Value));
            }
            return c;
        }

        private static readonly string[] ShapeNames = { "Line", "Rectangle", "Ellipse", "Polyline", "Polygon", "Path" };

        private static void SetStroke(XmlElement e, string color)
        {
            if (Array.IndexOf(ShapeNames, e.LocalName) >= 0)
                e.SetAttribute("Stroke", color);
            foreach (XmlNode n in e.ChildNodes)
            {
                if (n is XmlElement)
                    SetStroke((XmlElement)n, color);
            }
        }

        private static string F(double v)
        {
            return v.ToString("0.######", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// XAML for one icon: a Canvas whose transform scales the icon's shapes (icon units) to the
        /// device rectangle r, applies the block's scale sx, sy (negative for a mirror), turns them
        /// by angle degrees and moves the icon origin to device point cx, cy. standalone makes it a
        /// root Canvas with the presentation namespace. xaml, when given, replaces the icon's own
        /// shapes; a positive highlight draws the outlines red; connected (knowledge-base blocks)
        /// lists the connected port names, and the other ports get a small open circle. A tee is
        /// drawn at half the scale, as its field is measured.
        /// </summary>
        public string GenXaml(Icon icon, int cx, int cy, Rectangle r, bool standalone, double sx, double sy, int angle,
            int highlight, string xaml, List<string> connected, bool isTee)
        {
            if (icon == null)
                return "";
            double kx, ky;
            DeviceScale(icon, r, angle, out kx, out ky);
            if (isTee)
            {
                sx *= 0.5;
                sy *= 0.5;
            }
            XmlElement shapes = ParseShapes(xaml ?? icon.Xaml);
            if (highlight > 0)
                SetStroke(shapes, "Red");

            StringBuilder sb = new StringBuilder();
            sb.Append(standalone ? "<Canvas xmlns=\"" + PresentationNamespace + "\">" : "<Canvas>");
            sb.Append("<Canvas.RenderTransform><TransformGroup>");
            sb.Append("<ScaleTransform ScaleX=\"" + F(kx * sx) + "\" ScaleY=\"" + F(ky * sy) + "\"/>");
            sb.Append("<RotateTransform Angle=\"" + angle.ToString(CultureInfo.InvariantCulture) + "\"/>");
            sb.Append("<TranslateTransform X=\"" + cx.ToString(CultureInfo.InvariantCulture) + "\" Y=\"" + cy.ToString(CultureInfo.InvariantCulture) + "\"/>");
            sb.Append("</TransformGroup></Canvas.RenderTransform>");
            sb.Append(shapes.InnerXml);
            if (connected != null && !isTee)
            {
                for (int i = 0; i < icon.NumberOfPorts; i++)
                {
                    IOPort port = icon.GetPort(i);
                    if (connected.Contains(port.PortName))
                        continue;
                    float px, py;
                    port.GetLocation(out px, out py);
                    sb.Append("<Ellipse Width=\"8\" Height=\"8\" Canvas.Left=\"" + F(px * 100 - 4) + "\" Canvas.Top=\"" + F(-py * 100 - 4) +
                        "\" Stroke=\"Blue\" StrokeThickness=\"1\" Fill=\"White\"/>");
                }
            }
            sb.Append("</Canvas>");
            return sb.ToString();
        }

        /// <summary>
        /// SVG for one icon, placed like GenXaml places it: a group with the same transform around
        /// the shapes, with the id "id:icon" when an id is given. standalone wraps it in an svg
        /// element of its own.
        /// </summary>
        public string GenSvg(Icon icon, int cx, int cy, Rectangle r, bool standalone, double sx, double sy, int angle, string xaml, string id)
        {
            if (icon == null)
                return "";
            double kx, ky;
            DeviceScale(icon, r, angle, out kx, out ky);
            StringBuilder sb = new StringBuilder();
            if (standalone)
                sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" overflow=\"visible\">");
            sb.Append("<g");
            if (!string.IsNullOrEmpty(id))
                sb.Append(" id=\"" + SecurityElement.Escape(id) + ":icon\"");
            sb.Append(" transform=\"translate(" + cx.ToString(CultureInfo.InvariantCulture) + " " + cy.ToString(CultureInfo.InvariantCulture) +
                ") rotate(" + angle.ToString(CultureInfo.InvariantCulture) + ") scale(" + F(kx * sx) + " " + F(ky * sy) + ")\">");
            sb.Append(SVGConverter.ConvElements("", ParseShapes(xaml ?? icon.Xaml)));
            sb.Append("</g>");
            if (standalone)
                sb.Append("</svg>");
            return sb.ToString();
        }

        /// <summary>
        /// The icon's shapes as an SVG group for the defs of a stand-alone page, in icon units,
        /// with the id "icon_" and the icon name (characters other than letters, digits, '_',
        /// '.' and '-' become '_'). echo lists the icons already written: an icon in it, or any
        /// icon when the page is not stand-alone, gives "".
        /// </summary>
        public string SaveSvgIcon(Icon icon, bool standalone, List<string> echo)
        {
            if (icon == null || !standalone || echo == null || echo.Contains(icon.Name))
                return "";
            echo.Add(icon.Name);
            return "<g id=\"icon_" + Regex.Replace(icon.Name, @"[^A-Za-z0-9_.\-]", "_") + "\">" +
                SVGConverter.ConvElements("", ParseShapes(icon.Xaml)) + "</g>";
        }

        /// <summary>
        /// Brings the icons in step with an edit of the library document. node is an Icon element
        /// or a whole Model. bDelete: the node is about to leave the document, its icons are put
        /// aside. newName: the node is about to be renamed (an Icon, or a Model with all its
        /// icons). Otherwise the node has just been put back or changed, and is read again.
        /// </summary>
        public void UpdateLibrary(XmlNode node, string newName, bool bDelete)
        {
            XmlElement e = node as XmlElement;
            if (e == null)
                return;
            if (e.LocalName == "Model")
            {
                string model = e.GetAttribute("name");
                foreach (XmlNode n in e.ChildNodes)
                {
                    XmlElement ie = n as XmlElement;
                    if (ie != null && ie.LocalName == "Icon")
                        UpdateEntry(e, ie, model, newName ?? model, ie.GetAttribute("name"), bDelete, newName != null);
                }
            }
            else if (e.LocalName == "Icon")
            {
                XmlElement model = e.ParentNode as XmlElement;
                string mname = (model != null) ? model.GetAttribute("name") : "";
                string iname = e.GetAttribute("name");
                UpdateEntry(model, e, mname, mname, newName ?? iname, bDelete, newName != null);
                if (newName != null)
                {
                    Icon icon;
                    if (m_icons.TryGetValue(mname + "." + newName, out icon))
                        icon.DisplayName = newName;
                }
            }
        }

        private void UpdateEntry(XmlElement model, XmlElement node, string oldModel, string newModel, string newIcon, bool bDelete, bool rename)
        {
            string oldIcon = node.GetAttribute("name");
            string key = oldModel + "." + oldIcon;
            Icon icon;
            if (m_icons.TryGetValue(key, out icon))
            {
                m_icons.Remove(key);
            }
            else if (m_removed.TryGetValue(node, out icon))
            {
                m_removed.Remove(node);
            }
            if (bDelete)
            {
                if (icon != null)
                    m_removed[node] = icon;
                return;
            }
            if (icon == null)
            {
                icon = new Icon(Family(model));
                icon.Custom = false;
            }
            icon.SetName(newModel, newIcon);
            // A rename is announced before the document changes, so the node is read again only
            // for an insert or a change.
            if (!rename || icon.XmlNode == null)
                icon.LoadXml(node);
            m_icons[icon.Name] = icon;
        }

        /// <summary>The library icon whose definition is node (found by model and icon name).</summary>
        public Icon SearchIcon(XmlNode node)
        {
            XmlElement e = node as XmlElement;
            if (e == null)
                return null;
            XmlElement model = e.ParentNode as XmlElement;
            Icon icon;
            if (model != null && model.LocalName == "Model" &&
                m_icons.TryGetValue(model.GetAttribute("name") + "." + e.GetAttribute("name"), out icon))
                return icon;
            foreach (Icon ic in m_icons.Values)
            {
                if (ic.XmlNode == node)
                    return ic;
            }
            return null;
        }

        /// <summary>
        /// Puts the library's original definition of the same model and name in place of node,
        /// and the icon takes it. Nothing happens when the original has no such icon.
        /// </summary>
        public void UseDefault(XmlNode node)
        {
            XmlElement e = node as XmlElement;
            XmlElement model = (e != null) ? e.ParentNode as XmlElement : null;
            if (model == null || m_default == null || m_default.DocumentElement == null)
                return;
            string mname = model.GetAttribute("name");
            string iname = e.GetAttribute("name");
            XmlElement def = null;
            foreach (XmlNode m in m_default.DocumentElement.ChildNodes)
            {
                if (m is XmlElement && m.LocalName == "Model" && ((XmlElement)m).GetAttribute("name") == mname)
                {
                    foreach (XmlNode i in m.ChildNodes)
                    {
                        if (i is XmlElement && i.LocalName == "Icon" && ((XmlElement)i).GetAttribute("name") == iname)
                            def = (XmlElement)i;
                    }
                }
            }
            if (def == null)
                return;
            XmlElement copy = (XmlElement)e.OwnerDocument.ImportNode(def, true);
            model.ReplaceChild(copy, e);
            Icon icon = SearchIcon(copy);
            if (icon != null)
                icon.LoadXml(copy);
            else
                AddIcon(model, copy);
        }
    }
}
