/*
 * A string parameter holding a path relative to a fixed base path, with text, input-field and
 * browse-button UI. Its InternalSetValue applies ValueSetModifier, rejects strings containing
 * invalid path characters, and then records undo, syncs UI and fires events in the same order as
 * the color and string params. FilePath joins the base path and the value and is shown in its own
 * registered texts. Browse buttons and BeginBrowse only raise OnBeginBrowseRequested; picking a
 * file is up to the listeners. Input fields and browse buttons combine their own interactable
 * flags with the param's.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UltimateUtilities;
using System.IO;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Events;
namespace CalvoMex
{
    public class ParamFilePath : ParamString
    {
        /// <summary>
        /// Assigned only by the constructors. Registered base-path texts get it once at
        /// registration and are not updated afterwards.
        /// </summary>
        protected string _basePath = "";

        /// <summary>
        /// Base-path texts are not counted in _valueUIElemntsCount, and SyncValueUIElements does
        /// not touch them; file-path texts are counted.
        /// </summary>
        protected HashSet<TMP_Text> _basePathTexts = new HashSet<TMP_Text>();
        protected HashSet<TMP_Text> _filePathTexts = new HashSet<TMP_Text>();

        protected UnityEvent<ParamFilePath> _onBeginBrowseRequested = new UnityEvent<ParamFilePath>();

        protected HashSet<Button> _browseButtons = new HashSet<Button>();

        protected bool _inputFieldsInteractable = true;
        /// <summary>
        /// While true, browse buttons stay clickable even when the param itself is not
        /// interactable.
        /// </summary>
        protected bool _browseButtonsAlwaysInteractable = true;

        public override int ValueType => ValueTypeFilePath;

        public virtual string BasePath => _basePath;

        public virtual void RegisterBasePathText(TMP_Text text) => UIUtils.RegisterText(ref _basePathTexts, text, BasePath);

        public virtual void DeregisterBasePathText(TMP_Text text) => UIUtils.DeregisterText(_basePathTexts, text);

        /// <summary>
        /// When any counted element is registered, pushes the raw value to value texts and input
        /// fields, and the joined FilePath to file-path texts. onSyncValueUI fires on every call.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void SyncValueUIElements()
        {
            if (_valueUIElemntsCount > 0)
            {
                UIUtils.SetTextsValue(_valueTexts, _value);
                UIUtils.SetTextsValue(_filePathTexts, FilePath);
                UIUtils.SetInputFieldsValueWithoutNotify(_valueInputFields, _value);
            }
            onSyncValueUI.Invoke(this);
        }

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
        /// For example, base "C:/data" with value "a.png" gives "C:/data/a.png"; an empty base
        /// gives "/a.png".
        /// </summary>
        public virtual string FilePath => _basePath + "/" + Value;

        public UnityEvent<ParamFilePath> OnBeginBrowseRequested => _onBeginBrowseRequested;

        public virtual void BeginBrowse() => _onBeginBrowseRequested.Invoke(this);

        public virtual void RegisterBrowseButton(Button button) => UIUtils.RegisterButton(ref _browseButtons, button, _interactable || _browseButtonsAlwaysInteractable, BeginBrowse);

        public virtual void DeregisterBrowseButton(Button button) => UIUtils.DeregisterButton(_browseButtons, button, BeginBrowse);

        /// <summary>
        /// The empty string is always accepted. Any other value is rejected if it contains one of
        /// the characters from Path.GetInvalidPathChars, a set that depends on the platform.
        /// </summary>
        protected virtual bool ValidateValue(string value)
        {
            if (value != "")
            {
                if (value.IndexOfAny(System.IO.Path.GetInvalidPathChars()) != -1)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The equality check runs before the modifier, so the raw input is compared with the
        /// stored value. A rejected or locked set re-syncs the UI to the stored value.
        /// </summary>
        protected override void InternalSetValue(string value, bool doCallback = true, UndoOption undoOption = UndoOption.Normal, bool interactive = false)
        {
            if (_value != value)
            {
                if (!Locked)
                {
                    if (ValueSetModifier != null)
                        value = ValueSetModifier(this, value);
                    if (ValidateValue(value))
                    {
                        if (undoEnabled)
                        {
                            switch (undoOption)
                            {
                                case UndoOption.Normal:
                                    if (UndoManager.IsRecording || (UndoManager.IsCapturing && UndoManager.IsCapturingParam(this)))
                                        UndoManager.RegisterStateChange(new ParamStringStateChange(this, _value, value));
                                    break;
                                case UndoOption.Force:
                                    UndoManager.RegisterStateChange(new ParamStringStateChange(this, _value, value));
                                    break;
                            }
                        }

                        _value = value;
                        SetNotDefaultValue(_value != _defaultValue);

                        SyncValueUIElements();

                        if (doCallback)
                        {
                            _onChanged.Invoke(this);
                            onValueChanged.Invoke(this);
                            if (interactive)
                                onValueChangedInteractive.Invoke(this);
                            else
                                onValueChangedNonInteractive.Invoke(this);
                        }
                    }
                    else
                        SyncValueUIElements();
                }
                else
                    SyncValueUIElements();
            }
        }

        public override void RegisterValueInputField(TMP_InputField inputField)
        {
            // Input fields are interactable only when both the param and the input-field flag
            // allow it.
            UIUtils.RegisterInputField(ref _valueInputFields, inputField, _value, _interactable && _inputFieldsInteractable, _characterLimit, null, OnValueInputFieldValueChanged);
            _valueUIElemntsCount++;
        }

        public virtual bool InputFieldsInteractable
        {
            get => _inputFieldsInteractable;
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
            get => _browseButtonsAlwaysInteractable;
            set
            {
                if (_browseButtonsAlwaysInteractable != value)
                {
                    _browseButtonsAlwaysInteractable = value;
                    SyncInteractable();
                }
            }
        }

        protected override void SyncInteractable()
        {
            base.SyncInteractable();
            UIUtils.SetInputFieldsInteractable(_valueInputFields, _interactable && _inputFieldsInteractable);
            // Browse buttons use OR, so they stay usable when the param is disabled if the
            // always-interactable flag is on.
            UIUtils.SetButtonsInteractable(_browseButtons, _interactable || _browseButtonsAlwaysInteractable);
        }

        public ParamFilePath(ControllablesSet set, string id, string type, string displayName, string basePath, string value, string groupName = "", LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, value, groupName, level)
        {
            // The base path is assigned after the base constructor has taken the initial value.
            _basePath = basePath;
        }

        public ParamFilePath(ControllablesSet set, string id, string type, string displayName, string basePath, string value, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, value, groupName, altGroupNames, alsoAddToSet, level)
        { 
            _basePath = basePath;
        }

        public ParamFilePath(string id, string type, string displayName, string basePath, string value, LevelOption level = LevelOption.Basic) : base(id, type, displayName, value, level)
        { 
            _basePath = basePath;
        }

        internal ParamFilePath(ControllablesSetContainer container, string id, string type, string displayName, string basePath, string value, LevelOption level = LevelOption.Basic) : base(container, id, type, displayName, value, level)
        { 
            _basePath = basePath;
        }
    }
}
