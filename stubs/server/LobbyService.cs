// Part of the stand-in for the lobby web service, not the real service: answers one GET with the
// server list as JSON, or with the blank logo for any /logo/NAME.png.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

public class LobbyService {
	public string list;
	public string lastPath;
	private byte[] logo;

	public LobbyService(string list, byte[] logo) {
		this.list = list;
		this.logo = logo;
	}

	/// <summary>
	/// The request line may hold a whole URL, as a proxy gets it; lastPath keeps it as sent.
	/// </summary>
	public void answer(TcpClient c) {
		using (c) {
			try {
				NetworkStream s = c.GetStream();
				StreamReader r = new StreamReader(s, Encoding.ASCII);
				string request = r.ReadLine();
				if (request == null)
					return;
				lastPath = request.Split(' ')[1];
				string path = new Uri(new Uri("http://lobby/"), lastPath).AbsolutePath;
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
