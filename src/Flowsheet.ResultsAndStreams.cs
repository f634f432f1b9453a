/*
 * Loads simulator XML into the flowsheet's streams and edits the stream graph. ExtractResults
 * reads the solid stream class, the particle size intervals and the component list, then matches
 * each stream result by name and fills its phase, flows, compositions, temperature, pressure and
 * size distribution. When no results exist, ExtractInputStreamData fills compositions from the
 * input stream specifications instead. CreateStream builds a Stream, or an Edge on KBase sheets,
 * assigns its pipeline or loop group, builds its route, gives it an ID through AddStream and
 * inserts its KBase XML. DeleteObject undoes the ACS and KBase registration before moving the
 * object to m_deleted.
 */
using AspenTech.Adb.Acs;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
using System.IO;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Linq;
using System.Windows.Media.Animation;
using ISOParser;

namespace pfslib
{
    public partial class Flowsheet : BaseObj
    {
        /// <summary>
        /// Returns true for "CONNECTIONS", or when the name appears under any of the CALCULATOR,
        /// DESIGN-SPEC, MEASUREMENT or TRANSFER sections; block must be non-empty because its first
        /// character is read.
        /// </summary>
        private bool SpecialBlock(XmlDocument xmldoc, string block)
        {
            if (block == "CONNECTIONS")
                return true;
            // XML element names cannot start with a digit, so such names are stored as ESCAPE
            // elements with a Name attribute and are searched that way.
            if (Char.IsDigit(block[0]))
                block = "ESCAPE[@Name='" + block + "']";
            // The four paths are joined with the XPath union operator, so a match in any section
            // counts; for example "B1" becomes "/Root/CALCULATOR/B1| /Root/DESIGN-SPEC/B1|…" and
            // "1A" becomes "/Root/CALCULATOR/ESCAPE[@Name='1A']|…".
            string xpath = "/Root/CALCULATOR/" + block + "| /Root/DESIGN-SPEC/" + block + "| /Root/MEASUREMENT/" + block + "| /Root/TRANSFER/" + block;
            return xmldoc.SelectSingleNode(xpath) != null;
        }

        /// <summary>
        /// "*" stands for a missing value and maps to 0; any other text is parsed with the
        /// invariant culture, so "1.5" reads the same in every locale and non-numeric text throws
        /// FormatException.
        /// </summary>
        private double StringToDouble(string str)
        {
            if (str == "*")
                return 0;
            return double.Parse(str, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
        }

        // Read solver results from xml into the streams
        public void ExtractResults(XmlDocument xmldoc)
        {
            // Reset on every call so a solid class from an earlier document does not carry over; a
            // class other than the three below leaves it empty, which turns off all solid handling
            // and skips the size intervals.
            m_solidstreamclass = "";
            XmlNode node;
            node = xmldoc.SelectSingleNode("/Root/SETUP/GLOBAL/STREAM-CLASS/SCLASS");
            if (node != null)
            {
                if (node.InnerText == "MIXNCPSD")
                    m_solidstreamclass = "NCPSD";
                else if (node.InnerText == "MIXCIPSD")
                    m_solidstreamclass = "CIPSD";
                else if (node.InnerText == "MCINCPSD")
                    m_solidstreamclass = "MCINCPSD";
                if (m_solidstreamclass != "")
                    ExtractPSDIntervals(xmldoc);
            }
            // Initial count from ANAME; when results exist it is replaced by the DBNAME1 count
            // below, and ExtractInputStreamData sets its own count.
            m_Ncomp = xmldoc.SelectNodes("/Root/COMPONENTS/MAIN/COMPONENTS/Element/ANAME").Count;
            XmlNodeList nodelist = xmldoc.SelectNodes("/Root/Results/STREAM/STR_MAIN");
            // Without stream results, input specifications are used; nodelist is then empty and
            // the per-stream loop below does nothing.
            if (nodelist.Count == 0)
                ExtractInputStreamData(xmldoc);
            if (nodelist.Count > 0)
            {
                // The list is refilled, so calling this again on the same flowsheet (the host
                // does, with the parser XML) does not duplicate the components.
                m_components.Clear();
                // The position of each DBNAME1 name in m_components is the index used in every
                // per-component array of each stream.
                foreach (XmlNode node0 in xmldoc.DocumentElement.SelectNodes("/Root/COMPONENTS/MAIN/COMPONENTS/Element/DBNAME1"))
                    m_components.Add(node0.InnerText);
                m_Ncomp = m_components.Count;
            }
            foreach (XmlNode node0 in nodelist)
            {
                // Each STR_MAIN node must carry a Name attribute, otherwise this throws
                // NullReferenceException.
                string name = node0.Attributes["Name"].Value;
                // Pfsobj.STREAM selects stream objects in SearchBlock. Results for streams that are not
                // on this flowsheet are skipped.
                Stream stream = (Stream)SearchBlock(name, Pfsobj.STREAM);
                if (stream != null)
                {
                    bool hasSolid = false;
                    // A MASSFLMX value on the $TOTAL substream marks the stream as possibly
                    // carrying solids and supplies its total mass flow; otherwise the MIXED total
                    // is used.
                    XmlNode node1 = node0.SelectSingleNode("value[@Name='MASSFLMX' and @Substream='$TOTAL']/@Value");
                    if (node1 != null)
                        hasSolid = true;
                    XmlNode node2 = node0.SelectSingleNode("value[@Name='COMPTYPE']/@Value");
                    if (node1 == null)
                        node1 = node0.SelectSingleNode("value[@Name='MASSFLMX' and @Substream='MIXED']/@Value");
                    XmlNode node4 = node0.SelectSingleNode("value[@Name='VFRAC' and @Substream='MIXED']/@Value");
                    XmlNode unitnode = node0.SelectSingleNode("value[@Name='MASSFLMX' and @Substream='MIXED']/@Unit");
                    // COMPTYPE is required; a phase other than VAPOR, LIQUID or MIXED leaves
                    // m_phase as it was.
                    string str = node2.InnerText;
                    if (str == "VAPOR")
                        stream.m_phase = (int)ScanState.PhaseType.VAPOR;
                    else if (str == "LIQUID")
                        stream.m_phase = (int)ScanState.PhaseType.LIQUID;
                    else if (str == "MIXED")
                        stream.m_phase = (int)ScanState.PhaseType.MIXED;
                    if (hasSolid)
                    {
                        // For MCINCPSD the solid fraction is read from the NCPSD substream;
                        // m_bSolid is set only when SFRAC is numeric and above zero, so "*" or 0
                        // leaves it unset.
                        string comptype = (m_solidstreamclass == "MCINCPSD") ? "NCPSD" : m_solidstreamclass;
                        XmlNode node6 = node0.SelectSingleNode("value[@Name='SFRAC' and @Substream='" + comptype + "']/@Value");
                        if (node6 != null && node6.InnerText != "*" && double.Parse(node6.InnerText, System.Globalization.CultureInfo.InvariantCulture.NumberFormat) > 0.0)
                            stream.m_bSolid = true;
                    }
                    if (node4 != null)
                        stream.m_vaporfraction = StringToDouble(node4.InnerText);
                    // Stays 0 when no mass flow is found, so every mass rate computed from
                    // fractions below is also 0.
                    double totalmassflow = 0;
                    if (node1 != null)
                    {
                        totalmassflow = StringToDouble(node1.InnerText);
                        stream.m_totalFlow = totalmassflow;
                    }
                    if (unitnode != null)
                        stream.flowunit = unitnode.InnerText;
                    // New arrays each call, sized to the current component count, so results from
                    // an earlier call are dropped.
                    stream.m_flowcomposition = new double[m_Ncomp];   // mole fraction
                    stream.m_flowcomposition_mass = new double[m_Ncomp];   // mass fraction
                    stream.m_flowrate = new double[m_Ncomp]; // mol flow
                    stream.m_flowrate_mass = new double[m_Ncomp]; // mass flow
                    for (int ii = 0; ii < m_Ncomp; ii++)
                    {
                        stream.m_flowrate[ii] = 0;
                        stream.m_flowrate_mass[ii] = 0;
                        stream.m_flowcomposition[ii] = 0;
                        stream.m_flowcomposition_mass[ii] = 0;
                    }
                    // m_totalFlow_mole keeps only the MIXED total, while totalmolarflow also adds
                    // the solid substream below, so compositions are relative to the combined
                    // flow.
                    XmlNode node8 = node0.SelectSingleNode("value[@Name='MOLEFLMX' and @Substream='MIXED']/@Value");
                    double totalmolarflow = 0;
                    if (node8 != null)
                    {
                        totalmolarflow = StringToDouble(node8.InnerText);
                        stream.m_totalFlow_mole = totalmolarflow;
                    }
                    if (stream.HasSolid)
                    {
                        // For MCINCPSD the mole flow comes from CIPSD, unlike the solid fraction
                        // and temperature, which use NCPSD.
                        string comptype = (m_solidstreamclass == "MCINCPSD") ? "CIPSD" : m_solidstreamclass;
                        node8 = node0.SelectSingleNode("value[@Name='MOLEFLMX' and @Substream='" + comptype + "']/@Value");
                        if (node8 != null)
                            totalmolarflow += StringToDouble(node8.InnerText);
                    }
                    // MOLEFRAC takes priority; MOLEFLOW is read only when no MIXED MOLEFRAC
                    // exists. Components not in m_components are skipped because IndexOf returns
                    // -1.
                    if (node0.SelectSingleNode("value[@Name='MOLEFRAC' and @Substream='MIXED']") != null)
                    {
                        // Set on the flowsheet, not the stream, once any stream supplies mole
                        // data.
                        m_molecomposition = true;
                        foreach (XmlNode node9 in node0.SelectNodes("value[@Name='MOLEFRAC' and @Substream='MIXED']"))
                        {
                            int index = m_components.IndexOf(node9.Attributes["Component"].Value);
                            if (index >= 0)
                            {
                                // Fractions accumulate and the rate is recomputed from the running
                                // sum; for example, with totalmolarflow 10 and a fraction of 0.3
                                // the rate is 3.
                                stream.m_flowcomposition[index] += StringToDouble(node9.Attributes["Value"].Value);
                                stream.m_flowrate[index] = totalmolarflow * stream.m_flowcomposition[index];
                            }
                        }
                    }
                    else if (node0.SelectSingleNode("value[@Name='MOLEFLOW' and @Substream='MIXED']") != null)
                    {
                        m_molecomposition = true;
                        foreach (XmlNode node9 in node0.SelectNodes("value[@Name='MOLEFLOW' and @Substream='MIXED']"))
                        {
                            int index = m_components.IndexOf(node9.Attributes["Component"].Value);
                            if (index >= 0)
                            {
                                double tmp = StringToDouble(node9.Attributes["Value"].Value);
                                stream.m_flowrate[index] += tmp;
                                // A zero total gives zero composition instead of a division by
                                // zero.
                                if (totalmolarflow == 0)
                                {
                                    stream.m_flowcomposition[index] = 0;
                                }
                                else
                                    stream.m_flowcomposition[index] = stream.m_flowrate[index] / totalmolarflow;
                            }
                        }
                        if (stream.HasSolid)
                        {
                            string comptype = (m_solidstreamclass == "MCINCPSD") ? "CIPSD" : m_solidstreamclass;
                            foreach (XmlNode node9 in node0.SelectNodes("value[@Name='MOLEFLOW' and @Substream='" + comptype + "']"))
                            {
                                int index = m_components.IndexOf(node9.Attributes["Component"].Value);
                                if (index >= 0)
                                {
                                    double tmp = StringToDouble(node9.Attributes["Value"].Value);
                                    // Solid flows add to the MIXED flow of the same component; for
                                    // example, MIXED 2 plus CIPSD 1 over a total of 10 gives a
                                    // rate of 3 and a fraction of 0.3.
                                    stream.m_flowrate[index] += tmp;
                                    stream.m_flowcomposition[index] = stream.m_flowrate[index] / totalmolarflow;
                                }
                            }
                        }
                    }
                    // Same pattern on a mass basis: MASSFRAC first, then MASSFLOW, with fractions
                    // divided by the $TOTAL or MIXED mass total read earlier.
                    if (node0.SelectSingleNode("value[@Name='MASSFRAC' and @Substream='MIXED']") != null)
                    {
                        m_masscomposition = true;
                        foreach (XmlNode node9 in node0.SelectNodes("value[@Name='MASSFRAC' and @Substream='MIXED']"))
                        {
                            int index = m_components.IndexOf(node9.Attributes["Component"].Value);
                            if (index >= 0)
                            {
                                stream.m_flowcomposition_mass[index] += StringToDouble(node9.Attributes["Value"].Value);
                                stream.m_flowrate_mass[index] = totalmassflow * stream.m_flowcomposition_mass[index];
                            }
                        }
                    }
                    else if (node0.SelectSingleNode("value[@Name='MASSFLOW' and @Substream='MIXED']") != null)
                    {
                        m_masscomposition = true;
                        foreach (XmlNode node9 in node0.SelectNodes("value[@Name='MASSFLOW' and @Substream='MIXED']"))
                        {
                            int index = m_components.IndexOf(node9.Attributes["Component"].Value);
                            if (index >= 0)
                            {
                                double tmp = StringToDouble(node9.Attributes["Value"].Value);
                                stream.m_flowrate_mass[index] += tmp;
                                stream.m_flowcomposition_mass[index] = stream.m_flowrate_mass[index] / totalmassflow;
                            }
                        }
                        if (stream.HasSolid)
                        {
                            string comptype = (m_solidstreamclass == "MCINCPSD") ? "CIPSD" : m_solidstreamclass;
                            foreach (XmlNode node9 in node0.SelectNodes("value[@Name='MASSFLOW' and @Substream='" + comptype + "']"))
                            {
                                int index = m_components.IndexOf(node9.Attributes["Component"].Value);
                                if (index >= 0)
                                {
                                    double tmp = StringToDouble(node9.Attributes["Value"].Value);
                                    stream.m_flowrate_mass[index] += tmp;
                                    stream.m_flowcomposition_mass[index] = stream.m_flowrate_mass[index] / totalmassflow;
                                }
                            }
                            // MCINCPSD also adds the NCPSD mass flows, so on a mass basis both
                            // solid substreams are counted, while the mole basis counts only
                            // CIPSD.
                            if (m_solidstreamclass == "MCINCPSD")
                            {
                                foreach (XmlNode node9 in node0.SelectNodes("value[@Name='MASSFLOW' and @Substream='NCPSD']"))
                                {
                                    int index = m_components.IndexOf(node9.Attributes["Component"].Value);
                                    if (index >= 0)
                                    {
                                        double tmp = StringToDouble(node9.Attributes["Value"].Value);
                                        stream.m_flowrate_mass[index] += tmp;
                                        stream.m_flowcomposition_mass[index] = stream.m_flowrate_mass[index] / totalmassflow;
                                    }
                                }
                            }
                        }
                    }
                    XmlNode node10;
                    // Solid streams read temperature from the solid substream (NCPSD for
                    // MCINCPSD); others take the first TEMP value of any substream. The Unit
                    // attribute must be present.
                    if (stream.HasSolid && m_solidstreamclass != null)
                    {
                        string comptype = (m_solidstreamclass == "MCINCPSD") ? "NCPSD" : m_solidstreamclass;
                        node10 = node0.SelectSingleNode("value[@Name='TEMP' and @Substream='" + comptype + "']");
                    }
                    else
                        node10 = node0.SelectSingleNode("value[@Name='TEMP']");
                    if (node10 != null)
                    {
                        stream.m_temperature = StringToDouble(node10.Attributes["Value"].Value);
                        stream.m_tempUnit = node10.Attributes["Unit"].Value;
                    }
                    // Pressure and its unit are read from the first PRES value; the Unit attribute
                    // must be present.
                    XmlNode node11 = node0.SelectSingleNode("value[@Name='PRES']");
                    if (node11 != null)
                    {
                        stream.m_pressure = StringToDouble(node11.Attributes["Value"].Value);
                        stream.m_presUnit = node11.Attributes["Unit"].Value;
                    }
                    // Size distributions are read only when intervals were loaded by
                    // ExtractPSDIntervals.
                    if (stream.HasSolid && m_psdinterval != null)
                    {
                        XmlNode node12 = xmldoc.SelectSingleNode("/Root/Results/STREAM/SUBSATT[@Name='" + name + "']");
                        if (node12 != null)
                        {
                            // The last ii1 children are used; for example, 12 children and 10
                            // intervals give ii0 = 2, reading children 2 to 11. The node needs at
                            // least as many children as there are intervals.
                            int ii0 = 0;
                            int ii1 = m_psdinterval.Length;
                            int ii2 = node12.ChildNodes.Count;
                            if (ii2 > ii1)
                                ii0 = ii2 - ii1;
                            stream.m_psd = new double[ii1];
                            for (int ii = 0; ii < ii1; ii++)
                            {
                                stream.m_psd[ii] = double.Parse(node12.ChildNodes[ii + ii0].Attributes["Value"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                            }
                        }
                    }
                }
            }
        }

        // Read the particle size distribution intervals from xml
        private void ExtractPSDIntervals(XmlDocument xmldoc)
        {
            XmlNode node;
            // Without a SUBS-ATTR node, m_psdinterval is left as it was.
            node = xmldoc.SelectSingleNode("/Root/STREAM/MATERIAL/Stream/SUBS-ATTR");
            if (node == null)
                return;
            // Tokens must be separated by single spaces, because Split(' ') yields empty entries
            // for repeated spaces and an empty entry would fail to parse.
            string[] lowerlist = node.SelectSingleNode("LOWER").InnerText.Trim().Split(' ');
            string[] upperlist = node.SelectSingleNode("UPPER").InnerText.Trim().Split(' ');
            // Only every third token is used; for example, 6 lower tokens give n = 2, taken from
            // tokens 0 and 3.
            int n = lowerlist.Length / 3;
            m_psdinterval = new double[n];
            for (int ii = 0; ii < n; ii++)
            {
                double lower = double.Parse(lowerlist[ii * 3], System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                double upper = double.Parse(upperlist[ii * 3], System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                // Each interval is stored as its midpoint; for example, lower 10 and upper 20 give
                // 15.
                m_psdinterval[ii] = (lower + upper) / 2;
            }
        }

        // Read input stream data from xml into the streams
        private void ExtractInputStreamData(XmlDocument xmldoc)
        {
            // The first flow basis and first unit seen are kept; any later stream that differs
            // sets m_mixedflowbase.
            string flowbase = "";
            string flowunit = "";
            XmlNodeList nodelist = xmldoc.SelectNodes("/Root/STREAM/MATERIAL/Stream");
            if (nodelist.Count > 0)
            {
                // CID values collected in element order; flows below are matched by CID and their
                // index here is used in the composition arrays.
                List<string> components = new List<string>();
                foreach (XmlNode node0 in xmldoc.DocumentElement.SelectNodes("/Root/COMPONENTS/MAIN/COMPONENTS/Element/DBNAME1"))
                {
                    // Names are appended to m_components, and m_Ncomp follows its count.
                    m_components.Add(node0.InnerText);
                    XmlNode cidnode = node0.ParentNode.SelectSingleNode("CID");
                    if (cidnode != null)
                    {
                        string cid = cidnode.InnerText;
                        components.Add(cid);
                    }
                }
                m_Ncomp = m_components.Count;
                foreach (XmlNode node0 in nodelist)
                {
                    string name = node0.Attributes["Name"].Value;
                    Stream stream = (Stream)SearchBlock(name, Pfsobj.STREAM);
                    if (stream != null)
                    {
                        stream.m_phase = 4;
                        stream.m_flowrate = new double[1]; //just an indicator
                        XmlNode basisnode = node0.SelectSingleNode("SUBSTREAM/BASIS");
                        bool molecomposition = false;
                        bool masscomposition = false;
                        // Only MOLE-FRAC or MASS-FRAC allocates a composition array; with any
                        // other basis both flags stay false and the flows below are ignored.
                        if (basisnode != null)
                        {
                            if (basisnode.InnerText == "MOLE-FRAC")
                            {
                                molecomposition = true;
                                stream.m_flowcomposition = new double[m_Ncomp];
                                m_molecomposition = true;
                            }
                            else if (basisnode.InnerText == "MASS-FRAC")
                            {
                                masscomposition = true;
                                stream.m_flowcomposition_mass = new double[m_Ncomp];
                                m_masscomposition = true;
                            }
                        }
                        XmlNode flowbasenode = node0.SelectSingleNode("SUBSTREAM/FLOWBASE");
                        if (flowbasenode != null)
                        {
                            if (flowbase == "")
                                flowbase = flowbasenode.InnerText;
                            else if (flowbasenode.InnerText != flowbase)
                                m_mixedflowbase = true;
                        }
                        XmlNode tfnode = node0.SelectSingleNode("SUBSTREAM/TOTFLOW");
                        if (tfnode != null)
                        {
                            // TOTFLOW sets the stream total; its Unit attribute, if present, is
                            // compared with the first unit seen across streams.
                            double totalmassflow = StringToDouble(tfnode.InnerText);
                            stream.m_totalFlow = totalmassflow;
                            if (tfnode.Attributes["Unit"] != null)
                            {
                                stream.flowunit = tfnode.Attributes["Unit"].Value;
                                if (flowunit == "")
                                    flowunit = stream.flowunit;
                                else if (stream.flowunit != flowunit)
                                    m_mixedflowbase = true;
                            }
                        }
                        // Defaults to 1, so without a TOTAL node the fractions equal the raw FLOW
                        // values; with TOTAL 4 and FLOW 1 the fraction is 0.25.
                        double totalflow = 1;
                        XmlNode totalnode = node0.SelectSingleNode("SUBSTREAM/TOTAL");
                        if (totalnode != null)
                            totalflow = StringToDouble(totalnode.InnerText);
                        // Matches CID elements at any depth under MOLE-FLOW; each needs a sibling
                        // FLOW element, otherwise this throws.
                        foreach (XmlNode cidnode in node0.SelectNodes("MOLE-FLOW//CID"))
                        {
                            string cid = cidnode.InnerText;
                            XmlNode flownode = cidnode.ParentNode.SelectSingleNode("FLOW");
                            double flow = StringToDouble(flownode.InnerText);
                            int index = components.IndexOf(cid);
                            if (index >= 0)
                            {
                                if (molecomposition)
                                    stream.m_flowcomposition[index] = flow / totalflow;
                                else if (masscomposition)
                                    stream.m_flowcomposition_mass[index] = flow / totalflow;
                            }
                        }
                    }
                }
            }
        }

        //get all flowsheet names including subflowsheet name
        public void GetFlowsheetNames(ref List<string> names)
        {
            // Depth-first, pre-order: this sheet's name comes first, then each subflowsheet with
            // its own subflowsheets in turn.
            names.Add(m_name);
            foreach (Flowsheet flw in m_subflowsheets)
            {
                flw.GetFlowsheetNames(ref names);
            }
        }

        public void ViewSection(string name)
        {
            // Stored in the shared environment object, so it affects everything that reads m_Env.
            m_Env.m_CurSection = name;
        }

        public int CurrentComponent
        {
            get { return m_curCompo; }
            set { m_curCompo = value; }
        }

        /// <summary>
        /// Passes the index to CalcResult.
        /// </summary>
        public void SetComponent(int compo)
        {
            CalcResult(compo);
        }

        /// <summary>
        /// Adds the stream to m_objects and then assigns a name from NewStreamName.
        /// </summary>
        private void AddStream(Stream stream) // insert Stream without id
        {
            m_objects.Add((Pfsobj)stream);
            stream.SetID(NewStreamName());
        }

        public void AddToQueue(Pfsobj obj)
        {
            m_queued.Add(obj);
        }

        public void ClearQueue()
        {
            m_queued.Clear();
        }

        /// <summary>
        /// Checks both connection ends; at each connected end whose block is a terminal, the block
        /// and the connection end up with the same ID. An unnamed terminal block takes the stream's
        /// ID, otherwise the connection records the block's ID.
        /// </summary>
        public void SetTerminalConnection(Stream stream)
        {
            for (int i = 0; i < 2; ++i)
            {
                if (stream.m_pPort[i] != null)
                {
                    Block block = stream.m_pPort[i].Port.Block;
                    if (block.m_nTerminal != 0)
                    {
                        if (string.IsNullOrEmpty(block.GetID()))
                        {
                            stream.m_pPort[i].m_BlockName = stream.GetID();
                            stream.m_pPort[i].Port.Block.SetID(stream.GetID());
                        }
                        else
                            stream.m_pPort[i].m_BlockName = block.GetID();
                    }
                }
            }
        }

        public void DeleteObject(Pfsobj obj)
        {
            // When m_PID is set, deletion is handed over entirely and none of the steps below run.
            if (m_PID != null)
            {
                m_PID.DeleteObject(obj);
                return;
            }
            if (obj is Stream)
            {
                Stream stream = (Stream)obj;
                if (m_acsFlowsheet != null && stream.AcsStream != null)
                {
                    // The ACS stream is removed only when FindValue locates it, so deleting a
                    // stream that was never registered does nothing on the ACS side.
                    int count = m_acsFlowsheet.Streams.FindValue(stream.AcsStream);
                    if (count >= 0)
                        m_acsFlowsheet.RemoveStream(stream.AcsStream);
                }
            }
            else if (obj is Block)
            {
                Block block = (Block)obj;
                if (m_acsFlowsheet != null && block.AcsBlock != null)
                {
                    int count = m_acsFlowsheet.Blocks.FindValue(block.AcsBlock);
                    if (count >= 0)
                        m_acsFlowsheet.RemoveBlock(block.AcsBlock);
                }
            }
            if (m_kbaseroot != null)
            {
                if (obj is Block)
                {
                    // The xsi prefix in the query is resolved by m_kbasensmgr; Edge objects are
                    // stored with type "Edge", all other blocks with "Node".
                    string xsi = (obj is Edge) ? "Edge" : "Node";
                    XmlNode xmlobj = m_kbaseroot.SelectSingleNode("Object[@objID='"+obj.GetID()+"' and @xsi:type='"+xsi+"']",m_kbasensmgr);
                    if (xmlobj != null)
                        m_kbaseroot.RemoveChild(xmlobj);
                    else if (obj is Edge)
                    {
                        Edge edge = (Edge)obj;
                        if (edge.m_baseStream != null)
                        {
                            Edge bedge = (Edge)edge.m_baseStream;
                            bedge.m_splitStreams.Remove((Stream)edge);
                            bedge.UpdateKBaseXml(null);
                        }
                    }
                }
                else if (obj is GroupObj)
                {
                    // Group objects are matched by the runtime class name stored as groupType,
                    // such as Pipeline or Loop.
                    string grouptype = obj.GetType().Name;
                    XmlNode xmlobj = m_kbaseroot.SelectSingleNode("Object[@objID='" + obj.GetID() + "' and @xsi:type='GroupType' and @groupType='" + grouptype + "']",m_kbasensmgr);
                    if (xmlobj != null)
                        m_kbaseroot.RemoveChild(xmlobj);
                }
            }
            // Every path except the m_PID one ends here, so the object moves from m_objects to
            // m_deleted.
            m_objects.Remove(obj);
            m_deleted.Add(obj);
        }

        /// <summary>
        /// Creates a stream between ports[0] and ports[1], both required. On KBase sheets it builds
        /// an Edge: splitting at a Tee or an Edge produces a split edge tied to the base stream.
        /// Otherwise it joins or creates a Pipeline or Loop group from the piping blocks at its
        /// ends (INS_ icons use loops), merging a port-1 loop when allowed. It then connects both
        /// ends, builds the route from the port locations and optional device-space points, sets
        /// the terminal flag, names the stream and writes KBase XML.
        /// </summary>
        public Stream CreateStream(Port[] ports, Point[] points, string iconname, Stream splitstream, int portside=0)
        {
            Stream stream;

            bool SplitEdge = false;
            if (KBaseFlowsheet)
            {
                if (iconname == null && splitstream != null)
                    iconname = "KBase." + splitstream.m_ModelName;
                if (splitstream != null && (ports[0].Block.m_ModelName == "Tee" || ports[0].Block is Edge))
                {
                    // A split of a split stream is tied to the original base stream, so split
                    // chains stay one level deep.
                    if (splitstream.m_baseStream != null)
                        splitstream = (Stream)splitstream.m_baseStream;
                    stream = new Edge(this, iconname, splitstream);
                    SplitEdge = true;
                }
                else
                    stream = new Edge(this, iconname);
                if (splitstream == null)
                {
                    GroupObj group = null;
                    GroupObj newgroup = null;
                    Block ingroup = null;
                    // PIP_ or INS_ blocks at port 0 supply the group; INS_ icons use the block's
                    // Loop, others its Pipeline.
                    if (IsPipingComponent(ports[0].Block.m_ModelName) > 0)
                    {
                        ingroup = ports[0].Block;
                        if (iconname != null && iconname.StartsWith("KBase.INS_"))
                            group = ports[0].Block.Loop;
                        else
                            group = ports[0].Block.Pipeline;
                    }
                    else if (ports[0].Block is Tee && ports[0].Block.GroupType == "Loop")
                    {
                        ingroup = ports[0].Block;
                        group = ports[0].Block.Loop;                            
                    }
                    // With an INS_ icon and a group already found at port 0, port 1's loop is kept
                    // separately as a candidate to merge.
                    if (IsPipingComponent(ports[1].Block.m_ModelName) > 0)
                    {
                        ingroup = ports[1].Block;
                        if (iconname != null && iconname.StartsWith("KBase.INS_"))
                        {
                            if (group == null)
                                group = ports[1].Block.Loop;
                            else
                                newgroup = ports[1].Block.Loop;
                        }
                        else if (group == null)
                            group = ports[1].Block.Pipeline;
                    }
                    if (group == null)
                    {
                        // A null icon or KBase.PIP_L_PR creates a Pipeline, any other icon creates
                        // a Loop. The in-group block joins the new group.
                        string groudtype = (iconname == "KBase.PIP_L_PR" || iconname == null) ? "Pipeline" : "Loop";
                        group = CreateGroup(groudtype, "", null, false);
                        AddToHistory(HistoryCode.Add, HistorySubcode.Add, group);
                        if (ingroup != null)
                        {
                            if (group is Pipeline)
                                ingroup.SetPipeline((Pipeline)group, false);
                            else
                                ingroup.SetLoop((Loop)group, false);
                        }
                    }
                    if (group is Pipeline)
                        stream.SetPipeline((Pipeline)group, false);
                    else if (group is Loop)
                    {
                        stream.SetLoop((Loop)group, false);
                        if (newgroup != null)
                        {
                            Block block = ports[1].Block;
                            // The port-1 block moves into the port-0 loop only if its model starts
                            // with INS_CV or it has no inlets and no outlets; history records both
                            // changes and the event text gives block ID, "Loop", old loop ID and
                            // new loop ID.
                            if (block.m_ModelName.StartsWith("INS_CV") || (block.Inlets == 0 && block.Outlets == 0))
                            {
                                newgroup.DeleteMember(block, false);
                                block.SetLoop((Loop)group, false);
                                AddToHistory(HistoryCode.Change, HistorySubcode.ChangeGroup, group, newgroup.ID);
                                AddToHistory(HistoryCode.Change, HistorySubcode.ChangeGroup, block, "", true);
                                FireEvent("ChangeGroup", block.GetID() + " Loop " + newgroup.ID + " " + group.ID);
                            }
                        }
                    }
                }
                else if (splitstream.Pipeline != null)
                    stream.SetPipeline(splitstream.Pipeline, false);
                else if (splitstream.Loop != null)
                    stream.SetLoop(splitstream.Loop, false);
            }
            else
            {
                stream = new Stream(m_bHysysFlowsheet, this);
                if (iconname != null)
                    stream.SetStreamClass(iconname);
            }

            // End i of the stream connects to ports[i], recording that block's ID as the
            // connection's block name.
            for (int i = 0; i < 2; ++i)
            {
                stream.m_pPort[i] = new StrConn(stream, i);
                stream.m_pPort[i].m_BlockName = ports[i].Block.GetID();
                stream.m_pPort[i].Connect(ports[i], -1);
            }

            float dx0, dy0;
            ports[0].GetLocation(out dx0,out dy0,false);
            Vector vec0 = new Vector(dx0, dy0, 't');
            // An offset stored on the split stream's end moves to the new stream and is cleared on
            // the old one, and the shifted coordinates feed the route waypoints below.
            if (splitstream!=null && portside==0)
            {
                if (splitstream.m_pPort[0].m_x != 0 || splitstream.m_pPort[0].m_y != 0)
                {
                    dx0 += splitstream.m_pPort[0].m_x;
                    dy0 += splitstream.m_pPort[0].m_y;
                    stream.m_pPort[0].SetLocation(splitstream.m_pPort[0].m_x, splitstream.m_pPort[0].m_y, ' ');
                    splitstream.m_pPort[0].SetLocation(0f, 0f, ' ');
                }
            }
            vec0.ToDvc(m_Env);
            vec0.m_cPortAttrib = ports[0].Attrib;
            stream.m_Route[0].Add(vec0);
            
            float dx1, dy1;
            ports[1].GetLocation(out dx1,out dy1,false);
            if (splitstream != null && portside == 1)
            {
                if (splitstream.m_pPort[1].m_x !=0 || splitstream.m_pPort[1].m_y != 0)
                {
                    dx1 += splitstream.m_pPort[1].m_x;
                    dy1 += splitstream.m_pPort[1].m_y;
                    stream.m_pPort[1].SetLocation(splitstream.m_pPort[1].m_x, splitstream.m_pPort[1].m_y, ' ');
                    splitstream.m_pPort[1].SetLocation(0f, 0f, ' ');
                }
            }
            Vector vec1 = new Vector(dx1, dy1, 't');
            vec1.ToDvc(m_Env);
            vec1.m_cPortAttrib = ports[1].Attrib;
            // Points are in device coordinates; the first and last are ignored because the route
            // starts and ends at the port locations.
            if (points != null)
            {
                int n = points.Length;
                for (int i = 1; i < n - 1; ++i)
                {
                    // Segments are orthogonal: equal Y with the previous point gives an 'x' vector
                    // that stores the corner's X and keeps the previous Y, otherwise a 'y' vector
                    // keeps the previous X.
                    char type = (points[i - 1].Y == points[i].Y) ? 'x' : 'y';
                    float fx = 0.0F;
                    float fy = 0.0F;
                    if (type == 'x')
                        fy = dy0;
                    else
                        fx = dx0;
                    // The last waypoint snaps to the end port's coordinate; for four points, i = 1
                    // uses point 1 and i = 2 ends on dx1 or dy1.
                    if (i == n - 2)
                    {
                        if (type == 'x')
                            fx = dx1;
                        else
                            fy = dy1;
                    }
                    else
                    {
                        // The current point is converted to world coordinates and becomes the
                        // previous corner for the next segment.
                        m_Env.DvcToWc(points[i].X, points[i].Y, out dx0, out dy0);
                        if (type == 'x')
                            fx = dx0;
                        else
                            fy = dy0;
                    }
                    Vector vec = new Vector(fx, fy, type);
                    vec.ToDvc(m_Env);
                    stream.m_Route[0].Add(vec);
                }
            }
            stream.m_Route[0].Add(vec1);
            // Terminal blocks at both ends give BOTH, at only port 0 IN, at only port 1 OUT; with
            // none the default value is kept.
            if (ports[0].Block.m_nTerminal != 0 && ports[1].Block.m_nTerminal != 0)
                stream.m_nTerminal = (int)StreamTerminal.BOTH;
            else if (ports[0].Block.m_nTerminal != 0)
                stream.m_nTerminal = (int)StreamTerminal.IN;
            else if (ports[1].Block.m_nTerminal != 0)
                stream.m_nTerminal = (int)StreamTerminal.OUT;
            AddStream(stream);

            if (m_kbaseroot != null)
            {
                // The base stream records the new split edge before any XML is written.
                if (SplitEdge)
                    splitstream.AddSplitStream(stream);
                // For a split at a Tee, only the split stream's XML is rewritten; in all other
                // cases the new stream gets its own XML and takes over the split relations.
                if (splitstream == null || ports[0].Block.m_ModelName != "Tee")
                {
                    if (splitstream != null)
                    {
                        if (splitstream.m_splitStreams != null)
                        {
                            stream.TransferSplitStreams(splitstream, true);
                            splitstream.UpdateRoute(false);
                        }
                        else if (splitstream.m_baseStream != null)
                            stream.TransferSplitStreams(splitstream.m_baseStream, splitstream);
                    }
                    stream.InsertKBaseXml(m_kbaseroot);
                    if (splitstream != null)
                    {
                        splitstream.UpdateKBaseXml(null);
                    }
                }
                else if (splitstream != null && ports[0].Block.m_ModelName == "Tee")
                    splitstream.UpdateKBaseXml(null);
            }
            return stream;
        }

        /// <summary>
        /// Returns 1 for PIP_ models, 2 for INS_ models, 0 otherwise; callers test only for a value
        /// above zero.
        /// </summary>
        private int IsPipingComponent(string name)
        {
            if (name.StartsWith("PIP_"))
                return 1;
            if (name.StartsWith("INS_"))
                return 2;
            return 0;
        }

        /// <summary>
        /// Builds a stream that is terminal at both ends, placed at the next free block position
        /// with a default route, and registers it as a terminal.
        /// </summary>
        private Stream CreateEmptyStream(string id)
        {
            Stream stream = new Stream(m_bHysysFlowsheet, this);
            stream.SetID(id);
            float px, py;
            GetNewBlockPosition(out px, out py);
            stream.SetPosition(px, py);
            stream.m_nTerminal = (int)StreamTerminal.BOTH;
            stream.DefaultRoute(0);
            AddTerminal(stream, null, false);
            return stream;
        }

        public void ConnectPorts()
        {
            foreach (Pfsobj obj in m_objects)
            {
                if (obj.m_class == Pfsobj.STREAM)
                    ((Stream)obj).ConnectPorts((Flowsheet)this);
            }
        }

        /// <summary>
        /// Two passes over all stream objects, the first with true and the second with false; every
        /// STREAM object is cast to Edge, so this suits only KBase sheets.
        /// </summary>
        public void ConnectKBasePorts()
        {
            foreach (Pfsobj obj in m_objects)
            {
                if (obj.m_class == Pfsobj.STREAM)
                    ((Edge)obj).ConnectKBasePorts(this, true);
            }
            foreach (Pfsobj obj in m_objects)
            {
                if (obj.m_class == Pfsobj.STREAM)
                    ((Edge)obj).ConnectKBasePorts(this, false);
            }
            // An edge with no terminal flag and a missing end becomes a terminal: IN when end 0 is
            // missing, otherwise OUT.
            for (int i = m_objects.Count-1; i >= 0; --i)
            {
                if (m_objects[i].m_class == Pfsobj.STREAM)
                {
                    Edge edge = (Edge)m_objects[i];
                    if (edge.m_nTerminal == 0)
                    {
                        if (edge.m_pPort[0] == null || edge.m_pPort[1] == null)
                        {
                            edge.m_nTerminal = (edge.m_pPort[0] == null) ? (int)StreamTerminal.IN : (int)StreamTerminal.OUT;
                            AddTerminal(edge, null, false);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Every STREAM object is cast to ABEStream, so all streams on the sheet must be of that
        /// type.
        /// </summary>
        private void ConnectABEPorts()
        {
            foreach (Pfsobj obj in m_objects)
            {
                if (obj.m_class == Pfsobj.STREAM)
                    ((ABEStream)obj).ConnectABEPorts((Flowsheet)this);
            }
        }

        private void ProcessStreamPorts()
        {
            // Draw0 runs before splitting; each STREAM object is treated as an Edge, and those
            // with ports are split from the end of the list backward.
            Draw0();
            for (int i = m_objects.Count-1; i >= 0; --i)
            {
                Pfsobj obj = m_objects[i];
                if (obj.m_class == Pfsobj.STREAM)
                {
                    Edge stream = obj as Edge;
                    if (stream.Ports.Count > 0)
                        stream.SplitStream(this);
                }
            }
            //move annotations
            foreach (Pfsobj obj in m_objects)
            {
                if (obj is Stream)
                {
                    Stream stream = (Stream) obj;
                    // Annotations are moved only for streams that have split streams and carry
                    // text.
                    if (stream.m_splitStreams != null && (stream.Texts.Count>0))
                        stream.RelocateAnnotations(Env);
                }
            }
        }

        private void RecalcStreamPorts()
        {
            foreach (Pfsobj obj in m_objects)
            {
                if (obj.m_class == Pfsobj.STREAM)
                    ((Edge)obj).RecalcStreamPorts(this.Env);
            }
        }

        public string HysysObjectPath(string ID, string prefix)
        {
            // Recurses up the parent chain, prefixing each level; for example, with owner block
            // TPL1 and prefix P, a subflowsheet returns "UnitOps.TPL1.My SubFlowsheet.P.ID" from
            // the top sheet.
            if (m_parent == null)
            {
                return prefix + "." + ID;
            }
            return m_parent.HysysObjectPath(ID, "UnitOps."+m_ownerblockid+".My SubFlowsheet." + prefix);
        }

        // load subflowsheet of Hysys Pfdmacro
        private void LoadHysysPfd2(XmlNode root)
        {
            foreach (XmlNode node in root.ChildNodes)
            {
                if (node.Name == "Block")
                {
                    // Each object is added to m_objects before LoadHysys2 runs.
                    Block block = new Block(m_bHysysFlowsheet, this, false);
                    m_objects.Add(block);
                    block.LoadHysys2(node, (Flowsheet)this, null);
                }
                else if (node.Name == "Stream")
                {
                    Stream stream = new Stream(m_bHysysFlowsheet, this);
                    m_objects.Add(stream);
                    stream.LoadHysys2(node, (Flowsheet)this, null);
                }
                else if (node.Name == "FlowSheet")
                {
                    Flowsheet subflowsheet = new Flowsheet();
                    // The owner is the Block whose FlowSheetName equals this name; without one no
                    // owner is set.
                    string name = node.SelectSingleNode("name").InnerText;
                    subflowsheet.SetName(name, this);
                    XmlNode node1 = root.SelectSingleNode("Block[FlowSheetName='" + name + "']/name");
                    if (node1 != null)
                        subflowsheet.SetOwner(node1.InnerText, this);
                    subflowsheet.LoadHysysPfd2(node);
                    this.m_subflowsheets.Add(subflowsheet);
                    // Each subflowsheet is loaded recursively and then sized to this sheet's
                    // environment.
                    subflowsheet.Resize(m_Env.m_width, m_Env.m_height);
                }
            }
            // Ports connect only after every child is loaded; results are calculated only for
            // MAIN, then the size is recomputed.
            ConnectPorts();
            if (m_name == "MAIN")
                CalcResult(0);
            CalcSize();
        }
    }
}
