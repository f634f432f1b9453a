/*
 * Holds one text label: its position, box size, rotation, slant, justification, and either a
 * single text string or a list of lines, where a null _text selects the line list. LoadXml and
 * GenXml read and write the program's own XML attributes, GenXaml writes a selectable, scaled XAML
 * fragment, and SaveISO writes an ISO 10628 Text element. GetSize widens a caller's bounding box
 * and, when an environment is given, caches world coordinates on its first call. UpdateCoordinate
 * reads that cache back into device coordinates, so it only gives meaningful results after GetSize
 * has run with an environment.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Windows;
using System.Globalization;
using System.Windows.Media;
using System.IO;
using System.Security;

namespace pfslib
{
    /// <summary>
    ///     Rectangular text 
    /// </summary>
    public class Label : BaseObj
    {
        private double _x;
        private double _y;
        /// <summary>
        /// GenXaml and GetSize multiply this by different character-width estimates to get the
        /// drawn width.
        /// </summary>
        private double _width;  // width of the textblock itself, without expansion
        /// <summary>
        /// Multiplied by the row count to get the total block height.
        /// </summary>
        private double _height; // height of each line
        private double _angle;
        private double _slant;
        private string _text;   // text of the label. If saved as Strings, each string is stored in separate line.
        private List<string> _lines;
        /// <summary>
        /// An empty string means no justification was given; GenXml then omits the attribute, and
        /// GenXaml treats it like any other unknown value, placing the box above the anchor.
        /// </summary>
        private string _justification="";

        /// <summary>
        /// World-coordinate corners filled by GetSize on its first call with an environment, then
        /// reused by later calls and by UpdateCoordinate.
        /// </summary>
        private double _wx;
        private double _wy;
        private double _wx2;
        private double _wy2;
        /// <summary>
        /// Nothing in this class clears this flag, so once set, later changes to _x or _y are not
        /// reflected in the cached world corners.
        /// </summary>
        private bool _worldcoordinateset;

        /// <summary>
        ///     Constructor
        /// </summary>
        public Label()
        {
            _lines = new List<string>();
        }


        public void LoadXml(XmlNode node)
        {
            // Parsing uses the invariant culture, so "1.5" reads the same under any locale; a
            // missing x, y, width or height attribute throws.
            _x = double.Parse(node.Attributes["x"].Value, CultureInfo.InvariantCulture.NumberFormat);
            _y = double.Parse(node.Attributes["y"].Value, CultureInfo.InvariantCulture.NumberFormat);
            _width = double.Parse(node.Attributes["width"].Value, CultureInfo.InvariantCulture.NumberFormat);
            _height = double.Parse(node.Attributes["height"].Value, CultureInfo.InvariantCulture.NumberFormat);
            if (node.Attributes["angle"] != null)
            {
                _angle = double.Parse(node.Attributes["angle"].Value, CultureInfo.InvariantCulture.NumberFormat);
            }

            if (node.Attributes["slant"] != null)
            {
                _slant = double.Parse(node.Attributes["slant"].Value, CultureInfo.InvariantCulture.NumberFormat);
            }

            if (node.Attributes["justification"] != null)
            {
                _justification = node.Attributes["justification"].Value;
            }

            // A text attribute wins; otherwise _text is nulled and each String child's value is
            // added to the existing _lines without clearing it first.
            if (node.Attributes["text"] != null)
            {
                _text = node.Attributes["text"].Value;
            }
            else
            {
                _text = null;
                var nodelist = node.SelectNodes("String");
                foreach (XmlNode node1 in nodelist)
                {
                    _lines.Add(node1.Attributes["value"].Value);
                }
            }
        }

        public void GenXml(XmlDocument doc, XmlNode root)
        {
            AddAttribute(doc, root, "x", _x.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, root, "y", _y.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, root, "width", _width.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, root, "height", _height.ToString(CultureInfo.InvariantCulture.NumberFormat));
            // Angle and slant are always written, even when zero, while justification is written
            // only when set.
            AddAttribute(doc, root, "angle", _angle.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, root, "slant", _slant.ToString(CultureInfo.InvariantCulture.NumberFormat));
            if (_justification != "")
            {
                AddAttribute(doc, root, "justification", _justification);
            }
            
            // Mirrors LoadXml, so a label read with a text attribute is written back the same way
            // and a multi-line label as String children.
            if (_text != null)
            {
                AddAttribute(doc, root, "text", _text);
            }
            else
            {
                foreach (var s in _lines)
                {
                    var addnode = AddElement(doc, "String", root, false);
                    AddAttribute(doc, addnode, "value", s);
                }
            }
        }

        #region Xaml
        public void GenXaml(Pfsenv env, StreamWriter writer)
        {
            string buf;

            // Width factor for XAML only; GetSize uses 1.5 instead.
            double scx = 0.6; // estimation of average character width
            int rows = 1;

            if (_text == null)
            {
                // An empty line list gives zero rows and so a zero-height box.
                rows = _lines.Count;
            }

            // The root element's visibility is bound to LabelVisibility, and the translate
            // transform moves the whole label to (_x, _y).
            writer.WriteLine("<yy:Label Visibility=\"{Binding XPath=LabelVisibility}\">");
            writer.WriteLine("<Canvas.RenderTransform>");
            writer.WriteLine("<TransformGroup>");
            buf = "<TranslateTransform X=\"" + _x.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"" + " Y=\"" + _y.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"/>";
                writer.WriteLine(buf);
            writer.WriteLine("</TransformGroup>");
            writer.WriteLine("</Canvas.RenderTransform>");

            // for selection

            buf = "<Rectangle Width=\"" + (_width * scx).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" Height=\"" + (_height * rows).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            // Placement example with width 10, height 2 and 3 lines: the box is 6 by 6; CenterTop
            // puts its left edge at -3, LeftTop at 0, and any other value puts its top at -2, one
            // line height above the anchor whatever the row count.
            if (_justification == "CenterTop")
            {
                buf += "Canvas.Top=\"0\" Canvas.Left=\"" + (-_width * scx * 0.5).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            }
            else if (_justification == "LeftTop")
            {
                buf += "Canvas.Top=\"0\" Canvas.Left=\"0\" ";
            }
            else
            {
                buf += "Canvas.Top=\"" + (-_height).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" Canvas.Left=\"0\" ";
            }
            // A transparent fill keeps the rectangle invisible but still hit-testable.
            buf += "Fill=\"Transparent\"";
            buf += "/>";
            writer.WriteLine(buf);

            // reverse the y-axis
            buf = "<Viewbox Stretch=\"Uniform\" ";
            if (_justification == "CenterTop")
            {
                buf += "Canvas.Top=\"0\" Canvas.Left=\"" + (-_width * scx * 0.5).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            }
            else if (_justification == "LeftTop")
            {
                buf += "Canvas.Top=\"0\" Canvas.Left=\"0\" ";
            }
            else
            {
                buf += "Canvas.Top=\"" + (-_height).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" Canvas.Left=\"0\" ";
            }

            buf += "Width=\"" + (_width*scx).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" Height=\"" + (_height*rows).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\">";
            writer.WriteLine(buf);

            writer.WriteLine("<TextBlock>");

            if (_text != null)
            {
                // Escaping turns characters such as < and & into entities so the text cannot break
                // the XAML markup.
                writer.Write(SecurityElement.Escape(_text));
            }
            else
            {
                writer.WriteLine("<TextBlock.Inlines>");
                int i = 0;
                foreach (var s in _lines)
                {
                    // The post-increment adds a LineBreak before every line except the first, so N
                    // lines produce N-1 breaks.
                    if (i++ != 0)
                    {
                        writer.Write("<LineBreak />");
                    }

                    string buf2 = SecurityElement.Escape(s);

                    writer.Write(buf2);

                }
                writer.WriteLine("</TextBlock.Inlines>");
            }
            writer.WriteLine("</TextBlock>");
            writer.WriteLine("</Viewbox>");

            writer.WriteLine("</yy:Label>");
        }
        #endregion Xaml

        #region ISO10628
        public void SaveISO(XmlDocument doc, XmlNode root, PID pid)
        {
            XmlElement text = AddElement(doc, "Text", root, false);

            if (_text != null)
            {
                AddAttribute(doc, text, "String", _text);
            }
            else if (_lines.Count > 0)
            {
                foreach (var l in _lines)
                {
                    XmlElement str = AddElement(doc, "String", text, false);
                    AddAttribute(doc, str, "Value", l);
                }
                // NumLines is added after the String children and equals their count.
                AddAttribute(doc, text, "NumLines", _lines.Count.ToString());
            }

            AddAttribute(doc, text, "Width", _width.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, text, "Height", _height.ToString(CultureInfo.InvariantCulture.NumberFormat));

            AddAttribute(doc, text, "TextAngle", _angle.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, text, "SlantAngle", _slant.ToString(CultureInfo.InvariantCulture.NumberFormat));


            // No IDs for labels

            AddPositionNode(doc, text, pid.ConvCoordX(_x), pid.ConvCoordY(_y), 0);

        }
        #endregion ISO10628


        public void GetSize(Pfsenv env, ref double minx, ref double miny, ref double maxx, ref double maxy)
        {
            // Larger than GenXaml's 0.6 factor, so the extent reported here is wider than the
            // drawn box.
            double scx = 1.5;  // estimation of average character width
            int rows = 1;

            if (_text == null)
            {
                rows = _lines.Count;
            }

            if (env != null)
            {
                if (!_worldcoordinateset)
                {
                    double x1;
                    double y1;
                    env.DvcToWc(_x, _y, out x1, out y1);
                    _wx = x1;
                    _wy = y1;

                    // Example: at (0,0) with width 10, height 2 and 3 lines, the far corner is
                    // (15, 9) before conversion.
                    double x2  = _x + _width*scx;
                    double y2  = _y + _height*scx*rows; 

                    env.DvcToWc(x2, y2, out x1, out y1);
                    _wx2 = x1;
                    _wy2 = y1;

                    _worldcoordinateset = true;
                }

              // Only widens the caller's bounds; values already outside the label are left as they
              // are.
              if (_wx < minx)
                    minx = _wx;
                if (_wy < miny)
                    miny = _wy;
                if (_wx2 > maxx)
                    maxx = _wx2;
                if (_wy2 > maxy)
                    maxy = _wy2;
            }
            else
            {
                // Without an environment the device coordinates and the same 1.5 factor are
                // compared directly.
                if (_x < minx)
                    minx = _x;
                if (_y < miny)
                    miny = _y;
                if (_x + _width * scx > maxx)
                    maxx = _x + _width * scx;
                if (_y + _height * scx * rows > maxy)
                    maxy = _y + _height * scx * rows;
            }

        }

        public void UpdateCoordinate (Flowsheet flowsheet)
        {
            // Reads the cached world origin; if GetSize has not filled it, the fields still hold
            // their default of zero.
            flowsheet.Env.WcToDvc(_wx, _wy, out _x, out _y);
        }

    }
}
