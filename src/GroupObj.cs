/*
 * Keeps a named group of flowsheet members and mirrors it into an XML element stored in
 * m_kbaseroot. The element is found or created by InsertKBaseXml, or adopted by LoadKBaseXml.
 * AddMember creates it when the first member is added, and the member-deleting methods remove it
 * once the list empties. Setting Description writes through to a PrivateData child of that
 * element. DeleteMember splices the streams on both sides of a removed block into one stream,
 * recording history first, and RestoreMembers re-adds the block and its outgoing stream when a
 * delete is undone.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace pfslib
{
    public class GroupObj : Pfsobj
    {
        protected String m_ID;
        protected String m_description;
        protected List<Block> m_members;
        /// <summary>
        /// Namespace manager taken from the flowsheet; UpdateKBaseXml needs it to resolve the xsi
        /// prefix in its XPath query.
        /// </summary>
        XmlNamespaceManager m_kbasensmgr;
        bool _join = false;

        /// <summary>
        /// The XML element is not created here; it is attached later by AddMember, InsertKBaseXml
        /// or LoadKBaseXml.
        /// </summary>
        public GroupObj(String ID, Flowsheet flowsheet)
        {
            m_ID = ID;
            m_parent = flowsheet;
            m_description = null;
            m_members = new List<Block>();
        }

        public override String GetID()
        {
            return m_ID;
        }

        public String ID
        {
            get { return m_ID; }
        }

        public String Description
        {
            get { return m_description; }
            // The XML is updated only if m_kbaseroot already exists; before that, only the field
            // changes.
            set { m_description = value; UpdateKBaseXml("description"); }
        }

        public String NewDescription { get; set; }

        public bool Join
        {
            get { return _join; }
            set { _join = value; }
        }

        public List<Block> Members
        {
            get { return m_members; }
        }

        /// <summary>
        /// Duplicates are ignored. Adding the first member to a group with no XML element inserts
        /// one under the parent flowsheet's root, so a group's XML appears together with its first
        /// member.
        /// </summary>
        public virtual void AddMember(Block block)
        {
            if (!m_members.Contains(block))
            {
                if (m_members.Count == 0 && m_kbaseroot == null)
                {
                    InsertKBaseXml(m_parent, m_parent.m_kbaseroot);
                }
                m_members.Add(block);
            }
        }

        /// <summary>
        /// Adopts an existing element instead of creating one. Of its children, only PrivateData
        /// nodes whose xsi:type is icPIDGrpDesc are read, and their text becomes the description
        /// without triggering UpdateKBaseXml.
        /// </summary>
        internal void LoadKBaseXml(XmlNode root, Pfsenv env, Flowsheet sheet, float scalefactor)
        {
            m_kbaseroot = root;
            m_kbasensmgr = sheet.m_kbasensmgr;
            foreach (XmlNode xn in root.ChildNodes)
            {
                String nodename = xn.Name;
                if (nodename == "PrivateData" && xn.Attributes["xsi:type"].Value == "icPIDGrpDesc")
                {
                    m_description = xn.InnerText;
                }
            }
        }

        public void InsertKBaseXml(Flowsheet sheet, XmlNode parent)
        {
            String grouptype = this is Loop ? "Loop" : "Pipeline";
            XmlNode node = parent.SelectSingleNode("Object[@objID='" + GetID() + "' and @groupType='" + grouptype + "']");
            if (node != null)
            {
                m_kbaseroot = node;
                m_kbasensmgr = sheet.m_kbasensmgr;
                return;
            }

            XmlDocument doc = parent.OwnerDocument;
            XmlNode root = doc.CreateElement("Object");
            AddAttribute(doc, root, "objID", GetID());
            // The type attribute is added with the XMLSchema-instance namespace URI, which lets
            // UpdateKBaseXml's xsi-prefixed queries match it.
            AddAttribute(doc, root, "type", "GroupType", "http://www.w3.org/2000/10/XMLSchema-instance");
            AddAttribute(doc, root, "groupType", grouptype);
            parent.AppendChild(root);
            m_kbaseroot = root;
            m_kbasensmgr = sheet.m_kbasensmgr;
        }

        /// <summary>
        /// Deep-copies every child of root into this group's document and appends them after any
        /// existing children. m_kbaseroot must already be set.
        /// </summary>
        public void ImportKBaseXml(XmlNode root)
        {
            foreach (XmlNode xn in root.ChildNodes)
            {
                XmlNode xn1 = m_kbaseroot.OwnerDocument.ImportNode(xn, true);
                m_kbaseroot.AppendChild(xn1);
            }
        }

        /// <summary>
        /// Only the "description" section is handled; any other value does nothing. The PrivateData
        /// child is created on first use, so later calls overwrite its text instead of adding
        /// another node.
        /// </summary>
        public void UpdateKBaseXml(String section)
        {
            if (section == "description")
            {
                if (m_kbaseroot != null)
                {
                    XmlNode node = m_kbaseroot.SelectSingleNode("PrivateData[@xsi:type='icPIDGrpDesc']", m_kbasensmgr);
                    if (node == null)
                    {
                        XmlDocument doc = m_kbaseroot.OwnerDocument;
                        node = doc.CreateElement("PrivateData");
                        AddAttribute(doc, node, "type", "icPIDGrpDesc", "http://www.w3.org/2000/10/XMLSchema-instance");
                        m_kbaseroot.AppendChild(node);
                    }
                    node.InnerText = m_description;
                }
            }
        }

        /// <summary>
        /// Used when a block deletion is undone. It re-adds the block and the outgoing stream as
        /// members, moves annotations and split streams from the incoming stream back onto the
        /// outgoing one, re-registers a Tee with the incoming stream, and then refreshes the
        /// incoming stream's XML and route.
        /// </summary>
        public void RestoreMembers(Flowsheet flowsheet, Block block, Stream instream, Stream outstream)
        {
            AddMember(block);
            AddMember(outstream);
            if (instream.m_texts.Count > 0)
            {
                outstream.TransferAnnotations(instream, true);
            }
            if (instream.m_splitStreams != null && instream.m_splitStreams.Count > 0)
            {
                outstream.RestoreSplitStreams(instream);
            }
            if (block is Tee)
            {
                instream.AddTee((Tee)block);
            }
            instream.UpdateKBaseXml(null);
            instream.UpdateRoute(false);
        }

        /// <summary>
        /// Removes a block that sits between two member streams and merges them. The GetStream
        /// argument is chosen by whether this is a Pipeline. If either stream is not a member,
        /// nothing changes and null is returned, though the out parameter is still set to the
        /// incoming stream.
        /// </summary>
        public Stream DeleteMember(Flowsheet flowsheet, Block block, out Stream stream)
        {
            int type = this is Pipeline ? 0 : 3;
            Stream outstream, instream = block.GetStream(true, type);
            stream = instream;
            outstream = block.GetStream(false, type);
            if (m_members.Contains(instream) && m_members.Contains(outstream))
            {
                // History entries for both streams are recorded before any connection changes,
                // while the streams still hold their original state.
                flowsheet.AddToHistory(HistoryCode.Add, HistorySubcode.Delete, outstream, null, true);
                flowsheet.AddToHistory(HistoryCode.Add, HistorySubcode.Delete, instream, null, true);
                if (block is Tee)
                {
                    instream.MergeRoute(outstream);
                }
                // The incoming stream takes over the outgoing stream's end. Both ports at the
                // block are detached, the last route point of the outgoing stream is appended to
                // the incoming route, and the incoming sink port is reconnected to wherever the
                // outgoing stream ended. For example, if the outgoing route ends at point P on
                // some sink, the incoming route now ends at P on that sink.
                instream.m_pPort[1].Disconnect(flowsheet);
                outstream.m_pPort[0].Disconnect(flowsheet);
                instream.m_Route[0].Add(outstream.m_Route[0][outstream.m_Route[0].Count - 1]);
                instream.m_pPort[1].Reconnect(outstream.m_pPort[1]);
                if (outstream.m_texts.Count > 0)
                {
                    instream.TransferAnnotations(outstream, false);
                }
                if (outstream.m_splitStreams != null && outstream.m_splitStreams.Count > 0)
                {
                    instream.TransferSplitStreams(outstream, false);
                }
                // Only the block and the outgoing stream leave the group; the merged incoming
                // stream stays a member.
                m_members.Remove(block);
                m_members.Remove(outstream);
                if (m_members.Count == 0)
                {
                    m_kbaseroot.ParentNode.RemoveChild(m_kbaseroot);
                    m_kbaseroot = null;
                }
                if (block is Tee)
                {
                    instream.RemoveTee((Tee)block);
                }
                // OR-ing the flags lets the surviving stream keep any terminal the deleted stream
                // had.
                instream.m_nTerminal |= outstream.m_nTerminal;
                instream.UpdateKBaseXml(null);
                outstream.Delete();
                return outstream;
            }
            return null;
        }

        /// <summary>
        /// When triggered is true, the XML element is kept even if the group becomes empty.
        /// Removing a block that is not a member changes nothing.
        /// </summary>
        public void DeleteMember(Block block, bool triggered)
        {
            m_members.Remove(block);
            if (m_members.Count == 0 && !triggered)
            {
                if (m_kbaseroot != null && m_kbaseroot.ParentNode != null)
                {
                    m_kbaseroot.ParentNode.RemoveChild(m_kbaseroot);
                }
                m_kbaseroot = null;
            }
        }

        /// <summary>
        /// For every Edge member, each label that is not a diamond and whose text differs from
        /// Description is rewritten. The stream's ID is added to changed once per rewritten label,
        /// so an ID can appear more than once.
        /// </summary>
        public void UpdateDescription(ref List<String> changed)
        {
            foreach (Block block in m_members)
            {
                if (block is Edge)
                {
                    Stream stream = (Stream)block;
                    foreach (Text text in stream.m_texts)
                    {
                        if (text.Diamond == false)
                        {
                            if (text.Content != Description)
                            {
                                changed.Add(stream.GetID());
                                text.ChangeText(Description);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves a label to the first member edge, other than its current owner, that does not
        /// already carry it and whose geometry contains the point (ix, iy). History for the text
        /// and the edge is recorded before the move. Both owners' annotation XML is then refreshed.
        /// Returns false if no member edge qualifies.
        /// </summary>
        public bool MoveLabel(Flowsheet flowsheet, Text text, int ix, int iy)
        {
            foreach (Block block in m_members)
            {
                if (block is Edge && block != text.Owner)
                {
                    Edge edge = (Edge)block;
                    float fx = 0, fy = 0;
                    int nPosition;
                    if (edge.LabelExist(text) == false && edge.GetLocationOnStream(ix, iy, ref fx, ref fy, out nPosition))
                    {
                        flowsheet.AddToHistory(HistoryCode.Change, HistorySubcode.ChangeOwner, text);
                        flowsheet.AddToHistory(HistoryCode.Change, HistorySubcode.ChangeOwner, edge, null, true);
                        text.Owner.Texts.Remove(text);
                        text.Owner.UpdateKBaseXml("annotations");
                        text.ChangeOwner(edge);
                        edge.Texts.Add(text);
                        text.SetLocation(flowsheet, fx, fy, false);
                        edge.UpdateKBaseXml("annotations");
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
