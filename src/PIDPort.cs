// PIDPort : Port
using System;
using System.Xml;
using System.Windows;
using System.Windows.Shapes;
using pfsicon;

namespace pfslib
{
    /// <summary>
    /// A connection point on a P&amp;ID block. It keeps its position in the owner's local frame and
    /// a direction angle, which the direction helpers read and write as 0, 180, 90 or -90. It
    /// converts between that and flowsheet, device and export coordinates, and records the center
    /// line attached to it.
    /// </summary>
    public class PIDPort : Port
    {
        /// <summary>
        /// Position relative to the owner in unscaled units: LoadXml divides by the scale, and the
        /// export methods multiply by it again.
        /// </summary>
        private double _x;
        private double _y;
        private double _angle;
        /// <summary>
        /// World offset from the owner's first base point. SetWPosition sets it, and only
        /// UpdateCoordinate turns it into _x/_y, once _world is set.
        /// </summary>
        private double _wx;
        private double _wy;
        private bool _world;
        // 以下のパラメータはGeneration時に使う
        private CenterLine _line;
        /// <summary>
        /// Side index passed to Connect; GetDirection and SetDirection point the vector the
        /// opposite way for side 0 than for side 1.
        /// </summary>
        private int _side;
        /// <summary>
        /// When set, GetExportPosition runs the position and angle through the owner's transform
        /// before they are written.
        /// </summary>
        private bool _translated;
        private Nozzle _nozzle;
        public PIDPort(PIDBlock owner) : base(owner)
        {
            _line = null;
            _translated = false;
            _nozzle = null;
        }
        public PIDPort(PIDBlock owner, Nozzle nozzle) : base(owner)
        {
            _line = null;
            _translated = false;
            _nozzle = nozzle;
        }
        public PIDBlock Owner {
            get {
                return (PIDBlock)m_block;
            }
        }
        public double X {
            get {
                return this._x;
            }
        }
        public double Y {
            get {
                return this._y;
            }
        }
        public double Angle {
            get {
                return this._angle;
            }
        }
        public CenterLine Line {
            get {
                return this._line;
            }
        }
        public int Side {
            get {
                return this._side;
            }
        }
        public char Attrib {
            get;
            set;
        }
        public override bool Connected {
            get {
                return this._line != null;
            }
        }
        /// <summary>
        /// Returns 1 for ports on the left or right of the orientation-adjusted symbol, and 2 for
        /// every other attribute, including unknown ones.
        /// </summary>
        public override int Direction {
            get {
                // use PID convention
                char att = GetAttrib();
                // Symbol向きで定義されているので,portまで戻す
                if (att == 'l' || att == 'r') {   // left/right side
                    return 1;
                } else {    // top/bottom side
                    return 2;
                }
            }
        }
        public Nozzle Nozzle {
            get {
                return _nozzle;
            }
            set
            {
                _nozzle = value;
            }
        }
        public void Connect(int side, CenterLine line)
        {
            _side = side;
            _line = line;
        }
        // PIDにおける角度からY軸の向きを設定
        public void GetDirection(int side, ref Point direct)
        {
            // Y方向を上向きとして設定
            float vx = 0;
            float vy = 0;
            // Gives a unit vector for the four exact angles, with side 0 pointing opposite to side
            // 1; e.g. angle 0 gives (1,0) for side 1 and (-1,0) for side 0. Any other angle leaves
            // (0,0).
            if (this._angle == 0.0) {
                vx = (side == 1) ? 1 : -1;
            } else if (this._angle == 180.0) {
                vx = (side == 0) ? 1 : -1;
            } else if (this._angle == -90.0) {
                vy = (side == 0) ? 1 : -1;
            } else if (this._angle == 90.0) {
                vy = (side == 1) ? 1 : -1;
            }
            direct.X = vx;
            direct.Y = vy;
        }
        /// <summary>
        /// Inverse of GetDirection: a vector that GetDirection produced for the same side restores
        /// the same angle, e.g. side 0 with (1,0) gives 180. X is tested before Y, and a zero
        /// vector leaves the angle unchanged.
        /// </summary>
        public void SetDirection(int side, Point direct)
        {
            if (side == 0) {
                if (direct.X > 0.0) {
                    this._angle = 180.0;
                } else if (direct.X < 0.0) {
                    this._angle = 0.0;
                } else if (direct.Y > 0.0) {
                    this._angle = -90.0;
                } else if (direct.Y < 0.0) {
                    this._angle = 90.0;
                }
            } else {
                if (direct.X > 0.0) {
                    this._angle = 0.0;
                } else if (direct.X < 0.0) {
                    this._angle = 180.0;
                } else if (direct.Y > 0.0) {
                    this._angle = 90.0;
                } else if (direct.Y < 0.0) {
                    this._angle = -90.0;
                }
            }
        }
        public char GetAttrib()
        {
            // Attrib adjusted by the owner's Modifier through IOPort.ConvAttrib, so the face
            // reflects the symbol's current orientation.
            return IOPort.ConvAttrib(this.Owner.Modifier, this.Attrib);
        }
        public void SetAngle(Point direct)
        {
            float ox, oy;
            // Y is negated going in and coming out, so the direction is given and tested with Y
            // pointing up while ConvCoord works in the owner's frame. A zero result keeps the old
            // angle.
            Owner.ConvCoord((float)direct.X, (float)-direct.Y, out ox, out oy, false);
            oy = -oy;
            if (ox > 0.0) {
                _angle = 0.0;
            } else if (ox < 0.0) {
                _angle = 180.0;
            } else if (oy < 0.0) {
                _angle = -90.0;
            } else if (oy > 0.0) {
                _angle = 90.0;
            }
        }
        public void LoadXml(XmlNode node, double bx, double by, double scalex, double scaley)
        {
            // Inverse of GenXml: with bx 100 and scalex 2, an x of 140 loads as 20. A fresh
            // NumberFormatInfo parses with '.' as the decimal separator whatever the culture. A
            // missing x, y or angle attribute throws.
            this._x = (double.Parse(node.Attributes["x"].Value, new System.Globalization.NumberFormatInfo()) - bx) / scalex;
            this._y = (double.Parse(node.Attributes["y"].Value, new System.Globalization.NumberFormatInfo()) - by) / scaley;
            this._angle = double.Parse(node.Attributes["angle"].Value, new System.Globalization.NumberFormatInfo());
        }
        public void ConvertFromPFD(Port port, Pfsenv env, double scalex = 1.0, double scaley = 1.0)
        {
            float sx, sy;
            // Takes the PFD port's location through its block's transform, flips Y and applies the
            // optional scale. Each world delta is then converted to whole device units, and the
            // result is negated when the world value is negative.
            port.GetLocation(out sx, out sy, true);
            float ox, oy;
            port.Block.ConvCoord(sx, sy, out ox, out oy, false);
            oy = -oy;
            ox *= (float)scalex;
            oy *= (float)scaley;
            int x;
            env.WcToDvcDelta(ox, out x);
            if (ox < 0) {
                x = -x;
            }
            int y;
            env.WcToDvcDelta(oy, out y);
            if (oy < 0) {
                y = -y;
            }
            char attr = port.Attrib;
            // pfd 座標系 → PID座標系
            SetAngleFromAttrib(attr);
            _x = x;
            _y = y;
        }
        public void SetAngleFromAttrib(char attrib)
        {
            // 'l' gives 180, 'r' 0, 'u' -90 and 'd' 90; any other character gives 0.
            double angle = 0.0;
            if (attrib == 'l') {
                angle = 180.0;
            } else if (attrib == 'r') {
                angle = 0.0;
            } else if (attrib == 'u') {
                angle = -90.0;
            } else if (attrib == 'd') {
                angle = 90.0;
            }
            this._angle = angle;
        }
        public void SetPosition(double x, double y, double angle, bool translated = false)
        {
            this._x = x;
            this._y = y;
            this._angle = angle;
            // Stored for GetExportPosition; the default false exports the values unchanged.
            this._translated = translated;
        }
        public void SetWPosition(double x, double y, double angle)
        {
            // _x and _y keep their old values until UpdateCoordinate converts this world position.
            this._world = true;
            this._wx = x;
            this._wy = y;
            this._angle = angle;
        }
        public void ShiftPosition(double dx, double dy)
        {
            float x, y;
            // The delta is given with Y up. After the owner's transform it is divided by the
            // owner's scale, so it is in the same unscaled units as _x/_y. An attached nozzle is
            // then moved to the new position with the current angle.
            Owner.ConvCoord((float)dx, (float)-dy, out x, out y, true);
            _x += x / Owner.ScaleX;
            _y += -y / Owner.ScaleY;
            if (_nozzle != null) {
                _nozzle.Change(_x, _y, _angle, false);
            }
        }
        public void GetPosition(out double x, out double y)
        {
            float px, py;
            // Returns the local position in the owner-transformed frame with Y up, negating Y on
            // the way in and out as SetAngle does.
            Owner.ConvCoord((float)this._x, (float)-this._y, out px, out py, false);
            x = px;
            y = -py;
        }
        public override void GetLocation(Pfsenv env, out int ix, out int iy)
        {
            double ox, oy;
            // The casts truncate toward zero, e.g. 12.7 gives 12 and -12.7 gives -12.
            Owner.ConvRelativeLocation(this._x, this._y, out ox, out oy);
            ix = (int)ox;
            iy = (int)oy;
        }
        public void UpdateCoordinate(Flowsheet flowsheet, double bx, double by)
        {
            // Only ports placed with SetWPosition change here. The world point is the owner's
            // first base point plus the stored offset; it is converted to device units and made
            // relative to bx, by.
            if (this._world) {
                double dx, dy;
                flowsheet.Env.WcToDvc(Owner.m_bx[0]+this._wx, Owner.m_by[0]+this._wy, out dx, out dy);
                this._x = dx - bx;
                this._y = dy - by;
            }
        }
        public char ConvForCursorPort(out double x, out double y)
        {
            // Returns the scaled position with the raw Attrib, not the Modifier-adjusted one. 'u'
            // and 'd' are swapped, and every other value comes back unchanged.
            x = X * Owner.ScaleX;
            y = Y * Owner.ScaleY;
            if (Attrib == 'd') {
                return 'u';
            } else if (Attrib == 'u') {
                return 'd';
            } else {
                return Attrib;
            }
        }
        /// <summary>
        /// The position and angle as written out (SaveISO, GenXml): in the owner's frame, not yet
        /// scaled or offset.
        /// </summary>
        void GetExportPosition(out double x, out double y, out double angle)
        {
            x = _x;
            y = _y;
            angle = _angle;
            // Untranslated ports, and ports without an owner, export the stored values as they
            // are.
            if (_translated && Owner != null) {
                float ox, oy;
                Owner.ConvCoord((float)_x, (float)-_y, out ox, out oy, false);
                // ConvCoord already mirrors a flipped owner, whose scale is negative too: the
                // callers multiply by that signed scale, so the sign is taken out here (the
                // readers, LoadConnectionPoints and MatchPort, scale by its size).
                x = ox * Math.Sign(Owner.ScaleX);
                y = -oy * Math.Sign(Owner.ScaleY);
                angle = Owner.ConvertAngle(_angle, Owner, false);
                // polyreactorのaddpolymerportで、ポートアタッチしない状態だとinletのnozzleの位置がずれるので、
                // それの対策。
                if (Owner is Reducer && _x == 0 && _y == 0 && ((Reducer)Owner).Flipped) {
                    angle = Owner.ConvertAngle(180.0, Owner, false);
                }
            }
        }
        /// <summary>
        /// The version="pid" form read back by PIDBlock.LoadConnectionPoints: absolute device
        /// position, as SaveISO writes it but without the ISO Y flip.
        /// </summary>
        public void GenXml(XmlDocument doc, XmlNode root, double bx, double by, double scalex, double scaley)
        {
            double x, y, angle;
            GetExportPosition(out x, out y, out angle);
            XmlElement node = AddElement(doc, "Node", root);
            // e.g. bx 100, x 20 and scalex 2 write 140, which LoadXml reads back as 20.
            AddAttribute(doc, node, "x", (bx + (x * scalex)).ToString(System.Globalization.CultureInfo.InvariantCulture));
            AddAttribute(doc, node, "y", (by + (y * scaley)).ToString(System.Globalization.CultureInfo.InvariantCulture));
            AddAttribute(doc, node, "angle", angle.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        public void SaveISO(XmlDocument doc, XmlNode root, PID pid, double bx, double by, double scalex, double scaley)
        {
            double x, y, angle;
            GetExportPosition(out x, out y, out angle);
            XmlElement node = AddElement(doc, "Node", root);
            XmlElement loc = AddElement(doc, "Location", node);
            // viewerでzoomされている時を考慮
            double rx = bx + (x * scalex);
            double ry = by + (y * scaley);
            // When a PID is given, the absolute position also goes through its ConvCoordX and
            // ConvCoordY.
            rx = (pid == null) ? rx : pid.ConvCoordX(rx);
            ry = (pid == null) ? ry : pid.ConvCoordY(ry);
            AddAttribute(doc, loc, "X", rx.ToString(new System.Globalization.NumberFormatInfo()));
            AddAttribute(doc, loc, "Y", ry.ToString(new System.Globalization.NumberFormatInfo()));
            AddAttribute(doc, loc, "Z", "0");
            // Axis is always written as 0,0,1; the Reference vector below comes from the export
            // angle.
            XmlElement axis = AddElement(doc, "Axis", node);
            AddAttribute(doc, axis, "X", "0");
            AddAttribute(doc, axis, "Y", "0");
            AddAttribute(doc, axis, "Z", "1");
            XmlElement refrect = AddElement(doc, "Reference", node);
            string rect_x = "0";
            string rect_y = "0";
            // Angles within 0.00001 of 0, 180, 90 or -90 give (1,0), (-1,0), (0,-1) and (0,1). Any
            // other angle leaves the reference as 0,0,0.
            if (Math.Abs(angle) < 0.00001) {
                rect_x = "1";
            } else if (Math.Abs(angle-180.0) < 0.00001) {
                rect_x = "-1";
            } else if (Math.Abs(angle-90.0) < 0.00001) {
                rect_y = "-1";
            } else if (Math.Abs(angle+90.0) < 0.00001) {
                rect_y = "1";
            }
            AddAttribute(doc, refrect, "X", rect_x);
            AddAttribute(doc, refrect, "Y", rect_y);
            AddAttribute(doc, refrect, "Z", "0");
        }
        public void ApplyTransform(Vector v)
        {
            double x, y;
            Owner.ConvRelativeLocation(_x, _y, out x, out y);
            // Uses the orientation-adjusted attribute and the owner-relative location truncated to
            // int, the same values GetAttrib and GetLocation give.
            char dir = IOPort.ConvAttrib(Owner.Modifier, Attrib);
            // orientationによってはPID座標系が逆になる
            v.m_cPortAttrib = dir;
            v.m_nX = (int)x;
            v.m_nY = (int)y;
        }
    }
}
