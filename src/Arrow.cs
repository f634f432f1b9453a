/*
 * A drawn arrow whose shape is kept as an XML fragment with a Line element and optional Arrow
 * elements. GenXaml parses the fragment and converts the line ends to device coordinates with env.
 * It writes the line and any arrowheads inside two nested Canvas elements. A static counter shared
 * by every arrow numbers the "ArrowN" object ids. LoadKBaseXml raises the counter to the highest
 * loaded number, and InsertKBaseXml increments it before use, so new ids exceed loaded ones.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace pfslib {
    /// <summary>
    /// Lines on flowsheet are parsed into Block object for now. This class is for arrow parsing/generation in XAML.
    /// </summary>
    public class Arrow: DrawingElement {
        /// <summary>
        /// Shared by all arrows. It is raised by each constructor call, by loaded ids and by each
        /// insert.
        /// </summary>
        private static int _counter;
        private double _x1, _y1, _x2, _y2;
        private string _stroke;
        private double _strokethickness;
        private string _strokedasharray;
        /// <summary>
        /// Null when the fragment has no Arrow element for that end, and then no head is written.
        /// </summary>
        private ArrowHead _atstart, _atend;
        class ArrowHead {
            double _x, _y;
            double _angle, _scale;
            string _color;
            public ArrowHead(double x, double y, double angle, double scale, string color) {
                _x = x;
                _y = y;
                _angle = angle;
                _scale = scale;
                _color = color;
            }
            /// <summary>
            /// The transforms apply in order rotate, scale, translate. The polygon, with its tip at
            /// the origin and its barbs 10 units along +X, turns about its tip and is then moved to
            /// the line end.
            /// </summary>
            public string GenXaml(bool start) {
                string xaml = "<Canvas Tag=\"" + (start ? "ArrowAtStart" : "ArrowAtEnd") + "\">";
                xaml += "<Canvas.RenderTransform>";
                xaml += "<TransformGroup>";
                xaml += "<RotateTransform Angle=\"" + _angle.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"/>";
                xaml += "<ScaleTransform ScaleX=\"" + _scale.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ScaleY=\"" + _scale.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"/>";
                xaml += "<TranslateTransform X=\"" + _x.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" Y=\"" + _y.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"/>";
                xaml += "</TransformGroup>";
                xaml += "</Canvas.RenderTransform>";
                xaml += "<Polygon Fill=\"" + _color + "\" Points=\"0,0 10,-5 5,0 10,5\" />";
                xaml += "</Canvas>";
                return xaml;
            }
        }

        public Arrow(int index, string type, string xml, Flowsheet sheet) : base (index, type, null, xml, sheet) {
            _counter++;
        }
        public void LoadKBaseXml(XmlNode root) {
            m_kbaseroot = root;
            // objID is taken as five leading characters followed by a number: "Arrow12" gives 12.
            // A non-numeric rest makes int.Parse throw.
            int nr = int.Parse(root.Attributes["objID"].Value.Substring(5));
            if (nr > _counter) _counter = nr;
        }
        public override void InsertKBaseXml(XmlNode parent) {
            XmlDocument doc = parent.OwnerDocument;
            XmlNode nd = doc.CreateElement("Object");
            AddAttribute(doc, nd, "index", _index.ToString());
            // Pre-increment: a counter at 12 gives objID "Arrow13".
            AddAttribute(doc, nd, "objID", "Arrow" + (++_counter).ToString());
            AddAttribute(doc, nd, "type", "Arrow", "http://www.w3.org/2000/10/XMLSchema-instance");
            nd.InnerXml = _xml;
            m_kbaseroot = nd;
        }
        /// <summary>
        /// Does nothing until the element has been loaded or inserted.
        /// </summary>
        protected override void UpdateKBaseXml() {
            if (m_kbaseroot == null) return;
            m_kbaseroot.InnerXml = _xml;
        }
        public override void GenXaml(Pfsenv env, StreamWriter writer, bool bStandAlone, bool bReadOnly, bool bSimplified = false, bool bLabelScale = true) {
            XmlDocument doc = new XmlDocument();
            // The <r> wrapper lets a fragment with several sibling elements parse as one document.
            doc.LoadXml("<r>" + _xml + "</r>");
            foreach (XmlNode nd in doc.DocumentElement.ChildNodes) {
                if (nd.Name == "Line") {
                    double x1 = GetDouble(nd, "X1");
                    double y1 = GetDouble(nd, "Y1");
                    double x2 = GetDouble(nd, "X2");
                    double y2 = GetDouble(nd, "Y2");
                    env.WcToDvc(x1, y1, out _x1, out _y1);
                    env.WcToDvc(x2, y2, out _x2, out _y2);
                    _stroke = nd.Attributes["Stroke"].Value;
                    _strokethickness = GetDouble(nd, "StrokeThickness");
                    // GetText returns the value XML-escaped, or null when it is absent, in which
                    // case no StrokeDashArray is written.
                    _strokedasharray = GetText(nd, "StrokeDashArray");
                } else if (nd.Name == "Arrow") {
                    // A Line must come before the Arrow elements, because each head takes the
                    // current line end and stroke colour.
                    string at = nd.Attributes["at"].Value;
                    double angle = GetDouble(nd, "angle");
                    double scale = GetDouble(nd, "scale");
                    if (at == "End") // if arrow is at end, the coordinates of arrow head is ignored.
                        _atend = new ArrowHead(_x2, _y2, angle, scale, _stroke);
                    else
                        _atstart = new ArrowHead(_x1, _y1, angle, scale, _stroke);
                }
            }
            // The outer Canvas is tagged with the element's index, and the inner one is tagged
            // "Arrow".
            writer.WriteLine("<Canvas Tag=\"" + _index.ToString() + "\">");
            writer.WriteLine("<Canvas Tag=\"Arrow\">");
            writer.Write("<Line ");
            writer.Write("X1=\"" + _x1.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" " + "Y1=\"" + _y1.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ");
            writer.Write("X2=\"" + _x2.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" " + "Y2=\"" + _y2.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ");
            writer.Write("Stroke=\"" + _stroke + "\" StrokeThickness=\"" + _strokethickness.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ");
            if (_strokedasharray != null) writer.Write("StrokeDashArray=\"" + _strokedasharray + "\" ");
            writer.WriteLine("/>");
            if (_atstart != null) writer.WriteLine(_atstart.GenXaml(true));
            if (_atend != null) writer.WriteLine(_atend.GenXaml(false));
            writer.WriteLine("</Canvas>");
            writer.WriteLine("</Canvas>");
        }
    }
}
