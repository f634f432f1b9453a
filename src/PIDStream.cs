/*
 * Represents a P&ID stream as a list of center lines plus the ids of the items at its two ends.
 * SetConnection reads the ids, and GenConnectionXml or SaveConnectionISO write them.
 * SetupConnection later resolves them through the parent PID into Source and Sink and registers
 * the stream on those blocks. Moving an end reroutes only the center line at that end, while the
 * flowsheet-level Reroute, mesh mapping and size queries run over every center line.
 */
using System.Collections.Generic;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using pfsicon;

namespace pfslib
{
    public class PIDStream : Stream
    {
        protected PIDCommon _common;
        protected PID _parent;
        // Connections
        public string _fromid;
        public string _toid;
        protected string _fromnode;
        protected string _tonode;
        protected List<CenterLine> _centerlines;
        /// <summary>
        /// Raised by CreateCenterLine to number new center lines within this stream.
        /// </summary>
        protected int _centerlineidcount = 0;

        /// <summary>
        /// The base is built without a parent, and m_parent is set to the PID's flowsheet
        /// afterwards. New streams draw blue at width 0.5.
        /// </summary>
        public PIDStream(PID parent) : base(false, null)
        {
            _common = new PIDCommon();
            _parent = parent;
            _centerlines = new List<CenterLine>();
            this.Color = "Blue";
            this.Width = 0.5;
            m_parent = parent.Flowsheet;
        }
        public PIDBlock Source { get; set; }
        public PIDBlock Sink { get; set; }
        public string Color { get; set; }
        public double Width { get; set; }
        public string Name {
            get {
                return _common.ID;
            }
            set {
                this._common.ID = value;
            }
        }
        public List<CenterLine> CenterLines {
            get {
                return this._centerlines;
            }
        }
        /// <summary>
        /// Side 0 gives the first center line and any other side the last. With a single line both
        /// are the same line, and with none the result is null.
        /// </summary>
        public CenterLine GetLine(int side)
        {
            if (_centerlines.Count == 0) {
                return null;
            }
            if (side == 0) {
                return _centerlines[0];
            } else {
                return _centerlines[_centerlines.Count - 1];
            }
        }
        // mapping resides solely in flowsheet space
        public virtual void MapToMesh(Pfsenv env, Mesh mesh, Pfsobj exclude)
        {
            foreach (CenterLine line in _centerlines) {
                if (exclude == null || exclude != line) {
                    line.MapToMesh(env, mesh);
                }
            }
        }
        public virtual void GenXml(XmlDocument doc, XmlNode rootNode)
        {
            GenConnectionXml(doc, rootNode);
            foreach (CenterLine line in _centerlines) {
                line.GenXml(doc, rootNode);
            }
        }
        public virtual void GenXaml(Pfsenv env, StreamWriter writer)
        {
            return;
        }

        public override void GenXaml2(Pfsenv env, StreamWriter writer, int nIndependent, bool bSvg, bool bSimplified = false, bool bLabelScale = true)
        {
            return;
        }

        public virtual void MoveEnd(bool sourceside, int dx, int dy)
        {
            // Without this guard, Reroute would call ShiftEnd on the null that GetLine returns for
            // an empty list.
            if (_centerlines.Count == 0) {
                return;
            }
            Reroute(sourceside, dx, dy);
        }
        /// <summary>
        /// Only the center line at the moved end is shifted and rerouted; after that, the route's
        /// first entry is converted back into the line.
        /// </summary>
        public virtual void Reroute(bool sourceside, int dx, int dy)
        {
            CenterLine line = GetLine(sourceside ? 0 : 1);
            line.ShiftEnd(sourceside, dx, dy);
            line.Reroute(_parent.Flowsheet, -1, true);
            line.ConvertRoute(line.m_Route[0]);
        }
        public override void Reroute(Flowsheet flowsheet, int index0, bool bAlone, bool bStandAlone = false)
        {
            foreach (CenterLine line in _centerlines) {
                line.Reroute(flowsheet, index0, bAlone, bStandAlone);
            }
        }
        public override int GetOrientation(ref int x, ref int y, out char inattr, out char outattr, int direction = 1)
        {
            // Returns the orientation from the first center line that contains (x, y), or -1 when
            // none does. inattr and outattr are always blanks, and x, y are not changed here.
            int orientation = 0;
            inattr = ' ';
            outattr = ' ';
            foreach (CenterLine center in _centerlines) {
                double ox, oy;
                int index;
                if (center.GetLocationOnLine(x, y, out ox, out oy, out index, out orientation)) {
                    return orientation;
                }
            }
            return -1;
        }
        public void Relocate(int side)
        {
            // Throws when the stream has no center lines, since GetLine then returns null.
            GetLine(side).Relocate(side);
        }
        protected void SetConnection(XmlNode node)
        {
            // fromid and toid are required attributes and throw when missing. fromnode and tonode
            // are optional and keep their previous values when absent.
            this._fromid = node.Attributes["fromid"].Value;
            this._toid = node.Attributes["toid"].Value;
            if (node.Attributes["fromnode"] != null) {
                this._fromnode = node.Attributes["fromnode"].Value;
            }
            if (node.Attributes["tonode"] != null) {
                this._tonode = node.Attributes["tonode"].Value;
            }
        }
        public CenterLine CreateCenterLine(bool abe = false)
        {
            CenterLine line;
            if (abe) {
                // The counter is raised before use, so the first line of stream P1 gets the id
                // P1..1. The new line is returned but not added to CenterLines here.
                line = new ABECenterLine(_parent, this, Name + ".." + (++_centerlineidcount).ToString());
            } else {
                line = new CenterLine(_parent, this, Name + ".." + (++_centerlineidcount).ToString());
            }
            return line;
        }
        /// <summary>
        /// The version="pid" form of the stream ends, read back by SetConnection.
        /// </summary>
        protected void GenConnectionXml(XmlDocument doc, XmlNode root)
        {
            XmlElement node = AddElement(doc, "Connection", root);
            AddAttribute(doc, node, "fromid", _fromid);
            AddAttribute(doc, node, "toid", _toid);
        }
        /// <summary>
        /// ISO form of the ends with capitalised attribute names; neither form writes the node ids.
        /// </summary>
        protected void SaveConnectionISO(XmlDocument doc, XmlNode root)
        {
            XmlElement node = AddElement(doc, "Connection", root);
            AddAttribute(doc, node, "FromID", _fromid);
            AddAttribute(doc, node, "ToID", _toid);
        }
        public void SetupConnection()
        {
            // An empty or unresolved id leaves that end unset. A nozzle found at either end is
            // replaced by its owning block. The stream is added to the block both by ID in its id
            // list and as an object in its stream list, and each call appends again, so a second
            // call lists the stream twice.
            if (!string.IsNullOrEmpty(this._fromid)) {
                var p = _parent.SearchConnectEnd(_fromid);
                if (p != null) {
                    // case for product streams
                    if (p is Nozzle) {
                        p = ((Nozzle)p).Owner;
                    }
                    Source = p;
                    p._outlets.Add(this._common.ID);
                    p.OutletStreams.Add(this);
                }
            }
            if (!string.IsNullOrEmpty(this._toid)) {
                var p = _parent.SearchConnectEnd(_toid);
                if (p != null) {
                    // case for feed streams from interstage
                    if (p is Nozzle) {
                        p = ((Nozzle)p).Owner;
                    }
                    Sink = p;
                    p._inlets.Add(this._common.ID);
                    p.InletStreams.Add(this);
                }
            }
        }
        public virtual void GetSize(Pfsenv env, ref double minx, ref double miny, ref double maxx, ref double maxy, bool bWorld)
        {
            // Each center line widens the bounds passed in; with no lines they come back
            // unchanged.
            foreach (CenterLine line in _centerlines) {
                line.GetSize(ref minx, ref miny, ref maxx, ref maxy, bWorld);
            }
        }
        public Stream SearchCenterLine(string name)
        {
            // Looks up by the center line's id, as made by CreateCenterLine, and returns null when
            // none matches.
            foreach (CenterLine line in _centerlines) {
                if (line.GetID() == name) {
                    return line;
                }
            }
            return null;
        }
    }
}
