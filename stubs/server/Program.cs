// A plain stand-in for the game's server and its lobby web service, not a rebuilt server. It
// listens on loopback only: the lobby over HTTP (reached by the game through http_proxy) and two
// game servers, a plain one and a practice one, each over TCP and UDP on one port.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public static class Program {
	/// <summary>Arguments: lobby port, plain game port, practice game port.</summary>
	public static void Main(string[] args) {
		int lobby = args.Length > 0 ? int.Parse(args[0]) : 8086;
		int plain = args.Length > 1 ? int.Parse(args[1]) : 7001;
		int practice = args.Length > 2 ? int.Parse(args[2]) : 7002;
		string list = "[{\"name_en\":\"open rink\",\"host\":\"127.0.0.1\",\"port\":" + plain + "}," +
			"{\"name_en\":\"practice rink\",\"host\":\"127.0.0.1\",\"port\":" + practice + "}]";
		byte[] logo = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "logo.png"));

		new GameServer(plain, false).start();
		new GameServer(practice, true).start();
		TcpListener http = new TcpListener(IPAddress.Loopback, lobby);
		http.Start();
		Console.WriteLine("lobby on 127.0.0.1:" + lobby + ", game servers on " + plain + " and " + practice);
		for (;;) {
			TcpClient c = http.AcceptTcpClient();
			new Thread(() => answer(c, list, logo)) { IsBackground = true }.Start();
		}
	}

	/// <summary>
	/// One GET: the server list, or the blank logo for any /logo/NAME.png. The request line may
	/// hold a whole URL, as a proxy gets it.
	/// </summary>
	private static void answer(TcpClient c, string list, byte[] logo) {
		using (c) {
			try {
				NetworkStream s = c.GetStream();
				StreamReader r = new StreamReader(s, Encoding.ASCII);
				string request = r.ReadLine();
				if (request == null)
					return;
				string path = new Uri(new Uri("http://lobby/"), request.Split(' ')[1]).AbsolutePath;
				while (!string.IsNullOrEmpty(r.ReadLine())) {}
				byte[] body = null;
				string type = "application/json";
				if (path == "/API/server/list") {
					body = Encoding.UTF8.GetBytes(list);
				} else if (path.StartsWith("/logo/") && path.EndsWith(".png")) {
					body = logo;
					type = "image/png";
				}
				string head = body == null ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0" :
					"HTTP/1.1 200 OK\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length;
				s.Write(Encoding.ASCII.GetBytes(head + "\r\nConnection: close\r\n\r\n"));
				if (body != null)
					s.Write(body);
				Console.WriteLine("lobby: " + path + (body == null ? " not found" : string.Empty));
			} catch (Exception e) {
				Console.WriteLine("lobby: " + e.Message);
			}
		}
	}
}
