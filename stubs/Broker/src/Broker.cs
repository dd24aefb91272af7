// Stand-in of the mail broker that delivers SyteRel's order mails: a small SMTP receiver on
// this machine that stores every mail it receives, headers and body, as a .eml file in a folder.
// Usage: Broker.exe <port> <folder>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Broker
{
	public class SmtpReceiver
	{
		private readonly TcpListener m_listener;
		private readonly string m_folder;

		public SmtpReceiver(int port, string folder)
		{
			m_folder = folder;
			Directory.CreateDirectory(folder);
			m_listener = new TcpListener(IPAddress.Loopback, port);
		}

		public int Port
		{
			get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
		}

		public static void Main(string[] args)
		{
			new SmtpReceiver(int.Parse(args[0]), args[1]).Run();
		}

		/// <summary>
		/// Starts listening and serves the connections on a background thread.
		/// </summary>
		public void Start()
		{
			m_listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void Run()
		{
			m_listener.Start();
			Serve();
		}

		private void Serve()
		{
			while (true)
			{
				TcpClient client = m_listener.AcceptTcpClient();
				new Thread(() => Session(client)) { IsBackground = true }.Start();
			}
		}

		private void Session(TcpClient client)
		{
			using (client)
			using (NetworkStream stream = client.GetStream())
			{
				StreamReader reader = new StreamReader(stream, Encoding.ASCII);
				StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
				writer.WriteLine("220 localhost broker ready");
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					string verb = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line.ToUpperInvariant();
					if (verb == "EHLO" || verb == "HELO")
						writer.WriteLine("250 localhost");
					else if (verb == "DATA")
					{
						writer.WriteLine("354 end with <CRLF>.<CRLF>");
						StringBuilder mail = new StringBuilder();
						while ((line = reader.ReadLine()) != null && line != ".")
							mail.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
						string name = DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff") + "-" + Guid.NewGuid().ToString("N") + ".eml";
						File.WriteAllText(Path.Combine(m_folder, name + ".tmp"), mail.ToString(), Encoding.ASCII);
						File.Move(Path.Combine(m_folder, name + ".tmp"), Path.Combine(m_folder, name));
						writer.WriteLine("250 stored");
					}
					else if (verb == "QUIT")
					{
						writer.WriteLine("221 bye");
						return;
					}
					else
						writer.WriteLine("250 ok");
				}
			}
		}
	}
}
