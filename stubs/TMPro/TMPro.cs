// A stand-in for the Unity engine, written from this project's calls: the TextMesh Pro text,
// input field and dropdown.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
	public abstract class TMP_Text : Graphic
	{
		public virtual string text { get; set; }
	}

	public class TMP_InputField : Selectable
	{
		public class OnChangeEvent : UnityEvent<string> { }
		public class SubmitEvent : UnityEvent<string> { }

		public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
		/// <summary>The host fires it when the user ends an edit.</summary>
		public SubmitEvent onEndEdit { get; } = new SubmitEvent();

		/// <summary>The host sets it while the user types in the field.</summary>
		public bool isFocused { get; set; }

		public int characterLimit { get; set; }

		string _text = "";
		public string text { get => _text; set => Set(value, true); }

		public void SetTextWithoutNotify(string input) => Set(input, false);

		void Set(string input, bool notify)
		{
			input = input ?? "";
			if (characterLimit > 0 && input.Length > characterLimit) input = input.Substring(0, characterLimit);
			if (input == _text) return;
			_text = input;
			if (notify) onValueChanged.Invoke(input);
		}
	}

	public class TMP_Dropdown : Selectable
	{
		public class OptionData
		{
			public OptionData(string text) { this.text = text; }
			public string text { get; }
		}

		public class DropdownEvent : UnityEvent<int> { }

		public DropdownEvent onValueChanged { get; } = new DropdownEvent();

		/// <summary>Keeps the list it is given, so later changes to that list show.</summary>
		public List<OptionData> options { get; set; } = new List<OptionData>();

		int _value;
		public int value { get => _value; set => Set(value, true); }

		public void SetValueWithoutNotify(int input) => Set(input, false);

		void Set(int input, bool notify)
		{
			if (input == _value || options.Count == 0) return;
			_value = input < 0 ? 0 : input >= options.Count ? options.Count - 1 : input;
			if (notify) onValueChanged.Invoke(_value);
		}
	}
}
