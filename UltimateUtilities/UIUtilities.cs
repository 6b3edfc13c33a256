using TMPro;
using UnityEngine;

namespace UltimateUtilities
{
	/// <summary>
	/// Helpers about the state of the UI.
	/// </summary>
	public static class UIUtilities
	{
		/// <summary>
		/// Whether an input field has the focus, i.e. the user is typing.
		/// </summary>
		public static bool IsInputFieldActive()
		{
			foreach (TMP_InputField inputField in Object.FindObjectsOfType<TMP_InputField>())
			{
				if (inputField.isFocused) return true;
			}
			return false;
		}
	}
}
