using System;
using System.Globalization;
using System.Security;
using System.Text;
using System.Xml;

namespace pfsicon
{
    /// <summary>
    /// Turns WPF shape markup into SVG. The one conversion used for icons everywhere: the icon
    /// library's SVG output, the defs of a stand-alone page and the shape catalog of a P&amp;ID.
    /// </summary>
    public class SVGConverter
    {
        /// <summary>
        /// Converts the shape elements under root (Line, Rectangle, Ellipse, Polyline, Polygon,
        /// Path, TextBlock and nested Canvas) into SVG markup, coordinates unchanged. prefix is put
        /// before every SVG element name, e.g. "svg:" for a document that binds SVG to a prefix;
        /// "" gives plain names. Elements of other kinds are left out.
        /// </summary>
        public static string ConvElements(string prefix, XmlElement root)
        {
            StringBuilder sb = new StringBuilder();
            if (root == null)
                return "";
            foreach (XmlNode n in root.ChildNodes)
            {
                XmlElement e = n as XmlElement;
                if (e != null)
                    ConvElement(prefix ?? "", e, sb);
            }
            return sb.ToString();
        }

        private static void ConvElement(string prefix, XmlElement e, StringBuilder sb)
        {
            double left = Num(e, "Canvas.Left", 0);
            double top = Num(e, "Canvas.Top", 0);
            string move = (left != 0 || top != 0) ? " transform=\"translate(" + F(left) + " " + F(top) + ")\"" : "";
            switch (e.LocalName)
            {
                case "Canvas":
                    sb.Append("<" + prefix + "g" + move + ">");
                    foreach (XmlNode n in e.ChildNodes)
                    {
                        if (n is XmlElement)
                            ConvElement(prefix, (XmlElement)n, sb);
                    }
                    sb.Append("</" + prefix + "g>");
                    break;
                case "Line":
                    sb.Append("<" + prefix + "line x1=\"" + F(Num(e, "X1", 0)) + "\" y1=\"" + F(Num(e, "Y1", 0)) +
                        "\" x2=\"" + F(Num(e, "X2", 0)) + "\" y2=\"" + F(Num(e, "Y2", 0)) + "\"" + move + Style(e) + "/>");
                    break;
                case "Rectangle":
                    sb.Append("<" + prefix + "rect x=\"" + F(left) + "\" y=\"" + F(top) +
                        "\" width=\"" + F(Num(e, "Width", 0)) + "\" height=\"" + F(Num(e, "Height", 0)) + "\"");
                    if (e.HasAttribute("RadiusX"))
                        sb.Append(" rx=\"" + F(Num(e, "RadiusX", 0)) + "\"");
                    if (e.HasAttribute("RadiusY"))
                        sb.Append(" ry=\"" + F(Num(e, "RadiusY", 0)) + "\"");
                    sb.Append(Style(e) + "/>");
                    break;
                case "Ellipse":
                    {
                        double w = Num(e, "Width", 0);
                        double h = Num(e, "Height", 0);
                        sb.Append("<" + prefix + "ellipse cx=\"" + F(left + w / 2) + "\" cy=\"" + F(top + h / 2) +
                            "\" rx=\"" + F(w / 2) + "\" ry=\"" + F(h / 2) + "\"" + Style(e) + "/>");
                    }
                    break;
                case "Polyline":
                case "Polygon":
                    sb.Append("<" + prefix + e.LocalName.ToLower() + " points=\"" + SecurityElement.Escape(e.GetAttribute("Points")) + "\"" + move + Style(e) + "/>");
                    break;
                case "Path":
                    {
                        string d = e.GetAttribute("Data").Trim();
                        string rule = null;
                        // XAML may start the data with a fill rule, which SVG gives as a property.
                        if (d.StartsWith("F0") || d.StartsWith("F1"))
                        {
                            rule = d[1] == '0' ? "evenodd" : "nonzero";
                            d = d.Substring(2).Trim();
                        }
                        if (d == "")
                            break;
                        sb.Append("<" + prefix + "path d=\"" + SecurityElement.Escape(d) + "\"" + move + Style(e));
                        if (rule != null)
                            sb.Append(" fill-rule=\"" + rule + "\"");
                        sb.Append("/>");
                    }
                    break;
                case "TextBlock":
                    {
                        double size = Num(e, "FontSize", 12);
                        string text = e.HasAttribute("Text") ? e.GetAttribute("Text") : e.InnerText;
                        string fill = Color(e.HasAttribute("Foreground") ? e.GetAttribute("Foreground") : "Black", "fill");
                        sb.Append("<" + prefix + "text x=\"" + F(left) + "\" y=\"" + F(top + size) + "\" font-size=\"" + F(size) + "\"" + fill);
                        if (e.GetAttribute("FontWeight") == "Bold")
                            sb.Append(" font-weight=\"bold\"");
                        sb.Append(">" + SecurityElement.Escape(text) + "</" + prefix + "text>");
                    }
                    break;
            }
        }

        /// <summary>Stroke, fill and opacity of a XAML shape as SVG attributes.</summary>
        private static string Style(XmlElement e)
        {
            string s = "";
            double thickness = Num(e, "StrokeThickness", 1);
            if (e.HasAttribute("Stroke"))
            {
                s += Color(e.GetAttribute("Stroke"), "stroke");
                s += " stroke-width=\"" + F(thickness) + "\"";
            }
            if (e.HasAttribute("Fill"))
                s += Color(e.GetAttribute("Fill"), "fill");
            if (e.HasAttribute("StrokeDashArray"))
            {
                // XAML dash lengths are multiples of the stroke thickness; SVG takes lengths.
                string[] v = e.GetAttribute("StrokeDashArray").Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                string dash = "";
                foreach (string x in v)
                {
                    double d;
                    if (double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                        dash += (dash == "" ? "" : " ") + F(d * thickness);
                }
                if (dash != "")
                    s += " stroke-dasharray=\"" + dash + "\"";
            }
            if (e.HasAttribute("Opacity"))
                s += " opacity=\"" + F(Num(e, "Opacity", 1)) + "\"";
            return s;
        }

        /// <summary>
        /// A XAML colour as an SVG paint attribute: #AARRGGBB and #ARGB give the colour and an
        /// opacity, names are lower-cased. Resource references and bindings give nothing.
        /// </summary>
        private static string Color(string value, string name)
        {
            value = value.Trim();
            if (value == "" || value.StartsWith("{"))
                return "";
            if (value.StartsWith("#") && (value.Length == 9 || value.Length == 5))
            {
                int n = (value.Length - 1) / 4;
                int alpha = Convert.ToInt32(value.Substring(1, n), 16);
                if (n == 1)
                    alpha *= 17;
                string rgb = "#" + value.Substring(1 + n);
                string s = " " + name + "=\"" + rgb + "\"";
                if (alpha < 255)
                    s += " " + name + "-opacity=\"" + F(alpha / 255.0) + "\"";
                return s;
            }
            return " " + name + "=\"" + SecurityElement.Escape(value.ToLower()) + "\"";
        }

        private static double Num(XmlElement e, string name, double def)
        {
            double v;
            if (e.HasAttribute(name) && double.TryParse(e.GetAttribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return v;
            return def;
        }

        private static string F(double v)
        {
            return v.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
