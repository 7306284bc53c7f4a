// Stand-in for the Unity engine, not Unity itself: vectors, colours, rectangles, rays and the
// math helpers that the game's scripts use, with Unity's rules (Mathf.Sign(0) is 1,
// Random.Range(int, int) excludes the upper bound).
using System;
using System.Globalization;

namespace UnityEngine {
	public struct Vector2 {
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
		public static Vector2 zero { get { return new Vector2(0, 0); } }
	}

	public struct Vector3 {
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
		public static Vector3 up { get { return new Vector3(0, 1, 0); } }
		public static Vector3 forward { get { return new Vector3(0, 0, 1); } }
		public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
		public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
		public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
		public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
		public static Vector3 operator *(float d, Vector3 a) { return a * d; }
		public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
		public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
		public override string ToString() {
			return string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z);
		}
	}

	public struct Quaternion {
		/// <summary>
		/// Holds no components, so it carries no rotation; Unity's identity is (0, 0, 0, 1).
		/// </summary>
		public static Quaternion identity { get { return new Quaternion(); } }
	}

	public struct Rect {
		public float x, y, width, height;
		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
		public bool Contains(Vector2 p) { return p.x >= x && p.x < x + width && p.y >= y && p.y < y + height; }
		/// <summary>
		/// Prints as "x,y wxh"; Unity's Rect prints its fields by name.
		/// </summary>
		public override string ToString() {
			return string.Format(CultureInfo.InvariantCulture, "{0:0},{1:0} {2:0}x{3:0}", x, y, width, height);
		}
	}

	public struct Color {
		public float r, g, b, a;
		public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
		public Color(float r, float g, float b) : this(r, g, b, 1) {}
		public static Color white { get { return new Color(1, 1, 1, 1); } }
		public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
	}

	public struct Color32 {
		public byte r, g, b, a;
		public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
		public static implicit operator Color32(Color c) {
			return new Color32(to8(c.r), to8(c.g), to8(c.b), to8(c.a));
		}
		private static byte to8(float f) { return (byte) Math.Round(Math.Clamp(f, 0, 1) * 255); }
		/// <summary>
		/// Prints as #rrggbbaa in hex; Unity prints RGBA(r, g, b, a) in decimal.
		/// </summary>
		public override string ToString() { return string.Format("#{0:x2}{1:x2}{2:x2}{3:x2}", r, g, b, a); }
	}

	public struct Ray {
		public Vector3 origin, direction;
		public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; }
		public Vector3 GetPoint(float d) { return origin + direction * d; }
	}

	public struct Plane {
		private Vector3 normal;
		private float distance;
		public Plane(Vector3 normal, Vector3 point) { this.normal = normal; distance = -Vector3.Dot(normal, point); }
		public bool Raycast(Ray ray, out float enter) {
			float d = Vector3.Dot(ray.direction, normal);
			enter = d == 0 ? 0 : -(Vector3.Dot(ray.origin, normal) + distance) / d;
			return d != 0 && enter > 0;
		}
	}

	public static class Mathf {
		public const float Deg2Rad = MathF.PI / 180;
		public const float Rad2Deg = 1F / Deg2Rad;
		public static float Abs(float f) { return Math.Abs(f); }
		public static float Sign(float f) { return f >= 0 ? 1 : -1; }
		public static float Min(float a, float b) { return Math.Min(a, b); }
		public static float Sqrt(float f) { return MathF.Sqrt(f); }
	}

	public static class Random {
		private static System.Random rng = new System.Random();
		/// <summary>
		/// Never gives 1, since NextDouble stays below it; Unity's value can be 1.
		/// </summary>
		public static float value { get { return (float) rng.NextDouble(); } }
		public static int Range(int min, int max) { return rng.Next(min, max); }
	}
}
