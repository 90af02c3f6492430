// A stand-in for Microsoft SQL Server: a small TDS 7.4 server for the System.Data.SqlClient of Mono 6.8 (the
// CoreFX managed client: PRELOGIN without encryption, LOGIN7, SQL batches, RPC for sp_executesql and stored
// procedures, transaction-manager requests, attention, MARS over SMP) that runs the T-SQL it receives on SQLite,
// one database file per database in the data folder. Identifiers and text compare case-insensitively, result
// columns carry the types the schema declares, and every answer comes from the data it holds. It runs the T-SQL
// that this project sends, logins, users, grants and database options included, and refuses any other
// statement, function or system procedure with an error, as SQL Server refuses what it does not know.
//
// Start: dotnet run --project stubs/sqlserver -- --port 14330 --data <folder>
// (listens on 127.0.0.1 only).

using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Nordenex.Stubs.SqlServer.Engine;
using Nordenex.Stubs.SqlServer.Tds;

namespace Nordenex.Stubs.SqlServer
{
	/// <summary>Reads the command line and accepts connections, one thread each.</summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			int port = 14330;
			string data = null;
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--port": port = int.Parse(args[i + 1]); break;
					case "--data": data = args[i + 1]; break;
					default:
						Console.Error.WriteLine("Unknown option " + args[i]);
						return 2;
				}
			}
			if (data == null)
			{
				Console.Error.WriteLine("Usage: sqlserver-standin --port 14330 --data <folder>");
				return 2;
			}
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			Server server = new Server(data);
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port + ", data in " + System.IO.Path.GetFullPath(data));
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				client.NoDelay = true;
				Thread thread = new Thread(() => new TdsConnection(client, server).Run()) { IsBackground = true };
				thread.Start();
			}
		}
	}
}
