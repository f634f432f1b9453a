/*
 * Keeps a coarse occupancy bitmap of a rectangular area, where each grid cell holds one
 * horizontal-mark bit and one vertical-mark bit. The cells are stored as four cells per byte, in
 * fixed-size byte blocks tiled across the area. Initialize must run before any other method,
 * because it sets the cell size, the area bounds and the block layout. After that, the Map methods
 * set bits for rectangles and lines. CheckHLine, CheckVLine, CheckXY and CheckYX test whether a
 * line's cells are free of same-direction marks and count the crossings. The Search methods walk a
 * few cells from a point and stop at the first mark.
 */
namespace pfslib
{
	public class Mesh
	{
		/// <summary>
		/// Blocks of Bsize bytes; block (col, row) is at index row*ndx+col, and a cell's byte
		/// inside a block is dx*(row in block)+(byte column in block).
		/// </summary>
		byte[][] B;
		/// <summary>
		/// dx is the number of bytes in one block row, and dy is the number of cell rows in one
		/// block.
		/// </summary>
		int dx, dy;
		/// <summary>
		/// Cell counts across and up the area; valid cell indices run from 0 to lx-1 and from 0 to
		/// ly-1.
		/// </summary>
		int lx, ly;
		/// <summary>
		/// Base-2 logarithms of the number of blocks across (ndx) and up (ndy).
		/// </summary>
		int ndivx, ndivy;
		int ndx, ndy;
		/// <summary>
		/// Cells per block row, four per byte; for example, dx=40 gives 160.
		/// </summary>
		int lx2;
		int Bsize;
		int nB;    // number of blocks
		/// <summary>
		/// The leftmost cell of a byte (index&amp;3==0) uses the top two bits. mask sets both bits
		/// of a cell, which Dump shows as '+'.
		/// </summary>
		static byte[] mask = {  0xc0, 0x30, 0x0c, 0x03 };
		/// <summary>
		/// Horizontal-mark bit of each of the four cells in a byte.
		/// </summary>
		static byte[] hmask = { 0x80, 0x20, 0x08, 0x02 };
		/// <summary>
		/// Vertical-mark bit of each of the four cells in a byte.
		/// </summary>
		static byte[] vmask = { 0x40, 0x10, 0x04, 0x01 };

		/// <summary>
		/// Cell size in world units; Initialize may double it several times to bound memory.
		/// </summary>
		double MESH_DELTA;
		/// <summary>
		/// Bytes per block; Initialize sizes dx*dy so that it never exceeds this.
		/// </summary>
		const int BOSIZE = 6000;
		const double INIT_MESH = 0.01;
		/// <summary>
		/// Cells walked by the Search methods: NSTEPS when flag is 0, and NSTEPS2 otherwise, which
		/// also serves as the cells-per-byte divisor in Initialize.
		/// </summary>
		const int NSTEPS = 2;
		const int NSTEPS2 = 4;
		/// <summary>
		/// Cells the Search methods skip past the start point before walking, for a nonzero flag
		/// (LONGD) or a zero flag (SHORTD).
		/// </summary>
		const int LONGD = 3;
		const int SHORTD = 2;

		/// <summary>
		/// Lower-left corner of the area, so cell (0,0) sits at (bx,by).
		/// </summary>
		double bx,by;
		double bx2,by2;

		// wall thickness
		double DELTA;
		/// <summary>
		/// Half a cell, added before truncation so that coordinates round to the nearest cell: with
		/// DELTA 0.04, an offset of 0.05 gives 0.07/0.04=1.75, which is cell 1.
		/// </summary>
		double DEL;
		/// <summary>
		/// Fifth of a cell, used only to pull in the bounds reported by QueryBound.
		/// </summary>
		double DDEL;

		public Mesh()
		{
			MESH_DELTA = INIT_MESH;
			nB = 0;
			m_bNoCrossing = false;
		}

		bool m_bNoCrossing;
		public bool NoCrossing { set{ m_bNoCrossing = value; } }

		public double GetMeshDelta{ get{ return MESH_DELTA; } }

		// initialize to enclose the given region
		public void Initialize(double xl, double xr, double yt, double yb)
		{
			// Each edge is rounded to the nearest 0.1 before the corners are ordered.
			SnapToGrid(ref xl);
			SnapToGrid(ref xr);
			SnapToGrid(ref yt);
			SnapToGrid(ref yb);

			if(xl>xr)
			{
				double tmp = xr;
				xr = xl;
				xl = tmp;
			}
			if(yb>yt)
			{
				double tmp = yt;
				yt = yb;
				yb = tmp;
			}

			bx = xl;
			by = yb;
			bx2 = xr;
			by2 = yt;

			// Doubles the cell size until bytes (cells/4 across times rows) fall below 2e9, which
			// keeps the later int arithmetic in range.
			for(;;)	// limit MESH_DELTA
			{
				if((bx2-bx)/MESH_DELTA/NSTEPS2*((by2-by)/MESH_DELTA)<2e9)
					break;
				MESH_DELTA *= 2;
			}

			int count=0;
			int xblocksize, yblocksize;
			// Example: a 100x100 area at 0.01 needs 4169 blocks, and at 0.02 it needs 1043. At
			// 0.04, lx=2501 gives 626 bytes per row and 626*2501 bytes, which is 261 blocks; that
			// is no more than 300, so the loop stops.
			for(;;)	// limit memory usage
			{
				lx = (int)((bx2-bx)/MESH_DELTA)+1;
				ly = (int)((by2-by)/MESH_DELTA)+1;
				xblocksize = (lx-1)/NSTEPS2+1;
				yblocksize = (int)(((long)xblocksize*ly-1)/BOSIZE+1);
				if(yblocksize>300)
					MESH_DELTA *= 2;
				else
				{
					// The cell size can only exceed 0.04 with so few blocks here if the 2e9 loop
					// or an earlier call enlarged it. In that case the loop restarts once from
					// INIT_MESH, and count stops a second restart.
					if(MESH_DELTA>0.04 && yblocksize<10 && count==0
						)
					{
						count=1;
						MESH_DELTA = INIT_MESH;
					}
					else
						break;
				}
			}

			DELTA = MESH_DELTA;
			DEL = DELTA*0.5;
			DDEL = DELTA*0.2;

			// Picks a power-of-two block grid with at least yblocksize blocks. For 261, the row
			// count doubles first and then the steps alternate, ending at 16x32. That gives
			// dx=(625>>4)+1=40 and dy=(2500>>5)+1=79, and 3160 bytes fit in one block.
			for(;;)
			{
				ndivx = ndivy=0;
				int count2=0;
				for(;;)
				{
					int ndiv = (1<<ndivx)*(1<<ndivy);
					if(yblocksize<=ndiv) break;
					if(count2!=0)
						ndivx++;
					else
						ndivy++;
					count2 = 1-count2;
				}
				dx = (xblocksize-1>>ndivx)+1;
				lx2 = dx<<2;	// width in bits
				dy = (ly-1>>ndivy)+1;
				// If one block would exceed BOSIZE, the loop asks for one more block and
				// re-derives the grid.
				if(dx*dy<=BOSIZE) break;
				yblocksize++;
			}

			// create/delete blocks
			ndx = 1<<ndivx;
			ndy = 1<<ndivy;
			yblocksize = ndx*ndy;
			int i;
			// Existing blocks are zeroed, so a re-Initialize always starts from an empty bitmap.
			for(i=0 ; i<nB ; i++)
			{
				for(int j=0 ; j<BOSIZE ; j++)
					B[i][j] = 0;
			}
			// With the same block count, the cleared arrays are reused as they stand.
			if(yblocksize==nB) return;

			// Keeps as many old blocks as the new count allows and allocates only the extra ones.
			byte[][] newB = B;
			int to = (nB<yblocksize)?nB:yblocksize;
			B = new byte[yblocksize][];
			for(i=0 ; i<to ; i++)
			{
				B[i] = newB[i];
			}
			for(i=nB ; i<yblocksize ; i++)
			{
				B[i] = new byte[BOSIZE];
				for(int j=0 ; j<BOSIZE ; j++)
					B[i][j] = 0;
			}

			nB = yblocksize;
			Bsize = BOSIZE;
		}

		// snap to grid
		void SnapToGrid(ref double x)
		{
			const double CELLSIZE = 0.1;
			// Truncation toward zero after adding or subtracting half a cell rounds halves away
			// from zero: 1.26 gives 13.1, then 1.3, and -1.26 gives -13.1, then -1.3.
			if(x>0)
				x = (int)((x+CELLSIZE*0.5)/CELLSIZE)*CELLSIZE;
			else
				x = (int)((x-CELLSIZE*0.5)/CELLSIZE)*CELLSIZE; 
		}
	
		// get actual boundary
		public void QueryBound(ref float xl, ref float xr,
							ref float yb, ref float yt)
		{
			// Reports the area as bx-0.3 cell to bx2-0.7 cell, and likewise in y.
			xl = (float)(bx-DEL+DDEL);
			xr = (float)(bx2-DEL-DDEL);
			yb = (float)(by-DEL+DDEL);
			yt = (float)(by2-DEL-DDEL);
		}

		bool CheckBound(int x, int y)
		{
			if(x<0 || x>=lx || y<0 || y>=ly) return false;
			return true;
		}

		public void MapBlock(double x1, double y1, double x2, double y2)
		{
			// exchange x1 <-> x2
			if(x2<x1)
			{
				double tmp;
				tmp = x2; x2 = x1; x1 = tmp;
			}
			// exchange y1 <-> y2
			if(y2<y1)
			{
				double tmp;
				tmp = y2; y2 = y1; y1 = tmp;
			}

			// The swaps make yt the smaller row index, so rows run upward from y1 to y2.
			int xl = (int)((x1-bx+DEL)/DELTA);
			int xr = (int)((x2-bx+DEL)/DELTA);
			int yt = (int)((y1-by+DEL)/DELTA);
			int yb = (int)((y2-by+DEL)/DELTA);

			// If either corner falls outside the grid, nothing is marked. Truncation toward zero
			// also maps offsets a little below zero to cell 0.
			if(!CheckBound(xl, yt)) return;
			if(!CheckBound(xr, yb)) return;

			int b;
			// The block column comes from lx2 cells per block, and the block index adds ndx per
			// block row (row/dy shifted by ndivx).
			int blockx = xl/lx2;				// block x
			b = (yt/dy<<ndivx)+blockx;
			int y = yt%dy;				// line y
			int x;
			int x0 = (xl>>2)%dx;			// range x 
			int p = xl-lx2*blockx>>2;	// bit x
			int p2,bp;
			int v = dx*y;
			p2 = dx*y;
			int ix;
			for(ix=yt ; ix<=yb ; ix++)
			{
				x = x0;
				bp = v+p;
				int bb = b;
				int ib;
				for(ib=xl ; ib<=xr ; ib++)
				{
					// A new byte is needed after the cell with index&3==3. Past the last byte
					// column of a block, the walk moves to the next block to the right at the same
					// row (p2).
					B[bb][bp] |= mask[ib&3];
					if(ib==xr) break;
					if((ib&3)==3)
					{
						if(++x==dx)
						{
							x = 0;
							bb++;
							bp = p2;
						}
						else
							bp++;
					}
				}
				if(ix==yb) break;

				// Crossing the block's last row moves ndx blocks on, to the same block column one
				// block row up, and resets the row offsets to 0.
				if(++y==dy)
				{
					y = 0;
					p2 = 0;
					b += ndx;
					v = 0;
				}
				else
				{
					v += dx;
					p2 += dx;
				}
			}
		} 

		// if bInclusive, map [x1,x2+delta], [y,y+delta]
		// else           map [x1,x2], [y,y]
		public void MapHLine(double y, double x1, double x2,
							bool bInclusive = true)
		{
			// exchange x1 <-> x
			if(x2<x1)
			{
				double tmp;
				tmp = x2; x2 = x1; x1 = tmp;
				// When not inclusive, the cell at the caller's x2 end is dropped, whichever side
				// it lies on, because after a swap that end is x1.
				if(!bInclusive) x1 += DELTA;
			}
			else
				if(!bInclusive) x2 -= DELTA;

			int xl = (int)((x1-bx+DEL)/DELTA);
			int xr = (int)((x2-bx+DEL)/DELTA);

			int yy = (int)((y-by+DEL)/DELTA);

			if(!CheckBound(xl, yy)) return;
			if(!CheckBound(xr, yy)) return;

			int b;
			int blockx = xl/lx2;				// block x
			b = (yy/dy<<ndivx)+blockx;
			int x = (xl>>2)%dx;			// range x 
			int bp = dx*(yy%dy)+(xl - lx2*blockx>>2);	// bit x

			for(int ib=xl ; ib<=xr ; ib++)
			{
				B[b][bp] |= hmask[ib&3];
				if(ib==xr) break;
				if((ib&3)==3)
				{
					if(++x==dx)	// next block
					{
						x = 0;
						b++;
						// The next block starts at byte 0 of the same row.
						bp = (yy%dy)*dx;
					}
					else
						bp++;
				}
			}
		} 

		// if bInclusive, map [x,x+delta], [y1,y2+delta]
		// else           map [x,x], [y1,y2]
		public void MapVLine(double x, double y1, double y2,
							bool bInclusive = true)
		{
			// exchange y1 <-> y2
			if(y2<y1)
			{
				double tmp;
				tmp = y2; y2 = y1; y1 = tmp;
				if(!bInclusive) y1 += DELTA;
			}
			else
				if(!bInclusive) y2 -= DELTA;

			int y1i = (int)((y1-by+DEL)/DELTA);
			int y2i = (int)((y2-by+DEL)/DELTA);

			int xx = (int)((x-bx+DEL)/DELTA);

			if(!CheckBound(xx, y1i)) return;
			if(!CheckBound(xx, y2i)) return;

			int b;
			int blockx = xx/lx2;					// block x
			b = (y1i/dy<<ndivx)+blockx;
			int y = y1i%dy;						// range x 
			int bp = dx*y+(xx - lx2*blockx>>2);		// bit x
			// A single bit in a single column, so the mask stays fixed for the whole walk.
			byte bmask = vmask[xx&3];

			for(int iy=y1i ; iy<=y2i ; iy++)
			{
				B[b][bp] |= bmask;
				if(iy==y2i) break;
				if(++y==dy)	// next block
				{
					y = 0;
					b += ndx;
					// In the next block row up, the walk restarts at row 0 in the same byte
					// column.
					bp = (xx-blockx*lx2)>>2;
				}
				else
					bp += dx;
			}
		} 

		int CheckPoint(float x, float y, int flag)
		{
			// Returns 1 when the cell at (x,y) is inside the area and lacks the mark chosen by
			// flag: horizontal for 0, vertical otherwise. Otherwise it returns 0.
			if(x<bx || x>bx2-DELTA) return 0;
			if(y<by || y>by2-DELTA) return 0;

			int x1 = (int)((x-bx+DEL)/DELTA);
			int y1 = (int)((y-by+DEL)/DELTA);

			if(!CheckBound(x1,y1)) return 0;

			int b;
			int blockx = x1/lx2;				// block x
			b = (y1/dy<<ndivx)+blockx;
			int bp = dx*(y1%dy)+(x1-lx2*blockx>>2);	// bit x

			byte mask = B[b][bp];

			if(flag==0)
			{
				if((mask&hmask[x1&3])!=0) return 0;
			}
			else
			{
				if((mask&vmask[x1&3])!=0) return 0;
			}
			return 1;
		}

		int CheckRegion(float x, float y,
						float x2, float y2)
		{
			// Returns -1 for out-of-area input, 0 if any cell in the rectangle has a vertical
			// mark, and 1 otherwise; horizontal marks are not tested.
			if(x<bx || x2>bx2-DELTA) return -1;
			if(y<by || y2>by2-DELTA) return -1;

			int xl = (int)((x-bx+DEL)/DELTA);
			int xr = (int)((x2-bx+DEL)/DELTA);
			int yt = (int)((y-by+DEL)/DELTA);
			int yb = (int)((y2-by+DEL)/DELTA);

			if(!CheckBound(xl, yt)) return -1;
			if(!CheckBound(xr, yb)) return -1;

			int b,iy;
			int blockx = xl/lx2;				// block x
			int row,col;
			int p = (xl>>2)%dx;			// range x 
			int p2 = (xl-lx2*blockx>>2);	// bit x
			for(iy=yt ; iy<=yb ; iy++)
			{
				// The block and row are recomputed for each row, so crossing into a new block row
				// needs no special step.
				b = (iy/dy<<ndivx)+blockx;
				row = iy%dy;
				byte mask;
				int bp = dx*row+p2;
				mask = B[b][bp];
				col = p;
				int ix;
				for(ix=xl ; ix<=xr ; ix++)
				{
					if((mask&vmask[ix&3])!=0) return 0;
					if(ix==xr) break;
					if((ix&3)==3)
					{
						if(++col==dx)
						{
							col = 0;
							bp = dx*row;
							mask = B[++b][bp];
						}
						else
							mask = B[b][++bp];
					}
				}
			}
			return 1;
		}

		// lines ends don't intersect
		// 0 - no hit
		// 1 - horizontal
		// >1 - horizontal + vertical (cross y)
		public int CheckHLine(float y, float x1, float x2)
		{
			// Returns 0 if the row is outside the area or any cell on it already has a horizontal
			// mark. Otherwise it returns 1 plus the cells carrying a vertical mark.
			if(y<by || y>by2-DELTA) return 0;

			if(x2<x1)
			{
				float tmp = x2;
				x2 = x1;
				x1 = tmp;
			}

			if(x1<bx || x2>bx2-DELTA) return 0;

			int xl = (int)((x1-bx+DEL)/DELTA);
			int xr = (int)((x2-bx+DEL)/DELTA);

			int yy = (int)((y-by+DEL)/DELTA);

			if(!CheckBound(xl, yy)) return 0;
			if(!CheckBound(xr, yy)) return 0;

			int b;
			int blockx = xl/lx2;				// block x
			b = (yy/dy<<ndivx)+blockx;
			int x = (xl>>2)%dx;			// range x 
			int row = dx*(yy%dy);
			int bp = row + (xl - lx2*blockx>>2);	// bit x
			int ix;
			byte mask;

			mask = B[b][bp];
			int retval = 0;
			for(ix=xl ; ix<=xr ; ix++)
			{
				if((mask&hmask[ix&3])!=0) return 0;
				// With NoCrossing set, crossings go uncounted and a free line always yields 1.
				if(!m_bNoCrossing && (mask&vmask[ix&3])!=0)
				{
					retval++;
				}
				if(ix==xr) break;
				if((ix&3)==3)
				{
					if(++x==dx)
					{
						x = 0;
						bp = row;
						mask = B[++b][bp];
					}
					else
						mask = B[b][++bp];
				}
			}
			// Example: ten free cells with vertical marks at two of them return 3.
			return retval+1;
		}

		// lines ends don't intersect
		// 0 - no hit
		// 1 - vertical
		// >1 - vertical + horizontal (cross x)
		public int CheckVLine(float x, float y1, float y2)
		{
			if(x<bx || x>bx2-DELTA) return 0;
			if(y2<y1)
			{
				float tmp = y2;
				y2 = y1;
				y1 = tmp;
			}
			if(y1<by || y2>by2-DELTA) return 0;

			int yt = (int)((y1-by+DEL)/DELTA);
			int yb = (int)((y2-by+DEL)/DELTA);

			int xx = (int)((x-bx+DEL)/DELTA);

			if(!CheckBound(xx, yt)) return 0;
			if(!CheckBound(xx, yb)) return 0;

			int b;
			int blockx = xx/lx2;				// block x
			b = (yt/dy<<ndivx)+blockx;
			int y = yt%dy;					// range x 
			int xoff = (xx-lx2*blockx)>>2;			// bit x
			int bp = dx*y+xoff;
			byte mask,vm,hm;

			mask = B[b][bp];
			vm = vmask[xx&3];
			hm = hmask[xx&3];

			int retval=0;
			int iy;
			for(iy=yt ; iy<=yb ; iy++)
			{
				// Any vertical mark in the column makes the line invalid, and each horizontal mark
				// counts as a crossing.
				if((mask&vm)!=0) return 0;
				if(!m_bNoCrossing && (mask&hm)!=0) retval++;
				if(iy==yb) break;

				if(++y==dy)	// next block
				{
					y = 0;
					b += ndx;
					bp = xoff;
					mask = B[b][bp];
				}
				else
				{
					bp += dx;
					mask = B[b][bp];
				}
			}
			return retval+1;
		}

		// 2-stroke search
		public float SearchLeft(float x, float y, int flag)
		{
			// iy holds the row and ix the column. The search starts LONGD or
			// SHORTD cells away and walks at most n cells, stopping before a horizontal mark.
			int i;
			int iy = (int)((y-by+DEL)/DELTA);
			int ix = (int)((x-bx+DEL)/DELTA);
			// Example with flag 1: the point is in cell 20 and the start is 17. Walking left
			// checks cells 16, 15, 14 and 13. A horizontal mark at 16 leaves ix=16, which is
			// stepped back to 17; no mark ends at 13, which is stepped back to 14. The start cell
			// itself is never tested.
			if(flag!=0) ix -= LONGD;
			else ix -= SHORTD;
			if(!CheckBound(ix, iy)) return x;
			if(ix<0) ix = 0;
			int start = ix;

			int b;
			int blockx = ix / lx2;				// block x
			b = (iy/dy<<ndivx)+blockx;
			int l = (ix>>2)%dx;			// range x 
			int bp = dx*(iy%dy);	// bit x
			if(b<0) b=0;
			if(b>=nB) b=nB-1;
			bp += ix-lx2*blockx>>2;
			byte mask = B[b][bp];

			int n;
			n = (flag!=0) ? NSTEPS2 : NSTEPS;
			for(i=0 ; i<n ; i++)
			{
				if((ix&3)==0)
				{
					// Before leaving the first cell of a byte, the walk loads the byte to the
					// left; from byte column 0 it moves to the last byte of the same row in the
					// block to the left.
					if(l--==0)
					{
						l = dx-1;
						if(b>0)
						{
							bp = bp+dx-1;
							mask=B[--b][bp];
						}
					}
					else
						mask=B[b][--bp];
				}
				if(--ix<0 || (mask&hmask[ix&3])!= 0)
					break;
			}
			// The walk stops on the marked or edge cell, so the result steps back one cell toward
			// the start. It is then clamped so that it never passes x to the right.
			if(ix<start) ix++;

			float ret = (float)(ix*DELTA+bx);
			if(ret>x) ret=x;
			return ret;
		}

		public float SearchRight(float x, float y, int flag)
		{
			int i;
			int iy = (int)((y-by+DEL)/DELTA);
			int x1 = (int)((x-bx+DEL)/DELTA);
			// Mirror of SearchLeft: the walk goes right past cell lx or a horizontal mark, and the
			// result is clamped to be no less than x.
			if(flag!=0) x1 += LONGD;
			else x1 += SHORTD;
			if(!CheckBound(x1, iy)) return x;
			if(x1>lx) x1=lx;
			int start = x1;

			int b;
			int blockx = x1 / lx2;				// block x
			b = (iy/dy<<ndivx)+blockx;
			int l = (x1>>2)%dx;			// range x 
			int rowstart = dx*(iy%dy);
			int bp = rowstart;	// bit x
			if(b<0) b=0;
			if(b>=nB) b=nB-1;
			bp += x1-lx2*blockx>>2;
			byte mask = B[b][bp];

			int n;
			n = (flag!=0) ? NSTEPS2 : NSTEPS;
			for(i=0 ; i<n ; i++)
			{
				if((x1&3)==3)
				{
					// Past the last byte column, the walk moves to byte 0 of the same row in the
					// next block, unless this is the last block.
					if(++l==dx)
					{
						l = 0;
						if(b<nB-1)
						{
							bp = rowstart;
							mask=B[++b][bp];
						}
					}
					else
						mask=B[b][++bp];
				}
				if(++x1==lx || (mask&hmask[x1&3])!= 0)
					break;
			}
			if(x1>start) x1--;

			float ret = (float)(x1*DELTA+bx);
			if(ret<x) ret=x;
			return ret;
		}

		public float SearchUp(float x, float y, int flag)
		{
			int i;
			int iy = (int)((y-by+DEL)/DELTA);
			int ix = (int)((x-bx+DEL)/DELTA);
			if(flag!=0) iy += LONGD;
			else iy += SHORTD;
			// Walks upward through the column testing vertical marks, with the same step-back and
			// clamping as the horizontal searches.
			if(!CheckBound(ix, iy)) return y;
			if(iy>ly) iy=ly;
			int start = iy;

			int b;
			int blockx = ix / lx2;				// block x
			b = (iy/dy<<ndivx)+blockx;
			int l = iy%dy;			// bit y
			int xoff = (ix-blockx*lx2)>>2;	// bit x
			int bp = xoff;
			if(b<0) b=0;
			if(b>=nB) b=nB-1;
			bp += dx*l;
			byte mask = B[b][bp];
			byte vm = vmask[ix&3];

			int n;
			n = (flag!=0) ? NSTEPS2 : NSTEPS;
			for(i=0 ; i<n ; i++)
			{
				if(++iy==ly) break;
				if(++l==dy)
				{
					l = 0;
					// In the block row above, the walk restarts at row 0 in the same byte column.
					b+=ndx;
					if(b<nB)
					{
						bp = xoff;
						mask = B[b][bp];
					}
				}
				else
				{
					bp += dx;
					mask=B[b][bp];
				}
				if((mask&vm)!=0) break;
			}
			if(iy>start) iy--;

			float ret = (float)(iy*DELTA+by);
			if(ret<y) ret=y;
			return ret;
		}

		public float SearchDown(float x, float y, int flag)
		{
			int i;
			int iy = (int)((y-by+DEL)/DELTA);
			int ix = (int)((x-bx+DEL)/DELTA);
			if(flag!=0) iy -= LONGD;
			else iy -= SHORTD;
			if(!CheckBound(ix, iy)) return y;
			if(iy<0) iy=0;

			int b;
			int start = iy;
			int blockx = ix / lx2;					// block x
			b = (iy/dy<<ndivx)+blockx;
			int l = iy%dy;						// range x 
			int xoff = (ix - blockx*lx2)>>2;			// bit x
			int bp = xoff;
			if(b<0) b=0;
			if(b>=nB) b=nB-1;
			bp += dx*l;
			byte mask = B[b][bp];
			byte vm = vmask[ix&3];

			int n;
			n = (flag!=0) ? NSTEPS2 : NSTEPS;
			for(i=0 ; i<n ; i++)
			{
				if(--iy<0) break;
				if(l--==0)
				{
					l = dy-1;
					b-=ndx;
					if(b>=0)
					{
						// In the block row below, the walk resumes at its top row, dy-1.
						bp = dx*(dy-1)+xoff;
						mask = B[b][bp];
					}
				}
				else
				{
					bp -= dx;
					mask=B[b][bp];
				}
				if((mask&vm)!=0) break;
			}
			if(iy<start) iy++;

			float ret = (float)(iy*DELTA+by);
			if(ret>y) ret=y;
			return ret;
		}

		// horizontal then vertical
		// if the return value is > 0
		// then horizontal line part X[x,x2],Y[y2],Z[y] actually exists
		public int CheckXY(float x, float y, float x2, float y2)
		{
			// Both legs must be free, and the shared crossing count is added: an H result of 3 and
			// a V result of 2 give 4, meaning three crossings. A vertical mark at the corner
			// (x2,y) is counted by CheckHLine but rejected by CheckVLine, so it fails the whole
			// path.
			int iret;
			if((iret = CheckHLine(y, x, x2))!=0)
			{
				int iret2;
				if((iret2 = CheckVLine(x2, y, y2))!=0)
					return iret+iret2-1;
			}
			return 0;
		}
		// vertical then horizontal
		public int CheckYX(float x, float y, float x2, float y2)
		{
			int iret;
			// The vertical leg runs at x from y to y2, then the horizontal leg runs at y2 from x
			// to x2.
			if((iret = CheckVLine(x, y, y2))!=0)
			{
				int iret2;
				if((iret2 = CheckHLine(y2, x, x2))!=0)
					return iret+iret2-1;
			}
			return 0;
		}

		// dump the mesh bitmap to a text file
		public void Dump(string filename)
		{
			System.IO.StreamWriter f = new System.IO.StreamWriter(filename);

			// One text line per cell row, starting from the bottom row (by), block row by block
			// row; each line spans every block column, padding cells included.
			for(int iy = 0; iy<ndy ; iy++)
				for(int ly=0 ; ly<dy ; ly++)
				{
					for(int ix=0 ; ix<ndx ; ix++)
					{
						int b = iy*ndx+ix;
						int p = ly*dx;
						for(int lx=0 ; lx<dx ; lx++)
						{
							byte mask = B[b][p+lx];
							string s = "";
							for(int i=0 ; i<4 ; i++)
							{
								// Takes each cell's two bits from the top: '+' means both, '-'
								// horizontal only, '|' vertical only, and a space means none.
								int mask2 = mask>>(6-i*2)&0x03;
								string s2 = " ";
								if(mask2==0x03) s2 = "+";
								else if(mask2==0x02) s2 = "-";
								else if(mask2==0x01) s2 = "|";
								s += s2;
							}
							f.Write(s);
						}
					}
					f.WriteLine();
				}
			f.Close();
		}
	}
}
