using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace pfslib
{
	/// <summary>
	/// Drawing
	/// </summary>
	public class Drawing : Pfsobj
	{
		/// <summary>
		/// Próximo índice disponível
		/// </summary>
		private int _nextindex = 1;
		/// <summary>
		/// Fluxograma
		/// </summary>
		private Flowsheet  _flowsheet;
		/// <summary>
		/// Objetos deste desenho
		/// </summary>
		private List<Pfsobj> _objects;
		/// <summary>
		/// Objetos com elementos gráficos
		/// </summary>
		private List<DrawingElement> _elements;
		/// <summary>
		/// Objetos de texto
		/// </summary>
		private List<Text> _texts;
		/// <summary>
		/// Variável usada para construir xml de blocos de texto
		/// </summary>
		private int _textcounter;
		/// <summary>
		/// Display de contorno
		/// </summary>
		private Border _border;
		/// <summary>
		/// Código xaml para ser inserido
		/// </summary>
		private string _xamlcode;

		/// <summary>
		/// Construtor
		/// </summary>
		/// <param name="flowsheet">Fluxograma onde estará inserido</param>
		public Drawing(Flowsheet flowsheet)
		{
			_flowsheet = flowsheet;
			_objects = new List<Pfsobj>();
			_elements = new List<DrawingElement>();
			_texts = new List<Text>();
			_border = new Border();
		}

		/// <summary>
		/// Próximo índice disponível
		/// </summary>
		public int NextIndex
		{
			get
			{
				// The counter moves past any index already used by an element. The returned index
				// is never reused by a later call.
				int index = _nextindex++;
				bool fim;
				do
				{
					fim = true;
					foreach (DrawingElement element in _elements)
					{
						if (element.Index == index)
						{
							fim = false;
							break;
						}
					}
					if (fim)
						break;
					// Se o índice já é usado, tenta o próximo
					index = _nextindex++;
				} while (true);
				return index;
			}
		}

		public int TextCounter { 
			get
            {
				// Each read increments first, so the first value after a reset is 1.
				return ++_textcounter;
			}
			set
            {
				_textcounter = value;
			}
		}

		/// <summary>
		/// Limpa todos os dados
		/// </summary>
		public void Clear()
		{
			_objects.Clear();
			_elements.Clear();
			_texts.Clear();
			_nextindex = 1;
			_textcounter = 0;
			_xamlcode = null;
		}

		/// <summary>
		/// Atualiza próximo índice disponível
		/// </summary>
		/// <param name="index"></param>
		public void UpdateIndex(int index)
		{
			// The next index stays above every index loaded so far.
			if (index >= _nextindex)
				_nextindex = index + 1;
		}

		/// <summary>
		/// Carrega definição XML de um objeto
		/// </summary>
		/// <param name="root">Nodo XML</param>
		/// <param name="objtype">Tipo do objeto</param>
		public void LoadKBaseXml(XmlNode root, string objtype)
		{
			XmlNode node = root.SelectSingleNode("Xaml");
			int index = Int32.Parse(root.Attributes["index"].Value);
			UpdateIndex(index);
			DrawingElement element;
			if (objtype == "Group")
				element = new DrawingGroup(index, _flowsheet);
			else
				element = new DrawingElement(index, objtype, node.InnerText, "", _flowsheet);
			element.LoadKBaseXml(this, root);
			_elements.Add(element);
			_objects.Add(element);
		}

		/// <summary>
		/// Procurar objeto baseado no índice
		/// </summary>
		/// <param name="index">Índice</param>
		/// <returns>Null se não for encontrado</returns>
		public DrawingElement FindElement(int index)
		{
			foreach (DrawingElement element in _elements)
			{
				if (element.Index == index)
					return element;
				else if (element is DrawingGroup)
				{
					DrawingElement member = (DrawingElement)((DrawingGroup)element).FindMember("group", index);
					if (member != null)
						return member;
				}
			}
			return null;
		}

		/// <summary>
		///  Adiciona elemento, se ele não existir no desenho
		/// </summary>
		/// <param name="index">Índice no drawing</param>
		/// <param name="type">Tipo do objeto</param>
		/// <param name="xamlcode">Texto com a definição do XAML</param>
		/// <param name="xml">Texto com a definição do XML</param>
		/// <param name="compositeelement">Indica se é um elemento composto por outros (evitar duplicação)</param>
		/// <returns></returns>
		public DrawingElement Add(int index, string type, string xamlcode, string xml, bool compositeelement)
		{
			// Verifica se já existe
			DrawingElement element;
			foreach (DrawingElement e in _elements)
			{
				if (e.Index == index)
					return e;
			}
			if (type == "Group")
				element = new DrawingGroup(index, _flowsheet);
			else
				element = new DrawingElement(index, type, xamlcode, xml, _flowsheet);
			_elements.Add(element);
			_objects.Add(element);
			// Composite parts are not inserted on their own, so the knowledge base holds no
			// duplicates.
			if (!compositeelement && _flowsheet.KBaseFlowsheet)
			{
				element.InsertKBaseXml(_flowsheet.m_kbaseroot);
				_flowsheet.m_kbaseroot.AppendChild(element.KBaseRoot);
			}
			return element;
		}

		/// <summary>
		/// Adiciona elemento composto, se ele não existir no desenho
		/// </summary>
		/// <param name="index">Índice no drawing</param>
		/// <param name="type">Tipo do objeto</param>
		/// <param name="basetype">Tipo base do objeto</param>
		/// <param name="xml">Texto com a definição do XML</param>
		/// <returns></returns>
		public DrawingElement AddComposite(int index, string type, string basetype, string xml)
		{
			// Verifica se já existe
			foreach (DrawingElement e in _elements)
			{
				if (e.Index == index)
					return e;
			}
			DrawingElement element = null;
			if (type == "Cloud")
			{
				element = new Cloud(index, basetype, xml, _flowsheet);
			}
			else if (type == "Arrow")
			{
				element = new Arrow(index, basetype, xml, _flowsheet);
			}
			if (element != null)
			{
				_elements.Add(element);
				_objects.Add(element);
			}
			if (element != null && _flowsheet.KBaseFlowsheet)
			{
				element.InsertKBaseXml(_flowsheet.m_kbaseroot);
				_flowsheet.m_kbaseroot.AppendChild(element.KBaseRoot);
			}
			return element;
		}

		/// <summary>
		/// Adiciona texto livre
		/// </summary>
		/// <param name="index">Índice</param>
		/// <param name="x">Coordenada X em pixels</param>
		/// <param name="y">Coordenada Y em pixels</param>
		public Text AddText(int index, double x, double y)
		{
			_flowsheet.Env.DvcToWc(x, y, out double wx, out double wy);
			// The text gets a single space as its content, not empty text.
			Text text = new Text(index);
			text.SetLocation(_flowsheet, wx, wy, false);
			text.ChangeText(" ");
			_texts.Add(text);
			_objects.Add(text);
			if (_flowsheet.KBaseFlowsheet)
			{
				text.InsertKBaseXml(_flowsheet.m_kbaseroot);
				_flowsheet.m_kbaseroot.AppendChild(text.KBaseRoot);
			}
			return text;
		}

		/// <summary>
		/// Adiciona um elemento ao desenho
		/// </summary>
		/// <param name="element">Elemento</param>
		public void AddElement(DrawingElement element)
		{
			_elements.Add(element);
			_objects.Add(element);
		}

		/// <summary>
		/// Adiciona elemento de texto ao drawing
		/// </summary>
		/// <param name="text">Elemento de texto</param>
		public void AddText(Text text)
		{
			_texts.Add(text);
			_objects.Add(text);
		}

		/// <summary>
		/// Remove texto do drawing
		/// </summary>
		/// <param name="text">Elemento de texto</param>
		public void RemoveText(Text text)
		{
			_texts.Remove(text);
			_objects.Remove(text);
			if (_flowsheet.KBaseFlowsheet)
			{
				_flowsheet.m_kbaseroot.RemoveChild(text.KBaseRoot);
			}
		}

		/// <summary>
		/// Restaura texto ao drawing
		/// </summary>
		/// <param name="text">Elemento de texto</param>
		public void RestoreText(Text text)
		{
			_texts.Add(text);
			_objects.Add(text);
			if (_flowsheet.KBaseFlowsheet)
			{
				_flowsheet.m_kbaseroot.AppendChild(text.KBaseRoot);
			}
		}

		/// <summary>
		/// Procura por texto com índice passado, retornando o objeto para ele encontrado
		/// </summary>
		/// <param name="index">Índice do elemento</param>
		public Text SearchText(int index)
		{
			foreach (Text text in _texts)
			{
				if (text.Index == index)
				{
					return text;
				}
			}
			return null;
		}

		/// <summary>
		/// Remove um elemento do desenho
		/// </summary>
		/// <param name="element">Elemento</param>
		public void RemoveElement(DrawingElement element)
		{
			_elements.Remove(element);
			_objects.Remove(element);
			// Removal also takes the element's node out of the knowledge base, and RestoreElement
			// puts it back.
			element.RemoveKBaseXml(_flowsheet);
		}

		/// <summary>
		/// Restaura um elemento do desenho
		/// </summary>
		/// <param name="element">Elemento</param>
		public void RestoreElement(DrawingElement element)
		{
			_elements.Add(element);
			_objects.Add(element);
			element.RestoreKBaseXml(_flowsheet);
		}

		/// <summary>
		/// Gera nodo XML para o drawing no formato do simulador
		/// </summary>
		/// <param name="doc">Documento XML</param>
		/// <param name="ns">Namespace</param>
		/// <param name="env">Ambiente de desenho</param>
		/// <param name="bDeviceCoordinate">Indica se é em coordenada de dispositivo</param>
		public override XmlNode GenXml(XmlDocument doc, string ns, Pfsenv env, bool bDeviceCoordinate)
		{
			XmlElement drawingnode = doc.CreateElement("Drawing", ns);
			foreach (DrawingElement element in _elements)
			{
				XmlNode node = element.GenXml(doc, ns);
				drawingnode.AppendChild(node);
			}
			foreach (Text text in _texts)
			{
				XmlNode node = text.GenXml(doc, ns, env, bDeviceCoordinate);
				drawingnode.AppendChild(node);
			}
			return drawingnode;
		}

		/// <summary>
		/// Carrega drawing baseado no XML passado pelo simulador
		/// </summary>
		/// <param name="root">Nodo do Drawing</param>
		/// <param name="env">Ambiente de desenho</param>
		public void LoadXml(XmlNode root, Pfsenv env)
		{
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(root.OwnerDocument.NameTable);
			nsmgr.AddNamespace("y", "http://localhost/pfs");
			string xamlcode = "";
			// Xaml
			XmlNodeList nodelist = root.SelectNodes("*/y:Xaml", nsmgr);
			// The Xaml fragments are joined in reverse document order.
			for (int i = nodelist.Count - 1; i >= 0; i--)
			{
				XmlNode node = nodelist[i];
				xamlcode += node.InnerText;
			}
			_xamlcode = xamlcode;
			nodelist = root.SelectNodes("y:Text", nsmgr);
			int counter = 0;
			foreach (XmlNode node in nodelist)
			{
				// Loaded texts are numbered from 1 in document order and are added to _texts only.
				Text text = new Text(++counter);
				text.LoadXml(node, env, false, 0f, 0f, true);
				_texts.Add(text);
			}
		}

		/// <summary>
		/// Gera xaml code do drawing
		/// </summary>
		/// <param name="sw">Arquivo de saída</param>
		/// <param name="env">Ambiente de desenho</param>
		/// <param name="bStandAlone">Indica se é um objeto de fluxograma</param>
		public void GenXaml(StreamWriter sw, Pfsenv env, bool bStandAlone)
		{
			sw.WriteLine("<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
				"xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" " +
				"xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\">");
			// The border is drawn only for knowledge-base flowsheets.
			if (_flowsheet.KBaseFlowsheet)
			{
				if (_border != null)
				{
					// Se for KBase grava borda
					_border.GenXaml(sw, env, bStandAlone);
				}
			}
			// Xaml
			if (_xamlcode != null)
				sw.WriteLine(_xamlcode);
			foreach (Pfsobj node in _objects)
			{
				if (node is Text)
				{
					Text text = (Text)node;
					text.GenXaml(env, sw, bStandAlone, false, false, true);
				}
				else if (node is DrawingGroup)
				{
					DrawingGroup group = (DrawingGroup)node;
					// Groups, arrows and clouds each wrap their own Canvas tags. Plain elements
					// are wrapped here by index.
					group.GenXaml(env, sw, false, false, false, true);
				}
				else if (node is Arrow)
				{
					// Não é agrupado
					Arrow arrow = (Arrow)node;
					arrow.GenXaml(env, sw, false, false, false, true);
				}
				else if (node is Cloud)
				{
					// Não é agrupado
					Cloud cloud = (Cloud)node;
					cloud.GenXaml(env, sw, bStandAlone, false, false, true);
				}
				else
				{
					DrawingElement element = (DrawingElement)node;
					sw.WriteLine("<Canvas Tag=\"" + element.Index.ToString() + "\">");
					sw.WriteLine(element.Xaml);
					sw.WriteLine("</Canvas>");
				}
			}
			sw.WriteLine("</Canvas>");
		}

		/// <summary>
		/// Calcula posição de borda extrema baseada no que existe
		/// </summary>
		/// <param name="env">Ambiente de desenho</param>
		/// <param name="xl">Coordenada X mais à esquerda</param>
		/// <param name="yt">Coordenada Y mais acima</param>
		/// <param name="xr">Coordenada X mais à direita</param>
		/// <param name="yb">Coordenada Y mais abaixo</param>
		internal bool GetField(Pfsenv env, ref float xl, ref float yt, ref float xr, ref float yb)
		{
			bool bResult = false;
			// Verifica borda de drawing
			if (_border != null)
			{
				// The border always exists after construction, so the result is always true.
				bResult = true;
				_border.GetField(env, ref xl, ref yt, ref xr, ref yb);
			}
			// Verifica bounding boxes dos textos
			foreach (Text text in _texts)
			{
				bResult = true;
				text.GetField(env, ref xl, ref yt, ref xr, ref yb, false);
			}
			return bResult;
		}
	}
}
