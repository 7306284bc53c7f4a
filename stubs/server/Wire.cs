// Part of the stand-in for the game server, not the real server: the wire format that GameParser
// reads (little-endian words, fixed-length Latin-1 strings) and the per-byte line key that the
// client switches to after each ping, mirrored from GameParser.fuzz.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public static class Wire {
	/// <summary>
	/// char and byte give one byte, short two and int four (little-endian), a string its Latin-1
	/// bytes, a byte[] itself.
	/// </summary>
	public static byte[] pack(params object[] parts) {
		List<byte> b = new List<byte>();
		foreach (object p in parts) {
			switch (p) {
			case char c: b.Add((byte) c); break;
			case byte x: b.Add(x); break;
			case short s: b.Add((byte) s); b.Add((byte) (s >> 8)); break;
			case int i: b.AddRange(new[] { (byte) i, (byte) (i >> 8), (byte) (i >> 16), (byte) (i >> 24) }); break;
			case string str: b.AddRange(Encoding.Latin1.GetBytes(str)); break;
			case byte[] a: b.AddRange(a); break;
			}
		}
		return b.ToArray();
	}

	/// <summary>A string in a fixed-length field, zero-padded.</summary>
	public static byte[] pad(string s, int len) {
		byte[] b = new byte[len];
		Encoding.Latin1.GetBytes(s, 0, Math.Min(s.Length, len), b, 0);
		return b;
	}
}

/// <summary>
/// Reads the client's lines: plain until it answers a ping with "p&lt;seq&gt;,&lt;ms&gt;", keyed
/// with that seq from the next line on.
/// </summary>
public class KeyedLines {
	private Stream stream;
	private int key;

	public KeyedLines(Stream stream) {
		this.stream = stream;
	}

	/// <summary>The next line, or null at the end of the stream.</summary>
	public string read() {
		List<byte> b = new List<byte>();
		for (;;) {
			int e = stream.ReadByte();
			if (e < 0)
				return null;
			if (e == '\n')
				break;
			if (key != 0) {
				key ^= 0x40000000;
				key = (int) (((key & 0x3fffffff) << 1) & 0xfffffffe) | (key >> 30);
				int k = key & 0xff;
				// A byte that would have been keyed to 0 or '\n' was sent as it is.
				if (e != k && e != (k ^ '\n'))
					e ^= k;
			}
			b.Add((byte) e);
		}
		string line = Encoding.Latin1.GetString(b.ToArray());
		if (line.StartsWith("p") && line.Contains(','))
			key = int.Parse(line.Substring(1, line.IndexOf(',') - 1));
		return line;
	}
}
