/*
 * Keeps an orthogonal polyline as parallel x and y lists in device units, next to the inherited
 * route m_Route[0], whose Vector objects carry both world and device coordinates. Refresh pushes
 * the lists into the route after Optimize drops collinear midpoints. RouteToPos pulls the route
 * back into the lists after the base class moves, shifts or reroutes it. The two ends attach to
 * PIDPorts, whose direction letters 'l', 'r', 'u' and 'd' are derived and set by GetAttrib and
 * SetEndDirection. The line is loaded from and saved to XML, written as XAML, exported as ISO
 * CenterLine XML and mapped onto a Mesh.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml;
using System.Globalization;
using System.IO;

namespace pfslib
{
    /// <summary>
    /// Stream Center line written in Xaml
    /// </summary>
    public class CenterLine : Stream
    {
        /// <summary>
        /// _parent supplies the Env used for world/device conversion and the Flowsheet stored in
        /// m_parent.
        /// </summary>
        private PID _parent;
        protected PIDStream _owner;
        protected string _id;
        /// <summary>
        /// A space-separated list of "x,y " pairs in invariant culture, with a trailing space. It
        /// is rebuilt by Refresh and RouteToPos and used verbatim as the Polyline Points and the
        /// XML attribute.
        /// </summary>
        private string _points;
        /// <summary>
        /// Index i of _xpos and _ypos is one vertex. Every edit here inserts or removes at the same
        /// index in both lists.
        /// </summary>
        private List<double> _xpos;
        private List<double> _ypos;

        // endpoints
        protected PIDPort _inport;
        /// <summary>
        /// _inport is attached at end 0 (the first point) and _outport at end 1 (the last point).
        /// </summary>
        protected PIDPort _outport;
        // isodrawing
        private string _pfsid;
        /// <summary>
        /// Label box, filled by LoadXml or ConvertFromPFD and written back by GenXml and SaveLabel.
        /// </summary>
        private double _labx;
        private double _laby;
        private double _labw;
        private double _labh;

        public CenterLine(PID parent, PIDStream owner, string id) : base(false, null)
        {
            _parent = parent;
            _owner = owner;
            _id = id;
            _xpos = new List<double>();
            _ypos = new List<double>();
            // The point lists start empty, so methods that index [0], [1] or the last point need
            // points added first.
            m_parent = parent.Flowsheet;
        }

        #region General

        public override string GetID()
        {
            return _id;
        }

        public PIDStream Owner
        {
            get { return _owner; }
            set { _owner = value; }
        }

        public PIDBlock Source
        {
            get { return _inport == null ? null : _inport.Owner; }
        }

        public PIDBlock Sink
        {
            get { return _outport == null ? null : _outport.Owner; }
        }

        public string Points
        {
            get { return _points; }
        }

        public void AddPoint(double x, double y, bool totop = false)
        {
            if (totop)
            {
                // totop prepends, so the new point becomes end 0.
                _xpos.Insert(0, x);
                _ypos.Insert(0, y);
            }
            else
            {
                _xpos.Add(x);
                _ypos.Add(y);
            }
        }

        public void Rename(string id)
        {
            _id = id;
        }

        public void GetEnd(int side, out double x, out double y)
        {
            // side 1 selects the last point and any other value selects the first; an empty list
            // throws.
            int index = 0;
            if (side == 1)
            {
                index = _xpos.Count - 1;
            }
            x = _xpos[index];
            y = _ypos[index];
        }

        public void SetPort(int end, PIDPort port)
        {
            if (port == null)
                return;

            // The link is made in both directions, with the sides crossed: a port at this line's
            // start sees the line on its side 1, and a port at the end sees it on side 0. A null
            // port leaves the current port in place.
            if (end == 0)
            {
                _inport = port;
                port.Connect(1, this);
            }
            else
            {
                _outport = port;
                port.Connect(0, this);
            }
        }

        public PIDPort GetPort(int end)
        {
            return end == 0 ? _inport : _outport;
        }

        public Point GetDirection(int side)
        {
            // A segment counts as horizontal when its y values differ by less than 1e-5, and any
            // other segment is treated as vertical. Side 0 points from the first point toward the
            // second; side 1 points from the last point back toward the one before it. For last
            // points (10,5),(20,5) the result is X = -1. At least two points are needed.
            Point dir = new Point(0, 0);
            if (side == 0)
            {
                if (Math.Abs(_ypos[0] - _ypos[1]) < 1e-5)
                {
                    dir.X = _xpos[1] > _xpos[0] ? 1 : -1;
                }
                else
                {
                    dir.Y = _ypos[1] > _ypos[0] ? 1 : -1;
                }
            }
            else
            {
                int end = _xpos.Count - 1;
                if (Math.Abs(_ypos[end] - _ypos[end - 1]) < 1e-5)
                {
                    dir.X = _xpos[end - 1] > _xpos[end] ? 1 : -1;
                }
                else
                {
                    dir.Y = _ypos[end - 1] > _ypos[end] ? 1 : -1;
                }
            }

            return dir;
        }

        // covert coordinates from dvc to wc, combine it with its connected stream, and mapping on mesh
        public void MapToMesh(Pfsenv env, Mesh mesh)
        {
            // Refresh runs first so the route vectors match the lists before GetRegion uses them.
            Refresh();  // rebuild Points string and Vectors

            int n = _xpos.Count;
            double x0, y0;
            x0 = y0 = 0;
            for (int i = 0; i < n; i++)
            {
                double x, y;
                env.DvcToWc(_xpos[i], _ypos[i], out x, out y);
                // Each consecutive pair is mapped as a horizontal or a vertical line in world
                // units, so diagonal segments are mapped as vertical.
                if (i > 0)  // create only segments, skip points
                {
                    if (Math.Abs(y - y0) < 1e-5)  // horizontal
                    {
                        mesh.MapHLine(y0, x0, x, true);
                    }
                    else
                    {
                        mesh.MapVLine(x0, y0, y, true);
                    }
                }
                x0 = x;
                y0 = y;
            }
            GetRegion(env);
        }
        #endregion General

        #region Xml I/O

        public virtual void LoadXml(XmlNode root)
        {
            //<CenterLine Points="69.300003,116.150002 69.300003,126.150002 502.5,126.150002 502.5,366.25" >
            _points = root.Attributes["Points"].Value;
            // Points are appended without clearing the lists. Trim removes the trailing space that
            // _points carries, and each remaining item must be "x,y".
            foreach (string item in _points.Trim().Split(' '))
            {
                string[] xy = item.Split(',');
                _xpos.Add(double.Parse(xy[0], CultureInfo.InvariantCulture.NumberFormat));
                _ypos.Add(double.Parse(xy[1], CultureInfo.InvariantCulture.NumberFormat));
            }
            // LabelAt is optional; when it is absent the label fields keep their current values.
            foreach (XmlNode child in root.ChildNodes)
            {
                string name1 = child.Name;
                if (name1 == "LabelAt")
                {
                    _labx = double.Parse(child.Attributes["x"].Value, CultureInfo.InvariantCulture.NumberFormat);
                    _laby = double.Parse(child.Attributes["y"].Value, CultureInfo.InvariantCulture.NumberFormat);
                    _labw = double.Parse(child.Attributes["width"].Value, CultureInfo.InvariantCulture.NumberFormat);
                    _labh = double.Parse(child.Attributes["height"].Value, CultureInfo.InvariantCulture.NumberFormat);
                }
            }
        }

        public void GenXml(XmlDocument doc, XmlNode rootNode)
        {
            XmlElement centernode = doc.CreateElement("CenterLine");
            // Writes the cached _points string rather than the lists, so it reflects the last
            // Refresh, RouteToPos or LoadXml.
            AddAttribute(doc, centernode, "Points", _points);
            // The label box, read back by LoadXml (SaveLabel writes it to the ISO form).
            XmlElement label = AddElement(doc, "LabelAt", centernode);
            AddAttribute(doc, label, "x", _labx.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, label, "y", _laby.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, label, "width", _labw.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, label, "height", _labh.ToString(CultureInfo.InvariantCulture.NumberFormat));
            rootNode.AppendChild(centernode);
        }

        #endregion Xml I/O

        #region P&ID

        public void ConvertFromPFD(Stream stream, PID pid)
        {
            _pfsid = stream.GetID();
            stream.GetLabelLocation(pid.Env, out _labx, out _laby, out _labw, out _labh);
            // Only the first route of the source stream is used, and its device coordinates are
            // copied.
            ConvertRoute(stream.m_Route[0]);
        }

        /// <summary>
        /// Split a plf fomat Route into x and y coordinates with "all segment" style.
        /// </summary>
        /// <param name="route"></param>
        public void ConvertRoute(List<Vector> route)
        {
            // Copies the device coordinates (m_nX, m_nY) into the lists. The Vector objects
            // themselves are not added to m_Route.
            _xpos.Clear();
            _ypos.Clear();
            foreach (Vector point in route)
            {
                _xpos.Add(point.m_nX);
                _ypos.Add(point.m_nY);
            }
        }

        public void UpdateCoordinate(Flowsheet flowsheet)
        {
            foreach (Vector point in m_Route[0])
            {
                // Device coordinates are recomputed from world ones with the flowsheet's Env, and
                // then the lists follow the route.
                point.ToDvc(flowsheet.Env);
            }
            RouteToPos();
        }

        /// <summary>
        /// Count connections on a side. 0 : nothing, 1 : one, 2 : more
        /// </summary>
        /// <param name="side"></param>
        /// <returns></returns>
        public override int IsConnected(int side)
        {
            // A terminator component counts as no connection, a piping network branch counts as 2
            // (more than one), and any other port owner counts as 1. Class names are compared
            // case-insensitively through ToLower.
            PIDPort port = (side == 0 ? _inport : _outport);
            if (port == null)
                return 0;
            if (port.Owner is InlineComponent)
            {
                InlineComponent icomp = (InlineComponent)port.Owner;
                if (!String.IsNullOrEmpty(icomp.Common.ComponentClass))
                {
                    if (icomp.Common.ComponentClass.ToLower() == "terminator")
                        return 0;
                    else if (icomp.Common.ComponentClass.ToLower() == "pipingnetworkbranch")
                        return 2;
                }
            }
            return 1;
        }

        public override void Reroute(Flowsheet flowsheet
                                    , int index0
                                    , bool bAlone
                                    , bool bStandAlone = false)
        {
            base.Reroute(flowsheet, index0, bAlone, bStandAlone);
            // The base reroute edits m_Route, so the lists and Points are pulled from the route
            // afterwards.
            RouteToPos();
        }

        // check if the last vector is aligned with the other port and
        // return perpendicular distance which need to move the other port.
        public override bool PortAligned(out double dx, out double dy)
        {
            // Only opposite-facing port pairs (r/l or u/d) are checked, and both ports must be
            // set. A pair is reported misaligned only when the end lies on the side the start port
            // faces and the world offset is between 1e-3 and 0.5. For example, 'r' with v0.m_Y =
            // 2.0 and v1.m_Y = 2.3 gives dy = v1.m_nY - v0.m_nY in device units. Offsets of 0.5 or
            // more report aligned.
            bool bAlined = true;
            dx = dy = 0;
            Vector v0 = m_Route[0][0];
            Vector v1 = m_Route[0][m_Route[0].Count - 1];
            char attrib0 = _inport.GetAttrib();
            char attrib1 = _outport.GetAttrib();
            if ((attrib0 == 'r' && attrib1 == 'l') ||
                (attrib0 == 'l' && attrib1 == 'r'))
            {
                if (((attrib0 == 'r' && v1.m_X > v0.m_X)
                    || (attrib0 == 'l' && v1.m_X < v0.m_X))
                    && Math.Abs(v1.m_Y - v0.m_Y) > 1e-3
                    && Math.Abs(v1.m_Y - v0.m_Y) < 0.5)
                {
                    bAlined = false;
                    dy = v1.m_nY - v0.m_nY;
                }
            }
            else if ((attrib0 == 'u' && attrib1 == 'd') ||
                     (attrib0 == 'd' && attrib1 == 'u'))
            {
                if ((attrib0 == 'd' && v1.m_Y < v0.m_Y) ||
                    (attrib0 == 'u' && v1.m_Y > v0.m_Y))
                {
                    if (Math.Abs(v1.m_X - v0.m_X) > 1e-3 &&
                        Math.Abs(v1.m_X - v0.m_X) < 0.5)
                    {
                        bAlined = false;
                        dx = v1.m_nX - v0.m_nX;
                    }
                }
            }
            return bAlined;
        }

        /// <summary>
        /// Move a component whose connections are less than the other one.
        /// </summary>
        /// <param name="dx"></param>
        /// <param name="dy"></param>
        public override Block AlignBlock(Flowsheet flowsheet, double dx, double dy)
        {
            PIDBlock sourceBlock = this._inport.Owner;
            PIDBlock sinkBlock = this._outport.Owner;
            // dy != 0 means a horizontal pair, so side 1 is counted; otherwise side 2. When the
            // counts tie, the totals from side 0 decide. The block with fewer links moves: the
            // source moves by (dx, dy) and the sink by the negated offset, because PortAligned
            // measures end minus start. A second tie moves the sink. History is recorded before
            // the move.
            int side = (dy != 0) ? 1 : 2;
            int sourceLinkCount = sourceBlock.ConnectionCount(side);
            int sinkLinkCount = sinkBlock.ConnectionCount(side);
            if (sourceLinkCount == sinkLinkCount)
            {
                sourceLinkCount = sourceBlock.ConnectionCount(0);
                sinkLinkCount = sinkBlock.ConnectionCount(0);
            }
            if (sourceLinkCount < sinkLinkCount)
            {
                flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.Align, sourceBlock);
                sourceBlock.Move(flowsheet, dx, dy, false, false);
                return sourceBlock;
            }
            else
            {
                flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.Align, sinkBlock);
                sinkBlock.Move(flowsheet, -dx, -dy, false, false);
                return sinkBlock;
            }
        }

        public void GenXaml(Pfsenv env, StreamWriter writer)
        {
            // Refresh runs first so Points matches the current lists. nIndependent 0 writes no
            // namespace declarations, so the output must sit inside an element that declares yy.
            Refresh();
            GenXaml2(env, writer, 0, false);
        }

        public override void GenXaml2(Pfsenv env, StreamWriter writer, int nIndependent, bool bReadOnly, bool bSimplified=false, bool bLabelScale=true)
        {
            //<yy:CenterLine ID="S0008" >
            //    <Polyline Style="{DynamicResource ControlSignal}" Points="410.95,73.8 428.45,73.8" />
            //</yy:CenterLine>
            if (nIndependent == 2)
            {
                writer.Write("<yy:CenterLine xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\" ");
            }
            else
            {
                writer.Write("<yy:CenterLine ");
            }
            
            writer.WriteLine("ID=\"" + _id + "\" >"); // id will be LineX or similar
            // Draw the invisible line to be used for mousedown events
            writer.WriteLine("<Polyline  Stroke=\"Transparent\" StrokeThickness=\"5\" Points=\"" + Points + "\" />");
            // Signal lines take their look from the ControlSignal resource; other lines use the
            // owner's Color and Width.
            if (_owner is SignalLine) // Special stream: Signal
                writer.WriteLine("<Polyline Style=\"{DynamicResource ControlSignal}\" Points=\"" + Points + "\" />");
            else
                writer.WriteLine("<Polyline Stroke=\"" + _owner.Color + "\" StrokeThickness=\"" + _owner.Width.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" Points=\"" + Points + "\" />");
            writer.WriteLine("</yy:CenterLine>");
        }

        public override void Shift(Flowsheet flowsheet
                                    , int x, int y
                                    , float fx = float.NaN, float fy = float.NaN)	// update route
        {
            base.Shift(flowsheet, x, y, fx, fy);
            // As with Reroute, the route was changed by the base class, so the lists are rebuilt
            // from it.
            RouteToPos();
        }

        /// <summary>
        /// Re-define end point vectors on route (wc <-> dvc).
        /// </summary>
        public void Refresh()
        {
            // Optimize runs first so that dropped midpoints get no vector. The count comparison
            // below depends on the already-reduced list.
            Optimize();
            _points = "";
            // The route vectors are rebuilt only when the route length differs from the number of
            // points. Otherwise they are updated in place by index.
            bool countChanged = m_Route[0].Count != _xpos.Count;
            // When the counts differ, the route is cleared and rebuilt with new Vectors. When they
            // are equal, the existing Vectors are updated in place, so their m_cPortAttrib and the
            // attribute of middle points are left unchanged.
            if (countChanged)
                m_Route[0].Clear();
            for (int i = 0; i < _xpos.Count; i++)
            {
                char attrib;
                char attrib0;
                if (i == 0)	// index0. Attrib of v0 is same as stream.
                {
                    // Both ends get 't'. An unset port attribute (0) is seeded from GetAttrib, and
                    // the port's own value is then used. A single-point line with no port would
                    // index past the list in GetAttrib.
                    attrib = 't';
                    attrib0 = GetAttrib(0);
                    if (_inport != null)
                    {
                        if (_inport.Attrib == 0)
                            _inport.Attrib = attrib0;
                        attrib0 = _inport.GetAttrib();
                    }
                }
                else if (i == _xpos.Count - 1)	// index4. Attrib of v1 is same as stream.
                {
                    attrib = 't';
                    attrib0 = GetAttrib(1);
                    if (_outport != null)
                    {
                        if (_outport.Attrib == 0)
                            _outport.Attrib = attrib0;
                        attrib0 = _outport.GetAttrib();
                    }
                }
                else
                {
                    // A middle point gets 'y' when it shares its x with the previous point, that
                    // is, when it ends a vertical segment; otherwise it gets 'x'. In
                    // (0,0),(0,10),(5,10), point 1 gets 'y'.
                    if (Math.Abs(_xpos[i] - _xpos[i - 1]) < 0.00001)
                    {
                        attrib = 'y';
                    }
                    else
                    {
                        attrib = 'x';
                    }
                    attrib0 = attrib;
                }
                _points += _xpos[i].ToString(CultureInfo.InvariantCulture.NumberFormat) + ","
                    + _ypos[i].ToString(CultureInfo.InvariantCulture.NumberFormat) + " ";
                double x, y;
                // The lists are in device units. They are converted to world for the Vector, and
                // ToDvc then recomputes its device fields from those world values.
                _parent.Env.DvcToWc(_xpos[i], _ypos[i], out x, out y);
                if (countChanged)
                {
                    Vector v = new Vector((float)x, (float)y, attrib);
                    v.m_cPortAttrib = attrib0;
                    v.ToDvc(_parent.Env);
                    m_Route[0].Add(v);
                }
                else
                {
                    Vector v = m_Route[0][i];
                    v.m_X = (float)x;
                    v.m_Y = (float)y;
                    v.ToDvc(_parent.Env);   // fix route vector position in dvc unit after moving node or rotating
                }
            }
        }

        private void Optimize()
        {
            // Removes the middle of three points on one vertical or horizontal line when it lies
            // strictly between its neighbours: (0,0),(0,5),(0,9) loses (0,5). After a removal, --i
            // re-checks the same position against the new neighbour. A reversal such as
            // (0,0),(0,9),(0,5) or an exact duplicate point is kept.
            for (int i = 2; i < _xpos.Count; i++)
            {
                if (Math.Abs(_xpos[i - 2] - _xpos[i - 1]) < 0.00001
                    && Math.Abs(_xpos[i - 1] - _xpos[i]) < 0.00001)
                {
                    if (_ypos[i - 2] < _ypos[i - 1] && _ypos[i - 1] < _ypos[i] || _ypos[i - 2] > _ypos[i - 1] && _ypos[i - 1] > _ypos[i])
                    {
                        _xpos.RemoveAt(i - 1);
                        _ypos.RemoveAt(i - 1);
                        --i;
                    }

                }
                else if (Math.Abs(_ypos[i - 2] - _ypos[i - 1]) < 0.00001
                        && Math.Abs(_ypos[i - 1] - _ypos[i]) < 0.00001)
                {
                    if (_xpos[i - 2] < _xpos[i - 1] && _xpos[i - 1] < _xpos[i] || _xpos[i - 2] > _xpos[i - 1] && _xpos[i - 1] > _xpos[i])
                    {
                        _xpos.RemoveAt(i - 1);
                        _ypos.RemoveAt(i - 1);
                        --i;
                    }

                }
            }
        }

        private void RouteToPos()
        {
            // The lists and Points are rebuilt from the route's device coordinates.
            _points = "";
            _xpos.Clear();
            _ypos.Clear();
            foreach (Vector v in m_Route[0])
            {
                _xpos.Add(v.m_nX);
                _ypos.Add(v.m_nY);
                // Like Refresh, this text uses the invariant culture.
                _points += v.m_nX.ToString(CultureInfo.InvariantCulture.NumberFormat) + "," + v.m_nY.ToString(CultureInfo.InvariantCulture.NumberFormat) + " ";
            }
        }

        private void SaveLabel(XmlDocument doc, XmlNode root)
        {
            // Only the label position goes through ConvCoordX/ConvCoordY; width and height are
            // written unconverted. Number "2" matches the two GenericAttribute children written
            // below.
            double x = _parent.ConvCoordX(_labx);
            double y = _parent.ConvCoordY(_laby);
            XmlElement Attribs = AddElement(doc, "GenericAttributes", root, false);
            AddAttribute(doc, Attribs, "Number", "2");
            AddAttribute(doc, Attribs, "Set", "Attachment");
            XmlElement attrib = AddElement(doc, "GenericAttribute", Attribs, false);
            AddAttribute(doc, attrib, "Name", "LabelPosition");
            AddAttribute(doc, attrib, "Format", "string");
            AddAttribute(doc, attrib, "Value", x.ToString(CultureInfo.InvariantCulture.NumberFormat) + "," + y.ToString(CultureInfo.InvariantCulture.NumberFormat));
            attrib = AddElement(doc, "GenericAttribute", Attribs, false);
            AddAttribute(doc, attrib, "Name", "LabelBox");
            AddAttribute(doc, attrib, "Format", "string");
            AddAttribute(doc, attrib, "Value", _labw.ToString(CultureInfo.InvariantCulture.NumberFormat) + "," + _labh.ToString(CultureInfo.InvariantCulture.NumberFormat));
        }

        // to a file to import into SimSuite Plant.
        public void SaveISO(XmlDocument doc,
                            XmlNode root, PID pid)
        {
            // The ID is the owner's ID plus "." plus _pfsid. Each point is converted through
            // pid.ConvCoordX/ConvCoordY, and Z is always "0".
            XmlElement Centerline = AddElement(doc, "CenterLine", root, false);
            if (_pfsid != null)
                AddAttribute(doc, Centerline, "ID", _owner.GetID() + "." + _pfsid);
            AddAttribute(doc, Centerline, "NumPoints", _xpos.Count.ToString());
            SaveLabel(doc, Centerline);
            for (int i = 0; i < _xpos.Count; i++)
            {
                XmlElement Coordinate = AddElement(doc, "Coordinate", Centerline, false);
                AddAttribute(doc, Coordinate, "X", pid.ConvCoordX(_xpos[i]).ToString(CultureInfo.InvariantCulture.NumberFormat));
                AddAttribute(doc, Coordinate, "Y", pid.ConvCoordY(_ypos[i]).ToString(CultureInfo.InvariantCulture.NumberFormat));
                AddAttribute(doc, Coordinate, "Z", "0");
            }
        }

        public void GetSize(ref double minx, ref double miny, ref double maxx, ref double maxy, bool bWorld)
        {
            // This only widens the bounds passed in, so the caller seeds them, for example with
            // extreme values. bWorld reads the route's world coordinates; otherwise it reads the
            // device lists.
            if (bWorld)
            {
                foreach (Vector v in m_Route[0])
                {
                    if (v.m_X < minx)
                        minx = v.m_X;
                    if (v.m_X > maxx)
                        maxx = v.m_X;
                    if (v.m_Y < miny)
                        miny = v.m_Y;
                    if (v.m_Y > maxy)
                        maxy = v.m_Y;
                }
            }
            else
            {
                for (int i = 0; i < _xpos.Count; i++)
                {
                    if (_xpos[i] < minx)
                        minx = _xpos[i];
                    if (_xpos[i] > maxx)
                        maxx = _xpos[i];
                    if (_ypos[i] < miny)
                        miny = _ypos[i];
                    if (_ypos[i] > maxy)
                        maxy = _ypos[i];
                }
            }
        }

        public bool GetLocationOnLine(double x, double y,
                                      out double xx, out double yy,
                                      out int ith, out int modifier)
        {
            bool bFound = false;
            ith = modifier = 0;
            xx = x;
            yy = y;
            double x0 = _xpos[0];
            double y0 = _ypos[0];
            for (int i = 1; i < _xpos.Count; i++)
            {
                double x1 = _xpos[i];
                double y1 = _ypos[i];
                if (Math.Abs(y1 - y0) < 1e-5)  // horizontal
                {
                    // This is a hit test with a tolerance of 3 units across the segment. The
                    // product test is <= 0 when x lies between the endpoints, inclusive. For
                    // points (0,0),(10,0) and a query of (4,2): |2| <= 3 and (4)(-6) = -24, so the
                    // hit gives ith = 1, modifier 0 (rightward) and the snapped point (4,0).
                    if (Math.Abs(y - y0) <= 3
                        && (x - x0) * (x - x1) <= 0)
                    {
                        bFound = true;
                        ith = i;
                        modifier = x1 > x0 ? 0 : 1;
                        xx = x;
                        yy = y0;
                        break;
                    }
                }
                else     // vertical
                {
                    if (Math.Abs(x - x0) <= 3
                            && (y - y0) * (y - y1) <= 0)
                    {
                        bFound = true;
                        ith = i;
                        // For vertical segments the modifier is 4 when y increases along the
                        // segment and 3 when it decreases. ith is always the index of the
                        // segment's end point.
                        modifier = y1 > y0 ? 4 : 3;
                        xx = x0;
                        yy = y;
                        break;
                    }
                }
                x0 = x1;
                y0 = y1;
            }
            return bFound;
        }

        public void Split()
        {
        }

        /// <summary>
        /// Split the current center line into two at the given point
        /// and create a new center line starting at a shifted given point
        /// towards the component
        /// 
        ///     (i)------------OX=============(o)
        ///     (i)------------O-------*-------(o)
        /// 
        /// </summary>
        /// <param name="ith"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="dx"></param>
        /// <param name="dy"></param>
        /// <returns> a new center line </returns>
        public CenterLine SplitAt(int ith, double x, double y, double dx, double dy)
        {
            // The new line starts at (x+dx, y+dy) and takes points ith to the end. This line keeps
            // the points before ith and ends at (x-dx, y-dy), leaving a gap of twice (dx, dy).
            // With ith from GetLocationOnLine, the split falls on the segment ending at point ith.
            CenterLine newStream = _owner.CreateCenterLine(false);
            newStream.AddPoint(x + dx, y + dy);
            for (int i = ith; i < _xpos.Count; i++)
            {
                newStream.AddPoint(_xpos[i], _ypos[i]);    
            }
            newStream.Refresh();

            _xpos.RemoveRange(ith, _xpos.Count - ith);
            _ypos.RemoveRange(ith, _ypos.Count - ith);
            AddPoint(x - dx, y - dy);
            Refresh();

            return newStream;
        }

        /// <summary>
        /// Merge another given center line to the current center line
        /// </summary>
        /// <param name="cl"></param>
        public void Merge(CenterLine cl)
        {
            // This line takes over cl's end port, and all of cl's points are appended. Refresh
            // then drops collinear points at the join.
            _outport = cl._outport;     // x-x
            for (int i = 0, count = cl._xpos.Count; i < count; i++)
            {
                AddPoint(cl._xpos[i], cl._ypos[i]);
            }
            Refresh();
        }

        private char GetAttrib(int side)
        {
            char attrib = ' ';
            Point dir = new Point(0, 0);
            // With a port attached, the letter comes from the port's direction vector. The two
            // sides use mirrored sign rules, so start dir.X > 0 gives 'l' while end dir.X < 0
            // gives 'l'. Without a port, the letter comes from the end segment; for points
            // (0,0),(5,0), side 0 gives 'r'.
            if (side == 0)
            {
                if (_inport != null)
                {
                    _inport.GetDirection(side, ref dir);
                    if (dir.Y == 0)
                        attrib = dir.X > 0 ? 'l' : 'r';
                    else
                        attrib = dir.Y > 0 ? 'u' : 'd';
                }
                else
                {
                    if (Math.Abs(_xpos[1] - _xpos[0]) < 0.00001) // x
                    {
                        attrib = _ypos[1] < _ypos[0] ? 'u' : 'd';
                    }
                    else
                    {
                        attrib = _xpos[1] > _xpos[0] ? 'r' : 'l';
                    }
                }
            }
            else
            {
                if (_outport != null)
                {
                    _outport.GetDirection(side, ref dir);
                    if (dir.Y == 0)
                        attrib = dir.X < 0 ? 'l' : 'r';
                    else
                        attrib = dir.Y > 0 ? 'd' : 'u';
                }
                else
                {
                    int n = _xpos.Count;
                    if (Math.Abs(_xpos[n - 2] - _xpos[n - 1]) < 0.00001) // x
                    {
                        attrib = _ypos[n - 2] < _ypos[n - 1] ? 'u' : 'd';
                    }
                    else
                    {
                        attrib = _xpos[n - 2] > _xpos[n - 1] ? 'r' : 'l';
                    }
                }
            }
            return attrib;
        }

        public bool SetEndDirection(int side, char direction)
        {
            // we don' try to reroute every time
            if (GetAttrib(side) == direction)
                return false;

            Point dir = new Point(0, 0);
            // These mappings are the inverse of GetAttrib's port rules for each side, so reading
            // back gives the same letter. An unknown letter leaves a zero vector.
            if (side == 0)
            {
                if (direction == 'l')
                    dir.X = 1;
                else if (direction == 'r')
                    dir.X = -1;
                else if (direction == 'u')
                    dir.Y = 1;
                else if (direction == 'd')
                    dir.Y = -1;

                _inport.Attrib = direction;
                _inport.SetDirection(side, dir);
            }
            else
            {
                if (direction == 'l')
                    dir.X = -1;
                else if (direction == 'r')
                    dir.X = 1;
                else if (direction == 'u')
                    dir.Y = -1;
                else if (direction == 'd')
                    dir.Y = 1;

                _outport.Attrib = direction;
                _outport.SetDirection(side, dir);
            }
            return true;
        }

        public void ShiftEnd(bool sourceside, int dx, int dy)
        {
            Vector vEnd;
            if (sourceside)
                vEnd = m_Route[0][0];
            else
                vEnd = m_Route[0][m_Route[0].Count - 1];
            // Only the route vector's device coordinates move, and world ones are recomputed from
            // them. The lists stay stale until something such as RouteToPos rebuilds them.
            vEnd.m_nX += dx;
            vEnd.m_nY += dy;
            vEnd.ToWc(_parent.Env);
        }

        public void ShiftPort(bool sourceside, double dx, double dy)
        {
            (sourceside ? _inport : _outport).ShiftPosition(dx, dy);
        }

        public override void Move(Flowsheet flowsheet
                                    , int x, int y
                                    , int index, int index2
                                    , int streamindex
                                    , ref List<string> moved)
        {
            base.Move(flowsheet, x, y, index, index2, streamindex, ref moved);
            RouteToPos();	// route to Points as pixels
        }

        public void Relocate(int side)
        {
            // The port repositions the end vector and world coordinates are recomputed. The base
            // reroute (index -1, alone) runs through this class's Reroute override, and the device
            // points are then copied into the lists again.
            PIDPort port = (side == 0 ? _inport : _outport);
            Vector endvector;
            if (side == 0)
                endvector = m_Route[0][0];
            else
                endvector = m_Route[0][m_Route[0].Count - 1];
            port.ApplyTransform(endvector);
            endvector.ToWc(_parent.Env);
            Reroute(_parent.Flowsheet, -1, true, false);
            ConvertRoute(m_Route[0]);
        }
        #endregion P&ID
    }
}
