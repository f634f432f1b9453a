/*
 * Lays out flowsheet units that have no position yet, on a square grid with spacing _FIELD_DELTA.
 * ReadTopology turns visible blocks and connected streams into UnitPos nodes and StrInfo edges,
 * and it must run before Translate. Translate takes the grid origin from the units already placed
 * and marks their footprints in the _mesh occupancy bitmap. It then walks the stream graph outward
 * to give unplaced units free grid levels, and writes those positions back into the blocks. All
 * methods share the mesh, the bounds fields and each UnitPos's level and state fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
namespace pfslib
{
	public class Topology
	{
		/// <summary>
		/// Bit for grid column x within its byte is mask[x % 8], most significant bit first.
		/// </summary>
		static private byte[] mask = new byte[8] { 0x80, 0x40, 0x20, 0x10, 0x08, 0x04, 0x02, 0x01 };
		/// <summary>
		/// Step to take from a unit to the next one, indexed by [inlet direction code, outlet
		/// direction code] as returned by DirectionCode; for example [1,0] gives dx 0 and, in
		/// deltay, dy -1.
		/// </summary>
		static private int[,] deltax = new int[4, 4] { { 1, 0, 1, 1 }, { 0, -1, -1, -1 }, { 1, -1, 1, 0 }, { 1, -1, 0, 1 } };
		static private int[,] deltay = new int[4, 4] { { 0, 1, 1, -1 }, { -1, 0, 1, -1 }, { -1, -1, 0, -1 }, { 1, 1, 1, 0 } };
		static private int FIELD_INCREMENT = 64;

		private int _modules;
		private int _terminals;
		private int _streams;
		private List<StrInfo> _strlist;
		private List<UnitPos> _uposlist;
		private List<ConnInfo> _connlist;
		private byte[][] _mesh;

		/// <summary>
		/// Mesh geometry: _rowsize bytes per bitmap row, _deltarow rows in each of the four parts
		/// of _mesh. The offsets map grid levels onto bitmap column and row.
		/// </summary>
		private int _meshsize, _rowsize, _deltarow, _xoffset, _yoffset;
		private double _placement;
		private int _FIELD_SIZE;
		private double _FIELD_DELTA;
		private double _baseX;
		private double _baseY;
		private double _minX, _maxX, _minY, _maxY;
		/// <summary>
		/// _targetunit is set to -1 by Translate; -2 asks AssignUnitLevel to stop at the first unit
		/// that is not fixed. _maxylev is the highest y level marked so far.
		/// </summary>
		private int _targetunit, _maxylev;

		public Topology()
		{
			_strlist = new List<StrInfo>();
			_uposlist = new List<UnitPos>();
			_connlist = new List<ConnInfo>();

			// Grid spacing, in flowsheet coordinates, between adjacent levels.
			_placement = 2.5;
			_FIELD_DELTA = _placement;
			_FIELD_SIZE = 256;
			_mesh = new byte[4][];
			_baseX = _baseY = 0;
			_minX = _maxX = _minY = _maxY = 0;
		}

		/// <summary>
		/// Streams with no port on either end are marked BOTH, and BOTH streams are left out of
		/// every count and list. Nodes and links are built only when at least one visible
		/// non-stream block exists.
		/// </summary>
		public void ReadTopology(Flowsheet flowsheet)
		{
			_modules = 0;
			_streams = 0;
			_terminals = 0;

			foreach (Pfsobj obj in flowsheet.m_objects)
			{
				if (obj is Block)
				{
					Block block = (Block)obj;
					if (!block.m_bInvisible)
					{
						if (block is Stream)
						{
							Stream stream = (Stream)block;
							if (stream.m_pPort[0] == null && stream.m_pPort[1] == null)
							{
								stream.m_nTerminal = (int)StreamTerminal.BOTH;
							}
							if (stream.m_nTerminal != (int)StreamTerminal.BOTH)
							{
								_streams++;
								if (stream.m_nTerminal != 0)
								{
									_terminals++;
								}
							}
						}
						else
						{
							_modules++;
						}
					}
				}
			}
			if (_modules != 0)
			{
				Initialize();
				foreach (Pfsobj obj in flowsheet.m_objects)
				{
					if (obj is Stream)
					{
						Stream stream = (Stream)obj;
						if (!stream.m_bInvisible && stream.m_nTerminal != (int)StreamTerminal.BOTH)
						{
							StrInfo info = new StrInfo(stream);
							_strlist.Add(info);
						}
					}
				}
				foreach (Pfsobj obj in flowsheet.m_objects)
				{
					if (obj is Stream)
					{
						Stream stream = (Stream)obj;
						// An IN or OUT terminal stream becomes a node of its own. An IN terminal
						// feeds its own StrInfo as an output, so it acts as a graph source.
						if (!stream.m_bInvisible && (stream.m_nTerminal == (int)StreamTerminal.IN || stream.m_nTerminal == (int)StreamTerminal.OUT))
						{
							foreach (StrInfo info in _strlist)
							{
								if (info.Stream == stream)
								{
									UnitPos pos = new UnitPos(null, stream);
									_uposlist.Add(pos);
									if (stream.m_nTerminal == (int)StreamTerminal.IN)
									{
										pos._outstrlist.Add(info);
										info._sounit = pos;
									}
									else
									{
										pos._instrlist.Add(info);
										info._siunit = pos;
									}
									break;
								}
							}
						}
					}
					else
					{
						if (obj is Block)
						{
							Block block = (Block)obj;
							if (block.m_nTerminal == 0 && !block.m_bInvisible)
							{
								UnitPos pos = new UnitPos(block, null);
								_uposlist.Add(pos);
								foreach (Port port in block.Ports)
								{
									foreach (StrConn strconn in port.m_connections)
									{
										foreach (StrInfo info in _strlist)
										{
											if (info.Stream == strconn.Stream)
											{
												// IOtype 1 is treated as an outlet. Only outlets get
												// a ConnInfo, so _connarray drives the outward walk
												// in AssignUnitLevel. Each connection is linked to
												// the first matching StrInfo only.
												if (port.IOtype == 1)
												{
													pos._outstrlist.Add(info);
													info._sounit = pos;
													ConnInfo connInfo = new ConnInfo(strconn, info);
													_connlist.Add(connInfo);
													pos._connarray.Add(connInfo);
												}
												else
												{
													pos._instrlist.Add(info);
													info._siunit = pos;
												}
												break;
											}
										}
									}
								}
							}
						}
					}
				}
				// Sequence numbers follow list order and are compared with _targetunit.
				int seq = 0;
				foreach (UnitPos pos in _uposlist)
				{
					pos._sequence = seq++;
				}
			}
		}

		/// <summary>
		/// Order matters: the origin must exist before SetTopology marks placed units, and those
		/// marks must exist before ObtainUnitLevel searches for free cells.
		/// </summary>
		public void Translate(Flowsheet flowsheet)
		{
			_targetunit = -1;
			if (_uposlist.Count > 0)
			{
				UndefinedUnits();
				SetTopology();
				ObtainUnitLevel();
				LocateUnit(flowsheet);
			}
		}

		private void Initialize()
		{
			// With _FIELD_SIZE 256 this gives 32 bytes per row and 64 rows per part, so 2048 bytes
			// per part. Grid x runs from -32 and y level from 128 downward.
			_rowsize = _FIELD_SIZE >> 3;
			_deltarow = _FIELD_SIZE >> 2;
			_xoffset = _rowsize;
			_yoffset = _FIELD_SIZE >> 1;
			_meshsize = _rowsize * _deltarow;

			for (int i = 0; i < 4; i++)
			{
				_mesh[i] = new byte[_meshsize];
				for (int m = 0; m < _meshsize; m++)
				{
					_mesh[i][m] = 0;
				}
			}

			_maxX = _maxY = -10000;
			_minX = _minY = 10000;
		}

		private void UndefinedUnits()
		{
			double x, y;
			bool flag = false;

			// The bounds cover only units that are already placed. A terminal stream's point is
			// its first vector for IN and its last vector for OUT.
			_minX = _minY = 1e30f;
			_maxX = _maxY = -1e30f;

			foreach (UnitPos pos in _uposlist)
			{
				if (pos.Block != null && !pos.Block.m_bUnplaced)
				{
					x = pos.Block.m_bx[0];
					y = pos.Block.m_by[0];
				}
				else if (pos.Stream != null && !pos.Stream.m_bUnplaced)
				{
					Vector vector;

					if (pos.Stream.m_nTerminal == (int)StreamTerminal.IN)
					{
						vector = pos.Stream.GetVector(0);
					}
					else
					{
						vector = pos.Stream.GetVector(-1);
					}
					x = vector.m_X;
					y = vector.m_Y;
				}
				else
				{
					continue;
				}

				if (x < _minX)
				{
					_minX = x;
				}
				if (y < _minY)
				{
					_minY = y;
				}
				if (x > _maxX)
				{
					_maxX = x;
				}
				if (y > _maxY)
				{
					_maxY = y;
				}
				flag = true;
			}
			// With no placed unit, or with a target set, the origin is zero. Otherwise the minimum
			// is snapped down onto the grid. For example, minX 7.3 gives base 5.0, and minX -3
			// gives (int)(-1.204)-1 = -2, so base -5.0.
			if (!(flag && _targetunit < 0))
			{
				_baseX = _baseY = 0;
				_minX = _minY = 0;
				_maxX = _maxY = 0;
			}
			else
			{
				if (_minX > 0)
				{
					_baseX = _FIELD_DELTA * (int)(_minX / _FIELD_DELTA);
				}
				else
				{
					_baseX = _FIELD_DELTA * ((int)((_minX - 0.01f) / _FIELD_DELTA) - 1);
				}
				if (_minY > 0)
				{
					_baseY = _FIELD_DELTA * (int)(_minY / _FIELD_DELTA);
				}
				else
				{
					_baseY = _FIELD_DELTA * ((int)((_minY - 0.01f) / _FIELD_DELTA) - 1);
				}
			}
		}

		private void SetTopology()
		{
			double x, y;

			_maxylev = 0;

			foreach (UnitPos pos in _uposlist)
			{
				if ((pos.Block != null && !pos.Block.m_bUnplaced) || (pos.Stream != null && !pos.Stream.m_bUnplaced))
				{
					if (pos.Block != null)
					{
						x = pos.Block.m_bx[0];
						y = pos.Block.m_by[0];
					}
					else
					{
						Vector vector;

						if (pos.Stream.m_nTerminal == (int)StreamTerminal.IN)
						{
							vector = pos.Stream.GetVector(0);
						}
						else
						{
							vector = pos.Stream.GetVector(-1);
						}
						x = vector.m_X;
						y = vector.m_Y;
					}
					// Rounds to the nearest level. For example, x 11.3 with base 5 gives
					// floor((6.3+1.25)/2.5) = 3.
					pos._xlevel = (int)Math.Floor((x - _baseX + _FIELD_DELTA / 2) / _FIELD_DELTA);
					pos._ylevel = (int)Math.Floor((y - _baseY + _FIELD_DELTA / 2) / _FIELD_DELTA);

					// _flag2 states are 0 for not yet visited, 1 for visited by AssignUnitLevel, 2
					// for fixed by an existing position, and 3 for fixed while a target is set.
					if (_targetunit < 0)
					{
						pos._flag2 = 2;
					}
					else
					{
						pos._flag2 = 3;
					}
					SetRegion(pos.Block, pos._xlevel, pos._ylevel);
					CheckBound(x, y);
				}
				else
				{
					// A ylevel of -9999 means no level yet. A ylevel of -10000 means the unit is
					// left out of placement.
					pos._xlevel = 0;
					pos._ylevel = -9999;
					pos._flag2 = 0;
				}
			}
		}

		private void ObtainUnitLevel()
		{
			int xlev = 0;
			int ylev = 0;
			List<UnitPos> sourceunit = new List<UnitPos>();

			// Sources are terminal streams with no incoming stream.
			foreach (UnitPos pos in _uposlist)
			{
				if (pos.Stream != null && pos._instrlist.Count == 0)
				{
					sourceunit.Add(pos);
				}
				// Branches from each fixed unit stack in y: each returned shift moves the next
				// branch's start. A -10000 result aborts the whole leveling.
				if (pos._flag2 == 2 && pos._outstrlist.Count != 0)
				{
					int xl = pos._xlevel;
					int yl = pos._ylevel;
					foreach (ConnInfo conninfo in pos._connarray)
					{
						int direction = DirectionCode(conninfo.StrInfo._inportdir, 0);
						int deltay0 = AssignUnitLevel(conninfo.StrInfo._siunit, conninfo.StrInfo, xl, yl, direction);
						if (deltay0 == -10000)
						{
							return;
						}
						yl += deltay0;
					}
				}
			}

			foreach (UnitPos pos in sourceunit)
			{
				if (pos._outstrlist.Count != 0)
				{
					StrInfo strinfo = pos._outstrlist[0];
					int deltay0 = AssignUnitLevel(strinfo._siunit, strinfo, xlev, ylev, 0);
					if (deltay0 == -10000)
					{
						return;
					}
					// Each source chain starting at column 0 takes at least one row.
					if (deltay0 == 0)
					{
						deltay0 = 1;
					}
					ylev += deltay0;
				}
			}

			foreach (UnitPos pos in sourceunit)
			{
				// A source never gets a level of its own, because the walk starts at its
				// successor, so it is excluded here.
				if (pos._ylevel == -9999 && pos._outstrlist.Count != 0)
				{
					pos._ylevel = -10000;
				}
			}

			foreach (UnitPos pos in _uposlist)
			{
				if (pos._ylevel == -9999)
				{
					// Units still unreached go to column xlev, which stays 0 here, at the first
					// free row from _maxylev upward. Passing direction -1 skips the step from a
					// predecessor.
					int y = _maxylev;
					while (CheckPoint(xlev, y) != 0)
					{
						y++;
					}
					if (AssignUnitLevel(pos, null, xlev, y, -1) == -10000)
					{
						return;
					}
				}
			}
		}

		private void LocateUnit(Flowsheet flowsheet)
		{
			foreach (UnitPos pos in _uposlist)
			{
				if (pos.Block != null)
				{
					double x = 0;
					double y = 0;
					Block block = pos.Block;
					if (!block.m_bUnplaced)
					{
						x = block.m_bx[0];
						y = block.m_by[0];
					}
					else if (pos._ylevel != -10000)
					{
						// Unplaced units get origin + level × spacing. The stored y is negated, so
						// higher levels give smaller m_by.
						x = _baseX + pos._xlevel * _FIELD_DELTA;
						block.m_bx[0] = (float)x;
						y = _baseY + pos._ylevel * _FIELD_DELTA;
						block.m_by[0] = -(float)y;
					}
					if (x > _maxX)
					{
						_maxX = x;
					}
					if (x < _minX)
					{
						_minX = x;
					}
					if (y > _maxY)
					{
						_maxY = y;
					}
					if (y < _minY)
					{
						_minY = y;
					}
				}
			}

			// Mesh bounds are the unit extent plus a margin of 6 on every side.
			flowsheet.m_Mesh.Initialize(_minX - 6, _maxX + 6, _maxY + 6, _minY - 6);

			foreach (UnitPos pos in _uposlist)
			{
				if (pos.Block != null && pos._ylevel != -10000)
				{
					Block block = pos.Block;
					if (block.m_bUnplaced)
					{
						block.m_bUnplaced = false;
					}
				}
			}
		}

		private int AssignUnitLevel(UnitPos upos, StrInfo info, int xlev, int ylev, int direction)
		{
			int deltay0, deltay1;
			int amp;
			int od, dir;
			int n, ic, m;

			// Recursive walk. It returns the total y shift it caused, or -10000 to unwind when the
			// target is reached. A visited or fixed unit adds nothing, which also stops cycles.
			if (upos == null)
			{
				return 0;
			}
			if (upos._flag2 == 1 || upos._flag2 == 2)
			{
				return 0;
			}
			// An outgoing terminal stream ends a chain and is excluded from placement.
			if (upos.Stream != null && upos._outstrlist.Count == 0)
			{
				upos._xlevel = 0;
				upos._ylevel = -10000;
				return 0;
			}
			n = upos._instrlist.Count;
			// Units with more than 10 inlets move right by n/10 columns; for example, 23 inlets
			// gives 2.
			if (n > 10)
			{
				xlev += n / 10;
			}
			deltay0 = 0;
			int old_x = xlev;
			int old_y = ylev;
			Block block = upos.Block;
			// Steps from the predecessor's level to this unit's level and reserves the cells there
			// before the downstream units are leveled.
			if (direction >= 0)
			{
				od = DirectionCode(info._outportdir, 1);
				deltay1 = GetNextLevel(block, direction, od, ref xlev, ref ylev, upos._flag2 == 3);
				SetRegion(block, xlev, ylev);
				deltay0 = deltay1;
			}
			if (_targetunit == -2 && upos._flag2 != 3)
			{
				upos._xlevel = xlev;
				upos._ylevel = ylev;
				_targetunit = upos._sequence;
				return -10000;
			}
			// The unit is marked visited before recursing, so a loop back to it returns 0.
			upos._flag2 = 1;
			upos._xlevel = xlev;
			ic = 0;
			if ((amp = upos._outstrlist.Count) > 10)
			{
				ic = amp / 10;
			}
			int where = 0;
			int where2 = 0, where3 = 0;
			int ix = 0;

			ic += where2;
			xlev += where3;
			foreach (ConnInfo conninfo in upos._connarray)
			{
				dir = DirectionCode(conninfo.StrInfo._inportdir, 0);
				m = 0;
				if (where != 0 && dir == 2)
				{
					m = -1;
				}
				else if (ix != 0 && dir == 3)
				{
					m = 1;
				}
				// Downstream units are leveled in connection order. Each child's shift pushes
				// later siblings further along y and is added to this unit's result.
				if ((deltay1 = AssignUnitLevel(conninfo.StrInfo._siunit, conninfo.StrInfo, xlev + ic, ylev + m, dir)) == -10000)
				{
					return -10000;
				}
				ylev += deltay1;
				deltay0 += deltay1;
			}

			// Only units without a fixed level are positioned here. If the walk moved them, they
			// probe increasing y levels until their whole footprint is free.
			if (upos._ylevel == -9999)
			{
				if (xlev != old_x || ylev != old_y)
				{
					while (CheckRegion(upos.Block, xlev, ylev) != 0)
					{
						ylev++;
					}
					SetRegion(upos.Block, xlev, ylev);
				}
				upos._xlevel = xlev;
				upos._ylevel = ylev;
			}
			if (upos._sequence == _targetunit)
			{
				return -10000;
			}
			return deltay0;
		}

		private int GetNextLevel(Block block, int dir1, int dir2, ref int x0, ref int y0, bool flag)
		{
			int deltay;
			// When flag is set (a fixed unit in target mode), the table step is taken without
			// collision checks.
			int deltax = Topology.deltax[dir1, dir2];
			int deltay0 = Topology.deltay[dir1, dir2];
			int newx = x0 + deltax;
			int newy = y0 + deltay0;

			deltay = 0;
			if (!flag)
			{
				// On a diagonal step, an occupied intermediate cell pushes the target one more
				// level in y.
				if (deltax != 0 && deltay0 != 0)
				{
					if ((dir1 >= 2 && CheckPoint(x0, newx) != 0) || (dir1 < 2 && CheckPoint(newx, y0) != 0))
					{
						newy++;
						deltay++;
					}
				}
				// Slides away from occupied cells: toward lower y when the step goes left,
				// otherwise toward higher y. The returned shift counts every slide.
				if (block != null)
				{
					while (CheckRegion(block, newx, newy) != 0)
					{
						if (deltax < 0)
						{
							deltay--;
							newy--;
						}
						else
						{
							deltay++;
							newy++;
						}
					}
				}
			}
			x0 = newx;
			y0 = newy;
			return deltay;
		}

		private void SetPoint(int x0, int y0)
		{
			// Maps a grid level to a bitmap cell, growing the mesh up to 12 times when the cell is
			// outside it. For example, (0,0) at size 256 gives x 32 and y 128, so part 2, byte 4,
			// bit 0x80.
			int x = x0 + _xoffset;
			int y = _yoffset - y0;

			for (int tries = 0; (((x < 0) || (y < 0)) || ((x >= _FIELD_SIZE) || (y >= _FIELD_SIZE))) && (tries < 12); tries++)
			{
				ExpandMesh();
				x = x0 + _xoffset;
				y = _yoffset - y0;
			}
			int part = y / _deltarow;
			int index = ((y % _deltarow) * _rowsize) + (x >> 3);
			if ((part >= 0) && (part < 4) && ((index >= 0) && (index < _meshsize)))
			{
				byte bits = _mesh[part][index];
				byte bit = mask[x % 8];
				_mesh[part][index] = (byte)(bits | bit);
			}
		}

		private void SetRegion(Block block, int x, int y)
		{
			double dist;
			if (block != null)
			{
				int xmin;
				int xmax;
				int ymin;
				int ymax;
				float left;
				float bottom;
				float right;
				float top;
				block.ObtainField(out left, out top, out right, out bottom);
				xmin = xmax = x;
				// The footprint grows by one cell for each whole spacing the block's field reaches
				// past its anchor. For example, left -6 adds two cells to the left (6 becomes 3.5,
				// then 1.0).
				dist = -((double)left);
				while (dist >= _FIELD_DELTA)
				{
					xmin--;
					dist -= _FIELD_DELTA;
				}
				for (dist = right; dist >= _FIELD_DELTA; dist -= _FIELD_DELTA)
				{
					xmax++;
				}
				ymin = ymax = y;
				dist = top;
				while (dist >= _FIELD_DELTA)
				{
					ymin--;
					dist -= _FIELD_DELTA;
				}
				dist = -((double)bottom);
				while (dist >= _FIELD_DELTA)
				{
					ymax++;
					dist -= _FIELD_DELTA;
				}
				for (int i = xmin; i <= xmax; i++)
				{
					for (int j = ymin; j <= ymax; j++)
					{
						SetPoint(i, j);
					}
				}
			}
			else
			{
				SetPoint(x, y);
			}
			// _maxylev follows the anchor row only, not the footprint.
			if (y > _maxylev)
			{
				_maxylev = y;
			}
		}

		private void CheckBound(double x, double y)
		{
			if (x > _maxX)
			{
				_maxX = x;
			}
			if (x < _minX)
			{
				_minX = x;
			}
			if (y > _maxY)
			{
				_maxY = y;
			}
			if (y < _minY)
			{
				_minY = y;
			}
		}

		private int CheckPoint(int x0, int y0)
		{
			int x = x0 + _xoffset;
			int y = _yoffset - y0;
			for (int tries = 0; ((x < 0) || (y < 0) || (x >= _FIELD_SIZE) || (y >= _FIELD_SIZE)) && (tries < 12); tries++)
			{
				ExpandMesh();
				x = x0 + _xoffset;
				y = _yoffset - y0;
			}
			// A cell still outside the mesh after the expansions counts as free.
			if ((x < 0) || (y < 0) || (x >= _FIELD_SIZE) || (y >= _FIELD_SIZE))
			{
				return 0;
			}
			int part = y / _deltarow;
			int index = ((y % _deltarow) * _rowsize) + (x >> 3);
			return (_mesh[part][index] & mask[x % 8]);
		}

		private int CheckRegion(Block block, int x, int y)
		{
			// Returns 1 when the anchor or any cell of the block's footprint, computed as in
			// SetRegion, is occupied.
			if (CheckPoint(x, y) != 0)
			{
				return 1;
			}
			else if (block == null)
			{
				return 0;
			}
			int xmin;
			int xmax;
			int ymin;
			int ymax;
			float left;
			float bottom;
			float right;
			float top;

			block.ObtainField(out left, out top, out right, out bottom);
			xmin = xmax = x;
			for (double dist = -((double)left); dist >= _FIELD_DELTA; dist -= _FIELD_DELTA)
			{
				xmin--;
			}
			for (double dist = right; dist >= _FIELD_DELTA; dist -= _FIELD_DELTA)
			{
				xmax++;
			}
			ymin = ymax = y;
			for (double dist = top; dist >= _FIELD_DELTA; dist -= _FIELD_DELTA)
			{
				ymin--;
			}
			for (double dist = -bottom; dist >= _FIELD_DELTA; dist -= _FIELD_DELTA)
			{
				ymax++;
			}
			for (int i = xmin; i <= xmax; i++)
			{
				for (int j = ymin; j <= ymax; j++)
				{
					if (CheckPoint(i, j) != 0)
					{
						return 1;
					}
				}
			}
			return 0;
		}

		private int DirectionCode(System.Drawing.Point point, int iotype)
		{
			int result = 0;

			// Vertical ports give 3 when Y < 0 and 2 otherwise. For horizontal ports an inlet
			// (iotype 0) maps left to 1 and right to 0, and an outlet maps them the other way
			// round; for example, (-1,0) as an inlet gives 1.
			if (point.X == 0)
			{
				if (point.Y < 0)
				{
					result = 3;
				}
				else
				{
					result = 2;
				}
			}
			else if (point.X < 0)
			{
				if (iotype == 1)
				{
					result = 0;
				}
				else
				{
					result = 1;
				}
			}
			else if (iotype == 1)
			{
				result = 1;
			}
			else
			{
				result = 0;
			}

			return result;
		}

		private void ExpandMesh()
		{
			byte[][] newMesh = new byte[4][];
			// Each expansion adds 64 columns and rows: 8 bytes to each row, 32 rows to each of the
			// four parts.
			_FIELD_SIZE += FIELD_INCREMENT;
			int rowsize = _FIELD_SIZE >> 3;
			int deltarow = _FIELD_SIZE >> 2;
			int length = rowsize * deltarow;
			for (int i = 0; i < 4; i++)
			{
				newMesh[i] = new byte[length];
				for (int m = 0; m < length; m++)
				{
					newMesh[i][m] = 0;
				}
			}
			// Old contents start 32 rows down and 1 byte (8 columns) in, which matches the
			// growth of the offsets.
			int index = (rowsize * (FIELD_INCREMENT >> 1)) + (FIELD_INCREMENT >> 6);
			int part = 0;
			// Converts the flat start offset into a part and an index within that part.
			while (index >= length)
			{
				index -= length;
				part++;
			}
			for (int j = 0; j < 4; j++)
			{
				byte[] oldPart = _mesh[j];
				int offset = 0;
				for (int k = 0; k < _deltarow; k++)
				{
					for (int n = 0; n < _rowsize; n++)
					{
						newMesh[part][index + n] = oldPart[offset + n];
					}
					offset += _rowsize;
					index += rowsize;
					if (index > length)
					{
						part++;
						index -= length;
					}
				}
			}
			// The offsets are recomputed so that existing levels still map onto the copied bits.
			_mesh = newMesh;
			_meshsize = length;
			_rowsize = rowsize;
			_deltarow = deltarow;
			_xoffset = _rowsize;
			_yoffset = _FIELD_SIZE >> 1;
		}
	}
}
