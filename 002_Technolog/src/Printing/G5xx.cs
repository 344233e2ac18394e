using System;
using System.Net.Sockets;
using System.Text;

namespace Technolog.Printing
{
	/// <summary>
	/// Принтер этикеток G5xx в сети: команды языка принтера передаются строками (cp1251, с CR LF)
	/// по TCP на адрес и порт принтера.
	/// </summary>
	public class G5xx
	{
		const int CONNECT_TIMEOUT = 3000;

		readonly string addr;
		readonly int port;
		TcpClient client;

		public G5xx(string addr, int port)
		{
			this.addr = addr;
			this.port = port;
		}

		public void Connect()
		{
			Disconnect();
			var c = new TcpClient();
			bool connected;
			try
			{
				connected = c.ConnectAsync(addr, port).Wait(CONNECT_TIMEOUT);
			}
			catch (AggregateException ex)
			{
				c.Close();
				throw new Exception(string.Format("принтер {0}:{1}: {2}", addr, port, ex.InnerException.Message));
			}
			if (!connected)
			{
				c.Close();
				throw new Exception(string.Format("принтер {0}:{1} не отвечает", addr, port));
			}
			client = c;
		}

		public void Disconnect()
		{
			client?.Close();
			client = null;
		}

		/// <summary>
		/// Передаёт строки команд; пустые строки пропускаются
		/// </summary>
		public void SendBulk(string[] lines)
		{
			if (client == null)
				throw new Exception("нет соединения с принтером");
			var sb = new StringBuilder();
			foreach (string l in lines)
				if (l.Length > 0) sb.Append(l).Append("\r\n");
			byte[] b = Encoding.GetEncoding(1251).GetBytes(sb.ToString());
			client.GetStream().Write(b, 0, b.Length);
		}
	}
}
