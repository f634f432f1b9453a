/*
 * Represents a flowsheet stream drawn as a routed line between block ports, and keeps it in step
 * with an ADB store stream (AcsStream). Position, label, attachment and route data are held in
 * three-slot arrays, and m_nIndex chooses which slot the getters read; IsVisible sets that index
 * from the current section. SaveAds pushes position, label, icon, route, end connections,
 * conditions and compositions to the store. ApplyAdsChange pulls store changes back into the
 * fields and fires flowsheet events such as "UpdateStreamProperty". The m_bOnAdsDisconnect flag
 * joins the two: SaveAds sets it before connecting a block in the store, and ApplyAdsChange clears
 * it on the next Source or Destination change instead of reconnecting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml;
using AspenTech.Adb.Acs;

namespace pfslib
{
    public partial class Stream : Block
    {
        /// <summary>
        /// Store-side stream. It is null until SaveAds creates it or the AcsStream setter assigns
        /// it, and MapAdsContext and ApplyAdsChange return at once while it is null.
        /// </summary>
        AcsStream m_acsStream;

        /// <summary>
        /// Stream kind set by SetStreamClass: 1 for "Heat", 2 for "Work", StreamClass.INFORMATION
        /// for "Signal", and 0 otherwise; only kind 0 reports HasGlobalData.
        /// </summary>
        internal int m_nStrClass;
        /// <summary>
        /// Selects which slot of m_Route, m_bx/m_by, m_labx/m_laby and m_attachx/m_attachy the
        /// getters use; IsVisible resets it to 0 and may then move it to 1 or 2.
        /// </summary>
        internal int m_nIndex;
        /// <summary>
        /// Backing field for ShownProperty.
        /// </summary>
        internal int m_property;

        int m_nFlowSheet;

        /// <summary>
        /// Slot 0 is the source end and slot 1 the sink end, as SourceBlock and SinkBlock read
        /// them; entries are created lazily by SetIOBlock, and Delete disconnects only slots 0 and
        /// 1.
        /// </summary>
        public StrConn[] m_pPort = new StrConn[4]; // connected to block list

        /// <summary>
        /// One list of route vectors per slot; all three are created in the constructor, so none is
        /// null, and SaveAdsRoute writes only slot 0 to the store.
        /// </summary>
        readonly public List<Vector>[] m_Route = new List<Vector>[3];

        Rectangle[] m_TerminalBox = new Rectangle[2];
        int[] m_nTerminalDirection = new int[2];

        internal bool m_bNeedReroute = false;

        int m_RerouteIndex = 0;
        string[] m_FlowSheetName = new string[2];

        Vector[] m_pickedVector = new Vector[2];

        internal string flowunit = "";
        // 一つのストリームオブジェクトは3つのストリームで構成される
        // 全体を表す[0]と[0]より上流の[1]と[0]より下流の[2]
        public int m_phase;

        public int m_flowspeed = 5;

        public int m_flowconc = 7;

        internal bool m_bSolid = false;

        /// <summary>
        /// Per-component arrays. SaveAds pairs entry i with the i-th component of the top record's
        /// component list, and ApplyAdsChange indexes them by the change's current location.
        /// </summary>
        internal double[] m_flowrate;
        internal double[] m_flowrate_mass;
        internal double[] m_flowcomposition;
        internal double[] m_flowcomposition_mass;
        internal double[] m_psd;

        /// <summary>
        /// Mass flow exchanged with the store's MassFlow; ApplyAdsChange also uses it to turn a
        /// fraction into a component flow.
        /// </summary>
        internal double m_totalFlow;
        internal double m_totalFlow_mole;

        internal double m_temperature;

        internal double m_pressure;

        /// <summary>
        /// Compared exactly with 0.0 and 1.0 to pick m_phase.
        /// </summary>
        internal double m_vaporfraction;


        internal string m_tempUnit;
        internal string m_presUnit;

        float     m_fEnd;

        /// <summary>
        /// Icon port names of the two ends, read from and written to the IconPort of each
        /// AcsPfsConnection.
        /// </summary>
        protected string m_sourceport;
        protected string m_sinkport;

        /// <summary>
        /// Set by SaveAds just before it connects a block in the store, and cleared by
        /// ApplyAdsChange when the next Source or Destination change arrives, which it then skips.
        /// </summary>
        internal bool m_bOnAdsDisconnect = false;

        StreamGlobalData m_globaldata;

        /// <summary>
        /// Attachment point per slot. NaN means unset, and GetAttachmentLocation then falls back to
        /// the stream or label position.
        /// </summary>
        internal float[] m_attachx;
        internal float[] m_attachy;

        /// <summary>
        /// Annotations owned by this stream; RelocateAnnotations can move them to a split stream.
        /// </summary>
        internal List<Text> m_texts;

        /// <summary>
        /// Reference stream for OffsetFromBaseStream; when it is null the offset is zero.
        /// </summary>
        public Stream m_baseStream;

        /// <summary>
        /// Chain of split streams kept in source-to-sink order by AddSplitStream; it stays null
        /// until the first add.
        /// </summary>
        public List<Stream> m_splitStreams = null;

        public List<Tee> m_tees = null;

        const int MAXPINNED = 10;

        protected Vector m_sourceOff;
        protected Vector m_sinkOff;

        /// <summary>
        /// Sets up an empty stream. The model name chosen here is what SaveAds later passes to
        /// CreateAcsStream, so Hysys streams are created as "MaterialStream" and the rest as
        /// "MATERIAL". All attachment coordinates start as NaN.
        /// </summary>
        public Stream(bool bHysys = false, Flowsheet parent = null) : base()
        {

            m_class = Pfsobj.STREAM;

            m_fEnd = TERMINAL_DELTA;

            m_bHysysBlock = bHysys;

            m_parent = parent;

            for (int i = 0; i < 3; i++)
            {
                m_Route[i] = new List<Vector>();
            }
            if (bHysys)
            {
                m_ModelName = "MaterialStream";
            }
            else
            {
                m_ModelName = "MATERIAL";
            }
            m_globaldata = new StreamGlobalData(this);
            m_attachx = new float[3];
            m_attachy = new float[3];
            for (int i = 0; i < 3; i++)
            {
                m_attachx[i] = float.NaN;
                m_attachy[i] = float.NaN;
            }
        }

        public AcsStream AcsStream { get => m_acsStream;  set => m_acsStream = value; }

        public int ShownProperty
        {
            set { m_property = value; }
            get { return m_property; }
        }

        public double StreamProperty(int property)
        {
            // A code of 1 returns the temperature; any other code, such as 0 or 2, returns the
            // pressure.
            return property == 1 ? m_temperature : m_pressure;
        }

        public bool NeedReroute { get => m_bNeedReroute; set => m_bNeedReroute = value; }
        public int StreamIndex { get => m_nIndex; }

        /// <summary>
        /// Counts only the route of the current slot, so the result changes after IsVisible moves
        /// m_nIndex.
        /// </summary>
        public int RouteNodeCount { get => m_Route[m_nIndex].Count; }

        public bool HasGlobalData => m_nStrClass == 0;

        public bool HasSolid => m_bSolid;

        public string SourceBlock
        {
            get
            {
                // Null when no source connection exists, or whenever the IN bit is set in
                // m_nTerminal, since the stream then starts at a terminal rather than at a block.
                if (m_pPort[0]==null||(m_nTerminal & (int)StreamTerminal.IN) != 0)
                {
                    return null;
                }
                return m_pPort[0].m_BlockName;
            }
        }

        public string SinkBlock
        {
            get
            {
                // Mirror of SourceBlock for the sink end, tested against the OUT bit.
                if (m_pPort[1] == null || (m_nTerminal & (int)StreamTerminal.OUT) != 0)
                {
                    return null;
                }
                 return m_pPort[1].m_BlockName;
            }
          }

        public override string Marked
        { get => m_marked;
            set
            {
                m_marked = value;
                // Writes the new mark into the knowledge-base XML right after storing it.
                UpdateKBaseXml("marked");
            }
        }
        public List<Text> Texts { get => m_texts; }

        public void SetStreamClass(string name)
        {
            // Any other name, null included, leaves the stream as kind 0.
            if (name == "Heat") m_nStrClass = 1;
            else if (name == "Work") m_nStrClass = 2;
            else if (name == "Signal") m_nStrClass = (int)StreamClass.INFORMATION;
            else m_nStrClass = 0;
        }

        /// <summary>
        /// Side 0 is the source and side 1 the sink. A null name marks that end as a Hysys terminal
        /// and keeps any block name already stored.
        /// </summary>
        public void SetIOBlock(int side, string name)
        {
            if (m_pPort[side] == null)
            {
                m_pPort[side] = new StrConn(this, side);
            }
            if (name == null) m_pPort[side].m_bHysysTerminal = true;
            else
            {
                m_pPort[side].m_BlockName = name;
            }
        }

        /// <summary>
        /// Returns 1 for connected and 0 for not. In slot 0 the answer follows SourceBlock or
        /// SinkBlock; in slot 1 only the sink side counts as connected, and in slot 2 only the
        /// source side. For example, m_nIndex 1 with side 0 returns 0.
        /// </summary>
        public virtual int IsConnected(int side)
        {
            if (m_nIndex == 0)
            {
                if (side == 0)
                {
                    if (SourceBlock == null) return 0;
                    return 1;
                }
                else
                {
                    if (SinkBlock == null) return 0;
                    return 1;
                }
            }
            else if (m_nIndex == 1 && side == 1)
            {
                return 1;
            }
            else if (m_nIndex == 2 && side == 0)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Expects m_pPort[side] and its Port to be set. With nomembercheck, any Tee block counts;
        /// otherwise the tee must share this stream's GroupType and GroupID.
        /// </summary>
        public bool IsTeeConnected(int side, bool nomembercheck)
        {
            if (m_pPort[side].Port.Block is Tee)
            {
                if(nomembercheck)
                {
                    return true;
                }
                Tee tee = (Tee)m_pPort[side].Port.Block;
                if(tee.GroupType==GroupType&&tee.GroupID==GroupID)
                {
                    return true;
                }
            }
            return false;
        }
        public string PortName(int side)
        {
            // Side 0 gives the source port name; every other value gives the sink port name.
            if (side == 0) return m_sourceport;
            return m_sinkport;
        }
        /// <summary>
        /// Inserts the stream so that each stream's sink block is the next one's source block.
        /// Before each element it checks whether the new sink matches that element's source; only
        /// at the last element does it check whether the new source matches the last sink. For
        /// example, with [B→C], A→B goes in at index 0 and C→D is appended, while a stream matching
        /// neither end is not added. Each stream compared must have both port slots and their Port
        /// set.
        /// </summary>
        public void AddSplitStream(Stream stream)
        {
            if(m_splitStreams==null)
            {
                m_splitStreams = new List<Stream>();
            }
            if (m_splitStreams.Count == 0)
            {
                m_splitStreams.Add(stream);
                return;
            }
            for (int i = 0; i < m_splitStreams.Count; i++)
            {
                Stream stream2 = m_splitStreams[i];
                if (stream.m_pPort[1].Port.Block == stream2.m_pPort[0].Port.Block)
                {
                    m_splitStreams.Insert(i, stream);
                    break;
                }
                else if (i == m_splitStreams.Count - 1)
                {
                    if (stream.m_pPort[0].Port.Block == stream2.m_pPort[1].Port.Block)
                    {
                        m_splitStreams.Add(stream);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Walks the texts backwards because matching texts are removed from m_texts inside the
        /// loop. Each text's world location is converted to device coordinates. The out index from
        /// this stream is then compared with the index from each split stream that reports the
        /// point lies on it, and the smaller index wins. Expects m_splitStreams to have been
        /// created.
        /// </summary>
        public void RelocateAnnotations(Pfsenv env)
        {
            for (int t = m_texts.Count - 1; t >= 0; t--)
            {
                Text text = m_texts[t];
                double wx;
                double wy;
                text.GetLocation(out wx, out wy);
                int x2;
                int y2;
                env.WcToDvc((float)wx, (float)wy, out x2, out y2);
                float x = 0f;
                float y = 0f;
                int i;
                GetLocationOnStream(x2, y2, ref x, ref y, out i);
                Stream target = this;
                foreach (Stream stream in m_splitStreams)
                {
                    int i2;
                    bool onstream = stream.GetLocationOnStream(x2, y2, ref x, ref y, out i2);
                    if (onstream && i2 < i)
                    {
                        target = stream;
                        i = i2;
                    }
                }
                // A moved text is anchored at the target's slot-0 label position, and its offset
                // from that anchor is passed on so that its world location is kept.
                if (target != this)
                {
                    // relocate
                    m_texts.Remove(text);
                    target.Texts.Add(text);
                    text.Owner = target;
                    x = target.m_bx[0] + target.m_labx[0];
                    y = target.m_by[0] + target.m_laby[0];
                    text.ChangeLocation(env, x, y, wx - x, wy - y);
                }
            }
        }
        /// <summary>
        /// Uses slot 0 of both streams. For example, bx 120 against a base of 100 gives dx 20, or
        /// 25 when label is set and labx is 5.
        /// </summary>
        public void OffsetFromBaseStream(bool label, out double dx, out double dy)
        {
            if (m_baseStream == null)
            {
                dx = dy = 0;
                return;
            }
            dx = m_bx[0] - m_baseStream.m_bx[0];
            dy = m_by[0] - m_baseStream.m_by[0];
            if (label)
            {
                dx += m_labx[0];
                dy += m_laby[0];
            }

        }

        /// <summary>
        /// Uses the same thresholds as LegendFlowValue: 1000 or more gives "F0", above 10 gives
        /// "F2", and 10 or less, negatives included, gives "F3". For example, 10 gives "F3" and
        /// 10.5 gives "F2".
        /// </summary>
        public string LegendFlowFormat(double flow)
        {
            string format;
            if (flow >= 1000)
            {
                format = "F0";
            }
            else if (flow > 10)
            {
                format = "F2";
            }
            else
            {
                format = "F3";
            }
            return format;
        }

        /// <summary>
        /// NaN gives "n.a.". Other values use the culture-invariant format, so the decimal
        /// separator is always a period; for example, 12.3456 gives "12.35" and 0.5 gives "0.500".
        /// </summary>
        public string LegendFlowValue(double flow)
        {
            if(double.IsNaN(flow))
            {
                return "n.a.";
            }
            string format;
            if (flow >= 1000)
            {
                format = "F0";
            }
            else if (flow > 10)
            {
                format = "F2";
            }
            else
            {
                format = "F3";
            }
            return flow.ToString(format, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
        }

        /// <summary>
        /// Selects the adsmap attributes on the context's child elements. Each attribute value
        /// names a store variable, and everything up to its first dot is dropped, so
        /// "S.Temperature" reads "Temperature". The stream is read first, then its first substream
        /// if the stream gives null. Doubles are written to the owning element in G5, for example
        /// 351.2468 becomes "351.25", and null values leave the element unchanged.
        /// </summary>
        public override void MapAdsContext(XmlNode context)
        {
            if(m_acsStream == null)
            {
                return;
            }
            XmlNodeList propertyNodes = context.SelectNodes("*/attribute::adsmap");
            foreach (XmlNode node in propertyNodes)
            {
                string adsname = node.InnerText;
                int index = adsname.IndexOf('.');
                if (index >= 0)
                {
                    adsname = adsname.Substring(index + 1);
                }
                object value = m_acsStream.ValueAt(adsname);
                if (value == null && m_acsStream.Substreams.Length > 0)
                {
                    value = m_acsStream.Substreams.ValueAtLocation(0).ValueAt(adsname);
                }
                if(value != null)
                {
                    XmlNode parentNode = ((XmlAttribute)node).OwnerElement;
                    if (value is double)
                    {
                        parentNode.InnerText = ((double)value).ToString("G5", System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    }
                    else
                    {
                        parentNode.InnerText = value.ToString();
                    }
                }
            }
        }
        /// <summary>
        /// Unplaced or parentless streams are not saved. On the first save the store stream is
        /// created from m_ModelName and registered under m_ID; if creation returns null, nothing is
        /// written. Every sub-record below is created only when its Record is null, so repeated
        /// saves update the same records in place.
        /// </summary>
        public override void SaveAds()
        {
            if (m_bUnplaced) return;
            if (m_parent == null) return;
            if(m_acsStream == null)
            {
                AcsStream strm = m_parent.CreateAcsStream(m_ModelName);
                if (strm == null) return;
                AcsStream = strm;
                m_parent.AcsFlowsheet.AddStream(strm, m_ID);
            }
            if (m_acsStream.PfsStream.Record == null)
            {
                m_acsStream.PfsStream = new AcsPfsStream(m_parent.AdbTop);
            }
            AcsPfsStream acsPfsStream = m_acsStream.PfsStream;
            if(acsPfsStream.Position.Record == null)
            {
                acsPfsStream.Position = new AcsCoordinate(m_parent.AdbTop);
            }
            // Only slot-0 geometry is stored; slots 1 and 2 are rebuilt on screen.
            acsPfsStream.Position.X = m_bx[0];
            acsPfsStream.Position.Y = m_by[0];
            if (acsPfsStream.LabelPosition.Record == null)
            {
                acsPfsStream.LabelPosition = new AcsCoordinate(m_parent.AdbTop);
            }
            acsPfsStream.LabelPosition.X = m_labx[0];
            acsPfsStream.LabelPosition.Y = m_laby[0];
            // An icon record is created and written only when the stream has an icon.
            if (m_icon != null)
            {
                if (acsPfsStream.Icon.Record == null)
                {
                    acsPfsStream.Icon = new AcsIcon(m_parent.AdbTop);
                }
                SaveAdsIcon(acsPfsStream.Icon);
            }
            if (acsPfsStream.Route.Record == null)
            {
                acsPfsStream.Route = new AcsRoute(m_parent.AdbTop);
            }
            SaveAdsRoute(acsPfsStream.Route);
            if (m_acsStream.Source.Record == null)
            {
                // The block-side connection is made only once, when the store stream has no source
                // yet. The push and pop calls bracket it so that notifications are held during the
                // connect; the flag makes the stream skip the Source change they bring back.
                if (m_pPort[0] != null && m_pPort[0].Port != null && m_pPort[0].Port.Block.AcsBlock != null)
                {
                    Port p = m_pPort[0].Port;
                    AcsBlock block = p.Block.AcsBlock;
                    AspenTech.Adb.Interfaces.IAdbTopNotify top = block.Top as AspenTech.Adb.Interfaces.IAdbTopNotify;
                    m_bOnAdsDisconnect = true;
                    top.PushHoldNotifies();
                    block.ConnectOutlet(p.IconPortName, m_acsStream);
                    top.PopHoldNotifies();
                }
            }

            if (m_acsStream.PfsStream.SourcePort.Record == null)
            {
                m_acsStream.PfsStream.SourcePort = new AcsPfsConnection(m_parent.AdbTop);
            }
            SaveAdsConnection(0, m_acsStream.PfsStream.SourcePort);
            // Mirrors the Source step for the sink end: it connects the block's inlet once, while
            // the store stream has no destination.
            if (m_acsStream.Destination.Record == null)
            {
                if (m_pPort[1] != null && m_pPort[1].Port != null && m_pPort[1].Port.Block.AcsBlock != null)
                {
                    Port p = m_pPort[1].Port;
                    AcsBlock block = p.Block.AcsBlock;
                    AspenTech.Adb.Interfaces.IAdbTopNotify top = block.Top as AspenTech.Adb.Interfaces.IAdbTopNotify;
                    m_bOnAdsDisconnect = true;
                    top.PushHoldNotifies();
                    block.ConnectInlet(p.IconPortName, m_acsStream);
                    top.PopHoldNotifies();
                }
            }
            if (m_acsStream.PfsStream.SinkPort.Record == null)
            {
                m_acsStream.PfsStream.SinkPort = new AcsPfsConnection(m_parent.AdbTop);
            }
            SaveAdsConnection(1, m_acsStream.PfsStream.SinkPort);

            // The first substream is created under key "0" if none exists; ApplyAdsChange reads
            // the same location.
            AcsSubstream acssub = null;
            if (m_acsStream.Substreams.Length == 0)
            {
                acssub = new AcsSubstream(m_parent.AdbTop);
                m_acsStream.Substreams.Append("0", acssub);
            }
            else
            {
                acssub = m_acsStream.Substreams.ValueAtLocation(0);
            }
            // Non-Hysys streams keep temperature, pressure and mass flow on the first substream,
            // while Hysys streams keep them on the stream itself; ApplyAdsChange reads them from
            // the same places. Vapor fraction always goes on the stream.
            if (!m_bHysysBlock)
            {
                acssub.Temperature = m_temperature;
                acssub.Pressure = m_pressure;
                acssub.MassFlow = m_totalFlow;
            }
            else
            {
                m_acsStream.Temperature = m_temperature;
                m_acsStream.Pressure = m_pressure;
                m_acsStream.MassFlow = m_totalFlow;
            }
            m_acsStream.VaporFraction = m_vaporfraction;
            // Each array entry is paired by position with the component list; an existing fraction
            // is overwritten and a missing one is added, so the arrays should not be longer than
            // that list.
            if (m_flowcomposition != null || m_flowcomposition_mass != null)
            {
                // Component
                AcsComponents components = m_parent.AdbTopRec.ComponentList;
                if (m_flowcomposition_mass != null)
                {
                    for (int i = 0; i < m_flowcomposition_mass.Length; i++)
                    {
                        if (acssub.MassFractions.FindID(components.Components.ValueAtLocation(i)) >= 0)
                        {
                            acssub.MassFractions.SetValueAt(components.Components.ValueAtLocation(i), m_flowcomposition_mass[i]);
                        }
                        else
                        {
                            acssub.AddComponentMassFrac(components.Components.ValueAtLocation(i), m_flowcomposition_mass[i]);
                        }

                    }
                }
                if (m_flowcomposition != null)
                {
                    for (int i = 0; i < m_flowcomposition.Length; i++)
                    {
                        if (acssub.MoleFractions.FindID(components.Components.ValueAtLocation(i)) >= 0)
                        {
                            acssub.MoleFractions.SetValueAt(components.Components.ValueAtLocation(i), m_flowcomposition[i]);
                        }
                        else
                        {
                            acssub.AddComponentMoleFrac(components.Components.ValueAtLocation(i), m_flowcomposition[i]);
                        }

                    }
                }
            }

        }
        /// <summary>
        /// Finds the first Value under a Block change whose text equals the connection name. It
        /// takes the ID from that Value's fourth ancestor, so it relies on Value sitting at exactly
        /// that depth. A null port name lets Connect choose the default port.
        /// </summary>
        void ApplyAdsConnect(Flowsheet flowsheet, int side, string connection, XmlDocument doc)
        {
            string x = "Block/SingleChange/Change//Value[text()='" + connection + "']";
            XmlNode xml_node = doc.DocumentElement.SelectSingleNode(x);
            if (xml_node != null)
            {
                string block_id = xml_node.ParentNode.ParentNode.ParentNode.ParentNode.Attributes["ID"].Value;
                Connect(flowsheet, block_id, null, side);
            }
        }

        /// <summary>
        /// Does nothing when the block ID is unknown. A missing or unmatched port name falls back
        /// to SearchPort(1 - side), so the source end takes port index 1 and the sink end port
        /// index 0. After reconnecting and rerouting, it deletes terminal displays: m_ID only if
        /// that end was a terminal, and always m_ID+"f" for the source or m_ID+"p" for the sink.
        /// </summary>
        void Connect(Flowsheet flowsheet, string blockid, string portname, int side)
        {
            Block blk = flowsheet.SearchBlock(blockid, Pfsobj.BLOCK);
            if (blk != null)
            {
                Port port = null;
                if (portname != null)
                {
                    port = blk.SearchPort(portname);
                }
                if(port == null)
                {
                    port = blk.SearchPort(1 - side);
                }
                Reconnect(side, blk, port);
                Reroute(flowsheet, -1, true, false);
                flowsheet.FireEvent("UpdateStream", m_ID);
                if(side==0)
                {
                    if (m_nTerminal == (int)StreamTerminal.IN)
                    {
                        flowsheet.FireEvent("DeleteTerminal", m_ID);
                    }
                    flowsheet.FireEvent("DeleteTerminal", m_ID+"f");
                }
                else {
                    if (m_nTerminal == (int)StreamTerminal.OUT)
                    {
                        flowsheet.FireEvent("DeleteTerminal", m_ID);
                    }
                    flowsheet.FireEvent("DeleteTerminal", m_ID + "p");
                }
            }
        }
        /// <summary>
        /// Null becomes 0.0, so a store value that is unset reads as zero.
        /// </summary>
        double convnullable(double? value)
        {
            if(value.HasValue)
            {
                return value.Value;
            }
            return 0.0;
        }
        /// <summary>
        /// A delete fires DeleteStream, and modify or modindex changes are handled by variable
        /// name; other change types and variable names are ignored. Numeric values count as changed
        /// only when they differ by more than 1e-08, so repeated notifications of the same value
        /// fire no events. Pressure, temperature and mass flow raise UpdateStreamProperty; mass
        /// flow, vapor fraction and fractions raise UpdateStreamValue.
        /// </summary>
        public override void ApplyAdsChange(Flowsheet flowsheet, IAcsChange change)
        {
            if (m_acsStream == null)
            {
                return;
            }
            if (change.changeType == AcsChangeType.ACS_CT_DELETE)
            {
                flowsheet.FireEvent("DeleteStream", m_ID);
                return;
            }
            if (change.changeType == AcsChangeType.ACS_CT_MODIFY || change.changeType == AcsChangeType.ACS_CT_MODINDEX)
            {
                bool bupdateProperty = false;
                bool bupdateValue = false;
                AcsSubstream acssub = null;
                // Matches SaveAds: non-Hysys values are read from the first substream, Hysys
                // values from the stream.
                if(!m_bHysysBlock && m_acsStream.Substreams.Length > 0)
                {
                    acssub = m_acsStream.Substreams.ValueAtLocation(0);
                }
                switch (change.VariableName)
                {
                    case "Source":
                        if (m_bOnAdsDisconnect)
                        {
                            m_bOnAdsDisconnect = false;
                            break;
                        }
                        // No source record fires DisconnectSource. A source with a block
                        // reconnects to it using the store's port name, and a source without a
                        // block record changes nothing.
                        if (m_acsStream.Source.Record == null)
                        {
                            flowsheet.FireEvent("DisconnectSource", m_ID);
                        }
                        else if (m_acsStream.Source.Block.Record != null)
                        {
                            string block_id = m_acsStream.Source.Block.ID;
                            string portname = m_acsStream.Source.PortName;
                            Connect(flowsheet, block_id, portname, 0);
                        }

                        break;
                    case "Destination":
                        if (m_bOnAdsDisconnect)
                        {
                            m_bOnAdsDisconnect = false;
                            break;
                        }
                        if (m_acsStream.Destination.Record == null)
                        {
                            flowsheet.FireEvent("DisconnectSink", m_ID);
                        }
                        else if (m_acsStream.Destination.Block.Record != null)
                        {
                            string block_id = m_acsStream.Destination.Block.ID;
                            string portname = m_acsStream.Destination.PortName;
                            Connect(flowsheet, block_id, portname, 1);
                        }
                        break;
                    case "Pressure":
                        double pressure= 0;
                        if (acssub!=null)
                        {
                            pressure = convnullable(acssub.Pressure);
                        }
                        else
                        {
                            pressure = convnullable(m_acsStream.Pressure);
                        }
                        // For example, a stored 101325 against an incoming 101325.000000001
                        // differs by less than 1e-08, so nothing is updated.
                        if(Math.Abs(pressure- m_pressure)>1e-08)
                        {
                            m_pressure = pressure;
                            bupdateProperty = true;
                        }
                        break;
                    case "Temperature":
                        double temp = 0;
                        if (acssub != null)
                        {
                            temp = convnullable(acssub.Temperature);
                        }
                        else
                        {
                            temp = convnullable(m_acsStream.Temperature);
                        }
                        if (Math.Abs(temp- m_temperature)>1e-08)
                        {
                            m_temperature = temp;
                            bupdateProperty = true;
                        }
                        break;
                    case "MassFlow":
                        double massFlow = 0;
                        if (acssub != null)
                        {
                            massFlow = convnullable(acssub.MassFlow);
                        }
                        else
                        {
                            massFlow = convnullable(m_acsStream.MassFlow);
                        }

                        if (Math.Abs(massFlow - m_totalFlow) > 1e-08)
                        {
                            m_totalFlow = massFlow;
                            bupdateProperty = true;
                            bupdateValue = true;
                        }
                        break;
                    case "VaporFraction":
                        double vapor = convnullable(m_acsStream.VaporFraction);
                        if (Math.Abs(vapor - m_vaporfraction) > 1e-08)
                        {
                            m_vaporfraction = vapor;
                            bupdateValue = true;
                        }
                        // The phase is recomputed even when the fraction did not change; 0.4 gives
                        // MIXED.
                        if(m_vaporfraction== 0.0)
                        {
                            m_phase = (int)ScanState.PhaseType.LIQUID;
                        }
                        else if(m_vaporfraction == 1.0)
                        {
                            m_phase = (int)ScanState.PhaseType.VAPOR;
                        }
                        else
                        {
                            m_phase = (int)ScanState.PhaseType.MIXED;
                        }
                        break;
                    case "MassFractions":
                        // Only the component at the change's location is updated, and its flow is
                        // recomputed from the current total; for example, a total of 10 and a
                        // fraction of 0.25 give 2.5. This expects the substream and both arrays to
                        // exist.
                        double frac = acssub.MassFractions.ValueAtLocation(change.currentLocation);
                        if (Math.Abs(frac-m_flowcomposition_mass[change.currentLocation])>1e-08)
                        {
                            m_flowcomposition_mass[change.currentLocation] = frac;
                            m_flowrate[change.currentLocation] = m_totalFlow * frac;
                            bupdateValue = true;
                        }
                        break;
                    case "MoleFractions":
                        // Same as the mass case, but for the mole-fraction array; it writes the
                        // same m_flowrate entry.
                        double fracm = acssub.MoleFractions.ValueAtLocation(change.currentLocation);
                        if (Math.Abs(fracm - m_flowcomposition[change.currentLocation]) > 1e-08)
                        {
                            m_flowcomposition[change.currentLocation] = fracm;
                            m_flowrate[change.currentLocation] = m_totalFlow * fracm;
                            bupdateValue = true;
                        }
                        break;
                }
                // The flags are checked after the switch, so each event fires at most once per
                // change.
                if(bupdateProperty)
                {
                    flowsheet.FireEvent("UpdateStreamProperty", m_ID);
                }
                if(bupdateValue)
                {
                    flowsheet.FireEvent("UpdateStreamValue", m_ID);
                }
            }
        }
        /// <summary>
        /// Inverse of SaveAdsConnection. Offset and direction are read only when an offset record
        /// exists; the direction is the first character of the stored string, and m_pPort[side]
        /// must already exist then.
        /// </summary>
        void LoadAdsConnection(int side, AcsPfsConnection connection)
        {
            if (connection.Record == null)
            {
                return;
            }
            if (side == 0)
            {
                m_sourceport = connection.IconPort;
            }
            else
            {
                m_sinkport = connection.IconPort;
            }
            if (connection.Offset.Record != null)
            {
                StrConn connectPortTmp = m_pPort[side];
                connectPortTmp.m_x = (float)connection.Offset.X;
                connectPortTmp.m_y = (float)connection.Offset.Y;
                connectPortTmp.m_portdirection = connection.Direction[0];
            }
        }
        /// <summary>
        /// A stored port name that is null falls back to the attached port's icon port name. The
        /// offset and direction are written only when the offset is non-zero, so a zero offset
        /// leaves any stored values unchanged.
        /// </summary>
        void SaveAdsConnection(int side, AcsPfsConnection connection)
        {
            if (connection.Record == null)
            {
                return;
            }
            connection.IconPort = side == 0 ? m_sourceport : m_sinkport;
            StrConn connectPortTmp = m_pPort[side];
            if (connectPortTmp != null && connection.IconPort == null && connectPortTmp.Port != null)
            {
                connection.IconPort = connectPortTmp.Port.IconPortName;
            }
            if (connectPortTmp != null)
            {
                if (connectPortTmp.m_x != 0 || connectPortTmp.m_y != 0)
                {
                    if (connection.Offset.Record == null)
                    {
                        connection.Offset = new AcsCoordinate(m_parent.AdbTop);
                    }
                    connection.Offset.X = connectPortTmp.m_x;
                    connection.Offset.Y = connectPortTmp.m_y;
                    connection.Direction = connectPortTmp.m_portdirection.ToString();
                }
            }
        }

        /// <summary>
        /// Overwrites the stored points in order, appends new ones when the route is longer, and
        /// removes the surplus when it is shorter. For example, with 5 stored points and 3 route
        /// points, location 3 is removed twice, because each removal shifts the next point down.
        /// </summary>
        void SaveAdsRoute(AcsRoute route)
        {
            int count = route.Points.Length;
            int i = 0;
            foreach (Vector v in m_Route[0])
            {
                if (++i > count)
                {
                    AcsCoordinate pt = new AcsCoordinate(m_parent.AdbTop);
                    route.Points.Append((AcsNoId)null, pt);
                }
                route.Points.ValueAtLocation(i - 1).X = v.m_X;
                route.Points.ValueAtLocation(i - 1).Y = v.m_Y;
            }
            if (count > i)
            {
                for (int j = i; j < count; j++)
                {
                    route.Points.RemoveAtLocation(i);
                }
            }
        }
        /// <summary>
        /// Disconnects whichever of the two ends exist from the parent flowsheet.
        /// </summary>
        public override void Delete()
        {
            for (int j = 0; j < 2; j++)
            {
                if (m_pPort[j] != null)
                {
                    m_pPort[j].Disconnect(m_parent);
                }
            }
        }

        public override void GetLocation(Pfsenv env, out int ix, out int iy)
        {
            // Converts the current slot's world position to device coordinates.
            env.WcToDvc(m_bx[m_nIndex], m_by[m_nIndex], out ix, out iy);
        }

        public void GetLabelLocation(Pfsenv env, out int ix, out int iy)
        {
            env.WcToDvc(m_bx[m_nIndex] + m_labx[m_nIndex], m_by[m_nIndex] + m_laby[m_nIndex], out ix, out iy);
            return;
        }

        public void GetLabelLocation(Pfsenv env, out double x, out double y, out double width, out double height)
        {
            env.WcToDvc(m_bx[m_nIndex] + m_labx[m_nIndex], m_by[m_nIndex] + m_laby[m_nIndex], out x, out y);
            // The size always comes from label box 0, whichever slot is current.
            Rectangle rect = m_labelBox[0];
            width = rect.Width;
            height = rect.Height;
            return;
        }
        /// <summary>
        /// When no attachment point is set, a Hysys flowsheet uses the stream position and other
        /// flowsheets use the label position.
        /// </summary>
        public void GetAttachmentLocation(Flowsheet flowsheet, out int ix, out int iy)
        {
            if(float.IsNaN(m_attachx[m_nIndex]))
            {
                if(flowsheet.HysysFlowsheet)
                {
                    flowsheet.Env.WcToDvc(m_bx[m_nIndex], m_by[m_nIndex], out ix, out iy);
                }
                else
                {
                    flowsheet.Env.WcToDvc(m_bx[m_nIndex] + m_labx[m_nIndex], m_by[m_nIndex] + m_laby[m_nIndex], out ix, out iy);
                }
                return;
            }

            flowsheet.Env.WcToDvc(m_attachx[m_nIndex], m_attachy[m_nIndex], out ix, out iy);
            return;
        }

        /// <summary>
        /// Returns the port attribute character of the end vector for that side.
        /// </summary>
        public char GetEndLocation(Pfsenv env, int side, out int ix, out int iy)
        {
            Vector v = GetEndVector(side);
            env.WcToDvc(v.m_X, v.m_Y, out ix, out iy);
            return v.m_cPortAttrib;
        }
        /// <summary>
        /// Also sets m_nIndex as a side effect, which later getters rely on. The index stays 0 when
        /// all sections are shown, when both ends are terminals, or when both ends lie on the
        /// current section. An empty section name counts as the current one, and a terminal end
        /// borrows the other end's section. For example, with the source in "A", the sink in "B"
        /// and "A" current, the index becomes 2.
        /// </summary>
        public override bool IsVisible(Pfsenv env)
        {
            if (m_bUnplaced) return false;
            if (m_Route[m_nIndex].Count == 0 && m_nTerminal == 0 && m_icon==null)
            {
                return false;
            }
            int origindex = m_nIndex;
            m_nIndex = 0;
            if (!env.m_bViewAllSections && m_nTerminal != (int)StreamTerminal.BOTH)
            {
                // A stream with no connections at all stays visible in slot 0.
                if (m_pPort[0] == null && m_pPort[1] == null)
                {
                    return true;
                }
                string section = env.m_CurSection;
                string sectionFrom="";
                if(m_nTerminal != (int)StreamTerminal.IN&&m_pPort[0] != null)
                {
                    Block block = env.m_flowsheet.SearchBlock(m_pPort[0].m_BlockName, Pfsobj.BLOCK);
                    if (block != null) sectionFrom = block.m_SectionName;
                }
                string sectionTo = "";
                if(m_nTerminal != (int)StreamTerminal.OUT&&m_pPort[1] != null)
                {
                    Block block = env.m_flowsheet.SearchBlock(m_pPort[1].m_BlockName, Pfsobj.BLOCK);
                    if (block != null) sectionTo = block.m_SectionName;
                }
                if(m_nTerminal==(int)StreamTerminal.IN)
                {
                    sectionFrom = sectionTo;
                }
                else if(m_nTerminal==(int)StreamTerminal.OUT)
                {
                    sectionTo = sectionFrom;

                }
                bool sourceonsection = sectionFrom == "" || sectionFrom == section;
                bool sinkonsection = sectionTo == "" || sectionTo == section;
                // When neither end is on the section, the caller's index is restored before
                // returning false.
                if (!sourceonsection && !sinkonsection)
                {
                    m_nIndex = origindex;
                    return false;
                }
                if (sourceonsection && !sinkonsection)
                {
                    m_nIndex = 2;
                }
                else if (sinkonsection && !sourceonsection)
                {
                    m_nIndex = 1;
                }
                // A boundary slot with no route is built the first time it is shown.
                if (m_nIndex != 0)
                {
                    int rc = m_Route[m_nIndex].Count;
                    if (rc == 0)
                    {
                        InitializeBoundaryStream();
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns "" when that end has no connection or its block is not found.
        /// </summary>
        public string TerminalSection(Pfsenv env,int side)
        {
            string _result = "";
            if (m_pPort[side] != null)
            {
                Block block = env.m_flowsheet.SearchBlock(m_pPort[side].m_BlockName, Pfsobj.BLOCK);
                if (block != null) _result = block.m_SectionName;
            }
            return _result;
        }

        /// <summary>
        /// Slot 2 reads its last two route points and the other slots their first two, so the route
        /// must hold at least two points. Equal x gives 'u' when the end point's y is smaller and
        /// 'd' otherwise; otherwise 'r' when its x is larger and 'l' otherwise. For example,
        /// (100,50) against (100,80) gives 'u'.
        /// </summary>
        public char SectionBoxPosition(Pfsenv env, out int ix, out int iy)
        {
            char c = ' ';
            Vector v1;
            Vector v2;
            if (m_nIndex == 2)
            {
                v1 = m_Route[m_nIndex][m_Route[m_nIndex].Count - 1];
                v2 = m_Route[m_nIndex][m_Route[m_nIndex].Count - 2];
                if (v1.m_nX == v2.m_nX)
                {
                    c = v1.m_nY < v2.m_nY ? 'u' : 'd';
                }
                else
                {
                    c = v1.m_nX > v2.m_nX ? 'r' : 'l';
                }
            }
            else
            {
                v1 = m_Route[m_nIndex][0];
                v2 = m_Route[m_nIndex][1];
                if (v1.m_nX == v2.m_nX)
                {
                    c = v1.m_nY < v2.m_nY ? 'u' : 'd';
                }
                else
                {
                    c = v1.m_nX > v2.m_nX ? 'r' : 'l';
                }
            }
            ix = v1.m_nX;
            iy = v1.m_nY;
            return c;
        }
    }
}
