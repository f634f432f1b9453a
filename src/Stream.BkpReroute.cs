/*
 * Reads a stream's saved layout from a line-based backup text and rebuilds its routes on the
 * flowsheet's shared routing mesh. Each optional header is consumed only when its keyword matches;
 * the parser then reads ports, flags, flowsheet names, type and terminal, and per-location
 * coordinates and subpath vectors. When the file asks for it, corner points are inserted so the
 * route has only horizontal and vertical segments. Reroute splits a route at pinned vectors into
 * bands and searches the mesh from both ends for clear exit points. It then has RouteMiddle fill
 * each band, rewrites m_Route and refreshes labels, region and mesh. The smaller helpers build
 * default routes, move terminals, record history, test orthogonality, find port sides and convert
 * the route to device coordinates.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;

namespace pfslib
{
	//PFS stream
	public partial class Stream : Block
	{
		#region methods
		//***************************************************************************
		// Read a stream from file (backup file)
		public override void LoadBkp(PfsStreamReader sr, Flowsheet flowsheet)
		{
			// Number of location records read further down: three when the file opens with a
			// Version line, one for the older formats that open with "At" or "Label At".
			int nLocs = 3;
			// Stays 0 when there is no Version line; the value -1 makes the location loop skip its
			// At and Label At reads entirely.
			int nBackupVersion = 0;
			string line = sr.ReadLine();
			int index;

			// MatchLine returns a positive index on a match, and that index is the parse cursor
			// for GetInt/GetString. A non-matching line is passed unchanged to the next check, so
			// optional lines may be missing.
			if ((index = Flowsheet.MatchLine(line, "Version:")) > 0)
			{
				// get the version number
				nBackupVersion = Flowsheet.GetInt(line, ref index);
				line = sr.ReadLine();//At
			}
			else if ((index = Flowsheet.MatchLine(line, "Label At")) > 0)
			{
				// no At line
				nBackupVersion = -1;
				nLocs = 1;
				line = sr.ReadLine();// the rest of Label At
				line = sr.ReadLine();// next LabelAt
			}
			else if ((index = Flowsheet.MatchLine(line, "At")) > 0)
			{
				// Old format that opens with "At": one location, and the version stays 0.
				nLocs = 1;
				line = sr.ReadLine();// Label At
			}
			// The PSV and Class lines are consumed without storing any value.
			if ((index = Flowsheet.MatchLine(line, "PSVStream:")) > 0)
			{
				line = sr.ReadLine();// PSVBlockName
			}
			if ((index = Flowsheet.MatchLine(line, "PSVBlockName:")) > 0)
			{
				line = sr.ReadLine();// PSVStreamName
			}
			if ((index = Flowsheet.MatchLine(line, "PSVStreamName:")) > 0)
			{
				line = sr.ReadLine();// Class
			}
			if ((index = Flowsheet.MatchLine(line, "Class ")) > 0)
			{
				line = sr.ReadLine();
			}
			if ((index = Flowsheet.MatchLine(line, "DisplayName:")) > 0)
			{
				// DisplayName
				m_DisplayName = Flowsheet.GetString(line, ref index);
				line = sr.ReadLine();// FLAG
			}
			if ((index = Flowsheet.MatchLine(line, "Flag")) > 0)
			{
				// After this the parser expects the line that follows Flag to be the first Port
				// line, or whatever comes after the ports.
				m_flag = Flowsheet.GetInt(line, ref index);
				line = sr.ReadLine();
			}


			// OUTLET
			while ((index = Flowsheet.MatchLine(line, "Port")) > 0)
			{
				// Port left to right, top to bottom
				int side = Flowsheet.GetInt(line, ref index);
				// Each Port line holds a side, a block name and a port name; the side indexes
				// m_pPort directly.
				string s = Flowsheet.GetString(line, ref index);
				string p = Flowsheet.GetString(line, ref index);

				if (m_pPort[side] == null)
				{
					m_pPort[side] = new StrConn(this, side);
				}

				StrConn strconn = m_pPort[side];
				// The port name and block name are stored only when the named block already exists
				// on the flowsheet; the StrConn is created either way.
				Block blk = flowsheet.SearchBlock(s, Pfsobj.BLOCK);
				if (blk != null)
				{
					if (side == 0) m_sourceport = p; else m_sinkport = p;
					strconn.m_BlockName = s;	// remember the name so that if the port is not defined
					// at this stage we will reconnect later.
				}
				line = sr.ReadLine();//Port
			}
			if ((index = Flowsheet.MatchLine(line, "Unplaced")) > 0)
			{
				m_bUnplaced = true;
				line = sr.ReadLine();
			}
			// Every line beginning with "Need" is consumed, but only "NeedReroute" sets the flag
			// that triggers the corner insertion after all locations are read.
			bool bNeedReroute = false;
			while ((index = Flowsheet.MatchLine(line, "Need")) > 0)
			{
				if (line.StartsWith("NeedReroute"))
				{
					bNeedReroute = true;
				}
				line = sr.ReadLine();
			}
			if ((index = Flowsheet.MatchLine(line, "FLOWSHEET")) > 0)
			{
				// Assuming the line starts with the nine-letter keyword, this is the character
				// right after it. '2' and '3' carry a flowsheet number, and '3' also carries two
				// names.
				char type = line[9];
				if (type == '2' || type == '3')
				{
					index++; // skip 1
					m_nFlowSheet = Flowsheet.GetInt(line, ref index);
				}
				m_FlowSheetName[0] = Flowsheet.GetString(line, ref index);

				// if we load a PFS with two flowsheet names, we process it here.
				if (type == '3')
				{
					m_FlowSheetName[1] = Flowsheet.GetString(line, ref index);
					for (int i = 0; i < 2; i++)
					{
						// In the two-name form, "*" means no flowsheet for that side and is stored
						// as null.
						if (m_FlowSheetName[i] == "*")
						{
							m_FlowSheetName[i] = null;
						}
					}
				}
				else // there is only one flowsheet name
				{
					m_FlowSheetName[1] = m_FlowSheetName[0];
				}
				line = sr.ReadLine();
			}
			if ((index = Flowsheet.MatchLine(line, "STYLE")) > 0)
			{
				line = sr.ReadLine();
			}
			if ((index = Flowsheet.MatchLine(line, "GLOBAL")) > 0)
			{
				line = sr.ReadLine();
			}
			// The string between class and terminal is read only to advance the cursor.
			// m_nTerminal decides below which locations take coordinates.
			if ((index = Flowsheet.MatchLine(line, "TYPE")) > 0)
			{
				m_nStrClass = Flowsheet.GetInt(line, ref index);
				string s = Flowsheet.GetString(line, ref index);

				m_nTerminal = Flowsheet.GetInt(line, ref index);
			}
			// When m_bReplaced is set, every line is still read so the reader stays aligned, but
			// no coordinates are stored. Streams with a terminal (m_nTerminal != 0) take
			// coordinates only for location 0.
			for (int i = 0; i < nLocs; i++)
			{
				if (nBackupVersion >= 0)
				{
					if (nBackupVersion > 0)
					{
						line = sr.ReadLine();
						if (!m_bReplaced)
						{
							if ( (m_nTerminal == 0) || (i == 0))
							if ((index = Flowsheet.MatchLine(line, "At")) > 0)
							{
								m_bx[i] = Flowsheet.GetFloat(line, ref index);
								m_by[i] = Flowsheet.GetFloat(line, ref index);
							}
						}
					}
					line = sr.ReadLine();
					if (!m_bReplaced)
					{
						if ((m_nTerminal == 0) || (i == 0))
						if ((index = Flowsheet.MatchLine(line, "Label At")) > 0)
						{
							m_labx[i] = Flowsheet.GetFloat(line, ref index);
							m_laby[i] = Flowsheet.GetFloat(line, ref index);
						}
					}
				}
				// Read the subpath
				for (int j = 0; j < 2; j++)
				{
					// Subpath header line. Vectors of subpath 0 are inserted at the front, so they
					// end up ahead of subpath 1 in reverse file order; subpath 1 is appended in
					// file order.
					line = sr.ReadLine();	// Subpath0
					while (true)
					{
						// Vector line layout: character 0 is Coord1, character 2 is Coord2, and
						// floats start at position 3. Only a line with '$' in both places ends the
						// subpath.
						line = sr.ReadLine();

						char Coord1 = line[0];	// Force route x or y
						char Coord2 = line[2];	// Label when x or y and d, l, u, r when not
						index = 3;
						float x = Flowsheet.GetFloat(line, ref index);
						float y = Flowsheet.GetFloat(line, ref index);
						bool bPinned = false;
						// Only version 2 files carry a pinned flag, and only on ordinary vector
						// lines.
						if (nBackupVersion == 2)
						{
							if (Coord1 != '$')
							{
								bPinned = (Flowsheet.GetInt(line, ref index) != 0);
							}
						}
						// A replaced stream discards every vector and just scans to the "$ $"
						// terminator.
						if (m_bReplaced)
						{
							if (Coord1 != '$')
								continue;
							if (Coord2 != '$')
								continue;
							break;
						}

						// GET THE ROUTE
						if (Coord1 == '$')		// Here is something different
						{
							if (Coord2 == '$')	// End of stream description
							{
								break;
							}
							else if (Coord2 == 'C') // For Tee
							{
								// 'C' and 'D' lines only create the port for this side, at
								// location 0 and when the stream is not terminal at both ends; 'D'
								// also stores the line's coordinates on the port.
								if ((i == 0) && (m_nTerminal != (int)StreamTerminal.BOTH))
								{
									if (m_pPort[j] == null)
									{
										m_pPort[j] = new StrConn(this, j);
									}
									
								}
							}
							else if (Coord2 == 'D') // For Tee
							{
								if ((i == 0) && (m_nTerminal != (int)StreamTerminal.BOTH))
								{
									if (m_pPort[j] == null)
									{
										m_pPort[j] = new StrConn(this, j);										
									}
									m_pPort[j].m_x = x;
									m_pPort[j].m_y = y;									
								}
							}
							
						}
						else
						{
							// Version 0 files have no At lines, so an 'r' vector gives the
							// location 0 position. It is taken from subpath 1 when the terminal is
							// IN and from subpath 0 otherwise.
							if (nBackupVersion == 0 && i == 0 && Coord1 == 'r')
							{
								if ((m_nTerminal == (int)StreamTerminal.IN && j == 1) || (m_nTerminal != (int)StreamTerminal.IN && j == 0))
								{
									m_bx[0] = x;
									m_by[0] = y;
								}
							}
							// For ordinary streams, 'r' vectors at location 0 are dropped from the
							// route.
							if ((i == 0) && (m_nTerminal == 0) && (Coord1 == 'r'))
								continue;
							// In subpath 0, 'x' and 'y' are swapped and the port attribute is set
							// to the same letter, for example 'x' becomes 'y' with m_cPortAttrib
							// 'y'.
							if (j == 0)
							{
								if (Coord1 == 'x')
								{
									Coord2 = Coord1 = 'y';
								}
								else if (Coord1 == 'y')
								{
									Coord2 = Coord1 = 'x';
								}
							}
							Vector vector = new Vector(x, y, Coord1);
							vector.m_cPortAttrib = Coord2;
							vector.m_bPinned = bPinned;

							if (j == 0)
								m_Route[i].Insert(0, vector);
							else
								m_Route[i].Add(vector);
						}
					}
				}
			}
			
			// Inserts a corner wherever two consecutive points of location 0 differ in both X and
			// Y. For example, with (0,0),(2,3), the step at i=1 inserts (2,0) 'x' at index 1. The
			// next step re-reads (2,3), whose X now matches, so nothing more is inserted.
			if (bNeedReroute)
			{
				float x2 = 0f;
				float y2 = 0f;
				float x1 = 0f;
				int i = 0;
				for (int iLast = m_Route[0].Count; i < iLast; i++)
				{
					Vector vector2 = m_Route[0][i];
					float x3 = vector2.m_X;
					float y3 = vector2.m_Y;
					if (i > 0 && Math.Abs(x3 - x2) > 1e-5 && Math.Abs(y3 - y2) > 1e-5)
					{
						if (i > 1)
						{
							// x1 is the X of the point before the previous one. When that earlier
							// segment was vertical, the corner keeps the previous Y and moves in X
							// first; otherwise it keeps the previous X.
							if (Math.Abs(x1 - x2) < 1e-5)
							{
								Vector v = new Vector(x3, y2, 'x');
								// insert in the middle
								m_Route[0].Insert(i, v);
							}
							else
							{
								Vector v = new Vector(x2, y3, 'y');
								// insert in the middle
								m_Route[0].Insert(i, v);
							}
						}
						else
						{
							char attrib = vector2.m_cAttrib;

							Vector v = new Vector(x3, y2, 'x');
							// insert in the middle
							m_Route[0].Insert(i, v);
						}
					}
					// x1, x2 and y2 shift to the just-read original point, not to any corner
					// inserted before it.
					x1 = x2;
					x2 = x3;
					y2 = y3;
				}
			}
		}

		//***************************************************************************
		public void DefaultRoute(int mode)
		{
			// Builds around location m_nIndex and appends to the existing list without clearing
			// it. With bx=10, mode 0 gives 9.5 'r', 10 'x', 10.5 'l'; the two ends get m_cAttrib
			// 't'. Mode 1 omits the left end and mode 2 the right end.
			float band = 0.5f;
			Vector vector;
			// center
			if (mode == 0 || mode == 2)
			{
				vector = new Vector(m_bx[m_nIndex] - band, m_by[m_nIndex], 'r');
				vector.m_cAttrib = 't';
				m_Route[m_nIndex].Add(vector);
			}
			vector = new Vector(m_bx[m_nIndex], m_by[m_nIndex], 'x');
			m_Route[m_nIndex].Add(vector);
			if (mode == 0 || mode == 1)
			{
				vector = new Vector(m_bx[m_nIndex] + band, m_by[m_nIndex], 'l');
				vector.m_cAttrib = 't';
				m_Route[m_nIndex].Add(vector);
			}
		}
		public void MoveTerminal(Flowsheet flowsheet)
		{
			// Only IN and OUT terminals are handled. With those valued 1 and 2, m_nTerminal - 1
			// and 2 - m_nTerminal are the ports 0 and 1 in opposite order.
			if (m_nTerminal != (int)StreamTerminal.IN && m_nTerminal != (int)StreamTerminal.OUT)
			{
				return;
			}
			float offset = 1.5f;
			Block terminal = m_pPort[m_nTerminal - 1].Port.Block;
			float x, y;
			m_pPort[2 - m_nTerminal].Port.GetLocation(out x, out y, false);
			Point direction = new Point();
			m_pPort[2 - m_nTerminal].Port.GetDirection(ref direction, true);
			// The terminal block is placed 1.5 units beyond the opposite port along that port's
			// direction. For a vertical direction it is also shifted 1.5 sideways: left for IN,
			// right for OUT.
			terminal.m_bx[0] = x + direction.X * offset;
			terminal.m_by[0] = y + direction.Y * offset;
			if (direction.Y != 0 && direction.X == 0)
			{
				if (m_nTerminal == (int)StreamTerminal.IN)
				{
					terminal.m_bx[0] -= offset;
				}
				else
				{
					terminal.m_bx[0] += offset;
				}
			}
			// After the terminal has moved, its port's new location becomes the stream end passed
			// to MoveStreamEnd.
			m_pPort[m_nTerminal - 1].Port.GetLocation(out x, out y, false);
			MoveStreamEnd(2 - m_nTerminal, x, y, m_pPort[m_nTerminal - 1].Port.Attrib);
		}
		public override void UpdateRegion(Flowsheet flowsheet)
		{
			// Get the regions for it's constituant bits
			int nDvcLabelX, nDvcLabelY;
			// The label's world position is the location point plus the label offset; it is
			// converted to device units before LabelBox sizes it, and GetRegion then combines the
			// parts.
			flowsheet.Env.WcToDvc(m_bx[m_nIndex] + m_labx[m_nIndex], m_by[m_nIndex] + m_laby[m_nIndex], out nDvcLabelX, out nDvcLabelY);
			LabelBox(null, m_nIndex, flowsheet.Env, nDvcLabelX, nDvcLabelY);
			// Get a single rectangle encapsulating all of these
			GetRegion(flowsheet.Env);
		}
		public void SaveRoute()
		{
			// Recorded through the parent, first for this stream and then for each split stream,
			// so all of them are stored under the same move/reroute code.
			m_parent.AddToHistory(HistoryCode.Move, HistorySubcode.Reroute, this);

			if (m_splitStreams != null)
			{
				foreach (Stream s in m_splitStreams)
				{
					m_parent.AddToHistory(HistoryCode.Move, HistorySubcode.Reroute, s);
				}
			}
		}
		public bool RerouteRequired()
		{
			// Walks location 0. It reports a reroute when a segment is diagonal by more than 0.01,
			// or when two successive segments run on the same axis. For example, (0,0),(0,5),(0,8)
			// returns true at the second vertical segment.
			Vector v0 = m_Route[0][0];
			char LastDir = ' ';
			for (int i = 1; i < m_Route[0].Count; i++)
			{
				Vector v = m_Route[0][i];
				if (Math.Abs(v.m_X - v0.m_X) > 0.01 && Math.Abs(v.m_Y - v0.m_Y) > 0.01)
				{
					// The lines are neither vertical nor horizontal
					return true;
				}
				if (Math.Abs(v.m_X - v0.m_X) <= 0.01)
				{
					// Line is vertical
					if (LastDir == 'y')
					{
						return true;
					}
					LastDir = 'y';
				}
				// A zero-length segment passes both tests, so LastDir ends as 'x'.
				if (Math.Abs(v.m_Y - v0.m_Y) <= 0.01)
				{
					// Line is horizontal
					if (LastDir == 'x')
					{
						return true;
					}
					LastDir = 'x';
				}
				v0 = v;
			}
			return false;
		}
		public int GetPortSide(Port port)
		{
			// Only sides 0 and 1 are searched; -1 means the port is attached to neither.
			for (int i = 0; i < 2; i++)
			{
				if (m_pPort[i] != null && m_pPort[i].Port == port)
				{
					return i;
				}
			}
			return -1;
		}
		public void RouteToDvc(Flowsheet flowsheet)
		{
			// Converts only location 0, whatever m_nIndex is.
			foreach (Vector v in m_Route[0])
			{
				v.ToDvc(flowsheet.Env);
			}
		}
		public virtual void Reroute(Flowsheet flowsheet, int index0, bool bAlone, bool bStandAlone=false)
		{
			// The flag is cleared before any early return, including the empty-route return below.
			m_bNeedReroute = false;
			CenterLine centerline = null;
			if (this is CenterLine)
			{
				centerline = (CenterLine)this;
			}
			// A pending m_RerouteIndex is cleared and rerouted first by the recursive call. index0
			// is then forced to 0, so location 0 is rerouted next. For example, m_RerouteIndex 2
			// reroutes location 2, then location 0.
			if (m_RerouteIndex != 0)
			{
				index0 = m_RerouteIndex;
				m_RerouteIndex = 0;
				Reroute(flowsheet, index0, bAlone, bStandAlone);
				index0 = 0;
			}
			// A negative index0 means the current location m_nIndex.
			int rerouteindex = index0 < 0 ? m_nIndex : index0;
			if (m_Route[rerouteindex].Count == 0)
			{
				return;
			}

			if (bStandAlone)
			{
				flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.Reroute, this);
			}
			
			int numBands = 1;
			// Per fixed point b, bandDirection[b][0] is the side it is approached from and [b][1]
			// the direction it is left by. Band i runs from point i ([i][1]) to point i+1
			// ([i+1][0]); index 0 is the source end and index numBands the far end.
			char[][] bandDirection = new char[MAXPINNED][];
			for (int i = 0; i < MAXPINNED; i++)
			{
				bandDirection[i] = new char[2];
			}			
			float band = 0;
			// Promote the outlet and entrance to the first non-obstructed regions for search

			if (bAlone)  // If do only this stream
			{
				flowsheet.MapToMesh(this);
			}

			// Re-route them, preserving Attrib
			List<Vector> oldRoute = new List<Vector>();
			int nCount = m_Route[rerouteindex].Count;
			// vector0 is a copy of the first point. vNext0 comes from the second point and is kept
			// within m_fEnd of it along the port axis; for example, with m_fEnd 1, X 0 with 'r'
			// and a next X of 5, the next X becomes 1.
			Vector vector0 = new Vector(m_Route[rerouteindex][0]);
			Vector vNext0;
			if (nCount < 3)
			{
				vNext0 = new Vector(m_Route[rerouteindex][0]);
			}
			else
			{
				vNext0 = new Vector(m_Route[rerouteindex][1]);
				if (((vector0.m_cPortAttrib == 'r') || (vector0.m_cPortAttrib == 'l')))
				{
					if (Math.Abs(vector0.m_X - vNext0.m_X) > m_fEnd)
					{
						vNext0.m_X = (vNext0.m_X > vector0.m_X) ? vector0.m_X + m_fEnd : vector0.m_X - m_fEnd;
					}
				}
				else
				{
					if (Math.Abs(vector0.m_Y - vNext0.m_Y) > m_fEnd)
					{
						vNext0.m_Y = (vNext0.m_Y > vector0.m_Y) ? vector0.m_Y + m_fEnd : vector0.m_Y - m_fEnd;
					}
				}
			}
			// oldRoute holds this same object, so the coordinates the mesh search writes into
			// vNext0 below are where the first band starts.
			oldRoute.Add(vNext0);
			Vector vFix = null;
			Vector vLast = null;
			for (int i = 0; i < nCount; i++)
			{
				Vector vector = m_Route[rerouteindex][i];
				// Create the band
				if (vLast != null)
				{
					if (Math.Abs(vLast.m_Y - vector.m_Y) < 1e-3)
					{
						bandDirection[numBands][1] = (vLast.m_X > vector.m_X) ? 'l' : 'r';
					}
					else
					{
						bandDirection[numBands][1] = (vLast.m_Y > vector.m_Y) ? 'd' : 'u';
					}
					numBands++;
				}
				// Each pinned vector becomes a fixed point in oldRoute, converted to device units.
				// The vector after it sets the leaving direction and opens a new band, and the
				// loop stops once the bands would reach MAXPINNED - 1.
				if (vector.m_bPinned)
				{
					if (numBands >= MAXPINNED - 1)
					{
						break;
					}
					// This is a fixed point
					Vector fix = new Vector(vector);
					if (vFix != null)
					{
						// And this are the directions
						if (Math.Abs(vFix.m_Y - vector.m_Y) < 1e-3)
						{
							bandDirection[numBands][0] = (vector.m_X < vFix.m_X) ? 'r' : 'l';
						}
						else
						{
							bandDirection[numBands][0] = (vector.m_Y < vFix.m_Y) ? 'u' : 'd';
						}
					}
					fix.ToDvc(flowsheet.Env);
					oldRoute.Add(fix);
					vLast = fix;
				}
				else
				{
					vLast = null;
				}
				vFix = vector;
			}
			// Same rules as above
			Vector vectorEnd = new Vector(m_Route[rerouteindex][nCount - 1]);
			Vector vNextEnd;
			if (nCount < 3)
			{
				vNextEnd = new Vector(m_Route[rerouteindex][nCount - 1]);
			}
			else
			{
				vNextEnd = new Vector(m_Route[rerouteindex][nCount - 2]);
				if (((vectorEnd.m_cPortAttrib == 'r') || (vectorEnd.m_cPortAttrib == 'l')))
				{
					if (Math.Abs(vectorEnd.m_X - vNextEnd.m_X) > m_fEnd)
					{
						vNextEnd.m_X = (vNextEnd.m_X > vectorEnd.m_X) ? vectorEnd.m_X + m_fEnd : vectorEnd.m_X - m_fEnd;
					}
				}
				else
				{
					if (Math.Abs(vectorEnd.m_Y - vNextEnd.m_Y) > m_fEnd)
					{
						vNextEnd.m_Y = (vNextEnd.m_Y > vectorEnd.m_Y) ? vectorEnd.m_Y + m_fEnd : vectorEnd.m_Y - m_fEnd;
					}
				}
			}
			oldRoute.Add(vNextEnd);
			// Find the directions of flow
			char Dir0 = vector0.m_cPortAttrib;
			char Dir1 = vectorEnd.m_cPortAttrib;

			Block blk0 = null;
			Block blk1 = null;

			// A CenterLine takes its end blocks from its own ports. Otherwise location 1 uses port
			// 2 for the start, location 2 uses port 3 for the end, and every other case uses ports
			// 0 and 1.
			if (centerline != null && centerline.GetPort(0) != null)
			{
				blk0 = centerline.GetPort(0).Owner;
			}
			else if (m_pPort[m_nIndex == 1 ? 2 : 0] != null && m_pPort[m_nIndex == 1 ? 2 : 0].Port != null)
			{
				blk0 = m_pPort[m_nIndex == 1 ? 2 : 0].Port.Block;
			}
			if (centerline != null && centerline.GetPort(1) != null)
			{
				blk1 = centerline.GetPort(1).Owner;
			}
			else if (m_pPort[m_nIndex == 2 ? 3 : 1] != null && m_pPort[m_nIndex == 2 ? 3 : 1].Port != null)
			{
				blk1 = m_pPort[m_nIndex == 2 ? 3 : 1].Port.Block;
			}
			//**********************
			float upper = 0;
			float lower = 0;
			if (blk0 != null)
			{
				bool horizontal = (Dir0 == 'l' || Dir0 == 'r');
				float current = horizontal ? vector0.m_Y : vector0.m_X;
				// GetField2 fills upper and lower for the block across the exit axis. If it fails,
				// the block is dropped, so no clamping happens for this end.
				if (!blk0.GetField2(horizontal, current, ref upper, ref lower))
				{
					blk0 = null;
				}
			}
			// Exits from a Tee start only half of m_fEnd away from the port.
			band = (blk0 is Tee) ? m_fEnd * 0.5f : m_fEnd;
			int direction = 1;
			switch (Dir0)
			{
				case 'u':
					// The search runs with direction 0 instead of 1 when the far end faces back
					// toward this end and is less than 1 unit away, or when it is perpendicular
					// and not behind this end.
					if (((Dir1 == 'd') && (vector0.m_Y < vectorEnd.m_Y) && (vectorEnd.m_Y - vector0.m_Y < 1)) || (((Dir1 == 'l') || (Dir1 == 'r')) && (vector0.m_Y <= vectorEnd.m_Y)))
						--direction;
					vNext0.m_Y = flowsheet.m_Mesh.SearchUp(vector0.m_X, vector0.m_Y + band, direction);
					if (blk0 != null)
					{
						// A result inside the block's (lower, upper) band is pushed to the bound
						// in the search direction: upper for up and right, lower for down and
						// left.
						if (vNext0.m_Y > lower && vNext0.m_Y < upper)
						{
							vNext0.m_Y = upper;
						}
					}
					// The exit segment is recorded in the mesh before the far end is searched.
					// vNext0 is then aligned with the port, with 'y' for a vertical exit and 'x'
					// for a horizontal one.
					flowsheet.m_Mesh.MapVLine(vector0.m_X, vector0.m_Y, vNext0.m_Y);
					vNext0.m_X = vector0.m_X;
					vNext0.m_cAttrib = 'y';
					break;
				case 'd':
					if (((Dir1 == 'u') && 
						(vector0.m_Y > vectorEnd.m_Y) && 
						(vector0.m_Y - vectorEnd.m_Y < 1)) || 
						(((Dir1 == 'l') || 
						(Dir1 == 'r')) && 
						(vector0.m_Y >= vectorEnd.m_Y)))
					{
						--direction;
					}
					vNext0.m_Y = flowsheet.m_Mesh.SearchDown(vector0.m_X, vector0.m_Y - band, direction);
					if (blk0 != null)
					{
						if (vNext0.m_Y > lower && vNext0.m_Y < upper)
						{
							vNext0.m_Y = lower;
						}
					}
					flowsheet.m_Mesh.MapVLine(vector0.m_X, vector0.m_Y, vNext0.m_Y);
					vNext0.m_X = vector0.m_X;
					vNext0.m_cAttrib = 'y';
					break;
				case 'r':
					if (((Dir1 == 'l') && (vector0.m_X < vectorEnd.m_X) && (vectorEnd.m_X - vector0.m_X < 1)) || (((Dir1 == 'u') || (Dir1 == 'd')) && (vector0.m_X <= vectorEnd.m_X)))
						--direction;
					vNext0.m_X = flowsheet.m_Mesh.SearchRight(vector0.m_X + band, vector0.m_Y, direction);
					if (blk0 != null)
					{
						if (vNext0.m_X > lower && vNext0.m_X < upper)
						{
							vNext0.m_X = upper;
						}
					}
					flowsheet.m_Mesh.MapHLine(vector0.m_Y, vector0.m_X, vNext0.m_X);
					vNext0.m_Y = vector0.m_Y;
					vNext0.m_cAttrib = 'x';
					break;
				// Covers 'l' and any other port attribute.
				default:
					if (((Dir1 == 'r') && (vector0.m_X > vectorEnd.m_X) && (vector0.m_X - vectorEnd.m_X < 1)) || (((Dir1 == 'u') || (Dir1 == 'd')) && (vector0.m_X >= vectorEnd.m_X)))
						--direction;
					vNext0.m_X = flowsheet.m_Mesh.SearchLeft(vector0.m_X - band, vector0.m_Y, direction);
					if (blk0 != null)
					{
						if (vNext0.m_X > lower && vNext0.m_X < upper)
						{
							vNext0.m_X = lower;
						}
					}
					flowsheet.m_Mesh.MapHLine(vector0.m_Y, vector0.m_X, vNext0.m_X);
					vNext0.m_Y = vector0.m_Y;
					vNext0.m_cAttrib = 'x';
					break;
			}
			vector0.ToDvc(flowsheet.Env);
			vNext0.ToDvc(flowsheet.Env);

			// The far end gets its own direction test. It reuses upper and lower, which hold
			// blk1's values only when GetField2 succeeded, since blk1 is dropped otherwise.
			direction = 1;
			if (blk1 != null)
			{
				bool horizontal = (Dir1 == 'l' || Dir1 == 'r');
				float current = horizontal ? vectorEnd.m_Y : vectorEnd.m_X;
				if (!blk1.GetField2(horizontal, current, ref upper, ref lower))
				{
					blk1 = null;
				}
			}
			band = (blk1 is Tee) ? m_fEnd * 0.5f : m_fEnd;
			switch (Dir1)
			{
				case 'd':
					if (((Dir0 == 'u') && (vector0.m_Y < vectorEnd.m_Y) && (vectorEnd.m_Y - vector0.m_Y < 1)) || (((Dir0 == 'l') || (Dir0 == 'r')) && (vectorEnd.m_Y >= vector0.m_Y)))
						--direction;
					vNextEnd.m_Y = flowsheet.m_Mesh.SearchDown(vectorEnd.m_X, vectorEnd.m_Y - band, direction);
					if (blk1 != null)
					{
						if (vNextEnd.m_Y > lower && vNextEnd.m_Y < upper)
						{
							vNextEnd.m_Y = lower;
						}
					}
					flowsheet.m_Mesh.MapVLine(vectorEnd.m_X, vectorEnd.m_Y, vNextEnd.m_Y);
					vNextEnd.m_X = vectorEnd.m_X;
					vNextEnd.m_cAttrib = 'y';
					break;
				case 'u':
					if (((Dir0 == 'd') && (vector0.m_Y > vectorEnd.m_Y) && (vector0.m_Y - vectorEnd.m_Y < 1)) || (((Dir0 == 'l') || (Dir0 == 'r')) && (vectorEnd.m_Y <= vector0.m_Y)))
						--direction;
					vNextEnd.m_Y = flowsheet.m_Mesh.SearchUp(vectorEnd.m_X, vectorEnd.m_Y + band, direction);
					if (blk1 != null)
					{
						if (vNextEnd.m_Y > lower && vNextEnd.m_Y < upper)
						{
							vNextEnd.m_Y = upper;
						}
					}
					flowsheet.m_Mesh.MapVLine(vectorEnd.m_X, vectorEnd.m_Y, vNextEnd.m_Y);
					vNextEnd.m_X = vectorEnd.m_X;
					vNextEnd.m_cAttrib = 'y';
					break;
				case 'l':
					if (((Dir0 == 'r') && (vector0.m_X < vectorEnd.m_X) && (vectorEnd.m_X - vector0.m_X < 1)) || (((Dir0 == 'u') || (Dir0 == 'd')) && (vectorEnd.m_X >= vector0.m_X)))
						--direction;

					// If the source is a Tee, and the layout was bad, sometimes the end point will not get set correctly.
					// Protect this by checking if there are more than 3 points, and making sure that we are not in unintialized state.
					if (direction == 1 || (nCount > 3))
					{
						vNextEnd.m_X = flowsheet.m_Mesh.SearchLeft(vectorEnd.m_X - band, vectorEnd.m_Y, direction);
					}
					if (blk1 != null)
					{
						if (vNextEnd.m_X > lower && vNextEnd.m_X < upper)
						{
							vNextEnd.m_X = lower;
						}
					}
					flowsheet.m_Mesh.MapHLine(vectorEnd.m_Y, vectorEnd.m_X, vNextEnd.m_X);
					vNextEnd.m_Y = vectorEnd.m_Y;
					vNextEnd.m_cAttrib = 'x';
					break;
				default:
					if (((Dir0 == 'l') && (vector0.m_X > vectorEnd.m_X) && (vector0.m_X - vectorEnd.m_X < 1)) || (((Dir0 == 'u') || (Dir0 == 'd')) && (vectorEnd.m_X <= vector0.m_X)))
						--direction;
					vNextEnd.m_X = flowsheet.m_Mesh.SearchRight(vectorEnd.m_X + band, vectorEnd.m_Y, direction);
					if (blk1 != null)
					{
						if (vNextEnd.m_X > lower && vNextEnd.m_X < upper)
						{
							vNextEnd.m_X = upper;
						}
					}
					flowsheet.m_Mesh.MapHLine(vectorEnd.m_Y, vectorEnd.m_X, vNextEnd.m_X);
					vNextEnd.m_Y = vectorEnd.m_Y;
					vNextEnd.m_cAttrib = 'x';
					break;
			}
			vectorEnd.ToDvc(flowsheet.Env);
			vNextEnd.ToDvc(flowsheet.Env);
			// The first band leaves the source by its port attribute and the last band reaches the
			// far end by its port attribute.
			bandDirection[0][1] = Dir0;
			bandDirection[numBands][0] = Dir1;

			// Extract the new route from the mesh
			List<Vector> route = new List<Vector>();
			// The mesh's NoCrossing is turned on only when there are pinned points, and turned off
			// again once all bands are routed.
			if (numBands > 1)
			{
				flowsheet.m_Mesh.NoCrossing = true;
			}
			int k = 0;
			// Each band runs between two consecutive oldRoute entries, so band i ends at
			// oldRoute[i+1].
			vFix = oldRoute[k++];
			for (int i = 0; i < numBands; i++)
			{
				vLast = oldRoute[k++];
				Dir0 = bandDirection[i][1];
				Dir1 = bandDirection[i + 1][0];
				List<Vector> subpath = new List<Vector>();

				// Set initial part of path
				if (i == 0)
				{
					subpath.Add(vFix); //src
				}
				else
				{
					// Starting from a fixed point, the band begins m_fEnd away from it in the
					// leaving direction. For example, a fixed point (4,2) with 'u' and m_fEnd 1
					// starts at (4,3) 'y'.
					Vector v00 = new Vector(vFix);
					switch (Dir0)
					{
						case 'l': v00.m_X -= m_fEnd; break;
						case 'r': v00.m_X += m_fEnd; break;
						case 'u': v00.m_Y += m_fEnd; break;
						case 'd': v00.m_Y -= m_fEnd; break;
					}
					v00.m_cAttrib = (Dir0 == 'l' || Dir0 == 'r') ? 'x' : 'y';
					v00.ToDvc(flowsheet.Env);
					subpath.Add(v00);
				}
				// Set final part of path
				if (i == numBands - 1)
				{
					subpath.Add(vLast);//dest
				}
				else
				{
					Vector v00 = new Vector(vLast);
					switch (Dir1)
					{
						case 'l': v00.m_X -= m_fEnd; break;
						case 'r': v00.m_X += m_fEnd; break;
						case 'u': v00.m_Y += m_fEnd; break;
						case 'd': v00.m_Y -= m_fEnd; break;
					}
					v00.m_cAttrib = (Dir1 == 'l' || Dir1 == 'r') ? 'x' : 'y';
					v00.ToDvc(flowsheet.Env);
					subpath.Add(v00);
					// The fixed point takes the axis of its approach segment.
					vLast.m_cAttrib = v00.m_cAttrib;
				}
				// RouteMiddle fills the subpath between its two end vectors; every returned vector
				// is unpinned, and each fixed point is re-added between bands.
				RouteMiddle(flowsheet.Env, flowsheet.m_Mesh, subpath, Dir0, Dir1); // Find the route from end to end
				foreach (Vector v00 in subpath)
				{
					v00.m_bPinned = false;
					route.Add(v00);
				}

				if (i != numBands - 1)
				{
					route.Add(vLast);
				}

				vFix = vLast;
			}
			flowsheet.m_Mesh.NoCrossing = false;

			// The route is rebuilt as source port point ('r'), the banded path, then far port
			// point ('t'), and OptimizeRoute then works on that list.
			m_Route[rerouteindex].Clear();
			vector0.m_cAttrib = 'r';
			m_Route[rerouteindex].Add(vector0);
			m_Route[rerouteindex].AddRange(route);
			vectorEnd.m_cAttrib = 't';
			m_Route[rerouteindex].Add(vectorEnd);

			OptimizeRoute();

			// The label gets a default place only when its offset at m_nIndex is zero; otherwise
			// it is adjusted to the new route.
			if (m_labx[m_nIndex] == 0 &&m_laby[m_nIndex] == 0)
			{
				DefaultLabelLoc(flowsheet.Env, rerouteindex);
			}
			else
			{
				FixLabelLoc(flowsheet.Env);
			}
			// Attachments are left alone during the flowsheet's initial load.
			if (!flowsheet.m_initialLoad)
			{
				// do not do it when loading for the first time
				FixAttachmentLoc(flowsheet.Env, false, false, false);
			}
			UpdateRegion(flowsheet);
			UpdateRoute(false);
			// The route is written back into the mesh only when the rerouted location is the
			// current one.
			if (rerouteindex == m_nIndex)
			{
				MapToMesh(flowsheet.Env, flowsheet.m_Mesh);
			}
		}
		#endregion
	}
}
