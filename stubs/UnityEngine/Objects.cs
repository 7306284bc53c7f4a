// Stand-in for the Unity engine, not Unity itself: scene objects, components and the transform
// hierarchy, with only the members that the game's scripts and the start use. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
	public class Object {
		private string objname;
		internal bool destroyed;

		public virtual string name { get { return objname; } set { objname = value; } }

		internal Object shallowCopy() {
			return (Object) MemberwiseClone();
		}

		/// <summary>
		/// Takes effect at once: the object leaves Host.objects and its components are flagged now,
		/// whereas Unity destroys objects at the end of the frame.
		/// </summary>
		public static void Destroy(Object o) {
			if (o == null || o.destroyed)
				return;
			o.destroyed = true;
			if (o is GameObject go) {
				Host.objects.Remove(go);
				go.transform.parent = null;
				foreach (Component c in go.components)
					c.destroyed = true;
				foreach (Transform child in go.transform.children.ToArray())
					Destroy(child.gameObject);
			} else if (o is Component comp) {
				comp.gameObject.components.Remove(comp);
			}
		}

		/// <summary>
		/// Clones a GameObject with its children and components. Component fields that point into
		/// the original's tree are pointed at the clone's.
		/// </summary>
		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) {
			// The rotation argument is ignored, unlike Unity, which sets the clone's rotation.
			Dictionary<Object, Object> map = new Dictionary<Object, Object>();
			GameObject clone = cloneTree((GameObject) original, null, map);
			foreach (Object o in map.Values) {
				if (!(o is Component) || o is Transform)
					continue;
				for (Type t = o.GetType(); t != typeof(Object); t = t.BaseType) {
					foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
						Object v = f.GetValue(o) as Object;
						if (v != null && map.ContainsKey(v))
							f.SetValue(o, map[v]);
					}
				}
			}
			clone.transform.position = position;
			return clone;
		}

		private static GameObject cloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map) {
			GameObject dst = new GameObject(parent == null ? src.name + "(Clone)" : src.name);
			dst.active = src.active;
			map[src] = dst;
			map[src.transform] = dst.transform;
			dst.transform.parent = parent;
			dst.transform.localPosition = src.transform.localPosition;
			dst.transform.localScale = src.transform.localScale;
			dst.transform.eulerAngles = src.transform.eulerAngles;
			foreach (Component c in src.components) {
				if (c is Transform)
					continue;
				Component copy = (Component) c.shallowCopy();
				copy.started = false;
				if (copy is Renderer r && r.material != null)
					r.material = new Material(r.material);
				dst.attach(copy);
				map[c] = copy;
			}
			foreach (Transform child in src.transform.children)
				cloneTree(child.gameObject, dst.transform, map);
			return dst;
		}
	}

	public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

	public sealed class GameObject : Object {
		internal List<Component> components = new List<Component>();
		internal bool active = true;
		public Transform transform;

		public GameObject() : this("New Game Object") {}

		public GameObject(string name) {
			this.name = name;
			transform = new Transform();
			transform.owner = this;
			components.Add(transform);
			Host.objects.Add(this);
		}

		public bool activeSelf { get { return active; } }
		public bool activeInHierarchy {
			get { return active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
		}

		/// <summary>
		/// Only sets the flag; Unity also calls OnEnable or OnDisable on the components.
		/// </summary>
		public void SetActive(bool b) {
			active = b;
		}

		internal void attach(Component c) {
			c.owner = this;
			components.Add(c);
			Host.components.Add(c);
		}

		public T AddComponent<T>() where T : Component, new() {
			T c = new T();
			attach(c);
			return c;
		}

		public T GetComponent<T>() where T : class {
			foreach (Component c in components) {
				if (c is T t)
					return t;
			}
			return null;
		}

		public static GameObject Find(string name) {
			foreach (GameObject go in Host.objects) {
				if (go.name == name && go.activeInHierarchy)
					return go;
			}
			return null;
		}

		/// <summary>
		/// Adds only a MeshRenderer and a plain Collider; Unity also adds a MeshFilter with the
		/// shape's mesh and a collider that matches the shape.
		/// </summary>
		public static GameObject CreatePrimitive(PrimitiveType type) {
			GameObject go = new GameObject(type.ToString());
			go.AddComponent<MeshRenderer>();
			go.AddComponent<Collider>();
			return go;
		}
	}

	public class Component : Object {
		internal GameObject owner;
		internal bool started;

		public GameObject gameObject { get { return owner; } }
		public Transform transform { get { return owner.transform; } }
		public override string name { get { return owner.name; } set { owner.name = value; } }

		public T GetComponent<T>() where T : class {
			return owner.GetComponent<T>();
		}
	}

	public class Behaviour : Component {
		public bool enabled = true;
	}

	public class MonoBehaviour : Behaviour {
		public void StartCoroutine(string methodName) {
			MethodInfo m = Host.findMethod(GetType(), methodName);
			Host.startCoroutine(this, (System.Collections.IEnumerator) m.Invoke(this, null));
		}

		public static void print(object message) {
			Debug.Log(message);
		}
	}

	/// <summary>
	/// Position is kept local to the parent; a child's world position is its parent's plus its
	/// local position. Rotation is kept as Euler angles and is not inherited.
	/// </summary>
	public class Transform : Component {
		public Vector3 localPosition;
		public Vector3 localScale = new Vector3(1, 1, 1);
		public Vector3 eulerAngles;
		private Transform parentT;
		internal List<Transform> children = new List<Transform>();

		public Transform parent {
			get { return parentT; }
			set {
				Vector3 world = position;
				if (parentT != null)
					parentT.children.Remove(this);
				parentT = value;
				if (value != null)
					value.children.Add(this);
				position = world;
			}
		}

		public Vector3 position {
			get { return parentT == null ? localPosition : parentT.position + localPosition; }
			set { localPosition = parentT == null ? value : value - parentT.position; }
		}

		public void Rotate(Vector3 euler) {
			eulerAngles += euler;
		}

		public void Translate(Vector3 v) {
			position += v;
		}

		public void Translate(float x, float y, float z) {
			Translate(new Vector3(x, y, z));
		}

		/// <summary>
		/// Rotates about z, then x, then y, as Unity applies Euler angles.
		/// </summary>
		public Vector3 TransformDirection(Vector3 v) {
			float a = eulerAngles.z * Mathf.Deg2Rad, b = eulerAngles.x * Mathf.Deg2Rad, c = eulerAngles.y * Mathf.Deg2Rad;
			v = new Vector3(v.x * MathF.Cos(a) - v.y * MathF.Sin(a), v.x * MathF.Sin(a) + v.y * MathF.Cos(a), v.z);
			v = new Vector3(v.x, v.y * MathF.Cos(b) - v.z * MathF.Sin(b), v.y * MathF.Sin(b) + v.z * MathF.Cos(b));
			return new Vector3(v.x * MathF.Cos(c) + v.z * MathF.Sin(c), v.y, -v.x * MathF.Sin(c) + v.z * MathF.Cos(c));
		}
	}

	public class Renderer : Component {
		public Material material;
	}

	public class MeshRenderer : Renderer {}

	public class Collider : Component {}

	public class TextMesh : Component {
		public string text;
		public FontStyle fontStyle;
	}

	public class GUIText : Behaviour {
		public string text;
		public Vector2 pixelOffset;
		public Font font;
		public TextAnchor anchor;
		public TextAlignment alignment;
		public Material material = new Material((Shader) null);
	}

	public class GUITexture : Behaviour {
		public Texture texture;
		public Rect pixelInset;
	}

	/// <summary>
	/// Looks straight down (-y); screen up is world +z. Orthographic only.
	/// </summary>
	public class Camera : Behaviour {
		public float orthographicSize = 5;

		/// <summary>
		/// Takes the first Camera that is not destroyed, whether enabled or not; Unity picks an
		/// enabled camera tagged MainCamera.
		/// </summary>
		public static Camera main {
			get {
				foreach (Component c in Host.components) {
					if (c is Camera cam && !cam.destroyed)
						return cam;
				}
				return null;
			}
		}

		public Ray ScreenPointToRay(Vector3 p) {
			float k = 2 * orthographicSize / Screen.height;
			Vector3 eye = transform.position;
			Vector3 origin = new Vector3(eye.x + (p.x - Screen.width / 2f) * k, eye.y, eye.z + (p.y - Screen.height / 2f) * k);
			return new Ray(origin, new Vector3(0, -1, 0));
		}
	}

	/// <summary>
	/// Playing writes "sound NAME volume V" to the output.
	/// </summary>
	public class AudioSource : Behaviour {
		public float volume = 1;

		public void Play() {
			Host.Out.WriteLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, "sound {0} volume {1:0.00}", name, volume));
		}
	}
}
