/*
 * Runs the client side of a game network protocol: it opens a TCP connection (plain, or as an HTTP
 * stream request), optionally adds a UDP channel, and turns incoming bytes into calls on a
 * GameReceiver. TCP input goes through a table-driven state machine: each state named in the table
 * waits for a fixed or given number of bytes, then calls its handler. A handler may chain into a
 * follow-up state and leave its header fields in statedata; otherwise parsing returns to the
 * one-byte command state. Update drives everything once per frame: reconnecting, re-enabling UDP,
 * flushing delayed sound effects and draining both sockets.
 */
using UnityEngine;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System;

public class GameParser: MonoBehaviour {

	/// <summary>
	/// Stays -1 until Start; connect only skips the socket policy prefetch when this is 0.
	/// </summary>
	private int isWebPlayer = -1;

	/// <summary>
	/// Width in bytes of player ids on the wire; parseIdAt and several state lengths in init depend
	/// on it.
	/// </summary>
	private int idlen = 2;
	private Stream stream;
	public Jersey jersey;

	private int inptr, inlen;

	protected GameReceiver receiver;

	public const int	SA_X=1;
	public const int	SA_Y=2;
	public const int	SA_DIR=3;
	public const int	SA_SPEED=4;
	public const int	SA_SDIR=5;
	public const int	SA_SLEN=6;
	public const int	SA_FACING=7;
	public const int	SA_VZ=8;
	public const int	SA_Z=9;

	public const int	GS_LOBBY=0;
	public const int	GS_GAME_ON=1;
	public const int	GS_GOAL1=2;
	public const int	GS_GOAL2=3;
	public const int	GS_STARTING=4;
	public const int	GS_ENDING=5;

	protected const int	SFX_SHOT=1;
	protected const int	SFX_GOAL=2;
	protected const int	SFX_POST=3;
	protected const int	SFX_NET=4;
	protected const int	SFX_GAME_END=5;
	protected const int	SFX_GOT=6;
	protected const int	SFX_RINK=7;
	protected const int	SFX_WHISTLE=8;

	private Encoding latin1 = Encoding.GetEncoding(28591);

	private int VERSION = 171;

	private float wait_until, elapsed;
	private Queue udpout;
	public bool connected = false;

	public Server server;
	private int proto;

	/// <summary>
	/// Zero means outgoing TCP lines are sent unencoded; after the first ping it holds the rolling
	/// key that fuzz advances for each byte.
	/// </summary>
	private int fuzzkey;

	/// <summary>
	/// Room table keyed by room cookie; it is replaced on each connect and on exit.
	/// </summary>
	private Hashtable rooms;

	protected bool want_udp = true;
	protected bool udp_works = false;
	private bool udp_enabled = false;
	private string state = string.Empty;
	protected int policyport = 843;

	/// <summary>
	/// Starts at -5 so that the 5 second re-enable check in Update passes on the first connected
	/// frame.
	/// </summary>
	private float last_udp = -5;

	private UdpClient uc;
	private short udp_cookie;
	/// <summary>
	/// Server endpoint used for TCP and for connecting the UDP socket; readUDP overwrites it with
	/// each datagram's sender.
	/// </summary>
	private IPEndPoint ep, udpreceive;

	private readonly object sendLock= new object();

	private float last_connect = -5;

	/// <summary>
	/// Field initializers such as idlen run before this body, so init sizes the id-based states
	/// with idlen = 2.
	/// </summary>
	public GameParser() {
		states= init();
	}

	/// <summary>
	/// Disconnects when switching to a different server or clearing it; readStream reconnects on a
	/// later frame once a server is set and stream is null.
	/// </summary>
	public void setServer(Server s) {
		if (server != s || s == null) {
			try {
				disconnect();
			}
			catch (Exception) {}
		}
		server= s;
	}

	/// <summary>
	/// receiver has to be assigned before Start runs, or the component throws.
	/// </summary>
	public void Start() {
		isWebPlayer = Application.isWebPlayer ? 1 : 0;
		if (receiver == null)
			throw new Exception("GameParser: receiver not set");
	}

	public void Update() {
		now = Time.time;
		elapsed += Time.deltaTime;
		// Retries UDP every 5 seconds while connected; setUDP returns at once if UDP is already
		// enabled.
		if (connected && Time.time - last_udp > 5.0F)
			setUDP(true);

		// Both fields count seconds of frame time; while wait_until is ahead of elapsed, sounds
		// and network input are not processed this frame.
		if (wait_until > elapsed) {
			return;
		}
		// Flushes a held shot or rink sound if no puck update has released it within 0.1 seconds.
		if (pending_sfx != 0 && Time.time - pending_time > 0.1)
			unpendSfx();

		readStream();
		while (uc != null && uc.Available > 0)
			readUDP();
	}

	/// <summary>
	/// Appends a newline and XORs each byte before the first newline with the low byte of fuzzkey,
	/// advancing the key once per byte. The key persists across calls, so the peer must decode
	/// every line in the same order.
	/// </summary>
	private byte[] fuzz(string s) {
		try {
		s = s + '\n';
		byte[] b = latin1.GetBytes(s);
		for (int i = 0; i < b.Length; i++) {
			byte c = b[i];
			// Ends encoding at the first newline, so a newline inside s leaves the rest of the
			// line unencoded.
			if (c == '\n') {
				i = b.Length;
			} else {
				fuzzkey ^= 0x40000000;
				// Flips bit 30, then rotates the low 31 bits left by one: the old bit 30 moves to
				// bit 0.
				fuzzkey = (int) (((fuzzkey & 0x3fffffff) << 1) & 0xfffffffe) | (fuzzkey >> 30);
				byte d = (byte) (c ^ (fuzzkey & 0xff));
				// A result of 0 or newline would clash with the line framing, so that byte is sent
				// unchanged, although the key has still advanced.
				if (d != 0 && d != '\n')
					b[i]= d;
			}
		}
		return b;
		} catch (Exception e) { Debug.Log(e); }
		return new byte[0];
	}

	private int getChar() {
		return stream.ReadByte();
	}

	/// <summary>
	/// Reads a string whose length is given by the byte at off.
	/// </summary>
	private string parseStringAt(byte[] buf, int off) {
		return parseStringAt(buf, off + 1, buf[off]);
	}

	/// <summary>
	/// Cuts the string at the first zero byte: setting len to i ends the loop. Example: bytes
	/// 'A','B',0,'C' with len 4 give "AB".
	/// </summary>
	private string parseStringAt(byte[] buf, int off, int len) {
		for (int i = 0; i < len; i++) {
			byte c = buf[off + i];
			if (c == 0) {
				len= i;
			}
		}
		return latin1.GetString(buf, off, len);
	}

	/// <summary>
	/// Writes byte by byte and then flushes. A write error logs and disconnects, unless the stream
	/// was already cleared.
	/// </summary>
	private void sendbytes(byte[] b) {
		try {
			for (int i = 0; i < b.Length; i++) {
				stream.WriteByte(b[i]);
			}
			stream.Flush();
		} catch (Exception e) {
			if (stream == null)
				return;
			Debug.Log(e);
			disconnect();
		}
	}

	public void send(string s) { send(s, 0); }
	/// <summary>
	/// The lock keeps the line write and the key change together. newfuzz takes effect after this
	/// line is sent, so the ping reply itself goes out under the old key.
	/// </summary>
	private void send(string s, int newfuzz) {
		lock (sendLock) {
			if (fuzzkey == 0) {
				sendbytes(latin1.GetBytes(s + '\n'));
					} else {
						sendbytes(fuzz(s));
			}
			if (newfuzz != 0)
				fuzzkey = newfuzz;
		}
	}

	private int pending_sfx;
	private float pending_time, now;

	/// <summary>
	/// Delivers the held sound effect and clears it, so it plays only once.
	/// </summary>
	private void unpendSfx() {
		receiver.receiveSfx(pending_sfx);
		pending_sfx= 0;
	}

	private TcpClient client;

	private void connect() {
		print("connect()");
		// Allows one attempt per 5 seconds; last_connect starts at -5 so the first attempt
		// proceeds.
		if (Time.time - last_connect < 5.0F)
			return;
		last_connect = Time.time;
		string host = server.host;
		int port = server.port;
		try {
			print("net starting isWeb=" + isWebPlayer);
			if (isWebPlayer != 0) {
				print("prefetching socket policy " + host + ":" + policyport);
				bool all = Security.PrefetchSocketPolicy(host, policyport, 3000);
				Debug.Log("prefetch=" + all);
			}
			client = new TcpClient();
			ep = new IPEndPoint(IPAddress.Parse(host), port);
			fuzzkey = 0;
			client.NoDelay = true;
			client.Client.NoDelay = true;
			client.Connect(ep);
			Debug.Log("client=" + client);
			stream = client.GetStream();
			Debug.Log("stream=" + stream);

			// proto 1 requests an HTTP stream, and the response headers are read byte by byte
			// until the first blank line, which marks their end.
			if (proto == 1) {
				string httphdr = "GET /tv/stream.cgi HTTP/1.0\r\nHost: " + host + "\r\n\r\n";
				byte[] buf2 = latin1.GetBytes(httphdr);
				for (int i = 0; i < buf2.Length; i++)
					stream.WriteByte(buf2[i]);
				Debug.Log("sent HTTP");

				string hh = string.Empty;
				for (;;) {
					char c;
					int b = getChar();
					// The server closed the stream before the blank line.
					if (b == -1)
						throw new EndOfStreamException();
					c = (char) b;
					hh += c;
					if (c == '\n') {
						hh = hh.TrimEnd();
						if (hh == string.Empty)
							break;
						hh = string.Empty;
					}
				}
			}
			else {
				// The normal protocol starts with a version handshake, here "V171,0", sent
				// unencoded because fuzzkey was just reset.
				send ("V" + VERSION + ",0");
			}
		} catch (Exception e) {
			print ("*** connection failed: " + e);
			Debug.Log ("e=" + e);
			// Clearing stream makes readStream call connect again on later frames, subject to the
			// 5 second throttle.
			client.Close();
			stream= null;
			return;
		}

		// State is reset only after the handshake succeeded; parsing always begins in "cmd" with
		// an empty buffer.
		rooms= new Hashtable();
		connected = true;
		receiver.receiveConnection(true);

		stateread = 0;
		statelen = 0;
		beginState("cmd");

		// A 1 ms read timeout keeps blocking reads short; readStream also reads only while
		// DataAvailable reports bytes.
		stream.ReadTimeout = 1;
	}

	private void beginState(string ss) { beginState(ss, -1); }

	/// <summary>
	/// A varlen of -1 means the state's own length from the table is used. States with len -1 need
	/// a non-negative varlen, or the connection is dropped.
	/// </summary>
	private void beginState(string ss, int varlen) {
		State st= (State) states[ss];
		if (st == null) {
			Debug.Log("beginState unknown " + ss + " code=" + (int) ss[0] + " prev=" + prev + " prev2=" + prev2);
			disconnect();
			return;
		}
		int slen= st.len;
		if (slen == -1)
			slen = varlen;
		if (slen < 0) {
			Debug.Log("beginState " + ss + ": invalid len " + slen);
			disconnect();
			return;
		}
		// The buffer only grows, so it can be longer than statelen; handlers must rely on
		// statelen, not buf.Length.
		if (statebuf == null || statebuf.Length < slen)
			statebuf= new byte[slen];
		statelen= slen;
		state = ss;
	}

	private void readStream() {
		// With no stream but a server set, this frame is spent on a connect attempt.
		if (stream == null && server != null) {
			connect();
			return;
		}
		if (client == null)
			return;
		if (!client.Connected)
			disconnect();
		if (stream == null)
			return;
		if (state == null)
			return;
		if (server == null) {
			disconnect();
			return;
		}
		for (;;) {
			// A handler's failed send may have disconnected.
			if (stream == null)
				return;
			State st= (State) states[state];
			if (st == null) {
				Debug.Log("illegal state: " + state);
				disconnect();
				return;
			}
			int len= statelen;
			// Fills the current state's buffer from whatever bytes have arrived. A partly filled
			// state keeps stateread and resumes on the next frame.
			while (((NetworkStream) stream).DataAvailable && stateread < len) {
				int c = stream.ReadByte();
				if (c == -1) {
					disconnect();
					return;
				}
				statebuf[stateread++]= (byte) c;
			}

			// Zero-length states such as "Q" and "X" complete at once without reading any bytes.
			if (stateread >= len) {
				// state is nulled first, so that a handler which calls beginState can be told
				// apart from one that does not.
				state = null;
				try {
					st.handler(statebuf);
				} catch (Exception e) { Debug.Log(e); }
				stateread= 0;
				// A handler that did not chain a follow-up state returns parsing to the next
				// command byte. The loop keeps handling messages until the data runs out.
				if (state == null) {
					beginState ("cmd");
				}
			} else {
				break;
			}
		}
	}

	private byte cmd;
	private int prev, prev2;
	/// <summary>
	/// Shared receive buffer, reused for every state.
	/// </summary>
	private byte[] statebuf;
	private int stateread, statelen;
	/// <summary>
	/// Carries the header of a two-part message (PrintData, RoomData, SpriteData or a length) from
	/// its first handler to the follow-up state.
	/// </summary>
	private object statedata;

	/// <summary>
	/// prev and prev2 keep the last two commands only for the unknown-state log in beginState.
	/// </summary>
	private void stCmd(byte[] buf) {
		prev2 = prev;
		prev = cmd;
		cmd = buf[0];
		// With the top bit set, the byte announces a raw packet: bit 6 marks a long length, and
		// bits 0-5 are the length or its low part. Example: 0x85 starts a 5-byte "pack"; 0xC3 goes
		// to "longpack" with 3 kept.
		if ((cmd & 0x80) != 0) {
			int len2 = (cmd & 0x3f);
			if ((cmd & 0x40) != 0) {
				statedata = len2;
				beginState("longpack");
			} else {
				beginState ("pack", len2);
			}
		} else {
			// Any other byte names a state by its character, so unknown command bytes disconnect
			// in beginState.
			beginState (string.Empty + (char)cmd);
		}
	}

	private void stNumPlayers(byte[] buf) {
		int num = parseWordAt(buf, 0);
		receiver.receiveNumPlayers(num);
	}

	private void stMyName(byte[] buf) {
		string name = parseStringAt(buf, 0, 10);
		receiver.receiveMyName(name);
	}

	/// <summary>
	/// 12-byte header: len, color, 4-byte sender, 2-byte ts and 4-byte hash, all little-endian.
	/// Then "z2" reads len bytes of text.
	/// </summary>
	private void stPrint(byte[] buf) {
		PrintData pd = new PrintData();
		pd.len = buf[0];
		pd.color = buf[1];
		pd.sender = parseLongAt(buf, 2);
		pd.ts = parseWordAt(buf, 6);
		pd.hash = parseLongAt(buf, 8);
		statedata = pd;
		beginState("z2", pd.len);
	}

	private void stPrint2(byte[] buf) {
		PrintData pd = (PrintData) statedata;
		receiver.receivePrint(parseStringAt(buf, 0, pd.len), pd.color, pd.sender, pd.ts, pd.hash);
	}

	public void disconnect() {
		// The receiver is told of the drop only if connected was set, so repeated calls notify
		// once.
		if (connected)
			receiver.receiveConnection(false);
		connected = false;
		try {
			if (uc != null)
				uc.Close();
		} catch (Exception e) { Debug.Log (e); }
		uc = null;
		udp_enabled = false;
		try {
			if (stream != null)
				stream.Close();
		} catch (Exception e) { Debug.Log (e); }
		stream = null;
	}

	public void sendUDP(string s) {
		sendUDP(latin1.GetBytes(s));
	}

	protected void sendUDP(byte[] b) {
		if (uc == null)
			return;
		// Every datagram starts with the two-byte cookie from stUdpCookie, low byte first.
		byte[] b2 = new byte[b.Length + 2];
		b2[0] = (byte) (udp_cookie & 0xff);
		b2[1] = (byte) (udp_cookie >> 8);
		for (int i = 0; i < b.Length; i++)
			b2[i + 2] = b[i];
		// Sends right away when the queue is empty; queued packets are sent one per completion in
		// sentUDP.
		if (udpout.Count == 0)
			uc.BeginSend(b2, b2.Length, new AsyncCallback(sentUDP), null);
		else
			udpout.Enqueue(b2);
	}

	/// <summary>
	/// Ends the finished send and starts the next queued packet, if any.
	/// </summary>
	private void sentUDP(IAsyncResult res) {
		// disconnect() may have closed the client meanwhile.
		try {
			uc.EndSend(res);

			byte[] b = udpout.Count > 0 ? (byte[]) udpout.Dequeue() : null;
			if (b != null)
				uc.BeginSend(b, b.Length, new AsyncCallback(sentUDP), null);
		} catch (Exception e) { Debug.Log(e); }
	}

	/// <summary>
	/// want_udp must equal enable and the state must differ, else nothing changes. If no socket can
	/// be created, want_udp is cleared, which stops the retries in Update.
	/// </summary>
	public void setUDP(bool enable) {
		if (want_udp != enable)
			return;
		if (udp_enabled == enable)
			return;
		udp_works= false;
		last_udp = Time.time;
		if (!enable) {
			send("U0");
		} else {
			if (uc == null)
				uc = createUDP();
			if (uc == null) {
				enable = false;
				want_udp = false;
				return;
			}
			send("U1");
		}
		udp_enabled = enable;
		Debug.Log ("udp enabled=" + enable);
	}

	private UdpClient createUDP() {
		UdpClient u = null;
		// Binds to the first free local port from 9010 to 9100 and connects it to the server
		// endpoint. The outgoing queue is created together with the socket.
		for (int port= 9010; port <= 9100; port++) {
			try {
				udpreceive = new IPEndPoint(IPAddress.Any, port);
				u = new UdpClient(udpreceive);
				u.Connect(ep);
				udpout= new Queue();
				return u;
			} catch (Exception e) {
				Debug.Log(e);
			}
		}

		Debug.Log ("UDP fail");
		return null;
	}

	/// <summary>
	/// Layout at off: the 's' byte, a count byte, then per sprite a 2-byte id, a flag byte and only
	/// the fields whose flag bits are set. Bits 0x80 to 0x08 each add 2 bytes, 0x04 and 0x02 one
	/// byte each.
	/// </summary>
	private void udpSprites(byte[] p, int off) {
			int n = p[off + 1];
			off += 2;
			for (int i = 0; i < n; i++) {
				int sid = parseWordAt(p, off);
				off += 2;
				byte info = p[off++];
				if ((info & 0x80) != 0) {
					// Coordinates are offset and scaled: x word 412 gives (412-400)/12 = 1.0.
					receiver.receiveSpriteAttr(sid, SA_X, (parseWordAt(p, off) - 400) / 12.0F);
					off += 2;
				}
				if ((info & 0x40) != 0) {
					receiver.receiveSpriteAttr(sid, SA_Y, (parseWordAt(p, off) - 215) / 12.0F);
					off += 2;
				}
				if ((info & 0x20) != 0) {
					receiver.receiveSpriteAttr(sid, SA_DIR, (parseWordAt(p, off) / 1024.0F));
					off += 2;
				}
				if ((info & 0x10) != 0) {
					receiver.receiveSpriteAttr(sid, SA_SPEED, (parseWordAt(p, off) / 256.0F));
					off += 2;
				}
				if ((info & 0x08) != 0) {
					receiver.receiveSpriteAttr(sid, SA_SDIR, (parseWordAt(p, off) / 1024.0F));
					off += 2;
				}
				if ((info & 0x04) != 0) {
					receiver.receiveSpriteAttr(sid, SA_SLEN, p[off++] / 5.0F);
				}
				if ((info & 0x02) != 0) {
					// The facing byte maps onto a full circle: 64 gives 360*64/256 = 90.
					receiver.receiveSpriteAttr(sid, SA_FACING, 360 * p[off++] / 256.0F);
				}
			}
	}

	/// <summary>
	/// Ten bytes of signed words. Positions use the same offset and scale as sprites, z is divided
	/// by 128, and velocities by 64*12.
	/// </summary>
	private void udpPuck(byte[] p, int off) {
			short x = parseWordAt(p, off);
			short y = parseWordAt(p, off + 2);
			short z = parseWordAt(p, off + 4);
			short vx = parseWordAt(p, off + 6);
			short vy = parseWordAt(p, off + 8);
			float x2 = (x - 400.0F) / 12.0F;
			float y2 = (y - 215.0F) / 12.0F;
			float z2 = (z / 128.0F);
			float vx2 = (vx / 64.0F) / 12.0F;
			float vy2 = (vy / 64.0F) / 12.0F;
			receiver.receivePuck(x2, y2, z2, vx2, vy2);
			// A puck update releases a held shot or rink sound, so that sound lines up with the
			// puck movement.
			if (pending_sfx != 0)
				unpendSfx();

			// An 's' right after the puck fields means sprite data is appended to the same
			// datagram.
			if (p.Length >= off + 11) {
				if (p[off + 10] == 's') {
					udpSprites(p, off + 10);
				}
			}
	}

	private void udpPing(byte[] b) {
		int t = parseLongAt(b, 1);
		byte seq = b[5];
		Debug.Log("udp ping reply: t=" + t + " seq=" + seq);
	}

	private int parseLongAt(byte[] b, int i) {
		return (int) parseULongAt(b, i);
	}

	/// <summary>
	/// Little-endian: bytes 01 00 00 80 give 0x80000001; parseLongAt reinterprets that as a signed
	/// int.
	/// </summary>
	private uint parseULongAt(byte[] b, int i) {
		return (uint) (b[i] | (((uint) b[i + 1]) << 8) | (((uint) b[i + 2]) << 16) | (((uint) b[i + 3]) << 24));
	}

	/// <summary>
	/// Ids take one or two bytes depending on idlen.
	/// </summary>
	private short parseIdAt(byte[] b, int i) {
		if (idlen == 2)
			return parseWordAt(b, i);
		else
			return b[i];
	}

	/// <summary>
	/// Little-endian signed: 34 12 gives 0x1234, and FF FF gives -1.
	/// </summary>
	private short parseWordAt(byte[] b, int i) {
		return (short) (b[i] | (b[i + 1] << 8));
	}

	private void readUDP() {
		// Blocks until a datagram arrives; Update only calls this while bytes are available.
		byte[] data = uc.Receive(ref ep);
		int cmd = data[0];
		switch (cmd) {
		// Echoing the hash back confirms to the server that UDP packets reach this client.
		case 'P': // udp enable packet - echoes hash
			int hash = parseLongAt(data, 1);
			sendUDP ("p" + hash);
			udp_works = true;
			Debug.Log ("udp works");
			break;
		case 's': // player position changes
			udpSprites(data, 0);
			break;
		case 'p': // puck
			udpPuck(data, 1);
			break;
		case 'x': // ping reply
			udpPing(data);
			break;
		default:
			string s = "unknown UDP: ";
			for (int i = 0; i < data.Length; i++)
				s += data[i] + " ";
			Debug.Log(s);
			break;
		}
	}

	/// <summary>
	/// Keeps the cookie for later UDP headers. Announcing it over UDP only goes out once the UDP
	/// socket exists.
	/// </summary>
	private void stUdpCookie(byte[] buf) {
		udp_cookie = parseWordAt (buf, 0);
		if (want_udp)
			sendUDP ("w" + udp_cookie);
	}

	private void stPing(byte[] buf) {
		uint sq= parseULongAt(buf, 0);
		// Replies with the sequence number and the elapsed time in ms, e.g. 2.5 s gives 2500. The
		// sequence number then becomes the new fuzz key.
		send("p" + (int) sq + "," + (int) (1000 * elapsed), (int) sq);
	}

	private void stPingReply(byte[] buf) {
		int t= parseWordAt(buf, 0);
		receiver.receivePingReply(t);
	}

	/// <summary>
	/// Sets the number of "R"/"R2" pairs that follow.
	/// </summary>
	private void stRoomList(byte[] buf) {
		roomlistlen = parseWordAt(buf, 0);
		// An empty list has no rooms to read.
		if (roomlistlen > 0)
			beginState("R");
	}

	Hashtable states;
	int roomlistlen, spritelistlen;

	private void stRoom(byte[] buf) {
		RoomData rd= new RoomData();
		rd.score1 = buf[0];
		rd.score2 = buf[1];
		rd.dlen = buf[2];
		statedata = rd;
		// The second part holds the dlen-byte description plus 14 fixed bytes: two flags, two
		// player bytes, a 2-byte spectator count, four game bytes, two info chars and a 2-byte
		// cookie.
		beginState("R2", rd.dlen + 14);
	}

	private void stRoom2(byte[] buf) {
		RoomData rd= (RoomData) statedata;
		string desc = parseStringAt(buf, 0, rd.dlen);
		int off= rd.dlen;
		bool havepass = buf[off++] != 0;
		bool islocked = buf[off++] != 0;
		int plr = buf[off++];
		// The player count is a signed byte: 255 becomes -1.
		if (plr > 127)
			plr -= 0x100;
		int plrmax = buf[off++];
		int spec = parseWordAt(buf, off);
		off += 2;
		int period = buf[off++];
		int maxperiod = buf[off++];
		int duration = buf[off++];
		int maxgoals = buf[off++];
		string info = string.Empty;
		byte[] latinbuf = new byte[2];
		latinbuf[0]= buf[off++];
		latinbuf[1]= buf[off++];
		// A leading zero shifts the second char forward, so a single char arrives in slot 0.
		if (latinbuf[0] == 0) { latinbuf[0] = latinbuf[1]; latinbuf[1]= 0x00; }
		char[] latinstr = latin1.GetChars(latinbuf);
		// The byte 0xef in either slot is shown as "(r)" instead of its Latin-1 character.
		if (latinbuf[0] == 0xef) {
			info += "(r)";
			latinstr[0]= '\0';
		}
		if (latinbuf[1] == 0xef) {
			info += "(r)";
			latinstr[1]= '\0';
		}
		if (latinstr[0] != '\0')
			info += latinstr[0];
		if (latinstr[1] != '\0')
			info += latinstr[1];
		// An empty info becomes one space.
		if (info == string.Empty)
			info = " ";
		int cookie = parseWordAt(buf, off);
		off += 2;
		GameMessage.Room room = new GameMessage.Room();
		room.g1 = rd.score1;
		room.g2 = rd.score2;
		room.desc = desc;
		room.havepass = havepass;
		room.islocked = islocked;
		room.plr = plr;
		room.plrmax = plrmax;
		room.spec = spec;
		room.period = period;
		room.maxperiod = maxperiod;
		room.duration = duration;
		room.maxgoals = maxgoals;
		room.info = info;
		room.cookie = cookie;

		// A single-room update with an empty description keeps the description already stored for
		// that cookie.
		if (room.desc == string.Empty && roomlistlen == 0 && rooms[cookie] != null)
			room.desc = ((GameMessage.Room) rooms[cookie]).desc;

		rooms[cookie] = room;

		// roomlistlen 0 means a standalone update. Otherwise each room counts down, and the last
		// one delivers the whole table, so receiveRoomList fires once per list.
		if (roomlistlen == 0) {
			receiver.receiveRoom(room);
		} else {
			roomlistlen -= 1;
			if (roomlistlen == 0) {
				receiver.receiveRoomList(rooms);
			} else {
				beginState("R");
			}
		}
	}

	private void stRemoveMatch(byte[] buf) {
		int cookie= parseWordAt(buf, 0);
		receiver.receiveRemoveMatch(cookie);
	}

	private void stName(byte[] buf)
	{
		int id= parseIdAt(buf, 0);
		int team= buf[idlen+0];
		int pflg = buf[idlen+1];
		string name= parseStringAt(buf, idlen+2, 9);
		receiver.receiveName(id, name, team, pflg);
	}

	/// <summary>
	/// Eight bytes: state, two scores, flags (bit 0 face-off timer, bit 1 start timer), a 2-byte
	/// elapsed base, period and period maximum.
	/// </summary>
	private void stGameState(byte[] buf) {
		int gstate= buf[0];
		int score1 = buf[1];

		int score2 = buf[2];
		long flags = buf[3];

		bool show_time_to_face_off = (flags & 1) != 0;
		bool show_time_to_start = (flags & 2) != 0;

		long elapsed_base = parseWordAt(buf, 4);
		int period = buf[6];
		int pmax = buf[7];
		receiver.receiveState(gstate, score1, score2, flags, show_time_to_face_off, show_time_to_start, elapsed_base, period, pmax);
	}

	private void stClearPenalties(byte[] buf) {
	}

	private void stBoss(byte[] buf) {
		bool allow= buf[0] != 0;
		receiver.receiveBoss(allow);
	}

	private void stBlocking(byte[] buf) {
		int id= parseIdAt(buf, 0);
		byte b= buf[idlen];
		receiver.receiveBlocking(id, b != 0);
	}

	private void stMyId(byte[] buf) {
		int id= parseIdAt(buf, 0);
		receiver.receiveMyID(id);
	}

	private void stTitles(byte[] buf) {
		string title= parseStringAt(buf, 0, 31);
		string team1= parseStringAt(buf, 31, 32);
		string team2= parseStringAt(buf, 63, 32);
		receiver.receiveTitle(title, team1, team2);
	}

	private void stColors(byte[] buf) {
		long[] c1= new long[4];
		long[] c2= new long[4];
		long[][] c= new long[][] { c1, c2 };
		for (int h= 0; h < 2; h++) {
			for (int i= 0; i < 3; i++) {
				// Team colors are three 4-byte values per team at offsets (h*3+i)*4, e.g. team 2's
				// first value at 12. Bytes 24 and 25 fill each team's fourth slot.
				c[h][i] = parseLongAt(buf, (h * 3 + i) * 4);
			}
			c[h][3]= 0x00;
		}
		c1[3]= buf[24];
		c2[3]= buf[25];
		receiver.receiveColors(c1, c2);
	}

	private void stLogo(byte[] buf) {
		beginState("l2", buf[0]);
	}

	/// <summary>
	/// Uses statelen because statebuf may be longer than this logo's length.
	/// </summary>
	private void stLogo2(byte[] buf) {
		string s= parseStringAt(buf, 0, statelen);
		receiver.receiveLogo(s);
	}

	private void stLoading(byte[] buf) {
		int id= parseIdAt(buf, 0);
		byte b= buf[idlen];
		receiver.receiveLoading(id, b != 0);
	}

	private void stOffsides(byte[] p) {
		receiver.receiveOffsides(p[0], p[1]);
	}

	private void stSfx(byte[] buf) {
		int sfx = buf[0];
		// Shot and rink sounds are held until the next puck update or 0.1 s, whichever comes
		// first. Only one is held at a time, so a newer one replaces the older.
		if (sfx == SFX_SHOT || sfx == SFX_RINK) {
			pending_sfx= sfx;
			pending_time = now;
		} else {
			receiver.receiveSfx(sfx);
		}
	}

	private void stAnimPos(byte[] buf) {
		int id = parseIdAt(buf, 0);
		byte p = buf[idlen];
		receiver.receiveAnimPos(id, p);
	}

	private void stPack(byte[] buf) {
		// Copies exactly statelen bytes, since the shared buffer can hold stale bytes after them.
		byte[] pkt= new byte[statelen];
		Buffer.BlockCopy(buf, 0, pkt, 0, statelen);
		receiver.receivePacket(pkt);
	}

	private void stLongPack(byte[] buf) {
		int len = (int) statedata;
		// Joins the 6 low bits kept from the command byte with this byte: low 3 and byte 2 give 3
		// | 128 = 131.
		len |= buf[0] << 6;
		beginState("pack", len);
	}

	private void stPlayerRemoved(byte[] buf) {
		int id= parseIdAt(buf, 0);
		receiver.receivePlayerRemoved(id);
	}

		/// <summary>
		/// Clears the room table and hands the receiver the empty list after the exit.
		/// </summary>
		private void stExit(byte[] buf) {
			receiver.receiveExitRoom();
			rooms = new Hashtable();
			receiver.receiveRoomList(rooms);
		}

		private void stPuck(byte[] buf) {
			// The shared buffer can be longer than the 10-byte puck message. Zeroing byte 10 stops
			// udpPuck from reading stale bytes as appended sprite data.
			if (buf.Length >= 11)
				buf[10] = 0;
			udpPuck(buf, 0);
		}

		private void stSprites(byte[] buf) {
			spritelistlen = buf[0];
			beginState("s2");
		}

		/// <summary>
		/// Works out how many attribute bytes follow from the flag bits, as in udpSprites: 0xC0
		/// gives 4, and 0 gives a zero-length "s3".
		/// </summary>
		private void stSprites2(byte[] buf) {
			SpriteData sd= new SpriteData();
			sd.id = parseIdAt(buf, 0);
			sd.info = buf[idlen];
			int len = 0;
			if ((sd.info & 128) != 0) {
				len += 2;
			}
			if ((sd.info & 64) != 0) {
				len += 2;
			}
			if ((sd.info & 32) != 0) {
				len += 2;
			}
			if ((sd.info & 16) != 0) {
				len += 2;
			}
			if ((sd.info & 8) != 0) {
				len += 2;
			}
			if ((sd.info & 4) != 0) {
				len++;
			}
			if ((sd.info & 2) != 0) {
				len++;
			}
			statedata= sd;
			beginState("s3", len);
		}

		private void stSprites3(byte[] p) {
			SpriteData sd = (SpriteData) statedata;
			int id= sd.id;
			int info= sd.info;
			int off = 0;
			if ((info & 128) != 0) {
				receiver.receiveSpriteAttr(id, SA_X, (parseWordAt(p, off) - 400) / 12.0F);
				off += 2;
			}
			if ((info & 64) != 0) {
				receiver.receiveSpriteAttr(id, SA_Y, (parseWordAt(p, off) - 215) / 12.0F);
				off += 2;
			}
			if ((info & 32) != 0) {
					receiver.receiveSpriteAttr(id, SA_DIR, (parseWordAt(p, off) / 1024.0F));
				off += 2;
			}
			if ((info & 16) != 0) {
				receiver.receiveSpriteAttr(id, SA_SPEED, (parseWordAt(p, off) / 256.0F));
				off += 2;
			}
			if ((info & 8) != 0) {
				receiver.receiveSpriteAttr(id, SA_SDIR, (parseWordAt(p, off) / 1024.0F));
				off += 2;
			}
			if ((info & 4) != 0) {
				receiver.receiveSpriteAttr(id, SA_SLEN, p[off++] / 5.0F);
			}
			if ((info & 2) != 0) {
				receiver.receiveSpriteAttr(id, SA_FACING, 360 * p[off++] / 256.0F);
			}
			// Repeats "s2"/"s3" until the count from "s" is used up.
			if (--spritelistlen > 0)
				beginState("s2");
		}

		private void stImSubstitute(byte[] buf) {
			receiver.receiveImSubstitute(buf[0] != 0);
		}
		private void stImOwner(byte[] buf) {
			receiver.receiveImOwner(buf[0] == 1);
		}
		private void stPenaltyInfo(byte[] buf) {
		}
		private void stMembership(byte[] buf) {
		}
		private void stVip(byte[] buf) {
		}

	/// <summary>
	/// Maps each state name to its byte length and handler. Single-character names are commands;
	/// multi-character names are follow-up states that only handlers enter.
	/// </summary>
	private Hashtable init() {
		Hashtable h= new Hashtable();

		h["cmd"] = new State(1, new StateHandler(stCmd));
		h["pack"] = new State(-1, new StateHandler(stPack));
		h["longpack"] = new State(1, new StateHandler(stLongPack));

		h["N"] = new State(2, new StateHandler(stNumPlayers));
		h["Y"] = new State(10, new StateHandler(stMyName));
		h["z"] = new State(12, new StateHandler(stPrint));
		h["z2"] = new State(-1, new StateHandler(stPrint2));

		h["w"] = new State(2, new StateHandler(stUdpCookie));

		h["P"] = new State(4, new StateHandler(stPing));
		h["L"] = new State(2, new StateHandler(stRoomList));
		h["R"] = new State(3, new StateHandler(stRoom));
		h["R2"] = new State(-1, new StateHandler(stRoom2));

		h["r"] = new State(2, new StateHandler(stPingReply));

		h["c"] = new State(2, new StateHandler(stRemoveMatch));
		// An id, a team byte, a flag byte and a 9-byte name.
		h["n"] = new State(idlen + 11, new StateHandler(stName));
		h["G"] = new State(8, new StateHandler(stGameState));
		h["Q"] = new State(0, new StateHandler(stClearPenalties));
		h["B"] = new State(1, new StateHandler(stBoss));
		h["b"] = new State(idlen + 1, new StateHandler(stBlocking));
		h["S"] = new State(idlen, new StateHandler(stMyId));
		h["T"] = new State(95, new StateHandler(stTitles));
		h["C"] = new State(26, new StateHandler(stColors));
		h["l"] = new State(1, new StateHandler(stLogo));
		h["l2"] = new State(-1, new StateHandler(stLogo2));
		h["d"] = new State(idlen + 1, new StateHandler(stLoading));
		h["O"] = new State(2, new StateHandler(stOffsides));
		h["x"] = new State(1, new StateHandler(stSfx));
		h["A"] = new State(idlen + 1, new StateHandler(stAnimPos));
		h["E"] = new State(idlen, new StateHandler(stPlayerRemoved));

		// "X" exists only if proto is 0 when the constructor runs; otherwise that command
		// disconnects as unknown.
		if (proto == 0)
			h["X"] = new State(0, new StateHandler(stExit));
		
		h["p"] = new State(10, new StateHandler(stPuck));
		h["s"] = new State(1, new StateHandler(stSprites));
		h["s2"] = new State(idlen + 1, new StateHandler(stSprites2));
		h["s3"] = new State(-1, new StateHandler(stSprites3));
		h["Z"] = new State(1, new StateHandler(stImSubstitute));
		h["o"] = new State(1, new StateHandler(stImOwner));
		h["q"] = new State(8, new StateHandler(stPenaltyInfo));
		h["M"] = new State(5, new StateHandler(stMembership));
		h["V"] = new State(4, new StateHandler(stVip));

		return h;
	}
}

/// <summary>
/// Print header kept between "z" and "z2".
/// </summary>
class PrintData {
		public int len;
		public int color;
		public long sender;
		public int ts;
		public long hash;
}

/// <summary>
/// Sprite id and flag byte kept between "s2" and "s3".
/// </summary>
class SpriteData {
		public short id;
		public byte info;
}

class RoomData {
		public byte[] latinbuf= new byte[2];
		public int score1;
		public int score2;
		public int dlen;
		public string str;
}
