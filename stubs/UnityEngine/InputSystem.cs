// A stand-in for the Unity engine, written from this project's calls: UnityEngine.InputSystem
// actions, which the host performs.
using System;

namespace UnityEngine.InputSystem
{
	public sealed class InputAction
	{
		public struct CallbackContext { }

		bool _enabled;

		public event Action<CallbackContext> performed;

		public void Enable() => _enabled = true;
		public void Disable() => _enabled = false;

		/// <summary>Host side: the bound control was actuated. A disabled action does nothing.</summary>
		public void Perform()
		{
			if (_enabled) performed?.Invoke(new CallbackContext());
		}
	}

	public class InputActionReference : ScriptableObject
	{
		public InputAction action { get; } = new InputAction();
	}
}
