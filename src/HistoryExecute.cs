/*
 * Undo entry for a series of text-coded edits to the flowsheet's knowledge base XML. Callers feed
 * codes through Add, which folds an attribute Remove followed by an Insert of the same attribute
 * into one Change code. Each code is split on ';' into an operation, a node type, a parent path, a
 * target path and an item, plus raw XML for Node codes. Undo replays the list from last to first
 * with Insert and Remove swapped, Redo replays it in order, and SearchNode turns the paths into
 * XPath resolved against the knowledge base root.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace pfslib {
    public class HistoryExecute : HistoryItem {
        string m_description;
        /// <summary>
        /// Codes in the order they were added. Undo and Redo read this list but never change it.
        /// </summary>
        List<string> m_codes;

        public HistoryExecute(BaseObj obj, HistorySubcode subcode, string description) : base(obj) {
            m_subcode = subcode;
            m_description = description;
            m_codes = new List<string>();
        }

        /// <summary>
        /// Exposes the live list, so changes made through it affect later Undo and Redo.
        /// </summary>
        public List<string> Codes {
            get { return m_codes; }
        }

        public override string Description {
            get { return m_description; }
        }

        public override void Commit(BaseObj obj, HistorySubcode subcode) {
            base.Commit(obj, subcode);
            // Sets m_obj for every object kind, including the kinds the base Commit skips.
            m_obj = obj;
        }

        /// <summary>
        /// Appends a code, merging it with the previous code when possible. The 14-character
        /// prefixes "Insert;Attrib;" and "Remove;Attrib;" are skipped, and the text up to the last
        /// ':' must match. For example, "Remove;Attrib;P;T;id:a" followed by
        /// "Insert;Attrib;P;T;id:b" becomes the single code "Change;P;T;id:b:a".
        /// </summary>
        public void Add(string code) {
            if (m_codes.Count > 0) {
                string code2 = m_codes[m_codes.Count - 1];
                if (code.StartsWith("Insert;Attrib;") && code2.StartsWith("Remove;Attrib;")) {
                    int i1 = code.LastIndexOf(':');
                    int i2 = code2.LastIndexOf(':');
                    string name1 = code.Substring(14, i1 - 14);
                    string name2 = code2.Substring(14, i2 - 14);
                    if (name1 == name2) {
                        // The merged value part is ":new" followed by the removed code's tail
                        // ":old", so parts[1] is the inserted value and parts[2] is the removed
                        // one.
                        code = "Change;" + code.Substring(14) + code2.Substring(i2);
                        m_codes.RemoveAt(m_codes.Count - 1);
                    }
                }
            }
            m_codes.Add(code);
        }

        public override void Undo(Flowsheet flowsheet, ref List<string> modified) {
            // The flowsheet supplies the XML root and the namespace manager. The modified list is
            // not filled for these edits.
            ApplyUndo(flowsheet.m_kbaseroot, flowsheet.m_kbasensmgr, ref m_codes);
        }

        public override void Redo(Flowsheet flowsheet, ref List<string> modified) {
            ApplyRedo(flowsheet.m_kbaseroot, flowsheet.m_kbasensmgr, ref m_codes);
        }

        void ApplyUndo(XmlNode root, XmlNamespaceManager nsmgr, ref List<string> commands) {
            // Walks the codes from last to first, so each edit is reverted against the XML state
            // it left. The split allows at most six fields, so the XML of a Node code stays in one
            // piece.
            for (int i = commands.Count - 1; i >= 0; i--) {
                string[] array = commands[i].Split(new char[] { ';' }, 6);
                if (array[0] == "Remove") {
                    if (array.Length >= 5) {
                        // Node codes need a sixth field holding the node's XML, whole even where
                        // it holds ';'; codes with exactly five parts must be Text or Attrib.
                        Insert(root, array[1], array[2], array[3], array[4], array[1] == "Node" ? array[5] : null, nsmgr);
                    }
                } else if (array[0] == "Insert") {
                    if (array.Length >= 5) {
                        Remove(root, array[1], array[2], array[3], array[4], array[1] == "Node" ? array[5] : null, nsmgr);
                    }
                } else if (array[0] == "Change") {
                    // Change codes carry parent, target and name:new:old, and revert with redo set
                    // to false.
                    Change(root, array[1], array[2], array[3], nsmgr, false);
                }
            }
        }

        void ApplyRedo(XmlNode root, XmlNamespaceManager nsmgr, ref List<string> commands) {
            // Applies each code in recorded order, with the operations as written.
            foreach (string cmd in commands) {
                string[] array = cmd.Split(new char[] { ';' }, 6);
                if (array[0] == "Remove") {
                    if (array.Length >= 5) {
                        Remove(root, array[1], array[2], array[3], array[4], array[1] == "Node" ? array[5] : null, nsmgr);
                    }
                } else if (array[0] == "Insert") {
                    if (array.Length >= 5) {
                        Insert(root, array[1], array[2], array[3], array[4], array[1] == "Node" ? array[5] : null, nsmgr);
                    }
                } else if (array[0] == "Change") {
                    Change(root, array[1], array[2], array[3], nsmgr, true);
                }
            }
        }

        /// <summary>
        /// Finds the target under the parent and moves its value between the two recorded values:
        /// undo goes from parts[1] to parts[2], and redo from parts[2] to parts[1]. For "#text",
        /// the node is matched by its current text. For an attribute, the new value is written only
        /// while the old one is still in place, so a value changed since is left as it is.
        /// </summary>
        void Change(XmlNode root, string parent, string target, string item, XmlNamespaceManager nsmgr, bool redo) {
            string[] parts = item.Split(new char[] { ':' });
            // parts is name:first:second. Equal values mean nothing to change; a value containing
            // ':' would break this split.
            if (parts[1] == parts[2]) {
                return;
            }
            XmlNode node;
            // A "Flowsheet" parent stands for the root itself.
            if (parent == "Flowsheet") {
                node = root;
            } else {
                node = SearchNode(root, parent, null, nsmgr);
            }
            if (node != null) {
                string text = null;
                if (parts[0] == "#text") {
                    text = redo ? parts[2] : parts[1];
                }
                node = SearchNode(node, target, text, nsmgr);
            }
            if (node != null) {
                string val1 = redo ? parts[2] : parts[1];
                string val2 = redo ? parts[1] : parts[2];
                if (parts[0] == "#text") {
                    node.InnerText = val2;
                } else {
                    if (node.Attributes[parts[0]] != null && node.Attributes[parts[0]].Value == val1) {
                        node.Attributes[parts[0]].Value = val2;
                    }
                }
            }
        }

        XmlNode SearchNode(XmlNode root, string str, string text, XmlNamespaceManager nsmgr) {
            string[] array = str.Split(new char[] { ' ' });
            string xpath = array[0] + "[";
            for (int n = 1; n < array.Length; n++) {
                if (n > 1) {
                    xpath += " and ";
                }
                string[] array2 = array[n].Split(new char[] { '=' });
                xpath += "@" + array2[0] + "='" + array2[1] + "'";
            }
            if (!string.IsNullOrEmpty(text)) {
                // The " and " joiner is needed only when attribute tests come first.
                if (array.Length > 1) {
                    xpath += " and ";
                }
                xpath += "text()='" + text + "'";
            }
            xpath += "]";
            if (xpath.EndsWith("[]")) {
                xpath = xpath.Substring(0, xpath.Length - 2);
            }
            return root.SelectSingleNode(xpath, nsmgr);
        }

        void Remove(XmlNode root, string nodetype, string parent, string target, string item, string xml, XmlNamespaceManager nsmgr) {
            string[] parts = item.Split(new char[] { ':' });
            XmlNode node;
            // A "#document" parent means target is looked up directly under the root rather than
            // under a parent element.
            if (parent == "#document") {
                if (target == "Flowsheet") {
                    node = root;
                } else {
                    node = SearchNode(root, target, null, nsmgr);
                }
            } else {
                if (parent == "Flowsheet") {
                    node = root;
                } else {
                    node = SearchNode(root, parent, null, nsmgr);
                }
                if (node != null) {
                    node = SearchNode(node, target, parts[0] == "#text" ? parts[1] : null, nsmgr);
                }
            }

            if (node != null) {
                // Text codes clear the content, and Attrib codes drop the named attribute. Any
                // other type removes the child of the found node that matches item.
                if (nodetype == "Text") {
                    node.InnerText = "";
                } else if (nodetype == "Attrib") {
                    if (node.Attributes[parts[0]] != null) {
                        node.Attributes.RemoveNamedItem(parts[0]);
                    }
                } else {
                    node = SearchNode(node, item, null, nsmgr);
                    if (node != null) {
                        node.ParentNode.RemoveChild(node);
                    }
                }
            }
        }

        void Insert(XmlNode root, string nodetype, string parent, string target,
            string item, string xml, XmlNamespaceManager nsmgr) {
            if (nodetype == "Node") {
                XmlNode node;
                if (parent == "#document") {
                    if (target == "Flowsheet") {
                        node = root;
                    } else {
                        node = SearchNode(root, target, null, nsmgr);
                    }
                } else {
                    if (parent == "Flowsheet") {
                        node = root;
                    } else {
                        node = SearchNode(root, parent, null, nsmgr);
                    }
                    if (node != null) {
                        node = SearchNode(node, target, null, nsmgr);
                    }
                }

                if (node != null) {
                    // An existing child matching item is removed first, so the insert does not
                    // create a duplicate.
                    XmlNode node1 = SearchNode(node, item, null, nsmgr);
                    if (node1 != null) {
                        node1.ParentNode.RemoveChild(node1);
                    }
                    // The XML is parsed inside a wrapper element that declares the xsi prefix, so
                    // fragments using that prefix parse. The wrapper's first child is then
                    // detached and appended.
                    XmlElement elem = root.OwnerDocument.CreateElement("r");
                    string s = "<s xmlns:xsi=\"http://www.w3.org/2000/10/XMLSchema-instance\">" + xml + "</s>";
                    elem.InnerXml = s;
                    XmlNode xmlNode = elem.FirstChild.RemoveChild(elem.FirstChild.FirstChild);
                    node.AppendChild(xmlNode);
                }
            } else {
                string[] parts = item.Split(new char[] { ':' });
                // Text and Attrib inserts have no "#document" case. The parent is either the root,
                // for "Flowsheet", or a node found under it.
                XmlNode node = (parent == "Flowsheet") ? root : SearchNode(root, parent, null, nsmgr);
                if (node != null) {
                    node = SearchNode(node, target, null, nsmgr);
                }
                if (node != null) {
                    if (nodetype == "Text") {
                        node.InnerText = parts[1];
                    } else if (nodetype == "Attrib") {
                        // A missing attribute is created first, then set to the value after the
                        // ':'.
                        if (node.Attributes[parts[0]] == null) {
                            XmlAttribute attrib = root.OwnerDocument.CreateAttribute(parts[0]);
                            node.Attributes.Append(attrib);
                        }
                        node.Attributes[parts[0]].Value = parts[1];
                    }
                }
            }
        }
    }
}
