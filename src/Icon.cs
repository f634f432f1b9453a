/*
 * Holds one icon definition node from an XML catalog: its Range child gives the icon's bounds and
 * its Xaml child holds the drawing markup as text. The constructor reads the range, shifts it by a
 * base point and flips the Y axis. For display, GenXaml wraps the drawing in a
 * rotate-and-translate transform at the position set by SetPosition, and GenIconXaml adds the
 * scale, a transparent bounding rectangle and the raw markup. For ISO output, SaveISO sets the
 * offset, writes the icon extent and turns each Line, Rectangle, Ellipse, Polyline, Polygon and
 * Path element into ISO geometry. The conversion methods share one bounding box, which InitRange
 * resets and CheckRange grows before AddExtentNode writes it.
 */
using System;
using System.Windows;
using System.Globalization;
using System.IO;
using System.Xml;

namespace pfslib
{
    ///------------------------------------------------------------
    /// class ICON
    ///
    public class Icon : BaseObj
    {
        /// <summary>
        /// Binds the prefix "y" to the definition node's own namespace, so the XPath queries
        /// "y:Range" and "y:Xaml" match its children.
        /// </summary>
        private XmlNamespaceManager _nsmgr;
        private XmlNode _node;

        /// <summary>
        /// Placement offset and rotation. SetPosition sets all three for GenXaml. SaveISO
        /// overwrites _x and _y, and every Conv method adds them to the coordinates it converts.
        /// </summary>
        private double _x;
        private double _y;
        private double _angle;

        /// <summary>
        /// Icon bounds in local coordinates, already shifted by the constructor's base point and
        /// flipped in Y.
        /// </summary>
        private double _minx;
        private double _maxx;
        private double _miny;
        private double _maxy;

        /// <summary>
        /// Running bounding box of the shape being converted. It is shared by all Conv methods, so
        /// each one must call InitRange, then CheckRange, before AddExtentNode.
        /// </summary>
        private double _xmin;
        private double _ymin;
        private double _xmax;
        private double _ymax;

        ///------------------------------------------------------------
        /// constructor 
        ///
        public Icon(XmlNode node, double bx = 0, double by = 0)
        {
            // A node without a Range element, or a Range missing one of the four attributes, makes
            // the constructor throw, because n or the attribute is dereferenced directly.
            _nsmgr = new XmlNamespaceManager(node.OwnerDocument.NameTable);
            _nsmgr.AddNamespace("y", node.NamespaceURI);

            _node = node;

            XmlNode n = node.SelectSingleNode("y:Range", _nsmgr);
            // X is shifted by subtracting bx. For example, MinX 0 with bx 10 gives _minx -10.
            _minx = double.Parse(n.Attributes["MinX"].Value, CultureInfo.InvariantCulture.NumberFormat) - bx;
            _maxx = double.Parse(n.Attributes["MaxX"].Value, CultureInfo.InvariantCulture.NumberFormat) - bx;

            // Y is negated and then shifted by +by, so the stored minimum comes from MaxY and the
            // stored maximum from MinY. For example, MinY -2 and MaxY 5 with by 0 give _miny -5
            // and _maxy 2.
            _miny = -double.Parse(n.Attributes["MaxY"].Value, CultureInfo.InvariantCulture.NumberFormat) + by;
            _maxy = -double.Parse(n.Attributes["MinY"].Value, CultureInfo.InvariantCulture.NumberFormat) + by;
        }

        public void SetPosition(double x, double y, double angle)
        {
            // Only GenXaml reads all three values. A later SaveISO replaces _x and _y with its own
            // base point.
            _x = x; _y = y; _angle = angle;
        }

        ///------------------------------------------------------------
        /// method GenXaml
        ///
        public string GenXaml(Pfsenv env, double scalex, double scaley )
        {
            // Emits a Canvas.RenderTransform property element, so the caller must already have
            // opened the Canvas it belongs to. The transforms apply in order: rotate about the
            // origin, scale by one, then move to (_x, _y). For example, angle 90 at (100, 50)
            // sends the local point (1, 0) to (0, 1) and then to (100, 51).
            string xaml = "";

            xaml += "<Canvas.RenderTransform>";
            xaml += "<TransformGroup>";
            xaml += "<RotateTransform Angle=\"" + _angle.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"/>";
            xaml += "<ScaleTransform ScaleX=\"1.0\" ScaleY=\"1.0\"/>";
            xaml += "<TranslateTransform X=\"" + _x.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" Y=\"" + _y.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"/>";
            xaml += "<TranslateTransform X=\"0\" Y=\"0\"/>";  // dummy
            xaml += "</TransformGroup>";
            xaml += "</Canvas.RenderTransform>\r\n";

            // The nested canvas from GenIconXaml follows the transform, so the icon scale applies
            // inside the rotated and moved frame.
            xaml += GenIconXaml(scalex, scaley);

            return xaml;
        }

        ///------------------------------------------------------------
        /// method GenIconXaml
        ///
        public string GenIconXaml(double scalex, double scaley)
        {
            // The nested canvas scales the drawing about its own origin, with a fixed rotation of
            // 0. The rectangle covers the whole stored range with a transparent fill, giving every
            // part of the icon's area a painted background even where the shapes leave gaps.
            string xaml = "";

            // create Canvas
            xaml += "<Canvas>";

            // add transform
            xaml += "<Canvas.RenderTransform>";
            xaml += "<TransformGroup>";
            xaml += "<ScaleTransform ScaleX=\"" + scalex.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ScaleY=\"" + scaley.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"/>";
            xaml += "<RotateTransform Angle=\"" + "0" + "\"/>";
            xaml += "</TransformGroup>";
            xaml += "</Canvas.RenderTransform>\r\n";

            // add dummy rectangle
            xaml += "<Rectangle " + "Canvas.Top=\"" + _miny.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" Canvas.Left=\"" + _minx.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            // For example, a range of -10..10 in X and -5..5 in Y gives a rectangle at Left -10,
            // Top -5, with Width 20 and Height 10.
            xaml += "Width=\"" + (_maxx - _minx).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" Height=\"" + (_maxy - _miny).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            xaml += "Fill=\"Transparent\"/>\r\n";

            // get definition and append xaml
            XmlNode xnode = _node.SelectSingleNode("y:Xaml", _nsmgr);
            // The Xaml text is appended verbatim, so it must be markup that is valid as children
            // of a Canvas. A definition without a Xaml element throws here.
            xaml += xnode.InnerText;
            xaml += "</Canvas>\r\n";

            return xaml;
        }

        ///------------------------------------------------------------
        /// properties IconDefinition
        ///
        public string IconDefinition
        {
            // Returns the whole inner markup of the definition node, including Range and Xaml, not
            // only the drawing.
            get { return _node.InnerXml; }
        }

        /// <summary>
        /// Does nothing when the definition has no Range. Otherwise it stores bx and by as the
        /// offset that every Conv method adds, then writes the icon extent as the stored range plus
        /// that offset.
        /// </summary>
        public void SaveISO(XmlDocument doc, XmlNode root, double bx, double by)
        {
            XmlNode n = _node.SelectSingleNode("y:Range", _nsmgr);
            if (n == null) return;

            _x = bx; _y = by;

            XmlElement extent = AddElement(doc, "Extent", root, true);

            XmlElement emin = AddElement(doc, "Min", extent, false);
            AddAttribute(doc, emin, "X", (_minx + _x).ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, emin, "Y", (_miny + _y).ToString(CultureInfo.InvariantCulture.NumberFormat));

            XmlElement emax = AddElement(doc, "Max", extent, false);
            AddAttribute(doc, emax, "X", (_maxx + _x).ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, emax, "Y", (_maxy + _y).ToString(CultureInfo.InvariantCulture.NumberFormat));

            XmlNode xnode = _node.SelectSingleNode("y:Xaml", _nsmgr);

            // wrap xaml portion
            XmlDocument doc2 = new XmlDocument();
            // The Xaml text can hold several top-level shapes, so it is wrapped in a single root
            // element to be parsed as one document. Text that is not well-formed makes LoadXml
            // throw.
            doc2.LoadXml("<r>" + xnode.InnerText + "</r>");

            foreach (XmlNode xaml in doc2.DocumentElement.ChildNodes)
            {
                // Children with any other name, including comments and text, are skipped without
                // output.
                switch (xaml.Name)
                {
                    case "Line":
                        ConvLine(doc, root, xaml);
                        break;

                    case "Rectangle":
                        ConvRectangle(doc, root, xaml);
                        break;

                    case "Ellipse":
                        ConvEllipse(doc, root, xaml);
                        break;

                    case "Polyline":
                    case "Polygon":
                        ConvPolyline(doc, root, xaml);
                        break;

                    case "Path":
                        ConvPath(doc, root, xaml);
                        break;
                }
            }
        }

        /// <summary>
        /// Grows a caller-owned bounding box to include this icon, scaled and placed at (x, y); it
        /// never shrinks the box. For example, x 100, _minx -10 and scalex 2 give 80, which
        /// replaces minx only if minx was larger, such as 90.
        /// </summary>
        public void GetSize(double x, double y, double scalex, double scaley, ref double minx, ref double miny, ref double maxx, ref double maxy)
        {
            if (x + _minx * scalex < minx) minx = x + _minx * scalex;
            if (y + _miny * scaley < miny) miny = y + _miny * scaley;
            if (x + _maxx * scalex > maxx) maxx = x + _maxx * scalex;
            if (y + _maxy * scaley > maxy) maxy = y + _maxy * scaley;
        }

        /// <summary>
        /// Returns the stored range as is: shifted and Y-flipped, but with no position or scale
        /// applied.
        /// </summary>
        public void GetField(out double minx, out double miny, out double maxx, out double maxy)
        {
            minx = _minx;
            miny = _miny;
            maxx = _maxx;
            maxy = _maxy;
        }

        public void GetDimension(out double width, out double height)
        {
            // The Y flip keeps the difference, so MinY -2 and MaxY 5 still give height 7.
            width = _maxx - _minx;
            height = _maxy - _miny;
        }

        public void GetPortDisplacement(int modifier, out double dx, out double dy)
        {
            // Displaces along one axis by _maxx for both horizontal and vertical modifiers: 0
            // gives (+_maxx, 0), 1 gives (-_maxx, 0), 3 gives (0, -_maxx) and 4 gives (0, +_maxx).
            // Any other value, including 2, leaves (0, 0).
            dx = dy = 0;

            if (modifier == 0)
                dx = _maxx;
            else if (modifier == 1)
                dx = -_maxx;
            else if (modifier == 3)
                dy = -_maxx;
            else if (modifier == 4)
                dy = _maxx;
        }

        /// <summary>
        /// Each endpoint gets the offset added and its Y negated into ISO orientation. For example,
        /// X1 0 and Y1 5 with offset (100, 200) become (100, 195). Here the Extent is written
        /// before the coordinates.
        /// </summary>
        private void ConvLine(XmlDocument doc, XmlNode root, XmlNode xaml)
        {
            double x1 = double.Parse(xaml.Attributes["X1"].Value, CultureInfo.InvariantCulture.NumberFormat) + _x;
            double y1 = -double.Parse(xaml.Attributes["Y1"].Value, CultureInfo.InvariantCulture.NumberFormat) + _y;
            double x2 = double.Parse(xaml.Attributes["X2"].Value, CultureInfo.InvariantCulture.NumberFormat) + _x;
            double y2 = -double.Parse(xaml.Attributes["Y2"].Value, CultureInfo.InvariantCulture.NumberFormat) + _y;

            InitRange();
            CheckRange(x1, y1);
            CheckRange(x2, y2);

            XmlElement line = AddElement(doc, "Line", root, false);

            AddExtentNode(doc, line);

            AddCoordinateNode(doc, line, x1, y1);
            AddCoordinateNode(doc, line, x2, y2);
        }

        /// <summary>
        /// Canvas.Top is the top edge in the Y-down markup, so after negation the rectangle runs
        /// downward from y to y - height. For example, Left 2, Top 3, Width 4 and Height 6 with no
        /// offset give the closed ring (2,-3) (6,-3) (6,-9) (2,-9) (2,-3) and the extent
        /// (2,-9)..(6,-3).
        /// </summary>
        private void ConvRectangle(XmlDocument doc, XmlNode root, XmlNode xaml)
        {
            double x = double.Parse(xaml.Attributes["Canvas.Left"].Value, CultureInfo.InvariantCulture.NumberFormat) + _x;
            double y = -double.Parse(xaml.Attributes["Canvas.Top"].Value, CultureInfo.InvariantCulture.NumberFormat) + _y;
            double width = double.Parse(xaml.Attributes["Width"].Value, CultureInfo.InvariantCulture.NumberFormat);
            double height = double.Parse(xaml.Attributes["Height"].Value, CultureInfo.InvariantCulture.NumberFormat);

            // PolyLine
            XmlElement line = AddElement(doc, "PolyLine", root, false);
            // Five points, because the first corner is repeated to close the outline.
            AddAttribute(doc, line, "NumPoints", "5");

            InitRange();

            CheckRange(x, y);
            CheckRange(x + width, y - height);

            AddCoordinateNode(doc, line, x, y);
            AddCoordinateNode(doc, line, x + width, y);
            AddCoordinateNode(doc, line, x + width, y - height);
            AddCoordinateNode(doc, line, x, y - height);
            AddCoordinateNode(doc, line, x, y);

            AddExtentNode(doc, line);
        }

        /// <summary>
        /// When width and height differ by less than 1e-5 the shape is written as a Circle of
        /// radius width/2. Otherwise it becomes an Ellipse whose PrimaryAxis is always the
        /// horizontal half-width, even when that is the smaller one.
        /// </summary>
        private void ConvEllipse(XmlDocument doc, XmlNode root, XmlNode xaml)
        {
            double x = double.Parse(xaml.Attributes["Canvas.Left"].Value, CultureInfo.InvariantCulture.NumberFormat) + _x;
            double y = -double.Parse(xaml.Attributes["Canvas.Top"].Value, CultureInfo.InvariantCulture.NumberFormat) + _y;
            double width = double.Parse(xaml.Attributes["Width"].Value, CultureInfo.InvariantCulture.NumberFormat);
            double height = double.Parse(xaml.Attributes["Height"].Value, CultureInfo.InvariantCulture.NumberFormat);

            XmlElement ellipse;

            if (Math.Abs(width - height) < 0.00001) // Circle
            {
                ellipse = AddElement(doc, "Circle", root, false);
                AddAttribute(doc, ellipse, "Radius", (width / 2).ToString(CultureInfo.InvariantCulture.NumberFormat));
            }
            else // Ellipse
            {
                ellipse = AddElement(doc, "Ellipse", root, false);
                AddAttribute(doc, ellipse, "PrimaryAxis", (width / 2).ToString(CultureInfo.InvariantCulture.NumberFormat));
                AddAttribute(doc, ellipse, "SecondaryAxis", (height / 2).ToString(CultureInfo.InvariantCulture.NumberFormat));
            }

            InitRange();

            CheckRange(x, y);
            CheckRange(x + width, y - height);

            AddExtentNode(doc, ellipse);

            // The position is the centre. For example, Left 0, Top 0, Width 10 and Height 4 give
            // (5, -2) before the offset.
            double cx = x + width / 2;
            double cy = y - height / 2;

            AddPositionNode(doc, ellipse, cx, cy, 0);
        }

        private void ConvPolyline(XmlDocument doc, XmlNode root, XmlNode xaml)
        {
            // Points must be "x,y" pairs separated by single spaces. Pairs joined only by commas,
            // or runs of several spaces, give entries that fail to parse and throw.
            string[] coords = xaml.Attributes["Points"].Value.Trim().Split(' ');
            // A polygon's outline closes back to its first point, as a rectangle's does.
            if (xaml.Name == "Polygon")
            {
                Array.Resize(ref coords, coords.Length + 1);
                coords[coords.Length - 1] = coords[0];
            }

            XmlElement line = AddElement(doc, "PolyLine", root, false);
            // The count is taken after a polygon is closed. For example, the polygon "0,0 4,0 4,3"
            // gives 4 points, the last one repeating (0,0).
            AddAttribute(doc, line, "NumPoints", coords.Length.ToString());

            InitRange();

            foreach (string str in coords)
            {
                string[] fig = str.Split(',');
                double x = double.Parse(fig[0], CultureInfo.InvariantCulture.NumberFormat) + _x;
                double y = -double.Parse(fig[1], CultureInfo.InvariantCulture.NumberFormat) + _y;

                CheckRange(x, y);

                AddCoordinateNode(doc, line, x, y);
            }

            AddExtentNode(doc, line);
        }

        /// <summary>
        /// Reads the Data string by fixed token positions after splitting on single spaces: token 1
        /// is the start point, token 3 the radii "rx,ry", token 4 an angle, token 5 an integer flag
        /// and token 7 the end point. Data with any other token layout fails or is misread. When
        /// the flag is 1, the angle becomes 360 minus itself.
        /// </summary>
        private void ConvPath(XmlDocument doc, XmlNode root, XmlNode xaml)
        {
            // get start and end position of the path
            string[] rdat = xaml.Attributes["Data"].Value.Split(' ');
            string[] start = rdat[1].Split(',');
            string[] end = rdat[7].Split(',');
            string[] wr = rdat[3].Split(',');
            double sx = double.Parse(start[0], CultureInfo.InvariantCulture.NumberFormat);
            double sy = double.Parse(start[1], CultureInfo.InvariantCulture.NumberFormat);
            double ex = double.Parse(end[0], CultureInfo.InvariantCulture.NumberFormat);
            double ey = double.Parse(end[1], CultureInfo.InvariantCulture.NumberFormat);
            double angle = double.Parse(rdat[4], CultureInfo.InvariantCulture.NumberFormat);
            int dir = int.Parse(rdat[5]);
            if (dir == 1) angle = 360 - angle;
            double rx = double.Parse(wr[0], CultureInfo.InvariantCulture.NumberFormat);
            double ry = double.Parse(wr[1], CultureInfo.InvariantCulture.NumberFormat);

            // adjust position and angle
            double fx = 0;
            double fy = 0;
            bool portrate = false;
            double adjustment = 0;
            if (dir == 0) // counter clock wise
            {
                // Only when the flag is 0 is the start angle shifted by half the angle's excess
                // over 180. For example, an angle of 90 gives an adjustment of -45.
                adjustment = (angle - 180.0) * 0.5;
            }
            // The start angle fy depends on the chord between start and end: horizontal, vertical
            // (which also marks the curve as upright), or starting at x 0. If none of these holds,
            // fy stays 0.
            if (Math.Abs(sy - ey) < 0.00001)
            {
                if (sx < ex)
                    fy = 180 - adjustment;
                else
                    fy = adjustment;
            }
            else if (Math.Abs(sx - ex) < 0.00001)
            {
                if (sy < ey)
                    fy = 90 - adjustment;
                else
                    fy = -90 + adjustment;

                portrate = true;
            }
            else if (Math.Abs(sx) < 0.00001)
            {
                if (sy < 0)
                    fy = 90 - adjustment;
                else
                    fy = -90 + adjustment;
            }

            double? posx = null;
            double? posy = null;

            // A Path whose only child is an XML comment overrides the start angle. The comment
            // text, split on spaces, holds posx, posy and fy as tokens 1 to 3, and fx becomes the
            // direction of (posx, posy) in degrees.
            if (xaml.ChildNodes.Count == 1 && xaml.ChildNodes[0] is XmlComment)
            {
                string[] pos = xaml.InnerXml.Split(' ');
                posx = double.Parse(pos[1], CultureInfo.InvariantCulture.NumberFormat);
                posy = double.Parse(pos[2], CultureInfo.InvariantCulture.NumberFormat);
                fy = double.Parse(pos[3], CultureInfo.InvariantCulture.NumberFormat);
                fx = Math.Atan2((double)posy, (double)posx) / Math.PI * 180.0;
            }

            // The centre is the start point minus the radius vector at angle fy, with Y negated.
            // For example, start (10, 0), end (-10, 0), radii 10,10, angle 180 and flag 0 give
            // adjustment 0 and fy 0, so the centre is (0, 0) and the curve runs from 0 to 180
            // degrees.
            double cx = sx - rx * Math.Cos((fy) / 180 * Math.PI);
            double cy = -(sy + ry * Math.Sin((fy) / 180 * Math.PI));

            // The centre is computed first, with the absolute fy. Only the written start and end
            // angles are made relative to the direction fx from the comment.
            fy -= fx;

            double end_angle = fy + angle;

            // trimmed curve
            XmlElement tri = AddElement(doc, "TrimmedCurve", root, false);
            AddAttribute(doc, tri, "StartAngle", fy.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, tri, "EndAngle", end_angle.ToString(CultureInfo.InvariantCulture.NumberFormat));

            // circle or ellipse
            XmlElement ellipse;

            if (Math.Abs(rx - ry) < 0.00001) // Circle
            {
                ellipse = AddElement(doc, "Circle", tri, false);
                // The radius strings are copied verbatim from Data, not reparsed and reformatted.
                AddAttribute(doc, ellipse, "Radius", wr[0]);
            }
            else // Ellipse
            {
                ellipse = AddElement(doc, "Ellipse", tri, false);
                // When the curve is not upright, PrimaryAxis gets the larger radius. When it is
                // upright, PrimaryAxis gets the smaller one.
                if (((!portrate && rx < ry)) || (portrate && rx > ry))
                {
                    AddAttribute(doc, ellipse, "PrimaryAxis", wr[1]);
                    AddAttribute(doc, ellipse, "SecondaryAxis", wr[0]);
                }
                else
                {
                    AddAttribute(doc, ellipse, "PrimaryAxis", wr[0]);
                    AddAttribute(doc, ellipse, "SecondaryAxis", wr[1]);
                }
            }

            // The offset is added to the centre. The comment's direction, when present, is passed
            // on to AddPositionNode. No extent is written for a trimmed curve.
            if (!posx.HasValue)
                AddPositionNode(doc, ellipse, cx + _x, cy + _y, 0);
            else
                AddPositionNode(doc, ellipse, cx + _x, cy + _y, 0, posx, posy);
        }

        /// <summary>
        /// Writes whatever box is current. Without a preceding InitRange and CheckRange for the
        /// same shape, it writes the ±1e30 sentinels or the previous shape's box.
        /// </summary>
        private void AddExtentNode(XmlDocument doc, XmlNode root)
        {
            XmlElement extent = AddElement(doc, "Extent", root, true);
            XmlElement min = AddElement(doc, "Min", extent, false);
            AddAttribute(doc, min, "X", _xmin.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, min, "Y", _ymin.ToString(CultureInfo.InvariantCulture.NumberFormat));
            XmlElement max = AddElement(doc, "Max", extent, false);
            AddAttribute(doc, max, "X", _xmax.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, max, "Y", _ymax.ToString(CultureInfo.InvariantCulture.NumberFormat));
        }

        private void AddCoordinateNode(XmlDocument doc, XmlNode root, double x, double y)
        {
            XmlElement coord = AddElement(doc, "Coordinate", root, false);
            AddAttribute(doc, coord, "X", x.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, coord, "Y", y.ToString(CultureInfo.InvariantCulture.NumberFormat));
            // Output is planar, so Z is always written as 0.
            AddAttribute(doc, coord, "Z", "0");
        }

        private void InitRange()
        {
            // The sentinels are inverted extremes, so the first CheckRange sets both the minimum
            // and the maximum on each axis.
            _xmin = _ymin = 1.0e30;
            _xmax = _ymax = -1.0e30;
        }
        private void CheckRange(double x, double y)
        {
            if (x < _xmin) _xmin = x;
            if (x > _xmax) _xmax = x;
            if (y < _ymin) _ymin = y;
            if (y > _ymax) _ymax = y;
        }
    }
}
