/*
 * Keeps a catalog of shape definitions as child elements of one XML node, each keyed by its
 * ComponentName attribute. The catalog is either adopted from an existing node by LoadXml or
 * created empty on the first AddShapeFromPFD call. AddShapeFromPFD turns an icon into an entry
 * holding its connection points, its range, its XAML markup and an SVG conversion of that markup.
 * SearchIcon and SearchConnectionPoints query the same node by ComponentName, and GenXml copies it
 * into another document. SaveISO walks every stored entry and writes it again in ISO form, passing
 * ports through PIDPort and icons through Icon.
 */
using System;


using System.Xml;

using System.Drawing;
using System.Globalization;

using pfsicon;
using AspenTech.Adb.Acs;

namespace pfslib
{
    public class ShapeCatalog : BaseObj
    {
        /// <summary>
        /// Parent node whose direct children are the shape entries; it stays null until LoadXml or
        /// the first AddShapeFromPFD.
        /// </summary>
        private XmlNode m_catalognode;
        /// <summary>
        /// Document that owns the catalog node; new elements and CDATA sections are created through
        /// it so they can be appended without importing.
        /// </summary>
        private XmlDocument m_catalog;
        /// <summary>
        /// Maps the prefix y for the XPath query on the icon's Range element in AddShapeFromPFD.
        /// </summary>
        private XmlNamespaceManager m_nsmgr;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ShapeCatalog()
        {
        }

        /// <summary>
        /// Adopts the given node in place rather than copying it, so later additions change the
        /// caller's document; the namespace manager is built from that document's name table.
        /// </summary>
        public void LoadXml(XmlNode root)
        {
            m_catalognode = root;
            m_catalog = root.OwnerDocument;

            m_nsmgr = new XmlNamespaceManager(root.OwnerDocument.NameTable);
            m_nsmgr.AddNamespace("y", "http://localhost/pfs");
        }

        /// <summary>
        /// 指定された名前のアイコンを検索する
        /// </summary>
        /// <param name="name">アイコンの名前</param>
        /// <returns>見つかったデータ</returns>
        public XmlNode SearchIcon(string name)
        {
            // Matches any direct child whose ComponentName equals name and returns its Icon child,
            // or null when no such shape or icon exists.
            return m_catalognode.SelectSingleNode("*[@ComponentName='" + name + "']/Icon");
        }

        public XmlNode SearchConnectionPoints(string name)
        {
            // Same lookup as SearchIcon but returns the ConnectionPoints child written by
            // AddShapeFromPFD.
            return m_catalognode.SelectSingleNode("*[@ComponentName='" + name + "']/ConnectionPoints");
        }

        /// <summary>
        /// Adds one entry named after the icon, using type as the element name; an entry with the
        /// same ComponentName already present leaves the catalog unchanged.
        /// </summary>
        public void AddShapeFromPFD(string type, pfsicon.Icon icon, PfsIcon iconlib)
        {
            XmlElement rangeNode;
            XmlElement iconNode;
            string iconShape;
            string name = icon.Name;

            // With no catalog loaded, a fresh ShapeCatalog document is built; the namespace
            // manager comes from the icon's document because it is used against the icon's XML
            // below.
            if (m_catalognode == null)
            {
                m_nsmgr = new XmlNamespaceManager(icon.XmlNode.OwnerDocument.NameTable);
                m_nsmgr.AddNamespace("y", "http://localhost/pfs");
                m_catalog = new XmlDocument();
                m_catalog.LoadXml("<ShapeCatalog></ShapeCatalog>");
                m_catalognode = m_catalog.DocumentElement;
            }
            // Duplicate names are skipped, so each ComponentName appears at most once.
            if (m_catalognode.SelectSingleNode("*[@ComponentName='" + name + "']") != null)
            {
                return;
            }

            // The parsed icon markup is stored twice: as XAML below, and as SVG after wrapping it
            // in a root element so several top-level elements parse as one document.
            iconShape = iconlib.ParseCode(icon.Xaml);

            XmlDocument svgDoc = new XmlDocument();
            svgDoc.LoadXml("<root>" + iconShape + "</root>");
            string svgShape = SVGConverter.ConvElements("", svgDoc.DocumentElement);

            // The icon XML must have a y:Range child carrying MinX, MinY, MaxX and MaxY, or the
            // attribute copy below throws.
            XmlNode iconRangeNode = icon.XmlNode.SelectSingleNode("y:Range", m_nsmgr);
            XmlElement node = AddElement(m_catalog, type, m_catalognode, false);
            // The ID is computed after the new element was appended, so an empty catalog gives
            // SHAPE_1 and the third entry gives SHAPE_3; entries loaded earlier count too.
            string componentid = "SHAPE_" + m_catalognode.ChildNodes.Count;
            // ComponentClass is the text before the first dot, e.g. A.B gives A; a name without a
            // dot is used whole.
            string[] tokens = name.Split('.');
            AddAttribute(m_catalog, node, "ID", componentid, null);
            AddAttribute(m_catalog, node, "ComponentClass", tokens[0], null);
            AddAttribute(m_catalog, node, "ComponentName", name, null);

            // Connection Points
            XmlElement portsNode = AddElement(m_catalog, "ConnectionPoints", node, false);
            // Hysysでは一番最初にリストされるポートはなんだかアレっぽい。ポートの位置に基づかないでストリームの位置を検出する時に使用するから
            AddConnectionPoint(portsNode, 0, 0, 0);
            // Port locations are multiplied by 100, so a port at (0.25, 0.5) is written as x=25,
            // y=50 together with its angle.
            int numPorts = icon.NumberOfPorts;
            for (int nIndex = 0; nIndex < numPorts; nIndex++)
            {
                IOPort port = icon.GetPort(nIndex);
                port.GetLocation(out float x, out float y);
                int angle = port.GetAngle();
                AddConnectionPoint(portsNode, x * 100, y * 100, angle);
            }

            // Icon
            XmlElement iconsNode = AddElement(m_catalog, "Icon", node, false);
            rangeNode = AddElement(m_catalog, "Range", iconsNode, false);
            AddAttribute(m_catalog, rangeNode, "MinX", iconRangeNode.Attributes["MinX"].Value, null);
            AddAttribute(m_catalog, rangeNode, "MinY", iconRangeNode.Attributes["MinY"].Value, null);
            AddAttribute(m_catalog, rangeNode, "MaxX", iconRangeNode.Attributes["MaxX"].Value, null);
            AddAttribute(m_catalog, rangeNode, "MaxY", iconRangeNode.Attributes["MaxY"].Value, null);

            // XAML
            iconNode = AddElement(m_catalog, "Xaml", iconsNode, false);
            // The XAML and SVG go into CDATA sections so their markup is held as text instead of
            // being parsed into the catalog.
            XmlCDataSection xamlNode = m_catalog.CreateCDataSection(iconShape);
            iconNode.AppendChild(xamlNode);

            // SVG
            iconNode = AddElement(m_catalog, "Svg", iconsNode, false);
            XmlCDataSection cDataNode = m_catalog.CreateCDataSection(svgShape);
            iconNode.AppendChild(cDataNode);
        }

        /// <summary>
        /// The invariant culture keeps a dot as the decimal separator on every locale, so the
        /// values read back the same way.
        /// </summary>
        private void AddConnectionPoint(XmlNode root, double x, double y, double angle)
        {
            XmlElement portNode = AddElement(m_catalog, "Node", root, false);
            AddAttribute(m_catalog, portNode, "x", x.ToString(CultureInfo.InvariantCulture.NumberFormat), null);
            AddAttribute(m_catalog, portNode, "y", y.ToString(CultureInfo.InvariantCulture.NumberFormat), null);
            AddAttribute(m_catalog, portNode, "angle", angle.ToString(CultureInfo.InvariantCulture.NumberFormat), null);
        }

        /// <summary>
        /// iconデータを追加する
        /// </summary>
        /// <param name="iconname">アイコンの名前</param>
        /// <param name="node">アイコンデータ</param>
        public void AddShape(string iconname, XmlNode node)
        {
            // Nodes from another document are deep-imported first, since AppendChild does not
            // accept a node owned by a different document.
            m_catalognode.AppendChild(node.OwnerDocument == m_catalog ? node : m_catalog.ImportNode(node, true));
        }

        public void GenXml(XmlDocument doc, XmlNode rootNode)
        {
            // Appends a deep copy, so the catalog stays in its own document; a catalog must have
            // been loaded or built first.
            rootNode.AppendChild(doc.ImportNode(m_catalognode, true));
        }

        /// <summary>
        /// ISO規格のxmlデータを作る
        /// </summary>
        /// <param name="doc">出力先のXmlDocument</param>
        /// <param name="noIconChange">アイコンをそのまま出力する場合はtrue</param>
        public void SaveISO(XmlDocument doc, bool noIconChange)
        {
            // The ShapeCatalogue element is added under the output root even when no catalog
            // exists.
            XmlElement root = AddElement(doc, "ShapeCatalogue", doc.DocumentElement, false);

            if (m_catalognode != null)
            {
                foreach (XmlNode node in m_catalognode.ChildNodes)
                {
                    // Each entry keeps its element name and must carry ID, ComponentClass and
                    // ComponentName; a zero position node follows them.
                    XmlElement shape = AddElement(doc, node.Name, root, false);
                    AddAttribute(doc, shape, "ID", node.Attributes["ID"].Value, null);
                    AddAttribute(doc, shape, "ComponentClass", node.Attributes["ComponentClass"].Value, null);
                    AddAttribute(doc, shape, "ComponentName", node.Attributes["ComponentName"].Value, null);
                    AddPositionNode(doc, shape, 0, 0, 0);

                    XmlNode ports = node.SelectSingleNode("ConnectionPoints");
                    if (ports != null)
                    {
                        XmlElement connP = AddElement(doc, "ConnectionPoints", shape, false);
                        // NumPoints counts every child, including the leading origin point that
                        // AddShapeFromPFD writes first.
                        AddAttribute(doc, connP, "NumPoints", ports.ChildNodes.Count.ToString(), null);
                        foreach (XmlNode portNode in ports.ChildNodes)
                        {
                            // Each stored point is loaded and saved through a PIDPort with zero
                            // offset and unit scale.
                            PIDPort port = new PIDPort(null);
                            port.LoadXml(portNode, 0, 0, 1.0, 1.0);
                            port.SaveISO(doc, connP, null, 0, 0, 1, 1);
                        }
                    }

                    XmlNode icon = node.SelectSingleNode("Icon");
                    if (icon != null)
                    {
                        // The Icon object is built even when the raw node is copied unchanged.
                        Icon i = new Icon(icon, 0, 0);
                        if (noIconChange)
                        {
                            shape.AppendChild(doc.ImportNode(icon, true));
                        }
                        else
                        {
                            i.SaveISO(doc, shape, 0, 0);
                        }
                    }
                }
            }
        }
    }
}
