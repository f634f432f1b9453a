/*
 * Loads a process-flowsheet stream's data, connections and drawn route from three inputs:
 * HYSYS-style XML (LoadHysys2), the database stream held in m_acsStream (LoadHysysFromAdb,
 * LoadAds, LoadPropertyFromAdb, LoadComposition), and KBase XML (LoadKBaseXml with LoadConn and
 * LoadRoute). It also writes an empty KBase skeleton back out (InsertKBaseXml). Every loader
 * appends route vertices to a shared list, m_Route[m_nIndex] or m_Route[0]. Most of them then walk
 * that list so each vertex takes its attribute from the one before it. A missing source or sink
 * port marks the stream as a terminal of a given kind. GetModifier and GetOrientation work the
 * other way: they hit-test a point against the loaded route and report which way the segment under
 * it runs.
 */
using System;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Xml;
using System.Xml.Linq;
using AspenTech.Adb.Acs;
using AspenTech.Adb.Dictionary;

namespace pfslib
{
    public partial class Stream : Block
    {
        /// <summary>
        /// Returns the corner type of the route segment under world point (x, y), or 0 when nothing
        /// is hit. With searchsuper set, the whole query is handed to the base stream when there is
        /// one. Otherwise the main route is tried first, then each split stream, and the first hit
        /// wins.
        /// </summary>
        public int GetModifier(Pfsenv env, float x, float y, bool searchsuper = false)
        {
            if (searchsuper && m_baseStream != null)
            {
                return m_baseStream.GetModifier(env, x, y, searchsuper);
            }
            int xx, yy;
            // GetOrientation measures distances in device units, so the world point is converted
            // before any test.
            env.WcToDvc(x, y, out xx, out yy);
            char inattr, outattr;
            int modi = GetOrientation(ref xx, ref yy, out inattr, out outattr, 1);
            // Without a split-stream search, the main route's result is returned even when it is
            // 0.
            if (!searchsuper || m_splitStreams == null)
            {
                return modi;
            }
            // A hit always sets both attributes to non-space values, so this test means "the main
            // route was hit".
            if (inattr != ' ' && outattr != ' ')
            {
                return modi;
            }
            // A miss leaves xx and yy unchanged, so each split stream is tested against the same
            // converted point.
            foreach (Stream stm in m_splitStreams)
            {
                modi = stm.GetOrientation(ref xx, ref yy, out inattr, out outattr, 1);
                if (inattr != ' ' && outattr != ' ')
                {
                    return modi;
                }
            }
            return 0;
        }
        /// <summary>
        /// Walks consecutive vertex pairs of the current route and treats each pair as a vertical
        /// or horizontal segment. A point hits a segment when it lies within 4 device units across
        /// the segment and between its two ends, inclusive. The first hit fixes inattr. Each later
        /// hit overwrites outattr and, only when direction is 1, the returned corner type. An empty
        /// or one-vertex route returns 0 with both attributes left as spaces.
        /// </summary>
        public virtual int GetOrientation(ref int xx, ref int yy, out char inattr, out char outattr, int direction = 1)
        {
            int cx = 0, cy = 0;
            int modi = 0;
            inattr = ' ';
            outattr = ' ';
            bool dsp = false;
            bool first = true;
            // Each iteration compares the previous vertex (cx, cy) with the current one (nx, ny).
            foreach (Vector v in m_Route[m_nIndex])
            {
                if (first)
                {
                    cx = v.m_nX; cy = v.m_nY;
                    first = false;
                    continue;
                }
                int nx = v.m_nX; int ny = v.m_nY;
                // A pair with equal x counts as vertical, and this includes a zero-length pair
                // where both coordinates match.
                if (nx == cx)
                {
                    // The product is zero or negative only when yy lies between ny and cy.
                    // Example: segment (10,0) to (10,20) and point (12,5) give |12-10| = 2 and
                    // (20-5)*(0-5) = -75, so the point hits.
                    if (Math.Abs(xx - nx) <= 4 &&
                            (ny - yy) * (cy - yy) <= 0)
                    {
                        if (ny > cy)
                        {
                            if (!dsp)
                            {
                                inattr = 'u';
                            }
                            outattr = 'd';
                            // With direction 1 the last hit segment decides the result. With any
                            // other value only the first hit counts.
                            if (!dsp || direction == 1)
                            {
                                modi = (int)ScanState.CornerType.UP;
                            }
                        }
                        else // ny<=cy
                        {
                            if (!dsp)
                            {
                                inattr = 'd';
                            }
                            outattr = 'u';
                            if (!dsp || direction == 1)
                            {
                                modi = (int)ScanState.CornerType.DOWN;
                            }
                        }
                        // The point snaps onto the hit segment, so later segments are tested with
                        // the corrected x, and the caller receives it through the ref parameter.
                        xx = nx;
                        dsp = true;
                    }
                }
                else if (ny == cy)
                {
                    // Mirrors the vertical case for a horizontal pair. Here the tolerance applies
                    // to y and the betweenness test applies to x.
                    if (Math.Abs(yy - ny) <= 4 && (nx - xx) * (cx - xx) <= 0)
                    {
                        if (nx > cx)
                        {
                            if (!dsp)
                            {
                                inattr = 'l';
                            }
                            outattr = 'r';
                            if (!dsp || direction == 1)
                            {
                                modi = (int)ScanState.CornerType.LEFT;
                            }
                        }
                        else // nx<=cx
                        {
                            if (!dsp)
                            {
                                inattr = 'r';
                            }
                            outattr = 'l';
                            if (!dsp || direction == 1)
                            {
                                modi = (int)ScanState.CornerType.RIGHT;
                            }
                        }
                        // The point snaps onto the horizontal segment's y, for the same reason as
                        // the x snap above.
                        yy = ny;
                        dsp = true;
                    }
                }
                // The current vertex becomes the start of the next segment, whether or not this
                // one was hit.
                cx = nx;
                cy = ny;
            }
            return modi;
        }
        /// <summary>
        /// Loads a stream from a HYSYS XML node. When the database holds a drawn stream and route
        /// for it (acs), nozzle geometry in the XML is ignored and the route is taken from the
        /// database instead. Afterwards composition is read, vertex attributes are chained, and
        /// terminal kind is set from the ports that were found.
        /// </summary>
        internal override void LoadHysys2(XmlNode root, Flowsheet sheet, AcsPfsBlock acsblock)
        {
            // acs is computed before the base loader runs and decides both whether Nozzle nodes
            // are skipped and whether the database route is copied.
            bool acs = (m_acsStream != null &&
                m_acsStream.PfsStream.Record != null && m_acsStream.PfsStream.Route.Record != null);
            base.LoadHysys2(root, sheet, acsblock);
            if (m_ModelName == "EnergyStream")// "Energy Stream"
            {
                m_nStrClass = 1;
            }
            else if (m_ModelName == "") // control signal
            {
                m_nStrClass = (int)StreamClass.INFORMATION;
            }
            string rotation = "";
            string labpos1 = "";
            string labpos2 = "";
            // rotation and label positions are read as children are met, so they only affect
            // CheckReverse for Nozzle nodes that come after them in document order.
            foreach (XmlNode node in root.ChildNodes)
            {
                String name = node.Name;
                switch (name)
                {
                    case "rotation":
                        rotation = node.InnerText;
                        break;
                    case "labpos1":
                        labpos1 = node.InnerText;
                        break;
                    case "labpos2":
                        labpos2 = node.InnerText;
                        break;
                    case "Nozzle":
                        // A nozzle with no child nodes carries neither a partner nozzle nor
                        // points, so it is skipped.
                        if (acs || node.ChildNodes.Count <= 0)
                            break;
                        string type = node.Attributes["type"].Value;
                        bool bReverse = CheckReverse(node, type, rotation, labpos1, labpos2);
                        LoadNozzle(node, type, bReverse, acs);
                        break;
                    case "vaporfraction":
                        // When a database stream exists its values win over the XML text, even if
                        // acs is false. The XML element only decides that the value is read at
                        // all.
                        if (m_acsStream != null)
                        {
                            m_vaporfraction = convnullable(m_acsStream.VaporFraction);
                        }
                        else
                        {
                            m_vaporfraction = GetDouble(node);
                        }
                        // Phase follows from exact equality. A vapor fraction of exactly 0.0 gives
                        // LIQUID, exactly 1.0 gives VAPOR, and anything else, such as 0.3, gives
                        // MIXED.
                        if (m_vaporfraction == 0.0)
                        {
                            m_phase = (int)ScanState.PhaseType.LIQUID;
                        }
                        else if (m_vaporfraction == 1.0)
                        {
                            m_phase = (int)ScanState.PhaseType.VAPOR;
                        }
                        else
                        {
                            m_phase = (int)ScanState.PhaseType.MIXED;
                        }
                        break;
                    case "massflow":
                        if (m_acsStream != null)
                        {
                            m_totalFlow = convnullable(m_acsStream.MassFlow);
                        }
                        else
                        {
                            m_totalFlow = GetDouble(node);
                        }
                        break;
                    case "massflowUnit":
                        flowunit = node.InnerText;
                        break;
                    case "temperature":
                        if (m_acsStream != null)
                        {
                            m_temperature = convnullable(m_acsStream.Temperature);
                        }
                        else
                        {
                            m_temperature = GetDouble(node);
                        }
                        break;
                    case "temperatureUnit":
                        m_tempUnit = node.InnerText;
                        break;
                    case "pressure":
                        if (m_acsStream != null)
                        {
                            m_pressure = convnullable(m_acsStream.Pressure);
                        }
                        else
                        {
                            m_pressure = GetDouble(node);
                        }
                        break;
                    case "pressureUnit":
                        m_presUnit = node.InnerText;
                        break;
                }
            }
            if (acs)
            {
                // Index 0 is the source end and index 1 the destination end. A connection whose
                // record is null is left unset, which later makes the stream a terminal.
                AcsConnection conn = m_acsStream.Source;
                if (conn.Record != null)
                {
                    SetIOBlock(0, conn.Block.ID);
                    LoadAdsConnection(0, m_acsStream.PfsStream.SourcePort);
                }
                conn = m_acsStream.Destination;
                if (conn.Record != null)
                {
                    SetIOBlock(1, conn.Block.ID);
                    LoadAdsConnection(1, m_acsStream.PfsStream.SinkPort);
                }
                AcsRoute route = m_acsStream.PfsStream.Route;
                // Database route points are appended in stored order with a blank attribute. The
                // chaining pass below fills in their attributes.
                for (int i = route.Points.Length, j = 0; j < i; j++)
                {
                    AcsCoordinate coord = route.Points.ValueAtLocation(j);
                    Vector v = new Vector((float)coord.X, (float)coord.Y, ' ');
                    m_Route[m_nIndex].Add(v);
                }
            }
            XmlNodeList deflist;
            deflist = root.SelectNodes("Composition");
            // Composition is read only when there is a positive total flow, because each component
            // rate is total flow times mass fraction. For example, 100 times 0.25 gives 25.
            if (deflist.Count > 0 && m_totalFlow > 0.0)
            {
                // The first stream with composition data defines the flowsheet's component list.
                // Later streams reuse it.
                if (sheet.Ncomp == 0)
                {
                    sheet.ExtractComponents(deflist);
                }
                m_flowcomposition_mass = new double[deflist.Count];
                m_flowrate = new double[deflist.Count];
                int ii = 0;
                foreach (XmlNode node in deflist)
                {
                    double fraction = GetDouble(node.SelectSingleNode("massfraction"));
                    m_flowcomposition_mass[ii] = fraction;
                    m_flowrate[ii] = m_totalFlow * m_flowcomposition_mass[ii];
                    ii++;
                }
            }
            if (!acs)
            {
                // A phase still at 0 with no mole composition means no property data came from the
                // XML, so the database is tried. LoadPropertyFromAdb returns at once when there is
                // no database stream.
                if (m_phase == 0 && m_flowcomposition == null)
                {
                    LoadPropertyFromAdb();
                }
                SaveAds();
            }
            Vector vp = null;
            int size = m_Route[m_nIndex].Count;
            // Each vertex after the first derives its attribute from its predecessor, so this pass
            // has to follow every route change.
            for (int ii = 0; ii < size; ii++)
            {
                Vector v = m_Route[m_nIndex][ii];
                if (ii > 0)
                {
                    v.SetAttrib(vp);
                }
                vp = v;
            }
            // With neither port known the stream becomes a control signal and gets a default
            // route. With one missing port it becomes an information or material terminal. In
            // these cases the sheet registers it as a terminal and the icon is dropped. When both
            // ports exist, m_nTerminal is left as it was.
            if (m_sourceport == null && m_sinkport == null)
            {
                m_nTerminal = (int)ScanState.StreamType.CONTROLSIGNAL;
                DefaultRoute(0);
                sheet.AddTerminal(this, root, true);
                m_icon = null;
            }
            else if (m_sourceport == null)
            {
                m_nTerminal = (int)ScanState.StreamType.INFORMATION;
                sheet.AddTerminal(this, root, true);
                m_icon = null;
            }
            else if (m_sinkport == null)
            {
                m_nTerminal = (int)ScanState.StreamType.MATERIAL;
                sheet.AddTerminal(this, root, true);
                m_icon = null;
            }
        }
        /// <summary>
        /// Same loading flow as LoadHysys2 without any XML. Properties come only from the database.
        /// Source and destination blocks are set whenever the connection record exists, but port
        /// details and the route need the drawn stream record.
        /// </summary>
        internal override void LoadHysysFromAdb(Flowsheet sheet, AcsPfsBlock acsblock)
        {
            base.LoadHysysFromAdb(sheet, acsblock);
            if (m_ModelName == "EnergyStream")// "Energy Stream"
            {
                m_nStrClass = 1;
            }
            else if (m_ModelName == "") // control signal
            {
                m_nStrClass = (int)StreamClass.INFORMATION;
            }
            LoadPropertyFromAdb();
            AcsConnection conn = m_acsStream.Source;
            if (conn.Record != null)
            {
                SetIOBlock(0, conn.Block.ID);
                if (m_acsStream.PfsStream.Record != null)
                {
                    LoadAdsConnection(0, m_acsStream.PfsStream.SourcePort);
                }
            }
            conn = m_acsStream.Destination;
            if (conn.Record != null)
            {
                SetIOBlock(1, conn.Block.ID);
                if (m_acsStream.PfsStream.Record != null)
                {
                    LoadAdsConnection(1, m_acsStream.PfsStream.SinkPort);
                }
            }
            if (m_acsStream.PfsStream.Record != null)
            {
                AcsRoute route = m_acsStream.PfsStream.Route;
                for (int i = route.Points.Length, j = 0; j < i; j++)
                {
                    AcsCoordinate coord = route.Points.ValueAtLocation(j);
                    Vector v = new Vector((float)coord.X, (float)coord.Y, ' ');
                    m_Route[m_nIndex].Add(v);
                }
            }
            {
                // Chains each vertex's attribute to its predecessor, as in the other loaders.
                Vector vp = null;
                int size = m_Route[m_nIndex].Count;
                for (int ii = 0; ii < size; ii++)
                {
                    Vector v = m_Route[m_nIndex][ii];
                    if (ii > 0)
                    {
                        v.SetAttrib(vp);
                    }
                    vp = v;
                }
            }
            if (m_sourceport == null && m_sinkport == null)
            {
                m_nTerminal = (int)ScanState.StreamType.CONTROLSIGNAL;
                DefaultRoute(0);
                // No XML node exists on this path, so the terminal is registered with null.
                sheet.AddTerminal(this, null, true);
                m_icon = null;
            }
            else if (m_sourceport == null)
            {
                m_nTerminal = (int)ScanState.StreamType.INFORMATION;
                sheet.AddTerminal(this, null, true);
                m_icon = null;
            }
            else if (m_sinkport == null)
            {
                m_nTerminal = (int)ScanState.StreamType.MATERIAL;
                sheet.AddTerminal(this, null, true);
                m_icon = null;
            }
        }
        /// <summary>
        /// Copies vapor fraction, phase, temperature, pressure and mass flow from the database
        /// stream, then loads composition. Unit names are taken from the parent flowsheet's
        /// defaults when it has any. Otherwise the current unit strings are kept.
        /// </summary>
        public void LoadPropertyFromAdb()
        {
            if (m_acsStream == null)
                return;
            m_vaporfraction = convnullable(m_acsStream.VaporFraction);
            if (m_vaporfraction == 0.0)
            {
                m_phase = (int)ScanState.PhaseType.LIQUID;
            }
            else if (m_vaporfraction == 1.0)
            {
                m_phase = (int)ScanState.PhaseType.VAPOR;
            }
            else
            {
                m_phase = (int)ScanState.PhaseType.MIXED;
            }
            // For non-HYSYS blocks the first substream supplies the values. HYSYS blocks, or
            // streams without substreams, use the stream-level values.
            if (!m_bHysysBlock && m_acsStream.Substreams.Length > 0)
            {
                AcsSubstream subs = m_acsStream.Substreams.ValueAtLocation(0);
                m_temperature = convnullable(subs.Temperature);
                m_pressure = convnullable(subs.Pressure);
                m_totalFlow = convnullable(subs.MassFlow);
            }
            else
            {
                m_temperature = convnullable(m_acsStream.Temperature);
                m_pressure = convnullable(m_acsStream.Pressure);
                m_totalFlow = convnullable(m_acsStream.MassFlow);
            }
            if (m_parent.DefaultUnit != null)
            {
                m_tempUnit = m_parent.DefaultUnit[(int)Const.DefUnit.Temperature];
                m_presUnit = m_parent.DefaultUnit[(int)Const.DefUnit.Pressure];
                flowunit = m_parent.DefaultUnit[(int)Const.DefUnit.MassFlow];
            }
            LoadComposition();
        }
        /// <summary>
        /// Fills mass and mole fraction arrays from the first substream only, reading each fraction
        /// by the component at the same position in the flowsheet's component list. Without
        /// substreams the existing arrays are kept. The parent's m_masscomposition and
        /// m_molecomposition flags record which kinds of fraction exist.
        /// </summary>
        private void LoadComposition()
        {
            if (m_acsStream.Substreams.Length > 0)
            {
                AcsSubstream subs = m_acsStream.Substreams.ValueAtLocation(0);
                int ncompmass = subs.MassFractions.Length;
                int ncompmole = subs.MoleFractions.Length;

                AcsComponents comps = m_parent.AdbTopRec.ComponentList;
                if (ncompmass > 0)
                {
                    m_parent.m_masscomposition = true;
                    m_flowcomposition_mass = new double[ncompmass];
                    m_flowrate = new double[ncompmass];
                    for (int ii = 0; ii < ncompmass; ii++)
                    {
                        m_flowcomposition_mass[ii] = (double)subs.MassFractions.ObjectValueAt(
                            comps.Components.ValueAtLocation(ii));
                        m_flowrate[ii] = m_totalFlow * m_flowcomposition_mass[ii];
                    }
                }
                // Component rates come from mass fractions when there are any. Only when there are
                // none are m_flowrate values computed from the mole fractions. For example, 0 mass
                // and 3 mole fractions give a 3-entry m_flowrate of m_totalFlow times each mole
                // fraction.
                if (ncompmole > 0)
                {
                    m_parent.m_molecomposition = true;
                    m_flowcomposition = new double[ncompmole];
                    if (ncompmass == 0)
                    {
                        m_flowrate = new double[ncompmole];
                    }
                    for (int ii = 0; ii < ncompmole; ii++)
                    {
                        m_flowcomposition[ii] = (double)subs.MoleFractions.ObjectValueAt(
                            comps.Components.ValueAtLocation(ii));
                        if (ncompmass == 0)
                        {
                            m_flowrate[ii] = m_totalFlow * m_flowcomposition[ii];
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Decides whether a nozzle's points must be reversed, using the parent node's box. An
        /// "out" nozzle tests its first point and any other type tests its last. The result is
        /// false when that point lies inside the parent's X, Y, Width, Height rectangle with edges
        /// inclusive, and true when it lies outside. With no Point children it returns false.
        /// </summary>
        private bool CheckReverse(XmlNode node, string type)
        {
            bool reverse = true;
            XmlNodeList list;
            list = node.SelectNodes("Point");
            if (list.Count == 0)
            {
                return false;
            }
            XmlNode n;
            if (type == "out")
            {
                n = list[0];
            }
            else
            {
                n = list[list.Count - 1];
            }
            double x = GetDouble(n.SelectSingleNode("X"));
            double y = GetDouble(n.SelectSingleNode("Y"));
            XmlNode p = node.ParentNode;
            double parentx = GetDouble(p.SelectSingleNode("X"));
            double parenty = GetDouble(p.SelectSingleNode("Y"));
            double w = GetDouble(p.SelectSingleNode("Width"));
            double h = GetDouble(p.SelectSingleNode("Height"));
            if (x >= parentx && x <= parentx + w && y >= parenty && y <= parenty + h)
            {
                reverse = false;
            }
            return reverse;
        }
        /// <summary>
        /// HYSYS variant of the reverse test. An "in" nozzle checks its first point, any other type
        /// its last. That point's coordinate text is compared with the two label positions: Y when
        /// rotation is "1", X otherwise. A match means reverse. The comparison is between strings,
        /// so "10" and "10.0" do not match.
        /// </summary>
        private bool CheckReverse(XmlNode node, string type, string rotation,
                string labpos1, string labpos2)
        {
            bool reverse = false;
            XmlNodeList list;
            list = node.SelectNodes("Point");
            XmlNode n;
            if (type == "in")
            {
                n = list[0];
            }
            else
            {
                n = list[list.Count - 1];
            }
            string x = n.SelectSingleNode("X").InnerText;
            string y = n.SelectSingleNode("Y").InnerText;
            if (rotation == "1")
            {
                if (y == labpos1 || y == labpos2)
                {
                    reverse = true;
                }
            }
            else
            {
                if (x == labpos1 || x == labpos2)
                {
                    reverse = true;
                }
            }
            return reverse;
        }
        /// <summary>
        /// Reads a nozzle's partner connection and route points. poscount is the route length on
        /// entry, so reversed points go after any earlier points but in reverse order. For example,
        /// existing [p0, p1] plus nozzle points A, B, C give [p0, p1, C, B, A].
        /// </summary>
        private void LoadNozzle(XmlNode root, string type, bool bReverse, bool bFromAds)
        {
            int poscount = m_Route[m_nIndex].Count;
            foreach (XmlNode node in root.ChildNodes)
            {
                String name = node.Name;
                switch (name)
                {
                    case "OtherNozzle":
                        String owner;
                        // The partner block is named by the "block" attribute when present,
                        // otherwise by "owner".
                        if (node.Attributes["block"] != null)
                        {
                            owner = node.Attributes["block"].Value;
                        }
                        else
                        {
                            owner = node.Attributes["owner"].Value;
                        }
                        String portname = node.Attributes["name"].Value;
                        // An "in" nozzle links to the upstream block as source (index 0). Any
                        // other type links as sink (index 1).
                        if (type == "in")
                        {
                            SetIOBlock(0, owner);
                            m_sourceport = portname;
                        }
                        else
                        {
                            SetIOBlock(1, owner);
                            m_sinkport = portname;
                        }
                        break;
                    case "Point":
                        // When the route comes from the database, XML points are ignored so
                        // vertices are not duplicated.
                        if (bFromAds)
                            break;
                        string xx = node.SelectSingleNode("X").InnerText;
                        string yy = node.SelectSingleNode("Y").InnerText;
                        Vector v = new Vector(xx, yy);
                        if (bReverse)
                        {
                            m_Route[m_nIndex].Insert(poscount, v);
                            continue;
                        }
                        else
                        {
                            m_Route[m_nIndex].Add(v);
                        }
                        break;
                }
            }
            // Re-chains attributes over the whole route, so points from earlier nozzles are
            // recomputed too.
            if (!bFromAds)
            {
                Vector vp = null;
                int size = m_Route[m_nIndex].Count;
                for (int ii = 0; ii < size; ii++)
                {
                    Vector v = m_Route[m_nIndex][ii];
                    if (ii > 0)
                    {
                        v.SetAttrib(vp);
                    }
                    vp = v;
                }
            }
        }
        /// <summary>
        /// Builds a control-signal stream from a block's signal node, with the owning block at one
        /// end. The ID encodes direction and owner. An "out" nozzle makes the owner the source,
        /// anything else the sink. The port name is the "name" child, which must come before the
        /// Nozzle in document order to be used.
        /// </summary>
        internal void LoadControlSignal(XmlNode root, Flowsheet sheet, String owner)
        {
            m_ModelName = "ControlSignal";
            m_bNoLabel = true;
            m_nStrClass = (int)StreamClass.INFORMATION;
            string type = "";
            string name = "";
            foreach (XmlNode node in root.ChildNodes)
            {
                switch (node.Name)
                {
                    case "name":
                        name = node.InnerText;
                        break;
                    case "Nozzle":
                        type = node.Attributes["type"].Value;
                        if (type == "out")
                        {
                            m_ID = "ControlSignalOut_" + owner;
                            SetIOBlock(0, owner);
                            m_sourceport = name;
                        }
                        else
                        {
                            m_ID = "ControlSignalIn_" + owner;
                            SetIOBlock(1, owner);
                            m_sinkport = name;
                        }
                        break;
                }
            }
            // The last Nozzle's type decides which end point CheckReverse tests against the parent
            // node's box.
            bool bReverse = CheckReverse(root, type);
            LoadNozzle(root, type, bReverse, false);
        }
        /// <summary>
        /// Loads position, label position, connections, route, properties, phase and composition
        /// from the database stream alone. Terminal kind here comes from missing connection records
        /// rather than missing ports. When both records exist, m_nTerminal is left unchanged.
        /// </summary>
        internal void LoadAds()
        {
            m_ID = m_acsStream.ID;
            AcsPfsStream block = m_acsStream.PfsStream;
            m_bx[0] = (float)block.Position.X;
            m_by[0] = (float)block.Position.Y;

            m_labx[0] = (float)block.LabelPosition.X;
            m_laby[0] = (float)block.LabelPosition.Y;
            AcsConnection conn = m_acsStream.Source;
            if (conn.Record != null)
            {
                SetIOBlock(0, conn.Block.ID);
                LoadAdsConnection(0, block.SourcePort);
            }
            conn = m_acsStream.Destination;
            if (conn.Record != null)
            {
                SetIOBlock(1, conn.Block.ID);
                LoadAdsConnection(1, block.SinkPort);
            }
            conn = m_acsStream.Source;
            if (conn.Record == null &&
                m_acsStream.Destination.Record == null)
            {
                m_nTerminal = (int)ScanState.StreamType.CONTROLSIGNAL;
            }
            else if (conn.Record == null)
            {
                m_nTerminal = (int)ScanState.StreamType.INFORMATION;
            }
            else if (m_acsStream.Destination.Record == null)
            {
                m_nTerminal = (int)ScanState.StreamType.MATERIAL;
            }
            AcsRoute route = block.Route;
            for (int i = route.Points.Length, j = 0; j < i; j++)
            {
                AcsCoordinate coord = route.Points.ValueAtLocation(j);
                Vector v = new Vector((float)coord.X, (float)coord.Y, ' ');
                m_Route[m_nIndex].Add(v);
            }
            Vector vp = null;
            int size = m_Route[m_nIndex].Count;
            for (int ii = 0; ii < size; ii++)
            {
                Vector v = m_Route[m_nIndex][ii];
                if (ii > 0)
                {
                    v.SetAttrib(vp);
                }
                vp = v;
            }
            // Unlike LoadPropertyFromAdb, the first substream is used whenever one exists, without
            // regard to m_bHysysBlock.
            if (m_acsStream.Substreams.Length > 0)
            {
                AcsSubstream subs = m_acsStream.Substreams.ValueAtLocation(0);
                m_temperature = convnullable(subs.Temperature);
                m_pressure = convnullable(subs.Pressure);
                m_totalFlow = convnullable(subs.MassFlow);
            }
            else
            {
                m_temperature = convnullable(m_acsStream.Temperature);
                m_pressure = convnullable(m_acsStream.Pressure);
                m_totalFlow = convnullable(m_acsStream.MassFlow);
            }
            // Phase priority runs: a vapor phase record, then a liquid phase record, then a vapor
            // fraction of exactly 1 or 0, then a fraction strictly between. If none applies,
            // m_phase keeps its previous value.
            if (m_acsStream.Vapor.Record != null)
            {
                m_phase = (int)ScanState.PhaseType.VAPOR;
            }
            else if (m_acsStream.Liquid1.Record != null ||
                m_acsStream.Liquid2.Record != null)
            {
                m_phase = (int)ScanState.PhaseType.LIQUID;
            }
            else if (m_acsStream.VaporFraction == 1.0)
            {
                m_phase = (int)ScanState.PhaseType.VAPOR;
            }
            else if (m_acsStream.VaporFraction == 0.0)
            {
                m_phase = (int)ScanState.PhaseType.LIQUID;
            }
            else if (m_acsStream.VaporFraction > 0.0 &&
                m_acsStream.VaporFraction < 1.0)
            {
                m_phase = (int)ScanState.PhaseType.MIXED;
            }
            m_vaporfraction = convnullable(m_acsStream.VaporFraction);
            LoadComposition();
        }
        /// <summary>
        /// Reads a stream from KBase XML after the base block data. The terminal attribute is read
        /// before the children, because LoadConn only fills in a terminal kind while m_nTerminal is
        /// still 0.
        /// </summary>
        internal override void LoadKBaseXml(XmlNode root, Pfsenv env, Flowsheet sheet, double scalefactor)
        {
            base.LoadKBaseXml(root, env, sheet, scalefactor);
            if (root.Attributes["terminal"] != null)
            {
                m_nTerminal = int.Parse(root.Attributes["terminal"].Value);
            }
            foreach (XmlNode node in root.ChildNodes)
            {
                switch (node.Name)
                {
                    case "Sources":
                        LoadConn(node, 0);
                        break;
                    case "Destinations":
                        LoadConn(node, 1);
                        break;
                    case "Routing":
                        LoadRoute(env, node);
                        break;
                    case "Marked":
                        // Only the section "0" marker is kept.
                        if (node.Attributes["section"].Value == "0")
                        {
                            Marked = node.InnerText;
                        }
                        break;
                }
            }
        }
        /// <summary>
        /// Takes the port of the first Conn child as source or sink port. With no port, and no
        /// terminal kind set yet, a missing source makes the stream INFORMATION and a missing sink
        /// makes it MATERIAL, matching the HYSYS loaders.
        /// </summary>
        void LoadConn(XmlNode root, int side)
        {
            XmlNode attr = root.SelectSingleNode("Conn/@port");
            if (attr != null)
            {
                if (side == 0)
                {
                    m_sourceport = attr.InnerText;
                    return;
                }
                else
                {
                    m_sinkport = attr.InnerText;
                    return;
                }
            }
            else if (m_nTerminal == 0)
            {
                m_nTerminal = (side == 0) ? (int)ScanState.StreamType.INFORMATION :
                    (int)ScanState.StreamType.MATERIAL;
            }
        }
        /// <summary>
        /// Loads the visible route, the one with hiddenEnd='0', into m_Route[0]. Interior vertices
        /// marked "r" are dropped, and each kept vertex's attribute is recomputed from its offset
        /// to the previous kept vertex. The route is then optimized and converted to device
        /// coordinates. Without such a Route element, nothing is loaded.
        /// </summary>
        void LoadRoute(Pfsenv env, XmlNode root)
        {
            XmlNode mroute = root.SelectSingleNode("Route[@hiddenEnd='0']"); // major route
            if (mroute != null)
            {
                int count = mroute.ChildNodes.Count;
                int icount = 0;
                float prex = 0, prey = 0;
                foreach (XmlNode node in mroute.ChildNodes)
                {
                    String name = node.Name;
                    if (name == "Vertex")
                    {
                        String attr = node.Attributes["attr"].Value;
                        // icount still advances for a skipped vertex, so the first-vertex and
                        // last-position tests keep counting Vertex elements in order.
                        if (icount > 0 && icount < (count - 1) && attr == "r")
                        {
                            icount++;
                            continue;
                        }
                        float xx = float.Parse(node.Attributes["x"].Value, NumberFormatInfo.InvariantInfo);
                        float yy = float.Parse(node.Attributes["y"].Value, NumberFormatInfo.InvariantInfo);
                        if (icount == 0) // first vertex
                        {
                            attr = "r";
                        }
                        else if (Math.Abs(yy - prey) < Math.Abs(xx - prex))
                        {
                            attr = "x";
                        }
                        else
                        {
                            attr = "y";
                        }
                        Vector v = new Vector(node, true);
                        v.m_cAttrib = attr[0];
                        m_Route[0].Add(v);
                        prex = xx;
                        prey = yy;
                        icount++;
                    }
                }
                // The source and sink offsets copy the end vertices before OptimizeRoute can
                // change the list.
                if (mroute.Attributes["SourceOff"] != null)
                {
                    m_sourceOff = new Vector(m_Route[0][0]);
                }
                Vector last = m_Route[0][m_Route[0].Count - 1];
                if (mroute.Attributes["SinkOff"] != null)
                {
                    m_sinkOff = new Vector(last);
                }
                // The last vertex's port attribute is saved here and put back on whichever vertex
                // is last after optimizing, and that end is marked 't'.
                char lattr = last.m_cPortAttrib;

                OptimizeRoute();

                last = m_Route[0][m_Route[0].Count - 1];
                last.m_cPortAttrib = lattr;
                last.m_cAttrib = 't';
                foreach (Vector v in m_Route[0])
                {
                    v.ToDvc(env);
                }
            }
        }
        /// <summary>
        /// Parses space-separated "x,y" pairs, scaling each coordinate by 25.4, into m_Route[0].
        /// The first vertex gets 'r'. Later ones get 'x' when y is unchanged within 0.001, else
        /// 'y'. The first and last vertices also get port attributes from the direction of their
        /// adjacent segment.
        /// </summary>
        protected void LoadRoute(string points)
        {
            string[] str = points.Split(' ');
            float prex = 0, prey = 0;
            for (int ii = 0; ii < str.Length; ii++)
            {
                string[] p = str[ii].Split(',');
                float xx = float.Parse(p[0], NumberFormatInfo.InvariantInfo) * 25.4f;
                float yy = float.Parse(p[1], NumberFormatInfo.InvariantInfo) * 25.4f;
                char attr;
                if (ii == 0)
                    attr = 'r';
                else if (Math.Abs(yy - prey) < 0.001)
                    attr = 'x';
                else
                    attr = 'y';
                Vector v = new Vector(xx, yy, attr);
                m_Route[0].Add(v);
                // The start port faces the direction the first segment runs. Example: "0,0 1,0"
                // scales to (0,0) then (25.4,0), the same y with x growing, so 'r'. A diagonal
                // segment leaves ' '.
                if (ii == 1)
                {
                    char a = ' ';
                    if (Math.Abs(yy - prey) < 0.00001)
                        a = xx > prex ? 'r' : 'l';
                    else if (Math.Abs(xx - prex) < 0.00001)
                        a = yy > prey ? 'u' : 'd';
                    m_Route[0][0].SetPortAttrib(a, 'r');
                }
                // The end port uses the opposite sense: a segment arriving with x growing gives
                // 'l'. With a single point this also runs for index 0, where the previous point is
                // the origin.
                if (ii == str.Length - 1)
                {
                    char a = ' ';
                    if (Math.Abs(yy - prey) < 0.00001)
                        a = xx < prex ? 'r' : 'l';
                    else if (Math.Abs(xx - prex) < 0.00001)
                        a = yy < prey ? 'u' : 'd';
                    v.SetPortAttrib(a, attr);
                }
                prex = xx;
                prey = yy;
            }
        }
        /// <summary>
        /// A derived stream shares its base stream's KBase node rather than its own.
        /// </summary>
        public XmlNode GetKBaseRoot()
        {
            if (m_baseStream != null)
            {
                return m_baseStream.KBaseRoot;
            }
            return KBaseRoot;
        }
        /// <summary>
        /// Appends this stream's KBase node under parent, with a terminal attribute, empty Sources
        /// and Destinations, and a Routing/Route marked hiddenEnd="0". That is the structure
        /// LoadKBaseXml, LoadConn and LoadRoute read back. UpdateKBaseXml and UpdateRoute run only
        /// after the skeleton exists.
        /// </summary>
        public override void InsertKBaseXml(XmlNode parent)
        {
            base.InsertKBaseXml(parent);
            XmlDocument doc = parent.OwnerDocument;
            XmlNode objectNode = m_kbaseroot;
            parent.AppendChild(objectNode);

            AddAttribute(doc, objectNode, "terminal", m_nTerminal.ToString());

            XmlNode node = doc.CreateElement("Sources");
            objectNode.AppendChild(node);
            
            node = doc.CreateElement("Destinations");
            objectNode.AppendChild(node);

            node = doc.CreateElement("Routing");
            XmlNode route = doc.CreateElement("Route");
            AddAttribute(doc, route, "hiddenEnd", "0");
            node.AppendChild(route);
            objectNode.AppendChild(node);
            
            UpdateKBaseXml();
            UpdateRoute(false);

            // A pipeline or loop is inserted only while it has no KBase node yet, so one that is
            // already written is not written twice.
            if (m_pipeline != null && m_pipeline.KBaseRoot == null)
            {
                m_pipeline.InsertKBaseXml(m_parent, parent);
            }
            if (m_loop != null && m_loop.KBaseRoot == null)
            {
                m_loop.InsertKBaseXml(m_parent, parent);
            }
        }
    }
}
