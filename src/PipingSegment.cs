/*
 * Keeps one pipe run of a P&ID as centerlines and inline components in three lists: _centerlines
 * (declared outside this class), _inlinecomponents, and _orderedcomponents, which holds both kinds
 * in flow order from source to sink. Loading, creation, insertion, splitting, merging, deletion
 * and restore edit these lists together and set each moved object's Owner to this segment. Region,
 * mesh, XML, XAML, ISO, coordinate and connection passes walk the ordered list, so its order fixes
 * output order and which lines touch which component. Diameter changes feed the parent's maximum
 * diameter, and that maximum scales this segment's drawn color and width.
 */
namespace pfslib
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows;

    public class PipingSegment : PIDStream
    {
        /// <summary>
        /// Inline components only, with no centerlines; used for search, meshing, sizing and
        /// reducer checks.
        /// </summary>
        private List<InlineComponent> _inlinecomponents;
        /// <summary>
        /// Order is flow order, and adjacency matters: the centerline just before a component ends
        /// at it and the one just after starts at it.
        /// </summary>
        private List<BaseObj> _orderedcomponents;  // CenterLine and InlineComponent
        /// <summary>
        /// Components inserted with splitonly are parked here after the split and removed from the
        /// other two lists.
        /// </summary>
        private List<InlineComponent> _tees;
        /// <summary>
        /// Suffix counter for segments split off with splitonly. For Name "PipeSeg_7" the first
        /// gives "PipeSeg_7_1" and the next "PipeSeg_7_2".
        /// </summary>
        int _siblingcounter = 0;
        /// <summary>
        /// Holds the text with a " mm" suffix when set through Diameter, but holds the attribute
        /// text verbatim when read by LoadXml.
        /// </summary>
        private string _diameter;

        public PipingSegment(PID parent) : base(parent)
        {
            _inlinecomponents = new List<InlineComponent>();
            _orderedcomponents = new List<BaseObj>();
            _tees = new List<InlineComponent>();
        }

        /// <summary>
        /// Piping system that lists this segment; ChangeOwner and SplitSegment add to or replace
        /// entries in it.
        /// </summary>
        public PipingSystem Owner { get; set; }

        public string TagName { get { return _common.Tag; } }

        //---------------------------------------------------------------

        public string Diameter
        {
            get
            {
                // Unset yields a single space rather than an empty string; otherwise the first
                // space-separated token, so "150 mm" gives "150".
                if (string.IsNullOrEmpty(_diameter))
                    return " ";
                return _diameter.Split(' ')[0];

            }
            set
            {
                // Blank input clears the diameter but still falls through to the reducer checks
                // below.
                if (string.IsNullOrWhiteSpace(value))
                {
                    _diameter = null;
                }
                else
                {
                    // This parses the raw input with the invariant culture, so a value with a unit
                    // throws FormatException before _diameter is assigned; a comma is read as a
                    // thousands separator.
                    double d = double.Parse(value, CultureInfo.InvariantCulture.NumberFormat);
                    // Stores the trimmed text plus the unit, so " 80 " becomes "80 mm".
                    _diameter = value.Trim() + " mm";
                    // A new maximum is handed to the parent, and this segment's own color and
                    // width are not recomputed here.
                    if (d > _parent.MaxDiameter)
                    {
                        _parent.UpdateMaxDiameter(d);
                        // call setColorandwidth for each segment from FlowSheetUI to avoid infinite loop
                    }
                    else
                    {
                        // Within the current maximum, only this segment's width is recomputed
                        // against it.
                        SetColorAndWidth();
                    }
                }

                // Each reducer inside the segment, and a reducer at either end, rechecks its
                // orientation after any diameter change, including clearing.
                foreach (InlineComponent c in _inlinecomponents)
                {
                    if (c is Reducer)
                        ((Reducer)c).CheckOrientation();
                }
                if (Source is Reducer)
                    ((Reducer)Source).CheckOrientation();
                if (Sink is Reducer)
                    ((Reducer)Sink).CheckOrientation();
            }
        }

        //---------------------------------------------------------------

        public override string GetID()
        {
            // Returns Name, not _common.ID, so SetID changes the common ID without changing what
            // GetID reports.
            return Name;
        }

        //---------------------------------------------------------------

        public void SetID(string id)  // public version to be accessible from SpecHelper
        {
            _common.ID = id;
        }

        //---------------------------------------------------------------

        public override void MapToMesh(Pfsenv env, Mesh mesh, Pfsobj exclude)
        {
            // The base call maps the stream itself; each inline component is then mapped unless it
            // is the excluded object.
            base.MapToMesh(env, mesh, exclude);
            foreach (InlineComponent ic in _inlinecomponents)
            {
                if (exclude == null || exclude != ic)
                    ic.MapToMesh(env, mesh);
            }
        }

        //---------------------------------------------------------------

        internal override void GetRegion(Pfsenv env)
        {
            // Anything in the ordered list that is not a CenterLine is cast to InlineComponent, so
            // the list must hold only these two kinds.
            foreach (BaseObj o in _orderedcomponents)
            {
                if (o is CenterLine)
                    ((CenterLine)o).GetRegion(env);
                else
                    ((InlineComponent)o).GetRegion(env);
            }
        }

        //---------------------------------------------------------------

        public void ChangeOwner(string system)
        {
            // The target system is looked up by name before leaving the current one, and is
            // created when none exists; Owner must be non-null here.
            PipingSystem ps = _parent.SearchPipingSystem(system);
            Owner.RemoveSegment(this);
            if (ps == null)
                ps = _parent.CreatePipingSystem(system);
            ps.AddSegment(this);
        }

        //---------------------------------------------------------------

        public void MoveInlineComponent(InlineComponent ic, int dx, int dy, List<string> streamlist)
        {
            // l[0] is the centerline ending at ic and l[1] the one starting at it; either may be
            // null.
            CenterLine[] l = new CenterLine[2];
            GetLines(ic, out l[0], out l[1]);
            for (int i = 0; i < 2; i++)
            {
                if (l[i] != null)
                {
                    // A null streamlist moves both lines; otherwise lines whose IDs are listed are
                    // left untouched.
                    if (streamlist == null || !streamlist.Contains(l[i].GetID()))
                    {
                        // The line after the component moves its source end (true), and the line
                        // before moves its sink end (false); each is then rerouted and its first
                        // route is converted back into points.
                        l[i].ShiftEnd(i == 1 ? true : false, dx, dy);
                        l[i].Reroute(_parent.Flowsheet, -1, true, false);
                        l[i].ConvertRoute(l[i].m_Route[0]);
                    }
                }
            }
        }

        //---------------------------------------------------------------

        public InlineComponent GetEndComponent(int side)
        {
            // Side 0 reads the first ordered object and any other side the last; an empty list
            // throws ArgumentOutOfRangeException.
            BaseObj b = null;
            if (side == 0)
                b = _orderedcomponents[0];
            else
                b = _orderedcomponents[_orderedcomponents.Count - 1];
            // An end occupied by a centerline yields null.
            if (b is InlineComponent)
                return (InlineComponent)b;
            else
                return null;
        }

        //---------------------------------------------------------------

        public void GetLines(InlineComponent ic, out CenterLine line1, out CenterLine line2)
        {
            // Both outputs start null and stay null when the neighbor is not a centerline or when
            // that line's Owner is already one of ic's inlet or outlet streams.
            line1 = null;
            line2 = null;
            foreach (BaseObj o in _orderedcomponents)
            {
                if (o == ic)  // InlineComponent
                {
                    // IndexOf returns the first position of ic; the neighbors at i-1 and i+1 are
                    // the lines ending and starting at it.
                    int i = _orderedcomponents.IndexOf(o);
                    if (i > 0 && _orderedcomponents[i - 1] is CenterLine)
                    {
                        CenterLine l = (CenterLine)_orderedcomponents[i - 1];
                        if (!ic.InletStreams.Contains(l.Owner))
                            line1 = l;
                    }
                    if (i < _orderedcomponents.Count - 1 && _orderedcomponents[i + 1] is CenterLine)
                    {
                        CenterLine l = (CenterLine)_orderedcomponents[i + 1];
                        if (!ic.OutletStreams.Contains(l.Owner))
                            line2 = l;
                        else
                            break;
                    }
                    else
                        break;
                }
            }
        }

        //---------------------------------------------------------------

        public CenterLine FindLine(string name)
        {
            // Linear scan of _centerlines by GetID; the first match wins, and null is returned
            // when none matches.
            foreach (CenterLine c in _centerlines)
            {
                if (c.GetID() == name)
                    return c;
            }
            return null;
        }

        //---------------------------------------------------------------

        public void RelocateInlineConnections(InlineComponent ic)
        {
            // Uses the same neighbor test as GetLines, but relocates ends: the preceding line's
            // sink end (1) and the following line's source end (0).
            foreach (BaseObj o in _orderedcomponents)
            {
                if (o == ic)  // InlineComponent
                {
                    int i = _orderedcomponents.IndexOf(o);
                    if (i > 0 && _orderedcomponents[i - 1] is CenterLine)
                    {
                        CenterLine l = (CenterLine)_orderedcomponents[i - 1];
                        if (!ic.InletStreams.Contains(l.Owner))
                            l.Relocate(1);
                    }
                    if (i < _orderedcomponents.Count - 1 && _orderedcomponents[i + 1] is CenterLine)
                    {
                        CenterLine l = (CenterLine)_orderedcomponents[i + 1];
                        if (!ic.OutletStreams.Contains(l.Owner))
                            l.Relocate(0);
                        else
                            break;
                    }
                    else
                        break;
                }
            }
        }

        //---------------------------------------------------------------

        public void LoadXml(System.Xml.XmlNode root, ShapeCatalog catalog)
        {
            // Common attributes are read first; child elements are then handled in document order,
            // and that order becomes the _orderedcomponents order. Unrecognized elements are
            // skipped.
            _common.LoadXml(root);
            foreach (System.Xml.XmlNode node in root.ChildNodes)
            {
                switch (node.Name)
                {
                    case "Connection":
                        SetConnection(node);
                        break;
                    case "CenterLine":
                        CenterLine c = CreateCenterLine(false);
                        _centerlines.Add(c);
                        _orderedcomponents.Add(c);
                        c.LoadXml(node);
                        break;
                    case "PipingComponent":
                    case "ProcessInstrument":
                    case "PipeConnectorSymbol":
                        InlineComponent ic;
                        // A PipeConnectorSymbol element, or a ComponentClass containing "reducer"
                        // in any letter case, picks a subclass; anything else becomes a generic
                        // component named after the element.
                        if (node.Name == "PipeConnectorSymbol")
                            ic = new PipeConnectorSymbol(_parent);
                        else if (GetText(node, "ComponentClass").ToLower().Contains("reducer"))
                            ic = new Reducer(_parent);
                        else
                            ic = new InlineComponent(_parent, node.Name);
                        // Ownership and list membership are set before the component loads its own
                        // data.
                        ic.Owner = this;
                        _inlinecomponents.Add(ic);
                        _orderedcomponents.Add(ic);
                        ic.LoadXml(node, catalog);
                        break;
                    case "NominalDiameter":
                        // Read verbatim, bypassing the Diameter setter, so no unit is appended,
                        // the parent maximum is not updated and no color is set. A missing
                        // attribute makes the indexer return null and this line throw.
                        _diameter = node.Attributes["diameter"].Value;
                        break;
                }
            }
        }

        //---------------------------------------------------------------

        public PIDBlock LoadABEXml(System.Xml.XmlNode node)
        {
            // Handles a single child node per call; only a reducer is returned to the caller, and
            // all other cases return null.
            PIDBlock block = null;
            switch (node.Name)
            {
                case "PipeSegment":
                    CenterLine c = CreateCenterLine(true);
                    _centerlines.Add(c);
                    _orderedcomponents.Add(c);
                    c.LoadXml(node);
                    break;

                case "Equipment":
                case "Element":
                    InlineComponent ic;
                    // A Represents child whose Model attribute is 'LineboreChange' marks a
                    // reducer, which takes this segment as an inlet stream.
                    if (node.SelectSingleNode("Represents[@Model='LineboreChange']") != null)
                    {
                        ic = new Reducer(_parent);
                        ic.InletStreams.Add(this);
                        block = ic;
                    }
                    else
                    {
                        ic = new InlineComponent(_parent, node.Name);
                    }
                    ic.Owner = this;
                    _inlinecomponents.Add(ic);
                    _orderedcomponents.Add(ic);
                    ic.LoadABEXml(node, _parent.Flowsheet);
                    break;
            }
            return block;
        }

        //---------------------------------------------------------------

        public void ConnectABEPorts(PID pid)
        {
            // Only ABECenterLine objects take part; other ordered objects are skipped.
            foreach (BaseObj o in _orderedcomponents)
            {
                if (o is ABECenterLine)
                    ((ABECenterLine)o).ConnectABEPorts(pid);
            }
        }

        //---------------------------------------------------------------

        public void SetColorAndWidth()
        {
            // Blue marks a segment with no diameter or a parent with no maximum; otherwise Black.
            this.Color = _diameter == null || _parent.MaxDiameter == 0 ? "Blue" : "Black";
            this.Width = 0.5;
            if (_diameter != null && _parent.MaxDiameter > 0)
            {
                double diameter = this.GetDiameter();
                // Width is 0.5 plus twice the ratio to the maximum. Diameter 100 with maximum 200
                // gives 100/200*2+0.5 = 1.5, and a segment at the maximum gets 2.5.
                this.Width = diameter / _parent.MaxDiameter * 2 + .5;
            }
        }

        //---------------------------------------------------------------

        public void ConvertFromPFD(pfslib.Stream stream, PID pid)
        {
            // ID and Tag both take the stream's ID, and a single centerline is built from the
            // stream.
            _common.ID = stream.GetID();
            _common.Tag = stream.GetID();

            CenterLine c = CreateCenterLine(false);
            c.ConvertFromPFD(stream, pid);
            _centerlines.Add(c);
            _orderedcomponents.Add(c);

            // An unconnected port end uses the stream's own ID as the endpoint ID.
            if (stream.m_pPort[0] == null)
                _fromid = stream.GetID();
            else
                _fromid = stream.m_pPort[0].m_BlockName;
            if (stream.m_pPort[1] == null)
                _toid = stream.GetID();
            else
                _toid = stream.m_pPort[1].m_BlockName;
            // Lookup uses the bare block name, before any port suffix is added below; each block
            // that is found registers this segment on its matching side.
            Source = pid.SearchBlock(_fromid);
            if (Source != null)
                Source.OutletStreams.Add(this);
            Sink = pid.SearchBlock(_toid);
            if (Sink != null)
                Sink.InletStreams.Add(this);

            // Equipment endpoints get "-port" appended after the lookup, so block "E1" with port
            // "N2" gives "E1-N2".
            if (Source is pfslib.Equipment)
            {
                string portname = stream.m_pPort[0].m_port.IconPortName;
                _fromid += '-' + portname;
            }
            if (Sink is pfslib.Equipment)
            {
                string portname = stream.m_pPort[1].m_port.IconPortName;
                _toid += '-' + portname;
            }
        }

        //---------------------------------------------------------------

        public void MergeSegment(Flowsheet flowsheet, PipingSegment seg, int side)
        {
            // History for both segments is recorded before anything changes, and seg leaves its
            // piping system.
            flowsheet.AddToHistory(HistoryCode.Connect, HistorySubcode.Merge, this, null, false);
            flowsheet.AddToHistory(HistoryCode.Connect, HistorySubcode.Merge, seg, side == 1 ? "prod" : "feed", true);
            seg.Owner.PipingSegments.Remove(seg);
            // Side 0 drops seg's first component and this segment's last component, then appends
            // seg; side 1 drops seg's last component and this segment's first component, then
            // prepends seg. The cast requires those ends to be inline components.
            InlineComponent c = side == 0 ? (InlineComponent)seg._orderedcomponents[0] : (InlineComponent)seg._orderedcomponents[seg._orderedcomponents.Count - 1];
            seg.DeleteInlineComponent(c, false);
            c = side == 1 ? (InlineComponent)_orderedcomponents[0] : (InlineComponent)_orderedcomponents[_orderedcomponents.Count - 1];
            DeleteInlineComponent(c, false);
            Merge(seg, side == 0);
            // Lines are renumbered, since the merged run now carries lines from both segments.
            RenameCenterLines();
        }

        //---------------------------------------------------------------

        public void Merge(InlineComponent ic)
        {
            // ic is appended at the end, and the segment in ic's first outlet stream, which must
            // be a PipingSegment, is then appended after it.
            AddInlineComponent(ic);
            PipingSegment seg = (PipingSegment)ic.OutletStreams[0];
            Merge(seg, true);
        }

        //---------------------------------------------------------------

        public void Merge(PipingSegment segment, bool append) // merge segment to this
        {
            // Appending takes over segment's sink and reconnects the sink's inlet side (0);
            // prepending takes over its source and reconnects the outlet side (1).
            if (append)
            {
                Sink = segment.Sink;
                if (Sink != null)
                    Sink.Reconnect(0, segment, this);
                _toid = segment._toid;
            }
            else
            {
                Source = segment.Source;
                if (Source != null)
                    Source.Reconnect(1, segment, this);
                _fromid = segment._fromid;
            }

            int idx = 0;
            // Prepending inserts at idx++, so segment's lines keep their relative order in front
            // of this segment's lines.
            foreach (CenterLine c in segment._centerlines)
            {
                if (append)
                    _centerlines.Add(c);
                else
                    _centerlines.Insert(idx++, c);
                c.Owner = this;
            }

            idx = 0;
            foreach (InlineComponent i in segment._inlinecomponents)
            {
                if (append)
                    _inlinecomponents.Add(i);
                else
                    _inlinecomponents.Insert(idx++, i);
                i.Owner = this;
            }

            // When the joint is line-to-line, segment's first line is merged into this segment's
            // last line and then removed, both from _centerlines (added just above) and from
            // segment's ordered list, so it is not copied below.
            if (append && _orderedcomponents[_orderedcomponents.Count - 1] is CenterLine && segment._orderedcomponents[0] is CenterLine)
            {
                CenterLine c = (CenterLine)_orderedcomponents[_orderedcomponents.Count - 1];
                CenterLine s = (CenterLine)segment._orderedcomponents[0];
                c.Merge(s);
                _centerlines.Remove(s);
                segment._orderedcomponents.Remove(s);
            }
            // For a prepend, this segment's first line is merged into segment's last line and
            // removed from this segment's lists.
            if (!append && segment._orderedcomponents[segment._orderedcomponents.Count - 1] is CenterLine && _orderedcomponents[0] is CenterLine)
            {
                CenterLine s = (CenterLine)segment._orderedcomponents[segment._orderedcomponents.Count - 1];
                CenterLine c = (CenterLine)_orderedcomponents[0];
                s.Merge(c);
                _centerlines.Remove(c);
                _orderedcomponents.Remove(c);
            }

            idx = 0;
            foreach (BaseObj c in segment._orderedcomponents)
            {
                if (append)
                    _orderedcomponents.Add(c);
                else
                    _orderedcomponents.Insert(idx++, c);
            }

            // Compares text: segment diameter "150" matches a parent maximum of 150, which formats
            // as "150", and then the parent recalculates its size.
            if (segment.Diameter == _parent.MaxDiameter.ToString(CultureInfo.InvariantCulture.NumberFormat))
                _parent.CalcSize(true);
        }

        //---------------------------------------------------------------

        public void AddInlineComponent(InlineComponent ic, bool totop = false)
        {
            // totop puts ic at the front of both lists; otherwise it goes at the end.
            if (totop)
            {
                _inlinecomponents.Insert(0, ic);
                _orderedcomponents.Insert(0, ic);
            }
            else
            {
                _inlinecomponents.Add(ic);
                _orderedcomponents.Add(ic);
            }
            ic.Owner = this;
        }

        //---------------------------------------------------------------

        public void AddObject(BaseObj obj, bool fromtop = false)
        {
            // A centerline is always appended to _centerlines; fromtop only affects its place in
            // the ordered list.
            if (obj is CenterLine)
            {
                CenterLine l = (CenterLine)obj;
                l.Owner = this;
                _centerlines.Add(l);
                if (fromtop)
                    _orderedcomponents.Insert(0, obj);
                else
                    _orderedcomponents.Add(obj);
            }
            else
            {
                AddInlineComponent((InlineComponent)obj, fromtop);
            }
        }

        //---------------------------------------------------------------

        public void Create(InlineComponent feed, InlineComponent prod)
        {
            // Parent counter 12 gives "PipeSeg_12". The line must be added before the terminals,
            // because AddTerminal attaches to GetLine(side); the result is feed, line, prod.
            string id = "PipeSeg_" + _parent.NewObjectCounter;
            Name = id;
            _common.Tag = id;
            CenterLine l = CreateCenterLine(false);
            AddObject(l);
            AddTerminal(0, feed);
            AddTerminal(1, prod);
        }

        //---------------------------------------------------------------

        public void AddNozzleTarget(int end, string name)
        {
            // Appends "-name" to the endpoint ID, the same form ConvertFromPFD builds for
            // equipment ports.
            if (end == 0)
                _fromid += '-' + name;
            else
                _toid += '-' + name;
        }

        //---------------------------------------------------------------

        /// <param name="side">
        /// 0 - source
        /// 1 - sink
        /// </param>
        public void AddTerminal(int side, InlineComponent term)
        {
            // Side 0 makes term the source, connects its outlet side (1) to this segment and puts
            // it first; side 1 makes it the sink on its inlet side (0) and puts it last.
            if (side == 0)
            {
                _fromid = term.Name;
                Source = term;
                term.Reconnect(1, null, this);
                AddObject(term, true);
            }
            else
            {
                _toid = term.Name;
                Sink = term;
                term.Reconnect(0, null, this);
                AddObject(term);
            }
            // Both sides use connection point 1 of the terminal; the end line is tied to that port
            // and gains a point at its location, at the start for side 0 and at the end for side
            // 1.
            CenterLine l = GetLine(side);
            PIDPort pidport = term._connectionpoints[1];
            l.SetPort(side, pidport);
            int x, y;
            pidport.GetLocation(null, out x, out y);
            l.AddPoint(x, y, side == 0 ? true : false);
            l.Refresh();
        }

        //---------------------------------------------------------------

        public PipingSegment InsertInlineComponent(InlineComponent ic, bool rename, bool splitonly = false)
        {
            // Only the first centerline on which ic's position lies is used; if none matches,
            // nothing changes and null is returned.
            PipingSegment seg = null;
            double cx, cy;
            ic.GetPosition(out cx, out cy);
            foreach (CenterLine l in _centerlines)
            {
                double px, py;
                int side, sign;
                if (l.GetLocationOnLine(cx, cy, out px, out py, out side, out sign))
                {
                    // ic snaps to the projected point on the line.
                    ic.SetPosition(px, py);
                    double dx, dy;
                    // A component with m_nTerminal 0 builds connection points from port 0's
                    // displacement; others turn by the side sign.
                    if (ic.m_nTerminal == 0)
                    {
                        ic.Icon.GetPortDisplacement(0, out dx, out dy);
                        ic.AddConnectionPoints(dx, dy);
                    }
                    else
                    {
                        ic.SetupAngle(sign);
                    }
                    ic.Icon.GetPortDisplacement(sign, out dx, out dy);
                    // The line is split at the projected point, offset by the displacement of the
                    // port chosen by sign; s is the new downstream piece.
                    CenterLine s = l.SplitAt(side, px, py, dx, dy);
                    // With m_nTerminal 2 the piece s is neither listed nor placed in the ordered
                    // list, and ic becomes the sink below.
                    if (ic.m_nTerminal != 2)
                        _centerlines.Add(s);
                    if (ic.m_nTerminal == 1 && !rename)
                        _centerlines.Remove(l);  // replaced outlet reducer will have different name

                    _inlinecomponents.Add(ic);
                    ic.Owner = this;

                    // Ordered result is l, ic, s, so ic sits between the two halves.
                    int i = _orderedcomponents.IndexOf(l);
                    _orderedcomponents.Insert(i + 1, ic);
                    if (ic.m_nTerminal != 2)
                        _orderedcomponents.Insert(i + 2, s);

                    // s starts at connection point 2 for m_nTerminal 0 or point 1 for m_nTerminal
                    // 1, and takes over l's old end port.
                    if (ic.m_nTerminal == 0)
                        s.SetPort(0, ic._connectionpoints[2]);
                    else if (ic.m_nTerminal == 1)
                        s.SetPort(0, ic._connectionpoints[1]);
                    s.SetPort(1, l.GetPort(1));
                    if (m_nTerminal != 1)   // if replacing outlet reducer, keep the orginal stream
                        l.SetPort(1, ic._connectionpoints[1]);

                    // Reducers, branch components and m_nTerminal 1 split the segment at ic and
                    // return the downstream segment; otherwise null is returned.
                    if (ic is Reducer || ic.Common.ComponentClass == "PipingNetworkBranch" || ic.m_nTerminal == 1)
                    {
                        seg = SplitSegment(ic, rename, splitonly);
                    }
                    else if (ic.m_nTerminal == 2)
                    {
                        _toid = ic.Name;
                        Sink = ic;
                    }

                    // After the split, ic is moved into _tees and out of the other lists.
                    if (splitonly)
                    {
                        _tees.Add(ic);
                        _inlinecomponents.Remove(ic);
                        _orderedcomponents.Remove(ic);
                    }
                    break;
                }
            }
            return seg;
        }

        //---------------------------------------------------------------

        public void InsertProcessInstrument(SignalLine sl, Stream stream, int side, PID pid)
        {
            // Parent counter 5 gives ID "PI_5".
            InlineComponent ic = new InlineComponent(pid, "ProcessInstrument");
            ic.Owner = this;
            string id = "PI_" + pid.NewObjectCounter;
            ic.SetID(id);
            Vector route;
            // Side 0 makes the instrument the signal line's source at the stream's first route
            // point; side 1 makes it the sink at the last route point.
            if (side == 0)
            {
                sl._fromid = id;
                sl.Source = ic;
                route = stream.m_Route[0][0];
            }
            else
            {
                sl._toid = id;
                sl.Sink = ic;
                route = stream.m_Route[0][stream.m_Route[0].Count - 1];
            }
            ic.SetPosition(route.m_nX, route.m_nY);
            AddInlineComponent(ic);  // diagonal line is unavoidable
        }

        //---------------------------------------------------------------

        public void DeleteInlineComponent(InlineComponent ic, bool history = true)
        {
            // With neighbors on both sides, the following centerline is merged into the preceding
            // one and dropped, so [L1, ic, L2] becomes [L1]. At either end, or when ic is absent
            // (-1), only ic is removed. Both neighbors must be centerlines for the casts.
            _inlinecomponents.Remove(ic);
            int idx = _orderedcomponents.IndexOf(ic);
            if (idx > 0)
            {
                CenterLine c = (CenterLine)_orderedcomponents[idx - 1];
                if (idx < _orderedcomponents.Count - 1)
                {
                    CenterLine n = (CenterLine)_orderedcomponents[idx + 1];
                    // History records the removed line before the merge changes it.
                    if (history)
                        _parent.Flowsheet.AddToHistory(HistoryCode.Add, HistorySubcode.Delete, n, null, true);
                    c.Merge(n);
                    _centerlines.Remove(n);
                    _orderedcomponents.Remove(n);
                }
            }
            _orderedcomponents.Remove(ic);
        }

        //---------------------------------------------------------------

        PipingSegment SplitSegment(InlineComponent ic, bool rename, bool splitonly)
        {
            // Builds the downstream segment starting at ic and moves the tail of this segment into
            // it.
            PipingSegment seg = new PipingSegment(_parent);
            string name;
            // splitonly uses the sibling suffix, m_nTerminal 0 or rename draws a fresh
            // "PipeSeg_n", and any other case reuses this segment's Name.
            if (splitonly)
            {
                name = Name + "_" + ++_siblingcounter;
            }
            else if (ic.m_nTerminal == 0 || rename)  // must come before flipping name and _toid
            {
                name = "PipeSeg_" + _parent.NewObjectCounter;
            }
            else
            {
                name = Name;
            }
            seg.Name = name;
            seg._common.Tag = name;
            // The new segment runs from ic to this segment's old sink; its diameter goes through
            // the setter, so its color and width are updated.
            seg._toid = _toid;
            seg._fromid = ic.Name;
            seg.Source = ic;
            seg.Sink = Sink;
            if (!string.IsNullOrEmpty(_diameter))
                seg.Diameter = Diameter;
            // A renamed segment is added to the system; one that reuses the name replaces this
            // segment in it.
            if (Owner != null)
            {
                if (ic.m_nTerminal == 0 || rename)
                    Owner.AddSegment(seg);
                else
                    Owner.ReplaceSegment(this, seg);
            }
            // Uses _toid while it still names the old sink, so the sink's inlet moves to seg
            // before this segment is cut back to end at ic.
            _parent.Reconnect(_toid, 0, this, seg);
            _toid = ic.Name;
            if (ic.m_nTerminal == 0)
                ic._inlets.Add(Name);
            ic._outlets.Add(name);

            // For m_nTerminal 0 only the objects after ic move; otherwise ic moves too. For [L1,
            // ic, L2], the first case leaves [L1, ic] and gives [L2], and the second leaves [L1]
            // and gives [ic, L2].
            int idx0 = _orderedcomponents.IndexOf(ic);
            if (ic.m_nTerminal != 0)
                idx0--;
            int n = 0;
            for (int i = idx0 + 1; i < _orderedcomponents.Count; i++)
            {
                n++;
                BaseObj o = _orderedcomponents[i];
                seg.AddObject(o);
                if (o is CenterLine)
                    _centerlines.Remove((CenterLine)o);
                else
                    _inlinecomponents.Remove((InlineComponent)o);
            }
            // Removal happens after the loop, so the indexes read inside it stay valid.
            _orderedcomponents.RemoveRange(idx0 + 1, n);

            ic.ResolveConnections(_parent);
            // This segment is renumbered only when it keeps ic; the new segment is always
            // renumbered.
            if (ic.m_nTerminal == 0)
                RenameCenterLines();
            seg.RenameCenterLines();
            return seg;
        }

        //---------------------------------------------------------------

        void RenameCenterLines()
        {
            // Resets the counter and names lines in flow order, for example "PipeSeg_3..1" and
            // "PipeSeg_3..2".
            _centerlineidcount = 0;
            foreach (BaseObj o in _orderedcomponents)
            {
                if (o is CenterLine)
                {
                    CenterLine l = (CenterLine)o;
                    l.Rename(Name + ".." + ++_centerlineidcount);
                }
            }
        }

        //---------------------------------------------------------------

        public override void GenXml(System.Xml.XmlDocument doc, System.Xml.XmlNode rootNode)
        {
            System.Xml.XmlElement xmlPipingSegment = doc.CreateElement("PipingSegment");
            _common.GenXml(doc, xmlPipingSegment);
            GenConnectionXml(doc, xmlPipingSegment);

            // Children are written in flow order, which LoadXml reads back as the ordered list.
            foreach (BaseObj o in _orderedcomponents)
            {
                if (o is InlineComponent)
                    ((InlineComponent)o).GenXml(doc, xmlPipingSegment);
                else if (o is CenterLine)
                    ((CenterLine)o).GenXml(doc, xmlPipingSegment);
            }

            // Written only when set, as the stored text including any " mm" suffix; LoadXml reads
            // it back verbatim.
            if (_diameter != null)
            {
                System.Xml.XmlElement xmlNominalDiameter = doc.CreateElement("NominalDiameter");
                AddAttribute(doc, xmlNominalDiameter, "diameter", _diameter);
                xmlPipingSegment.AppendChild(xmlNominalDiameter);
            }

            rootNode.AppendChild(xmlPipingSegment);
        }

        //---------------------------------------------------------------

        public override void GenXaml(Pfsenv env, System.IO.StreamWriter writer)
        {
            // Writes the segment embedded in a parent document (nIndependent 0).
            GenXaml2(env, writer, 0, false);
        }

        //---------------------------------------------------------------

        public override void GenXaml2(Pfsenv env, System.IO.StreamWriter writer, int nIndependent, bool bSvg, bool bSimplified = false, bool bLabelScale = true)
        {
            // nIndependent 2 writes the namespace declarations on the root for standalone output;
            // otherwise only the bare tag is written.
            if (nIndependent == 2)
                writer.Write("<yy:PipingSegment xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" " + "xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\" ");
            else
                writer.Write("<yy:PipingSegment ");

            writer.WriteLine("ID=\"" + _common.ID + "\"" + " ToolTip=\"" + ToolTipText() + "\">");

            foreach (BaseObj o in _orderedcomponents)
            {
                if (o is CenterLine)
                    ((CenterLine)o).GenXaml(env, writer);
                else
                    ((InlineComponent)o).GenXaml(env, writer);
            }

            // Equipment endpoints get extra connection markup from the end centerline on that
            // side.
            if (Source is Equipment)//port position not correct when it's a segment target
            {
                CenterLine l = GetLine(0);
                if (l != null)
                    l.GenConnectionXaml(env, writer, 0);
            }
            if (Sink is Equipment)
            {
                CenterLine l = GetLine(1);
                if (l != null)
                    l.GenConnectionXaml(env, writer, 1);
            }

            writer.WriteLine("</yy:PipingSegment>");
        }

        //---------------------------------------------------------------

        public string ToolTipText()
        {
            // Tag followed by the stored diameter in parentheses, for example "PipeSeg_4 (150
            // mm)".
            string str = _common.Tag;
            if (_diameter != null)
                str += " (" + _diameter + ")";
            return str;
        }

        //---------------------------------------------------------------

        public override void Reroute(bool sourceside, int dx, int dy)
        {
            // The source side uses the first centerline in _centerlines and the sink side the
            // last; at least one line is required.
            int side = sourceside ? 0 : _centerlines.Count - 1;
            CenterLine l = _centerlines[side];
            l.ShiftEnd(sourceside, dx, dy);
            l.Reroute(_parent.Flowsheet, -1, true, false);
            l.ConvertRoute(l.m_Route[0]);
        }

        //---------------------------------------------------------------

        public void ResolveConnections(PID pid)
        {
            // Each inline component resolves its own links, then adjacent lines that lack an
            // endpoint are attached to it.
            foreach (BaseObj o in _orderedcomponents)
            {
                if (o is InlineComponent)
                {
                    int i = _orderedcomponents.IndexOf(o);
                    InlineComponent c = (InlineComponent)o;
                    c.ResolveConnections(pid);
                    if (i > 0 && _orderedcomponents[i - 1] is CenterLine)
                    {
                        CenterLine l = (CenterLine)_orderedcomponents[i - 1];
                        // A preceding line with no sink is attached to connection point 1, when
                        // the component has at least two points.
                        if (l.Sink == null && c._connectionpoints.Count > 1)
                            l.SetPort(1, c._connectionpoints[1]);
                    }
                    if (i < _orderedcomponents.Count - 1 && _orderedcomponents[i + 1] is CenterLine)
                    {
                        CenterLine l = (CenterLine)_orderedcomponents[i + 1];
                        if (l.Source == null)
                        {
                            // A following line with no source takes point 2 when there are three
                            // or more points, or shares point 1 when there are exactly two; with
                            // fewer, it stays unattached.
                            if (c._connectionpoints.Count > 2)
                                l.SetPort(0, c._connectionpoints[2]);
                            else if (c._connectionpoints.Count == 2)
                                l.SetPort(0, c._connectionpoints[1]);
                        }
                    }
                }
            }
        }

        //---------------------------------------------------------------

        public void UpdateCoordinate(Flowsheet flowsheet)
        {
            // Updates every ordered object in flow order.
            foreach (BaseObj o in _orderedcomponents)
            {
                if (o is InlineComponent)
                    ((InlineComponent)o).UpdateCoordinate(flowsheet);
                else if (o is CenterLine)
                    ((CenterLine)o).UpdateCoordinate(flowsheet);
            }
        }

        //---------------------------------------------------------------

        public void SaveISO(System.Xml.XmlDocument doc, System.Xml.XmlNode root)
        {
            System.Xml.XmlElement xmlPipingSegment = AddElement(doc, "PipingNetworkSegment", root);
            _common.SaveISO(doc, xmlPipingSegment);
            SaveConnectionISO(doc, xmlPipingSegment);
            foreach (BaseObj o in _orderedcomponents)
            {
                if (o is InlineComponent)
                    ((InlineComponent)o).SaveISO(doc, xmlPipingSegment);
                else if (o is CenterLine)
                    ((CenterLine)o).SaveISO(doc, xmlPipingSegment, _parent);
            }
            if (_diameter != null)
            {
                // Stored text is split at a space into value and unit, so "150 mm" gives Value
                // "150" and Units "mm".
                string[] sa = _diameter.Split(' ');
                System.Xml.XmlElement xmlNominalDiameter = AddElement(doc, "NominalDiameter", xmlPipingSegment);
                AddAttribute(doc, xmlNominalDiameter, "Value", sa[0]);
                AddAttribute(doc, xmlNominalDiameter, "Units", sa[1]);
            }
        }

        //---------------------------------------------------------------

        public override void GetSize(Pfsenv env, ref double minx, ref double miny, ref double maxx, ref double maxy, bool bWorld)
        {
            // The base extent comes first, then each inline component widens the bounds.
            base.GetSize(env, ref minx, ref miny, ref maxx, ref maxy, bWorld);
            foreach (InlineComponent ic in _inlinecomponents)
            {
                ic.GetSize(env, ref minx, ref miny, ref maxx, ref maxy);
            }
        }

        //---------------------------------------------------------------

        public double GetDiameter()
        {
            // Returns 0 when unset; otherwise parses the first token with the invariant culture,
            // so "80 mm" gives 80.0.
            double d = 0;
            if (_diameter != null)
                d = double.Parse(_diameter.Split(' ')[0], CultureInfo.InvariantCulture.NumberFormat);
            return d;
        }

        //---------------------------------------------------------------

        public InlineComponent SearchComponent(string name)
        {
            // The first inline component whose MatchID returns true wins; components parked in
            // _tees are not searched.
            foreach (InlineComponent i in _inlinecomponents)
            {
                if (i.MatchID(name))
                    return i;
            }
            return null;
        }

        //---------------------------------------------------------------

        public void SaveComponents(ref List<BaseObj> components)
        {
            // Clears the caller's list and fills it with references to the same ordered objects,
            // as a snapshot of order.
            components.Clear();
            foreach (BaseObj o in _orderedcomponents)
            {
                components.Add(o);
            }
        }

        //---------------------------------------------------------------

        public void RestoreComponents(ref List<BaseObj> components)
        {
            // Rebuilds all three lists from the snapshot in its order, reassigning Owner; _tees is
            // left as is.
            _orderedcomponents.Clear();
            _centerlines.Clear();
            _inlinecomponents.Clear();
            foreach (BaseObj o in components)
            {
                _orderedcomponents.Add(o);
                if (o is CenterLine)
                {
                    CenterLine l = (CenterLine)o;
                    l.Owner = this;
                    _centerlines.Add(l);
                }
                else
                {
                    InlineComponent i = (InlineComponent)o;
                    i.Owner = this;
                    _inlinecomponents.Add(i);
                }
            }
            // Lines are renumbered from the restored order.
            RenameCenterLines();
        }

        //---------------------------------------------------------------

        public override void MoveConnection(Flowsheet flowsheet, int side, double x, double y, char direction, bool bShiftPort = true)
        {
            // History is recorded only when bShiftPort is true.
            CenterLine l = GetLine(side);
            if (bShiftPort)
                flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.MoveConnection, l, null, false);
            double lx, ly;
            l.GetEnd(side, out lx, out ly);
            // The flag returned for the new end direction decides below between a plain relocation
            // and a full reroute.
            bool b = l.SetEndDirection(side, direction);
            PIDBlock bl = side == 0 ? Source : Sink;
            double dx, dy;
            bl.GetPosition(out dx, out dy);
            float t, u;
            // The target (x, -y) is converted into block coordinates, and y is flipped back.
            bl.ConvCoord((float)x, (float)-y, out t, out u, false, false);
            x = t;
            y = -u;
            double ox = lx - dx, oy = ly - dy;// point in segment coords and flipped
            // The line shifted is the first or last in _centerlines, moved by the gap between the
            // converted target and the old end's offset from the block.
            int idx = side == 0 ? 0 : _centerlines.Count - 1;
            CenterLine c = _centerlines[idx];
            c.ShiftEnd(side == 0, (int)(x - ox), (int)(y - oy));
            if (bShiftPort)
                c.ShiftPort(side == 0, x - ox, y - oy);
            // When the direction call returned true only that end is relocated; otherwise the line
            // is rerouted and its first route is converted back.
            if (b)
                c.Relocate(side);
            else
            {
                c.Reroute(_parent.Flowsheet, -1, true, false);
                c.ConvertRoute(c.m_Route[0]);
            }
        }
    }
}
