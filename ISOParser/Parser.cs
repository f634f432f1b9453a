using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

namespace ISOParser
{
    /// <summary>
    /// Turns the ISO 10628 PlantModel document written by PID.SaveISOfile back into the
    /// version="pid" XML that PID.LoadXml reads (the form PID.GenXml writes). The ISO form keeps Y
    /// upward from the extent's maximum (PID.ConvCoordY), so each Y except the shape catalogue's is
    /// flipped back to device units with that maximum. Like PID.GenXml, the output carries what
    /// PID.LoadXml reads, among it the object counter, connection points, associations, stream ends
    /// (Connection, and Inlet/Outlet on the blocks they name), center-line label boxes and
    /// instrument loops.
    /// </summary>
    public class Parser
    {
        XmlDocument m_iso;
        XmlDocument m_doc;
        double m_maxy;
        // Inlet/Outlet entries per block element, taken from the Connection of segments and lines.
        Dictionary<XmlElement, List<string[]>> m_links;

        public void Load(XmlDocument doc)
        {
            m_iso = doc;
            m_maxy = 0;
            XmlElement extent = doc.DocumentElement["Extent"];
            if (extent != null && extent["Max"] != null)
                m_maxy = Num(extent["Max"], "Y");
        }

        /// <param name="pfd">Selects nothing: its one caller (Flowsheet.ConvertToPID) passes false, and the version="pid" form is always written.</param>
        public XmlDocument GenXml(bool pfd)
        {
            m_doc = new XmlDocument();
            m_doc.LoadXml("<Flowsheet version=\"pid\" ></Flowsheet>");
            XmlElement root = m_doc.DocumentElement;
            XmlElement plant = m_iso.DocumentElement;
            LinkStreams(plant);

            foreach (XmlNode n in plant.ChildNodes)
            {
                switch (n.Name)
                {
                    case "GenericAttributes":
                        root.AppendChild(m_doc.ImportNode(n, true));
                        break;

                    case "ShapeCatalogue":
                        Catalog((XmlElement)n, root);
                        break;

                    case "Drawing":
                        {
                            // PID.LoadDrawing needs these three; the ISO form has none of them.
                            XmlElement drawing = Add(root, "Drawing");
                            drawing.SetAttribute("Name", "");
                            drawing.SetAttribute("Revision", "");
                            drawing.SetAttribute("Title", "");
                            foreach (XmlElement c in n.SelectNodes("Component"))
                                Block(c, drawing, "Component");
                        }
                        break;

                    case "Equipment":
                    case "InstrumentComponent":
                    case "ProcessInstrument":
                        Equipment((XmlElement)n, root);
                        break;

                    case "PipingNetworkSystem":
                        PipingSystem((XmlElement)n, root);
                        break;

                    case "SignalLine":
                        {
                            XmlElement line = Add(root, "SignalLine");
                            Common((XmlElement)n, line);
                            Connection((XmlElement)n, line);
                            foreach (XmlElement c in n.SelectNodes("CenterLine"))
                                CenterLine(c, line);
                            foreach (XmlElement a in n.SelectNodes("Association"))
                                Association(a, line);
                        }
                        break;

                    case "InstrumentLoop":
                        {
                            XmlElement loop = Add(root, "InstrumentLoop");
                            Common((XmlElement)n, loop);
                            foreach (XmlElement a in n.SelectNodes("Association"))
                                Association(a, loop);
                        }
                        break;
                }
            }
            return m_doc;
        }

        /// <summary>
        /// Each segment or signal line becomes an Outlet of the block its FromID names and an Inlet
        /// of the block its ToID names, as PID.LoadXml expects in order to tie them together.
        /// </summary>
        void LinkStreams(XmlElement plant)
        {
            m_links = new Dictionary<XmlElement, List<string[]>>();
            foreach (XmlElement line in plant.SelectNodes("PipingNetworkSystem/PipingNetworkSegment | SignalLine"))
            {
                XmlElement c = line["Connection"];
                if (c == null)
                    continue;
                string name = Attr(line, "ID") != "" ? Attr(line, "ID") : Attr(line, "TagName");
                Link(Resolve(plant, Attr(c, "FromID")), "Outlet", name);
                Link(Resolve(plant, Attr(c, "ToID")), "Inlet", name);
            }
        }

        void Link(XmlElement block, string kind, string name)
        {
            if (block == null)
                return;
            if (!m_links.ContainsKey(block))
                m_links[block] = new List<string[]>();
            m_links[block].Add(new string[] { kind, name });
        }

        /// <summary>
        /// The same search as PID.SearchConnectEnd and PID.SearchBlock(name): equipment by name or
        /// by "equipment-nozzle", then inline components, then equipment by the part before '-'.
        /// </summary>
        XmlElement Resolve(XmlElement plant, string id)
        {
            if (id == "")
                return null;
            XmlNodeList equipments = plant.SelectNodes("Equipment | InstrumentComponent | ProcessInstrument");
            foreach (XmlElement eq in equipments)
            {
                if (Match(eq, id))
                    return eq;
                foreach (XmlElement nozzle in eq.SelectNodes("Nozzle"))
                {
                    if (id == Attr(nozzle, "ID") || id == Attr(eq, "TagName") + "-" + Attr(nozzle, "TagName"))
                        return eq;
                }
            }
            foreach (XmlElement ic in plant.SelectNodes("PipingNetworkSystem/PipingNetworkSegment/*[self::PipingComponent or self::ProcessInstrument or self::PipeConnectorSymbol] | PipingNetworkSystem/PropertyBreak"))
            {
                if (Match(ic, id))
                    return ic;
            }
            int index = id.IndexOf('-');
            if (index >= 1)
            {
                foreach (XmlElement eq in equipments)
                {
                    if (Match(eq, id.Substring(0, index)))
                        return eq;
                }
            }
            return null;
        }

        bool Match(XmlElement e, string id)
        {
            return id == Attr(e, "ID") || id == Attr(e, "TagName") || id == Attr(e["PersistentID"], "Identifier");
        }

        void Equipment(XmlElement iso, XmlNode parent)
        {
            XmlElement e = Block(iso, parent, iso.Name);
            foreach (XmlElement nozzle in iso.SelectNodes("Nozzle"))
                Block(nozzle, e, "Nozzle");
            foreach (XmlElement sub in iso.SelectNodes("Equipment"))
                Equipment(sub, e);
        }

        void PipingSystem(XmlElement iso, XmlNode parent)
        {
            XmlElement system = Add(parent, "PipingSystem");
            system.SetAttribute("ID", Attr(iso, "ID"));
            system.SetAttribute("Tag", Attr(iso, "TagName"));
            foreach (XmlNode n in iso.ChildNodes)
            {
                if (n.Name == "PropertyBreak")
                    Block((XmlElement)n, system, "PropertyBreak");
                else if (n.Name == "PipingNetworkSegment")
                {
                    XmlElement segment = Add(system, "PipingSegment");
                    Common((XmlElement)n, segment);
                    Connection((XmlElement)n, segment);
                    foreach (XmlNode c in n.ChildNodes)
                    {
                        switch (c.Name)
                        {
                            case "CenterLine":
                                CenterLine((XmlElement)c, segment);
                                break;

                            case "PipingComponent":
                            case "ProcessInstrument":
                            case "PipeConnectorSymbol":
                                Block((XmlElement)c, segment, c.Name);
                                break;

                            case "NominalDiameter":
                                // The stored form is "<value> <units>", e.g. "80 mm".
                                Add(segment, "NominalDiameter").SetAttribute("diameter", Attr(c, "Value") + " " + Attr(c, "Units"));
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The PIDBlock part (PIDBlock.SaveISOCommon back to PIDBlock.GenXml), plus the connection
        /// points, association and stream ends that PIDBlock.LoadXml also reads.
        /// </summary>
        XmlElement Block(XmlElement iso, XmlNode parent, string name)
        {
            XmlElement e = Add(parent, name);
            Common(iso, e);

            XmlElement location = iso["Position"]["Location"];
            XmlElement position = Add(e, "Position");
            position.SetAttribute("x", Attr(location, "X"));
            position.SetAttribute("y", FlipY(location, "Y"));
            position.SetAttribute("angle", Angle(iso["Position"]["Reference"]));

            XmlElement scale = Add(e, "Scale");
            scale.SetAttribute("x", iso["Scale"] == null ? "1" : Attr(iso["Scale"], "X"));
            scale.SetAttribute("y", iso["Scale"] == null ? "1" : Attr(iso["Scale"], "Y"));

            // A catalogue icon is named; an icon of its own was written out as shapes with an Extent.
            if (Attr(iso, "ComponentName") != "")
                Add(e, "IconRef").SetAttribute("name", Attr(iso, "ComponentName"));
            else if (iso["Extent"] != null)
                Icon(iso, Add(e, "Icon"), Num(location, "X"), Num(location, "Y"), m_maxy);

            foreach (XmlElement text in iso.SelectNodes("Text"))
                Label(text, e);

            if (iso["ConnectionPoints"] != null)
            {
                XmlElement points = Add(e, "ConnectionPoints");
                foreach (XmlElement node in iso["ConnectionPoints"].SelectNodes("Node"))
                    Port(node, points, true);
            }

            if (iso["Association"] != null)
                Association(iso["Association"], e);

            if (m_links.ContainsKey(iso))
            {
                foreach (string[] link in m_links[iso])
                    Add(e, link[0]).SetAttribute("name", link[1]);
            }
            return e;
        }

        void Common(XmlElement iso, XmlElement e)
        {
            e.SetAttribute("ID", Attr(iso, "ID"));
            e.SetAttribute("Tag", Attr(iso, "TagName"));
            e.SetAttribute("Identifier", Attr(iso["PersistentID"], "Identifier"));
            e.SetAttribute("ComponentClass", Attr(iso, "ComponentClass"));
        }

        void Connection(XmlElement iso, XmlElement e)
        {
            XmlElement c = iso["Connection"];
            if (c == null)
                return;
            XmlElement connection = Add(e, "Connection");
            connection.SetAttribute("fromid", Attr(c, "FromID"));
            connection.SetAttribute("toid", Attr(c, "ToID"));
        }

        void Association(XmlElement iso, XmlElement e)
        {
            XmlElement association = Add(e, "Association");
            association.SetAttribute("Type", Attr(iso, "Type"));
            association.SetAttribute("Tag", Attr(iso, "TagName"));
        }

        void Port(XmlElement node, XmlElement parent, bool flip)
        {
            XmlElement location = node["Location"];
            XmlElement port = Add(parent, "Node");
            port.SetAttribute("x", Attr(location, "X"));
            port.SetAttribute("y", flip ? FlipY(location, "Y") : Attr(location, "Y"));
            port.SetAttribute("angle", Angle(node["Reference"]));
        }

        void Label(XmlElement text, XmlElement e)
        {
            XmlElement location = text["Position"]["Location"];
            XmlElement label = Add(e, "Label");
            label.SetAttribute("x", Attr(location, "X"));
            label.SetAttribute("y", FlipY(location, "Y"));
            label.SetAttribute("width", Attr(text, "Width"));
            label.SetAttribute("height", Attr(text, "Height"));
            label.SetAttribute("angle", Attr(text, "TextAngle"));
            label.SetAttribute("slant", Attr(text, "SlantAngle"));
            if (text.Attributes["String"] != null)
                label.SetAttribute("text", Attr(text, "String"));
            else
            {
                foreach (XmlElement s in text.SelectNodes("String"))
                    Add(label, "String").SetAttribute("value", Attr(s, "Value"));
            }
        }

        void CenterLine(XmlElement iso, XmlElement e)
        {
            StringBuilder points = new StringBuilder();
            foreach (XmlElement c in iso.SelectNodes("Coordinate"))
                points.Append(Attr(c, "X") + "," + FlipY(c, "Y") + " ");
            XmlElement line = Add(e, "CenterLine");
            line.SetAttribute("Points", points.ToString());

            // The label box is kept as GenericAttributes: LabelPosition "x,y" and LabelBox "w,h".
            XmlElement position = (XmlElement)iso.SelectSingleNode("GenericAttributes[@Set='Attachment']/GenericAttribute[@Name='LabelPosition']");
            XmlElement box = (XmlElement)iso.SelectSingleNode("GenericAttributes[@Set='Attachment']/GenericAttribute[@Name='LabelBox']");
            if (position != null && box != null)
            {
                string[] xy = Attr(position, "Value").Split(',');
                string[] wh = Attr(box, "Value").Split(',');
                XmlElement label = Add(line, "LabelAt");
                label.SetAttribute("x", xy[0]);
                label.SetAttribute("y", Str(m_maxy - double.Parse(xy[1], CultureInfo.InvariantCulture)));
                label.SetAttribute("width", wh[0]);
                label.SetAttribute("height", wh[1]);
            }
        }

        /// <summary>
        /// Shape catalogue entries back to the ShapeCatalog form of ShapeCatalog.AddShapeFromPFD.
        /// Catalogue coordinates are icon units and are not flipped.
        /// </summary>
        void Catalog(XmlElement iso, XmlElement root)
        {
            XmlElement catalog = Add(root, "ShapeCatalog");
            foreach (XmlNode n in iso.ChildNodes)
            {
                if (!(n is XmlElement))
                    continue;
                XmlElement shape = (XmlElement)n;
                XmlElement e = Add(catalog, shape.Name);
                e.SetAttribute("ID", Attr(shape, "ID"));
                e.SetAttribute("ComponentClass", Attr(shape, "ComponentClass"));
                e.SetAttribute("ComponentName", Attr(shape, "ComponentName"));
                if (shape["ConnectionPoints"] != null)
                {
                    XmlElement points = Add(e, "ConnectionPoints");
                    foreach (XmlElement node in shape["ConnectionPoints"].SelectNodes("Node"))
                        Port(node, points, false);
                }
                // With noIconChange the icon was copied as it was; otherwise it was written as shapes.
                if (shape["Icon"] != null)
                    e.AppendChild(m_doc.ImportNode(shape["Icon"], true));
                else if (shape["Extent"] != null)
                    Icon(shape, Add(e, "Icon"), 0, 0, 0);
            }
        }

        /// <summary>
        /// Inverse of pfslib.Icon.SaveISO: the shapes of holder were written at base point (bx, by)
        /// with Y negated, and the Extent from the Range with Y negated about k (0 for the
        /// catalogue, the drawing's maximum Y for an icon of the item's own). Only geometry is in
        /// the ISO form, so the shapes are drawn black; the Svg copy is not rebuilt (nothing reads it).
        /// </summary>
        void Icon(XmlElement holder, XmlElement icon, double bx, double by, double k)
        {
            XmlElement min = holder["Extent"]["Min"];
            XmlElement max = holder["Extent"]["Max"];
            XmlElement range = Add(icon, "Range");
            range.SetAttribute("MinX", Attr(min, "X"));
            range.SetAttribute("MinY", Str(k - Num(max, "Y")));
            range.SetAttribute("MaxX", Attr(max, "X"));
            range.SetAttribute("MaxY", Str(k - Num(min, "Y")));

            StringBuilder xaml = new StringBuilder();
            foreach (XmlNode n in holder.ChildNodes)
            {
                switch (n.Name)
                {
                    case "Line":
                        {
                            XmlNodeList c = n.SelectNodes("Coordinate");
                            xaml.Append("<Line X1=\"" + Str(Num(c[0], "X") - bx) + "\" Y1=\"" + Str(by - Num(c[0], "Y"))
                                + "\" X2=\"" + Str(Num(c[1], "X") - bx) + "\" Y2=\"" + Str(by - Num(c[1], "Y")) + "\" Stroke=\"Black\" />");
                        }
                        break;

                    case "PolyLine":
                        {
                            List<string> points = new List<string>();
                            foreach (XmlNode c in n.SelectNodes("Coordinate"))
                                points.Add(Str(Num(c, "X") - bx) + "," + Str(by - Num(c, "Y")));
                            xaml.Append("<Polyline Points=\"" + string.Join(" ", points) + "\" Stroke=\"Black\" />");
                        }
                        break;

                    case "Circle":
                    case "Ellipse":
                        {
                            double a, b;
                            Radii((XmlElement)n, out a, out b);
                            XmlElement centre = n["Position"]["Location"];
                            xaml.Append("<Ellipse Canvas.Left=\"" + Str(Num(centre, "X") - bx - a) + "\" Canvas.Top=\"" + Str(by - Num(centre, "Y") - b)
                                + "\" Width=\"" + Str(2 * a) + "\" Height=\"" + Str(2 * b) + "\" Stroke=\"Black\" />");
                        }
                        break;

                    case "TrimmedCurve":
                        xaml.Append(Arc((XmlElement)n, bx, by));
                        break;
                }
            }
            XmlElement x = Add(icon, "Xaml");
            x.AppendChild(m_doc.CreateCDataSection(xaml.ToString()));
        }

        /// <summary>
        /// A TrimmedCurve back to a Path arc "M start A rx,ry sweep large 0 end". The curve runs
        /// counterclockwise (Y up) from StartAngle, measured from the Position's Reference axis, to
        /// EndAngle. As Icon.ConvPath reads it, the third number is the swept angle, taken as 360
        /// minus it when the fourth (large-arc) flag is 1.
        /// </summary>
        string Arc(XmlElement curve, double bx, double by)
        {
            XmlElement e = curve["Circle"] != null ? curve["Circle"] : curve["Ellipse"];
            double rx, ry;
            Radii(e, out rx, out ry);
            XmlElement centre = e["Position"]["Location"];
            XmlElement reference = e["Position"]["Reference"];
            double axis = Math.Atan2(Num(reference, "Y"), Num(reference, "X")) * 180.0 / Math.PI;
            double start = Num(curve, "StartAngle") + axis;
            double sweep = Num(curve, "EndAngle") - Num(curve, "StartAngle");
            int large = sweep > 180.0 ? 1 : 0;
            double cx = Num(centre, "X") - bx;
            double cy = by - Num(centre, "Y");
            return "<Path Data=\"M " + ArcPoint(cx, cy, rx, ry, start) + " A " + Str(rx) + "," + Str(ry) + " "
                + Str(large == 1 ? 360.0 - sweep : sweep) + " " + large + " 0 " + ArcPoint(cx, cy, rx, ry, start + sweep)
                + "\" Stroke=\"Black\" />";
        }

        static string ArcPoint(double cx, double cy, double rx, double ry, double angle)
        {
            double r = angle * Math.PI / 180.0;
            return Str(Math.Round(cx + rx * Math.Cos(r), 6)) + "," + Str(Math.Round(cy - ry * Math.Sin(r), 6));
        }

        static void Radii(XmlElement e, out double a, out double b)
        {
            if (e.Name == "Circle")
                a = b = Num(e, "Radius");
            else
            {
                a = Num(e, "PrimaryAxis");
                b = Num(e, "SecondaryAxis");
            }
        }

        /// <summary>
        /// The direction of a Reference (BaseObj.AddPositionNode, PIDPort.SaveISO) as the angle it
        /// was written from: (1,0) 0, (-1,0) 180, (0,-1) 90, (0,1) -90; anything else 0.
        /// </summary>
        static string Angle(XmlElement reference)
        {
            double x = Num(reference, "X");
            double y = Num(reference, "Y");
            if (x < -0.5)
                return "180";
            if (y < -0.5)
                return "90";
            if (y > 0.5)
                return "-90";
            return "0";
        }

        string FlipY(XmlNode n, string name)
        {
            return Str(m_maxy - Num(n, name));
        }

        XmlElement Add(XmlNode parent, string name)
        {
            XmlElement e = m_doc.CreateElement(name);
            parent.AppendChild(e);
            return e;
        }

        static string Attr(XmlNode n, string name)
        {
            if (n == null || n.Attributes[name] == null)
                return "";
            return n.Attributes[name].Value;
        }

        static double Num(XmlNode n, string name)
        {
            string s = Attr(n, name);
            return s == "" ? 0.0 : double.Parse(s, CultureInfo.InvariantCulture);
        }

        static string Str(double v)
        {
            // Adding 0.0 turns a negative zero into 0.
            return (v + 0.0).ToString(CultureInfo.InvariantCulture);
        }
    }
}
