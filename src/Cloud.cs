using System;
using System.Collections.Generic;
using System.Xml;
using System.Windows;
using System.Drawing;
using System.IO;
using System.Globalization;

namespace pfslib
{
	/// <summary>
	/// Objeto do tipo nuvem
	/// </summary>
	public class Cloud : DrawingElement
	{
		/// <summary>
		/// Contador global para associar índices únicos aos objetos
		/// </summary>
		static int _counter;
		/// <summary>
		/// Cor da linha
		/// </summary>
		private string _stroke;
		/// <summary>
		/// Espessura da linha
		/// </summary>
		private double _strokethickness;
		/// <summary>
		/// Padrão de tracejado
		/// </summary>
		private string _strokedasharray;
		/// <summary>
		/// Cor de preenchimento
		/// </summary>
		private string _fill;
		/// <summary>
		/// Texto associado à nuvem
		/// </summary>
		private string _text;
		/// <summary>
		/// Cor do texto
		/// </summary>
		private string _textcolor;
		/// <summary>
		/// Tamanho da fonte
		/// </summary>
		private string _fontsize;
		/// <summary>
		/// Nome da fonte
		/// </summary>
		private string _fontfamily;
		/// <summary>
		/// Peso da fonte
		/// </summary>
		private string _fontweight;
		/// <summary>
		/// Estilo da fonte
		/// </summary>
		private string _fontstyle;
		/// <summary>
		/// Decorações do texto
		/// </summary>
		private string _textdecorations;
		/// <summary>
		/// Lista de pontos no canvas
		/// </summary>
		private List<System.Windows.Point> _points;
		/// <summary>
		/// Posição do texto
		/// </summary>
		private System.Windows.Point _textpos;
		/// <summary>
		/// Caixa delimitadora do texto
		/// </summary>
		private System.Drawing.Rectangle _labelbox;

		/// <summary>
		/// Construtor
		/// </summary>
		/// <param name="index">Índice no drawing</param>
		/// <param name="type">Tipo do objeto</param>
		/// <param name="xml">Texto com a definição do XAML</param>
		/// <param name="sheet">Fluxograma ao qual pertence</param>
		public Cloud(int index, string type, string xml, Flowsheet sheet) :
			base(index, type, null, xml, sheet)
		{
			// The counter is shared by all clouds, so every new instance raises it even if it
			// never reaches the knowledge base.
			_counter++;
			_points = new List<System.Windows.Point>();
			_labelbox = new System.Drawing.Rectangle();
		}

		/// <summary>
		/// Carrega definição XML de um objeto
		/// </summary>
		/// <param name="root"></param>
		public void LoadKBaseXml(XmlNode root)
		{
			m_kbaseroot = root;
			// The objID value carries a five-character prefix ahead of the number; "Cloud12"
			// yields 12. A shorter value throws, and a non-numeric tail fails the parse.
			int index = Int32.Parse(root.Attributes["objID"].Value.Substring(5));
			// The counter is raised to the highest loaded id so that ids handed out later never
			// reuse one already in the file.
			if (index > _counter)
			{
				_counter = index;
			}
		}

		/// <summary>
		/// Insere nodo de definição XML na árvore
		/// </summary>
		/// <param name="parent">Nodo pai</param>
		public override void InsertKBaseXml(XmlNode parent)
		{
			XmlDocument doc = parent.OwnerDocument;
			XmlNode element = doc.CreateElement("Object");
			AddAttribute(doc, element, "index", _index.ToString());
			// The id comes from the shared counter, raised at insert time, not from this element's
			// own index, so each inserted cloud gets a new objID.
			AddAttribute(doc, element, "objID", "Cloud" + (++_counter).ToString());
			AddAttribute(doc, element, "type", "Cloud",
							"http://www.w3.org/2000/10/XMLSchema-instance");
			// The element's XAML fragment becomes the node content verbatim, so it has to be
			// well-formed XML on its own.
			element.InnerXml = _xml;
			m_kbaseroot = element;
		}

		/// <summary>
		/// Atualiza definição XML do objeto
		/// </summary>
		protected override void UpdateKBaseXml()
		{
			if (m_kbaseroot == null)
				return;
			// Only a cloud already placed in the knowledge base has a node to refresh; otherwise
			// nothing happens.
			m_kbaseroot.InnerXml = _xml;
		}

		/// <summary>
		/// Gera código XAML do objeto
		/// </summary>
		/// <param name="env">Ambiente de desenho</param>
		/// <param name="writer">Arquivo de saída</param>
		/// <param name="bStandAlone">Indica se é um objeto de fluxograma</param>
		/// <param name="bReadOnly">Indica se somente leitura</param>
		/// <param name="bSimplified">Indica se funcionalidade simplificada (opcional)</param>
		/// <param name="bLabelScale">Indica se escala o rótulo (opcional)</param>
		public override void GenXaml(Pfsenv env, StreamWriter writer, bool bStandAlone, bool bReadOnly, bool bSimplified = false, 
									bool bLabelScale = true)
		{
			XmlDocument doc = new XmlDocument();
			// The fragment may hold several sibling elements, so it is wrapped in one root to be
			// parseable.
			doc.LoadXml("<r>" + _xml + "</r>");
			// Stroke, thickness, fill and points are reset on every call because this method may
			// run again after the XAML changes. The font fields are not reset, so they keep their
			// earlier values when a later fragment omits them.
			_stroke = "Black";
			_strokethickness = 1;
			_fill = null;
			_points.Clear();
			foreach (XmlNode node in doc.DocumentElement.ChildNodes)
			{
				if (node.Name == "PolyCurve")
				{
					string text = GetText(node, "Stroke");
					if (text != null)
						_stroke = text;
					text = GetText(node, "Fill");
					// A "None" fill is treated as no fill, so no Fill attribute is written.
					if (text != null && text != "None")
						_fill = text;
					text = GetText(node, "StrokeThickness");
					if (text != null)
						_strokethickness = Double.Parse(text, CultureInfo.InvariantCulture.NumberFormat);
					text = GetText(node, "StrokeDashArray");
					if (text != null)
						_strokedasharray = text;
					XmlNodeList nodelist = node.SelectNodes("point");
					foreach (XmlNode point in nodelist)
					{
						double ux = GetDouble(point, "x");
						double uy = GetDouble(point, "y");
						// Points are stored in device coordinates, not world coordinates.
						env.WcToDvc(ux, uy, out double dx, out double dy);
						_points.Add(new System.Windows.Point(dx, dy));
					}
				}
				else if (node.Name == "Text")
				{
					_text = node.InnerText;
					double ptx = GetDouble(node, "x");
					double pty = GetDouble(node, "y");
					env.WcToDvc(ptx, pty, out double dtx, out double dty);
					_textpos = new System.Windows.Point(dtx, dty);
					string text = GetText(node, "Foreground");
					if (text != null)
						_textcolor = text;
					text = GetText(node, "FontSize");
					if (text != null)
						_fontsize = text;
					text = GetText(node, "FontFamily");
					if (text != null)
						_fontfamily = text;
					text = GetText(node, "FontWeight");
					if (text != null)
						_fontweight = text;
					text = GetText(node, "FontStyle");
					if (text != null)
						_fontstyle = text;
					text = GetText(node, "TextDecorations");
					if (text != null)
						_textdecorations = text;
				}
			}
			writer.WriteLine("<Canvas Tag=\"" + _index.ToString() + "\">");
			writer.WriteLine("<Canvas Tag=\"Cloud\">");
			// A standalone drawing gets a curved Path; otherwise a Polyline through the same
			// points is written.
			if (bStandAlone)
			{
				writer.Write("<Path Data=\"" + GetData(true) + "\" ");
				writer.Write("Stroke=\"" + _stroke + "\" StrokeThickness=\"" +
					_strokethickness.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ");
				writer.Write("StrokeDashArray=\"" + _strokedasharray + "\" ");
				if (_fill != null)
				{
					writer.Write("Fill=\"" + _fill + "\" ");
				}
				writer.WriteLine("/>");
			}
			else
			{
				writer.Write("<Polyline Points=\"" + GetData(false) + "\" ");
				writer.Write("Stroke=\"" + _stroke + "\" StrokeThickness=\"" +
					_strokethickness.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ");
				writer.Write("StrokeDashArray=\"" + _strokedasharray + "\" ");
				if (_fill != null)
				{
					writer.Write("Fill=\"" + _fill + "\" ");
				}
				writer.WriteLine("/>");
			}
			string txt = System.Security.SecurityElement.Escape(_text ?? "");
			// Line breaks in the text are written as a literal backslash-n sequence, so multi-line
			// text stays on one output line.
			if (txt.Contains("\r\n"))
				txt = txt.Replace("\r\n", "\\n");
			if (bStandAlone)
			{
				// The label box is centered on the text position, so font size must be set.
				// Without a FontSize, as when there is no Text element, the box is left as it is.
				if (_fontsize != null)
					LabelBox((int)_textpos.X, (int)_textpos.Y);
				writer.Write("<TextBlock Canvas.Top=\"" + _labelbox.Top.ToString(CultureInfo.InvariantCulture.NumberFormat) +
					"\" Canvas.Left=\"" + _labelbox.Left.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ");
				writer.Write("TextAlignment=\"Center\" ");
			}
			else
			{
				writer.Write("<TextBox Canvas.Top=\"" + _textpos.Y.ToString(CultureInfo.InvariantCulture.NumberFormat) + 
					"\" Canvas.Left=\"" + _textpos.X.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ");
			}
			if (_textcolor != null)
				writer.Write("Foreground=\"" + _textcolor + "\" ");
			if (_fontsize != null)
				writer.Write("FontSize=\"" + _fontsize + "\" ");
			if (_fontfamily != null)
				writer.Write("FontFamily=\"" + _fontfamily + "\" ");
			if (_fontweight != null)
				writer.Write("FontWeight=\"" + _fontweight + "\" ");
			if (_fontstyle != null)
				writer.Write("FontStyle=\"" + _fontstyle + "\" ");
			if (_textdecorations != null)
				writer.Write("TextDecorations=\"" + _textdecorations + "\" ");
			if (bStandAlone)
			{
				writer.WriteLine(">" + txt + "</TextBlock>");
				// Both branches close the inner "Cloud" canvas; the outer index canvas is closed
				// below.
				writer.WriteLine("</Canvas>");
			}
			else
			{
				writer.WriteLine(">" + txt + "</TextBox>");
				writer.WriteLine("</Canvas>");
			}
			writer.WriteLine("</Canvas>");
		}

		/// <summary>
		/// Gera string de dados para elemento do XAML ('path' ou 'polyline')
		/// </summary>
		/// <param name="path">Indica se linha de definição da curva ('path')</param>
		/// <returns></returns>
		private string GetData(bool path)
		{
			string data = "";
			for (int i = 0; i < _points.Count; i++)
			{
				if (path)
				{
					// The first point is a move; each point with an odd index opens a quadratic
					// segment. That segment takes a control point and an end point, so a closed
					// curve needs an odd point count. Three points give "M p0 Q p1 p2".
					if (i == 0)
						data += "M ";
					else if (i % 2 == 1)
						data += "Q ";
				}
				data += _points[i].X.ToString(CultureInfo.InvariantCulture.NumberFormat) +
							"," + _points[i].Y.ToString(CultureInfo.InvariantCulture.NumberFormat) + " ";
			}
			return data;
		}

		/// <summary>
		/// Caixa delimitadora do texto
		/// </summary>
		/// <param name="cx">Centro X</param>
		/// <param name="cy">Centro Y</param>
		private void LabelBox(int cx, int cy)
		{
			double size = Double.Parse(_fontsize, CultureInfo.InvariantCulture.NumberFormat);
			if (_text == null)
				_labelbox.Width = (int)(9.0 * size/16.0);
			else
				_labelbox.Width = (int)(_text.Length * 9.0 * size/16.0);
			_labelbox.Height = (int)(20.0 * size/16.0);
			float radius = _labelbox.Height/4.0f;
			float lw = (float)_labelbox.Width/2.0f - radius;
			_labelbox.X = cx - (int)(lw + radius);
			// With size 16, Height is 20 and radius is 5. The box top sits 9 above the center,
			// because 5 times 1.8 is 9, truncated to an int.
			_labelbox.Y = cy - (int)(radius * 1.8f);
			// Width and height are rebuilt with a 10-unit margin. For 4 characters at size 16, the
			// width is 36 and the final width is 46.
			_labelbox.Width = (int)(lw + radius) * 2 + 10;
			_labelbox.Height = (int)(radius * 4.0f) + 10;
		}
	}
}
