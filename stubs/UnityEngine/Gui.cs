// Stand-in for the Unity engine, not Unity itself: immediate-mode GUI that records what each pass
// draws (windows, buttons, toggles, selection grids, labels, textures, scrollbars, disabled state)
// and answers the typed clicks; the mouse, wheel and click count of the typed input.
using System.Collections.Generic;

namespace UnityEngine {
	/// <summary>One control drawn in a GUI pass. Window is null outside windows.</summary>
	public class GuiControl {
		public string Window, Kind, Text;
		public bool Enabled, On;
		public string[] Options;
		public int Selected;
		public float Value;
		public Rect Rect;
		public GUIStyle Style;
		public int Line;
	}

	public class Event {
		public int clickCount;
		public static Event current = new Event();
	}

	public static class Input {
		public static Vector3 mousePosition { get; internal set; } = new Vector3(400, 300, 0);
		internal static bool[] down = new bool[2], up = new bool[2];
		internal static float wheel;

		public static bool GetMouseButtonDown(int b) { return down[b]; }
		public static bool GetMouseButtonUp(int b) { return up[b]; }
		/// <summary>
		/// Any axis but the scroll wheel reads 0 here, where Unity reads its input settings.
		/// </summary>
		public static float GetAxis(string axis) { return axis == "Mouse ScrollWheel" ? wheel : 0; }
	}

	public static class GUI {
		public delegate void WindowFunction(int id);

		public static bool enabled = true;
		public static Color color = Color.white;
		public static int depth;

		internal static List<GuiControl> pass = new List<GuiControl>();
		internal static string window;
		internal static string click;
		internal static Stack<int> lines = new Stack<int>();
		internal static Stack<Vector2> offsets = new Stack<Vector2>();
		private static int nextLine;

		/// <summary>Controls inside one horizontal group (line above 0) share a line.</summary>
		internal static GuiControl add(string kind, string text) {
			GuiControl c = new GuiControl { Window = window, Kind = kind, Text = text, Enabled = enabled };
			c.Line = lines.Count > 0 && lines.Peek() > 0 ? lines.Peek() : ++nextLine;
			pass.Add(c);
			return c;
		}

		internal static void group(bool horizontal) {
			lines.Push(horizontal ? ++nextLine : 0);
		}

		internal static bool hit(GuiControl c, string text) {
			if (click == null || !c.Enabled || click != text)
				return false;
			click = null;
			return true;
		}

		private static Rect shift(Rect r) {
			Vector2 o = offsets.Count > 0 ? offsets.Peek() : Vector2.zero;
			return new Rect(r.x + o.x, r.y + o.y, r.width, r.height);
		}

		/// <summary>
		/// True only when the typed click names this button's text; Unity answers a mouse click
		/// inside r.
		/// </summary>
		public static bool Button(Rect r, string text) {
			GuiControl c = add("button", text);
			c.Rect = shift(r);
			return hit(c, text);
		}

		public static void Label(Rect r, string text, GUIStyle style) {
			GuiControl c = add("label", text);
			c.Rect = shift(r);
			c.Style = style;
		}

		public static void DrawTexture(Rect r, Texture tex) {
			add("texture", null).Rect = shift(r);
		}

		public static void BeginGroup(Rect r) {
			Rect at = shift(r);
			offsets.Push(new Vector2(at.x, at.y));
		}

		public static void EndGroup() {
			offsets.Pop();
		}

		/// <summary>
		/// Does nothing here; in Unity it lets the mouse drag the window.
		/// </summary>
		public static void DragWindow(Rect r) {}

		/// <summary>
		/// A left press on the bar moves the value to that point of its range, top to
		/// bottom - size.
		/// </summary>
		public static float VerticalScrollbar(Rect r, float value, float size, float top, float bottom) {
			GuiControl c = add("scrollbar", null);
			c.Rect = shift(r);
			Vector2 m = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
			if (enabled && Input.down[0] && c.Rect.Contains(m))
				value = top + System.Math.Max(0, bottom - size - top) * (m.y - c.Rect.y) / c.Rect.height;
			c.Value = value;
			return value;
		}
	}

	public class GUILayoutOption {}

	public static class GUILayout {
		/// <summary>
		/// Layout options are ignored, so controls are recorded in order with no size.
		/// </summary>
		public static GUILayoutOption Width(float w) { return new GUILayoutOption(); }
		public static GUILayoutOption MinWidth(float w) { return new GUILayoutOption(); }
		public static GUILayoutOption MinHeight(float h) { return new GUILayoutOption(); }

		/// <summary>
		/// Returns the rect unchanged; Unity sizes a layout window to fit its contents.
		/// </summary>
		public static Rect Window(int id, Rect r, GUI.WindowFunction func, string title) {
			string outer = GUI.window;
			GUI.window = title ?? string.Empty;
			GUI.group(false);
			func(id);
			GUI.lines.Pop();
			GUI.window = outer;
			return r;
		}

		public static bool Button(string text, params GUILayoutOption[] options) {
			return GUI.hit(GUI.add("button", text), text);
		}

		public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) {
			return Button(text);
		}

		public static bool Toggle(bool value, string text) {
			GuiControl c = GUI.add("toggle", text);
			c.On = GUI.hit(c, text) ? !value : value;
			return c.On;
		}

		public static void Label(string text) {
			GUI.add("label", text);
		}

		public static int SelectionGrid(int selected, string[] texts, int xCount) {
			GuiControl c = GUI.add("grid", null);
			c.Options = texts;
			for (int i = 0; i < texts.Length; i++) {
				if (GUI.hit(c, texts[i]))
					selected = i;
			}
			c.Selected = selected;
			return selected;
		}

		public static void BeginHorizontal() { GUI.group(true); }
		public static void EndHorizontal() { GUI.lines.Pop(); }
		public static void BeginVertical(params GUILayoutOption[] options) { GUI.group(false); }
		public static void EndVertical() { GUI.lines.Pop(); }
		public static Vector2 BeginScrollView(Vector2 pos) { GUI.group(false); return pos; }
		public static void EndScrollView() { GUI.lines.Pop(); }
		public static void FlexibleSpace() {}
	}
}
