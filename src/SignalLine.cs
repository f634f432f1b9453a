/*
 * Represents a signal line in the PID model: a stream with center lines, an optional attached
 * component and an optional association. It is filled either from saved XML by LoadXml or from a
 * diagram stream by ConvertFromPFD. ConvertFromPFD resolves each end either to a block or, when
 * that end has no port, to the piping segment found for the end's block id, which inserts the line
 * as an instrument. GenXml, GenXaml2 and SaveISO write the same state as internal XML, XAML markup
 * and ISO XML.
 */
using System;

using System.ComponentModel;
using System.Drawing;

using System.Xml;
using System.Xml.Serialization;
using System.IO;
using AspenTech.Adb.Acs;


namespace pfslib
{
    public class SignalLine : PIDStream
    {
        /// <summary>
        /// Optional component drawn on the line; set only when the XML has a Component element.
        /// </summary>
        PIDBlock _component;
        /// <summary>
        /// Optional association, read from XML or created for loop edges in ConvertFromPFD.
        /// </summary>
        Association _association;

        public SignalLine(PID parent) : base(parent)
        {
 	    }

		/// <summary>
		/// Children other than Connection, CenterLine, Component and Association are ignored; a
		/// repeated Component or Association replaces the earlier one, while every CenterLine is
		/// appended in order.
		/// </summary>
		public void LoadXml(XmlNode root, ShapeCatalog catalog)
        {
            _common.LoadXml(root);
            foreach (XmlNode node in root.ChildNodes)
            {
                string name = node.Name;
                if (name == "Connection")
                {
                    SetConnection(node);
                }
                else if (name == "CenterLine")
                {
                    CenterLine cl = CreateCenterLine(false);
                    _centerlines.Add(cl);
                    cl.LoadXml(node);
                }
                else if (name == "Component")
                {
                    _component = new PIDBlock(_parent);
                    _component.LoadXml(node, catalog);
                }
                else if (name == "Association")
                {
                    Association association = new Association();
                    association.LoadXml(node);
                    _association = association;
                }
            }
        }

        public void ConvertFromPFD(Stream stream, PID pid)
        {
            // The stream id serves as both ID and Tag.
            _common.ID = stream.GetID();
            _common.Tag = stream.GetID();
            CenterLine centerline = CreateCenterLine(false);
            centerline.ConvertFromPFD(stream, pid);
            _centerlines.Add(centerline);

            // An end with no attached port is handed to the piping segment found for the source
            // block id, with 0 marking the start end; otherwise the line is linked to that block
            // and added to its outlet streams.
            if (stream.m_pPort[0] == null || stream.m_pPort[0].m_port == null)
            {
                PipingSegment fromSegment = pid.SearchSegment(stream.SourceBlock);
                if (fromSegment != null) fromSegment.InsertProcessInstrument(this, stream, 0, pid);
            }
            else
            {
                _fromid = stream.SourceBlock;
                Source = pid.SearchBlock(_fromid);
                if (Source != null) Source.OutletStreams.Add(this);
            }

            // The sink end follows the same rule, with 1 marking the end and the line added to the
            // block's inlet streams.
            if (stream.m_pPort[1] == null || stream.m_pPort[1].m_port == null)
            {
                PipingSegment toSegment = pid.SearchSegment(stream.SinkBlock);
                if (toSegment != null) toSegment.InsertProcessInstrument(this, stream, 1, pid);
            }
            else
            {
                _toid = stream.SinkBlock;
                Sink = pid.SearchBlock(_toid);
                if (Sink != null) Sink.InletStreams.Add(this);
            }

            // Only Edge streams whose GroupType is Loop get an association, tagged with the edge's
            // group id.
            if (stream is Edge)
            {
                Edge edge = (Edge)stream;
                if (edge.GroupType == "Loop")
                {
                    Association association = new Association();
                    _association = association;
                    association.Tag = edge.GroupID;
                    association.Type = "is a part of";
                }
            }
        }

        /// <summary>
        /// Writes the common data, then the base stream data, then the optional Component and
        /// Association, and appends the element to rootNode last.
        /// </summary>
        public override void GenXml(XmlDocument doc, XmlNode rootNode)
        {
            XmlElement node = doc.CreateElement("SignalLine");
            _common.GenXml(doc, node);

            base.GenXml(doc, node);

            if (_component != null)
            {
                XmlElement componentNode = doc.CreateElement("Component");
                _component.GenXml(doc, componentNode);
                node.AppendChild(componentNode);
            }
            if (_association != null)
            {
                _association.GenXml(doc, node);
            }
            rootNode.AppendChild(node);
        }

        public override void GenXaml(Pfsenv env, StreamWriter writer)
        {
            GenXaml2(env, writer, 0, false);
        }

        public override void GenXaml2(Pfsenv env, StreamWriter writer, int nIndependent, bool bSvg, bool bSimplified = false, bool bLabelScale = true)
        {
            // Mode 2 writes the element with its own namespace declarations so it can stand alone;
            // any other value expects an enclosing element to declare the yy prefix.
            if (nIndependent == 2)
            {
                writer.Write("<yy:SignalLine xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
                              "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" " +
                              "xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\" ");
            }
            else
            {
                writer.Write("<yy:SignalLine ");
            }
            // The ID doubles as the tooltip.
            writer.WriteLine("ID=\"" + _common.ID + "\" ToolTip=\"" + _common.ID + "\">");

            foreach (CenterLine centerline in _centerlines)
            {
                centerline.GenXaml(env, writer);
            }

            if (_component != null)
            {
                // The component icon markup is wrapped in its own Canvas inside the line element.
                writer.WriteLine("<Canvas>");
                writer.WriteLine(_component.Icon.GenXaml(env, 1, 1));
                writer.WriteLine("</Canvas>");
            }
            writer.WriteLine("</yy:SignalLine>");
        }

		/// <summary>
		/// ISO規格のxmlデータを作る
		/// </summary>
		/// <param name="doc">出力先のXmlDocument</param>
		/// <param name="root">親ノード</param>
		public void SaveISO(XmlDocument doc, XmlNode root)
		{
			// Unlike GenXml, the ISO form writes connection data and center lines but no Component
			// element.
			XmlElement node = AddElement(doc, "SignalLine", root, false);
			_common.SaveISO(doc, node);

			SaveConnectionISO(doc, node);

			foreach(CenterLine cl in _centerlines)
				cl.SaveISO(doc, node, _parent);
            if (_association != null)
            {
                _association.SaveISO(doc, node);
            }
        }

        /// <summary>
        /// Adds nothing of its own to the base bounds calculation.
        /// </summary>
        public override void GetSize(Pfsenv env, ref double minx, ref double miny, ref double maxx, ref double maxy, bool bWorld)
        {
            base.GetSize(env, ref minx, ref miny, ref maxx, ref maxy, bWorld);
        }

        /// <summary>
        /// Passes the flowsheet to each center line in turn.
        /// </summary>
        public void UpdateCoordinate(Flowsheet flowsheet)
        {
            foreach(CenterLine cl in _centerlines)
            {
                cl.UpdateCoordinate(flowsheet);
            }
        }
    }
}
