using UnityEngine;

/// <summary>
/// The player's figure: keeps its pose state.
/// </summary>
public class KiekkoHahmo : MonoBehaviour {
	public bool blocking;
	public bool loading;
	public bool goalie;
	public byte position;

	public void setBlocking(bool b) { blocking = b; }
	public void setPosition(byte p) { position = p; }
	public void setLoading(bool b) { loading = b; }
	public void setGoalie(bool b) { goalie = b; }
}
