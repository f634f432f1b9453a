using System;
using System.Drawing;
using System.Xml;
using System.Windows.Shapes;
using System.Globalization;

namespace pfslib
{
    /// <summary>
	/// Class Display
	/// </summary>
	class Display : Pfsobj
	{
		/// <summary>
		/// Identificador
		/// </summary>
		protected string	m_ID;
		/// <summary>
		/// Coordenada X da extremidade inferior esquerda
		/// </summary>
		protected float		m_x;
		/// <summary>
		/// Coordenada Y da extremidade inferior esquerda
		/// </summary>
		protected float		m_y;
		/// <summary>
		/// Coordenada X da extremidade superior direita
		/// </summary>
		protected float		m_x2;
		/// <summary>
		/// Coordenada Y da extremidade superior direita
		/// </summary>
		protected float		m_y2;
		/// <summary>
		/// Coordenada X da base
		/// </summary>
		protected float		m_bx;
		/// <summary>
		/// Coordenada Y da base
		/// </summary>
		protected float		m_by;
		/// <summary>
		/// Nome do equipamento ao qual está associado
		/// </summary>
		protected string	m_tagTarget;
		/// <summary>
		/// Posição X da tag
		/// </summary>
		protected float		m_refx;
		/// <summary>
		/// Posição Y da tag
		/// </summary>
		protected float		m_refy;
		/// <summary>
		/// Tipo do display
		/// </summary>
		private string		m_assoc;
		/// <summary>
		/// Atributos do display
		/// </summary>
		private string		m_attributes;
		/// <summary>
		/// Fill
		/// </summary>
		private int			m_fill;
		/// <summary>
		/// Cor da linha
		/// </summary>
		private int			m_color;
		/// <summary>
		/// Tipo da linha
		/// </summary>
		private int			m_linetype;
		/// <summary>
		/// Largura
		/// </summary>
		private int			m_width;
		/// <summary>
		/// Flag
		/// </summary>
		private int			m_flag;
		/// <summary>
		/// Lowered
		/// </summary>
		private int			m_lowered;
		/// <summary>
		/// Outline
		/// </summary>
		private int			m_outline;
		/// <summary>
		/// Cor interna
		/// </summary>
		private int			m_fillcolor;
		/// <summary>
		/// Escala dos elementos
		/// </summary>
		private float		m_scale;
		/// <summary>
		/// Controle que desenha 
		/// </summary>
		private Element		m_element;

		/// <summary>
		/// Construtor
		/// </summary>
		public Display()
		{
			// The object class code is fixed at 6 for displays.
			m_class = 6;
		}

		/// <summary>
		/// Gera código XAML
		/// </summary>
		/// <returns></returns>
		public virtual string GenXamlCode()
		{
			return "";
		}

		/// <summary>
		/// Carrega arquivo BKP
		/// </summary>
		/// <param name="sr">Arquivo a ser lido</param>
		/// <param name="flowsheet">Fluxograma</param>
		public override void LoadBkp(PfsStreamReader sr, Flowsheet flowsheet)
		{
			int version = 0;
			string buffer = sr.ReadLine();
			int i;
			// Version
			if ((i = Flowsheet.MatchLine(buffer, "Version:")) > 0)
			{
				version = Flowsheet.GetInt(buffer, ref i);
				buffer = sr.ReadLine();
			}
			// Type
			if ((i = Flowsheet.MatchLine(buffer, "Type:")) > 0)
			{
				m_assoc = Flowsheet.GetString(buffer, ref i);
				// The raw Type line is kept before its numeric fields are parsed.
				m_attributes = buffer;
				m_fill = Flowsheet.GetInt(buffer, ref i);
				m_color = Flowsheet.GetInt(buffer, ref i);
				m_linetype = Flowsheet.GetInt(buffer, ref i);
				m_width = Flowsheet.GetInt(buffer, ref i);
				m_flag = Flowsheet.GetInt(buffer, ref i);
				m_lowered = Flowsheet.GetInt(buffer, ref i);
				m_outline = Flowsheet.GetInt(buffer, ref i);
				m_fillcolor = Flowsheet.GetInt(buffer, ref i);
				buffer = sr.ReadLine();
			}
			// Dim
			if ((i = Flowsheet.MatchLine(buffer, "Dim:")) > 0)
			{
				m_x = Flowsheet.GetFloat(buffer, ref i);
				m_y = Flowsheet.GetFloat(buffer, ref i);
				m_x2 = Flowsheet.GetFloat(buffer, ref i);
				m_y2 = Flowsheet.GetFloat(buffer, ref i);
				buffer = sr.ReadLine();
				// The base point is the center of the Dim rectangle. Polygon and text coordinates
				// are stored relative to it.
				m_bx = (m_x + m_x2) / 2;
				m_by = (m_y + m_y2) / 2;
			}
			// The last line read does not belong to this header, so it is pushed back for the next
			// reader.
			sr.SaveLine(buffer);
			// Only version 2 and later carry tag lines.
			if (version >= 2)
			{
				LoadTag(sr);
			}
			switch (m_assoc)
			{
				case "A":
					break;
				case "a":
					break;
				case "b":
					break;
				case "l":
					break;
				// Other type codes load no element, so GenXml returns null for them.
				case "P":
					// Polygon
					LoadPolygon(sr);
					break;
				case "R":
					// Arc
					LoadArc(sr);
					break;
				case "T":
					// Text
					LoadText(sr);
					break;
			}
		}

		/// <summary>
		/// Gera nodo XML
		/// </summary>
		/// <param name="doc">Documento XML</param>
		/// <param name="ns">Namespace</param>
		/// <param name="env">Ambiente de desenho</param>
		/// <param name="bDeviceCoordinate">Indica se em coordenadas do dispositivo</param>
		/// <returns></returns>
		public override XmlNode GenXml(XmlDocument doc, string ns, Pfsenv env, bool bDeviceCoordinate)
		{
			// Only displays that loaded a polygon or text become an annotation block.
			if (m_element != null)
			{
				// Annotation
				if (m_ID == null)
					m_ID = env.m_flowsheet.NewBlockName("ANNO");
				m_node = doc.CreateElement("Block", ns);
				AddAttribute(doc, "nomodel", "true");
				AddAttribute(doc, "name", m_ID);
				AddAttribute(doc, "modelname", "Annotation");
				env.WcToDvc(m_bx, m_by, out int dx, out int dy);
				XmlNode lnode = doc.CreateElement("Location", ns);
				AddAttribute(doc, lnode, "x", dx.ToString());
				AddAttribute(doc, lnode, "y", dy.ToString());
				m_node.AppendChild(lnode);
				lnode = doc.CreateElement("IconSize", ns);
				AddAttribute(doc, lnode, "scale", "1");
				AddAttribute(doc, lnode, "modifier", "0");
				m_node.AppendChild(lnode);
				XmlNode inode = doc.CreateElement("Icon", ns);
				lnode = doc.CreateElement("Range", ns);
				// The range is relative to the base point and scaled by 100. Y is inverted,
				// because m_y2 is the upper corner.
				AddAttribute(doc, lnode, "MinX", ((m_x - m_bx)*100.0).ToString(CultureInfo.InvariantCulture.NumberFormat));
				AddAttribute(doc, lnode, "MaxX", ((m_x2 - m_bx)*100.0).ToString(CultureInfo.InvariantCulture.NumberFormat));
				AddAttribute(doc, lnode, "MinY", ((m_y2 - m_by)*100.0).ToString(CultureInfo.InvariantCulture.NumberFormat));
				AddAttribute(doc, lnode, "MaxY", ((m_y - m_by)*100.0).ToString(CultureInfo.InvariantCulture.NumberFormat));
				inode.AppendChild(lnode);
				lnode = doc.CreateElement("Xaml", ns);
				string xaml = m_element.GenXamlCode();
				XmlCDataSection cdata = doc.CreateCDataSection(xaml);
				lnode.AppendChild(cdata);
				inode.AppendChild(lnode);
				m_node.AppendChild(inode);
				if (m_tagTarget != null)
				{
					lnode = doc.CreateElement("AttachTo", ns);
					AddAttribute(doc, lnode, "name", m_tagTarget);
					m_node.AppendChild(lnode);
				}
				return m_node;
			}
			return null;
		}

		/// <summary>
		/// Obtém - em coordenadas do dispositivo - a área ocupada pelo componente
		/// </summary>
		internal override void GetRegion(Pfsenv env)
		{
			float x_min, y_min, x_max, y_max;
			x_min = m_x;
			x_max = m_x2;
			y_min = m_y;
			y_max = m_y2;
			// Dispositivo
			env.WcToDvc(x_min, y_min, out int dx1, out int dy1);
			env.WcToDvc(x_max, y_max, out int dx2, out int dy2);
			// Região em coordenadas do dispositivo
			m_region.X = (dx1 < dx2) ? dx1 : dx2;
			m_region.Y = (dy1 < dy2) ? dy1 : dy2;
			// The +1 goes inside Math.Abs, so a negative difference makes the size one smaller
			// instead of one larger.
			m_region.Width = Math.Abs(dx2 - dx1 + 1);
			m_region.Height = Math.Abs(dy2 - dy1 + 1);
		}

		/// <summary>
		/// Converte a display para um objeto de anotação
		/// </summary>
		/// <param name="doc">Documento XML</param>
		/// <param name="ns">Namespace</param>
		/// <param name="sheet">Fluxograma</param>
		/// <returns></returns>
		public Annotation ConvertToAnnotation(XmlDocument doc, string ns, Flowsheet sheet)
		{
			XmlNode node = GenXml(doc, ns, sheet.Env, true);
			// A display with no element produces no annotation.
			if (node == null)
				return null;
			Annotation anno = new Annotation(false, sheet);
			anno.LoadXml(node, sheet.Env, true, sheet);
			return anno;
		}

		/// <summary>
		/// Carrega tag
		/// </summary>
		/// <param name="sr">Arquivo a ser lido</param>
		protected void LoadTag(PfsStreamReader sr)
		{
			// TagObj
			string buffer;
			// Exactly two lines are consumed for the tag block. If the first is "TagObj", the Tag
			// and position lines that follow are read as well.
			for (int tag = 0; tag < 2; tag++)
			{
				buffer = sr.ReadLine();
				if (tag == 0 && buffer.StartsWith("TagObj "))
				{
					int i = Flowsheet.MatchLine(buffer, "TagObj");
					Flowsheet.GetInt(buffer, ref i);
					// Tag
					buffer = sr.ReadLine();
					i = Flowsheet.MatchLine(buffer, "Tag ");
					if (i > 0)
					{
						m_tagTarget = Flowsheet.GetString(buffer, ref i);
						// Posição da Tag
						buffer = sr.ReadLine();
						i = Flowsheet.MatchLine(buffer, "Tag: ");
						if (i > 0)
						{
							m_refx = Flowsheet.GetFloat(buffer, ref i);
							m_refy = Flowsheet.GetFloat(buffer, ref i);
						}
					}
				}
			}
		}

		/// <summary>
		/// Carrega polígono
		/// </summary>
		/// <param name="sr">Arquivo a ser lido</param>
		private void LoadPolygon(PfsStreamReader sr)
		{
			// Polygon
			string buffer = sr.ReadLine();
			int i = 0;
			if (buffer.StartsWith("Polygon:"))
				i = Flowsheet.MatchLine(buffer, "Polygon:");
			else if (buffer.StartsWith("Polyline:"))
				i = Flowsheet.MatchLine(buffer, "Polyline:");
			else
				return;
			int count = Flowsheet.GetInt(buffer, ref i);
			m_element = new Element();
			m_element.AddPolygon(count);
			for (int v = 0; v < count; v++)
			{
				buffer = sr.ReadLine();
				i = 0;
				float x = Flowsheet.GetFloat(buffer, ref i);
				float y = Flowsheet.GetFloat(buffer, ref i);
				// Vertices are relative to the base point, with Y flipped so that up is negative.
				m_element.AddVertex(v, x - m_bx, m_by - y);
			}
		}

		/// <summary>
		/// Carrega arco
		/// </summary>
		/// <param name="sr">Arquivo a ser lido</param>
		private void LoadArc(PfsStreamReader sr)
		{
			// The arc's line is consumed and ignored, so the reader stays aligned.
			sr.ReadLine();
		}

		/// <summary>
		/// Carrega texto
		/// </summary>
		/// <param name="sr">Arquivo a ser lido</param>
		private void LoadText(PfsStreamReader sr)
		{
			m_element = new Element();
			float x = 0;
			float y = 0;
			// Base
			string buffer = sr.ReadLine();
			int i;
			if ((i = Flowsheet.MatchLine(buffer, "Base:")) > 0)
			{
				x = Flowsheet.GetFloat(buffer, ref i);
				y = Flowsheet.GetFloat(buffer, ref i);
				buffer = sr.ReadLine();
			}
			if ((i = Flowsheet.MatchLine(buffer, "Text:")) > 0)
			{
				// The first three integers are skipped.
				Flowsheet.GetInt(buffer, ref i);
				Flowsheet.GetInt(buffer, ref i);
				Flowsheet.GetInt(buffer, ref i);
				float angle = Flowsheet.GetFloat(buffer, ref i);
				int align = Flowsheet.GetInt(buffer, ref i);
				// The text offset uses m_y, not m_by, for Y. Height is (m_y - m_y2) times 100.
				m_element.AddText(x - m_bx, y - m_y, (m_x2 - m_x) * 100, (m_y - m_y2) * 100, angle, align);
				// The text continues until a "Font:" line, which is itself consumed. A file
				// without one never leaves the loop, and a null line throws.
				do
				{
					buffer = sr.ReadLine();
					if (buffer.StartsWith("Font:"))
						break;
					m_element.AppendText(buffer);
				} while (true);
			}
		}
	}
}
