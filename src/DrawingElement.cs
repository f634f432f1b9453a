/*
 * Wraps one flowsheet drawing element: its XAML text, an XML text, an index and a type name,
 * together with a knowledge-base XML node (m_kbaseroot) that mirrors both strings in CDATA
 * sections. Update and Restore change the strings and then rewrite that node. The removal, restore
 * and reorder methods move the node within the flowsheet's own node. DrawingGroup nests elements,
 * Text objects and further groups, loads them recursively from Object children, and writes them
 * inside one group element when generating XAML. m_kbaseroot must be set by LoadKBaseXml or
 * InsertKBaseXml before the node-moving methods or AddMember are called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace pfslib {
	/*
	 * DrawingElement contains xaml and xml for an element
	 */
	public class DrawingElement : Pfsobj {
		protected int _index;
		protected string _type;
		private string _xamlcode;
		protected string _xml;
		/// <summary>
		/// The sibling that followed this node when it was last removed; RestoreKBaseXml uses it to
		/// put the node back in place.
		/// </summary>
		private XmlNode _nextnode;
		public DrawingElement() { }
		public DrawingElement(int index, string type, string xamlcode, string xml, Flowsheet sheet) {
			_index = index;
			_type = type;
			_xamlcode = xamlcode;
			_xml = xml;
			m_parent = sheet;
		}
		public int Index { get { return _index; } }
		public string Type { get { return _type; } }
		public string Xaml { get { return _xamlcode; } }
		public string Xml { get { return _xml; } }

		public void Update(string xamlcode, string xml) {
			_xamlcode = xamlcode;
			_xml = xml;
			UpdateKBaseXml();
		}
		/// <summary>
		/// Returns a detached element named after the type that carries only the XAML as CDATA; the
		/// XML string is not included.
		/// </summary>
		public XmlNode GenXml(XmlDocument doc, string ns) {
			XmlElement el = doc.CreateElement(_type, ns);
			XmlNode n = doc.CreateElement("Xaml", ns);
			XmlCDataSection cdata = doc.CreateCDataSection(_xamlcode);
			n.AppendChild(cdata);
			el.AppendChild(n);
			return el;
		}
		/// <summary>
		/// Writes the XML string when xml is true, otherwise the XAML string.
		/// </summary>
		public void Save(ref string xaml, bool xml) {
			if (xml)
				xaml = _xml;
			else xaml = _xamlcode;
			return;

		}
		public virtual void Restore(string xaml, bool xml) {
			if (xml)
				_xml = xaml;
			else
				_xamlcode = xaml;
			UpdateKBaseXml();
		}
		/// <summary>
		/// Adopts an existing node and takes the XML text from its Xml child when present; the XAML
		/// stays as passed to the constructor.
		/// </summary>
		public virtual void LoadKBaseXml(Drawing drawing, XmlNode node) {
			m_kbaseroot = node;
			XmlNode n = m_kbaseroot.SelectSingleNode("Xml");
			if (n != null) _xml = n.InnerText;
		}
		/// <summary>
		/// The new Object node is built from parent's document but not appended to parent here. Its
		/// type attribute uses the XML Schema instance namespace, which DrawingGroup reads back as
		/// xsi:type.
		/// </summary>
		public virtual void InsertKBaseXml(XmlNode parent) {
			XmlDocument doc = parent.OwnerDocument;
			XmlNode el = doc.CreateElement("Object");
			AddAttribute(doc, el, "index", _index.ToString(), null);
			AddAttribute(doc, el, "type", _type, "http://www.w3.org/2000/10/XMLSchema-instance");
			XmlNode n = doc.CreateElement("Xaml");
			XmlCDataSection cdata = doc.CreateCDataSection(_xamlcode);
			n.AppendChild(cdata);
			el.AppendChild(n);
			n = doc.CreateElement("Xml");
			cdata = doc.CreateCDataSection(_xml);
			n.AppendChild(cdata);
			el.AppendChild(n);
			m_kbaseroot = el;
		}
		/// <summary>
		/// Rewrites the first child of the Xaml and Xml children, as laid out by InsertKBaseXml.
		/// </summary>
		protected virtual void UpdateKBaseXml() {
			if (m_kbaseroot == null) return;
			XmlCDataSection el;
			XmlNode n = m_kbaseroot.SelectSingleNode("Xaml");
			el = (XmlCDataSection)n.FirstChild;
			el.InnerText = _xamlcode;
			n = m_kbaseroot.SelectSingleNode("Xml");
			el = (XmlCDataSection)n.FirstChild;
			el.InnerText = _xml;
		}
		public void RemoveKBaseXml(Flowsheet flowsheet) {
			_nextnode = m_kbaseroot.NextSibling;
			flowsheet.m_kbaseroot.RemoveChild(m_kbaseroot);
		}
		/// <summary>
		/// Reinserts before the remembered sibling if it is still under the flowsheet node,
		/// otherwise appends at the end: removing B from A,B,C remembers C and restores A,B,C.
		/// </summary>
		public void RestoreKBaseXml(Flowsheet flowsheet) {
			if (_nextnode == null || _nextnode.ParentNode != flowsheet.m_kbaseroot)
				flowsheet.m_kbaseroot.AppendChild(m_kbaseroot);
			else flowsheet.m_kbaseroot.InsertBefore(m_kbaseroot, _nextnode);

		}
		/// <summary>
		/// Moves the node one step among its siblings: with A,B,C and B, before=true gives B,A,C
		/// and before=false gives A,C,B.
		/// </summary>
		public void ChangeOrder(Flowsheet flowsheet, bool before) {
			XmlNode node;
			if (before) {
				node = m_kbaseroot.PreviousSibling;
				flowsheet.m_kbaseroot.RemoveChild(m_kbaseroot);
				flowsheet.m_kbaseroot.InsertBefore(m_kbaseroot, node);
			} else {
				node = m_kbaseroot.NextSibling;
				flowsheet.m_kbaseroot.RemoveChild(m_kbaseroot);
				flowsheet.m_kbaseroot.InsertAfter(m_kbaseroot, node);
			}
		}

	}
	public class DrawingGroup : DrawingElement {
		private List<Pfsobj> _members;
		public DrawingGroup(int index, Flowsheet sheet)
			: base(index, "Group", "", "", sheet) {
			_members = new List<Pfsobj>();
		}
		public List<Pfsobj> Members { get { return _members; } }

		/// <summary>
		/// Walks Object children in document order. Text members take their number from
		/// drawing.TextCounter. Others report their parsed index to drawing.UpdateIndex, are
		/// created as a group or plain element, and then load themselves, so nested groups load
		/// depth-first.
		/// </summary>
		public override void LoadKBaseXml(Drawing drawing, XmlNode root) {
			m_kbaseroot = root;
			foreach (XmlNode node in root.ChildNodes) {
				if (node.Name == "Object") {
					string type = node.Attributes["xsi:type"].Value;
					if (type == "Text") {
						Text text = new Text(drawing.TextCounter);
						_members.Add(text);
						text.LoadKBaseXml(node);
						continue;
					}
					int index = int.Parse(node.Attributes["index"].Value);
					drawing.UpdateIndex(index);
					DrawingElement elem;
					if (type == "Group") {
						elem = new DrawingGroup(index, m_parent);
					} else {
						XmlNode n = node.SelectSingleNode("Xaml");
						elem = new DrawingElement(index, type, n.InnerText, "", m_parent);
					}
					_members.Add(elem);
					elem.LoadKBaseXml(drawing, node);
				}
			}
		}
		/// <summary>
		/// A group's node gets no Xaml or Xml child; member nodes are hung under it by AddMember.
		/// </summary>
		public override void InsertKBaseXml(XmlNode parent) {
			XmlDocument doc = parent.OwnerDocument;
			XmlNode el = doc.CreateElement("Object");
			AddAttribute(doc, el, "index", Index.ToString(), null);
			AddAttribute(doc, el, "type", this.Type, "http://www.w3.org/2000/10/XMLSchema-instance");
			m_kbaseroot = el;
		}

		/// <summary>
		/// Hands the same string to every DrawingElement member, recursing through nested groups.
		/// The group's own strings are left unchanged.
		/// </summary>
		public override void Restore(string xaml, bool xml) {
			foreach (Pfsobj obj in _members) {
				if (obj is DrawingGroup) {
					((DrawingGroup)obj).Restore(xaml, xml);
					continue;
				}
				if (obj is DrawingElement)
					((DrawingElement)obj).Restore(xaml, xml);
			}
		}
		/// <summary>
		/// The list never gets duplicates, but the member's node is appended on every call;
		/// appending a node already in the tree moves it to the end.
		/// </summary>
		public void AddMember(Pfsobj member) {
			if (_members.IndexOf(member) < 0)
				_members.Add(member);
			m_kbaseroot.AppendChild(member.KBaseRoot);
		}
		/// <summary>
		/// Depth-first search returning the first match or null. "text" matches Text members,
		/// "element" matches any DrawingElement including groups, and "group" matches only groups;
		/// the keys are lower case, unlike the "Group" type name.
		/// </summary>
		public Pfsobj FindMember(string type, int index) {
			foreach (Pfsobj o in _members) {
				if (o is Text && type == "text") {
					if (((Text)o).Index == index)
						return o;
					continue;
				}
				if (type == "text" && o is DrawingGroup) {
					Pfsobj t1 = ((DrawingGroup)o).FindMember(type, index);
					if (t1 != null) return t1;
					continue;
				}
				DrawingElement elem = o as DrawingElement;
				if ((type == "element" && o is DrawingElement) ||
					(type == "group" && o is DrawingGroup)) {
					if (elem.Index == index)
						return elem;
					if (o is DrawingGroup) {
						Pfsobj o1 = ((DrawingGroup)o).FindMember(type, index);
						if (o1 != null) return o1;
					}
				}

			}
			return null;
		}

		/// <summary>
		/// Nested groups and Text members write their own XAML. Each plain element's stored XAML is
		/// written verbatim inside a Canvas tagged with its index.
		/// </summary>
		public override void GenXaml(Pfsenv env, StreamWriter writer, bool bStandAlone, bool bReadOnly, bool bSimplified = false, bool bLabelScale = true) {
			writer.WriteLine("<yy:GroupElement Index=\"" + Index.ToString() + "\">");
			foreach (Pfsobj elem in _members) {
				if (elem is DrawingGroup) {
					((DrawingGroup)elem).GenXaml(env, writer, bStandAlone, bReadOnly, false);
					continue;
				}
				if (elem is Text) {
					((Text)elem).GenXaml(env, writer, bStandAlone, bReadOnly, false);
					continue;
				}
				DrawingElement e = (DrawingElement)elem;
				writer.WriteLine("<Canvas Tag=\"" + e.Index.ToString() + "\">");
				writer.WriteLine(e.Xaml);
				writer.WriteLine("</Canvas>");

			}
			writer.WriteLine("</yy:GroupElement>");
		}

	}
}
