/*
 * Builds fixed colour tables once in the constructor and hands out pens, brushes and colour names
 * by integer colour code. A code of zero or more indexes the 28-entry base palette, taken from the
 * first three columns of PalRGB, while a negative code n selects entry -n-1 of a 26-step gradient.
 * GetPen and GetBrush each keep only the last object they built and return it again when asked for
 * the same code. The two-argument GetColor derives shaded variants from the palette for large
 * colour sets.
 */
using System;
using System.Drawing;

namespace pfslib {
	public class DrawTool {
		/// <summary>
		/// Base palette, one Color per PalRGB row.
		/// </summary>
		private Color[] m_colors;
		/// <summary>
		/// Gradient between the two RGB3D rows, reached through negative colour codes.
		/// </summary>
		private Color[] m_3Dcolors;
		private const int ColorCount = 26;

		/// <summary>
		/// Each row holds a base RGB triple in columns 0-2 and, in columns 3-5, the per-channel
		/// amount Calc subtracts when shading.
		/// </summary>
		private byte[,] PalRGB = new byte[,]
			{{0, 0, 0x80, 0, 0, 0x60},
			{0, 0x80, 0, 0, 0x60, 0},
			{0, 0x80, 0x80, 0, 0x40, 0x40},
			{0x80, 0, 0,   0x60, 0,  0},
			{0x80, 0, 0x80,  0x40, 0, 0x40},
			{0x80, 0x80, 0,  0x40, 0x40, 0},
			{0xC0, 0xC0, 0xC0,0x40, 0, 0},
			{0x78, 0x99, 0x80, 0x60, 0x96, 0x60},
			{0x00, 0x80, 0xD2,  0, 0, 0x52},
			{0x60, 0x60, 0xD2, 0, 0x60, 0x52},
			{0x00, 0xD2, 0x80,0, 0x52, 0},
			{0x80, 0xD2, 0x40,0,0x52, 0x40},
			{0x80, 0xD2, 0xD2,0, 0x52, 0x52},
			{0xD2, 0, 0x80,  0x52, 0, 0x52},
			{0xD2, 0x80, 0x40,0x52, 0, 0x40},
			{0xD2, 0xC0, 0xD2,0x16, 0x40,0x16},
			{0xD2, 0xD2, 0x80, 0, 0x52,0},
			{0, 0x40, 0x40, 0, 0x38, 0x38},
			{0x40, 0, 0x40,  0x38, 0, 0x38},
			{0x40, 0x40, 0,  0x38, 0x38, 0},
			{0, 0, 0xFF ,0, 0, 0xFA},
			{0, 0xFF, 0,0, 0x80, 0},
			{0, 0xFF, 0xFF, 0, 0x80, 0x80},
			{0xFF, 0, 0, 0x80, 0, 0},
			{0xFF, 0, 0xFF, 0x80, 0, 0x80},
			{0xFF, 0xFF, 0, 0x80, 0x80, 0},
			{0xFF, 0xE8, 0xE8, 0x2C, 0x16,0x64},
			{0xFF, 0xFF, 0xFF,0x14, 0x14, 0x14}};
		private byte[,] RGB3D = new byte[,] {
			{ 0, 0, 0 }, { 0xFF, 0xFF, 0xE6 }
		};
		/// <summary>
		/// Gradient length; negative codes from -1 to -26 are valid.
		/// </summary>
		private int m_N3Dcolors = 26;

		public DrawTool() {
			m_colors = new Color[28];
			byte r, g, b;
			float deltaR, deltaG, deltaB, scale2;
			for (int i = 0; i < 28; i++) {
				m_colors[i] = Color.FromArgb(PalRGB[i, 0], PalRGB[i, 1], PalRGB[i, 2]);
			}
			m_3Dcolors = new Color[m_N3Dcolors];
			deltaR = RGB3D[1, 0] - RGB3D[0, 0];
			deltaG = RGB3D[1, 1] - RGB3D[0, 1];
			deltaB = RGB3D[1, 2] - RGB3D[0, 2];
			float scale1, xx;
			for (int i = 0; i < m_N3Dcolors; i++) {
				// scale1 falls from 1 at i=0 to 0 at i=25, so scale2 runs from 0 to 1 along a
				// curve: the first entry is exactly the first RGB3D row and the last is the second
				// row.
				scale1 = (float)(m_N3Dcolors - 1 - i) / (float)(m_N3Dcolors - 1);
				xx = (float)Math.Sqrt(1 - scale1 * scale1);
				scale2 = (1 - scale1 + xx) * 0.5f;
				r = (byte)(deltaR * scale2 + RGB3D[0, 0]);
				g = (byte)(deltaG * scale2 + RGB3D[0, 1]);
				b = (byte)(deltaB * scale2 + RGB3D[0, 2]);
				m_3Dcolors[i] = Color.FromArgb(r, g, b);
			}
		}
		/// <summary>
		/// Only the most recent pen is cached, so alternating between two colours or widths builds
		/// a new Pen on every call.
		/// </summary>
		public Pen GetPen(int color, int width) {
			if (color == m_curPenColor &&
				width == m_curPenWidth)
				return m_curPen;
			Color c = color < 0 ? m_3Dcolors[0 - color - 1] : m_colors[color];
			m_curPen = new Pen(c, width);
			m_curPenColor = color;
			m_curPenWidth = width;
			return m_curPen;
		}
		public Brush GetBrush(int color) {
			if (color == m_curBrushColor)
				return m_curBrush;
			Color c = color < 0 ? m_3Dcolors[0 - color - 1] : m_colors[color];
			m_curBrush = new SolidBrush(c);
			m_curBrushColor = color;
			return m_curBrush;
		}
		public string GetColor(int color) {
			Color c = color < 0 ? m_3Dcolors[0 - color - 1] : m_colors[color];
			return c.Name;
		}
		public string GetColor(int color, int allCount) {
			// Maps any non-negative code into palette rows 1..26, e.g. 0 gives 21, 5 gives 26 and
			// 6 wraps to 1.
			int cIndex = (color + 20) % ColorCount + 1;
			if (allCount < ColorCount)
				return m_colors[cIndex].Name;
			// With 60 colours, rowCount is 3 and code 30 lands in shade row r=1 of palette row 25.
			int rowCount = (allCount / ColorCount) + 1;
			int r = color / ColorCount;
			byte red = Calc(cIndex, r, 0, rowCount);
			byte green = Calc(cIndex, r, 1, rowCount);
			byte blue = Calc(cIndex, r, 2, rowCount);
			Color c = Color.FromArgb(red, green, blue);
			return c.Name;
		}
		/// <summary>
		/// If a channel's base value a is non-zero, it is darkened by b*r/rowCount using integer
		/// division (a=200, b=80, r=1, rowCount=3 gives 174). A zero channel instead becomes r*6.
		/// </summary>
		private byte Calc(int c, int r, int i, int rowCount) {
			r = r % ColorCount;
			byte a = PalRGB[c, i];
			byte b = PalRGB[c, i + 3];
			if (a != 0)
				return (byte)(a - b * r / rowCount);
			return (byte)(r * 6);
		}

		/// <summary>
		/// The -100 sentinels keep the first GetPen or GetBrush call from matching the cache.
		/// </summary>
		private int m_curPenColor = -100;
		private int m_curPenWidth = -100;
		private int m_curBrushColor = -100;
		private Pen m_curPen = null;
		private Brush m_curBrush = null;
	}
}
