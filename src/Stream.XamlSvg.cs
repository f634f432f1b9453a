/*
 * Turns a stream into markup: XAML for the interactive canvas, Sankey and connection views, and
 * SVG groups for export. Each writer method reads the current route m_Route[m_nIndex] (a list of
 * Vector) and the label box, converts world coordinates with env.WcToDvc where needed, and writes
 * balanced opening and closing tags itself. Pie and PSD charts and global data are attached by
 * shared helpers that choose XAML or SVG output from their flags. Split streams are chained onto
 * the main route for connection and handle output, passing routex and routey by ref so each vertex
 * sees the previous one. ToolTipText supplies both the XAML tooltip and the SVG text values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace pfslib
{
	public partial class Stream : Block
	{
		/// <summary>
		/// Writes a yy:Connection element for the source end (side 0) or the sink end. The scale is
		/// 0.003/(m_scale/ScaleFactor) for an Edge and 0.005/m_scale otherwise, times 1.5 with
		/// touch enabled; e.g. m_scale 0.01 on a plain stream gives 0.5, or 0.75 with touch.
		/// </summary>
		public void GenConnectionXaml(Pfsenv env, StreamWriter writer, int side)
		{
			float stm_scale;

			// <!> for 6.8.1.0
			if (this is Edge)
			{
				stm_scale = 0.003f / (env.m_scale / (float)env.ScaleFactor);
			}
			else
			{
				stm_scale = 0.005f / env.m_scale;
			}

			if (m_parent.m_bTouchEnabled)
			{
				stm_scale *= 1.5f;
			}

			string str;
			string streamendstr = side == 0 ? "Source" : "Sink";

			writer.WriteLine("<yy:Connection Side=\"" + streamendstr + "\" >");

			Vector v = GetEndVector(side);
			// Side effect: the end vector is marked as connected, so calling this changes route
			// state, not only output.
			v.m_connectioned = true;
			// Maps the port attribute to a rotation; any attribute other than 'r', 'd' or 'u'
			// keeps 0.
			int orientation = 0;
			switch (v.m_cPortAttrib)
			{
				case 'r': orientation = 180; break;
				case 'd': orientation = -90; break;
				case 'u': orientation = 90; break;
			}

			// Dividing by the scale keeps the hit polygon's half-height at 5 device units after
			// scaling: with stm_scale 0.5, radius is 10, and 10 × 0.5 = 5.
			var radius = 5F / (double)stm_scale;

			// The group applies rotate, then scale, then translate, so rotation and scaling act
			// about the local origin before the shape moves to the end point; putting the
			// translate first would scale the offset too.
			str = "<Canvas.RenderTransform>\r\n";
			str += "<TransformGroup>\r\n";
			str += "<RotateTransform Angle=\"" + orientation.ToString() + "\"/>";
			str += "<ScaleTransform ScaleX=\"" + stm_scale.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ScaleY=\"" + stm_scale.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"/>";
			str += "<TranslateTransform X=\"" + v.m_nX.ToString() + "\" Y=\"" + v.m_nY.ToString() + "\"/>\r\n";
			str += "</TransformGroup>\r\n";
			str += "</Canvas.RenderTransform>\r\n";
			writer.WriteLine(str);

			if (this is Edge) // Edge object
			{
				// Edges get a 60-unit-long transparent pick area behind the end point, other
				// streams 40.
				writer.WriteLine("<Polygon Fill=\"Transparent\" Points=\"0," + (-radius).ToString(CultureInfo.InvariantCulture.NumberFormat) + " -60,"
				+ (-radius).ToString(CultureInfo.InvariantCulture.NumberFormat) + " -60," + radius.ToString(CultureInfo.InvariantCulture.NumberFormat) + " 0," + radius.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" />");
			}
			else
			{
				writer.WriteLine("<Polygon Fill=\"Transparent\" Points=\"0," + (-radius).ToString(CultureInfo.InvariantCulture.NumberFormat) + " -40,"
					+ (-radius).ToString(CultureInfo.InvariantCulture.NumberFormat) + " -40," + radius.ToString(CultureInfo.InvariantCulture.NumberFormat) + " 0," + radius.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" />");
			}

			// Arrow-shaped transparent polygons; the source shape points away from the end and the
			// sink shape points into it.
			if (side == 0)
			{
				// Source point
				writer.WriteLine("<Polygon Fill=\"Transparent\" Points=\"-40,0 -20,-10 -20,-3 0,-3 0,3 -20,3 -20,10\" />");
			}
			else
			{
				// Sink point
				writer.WriteLine("<Polygon Fill=\"Transparent\" Points=\"0,0 -20,-10 -20,-3 -40,-3 -40,3 -20,3 -20,10\" />");
			}

			writer.WriteLine("</yy:Connection>");

		}

		/// <summary>
		/// Returns false when any link from the port to its block is null. It returns true when the
		/// stream's GroupID is non-null and equals the connected block's; the null check keeps two
		/// ungrouped items from matching. A Tee counts as the same group only when forArrow is
		/// false.
		/// </summary>
		protected virtual bool IsSameGroup(int side, bool forArrow = false)
		{
			if (m_pPort[side] == null || m_pPort[side].Port == null || m_pPort[side].Port.Block == null)
			{
				return false;
			}
			if (GroupID != null && GroupID == m_pPort[side].Port.Block.GroupID)
			{
				return true;
			}
			if (!forArrow && m_pPort[side].Port.Block is Tee) // This is for Ver5
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Opens a root Canvas with the XAML and yy namespaces, writes the pie chart and, for
		/// solids, the PSD chart, then hands the rest of the output to GenXaml3 in mode 2.
		/// </summary>
		public override void GenDetailXaml(Pfsenv env, StreamWriter writer)
		{
			writer.WriteLine("<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\">");
			bool bstrMass = m_parent.ShowMass;

			// pie chart
			PieChartXaml(env, writer, false, bstrMass, false);
			// psd chart
			if (m_bSolid)
			{
				PSDChartXaml(env, writer, false, bstrMass, false);
			}

			GenXaml3(env, writer, 2, false, true);
		}

		// this is for "detail views all" and "composition view all"
		public void GenChartsXaml(Pfsenv env, StreamWriter writer)
		{
			// Same chart sequence as GenDetailXaml, but with no surrounding Canvas and no GenXaml3
			// call, so the caller supplies the container.
			bool bstrMass = m_parent.ShowMass;

			// pie chart
			PieChartXaml(env, writer, false, bstrMass, false);
			// psd chart
			if (m_bSolid)
			{
				PSDChartXaml(env, writer, false, bstrMass, false);
			}
		}

		/// <summary>
		/// Concatenates each route vector's own XAML text; an empty route yields "".
		/// </summary>
		protected string GetPoints()
		{
			string str = "";

			foreach (Vector v in m_Route[m_nIndex])
			{
				str += v.GenXaml();
			}
			return str;
		}

		/// <summary>
		/// Type codes: 1 points, 2 dash pattern (flowspeed 3 gives "3 1"), 3 animation speed
		/// (flowspeed 3 gives "4"). Codes 4 and 5 give the label box centre. Any other code, or a
		/// hidden, zero-width or routeless label, returns "".
		/// </summary>
		public string GetAttribute(int type)
		{
			string ret = "";
			switch (type)
			{
				case 1: ret = GetPoints(); break;
				case 2: ret = m_flowspeed.ToString() + " 1"; break; // Dash pattern
				case 3: ret = (m_flowspeed + 1).ToString(); break; // Animation speed
				case 4: // Left
				case 5: // Top
					if (!m_bNoLabel)
					{
						Rectangle r = m_labelBox[m_nIndex];
						if (r.Width > 0 && m_Route[m_nIndex].Count > 0)
						{
							if (type == 4)
							{
								// Integer halving: Left 100 and Width 41 give 100 + 20 = 120.
								ret = (r.Left + (int)(r.Width / 2)).ToString(CultureInfo.InvariantCulture.NumberFormat);
							}
							else
							{
								ret = (r.Top + (int)(r.Height / 2)).ToString(CultureInfo.InvariantCulture.NumberFormat);
							}
						}
					}
					break;
			}
			return ret;
		}

		public override void GenXaml(Pfsenv env, StreamWriter writer, bool bStandAlone, bool bReadOnly, bool bSimplified = false, bool bLabelScale = true)
		{
			// Only route 0 is tested, although the output uses m_Route[m_nIndex] through the
			// helpers.
			if (m_Route[0].Count == 0) // control stream route is empty
			{
				return;
			}
			if (bSimplified)
			{
				// NoDetail is set but never cleared here, so a simplified render leaves the stream
				// marked for later calls.
				NoDetail = true;
			}

			if (bStandAlone)
			{
				// Neither branch closes its start tag; the ToolTip attribute written below ends
				// the tag for both.
				writer.Write("<Canvas DataContext=\"{Binding Source={StaticResource Attributes}}\" ");
			}
			else
			{
				writer.WriteLine("<yy:Stream ID=\"" + m_ID + "\" ");

				// Speed is written only for property 0, a positive flowspeed and non-information
				// streams, as flowspeed + 1 (same as GetAttribute code 3).
				if (m_property == 0 && m_flowspeed > 0 && m_nStrClass != (int)StreamClass.INFORMATION)
				{
					string speed = (m_flowspeed + 1).ToString();
					writer.WriteLine(" Speed=\"" + speed + "\"");
				}
			}

			writer.WriteLine("ToolTip=\"" + ToolTipText(env) + "\">");

			// Mode 1 for standalone output, 0 when embedded in a yy:Stream.
			GenXaml2(env, writer, bStandAlone ? 1 : 0, bReadOnly, bSimplified, bLabelScale);
			// Charts and global data are skipped for simplified output, Edge and ABEStream.
			if (!bSimplified && !(this is Edge) && !(this is ABEStream))
			{
				// A standalone canvas gets charts only in read-only mode.
				if (!bStandAlone || bReadOnly) // bStandAlone means without icon
				{
					bool bstrMass = m_parent.ShowMass;
					PieChartXaml(env, writer, bStandAlone, bstrMass, bReadOnly);
					// psd chart
					if (m_bSolid)
					{
						PSDChartXaml(env, writer, bStandAlone, bstrMass, bReadOnly);
					}
				}
				// Global data
				if (!bStandAlone || (bReadOnly && m_parent.ViewGlobalData))
				{
					GenGlobalDataXaml(m_parent, writer, bStandAlone, false);
				}
			}

			// Closes whichever element was opened above, keeping the markup balanced.
			if (bStandAlone)
			{
				writer.WriteLine("</Canvas>");
			}
			else
			{
				writer.WriteLine("</yy:Stream>");
			}
		}

		// sankey diagram
		public override void GenSankeyXaml(Pfsenv env, StreamWriter writer, bool bStandAlone)
		{
			if (m_Route[0].Count == 0 || IsControlStream) // control stream route is empty
			{
				return;
			}

			if (bStandAlone)
			{
				writer.WriteLine("<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\" ");
			}
			else
			{
				writer.WriteLine("<yy:Stream ID=\"" + m_ID + "\" ");
			}

			writer.WriteLine("ToolTip=\"" + ToolTipText(env) + "\">");

			List<int> xarray = new List<int>();
			List<int> yarray = new List<int>();
			int x = 0, y = 0;
			int lastx = 0, lasty = 0;
			int top = 0;
			int n = 0;
			// The source block's first coordinate replaces the route's first vector; top = 1 makes
			// the loop skip vector 0.
			if (SourceBlock != null)
			{
				top = 1;
				Block block = m_parent.SearchBlock(SourceBlock, Pfsobj.BLOCK);//<!> for Subsystem sankey diagram
				env.WcToDvc(block.m_bx[0], block.m_by[0], out x, out y);
				xarray.Add(x);
				yarray.Add(y);
				n += 1;
				lastx = x;
				lasty = y;
			}

			// With a sink block, the last route vector is likewise replaced by the sink block's
			// position.
			int numRoute = m_Route[m_nIndex].Count;
			if (SinkBlock != null)
			{
				numRoute -= 1;
			}
			for (int i = top; i < numRoute; i++)
			{
				Vector v = m_Route[m_nIndex][i];
				x = v.m_nX;
				y = v.m_nY;
				// n counts points added so far; from the third point on, the midpoint with the
				// previous point is inserted first. Tracing source S, route V0..V3 and sink K
				// gives S, V1, mid(V1,V2), V2, K.
				if (n++ > 1)
				{
					// Without a sink, the final route point is added without a midpoint before it.
					if (SinkBlock == null && i == numRoute - 1) // No sink block and end of the route
					{
						// Skip. currently do nothing
					}
					else
					{
						xarray.Add((x + lastx) / 2);
						yarray.Add((y + lasty) / 2);
					}
				}
				xarray.Add(x);
				yarray.Add(y);
				lastx = x;
				lasty = y;
			}
			if (SinkBlock != null)
			{
				Block block = m_parent.SearchBlock(SinkBlock, Pfsobj.BLOCK);//<!> for Subsystem sankey diagram
				env.WcToDvc(block.m_bx[0], block.m_by[0], out x, out y);
				xarray.Add(x);
				yarray.Add(y);
			}

			double factor = 20;
			double val = 1;
			// Component 0 means total flow. For example, a total of 50 with MaxStreamFlow 100
			// gives 50/100 × 20 = 10. With no mass-flow array for a component, the width stays 1.
			if (m_parent.CurrentComponent == 0) // Total flow
			{
				val = m_totalFlow / m_parent.MaxStreamFlow * factor;
			}
			else if (m_flowrate_mass != null)
			{
				val = m_flowrate_mass[m_parent.CurrentComponent - 1] / m_parent.MaxStreamFlow * factor;
			}

			string s1 = "Data=\"M ";

			// An "L" or "Q" follows every even-index point that is not last. So two points give "M
			// P0 L P1", and the five traced above give "M S Q V1 mid Q V2 K": route corners become
			// control points and midpoints become curve ends.
			for (int p = 0; p < xarray.Count; p++)
			{
				s1 += xarray[p] + "," + yarray[p] + " ";
				if (p % 2 == 0 && p != xarray.Count - 1)
				{
					if (xarray.Count == 2)
					{
						s1 += "L ";
					}
					else
					{
						s1 += "Q ";
					}
				}
			}
			s1 += "\" ";

			// A transparent 5-wide copy of the same path is written before the coloured one.
			string s = "<Path Stroke=\"Transparent\" StrokeThickness=\"5\" " + s1 + "/>";
			writer.WriteLine(s);

			string clr;
			// Colour by phase; any other phase is drawn in Black.
			if (m_phase == (int)ScanState.PhaseType.VAPOR)
			{
				clr = "#b13667";
			}
			else if (m_phase == (int)ScanState.PhaseType.LIQUID)
			{
				clr = "#3667b1";
			}
			else if (m_phase == (int)ScanState.PhaseType.MIXED)
			{
				clr = "#36b136";
			}
			else
			{
				clr = "Black";
			}
			s = "<Path Stroke=\"" + clr + "\" StrokeThickness=\"" + val.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" " + s1 + ">";
			writer.WriteLine(s);
			writer.WriteLine("</Path>");

			if (bStandAlone)
			{
				writer.WriteLine("</Canvas>");
			}
			else
			{
				writer.WriteLine("</yy:Stream>");
			}
		}

		/// <summary>
		/// Delegates to the stream's global-data object; when it is null, nothing is written.
		/// </summary>
		public void GenGlobalDataXaml(Flowsheet flowsheet, StreamWriter writer, bool bStandAlone, bool bSvg)
		{
			if (m_globaldata != null)
			{
				m_globaldata.GenXaml(flowsheet, writer, bStandAlone, bSvg);
			}
		}

		/// <summary>
		/// A property of -1 means use the stream's own m_property. With a null env, no ID or
		/// parentheses are added and the component index stays 0, so GenSvg gets bare total-flow,
		/// temperature or pressure text. Only class-0 streams get a value; others return just the
		/// ID, or "" with a null env.
		/// </summary>
		public virtual string ToolTipText(Pfsenv env, int property = -1)
		{
			if (property == -1)
			{
				property = m_property;
			}

			string write = "";
			if (env != null)
			{
				write = m_ID;
			}

			if (m_nStrClass == 0)
			{
				if (property == 0)
				{
					double val = 0;
					int compoindex = 0;
					if (env != null)
					{
						compoindex = env.m_flowsheet.CurrentComponent;
					}
					// With env, the result reads like "S1 (Total <value> <unit>)", with the number
					// format from LegendFlowFormat.
					if (compoindex == 0) // Total
					{
						if (env != null)
						{
							write += " (Total ";
						}
						val = m_totalFlow;
					}
					else if (m_flowrate != null)
					{
						if (env != null)
						{
							write += " (";
						}
						// The unit is the mass flow's; backup results keep mole flows in
						// m_flowrate and the mass flows beside them.
						val = (m_flowrate_mass ?? m_flowrate)[compoindex - 1];
					}

					string s = LegendFlowFormat(val);
					string unit;
					// A HYSYS block with no flow unit is labelled kg/s.
					if (m_bHysysBlock && string.IsNullOrEmpty(flowunit))
					{
						unit = "kg/s";
					}
					else
					{
						unit = flowunit;
					}

					write += val.ToString(s) + " " + unit;
					if (env != null)
					{
						write += ")";
					}
				}
				else if (property == 1)
				{
					if (env != null)
					{
						write += " (";
					}
					string s = LegendFlowFormat(m_temperature);
					write += m_temperature.ToString(s) + " " + m_tempUnit;
					if (env != null)
					{
						write += ")";
					}
				}
				else if (property == 2)
				{
					if (env != null)
					{
						write += " (";
					}
					string s = LegendFlowFormat(m_pressure);
					write += m_pressure.ToString(s) + " " + m_presUnit;
					if (env != null)
					{
						write += ")";
					}
				}
			}
			return write;
		}

		/// <summary>
		/// Writes the stream as an SVG group with id "S:&lt;ID&gt;". OptimizeRoute runs first, so
		/// the route is changed before it is drawn. When update is true, only the outer group,
		/// path, arrow, icon, label and charts are written, without the styled inner group or
		/// metadata, and only one group is closed at the end.
		/// </summary>
		public override void GenSvg(Pfsenv env, StreamWriter writer, bool update, bool bStandAlone)
		{
			if (m_Route[0].Count == 0)
			{
				return;
			}
			OptimizeRoute();
			// Phase colours take precedence; stream classes 1 and 2 are coloured only when the
			// phase matches none of them.
			string clr = "#000000";
			if (m_phase == (int)ScanState.PhaseType.VAPOR)
			{
				clr = "#880000";
			}
			else if (m_phase == (int)ScanState.PhaseType.LIQUID)
			{
				clr = "#000088";
			}
			else if (m_phase == (int)ScanState.PhaseType.MIXED)
			{
				clr = "#008800";
			}
			else if (m_phase == 4)
			{
				clr = "#880088";
			}
			else if (m_nStrClass == 1)
			{
				clr = "orange";
			}
			else if (m_nStrClass == 2)
			{
				clr = "silver";
			}

			if (update)
			{
				writer.WriteLine("<g id=\"S:" + m_ID + "\">");
			}
			else
			{
				writer.WriteLine("<g id=\"S:" + m_ID + "\">");
				writer.WriteLine("<g transform=\"matrix(1 0 0 1 0 0)\" style=\"fill:none;stroke:" + clr + ";\">");
				writer.WriteLine("<desc>Stream: " + m_ID + "</desc>");

				writer.WriteLine("<metadata>");
				if (SourceBlock != null)
				{
					writer.WriteLine("<source>" + SourceBlock + "</source>");
				}
				if (SinkBlock != null)
				{
					writer.WriteLine("<sink>" + SinkBlock + "</sink>");
				}
				if (!bStandAlone)
				{
					// Global data is written only when at least one composition array exists.
					if (m_flowcomposition_mass != null || m_flowcomposition != null)
					{
						writer.WriteLine("<globaldata>");
						writer.WriteLine("<temperature>" + GetProperty("Temperature") + "</temperature>");
						writer.WriteLine("<pressure>" + GetProperty("Pressure") + "</pressure>");
						writer.WriteLine("<massflow>" + GetProperty("MassFlow") + "</massflow>");
						writer.WriteLine("<volumeflow>" + GetProperty("VolumeFlow") + "</volumeflow>");
						writer.WriteLine("<molarflow>" + GetProperty("MolarFlow") + "</molarflow>");
						writer.WriteLine("<vaporfrac>" + GetProperty("VaporFrac") + "</vaporfrac>");
						writer.WriteLine("</globaldata>");
					}
					if (m_flowcomposition_mass != null)
					{
						writer.Write("<masscomposition>");
						for (int i = 0; i < m_flowcomposition_mass.Length; i++)
						{
							// Writes a value only for indices inside the component list whose name
							// is non-empty, so the counts can differ from the array length.
							if (i < m_parent.Components.Count && m_parent.Components[i] != "")
							{
								writer.Write(m_flowcomposition_mass[i].ToString(CultureInfo.InvariantCulture.NumberFormat) + " ");
							}
						}
						writer.WriteLine("</masscomposition>");
					}
					if (m_flowcomposition != null)
					{
						writer.Write("<molecomposition>");
						for (int i = 0; i < m_flowcomposition.Length; i++)
						{
							if (i < m_parent.Components.Count && m_parent.Components[i] != "")
							{
								writer.Write(m_flowcomposition[i].ToString(CultureInfo.InvariantCulture.NumberFormat) + " ");
							}
						}
						writer.WriteLine("</molecomposition>");
					}
				}

				// A null env makes ToolTipText return the bare value and unit for flow (0),
				// temperature (1) and pressure (2).
				writer.WriteLine("<flowtext>" + ToolTipText(null, 0) + "</flowtext>");
				writer.WriteLine("<temptext>" + ToolTipText(null, 1) + "</temptext>");
				writer.WriteLine("<prestext>" + ToolTipText(null, 2) + "</prestext>");
				writer.WriteLine("</metadata>");
			}

			string dash = "";
			// A positive flowspeed sets the dash length, e.g. 3 gives "3,1"; otherwise the fixed
			// "5,2" is used.
			if (m_flowspeed > 0)
			{
				dash = "stroke-dasharray:" + m_flowspeed.ToString() + ",1;";
			}
			else
			{
				dash = "stroke-dasharray:5,2;";
			}

			writer.WriteLine("<path style=\"stroke-width:2;" + dash + "\" ");
			string str = "d=\"";
			bool first = true;
			// The first vector starts the path with M; each later one adds an L segment.
			foreach (Vector v in m_Route[m_nIndex])
			{
				if (first)
				{
					first = false;
					str += "M ";
				}
				else
				{
					str += "L ";
				}
				str += v.GenSvg();
			}
			writer.WriteLine(str + "\" />");
			if (!bStandAlone)
			{
				// A wider transparent stroke over the same points, written only when the SVG is
				// not standalone.
				writer.WriteLine("<path style=\"stroke-width:7;stroke:transparent\" ");
				writer.WriteLine(str + "\" />");
			}

			// draw arrowhead
			if (m_nTerminal <= 1)
			{
				int orientation = 0;
				int cnt = m_Route[m_nIndex].Count;
				Vector v = m_Route[m_nIndex][cnt - 1];
				switch (v.m_cPortAttrib)
				{
					case 'r': orientation = 180; break;
					case 'd': orientation = -90; break;
					case 'u': orientation = 90; break;
				}

				writer.WriteLine("<use xlink:href=\"#arrowicon\" transform=\"translate(" + v.m_nX.ToString() + "," + v.m_nY.ToString()
				+ ") rotate(" + orientation.ToString() + ")\" />");
			}
			if (m_icon != null)
			{
				int xmin, ymin, xmax, ymax;
				// The bounds returned by GenXamlIcon are not used here.
				GenXamlIcon(env, writer, 1, true, out xmin, out ymin, out xmax, out ymax);
			}
			Rectangle r = m_labelBox[m_nIndex];
			writer.WriteLine("<g id=\"S:" + m_ID + ":label\" transform=\"translate(" + r.Left + " " + r.Top + ")\">");
			if (!m_bHysysBlock)
			{
				// A zero-size label box still gets a rect, but hidden with display:none. HYSYS
				// blocks get no rect at all.
				if (r.Width == 0 || r.Height == 0)
				{
					writer.WriteLine("<rect width=\"" + r.Width.ToString() + "\" height=\"" + r.Height.ToString()
					+ "\" style=\"fill:rgb(255,255,255);stroke-width:1;stroke:rgb(0,0,0);display:none\"></rect>");
				}
				else
				{
					writer.WriteLine("<rect width=\"" + r.Width.ToString() + "\" height=\"" + r.Height.ToString()
					+ "\" style=\"fill:rgb(255,255,255);stroke-width:1;stroke:rgb(0,0,0);\"></rect>");
				}
			}
			writer.WriteLine("<text x=\"2\" y=\"12\" style = "
			+ "\"stroke:none;fill:black;font-weight:100\" font-size=\"12\">" + m_ID + "</text>");

			writer.WriteLine("</g>");

			// For standalone SVG, global data and charts are added only when components exist and
			// the matching view flag is on; the charts are written as SVG (bSvg true).
			if (bStandAlone) // Ver6.9.3.0 standalone
			{
				// Globaldata and propertypie charts are grouped by Stream ID.

				// <!> this is to check that detail or composition is turned on
				if (m_parent.Ncomp > 0) // to avoid null reference error (select jig for this case)
				{
					if (!bStandAlone || m_parent.ViewGlobalData) // Ver6.9.3.0 standalone
					{
						GenGlobalDataXaml(m_parent, writer, bStandAlone, true);
					}
				}

				// <!> this is to check that detail or composition is turned on
				if (m_parent.Ncomp > 0) // to avoid null reference error (select jig for this case)
				{
					if (!bStandAlone || m_parent.ViewComposition)
					{
						bool bstrMass = m_parent.ShowMass;

						// pie chart
						PieChartXaml(env, writer, bStandAlone, bstrMass, true, true);
						// psd chart
						if (m_bSolid)
						{
							PSDChartXaml(env, writer, bStandAlone, bstrMass, true, true);
						}
					}
				}
			}

			// Closes the inner styled group only when it was opened (update false), then the outer
			// group.
			if (!update)
			{
				writer.WriteLine("</g>");
			}
			writer.WriteLine("</g>");
		}

		//<!> called in Simulator0
		public string GenPieChart(Pfsenv env, StreamWriter writer, int x, int y, int size)
		{
			bool bstrMass = m_parent.ShowMass;
			string strm_property = "";

			// Vacuum to do not show pie or psd
			if (!bstrMass) // Ver6.9.3.0
			{
				if (m_phase == 0 && m_bSolid)
				{
					return strm_property;
				}
			}

			writer.WriteLine("<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">");
			if ((m_flowrate != null || m_flowrate_mass != null)) // <!><!><!> needs mass view / molar view discrimination
			{
				if (m_flowspeed > 0)
				{
					PieChart pieChart = GetPieChart(env.m_flowsheet, 1, size, bstrMass);
					if (pieChart != null && pieChart.IsVisible)
					{
						pieChart.StandAlone = true;
						pieChart.GenXaml(x, y, size, env, writer, true, m_parent.ViewComposition);

						string compDesc = pieChart.GetCompoList(env);
						if (!string.IsNullOrEmpty(compDesc)) // required to add component data
						{
							strm_property = "<Root>" + compDesc + "</Root>";
						}
					}
				}
			}
			writer.WriteLine("</Canvas>");
			return strm_property;
		}

		//<!> called for CDATA to render svg
		public void PieChartXaml(Pfsenv env, StreamWriter writer, bool bStandAlone, bool bMass, bool bCanvasOut, bool bSvg = false)
		{
			if ((m_flowrate != null || m_flowrate_mass != null)) // <!><!><!> needs mass view / molar view discrimination
			{
				if (m_flowspeed > 0)
				{
					if (!bMass)
					{
						if (m_phase == 0 && m_bSolid)
						{
							return;
						}
					}

					if (bCanvasOut && !m_parent.ViewComposition)
					{
						return;
					}

					int comp_scale = 15;
					PieChart pieChart = GetPieChart(env.m_flowsheet, 1, comp_scale, bMass);
					if (pieChart != null && pieChart.IsVisible)
					{
						int x, y;
						env.WcToDvc(m_bx[m_nIndex] + m_labx[m_nIndex], m_by[m_nIndex] + m_laby[m_nIndex], out x, out y);

						// Exactly one output is chosen: SVG, then the standalone non-canvas XAML
						// form, then the general XAML form.
						if (bSvg) // bStandAlone = true
						{
							pieChart.GenSvg(x, y, comp_scale, env, writer, bStandAlone);
							return;
						}
						if (bStandAlone && !bCanvasOut)
						{
							pieChart.GenXaml2(x, y, comp_scale, env, writer, bStandAlone);
							return;
						}
						pieChart.GenXaml(x, y, comp_scale, env, writer, bStandAlone, bCanvasOut);
					}
				}
			}
		}

		// psd diagram
		public void PSDChartXaml(Pfsenv env, StreamWriter writer, bool bStandAlone, bool bMass, bool bCanvasOut, bool bSvg = false)
		{
			if (!m_bSolid || m_psd == null)
			{
				return;
			}
			if (bCanvasOut && !m_parent.ViewComposition)
			{
				return;
			}

			//<!> for PDS label alignment 2010.5.20
			int x, y;
			env.WcToDvc(m_bx[m_nIndex] + m_labx[m_nIndex], m_by[m_nIndex] + m_laby[m_nIndex], out x, out y);

			//<!> this is a hack to arrange liquid-solid composition graph. required to define NLiquid
			if (bMass || m_phase != 0) // mass basis or phase is liquid/vapour
			{
				x += -12;
				y += -20;
			}

			GenPSDChart(env, writer, x, y, 25, (bSvg) ? bStandAlone : bCanvasOut, bSvg);
		}

		/// <summary>
		/// Wraps the chart in a Canvas only for standalone XAML; SVG output is never wrapped.
		/// </summary>
		public void GenPSDChart(Pfsenv env, StreamWriter writer, int x, int y, int size, bool bStandAlone, bool bSvg = false)
		{
			if (bStandAlone && !bSvg)
			{
				writer.WriteLine("<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">");
			}
			if (m_bSolid && m_psd != null)
			{
				PSDChart psdChart = new PSDChart(m_ID);

				double w = size;
				double h = size;
				// ExtractResults reads the intervals into the top flowsheet only, so a
				// subflowsheet's stream takes them from the sheets above it.
				Flowsheet sheet = env.m_flowsheet;
				// Walks up parent flowsheets until one has PSD intervals; if none has them, the
				// top sheet's null value is passed on.
				while (sheet.m_psdinterval == null && sheet.ParentFlowsheet != null)
					sheet = sheet.ParentFlowsheet;
				psdChart.Create(w, h, sheet.m_psdinterval, m_psd);
				if (bSvg)
				{
					psdChart.GenSvg(x, y, size, env, writer, bStandAlone);
				}
				else
				{
					if (!bStandAlone)
					{
						psdChart.GenXaml(x, y, size, env, writer, bStandAlone);
					}
					else
					{
						// Standalone XAML moves the origin to the lower-left of the chart box:
						// size 25 at (100,100) gives (87,112) after truncation.
						int ox = (int)(x - (w / 2));
						int oy = (int)(y + (h / 2));
						psdChart.GenXaml(ox, oy, size, env, writer, bStandAlone);
					}
				}
			}
			if (bStandAlone && !bSvg)
			{
				writer.WriteLine("</Canvas>");
			}
		}

		/// <summary>
		/// Returns the stream's Region widened by every non-empty split-stream region. Empty
		/// regions are skipped because Rectangle.Union with one would stretch the result to include
		/// the origin.
		/// </summary>
		public Rectangle CombinedRegion()
		{
			Rectangle r = Region;
			if (m_splitStreams != null)
			{
				foreach (Stream split in m_splitStreams)
				{
					Rectangle sr = split.Region;
					if (!sr.IsEmpty)
					{
						r = Rectangle.Union(r, sr);
					}
				}
			}
			return r;
		}

		/// <summary>
		/// Builds connection markup from the main route and its split streams. The centre of the
		/// bounding box (m_xl..m_xr, m_yt..m_yb) is passed to each vector. routex and routey start
		/// at -10000, meaning no previous vertex, and carry the last vertex from one route to the
		/// next.
		/// </summary>
		public string GenXamlForConnection(Pfsenv env)
		{
			int x1, x2, y1, y2, ix, iy;
			env.WcToDvc(m_xl, m_yt, out x1, out y1);
			env.WcToDvc(m_xr, m_yb, out x2, out y2);
			ix = (x1 + x2) / 2;
			iy = (y1 + y2) / 2;
			string str = "<Canvas><Canvas>";
			int routex = -10000;
			int routey = -10000;
			int cnt = m_Route[m_nIndex].Count;
			if (m_splitStreams != null && m_splitStreams.Count > 0)
			{
				// When the main route's last segment runs in the same direction as the first
				// split's, the last vector is dropped so the straight run continues into the
				// split.
				if (StraightSplit(cnt))
				{
					cnt--;
				}
			}
			for (int i = 0; i < cnt; i++)
			{
				Vector v = m_Route[m_nIndex][i];
				str += v.GenXamlForConnection(i, 0, ref routex, ref routey, ix, iy, false);
			}
			if (m_splitStreams != null)
			{
				int cnt2 = m_splitStreams.Count;
				for (int i = 0; i < cnt2; i++)
				{
					Stream split = m_splitStreams[i];
					str += split.GenXamlForConnection2(i + 1, ix, iy, ref routex, ref routey, i == cnt2 - 1);
				}
			}
			str += "</Canvas></Canvas>";
			return str;
		}

		/// <summary>
		/// Split routes start at index 1 because vector 0 coincides with the split point. Every
		/// split except the last drops its final vector, and only the last vector of the last split
		/// is flagged as the end.
		/// </summary>
		private string GenXamlForConnection2(int streamindex, int ix, int iy, ref int routex, ref int routey, bool lastone)
		{
			string str = "";
			int count = m_Route[m_nIndex].Count;
			if (!lastone)
			{
				count--;
			}
			for (int i = 1; i < count; i++)
			{
				Vector v = m_Route[m_nIndex][i];
				str += v.GenXamlForConnection(i, streamindex, ref routex, ref routey, ix, iy, i == count - 1);
			}
			return str;
		}

		/// <summary>
		/// Compares the orientation of main-route vector count-1 with the first split's vector 1.
		/// The main route needs at least count vectors and the split route at least two.
		/// </summary>
		protected bool StraightSplit(int count)
		{
			int lastDir = m_Route[m_nIndex][count - 1].m_orientation;
			Vector second = m_splitStreams[0].m_Route[m_splitStreams[0].m_nIndex][1];
			int splitDir = second.m_orientation;
			return lastDir == splitDir;
		}

		/// <summary>
		/// Writes edit handles using the same traversal and trimming rules as GenXamlForConnection.
		/// The touch flag comes from the parent, or is false without one. The main route passes
		/// true as the final flag only when m_kbaseroot is set; split routes always pass true.
		/// </summary>
		public virtual void GenHandleXaml(StreamWriter writer, string assemblyName)
		{
			string str = "<Canvas xmlns:yy=\"clr-namespace:" + assemblyName + ";assembly=" + assemblyName + "\" xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Name=\"Scan\">";
			writer.WriteLine(str);
			int routex = -10000;
			int routey = -10000;
			int cnt = m_Route[m_nIndex].Count;
			if (m_splitStreams != null && m_splitStreams.Count > 0)
			{
				if (StraightSplit(cnt))
				{
					cnt--;
				}
			}
			for (int i = 0; i < cnt; i++)
			{
				Vector v = m_Route[m_nIndex][i];
				v.GenHandleXaml(writer, i, 0, GetID(), ref routex, ref routey, (m_parent != null) ? m_parent.m_bTouchEnabled : false, false, m_kbaseroot != null);
			}
			if (m_splitStreams != null)
			{
				int cnt2 = m_splitStreams.Count;
				for (int i = 0; i < cnt2; i++)
				{
					Stream split = m_splitStreams[i];
					split.GenHandleXaml2(writer, i + 1, ref routex, ref routey, i == cnt2 - 1);
				}
			}
			writer.WriteLine("</Canvas>");
		}

		private void GenHandleXaml2(StreamWriter writer, int streamindex, ref int routex, ref int routey, bool lastone)
		{
			int count = m_Route[m_nIndex].Count;
			if (!lastone)
			{
				count--;
			}
			for (int i = 1; i < count; i++)
			{
				Vector v = m_Route[m_nIndex][i];
				v.GenHandleXaml(writer, i, streamindex, GetID(), ref routex, ref routey, (m_parent != null) ? m_parent.m_bTouchEnabled : false, i == count - 1, true);
			}
		}

		/// <summary>
		/// Indices at or beyond the route length are ignored.
		/// </summary>
		public void PushPinNode(int ith, bool bState)
		{
			if (ith >= m_Route[m_nIndex].Count)
			{
				return;
			}
			m_Route[m_nIndex][ith].m_bPinned = bState;
		}

		/// <summary>
		/// -1 selects the last vector and -2 the one before it; indices past the end clamp to the
		/// last, e.g. 9 on a four-vector route gives index 3. The vector's m_owner is set, so
		/// callers can reach this stream from it.
		/// </summary>
		public Vector GetVector(int ith)
		{
			if (ith == -1)
			{
				ith = m_Route[m_nIndex].Count - 1;
			}
			else if (ith == -2)
			{
				ith = m_Route[m_nIndex].Count - 2;
			}
			if (ith >= m_Route[m_nIndex].Count)
			{
				ith = m_Route[m_nIndex].Count - 1;
			}
			Vector v = m_Route[m_nIndex][ith];
			v.m_owner = this;
			return v;
		}

		/// <summary>
		/// Phase 0 is Black, vapour Red, liquid Blue; every other phase is Green.
		/// </summary>
		private string GetStroke()
		{
			if (m_phase == 0)
			{
				return "Black";
			}
			if (m_phase == (int)ScanState.PhaseType.VAPOR)
			{
				return "Red";
			}
			if (m_phase == (int)ScanState.PhaseType.LIQUID)
			{
				return "Blue";
			}
			return "Green";
		}
		/// <summary>
		/// Writes a Polyline gradient stroke running from the route's first vector toward its last.
		/// For example, first (0,10) and last (5,0) give StartPoint 0,0 and EndPoint 1,1. The dark
		/// phase colour sits at offset 0 and the light one at 1; phase-less Edges start blue.
		/// </summary>
		private void GetStroke(StreamWriter writer)
		{
			Vector first = m_Route[m_nIndex][0];
			string str;
			int x, y;
			Vector last = m_Route[m_nIndex][m_Route[m_nIndex].Count - 1];
			if (first.m_X < last.m_X)
			{
				x = 0;
			}
			else
			{
				x = 1;
			}
			if (first.m_Y > last.m_Y)
			{
				y = 0;
			}
			else
			{
				y = 1;
			}

			int end = 1 - x;
			int end1 = 1 - y;
			string s = "StartPoint=\"" + x.ToString() + "," + y.ToString() + "\" EndPoint=\"" + end.ToString() + "," + end1.ToString() + "\"";
			writer.WriteLine("<Polyline.Stroke>");
			writer.WriteLine("<LinearGradientBrush " + s + ">");
			writer.WriteLine("<LinearGradientBrush.GradientStops>");
			str = "<GradientStop Color=\"";
			if (m_phase == (int)ScanState.PhaseType.VAPOR)
			{
				str += "#880000";
			}
			else if (m_phase == (int)ScanState.PhaseType.LIQUID)
			{
				str += "#000088";
			}
			else if (m_phase == (int)ScanState.PhaseType.MIXED)
			{
				str += "#008800";
			}
			else if (m_phase == 4)
			{
				str += "#880088";
			}
			else
			{
				if (this is Edge)
				{
					str += "#0000FF";
				}
				else
				{
					str += "#000000";
				}
			}
			str += "\" Offset=\"0.0\" />";
			writer.WriteLine(str);

			str = "<GradientStop Color=\"";
			if (m_phase == (int)ScanState.PhaseType.VAPOR)
			{
				str += "#FF8888";
			}
			else if (m_phase == (int)ScanState.PhaseType.LIQUID)
			{
				str += "#8888FF";
			}
			else if (m_phase == (int)ScanState.PhaseType.MIXED)
			{
				str += "#88FF88";
			}
			else if (m_phase == 4)
			{
				str += "#FF88FF";
			}
			else
			{
				str += "#888888";
			}
			str += "\" Offset=\"1.0\" />";

			writer.WriteLine(str);
			writer.WriteLine("</LinearGradientBrush.GradientStops>");
			writer.WriteLine("</LinearGradientBrush>");
			writer.WriteLine("</Polyline.Stroke>");
		}
	}
}
