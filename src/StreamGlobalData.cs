/*
 * Writes a stream's label panel as SVG or XAML text, placed at the stream's attachment point on
 * the flowsheet. GenXaml reads the flowsheet's GlobalDataFlag bitmask, which enables up to six
 * properties, and sizes the panel's vertical offset from how many are set. It opens the wrapper
 * elements, draws a connector line, and calls GenPropertyXaml once per enabled property with a
 * running y position. It then closes the wrappers in reverse order. bStandAlone chooses a plain
 * Canvas or a hidden StreamGlobal element in XAML, and a visible or hidden group in SVG.
 */
using System.IO;

namespace pfslib
{
    /// <summary>
    /// Holds only the stream whose property values are rendered; the flowsheet and writer are
    /// passed to each GenXaml call.
    /// </summary>
    public class StreamGlobalData
    {
        private Stream m_stream;
        public StreamGlobalData(Stream stream)
        {
            m_stream = stream;
        }
        public void GenXaml(Flowsheet flowsheet, StreamWriter writer, bool bStandAlone, bool bSvg)
        {
            int flag = flowsheet.GlobalDataFlag;
            int x, y;
            // GetOrientation may adjust x and y through ref and returns an orientation code. Codes
            // 3 and 4 select the side placement: the panel is shifted 50 units along x and joined
            // by a horizontal line instead of a vertical one.
            m_stream.GetAttachmentLocation(flowsheet, out x, out y);
            char textpos;
            char trigPos;
            int orient = m_stream.GetOrientation(ref x, ref y, out textpos, out trigPos, 1);
            bool bLeft = orient == 3 || orient == 4;

            // count the enabled dynamic properties
            int count = 0;
            int f = 1;
            // Counts set bits among the six low bits of flag, since the six property tests below
            // use bits 1 to 32; higher bits are ignored. Example: flag 5 enables Temperature and
            // MassFlow, giving count 2.
            for(int i = 0; i < 6; i++)
            {
                if ((flag & f) != 0)
                    count++;
                f *= 2;
            }
            // Raises the panel so its connector meets the attachment point. Example: 2 properties
            // give 2*12+10 = 34, and the side placement reduces this to 16.
            count = count * 12 + 10;    // icon half height
            if (bLeft)
                count -= 18;            // always on top

            int hor = bLeft ? 50 : 0;

            // SVG output nests two groups. The outer one carries the id "S:<stream id>:global:"
            // and the x,y translation, and is hidden unless stand-alone; the inner one applies the
            // hor,-count offset.
            if (bSvg)
            {
                writer.Write("<g id=\"S:" + m_stream.GetID() + ":global:\" transform=\"translate(" + x.ToString() + " " + y.ToString() + ")\"");
                if (!bStandAlone)
                {
                    writer.Write(" visibility=\"hidden\"");
                }
                writer.WriteLine(">");
                writer.WriteLine("<g transform=\"translate(" + hor.ToString() + " " + (-count).ToString() + ")\">");
            }
            else
            {
                // XAML output scales the outer canvas by the bound LabelScale before translating
                // to x,y. The inner canvas has its visibility bound to DynamicVisibility and
                // carries the hor,-count offset.
                if (bStandAlone) writer.WriteLine("<Canvas>");
                else
                {
                    writer.WriteLine("<yy:StreamGlobal ID=\"" + m_stream.GetID() + "\" Visibility=\"Hidden\">");
                }
                writer.WriteLine("<Canvas.RenderTransform><TransformGroup><TransformGroup.Children>");
                writer.WriteLine("<ScaleTransform ScaleX=\"{Binding XPath=LabelScale}\" ScaleY=\"{Binding XPath=LabelScale}\" />");
                writer.WriteLine("<TranslateTransform X=\"" + x.ToString() + "\" Y=\"" + y.ToString() + "\" />");
                writer.WriteLine("</TransformGroup.Children></TransformGroup></Canvas.RenderTransform>");

                writer.WriteLine("<Grid>");
                writer.WriteLine("<Canvas Visibility=\"{Binding XPath=DynamicVisibility}\">");
                writer.WriteLine("<Canvas.RenderTransform>");
                writer.WriteLine("<TranslateTransform X=\"" + hor.ToString() + "\" Y=\"" + (-count).ToString() + "\" />");
                writer.WriteLine("</Canvas.RenderTransform>");
            }
            
            // Every label path spans y -6 to 6 around its ypos, so each label takes 12 units. The
            // side placement starts the stack 3 units lower.
            int ypos = bLeft ? 3 : 0;
            // Side placement trace: inner offset -count, plus count-6, plus y 6, gives y 0. The
            // line therefore runs level with the attachment point, from x hor-50 = 0 to x hor =
            // 50, where the stack sits.
            if (bLeft)
            {
                if (bSvg)
                {
                    writer.WriteLine("<g transform=\"translate(0 " + (count - 6).ToString() + ")\">");
                    writer.WriteLine("<line x1=\"-50\" y1=\"6\" x2=\"0\" y2=\"6\" stroke=\"black\" stroke-width=\"1\" />");
                    writer.WriteLine("</g>");
                }
                else
                {
                    writer.WriteLine("<Canvas>");
                    writer.WriteLine("<Canvas.RenderTransform>");
                    writer.WriteLine("<TranslateTransform X=\"0\" Y=\"" + (count - 6).ToString() + "\" />");
                    writer.WriteLine("</Canvas.RenderTransform>");
                    writer.WriteLine("<Line X1=\"-50\" Y1=\"6\" X2=\"0\" Y2=\"6\" Stroke=\"Black\" />");
                    writer.WriteLine("</Canvas>");
                }
            }
            // The top edge of the first label, 6 units above its centre; it is used later as the
            // top of the XAML hit rectangle.
            int rollipopytop = ypos - 6;

            // Labels are emitted in fixed bit order: Temperature, Pressure, MassFlow, VolumeFlow,
            // MolarFlow, VaporFrac. Each enabled one advances ypos by 12. The -17 or -12 argument
            // is the TextBox left offset, which only the XAML branch uses.
            if ((flag & 1) != 0)
            {
                GenPropertyXaml(writer, "Temperature", ypos, -17, "M -12,-6 L 12,-6 A 3,3 0 0 1 12,6 L-12,6 A 3,3 0 0 1 -12,-6", bSvg);
                ypos += 12;
            }
            if ((flag & 2) != 0)
            {
                GenPropertyXaml(writer, "Pressure", ypos, -17, "M -12,-6 L 12,-6 L 18,0 L 12,6 L-12,6 L -18,0 Z", bSvg);
                ypos += 12;
            }
            if ((flag & 4) != 0)
            {
                GenPropertyXaml(writer, "MassFlow", ypos, -12, "M -18,-6 L 18,-6 L 12,0 L 18,6 L-18,6 L -12,0 Z", bSvg);
                ypos += 12;
            }
            if ((flag & 8) != 0)
            {
                GenPropertyXaml(writer, "VolumeFlow", ypos, -12, "M -18,-6 L 12,-6 L 18,6 L-12,6 Z", bSvg);
                ypos += 12;
            }
            if ((flag & 16) != 0)
            {
                GenPropertyXaml(writer, "MolarFlow", ypos, -12, "M -12,-6 L 18,-6 L 12,6 L-18,6 Z", bSvg);
                ypos += 12;
            }
            if ((flag & 32) != 0)
            {
                GenPropertyXaml(writer, "VaporFrac", ypos, -12, "M -15,-6 L 12,-6 L 18,6 L-15,6 Z", bSvg);
                ypos += 12;
            }

            // Example: two labels without side placement give top -6 and height 24, covering y -6
            // to 18, the span of both labels.
            if (!bSvg) // in FlowsheetViewer use rollipop as mouse event receiver
                writer.WriteLine("<Rectangle Canvas.Left=\"-18\" Canvas.Top=\"" + rollipopytop.ToString() + "\" Width=\"36\" Height=\"" + ypos.ToString() + "\" Fill=\"Transparent\"/>");
            
            // ypos - 6 is the bottom edge of the last label. With n labels, count = 12n+10 and
            // that edge sits at -count+12n-6 = -16 in panel terms, so the 16-unit vertical line
            // ends exactly at the attachment point.
            if (!bLeft)
            {
                ypos -= 6;
                if (bSvg)
                {
                    writer.WriteLine("<g transform=\"translate(0 " + ypos.ToString() + ")\">");
                    writer.WriteLine("<line x1=\"0\" y1=\"16\" x2=\"0\" y2=\"0\" stroke=\"black\" stroke-width=\"1\" />");
                    writer.WriteLine("</g>");
                }
                else
                {
                    writer.WriteLine("<Canvas>");
                    writer.WriteLine("<Canvas.RenderTransform>");
                    writer.WriteLine("<TranslateTransform X=\"0\" Y=\"" + ypos.ToString() + "\" />");
                    writer.WriteLine("</Canvas.RenderTransform>");
                    writer.WriteLine("<Line X1=\"0\" Y1=\"16\" X2=\"0\" Y2=\"0\" Stroke=\"Black\" />");
                    writer.WriteLine("</Canvas>");
                }
            }

            // The closing tags must mirror the openings above: two groups for SVG, and for XAML
            // the inner Canvas, the Grid, then the stand-alone Canvas or the StreamGlobal element.
            if (bSvg)
            {
                writer.WriteLine("</g>");
                writer.WriteLine("</g>");
            }
            else
            {
                writer.WriteLine("</Canvas>");
                writer.WriteLine("</Grid>");
                if (bStandAlone) writer.WriteLine("</Canvas>");
                else writer.WriteLine("</yy:StreamGlobal>");
            }
        }
        /// <summary>
        /// Emits one label centred at ypos. It draws pathdata as the outline and puts
        /// m_stream.GetProperty(property) as text inside it. SVG uses a fixed fill and an 8pt
        /// centred text element; XAML uses the rollipop and rollipoptext resources, with the
        /// TextBox at textpos left and 8 units up.
        /// </summary>
        private void GenPropertyXaml(StreamWriter writer, string property, int ypos, int textpos, string pathdata, bool bSvg)
        {
            if (bSvg)
            {
                writer.WriteLine("<g transform=\"translate(0 " + ypos.ToString() + ")\">");
                writer.WriteLine("<path d=\"" + pathdata + "\" stroke=\"black\" fill=\"#ffffcc\" stroke-width=\"0.5\"/>");
                writer.WriteLine("<text x=\"0\" y=\"4\" style=\"stroke:none;fill:black;font-size:8pt;text-anchor:middle\">" + m_stream.GetProperty(property) + "</text>");
                writer.WriteLine("</g>");
            }
            else
            {
                writer.WriteLine("<Canvas>");
                writer.WriteLine("<Canvas.RenderTransform>");
                writer.WriteLine("<TranslateTransform X=\"0\" Y=\"" + ypos.ToString() + "\" />");
                writer.WriteLine("</Canvas.RenderTransform>");
                writer.WriteLine("<Canvas>");
                writer.WriteLine("<Canvas.RenderTransform>");
                writer.WriteLine("<ScaleTransform ScaleX=\"1\" ScaleY=\"1\" />");
                writer.WriteLine("</Canvas.RenderTransform>");
                writer.WriteLine("<Path Data=\"" + pathdata + "\" Style=\"{DynamicResource rollipop}\"></Path>");
                writer.WriteLine("</Canvas>");
                writer.WriteLine("<TextBox Canvas.Top=\"-8\" Canvas.Left=\"" + textpos.ToString() + "\" Style=\"{DynamicResource rollipoptext}\">" + m_stream.GetProperty(property) + "</TextBox>");
                writer.WriteLine("</Canvas>");
            }
        }
    }
}
