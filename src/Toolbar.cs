using UnityEngine;

/// <summary>
/// The bar at the bottom of the screen. Its button brings back the settings window, which is
/// hidden while connected and by its own close button.
/// </summary>
public class Toolbar : MonoBehaviour {
	public int height;

	public bool hasCursor() {
		return Input.mousePosition.y < height;
	}

	private void OnGUI() {
		if (GUI.Button(new Rect(3, Screen.height - height + 3, 80, height - 6), "settings")) {
			Settings s = Game.getGUI().settings;
			s.enabled = !s.enabled;
		}
	}
}
