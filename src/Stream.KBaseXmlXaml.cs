/*
 * Keeps a stream's knowledge-base XML element in step with the in-memory stream, reads a stream
 * back from saved XML, and writes XAML markup that draws it. UpdateKBaseXml rewrites the terminal
 * attribute and, depending on the section argument, the Sources/Destinations connections, the
 * Ports list built from tees, the Annotation children or the Marked children. LoadXml walks the
 * saved element's children into ports, coordinates, routes, state values and texts, with
 * LoadGlobalData and GenVectors parsing two of those child kinds. GenXaml2 writes the stream
 * polylines and texts and then hands off to GenXaml3 for the icon, label, end arrow, connection
 * markup and the closing of any canvas GenXaml2 opened.
 */
namespace pfslib
{
	using System;
	using System.Collections.Generic;
	using System.Xml;
	using System.Drawing;
	using System.IO;

	public partial class Stream : Block
	{
		/// <summary>
		/// The terminal attribute is written on every call that gets past the early returns. A null
		/// section also refreshes connections and Ports, "connection" refreshes only connections,
		/// and "annotations" and "marked" are handled only when named exactly, so a null section
		/// never touches them.
		/// </summary>
		public override void UpdateKBaseXml(string section = null)
		{
			// When a base stream is set, the whole update goes to it and this object's own element
			// is left unchanged.
			if (m_baseStream != null)
			{
				m_baseStream.UpdateKBaseXml(section);
				return;
			}

			if (m_kbaseroot == null)
			{
				return;
			}
			// During the initial load nothing is written unless the parent reports a version
			// change.
			if (m_parent.m_initialLoad && !m_parent.m_versionChange)
			{
				return;
			}

			// update the attributes in root
			base.UpdateKBaseXml(section);

			// attributes: terminal
			XmlDocument xmldoc = m_kbaseroot.OwnerDocument;
			int nTerminal = m_nTerminal;
			// If the last split stream ends as OUT, the whole stream is written as OUT, since that
			// piece is where the stream ends.
			if (m_splitStreams != null && m_splitStreams.Count > 0 && m_splitStreams[m_splitStreams.Count - 1].m_nTerminal == (int)StreamTerminal.OUT)
			{
				nTerminal = (int)StreamTerminal.OUT;
			}

			// The attribute is created the first time and overwritten afterwards.
			if (m_kbaseroot.Attributes["terminal"] == null)
			{
				AddAttribute(xmldoc, m_kbaseroot, "terminal", nTerminal.ToString(), null);
			}
			else
			{
				m_kbaseroot.Attributes["terminal"].Value = nTerminal.ToString();
			}

			// node: connection
			if (section == null || section == "connection")
			{
				// source connection
				XmlNode conn_node = m_kbaseroot.SelectSingleNode("Sources");
				// The Sources child must already exist, because the node returned here is used
				// without a null check.
				if (SourceBlock == null)
				{
					if (conn_node.HasChildNodes)
					{
						conn_node.RemoveAll();
					}
				}
				else
				{
					// A source connection is written only when the source block's m_nTerminal is
					// 0; in any other case an existing Conn is removed.
					Block sourceblock = m_pPort[0].Port.Block;
					if (sourceblock.m_nTerminal == 0)
					{
						string portname = "";
						// A Tee works out the port name from this stream and the port. Other
						// blocks use "ID.IconPortName", so block "B1" with port "Feed" gives
						// "B1.Feed".
						if (sourceblock is Tee)
						{
							portname = ((Tee)(sourceblock)).GetPortName(this, m_pPort[0].Port);
						}
						else
						{
							portname = sourceblock.GetID() + "." + m_pPort[0].Port.IconPortName;
						}

						// An empty port name leaves the existing connection node as it is.
						if (!string.IsNullOrEmpty(portname))
						{
							// Only one Conn child is kept: it is created once, and after that only
							// its port attribute is rewritten.
							if (!conn_node.HasChildNodes)
							{
								XmlNode child_node = xmldoc.CreateElement("Conn");
								AddAttribute(xmldoc, child_node, "port", portname, null);
								conn_node.AppendChild(child_node);
							}
							else
							{
								conn_node.FirstChild.Attributes["port"].Value = portname;
							}
						}
					}
					else if (conn_node.HasChildNodes)
					{
						conn_node.RemoveAll();
					}
				}

				// sink connection
				conn_node = m_kbaseroot.SelectSingleNode("Destinations");
				if (SinkBlock == null)
				{
					if (conn_node.HasChildNodes)
					{
						conn_node.RemoveAll();
					}
				}
				else
				{
					Port sinkport;
					// A split stream ends at the sink of its last piece, so the sink port is taken
					// from there rather than from this stream.
					if (m_splitStreams != null && m_splitStreams.Count > 0)
					{
						sinkport = m_splitStreams[m_splitStreams.Count - 1].m_pPort[1].Port; // last splitstream
					}
					else
					{
						sinkport = m_pPort[1].Port;
					}

					Block sinkblock = sinkport.Block;
					if (sinkblock.m_nTerminal == 0)
					{
						string portname = "";
						if (sinkblock is Tee)
						{
							portname = ((Tee)(sinkblock)).GetPortName(this, sinkport);
						}
						else
						{
							portname = sinkblock.GetID() + "." + sinkport.IconPortName;
						}

						if (!string.IsNullOrEmpty(portname))
						{
							if (!conn_node.HasChildNodes)
							{
								XmlNode child_node = xmldoc.CreateElement("Conn");
								AddAttribute(xmldoc, child_node, "port", portname, null);
								conn_node.AppendChild(child_node);
							}
							else
							{
								conn_node.FirstChild.Attributes["port"].Value = portname;
							}
						}
					}
					else if (conn_node.HasChildNodes)
					{
						conn_node.RemoveAll();
					}
				}
			}

			if (section == null)
			{
				// With no tees, the Ports node is removed. Otherwise it is created (after Routing
				// if that exists, else at the end) or emptied, and then rebuilt from scratch.
				XmlNode ports_node = m_kbaseroot.SelectSingleNode("Ports");
				if (m_tees == null)
				{
					if (ports_node != null)
					{
						m_kbaseroot.RemoveChild(ports_node);
					}
				}
				else
				{
					if (ports_node == null)
					{
						ports_node = xmldoc.CreateElement("Ports");
						XmlNode node = m_kbaseroot.SelectSingleNode("Routing");
						if (node != null)
						{
							m_kbaseroot.InsertAfter(ports_node, node);
						}
						else
						{
							m_kbaseroot.AppendChild(ports_node);
						}
					}
					else if (ports_node.HasChildNodes)
					{
						ports_node.RemoveAll();
					}

					List<string> strnames = new List<string>();
					List<string> strtypes = new List<string>();
					// Each tee appends to both lists, which stay parallel, so index i pairs a name
					// with its type.
					foreach (Tee tee in m_tees)
					{
						tee.ScanPorts(ref strnames, ref strtypes);
					}

					if (strnames.Count > 0)
					{
						for (int i = 0; i < strnames.Count; i++)
						{
							XmlNode node = xmldoc.CreateElement("Port");
							AddAttribute(xmldoc, node, "objID", strnames[i], null);
							AddAttribute(xmldoc, node, "version", "1", null);
							AddAttribute(xmldoc, node, "visible", "true", null);
							AddAttribute(xmldoc, node, "portType", strtypes[i], null);
							// A name of "Branch" gives direction 1 and any other name gives 2. The
							// two INS_LT types override this with 3, so "Branch" with
							// "INS_LT_Elec" ends up as 3.
							string direction = strnames[i] == "Branch" ? "1" : "2";
							if (strtypes[i] == "INS_LT_Elec" || strtypes[i] == "INS_LT_Pneu")
							{
								direction = "3";
							}
							AddAttribute(xmldoc, node, "direction", direction, null);
							ports_node.AppendChild(node);
						}
					}
				}
			}

			// node: annotatoins
			if (section == "annotations")
			{
				// Each own text gets its element created if needed and is then attached to, or
				// moved under, this root.
				foreach (Text text in m_texts)
				{
					if (text.KBaseRoot == null)
					{
						text.InsertKBaseXml(m_kbaseroot);
					}
					if (text.KBaseRoot.ParentNode == null)
					{
						m_kbaseroot.AppendChild(text.KBaseRoot);
					}
					else if (text.KBaseRoot.ParentNode != m_kbaseroot)
					{
						text.KBaseRoot.ParentNode.RemoveChild(text.KBaseRoot);
						m_kbaseroot.AppendChild(text.KBaseRoot);
					}
				}
				if (m_splitStreams != null)
				{
					// Split-stream texts are created if needed but attached only when detached;
					// ones already under another parent stay there.
					foreach (Stream stream in m_splitStreams)
					{
						foreach (Text text in stream.Texts)
						{
							if (text.KBaseRoot == null)
							{
								text.InsertKBaseXml(m_kbaseroot);
							}
							if (text.KBaseRoot.ParentNode == null)
							{
								m_kbaseroot.AppendChild(text.KBaseRoot);
							}
						}
					}
				}

				// Pruning runs only when there are more Annotation nodes than own texts. A node
				// survives if any own or split-stream text owns it.
				XmlNodeList nodes = m_kbaseroot.SelectNodes("Annotation");
				if (nodes.Count > m_texts.Count)
				{
					foreach (XmlNode node in nodes)
					{
						bool found = false;
						foreach (Text text in m_texts)
						{
							if (text.KBaseRoot == node)
							{
								found = true;
								break;
							}
						}

						if (m_splitStreams != null)
						{
							foreach (Stream stream in m_splitStreams)
							{
								foreach (Text text in stream.Texts)
								{
									if (text.KBaseRoot == node)
									{
										found = true;
										break;
									}
								}
							}
						}

						if (!found)
						{
							m_kbaseroot.RemoveChild(node);
						}
					}
				}
			}

			// node: marked
			if (section == "marked")
			{
				// The stream's own mark is stored under section "0" and split pieces under "1",
				// "2" and so on in list order, so two split streams use "1" and "2".
				UpdateKBaseMarked(m_kbaseroot, "0");
				if (m_splitStreams != null)
				{
					int i = 0;
					foreach (Stream stream in m_splitStreams)
					{
						stream.UpdateKBaseMarked(m_kbaseroot, (++i).ToString());
					}
				}
			}
		}

		/// <summary>
		/// Finds the Marked child whose section attribute matches. An empty Marked removes it, an
		/// existing node gets its text replaced, and otherwise a new node is appended.
		/// </summary>
		private void UpdateKBaseMarked(XmlNode root, string section)
		{
			XmlDocument xmldoc = root.OwnerDocument;
			XmlNode node = root.SelectSingleNode("Marked[@section='" + section + "']");
			if (string.IsNullOrEmpty(Marked))
			{
				if (node != null)
				{
					root.RemoveChild(node);
				}
				return;
			}
			if (node != null)
			{
				node.InnerText = Marked;
				return;
			}

			node = xmldoc.CreateElement("Marked");
			AddAttribute(xmldoc, node, "section", section, null);
			node.InnerText = Marked;
			root.AppendChild(node);
		}

		// read the stream and its child elements from xml
		internal void LoadXml(XmlNode node0, Pfsenv env, bool bDeviceCoordinate)
		{
			// The name and class attributes are required, since a missing one throws. Terminal and
			// model are optional, and the mere presence of solid sets m_bSolid, whatever its
			// value.
			m_node = node0;
			m_ID = m_node.Attributes["name"].Value;
			m_nStrClass = Int32.Parse(m_node.Attributes["class"].Value);
			XmlAttribute attr = m_node.Attributes["terminal"];
			if (attr != null)
			{
				m_nTerminal = Int32.Parse(attr.Value);
			}
			attr = m_node.Attributes["solid"];
			if (attr != null)
			{
				m_bSolid = true;
			}

			attr = m_node.Attributes["model"];
			if (attr != null)
			{
				m_ModelName = attr.Value;
			}

			int nport;
			float fTmpX = 0, fTmpY = 0;
			Vector newV;

			// Children are handled by element name, and unknown names are ignored. Order matters:
			// device-space LabelAt subtracts the Location of the same index, Text uses the index 0
			// location plus its label offset, and the composition cases use totals that FlowRate
			// or globaldata must already have set.
			foreach (XmlNode node in m_node.ChildNodes)
			{
				switch (node.Name)
				{
					case "FlowsheetConnection":
						m_nFlowSheet = Int32.Parse(node.Attributes["direction"].Value);
						foreach (XmlNode node1 in node.ChildNodes)
						{
							// Each child's side attribute indexes m_FlowSheetName.
							nport = Int32.Parse(node1.Attributes["side"].Value);
							m_FlowSheetName[nport] = node1.Attributes["name"].Value;
						}
						break;
					case "SourceBlock":
						// The port object is created on first use, so a later SinkBlock or
						// Connection element does not reset it.
						if (m_pPort[0] == null)
						{
							m_pPort[0] = new StrConn(this, 0);
						}
						m_pPort[0].m_BlockName = node.Attributes["name"].Value;
						if (node.Attributes["port"] != null)
						{
							m_sourceport = node.Attributes["port"].Value;
						}

						// Offsets are read only when xoffset is present, but yoffset and direction
						// are then required as well.
						if (node.Attributes["xoffset"] != null)
						{
							m_pPort[0].m_x = Single.Parse(node.Attributes["xoffset"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
							m_pPort[0].m_y = Single.Parse(node.Attributes["yoffset"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
							m_pPort[0].m_portdirection = System.Char.Parse(node.Attributes["direction"].Value);
						}
						break;
					case "SinkBlock":
						if (m_pPort[1] == null)
						{
							m_pPort[1] = new StrConn(this, 1);
						}
						m_pPort[1].m_BlockName = node.Attributes["name"].Value;
						if (node.Attributes["port"] != null)
						{
							m_sinkport = node.Attributes["port"].Value;
						}
						if (node.Attributes["xoffset"] != null)
						{
							m_pPort[1].m_x = Single.Parse(node.Attributes["xoffset"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
							m_pPort[1].m_y = Single.Parse(node.Attributes["yoffset"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
							m_pPort[1].m_portdirection = System.Char.Parse(node.Attributes["direction"].Value);
						}
						break;
					case "Connection":
						// The saved index selects the m_pPort slot, while the StrConn is built
						// with index minus 2, so index 2 becomes StrConn(this, 0).
						nport = Int32.Parse(node.Attributes["index"].Value);

						if (m_pPort[nport] == null)
						{
							m_pPort[nport] = new StrConn(this, nport - 2);
						}

						m_pPort[nport].m_x = Single.Parse(node.Attributes["xoffset"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
						m_pPort[nport].m_y = Single.Parse(node.Attributes["yoffset"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
						m_pPort[nport].m_portdirection = System.Char.Parse(node.Attributes["direction"].Value);
						break;
					case "Location":
						nport = Int32.Parse(node.Attributes["index"].Value);
						fTmpX = Single.Parse(node.Attributes["x"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
						fTmpY = Single.Parse(node.Attributes["y"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);

						// Device coordinates are cut to integers before env.DvcToWc converts them
						// to world coordinates.
						if (bDeviceCoordinate)
						{
							int tmpX = (int)fTmpX;
							int tmpY = (int)fTmpY;
							env.DvcToWc(tmpX, tmpY, out fTmpX, out fTmpY);
						}

						m_bx[nport] = fTmpX;
						m_by[nport] = fTmpY;
						break;
					case "LabelAt":
						nport = Int32.Parse(node.Attributes["index"].Value);
						fTmpX = Single.Parse(node.Attributes["x"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
						fTmpY = Single.Parse(node.Attributes["y"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);

						// In device mode the label point is converted and then made relative to
						// the Location of the same index: location x 100 and label x 130 store 30.
						if (bDeviceCoordinate)
						{
							int tmpX = (int)fTmpX;
							int tmpY = (int)fTmpY;
							env.DvcToWc(tmpX, tmpY, out fTmpX, out fTmpY);
							fTmpX -= m_bx[nport];
							fTmpY -= m_by[nport];
						}

						m_labx[nport] = fTmpX;
						m_laby[nport] = fTmpY;
						break;
					case "DisplayName":
						m_DisplayName = node.Attributes["name"].Value;
						break;
					case "StreamRoute":
						GenVectors(node, env, bDeviceCoordinate);
						break;
					case "Route":
						// Route vectors are appended to whatever that index already holds, not put
						// in its place.
						nport = Int32.Parse(node.Attributes["index"].Value);
						foreach (XmlNode node1 in node.ChildNodes)
						{
							newV = new Vector(node1);
							m_Route[nport].Add(newV);
						}
						break;
					case "Phase":
						m_phase = Int32.Parse(node.InnerText);
						break;
					case "globaldata":
						LoadGlobalData(node);
						break;
					case "Temperature":
						m_temperature = Double.Parse(node.InnerText, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
						break;
					case "Pressure":
						m_pressure = Double.Parse(node.InnerText, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
						break;
					case "VaporFraction":
						m_vaporfraction = Double.Parse(node.InnerText, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
						break;
					case "FlowRate":
						// The array is sized to the child count. Each value is parsed as Single
						// and added to m_totalFlow, so children 1.5 and 2.5 give a total of 4.0.
						m_flowrate = new double[node.ChildNodes.Count];
						nport = 0;
						m_totalFlow = 0.0;
						foreach (XmlNode node1 in node.ChildNodes)
						{
							m_flowrate[nport] = Single.Parse(node1.InnerText, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
							m_totalFlow += (float)m_flowrate[nport];
							nport++;
						}
						break;
					case "masscomposition":
						// Both arrays are allocated with Ncomp entries only when null, so arrays
						// from an earlier element are reused.
						if (m_flowcomposition_mass == null)
						{
							m_flowcomposition_mass = new double[m_parent.Ncomp];
						}
						if (m_flowrate_mass == null)
						{
							m_flowrate_mass = new double[m_parent.Ncomp];
						}

						// Missing or empty entries count as fraction 0. Entries beyond Ncomp are
						// ignored, and a double space yields an empty entry that reads as 0.
						string[] fracs = node.InnerText.Split(' ');
						for (nport = 0; nport < m_parent.Ncomp; nport++)
						{
							string frac;
							if (nport < fracs.Length && fracs[nport] != "")
							{
								frac = fracs[nport];
							}
							else
							{
								frac = "0";
							}

							m_flowcomposition_mass[nport] = Single.Parse(frac, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
							// Per-component mass flow is total mass flow times the fraction: a
							// total of 10 and a fraction of 0.25 give 2.5.
							m_flowrate_mass[nport] = m_totalFlow * m_flowcomposition_mass[nport];
						}
						break;
					case "molecomposition":
						if (m_flowcomposition == null)
						{
							m_flowcomposition = new double[m_parent.Ncomp];
						}
						if (m_flowrate == null)
						{
							// These entries overwrite any values a FlowRate element stored in
							// m_flowrate, using the molar total from globaldata instead.
							m_flowrate = new double[m_parent.Ncomp];
						}

						fracs = node.InnerText.Split(' ');
						for (nport = 0; nport < m_parent.Ncomp; nport++)
						{
							string frac;
							if (nport < fracs.Length && fracs[nport] != "")
							{
								frac = fracs[nport];
							}
							else
							{
								frac = "0";
							}

							m_flowcomposition[nport] = Single.Parse(frac, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
							m_flowrate[nport] = m_totalFlow_mole * m_flowcomposition[nport];
						}
						break;
					case "psd":
						// Values are space-separated after trimming. An existing m_psd is reused
						// with its current length rather than resized.
						string[] ps = node.InnerText.Trim().Split(' ');
						if (m_psd == null)
						{
							m_psd = new double[ps.Length];
						}
						for (nport = 0; nport < ps.Length; nport++)
						{
							m_psd[nport] = Single.Parse(ps[nport], System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
						}
						break;
					case "Text":
						// The text is positioned from location 0 plus label offset 0, so it lines
						// up with the stream's label point.
						Text text = new Text(0);
						m_texts.Add(text);
						text.LoadXml(node, env, true, m_bx[0] + m_labx[0], m_by[0] + m_laby[0], bDeviceCoordinate);
						break;
				}
			}
		}

		/// <summary>
		/// Reads the five known children in invariant culture and ignores others. They share fields
		/// with the Temperature, Pressure and VaporFraction elements, so whichever comes later in
		/// the file wins.
		/// </summary>
		private void LoadGlobalData(XmlNode root)
		{
			foreach (XmlNode node in root.ChildNodes)
			{
				switch (node.Name)
				{
					case "temperature": m_temperature = Double.Parse(node.InnerText, System.Globalization.CultureInfo.InvariantCulture.NumberFormat); break;
					case "pressure": m_pressure = Double.Parse(node.InnerText, System.Globalization.CultureInfo.InvariantCulture.NumberFormat); break;
					case "vaporfrac": m_vaporfraction = Double.Parse(node.InnerText, System.Globalization.CultureInfo.InvariantCulture.NumberFormat); break;
					case "massflow": m_totalFlow = Double.Parse(node.InnerText, System.Globalization.CultureInfo.InvariantCulture.NumberFormat); break;
					case "molarflow": m_totalFlow_mole = Double.Parse(node.InnerText, System.Globalization.CultureInfo.InvariantCulture.NumberFormat); break;
				}
			}
		}

		/// <summary>
		/// Builds route vectors from a "x,y x,y ..." points string. The first and last points get
		/// direction 't' and take port attributes from characters 0 and 2 of portattrib, which
		/// therefore needs at least three characters. Middle points are 'y' when x matches the
		/// previous x, otherwise 'x'. "10,20 10,50 40,50 " gives three points: 't', then 'y' (x
		/// stays 10), then 't'.
		/// </summary>
		private void GenVectors(XmlNode node, Pfsenv env, bool bDeviceCoordinate)
		{
			int nport = Int32.Parse(node.Attributes["index"].Value);
			string strPoints = node.Attributes["points"].Value;
			string strPortAttrib = node.Attributes["portattrib"].Value;
			// Every coordinate pair is read; an odd trailing value, such as the empty piece after
			// the trailing space, is dropped by the integer division below.
			string[] strTmp = strPoints.Split(new char[] { ',', ' ' });

			int nLength = strTmp.Length / 2;
			int i = 0;
			float prev_x = 0.0f;
			for (int count = 0; count < nLength; count++)
			{
				float tmpX = Single.Parse(strTmp[i++], System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
				float tmpY = Single.Parse(strTmp[i++], System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
				char cDirection;
				char cPortAttrib;
				Vector vector;

				if (bDeviceCoordinate)
				{
					int tmpX1 = (int)tmpX;
					int tmpY1 = (int)tmpY;
					env.DvcToWc(tmpX1, tmpY1, out tmpX, out tmpY);
				}

				if (count == 0)
				{
					cDirection = 't';
					cPortAttrib = strPortAttrib[0];
					prev_x = tmpX;
				}
				else if (count == (nLength - 1))
				{
					cDirection = 't';
					cPortAttrib = strPortAttrib[2];
				}
				else
				{
					if (Math.Abs(prev_x - tmpX) < 1.0E-5)
					{
						cDirection = 'y';
					}
					else
					{
						cDirection = 'x';
					}
					cPortAttrib = cDirection;
					prev_x = tmpX;
				}
				vector = new Vector(tmpX, tmpY, cDirection);
				vector.m_cPortAttrib = cPortAttrib;
				m_Route[nport].Add(vector);
			}
		}

		// Generate Xaml for presentation
		public override void GenXaml2(Pfsenv env, StreamWriter writer, int nIndependent, bool bReadOnly, bool bSimplified = false, bool bLabelScale = true)
		{
			// A positive nIndependent opens a root Canvas, and value 2 also declares the yy
			// namespace. GenXaml3, or the simplified exit below, closes it.
			if (nIndependent > 0)
			{
				if (nIndependent == 2)
				{
					writer.WriteLine("<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\">");
				}
				else
				{
					writer.WriteLine("<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">");
				}
			}

			// Polylines are written only when the active route has points; texts and the rest are
			// still written.
			if (m_Route[m_nIndex].Count > 0)
			{
				bool bNoFlow = false;
				string str;

				// The Points attribute is left open here, and every later use adds its own closing
				// quote.
				string linepoints = "Points=\"";
				linepoints += GetPoints();
				// The overlay goes before the main line, except for nIndependent 1, where it is
				// written after the line instead. Small-size flowsheets get no overlay.
				if (nIndependent != 1)
				{
					if (env != null && !env.m_flowsheet.m_bSmallSize)
					{
						writer.WriteLine("<Polyline Style=\"{DynamicResource StreamOverlay}\" " + linepoints + "\" />");
					}
				}

				if (HasSolid)
				{
					writer.WriteLine("<Polyline Style=\"{DynamicResource SolidStream}\" " + linepoints + "\" />");
				}

				// Styles are checked in this order: information, moving flow with no property, no
				// flow at all (class 0, which also sets bNoFlow), and finally the plain Stream
				// style.
				if (m_nStrClass == (int)StreamClass.INFORMATION)
				{
					str = "<Polyline Style=\"{DynamicResource ControlSignal}\" ";
				}
				else if (m_property == 0 && m_flowspeed > 0)
				{
					str = "<Polyline Style=\"{DynamicResource StreamNoAnim}\" ";
				}
				else if (m_nStrClass == 0 && m_property == 0 && m_flowspeed == 0)
				{
					bNoFlow = true;
					str = "<Polyline Style=\"{DynamicResource StreamNoFlow}\" ";
				}
				else
				{
					str = "<Polyline Style=\"{DynamicResource Stream}\" ";
				}

                if (m_property == 0)
                {
                    str += " StrokeThickness=\"{Binding XPath=StrokeThickness}\" ";
                }

				str += linepoints;

				// With flow and no property, small size colours the line by phase. Otherwise the
				// dash pattern is the flow speed plus a gap of 1, so speed 3 gives "3 1".
				// Information streams only close the tag.
				if (m_property == 0 && m_flowspeed > 0)
				{
					if (env != null && env.m_flowsheet.m_bSmallSize)
					{
						string colorstr;

						if (m_phase == (int)ScanState.PhaseType.VAPOR)
						{
							colorstr = "Red";
						}
						else if (m_phase == (int)ScanState.PhaseType.LIQUID)
						{
							colorstr = "Blue";
						}
						else if (m_phase == (int)ScanState.PhaseType.MIXED)
						{
							colorstr = "Green";
						}
						else if (m_phase == 4)
						{
							colorstr = "Purple";
						}
						else
						{
							colorstr = "Black";
						}

						str += ("\" Stroke=\"" + colorstr + "\" >");
					}
					else
					{
						if (m_nStrClass == (int)StreamClass.INFORMATION)
						{
							str += "\" >";
						}
						else
						{
							str += ("\" StrokeDashArray=\"" + m_flowspeed.ToString() + " 1\" >");
						}
					}
				}
				else if (m_nStrClass != 0 && m_nStrClass != (int)StreamClass.INFORMATION)
				{
					// Non-information classes other than 0 are drawn Orange for class 1 and Silver
					// for all others.
					str += ("\" Stroke=\"" + (m_nStrClass == 1 ? "Orange" : "Silver") + "\" >");
				}
				else if (m_nStrClass == 0 && m_property > 0)
				{
					string strColor, strThickness;

					// Property 1 colours by temperature and other properties by pressure, with
					// colour and thickness supplied by the flowsheet.
					env.m_flowsheet.PropertyAtributes(m_property, m_property == 1 ? m_temperature : m_pressure, out strColor, out strThickness);
					str += ("\" Stroke=\"" + strColor + "\" StrokeThickness=\"" + strThickness + "\" >");
				}
				else
				{
					str += "\" >";
				}

				writer.WriteLine(str);
				// GetStroke writes into the still-open Polyline element, before its closing tag.
				if (env != null && !env.m_flowsheet.m_bSmallSize && m_nStrClass == 0 && m_phase >= 0 && !bNoFlow && m_property == 0)
				{
					GetStroke(writer);
				}

				// The dash offset runs from speed+1 to 0 every second, forever: speed 3 animates
				// from 4 to 0, which makes the dashes appear to travel.
				if (nIndependent == 1 && m_property == 0 && m_flowspeed > 0)
				{
					string strOffset = (m_flowspeed + 1).ToString();
					writer.WriteLine("<Polyline.Triggers>");
					writer.WriteLine("<EventTrigger RoutedEvent=\"Polyline.Loaded\">");
					writer.WriteLine("<EventTrigger.Actions>");
					writer.WriteLine("<BeginStoryboard>");
					writer.WriteLine("<Storyboard>");
					writer.WriteLine("<DoubleAnimation Storyboard.TargetProperty=\"(Polyline.StrokeDashOffset)\" From=\"" + strOffset + "\" To=\"0\" Duration=\"0:0:1\" RepeatBehavior=\"Forever\" />");
					writer.WriteLine("</Storyboard>");
					writer.WriteLine("</BeginStoryboard>");
					writer.WriteLine("</EventTrigger.Actions>");
					writer.WriteLine("</EventTrigger>");
					writer.WriteLine("</Polyline.Triggers>");
				}

				writer.WriteLine("</Polyline>");
				if (nIndependent == 1)
				{
					if (env != null && !env.m_flowsheet.m_bSmallSize)
					{
						writer.WriteLine("<Polyline Style=\"{DynamicResource StreamOverlay}\" " + linepoints + "\" />");
					}
				}
			}

			if (m_texts != null)
			{
				foreach (Text text in m_texts)
				{
					text.GenXaml(env, writer, nIndependent == 1, bReadOnly, bSimplified, true);
				}
			}

			// The simplified output stops after line and texts, closing the canvas only if this
			// call opened it.
			if (bSimplified)
			{
				if (nIndependent > 0)
				{
					writer.WriteLine("</Canvas>");
				}
				return;
			}

			GenXaml3(env, writer, nIndependent, bReadOnly, bLabelScale); // generate xaml about icons and ports
		}

		/// <summary>
		/// Writes the icon, label, end arrow, connection markup and global data, in that order,
		/// then closes the root Canvas when nIndependent is positive.
		/// </summary>
		protected void GenXaml3(Pfsenv env, StreamWriter writer, int nIndependent, bool bReadOnly, bool bLabelScale)
		{
			string str;
			int tmpX0 = 0, tmpY0 = 0;
			int tmpX1 = 0, tmpY1 = 0;
			if (m_icon != null)
			{
				GenXamlIcon(env, writer, nIndependent, false, out tmpX0, out tmpY0, out tmpX1, out tmpY1);
			}

			if (!m_bNoLabel)
			{
				// The label is centred on the label box's centre, so Left 100 and Width 40 give x
				// 120. It is skipped when the box has no width or the route is empty.
				System.Drawing.Rectangle rect = m_labelBox[m_nIndex];

				if (rect.Width > 0 && m_Route[m_nIndex].Count > 0)
				{
					int tmpX = rect.Left + rect.Width / 2;
					int tmpY = rect.Top + rect.Height / 2;

					// nIndependent 1 wraps the label in a plain Canvas and other values in
					// yy:Label, and the closing tag below follows the same choice.
					str = nIndependent == 1 ? "<Canvas" : "<yy:Label";

					if (bLabelScale)
					{
						writer.WriteLine(str + " Visibility=\"{Binding XPath=LabelVisibility}\">");
					}
					else
					{
						writer.WriteLine(str + ">");
					}

					writer.WriteLine("<Canvas.RenderTransform>");
					writer.WriteLine("<TransformGroup>");
					if (bLabelScale)
					{
						str = "<ScaleTransform ScaleX=\"{Binding XPath=LabelScale}\" " + "ScaleY=\"{Binding XPath=LabelScale}\"/>"; // Added to enable scalling of stream label box 
					}
					else
					{
						str = "<ScaleTransform ScaleX=\"1.0\" " + "ScaleY=\"1.0\"/>"; // Added to enable scalling of stream label box 
					}
					writer.WriteLine(str);
					str = "<TranslateTransform X=\"" + tmpX.ToString() + "\" Y=\"" + tmpY.ToString() + "\"/>";
					writer.WriteLine(str);
					writer.WriteLine("</TransformGroup>");
					writer.WriteLine("</Canvas.RenderTransform>");

					// Hysys blocks get no visible label box, only the transparent one and the
					// text.
					if (!m_bHysysBlock)
					{
						str = "<Rectangle Width=\"" + rect.Width.ToString() + "\" Height=\"" + rect.Height.ToString();
						str += "\" Style=\"{DynamicResource LabelBox}\"";
						str += (" Canvas.Top=\"" + (-rect.Height / 2).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat)
							+ "\" Canvas.Left=\"" + (-rect.Width / 2).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\"/>");
						writer.WriteLine(str);
					}

					// generate a transparent label box
					int width = rect.Width + 6;
					// The transparent box is 6 wider and MAXPINNED taller than the label box and
					// is centred using integer halves, so a width of 41 puts it at -20.
					int height = rect.Height + MAXPINNED;
					str = "<Rectangle Width=\"" + width.ToString() + "\" Height=\"" + height.ToString();
					str += "\" Fill=\"Transparent\"";
					str += (" Canvas.Top=\"" + (-height / 2).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat)
						+ "\" Canvas.Left=\"" + (-width / 2).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\"/>");
					writer.WriteLine(str);

					str = "<TextBlock Width=\"" + rect.Width.ToString() + "\" Height=\"" + rect.Height.ToString()
						+ "\" Canvas.Top=\"" + (-rect.Height / 2).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat)
						+ "\" Canvas.Left=\"" + (-rect.Width / 2).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat)
						+ "\" TextAlignment=\"Center\">" + m_ID
						+ "</TextBlock>";
					writer.WriteLine(str);
					if (nIndependent != 1)
					{
						writer.WriteLine("</yy:Label>");
					}
					else
					{
						writer.WriteLine("</Canvas>");
					}
				}
			}

			// generate the arrow at the stream end
			if (m_nTerminal <= 1 && m_nStrClass != (int)StreamClass.INFORMATION && m_Route[m_nIndex].Count > 1 && !IsSameGroup(1, true)) // main stream not terminate, energy stream or control stream no arrows
			{
				// The arrow is written only for non-information streams with m_nTerminal of at
				// most 1, at least two route points, and no same-group link at the sink end.
				int nRot = 0;
				int nCount = m_Route[m_nIndex].Count;
				Vector vector0 = m_Route[m_nIndex][nCount - 1];
				Vector vector1 = m_Route[m_nIndex][nCount - 2];

				// The last segment sets the rotation: horizontal and heading left gives 180,
				// horizontal and heading right stays 0, up (y decreasing) gives -90 and down gives
				// 90.
				if (vector0.m_nY == vector1.m_nY)
				{
					if (vector0.m_nX < vector1.m_nX)
					{
						nRot = 180;
					}
				}
				else
				{
					if (vector0.m_nY < vector1.m_nY)
					{
						nRot = -90;
					}
					else
					{
						nRot = 90;
					}
				}

				string colorstr;
				// Class 1 is always Orange; other classes use the same phase colours as the
				// small-size stream line.
				if (m_nStrClass == 1)
				{
					colorstr = "Orange";
				}
				else if (m_phase == (int)ScanState.PhaseType.VAPOR)
				{
					colorstr = "Red";
				}
				else if (m_phase == (int)ScanState.PhaseType.LIQUID)
				{
					colorstr = "Blue";
				}
				else if (m_phase == (int)ScanState.PhaseType.MIXED)
				{
					colorstr = "Green";
				}
				else if (m_phase == 4)
				{
					colorstr = "Purple";
				}
				else
				{
					colorstr = "Black";
				}

				writer.WriteLine("<Canvas Visibility=\"{Binding XPath=DynamicVisibility}\">");
				writer.WriteLine("<Canvas.RenderTransform>");
				writer.WriteLine("<TransformGroup>");
				str = "<RotateTransform Angle=\"" + nRot.ToString() + "\"/>";
				writer.WriteLine(str);
				str = "<ScaleTransform ScaleX=\"{Binding XPath=LabelScale}\" " + "ScaleY=\"{Binding XPath=LabelScale}\"/>";
				writer.WriteLine(str);
				str = "<TranslateTransform X=\"" + vector0.m_nX.ToString() + "\" Y=\"" + vector0.m_nY.ToString() + "\"/>";
				writer.WriteLine(str);
				writer.WriteLine("</TransformGroup>");
				writer.WriteLine("</Canvas.RenderTransform>");
				// The polygon's tip sits at the origin pointing along +x, and the transforms turn
				// it and move it onto the final route point.
				writer.WriteLine("<Polygon Fill=\"" + colorstr + "\" Points=\"0,0 -10,-5 -5,0 -10,5\" />");
				writer.WriteLine("</Canvas>");
			}

			if (nIndependent != 1)
			{
				// Connection markup is written for end 0 (bit 1) and end 1 (bit 2) only when
				// neither m_nTerminal nor m_nIndex has that bit and the end is not in the same
				// group. With m_nTerminal 1, end 0 is skipped.
				for (int indPort = 0; indPort < 2; indPort++)
				{
					if ((m_nTerminal & (indPort + 1)) == 0 && (m_nIndex & (indPort + 1)) == 0 && !IsSameGroup(indPort))
					{
						GenConnectionXaml(env, writer, indPort);
					}
				}
			}

			// Global data markup is written only for nIndependent 2, and never for Edge or
			// ABEStream.
			if (nIndependent == 2 && !(this is Edge || this is ABEStream))
			{
				GenGlobalDataXaml(m_parent, writer, false, false);
			}

			if (nIndependent > 0)
			{
				writer.WriteLine("</Canvas>");
			}
		}
    }
}
