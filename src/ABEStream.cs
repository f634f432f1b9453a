/*
 * Reads a flowsheet stream from XML: its object id, an identifier with braces removed, the object
 * ids and port names at both ends, and route points. ConnectABEPorts runs after the equipment
 * blocks are loaded. It finds each end block by id and asks it for a port at the first or last
 * route point. It then wraps that port in a StrConn kept in m_pPort[0] for the start or m_pPort[1]
 * for the end.
 */
using System;
using System.IO;
using System.Xml;

namespace pfslib {
    public class ABEStream: Stream {
        private int m_oid;
        private int m_startOid;
        private int m_endOid;
        private string m_startPort;
        private string m_endPort;
        public ABEStream(Flowsheet sheet) : base(false, sheet) {
        }
        public int OID { get { return m_oid; } }
        //--------------------------------------------------------------------------
        internal void LoadABEXml(XmlNode root, Pfsenv env, Flowsheet sheet) {
            // The root's own OID attribute is required, since int.Parse throws on a missing
            // attribute. A Represents child later overwrites it.
            m_oid = int.Parse(root.Attributes["OID"].Value);
            foreach (XmlNode ch in root.ChildNodes) {
                string name = ch.Name;
                switch (name) {
                    case "Represents":
                        m_oid = int.Parse(ch.Attributes["OID"].Value);
                        if (ch.Attributes["ID"] != null) {
                            m_ID = ch.Attributes["ID"].Value;
                            // An ID in braces keeps only the text inside: "{S-12}" gives "S-12".
                            // Text after the closing brace is dropped.
                            if (m_ID.StartsWith("{")) {
                                int i = m_ID.IndexOf('}');
                                m_ID = m_ID.Substring(1, i-1);
                            }
                        } else m_ID = "";
                        break;
                    case "StartLink":
                        // Here StartLink and EndLink must carry an OID, or int.Parse throws.
                        m_startOid = int.Parse(ch.Attributes["OID"].Value);
                        if (ch.Attributes["Port"] != null) m_startPort = ch.Attributes["Port"].Value;
                        break;
                    case "EndLink":
                        m_endOid = int.Parse(ch.Attributes["OID"].Value);
                        if (ch.Attributes["Port"] != null) m_endPort = ch.Attributes["Port"].Value;
                        break;
                    case "Route":
                        string pt = ch.Attributes["Points"].Value;
                        LoadRoute(pt);
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// An end whose id is 0 or matches no block is left unconnected. The found object is cast
        /// to ABEBlock, so that id must belong to an ABEBlock.
        /// </summary>
        public void ConnectABEPorts(Flowsheet flowsheet) {
            if (m_startOid > 0) {
                ABEBlock sBlk = (ABEBlock)flowsheet.SearchObject(m_startOid, Pfsobj.BLOCK);
                if (sBlk != null) {
                    Vector vt = m_Route[0][0];
                    // Side 1 marks the stream start and side 0 the end. ABEBlock.AddABEPort reuses
                    // a matching port or makes a new one placed at the route point.
                    Port p = sBlk.AddABEPort(1, m_startPort, vt.m_X, vt.m_Y, vt.m_cPortAttrib);
                    StrConn sc = new StrConn(this, 0);
                    sc.Connect(p, -1);
                    m_pPort[0] = sc;
                }
            }
            if (m_endOid > 0) {
                ABEBlock eBlk = (ABEBlock)flowsheet.SearchObject(m_endOid, Pfsobj.BLOCK);
                if (eBlk != null) {
                    Vector vt = m_Route[0][m_Route[0].Count-1];
                    Port p = eBlk.AddABEPort(0, m_endPort, vt.m_X, vt.m_Y, vt.m_cPortAttrib);
                    StrConn sc = new StrConn(this, 1);
                    sc.Connect(p, -1);
                    m_pPort[1] = sc;
                }
            }
        }
    }
}
