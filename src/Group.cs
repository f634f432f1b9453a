/*
 * Holds a grouped drawing read from backup text and exports it as an annotation block. LoadBkp
 * reads optional labelled header lines giving extents, centre, offset, scale and modifier, then
 * its Element records. GenXml places the block at the centre in device coordinates, gives the icon
 * range relative to that centre, and embeds the concatenated XAML of all elements as CDATA.
 */
using System;
using System.Collections.Generic;

namespace pfslib
{
	internal class Group : Display
	{
		int m_nElements;
		List<Element> m_elements;
		float m_cx, m_cy;
		float m_dx, m_dy;
		float m_scalex, m_scaley;
		int m_modifier;
		int m_centerstate;

		// constructor
		public Group()
		{
			m_class = 7;
			m_elements = new List<Element>();
		}

		// load backup formatted text file 
		override public void LoadBkp(PfsStreamReader sr, Flowsheet flowsheet)
		{
			string	line;
			int		outpos;

			// Each labelled line is optional but must come in this order; a line is consumed only
			// when its label matches, otherwise the same line is tried against the next label.
			line = sr.ReadLine();
			if((outpos = Flowsheet.MatchLine(line, "Version:")) > 0)        // version:, not appered in acm-V7.0
			{
				Flowsheet.GetInt(line, ref outpos);
				line = sr.ReadLine();
			}
			if((outpos = Flowsheet.MatchLine(line, "Dim:")) > 0)         // dim:
			{
				m_x = Flowsheet.GetFloat(line, ref outpos);
				m_y = Flowsheet.GetFloat(line, ref outpos);
				m_x2 = Flowsheet.GetFloat(line, ref outpos);
				m_y2 = Flowsheet.GetFloat(line, ref outpos);
				line = sr.ReadLine();
			}
			if((outpos = Flowsheet.MatchLine(line, "Center:")) > 0)         // Center:
			{
				m_cx = Flowsheet.GetFloat(line, ref outpos);
				m_cy = Flowsheet.GetFloat(line, ref outpos);
				line = sr.ReadLine();
			}
			if((outpos = Flowsheet.MatchLine(line, "Offset:")) > 0)         // Offset:
			{
				m_dx = Flowsheet.GetFloat(line, ref outpos);
				m_dy = Flowsheet.GetFloat(line, ref outpos);
				line = sr.ReadLine();
			}
			if((outpos = Flowsheet.MatchLine(line, "Scale:")) > 0)         // Scale:
			{
				m_scalex = Flowsheet.GetFloat(line, ref outpos);
				m_scaley = Flowsheet.GetFloat(line, ref outpos);
				line = sr.ReadLine();
			}
			if ((outpos = Flowsheet.MatchLine(line, "Modifier:")) > 0)         // Modifier:
			{
				m_modifier = Flowsheet.GetInt(line, ref outpos);
				m_centerstate = Flowsheet.GetInt(line, ref outpos);
				line = sr.ReadLine();
			}
			if ((outpos = Flowsheet.MatchLine(line, "Elements:")) > 0)         // Elements:
			{
				m_nElements = Flowsheet.GetInt(line, ref outpos);
				for(int i = 0, step; i < m_nElements; i++)
				{
					Element element = new Element();
					// Elements get the centre minus the offset as origin; the return value is how
					// many of the m_nElements entries this element used, so a step of 3 advances i
					// by 3 in total.
					step = element.LoadBkp(sr, flowsheet, m_cx - m_dx, m_cy - m_dy);
					m_elements.Add(element);
					i += step - 1;
				}
			}
			LoadTag(sr);
		}

		public override System.Xml.XmlNode GenXml(System.Xml.XmlDocument doc, string ns, Pfsenv env, bool bDeviceCoordinate)
		{
			if (m_ID == null)
			{
				// An unnamed group gets a fresh name built from "ANNO" before export.
				m_ID = env.m_flowsheet.NewBlockName("ANNO");
			}
			m_node = doc.CreateElement("Block", ns);
			AddAttribute(doc, "nomodel", "true");
			AddAttribute(doc, "name", m_ID);
			AddAttribute(doc, "modelname", "Annotation");

			int dx, dy;
			env.WcToDvc(m_cx, m_cy, out dx, out dy);
			System.Xml.XmlNode node = doc.CreateElement("Location", ns);
			AddAttribute(doc, node, "x", dx.ToString(), null);
			AddAttribute(doc, node, "y", dy.ToString(), null);
			m_node.AppendChild(node);
			node = doc.CreateElement("IconSize", ns);
			AddAttribute(doc, node, "scale", "1", null);
			AddAttribute(doc, node, "modifier", "0", null);
			m_node.AppendChild(node);

			System.Xml.XmlNode iconNode = doc.CreateElement("Icon", ns);
			node = doc.CreateElement("Range", ns);
			// Range values are relative to the centre and scaled by 100, with MinY taken from m_y2
			// and MaxY from m_y; for example, m_x 1 with m_cx 3 gives MinX -200.
			AddAttribute(doc, node, "MinX", ((m_x - m_cx) * 100.0).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat), null);
			AddAttribute(doc, node, "MaxX", ((m_x2 - m_cx) * 100.0).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat), null);
			AddAttribute(doc, node, "MinY", ((m_y2 - m_cy) * 100.0).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat), null);
			AddAttribute(doc, node, "MaxY", ((m_y - m_cy) * 100.0).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat), null);
			iconNode.AppendChild(node);

			node = doc.CreateElement("Xaml", ns);
			string xaml = "";
			foreach (Element element in m_elements)
			{
				xaml += element.GenXamlCode();
			}
			System.Xml.XmlCDataSection xmlcdata = doc.CreateCDataSection(xaml);
			node.AppendChild(xmlcdata);
			iconNode.AppendChild(node);
			m_node.AppendChild(iconNode);

			// AttachTo is written only when a tag target was loaded.
			if (m_tagTarget != null)
			{
				node = doc.CreateElement("AttachTo", ns);
				AddAttribute(doc, node, "name", m_tagTarget, null);
				m_node.AppendChild(node);
			}
			return m_node;
		}
	}
}
