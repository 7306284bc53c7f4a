using UnityEngine;

// Data formats that are sent over network
internal class State {
	/// <summary>
	/// The len and handler fields go together, so each state carries its length and the handler for
	/// it.
	/// </summary>
	public int len;
	public StateHandler handler;
	public State(int len, StateHandler handler)
	{
		this.len = len;
		this.handler = handler;
	}
}
internal class PrintData {
	public int len;
	public short ts;
	public int sender;
	public long hash;
	public int color;
}
internal class RoomData {
	public byte score1, score2;
	public int dlen;
}
internal class SpriteData {
	public short id;
	public byte info;
}
