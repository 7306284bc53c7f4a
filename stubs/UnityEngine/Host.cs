// Stand-in for the Unity engine, not Unity itself: the host's frame loop. Each frame calls Start,
// Update, the coroutines and OnGUI of the scene's components by name, as Unity does, and between
// frames it applies one line of typed input (click, mouse, press, release, double, wheel, wait,
// show, quit) read from standard input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace UnityEngine {
	public static class Host {
		public static TextWriter Out = Console.Out;
		internal static List<GameObject> objects = new List<GameObject>();
		internal static List<Component> components = new List<Component>();
		private static List<KeyValuePair<MonoBehaviour, IEnumerator>> coroutines = new List<KeyValuePair<MonoBehaviour, IEnumerator>>();
		private static Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
		private static Stopwatch clock = Stopwatch.StartNew();
		private static float waitUntil, skipped;
		private static bool doubleClick;

		/// <summary>The controls that the last GUI pass drew.</summary>
		public static List<GuiControl> Controls = new List<GuiControl>();

		/// <summary>Empties the scene and the input, as a new scene load does.</summary>
		public static void Reset() {
			objects.Clear();
			components.Clear();
			coroutines.Clear();
			Controls = new List<GuiControl>();
			GUI.click = null;
			Input.mousePosition = new Vector3(400, 300, 0);
			Screen.fullScreen = false;
			QualitySettings.vSyncCount = 0;
			clock.Restart();
			skipped = 0;
			Time.time = 0;
			waitUntil = 0;
		}

		/// <summary>Finds a parameterless method by name, private too, in the most derived class first.</summary>
		internal static MethodInfo findMethod(Type type, string name) {
			string key = type.FullName + "." + name;
			if (!methods.ContainsKey(key)) {
				MethodInfo found = null;
				for (Type t = type; t != null && found == null; t = t.BaseType)
					found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				methods[key] = found;
			}
			return methods[key];
		}

		private static void call(Component c, string name) {
			MethodInfo m = findMethod(c.GetType(), name);
			if (m == null)
				return;
			try {
				m.Invoke(c, null);
			} catch (TargetInvocationException e) {
				Debug.Log(e.InnerException);
			}
		}

		private static bool live(Component c) {
			return !c.destroyed && c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled);
		}

		internal static void startCoroutine(MonoBehaviour owner, IEnumerator routine) {
			if (routine.MoveNext())
				coroutines.Add(new KeyValuePair<MonoBehaviour, IEnumerator>(owner, routine));
		}

		/// <summary>Components added during the pass are started in the same pass.</summary>
		private static void startPass() {
			for (int i = 0; i < components.Count; i++) {
				Component c = components[i];
				if (!c.started && live(c)) {
					c.started = true;
					call(c, "Start");
				}
			}
		}

		/// <summary>Moves the clock on, as if that many seconds had passed since the last frame.</summary>
		public static void Advance(float seconds) {
			skipped += seconds;
		}

		public static void Frame() {
			float now = (float) clock.Elapsed.TotalSeconds + skipped;
			Time.deltaTime = Time.time == 0 ? 0 : now - Time.time;
			Time.smoothDeltaTime = Time.deltaTime;
			Time.time = now;

			startPass();
			foreach (Component c in components.ToArray()) {
				if (c.started && live(c))
					call(c, "Update");
			}
			foreach (KeyValuePair<MonoBehaviour, IEnumerator> co in coroutines.ToArray()) {
				if (co.Key.destroyed || (co.Value.Current is WWW www && !www.isDone))
					continue;
				try {
					if (!co.Value.MoveNext())
						coroutines.Remove(co);
				} catch (Exception e) {
					coroutines.Remove(co);
					Debug.Log(e);
				}
			}
			startPass();

			GUI.pass = new List<GuiControl>();
			Event.current.clickCount = doubleClick ? 2 : 1;
			foreach (Component c in components.ToArray()) {
				if (c.started && live(c)) {
					GUI.enabled = true;
					GUI.color = Color.white;
					GUI.window = null;
					GUI.lines.Clear();
					GUI.offsets.Clear();
					call(c, "OnGUI");
				}
			}
			Controls = GUI.pass;
			components.RemoveAll(c => c.destroyed);

			GUI.click = null;
			doubleClick = false;
			Input.down = new bool[2];
			Input.up = new bool[2];
			Input.wheel = 0;
		}

		/// <summary>Applies one line of typed input; false ends the program.</summary>
		public static bool Apply(string line) {
			string[] w = line.Trim().Split(' ', 2);
			string arg = w.Length > 1 ? w[1] : string.Empty;
			switch (w[0]) {
			case "quit":
				return false;
			case "click":
				GUI.click = arg;
				break;
			case "mouse":
				string[] xy = arg.Split(' ');
				Input.mousePosition = new Vector3(num(xy[0]), num(xy[1]), 0);
				break;
			case "press":
				Input.down[(int) num(arg)] = true;
				break;
			case "release":
				Input.up[(int) num(arg)] = true;
				break;
			case "double":
				doubleClick = true;
				break;
			case "wheel":
				Input.wheel = num(arg);
				break;
			case "wait":
				waitUntil = Time.time + num(arg);
				break;
			case "show":
				Out.Write(Show());
				break;
			case "":
				break;
			default:
				Out.WriteLine("unknown input: " + line);
				break;
			}
			return true;
		}

		private static float num(string s) {
			return float.Parse(s, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Runs frames until quit or the end of input, applying one line between frames unless a
		/// wait is running.
		/// </summary>
		public static void Run(TextReader input) {
			Queue<string> lines = new Queue<string>();
			bool ended = false;
			Thread reader = new Thread(() => {
				string l;
				while ((l = input.ReadLine()) != null) {
					lock (lines) lines.Enqueue(l);
				}
				ended = true;
			});
			reader.IsBackground = true;
			reader.Start();
			for (;;) {
				Frame();
				Out.Flush();
				Thread.Sleep(10);
				if (Time.time < waitUntil)
					continue;
				string next = null;
				lock (lines) {
					if (lines.Count > 0)
						next = lines.Dequeue();
				}
				if (next != null) {
					if (!Apply(next))
						return;
				} else if (ended) {
					return;
				}
			}
		}

		/// <summary>
		/// The screen: every active GUIText, each window and control of the last GUI pass, and
		/// each active object with a Renderer (and a TextMesh's text).
		/// </summary>
		public static string Show() {
			StringBuilder sb = new StringBuilder("--- screen\n");
			foreach (Component c in components) {
				if (c is GUIText t && live(t))
					sb.Append("text " + t.name + ": " + t.text + "\n");
			}
			string window = "";
			int line = -1;
			foreach (GuiControl c in Controls) {
				if (c.Window != window) {
					window = c.Window;
					sb.Append(window == null ? "\nscreen" : "\nwindow " + window);
					line = -1;
				}
				sb.Append(c.Line == line ? "  " : "\n  ");
				line = c.Line;
				sb.Append(describe(c));
			}
			sb.Append("\n");
			foreach (GameObject go in objects) {
				if (go.activeInHierarchy && go.GetComponent<Renderer>() != null) {
					TextMesh tm = go.GetComponent<TextMesh>();
					Vector3 scale = go.transform.localScale;
					string scaled = scale.x != 1 || scale.y != 1 || scale.z != 1 ? " scale " + scale : "";
					sb.Append("object " + go.name + " " + go.transform.position + scaled + (tm != null ? " \"" + tm.text + "\"" : "") + "\n");
				}
			}
			Camera cam = Camera.main;
			if (cam != null)
				sb.Append("camera " + cam.transform.position + " size " + cam.orthographicSize.ToString(CultureInfo.InvariantCulture) + "\n");
			return sb.Append("---\n").ToString();
		}

		private static string describe(GuiControl c) {
			string s;
			switch (c.Kind) {
			case "button": s = "[" + c.Text + "]"; break;
			case "toggle": s = c.Text + (c.On ? ": on" : ": off"); break;
			case "grid": s = "(" + string.Join(" | ", c.Options.Select((o, i) => i == c.Selected ? "*" + o + "*" : o)) + ")"; break;
			case "texture": s = "texture " + c.Rect; break;
			case "scrollbar": s = "scrollbar " + c.Value.ToString(CultureInfo.InvariantCulture); break;
			default: s = c.Style != null ? c.Text + " " + (Color32) c.Style.normal.textColor : c.Text; break;
			}
			return c.Enabled ? s : s + " (disabled)";
		}
	}
}
