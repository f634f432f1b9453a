/*
 * Groups blocks and edges into a numbered pipeline. It saves membership as Member elements with a
 * type and id, restores it by looking each member up in the flowsheet, and writes XAML with the
 * members ordered by kind. Numbers come from a counter shared by all instances.
 */
using System.IO;
using System.Xml;

namespace pfslib
{
    public class Pipeline : GroupObj
    {
        /// <summary>
        /// Highest pipeline number seen so far, shared by all pipelines; Reset returns it to 0.
        /// </summary>
        private static int s_counter = 0;

        public static void Reset()
        {
            s_counter = 0;
        }
        public Pipeline(string ID, Flowsheet flowsheet) : base(ID, flowsheet)
        {
            m_class = OBJCLASS_PIPELINE;
            // A given ID must parse as an integer or int.Parse throws. It raises the counter to at
            // least that value, so after IDs 3 and 5 a new pipeline with an empty ID gets 6.
            if (ID != "") {
                int id = int.Parse(ID);
                if (id > s_counter) {
                    s_counter = id;
                }
            } else {
                ID = (++s_counter).ToString();
            }
            this.m_ID = ID;
        }
        internal void LoadXml(XmlNode node0, Pfsenv env, bool bDeviceCoordinate, Flowsheet sheet)
        {
            this.m_node = node0;
            this.m_description = GetText(node0, "description");
            foreach (XmlNode node in this.m_node.ChildNodes) {
                string name = node.Name;
                if (name == "Member") {
                    string id = node.Attributes["id"].Value;
                    string type = node.Attributes["type"].Value;
                    // Type block searches with 1 and every other type with 2. Members that are not
                    // found are skipped; found ones are attached through SetPipeline rather than
                    // added to the list here.
                    var block = sheet.SearchBlock(id, type == "block" ? 1 : 2);
                    if (block != null) {
                        block.SetPipeline(this, false);
                    }
                }
            }
        }
        public override XmlNode GenXml(XmlDocument doc, string ns, Pfsenv env, bool bDeviceCoordinate)
        {
            m_node = doc.CreateElement("Pipeline", ns);
            AddAttribute(doc, "name", m_ID);
            AddAttribute(doc, "description", m_description);
            foreach(var block in m_members) {
                var node = doc.CreateElement("Member", ns);
                // Edges are tagged edge and everything else block, matching the lookup in LoadXml.
                AddAttribute(doc, node, "type", block is Edge ? "edge" : "block");
                AddAttribute(doc, node, "id", block.GetID());
                m_node.AppendChild(node);
            }
            return m_node;
        }
        public override void GenXaml(Pfsenv env, StreamWriter writer, bool bStandAlone, bool bReadOnly, bool bSimplified = false, bool bLabelScale = true)
        {
            writer.Write("<yy:Group type=\"Pipeline\" ID=\"" + m_ID + "\">");
            // Edges with a base stream go first, then edges without one, then members that are not
            // edges, so in the output every block follows all edges.
            foreach( var m in m_members) {
                if (m is Edge) {
                    var e = (Edge)m;
                    if (e.m_baseStream != null) {
                        e.GenXaml(env, writer, bStandAlone, bReadOnly, false, true);
                    }
                }
            }
            foreach (var m in m_members) {
                if (m is Edge) {
                    var e = (Edge)m;
                    if (e.m_baseStream == null) {
                        e.GenXaml(env, writer, bStandAlone, bReadOnly, false, true);
                    }
                }
            }
            foreach (var m in m_members) {
                if (!(m is Edge)) {
                    m.GenXaml(env, writer, bStandAlone, bReadOnly, false, true);
                }
            }
            writer.Write("</yy:Group>");
        }
    }
}
