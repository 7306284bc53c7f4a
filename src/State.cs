/// <summary>
/// Pairs a byte count, or -1 for a caller-given count, with its handler.
/// </summary>
delegate void StateHandler(byte[] buf);

class State {
	public int len;
	public StateHandler handler;
	public State(int len, StateHandler handler) {
		this.len= len;
		this.handler= handler;
	}
}
