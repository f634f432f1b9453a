namespace pfslib
{
	/// <summary>
	/// Conexão entre corrente e equipamento
	/// </summary>
	public class ConnInfo
	{
		/// <summary>
		/// Informação sobre a corrente
		/// </summary>
		private StrInfo _strinfo;
		/// <summary>
		/// Coordenada X do ponto de conexão
		/// </summary>
		private double _x;
		/// <summary>
		/// Coordenada Y do ponto de conexão
		/// </summary>
		private double _y;

		/// <summary>
		/// Construtor
		/// </summary>
		/// <param name="conn">Conexão</param>
		/// <param name="info">Corrente</param>
		public ConnInfo(StrConn conn, StrInfo info)
		{
			_strinfo = info;
			// A connection without a port keeps the origin as its connection point.
			Port port = conn.Port;
			if (port != null)
			{
				// The location comes from the port's icon, in the units that GetLocation returns.
				port.IconPort.GetLocation(out float wx, out float wy);
				_x = wx;
				_y = wy;
			}
			else
				_x = _y = 0.0;
		}

		/// <summary>
		/// Propriedade raw para informação de corrente
		/// </summary>
		public StrInfo StrInfo
		{
			get
			{
				return _strinfo;
			}
		}
	}
}
