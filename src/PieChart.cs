/*
 * Draws one stream's composition as a pie chart, where each entry of m_pie is a component's share
 * in degrees and 360 is the whole. It can write custom XAML with Chart and Pie elements
 * (GenXaml2), a WPF Canvas with path data and an optional gray 3D side (GenXaml), or an SVG group
 * (GenSvg). All three draw the slices clockwise from the top through GenPie. GetCompoList builds
 * the matching legend entries, sorted by share with CompoComparer.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;

namespace pfslib
{
    /// <summary>
    /// Orders compoindex values by descending percent, so Sort puts the largest share first. Equal
    /// shares compare as 0, and ArrayList.Sort does not keep their original order.
    /// </summary>
    public class CompoComparer : IComparer
    {
        int IComparer.Compare(object ci1, object ci2)
        {
            if (((compoindex)ci1).percent > ((compoindex)ci2).percent) {
                return -1;
            } else if (((compoindex)ci1).percent < ((compoindex)ci2).percent) {
                return 1;
            }
            return 0;
        }
    }
    public class PieChart
    {
        private string m_streamid;
        private int m_orientation;
        private int m_startAngle = -90;
        private int m_depth;
        /// <summary>
        /// Slice sizes in degrees, indexed by component; zero entries are skipped when drawing.
        /// </summary>
        private double[] m_pie;
        private int m_cx, m_cy;
        /// <summary>
        /// True by default and whenever StandAlone is set. Only when StandAlone is set to false
        /// does GenXaml draw the 3D side and halve the X scale.
        /// </summary>
        private bool m_no3d;
        private bool m_bStandAlone;
        public PieChart(int depth, double[] pie, int orientation, string streamid)
        {
            this.m_depth = depth;
            this.m_pie = pie;
            this.m_orientation = orientation;
            this.m_no3d = true;
            this.m_streamid = streamid;
        }
        public bool StandAlone
        {
            set {
                m_bStandAlone = value;
                m_no3d = value;
            }
        }
        public bool IsVisible {
            get {
                return (this.m_depth > 0);
            }
        }
        public int PieCount {
            get {
                return this.m_pie.Length;
            }
        }
        public double[] Pies {
            get {
                return this.m_pie;
            }
        }
        public int Depth {
            get {
                return this.m_depth;
            }
        }
        public int Orientation {
            get {
                return this.m_orientation;
            }
        }
        public int X {
            get {
                return m_cx;
            }
        }
        public int Y {
            get {
                return m_cy;
            }
        }
        public void SetPosition(int x, int y)
        {
            m_cx = x;
            m_cy = y;
        }
        public void SetStartAngle(int angle)
        {
            m_startAngle = angle;
        }
        public string GetCompoList(Pfsenv env)
        {
            string xamlString = "";
            int ncompo = env.m_flowsheet.Ncomp;
            ArrayList compos = new ArrayList();
            for (int i = 0; i < m_pie.Length; ++i) {
                // Zero slices of real components are left out, but indices at or past Ncomp are
                // listed even when zero. Degrees become percent by dividing by 3.6, e.g. 90
                // degrees gives 25.
                if (i >= ncompo || m_pie[i] != 0.0) {
                    compoindex ci;
                    ci.ith = i;
                    ci.percent = m_pie[i] / 3.6;
                    compos.Add(ci);
                }
            }
            IComparer cmp = new CompoComparer();
            compos.Sort(cmp);
            foreach (compoindex ci in compos) {
                int i = ci.ith;
                string colorString = env.GetColor(i, m_pie.Length);
                string compoString = env.m_flowsheet.CompoName(i);
                double percent = ci.percent;
                // Rounds half up for positive values, e.g. 24.6 gives 25. An entry that rounds to
                // 0 gets an empty percent and white text.
                int ipercent = (int)(percent + 0.5);
                string tcolorString = "White";
                string zpercent = "";
                if (ipercent > 0) {
                    zpercent = ipercent.ToString();
                    tcolorString = ReverseColor(colorString);
                }
                xamlString += "<Item><Color>";
                xamlString += "#" + colorString;
                xamlString += "</Color><Compo>";
                xamlString += compoString;
                xamlString += "</Compo><Percent>";
                xamlString += zpercent;
                xamlString += "</Percent><TColor>";
                xamlString += tcolorString;
                xamlString += "</TColor></Item>";
            }
            return xamlString;
        }
        private string ReverseColor(string color)
        {
            // Characters 2 to 7 are read as three hex channels, skipping the first two. Text is
            // black when at least two channels exceed 180, e.g. 255, 200, 16 gives Black;
            // otherwise it is white.
            int r = int.Parse(color.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
            int g = int.Parse(color.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
            int b = int.Parse(color.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
            int count = 0;
            if (r > 180) {
                ++count;
            }
            if (g > 180) {
                ++count;
            }
            if (b > 180) {
                ++count;
            }
            if (count >= 2) {
                return "Black";
            } else {
                return "White";
            }
        }
        public void GenXaml2(int cx, int cy, int radius, Pfsenv env, System.IO.StreamWriter writer, bool bStandAlone)
        {
            string s_depth = m_depth.ToString();
            string s_radius = radius.ToString();
            // Outline of the 3D side: from the top of the circle across by depth, a half arc down
            // to the bottom, back by depth, then a half arc up. E.g. depth 10 and radius 20 give M
            // 0,-20 L 10,-20 A 20,20 0 0 1 10,20 L 0,20 A 20,20 0 0 0 0,-20.
            string pie3d = "M 0,-" + s_radius + " " +
                "L " + s_depth + ",-" + s_radius +
                " A " + s_radius + "," + s_radius + " 0 0 1 " + s_depth + "," + s_radius +
                " L 0," + s_radius +
                " A " + s_radius + "," + s_radius + " 0 0 0 0,-" + s_radius;
            writer.Write("<Chart X=\"" + cx.ToString() + "\" Y=\"" + cy.ToString() + "\" Data=\"" + pie3d + "\">\r\n");

            // Angles start at 90 degrees, which GenPie places at the top, and each slice subtracts
            // its size, so the slices follow each other clockwise.
            double start = 90;
            for (int i = 0; i < this.m_pie.Length; ++i) {
                if (this.m_pie[i] != 0.0) {
                    string colorString = env.GetColor(i, this.m_pie.Length);
                    double end = start - this.m_pie[i];
                    // A slice over 270 degrees is drawn as a 270-degree piece and then the rest,
                    // e.g. 300 from 90 gives 90 to -180 and then -180 to -210. Here even a 360
                    // slice takes this path.
                    if (this.m_pie[i] > 270) {
                        writer.Write(GenPie(radius, start, start - 270, colorString, true));
                        start = start - 270;
                    }
                    writer.Write(GenPie(radius, start, end, colorString, true));
                    start = end;
                }
            }
            writer.Write("</Chart>\r\n");

        }
        public void GenXaml(int cx, int cy, int radius, Pfsenv env, System.IO.StreamWriter writer, bool bStandAlone, bool bCanvasOut)
        {
            // With bStandAlone the chart is a Canvas, hidden unless the chart itself is
            // stand-alone or canvas output is asked for. Otherwise it is a yy:Piechart that starts
            // hidden.
            if (bStandAlone) {
                if (m_bStandAlone || bCanvasOut == true) {
                    writer.Write("<Canvas>\r\n");
                } else {
                    writer.Write("<Canvas Visibility=\"Hidden\">\r\n");
                }
            } else {
                writer.Write("<yy:Piechart Visibility=\"Hidden\">\r\n");
            }
            // X scale is 1, or the bound LabelScale, for a flat chart, and half of that when the
            // 3D side is drawn. Y always uses the full scale.
            string scale0 = (m_no3d ? (bStandAlone ? "1.0" : "{Binding XPath=LabelScale}") : (bStandAlone ? "0.5" : "{Binding XPath=LabelScale,Converter={StaticResource Multiply},ConverterParameter=0.5}"));
            string scale1 = (bStandAlone ? "1.0" : "{Binding XPath=LabelScale}");
            writer.Write("<Canvas.RenderTransform>\r\n"
            + "  <TransformGroup>\r\n"
            + "  <ScaleTransform CenterX=\"0\" CenterY=\"0\" "
            + "ScaleX=\"" + scale0 + "\" ScaleY=\"" + scale1 + "\"/>\r\n"
            + "  <TranslateTransform X=\"" + cx.ToString() + "\" Y=\"" + cy.ToString() + "\"/>\r\n"
            + "  </TransformGroup>\r\n"
            + "</Canvas.RenderTransform>\r\n");
            if (m_bStandAlone) {
                writer.Write("<Canvas>");
            } else {
                // Charts that are not stand-alone take their style and visibility from bindings
                // and carry a rotate transform at angle 0.
                writer.Write("<Canvas Style=\"{DynamicResource PieChart}\" Visibility=\"{Binding XPath=DynamicVisibility}\" >\r\n" +
                    "<Canvas.RenderTransform>\r\n  <RotateTransform Angle=\"0\" CenterX=\"0\" CenterY=\"0\"/>\r\n</Canvas.RenderTransform>\r\n");
            }

            string s_radius = radius.ToString();
            double start = 90;
            for (int i = 0; i < this.m_pie.Length; ++i) {
                if (this.m_pie[i] != 0.0) {
                    string colorString = env.GetColor(i, this.m_pie.Length);
                    // A full 360 slice becomes an ellipse of diameter 2 × radius centred on the
                    // origin, since an arc whose start and end points coincide draws nothing.
                    if (this.m_pie[i] == 360) {
                        writer.Write("<Ellipse Fill=\"#" + colorString + "\" " +
                                "Canvas.Left=\"-" + s_radius + "\" Canvas.Top=\"-" + s_radius +
                                "\" Width=\"" + (radius * 2) + "\" Height=\"" + (radius * 2) + "\" />");
                    } else {
                        double end = start - this.m_pie[i];
                        if (this.m_pie[i] > 270) {
                            writer.Write(GenPie(radius, start, start - 270, colorString, false));
                            start = start - 270;
                        }
                        writer.Write(GenPie(radius, start, end, colorString, false));
                        start = end;
                    }
                }
            }
            writer.Write("</Canvas>\r\n");
            // Gray side outline, the same shape GenXaml2 writes. It is placed after the slice
            // canvas, so it is drawn over the slices.
            if (!m_no3d) {
                string s_depth = m_depth.ToString();
                writer.Write("<Canvas>\r\n");
                writer.Write("<Path Fill=\"Gray\" StrokeThickness=\"1\"\r\n" +
                    "Data=\"M 0,-" + s_radius + " " +
                    "L " + s_depth + ",-" + s_radius +
                    " A " + s_radius + "," + s_radius + " 0 0 1 " + s_depth + "," + s_radius +
                    " L 0," + s_radius +
                    " A " + s_radius + "," + s_radius + " 0 0 0 0,-" + s_radius +
                    "\" />\r\n");
                writer.Write("</Canvas>\r\n");
            }
            if (bStandAlone) {
                writer.Write("</Canvas>\r\n");
            } else {
                writer.Write("</yy:Piechart>\r\n");
            }
        }
        public void GenSvg(int cx, int cy, int radius, Pfsenv env, System.IO.StreamWriter writer, bool bStandAlone)
        {
            // The group id carries the stream id; outside stand-alone output the group starts
            // hidden.
            writer.Write("<g id=\"S:" + this.m_streamid + ":piechart:\" transform=\"translate(" + cx.ToString() + " " + cy.ToString() + ")\"");
            if (!bStandAlone) {
                writer.Write(" visibility=\"hidden\"");
            }
            writer.WriteLine(">");

            string s_radius = radius.ToString();
            double start = 90;
            for (int i = 0; i < this.m_pie.Length; ++i) {
                if (this.m_pie[i] != 0.0) {
                    string colorString = env.GetColor(i, this.m_pie.Length);
                    // SVG colours keep only the last six hex digits, dropping the leading
                    // transparency pair.
                    colorString = colorString.Substring(2); //remove transparency
                    if (this.m_pie[i] == 360) {
                        writer.Write("<ellipse stroke=\"none\" fill=\"#" + colorString + "\" cx=\"0\" cy=\"0\" rx=\"" + s_radius + "\" ry=\"" + s_radius + "\"/>");
                    } else {
                        double end = start - this.m_pie[i];
                        if (this.m_pie[i] > 270) {
                            writer.Write(GenPie(radius, start, start - 270, colorString, false, true));
                            start = start - 270;
                        }
                        writer.Write(GenPie(radius, start, end, colorString, false, true));
                        start = end;
                    }
                }
            }
            writer.WriteLine("</g>");
        }
        private string GenPie(int radius, double start, double end, string colorname, bool bStandAlone, bool bSvg = false)
        {
            string s_radius = radius.ToString();
            // phi is clock-wise rotation in polar coordinates
            double startx = Math.Cos(start * Math.PI / 180.0) * radius;
            double starty = -(Math.Sin(start * Math.PI / 180.0) * radius);
            double endx = Math.Cos(end * Math.PI / 180.0) * radius;
            double endy = -(Math.Sin(end * Math.PI / 180.0) * radius);
            // The large-arc flag is 1 for slices over 180 degrees, and the sweep flag 1 draws
            // clockwise on screen. E.g. radius 10 from 90 to 0 runs from (0,-10) to (10,0) with
            // large-arc flag 0.
            string isLarge = (((start - end) > 180.0) ? "1" : "0");
            string str;
            if (bSvg) {
                str = "<path stroke=\"none\" fill=\"#" + colorname + "\" ";
                str += "d=\"M 0,0 L " + startx.ToString(new NumberFormatInfo())
                                    + "," + starty.ToString(new NumberFormatInfo())
                                    + " A " + s_radius + "," + s_radius + " 0 " + isLarge + " 1 "
                                    + endx.ToString(new NumberFormatInfo())
                                    + "," + endy.ToString(new NumberFormatInfo())
                                    + " Z\" />\r\n";
            } else {
                // Stand-alone output uses the custom Pie element; otherwise a standard Path is
                // written.
                if (bStandAlone) {
                    str = "<Pie Fill=\"#" + colorname + "\" ";
                } else {
                    str = "<Path Fill=\"#" + colorname + "\"\r\n";
                }
                str += "Data=\"M 0,0 L " + startx.ToString(new NumberFormatInfo())
                                    + "," + starty.ToString(new NumberFormatInfo())
                                    + " A " + s_radius + "," + s_radius + " 0 " + isLarge + " 1 "
                                    + endx.ToString(new NumberFormatInfo())
                                    + "," + endy.ToString(new NumberFormatInfo())
                                    + " Z\" />\r\n";
            }
            return str;
        }
    }
}
