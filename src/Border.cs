/*
 * Draws a fixed frame: an outer rectangle, one horizontal rule and three vertical dividers running
 * from that rule down to the bottom edge. The frame is defined in world units, converted to device
 * units through Pfsenv.WcToDvc, and written as XAML shapes. GetField widens a caller's bounding
 * box, in world units, so that it encloses the frame plus a small margin.
 */
using System.Windows;

namespace pfslib
{
    public class Border
    {
        /// <summary>
        /// _topleft.Y is larger than _bottomright.Y, so in world units the top of the frame has the
        /// greater Y value.
        /// </summary>
        private Point _topleft; // x- and y- of top left point of outer most border.
        private Point _bottomright;
        /// <summary>
        /// _y is the world height of the horizontal rule; _x1, _x2 and _x3 are the world x
        /// positions of the vertical dividers that hang from it.
        /// </summary>
        private double _y;
        private double _x1;
        private double _x2;
        private double _x3;

        /// <summary>
        /// Every position is a hard-coded world value, and nothing in this class changes it after
        /// construction.
        /// </summary>
        public Border()
        {
            _topleft.X = 0.5;
            _topleft.Y = 16.2;
            _bottomright.X = 21.8;
            _bottomright.Y = 0.5;
            _y = 1.2;
            _x1 = 5.0;
            _x2 = 11.5;
            _x3 = 18.5;
        }

        public void GenXaml(System.IO.StreamWriter sw, Pfsenv env, bool bStandAlone)
        {
            double xl, xr, yt, yb;
            // Both corners are converted so that the rectangle's width and height can be taken as
            // differences in device units.
            env.WcToDvc(_topleft.X, _topleft.Y, out xl, out yt);
            env.WcToDvc(_bottomright.X, _bottomright.Y, out xr, out yb);
            double x1, x2, x3, y;
            env.WcToDvc(_x1, _y, out x1, out y);
            env.WcToDvc(_x2, _y, out x2, out y);
            // Each of these three calls overwrites y with the converted value of _y, so the y used
            // below comes from the last call.
            env.WcToDvc(_x3, _y, out x3, out y);

            // bStandAlone picks the root element: a plain Canvas, or a yy:BorderLine element from
            // the PfsCtrl assembly. The closing tag written after the lines must match the choice
            // made here.
            if (bStandAlone)
                sw.WriteLine("<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" >");
            else
                sw.WriteLine("<yy:BorderLine xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\">");
            // Numbers are formatted with the invariant culture so that decimals always use a dot
            // whatever the machine's locale. Width is xr - xl and Height is yb - yt.
            sw.Write("<Rectangle Canvas.Top=\"" + yt.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" Canvas.Left=\"" + xl.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" Width=\"" + (xr - xl).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" Height=\"" + (yb - yt).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" ");
            sw.WriteLine("Stroke=\"Black\" StrokeThickness=\"0.5\" />");
            // The rule spans the full width at height y. The next three lines drop a divider from
            // y down to the bottom edge yb at x1, x2 and x3.
            sw.WriteLine("<Line X1=\"" + xl.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" Y1=\"" + y.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" X2=\"" + xr.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" Y2=\"" + y.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" Stroke=\"Black\" StrokeThickness=\"0.5\"/>");
            sw.WriteLine("<Line X1=\"" + x1.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" Y1=\"" + y.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" X2=\"" + x1.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" Y2=\"" + yb.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" Stroke=\"Black\" StrokeThickness=\"0.5\"/>");
            sw.WriteLine("<Line X1=\"" + x2.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" Y1=\"" + y.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" X2=\"" + x2.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" Y2=\"" + yb.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" Stroke=\"Black\" StrokeThickness=\"0.5\"/>");
            sw.WriteLine("<Line X1=\"" + x3.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" Y1=\"" + y.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" X2=\"" + x3.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" Y2=\"" + yb.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" Stroke=\"Black\" StrokeThickness=\"0.5\"/>");
            if (bStandAlone)
                sw.WriteLine("</Canvas>");
            else
                sw.WriteLine("</yy:BorderLine>");
        }

        /// <summary>
        /// Only ever enlarges the box that is passed in. With offset 0.1 and xl = 1.0, _topleft.X -
        /// 0.1 = 0.4 is smaller, so xl becomes 0.4; a passed xl of 0.2 would be kept. Top and
        /// bottom grow the opposite way because larger Y is up.
        /// </summary>
        internal void GetField(Pfsenv env, ref float xl, ref float yt, ref float xr, ref float yb)
        {
            float offset = 0.1f;
            if ((float)_topleft.X - offset < xl) xl = (float)_topleft.X - offset;
            if ((float)_bottomright.X + offset > xr) xr = (float)_bottomright.X + offset;
            if ((float)_topleft.Y + offset > yt) yt = (float)_topleft.Y + offset;
            if ((float)_bottomright.Y - offset < yb) yb = (float)_bottomright.Y - offset;
        }
    }
}
