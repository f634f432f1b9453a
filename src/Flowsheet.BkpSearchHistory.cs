/*
 * Turns temperature or pressure results into line colours, widths and 0–270 levels, reads the
 * space-separated backup text that describes flowsheet objects, looks up objects and flowsheets by
 * name, and keeps undo/redo history. ScanBkp positions a reader at one flowsheet's section.
 * LoadBkp then reads its records with the static token helpers, creating or reusing objects,
 * descending into nested subflowsheet sections and finally converting displays to annotations.
 * Name lookups follow dotted names and the subflowsheet tree. AddToHistory puts entries into
 * m_history or an open HistoryGroup and clears the redo list, while Undo and Redo move entries
 * between the two lists, firing an event on each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Xml;
using AspenTech.Adb.Interfaces;

namespace pfslib
{
	public partial class Flowsheet : BaseObj
	{
		/// <summary>
		///  判定するタイプにより、色を計算します。
		/// </summary>
		/// <param name="type"></param>
		/// <param name="value"></param>
		/// <param name="colorout"> #FFRRGGBB を返します</param>
		/// <param name="thickness"> 線の太さを返します</param>
		internal void PropertyAtributes(int type, double value, out string colorout, out string thickness)
		{
			// Number of colour steps over the min–max range; it is also the largest dv, so the
			// thickness computed below runs from 1.0 (at the minimum or with no data) to 1.0 + 200
			// × 0.015 = 4.0 at the maximum.
			const int divcnt = 200;
			// Stays black with dv 0 for any type other than 1 or 2, giving "#FF000000" and
			// thickness "1".
			string Color = "000000";
			int dv = 0;
			// Overwritten unconditionally at the end of the method, so this default never reaches
			// the caller.
			thickness = "2";

			if(type == 1)
			{
				// A value of exactly 0 means no data and gets solid red; dv stays 0, so the line
				// is drawn thinnest.
				if (value == 0)
				{
					Color = "FF0000";
				}
				else if (m_maxTemperature - m_minTemperature < 0.00001)
				{
					Color = "FF0000";
				}
				else
				{
					// Example: min 300, max 500, value 400 gives dv = 100; 200 − 100 = 100 = "64",
					// so the colour is FF6464, halfway between FFC8C8 at the minimum and pure
					// FF0000 at the maximum.
					dv = (int)((value - m_minTemperature) * divcnt / (m_maxTemperature - m_minTemperature));
					string hexstr = (divcnt - dv).ToString("X2");
					Color = "FF" + hexstr + hexstr;
				}
			}
			else if(type == 2)
			{
				if (value == 0)
				{
					Color = "0000FF"; // no data - blue value
				}
				else if (m_maxPressure - m_minPressure < 0.00001)
				{
					Color = "0000FF";
				}
				else
				{
					// Same scaling as temperature, but green and red fade together, running from
					// C8C8FF at the minimum pressure to pure 0000FF at the maximum.
					dv = (int)((value - m_minPressure) * divcnt / (m_maxPressure - m_minPressure));
					string hex = (divcnt - dv).ToString("X2");
					Color = hex + hex + "FF";
				}
			}
			// Invariant culture keeps '.' as the decimal mark whatever the machine locale; for
			// example, dv 100 gives "2.5".
			thickness = (1.0 + (double)dv * 0.015).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
			// The leading FF is the alpha byte, making the result an opaque #AARRGGBB string.
			colorout = "#FF" + Color;
		}

		/// <summary>
		/// 判定するタイプにより、0～270の値を返します。-1はカラーなしです。
		/// </summary>
		/// <param name="type"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public int PropertyLevel(int type, double value)
		{
			// Unlike PropertyAtributes, the no-data test comes before the type test, so a value of
			// 0 returns -1 for every type; a type other than 1 or 2 returns 0.
			int color = 0;
			if (value == 0)
			{
				color = -1; // no data color
			}
			else if (type == 1)
			{
				if (m_maxTemperature - m_minTemperature < 0.00001)
				{
					// A flat range maps every value to the top level.
					color = 270;
				}
				else
				{
					// Example: min 100, max 400, value 250 gives 150 × 270 / 300 = 135; the int
					// cast truncates toward zero.
					color = (int)((value - this.m_minTemperature) * 270 / (m_maxTemperature - m_minTemperature));
				}
			}
			else if (type == 2)
			{
				if (m_maxPressure - m_minPressure < 0.00001)
				{
					color = 270;
				}
				else
				{
					color = (int)((value - m_minPressure) * 270 / (m_maxPressure - m_minPressure));
				}
			}
			return color;
		}

		/// <summary>
		/// Returns the index just past word when line starts with it, ready to pass as pos to
		/// GetInt, GetFloat or GetString; 0 means no match.
		/// </summary>
		internal static int MatchLine(string line, string word)
		{
			if (!line.StartsWith(word))
				return 0;
			return word.Length;
		}
		/// <summary>
		/// Searches from start and returns the index just past the first occurrence of word, or 0
		/// when it is absent.
		/// </summary>
		internal static int FindLine(string line, int start, string word)
		{
			int outpos;
			if((outpos = line.Substring(start).IndexOf(word)) < 0)
				return 0;
			return start + outpos + word.Length;
		}
		/// <summary>
		/// Returns the next token, reading further lines from sr whenever the current one is used
		/// up; line and pos are updated so the caller can continue where the token ended, and ""
		/// signals end of stream.
		/// </summary>
		internal static string NextWord(StreamReader sr, ref string line, ref int pos)
		{
			while(true)
			{
				string outstr = GetString(line, ref pos);
				// GetString also yields "" for an empty quoted token, which is treated the same as
				// an exhausted line.
				if(outstr != "")
				{
					return outstr;
				}
				if((line = sr.ReadLine()) == null)
				{
					return "";
				}
				pos = 0;
			}
		}
		/// <summary>
		/// Skips leading spaces and parses up to the next space, leaving pos after the token;
		/// returns 0 when only spaces remain.
		/// </summary>
		internal static int GetInt(string line, ref int pos)
		{
			while(pos < line.Length && line[pos] == ' ')
				pos++;
			int start = pos;
			while(pos < line.Length && line[pos] != ' ')
				pos++;
			if(pos <= start)
				return 0;
			return int.Parse(line.Substring(start, pos - start));
		}
		/// <summary>
		/// Same token rule as GetInt, parsed with invariant culture so '.' is the decimal
		/// separator.
		/// </summary>
		internal static float GetFloat(string line, ref int pos)
		{
			while(pos < line.Length && line[pos] == ' ')
				pos++;
			int start = pos;
			while(pos < line.Length && line[pos] != ' ')
				pos++;
			return float.Parse(line.Substring(start, pos - start), System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
		}
		/// <summary>
		/// Returns the next space-delimited token, or the text between double quotes without the
		/// quotes, which lets names contain spaces.
		/// </summary>
		internal static string GetString(string line, ref int pos)
		{
			int start = pos;
			while(pos < line.Length && line[pos] == ' ')
				pos++;
			// prevent to cause infinite loop
			if (pos == line.Length)
				return "";
			start = pos;
			if (line[pos] == '\"')
			{
				// Example: in `ID: "A B" x` with pos 3, the quote is at 4, so start becomes 5; the
				// closing quote is found at 8, pos moves past it to 9, and Substring(5, 3) returns
				// "A B".
				pos = ++start;
				while (pos < line.Length && line[pos] != '\"')
					pos++;
				pos++;
				return line.Substring(start, pos - start - 1);
			}


			while (pos < line.Length && line[pos] != ' ')
			{
				pos++;
			}
			return line.Substring(start, pos - start);
		}

		public void LoadHysysXml(XmlDocument doc, string filename, bool bFromAdb)
		{
			// With bFromAdb, doc and filename are ignored and LoadHysysPfdFromAdb is called with a
			// null node; otherwise the given doc is used, or filename is loaded into the reused
			// m_xmlDoc after RemoveAll clears its previous content.
			if (bFromAdb)
			{
				LoadHysysPfdFromAdb(null, bFromAdb);
			}
			else
			{
				// xml document read or set
				if (doc != null)
					this.m_xmlDoc = doc;
				else
				{
					if (m_xmlDoc == null)
					{
						this.m_xmlDoc = new XmlDocument();
					}
					else
					{
						this.m_xmlDoc.RemoveAll();
					}
					this.m_xmlDoc.Load(filename);
				}

				// evaluate and interpret hysys flowsheet subdoc.
				if (m_adbtop != null)
				{
					// The content is taken from the first child of the root element; when m_adbtop
					// is set it goes through LoadHysysPfdFromAdb instead of LoadHysysPfd2.
					LoadHysysPfdFromAdb(m_xmlDoc.DocumentElement.FirstChild, bFromAdb);
				}
				else
				{
					LoadHysysPfd2(m_xmlDoc.DocumentElement.FirstChild);
				}
			}
			// seek the objects' minimum and maximum positions and set up the minimum scale factor.
			m_Env.ZoomFull();
		}

		/// <summary>
		/// Propagate simulation result from parent to child including subflowsheets
		/// </summary>
		/// <param name="parent"></param>
		public void PropagateResult(Flowsheet parent)
		{
			// component initialization
			this.m_Ncomp = parent.m_Ncomp;
			// Components are appended, not replaced, so the list keeps whatever it already held.
			foreach (string comp in parent.m_components)
			{
				this.m_components.Add(comp);
			}

			// calc table and propergate 
			CalcResult(0);

			// Each subflowsheet receives the same parent argument rather than this, so every level
			// copies components from the flowsheet the call started with.
			foreach (Flowsheet fs in m_subflowsheets)
			{
				fs.PropagateResult(parent);
			}
		}
		/// <summary>
		/// find start of pfs backup object 
		/// </summary>
		/// <param name="sr"></param>
		/// <param name="mode">0 = Aspen Plus Bkp, 1 = PRO/II Prw</param>
		/// <param name="flowsheet"></param>
		/// <returns></returns>
		public bool ScanBkp(StreamReader sr, int mode, string flowsheet)
		{
			string	line;
			while((line = sr.ReadLine()) != null)
			{
				// In mode 0, the main flowsheet starts at a PFSVData line, and any other flowsheet
				// at a #HIERPFSVDATA line whose following line begins with its name; on success
				// the reader is left just after that name.
				if(mode == 0)
				{
					if(flowsheet == "Main" && line.StartsWith("PFSVData"))
						return true;
					if(line.StartsWith("#HIERPFSVDATA"))
					{
						line = sr.ReadLine();
						int linepos = 0;
						// NextWord reads on past the name line if that line holds no token.
						if(NextWord(sr, ref line, ref linepos) == flowsheet)
							return true;
					}
				}
				// Mode 1 only needs the summary marker, whatever flowsheet is named.
				if(mode == 1 && line.StartsWith("$_SUMMARY_FILE"))
				{
					return true;
				}
			}
			// The stream ended without a matching marker.
			return false;
		}

		/// <summary>
		/// read the backup data prepared by PFS-flowsheet of Aspen Plus
		/// </summary>
		/// <param name="sr"></param>
		/// <param name="xmldoc"></param>
		public void LoadBkp(PfsStreamReader sr, XmlDocument xmldoc = null)
		{
			const string message = "# of PFS Objects = ";
			bool	bDisplay = false;
			string	line;
			int		outpos;
			// The header gives the record count; without it no objects are read, but the trailing
			// section scan below still runs.
			if((line = sr.ReadLine()) != null && (outpos = MatchLine(line, message)) > 0)
			{
				int noobj = GetInt(line, ref outpos);
				for(int n = 0; n < noobj; n++)
				{
					line = sr.ReadLine();
					if((outpos = MatchLine(line, "SIZE")) > 0)
					{
						GetFloat(line, ref outpos);
						GetFloat(line, ref outpos);
						GetFloat(line, ref outpos);
						GetFloat(line, ref outpos);
						// SIZE lines are not objects: incrementing noobj keeps them from using up
						// the count, whereas any other unrecognised line does use up one.
						noobj++;
						continue;
					}
					if((outpos = MatchLine(line, "BLOCK")) > 0)
					{
						line = sr.ReadLine();
						if((outpos = MatchLine(line, "ID:")) > 0)
						{
							string name = GetString(line, ref outpos);
							Block block;
							// An existing block with that ID is reused, so its data is refreshed
							// rather than duplicated.
							if((block = SearchBlock(name, Pfsobj.BLOCK)) == null)
							{
								block = new Block(false, this, false);
								block.SetID(name);
								m_objects.Add(block);
							}
							block.LoadBkp(sr, this);
							block.SetIcon(m_iconlib);
						}
						continue;
					}
					if((outpos = MatchLine(line, "STREAM")) > 0)
					{
						line = sr.ReadLine();
						if((outpos = MatchLine(line, "ID:")) > 0)
						{
							string name = GetString(line, ref outpos);
							Stream st = null;
							if((st = (Stream)SearchBlock(name, Pfsobj.STREAM)) == null)
							{
								bool bsp = false;
								// A dotted name such as X1.2, whose prefix of at least two
								// characters names a special block in xmldoc, is still created and
								// loaded from the reader but is not added to m_objects.
								if(name.IndexOf('.') > 1)
								{
									string prename = name.Substring(0, name.IndexOf('.'));
									if (xmldoc != null && SpecialBlock(xmldoc, prename))
									{
										bsp = true;
									}
								}
								st = new Stream(m_bHysysFlowsheet, this);
								st.SetID(name);
								if(!bsp)
								{
									m_objects.Add(st);
								}
							}
							if(st != null)
							{
								st.LoadBkp(sr, this);
								// Streams with a nonzero m_nTerminal are also registered as
								// terminals.
								if(st.m_nTerminal != 0)
									AddTerminal(st, null, false);
							}

						}
						continue;
					}
					if((outpos = MatchLine(line, "LEGEND")) > 0)
					{
						LegendBox legend = new LegendBox();
						m_objects.Add(legend);
						legend.LoadBkp(sr, this);
						continue;
					}
					if((outpos = MatchLine(line, "DISPLAY")) > 0)
					{
						// bDisplay triggers the annotation conversion after all records are read.
						bDisplay = true;
						Display display = new Display();
						display.LoadBkp(sr, this);
						m_objects.Add(display);
						continue;
					}
					if ((outpos = MatchLine(line, "GROUP")) > 0)
					{
						bDisplay = true;	// group is drawn by annotation
						Group group = new Group();
						group.LoadBkp(sr, this);
						m_objects.Add(group);
						continue;
					}
				}
			}
			// After this flowsheet's objects, the following sections are scanned for nested
			// subflowsheet data.
			while((line = sr.ReadLine()) != null)
			{
				if(line.StartsWith("$_SUMMARY_FILE"))
				{
					// The marker is handed back so the caller's next read sees it again.
					sr.SaveLine(line);
					break;
				}
				if(line.StartsWith("#HIERPFSVDATA"))
				{
					string saveline = line;
					line = sr.ReadLine();
					int pos = 0;
					string spname = GetString(line, ref pos);
					Flowsheet subflowsheet = SearchFlowsheet(spname);
					if(subflowsheet != null)
					{
						// The subflowsheet reads from its own header line onward; xmldoc is not
						// passed, so special-block filtering applies only at the top level.
						subflowsheet.LoadBkp(sr, null);
					}
					else
					{
						// A section for a flowsheet not found under this one is given back to the
						// reader, both lines, and loading stops so the calling level can search
						// for it.
						sr.SaveLine(line);
						sr.SaveLine(saveline);
						break;
					}
				}
			}
			// fix the number of sections
			CheckSections();

			// adjust the object to the position occupied by PFS drawings
			CalcSize();

			// BKP file case, need to convert display to annotation pfsobject
			if (bDisplay)
			{
				// A scratch document in the pfs namespace gives ConvertToAnnotation somewhere to
				// create nodes.
				XmlDocument doc = new XmlDocument();
				string namespaceURI = @"http://localhost/pfs";
				doc.LoadXml("<Flowsheet xmlns=" + "\"" + namespaceURI+ "\" ></Flowsheet>");

				// replace displayobj type to annotation type.
				for(int n=0; n < m_objects.Count; n++)
				{
					Pfsobj obj = m_objects[n];
					// Group derives from Display, so groups are converted here too; a null result
					// leaves the object as it is, and a replacement keeps its index in m_objects.
					if(obj is Display)
					{
						Annotation annotation = ((Display)obj).ConvertToAnnotation(doc, namespaceURI, this);
						if (annotation != null)
						{
							m_objects[n] = annotation;
						}
					}
				}
			}
		}

		/// <summary>
		/// search unit block using block name
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public Block SearchBlock(string name, int oclass)
		{
			if (name == null)
				return null;

			// stream name is dot included like mixer1.1
			if(m_PID != null)
			{
				// When m_PID is set, the search is handed to it and the local lists are not
				// consulted.
				return m_PID.SearchBlock(name, oclass);
			}
			int dotPos;
			// For a dotted name the prefix is tried as a subflowsheet name and the rest searched
			// there, recursively for further dots; if no such flowsheet exists, the full dotted
			// name is looked up locally, which matches stream IDs like mixer1.1.
			if ((dotPos = name.IndexOf('.')) >= 0)
			{
				string super = name.Substring(0, dotPos);
				Flowsheet superFlow = SearchFlowsheet(super);
				if(superFlow != null)
				{
					return superFlow.SearchBlock(name.Substring(dotPos + 1), oclass);
				}
			}

			foreach (Pfsobj obj in this.m_objects)
			{
				// Every object of class oclass is cast to Block, so this suits only classes whose
				// objects derive from Block.
				if (obj.m_class == oclass && ((Block)obj).GetID() == name)
					return (Block)obj;
			}
			return null;
		}

		/// <summary>
		/// public version of Search object. it can search any class of the objects.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="oclass"></param>
		/// <returns></returns>
		public Pfsobj SearchObject(string name, int oclass)
		{
			// The first object with a matching class and ID wins.
			foreach (Pfsobj obj in this.m_objects)
			{
				if (obj.m_class == oclass)
				{
					if (obj.GetID() == name)
						return obj;
				}
			}
			return null;
		}
		/// <summary>
		/// search ABE block or stream object by id.
		/// </summary>
		/// <param name="oid"></param>
		/// <returns></returns>
		public Pfsobj SearchObject(int oid, int oclass)
		{
			// Only ABEBlock and ABEStream carry an OID; other objects of the class never match.
			foreach(Pfsobj obj in this.m_objects)
			{
				if( obj.m_class == oclass)
				{
					if(obj is ABEBlock)
					{
						if (((ABEBlock)obj).OID != oid)
							continue;
						return obj;
					}
					if (obj is ABEStream)
					{
						if (((ABEStream)obj).OID != oid)
							continue;
						return obj;
					}
				}
			}
			return null;
		}
		internal Block SearchDeleted(string name, int oclass)
		{
			foreach (Pfsobj obj in this.m_deleted)
			{
				if (obj.m_class == oclass)
				{
					// Piping segments are matched by Name, other deleted blocks by GetID.
					if(obj is PipingSegment)
					{
						if (((PipingSegment)obj).Name != name)
							continue;
						return (Block)obj;
					}
					if (((Block)obj).GetID() == name)
						return (Block)obj;
				}
			}
			return null;
		}

		// Flowsheet search by name
		public Flowsheet SearchFlowsheet(string name)
		{
			// The reserved name "(PARENT)" returns m_parent instead of searching.
			if (name == "(PARENT)")
			{
				return m_parent;
			}

			// Depth-first pre-order search of descendants only: this flowsheet's own name is never
			// compared, and the first match wins when names repeat at different depths.
			foreach (Flowsheet fs in m_subflowsheets)
			{
				if (fs.m_name == name)
				{
					return fs;
				}
				if (fs.m_subflowsheets.Count > 0)
				{
					Flowsheet rec = fs.SearchFlowsheet(name);
					if(rec != null)
						return rec;
				}
			}
			return null;
		}

		// Flowsheet search by full name
		public Flowsheet SearchFlowsheetFullName(string fullname)
		{
			// Unlike SearchFlowsheet, this flowsheet itself is compared first.
			if (m_fullname == fullname)
			{
				return this;
			}
			foreach (Flowsheet fs in m_subflowsheets)
			{
				Flowsheet rec = fs.SearchFlowsheetFullName(fullname);
				if (rec != null)
					return rec;
			}
			return null;
		}

		// fix the number of sections
		private void CheckSections()
		{
			// Collects each distinct non-empty section name of the blocks, adding to names already
			// in m_sections, then records the total.
			foreach (Pfsobj obj in this.m_objects)
			{
				if (obj.m_class == Pfsobj.BLOCK)
				{
					Block block = (Block)obj;
					string secname = block.m_SectionName;
					if (secname != null && secname != "")
					{
						bool bfind = false;
						foreach (string name in m_sections)
						{
							if (name == secname)
							{
								bfind = true;
								break;
							}
						}
						if (!bfind)
						{
							m_sections.Add(secname);
						}
					}
				}
			}
			this.m_Nsections = m_sections.Count;
		}
		// Flowsheet reroute stream line
		public void RerouteStreams(bool bAll)
		{
			// Two passes are needed, because every fixed obstacle must be on the mesh before any
			// stream is routed around it.
			m_Env.MeshInitialize(m_Mesh);
			foreach (Pfsobj obj in this.m_objects)
			{
				if (obj.m_class == Pfsobj.STREAM)
				{
					Stream st = obj as Stream;
					// Streams that keep their route are mapped as obstacles; with bAll none are,
					// since all of them get rerouted.
					if (!bAll && ! st.NeedReroute)
					{
						st.MapToMesh(m_Env, m_Mesh);
					}
				}
				else
				{
					obj.MapToMesh(m_Env, m_Mesh);
				}
			}
			foreach (Pfsobj obj in this.m_objects)
			{
				if (obj.m_class == Pfsobj.STREAM)
				{
					Stream st = obj as Stream;
					if (bAll || st.NeedReroute)
					{
						st.Reroute(this, -1, false, false);
					}
				}
			}
		}

		// restore deleted object
		public void RestoreObject(Pfsobj obj)
		{
			// With m_PID set the restore is handed over and nothing is added here.
			if(m_PID != null)
			{
				m_PID.RestoreObject(obj);
				return; 
			}

			m_objects.Add(obj);
			// The object's kbase node is reattached only when both sides have one.
			if(m_kbaseroot != null && obj.KBaseRoot != null)
			{
				m_kbaseroot.AppendChild(obj.KBaseRoot );
			}
			if(obj is Block)
			{
				Block block = (Block)obj;
				// A group member is added back to its group; GroupType "Pipeline" selects the
				// pipeline class, and any other value selects the loop class.
				if(block.GroupID != null)
				{
					((GroupObj)SearchObject(block.GroupID, (block.GroupType == "Pipeline")?OBJCLASS_PIPELINE:OBJCLASS_LOOP)).AddMember(block);
				}
			}
			// Refreshes position and size data after the object is back in the list.
			RecalcObject(obj);
		}

		/// <summary>
		/// PFSobject update position information and icon size information
		/// </summary>
		/// <param name="obj"></param>
		private void RecalcObject(Pfsobj obj)
		{
			// Only visible blocks update their region; classes other than block and stream are
			// left untouched.
			if(obj.m_class == Pfsobj.BLOCK)
			{
				Block block = (Block)obj;
				if(block.IsVisible(m_Env))
				{
					block.UpdateRegion(this);
				}
			}
			else if (obj.m_class == Pfsobj.STREAM)
			{
				Stream stream = obj as Stream;
				stream.Shift(this, 0, 0, float.NaN, float.NaN);
			}
		}

		private void RecalcObjects()
		{
			foreach (Pfsobj obj in this.m_objects)
			{
				RecalcObject(obj);
			}
			// Objects held by m_PID are recalculated after the local ones.
			if(m_PID != null)
			{
				m_PID.RecalcObjects(this);
			}
		}

		// Regenerated objects
		public void Regenerate(bool all)
		{
			// With all, every block with a model name is marked unplaced so Topology places it
			// afresh; non-stream blocks first get a Move history entry.
			if(all)
			{
				foreach(Pfsobj obj in m_objects)
				{
					if( obj is Block)
					{
						Block block = (Block)obj;
						if(!string.IsNullOrEmpty(block.m_ModelName))
						{
							if (!(block is Stream))
								this.AddToHistory(HistoryCode.Move, HistorySubcode.Move, (BaseObj)obj, null, false);
							block.m_bUnplaced = true;
						}
					}
				}
			}

			// update the record of a layout file
			Topology topology = new Topology();
			topology.ReadTopology(this);
			// regenerate unplaced mstreams and mblocks
			topology.Translate(this);
			// The streams are rerouted on a mesh over the extents, so they take the new layout's.
			CalcSize();

			foreach (Pfsobj obj in m_objects)
			{
				if (obj is Block)
				{
					Block block = (Block)obj;
					// Unplaced streams with an IN or OUT terminal are moved with MoveTerminal; any
					// other block, or a placed stream, whose m_nTerminal is 0 calls its own
					// RerouteStreams.
					if (block is Stream && block.m_bUnplaced)
					{
						Stream stream = (Stream)block;
						if (stream.m_nTerminal == (int)StreamTerminal.IN || stream.m_nTerminal == (int)StreamTerminal.OUT)
						{
							stream.MoveTerminal(this);
						}
					}
					else if (block.m_nTerminal == 0)
					{
						block.RerouteStreams(null);
					}
					// Cleared on every block, whichever branch ran.
					block.m_bUnplaced = false;
				}
			}
			// appropriate the paths of the mstreams
			this.RerouteStreams(false);
			ZoomView(3);
		}

		public void AddToHistory(HistoryCode type, HistorySubcode subcode, BaseObj obj = null, string description = null, bool append = false)
		{
			// Closing a group: inner nested ends only decrement the depth, while the outermost end
			// finalises m_historyGroup.
			if (type == HistoryCode.Group && subcode == HistorySubcode.GroupEnd)
			{
				if (m_historyGroupDepth > 0)
				{
					--m_historyGroupDepth;
					return;
				}
				// The group's own entry went into m_history when it began, so an empty group is
				// removed as the last entry.
				if (m_historyGroup.Empty)
				{
					// remove empty history
					History empty = m_history[m_history.Count - 1];
					m_history.Remove(empty);
					FireEvent("UndoRemove", empty.Description);
				}
				else
				{
					// change description if it has been set
					if(description != null)
						m_historyGroup.SetDescription(description);
					// AddHistory for a group fires here at its end, since its GroupBegin entry did
					// not fire one.
					FireEvent("AddHistory", m_historyGroup.Description);
				}
				// Fileter All the exec history except the last execution
				if (m_groupDelete)
				{
					// For a group delete, FilterExec is applied to the exec records gathered while
					// the group was open.
					m_historyGroup.FilterExec();
					m_groupDelete = false;
				}

				m_historyGroup = null;
				return;
			}

			// history clear
			ClearHistory(m_redoList);

			// get new history instance or append to historyGroup
			History new_history;
			// With append, the change is merged into the latest entry, in the open group if there
			// is one, instead of creating a new entry.
			if (append)
			{
				if (m_historyGroup != null)
				{
					new_history = m_historyGroup.GetLast;
				}
				else
				{
					new_history = m_history[m_history.Count - 1];
				}
			}
			else
			{
				new_history = new History();
			}

			// relate subcommand with main command
			if (!new_history.Commit(type, subcode, obj, description, this, append))
			{
				// no history committed
				ClearHistory(m_history);
				// A failed commit clears the undo list as well as the redo list.
				return;
			}

			if (!append)
			{
				// add history to flowsheet or groupcommand
				if (m_historyGroup != null)
				{
					// While a group is open, entries go into it and no event fires.
					m_historyGroup.Add(new_history);
				}
				else
				{
					// UndoSet fires when the list turns non-empty; group begins skip AddHistory
					// until their end.
					if(m_history.Count == 0)
						FireEvent("History", "UndoSet");
					if(subcode != HistorySubcode.GroupBegin && subcode != HistorySubcode.GroupBegin2 )
					FireEvent("AddHistory", new_history.Description);
					m_history.Add(new_history);
					// kbase desireds to save storage
					if (KBaseFlowsheet && m_history.Count > 20)
					{
						// For a KBase flowsheet the list is capped at 20 entries, dropping the
						// oldest.
						m_history.RemoveAt(0);
						FireEvent("RemoveHistory", "");
					}
				}
			}

			// group enter
			if (type == HistoryCode.Group)
			{
				if (m_historyGroup != null)
				{
					// A group begun inside an open group only raises the depth, so its end is
					// matched by a decrement.
					++m_historyGroupDepth;
				}
				else
				{
					// The outermost group becomes the target for later entries; "Group Delete"
					// also starts an exec record kept in m_execHistory.
					m_historyGroup = (HistoryGroup)new_history.Item;
					if(description == "Group Delete")
					{
						m_execHistory = m_historyGroup.AddExec();
						m_groupDelete = true;
					}
				}
			}
		}

		/// <summary>
		/// add history object
		/// function to push back exec history into main history list as they have same base class
		/// </summary>
		/// <param name="history"></param>
		private void AddToHistory(History history)
		{
			// Pushes a History built elsewhere, such as an exec record, without clearing the redo
			// list.
			if (m_history.Count == 0)
				FireEvent("History", "UndoSet");
			int count = m_history.Count - 1;
			// A "Number Piping Line" record is merged into the last entry when that entry is a
			// group, and no AddHistory event fires for it.
			if (history.Description == "Number Piping Line" && count >= 0 && m_history[count].Item is HistoryGroup)
			{
				((HistoryGroup)m_history[count].Item).Add(history);
			}
			else
			{
				FireEvent("AddHistory", history.Description);
				m_history.Add(history);
			}
		}

		public void RemoveFromHistory(Pfsobj obj)
		{
		}

		/// <summary>
		/// call exec_command() from PRO_II extention which posts any menu command to pipefiltersheet and callback to executecommand
		/// add exec history to the history list
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="command"></param>
		public void ExecExternalCommand(Pfsobj obj, string command)
		{
			// The command's History is committed but not added to m_history here; m_execHistory
			// points at its HistoryExecute item.
			m_externalExecution = true;
			m_commandHistory = new History();
			m_commandHistory.Commit(HistoryCode.Execute, HistorySubcode.Menu, obj, command, this, false);
			m_execHistory = (HistoryExecute)m_commandHistory.Item;
		}
		/// <summary>
		/// clear specified list
		/// </summary>
		/// <param name="list"></param>
		public void ClearHistory(List<History> list)
		{
			if (list.Count > 0)
			{
				// Compares by reference: the undo list fires UndoClear and any other list fires
				// RedoClear, and only when there was something to remove.
				if (list == m_history)
				{
					FireEvent("History", "UndoClear");
				}
				else
				{
					FireEvent("History", "RedoClear");
				}
			}
			list.Clear();
		}
		/// <summary>
		/// get history size
		/// </summary>
		/// <param name="historysize"></param>
		/// <param name="redosize"></param>
		public void HistorySize(out int historysize, out int redosize)
		{
			historysize = m_history.Count;
			redosize = m_redoList.Count;
		}

		/// <summary>
		/// flowsheet undo executed main routine
		/// </summary>
		/// <param name="modified"></param>
		public void Undo(ref List<string> modified)
		{
			int count = m_history.Count;
			if (count == 0)
				return;
			// The newest entry reverses itself, then moves to the redo list; unlike AddToHistory,
			// this does not clear redo.
			History hist = m_history[count - 1];
			hist.Undo(this, ref modified);
			m_history.Remove(hist);
			FireEvent("Undo", hist.Description);
			m_redoList.Add(hist);
		}

		public void Redo(ref List<string> modified)
		{
			int count = m_redoList.Count;
			if (count == 0)
				return;
			// Mirrors Undo: the newest redo entry is reapplied and returned to m_history, leaving
			// the rest of the redo list intact.
			History hist = m_redoList[count - 1];
			hist.Redo(this, ref modified);
			m_redoList.Remove(hist);
			FireEvent("Redo", hist.Description);
			m_history.Add(hist);
		}
	}

	/// <summary>
	/// Carries an event name and value pair, both read-only after construction.
	/// </summary>
	public class FlowsheetEventArgs : EventArgs
	{
		string m_EventName;
		string m_EventValue;

		public FlowsheetEventArgs(string EventName, string EventValue)
		{
			this.m_EventName = EventName;
			this.m_EventValue = EventValue;
		}

		public string Event
		{
			get { return this.m_EventName; }
		}

		public string Value
		{
			get { return this.m_EventValue; }
		}

	}

}
