using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

/// <summary>
/// Plays the game server's part on loopback (TCP, and UDP on the same port) with the exact bytes
/// that GameParser reads.
/// </summary>
public class FakeServer : IDisposable {
	public int port;
	public UdpClient udp;
	public IPEndPoint udpPeer;
	private Queue<string> unread = new Queue<string>();
	private TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
	private NetworkStream stream;
	private KeyedLines lines;
	private Client c;

	public FakeServer() {
		listener.Start();
		port = ((IPEndPoint) listener.LocalEndpoint).Port;
		udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
	}

	/// <summary>The game started with this server in the lobby's list, connected to it.</summary>
	public Client connect(string name = "rink") {
		Client.lobby.list = "[{\"name_en\":\"" + name + "\",\"host\":\"127.0.0.1\",\"port\":" + port + "}]";
		c = new Client();
		c.until(() => c.control(name) != null, "the server list");
		c.type("click connect");
		c.until(() => c.gg.net.connected, "the connection");
		stream = listener.AcceptTcpClient().GetStream();
		stream.ReadTimeout = 3000;
		lines = new KeyedLines(stream);
		Assert.Equal("V171,0", expect("V"));
		return c;
	}

	/// <summary>The lines that the client has sent since the last call.</summary>
	public List<string> drain() {
		List<string> got = new List<string>();
		while (stream.DataAvailable)
			got.Add(lines.read());
		got.ForEach(unread.Enqueue);
		return got;
	}

	/// <summary>Runs frames until the client sends a line starting with prefix; lines before it are passed over.</summary>
	public string expect(string prefix) {
		string found = null;
		c.until(() => {
			drain();
			while (found == null && unread.Count > 0) {
				string l = unread.Dequeue();
				if (l.StartsWith(prefix))
					found = l;
			}
			return found != null;
		}, "a line " + prefix);
		return found;
	}

	/// <summary>Runs frames until a datagram arrives; its cookie prefix is dropped.</summary>
	public byte[] receiveUDP() {
		c.until(() => udp.Available > 0, "a datagram");
		return udp.Receive(ref udpPeer).Skip(2).ToArray();
	}

	public void send(params object[] parts) {
		stream.Write(Wire.pack(parts));
	}

	/// <summary>Sends and runs frames until the client has read it all.</summary>
	public void deliver(params object[] parts) {
		send(parts);
		c.frames(0.1);
	}

	public void sendUDP(params object[] parts) {
		byte[] b = Wire.pack(parts);
		udp.Send(b, b.Length, udpPeer);
	}

	/// <summary>Y, S and a room list, as after the version line.</summary>
	public void welcome(short myid, params byte[][] rooms) {
		send('Y', Wire.pad("me", 10), 'S', myid, 'L', (short) rooms.Length);
		foreach (byte[] r in rooms)
			send(r);
		c.frames(0.1);
	}

	/// <summary>A room as listed after L; a single update sends 'R' before it.</summary>
	public static byte[] room(short cookie, string desc, string info, byte g1 = 0, byte g2 = 0, byte plr = 1, short spec = 0) {
		byte[] inf = Wire.pad(info, 2);
		return Wire.pack(g1, g2, (byte) desc.Length, desc, (byte) 0, (byte) 0, plr, (byte) 6, spec,
			(byte) 2, (byte) 3, (byte) 5, (byte) 9, inf, cookie);
	}

	/// <summary>A player's name: id, team, flags, 9-byte name.</summary>
	public static byte[] name(short id, byte team, byte flags, string name) {
		return Wire.pack('n', id, team, flags, Wire.pad(name, 9));
	}

	public static byte[] state(byte state, byte g1, byte g2, short elapsed) {
		return Wire.pack('G', state, g1, g2, (byte) 0, elapsed, (byte) 1, (byte) 3);
	}

	/// <summary>What the server sends on a join: titles, colours, no logo, the players, owner, boss, count, lobby state.</summary>
	public void join(params byte[][] players) {
		send('T', Wire.pad("Friday game", 31), Wire.pad("Hawks", 32), Wire.pad("Owls", 32));
		send('C', -1, -16776961, -16777216, -1645056, -16726016, -16777216, (byte) 0, (byte) 0);
		send('l', (byte) 0);
		foreach (byte[] p in players)
			send(p);
		deliver('o', (byte) 1, 'B', (byte) 0, 'N', (short) players.Length, state(0, 0, 0, 0));
	}

	/// <summary>Connected and welcomed as player 3, with room 6 "open ice" listed.</summary>
	public Client lobby(string name = "rink") {
		Client c = connect(name);
		welcome(3, room(6, "open ice", ""));
		return c;
	}

	/// <summary>Connected, in room 6 after pressing the button ("Join" or "Spectate").</summary>
	public Client joined(string button, params byte[][] players) {
		Client c = lobby();
		c.type("click public");
		c.type("click open ice");
		c.type("click " + button);
		Assert.Equal(button[0] + "6", expect(button.Substring(0, 1)));
		join(players);
		c.until(() => c.window("Friday game"), "the room lobby");
		return c;
	}

	/// <summary>Joined as player 3 on team 1 beside the given players, the game on.</summary>
	public Client game(params byte[][] players) {
		Client c = joined("Join", players.Prepend(name(3, 1, 0, "me")).ToArray());
		deliver(state(1, 0, 0, 0));
		return c;
	}

	public void Dispose() {
		c?.gg.net.setServer(null);
		udp.Close();
		listener.Stop();
	}
}
