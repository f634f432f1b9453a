/*
 * Turns stored flowsheet drawing data into WPF XAML and P&ID XML. PortComparer sorts portinfo
 * objects so the largest distance comes first. Element builds a single drawing primitive
 * (rectangle, polygon, text or pipe line), either from line-based records via LoadBkp or through
 * AddText/AddPolygon/AddVertex. GenXamlCode then emits it with coordinates scaled by 100.
 * Equipment is a PIDBlock that owns nozzles and nested sub-equipment, and passes loading, saving,
 * moving, sizing and coordinate updates on to them. PlaceNozzles runs before each save so nozzle
 * positions match the connection points, and SetupPorts rebuilds those points from the nozzles.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Linq;

namespace pfslib
{
	public class PortComparer : IComparer 
	{
		/// <summary>
		/// Sorts in descending order: for distances 3 and 5 this returns 1, so the port at 5 sorts
		/// ahead. Both arguments are cast to portinfo, so any other object throws
		/// InvalidCastException.
		/// </summary>
		int IComparer.Compare(Object ci1, Object ci2)
		{
			if(((portinfo)ci1).distance > ((portinfo)ci2).distance)
			{
				return -1;
			}
			else if(((portinfo)ci1).distance < ((portinfo)ci2).distance)
			{
				return 1;
			}
			else
			{
				return 0;
			}
		}
	}

	class Element : Display
	{
		const int DISP_POLYGON = 12, DISP_TEXT = 13, DISP_PIPE = 15;
		int m_type;
		int m_mode;		// # of polygon vertices
		int m_fillmode;
		int m_color;
		int m_linetype;
		int m_linewidth;
		int m_outline;
		int m_fillcolor;

		float m_x1;
		float m_y1;
		float m_x3;
		float m_y3;

		/// <summary>
		/// Offsets stored by LoadBkp. Every loaded coordinate becomes x - offx and offy - y, so the
		/// y axis is flipped.
		/// </summary>
		float m_offx;
		float m_offy;

		// polygon
		int m_nVertices;
		float[] m_vx;
		float[] m_vy;
		
		// Text definition
		List<string> m_text;
		float m_textposx;
		float m_textposy;
		int m_alignment;
		float m_textsize;
		float m_textwidth;
		float m_textheight;
		float m_textoffy;

		public Element()
		{
			m_offx = 0;
			m_offy = 0;
		}

		/// <summary>
		/// Returns one count per pass of the outer loop. The coordinate line and any lines read
		/// inside a case are not counted. If the first line is not a "Type:" record, val_vertices
		/// stays 0 and only that line is consumed.
		/// </summary>
		public int LoadBkp(PfsStreamReader sr, Flowsheet flowsheet, float offx, float offy)
		{
			m_offx = offx;
			m_offy = offy;

			int lines = 0;
			int val_vertices = 0;
			// A polygon record sets val_vertices to its vertex count. Each following type 0/1
			// record fills index m_nVertices - val_vertices and decrements it. With 3 vertices the
			// indices are 0, 1 and 2, and the loop stops at 0. Text sets val_vertices to 1 so that
			// the next record (type 14) is read in the same call.
			do
			{
				string buff = sr.ReadLine();
				lines++;
				int i;
				if((i = Flowsheet.MatchLine(buff, "Type:"))>0)
				{
					int val = Flowsheet.GetInt(buff, ref i);
					// Types 0, 1 and 14 leave m_type and the style fields alone. They only add
					// vertices or text attributes to the element opened by the earlier record.
					if(val != 0 && val != 1 && val != 14)
					{
						m_type = val;
						m_mode = Flowsheet.GetInt(buff, ref i);
						m_fillmode = Flowsheet.GetInt(buff, ref i);
						m_color = Flowsheet.GetInt(buff, ref i);
						m_linetype = Flowsheet.GetInt(buff, ref i);
						m_linewidth = Flowsheet.GetInt(buff, ref i);
						m_outline = Flowsheet.GetInt(buff, ref i);
						m_fillcolor = Flowsheet.GetInt(buff, ref i);
					}
					buff = sr.ReadLine(); i = 0;
					m_x = Flowsheet.GetFloat(buff, ref i);
					m_y = Flowsheet.GetFloat(buff, ref i);
					m_x1 = Flowsheet.GetFloat(buff, ref i);
					m_y1 = Flowsheet.GetFloat(buff, ref i);
					m_x2 = Flowsheet.GetFloat(buff, ref i);
					m_y2 = Flowsheet.GetFloat(buff, ref i);
					m_x3 = Flowsheet.GetFloat(buff, ref i);
					m_y3 = Flowsheet.GetFloat(buff, ref i);

					switch(val)
					{
						case 0:
						case 1:
							m_vx[m_nVertices - val_vertices] = m_x - offx;
							m_vy[m_nVertices - val_vertices] = offy - m_y ;
							val_vertices--;
							break;
						case 10:
							m_x1 = m_x1 - offx;
							m_x2 = m_x2 - offx;
							m_y1 = offy - m_y1;
							m_y2 = offy - m_y2;
							break;
						case DISP_POLYGON:
							val_vertices = m_mode;
							m_nVertices = m_mode;
							m_vx = new float[m_nVertices];
							m_vy = new float[m_nVertices];
							break;
						case DISP_TEXT:
							m_textposx = m_x - offx;
							m_textposy = offy - m_y;

							while (true)
							{
								buff = sr.ReadLine();
								// Text lines run until the next "Type: " line. SaveLine pushes
								// that line back so the next ReadLine at the top of the loop gets
								// it again. '&' is escaped because the text is placed verbatim
								// inside XAML markup.
								if (buff.StartsWith("Type: "))
								{
									sr.SaveLine(buff);
									break;
								}
								else if (!string.IsNullOrWhiteSpace(buff))
								{
									if(m_text == null)
									{
										m_text = new List<string>();
									}

									if(buff.Contains('&'))
									{
										buff = buff.Replace("&", "&amp;");
									}
									m_text.Add(buff);
								}
							}
							val_vertices = 1;
							break;
						// Takes the text size from the first value and the vertical text offset
						// from the third. It reads and discards one more line, then sets
						// val_vertices to 0 to end the call.
						case 14:
							val_vertices = 0;
							m_textsize = m_x;
							m_textoffy = m_y1;
							buff = sr.ReadLine(); // alignment
							break;
						case DISP_PIPE:
							m_x1 = m_x1 - offx;
							m_x2 = m_x2 - offx;
							m_y1 = offy - m_y1;
							m_y2 = offy - m_y2;
							break;
						default:
							break;
					}
				}
			} while(val_vertices > 0);

			return lines;
		}

		/// <summary>
		/// Width and height are emitted in XAML only when width is nonzero. An align value of 1
		/// gives centered text in GenXamlCode.
		/// </summary>
		internal void AddText(float bx, float by, float width, float height, float size, int align)
		{
			m_type = DISP_TEXT;
			m_textposx = bx;
			m_textposy = by;
			m_textwidth = width;
			m_textheight = height;
			m_textsize = size;
			m_alignment = align;
		}

		internal void AppendText(string text)
		{
			if(string.IsNullOrWhiteSpace(text))
			{
				return;
			}

			if(m_text == null)
			{
				m_text = new List<string>();
			}

			if(text.Contains('&'))
			{
				text = text.Replace("&", "&amp;");
			}
			m_text.Add(text);
		}

		/// <summary>
		/// Must be called before AddVertex. AddVertex indices must be below nVertices, or the array
		/// access throws.
		/// </summary>
		internal void AddPolygon(int nVertices)
		{
			m_type = DISP_POLYGON;
			m_nVertices = nVertices;
			m_vx = new float[m_nVertices];
			m_vy = new float[m_nVertices];
		}

		internal void AddVertex(int ith, float x, float y)
		{
			m_vx[ith] = x;
			m_vy[ith] = y;
		}

		/// <summary>
		/// Uses the invariant culture so decimals always use '.'. Example rectangle: x1 = 0.5 and
		/// x2 = 1.25 give Canvas.Left 50 and Width 75. An unknown type, a polygon with no vertices,
		/// or a text element with no lines returns "".
		/// </summary>
		public override string GenXamlCode()
		{
			string buff = "";
			if (m_type == 10)
			{
				buff = "<Rectangle Canvas.Top=\"" + (m_y1 * 100.0).ToString(NumberFormatInfo.InvariantInfo) + "\" Canvas.Left=\"" + (m_x1 * 100.0).ToString(NumberFormatInfo.InvariantInfo) + "\" ";
				buff += "Width=\"" + ((m_x2 - m_x1) * 100.0).ToString(NumberFormatInfo.InvariantInfo) + "\" Height=\"" + ((m_y2 - m_y1) * 100.0).ToString(NumberFormatInfo.InvariantInfo) + "\" ";
				buff += "Stroke=\"Black\" />";
			}
			else if (m_type == DISP_POLYGON && m_nVertices > 0)
			{
				buff = "<Polygon Points=\"";
				for (int i=0; i < m_nVertices; i++)
				{
					buff += (m_vx[i] * 100.0).ToString(NumberFormatInfo.InvariantInfo) + "," + (m_vy[i] * 100.0).ToString(NumberFormatInfo.InvariantInfo) + " ";
				}
				buff += "\" Stroke=\"Black\" />";
			}
			else if (m_type == DISP_TEXT && m_text != null)
			{
				buff = "<TextBlock Foreground=\"Black\" ";
				// Width and height are written unscaled, while positions are multiplied by 100 and
				// font size by 10.
				if(m_textwidth != 0.0)
				{
					buff += "Width=\"" + m_textwidth.ToString(NumberFormatInfo.InvariantInfo) + "\" Height=\"" + m_textheight.ToString(NumberFormatInfo.InvariantInfo) + "\" ";
				}

				if(m_alignment == 1)
				{
					buff += "TextAlignment=\"Center\" ";
				}

				buff += "FontSize=\"" + (m_textsize * 10.0).ToString(NumberFormatInfo.InvariantInfo) + "\" ";
				buff += "><TextBlock.RenderTransform>"
					+ "<TransformGroup>";
				if (m_alignment == 1)
				{
					// Centered text is shifted left by half its width. For posx 2.0 and width 60,
					// X = 200 - 30 = 170.
					buff += "<TranslateTransform X=\"" + ((m_textposx * 100.0) - (m_textwidth * 0.5)).ToString(NumberFormatInfo.InvariantInfo) + "\" Y=\"" + (((m_textposy-m_textoffy) * 100.0)).ToString(NumberFormatInfo.InvariantInfo) + "\"/>";
				}
				else
				{
					buff += "<TranslateTransform X=\"" + (m_textposx * 100.0).ToString(NumberFormatInfo.InvariantInfo) + "\" Y=\"" + (((m_textposy-m_textoffy) * 100.0)).ToString(NumberFormatInfo.InvariantInfo) + "\"/>";
				}
				buff += "</TransformGroup></TextBlock.RenderTransform>";
				// Stored lines are joined with LineBreak elements, with none after the last line.
				for(int i=0; i < m_text.Count; i++)
				{
					buff += m_text[i];
					if(i < (m_text.Count - 1))
					{
						buff += "<LineBreak/>";
					}
				}
				buff += "</TextBlock>";
			}
			else if (m_type == DISP_PIPE)
			{
				buff = "<Line X1=\"" + (m_x1 * 100.0).ToString(NumberFormatInfo.InvariantInfo) + "\" Y1=\"" + (m_y1 * 100.0).ToString(NumberFormatInfo.InvariantInfo) + "\" ";
				buff += "X2=\"" + (m_x2 * 100.0).ToString(NumberFormatInfo.InvariantInfo) + "\" Y2=\"" + (m_y2 * 100.0).ToString(NumberFormatInfo.InvariantInfo) + "\" ";
				buff += "Stroke=\"Black\" />";
			}
			return buff;
		}

	}

	public class Equipment : PIDBlock
	{
		/// <summary>
		/// A subpart writes no PIDBlock wrapper of its own in XAML, so its shapes nest inside the
		/// parent's element.
		/// </summary>
		bool _subpart;
		bool _instrument;
		int m_oid;
		/// <summary>
		/// List order is the order nozzles are saved, rendered and numbered in.
		/// </summary>
		List<Nozzle> _nozzles;
		List<Equipment> _equipments;

		public Equipment(bool subpart, bool instrument, PID parent) : base(parent)
		{
			_subpart = subpart;
			_instrument = instrument;
			_nozzles = new List<Nozzle>();
			_equipments = new List<Equipment>();
		}

		public string Name
		{
			get
			{
				return _common.Tag;
			}
		}

		/// <summary>
		/// Nozzle children become nozzles and nested Equipment children become subparts. Any other
		/// child element is left to the base class.
		/// </summary>
		public override void LoadXml(XmlNode root, ShapeCatalog catalog)
		{
			base.LoadXml(root, catalog);
			foreach (XmlNode node in root.ChildNodes)
			{
				switch (node.Name)
				{
				case "Nozzle":
					{
						Nozzle nozzle = new Nozzle(_parent, this);
						_nozzles.Add(nozzle);
						nozzle.LoadXml(node, this);
					}
					break;
				case "Equipment":
					{
						Equipment equipment = new Equipment(true, false, _parent);
						_equipments.Add(equipment);
						equipment.LoadXml(node, catalog);
					}
					break;
				}
			}
		}

		/// <summary>
		/// For type "Equipment", each connected port becomes a nozzle. Non-displaced ones are
		/// inserted at the front, so they precede displaced ones, in reverse port order among
		/// themselves. Other types get plain connection points at scale 1.0. A block in a "Loop"
		/// group also gets an association tagged with its group ID.
		/// </summary>
		public override void ConvertFromPFD(Block block, string type, ShapeCatalog catalog, Pfsenv env)
		{
			base.ConvertFromPFD(block, type, catalog, env);

			if (_type == "Equipment")
			{
				foreach (Port port in block.Ports)
				{
					if (port.Connected)
					{
						Nozzle nozzle = new Nozzle(_parent, this);
						nozzle.ConvertFromPFD(port, env);
						if (!port.Displaced)
						{
							_nozzles.Insert(0, nozzle);
						}
						else
						{
							_nozzles.Add(nozzle);
						}
					}
				}
			}
			else
			{
				foreach (Port port in block.Ports)
				{
					if (port.Connected)
					{
						PIDPort cp = new PIDPort(this);
						cp.ConvertFromPFD(port, env, 1.0, 1.0);
						AddConnectionPoint(cp);
					}
				}
			}

			// adding association for OTS
			if(block.GroupType == "Loop")
			{
				Association association = new Association();
				_association = association;

				association.Tag = block.GroupID;
				association.Type = "is a part of";
			}
		}

		/// <summary>
		/// The new nozzle's tag is "N" plus the list count after adding, so the third nozzle is
		/// "N3". A piping-segment owner records that tag as the target at the given line end.
		/// port.Nozzle links the two so that DeletePort and RestorePort can keep _nozzles in step.
		/// </summary>
		public override PIDPort AddPort(double x, double y, CenterLine line, int end, char direction)
		{
			PIDPort port = base.AddPort(x, y, line, end, direction);

			Nozzle nozzle = new Nozzle(_parent, this);
			nozzle.Change(port.X, port.Y, port.Angle, false);
			_nozzles.Add(nozzle);
			nozzle.Tag = "N" + _nozzles.Count.ToString();
			nozzle.ID = nozzle.Tag;
			if(line.Owner is PipingSegment)
			{
				((PipingSegment)line.Owner).AddNozzleTarget(end, nozzle.Tag);
			}

			port.Nozzle = nozzle;
			return port;
		}

		public override void DeletePort(PIDPort port)
		{
			base.DeletePort(port);
			_nozzles.Remove(port.Nozzle);
		}

		/// <summary>
		/// A restored nozzle is appended, so it may end up in a different list position than before
		/// deletion.
		/// </summary>
		public override void RestorePort(PIDPort port)
		{
			base.RestorePort(port);
			_nozzles.Add(port.Nozzle);
		}

		/// <summary>
		/// Puts each nozzle at its connection point, where the lines end. Move shifts nozzles, but
		/// a rotation, a flip or the undo of a move changes only the block and its points, while
		/// the nozzle positions are what is saved and rebuild the points on loading (SetupPorts).
		/// </summary>
		void PlaceNozzles()
		{
			foreach (PIDPort cp in _connectionpoints)
			{
				// Points without a nozzle are skipped, such as the center point SetupPorts adds
				// first.
				if (cp.Nozzle != null)
					cp.Nozzle.Change(cp.X, cp.Y, ConvertAngle(cp.Angle, this, false), true);
			}
		}

		/// <summary>
		/// The element is named after _type. PlaceNozzles runs first so the saved nozzle positions
		/// match the current connection points. Nozzles are written before sub-equipment.
		/// </summary>
		public override void GenXml(XmlDocument doc, XmlNode rootNode)
		{
			XmlElement node = doc.CreateElement(_type);
			PlaceNozzles();
			base.GenXml(doc, node);
			foreach (Nozzle nozzle in _nozzles)
			{
				nozzle.GenXml(doc, node);
			}

			foreach (Equipment equipment in _equipments)
			{
				equipment.GenXml(doc, node);
			}
			rootNode.AppendChild(node);
		}

		public override void GenXaml(Pfsenv env, StreamWriter writer)
		{
			GenXaml2(env, writer, 0, false);
		}

		/// <summary>
		/// When nIndependent is 2, namespace declarations are written so the fragment parses on its
		/// own. The tooltip is m_ID when an icon exists and the tag otherwise. The base always
		/// receives bSimplified false and bLabelScale true, whatever values are passed in.
		/// </summary>
		public override void GenXaml2(Pfsenv env, StreamWriter writer, int nIndependent, bool bSvg, bool bSimplified = false, bool bLabelScale = true)
		{
			if(!_subpart)
			{
				if(nIndependent == 2)
				{
					writer.Write("<yy:PIDBlock xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\" ");
				}
				else
				{
					writer.Write("<yy:PIDBlock ");
				}
				string tooltip = m_icon != null ? m_ID : _common.Tag;

				writer.WriteLine("ID=\"" + tooltip + "\" ComponentClass=\"" + _common.ComponentClass + "\" Style=\"{DynamicResource Block}\" ToolTip=\"" + tooltip + "\" >");
			}

			base.GenXaml2(env, writer, nIndependent, bSvg, false, true);

			foreach (Equipment equipment in _equipments)
			{
				equipment.GenXaml(env, writer);
			}

			foreach (Nozzle nozzle in _nozzles)
			{
				nozzle.GenXaml(env, writer);
			}

			if (!_subpart)
			{
				writer.WriteLine("</yy:PIDBlock>");
			}
		}

		/// <summary>
		/// Nozzles and subparts are written only when _type is "Equipment".
		/// </summary>
		public void SaveISO(XmlDocument doc, XmlNode root)
		{
			XmlElement e = AddElement(doc, _type, root, false);

			PlaceNozzles();
			SaveISOCommon(doc, e);

			if(_type == "Equipment")
			{
				foreach(Nozzle nozzle in _nozzles)
				{
					nozzle.SaveISO(doc, e);
				}

				foreach(Equipment subpart in _equipments)
				{
					subpart.SaveISO(doc, e);
				}
			}
		}

		/// <summary>
		/// Call after the nozzles are loaded. The first point sits at the block origin with angle 0
		/// and no nozzle. Each nozzle position is made block-local by subtracting the origin and
		/// dividing by the absolute scale. Example: block at (100,50), scale 2, nozzle at (110,40)
		/// gives (5,-5), which is passed to ConvCoord as (5,5) and negated back.
		/// </summary>
		public void SetupPorts(ShapeCatalog catalog)
		{
			PIDPort cp = new PIDPort(this);
			cp.SetPosition(_x, _y, 0, false);
			_connectionpoints.Add(cp);

			foreach (Nozzle nozzle in _nozzles)
			{
				double x, y;
				nozzle.GetPosition(out x, out y);
				x = (x-_x)/Math.Abs(_scalex);
				y = (y-_y)/Math.Abs(_scaley);
				float cpx, cpy;
				ConvCoord((float)x, (float)-y, out cpx, out cpy, true, false);

				double angle = nozzle.GetConnectAngle();

				cp = new PIDPort(this, nozzle);
				cp.SetPosition(cpx, -cpy, ConvertAngle(angle, this, true), false);
				AddConnectionPoint(cp);
			}
		}

		/// <summary>
		/// Sub-equipment is moved with the default alone value, not the caller's. Nozzles are
		/// shifted by dx and dy directly.
		/// </summary>
		public override void Move(Flowsheet flowsheet, int dx, int dy, List<string> streamlist, bool alone=true)
		{
			base.Move(flowsheet, dx, dy, streamlist, alone);

			foreach (Equipment equipment in _equipments)
			{
				equipment.Move(flowsheet, dx, dy, streamlist);
			}

			foreach (Nozzle nozzle in _nozzles)
			{
				nozzle.Move(dx, dy);
			}
		}

		/// <summary>
		/// Matches the block's own ID first, then a nozzle by its ID or by "Tag-NozzleTag", such as
		/// "E1-N2". Sub-equipment is not searched, and null means no match.
		/// </summary>
		public PIDBlock SearchComponent(string id)
		{
			if (_common.MatchID(id))
			{
				return this;
			}

			foreach (Nozzle nozzle in _nozzles)
			{
				if (id == nozzle.ID || id == _common.Tag + "-" + nozzle.Tag)
				{
					return nozzle;
				}
			}

			return null;
		}

		/// <summary>
		/// After the base mapping, sub-equipment refreshes its region against m_parent and each
		/// nozzle recomputes its coordinates from env.
		/// </summary>
		internal override void MapToMesh(Pfsenv env, Mesh mesh)
		{
			base.MapToMesh(env, mesh);

			foreach (Equipment equipment in _equipments)
			{
				equipment.UpdateRegion(m_parent);
			}

			foreach (Nozzle nozzle in _nozzles)
			{
				nozzle.SetCoordinate(env);
			}
		}

		/// <summary>
		/// Widens the caller's bounds to cover the block, then each subpart, then each nozzle.
		/// </summary>
		public override void GetSize(Pfsenv env, ref double minx, ref double miny, ref double maxx, ref double maxy)
		{
			base.GetSize(env, ref minx, ref miny, ref maxx, ref maxy);
			foreach (Equipment equipment in _equipments)
			{
				equipment.GetSize(env, ref minx, ref miny, ref maxx, ref maxy);
			}

			foreach (Nozzle nozzle in _nozzles)
			{
				nozzle.GetSize(env, ref minx, ref miny, ref maxx, ref maxy);
			}
		}

		/// <summary>
		/// Coordinate updates recurse into sub-equipment and nozzles after the block itself.
		/// </summary>
		public override void UpdateCoordinate(Flowsheet flowsheet)
		{
			base.UpdateCoordinate(flowsheet);

			foreach (Equipment equipment in _equipments)
			{
				equipment.UpdateCoordinate(flowsheet);
			}

			foreach (Nozzle nozzle in _nozzles)
			{
				nozzle.UpdateCoordinate(flowsheet);
			}
		}
	}
}
