/*
 * Graph node for the layout: it holds a block or a terminal stream, its incoming and outgoing
 * stream links, its outlet connections, its list order, its grid levels and a visit-state flag
 * that Topology reads and writes.
 */
using System.Collections.Generic;

namespace pfslib
{
	public class UnitPos
	{
		private Block _block;
		private Stream _stream;
		internal List<StrInfo> _instrlist;
		internal List<StrInfo> _outstrlist;
		internal List<ConnInfo> _connarray;
		internal int _sequence;
		internal int _xlevel;
		internal int _ylevel;
		internal int _flag2;

		public UnitPos(Block block, Stream stream)
		{
			_block = block;
			_stream = stream;

			_instrlist = new List<StrInfo>();
			_outstrlist = new List<StrInfo>();
			_connarray = new List<ConnInfo>();
		}

		public Block Block
		{
			get
			{
				return _block;
			}
		}

		public Stream Stream
		{
			get
			{
				return _stream;
			}
		}
	}
}
