/*
 * Reads a piping centre line from XML: its object id, the object ids and port names at both ends,
 * the route points, and the segment id. A nominal bore, when given, is passed on to the owning
 * piping segment. ConnectABEPorts runs after loading, once the PID holds its blocks. It looks up
 * each end block by its id string and adds a port at the first or last route point. The port is
 * then recorded as the line's inport or outport.
 */
using System.Xml;
using AspenTech.Adb.Acs;
using System.Security;

namespace pfslib {
    public class ABECenterLine: CenterLine {
        private int m_oid;
        private int m_segmoid;
        /// <summary>
        /// Stays 0 when the StartLink element or its OID is missing, and ConnectABEPorts treats 0
        /// as no connection.
        /// </summary>
        private int m_startOid;
        private int m_endOid;
        private string m_startPort;
        private string m_endPort;
        public ABECenterLine(PID parent, PIDStream owner, string id) : base(parent, owner, id) {
        }

        /// <summary>
        /// OID attributes on StartLink and EndLink are optional here, unlike in ABEStream.
        /// </summary>
        public override void LoadXml(XmlNode root) {
            foreach (XmlNode ch in root.ChildNodes) {
                string name = ch.Name;
                switch (name) {
                    case "Represents":
                        m_oid = int.Parse(ch.Attributes["OID"].Value);
                        break;
                    case "StartLink":
                        if (ch.Attributes["OID"] != null) m_startOid = int.Parse(ch.Attributes["OID"].Value);
                        if (ch.Attributes["Port"] != null) m_startPort = ch.Attributes["Port"].Value;
                        break;
                    case "EndLink":
                        if (ch.Attributes["OID"] != null) m_endOid = int.Parse(ch.Attributes["OID"].Value);
                        if (ch.Attributes["Port"] != null) m_endPort = ch.Attributes["Port"].Value;
                        break;
                    case "Route":
                        string pt = ch.Attributes["Points"].Value;
                        LoadRoute(pt);
                        break;
                    case "Segment":
                        m_segmoid = int.Parse(ch.Attributes["OID"].Value);
                        // The owner is cast to PipingSegment, so a Segment element with a bore
                        // requires that owner type.
                        if (ch.Attributes["NominalBore"] != null) {
                            ((PipingSegment)_owner).Diameter = ch.Attributes["NominalBore"].Value;
                        }
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// The start end uses the first point of the first route polyline, and the end uses that
        /// polyline's last point. Each point's port attribute char goes to the block. When no block
        /// has the id, that end stays unconnected without error.
        /// </summary>
        public void ConnectABEPorts(PID pid) {
            if (m_startOid > 0) {
                // Blocks are searched by the id in string form, such as 42 becoming "42".
                PIDBlock sBlk = (PIDBlock)pid.SearchBlock(m_startOid.ToString(), Pfsobj.BLOCK);
                if (sBlk != null) {
                    Vector vt = m_Route[0][0];
                    // Side 1 is passed for the start and side 0 for the end, matching the
                    // direction argument given to Connect.
                    PIDPort p = sBlk.AddABEPort(1, _owner, m_startPort, vt.m_X, vt.m_Y, vt.m_cPortAttrib);
                    _inport = p;
                    p.Connect(1, this);
                }
            }
            if (m_endOid > 0) {
                PIDBlock eBlk = (PIDBlock)pid.SearchBlock(m_endOid.ToString(), Pfsobj.BLOCK);
                if (eBlk != null) {
                    Vector vt = m_Route[0][m_Route[0].Count-1];
                    PIDPort p = eBlk.AddABEPort(0, _owner, m_endPort, vt.m_X, vt.m_Y, vt.m_cPortAttrib);
                    _outport = p;
                    p.Connect(0, this);
                }
            }

        }
    }
}
