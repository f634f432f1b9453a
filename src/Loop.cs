/*
 * Groups blocks and edges into a numbered loop. A static counter shared by all Loop instances
 * hands out IDs to loops created without one, while loops built with an explicit numeric ID raise
 * the counter so later generated IDs come after it. Members are read from and written to Member
 * child elements, and XAML output wraps each member, writing pipeline members as links rather than
 * full elements.
 */
using System;
using System.IO;
using System.Xml;


namespace pfslib
{
    public class Loop : GroupObj
    {
        /// <summary>
        /// Reset sets it back to zero, so IDs generated afterwards start again at 1.
        /// </summary>
        private static int s_counter=0;

        public static void Reset()
        {
            s_counter = 0;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="ID"> if the specified ID is not "", it takes that ID. 
        ///                   Otherwise (for GUI-created loop), generate a new ID</param>
        public Loop(string ID, Flowsheet flowsheet):base (ID, flowsheet)
        {
            m_class = (int)CLASS.LOOP;

            if (ID != "")
            {
                // An explicit ID must be an integer string, or int.Parse throws; for example,
                // loading "7" while the counter is 5 raises it to 7, so the next generated ID is
                // "8", but loading "3" leaves it at 5.
                int num = int.Parse(ID);
                if (num > s_counter)
                    s_counter = num;
            }
            else
            {
                s_counter++;
                ID = s_counter.ToString();
            }
            m_ID = ID;            
        }

        public override void AddMember(Block block)
        {
            base.AddMember(block);      // add block to m_members

            // Parent block's name (e.g., HE, CD) has a higher priority
            if (!block.m_ModelName.StartsWith("INS_CV"))
                block.m_DisplayName = m_ID;
        }

        internal void LoadXml (XmlNode node0, Pfsenv env, bool bDeviceCoordinate, Flowsheet sheet)
        {
            m_node = node0;

            foreach (XmlNode node in m_node.ChildNodes)
            {
                string name = node.Name;

                // <Member id="DS1" type="block"/>
                if (name == "Member")
                {
                    string ID = node.Attributes["id"].Value;
                    string type = node.Attributes["type"].Value; // edge or block

                    // Any type other than "block" is looked up as an edge; members that cannot be
                    // found are skipped silently.
                    Block block = sheet.SearchBlock(ID, type == "block" ? (int)CLASS.BLOCK : (int)CLASS.EDGE);

                    if (block != null)
                        AddMember(block);
                }
            }
        }

        #region GenXml
        public override XmlNode GenXml(XmlDocument doc, string ns, Pfsenv env, bool bDeviceCoordinate)
        {
            m_node = doc.CreateElement("Loop", ns);
            // The loop ID is written as a name attribute, which LoadXml here does not read back.
            AddAttribute(doc, "name", this.m_ID);

            // Save members (block and edge)
            foreach (Block b in m_members)
            {
                XmlNode node = doc.CreateElement("Member", ns);
                // Save id (block ID or Edge ID)
                AddAttribute(doc, node, "type", (b is Edge ? "edge" : "block"));
                AddAttribute(doc, node, "id", b.GetID());

                m_node.AppendChild(node);
            }

            return m_node;
        }
        #endregion GenXml


        #region Xaml
        public override void GenXaml(Pfsenv env, StreamWriter writer, bool bStandAlone, bool bReadOnly, bool bSimplified = false, bool bLabelScale = true)
        {
            writer.Write("<yy:Group type=\"Loop\" ID=\"" + m_ID + "\">");

            foreach (Block b in m_members)
            {
                
                // Members that belong to a pipeline are written as a link to the pipeline's group
                // ID instead of their own full XAML.
                if (b.Pipeline != null)
                {
                    GenLinkXaml(writer, b);
                }
                else
                {
                    // Simplified output is forced off for members, whatever the caller passed.
                    b.GenXaml(env, writer, bStandAlone, bReadOnly, false);
                }
                
            }
            writer.Write("</yy:Group>");
        }

        private void GenLinkXaml(StreamWriter writer, Block block)
        {
            string buf = "<yy:Link ID=\"" + block.GetID() + "\" ";
            {
                buf += "RefType=\"Pipeline\" RefID=\"" + block.GroupID + "\" />";
            }
            writer.WriteLine(buf);
        }
        #endregion Xaml
    }
}
