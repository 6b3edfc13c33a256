// A stand-in for the Unity engine, written from this project's calls: UnityEngine.Events.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);
	public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

	public abstract class UnityEventBase
	{
		readonly List<Delegate> calls = new List<Delegate>();

		protected void AddCall(Delegate call) => calls.Add(call);

		/// <summary>Every registration equal to the call (same target and method) goes.</summary>
		protected void RemoveCall(Delegate call) => calls.RemoveAll(c => c.Equals(call));

		public void RemoveAllListeners() => calls.Clear();

		/// <summary>
		/// The listeners in the order they were added, taken before the invoke, so changes made
		/// during it count from the next one. A listener whose target is a destroyed Object is skipped.
		/// </summary>
		protected IEnumerable<Delegate> Calls()
		{
			foreach (var call in calls.ToArray())
				if (!(call.Target is Object target && target == null)) yield return call;
		}
	}

	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) => AddCall(call);
		public void RemoveListener(UnityAction call) => RemoveCall(call);

		public void Invoke()
		{
			foreach (UnityAction call in Calls()) call();
		}
	}

	public class UnityEvent<T0> : UnityEventBase
	{
		public void AddListener(UnityAction<T0> call) => AddCall(call);
		public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);

		public void Invoke(T0 arg0)
		{
			foreach (UnityAction<T0> call in Calls()) call(arg0);
		}
	}

	public class UnityEvent<T0, T1> : UnityEventBase
	{
		public void AddListener(UnityAction<T0, T1> call) => AddCall(call);
		public void RemoveListener(UnityAction<T0, T1> call) => RemoveCall(call);

		public void Invoke(T0 arg0, T1 arg1)
		{
			foreach (UnityAction<T0, T1> call in Calls()) call(arg0, arg1);
		}
	}
}
