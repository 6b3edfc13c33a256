/*
 * Extends the string parameter so that its value is a path relative to a base path fixed at
 * construction, and FilePath joins the two. Values pass through an overridden InternalSetValue
 * that applies ValueSetModifier and then rejects any result containing invalid path characters; on
 * rejection it resyncs the UI instead of storing the value. Text fields can show the base path or
 * the full path, input fields edit the relative value, and browse buttons raise
 * OnBeginBrowseRequested for a listener to handle. Input fields are interactable only if both the
 * parameter and their own flag allow it, while browse buttons need only one of their two flags.
 */
namespace CalvoMex
{
	using UnityEngine;
	using UnityEngine.UI;
	using UnityEngine.Events;
	using TMPro;
	using System.Collections.Generic;
	using System.IO;
	using UltimateUtilities;

	public class ParamFilePath : ParamString
	{
		protected string _basePath = "";
		/// <summary>
		/// Base path texts get their text once at registration and are not refreshed by
		/// SyncValueUIElements.
		/// </summary>
		protected HashSet<TMP_Text> _basePathTexts = new HashSet<TMP_Text>();
		protected HashSet<TMP_Text> _filePathTexts = new HashSet<TMP_Text>();

		protected UnityEvent<ParamFilePath> _onBeginBrowseRequested = new UnityEvent<ParamFilePath>();
		protected HashSet<Button> _browseButtons = new HashSet<Button>();

		protected bool _inputFieldsInteractable = true;
		protected bool _browseButtonsAlwaysInteractable = true;

		public override int ValueType => 100;

		public ParamFilePath(ControllablesSet set, string id, string type, string displayName, string basePath, string value,
			string groupName = "", LevelOption level = LevelOption.Basic) :
			base(set, id, type, displayName, value, groupName, level)
		{
			_basePath = basePath;
		}

		public ParamFilePath(ControllablesSet set, string id, string type, string displayName, string basePath, string value,
			string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic) :
			base(set, id, type, displayName, value, groupName, altGroupNames, alsoAddToSet, level)
		{
			_basePath = basePath;
		}

		public ParamFilePath(string id, string type, string displayName, string basePath, string value, LevelOption level = LevelOption.Basic) :
			base(id, type, displayName, value, level)
		{
			_basePath = basePath;
		}

		internal ParamFilePath(ControllablesSetContainer container, string id, string type, string displayName, string basePath, string value,
			LevelOption level = LevelOption.Basic) :
			base(container, id, type, displayName, value, level)
		{
			_basePath = basePath;
		}

		public virtual string BasePath => _basePath;

		public virtual void RegisterBasePathText(TMP_Text text) => UIUtils.RegisterText(ref _basePathTexts, text, BasePath);
		public virtual void DeregisterBasePathText(TMP_Text text) => UIUtils.DeregisterText(_basePathTexts, text);

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		protected void SyncValueUIElements()
		{
			// One counter covers value texts, file path texts and input fields, so any registered
			// element causes all three sets to be refreshed.
			if (_valueUIElemntsCount > 0)
			{
				UIUtils.SetTextsValue(_valueTexts, _value);
				UIUtils.SetTextsValue(_filePathTexts, FilePath);
				UIUtils.SetInputFieldsValueWithoutNotify(_valueInputFields, _value);
			}

			onSyncValueUI.Invoke(this);
		}

		/// <summary>
		/// Counts toward _valueUIElemntsCount; pair each call with DeregisterFilePathText to keep
		/// the count balanced.
		/// </summary>
		public virtual void RegisterFilePathText(TMP_Text text)
		{
			UIUtils.RegisterText(ref _filePathTexts, text, FilePath);
			_valueUIElemntsCount++;
		}

		public virtual void DeregisterFilePathText(TMP_Text text)
		{
			UIUtils.DeregisterText(_filePathTexts, text);
			_valueUIElemntsCount--;
		}

		/// <summary>
		/// Joins the parts with "/"; for example, base "Assets" and value "a.png" give
		/// "Assets/a.png", and an empty base gives "/a.png".
		/// </summary>
		public virtual string FilePath => _basePath + "/" + Value;

		public UnityEvent<ParamFilePath> OnBeginBrowseRequested => _onBeginBrowseRequested;

		public virtual void BeginBrowse() => _onBeginBrowseRequested.Invoke(this);

		/// <summary>
		/// Enabled when the parameter is interactable or when the always-interactable flag is set.
		/// </summary>
		public virtual void RegisterBrowseButton(Button button) =>
			UIUtils.RegisterButton(ref _browseButtons, button, _interactable || _browseButtonsAlwaysInteractable, BeginBrowse);

		public virtual void DeregisterBrowseButton(Button button) => UIUtils.DeregisterButton(_browseButtons, button, BeginBrowse);

		protected virtual bool ValidateValue(string value)
		{
			// The empty string is always accepted; any other value is rejected if it contains a
			// character from Path.GetInvalidPathChars.
			bool isValid = value == "" || value.IndexOfAny(Path.GetInvalidPathChars()) == -1;
			return isValid;
		}

		protected override void InternalSetValue(string value, bool doCallback = true, UndoOption undoOption = UndoOption.Normal, bool interactive = false)
		{
			if (_value != value)
			{
				if (Locked)
				{
					SyncValueUIElements();
					return;
				}

				// The modifier runs before validation, so the modified string is what gets checked
				// and stored, while the equality test above compared the unmodified input.
				if (ValueSetModifier != null)
					value = ValueSetModifier(this, value);

				// A rejected value leaves _value unchanged and resyncs the UI, so an input field
				// showing the rejected text shows the stored value again.
				if (ValidateValue(value))
				{
					if (undoEnabled)
					{
						switch (undoOption)
						{
							case UndoOption.Normal: if (UndoManager.IsRecording || (UndoManager.IsCapturing && UndoManager.IsCapturingParam(this)))
									UndoManager.RegisterStateChange(new ParamStringStateChange(this, _value, value)); break;
							case UndoOption.Force: UndoManager.RegisterStateChange(new ParamStringStateChange(this, _value, value)); break;
						}
					}

					_value = value;
					SetNotDefaultValue(_value != _defaultValue);

					SyncValueUIElements();

					if (doCallback)
					{
						_onValueChanged.Invoke(this);

						if (interactive)
							_onValueChangedInteractive.Invoke(this);
						else _onValueChangedNonInteractive.Invoke(this);
					}
				}
				else SyncValueUIElements();
			}
		}

		public override void RegisterValueInputField(TMP_InputField inputField)
		{
			// Input fields are created interactable only when both the parameter and
			// InputFieldsInteractable allow it, matching SyncInteractable.
			UIUtils.RegisterInputField(ref _valueInputFields, inputField, _value, _interactable && _inputFieldsInteractable, _characterLimit,
				null, OnValueInputFieldValueChanged);
			_valueUIElemntsCount++;
		}

		public virtual bool InputFieldsInteractable
		{
			get { return _inputFieldsInteractable; }
			set
			{
				if (_inputFieldsInteractable != value)
				{
					_inputFieldsInteractable = value;

					SyncInteractable();
				}
			}
		}

		public virtual bool BrowseButtonsAlwaysInteractable
		{
			get { return _browseButtonsAlwaysInteractable; }
			set
			{
				if (_browseButtonsAlwaysInteractable != value)
				{
					_browseButtonsAlwaysInteractable = value;
					SyncInteractable();
				}
			}
		}

		/// <summary>
		/// Reapplies both interactable rules after the base update; either property setter triggers
		/// this when its flag changes.
		/// </summary>
		protected override void SyncInteractable()
		{
			base.SyncInteractable();

			UIUtils.SetInputFieldsInteractable(_valueInputFields, _interactable && _inputFieldsInteractable);
			UIUtils.SetButtonsInteractable(_browseButtons, _interactable || _browseButtonsAlwaysInteractable);
		}
	}
}
