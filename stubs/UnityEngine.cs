// Stand-in for the game engine (UnityEngine), which can't be had here: the object life cycle,
// transforms, math and meshes that the plugin and the host call. No rendering, no physics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		public string name;
		internal bool destroyed;

		/// <summary>
		/// In this stub a GameObject and its children end at once: OnDestroy runs during the call
		/// and the object leaves its parent. Unity waits until the end of the frame. Destroying a
		/// single component here only drops it from its object's list without calling its
		/// OnDestroy, unlike Unity, which calls it.
		/// </summary>
		public static void Destroy(Object obj)
		{
			if (obj is GameObject go)
				go.DestroyTree();
			else if (obj is Component c && c.gameObject != null)
				c.gameObject.components.Remove(c);
		}

		/// <summary>
		/// This stub copies only the root's components, not its child objects, and the copy always
		/// starts active. Unity copies the whole hierarchy, keeps the original's active state and
		/// adds "(Clone)" to the name.
		/// </summary>
		public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
		{
			// The copy keeps the original's name, so a network object's prefab hash stays the same.
			GameObject copy = new GameObject(original.name);
			foreach (Component c in original.components)
				if (!(c is Transform))
					copy.components.Add(c.CloneFor(copy));
			copy.transform.localPosition = position;
			copy.transform.localRotation = rotation;
			copy.Wake();
			return copy;
		}
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		bool active = true;

		public GameObject(string name)
		{
			this.name = name;
			components.Add(new Transform { gameObject = this });
		}

		public Transform transform
		{
			get { return (Transform)components[0]; }
		}

		public bool activeInHierarchy
		{
			get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
		}

		public void SetActive(bool value)
		{
			active = value;
			Wake();
		}

		public T AddComponent<T>() where T : Component, new()
		{
			T c = new T { gameObject = this };
			components.Add(c);
			Wake();
			return c;
		}

		public T GetComponent<T>() where T : class
		{
			foreach (Component c in components)
				if (c is T t)
					return t;
			return null;
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
		{
			List<T> found = new List<T>();
			Collect(found, includeInactive);
			return found.ToArray();
		}

		internal void Collect<T>(List<T> found, bool includeInactive) where T : class
		{
			if (!includeInactive && !activeInHierarchy)
				return;
			foreach (Component c in components)
				if (c is T t)
					found.Add(t);
			foreach (Transform child in transform.children)
				child.gameObject.Collect(found, includeInactive);
		}

		// Awake runs once for each behaviour, the first time its object is active in the hierarchy.
		internal void Wake()
		{
			if (!activeInHierarchy || destroyed)
				return;
			foreach (Component c in components.ToArray())
				if (c is MonoBehaviour b && !b.awoken)
				{
					b.awoken = true;
					MonoBehaviour.live.Add(b);
					b.Call("Awake");
				}
			foreach (Transform child in transform.children.ToArray())
				child.gameObject.Wake();
		}

		internal void DestroyTree()
		{
			if (destroyed)
				return;
			Ending();
			transform.SetParent(null, false);
		}

		void Ending()
		{
			destroyed = true;
			foreach (Component c in components.ToArray())
				if (c is MonoBehaviour b && b.awoken)
				{
					MonoBehaviour.live.Remove(b);
					b.Call("OnDestroy");
				}
			foreach (Transform child in transform.children.ToArray())
				child.gameObject.Ending();
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }

		public Transform transform
		{
			get { return gameObject.transform; }
		}

		public T GetComponent<T>() where T : class
		{
			return gameObject.GetComponent<T>();
		}

		public T[] GetComponents<T>() where T : class
		{
			List<T> found = new List<T>();
			foreach (Component c in gameObject.components)
				if (c is T t)
					found.Add(t);
			return found.ToArray();
		}

		public T GetComponentInChildren<T>(bool includeInactive) where T : class
		{
			T[] found = gameObject.GetComponentsInChildren<T>(includeInactive);
			return found.Length > 0 ? found[0] : null;
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
		{
			return gameObject.GetComponentsInChildren<T>(includeInactive);
		}

		// A field-by-field copy for Instantiate, not yet awake.
		internal Component CloneFor(GameObject owner)
		{
			Component c = (Component)MemberwiseClone();
			c.gameObject = owner;
			if (c is MonoBehaviour b)
				b.awoken = false;
			return c;
		}
	}

	public class MonoBehaviour : Component
	{
		internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
		internal bool awoken;

		// (host) Runs one frame: time moves on by the step, then each live behaviour updates.
		public static void Frame(float seconds)
		{
			Time.deltaTime = seconds;
			Time.time += seconds;
			Time.realtimeSinceStartup += seconds;
			foreach (MonoBehaviour b in live.ToArray())
				if (!b.gameObject.destroyed && b.gameObject.activeInHierarchy && b.gameObject.components.Contains(b))
					b.Call("Update");
		}

		// The engine calls these messages by name, private or not, as declared by the nearest type.
		internal void Call(string message)
		{
			for (Type t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
			{
				MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
					BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				if (m != null)
				{
					((Action)m.CreateDelegate(typeof(Action), this))();
					return;
				}
			}
		}
	}

	public class Transform : Component, IEnumerable
	{
		internal readonly List<Transform> children = new List<Transform>();
		public Vector3 localPosition;
		public Quaternion localRotation;
		public Vector3 localScale = new Vector3(1f, 1f, 1f);

		public Transform parent { get; private set; }

		/// <summary>
		/// With worldPositionStays set, this stub keeps only the world position. Unity also keeps
		/// the world rotation and scale.
		/// </summary>
		public void SetParent(Transform newParent, bool worldPositionStays)
		{
			Vector3 world = position;
			parent?.children.Remove(this);
			parent = newParent;
			newParent?.children.Add(this);
			if (worldPositionStays)
				position = world;
			gameObject.Wake();
		}

		public Vector3 position
		{
			get { return parent == null ? localPosition : parent.localToWorldMatrix.MultiplyPoint3x4(localPosition); }
			set { localPosition = parent == null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
		}

		float yaw
		{
			get { return localRotation.yaw + (parent == null ? 0f : parent.yaw); }
		}

		public Vector3 forward
		{
			get
			{
				double r = yaw * Math.PI / 180;
				return new Vector3((float)Math.Sin(r), 0f, (float)Math.Cos(r));
			}
		}

		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation.yaw, localScale);
				return parent == null ? local : parent.localToWorldMatrix * local;
			}
		}

		public Matrix4x4 worldToLocalMatrix
		{
			get
			{
				Matrix4x4 local = Matrix4x4.InverseTRS(localPosition, localRotation.yaw, localScale);
				return parent == null ? local : local * parent.worldToLocalMatrix;
			}
		}

		public Vector3 TransformPoint(Vector3 point)
		{
			return localToWorldMatrix.MultiplyPoint3x4(point);
		}

		public Transform Find(string childName)
		{
			return children.Find(c => c.gameObject.name == childName);
		}

		public IEnumerator GetEnumerator()
		{
			return children.ToArray().GetEnumerator();
		}
	}

	public struct Vector2
	{
		public float x, y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
		public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
		public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }
		public static Vector3 positiveInfinity { get { return new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity); } }
		public static Vector3 negativeInfinity { get { return new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity); } }
		public float sqrMagnitude { get { return x * x + y * y + z * z; } }
		public Vector3 normalized { get { return this * (1f / (float)Math.Sqrt(sqrMagnitude)); } }

		public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
		public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
		public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
		public static Vector3 Min(Vector3 a, Vector3 b) { return new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)); }
		public static Vector3 Max(Vector3 a, Vector3 b) { return new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)); }
		public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
	}

	public struct Vector4
	{
		public float x, y, z, w;

		public Vector4(float x, float y, float z, float w)
		{
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}
	}

	public struct Vector3Int
	{
		public int x, y, z;

		public Vector3Int(int x, int y, int z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}
	}

	// Only the turn about the vertical axis is kept; that is all the game's interiors use here.
	public struct Quaternion
	{
		internal float yaw;

		public static Quaternion identity { get { return new Quaternion(); } }

		// (host)
		public static Quaternion Euler(float x, float y, float z)
		{
			return new Quaternion { yaw = y };
		}
	}

	// Rows of an affine transform; the bottom row is always 0, 0, 0, 1.
	public struct Matrix4x4
	{
		readonly float[] m;

		Matrix4x4(params float[] rows)
		{
			m = rows;
		}

		internal static Matrix4x4 TRS(Vector3 t, float yaw, Vector3 s)
		{
			double r = yaw * Math.PI / 180;
			float c = (float)Math.Cos(r), n = (float)Math.Sin(r);
			return new Matrix4x4(c * s.x, 0f, n * s.z, t.x, 0f, s.y, 0f, t.y, -n * s.x, 0f, c * s.z, t.z);
		}

		internal static Matrix4x4 InverseTRS(Vector3 t, float yaw, Vector3 s)
		{
			double r = yaw * Math.PI / 180;
			float c = (float)Math.Cos(r), n = (float)Math.Sin(r);
			Matrix4x4 turn = new Matrix4x4(c / s.x, 0f, -n / s.x, 0f, 0f, 1f / s.y, 0f, 0f, n / s.z, 0f, c / s.z, 0f);
			return turn * new Matrix4x4(1f, 0f, 0f, -t.x, 0f, 1f, 0f, -t.y, 0f, 0f, 1f, -t.z);
		}

		public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
		{
			float[] r = new float[12];
			for (int i = 0; i < 3; i++)
				for (int j = 0; j < 4; j++)
					r[i * 4 + j] = a.m[i * 4] * b.m[j] + a.m[i * 4 + 1] * b.m[4 + j] + a.m[i * 4 + 2] * b.m[8 + j] +
						(j == 3 ? a.m[i * 4 + 3] : 0f);
			return new Matrix4x4(r);
		}

		public Vector3 MultiplyPoint3x4(Vector3 p)
		{
			return new Vector3(m[0] * p.x + m[1] * p.y + m[2] * p.z + m[3],
				m[4] * p.x + m[5] * p.y + m[6] * p.z + m[7],
				m[8] * p.x + m[9] * p.y + m[10] * p.z + m[11]);
		}
	}

	public struct Bounds
	{
		public Vector3 center;
		public Vector3 extents;

		public Bounds(Vector3 center, Vector3 size)
		{
			this.center = center;
			extents = size * 0.5f;
		}
	}

	public struct LayerMask
	{
		public int value;

		public static implicit operator LayerMask(int value)
		{
			return new LayerMask { value = value };
		}
	}

	public static class Mathf
	{
		public static float Abs(float f) { return Math.Abs(f); }
		public static float Min(float a, float b) { return Math.Min(a, b); }
		public static float Max(float a, float b) { return Math.Max(a, b); }
		public static int Clamp(int value, int min, int max) { return Math.Max(min, Math.Min(max, value)); }
		public static float Clamp(float value, float min, float max) { return Math.Max(min, Math.Min(max, value)); }
		public static int RoundToInt(float f) { return (int)Math.Round(f, MidpointRounding.ToEven); }
		public static int FloorToInt(float f) { return (int)Math.Floor(f); }
	}

	public static class Time
	{
		public static float time;
		public static float deltaTime;
		public static float realtimeSinceStartup;
	}

	// Keeps what was set, for the host to read.
	public sealed class Mesh : Object
	{
		public Vector3[] vertices = new Vector3[0];
		public Vector3[] normals = new Vector3[0];
		public Vector4[] tangents = new Vector4[0];
		public Vector2[] uv = new Vector2[0];
		public int[] triangles = new int[0];
		public Bounds bounds;

		public void MarkDynamic()
		{
		}

		public void Clear()
		{
			vertices = normals = new Vector3[0];
			tangents = new Vector4[0];
			uv = new Vector2[0];
			triangles = new int[0];
		}

		public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
		public void SetNormals(List<Vector3> inNormals) { normals = inNormals.ToArray(); }
		public void SetTangents(List<Vector4> inTangents) { tangents = inTangents.ToArray(); }
		/// <summary>
		/// The channel argument is ignored here, so every call overwrites the same uv array. Unity
		/// keeps a separate set for each channel.
		/// </summary>
		public void SetUVs(int channel, List<Vector2> uvs) { uv = uvs.ToArray(); }
		/// <summary>
		/// The submesh and calculateBounds arguments are ignored here, so bounds stays at its old
		/// value. Unity recomputes the bounds when calculateBounds is true.
		/// </summary>
		public void SetTriangles(List<int> inTriangles, int submesh, bool calculateBounds) { triangles = inTriangles.ToArray(); }
	}

	public sealed class MeshFilter : Component
	{
		public Mesh sharedMesh;
	}

	public sealed class MeshRenderer : Component
	{
		public bool enabled = true;
	}

	public class Collider : Component
	{
		public bool enabled = true;
	}

	public sealed class BoxCollider : Collider
	{
	}

	public sealed class MeshCollider : Collider
	{
		public bool convex;
		public LayerMask excludeLayers;
		public Mesh sharedMesh;
	}
}
