using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The game as the start builds it, driven frame by frame through the host loop, with its output
/// captured. The lobby web service is played by a loopback HTTP responder reached through the
/// proxy setting.
/// </summary>
public class Client {
	public static readonly Lobby lobby = new Lobby();
	public Game game;
	public StringWriter output = new StringWriter();

	public Client() {
		Host.Out = TextWriter.Synchronized(output);
		game = Scene.Build();
		Host.Frame();
	}

	public Game.GameGUI gg { get { return Game.getGUI(); } }

	/// <summary>Applies one line of typed input, then runs a frame.</summary>
	public void type(string line) {
		Host.Apply(line);
		Host.Frame();
	}

	/// <summary>Runs frames until the condition holds; fails after five seconds.</summary>
	public void until(Func<bool> cond, string what) {
		Stopwatch sw = Stopwatch.StartNew();
		while (!cond()) {
			Assert.True(sw.Elapsed.TotalSeconds < 5, "timed out waiting for " + what + "\n" + output);
			Host.Frame();
			Thread.Sleep(5);
		}
	}

	public void frames(double seconds) {
		Stopwatch sw = Stopwatch.StartNew();
		while (sw.Elapsed.TotalSeconds < seconds) {
			Host.Frame();
			Thread.Sleep(5);
		}
	}

	public GuiControl control(string text) {
		return Host.Controls.FirstOrDefault(c => c.Text == text || (c.Options != null && c.Options.Contains(text)));
	}

	public bool shows(string text) {
		return control(text) != null;
	}

	public bool window(string title) {
		return Host.Controls.Any(c => c.Window == title);
	}

	public string text(string name) {
		return GameObject.Find(name).GetComponent<GUIText>().text;
	}
}

/// <summary>
/// The lobby stand-in's answers on loopback, with a logo of 120x96. Every HTTP request of the game
/// goes here as the proxy.
/// </summary>
public class Lobby : LobbyService {
	private TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

	public Lobby() : base("[]", png(120, 96)) {
		listener.Start();
		HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint) listener.LocalEndpoint).Port);
		// A test that holds the lock on the lobby keeps its answers back until it lets go.
		new Thread(() => { for (;;) { TcpClient t = listener.AcceptTcpClient(); lock (this) answer(t); } }) { IsBackground = true }.Start();
	}

	public static byte[] png(int w, int h) {
		byte[] b = new byte[33];
		new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 }.CopyTo(b, 0);
		b[18] = (byte) (w >> 8); b[19] = (byte) w;
		b[22] = (byte) (h >> 8); b[23] = (byte) h;
		return b;
	}
}
