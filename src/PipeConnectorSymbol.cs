/*
 * Inline component for a pipe connector symbol. When loaded, it sets its component class and picks
 * up the cross-page target drawing name and linked identifier from a CrossPageConnection child.
 */
using System.Xml;
using System.Windows;

namespace pfslib
{
	public class PipeConnectorSymbol : InlineComponent
	{
		private string _pagetarget;
		private string _connectorid;

		public PipeConnectorSymbol(PID parent) : base(parent, "PipeConnectorSymbol")
		{
		}
		public string Destination {
			get {
				return this._pagetarget;
			}
		}
		public override void LoadXml(XmlNode root, ShapeCatalog catalog)
		{
			base.LoadXml(root, catalog);
			this._common.ComponentClass = "PipeConnectorSymbol";
			foreach (XmlNode node in root.ChildNodes) {
				string name = node.Name;
				switch (name) {
				case "CrossPageConnection":
					// DrawingName is optional, but a LinkedPersistentID without an Identifier
					// attribute throws.
					if (node.Attributes["DrawingName"] != null) {
						this._pagetarget = node.Attributes["DrawingName"].Value;
					}
					XmlNode id = node.SelectSingleNode("LinkedPersistentID");
					if (id != null) {
						_connectorid = id.Attributes["Identifier"].Value;
					}
					break;
				}
			}

		}
	}
}
