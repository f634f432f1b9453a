/*
 * Represents one drawing block of a piping diagram. On top of the base Block it keeps its own
 * position, scale, angle and optional icon, and keeps them in step with the base block's world
 * point (m_bx[0], m_by[0]), its orientation code m_modifier and its ports. A block is built from
 * its own XML (LoadXml), from an ABE element plus added ports (LoadABEXml, AddABEPort), or from an
 * existing flowsheet block (ConvertFromPFD). It is written back through GenXml, SaveISOCommon and
 * GenXaml2. Stream connections are held twice, as names in _inlets/_outlets and as PIDStream
 * objects; ResolveConnections rebuilds the objects from the names, while SetConnection, Reconnect
 * and AddABEPort update both together. Moves, rotations and flips recompute the icon box and the
 * world box, then move or relocate the attached stream ends.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Globalization;
using System.Windows;
using System.Reflection;

namespace pfslib
{
    /// <summary>
    /// Two icon paths exist: an Icon held in _icon, placed in device coordinates, and the base
    /// block's m_icon; most methods check _icon first and fall back to m_icon. The first entry of
    /// _connectionpoints is kept apart: LoadConnectionPoints does not add it to m_ports, and port
    /// matching and nearest-port searches start at index 1.
    /// </summary>
    public class PIDBlock : Block
    {
        protected PIDCommon _common;
        protected PID _parent;
        protected int _oid;
        protected string _type;
        /// <summary>
        /// Position in device coordinates (the output side of Env.WcToDvc) and rotation in degrees;
        /// the world-coordinate counterpart is m_bx[0], m_by[0].
        /// </summary>
        protected double _x, _y, _angle;
        /// <summary>
        /// Scale factors; a negative value marks a flip, which SetModifier turns into an
        /// orientation code.
        /// </summary>
        protected double _scalex = 1.0, _scaley = 1.0;
        protected Icon _icon;
        protected List<Label> _labels;
        /// <summary>
        /// Stream names as stored in XML; ResolveConnections turns them into _inletstreams and
        /// _outletstreams.
        /// </summary>
        public List<string> _inlets;
        public List<string> _outlets;
        List<PIDStream> _inletstreams;
        List<PIDStream> _outletstreams;
        public Association _association;
        /// <summary>
        /// Port offsets relative to the block; entry 0 is skipped by MatchPort and
        /// ConnectToNearestPort.
        /// </summary>
        public List<PIDPort> _connectionpoints;
        /// <summary>
        /// Catalog icon name; while empty, the icon is placed with angle 0 and GenXml writes it
        /// inline instead of as a reference.
        /// </summary>
        protected string _iconref = "";
        /// <summary>
        /// Icon box in unscaled icon units after orientation, set by GetIconSize; every use
        /// multiplies it by _scalex/_scaley.
        /// </summary>
        private double _minx, _maxx, _miny, _maxy;
        /// <summary>
        /// The same box in world coordinates, set by UpdatePosition; UpdateRegion and GetSize treat
        /// an _xl of 0 as not yet computed.
        /// </summary>
        private double _xl, _xr, _yt, _yb;

        public PIDBlock(PID parent) : base(false, null, false)
        {
            _common = new PIDCommon();
            _parent = parent;
            _labels = new List<Label>();
            _inlets = new List<string>();
            _outlets = new List<string>();
            _inletstreams = new List<PIDStream>();
            _outletstreams = new List<PIDStream>();
            _connectionpoints = new List<PIDPort>();
            // The base parent is the flowsheet, which MapToMesh and ApplyModification pass to
            // UpdateRegion and UpdatePosition.
            m_parent = parent.Flowsheet;
        }

        public Icon Icon
        {
            get { return _icon; }
        }

        public PIDCommon Common
        {
            get { return _common; }
        }

        public List<PIDStream> InletStreams
        {
            get { return _inletstreams; }
        }

        public List<PIDStream> OutletStreams
        {
            get { return _outletstreams; }
        }

        public override float ScaleX
        {
            get { return (float)_scalex; }
            set { _scalex = (double)value; }
        }

        public override float ScaleY
        {
            get { return (float)_scaley; }
            set { _scaley = (double)value; }
        }

        public override string GetID()
        {
            return _common.ID;
        }

        public bool MatchID(string id)
        {
            // A positive OID, as LoadABEXml sets it, is matched as decimal text before the common
            // identifiers, e.g. OID 57 matches "57".
            if (_oid > 0 && _oid.ToString() == id) return true;
            return _common.MatchID(id);
        }

        public void ImportIcon(XmlNode node, string iconname)
        {
            _iconref = iconname;
            // The icon starts at the origin and must be positioned later; because iconname becomes
            // the reference, later placements apply the angle.
            _icon = new Icon(node, 0.0, 0.0);
        }

        public override void GetPosition(out double x, out double y)
        {
            x = _x;
            y = _y;
        }

        /// <summary>
        /// With an own icon only the icon moves and the method returns, leaving the world box
        /// untouched; with only a base icon, the world box, base point and region are recomputed
        /// instead.
        /// </summary>
        public override void SetPosition(double x, double y)
        {
            _x = x;
            _y = y;
            if (_icon != null)
            {
                // Only a catalog icon is rotated; an inline icon is always placed at angle 0.
                _icon.SetPosition(_x, _y, _iconref == "" ? 0.0 : _angle);
                return;
            }
            if (m_icon != null)
            {
                UpdatePosition(_parent.Flowsheet);
                GetRegion(_parent.Flowsheet.Env);
            }
        }

        public void GetScale(out double scalex, out double scaley, out double angle)
        {
            scalex = _scalex;
            scaley = _scaley;
            angle = _angle;
        }

        /// <summary>
        /// Only the own icon is repositioned; the world box and base icon keep their old values
        /// until UpdatePosition runs.
        /// </summary>
        public void SetScale(double scalex, double scaley, double angle)
        {
            _scalex = scalex;
            _scaley = scaley;
            _angle = angle;
            if (_icon != null)
                _icon.SetPosition(_x, _y, _iconref == "" ? 0.0 : _angle);
        }

        /// <summary>
        /// The orientation code is set first and GetAngle then derives the angle and scale signs
        /// from it, starting from unit scales, so any earlier scale magnitude is discarded.
        /// </summary>
        public void SetupAngle(int modifier)
        {
            m_modifier = modifier;
            _scalex = 1.0;
            _scaley = 1.0;
            _angle = GetAngle(ref _scalex, ref _scaley);
            if (_icon != null)
                _icon.SetPosition(_x, _y, _iconref == "" ? 0.0 : _angle);
        }

        public void AddConnectionPoint(PIDPort pidport)
        {
            _connectionpoints.Add(pidport);
            // The port is placed at its own X, Y with a blank attribute and is also registered
            // with the base block's ports.
            pidport.SetLocation((float)pidport.X, (float)pidport.Y, ' ');
            m_ports.Add(pidport);
        }

        /// <summary>
        /// Takes the icon field from the own icon, or else from the base icon, and runs both
        /// corners through ConvCoord in reverse so the box follows the orientation. It keeps the
        /// min and max on each axis: corners mapped to (8,-3) and (-2,4) give x from -2 to 8 and y
        /// from -3 to 4. The result is also stored as the base block's icon size.
        /// </summary>
        public override void GetIconSize()
        {
            double xl, yt, xr, yb;
            float ex, ey, ax, ay;
            if (_icon != null)
            {
                _icon.GetField(out xl, out yt, out xr, out yb);
            }
            else
            {
                // With neither icon, the cached box keeps its previous values.
                if (m_icon == null) return;
                float fxl, fxr, fyt, fyb;
                m_icon.getField(out fxl, out fyt, out fxr, out fyb);
                xl = fxl;
                yb = fxr;
                yt = fyb;
                xr = fyt;
            }
            ConvCoord((float)xl, (float)yt, out ex, out ey, true);
            ConvCoord((float)xr, (float)yb, out ax, out ay, true);
            _minx = (ex < ax) ? (double)ex : (double)ax;
            _miny = (ey < ay) ? (double)ey : (double)ay;
            _maxx = (ex > ax) ? (double)ex : (double)ax;
            _maxy = (ey > ay) ? (double)ey : (double)ay;
            SetIconSize(_minx, _maxx, _miny, _maxy);
        }

        /// <summary>
        /// Scaled icon-unit box around the block position; yt is taken from _miny and yb from
        /// _maxy.
        /// </summary>
        public override void GetIconField(out float xl, out float xr, out float yt, out float yb)
        {
            xl = (float)(_minx * _scalex);
            xr = (float)(_maxx * _scalex);
            yt = (float)(_miny * _scaley);
            yb = (float)(_maxy * _scaley);
        }

        /// <summary>
        /// Only blocks with an own icon are mapped into the routing mesh; UpdateRegion runs first
        /// and fills the world box if it is still unset.
        /// </summary>
        internal override void MapToMesh(Pfsenv env, Mesh mesh)
        {
            if (_icon == null) return;
            UpdateRegion(m_parent);
            mesh.MapBlock(_xl, _yt, _xr, _yb);
        }

        /// <summary>
        /// Offsets the scaled icon box by the device position and converts each corner to world
        /// coordinates; the position itself becomes the base world point. Example: _x 100, _minx
        /// -10 and _scalex 2 give a left device edge of 80 before conversion.
        /// </summary>
        private void UpdatePosition(Flowsheet flowsheet)
        {
            double xl, yl, xr, yr, x, y;
            xl = _minx * _scalex;
            xr = _maxx * _scalex;
            yl = _miny * _scaley;
            yr = _maxy * _scaley;
            flowsheet.Env.DvcToWc(_x + xl, _y + yl, out _xl, out _yt);
            flowsheet.Env.DvcToWc(_x + xr, _y + yr, out _xr, out _yb);
            flowsheet.Env.DvcToWc(_x, _y, out x, out y);
            m_bx[0] = (float)x;
            m_by[0] = (float)y;
            // The base block's field, which rerouting reads (Block.GetField2), is the same box in
            // world units about the origin; GetIconSize left it in icon units.
            SetIconSize(Math.Min(_xl, _xr) - x, Math.Max(_xl, _xr) - x, Math.Min(_yt, _yb) - y, Math.Max(_yt, _yb) - y);
        }

        /// <summary>
        /// Sets the base region in whole device units from the scaled box, using the smaller end on
        /// each axis as origin so negative scales still give a rectangle. Edges 80 and 120 give X
        /// 80 and Width 41.
        /// </summary>
        public override void UpdateRegion(Flowsheet flowsheet)
        {
            double xl, yl, xr, yr;
            int sxl, syl, sxr, syr;
            xl = _minx * _scalex;
            xr = _maxx * _scalex;
            yl = _miny * _scaley;
            yr = _maxy * _scaley;
            sxl = (int)(_x + xl);
            sxr = (int)(_x + xr);
            syl = (int)(_y + yl);
            syr = (int)(_y + yr);
            m_region.X = (sxl < sxr) ? sxl : sxr;
            m_region.Y = (syl < syr) ? syl : syr;
            m_region.Width = Math.Abs(sxr - sxl + 1);
            m_region.Height = Math.Abs(syr - syl + 1);
            // The world box is computed here only when _xl is still zero.
            if (_xl == 0.0) UpdatePosition(flowsheet);
        }

        /// <summary>
        /// Works in the opposite direction to UpdatePosition: the base world point is brought back
        /// to device coordinates and the own icon is moved. The scale is recovered as the world
        /// box's device size over the unscaled icon box, e.g. a device width of 40 over an icon
        /// width of 20 gives 2. Labels always follow; ports follow only when there is no base icon.
        /// </summary>
        public virtual void UpdateCoordinate(Flowsheet flowsheet)
        {
            double x, y;
            flowsheet.Env.WcToDvc((double)m_bx[0], (double)m_by[0], out x, out y);
            _x = x;
            _y = y;
            if (_icon != null)
            {
                _icon.SetPosition(_x, _y, _iconref == "" ? 0.0 : _angle);
                double x1, x2, y1, y2;
                flowsheet.Env.WcToDvc(_xl, _yt, out x1, out y1);
                flowsheet.Env.WcToDvc(_xr, _yb, out x2, out y2);
                _scalex = (x2 - x1) / (_maxx - _minx);
                _scaley = (y2 - y1) / (_maxy - _miny);
            }
            foreach (Label label in _labels)
                label.UpdateCoordinate(flowsheet);
            if (m_icon == null)
            {
                foreach (PIDPort port in m_ports)
                    ((PIDPort)port).UpdateCoordinate(flowsheet, _x, _y);
            }
        }

        /// <summary>
        /// Always reports the world box and returns true, whatever withoutlabel is, so labels never
        /// widen it.
        /// </summary>
        internal override bool GetField(Pfsenv env, ref float xl, ref float yt, ref float xr, ref float yb,
            bool withoutlabel = false)
        {
            xl = (float)_xl;
            xr = (float)_xr;
            yt = (float)_yt;
            yb = (float)_yb;
            return true;
        }

        /// <summary>
        /// Counts connection points that carry a line. Orientation 1 counts those at exactly 0 or
        /// 180 degrees, 2 those at 90 or -90, and any other value counts all of them, so a point at
        /// 45 degrees counts only in the last case.
        /// </summary>
        public override int ConnectionCount(int orientation)
        {
            int count = 0;
            foreach (PIDPort cp in _connectionpoints)
                if (cp.Line != null)
                {
                    if (orientation == 1)
                    {
                        if (cp.Angle == 0.0 || cp.Angle == 180.0)
                            ++count;
                    }
                    else if (orientation == 2)
                    {
                        if (cp.Angle == 90.0 || cp.Angle == -90.0)
                            ++count;
                    }
                    else ++count;
                }
            return count;
        }

        /// <summary>
        /// Reads children in any order and ignores unknown ones. ConnectionPoints is only
        /// remembered during the loop and loaded afterwards, so points are converted with the final
        /// position, scale and modifier whatever the child order.
        /// </summary>
        public virtual void LoadXml(XmlNode root, ShapeCatalog catalog)
        {
            _type = root.Name;
            _common.LoadXml(root);
            XmlNode cpnodes = null;
            foreach (XmlNode node in root.ChildNodes)
            {
                switch (node.Name)
                {
                    default:
                        break;

                    case "Position":
                        _x = double.Parse(node.Attributes["x"].Value, CultureInfo.InvariantCulture.NumberFormat);
                        _y = double.Parse(node.Attributes["y"].Value, CultureInfo.InvariantCulture.NumberFormat);
                        // The angle is optional; without it the angle keeps its earlier value.
                        if (node.Attributes["angle"] == null) break;
                        _angle = double.Parse(node.Attributes["angle"].Value, CultureInfo.InvariantCulture.NumberFormat);
                        break;

                    case "Scale":
                        _scalex = double.Parse(node.Attributes["x"].Value, CultureInfo.InvariantCulture.NumberFormat);
                        _scaley = double.Parse(node.Attributes["y"].Value, CultureInfo.InvariantCulture.NumberFormat);
                        break;

                    case "Icon":
                        // An inline icon is placed at whatever position has been read so far; the
                        // final SetPosition below moves it in case Position comes later.
                        _icon = new Icon(node, _x, _y);
                        break;

                    case "IconRef":
                        _iconref = node.Attributes["name"].Value;
                        _icon = new Icon(catalog.SearchIcon(_iconref), 0.0, 0.0);
                        break;

                    case "Inlet":
                        _inlets.Add(node.Attributes["name"].Value);
                        break;

                    case "Outlet":
                        _outlets.Add(node.Attributes["name"].Value);
                        break;

                    case "Label":
                        Label label = new Label();
                        label.LoadXml(node);
                        _labels.Add(label);
                        break;

                    case "Association":
                        Association association = new Association();
                        association.LoadXml(node);
                        // A later Association child replaces an earlier one.
                        _association = association;
                        break;

                    case "ConnectionPoints":
                        cpnodes = node;
                        break;
                }
            }
            // The orientation code is set before the connection points are converted.
            if (_angle != 0.0 || _scalex < 0.0 || _scaley < 0.0)
                SetModifier();
            if (cpnodes != null)
                LoadConnectionPoints(cpnodes, false);
            if (_icon != null)
            {
                _icon.SetPosition(_x, _y, _iconref == "" ? 0.0 : _angle);
                // The icon box is computed only for an own icon; a block without one keeps an
                // empty box until GetIconSize runs elsewhere.
                GetIconSize();
            }
        }

        /// <summary>
        /// Builds the block from an ABE element: identity from Represents, model and icon names
        /// from Symbol, world point and orientation from Transform. The icon is then taken from the
        /// sheet's library.
        /// </summary>
        internal void LoadABEXml(XmlNode root, Flowsheet sheet)
        {
            // Equipment and control elements both become equipment, the kind GenXml writes.
            _type = "Equipment";
            foreach (XmlNode child in root.ChildNodes)
                switch (child.Name)
                {
                    default:
                        break;

                    case "Represents":
                        // A missing ID attribute leaves both ID and Tag empty.
                        _oid = int.Parse(child.Attributes["OID"].Value);
                        if (child.Attributes["ID"] != null)
                            m_ID = child.Attributes["ID"].Value;
                        else m_ID = "";
                        _common.ID = _common.Tag = m_ID;
                        break;

                    case "Symbol":
                        // Text before the last backslash becomes the model name with backslashes
                        // turned into colons; the rest becomes the icon name with a trailing .sym
                        // removed, e.g. A\B\pump.sym gives model A:B and icon pump. A path without
                        // a backslash makes pos -1, and Substring then throws.
                        string path = child.Attributes["path"].Value;
                        int pos = path.LastIndexOf('\\');
                        m_ModelName = path.Substring(0, pos);
                        m_ModelName = m_ModelName.Replace('\\', ':');
                        m_IconName = path.Substring(pos + 1);
                        if (!m_IconName.EndsWith(".sym")) break;
                        m_IconName = m_IconName.Substring(0, m_IconName.Length - 4);
                        break;

                    case "Transform":
                        // The world point is each attribute times 25.4; Scale is stored as read.
                        m_bx[0] = float.Parse(child.Attributes["X"].Value, CultureInfo.InvariantCulture.NumberFormat) * 25.4f;
                        m_by[0] = float.Parse(child.Attributes["Y"].Value, CultureInfo.InvariantCulture.NumberFormat) * 25.4f;
                        m_scale = float.Parse(child.Attributes["Scale"].Value, CultureInfo.InvariantCulture.NumberFormat);
                        double angle = float.Parse(child.Attributes["Angle"].Value, CultureInfo.InvariantCulture.NumberFormat);
                        if (angle == 0) break;
                        // The angle is in radians and is truncated to whole degrees, e.g. 1.5708
                        // gives 90 and modifier 3. A result other than 90, 180, -180 or -90 leaves
                        // m_modifier unchanged, and an angle of exactly 0 breaks out before this.
                        int iangle = (int)(180.0 * angle / Math.PI);
                        switch (iangle)
                        {
                            default:
                                break;
                            case 90:
                                m_modifier = 3;
                                break;
                            case 180:
                            case -180:
                                m_modifier = 5;
                                break;
                            case -90:
                                m_modifier = 4;
                                break;
                        }
                        break;

                    case "Equipment":
                        break;
                }
            // The icon is set only after every child has supplied the names, point and modifier.
            SetIcon(sheet.IconLib);
        }

        /// <summary>
        /// Only equipment registers the stream, which must then be a PipingSegment: side 1 makes
        /// this block the source and the stream an outlet, and any other side makes it the sink and
        /// an inlet. Every block gets a port offset from its base world point, e.g. (130, 50)
        /// against a point at (100, 50) gives (30, 0).
        /// </summary>
        public PIDPort AddABEPort(int side, PIDStream stream, string portname, float x, float y, char attrib)
        {
            if (this is Equipment)
            {
                PipingSegment segment = (PipingSegment)stream;
                string name = segment.Name;
                if (side == 1)
                {
                    segment.Source = this;
                    _outletstreams.Add(stream);
                    _outlets.Add(name);
                }
                else
                {
                    segment.Sink = this;
                    _inletstreams.Add(stream);
                    _inlets.Add(name);
                }
            }
            PIDPort port = new PIDPort(this);
            port.SetWPosition(x - m_bx[0], y - m_by[0], 0.0);
            port.Attrib = attrib;
            _connectionpoints.Add(port);
            m_ports.Add(port);
            return port;
        }

        /// <summary>
        /// Maps the angle to an orientation code (180 to 5, 90 to 4, -90 to 3; any other angle
        /// leaves it as is), then combines flips. A negative X scale turns 4 into 7, 3 into 6 and
        /// any other code into 1; a negative Y scale turns 4 into 6, 3 into 7 and any other code
        /// into 2. At angle 0 with both scales negative the code goes to 1 and then to 2.
        /// </summary>
        private void SetModifier()
        {
            if (_angle == 180.0) m_modifier = 5;
            else if (_angle == 90.0) m_modifier = 4;
            else if (_angle == -90.0) m_modifier = 3;
            if (_scalex < 0.0)
            {
                if (m_modifier == 4) m_modifier = 7;
                else if (m_modifier == 3) m_modifier = 6;
                else m_modifier = 1;
            }
            if (_scaley < 0.0)
            {
                if (m_modifier == 4) m_modifier = 6;
                else if (m_modifier == 3) m_modifier = 7;
                else m_modifier = 2;
            }
        }

        /// <summary>
        /// The first point, and every point when notranslation is set, is read by PIDPort.LoadXml
        /// using the block's position and scale. The other points are read as absolute x, y and
        /// angle and made relative: the position is subtracted, the result is divided by the
        /// unsigned scale, and it goes through ConvCoord in reverse with y negated before and
        /// after. Example: x 120 with _x 100 and _scalex -2 gives 10 before ConvCoord.
        /// </summary>
        protected void LoadConnectionPoints(XmlNode root, bool notranslation)
        {
            int count = 0;
            foreach (XmlNode cp in root.ChildNodes)
            {
                PIDPort cplist = new PIDPort(this);
                if (notranslation || count == 0)
                    cplist.LoadXml(cp, _x, _y, _scalex, _scaley);
                else
                {
                    double x = double.Parse(cp.Attributes["x"].Value, CultureInfo.InvariantCulture.NumberFormat);
                    double y = double.Parse(cp.Attributes["y"].Value, CultureInfo.InvariantCulture.NumberFormat);
                    double angle = double.Parse(cp.Attributes["angle"].Value, CultureInfo.InvariantCulture.NumberFormat);
                    x = (x - _x) / Math.Abs(_scalex);
                    y = (y - _y) / Math.Abs(_scaley);
                    float xx, yy;
                    ConvCoord((float)x, (float)-y, out xx, out yy, true);
                    yy = -yy;
                    angle = ConvertAngle(angle, this, true);
                    cplist.SetPosition(xx, yy, angle, true);
                }
                // The first point goes only into _connectionpoints; the others also reach m_ports
                // through AddConnectionPoint.
                if (count == 0)
                    _connectionpoints.Add(cplist);
                else AddConnectionPoint(cplist);
                ++count;
            }
        }

        /// <summary>
        /// Turns one of the four axis angles into a unit vector (0 to (1,0), 180 to (-1,0), 90 to
        /// (0,-1), -90 to (0,1)) and passes it through the block's ConvCoord. The axis angle is
        /// then read back from the sign of the result, x before y. If ConvCoord turned (1,0) into
        /// (0,-1), an angle of 0 would come back as 90.
        /// </summary>
        public double ConvertAngle(double angle, Block block, bool reverse)
        {
            float ax, ay;
            ax = 0.0f;
            ay = 0.0f;
            if (angle == 0.0) ax = 1.0f;
            else if (angle == 180.0) ax = -1.0f;
            else if (angle == 90.0) ay = -1.0f;
            else if (angle == -90.0) ay = 1.0f;
            block.ConvCoord(ax, ay, out ax, out ay, reverse);
            if (ax < 0.0) angle = 180.0;
            else if (ax > 0.0) angle = 0.0;
            else if (ay < 0.0) angle = 90;
            else if (ay > 0.0) angle = -90;
            return angle;
        }

        /// <summary>
        /// ID and Tag both take the block's ID, and the component class is filled from the model
        /// name only when it is empty. With an icon, the shape is added to the catalog and looked
        /// up by name. The scale is the block's field size in whole device units over the icon's
        /// dimensions, e.g. 80 units over an icon 40 wide gives 2; GetAngle then sets the angle and
        /// can change the scale signs through its ref parameters.
        /// </summary>
        public virtual void ConvertFromPFD(Block block, string type, ShapeCatalog catalog, Pfsenv env)
        {
            _type = type;
            _common.ID = block.GetID();
            _common.Tag = block.GetID();
            if (String.IsNullOrEmpty(_common.ComponentClass))
                _common.ComponentClass = block.m_ModelName;
            env.WcToDvc(block.m_bx[0], block.m_by[0], out _x, out _y);
            if (block.Icon != null)
            {
                catalog.AddShapeFromPFD(type, block.Icon, _parent.Flowsheet.IconLib);
                _iconref = block.Icon.Name;
                _icon = new Icon(catalog.SearchIcon(_iconref), 0.0, 0.0);
                float xl, yt, xr, yb;
                block.ObtainField2(out xl, out yt, out xr, out yb);
                int ix1, iy1;
                env.WcToDvcDelta(Math.Abs(xr - xl), out ix1);
                env.WcToDvcDelta(Math.Abs(yb - yt), out iy1);
                double w, h;
                _icon.GetDimension(out w, out h);
                _scalex = ix1 / w;
                _scaley = iy1 / h;
                _angle = block.GetAngle(ref _scalex, ref _scaley);
                _icon.SetPosition(_x, _y, _iconref == "" ? 0.0 : _angle);
            }
        }

        /// <summary>
        /// Position always carries the angle, although LoadXml treats it as optional. A catalog
        /// icon is written as IconRef, and only when there is none is an inline icon definition
        /// written.
        /// </summary>
        public virtual void GenXml(XmlDocument doc, XmlNode rootNode)
        {
            _common.GenXml(doc, rootNode);
            XmlElement element = doc.CreateElement("Position");
            AddAttribute(doc, element, "x", _x.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, element, "y", _y.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, element, "angle", _angle.ToString(CultureInfo.InvariantCulture.NumberFormat));
            rootNode.AppendChild(element);
            XmlElement element1 = doc.CreateElement("Scale");
            AddAttribute(doc, element1, "x", _scalex.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, element1, "y", _scaley.ToString(CultureInfo.InvariantCulture.NumberFormat));
            rootNode.AppendChild(element1);
            if (_iconref != "")
            {
                XmlElement element2 = doc.CreateElement("IconRef");
                AddAttribute(doc, element2, "name", _iconref);
                rootNode.AppendChild(element2);
            }
            else if (_icon != null)
            {
                XmlElement element3 = doc.CreateElement("Icon");
                element3.InnerXml = _icon.IconDefinition;
                rootNode.AppendChild(element3);
            }
            foreach (Label label in _labels)
            {
                XmlElement element4 = AddElement(doc, "Label", rootNode);
                label.GenXml(doc, element4);
            }
            // Stream ends, connection points and association, as LoadXml reads them; equipment
            // points are rebuilt from its nozzles (SetupPorts), as in SaveISOCommon.
            foreach (string name in _inlets)
                AddAttribute(doc, AddElement(doc, "Inlet", rootNode), "name", name);
            foreach (string name in _outlets)
                AddAttribute(doc, AddElement(doc, "Outlet", rootNode), "name", name);
            if (_type != "Equipment" && _connectionpoints.Count > 0)
            {
                XmlElement cpnodes = AddElement(doc, "ConnectionPoints", rootNode);
                foreach (PIDPort cp in _connectionpoints)
                    cp.GenXml(doc, cpnodes, _x, _y, _scalex, _scaley);
            }
            if (_association != null)
                _association.GenXml(doc, rootNode);
        }

        /// <summary>
        /// Rebuilds the stream objects from the stored names. A name that does not match a stream
        /// is skipped but kept in _inlets or _outlets. An inlet ends here, so this block becomes
        /// its sink and its GetLine(1) end 1 is matched to a port; an outlet starts here and uses
        /// GetLine(0) end 0. A stream without center lines is linked but gets no port.
        /// </summary>
        public void ResolveConnections(PID pid)
        {
            _inletstreams.Clear();
            foreach (string id in _inlets)
            {
                PIDStream stream = (PIDStream)pid.SearchBlock(id, Pfsobj.STREAM);
                if (stream != null)
                {
                    stream.Sink = this;
                    if (stream.CenterLines.Count > 0)
                        MatchPort(stream.GetLine(1), 1);
                    _inletstreams.Add(stream);
                }
            }
            _outletstreams.Clear();
            foreach (string id in _outlets)
            {
                PIDStream stream = (PIDStream)pid.SearchBlock(id, Pfsobj.STREAM);
                if (stream != null)
                {
                    stream.Source = this;
                    if (stream.CenterLines.Count > 0)
                        MatchPort(stream.GetLine(0), 0);
                    _outletstreams.Add(stream);
                }
            }
        }

        /// <summary>
        /// Looks for a port after index 0 whose device position, the block position plus offset
        /// times unsigned scale, is under 2 units from the line end on both axes. A port at offset
        /// (10, 0) with _x 100 and scale 2 sits at 120 and matches an end at 121.5 but not at 122.
        /// The first match wins; with none, AddPort creates a port there that takes its angle from
        /// the line.
        /// </summary>
        private void MatchPort(CenterLine line, int end)
        {
            double x, y;
            line.GetEnd(end, out x, out y);
            for (int i = 1; i < _connectionpoints.Count; i++)
            {
                double xp, yp;
                _connectionpoints[i].GetPosition(out xp, out yp);
                xp = _x + (xp * Math.Abs(_scalex));
                yp = _y + (yp * Math.Abs(_scaley));
                if (Math.Abs(xp - x) < 2 && Math.Abs(yp - y) < 2)
                {
                    line.SetPort(end, _connectionpoints[i]);
                    return;
                }
            }
            AddPort(x, y, line, end, ' ');
        }

        /// <summary>
        /// Stores the point relative to the block, divided by the signed scale, starting at angle
        /// 0. A blank direction takes the angle from the line's direction at that end; any other
        /// character sets it from the attribute. The port is registered in both lists and attached
        /// to the line.
        /// </summary>
        public virtual PIDPort AddPort(double x, double y, CenterLine line, int end, char direction)
        {
            PIDPort cp = new PIDPort(this);
            double xx = (x - _x) / _scalex;
            double yy = (y - _y) / _scaley;
            cp.SetPosition(xx, yy, 0.0, false);
            if (direction == ' ')
            {
                Point p = line.GetDirection(end);
                cp.SetAngle(p);
            }
            else cp.SetAngleFromAttrib(direction);
            AddConnectionPoint(cp);
            line.SetPort(end, cp);
            return cp;
        }

        /// <summary>
        /// Removes the port from both lists. RestorePort appends it at the end, so a restored port
        /// can change index, and a port that was first loses its index-0 treatment.
        /// </summary>
        public virtual void DeletePort(PIDPort port)
        {
            _connectionpoints.Remove(port);
            m_ports.Remove(port);
        }

        public virtual void RestorePort(PIDPort port)
        {
            _connectionpoints.Add(port);
            m_ports.Add(port);
        }

        /// <summary>
        /// Picks, from this block's unconnected ports after index 0, the one whose device location
        /// is nearest by squared distance to the other block's position, not to the stream. A port
        /// 100000 units or more away never beats the start value, and with no candidate nothing
        /// changes. Otherwise the segment's line is attached to the port, the connection is
        /// recorded, and a point at the port is added to the line before it is refreshed.
        /// </summary>
        public override void ConnectToNearestPort(int endtype, Stream stream, Block block)
        {
            PIDBlock pidblock = (PIDBlock)block;
            double dist, minv = 10000000000.0;
            int ncp = 0;
            for (int j = 1; j < _connectionpoints.Count; ++j)
            {
                if (_connectionpoints[j].Connected) continue;
                int ix, iy;
                _connectionpoints[j].GetLocation(null, out ix, out iy);
                dist = (ix - pidblock._x) * (ix - pidblock._x) + (iy - pidblock._y) * (iy - pidblock._y);
                if (dist < minv)
                {
                    minv = dist;
                    ncp = j;
                }
            }
            if (ncp > 0)
            {
                int ix, iy;
                _connectionpoints[ncp].GetLocation(null, out ix, out iy);
                PipingSegment segment = (PipingSegment)stream;
                CenterLine line = segment.GetLine(endtype);
                line.SetPort(endtype, _connectionpoints[ncp]);
                SetConnection(endtype, segment);
                line.AddPoint(ix, iy, endtype == 0);
                line.Refresh();
            }
        }

        /// <summary>
        /// End 0 means the segment starts here: this block becomes its source, its _fromid is set
        /// and it is listed as an outlet; any other end makes it an inlet with this block as sink.
        /// Nothing checks for duplicates, so a repeated call lists the segment again.
        /// </summary>
        public void SetConnection(int endtype, PipingSegment segment)
        {
            if (endtype == 0)
            {
                segment.Source = this;
                segment._fromid = Common.ID;
                _outletstreams.Add(segment);
                _outlets.Add(segment.Name);
            }
            else
            {
                segment.Sink = this;
                segment._toid = Common.ID;
                _inletstreams.Add(segment);
                _inlets.Add(segment.Name);
            }
        }

        /// <summary>
        /// Side 0 edits the inlet lists and any other side the outlet lists. A null stream skips
        /// the removal or the addition, and removal by name drops only the first matching name.
        /// </summary>
        public void Reconnect(int side, PIDStream oldstream, PIDStream newstream)
        {
            if (side == 0)
            {
                if (oldstream != null)
                {
                    _inletstreams.Remove(oldstream);
                    _inlets.Remove(oldstream.Name);
                }
                if (newstream != null)
                {
                    _inletstreams.Add(newstream);
                    _inlets.Add(newstream.Name);
                }
            }
            else
            {
                if (oldstream != null)
                {
                    _outletstreams.Remove(oldstream);
                    _outlets.Remove(oldstream.Name);
                }
                if (newstream != null)
                {
                    _outletstreams.Add(newstream);
                    _outlets.Add(newstream.Name);
                }
            }
        }

        /// <summary>
        /// Reverses the relative conversion in LoadConnectionPoints. The offset is multiplied by
        /// the unsigned scale, run forward through ConvCoord with y negated, and added to the block
        /// position with y negated back; with scale 2 and an unchanged ConvCoord, offset (10, 0)
        /// gives _x + 20.
        /// </summary>
        public void ConvRelativeLocation(double x, double y, out double xx, out double yy)
        {
            x = x * Math.Abs(_scalex);
            y = y * Math.Abs(_scaley);
            float cx, cy;
            ConvCoord((float)x, (float)-y, out cx, out cy, false);
            xx = _x + cx;
            yy = _y - cy;
        }

        public virtual void GenXaml(Pfsenv env, StreamWriter writer)
        {
        }

        /// <summary>
        /// Writes the own icon in a yy:Icon element at the current scale, or else the base output
        /// when only a base icon exists. Labels are written in either case, and also when there is
        /// no icon.
        /// </summary>
        public override void GenXaml2(Pfsenv env, StreamWriter writer, int nIndependent, bool bSvg, bool bSimplified = false, bool bLabelScale = true)
        {
            if (_icon != null)
            {
                writer.WriteLine("<yy:Icon>");
                writer.WriteLine(_icon.GenXaml(env, _scalex, _scaley));
                writer.WriteLine("</yy:Icon>");
            }
            else if (m_icon != null)
                base.GenXaml2(env, writer, nIndependent, bSvg, bSimplified);
            foreach (Label label in _labels)
                label.GenXaml(env, writer);
        }

        /// <summary>
        /// Device position truncated to whole units.
        /// </summary>
        public override void GetLocation(Pfsenv env, out int ix, out int iy)
        {
            ix = (int)_x;
            iy = (int)_y;
        }

        /// <summary>
        /// Records the move, then snaps the shifted position through SnapToWc, which yields world
        /// coordinates, and converts it back to device coordinates. The world box and icon or
        /// region follow. Each attached stream end moves by the raw dx, dy unless its line ID is
        /// listed in streamlist.
        /// </summary>
        public override void Move(Flowsheet flowsheet, int dx, int dy, List<string> streamlist, bool alone = true)
        {
            flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.Move, this);
            float x, y;
            flowsheet.Env.SnapToWc((int)_x + dx, (int)_y + dy, out x, out y);
            flowsheet.Env.WcToDvc((double)x, (double)y, out _x, out _y);
            UpdatePosition(flowsheet);
            if (_icon != null)
                _icon.SetPosition(_x, _y, _iconref == "" ? 0.0 : _angle);
            else if (m_icon != null)
                GetRegion(flowsheet.Env);
            foreach (PIDStream stream in _inletstreams)
            {
                CenterLine line = stream.GetLine(1);
                if (streamlist == null || !streamlist.Contains(line.GetID()))
                    stream.MoveEnd(false, dx, dy);
            }
            foreach (PIDStream stream in _outletstreams)
            {
                CenterLine line = stream.GetLine(0);
                if (streamlist == null || !streamlist.Contains(line.GetID()))
                    stream.MoveEnd(true, dx, dy);
            }
        }

        public override void Move(Flowsheet flowsheet, double dx, double dy, bool bStandAlone, bool noStreamMove = false)
        {
            // History is recorded only for a stand-alone move, so group moves record once outside.
            // Streams follow unless noStreamMove is set; offsets to stream ends are truncated to
            // int.
            if (bStandAlone) flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.Move, this);
            _x += dx;
            _y += dy;
            UpdatePosition(flowsheet);
            if (_icon != null)
                _icon.SetPosition(_x, _y, _iconref == "" ? 0.0 : _angle);
            else if (m_icon != null)
                GetRegion(flowsheet.Env);
            if (noStreamMove)
                return;
            // Example: dx 2.7 moves the block by 2.7 but its stream ends by 2.
            foreach (PIDStream stream in _inletstreams)
                stream.MoveEnd(false, (int)dx, (int)dy);
            foreach (PIDStream stream in _outletstreams)
                stream.MoveEnd(true, (int)dx, (int)dy);
        }

        /// <summary>
        /// Maps the code to a history entry before the change: 0 rotate right, 1 rotate left, 2
        /// flip X, 3 flip Y, 4 rotate 180, and any other value a plain move. It then applies the
        /// change and reroutes the attached streams.
        /// </summary>
        public override void Modify(Flowsheet flowsheet, int modifycode)
        {
            HistorySubcode subcode = HistorySubcode.Move;
            if (modifycode == 0) subcode = HistorySubcode.RotateRight;
            else if (modifycode == 1) subcode = HistorySubcode.RotateLeft;
            else if (modifycode == 2) subcode = HistorySubcode.FlipX;
            else if (modifycode == 3) subcode = HistorySubcode.FlipY;
            else if (modifycode == 4) subcode = HistorySubcode.Rotate180;
            flowsheet.AddToHistory(HistoryCode.Move, subcode, this);
            ApplyModification(modifycode);
            RelocateConnections();
        }

        protected void ApplyModification(int modifycode)
        {
            // ConvCode is indexed by operation and current code. Its entry is a digit character,
            // and subtracting 48, the code of '0', gives its value, e.g. '6' becomes 6.
            m_modifier = (int)ConvCode[modifycode][m_modifier] - 48;
            // Scales restart unsigned, so GetAngle sets their signs from the new code alone while
            // their magnitudes are kept.
            double scalex = Math.Abs(_scalex);
            double scaley = Math.Abs(_scaley);
            double angle = GetAngle(ref scalex, ref scaley);
            _angle = angle;
            _scalex = scalex;
            _scaley = scaley;
            if (_icon != null)
                _icon.SetPosition(_x, _y, _iconref == "" ? 0.0 : _angle);
            // The icon box is recomputed under the new orientation before the world box is rebuilt
            // from it; swapping these two steps would build the world box from the old extents.
            GetIconSize();
            UpdatePosition(m_parent);
        }

        /// <summary>
        /// Inlet streams are relocated at end 1 and outlet streams at end 0, matching the ends used
        /// in ResolveConnections.
        /// </summary>
        public virtual void RelocateConnections()
        {
            foreach (PIDStream stream in _inletstreams)
                stream.Relocate(1);
            foreach (PIDStream stream in _outletstreams)
                stream.Relocate(0);
        }

        /// <summary>
        /// Writes the common fields, the icon name as ComponentName, and the position in the
        /// parent's ISO coordinates. A Scale element is added only when either factor differs from
        /// 1. Connection points and their count are written for blocks other than equipment, an
        /// inline icon only when there is no catalog reference, then labels and the association.
        /// </summary>
        public void SaveISOCommon(XmlDocument doc, XmlNode root)
        {
            _common.SaveISO(doc, root);
            if (_iconref != null)
                AddAttribute(doc, root, "ComponentName", _iconref);
            AddPositionNode(doc, root, _parent.ConvCoordX(_x), _parent.ConvCoordY(_y), _angle,
                null, null);
            if (_scalex != 1.0 || _scaley != 1.0)
            {
                XmlElement scale = AddElement(doc, "Scale", root, false);
                AddAttribute(doc, scale, "X", _scalex.ToString(CultureInfo.InvariantCulture));
                AddAttribute(doc, scale, "Y", _scaley.ToString(CultureInfo.InvariantCulture));
            }
            if (_type != "Equipment" && _connectionpoints.Count > 0)
            {
                XmlElement cpnodes = AddElement(doc, "ConnectionPoints", root, false);
                AddAttribute(doc, cpnodes, "NumPoints", _connectionpoints.Count.ToString());
                foreach (PIDPort cp in _connectionpoints)
                    cp.SaveISO(doc, cpnodes, _parent, _x, _y, _scalex, _scaley);
            }
            if (_iconref == "" && _icon != null)
            {
                _icon.SaveISO(doc, root, _parent.ConvCoordX(_x), _parent.ConvCoordY(_y));
            }
            foreach (Label label in _labels)
                label.SaveISO(doc, root, _parent);

            if (_association != null)
                _association.SaveISO(doc, root);
        }
        /// <summary>
        /// Widens the given bounds to take in this block and its labels. Once computed, the world
        /// box is used, with top compared against maxy and bottom against miny. Otherwise a base
        /// icon's box is added to the base world point, or else the own icon measures itself;
        /// labels are always added.
        /// </summary>
        public virtual void GetSize(Pfsenv env, ref double minx, ref double miny, ref double maxx, ref double maxy)
        {
            double xmin, ymin, xmax, ymax;
            if (_xl != 0.0)
            {
                if (_xl < minx) minx = _xl;
                if (_xr > maxx) maxx = _xr;
                if (_yt > maxy) maxy = _yt;
                if (_yb < miny) miny = _yb;
            }
            else if (env != null && m_icon != null)
            {
                xmin = m_bx[0] + _minx;
                xmax = m_bx[0] + _maxx;
                ymin = m_by[0] + _miny;
                ymax = m_by[0] + _maxy;
                if (xmin < minx) minx = xmin;
                if (xmax > maxx) maxx = xmax;
                if (ymin < miny) miny = ymin;
                if (ymax > maxy) maxy = ymax;
            }
            else if (_icon != null)
            {
                _icon.GetSize(_x, _y, _scalex, _scaley, ref minx, ref miny, ref maxx, ref maxy);
            }
            foreach (Label label in _labels)
            {
                label.GetSize(env, ref minx, ref miny, ref maxx, ref maxy);
            }
        }


    }
}
