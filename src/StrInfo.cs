/*
 * Wraps one stream together with direction vectors for the ports at its two ends. Index 0 of
 * m_pPort feeds _inportdir and index 1 feeds _outportdir, each read through GetDirection when a
 * port is attached.
 */
using System.Drawing;

namespace pfslib
{
    // structure for ordering streams on tee icon
    public class StrInfo
    {
        private Stream _stream;
        internal UnitPos _sounit;
        internal UnitPos _siunit;
        internal Point _inportdir;
        internal Point _outportdir;
        public StrInfo(Stream stream)
        {
            _stream = stream;
            if (stream.m_pPort[0] != null && stream.m_pPort[0].Port != null)
                stream.m_pPort[0].Port.GetDirection(ref _inportdir, true);
            else
            {
                // Without an attached port at index 0, the inlet direction falls back to (1,0);
                // the outlet fallback below is its mirror, (-1,0).
                _inportdir.X = 1;
                _inportdir.Y = 0;
            }
            if (stream.m_pPort[1] != null && stream.m_pPort[1].Port != null)
                stream.m_pPort[1].Port.GetDirection(ref _outportdir, true);
            else
            {
                _outportdir.X = -1;
                _outportdir.Y = 0;
            }
        }
        public Stream Stream { get { return _stream; } }
    }
}
