/*
 * Holds the identity of a P&ID item: its ID, tag, identifier and component class. It reads them
 * from a loaded node and matches lookups against any of the three names. It writes them back
 * either as plain attributes or in the ISO layout, where empty parts are left out.
 */
using System;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using pfsicon;

namespace pfslib
{
	public class PIDCommon : BaseObj
	{
		protected string _id;
		protected string _tag;
		protected string _identifier;
		protected string _componentclass;

		public PIDCommon ()
		{

		}
		public string ID {
			get {
				return _id;
			}
			set {
				_id = value;
			}
		}
		public string Tag {
			get {
				return _tag;
			}
			set {
				_tag = value;
			}
		}
		public string ComponentClass {
			get {
				return _componentclass;
			}
			set {
				_componentclass = value;
			}
		}
		public bool MatchID(string id)
		{
			// An id matches if it equals any of the three names, so a null id matches whenever one
			// of them is unset.
			return id == _id || id == _tag || id == _identifier;
		}
		public virtual void LoadXml(XmlNode root)
		{
			_id = GetText(root, "ID");
			_tag = GetText(root, "Tag");
			_identifier = GetText(root, "Identifier");
			// ComponentClass is a required attribute; a node without it throws here.
			_componentclass = root.Attributes["ComponentClass"].Value;
			// An empty or missing ID falls back to Tag, so MatchID and the stream Name still have
			// a key.
			if (string.IsNullOrEmpty(_id)) {
				_id = _tag;
			}
		}
		public void GenXml(XmlDocument doc, XmlNode rootNode)
		{
			AddAttribute(doc, rootNode, "ID", _id);
			AddAttribute(doc, rootNode, "Tag", _tag);
			AddAttribute(doc, rootNode, "Identifier", _identifier);
			AddAttribute(doc, rootNode, "ComponentClass", _componentclass);
		}
		public void SaveISO(XmlDocument doc, XmlNode root)
		{
			AddAttribute(doc, root, "ID", _id);
            if (!String.IsNullOrEmpty(_tag)) {
                AddAttribute(doc, root, "TagName", _tag);
            }
			if (!String.IsNullOrEmpty(_identifier)) {
				XmlElement elem = AddElement(doc, "PersistentID", root);
				AddAttribute(doc, elem, "Identifier", _identifier);
			}
			if (!string.IsNullOrEmpty(_componentclass)) {
				AddAttribute(doc, root, "ComponentClass", _componentclass);
			}
		}
	}

}
