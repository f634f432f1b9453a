/*
 * Represents a single inline piping component as a P&ID block whose element name, stored as its
 * type, is used when the block is written to XML or ISO. It keeps an optional nominal diameter
 * string and an owning piping segment. After it moves or its connections are relocated, it
 * notifies that segment so the segment's streams follow the component. Connection points come
 * either from the connected ports of a PFD block or from a pair of offsets, with extra side ports
 * for branches. GetSegment and GetBranch find attached segments by comparing port angles.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;

namespace pfslib
{
    /// <summary>
    /// singe function Inline Component
    /// </summary>
    public class InlineComponent : PIDBlock
    {
        private string _type; // Xml Node
        /// <summary>
        /// Kept as the raw attribute string so it is written back unchanged. It stays null when no
        /// NominalDiameter was loaded, and GenXml then leaves the element out.
        /// </summary>
        private string _diameter; // NominalDiameter attribute

        public InlineComponent(PID parent, string type) : base(parent)
        {
            _type = type;
        }

        public string Name { get { return _common.ID; } }
        public string Type { get { return _type; } }

        public PipingSegment Owner { get; set; }

        public void SetID(string id)
        {
            // ID and Tag always take the same value here.
            _common.ID = _common.Tag = id;
        }

        public override void Move(Flowsheet flowsheet, int dx, int dy, List<string> streamlist, bool alone = true)
        {
            // The block moves first, then the owning segment updates its streams. Pipe connector
            // symbols do not notify the segment.
            base.Move(flowsheet, dx, dy, streamlist, alone);

            // MoveInlineComponent would move Stream associated with segment
            if (Owner != null && Type != "PipeConnectorSymbol")
                Owner.MoveInlineComponent(this, dx, dy, streamlist);
        }

        public override void Move(Flowsheet flowsheet, double dx, double dy, bool bStandAlone, bool noStreamMove = false)
        {
            // When noStreamMove is set, the segment is not touched. The offsets are truncated
            // toward zero for the segment call, so 2.7 becomes 2 and -2.7 becomes -2, and no
            // stream list is passed.
            base.Move(flowsheet, dx, dy, bStandAlone, noStreamMove);

            // MoveInlineComponent would move Stream associated with segment
            if (Owner != null && Type != "PipeConnectorSymbol" && !noStreamMove)
                Owner.MoveInlineComponent(this, (int)dx, (int)dy, null);
        }

        ///------------------------------------------------------------
        /// method:    LoadXml
        /// purpose:   load xml pid definition file
        ///
        public override void LoadXml(XmlNode root, ShapeCatalog catalog)
        {
            // The base reads the common data first. Only NominalDiameter is handled here, its
            // diameter attribute must exist or the lookup throws, and if several such elements
            // appear, the last one wins.
            base.LoadXml(root, catalog);

            foreach (XmlNode child in root.ChildNodes)
            {
                string name = child.Name;
                switch (name)
                {
                    case "NominalDiameter":
                        _diameter = child.Attributes["diameter"].Value;
                        break;
                }
            }
        }

        public override void ConvertFromPFD(Block block, string type, ShapeCatalog catalog, Pfsenv env)
        {
            base.ConvertFromPFD(block, type, catalog, env);

            // 1st. EngUnitPort on the block center
            PIDPort port = new PIDPort(this);
            // The centre port is added straight to the list rather than through
            // AddConnectionPoint, so it is the first connection point.
            port.SetPosition(0, 0, 0, false);
            _connectionpoints.Add(port);

            // Additional ports 
            foreach (Port connector in block.Ports)
            {
                // Only connected PFD ports produce P&ID ports. Each one is converted with the
                // block's scale relative to this component's _scalex.
                if (connector.Connected)
                {
                    port = new PIDPort(this);
                    double sx = block.ScaleX / _scalex;
                    double sy = block.ScaleY / _scalex;
                    port.ConvertFromPFD(connector, env, sx, sy);
                    AddConnectionPoint(port);
                }
            }
        }

        /// <summary>
        /// add CP when called
        /// </summary>
        /// <param name="dx"></param>
        /// <param name="dy"></param>
        public void AddConnectionPoints(double dx, double dy)
        {
            // 1st. EngUnitPort on the block center
            PIDPort port = new PIDPort(this);
            // Builds the ports from an offset (dx, dy): the centre at (0, 0), (-dx, -dy) facing
            // 180 unless m_nTerminal is 1, and (dx, dy) facing 0 unless m_nTerminal is 2.
            port.SetPosition(0, 0, 0, true);
            _connectionpoints.Add(port);

            // Additional ports 
            if (m_nTerminal != 1)
            {
                port = new PIDPort(this);
                port.SetPosition(-dx, -dy, 180, true);
                AddConnectionPoint(port);
            }
            if (m_nTerminal != 2)
            {
                port = new PIDPort(this);
                port.SetPosition(dx, dy, 0, true);
                AddConnectionPoint(port);
            }
            // Branches get two more ports with the offset's components swapped. For example, dx 20
            // and dy 0 add (0, 20) at 90 and (0, -20) at -90.
            if (Common.ComponentClass == "PipingNetworkBranch")
            {
                port = new PIDPort(this);
                port.SetPosition(dy, dx, 90, true);
                AddConnectionPoint(port);
                port = new PIDPort(this);
                port.SetPosition(-dy, -dx, -90, true);
                AddConnectionPoint(port);
            }
        }

        /// <summary>
        /// GenXml for writing ISO definition
        /// </summary>
        public override void GenXml(XmlDocument doc, XmlNode rootNode)
        {
            // The element is named after the component type, and the common part is written inside
            // it before it is attached to rootNode.
            XmlElement component = doc.CreateElement(_type); // Object Name

            base.GenXml(doc, component); // add common part

            // individual parts of Inline Component
            if (_diameter != null)
            {
                XmlElement diameter = doc.CreateElement("NominalDiameter");
                AddAttribute(doc, diameter, "diameter", _diameter);
                component.AppendChild(diameter);
            }

            rootNode.AppendChild(component);
        }

        /// <summary>
        /// GenXaml for Engineering UI 
        /// </summary>
        public override void GenXaml(Pfsenv env, StreamWriter writer)
        {
            GenXaml2(env, writer, 0, false, false);
        }

        /// <summary>
        /// GenXaml for Engineering UI (including IsIndependent)
        /// </summary>
        public override void GenXaml2(Pfsenv env, StreamWriter writer, int nIndependent, bool bSvg, bool bSimplified = false, bool bLabelScale = true)
        {
            // Writes nothing when neither icon is set.
            if (_icon == null && m_icon == null)
                return;

            string name = "InlineComponent";
            // A terminator class is matched regardless of case and written as a Terminator
            // element. Its EndType is 1 when the component has any inlet, otherwise 0.
            if (_common.ComponentClass != null && _common.ComponentClass.ToLower() == "terminator")
                name = "Terminator";

            // With nIndependent 2 the element declares its own namespaces so it can be parsed on
            // its own. Otherwise the yy prefix must be declared by the enclosing document.
            if (nIndependent == 2)
            {
                writer.Write("<yy:" + name + " xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\" ");

            }
            else
            { 
                writer.Write("<yy:" + name + " ");
            }


            if (name == "Terminator")
            {
                string endtype = _inlets.Count > 0 ? "1" : "0";
                writer.Write("EndType=\"" + endtype + "\" ");
            }

            string tooltip = _common.Tag;

            // A pipe connector shows "From " or "To " plus its destination, depending on whether
            // it is the source or the sink of its owning segment. This path needs Owner to be set.
            if (_common.ComponentClass == "PipeConnectorSymbol")
            {
                tooltip = "";
                if (Owner.Source == this) tooltip = "From ";
                else if (Owner.Sink == this) tooltip = "To ";

                tooltip += ((PipeConnectorSymbol)this).Destination;
            }

            // An empty tooltip falls back to the ID.
            if (tooltip == "") tooltip = _common.ID;

            writer.WriteLine("ID=\"" + _common.ID + "\" TagName=\"" + _common.Tag + "\" ComponentClass=\"" + _common.ComponentClass + "\" Style=\"{DynamicResource Block}\" ToolTip=\"" + tooltip + "\" >");

            base.GenXaml2(env, writer, nIndependent, bSvg, false);

            writer.WriteLine("</yy:" + name + ">");
        }

        /// <summary>
        /// write piping component for ISO definition
        /// </summary>
        public void SaveISO(XmlDocument doc, XmlNode root)
        {
            // ISO output uses the type as the element name and writes only the common part through
            // the base.
            XmlElement component = AddElement(doc, _type, root, false);

            base.SaveISOCommon(doc, component);
        }

        public override void RelocateConnections()
        {
            base.RelocateConnections();

            // The owning segment re-aligns its lines after the base has moved the connection
            // points.
            if (Owner != null)
                Owner.RelocateInlineConnections(this);
        }

        /// <summary>
        /// Finds the segment on the far side of this component from an inlet segment. A single
        /// outlet is taken directly. Otherwise the outlet whose first port angle differs by exactly
        /// 180 degrees from the inlet's last port wins; for example, 0 and 180, or 90 and -90,
        /// match. Returns null when seg is not an inlet or nothing matches, and the last match
        /// wins.
        /// </summary>
        public PipingSegment GetSegment(PipingSegment seg)
        {
            PipingSegment other = null;

            if (InletStreams.IndexOf(seg) >= 0)
            {
                // connect another end
                if (OutletStreams.Count == 1) other = (PipingSegment)OutletStreams[0];
                else
                {
                    PIDPort sp = seg.GetLine(1).GetPort(1);
                    foreach (PipingSegment os in OutletStreams)
                    {
                        if (Math.Abs(os.GetLine(0).GetPort(0).Angle - sp.Angle) == 180.0)
                            other = os;
                    }
                }
            }

            return other;
        }

        /// <summary>
        /// Returns the centre line attached at a side port, one whose angle is 90 or -90. Inlets
        /// are checked first and set side to 1. A later outlet match replaces the returned line but
        /// leaves side unchanged.
        /// </summary>
        public CenterLine GetBranch(out int side)
        {
            CenterLine branch = null;
            side = 0;
            foreach (PipingSegment seg in InletStreams)
            {
                PIDPort port = seg.GetLine(1).GetPort(1);
                if (port.Angle == 90 || port.Angle == -90.0)
                {
                    branch = seg.GetLine(1);
                    side = 1;
                }
            }

            foreach (PipingSegment seg in OutletStreams)
            {
                PIDPort port = seg.GetLine(0).GetPort(0);
                if (port.Angle == 90 || port.Angle == -90.0)
                    branch = seg.GetLine(0);
            }
            
            return branch;
        }
    }
}
