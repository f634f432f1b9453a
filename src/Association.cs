/*
 * Holds three types. Association is a Type and Tag pair written to XML in two attribute spellings.
 * BaseObj provides helpers that build elements, attributes and position nodes, and read attributes
 * with the invariant culture. BkpFormat holds a named list of items with matching unit, component
 * and substream lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Security;
using System.Globalization;

namespace pfslib
{
    public class Association: BaseObj {
        public Association() {
        }
        public string Tag { get; set; }
        public string Type { get; set; }
        public void LoadXml(XmlNode node) {
            // Missing attributes give null. Values come back escaped by GetText.
            Type = GetText(node, "Type");
            Tag = GetText(node, "Tag");
        }
        /// <summary>
        /// The version="pid" form, read back by LoadXml.
        /// </summary>
        public void GenXml(XmlDocument doc, XmlNode root) {
            XmlElement asso = AddElement(doc, "Association", root);
            AddAttribute(doc, asso, "Type", Type);
            AddAttribute(doc, asso, "Tag", Tag);
        }
        /// <summary>
        /// The ISO form names the tag attribute TagName, which LoadXml does not read.
        /// </summary>
        public void SaveISO(XmlDocument doc, XmlNode root) {
            XmlElement asso = AddElement(doc, "Association", root);
            AddAttribute(doc, asso, "Type", Type);
            AddAttribute(doc, asso, "TagName", Tag);
        }
    }
    public abstract class BaseObj {
        // Object class codes kept in Pfsobj.m_class.
        public const int OBJCLASS_BLOCK = 1;
        public const int OBJCLASS_PIPELINE = 8;
        public const int OBJCLASS_LOOP = 9;
        /// <summary>
        /// Writes Location (x, y, 0), Axis (0, 0, 1) and a Reference direction. The defaults apply
        /// only when both reference values are null: angle 0 gives (1, 0), 180 gives (-1, 0), 90
        /// gives (0, -1) and -90 gives (0, 1). Any other angle also gives (1, 0).
        /// </summary>
        protected void AddPositionNode(XmlDocument doc, XmlNode root, double x, double y, double angle, double? refx = null, double? refy = null) {
            XmlElement pos = AddElement(doc, "Position", root);
            XmlElement loc = AddElement(doc, "Location", pos);
            AddAttribute(doc, loc, "X", x.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, loc, "Y", y.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, loc, "Z", 0.ToString());

            XmlElement axis = AddElement(doc, "Axis", pos);
            AddAttribute(doc, axis, "X", 0.ToString());
            AddAttribute(doc, axis, "Y", 0.ToString());
            AddAttribute(doc, axis, "Z", 1.ToString());

            XmlElement reference = AddElement(doc, "Reference", pos);
            if (refx == null && refy == null) {
                refx = 1; refy = 0;
                if (angle == 180) refx = -1;
                else if (angle == 90) {
                    refx = 0; refy = -1;
                } else if (angle == -90) {
                    refx = 0; refy = 1;
                }
            }
            AddAttribute(doc, reference, "X", ((double)refx).ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, reference, "Y", ((double)refy).ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, reference, "Z", 0.ToString());
        }

        /// <summary>
        /// With attop set, the element becomes the first child. On an empty root InsertBefore gets
        /// a null reference and so appends.
        /// </summary>
        protected XmlElement AddElement(XmlDocument doc, string name, XmlNode root, bool attop = false) {
            XmlElement elem = doc.CreateElement(name);
            if (attop)
                root.InsertBefore(elem, root.FirstChild);
            else
                root.AppendChild(elem);
            return elem;
        }
        protected XmlElement AddElement(XmlDocument doc, XmlNode root, string name, string ns) {
            XmlElement elem = doc.CreateElement(name, ns);
            root.AppendChild(elem);
            return elem;
        }
        /// <summary>
        /// Without a namespace the attribute is unqualified.
        /// </summary>
        protected void AddAttribute(XmlDocument doc, XmlNode node, string name, string val, string ns = null) {
            XmlAttribute attr;
            if (ns != null)
                attr = doc.CreateAttribute(name, ns);
            else
                attr = doc.CreateAttribute(name);
            attr.Value = val;
            node.Attributes.Append(attr);
        }
        /// <summary>
        /// The new element is returned unattached, and the caller appends it.
        /// </summary>
        protected XmlNode CreateTextNode(XmlDocument doc, string ns, string name, string text) {
            XmlElement node = doc.CreateElement(name, ns);
            node.AppendChild(doc.CreateTextNode(text));
            return node;
        }
        /// <summary>
        /// Returns null for a missing attribute. Otherwise the value is escaped: "A&amp;B" gives
        /// "A&amp;amp;B".
        /// </summary>
        protected string GetText(XmlNode node, string attrib) {
            if (node.Attributes[attrib] == null) return null;
            return SecurityElement.Escape(node.Attributes[attrib].Value);
        }
        /// <summary>
        /// A missing attribute gives 0, while a malformed one throws FormatException.
        /// </summary>
        protected double GetDouble(XmlNode node, string attrib) {
            if (node.Attributes[attrib] == null) return 0;
            return double.Parse(node.Attributes[attrib].Value, CultureInfo.InvariantCulture.NumberFormat);
        }
        /// <summary>
        /// Parses the element's whole inner text, so empty or non-numeric text throws.
        /// </summary>
        protected double GetDouble(XmlNode node) {
            return double.Parse(node.InnerText, CultureInfo.InvariantCulture.NumberFormat);
        }
        /// <summary>
        /// Both a missing and a malformed value give 0.
        /// </summary>
        protected int GetInt(XmlNode node, string attrib) {
            if (node.Attributes[attrib] == null) return 0;
            int nr = 0;
            int.TryParse(node.Attributes[attrib].Value, out nr);
            return nr;
        }
    }
    public class BkpFormat {
        private int _type; // 1, real; 2, integer; 3, combo box; 4, checkbox
        private string _name;
        private string _category; // makeup etc
        private string _definition;
        private List<string> _item;
        private List<string> _component;
        private List<string> _unit;
        private List<string> _substream;
        public BkpFormat(string name, int type) {
            _type = type;
            _name = name;
            _item = new List<string>();
            _component = new List<string>();
            _unit = new List<string>();
            _substream = new List<string>();
        }
        bool _parsed=false;
        internal string Name { get { return _name; } }
        internal int Type { get { return _type; } set { _type = value; } }
        internal string Definition { get { return _definition; } set { _definition = value; } }
        internal string Category { get { return _category; } set { _category = value; } }
        internal int Items { get { return _item.Count; } }
        internal bool Parsed { get { return _parsed; } set { _parsed = value; } }
        /// <summary>
        /// The four lists grow together, so one index addresses an item with its unit, component
        /// and substream, each starting as "".
        /// </summary>
        internal void AddItem(string item) {
            _item.Add(item);
            _unit.Add("");
            _component.Add("");
            _substream.Add("");
        }
        /// <summary>
        /// The setters are 1-based, so SetUnit(1, "kg") writes index 0, while the getters are
        /// 0-based. An index outside the list throws ArgumentOutOfRangeException.
        /// </summary>
        internal void SetUnit(int ith, string unit) {
            _unit[ith - 1] = unit;
        }
        internal void SetComponent(int ith, string component) {
            _component[ith - 1] = component;
        }
        internal void SetSubstream(int ith, string substream) {
            _substream[ith - 1] = substream;
        }
        internal string GetComponent(int ith) {
            return _component[ith];
        }
        internal string GetSubstream(int ith) {
            return _substream[ith];
        }
        /// <summary>
        /// 0-based. An index out of range returns "" with unit "" instead of throwing.
        /// </summary>
        internal string GetItem(int ith, out string unit) {
            unit = "";
            if (ith < 0 || ith >= _item.Count) return "";
            unit = _unit[ith];
            return _item[ith];
        }
        internal void SetItem(int ith, string item) {
            _item[ith] = item;
        }
    }
}
