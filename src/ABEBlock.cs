/*
 * Reads an equipment element from XML into a block: its object id and identifier, model and icon
 * names taken from a symbol path, position and scale, and any nested Equipment elements as
 * sub-blocks. Nested elements are parsed by recursion and shifted by the parent's position.
 * GenXaml2 writes the block's graphics and then each sub-block's graphics. Only a top-level block
 * wraps this output in an outer element. Move passes the same shift to every sub-block. ABEStream
 * calls AddABEPort while linking streams, to find or create the port at a route end point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using AspenTech.Adb.Acs;
using WPF = System.Windows.Media;

namespace pfslib {
    public class ABEBlock: Block {
        /// <summary>
        /// True for blocks built from a nested Equipment element; such blocks write no outer XAML
        /// element.
        /// </summary>
        private bool _subpart;
        /// <summary>
        /// Object id from the Represents child, exposed through OID.
        /// </summary>
        private int m_oid;
        /// <summary>
        /// Nested equipment, written and moved together with this block.
        /// </summary>
        private List<ABEBlock> _subblocks;
        //--------------------------------------------------------------------------
        public ABEBlock(bool subpart, Flowsheet sheet): base(false, sheet, false) {
            _subpart = subpart;
            _subblocks = new List<ABEBlock>();
        }
        public int OID { get { return m_oid; } }

        /// <summary>
        /// Children are handled in document order, so a Transform must come before any Equipment
        /// element. Otherwise the sub-block is shifted by a position that has not been read yet.
        /// Unknown elements are skipped.
        /// </summary>
        internal void LoadABEXml(XmlNode root, Pfsenv env, Flowsheet sheet) {
            foreach (XmlNode ch in root.ChildNodes) {
                string name = ch.Name;
                switch (name) {
                    case "Represents":
                        m_oid = int.Parse(ch.Attributes["OID"].Value);
                        // A missing ID becomes an empty string, so the Contains call in GenXaml2
                        // never sees null.
                        if (ch.Attributes["ID"] != null) m_ID = ch.Attributes["ID"].Value;
                        else m_ID = "";
                        break;
                    case "Symbol":
                        // Example: "Lib\Pumps\Centrif.sym" gives model "Lib:Pumps" and icon
                        // "Centrif". The path needs at least one backslash, because LastIndexOf
                        // returns -1 otherwise and Substring(0, -1) throws.
                        string p = ch.Attributes["path"].Value;
                        int i = p.LastIndexOf('\\');
                        m_ModelName = p.Substring(0, i);
                        m_ModelName = m_ModelName.Replace('\\', ':');
                        m_IconName = p.Substring(i + 1);
                        if (m_IconName.EndsWith(".sym")) m_IconName = m_IconName.Substring(0, m_IconName.Length - 4);
                        break;
                    case "Transform":
                        // X and Y are parsed with the invariant culture, so "1.5" reads the same
                        // in any locale. They are then multiplied by 25.4: X="2" gives 50.8.
                        m_bx[0] = float.Parse(ch.Attributes["X"].Value, CultureInfo.InvariantCulture.NumberFormat) * 25.4f;
                        m_by[0] = float.Parse(ch.Attributes["Y"].Value, CultureInfo.InvariantCulture.NumberFormat) * 25.4f;
                        m_scale = float.Parse(ch.Attributes["Scale"].Value, CultureInfo.InvariantCulture.NumberFormat);
                        break;
                    case "Equipment":
                        // The child reads its own Transform first and is then offset by the
                        // parent's already scaled origin. Example: parent X 254 plus child X 50.8
                        // gives 304.8.
                        ABEBlock sblk = new ABEBlock(true, sheet);
                        sblk.LoadABEXml(ch, env, sheet);
                        sblk.m_bx[0] += m_bx[0]; sblk.m_by[0] += m_by[0];
                        _subblocks.Add(sblk);
                        break;
                    default:
                        break;
                }
            }
            // The icon is resolved only after every child is read, so the model and icon names are
            // set by then.
            SetIcon(sheet.IconLib);
        }

        /// <summary>
        /// The stand-alone flag becomes 1 or 0, SVG output is off, and the read-only and simplified
        /// flags are dropped.
        /// </summary>
        public override void GenXaml(Pfsenv env, StreamWriter writer, bool bStandAlone, bool bReadOnly, bool bSimplified = false, bool bLabelScale = true) {
            GenXaml2(env, writer, bStandAlone ? 1 : 0, false, false, true);
        }
        /// <summary>
        /// A top-level block writes the outer element in XAML, either a stand-alone Canvas or a yy:Block.
        /// Sub-blocks write only their graphics into the parent's element.
        /// </summary>
        public override void GenXaml2(Pfsenv env, StreamWriter writer, int nIndependent, bool bSvg, bool bSimplified = false, bool bLabelScale = true) {
            int x0, y0, x1, y1;

            // The outer element is written only by a top-level block and only in XAML mode.
            if (!_subpart && !bSvg) {
                string id = m_ID;
                // A bare & would make the ID attribute malformed XML.
                if (id.Contains("&")) id = id.Replace("&", "&amp;");
                if (nIndependent != 0)
                    writer.Write("<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\" >");
                else
                    writer.Write("<yy:Block ID=\"" + id + "\" Style=\"{DynamicResource Block}\"" + " ToolTip=\"" + TooltipText() + "\">");
            }
            // The block's own graphics come first. The sub-blocks follow inside the same outer
            // element.
            GenXaml3(env, writer, nIndependent, bSvg, false, out x0, out y0, out x1, out y1, true);
            foreach (ABEBlock blk in _subblocks) {
                // Sub-blocks have _subpart set, so they add graphics without opening their own
                // element.
                blk.GenXaml2(env, writer, nIndependent != 0 ? 1 : 0, bSvg);
            }

            if (!_subpart && !bSvg) {
                if (nIndependent != 0)
                    writer.WriteLine("</Canvas>");
                else
                    writer.WriteLine("</yy:Block>");
            }
        }
        public override void Move(Flowsheet flowsheet, int dx, int dy, List<string> streamlist, bool alone = true) {
            // The base move uses the default alone flag. Sub-blocks get the same dx and dy, so
            // nested equipment stays aligned with its parent.
            base.Move(flowsheet, dx, dy, streamlist);
            foreach (ABEBlock blk in _subblocks) {
                blk.Move(flowsheet, dx, dy, streamlist, alone);
            }
        }

        /// <summary>
        /// side 1 (stream start) gives port direction 1, and side 0 (stream end) gives 2, through 2
        /// - side. An existing port is reused when its name is the given name, or starts with the
        /// name plus a dot, and its attribute char matches. Example: "N1" matches "N1" and "N1.2",
        /// but not "N10".
        /// </summary>
        public Port AddABEPort(int side, string name, float x, float y, char attrib) {
            Port port = null;
            foreach (Port p2 in m_ports) {
                if (p2.IconPortName == name || p2.IconPortName.StartsWith(name + ".")) {
                    if (p2.Attrib == attrib) {
                        port = p2; break;
                    }
                }
            }
            if (port == null) port = new Port(this, name, 2 - side, null);
            // The offset is stored relative to the block origin in icon units (the block's scale
            // taken out, as GetLocation puts it back), so the port follows the block when it moves.
            GetOffset(ref x, ref y);
            port.SetOffset(x, y, attrib);
            m_ports.Add(port);

            return port;
        }
    }
}
