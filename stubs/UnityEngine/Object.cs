// A stand-in for the Unity engine, written from this project's calls: the object model, the
// lifecycle messages (found by name, called by reflection) and the frame that the host advances.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		string _name;
		internal bool destroyed;
		static readonly List<Object> pendingDestroys = new List<Object>();

		public virtual string name { get => _name; set => _name = value; }

		/// <summary>Deferred: done when the current frame ends (see AdvanceFrame).</summary>
		public static void Destroy(Object obj)
		{
			if (obj != null && !pendingDestroys.Contains(obj)) pendingDestroys.Add(obj);
		}

		/// <summary>Active objects only, as in Unity.</summary>
		public static T[] FindObjectsOfType<T>() where T : Object
		{
			var found = new List<T>();
			foreach (var go in GameObject.all)
				if (go.activeInHierarchy)
					foreach (var component in go.components)
						if (component is T t) found.Add(t);
			return found.ToArray();
		}

		/// <summary>Host side: one frame. Resumes the coroutines, then performs the frame's Destroys.</summary>
		public static void AdvanceFrame()
		{
			MonoBehaviour.ResumeCoroutines();
			while (pendingDestroys.Count > 0)
			{
				var obj = pendingDestroys[0];
				pendingDestroys.RemoveAt(0);
				if (obj.destroyed) continue;
				if (obj is GameObject go) go.DestroyNow();
				else if (obj is Component component) component.DestroyNow();
				else obj.destroyed = true;
			}
		}

		/// <summary>A destroyed object compares equal to null.</summary>
		public static bool operator ==(Object x, Object y)
		{
			bool xNull = x is null || x.destroyed, yNull = y is null || y.destroyed;
			return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
		}

		public static bool operator !=(Object x, Object y) => !(x == y);
		public override bool Equals(object other) => ReferenceEquals(this, other);
		public override int GetHashCode() => base.GetHashCode();
	}

	public class ScriptableObject : Object { }

	public class Texture : Object { }

	public class YieldInstruction { }

	public sealed class Coroutine : YieldInstruction
	{
		internal readonly MonoBehaviour owner;
		readonly IEnumerator routine;
		internal bool done;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }

		/// <summary>Runs up to the next yield; any yielded value waits one frame.</summary>
		internal void Step()
		{
			if (done) return;
			done = true;
			if (routine.MoveNext()) done = false;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public override string name { get => gameObject.name; set => gameObject.name = value; }

		internal bool awoken, enabledNow;

		public T GetComponent<T>() => gameObject.GetComponent<T>();

		public Component GetComponent(Type type) => gameObject.components.Find(type.IsInstanceOfType);

		public T[] GetComponents<T>()
		{
			var found = new List<T>();
			foreach (var component in gameObject.components)
				if (component is T t) found.Add(t);
			return found.ToArray();
		}

		/// <summary>This GameObject first, then its ancestors.</summary>
		public T GetComponentInParent<T>(bool includeInactive)
		{
			for (var t = transform; t != null; t = t.parent)
				if (includeInactive || t.gameObject.activeInHierarchy)
				{
					T found = t.gameObject.GetComponent<T>();
					if (found != null) return found;
				}
			return default;
		}

		/// <summary>Awake on first activation, then OnEnable.</summary>
		internal void Activate()
		{
			if (!awoken) { awoken = true; InvokeMessage("Awake"); }
			if (this is Behaviour && !enabledNow && !destroyed && gameObject.activeInHierarchy)
			{
				enabledNow = true;
				InvokeMessage("OnEnable");
			}
		}

		internal void Deactivate()
		{
			if (this is MonoBehaviour behaviour) MonoBehaviour.StopCoroutines(behaviour);
			if (enabledNow) { enabledNow = false; InvokeMessage("OnDisable"); }
		}

		internal void DestroyNow()
		{
			Deactivate();
			if (awoken) InvokeMessage("OnDestroy");
			destroyed = true;
			gameObject.components.Remove(this);
		}

		/// <summary>Lifecycle methods are found by name, public or not, on the class or a base, as Unity does.</summary>
		internal void InvokeMessage(string methodName)
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			for (var type = GetType(); type != null; type = type.BaseType)
			{
				var method = type.GetMethod(methodName, flags, null, Type.EmptyTypes, null);
				if (method != null) { method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null); return; }
			}
		}
	}

	public sealed class GameObject : Object
	{
		internal static readonly List<GameObject> all = new List<GameObject>();
		internal readonly List<Component> components = new List<Component>();

		public GameObject(string name)
		{
			this.name = name;
			transform = new Transform { gameObject = this };
			components.Add(transform);
			all.Add(this);
		}

		/// <summary>Host side: typeof(RectTransform) among the types makes a UI object, whose transform is a RectTransform.</summary>
		public GameObject(string name, params Type[] types) : this(name)
		{
			if (Array.IndexOf(types, typeof(RectTransform)) < 0) return;
			components.Remove(transform);
			transform = new RectTransform { gameObject = this };
			components.Insert(0, transform);
		}

		public Transform transform { get; }
		public bool activeSelf { get; private set; } = true;
		internal bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

		/// <summary>Host side: like Unity at run time, Awake then OnEnable when the object is active.</summary>
		public T AddComponent<T>() where T : Component, new()
		{
			var component = new T { gameObject = this };
			components.Add(component);
			if (activeInHierarchy) component.Activate();
			return component;
		}

		internal T GetComponent<T>()
		{
			foreach (var component in components)
				if (component is T t) return t;
			return default;
		}

		public void SetActive(bool value)
		{
			if (activeSelf == value) return;
			bool was = activeInHierarchy;
			activeSelf = value;
			if (was != activeInHierarchy) ActivationChanged(!was);
		}

		internal void ActivationChanged(bool active)
		{
			foreach (var component in components.ToArray())
				if (active) component.Activate(); else component.Deactivate();
			foreach (var child in transform.children.ToArray())
				if (child.gameObject.activeSelf) child.gameObject.ActivationChanged(active);
		}

		/// <summary>A path from a root, "a/b/c"; a leading "/" changes nothing. Active objects only.</summary>
		public static GameObject Find(string name)
		{
			string[] parts = name.TrimStart('/').Split('/');
			foreach (var go in all)
				if (go.transform.parent == null)
				{
					var found = Find(go.transform, parts, 0);
					if (found != null) return found;
				}
			return null;
		}

		static GameObject Find(Transform t, string[] parts, int index)
		{
			if (t.name != parts[index] || !t.gameObject.activeSelf) return null;
			if (index == parts.Length - 1) return t.gameObject;
			foreach (var child in t.children)
			{
				var found = Find(child, parts, index + 1);
				if (found != null) return found;
			}
			return null;
		}

		/// <summary>OnDisable, then OnDestroy, on every component of this object and its children.</summary>
		internal void DestroyNow()
		{
			var hierarchy = new List<GameObject>();
			Collect(hierarchy);
			foreach (var go in hierarchy)
				foreach (var component in go.components.ToArray()) component.Deactivate();
			foreach (var go in hierarchy)
				foreach (var component in go.components.ToArray())
					if (component.awoken) component.InvokeMessage("OnDestroy");
			foreach (var go in hierarchy)
			{
				foreach (var component in go.components) component.destroyed = true;
				go.destroyed = true;
				all.Remove(go);
			}
			transform.parent?.children.Remove(transform);
		}

		void Collect(List<GameObject> hierarchy)
		{
			hierarchy.Add(this);
			foreach (var child in transform.children) child.gameObject.Collect(hierarchy);
		}
	}

	public class Transform : Component, IEnumerable
	{
		internal readonly List<Transform> children = new List<Transform>();

		public Transform parent { get; private set; }

		/// <summary>Host side. The object's active state follows its new parent.</summary>
		public void SetParent(Transform newParent)
		{
			bool was = gameObject.activeInHierarchy;
			parent?.children.Remove(this);
			parent = newParent;
			newParent?.children.Add(this);
			if (was != gameObject.activeInHierarchy) gameObject.ActivationChanged(!was);
		}

		/// <summary>The direct children, in sibling order.</summary>
		public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
	}

	public sealed class RectTransform : Transform { }

	public class Behaviour : Component
	{
		public bool isActiveAndEnabled => !destroyed && gameObject.activeInHierarchy;
	}

	public class MonoBehaviour : Behaviour
	{
		static readonly List<Coroutine> running = new List<Coroutine>();

		/// <summary>Runs the routine up to its first yield now; each yield then waits a frame.</summary>
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			var coroutine = new Coroutine(this, routine);
			coroutine.Step();
			if (!coroutine.done) running.Add(coroutine);
			return coroutine;
		}

		public void StopCoroutine(Coroutine routine)
		{
			if (routine != null) routine.done = true;
		}

		internal static void StopCoroutines(MonoBehaviour owner)
		{
			foreach (var coroutine in running)
				if (coroutine.owner == (object)owner) coroutine.done = true;
		}

		internal static void ResumeCoroutines()
		{
			foreach (var coroutine in running.ToArray()) coroutine.Step();
			running.RemoveAll(coroutine => coroutine.done);
		}
	}
}
