/*
 * Maps a flowsheet drawing between world coordinates and window pixels, and supplies a base class
 * for drawable objects and a line reader that can put lines back. Pfsenv holds the visible world
 * window (its left, top, right and bottom edges plus world units per pixel) and the content
 * extents. SetWindow fits that window to the pixel size or re-anchors it, and the zoom methods
 * adjust it and then call SetWindow. Each change ends in CalcCoefficient, which loads the linear
 * factors into ViewCoeff, and every point and length conversion reads those factors. So the pixel
 * size must be set before SetWindow, and SetWindow must run before any conversion. Pfsobj
 * subclasses receive the Pfsenv when they draw, measure or emit markup, and PfsStreamReader lets a
 * parser put back up to three lines.
 */
namespace pfslib
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Windows.Forms;
    using System.Xml;

    public class Pfsenv
    {
        // Fields
        internal pfsicon.PfsIcon m_iconlib;
        internal Flowsheet m_flowsheet;
        /// <summary>
        /// Holds the factors set by CalcCoefficient, and every conversion method below reads them,
        /// so they go stale after a size change until SetWindow or SetViewport runs again.
        /// </summary>
        private ViewCoeff m_coeff;
        /// <summary>
        /// Window size in pixels; it must be set before SetWindow, which copies it into m_rect and
        /// divides by it.
        /// </summary>
        internal int m_width;
        internal int m_height;
        internal Rectangle m_rect;
        /// <summary>
        /// World coordinates of the window edges; y grows upward, so m_yt lies above m_yb and maps
        /// to pixel row 0.
        /// </summary>
        private float m_xl;
        private float m_xr;
        private float m_yt;
        private float m_yb;
        /// <summary>
        /// World units per pixel, the same on both axes; 0 means not yet fitted, and SetWindow then
        /// fits the window to the content extents.
        /// </summary>
        internal float m_scale;
        /// <summary>
        /// Content extents in world units, -3 to 3 by default; SetWindow, ZoomFull and
        /// MeshInitialize work from them.
        /// </summary>
        internal float m_minx;
        internal float m_maxx;
        internal float m_miny;
        internal float m_maxy;
        internal Font m_curFont;
        internal StringFormat m_curFormat;
        internal DrawTool m_drawtool;
        /// <summary>
        /// Hides labels at any scale (see IsLabelVisible).
        /// </summary>
        internal bool m_bHideLabel;
        internal bool m_bShowComposition;
        /// <summary>
        /// Snapping and its spacing, set through SnapOn and Grid, are read only by SnapToWc.
        /// </summary>
        private bool m_bSnapOn;
        private float m_grid;
        internal bool m_bViewAllSections = true;
        internal string m_CurSection = "";
        /// <summary>
        /// World-unit border kept around the extents when SetWindow fits them.
        /// </summary>
        private float margin = 0.2f;
        internal double m_kbase_scalefactor = 3.3;

        /// <summary>
        /// Starts with extents of -3 to 3 and m_scale at 0, so the first SetWindow fits that
        /// square. Label text defaults to 8-point Arial, centred both ways about its anchor point.
        /// </summary>
        public Pfsenv(Flowsheet flowsheet)
        {
            m_flowsheet = flowsheet;
            m_drawtool = new DrawTool();
            m_coeff = new ViewCoeff();
            m_minx = m_miny = -3f;
            m_maxx = m_maxy = 3f;
            m_curFont = new Font("Arial", 8f);
            m_curFormat = new StringFormat();
            m_curFormat.Alignment = StringAlignment.Center;
            m_curFormat.LineAlignment = StringAlignment.Center;
        }

        /// <summary>
        /// Clearing the scale makes the next SetWindow refit the window to the content extents
        /// instead of keeping the current zoom.
        /// </summary>
        public void Reset()
        {
            m_scale = 0f;
        }

        public float Scale
        {
            get
            {
                return m_scale;
            }
        }

        public double ScaleFactor
        {
            get
            {
                return m_kbase_scalefactor;
            }
        }

        public bool SnapOn
        {
            set
            {
                m_bSnapOn = value;
            }
        }

        public double Grid
        {
            set
            {
                m_grid = (float)value;
            }
        }

        public bool ViewAllSections
        {
            get
            {
                return m_bViewAllSections;
            }
            set
            {
                m_bViewAllSections = value;
            }
        }

        // Methods
        internal void SetWindow()
        {
            // m_rect tracks the pixel size even when it is zero; the coefficients are then left
            // unchanged, because the fit divides by the width and height.
            m_rect.X = m_rect.Y = 0;
            m_rect.Width = m_width;
            m_rect.Height = m_height;
            if ((m_width == 0) || (m_height == 0))
            {
                return;
            }
            // With a scale already set, the top-left corner stays fixed and the right and bottom
            // edges follow the pixel size, so resizing keeps the zoom. Example: xl 0, yt 10, scale
            // 0.02 and 500x300 pixels give xr 10, yb 4.
            if (m_scale != 0)
            {
                m_xr = m_xl + (m_scale * m_width);
                m_yb = m_yt - (m_scale * m_height);
            }
            else
            {
                // halfWidth is the half-width in world units when the height (extents plus
                // margins) fills the window, and scaleByHeight is the units per pixel that this
                // gives. halfHeight and scaleByWidth are the same for fitting the width. The >> 1
                // halves the pixel count as an integer, so an odd size loses half a pixel.
                float halfWidth = ((m_maxy - m_miny) + (this.margin * 2f)) * (m_width >> 1) / m_height;
                float scaleByHeight = (halfWidth * 2f) / m_width;
                float halfHeight = ((m_maxx - m_minx) + (this.margin * 2f)) * (m_height >> 1) / m_width;
                float scaleByWidth = (halfHeight * 2f) / m_height;
                // The larger units-per-pixel value is the axis that limits the fit. Example:
                // extents -3..3, margin 0.2, 800x400 pixels give scaleByHeight = 12.8/800 = 0.016
                // and scaleByWidth = 3.2/400 = 0.008. The height then limits the fit: yt = 3.2,
                // yb = -3.2, xl = -6.4, xr = 6.4, scale 0.016.
                if (scaleByHeight > scaleByWidth)
                {
                    m_yt = m_maxy + this.margin;
                    m_yb = m_miny - this.margin;
                    // Centres the fit on the middle of minx..maxx, and the else branch does the
                    // same vertically with miny..maxy.
                    m_xl = (m_minx - halfWidth) + ((m_maxx - m_minx) * 0.5f);
                    m_xr = (m_xl + halfWidth) + halfWidth;
                    m_scale = scaleByHeight;
                }
                else
                {
                    m_xl = m_minx - this.margin;
                    m_xr = m_maxx + this.margin;
                    m_yb = (m_miny - halfHeight) + ((m_maxy - m_miny) * 0.5f);
                    m_yt = (m_yb + halfHeight) + halfHeight;
                    m_scale = scaleByWidth;
                }
            }
            CalcCoefficient();
        }

        /// <summary>
        /// Sets the edges and the scale as given without checking that they agree; the next
        /// SetWindow keeps xl, yt and the scale but recomputes xr and yb from the pixel size.
        /// </summary>
        public void SetViewport(float xl, float yt, float xr, float yb, float scale)
        {
            m_xl = xl;
            m_yt = yt;
            m_xr = xr;
            m_yb = yb;
            m_scale = scale;
            CalcCoefficient();
        }

        /// <summary>
        /// Returns exactly the values SetViewport takes, so a view can be saved and restored.
        /// </summary>
        public void GetViewport(out float xl, out float yt, out float xr, out float yb, out float scale)
        {
            xl = m_xl;
            yt = m_yt;
            xr = m_xr;
            yb = m_yb;
            scale = m_scale;
        }

        /// <summary>
        /// Gives the mesh the content extents padded by 4 world units on each side, in the order
        /// left, right, top, bottom.
        /// </summary>
        public void MeshInitialize(Mesh mesh)
        {
            mesh.Initialize(m_minx - 4.0, m_maxx + 4.0, m_maxy + 4.0, m_miny - 4.0);
        }

        /// <summary>
        /// Halves the units per pixel and moves the top-left corner a quarter of the span inward.
        /// SetWindow then rebuilds the right and bottom edges, so the centre stays put: xl 0, xr 8
        /// becomes xl 2, xr 6.
        /// </summary>
        internal void ZoomIn()
        {
            m_scale /= 2f;
            m_xl += (m_xr - m_xl) * 0.25f;
            m_yt -= (m_yt - m_yb) * 0.25f;
            this.SetWindow();
        }

        /// <summary>
        /// Doubles the units per pixel and moves the corner out by half the span, keeping the
        /// centre: xl 0, xr 8 becomes xl -4, xr 12.
        /// </summary>
        internal void ZoomOut()
        {
            m_scale *= 2f;
            m_xl -= (m_xr - m_xl) * 0.5f;
            m_yt += (m_yt - m_yb) * 0.5f;
            this.SetWindow();
        }

        /// <summary>
        /// Zooms by a factor of 1.2 about the pixel (ix, iy): type 1 zooms in and any other value
        /// zooms out. The corner moves by about 1/6 (in) or 0.2 (out) of its distance from the
        /// point, which keeps that world point under the same pixel. Example: xl 0, width 12 and
        /// point 6 zoom in to xl 1 and width 10, so the point stays at the midpoint.
        /// </summary>
        internal void ZoomInto(int type, int ix, int iy)
        {
            float wx;
            float wy;
            this.DvcToWc(ix, iy, out wx, out wy);
            if (type == 1)
            {
                m_scale /= 1.2f;
                m_xl += (wx - m_xl) * 0.16666669f;
                m_yt -= (m_yt - wy) * 0.16666669f;
            }
            else
            {
                m_scale *= 1.2f;
                m_xl -= (wx - m_xl) * 0.20000005f;
                m_yt += (m_yt - wy) * 0.20000005f;
            }
            this.SetWindow();
        }

        /// <summary>
        /// Fits the content extents plus 5% on each side; an extent with zero width or zero height
        /// leaves the view unchanged.
        /// </summary>
        internal void ZoomFull()
        {
            float padx;
            float pady;
            if (((m_maxx - m_minx) >= 1E-30) && ((m_maxy - m_miny) >= 1E-30))
            {
                padx = (m_maxx - m_minx) * 0.05f;
                pady = (m_maxy - m_miny) * 0.05f;
                this.ZoomRegion(m_minx - padx, m_maxy + pady, m_maxx + padx, m_miny - pady, true);
            }
        }

        /// <summary>
        /// Fits the window to a world region while keeping the window's aspect ratio; a region
        /// narrower than 1E-30 is ignored. The new scale is derived from the current one, so at
        /// m_scale 0 it stays 0 and SetWindow refits the full extents instead.
        /// </summary>
        internal void ZoomRegion(float xl, float yt, float xr, float yb, bool bZoomFull)
        {
            float ratio;
            if ((xr - xl) >= 1E-30)
            {
                // ratio is the current window's height/width ratio. A region that is relatively
                // taller than the window is fitted by height and centred horizontally; otherwise
                // it is fitted by width. The scale changes in proportion to the span that fits.
                if (((yt - yb) / (xr - xl)) > (ratio = (m_yt - m_yb) / (m_xr - m_xl)))
                {
                    // Example: a 12.8 by 6.4 window (ratio 0.5) at scale 0.016 and a 2 by 2
                    // region. Since 1 > 0.5, the scale becomes 0.005 and the width becomes 2 / 0.5
                    // = 4, centred on the region.
                    m_scale = (m_scale * (yt - yb)) / (m_yt - m_yb);
                    m_yt = yt;
                    m_yb = yb;
                    float halfWidth = ((yt - yb) / ratio) * 0.5f;
                    m_xl = ((xl + xr) * 0.5f) - halfWidth;
                    m_xr = ((xl + xr) * 0.5f) + halfWidth;
                }
                else
                {
                    m_scale = (m_scale * (xr - xl)) / (m_xr - m_xl);
                    m_xl = xl;
                    m_xr = xr;
                    float halfHeight = ((xr - xl) * ratio) * 0.5f;
                    m_yt = ((yt + yb) * 0.5f) + halfHeight;
                    m_yb = ((yt + yb) * 0.5f) - halfHeight;
                }
                // SetWindow recomputes xr and yb from the new scale, and these agree with the
                // edges set here up to rounding.
                this.SetWindow();
            }
        }

        /// <summary>
        /// Returns the ratio of the region's span to the window's span on the axis that ZoomRegion
        /// would fit, without changing any state; below 1 means zooming in.
        /// </summary>
        internal float ZoomScale(float xl, float yt, float xr, float yb)
        {
            float factor;
            if (((yt - yb) / (xr - xl)) > ((m_yt - m_yb) / (m_xr - m_xl)))
            {
                factor = (yt - yb) / (m_yt - m_yb);
            }
            else
            {
                factor = (xr - xl) / (m_xr - m_xl);
            }
            return factor;
        }

        /// <summary>
        /// Labels are shown only at 0.05 world units per pixel or finer, unless they are hidden; an
        /// unfitted scale of 0 also counts as visible.
        /// </summary>
        public bool IsLabelVisible()
        {
            return !m_bHideLabel && (m_scale <= 0.05f);
        }

        /// <summary>
        /// With xl at pixel 0 and xr at m_width, device x = c1*x - c2. c3 and c4 do the same for y,
        /// with yt at row 0 and yb at m_height, so c3 is negative and rows grow downward.
        /// </summary>
        internal void CalcCoefficient()
        {
            m_coeff.SetCoeff(((double)m_width) / ((double)(m_xr - m_xl)), ((double)m_width) * m_xl / ((double)(m_xr - m_xl)), ((double)m_height) / ((double)(m_yb - m_yt)), ((double)m_height) * m_yt / ((double)(m_yb - m_yt)));
        }

        public void GetViewCoeff(out double c1, out double c2, out double c3, out double c4)
        {
            m_coeff.GetCoeff(out c1, out c2, out c3, out c4);
        }

        /// <summary>
        /// Converts a world length to a pixel count by rounding the pixel positions of 0 and dx
        /// separately and taking their distance, so the result is never negative.
        /// </summary>
        public void WcToDvcDelta(float dx, out int idx)
        {
            int i0;
            int i1;
            double d0 = m_coeff.ToDvcX(0.0);
            if (d0 >= 0.0)
            {
                i0 = (int)(d0 + 0.5);
            }
            else
            {
                i0 = (int)(d0 - 0.5);
            }
            double d1 = m_coeff.ToDvcX(dx);
            if (d1 >= 0.0)
            {
                i1 = (int)(d1 + 0.5);
            }
            else
            {
                i1 = (int)(d1 - 0.5);
            }
            idx = (i1 > i0) ? (i1 - i0) : (i0 - i1);
        }

        /// <summary>
        /// Rounds half away from zero: the cast truncates toward zero, so 0.5 is added or
        /// subtracted according to the sign. 2.5 gives 3 and -2.5 gives -3.
        /// </summary>
        public void WcToDvc(float x, float y, out int ix, out int iy)
        {
            double dx = m_coeff.ToDvcX(x);
            if (dx >= 0.0)
            {
                ix = (int)(dx + 0.5);
            }
            else
            {
                ix = (int)(dx - 0.5);
            }
            double dy = m_coeff.ToDvcY(y);
            if (dy >= 0.0)
            {
                iy = (int)(dy + 0.5);
            }
            else
            {
                iy = (int)(dy - 0.5);
            }
        }

        public void WcToDvc(double x, double y, out double xx, out double yy)
        {
            xx = m_coeff.ToDvcX(x);
            yy = m_coeff.ToDvcY(y);
        }

        /// <summary>
        /// Absolute world length spanned by idx pixels along x.
        /// </summary>
        public void DvcToWcDelta(int idx, out double dx)
        {
            double x0 = m_coeff.ToWcX(0.0);
            double x1 = m_coeff.ToWcX(idx);
            dx = Math.Abs(x0 - x1);
        }

        public void DvcToWc(int ix, int iy, out float x, out float y)
        {
            x = (float)m_coeff.ToWcX(ix);
            y = (float)m_coeff.ToWcY(iy);
        }

        public void DvcToWc(int ix, int iy, out double x, out double y)
        {
            x = m_coeff.ToWcX(ix);
            y = m_coeff.ToWcY(iy);
        }

        public void DvcToWc(double xx, double yy, out double x, out double y)
        {
            x = m_coeff.ToWcX(xx);
            y = m_coeff.ToWcY(yy);
        }

        /// <summary>
        /// When snapping is on, each coordinate is rounded to the nearest multiple of the grid
        /// spacing, with halves going away from zero. Example: with grid 0.5, x 1.3 gives 1.55 /
        /// 0.5 = 3.1, truncated to 3, so 1.5; x -1.3 gives -1.5.
        /// </summary>
        public void SnapToWc(int ix, int iy, out float x, out float y)
        {
            DvcToWc(ix, iy, out x, out y);
            if (m_bSnapOn)
            {
                if (x > 0.0)
                {
                    x = (int)((x + (m_grid * 0.5)) / ((double)m_grid)) * m_grid;
                }
                else
                {
                    x = (int)((x - (m_grid * 0.5)) / ((double)m_grid)) * m_grid;
                }
                if (y > 0.0)
                {
                    y = (int)((y + (m_grid * 0.5)) / ((double)m_grid)) * m_grid;
                }
                else
                {
                    y = (int)((y - (m_grid * 0.5)) / ((double)m_grid)) * m_grid;
                }
            }
        }

        /// <summary>
        /// Grows a world box until it covers a pixel rectangle, and never shrinks it. The top-left
        /// pixel supplies the left edge and the top (largest y), and the bottom-right pixel
        /// supplies the right and the bottom, because rows grow downward while world y grows
        /// upward.
        /// </summary>
        public void CheckBound(Rectangle rect, ref float xl, ref float yt, ref float xr, ref float yb)
        {
            float x;
            float y;
            DvcToWc(rect.Left, rect.Top, out x, out y);
            if (x < xl)
            {
                xl = x;
            }
            if (y > yt)
            {
                yt = y;
            }
            DvcToWc(rect.Right, rect.Bottom, out x, out y);
            if (x > xr)
            {
                xr = x;
            }
            if (y < yb)
            {
                yb = y;
            }
        }

        /// <summary>
        /// Both overloads pass straight through to the draw tool.
        /// </summary>
        public string GetColor(int color)
        {
            return m_drawtool.GetColor(color);
        }

        public string GetColor(int color, int allCount)
        {
            return m_drawtool.GetColor(color, allCount);
        }
    }

    /// <summary>
    /// Holds the linear factors for converting between world and pixel coordinates. m_dx, m_dy and
    /// m_scale keep their initial 0, 0 and 1 because nothing in the class assigns them, so ToDvcX
    /// is c1*x - c2 and ToWcX is its inverse, (x + c2) / c1.
    /// </summary>
    internal class ViewCoeff
    {
        // Fields
        private double m_c1;
        private double m_c2;
        private double m_c3;
        private double m_c4;
        private double m_dx;
        private double m_dy;
        private double m_scale = 1.0;

        // Methods
        public ViewCoeff()
        {
        }

        internal void SetCoeff(double a1, double a2, double a3, double a4)
        {
            m_c1 = a1;
            m_c2 = a2;
            m_c3 = a3;
            m_c4 = a4;
        }

        internal void GetCoeff(out double a1, out double a2, out double a3, out double a4)
        {
            a1 = m_c1;
            a2 = m_c2;
            a3 = m_c3;
            a4 = m_c4;
        }

        internal double ToDvcX(double x)
        {
            return ((m_c1 * ((m_scale * x) + m_dx)) - m_c2);
        }

        internal double ToDvcY(double y)
        {
            return ((m_c3 * ((m_scale * y) + m_dy)) - m_c4);
        }

        /// <summary>
        /// Example: for xl -6.4, xr 6.4 and width 800, c1 = 62.5 and c2 = -400, so pixel 400 maps
        /// to (400 - 400) / 62.5 = 0, the centre.
        /// </summary>
        internal double ToWcX(double x)
        {
            return (((x + m_c2) / m_c1) - m_dx) * m_scale;
        }

        internal double ToWcY(double y)
        {
            return (((y + m_c4) / m_c3) - m_dy) * m_scale;
        }
    }
    /// <summary>
    /// Base for drawable flowsheet objects. Each virtual member does nothing or returns a neutral
    /// value until a subclass overrides it, and the protected helpers write handle markup and XML
    /// attributes for subclasses.
    /// </summary>
    public abstract class Pfsobj : BaseObj
    {
        // Object class codes: 0 to 7 are drawn before the annotations (8 and up). UNIT is the
        // edge code seen as a unit that a group can contain.
        public enum CLASS { BLOCK = 1, EDGE = 2, UNIT = 2, ANNOTATION = 8, LOOP = 9, LEGENDBOX = 11 }
        /// <summary>
        /// Integer copies of the enum codes for comparing with m_class, which is 0 until a subclass
        /// sets it.
        /// </summary>
        public const int BLOCK = (int)CLASS.BLOCK;
        public const int STREAM = (int)CLASS.EDGE;

        // Fields
        protected const float TERMINAL_DELTA = 0.05f;
        private PointF m_center;
        /// <summary>
        /// Pixel bounds; empty from the constructor and exposed through Region.
        /// </summary>
        protected Rectangle m_region;
        public int m_class;
        /// <summary>
        /// Mode stored by Highlight; it starts at 0.
        /// </summary>
        protected int m_nHighlighted;
        protected XmlNode m_node;
        protected Flowsheet m_parent;
        protected bool m_bNoDetail;
        protected XmlNode m_kbaseroot = null;

        // Methods
        public Pfsobj()
        {
            m_class = 0;
            m_nHighlighted = 0;
            m_region = Rectangle.Empty;
            m_bNoDetail = false;
        }

        public virtual void Delete()
        {
        }

        internal virtual void Draw(Graphics g, Pfsenv env)
        {
        }

        /// <summary>
        /// The base leaves the box untouched and returns false.
        /// </summary>
        internal virtual bool GetField(Pfsenv env, ref float xl, ref float yt, ref float xr, ref float yb, bool withoutlabel = false)
        {
            return false;
        }

        internal virtual void GetRegion(Pfsenv env)
        {
        }

        public virtual string GetID()
        {
            return "";
        }

        public virtual void GenXaml(Pfsenv env, StreamWriter writer, bool bStandAlone, bool bReadOnly, bool bSimplified = false, bool bLabelScale = true)
        {
        }

        public virtual void GenSankeyXaml(Pfsenv env, StreamWriter writer, bool bStandAlone)
        {
        }

        public virtual void GenSvg(Pfsenv env, StreamWriter writer, bool update, bool bStandAlone)
        {
        }

        /// <summary>
        /// Writes a hidden 9-by-9 transparent hit box at (x, y), wrapped in a yy:Handle element.
        /// Its scale transform is centred at (x+4, y+4), the middle of the box, and bound to
        /// LabelScale, so the handle grows or shrinks about its own centre. Index and StreamIndex
        /// are written only when index is 0 or more.
        /// </summary>
        protected void GenHandleBox(StreamWriter writer, int x, int y, int type, int index = -1, int streamindex = 0, string cursor = null)
        {
            String line = "<yy:Handle Type=\"" + type.ToString() + "\"  ";
            if (index >= 0)
            {
                line += "Index=\"" + index.ToString() + "\"  StreamIndex=\"" + streamindex.ToString() + "\" ";
            }
            line += "Visibility=\"Hidden\" >";
            writer.WriteLine(line);
            writer.WriteLine("<Canvas.RenderTransform>");
            writer.WriteLine("<TransformGroup>");
            int x2 = x + 4;
            int y2 = y + 4;
            line = "<ScaleTransform CenterX=\"" + x2.ToString() + "\" CenterY=\"" + y2.ToString() + "\" ScaleX=\"{Binding XPath=LabelScale}\" ScaleY=\"{Binding XPath=LabelScale}\"/>";
            writer.WriteLine(line);
            writer.WriteLine("</TransformGroup>");
            writer.WriteLine("</Canvas.RenderTransform>");
            line = "<Rectangle Fill=\"Transparent\" ";
            if (cursor != null)
            {
                line += " Cursor=\"" + cursor + "\"";
            }
            line += " Canvas.Top=\"" + y.ToString() + "\" Canvas.Left=\"" + x.ToString() + "\" Height=\"9\" Width=\"9\" />";
            writer.WriteLine(line);
            writer.WriteLine("</yy:Handle>");
        }
        /// <summary>
        /// Writes a hidden 15-by-15 blue resize handle, scaled about its middle (x+7, y+7) as in
        /// GenHandleBox. The white lines draw a diagonal from offset (2,2) to (12,12) with two
        /// short strokes at each end, forming a two-headed arrow. Here the cursor goes on the
        /// handle element rather than on the rectangle.
        /// </summary>
        protected void GenLargeHandleBox(StreamWriter writer, int x, int y, int type, int index = -1, string cursor = null)
        {
            String line = "<yy:Handle Type=\"" + type.ToString() + "\"  ";
            if (index >= 0)
            {
                line += "Index=\"" + index.ToString() + "\" ";
            }
            line += " ToolTip=\"Resize\" ";
            if (cursor != null)
            {
                line += " Cursor=\"" + cursor + "\" ";
            }
            line += "Visibility=\"Hidden\" >";
            writer.WriteLine(line);
            writer.WriteLine("<Canvas.RenderTransform>");
            writer.WriteLine("<TransformGroup>");
            int x2 = x + 7;
            int y2 = y + 7;
            line = "<ScaleTransform CenterX=\"" + x2.ToString() + "\" CenterY=\"" + y2.ToString() + "\" ScaleX=\"{Binding XPath=LabelScale}\" ScaleY=\"{Binding XPath=LabelScale}\"/>";
            writer.WriteLine(line);
            writer.WriteLine("</TransformGroup>");
            writer.WriteLine("</Canvas.RenderTransform>");
            line = "<Rectangle Fill=\"Blue\" ";
            line += " Canvas.Top=\"" + y.ToString() + "\" Canvas.Left=\"" + x.ToString() + "\" Height=\"15\" Width=\"15\" />";
            writer.WriteLine(line);

            line = "<Line X1=\"" + (x + 2).ToString() + "\" Y1=\"" + (y + 2).ToString() + "\" X2=\"" + (x + 12).ToString() + "\" Y2=\"" + (y + 12).ToString() + "\" ";
            line += "Stroke=\"White\" StrokeThickness=\"2\" />";
            writer.WriteLine(line);
            line = "<Line X1=\"" + (x + 2).ToString() + "\" Y1=\"" + (y + 2).ToString() + "\" X2=\"" + (x + 8).ToString() + "\" Y2=\"" + (y + 2).ToString() + "\" ";
            line += "Stroke=\"White\" StrokeThickness=\"2\" />";
            writer.WriteLine(line);
            line = "<Line X1=\"" + (x + 2).ToString() + "\" Y1=\"" + (y + 2).ToString() + "\" X2=\"" + (x + 2).ToString() + "\" Y2=\"" + (y + 8).ToString() + "\" ";
            line += "Stroke=\"White\" StrokeThickness=\"2\" />";
            writer.WriteLine(line);
            line = "<Line X1=\"" + (x + 12).ToString() + "\" Y1=\"" + (y + 12).ToString() + "\" X2=\"" + (x + 6).ToString() + "\" Y2=\"" + (y + 12).ToString() + "\" ";
            line += "Stroke=\"White\" StrokeThickness=\"2\" />";
            writer.WriteLine(line);
            line = "<Line X1=\"" + (x + 12).ToString() + "\" Y1=\"" + (y + 12).ToString() + "\" X2=\"" + (x + 12).ToString() + "\" Y2=\"" + (y + 6).ToString() + "\" ";
            line += "Stroke=\"White\" StrokeThickness=\"2\" />";
            writer.WriteLine(line);
            writer.WriteLine("</yy:Handle>");
        }

        public virtual void GenSing(Pfsenv env)
        {
        }

        public virtual void LoadBkp(PfsStreamReader sr, Flowsheet flowsheet)
        {
        }
        public virtual void SaveAds()
        {
        }

        public virtual void ApplyAdsChange(Flowsheet flowsheet, AspenTech.Adb.Acs.IAcsChange change)
        {
        }

        /// <summary>
        /// The base contributes no node and returns null.
        /// </summary>
        public virtual XmlNode GenXml(XmlDocument doc, String ns, Pfsenv env, Boolean bDeviceCoordinate)
        {
            return null;
        }
        /// <summary>
        /// Appends to m_node, so a subclass must create m_node first and from the same doc, because
        /// an XmlDocument rejects attributes created by another document.
        /// </summary>
        protected void AddAttribute(XmlDocument doc, String name, String val)
        {
            XmlAttribute a = doc.CreateAttribute(name);
            a.Value = val;
            m_node.Attributes.Append(a);
        }

        public virtual void Highlight(int mode)
        {
            m_nHighlighted = mode;
        }

        internal virtual void Redraw(Graphics g, Bitmap bitmap)
        {
        }
        internal virtual void Reset()
        {
        }

        internal virtual void MapToMesh(Pfsenv env, Mesh mesh)
        {
        }

        public virtual bool IsVisible(Pfsenv env)
        {
            return true;
        }

        // Properties
        public Flowsheet Flowsheet
        {
            get
            {
                return m_parent;
            }
        }

        public Rectangle Region
        {
            get
            {
                return m_region;
            }
        }
        public bool NoDetail
        {
            get
            {
                return m_bNoDetail;
            }
            set
            {
                m_bNoDetail = value;
            }
        }
        public XmlNode KBaseRoot
        {
            get
            {
                return m_kbaseroot;
            }
        }
    }
    /// <summary>
    /// Adds to StreamReader a pushback of up to three lines, so a parser can look ahead and then
    /// un-read.
    /// </summary>
    public class PfsStreamReader : StreamReader
    {
        /// <summary>
        /// Saved lines, used as a stack; m_nSaved counts how many are held.
        /// </summary>
        private string[] m_line;
        private int m_nSaved;

        public PfsStreamReader(System.IO.Stream fs)
            : base(fs)
        {
            m_line = new string[3];
        }

        public PfsStreamReader(string filename)
            : base(filename)
        {
            m_line = new string[3];
        }

        /// <summary>
        /// Reads characters until a code below 32 or the end of the stream (-1), and returns true
        /// only if it stopped at CR or LF. With CRLF only the CR is consumed, so the next call
        /// returns an empty string and true. A tab also stops it but returns false, and saved lines
        /// are not consulted here.
        /// </summary>
        public bool ReadChars(out string line)
        {
            int r;
            string readline = "";
            while (((r = Read()) >= 32))
            {
                readline += (char)r;
            }
            line = readline;
            return (r == 13 || r == 10);
        }

        /// <summary>
        /// Saved lines come back last in, first out, before the stream is read again: saving A and
        /// then B returns B, then A.
        /// </summary>
        public override string ReadLine()
        {
            if (m_nSaved > 0)
            {
                return this.m_line[--m_nSaved];
            }
            return base.ReadLine();
        }

        /// <summary>
        /// A fourth line offered while three are held is dropped without notice.
        /// </summary>
        public void SaveLine(string line)
        {
            if (m_nSaved < 3)
            {
                m_line[m_nSaved++] = line;
            }

        }
    }
}
