// Stand-in for the Unity engine, not Unity itself: assets (blank fonts, textures, materials,
// styles), the screen and settings, the clock, the log, and WWW as a real HTTP GET.
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine {
	public enum FontStyle { Normal, Bold }
	public enum TextAnchor { UpperLeft, UpperCenter, UpperRight }
	public enum TextAlignment { Left, Center, Right }
	public enum CursorMode { Auto }

	public class Font : Object {}

	public class Shader : Object {
		public static Shader Find(string name) {
			Shader s = new Shader();
			s.name = name;
			return s;
		}
	}

	public class Material : Object {
		public Color color = Color.white;
		public Texture mainTexture;
		public Shader shader;
		public Material(Shader shader) { this.shader = shader; }
		public Material(Material m) { color = m.color; mainTexture = m.mainTexture; shader = m.shader; name = m.name; }
	}

	public class Texture : Object {
		public int width { get; protected set; }
		public int height { get; protected set; }
	}

	public class Texture2D : Texture {
		private Color32[] pixels;

		public Texture2D(int width, int height) {
			this.width = width;
			this.height = height;
			pixels = new Color32[width * height];
		}

		public void SetPixel(int x, int y, Color c) { pixels[y * width + x] = c; }
		public Color GetPixel(int x, int y) { return pixels[y * width + x]; }
		public void SetPixels32(Color32[] cs) { pixels = (Color32[]) cs.Clone(); }
		public void Apply() {}
	}

	public class GUIStyleState {
		public Texture2D background;
		public Color textColor = Color.white;
	}

	public class GUIStyle {
		public GUIStyleState normal = new GUIStyleState();
		public GUIStyle() {}
		public GUIStyle(GUIStyle s) {
			normal.background = s.normal.background;
			normal.textColor = s.normal.textColor;
		}
		/// <summary>The blank default font's line height.</summary>
		public float lineHeight { get { return 18; } }
	}

	public struct Resolution {
		public int width, height;
	}

	public static class Screen {
		public static int width { get { return 800; } }
		public static int height { get { return 600; } }
		public static bool fullScreen;
		public static Resolution currentResolution { get { return new Resolution { width = width, height = height }; } }
		public static void SetResolution(int w, int h, bool full) { fullScreen = full; }
	}

	public static class QualitySettings {
		public static int vSyncCount;
	}

	public static class Application {
		public static bool isWebPlayer { get { return false; } }
	}

	public static class Security {
		/// <summary>Only web player builds ask for a socket policy; this host is not one.</summary>
		public static bool PrefetchSocketPolicy(string ip, int port, int timeout) { return false; }
	}

	public static class Cursor {
		public static Texture2D current;
		public static void SetCursor(Texture2D tex, Vector2 hotspot, CursorMode mode) { current = tex; }
	}

	public static class Debug {
		public static void Log(object message) { Host.Out.WriteLine(message); }
	}

	/// <summary>Read from the real clock at the start of each frame.</summary>
	public static class Time {
		public static float time { get; internal set; }
		public static float deltaTime { get; internal set; }
		public static float smoothDeltaTime { get; internal set; }
	}

	/// <summary>
	/// A real HTTP GET in the background; HttpClient honours http_proxy. A failed request is done
	/// with no bytes.
	/// </summary>
	public class WWW {
		private Task<byte[]> task;

		public WWW(string url) {
			task = new HttpClient().GetByteArrayAsync(url);
		}

		public bool isDone { get { return task.IsCompleted; } }

		public byte[] bytes {
			get {
				try { return task.Result; }
				catch (Exception) { return new byte[0]; }
			}
		}

		public string text { get { return Encoding.UTF8.GetString(bytes); } }

		/// <summary>
		/// Width and height come from the PNG header (anything else gives Unity's 8x8); the image
		/// is not decoded, every pixel is opaque white.
		/// </summary>
		public Texture2D texture {
			get {
				byte[] b = bytes;
				bool png = b.Length >= 24 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G';
				Texture2D t = png ? new Texture2D(b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19], b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23]) : new Texture2D(8, 8);
				Color32[] white = new Color32[t.width * t.height];
				Array.Fill(white, new Color32(255, 255, 255, 255));
				t.SetPixels32(white);
				return t;
			}
		}
	}
}
