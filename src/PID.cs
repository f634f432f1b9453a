/*
 * Holds a P&ID model built on a flowsheet: lists of equipment, piping systems with their segments,
 * signal lines, annotations and instrument loops, plus a shape catalog of icons that the loaders
 * and new items share. The model is filled in one of three ways: reading native XML, reading ABE
 * XML, or converting the flowsheet's blocks and streams. Conversion first turns them into
 * components and loose segments and then groups those segments into piping systems. Each load ends
 * by resolving connections between parts and calling CalcSize, which records the drawing extent
 * and the largest pipe diameter; segment colors and widths and the Y flip in ConvCoordY depend on
 * these. The same lists are written back out as XML, ISO plant-model XML or XAML, and are searched
 * by ID for placing, deleting and restoring objects.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Globalization;
using System.IO;
using System.Xml;

namespace pfslib
{
    /// <summary>
    /// Owns the P&amp;ID objects of one flowsheet; each child object receives this instance when it
    /// is constructed.
    /// </summary>
    public class PID : BaseObj
    {
        /// <summary>
        /// The flowsheet this P&amp;ID belongs to; Env, the mesh, the icon library, the object list
        /// and events are all reached through it.
        /// </summary>
        Flowsheet _flowsheet;
        /// <summary>
        /// Shared icon catalog. It stays null until a ShapeCatalog node is read, a forward
        /// conversion starts, or AddBlock needs to store an icon, so code that uses it checks for
        /// null first.
        /// </summary>
        ShapeCatalog _catalog;
        List<Equipment> _equipments;
        List<PipingSystem> _pipingsystems;
        List<SignalLine> _signallines;
        List<PIDAnnotation> _annotations;
        List<InstrumentLoop> _instrumentloops;
        /// <summary>
        /// Inline components (valves, reducers, tees, terminators) made by ConvertFromPFD and
        /// AddBlock. They are kept here as well as in segments, and SearchBlock(string) and the
        /// merge steps walk this list.
        /// </summary>
        List<InlineComponent> _pipingcomponents;
        /// <summary>
        /// Segments not yet owned by a piping system. ConvertFromPFD fills it from streams and
        /// drains it through ProcessBranches and BuildPipingSystem; SearchSegment and the stream
        /// search look here first.
        /// </summary>
        List<PipingSegment> _pipingsegments;

        public PID(Flowsheet flowsheet, bool noIconChange = false)
        {
            _flowsheet = flowsheet;
            _noIconChange = noIconChange;
            _equipments = new List<Equipment>();
            _pipingsystems = new List<PipingSystem>();
            _signallines = new List<SignalLine>();
            _annotations = new List<PIDAnnotation>();
            _instrumentloops = new List<InstrumentLoop>();
            _pipingcomponents = new List<InlineComponent>();
            _pipingsegments = new List<PipingSegment>();
        }

        public Flowsheet Flowsheet
        {
            get { return _flowsheet; }
        }

        public Pfsenv Env
        {
            get { return _flowsheet.Env; }
        }

        public ShapeCatalog Catalog
        {
            get { return _catalog; }
        }

        public int NewObjectCounter
        {
            // Each read advances the counter before returning, so reading it is how a new ID
            // number is taken: at 5, the next read returns 6 and leaves 6 stored. SaveConfig
            // stores it so numbering continues after a reload.
            get { return ++_newobjectcounter; }
        }

        public double MaxDiameter
        {
            get { return _maxDiameter; }
        }

        /// <summary>
        /// Raises the stored maximum only when the new diameter is larger. It still recolors every
        /// segment of every system and fires RefreshPipingSegments either way, because segment
        /// color and width are set relative to the maximum.
        /// </summary>
        public void UpdateMaxDiameter(double diameter)
        {
            if (diameter > _maxDiameter)
            {
                _maxDiameter = diameter;            // need to update color and width of all piping segments
            }

            foreach (PipingSystem system in _pipingsystems)
            {
                foreach (PipingSegment segment in system.PipingSegments)
                {
                    segment.SetColorAndWidth();
                }
            }

            _flowsheet.FireEvent("RefreshPipingSegments", "");
        }

        string _name;
        string _revision;
        string _title;

        /// <summary>
        /// Drawing extent recorded only by CalcSize(false), in model units; SaveISOfile writes it
        /// as the Extent element and ConvCoordY flips against _maxy.
        /// </summary>
        double _minx;
        double _miny;
        double _maxx;
        double _maxy;
        /// <summary>
        /// Largest pipe diameter across all piping systems; UpdateMaxDiameter only raises it, while
        /// CalcSize(false) and ScanMaxDiameter can also lower it.
        /// </summary>
        double _maxDiameter;

        /// <summary>
        /// Persisted as the NewObjectCounter generic attribute and reset to zero when a forward
        /// conversion starts.
        /// </summary>
        int _newobjectcounter;

        /// <summary>
        /// When true, ConvertFromPFD leaves block scales alone in both directions.
        /// </summary>
        bool _noIconChange;

        /// <summary>
        /// Has equipment, every segment of every piping system and the signal lines compute their
        /// regions; annotations, loops and loose segments are not included.
        /// </summary>
        public void GetRegion(Pfsenv env)
        {
            foreach (Equipment eq in _equipments)
            {
                eq.GetRegion(env);
            }

            foreach (PipingSystem system in _pipingsystems)
            {
                foreach (PipingSegment segment in system.PipingSegments)
                {
                    segment.GetRegion(env);
                }
            }

            foreach (SignalLine ss in _signallines)
            {
                ss.GetRegion(env);
            }
        }

        /// <summary>
        /// Env.MeshInitialize runs first so the mesh is rebuilt from scratch, then each drawable
        /// object marks its cells. exclude leaves one object out: equipment and signal lines are
        /// compared by reference and skipped here, while segments receive exclude and decide for
        /// themselves.
        /// </summary>
        public void MapToMesh(Pfsobj exclude)
        {
            Env.MeshInitialize(this.Flowsheet.m_Mesh);

            foreach (Equipment eq in _equipments)
            {
                if (exclude == null || exclude != (Pfsobj)eq)
                {
                    eq.MapToMesh(this.Env, this.Flowsheet.m_Mesh);
                }
            }

            foreach (PipingSystem system in _pipingsystems)
            {
                foreach (PipingSegment segment in system.PipingSegments)
                {
                    segment.MapToMesh(this.Env, this.Flowsheet.m_Mesh, exclude);
                }
            }

            foreach (SignalLine ss in _signallines)
            {
                if (exclude == null || exclude != (Pfsobj)ss)
                {
                    ss.MapToMesh(this.Env, this.Flowsheet.m_Mesh, exclude);
                }
            }
        }

        /// <summary>
        /// Reads ABE XML. Equipment nodes become equipment, and so do Element nodes whose Category
        /// is Control; other elements are skipped by the continue. A PipingSystem node without
        /// MainPipe starts a new system. A node with MainPipe adds to the system with that ID; if
        /// that system has not been read yet, the node is kept in deferred and applied after all
        /// children are seen, so file order does not matter.
        /// </summary>
        public void LoadABEXml(XmlNode root)
        {
            List<XmlNode> deferred = new List<XmlNode>();

            foreach (XmlNode n1 in root.ChildNodes)
            {
                switch (n1.Name)
                {
                    case "Equipment":
                        {
                            Equipment eq = new Equipment(false, false, this);
                            _equipments.Add(eq);
                            eq.LoadABEXml(n1, this.Flowsheet);
                        }
                        break;

                    case "Element":
                        {
                            // Every Element node must carry a Category attribute, since reading
                            // Value through a missing attribute throws a NullReferenceException.
                            if (n1.Attributes["Category"].Value != "Control")
                            {
                                continue;
                            }

                            Equipment eq = new Equipment(false, false, this);
                            _equipments.Add(eq);
                            eq.LoadABEXml(n1, this.Flowsheet);
                        }
                        break;

                    case "PipingSystem":
                        if (n1.Attributes["MainPipe"] == null)
                        {
                            PipingSystem system = new PipingSystem(this);
                            _pipingsystems.Add(system);
                            // The flag is true only for nodes without MainPipe; both calls for
                            // MainPipe nodes pass false.
                            system.LoadABEXml(n1, true);
                        }
                        else
                        {
                            PipingSystem system = SearchPipingSystem(n1.Attributes["MainPipe"].Value);
                            if (system == null)
                            {
                                deferred.Add(n1);
                            }
                            else
                            {
                                system.LoadABEXml(n1, false);
                            }
                        }
                        break;
                }
            }

            // Second pass. Only the first pass creates systems, so every MainPipe here must name
            // one of the systems created there.
            foreach (XmlNode n1 in deferred)
            {
                PipingSystem system = SearchPipingSystem(n1.Attributes["MainPipe"].Value);
                system.LoadABEXml(n1, false);
            }

            // Ports are linked only after every system and branch exists; CalcSize(true) then
            // stores the extent in world coordinates on Env.
            ConnectABEPorts();
            CalcSize(true);
        }

        /// <summary>
        /// Gives every segment of every piping system this P&amp;ID so it can link its ABE port
        /// references to the objects at its ends.
        /// </summary>
        void ConnectABEPorts()
        {
            foreach (PipingSystem system in _pipingsystems)
            {
                foreach (PipingSegment segment in system.PipingSegments)
                {
                    segment.ConnectABEPorts(this);
                }
            }
        }

        /// <summary>
        /// Reads native XML children in document order. Each item is built with the _catalog read
        /// so far, so the ShapeCatalog node has to come before the items that use it; GenXml writes
        /// the catalog before the items, which matches this.
        /// </summary>
        public void LoadXml(XmlNode root)
        {
            foreach (XmlNode n1 in root.ChildNodes)
            {
                switch (n1.Name)
                {
                    case "GenericAttributes":
                        LoadConfig(n1);
                        break;

                    case "ShapeCatalog":
                        _catalog = new ShapeCatalog();
                        _catalog.LoadXml(n1);
                        break;

                    case "Drawing":
                        LoadDrawing(n1);
                        break;

                    case "Equipment":
                        {
                            // Plain equipment also gets SetupPorts from the catalog; instrument
                            // components and process instruments, built with the second
                            // constructor flag set to true, do not.
                            Equipment eq = new Equipment(false, false, this);
                            _equipments.Add(eq);
                            eq.LoadXml(n1, _catalog);
                            eq.SetupPorts(_catalog);
                        }
                        break;

                    case "InstrumentComponent":
                    case "ProcessInstrument":
                        {
                            Equipment eq = new Equipment(false, true, this);
                            _equipments.Add(eq);
                            eq.LoadXml(n1, _catalog);
                        }
                        break;

                    case "PipingSystem":
                        {
                            PipingSystem system = new PipingSystem(this);
                            _pipingsystems.Add(system);
                            system.LoadXml(n1, _catalog);
                        }
                        break;

                    case "SignalLine":
                        {
                            SignalLine sl = new SignalLine(this);
                            _signallines.Add(sl);
                            sl.LoadXml(n1, _catalog);
                        }
                        break;

                    case "InstrumentLoop":
                        {
                            InstrumentLoop il = new InstrumentLoop(this);
                            _instrumentloops.Add(il);
                            il.LoadXml(n1, _catalog);
                        }
                        break;
                }
            }
            // Connections are resolved only after every object exists, because an object may refer
            // to one that appears later in the file. CalcSize(false) then records the extent and
            // maximum diameter and sets segment colors.
            ResolveConnections();
            CalcSize(false);
        }

        /// <summary>
        /// Only a GenericAttributes set named PersistentVariables is read, and within it only the
        /// NewObjectCounter attribute. Other sets and names are ignored, and a file without that
        /// attribute leaves the counter unchanged.
        /// </summary>
        void LoadConfig(XmlNode root)
        {
            string genericattributeset = GetText(root, "Set");
            if (genericattributeset == "PersistentVariables")
            {
                foreach (XmlNode n1 in root.ChildNodes)
                {
                    if (n1.Name == "GenericAttribute")
                    {
                        string gName = GetText(n1, "Name");
                        if (gName == "NewObjectCounter")
                        {
                            _newobjectcounter = GetInt(n1, "Value");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Name, Revision and Title are read as required attributes of the Drawing node; each
        /// Component child becomes an annotation.
        /// </summary>
        void LoadDrawing(XmlNode root)
        {
            _name = root.Attributes["Name"].Value;
            _revision = root.Attributes["Revision"].Value;
            _title = root.Attributes["Title"].Value;

            foreach (XmlNode n1 in root.ChildNodes)
            {
                switch (n1.Name)
                {
                    case "Component":
                        {
                            PIDAnnotation ann = new PIDAnnotation(this);
                            _annotations.Add(ann);
                            ann.LoadXml(n1, _catalog);

                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Writes nothing when there are no annotations, so no empty Drawing element appears; each
        /// annotation fills its own Component element.
        /// </summary>
        void SaveDrawing(XmlDocument doc, XmlNode root)
        {
            if (_annotations.Count == 0)
            {
                return;
            }

            XmlElement node = AddElement(doc, "Drawing", root);

            foreach (PIDAnnotation ann in _annotations)
            {
                XmlElement node1 = AddElement(doc, "Component", node);
                ann.GenXml(doc, node1);
            }
        }

        /// <summary>
        /// Builds an ISO plant model document in this order: PlantInformation header, Extent,
        /// object counter, catalog, drawing annotations, then equipment, piping systems, signal
        /// lines and loops. CalcSize(false) runs first so the Extent matches the current objects.
        /// The document is saved only when filename is non-empty and is returned either way, so an
        /// empty name gives an in-memory document only.
        /// </summary>
        public XmlDocument SaveISOfile(string filename, bool noIconChange)
        {
            CalcSize(false);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<PlantModel></PlantModel>");

            XmlElement node0 = AddElement(doc, "PlantInformation", doc.DocumentElement);
            AddAttribute(doc, node0, "SchemaVersion", "3.3.3");
            AddAttribute(doc, node0, "OriginatingSystem", "PfsView");
            DateTime now = DateTime.Now;
            // Date and Time are the first two space-separated pieces of DateTime.Now formatted in
            // the current culture.
            string[] t = now.ToString().Split(' ');
            AddAttribute(doc, node0, "Date", t[0]);
            AddAttribute(doc, node0, "Time", t[1]);
            AddAttribute(doc, node0, "Is3D", "no");
            AddAttribute(doc, node0, "Units", "mm");
            AddAttribute(doc, node0, "Discipline", "PID");

            XmlElement node1 = AddElement(doc, "Extent", doc.DocumentElement);
            XmlElement node1a = AddElement(doc, "Min", node1);
            // Invariant culture always writes a decimal point, whatever the user's locale: 1234.5,
            // never 1234,5.
            AddAttribute(doc, node1a, "X", _minx.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, node1a, "Y", _miny.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, node1a, "Z", "0");
            XmlElement node1b = AddElement(doc, "Max", node1);
            AddAttribute(doc, node1b, "X", _maxx.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, node1b, "Y", _maxy.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, node1b, "Z", "0");

            SaveConfig(doc);

            // The catalog can still be null here, for a P&ID that never read or created one, so it
            // is written only when present.
            if (_catalog != null)
            {
                _catalog.SaveISO(doc, noIconChange);
            }

            if (_annotations.Count > 0)
            {
                XmlElement node = AddElement(doc, "Drawing", doc.DocumentElement);
                foreach (PIDAnnotation ann in _annotations)
                {
                    ann.SaveISO(doc, node);
                }
            }

            foreach (Equipment eq in _equipments)
            {
                eq.SaveISO(doc, doc.DocumentElement);
            }

            foreach (var system in _pipingsystems)
            {
                system.SaveISO(doc, doc.DocumentElement);
            }

            foreach (var line in _signallines)
            {
                line.SaveISO(doc, doc.DocumentElement);
            }

            foreach (var loop in _instrumentloops)
            {
                loop.SaveISO(doc, doc.DocumentElement);
            }

            if (!String.IsNullOrEmpty(filename))
            {
                doc.Save(filename);
            }

            return doc;
        }

        /// <summary>
        /// Writes one GenericAttributes set holding the counter, in the form LoadConfig reads back:
        /// set PersistentVariables, attribute NewObjectCounter, format integer, and the current
        /// Value.
        /// </summary>
        void SaveConfig(XmlDocument doc)
        {
            XmlElement node0 = AddElement(doc, "GenericAttributes", doc.DocumentElement);
            AddAttribute(doc, node0, "Number", "1");
            AddAttribute(doc, node0, "Set", "PersistentVariables");
            XmlElement node1 = AddElement(doc, "GenericAttribute", node0);
            AddAttribute(doc, node1, "Name", "NewObjectCounter");
            AddAttribute(doc, node1, "Format", "integer");
            AddAttribute(doc, node1, "Value", _newobjectcounter.ToString());
        }

        /// <summary>
        /// Places a new item from an icon name of the form prefix.variant, split at the first dot.
        /// A name with no dot, or starting with a dot, returns null, as does any prefix not handled
        /// below.
        /// </summary>
        public Block AddBlock(int x, int y, string iconname, string adstype, int modifier, string ID = null)
        {
            int index = iconname.IndexOf('.');
            if (index > 0)
            {
                string arcname = iconname.Substring(0, index);
                // For example "Valve.Gate" gives arcname Valve and vartype Gate. Reducers get
                // their own class; the other three kinds are generic piping components.
                if (arcname == "Valve" || arcname == "Reducer" || arcname == "Terminator" || arcname == "Tee")
                {
                    string vartype = iconname.Substring(index + 1);
                    InlineComponent item;
                    if (arcname == "Reducer")
                    {
                        item = new Reducer(this);
                    }
                    else
                    {
                        item = new InlineComponent(this, "PipingComponent");
                    }
                    // With the counter at 7, this read returns 8, so both the ID and the tag
                    // become IC_8.
                    string id = "IC_" + (NewObjectCounter).ToString();
                    item.Common.ID = id;
                    item.Common.Tag = id;
                    // Tee becomes class PipingNetworkBranch, which DeleteObject and the merge
                    // steps treat as a branch; the other kinds become the prefix in upper case,
                    // for example VALVE.
                    item.Common.ComponentClass = (arcname == "Tee") ? "PipingNetworkBranch" : arcname.ToUpper();

                    _pipingcomponents.Add(item);

                    XmlNode iconNode = null;
                    // find the icon in the shape catalog
                    if (_catalog != null)
                        iconNode = _catalog.SearchIcon(iconname); // find an existing icon
                    // Only a catalog miss reaches the icon library; once the icon has been added,
                    // a second item with the same icon name finds it in the catalog.
                    if (iconNode == null)
                    {
                        pfsicon.Icon icon = Flowsheet.IconLib.SelectIcon(arcname, vartype); // get it from the ADDSstd library
                        iconNode = icon.XmlNode;
                        // A new P&ID (CreatePID) has no catalog yet; one is made, since the item
                        // is saved with a reference to its icon there.
                        if (_catalog == null)
                            _catalog = new ShapeCatalog();
                        _catalog.AddShapeFromPFD("PipingComponent", icon, Flowsheet.IconLib); // side effect:  adds the icon to the catalog
                    }
                    item.ImportIcon(iconNode, iconname);
                    // modifier sets the orientation. x and y are used as given, without the grid
                    // snap that the PPID branch applies.
                    item.SetupAngle(modifier);
                    item.SetPosition(x, y);

                    if (arcname == "Terminator")
                    {
                        // A Feed terminator gets terminal 1, and any other variant gets 2. Its
                        // single connection point sits at the displacement of icon port 0.
                        item.m_nTerminal = (vartype == "Feed") ? 1 : 2;
                        double x0, y0;
                        item.Icon.GetPortDisplacement(0, out x0, out y0);
                        item.AddConnectionPoints(x0, y0);
                    }

                    return item;
                }

                // Equipment names carry the PPID: prefix before the dot. For example "PPID:X.Y"
                // gives model name PPID:X and element type Y, which becomes both the component
                // class and the icon name.
                if (arcname.StartsWith("PPID:"))
                {
                    string elementtype = iconname.Substring(index + 1);
                    Equipment item = new Equipment(false, false, this);
                    string id = "EQP_" + (NewObjectCounter).ToString();
                    item.SetID(id);
                    item.Common.ID = id;
                    item.Common.Tag = id;
                    item.Common.ComponentClass = elementtype;
                    _equipments.Add(item);
                    item.m_ModelName = arcname;
                    item.m_IconName = elementtype;
                    item.SetIcon(Flowsheet.IconLib);

                    float x0, y0;
                    // The position is snapped in world coordinates and converted back to device
                    // coordinates, so the equipment lands on the grid.
                    Flowsheet.Env.SnapToWc(x, y, out x0, out y0);
                    Flowsheet.Env.WcToDvc(x0, y0, out x, out y);
                    item.SetPosition(x, y);
                    // Label position, region and world coordinates are refreshed right away so
                    // they match the snapped position.
                    item.SetLabelPos();
                    item.GetRegion(Flowsheet.Env);
                    item.UpdateCoordinate(Flowsheet);
                    // Placed as a converted flowsheet block is (icon into the catalog, icon
                    // reference, scale, element type), which GenXml and SaveISO write.
                    if (_catalog == null)
                        _catalog = new ShapeCatalog();
                    item.ConvertFromPFD(item, "Equipment", _catalog, Env);
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Only inline components and piping segments are handled; any other object passed in is
        /// left untouched.
        /// </summary>
        public void DeleteObject(Pfsobj obj)
        {
            // used in this.Flowsheet.PostCutEvent()
            // used in this.Flowsheet.PostPasteEvent()

            if (obj is InlineComponent)
            {
                var ic = (InlineComponent)obj;
                var seg = ic.Owner;

                // The component is first taken out of its owner segment. Reducers and branches
                // need more: the segment from GetSegment is moved into the original segment's
                // system if it belongs elsewhere, DeleteReducer updates that system, and a
                // DeleteObject event carries the segment's name.
                seg.DeleteInlineComponent(ic, true);
                if (ic is Reducer || ic.Common.ComponentClass == "PipingNetworkBranch")
                {
                    var segment =  ic.GetSegment(seg); // because this cannot be deleted, it become the owner of new piping segment.  transfer this segment into a new piping system.
                    var system = seg.Owner;
                    if (segment.Owner != system)
                    {
                        system.AddSegment(segment);
                    }

                    system.DeleteReducer(ic, seg);
                    this.Flowsheet.FireEvent("DeleteObject", segment.Name);    // redraw pipe in MovingObject.cs : UpdatePipingGeometry()
                }
            }
            else if (obj is PipingSegment)
            {
                PipingSegment seg = (PipingSegment)obj;
                seg.Owner.RemoveSegment(seg);
                this.Flowsheet.m_deleted.Add(obj);       // for undo
            }
        }

        /// <summary>
        /// Only piping segments are restored; any other object passed in is ignored.
        /// </summary>
        public void RestoreObject(Pfsobj obj)
        {
            // used in this.Flowsheet.Undo()

            if (obj is PipingSegment)
            {
                PipingSegment seg = (PipingSegment)obj;
                // Re-adding goes through the segment's own Owner, so the owner must still be set
                // after RemoveSegment for undo to work. A system the deletion emptied was dropped
                // from the P&ID (RemoveSegment) and comes back with it.
                if (!_pipingsystems.Contains(seg.Owner))
                    _pipingsystems.Add(seg.Owner);
                seg.Owner.AddSegment(seg);
            }
        }

        /// <summary>
        /// Refreshes the stored coordinates of equipment, piping systems and signal lines from the
        /// given flowsheet; annotations and loops are not touched.
        /// </summary>
        public void RecalcObjects(Flowsheet flowsheet)
        {
            foreach (Equipment eq in _equipments)
            {
                eq.UpdateCoordinate(flowsheet);
            }

            foreach (PipingSystem system in _pipingsystems)
            {
                system.UpdateCoordinate(flowsheet);
            }

            foreach (SignalLine lin in _signallines)
            {
                lin.UpdateCoordinate(flowsheet);
            }
        }

        /// <summary>
        /// Runs after loading so each equipment, piping system and annotation can find, through
        /// this P&amp;ID, the objects it refers to. Signal lines and loops are not asked to resolve
        /// here.
        /// </summary>
        void ResolveConnections()
        {
            foreach (Equipment item in _equipments)
            {
                item.ResolveConnections(this);
            }

            foreach (PipingSystem item in _pipingsystems)
            {
                item.ResolveConnections(this);
            }

            foreach (PIDAnnotation item in _annotations)
            {
                item.ResolveConnections(this);
            }
        }

        /// <summary>
        /// Asks every segment of every piping system, and every signal line, to set up its
        /// connection.
        /// </summary>
        void SetupConnections()
        {
            foreach (var line in _pipingsystems)
            {
                foreach (var segment in line.PipingSegments)
                {
                    segment.SetupConnection();
                }
            }

            foreach (SignalLine item in _signallines)
            {
                item.SetupConnection();
            }
        }

        /// <summary>
        /// Writes the model in the order LoadXml can read it: counter, catalog, drawing
        /// annotations, then equipment, piping systems, signal lines and loops.
        /// </summary>
        public void GenXml(XmlDocument doc, XmlNode rootNode)
        {
            // The object counter, read back by LoadConfig, so new IDs after reopening do not
            // repeat saved ones.
            SaveConfig(doc);
            // The catalog goes before every item because LoadXml builds each item with the catalog
            // read so far.
            if (_catalog != null)
                _catalog.GenXml(doc, rootNode);

            SaveDrawing(doc, rootNode);

            foreach (Equipment eq in _equipments)
            {
                eq.GenXml(doc, rootNode);
            }

            foreach (PipingSystem system in _pipingsystems)
            {
                system.GenXml(doc, rootNode);
            }

            foreach (SignalLine ss in _signallines)
            {
                ss.GenXml(doc, rootNode);
            }

            foreach (InstrumentLoop loop in _instrumentloops)
            {
                loop.GenXml(doc, rootNode);
            }
        }

        /// <summary>
        /// Writes XAML for each object list into the stream in list order. Unlike GenXml, it omits
        /// the catalog and the counter.
        /// </summary>
        public void GenXaml(StreamWriter sw, Pfsenv env)
        {
            foreach (Equipment item in _equipments)
            {
                item.GenXaml(env, sw);
            }

            foreach (PipingSystem system in _pipingsystems)
            {
                system.GenXaml(env, sw);
            }

            foreach (SignalLine item in _signallines)
            {
                item.GenXaml(env, sw);
            }

            foreach (PIDAnnotation item in _annotations)
            {
                item.GenXaml(env, sw);
            }

            foreach (InstrumentLoop item in _instrumentloops)
            {
                item.GenXaml(env, sw);
            }
        }

        /// <summary>
        /// Converts the flowsheet's blocks and streams into P&amp;ID objects. With reverse set, it
        /// only rescales icons and returns. A forward call rebuilds the catalog, restarts the
        /// counter at zero, and groups the new segments into piping systems. The object lists are
        /// appended to, not cleared, so a forward call on a P&amp;ID that already holds objects
        /// adds to them.
        /// </summary>
        public void ConvertFromPFD(bool reverse)
        {
            if (!_noIconChange)
            {
                foreach (var obj in _flowsheet.m_objects)
                {
                    if (obj is Stream)
                    {
                        // nothing
                    }
                    else if (obj is Block)
                    {
                        Block block = (Block)obj;
                        if (!String.IsNullOrEmpty(block.m_ModelName))
                        {
                            int ctype = IsPipingComponent(block.m_ModelName);
                            if (ctype == 1 || ctype == 2 || ctype == 3)
                            {
                                // Valves, branches and terminators (categories 1 to 3) are passed
                                // a scale of 0.3 going forward and 1/0.3, about 3.33, in reverse;
                                // equipment and instruments keep their scale.
                                block.SetScale(this.Flowsheet, (reverse) ? 1.0 / 0.3 : 0.3);
                            }
                        }
                    }
                }
            }

            if (reverse)
            {
                return;
            }
            _newobjectcounter = 0;

            // A fresh catalog collects the icons of the converted blocks.
            _catalog = new ShapeCatalog();

            foreach (var obj in _flowsheet.m_objects)
            {
                if (obj is Stream)
                {
                    // nothing
                }
                else if (obj is Block)
                {
                    Block block = (Block)obj;
                    if (!String.IsNullOrEmpty(block.m_ModelName))
                    {
                        // The category decides the object: 0 gives equipment, 4 gives instrument
                        // equipment, and 1, 2, 3 or 5 give an inline piping component.
                        int ctype = IsPipingComponent(block.m_ModelName);
                        if (ctype == 0)
                        {
                            Equipment eq = new Equipment(false, false, this);
                            _equipments.Add(eq);
                            eq.ConvertFromPFD(block, "Equipment", _catalog, Env);
                        }
                        else if (ctype == 4)    // instrument
                        {
                            Equipment eq = new Equipment(false, true, this);
                            _equipments.Add(eq);
                            eq.ConvertFromPFD(block, "InstrumentComponent", _catalog, Env);
                        }
                        else
                        {
                            InlineComponent ic = new InlineComponent(this, "PipingComponent");
                            // Valves and piping instruments keep their model name as component
                            // class. Branches become PipingNetworkBranch and terminators become
                            // Terminator, the class names the later merge steps test for.
                            if (ctype == 1 || ctype == 5) // valve or piping instrument
                            {
                                ic.Common.ComponentClass = block.m_ModelName;
                            }
                            else if (ctype == 2) // branch
                            {
                                ic.Common.ComponentClass = "PipingNetworkBranch";
                            }
                            else // terminator
                            {
                                ic.Common.ComponentClass = "Terminator";
                            }
                            _pipingcomponents.Add(ic);
                            ic.ConvertFromPFD(block, "PipingComponent", _catalog, Env);
                        }
                    }
                }
            }

            // Streams and loops are converted in a second pass, after every block already has its
            // P&ID counterpart.
            foreach (var obj in _flowsheet.m_objects)
            {
                if (obj is Stream)
                {
                    Stream stream = (Stream)obj;
                    if (stream.IsControlStream)
                    {
                        // A control stream becomes a signal line only when m_Route[0] is not
                        // empty; otherwise it is dropped.
                        if (stream.m_Route[0].Count > 0)
                        {
                            SignalLine sl = new SignalLine(this); // they register itself to the owner equipments
                            _signallines.Add(sl);
                            sl.ConvertFromPFD(stream, this);
                        }
                    }
                    else
                    {
                        // Other streams become loose segments in _pipingsegments, waiting to be
                        // grouped into systems below.
                        PipingSegment ps = new PipingSegment(this);
                        _pipingsegments.Add(ps);
                        ps.ConvertFromPFD(stream, this);
                    }
                }
                else if (obj is Loop)
                {
                    InstrumentLoop il = new InstrumentLoop(this);
                    _instrumentloops.Add(il);
                    il.ConvertFromPFD((Loop)obj, this);
                }
            }

            // Order matters here. Components along a line are merged first. Branches and
            // terminators then gather their segments into systems. Remaining loose segments are
            // grouped next, and finally systems that meet at a branch are joined.
            MergePipingSegments();

            ProcessBranches();

            // Each BuildPipingSystem call removes one segment from the front, so the loop ends
            // after as many calls as segments remain.
            while (_pipingsegments.Count > 0)
            {
                BuildPipingSystem();
            }

            MergePipingSystems();

            int n = 0;
            // Systems are numbered in list order after merging; three systems become PipeSys_1,
            // PipeSys_2 and PipeSys_3.
            foreach (PipingSystem system in _pipingsystems)
            {
                system.SetID("PipeSys_" + (++n).ToString());
            }
        }

        /// <summary>
        /// Maps a model name to a category. The tests run in order and the first match wins, so
        /// "PIP_ControlValve" gives 5, not 4 or 1. Other examples: "FSPLIT" ends in SPLIT and gives
        /// 2, "FEED" gives 3, and an unmatched name gives 0, which means equipment.
        /// </summary>
        int IsPipingComponent(string model)
        {
            if (model.StartsWith("PIP_"))
            {
                return 5;   // PipingInstrument
            }
            else if (model.StartsWith("INS_"))
            {
                return 4;   // Instrument
            }
            else if (model == "MIXER" || model == "MixerOp")
            {
                return 2;
            }
            else if (model.EndsWith("SPLIT") || model == "TeeOp")
            {
                return 2;
            }
            else if (model == "VALVE" || model.Contains("ValveOp"))
            {
                return 1;
            }
            else if (model == "FEED" || model == "PROD")
            {
                return 3;
            }
            else if (model == "MaterialStream" || model == "EnergyStream")
            {
                return 3;
            }
            else if (model.Contains("Control"))
            {
                return 4;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Adds a new segment to the first system whose Tag equals owner and connects it between
        /// the two blocks; it returns null when no system matches. Both blocks must be
        /// InlineComponent, since the casts throw InvalidCastException otherwise.
        /// </summary>
        public PipingSegment CreatePipingSegment(Block feed, Block prod, string owner)
        {
            // create a pipingsegment object connecting feed and prod blocks.  used when drag and drop.
            foreach (PipingSystem system in _pipingsystems)
            {
                if (system.Tag == owner)
                {
                    PipingSegment segment = new PipingSegment(this);
                    system.AddSegment(segment);
                    segment.Create((InlineComponent)feed, (InlineComponent)prod);
                    return segment;
                }
            }
            return null;
        }

        /// <summary>
        /// Handles each ordinary inline component; branches and terminators are left for
        /// ProcessBranches. A component with no inlet becomes an inline item of its first outlet
        /// segment, so it must have at least one outlet. Otherwise its first inlet segment is
        /// merged through it, and the first outlet segment is dropped from the loose list.
        /// </summary>
        void MergePipingSegments()
        {
            // merge segments connected by an inline component who is a member of three or more segments
            foreach (var component in _pipingcomponents)
            {
                if (component.Common.ComponentClass == "PipingNetworkBranch" || component.Common.ComponentClass == "Terminator")
                {
                    continue;
                }

                if (component.InletStreams.Count == 0)
                {
                    ((PipingSegment)component.OutletStreams[0]).AddInlineComponent(component, false);
                }
                else
                {
                    ((PipingSegment)component.InletStreams[0]).Merge(component);
                    _pipingsegments.Remove((PipingSegment)component.OutletStreams[0]);
                }
                component.InletStreams.Clear();     // isolate the segments which were connected to this component in the above Merge().  now this component is a rouge component not belonged to any segments.
                component.OutletStreams.Clear();
            }
        }

        /// <summary>
        /// For each branch, the owner of the first piping segment found becomes the keeper. Any
        /// other connected segment owned by a different system has that system removed from the
        /// list and merged into the keeper. For example, a tee joining segments of systems A, B and
        /// A leaves only A, with B merged into it.
        /// </summary>
        void MergePipingSystems()
        {
            // component who connects piping segments which belong different piping systems are now to be owned by the first registered system.
            foreach (var component in _pipingcomponents)
            {
                if (component.Common.ComponentClass != "PipingNetworkBranch")
                {
                    continue;
                }

                PipingSystem sys = null;
                foreach (var stream in component.InletStreams)
                {
                    if (stream is PipingSegment)
                    {
                        PipingSegment seg = (PipingSegment)stream;
                        if (sys == null)
                        {
                            sys = seg.Owner;
                        }
                        else if (seg.Owner != sys)
                        {
                            _pipingsystems.Remove(seg.Owner);
                            sys.Merge(seg.Owner);
                        }
                    }
                }

                foreach (var stream in component.OutletStreams)
                {
                    if (stream is PipingSegment)
                    {
                        PipingSegment seg = (PipingSegment)stream;
                        if (sys == null)
                        {
                            sys = seg.Owner;
                        }
                        else if (seg.Owner != sys)
                        {
                            if (sys == null)
                            {
                                sys = seg.Owner;
                            }
                            else if (seg.Owner != sys)
                            {
                                _pipingsystems.Remove(seg.Owner);
                                sys.Merge(seg.Owner);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each branch or terminator, the first piping segment found (inlets before outlets)
        /// gets the component as an inline item, with the flag true only when that segment is an
        /// outlet. The owner is the last owned segment seen, or a new system if none is owned.
        /// Every unowned segment at the component then joins that owner and leaves the loose list,
        /// so a tee with three unowned segments puts all three in one new system.
        /// </summary>
        void ProcessBranches()
        {
            foreach (var component in _pipingcomponents)
            {
                if (component.Common.ComponentClass != "PipingNetworkBranch" && component.Common.ComponentClass != "Terminator")
                {
                    continue;
                }

                bool tagged = false;
                PipingSystem owner = null;
                foreach (var stream in component.InletStreams)
                {
                    if (stream is PipingSegment)
                    {
                        PipingSegment seg = (PipingSegment)stream;
                        if (!tagged)
                        {
                            seg.AddInlineComponent(component, false);
                            tagged = true;
                        }
                        if (seg.Owner != null)
                        {
                            owner = seg.Owner;
                        }
                    }
                }

                foreach (var stream in component.OutletStreams)
                {
                    if (stream is PipingSegment)
                    {
                        PipingSegment seg = (PipingSegment)stream;
                        if (!tagged)
                        {
                            seg.AddInlineComponent(component, true);
                            tagged = true;
                        }
                        if (seg.Owner != null)
                        {
                            owner = seg.Owner;
                        }
                    }
                }

                if (owner == null)
                {
                    owner = new PipingSystem(this);
                    _pipingsystems.Add(owner);
                }

                foreach (var stream in component.InletStreams)
                {
                    if (stream is PipingSegment)
                    {
                        PipingSegment seg = (PipingSegment)stream;
                        if (seg.Owner == null)
                        {
                            owner.AddSegment(seg);
                            _pipingsegments.Remove(seg);
                        }
                    }
                }

                foreach (var stream in component.OutletStreams)
                {
                    if (stream is PipingSegment)
                    {
                        PipingSegment seg = (PipingSegment)stream;
                        if (seg.Owner == null)
                        {
                            owner.AddSegment(seg);
                            _pipingsegments.Remove(seg);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes the first loose segment. Between two equipment items it forms a system on its own;
        /// with equipment at one end only, the other end decides through MergeToSystem. A segment
        /// with no equipment at either end is removed from the list without joining a system.
        /// </summary>
        void BuildPipingSystem()
        {
            var segment = _pipingsegments[0];
            _pipingsegments.RemoveAt(0);
            if (segment.Source is Equipment && segment.Sink is Equipment)
            {
                PipingSystem system = new PipingSystem(this);
                _pipingsystems.Add(system);
                system.AddSegment(segment);
            }
            else if (segment.Source is Equipment)
            {
                MergeToSystem(segment, segment.Sink);
            }
            else if (segment.Sink is Equipment)
            {
                MergeToSystem(segment, segment.Source);
            }
        }

        /// <summary>
        /// Joins segment to the system of the first other owned segment at block, checking inlets
        /// before outlets; if there is none, a new system is created for it. The foreach casts
        /// every stream to PipingSegment, so the block's inlet and outlet lists must hold only
        /// piping segments.
        /// </summary>
        void MergeToSystem(PipingSegment segment, PIDBlock block)
        {
            foreach (PipingSegment seg in block.InletStreams)
            {
                if (seg != segment && seg.Owner != null)
                {
                    seg.Owner.AddSegment(segment); // merge
                    return;
                }
            }

            foreach (PipingSegment seg in block.OutletStreams)
            {
                if (seg != segment && seg.Owner != null)
                {
                    seg.Owner.AddSegment(segment); // merge
                    return;
                }
            }

            PipingSystem system = new PipingSystem(this);
            _pipingsystems.Add(system);
            system.AddSegment(segment);
        }

        /// <summary>
        /// Adds an empty system with the given ID and returns it.
        /// </summary>
        public PipingSystem CreatePipingSystem(string name)
        {
            // used in MovingObject.cs : AddPipingSystem()

            PipingSystem system = new PipingSystem(this);
            _pipingsystems.Add(system);

            system.SetID(name);

            return system;
        }

        /// <summary>
        /// Only takes the system out of the list; its segments are not changed here.
        /// </summary>
        public void RemovePipingSystem(PipingSystem system)
        {
            _pipingsystems.Remove(system);
        }

        /// <summary>
        /// Looks the block up by name with the BLOCK class and does nothing when no block matches.
        /// </summary>
        public void Reconnect(string name, int side, PIDStream oldstream, PIDStream newstream)
        {
            PIDBlock item = (PIDBlock)SearchBlock(name, Pfsobj.BLOCK);
            if (item != null)
            {
                item.Reconnect(side, oldstream, newstream);
            }
        }

        /// <summary>
        /// For example "P101-A": equipment matches on "P101" or on the full name, while inline
        /// components match only on the full name. The first match wins, and null means none
        /// matched. A dash at position 0 leaves the name whole.
        /// </summary>
        public PIDBlock SearchBlock(string name)
        {
            // module
            string mName = name;
            int index = name.IndexOf('-');
            if (index >= 1)
            {
                mName = name.Substring(0, index);
            }

            foreach (Equipment eq in _equipments)
            {
                if (eq.MatchID(mName) || eq.MatchID(name))
                {
                    return eq;
                }
            }

            foreach (InlineComponent comp in _pipingcomponents)
            {
                if (comp.MatchID(name))
                {
                    return comp;
                }
            }

            return null;
        }

        /// <summary>
        /// Blocks: equipment by ID or by name followed by a dash, then components inside piping
        /// systems. Streams: loose segments, then system segments, then signal lines. Any other
        /// class value returns null.
        /// </summary>
        public Block SearchBlock(string name, int oclass)
        {
            // oclass: Block - 1, Stream - 2, Loop - 3  used in this.Flowsheet.PostDeleteEvent() but not used

            if (oclass == Pfsobj.BLOCK)
            {
                foreach (Equipment eq in _equipments)
                {
                    if (eq.MatchID(name) || name.StartsWith(eq.Name + "-"))
                    {
                        return eq;
                    }
                }

                foreach (PipingSystem system in _pipingsystems)
                {
                    PIDBlock comp = system.SearchComponent(name);
                    if (comp != null)
                    {
                        return comp;
                    }
                }
            }
            else if (oclass == Pfsobj.STREAM)
            {
                foreach (PipingSegment seg in _pipingsegments)
                {
                    if (seg.Name == name)
                    {
                        return seg;
                    }
                }

                foreach (PipingSystem system in _pipingsystems)
                {
                    Stream stream = system.SearchSegment(name);
                    if (stream != null)
                    {
                        return stream;
                    }
                }

                foreach (SignalLine seg in _signallines)
                {
                    if (seg.Name == name)
                    {
                        return seg;
                    }
                }
            }
            else if (oclass == 3)
            {
                foreach (InstrumentLoop loop in _instrumentloops)
                {
                    if (loop.Tag == name)
                    {
                        return loop;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Looks inside each equipment first, then inside each piping system, and returns the first
        /// component with this id, or null.
        /// </summary>
        public PIDBlock SearchConnectEnd(string id)
        {
            // used in Flowsheet.PID_Collect()
            foreach (Equipment eq in _equipments)
            {
                PIDBlock item = eq.SearchComponent(id);
                if (item != null)
                {
                    return item;
                }
            }

            foreach (PipingSystem system in _pipingsystems)
            {
                PIDBlock item = system.SearchComponent(id);
                if (item != null)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches the system ID exactly; LoadABEXml uses it to find the system named by MainPipe.
        /// </summary>
        public PipingSystem SearchPipingSystem(string id)
        {
            foreach (PipingSystem system in _pipingsystems)
            {
                if (system.GetID == id)
                {
                    return system;
                }
            }
            return null;
        }

        /// <summary>
        /// Searches only the loose segments by name; segments already placed in a system are not
        /// found here.
        /// </summary>
        public PipingSegment SearchSegment(string id)
        {
            foreach (PipingSegment seg in _pipingsegments)
            {
                if (seg.Name == id)
                {
                    return seg;
                }
            }
            return null;
        }

        /// <summary>
        /// Widens a bounding box from the sentinels ±1e30 over equipment, systems, signal lines and
        /// annotations. With bWorld set, sizes are taken through Env and stored directly on Env.
        /// Without it, the box and maximum diameter are kept in fields, segments are recolored, and
        /// Env gets the box divided by 100, so maxx 25000 becomes 250. With no objects, the
        /// sentinels remain.
        /// </summary>
        public void CalcSize(bool bWorld)
        {
            double minx = 1e30;
            double miny = 1e30;
            double maxx = -1e30;
            double maxy = -1e30;

            double maxDiameter = 0;
            // In model mode env is null; annotations then add nothing, because
            // PIDAnnotation.GetSize only acts when given an env.
            Pfsenv env = (bWorld) ? Env : null;

            foreach (Equipment eq in _equipments)
            {
                eq.GetSize(env, ref minx, ref miny, ref maxx, ref maxy);
            }

            foreach (PipingSystem system in _pipingsystems)
            {
                system.GetSize(env, ref minx, ref miny, ref maxx, ref maxy, ref maxDiameter, bWorld);
            }

            foreach (SignalLine lin in _signallines)
            {
                lin.GetSize(env, ref minx, ref miny, ref maxx, ref maxy, bWorld);
            }

            foreach (PIDAnnotation ann in _annotations)
            {
                ann.GetSize(env, ref minx, ref miny, ref maxx, ref maxy);
            }

            if (!bWorld)
            {
                _minx = minx;
                _maxx = maxx;
                _miny = miny;
                _maxy = maxy;

                // Unlike UpdateMaxDiameter, this can lower the maximum, since it replaces it with
                // the value just measured.
                _maxDiameter = maxDiameter;

                foreach (PipingSystem system in _pipingsystems)
                {
                    foreach (PipingSegment p in system.PipingSegments)
                    {
                        p.SetColorAndWidth();
                    }
                }
            }

            // env is reassigned because it is null in model mode, while Env's extent is updated in
            // both modes.
            env = Flowsheet.Env;
            if (bWorld)
            {
                env.m_minx = (float)minx;
                env.m_miny = (float)miny;
                env.m_maxx = (float)maxx;
                env.m_maxy = (float)maxy;
            }
            else
            {
                env.m_minx = (float)(minx / 100.0);
                env.m_miny = (float)(miny / 100.0);
                env.m_maxx = (float)(maxx / 100.0);
                env.m_maxy = (float)(maxy / 100.0);
            }
        }

        /// <summary>
        /// Recomputes the largest segment diameter. When it differs from the stored value, the
        /// field is zeroed first because UpdateMaxDiameter only raises it: going from 200 to 150,
        /// zeroing lets 150 be stored and the segments recolored. When the values are equal,
        /// nothing is redrawn.
        /// </summary>
        public void ScanMaxDiameter()
        {
            double maxDiameter = 0.0;
            foreach (PipingSystem system in _pipingsystems)
            {
                foreach (PipingSegment segment in system.PipingSegments)
                {
                    double diameter = segment.GetDiameter();
                    if (diameter > maxDiameter)
                    {
                        maxDiameter = diameter;
                    }
                }
            }

            if (maxDiameter != _maxDiameter)
            {
                _maxDiameter = 0;
                UpdateMaxDiameter(maxDiameter);
            }
        }

        /// <summary>
        /// Returns x unchanged; only Y is flipped.
        /// </summary>
        public double ConvCoordX(double x)
        {
            return x;
        }

        /// <summary>
        /// Flips Y against the top of the extent, so _maxy 500 and y 120 give 380. CalcSize(false)
        /// must run first so _maxy is current.
        /// </summary>
        public double ConvCoordY(double y)
        {
            return _maxy - y;
        }
    }

    // used only when importing from PES
    public class PIDAnnotation : PIDBlock
    {
        /// <summary>
        /// Set once the device position has been turned into world coordinates, so repeated sizing
        /// does not convert it again.
        /// </summary>
        bool _worldcoordinateset;

        public PIDAnnotation(PID parent) : base(parent)
        {
        }

        /// <summary>
        /// Converts the device position _x, _y into world coordinates once and stores the result as
        /// the first entry of m_bx and m_by. Later calls keep that result even if env has changed
        /// since.
        /// </summary>
        public void SetCoordinate(Pfsenv env)
        {
            // at this point, we do not know the calling context...whether the caller has already created mesh or not.
            if (!_worldcoordinateset)
            {
                double x, y;
                env.DvcToWc(_x, _y, out x, out y);
                m_bx[0] = (float)x;
                m_by[0] = (float)y;
                _worldcoordinateset = true;
            }
        }

        /// <summary>
        /// Wraps the shared GenXaml2 output in a yy:PIDAnnotation element carrying the component
        /// ID.
        /// </summary>
        public override void GenXaml(Pfsenv env, StreamWriter writer)
        {
            writer.WriteLine("<yy:PIDAnnotation ID=\"" + _common.ID + "\">");
            GenXaml2(env, writer, 0, false, false, true);
            writer.WriteLine("</yy:PIDAnnotation>");
        }

        /// <summary>
        /// Writes a Component element under root, filled by the common ISO writer.
        /// </summary>
        public void SaveISO(XmlDocument doc, XmlNode root)
        {
            var node = AddElement(doc, "Component", root);
            SaveISOCommon(doc, node);
        }

        /// <summary>
        /// Contributes only when an env is given; with the null env that CalcSize(false) passes,
        /// the box is unchanged. Otherwise the single stored point widens the box, so an annotation
        /// counts as a point, not an area.
        /// </summary>
        public override void GetSize(Pfsenv env, ref double minx, ref double miny, ref double maxx, ref double maxy)
        {
            if (env != null)
            {
                SetCoordinate(env);
                if (m_bx[0] < minx) minx = m_bx[0];
                if (m_bx[0] > maxx) maxx = m_bx[0];
                if (m_by[0] < miny) miny = m_by[0];
                if (m_by[0] > maxy) maxy = m_by[0];
            }
        }
    }
}
