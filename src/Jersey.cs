using UnityEngine;

/// <summary>
/// The teams' jersey colours and the graphics style of the figures, kept on the scene object
/// "Jerseys".
/// </summary>
public class Jersey : MonoBehaviour {
	public bool classicStick;
	public bool classic;
	public Color[] team1 = new Color[0];
	public Color[] team2 = new Color[0];

	/// <summary>
	/// Each value is ARGB as sent, e.g. -16776961 is opaque blue.
	/// </summary>
	public void setColors(long[] t1, long[] t2) {
		team1 = toColors(t1);
		team2 = toColors(t2);
	}

	private static Color[] toColors(long[] argb) {
		Color[] c = new Color[argb.Length];
		for (int i = 0; i < argb.Length; i++)
			c[i] = new Color32((byte) (argb[i] >> 16), (byte) (argb[i] >> 8), (byte) argb[i], (byte) (argb[i] >> 24));
		return c;
	}

	public void setClassic(bool b) {
		classic = b;
	}
}
