/*
 * Scales a curve given as parallel interval and psd arrays into a width-by-height box and writes
 * it as XAML or SVG markup: a grey background rectangle, a light green filled area under the
 * curve, two axis lines and the curve as a polyline. Create must run before GenXaml or GenSvg,
 * because both read the m_x, m_y, m_width and m_height values that Create sets. Y values are
 * negated, so the chart sits above its origin in the band from -height to 0. In GenXaml, the
 * bStandAlone argument and the m_bStandAlone field together choose the outer and inner wrapper
 * elements.
 */
using System.Globalization;
using System.IO;

namespace pfslib
{
    public class PSDChart {
        private string m_streamid;
        private double m_width;
        private double m_height;
        private double[] m_x;
        private double[] m_y;
        /// <summary>
        /// Starts true; GenXaml combines it with its own bStandAlone argument to choose between
        /// plain, hidden, bound-visibility and styled canvases.
        /// </summary>
        private bool m_bStandAlone = true;

        public PSDChart(string streamid) {
            m_streamid = streamid;
        }

        /// <summary>
        /// Maps the last interval to the full width and each psd value to a fraction of the height.
        /// For example, interval {1,2,4} with width 200 gives x {50,100,200}, and psd 0.5 with
        /// height 100 gives y -50. psd must be at least as long as interval, an empty interval
        /// throws on interval[max - 1], and a last interval of 0 makes the divisions infinite or
        /// NaN.
        /// </summary>
        public void Create(double width, double height, double[] interval, double[] psd) {
            m_width = width;
            m_height = height;
            int max = interval.Length;
            m_x = new double[max];
            m_y = new double[max];
            double maxinterval = interval[max - 1];
            for(int i = 0; i < max; i++) {
                m_x[i] = interval[i] / maxinterval * width;
                m_y[i] = -psd[i] * height;
            }
        }

        public void GenXaml(int cx, int cy, int radius, Pfsenv env, StreamWriter writer, bool bStandAlone) {
            if(bStandAlone) {
                if(m_bStandAlone) {
                    writer.Write(@"<Canvas>" + "\r\n");
                }
                else {
                    writer.Write(@"<Canvas Visibility=""Hidden"">" + "\r\n");
                }
            }
            else {
                writer.Write(@"<yy:PSDchart Visibility=""Hidden"">" + "\r\n");
            }
            // Embedded charts take their scale from a LabelScale binding on the data context;
            // stand-alone charts use a fixed scale of 1.0.
            string strScale = bStandAlone ? ("1.0") : ("{Binding XPath=LabelScale}");
            writer.Write("<Canvas.RenderTransform>\r\n"
                + "  <TransformGroup>\r\n"
                + "  <ScaleTransform CenterX=\"0\" CenterY=\"0\" ScaleX=\"" + strScale + "\" ScaleY=\"" + strScale + "\"/>\r\n"
                + "  <TranslateTransform X=\"" + cx.ToString() + "\" Y=\"" + cy.ToString() + "\"/>\r\n"
                + "  </TransformGroup>\r\n"
                + "</Canvas.RenderTransform>\r\n");
            if(m_bStandAlone) {
                if(bStandAlone) {
                    writer.Write(@"<Canvas>");
                }
                else {
                    writer.Write(@"<Canvas Visibility=""{Binding XPath=DynamicVisibility}"">");
                }
            }
            else {
                writer.Write(@"<Canvas Style=""{DynamicResource PieChart}"" >" + "\r\n" +
                "<Canvas.RenderTransform>\r\n" +
                "  <RotateTransform Angle=\"0\" CenterX=\"0\" CenterY=\"0\"/>\r\n</Canvas.RenderTransform>\r\n");
            }
            // p collects the polyline points. pe builds a closed area: it moves to (x0,0), runs a
            // line through each curve point, drops to (xlast,0) and closes. For the points
            // (50,-20) and (100,-40) this gives "M 50,0 L 50,-20 L 100,-40 L 100,0 Z". When there
            // are no points, both strings stay empty.
            string p = "";
            string pe = "";
            for(int i = 0; i < m_x.Length; ++i) {
                // The invariant culture keeps '.' as the decimal separator, because ',' already
                // separates x from y in the point strings.
                string sx = m_x[i].ToString(CultureInfo.InvariantCulture.NumberFormat);
                string sy = m_y[i].ToString(CultureInfo.InvariantCulture.NumberFormat);
                p += sx + "," + sy + " ";
                if(i == 0) {
                    pe += "M " + sx + ",0 ";
                }
                pe += "L " + sx + "," + sy + " ";

                if(i == m_x.Length - 1) {
                    pe += "L " + sx + ",0 Z";
                }
            }
            // The rectangle's top is at -height, so it covers the same band as the negated curve
            // values.
            writer.Write("<Rectangle Canvas.Top=\"-" + m_height.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" Canvas.Left=\"0\" Width=\"" + m_width.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" Height=\"" + m_height.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" Fill=\"#EEEEEE\"/>");
            writer.Write("<Path Data=\"" + pe + "\" Fill=\"LightGreen\" />");
            // Draws the axes as one polyline: up the y axis from (0,-height) to the origin, then
            // along the x axis to (width,0).
            writer.Write("<Polyline Points=\"0,-" + m_height.ToString(CultureInfo.InvariantCulture.NumberFormat) + " 0,0 " + m_width.ToString(CultureInfo.InvariantCulture.NumberFormat) + ",0\" Stroke=\"Black\"/>");
            writer.Write("<Polyline Points=\"" + p + "\" Stroke=\"Green\" StrokeThickness=\"2\" />");
            // Closes the inner canvas. The closing tag written next must match the outer element
            // chosen by bStandAlone at the top of this method.
            writer.Write("</Canvas>\r\n");
            if(bStandAlone) {
                writer.Write("</Canvas>\r\n");
            }
            else {
                writer.Write("</yy:PSDchart>\r\n");
            }
        }

        /// <summary>
        /// Draws the same geometry as GenXaml inside an SVG group whose id is built from the stream
        /// id. The group is translated to (cx,cy) with no scaling, and it is hidden unless
        /// bStandAlone is set.
        /// </summary>
        public void GenSvg(int cx, int cy, int radius, Pfsenv env, StreamWriter writer, bool bStandAlone) {
            writer.Write("<g id=\"S:" + m_streamid + ":psdchart:\"" +
                " transform=\"translate(" + cx.ToString() + " " + cy.ToString() + ")\"");
            if(!bStandAlone) {
                writer.Write(" visibility=\"hidden\"");
            }
            writer.WriteLine(">");
            writer.WriteLine("<rect y=\"-" + m_height.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" x=\"0\" width=\"" + m_width.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" height=\"" + m_height.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" stroke=\"none\" fill=\"#EEEEEE\"/>");

            string p = "";
            string pe = "";
            for(int i = 0; i < m_x.Length; ++i) {
                string sx = m_x[i].ToString(CultureInfo.InvariantCulture.NumberFormat);
                string sy = m_y[i].ToString(CultureInfo.InvariantCulture.NumberFormat);
                p += sx + "," + sy + " ";
                if(i == 0) {
                    pe += "M " + sx + ",0 ";
                }
                pe += "L " + sx + "," + sy + " ";

                if(i == m_x.Length - 1) {
                    pe += "L " + sx + ",0 Z";
                }
            }
            writer.WriteLine("<path d=\"" + pe + "\" stroke=\"none\" fill=\"LightGreen\" />");
            writer.WriteLine("<polyline points=\"0,-" + m_height.ToString(CultureInfo.InvariantCulture.NumberFormat) + " 0,0 " + m_width.ToString(CultureInfo.InvariantCulture.NumberFormat) + ",0\" stroke=\"Black\"/>");
            writer.WriteLine("<polyline points=\"" + p + "\" stroke=\"Green\" stroke-width=\"2\" />");
            writer.WriteLine("</g>");
        }
    }
}
