// Part of the stand-in for the game server, not the real server: one game server on one loopback
// port (TCP, and UDP on the same port). It keeps rooms, players (the clients and a bot or two) and
// scores, answers each client command with the messages that GameParser parses, and runs a game
// as a puck moving in straight lines with bounces; a goal counts when the puck enters a goal
// mouth. No other game rules.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class GameServer {
	private const float GOAL_RIGHT = 724, GOAL_LEFT = 76, MOUTH = 26, CENTER_X = 400, CENTER_Y = 215;
	private const float WALL_X = 480, WALL_Y = 280, REACH = 14, SPEED = 150, TICK = 0.05f;
	private const int GAME_SECONDS = 120, MAX_GOALS = 5;

	class Player {
		public short id;
		public string name;
		public byte team;
		public bool ready, substitute;
		public float x, y, tx, ty, hold;
		public Conn conn;
	}

	class Conn {
		public short id;
		public string name;
		public NetworkStream stream;
		public Room room;
		public Player player;
		public IPEndPoint udpEnd;
		public bool udpWorks, boss;
		public int pingSeq, udpHash;
		public DateTime pingSent, nextPing = DateTime.MaxValue;

		public void send(params object[] parts) {
			byte[] b = Wire.pack(parts);
			lock (this) {
				try { stream.Write(b); } catch (Exception) {}
			}
		}
	}

	class Room {
		public short cookie;
		public string desc, info;
		public List<Player> players = new List<Player>();
		public List<Conn> spectators = new List<Conn>();
		public byte g1, g2, state;
		public DateTime started, resume, noPickupUntil;
		public float px = CENTER_X, py = CENTER_Y, vx, vy;
		public Player owner;
		public int[] colors = { -1645056, -16726016, -16777216, 0, -1, -16776961, -16777216, 0 };

		public IEnumerable<Conn> conns() {
			return players.Where(p => p.conn != null).Select(p => p.conn).Concat(spectators);
		}
	}

	private int port;
	private bool practice;
	private UdpClient udp;
	private readonly object world = new object();
	private List<Conn> conns = new List<Conn>();
	private List<Room> rooms = new List<Room>();
	private short nextId = 1, nextBot = 100, nextCookie = 1;
	private System.Random rng = new System.Random();

	public GameServer(int port, bool practice) {
		this.port = port;
		this.practice = practice;
		if (!practice) {
			addRoom("open ice", "");
			addRoom("team cup", "t");
			addRoom("bots only", "a");
		}
	}

	/// <summary>A room with a bot on team 2; a practice room has none.</summary>
	private Room addRoom(string desc, string info) {
		Room r = new Room { cookie = nextCookie++, desc = desc, info = info };
		rooms.Add(r);
		if (info == "P")
			return r;
		Player bot = new Player { id = nextBot++, team = 2, ready = true, x = 500, y = CENTER_Y };
		bot.name = "bot" + bot.id;
		r.players.Add(bot);
		return r;
	}

	public void start() {
		TcpListener tcp = new TcpListener(IPAddress.Loopback, port);
		tcp.Start();
		udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
		new Thread(() => { for (;;) { TcpClient c = tcp.AcceptTcpClient(); new Thread(() => serve(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
		new Thread(readUDP) { IsBackground = true }.Start();
		new Thread(() => { for (;;) { Thread.Sleep((int) (TICK * 1000)); lock (world) tick(); } }) { IsBackground = true }.Start();
	}

	private void serve(TcpClient c) {
		c.NoDelay = true;
		Conn conn;
		lock (world) {
			conn = new Conn { id = nextId++, stream = c.GetStream() };
			conn.name = "guest" + conn.id;
			conns.Add(conn);
		}
		KeyedLines lines = new KeyedLines(conn.stream);
		string line;
		try {
			while ((line = lines.read()) != null) {
				Console.WriteLine(port + " " + conn.name + ": " + line);
				lock (world) command(conn, line);
			}
		} catch (Exception e) {
			Console.WriteLine(port + " " + conn.name + ": " + e.Message);
		}
		lock (world) {
			leave(conn);
			conns.Remove(conn);
		}
		c.Close();
	}

	private void command(Conn conn, string line) {
		if (line.Length == 0)
			return;
		string arg = line.Substring(1);
		Player me = conn.player;
		switch (line[0]) {
		case 'V':
			conn.send('Y', Wire.pad(conn.name, 10), 'S', conn.id, roomList());
			conn.nextPing = DateTime.Now.AddSeconds(1);
			break;
		case 'p':
			if (arg.StartsWith(conn.pingSeq + ","))
				conn.send('r', (short) (DateTime.Now - conn.pingSent).TotalMilliseconds);
			break;
		case 'U':
			conn.udpWorks = false;
			if (arg == "1")
				conn.send('w', (short) (conn.id + 1000));
			break;
		case 'J':
		case 'S':
			Room room = rooms.FirstOrDefault(r => r.cookie.ToString() == arg);
			if (room != null)
				join(conn, room, line[0] == 'S');
			break;
		case 'C':
			if (conn.room != null)
				break;
			string[] f = arg.Split(',');
			Room made = practice ? addRoom("practice", "P") : addRoom(f[0] + " " + (f.Length > 1 ? f[1] : ""), "");
			if (f.Length > 7)
				made.colors = f[6].Split('/').Concat(f[7].Split('/')).Select(int.Parse).ToArray();
			conn.send('R', roomBody(made));
			conn.boss = true;
			join(conn, made, false);
			break;
		case 'r':
			if (me == null)
				break;
			me.ready = arg == "1";
			toRoom(conn.room, nameMsg(me));
			if (conn.room.state == 0 && conn.room.players.All(p => p.ready))
				startGame(conn.room);
			break;
		case 'c':
			if (me == null)
				break;
			me.team = (byte) (3 - me.team);
			toRoom(conn.room, nameMsg(me));
			break;
		case 'm':
			if (me != null) {
				string[] xy = arg.Split(',');
				me.tx = int.Parse(xy[0]);
				me.ty = int.Parse(xy[1]);
			}
			break;
		case 's':
			string[] shot = arg.Split(',');
			if (me != null && conn.room.owner == me)
				shoot(conn.room, me, int.Parse(shot[0]), int.Parse(shot[1]), 200 + int.Parse(shot[2]));
			if (me != null)
				toRoom(conn.room, 'd', me.id, (byte) 0);
			break;
		case 'd':
			if (me != null)
				toRoom(conn.room, 'd', me.id, (byte) (arg == "1" ? 1 : 0));
			break;
		case 'b':
			if (me != null)
				toRoom(conn.room, 'b', me.id, (byte) (arg == "1" ? 1 : 0));
			break;
		case 'P':
			Player mate = conn.room?.players.FirstOrDefault(p => p.name == arg && me != null && p.team == me.team);
			if (mate != null && conn.room.owner == me)
				shoot(conn.room, me, mate.x, mate.y, 300);
			break;
		case 'u':
			if (me == null)
				break;
			me.substitute = !me.substitute;
			conn.send('Z', (byte) (me.substitute ? 1 : 0));
			toRoom(conn.room, nameMsg(me));
			break;
		}
	}

	private void readUDP() {
		for (;;) {
			IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
			byte[] d;
			try { d = udp.Receive(ref from); } catch (SocketException) { continue; }
			if (d.Length < 3)
				continue;
			lock (world) {
				Conn conn = conns.FirstOrDefault(c => c.id + 1000 == (short) (d[0] | d[1] << 8));
				if (conn == null)
					continue;
				string text = Encoding.Latin1.GetString(d, 2, d.Length - 2);
				if (d[2] == 'w') {
					conn.udpEnd = from;
					conn.udpHash = rng.Next(1, int.MaxValue);
					sendUDP(conn, Wire.pack('P', conn.udpHash));
				} else if (d[2] == 'p' && text == "p" + conn.udpHash) {
					conn.udpWorks = true;
				} else if (d[2] == 'm' && d.Length >= 7 && conn.player != null) {
					conn.player.tx = (short) (d[3] | d[4] << 8);
					conn.player.ty = (short) (d[5] | d[6] << 8);
				}
			}
		}
	}

	private void sendUDP(Conn conn, byte[] b) {
		try { udp.Send(b, b.Length, conn.udpEnd); } catch (Exception) {}
	}

	private byte[] roomBody(Room r) {
		return Wire.pack(r.g1, r.g2, (byte) r.desc.Length, r.desc, (byte) 0, (byte) 0, (byte) r.players.Count, (byte) 8,
			(short) r.spectators.Count, (byte) 1, (byte) 3, (byte) (GAME_SECONDS / 60), (byte) MAX_GOALS, Wire.pad(r.info, 2), r.cookie);
	}

	private byte[] roomList() {
		return Wire.pack('L', (short) rooms.Count, rooms.Select(roomBody).SelectMany(b => b).ToArray());
	}

	private static byte[] nameMsg(Player p) {
		return Wire.pack('n', p.id, p.team, (byte) ((p.ready ? 1 : 0) | (p.substitute ? 4 : 0)), Wire.pad(p.name, 9));
	}

	private static byte[] stateMsg(Room r) {
		short elapsed = (short) (r.state == 0 ? 0 : (DateTime.Now - r.started).TotalSeconds);
		return Wire.pack('G', r.state, r.g1, r.g2, (byte) 0, elapsed, (byte) 1, (byte) 3);
	}

	private static byte[] print(string text, byte color) {
		return Wire.pack('z', (byte) text.Length, color, 0, (short) 0, 0, text);
	}

	private void toRoom(Room r, params object[] parts) {
		foreach (Conn c in r.conns())
			c.send(parts);
	}

	private void toLobby(Room r) {
		foreach (Conn c in conns.Where(c => c.room == null))
			c.send('R', roomBody(r));
	}

	/// <summary>Titles, colours, logo, every player's name, owner, boss, count and state.</summary>
	private void join(Conn conn, Room room, bool spectator) {
		leave(conn);
		conn.room = room;
		if (spectator) {
			room.spectators.Add(conn);
		} else {
			byte team = (byte) (room.players.Count(p => p.team == 1) <= room.players.Count(p => p.team == 2) ? 1 : 2);
			conn.player = new Player { id = conn.id, name = conn.name, team = team, conn = conn, x = team == 1 ? 300 : 500, y = CENTER_Y };
			conn.player.tx = conn.player.x;
			conn.player.ty = conn.player.y;
			toRoom(room, nameMsg(conn.player));
			room.players.Add(conn.player);
		}
		int[] c = room.colors;
		conn.send('T', Wire.pad(room.desc, 31), Wire.pad("Hawks", 32), Wire.pad("Owls", 32),
			'C', c[0], c[1], c[2], c[4], c[5], c[6], (byte) c[3], (byte) c[7], 'l', (byte) 13, "hawks.png?v=1");
		foreach (Player p in room.players)
			conn.send(nameMsg(p));
		if (spectator)
			conn.send('n', conn.id, (byte) 0, (byte) 0, Wire.pad(conn.name, 9));
		conn.send('o', (byte) 0, 'B', (byte) (conn.boss ? 1 : 0), 'N', (short) room.players.Count, stateMsg(room),
			print("welcome to " + room.desc, 2));
		toLobby(room);
	}

	private void leave(Conn conn) {
		Room room = conn.room;
		if (room == null)
			return;
		room.spectators.Remove(conn);
		if (conn.player != null) {
			room.players.Remove(conn.player);
			if (room.owner == conn.player)
				room.owner = null;
			toRoom(room, 'E', conn.player.id);
		}
		conn.room = null;
		conn.player = null;
		conn.boss = false;
		toLobby(room);
	}

	private void startGame(Room r) {
		r.state = 1;
		r.started = DateTime.Now;
		faceOff(r);
		toRoom(r, stateMsg(r), 'x', (byte) 8, print("the game is on", 0));
	}

	private void faceOff(Room r) {
		r.px = CENTER_X;
		r.py = CENTER_Y;
		r.vx = r.vy = 0;
		r.owner = null;
	}

	private void shoot(Room r, Player p, float tx, float ty, float speed) {
		float dx = tx - r.px, dy = ty - r.py, d = MathF.Max(1, MathF.Sqrt(dx * dx + dy * dy));
		r.vx = dx / d * speed;
		r.vy = dy / d * speed;
		r.owner = null;
		r.noPickupUntil = DateTime.Now.AddSeconds(0.3);
		p.conn?.send('o', (byte) 0);
		toRoom(r, 'A', p.id, (byte) 1, 'x', (byte) 1);
	}

	private void tick() {
		DateTime now = DateTime.Now;
		foreach (Conn c in conns.Where(c => now > c.nextPing)) {
			c.pingSeq = rng.Next(1, int.MaxValue);
			c.pingSent = now;
			c.nextPing = now.AddSeconds(3);
			c.send('P', c.pingSeq);
		}
		foreach (Room r in rooms.ToArray()) {
			if ((r.state == 2 || r.state == 3) && now > r.resume) {
				r.state = 1;
				faceOff(r);
				toRoom(r, stateMsg(r), 'x', (byte) 8);
			}
			if (r.state != 1)
				continue;
			movePlayers(r);
			movePuck(r, now);
			sendPositions(r);
			if ((now - r.started).TotalSeconds > GAME_SECONDS || r.g1 >= MAX_GOALS || r.g2 >= MAX_GOALS)
				endGame(r);
		}
	}

	/// <summary>Bots chase the puck, or carry it toward the other goal; clients go where they point.</summary>
	private void movePlayers(Room r) {
		foreach (Player p in r.players.Where(p => !p.substitute)) {
			if (p.conn == null) {
				p.tx = r.owner == p ? (p.team == 1 ? GOAL_RIGHT : GOAL_LEFT) : r.px;
				p.ty = r.owner == p ? CENTER_Y : r.py;
			}
			float dx = p.tx - p.x, dy = p.ty - p.y, d = MathF.Sqrt(dx * dx + dy * dy);
			float step = MathF.Min(d, SPEED * TICK);
			if (d > 0) {
				p.x += dx / d * step;
				p.y += dy / d * step;
			}
		}
	}

	private void movePuck(Room r, DateTime now) {
		if (r.owner != null) {
			Player o = r.owner;
			r.px = o.x + (o.team == 1 ? 8 : -8);
			r.py = o.y;
			o.hold += TICK;
			if (o.conn == null && o.hold > 1)
				shoot(r, o, o.team == 1 ? GOAL_RIGHT + 20 : GOAL_LEFT - 20, CENTER_Y, 400);
			return;
		}
		r.px += r.vx * TICK;
		r.py += r.vy * TICK;
		r.vx *= 0.98f;
		r.vy *= 0.98f;
		if (MathF.Abs(r.py - CENTER_Y) < MOUTH && (r.px > GOAL_RIGHT || r.px < GOAL_LEFT)) {
			goal(r, r.px > GOAL_RIGHT ? 1 : 2);
			return;
		}
		bool bounce = false;
		if (MathF.Abs(r.px - CENTER_X) > WALL_X) {
			r.vx = -r.vx;
			r.px = CENTER_X + MathF.Sign(r.px - CENTER_X) * WALL_X;
			bounce = true;
		}
		if (MathF.Abs(r.py - CENTER_Y) > WALL_Y) {
			r.vy = -r.vy;
			r.py = CENTER_Y + MathF.Sign(r.py - CENTER_Y) * WALL_Y;
			bounce = true;
		}
		if (bounce)
			toRoom(r, 'x', (byte) 7);
		if (now < r.noPickupUntil)
			return;
		Player near = r.players.Where(p => !p.substitute).OrderBy(p => (p.x - r.px) * (p.x - r.px) + (p.y - r.py) * (p.y - r.py)).FirstOrDefault();
		if (near != null && MathF.Abs(near.x - r.px) < REACH && MathF.Abs(near.y - r.py) < REACH) {
			r.owner = near;
			near.hold = 0;
			near.conn?.send('o', (byte) 1);
			toRoom(r, 'A', near.id, (byte) 0, 'x', (byte) 6);
		}
	}

	private void goal(Room r, int team) {
		if (team == 1) r.g1++; else r.g2++;
		r.state = (byte) (team == 1 ? 2 : 3);
		r.resume = DateTime.Now.AddSeconds(2);
		faceOff(r);
		toRoom(r, stateMsg(r), 'x', (byte) 4, 'x', (byte) 2, print("goal! Hawks " + r.g1 + " - " + r.g2 + " Owls", 3));
	}

	/// <summary>Puck and players: one UDP datagram where UDP works, else TCP 'p' and 's'.</summary>
	private void sendPositions(Room r) {
		byte[] puck = Wire.pack((short) r.px, (short) r.py, (short) 0, (short) (r.vx * 64), (short) (r.vy * 64));
		List<byte> sprites = new List<byte> { (byte) r.players.Count };
		foreach (Player p in r.players)
			sprites.AddRange(Wire.pack(p.id, (byte) 0xc0, (short) p.x, (short) p.y));
		foreach (Conn c in r.conns()) {
			if (c.udpWorks)
				sendUDP(c, Wire.pack('p', puck, 's', sprites.ToArray()));
			else
				c.send('p', puck, 's', sprites.ToArray());
		}
	}

	/// <summary>The buzzer, every player removed, then X and a fresh room list.</summary>
	private void endGame(Room r) {
		toRoom(r, 'x', (byte) 5, print("game over: Hawks " + r.g1 + " - " + r.g2 + " Owls", 3));
		foreach (Player p in r.players)
			toRoom(r, 'E', p.id);
		List<Conn> left = r.conns().ToList();
		r.players.RemoveAll(p => p.conn != null);
		r.spectators.Clear();
		r.state = 0;
		r.g1 = r.g2 = 0;
		faceOff(r);
		foreach (Conn c in left) {
			c.room = null;
			c.player = null;
			c.boss = false;
			c.send('X', roomList());
		}
		toLobby(r);
	}
}
