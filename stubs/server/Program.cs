// A plain stand-in for the game's server and its lobby web service, not a rebuilt server. It
// listens on loopback only: the lobby over HTTP (reached by the game through http_proxy) and two
// game servers, a plain one and a practice one, each over TCP and UDP on one port.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public static class Program {
	/// <summary>Arguments: lobby port, plain game port, practice game port.</summary>
	public static void Main(string[] args) {
		int lobby = args.Length > 0 ? int.Parse(args[0]) : 8086;
		int plain = args.Length > 1 ? int.Parse(args[1]) : 7001;
		int practice = args.Length > 2 ? int.Parse(args[2]) : 7002;
		string list = "[{\"name_en\":\"open rink\",\"host\":\"127.0.0.1\",\"port\":" + plain + "}," +
			"{\"name_en\":\"practice rink\",\"host\":\"127.0.0.1\",\"port\":" + practice + "}]";
		LobbyService service = new LobbyService(list, File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "logo.png")));

		new GameServer(plain, false).start();
		new GameServer(practice, true).start();
		TcpListener http = new TcpListener(IPAddress.Loopback, lobby);
		http.Start();
		Console.WriteLine("lobby on 127.0.0.1:" + lobby + ", game servers on " + plain + " and " + practice);
		for (;;) {
			TcpClient c = http.AcceptTcpClient();
			new Thread(() => service.answer(c)) { IsBackground = true }.Start();
		}
	}
}
