/*
 * Holds a string-valued parameter and keeps its value, its default, undo history, change events
 * and bound TextMeshPro texts and input fields in step. Every write goes through InternalSetValue,
 * which the four Value properties call with different callback, undo and interactive settings.
 * That call applies the optional modifier, records undo, stores the value, updates the not-default
 * flag, pushes the value to the UI and then raises events. ValueInteractive, which input fields
 * use, wraps that call in begin and end events and picks how the edit is recorded. The value is
 * saved to and restored from JSON under the key "value".
 */
using UnityEngine;
using UnityEngine.Events;
using TMPro;
using System.Collections.Generic;
using UltimateUtilities;

namespace CalvoMex
{
    public class ParamString : Param
    {
        public delegate string ValueSetModifierDelegate(ParamString paramString, string value);

        override public int ValueType { get { return 40; } }

        /// <summary>
        /// Returns a change whose begin and end are both the current string, so applying it in
        /// either direction sets the value this param holds now.
        /// </summary>
        public override StateChange GetInstantStateChange()
        {
            return new ParamStringStateChange(this, _value, _value);
        }

        /// <summary>
        /// Adds the current string under "value" to whatever the base class stores.
        /// </summary>
        protected override JSONClass InternalStoreJSON()
        {
            JSONClass jc = base.InternalStoreJSON();

            jc["value"] = _value;

            return jc;
        }

        /// <summary>
        /// A stored "value" is applied through Value, so it records undo and fires change events
        /// like any normal write, and the early return skips the default; only when the key or the
        /// whole object is missing does setMissingToDefault fall back to the default.
        /// </summary>
        protected override void InternalRestoreFromJSON(JSONClass jc, bool setMissingToDefault = false)
        {
            base.InternalRestoreFromJSON(jc, setMissingToDefault);

            if (jc != null)
            {
                if (jc["value"] != null)
                {
                    Value = jc["value"];
                    return;
                }
            }

            if (setMissingToDefault)
            {
                Value = _defaultValue;
            }
        }

        /// <summary>
        /// Going through the DefaultValue setter recomputes the not-default flag, which ends up
        /// false because value and default now match.
        /// </summary>
        public override void SetDefaultFromCurrent()
        {
            DefaultValue = _value;
        }

        /// <summary>
        /// Resets without the interactive events; the override flag is reset only on override
        /// types.
        /// </summary>
        public override void SetValueToDefault()
        {
            Value = _defaultValue;

            if (_isOverrideType)
            {
                OverrideEnabled = _defaultOverrideEnabled;
            }
        }

        /// <summary>
        /// For an override type with undo on and no custom undo handling, the value and override
        /// flag are reset inside one captured state change, so a single undo restores both; nothing
        /// is recorded when both already equal their defaults. All other cases go through
        /// ValueInteractive and then reset the flag separately. Example: override type, undo
        /// disabled, value "a", default "b", default flag off: ValueInteractive turns the flag on
        /// and sets "b", then the flag is set back off.
        /// </summary>
        public override void SetValueToDefaultInteractive()
        {
            if (_isOverrideType)
            {
                if (!useCustomInteractiveUndo)
                {
                    if (undoEnabled)
                    {
                        if (_value != _defaultValue || _overrideEnabled != _defaultOverrideEnabled)
                        {
                            ParamStringStateChange stateChange = new ParamStringStateChange(this);
                            stateChange.CaptureBeginState();

                            Value = _defaultValue;
                            OverrideEnabled = _defaultOverrideEnabled;

                            stateChange.CaptureEndState();
                            UndoManager.RegisterStateChange(stateChange);
                        }

                        return;
                    }
                }
            }

            ValueInteractive = _defaultValue;

            if (_isOverrideType)
            {
                OverrideEnabled = _defaultOverrideEnabled;
            }
        }

        protected string _defaultValue;
        /// <summary>
        /// Changing the default recomputes the not-default flag against the current value;
        /// assigning the same default again does nothing.
        /// </summary>
        public virtual string DefaultValue
        {
            get
            {
                return _defaultValue;
            }
            set
            {
                if (_defaultValue != value)
                {
                    _defaultValue = value;
                    SetNotDefaultValue(_value != _defaultValue);
                }
            }
        }

        /// <summary>
        /// When true, ValueInteractive records edits with the Normal undo option instead of its
        /// one-step or forced recording, and SetValueToDefaultInteractive skips its own one-step
        /// capture.
        /// </summary>
        public bool useCustomInteractiveUndo = false;
        public bool requestMultiLineUI = false;
        /// <summary>
        /// When true, a recorded undo step also stores the param's full path after the write, so
        /// ValidateParam in the state change can look the param up by that path as well.
        /// </summary>
        public bool controlsPath = false;

        /// <summary>
        /// Optional hook that may replace an incoming value before it is recorded and stored; it
        /// runs only when the value differs from the current one and the param is not locked.
        /// </summary>
        public ValueSetModifierDelegate ValueSetModifier;

        protected UnityEvent<ParamString> _onValueChanged = new UnityEvent<ParamString>();
        public UnityEvent<ParamString> OnValueChanged { get { return _onValueChanged; } }

        protected UnityEvent<ParamString> _onValueChangedInteractive = new UnityEvent<ParamString>();
        public UnityEvent<ParamString> OnValueChangedInteractive { get { return _onValueChangedInteractive; } }

        protected UnityEvent<ParamString> _onValueChangedNonInteractive = new UnityEvent<ParamString>();
        public UnityEvent<ParamString> OnValueChangedNonInteractive { get { return _onValueChangedNonInteractive; } }

        protected UnityEvent<ParamString> _onBeginInteractiveValueChange = new UnityEvent<ParamString>();
        public UnityEvent<ParamString> OnBeginInteractiveValueChange { get { return _onBeginInteractiveValueChange; } }

        protected UnityEvent<ParamString> _onEndInteractiveValueChange = new UnityEvent<ParamString>();
        public UnityEvent<ParamString> OnEndInteractiveValueChange { get { return _onEndInteractiveValueChange; } }

        /// <summary>
        /// The equality check uses the incoming value before the modifier runs. Normal records undo
        /// only while the UndoManager is recording or capturing this param, Force always records,
        /// and any other option records nothing; with undoEnabled false nothing is recorded.
        /// OnValueChanged fires first, then either the interactive or the non-interactive event.
        /// </summary>
        protected virtual void InternalSetValue(string value, bool doCallback = true, UndoOption undoOption = UndoOption.Normal, bool interactive = false)
        {
            if (_value != value)
            {
                if (!Locked)
                {
                    if (ValueSetModifier != null)
                    {
                        value = ValueSetModifier(this, value);
                    }

                    ParamStringStateChange stateChange = null;

                    if (undoEnabled)
                    {
                        switch (undoOption)
                        {
                            case UndoOption.Normal:
                                {
                                    if (UndoManager.IsRecording || (UndoManager.IsCapturing && UndoManager.IsCapturingParam(this)))
                                    {
                                        stateChange = new ParamStringStateChange(this, _value, value);
                                        UndoManager.RegisterStateChange(stateChange);
                                    }
                                }
                                break;

                            case UndoOption.Force:
                                {
                                    stateChange = new ParamStringStateChange(this, _value, value);
                                    UndoManager.RegisterStateChange(stateChange);
                                }
                                break;
                        }
                    }

                    // The not-default flag and UI are updated before any event fires, so handlers
                    // already see the flag and bound UI showing the new value.
                    _value = value;

                    SetNotDefaultValue(_value != _defaultValue);
                    SyncValueUIElements();

                    if (doCallback)
                    {
                        _onValueChanged.Invoke(this);

                        if (interactive)
                        {
                            _onValueChangedInteractive.Invoke(this);
                        }
                        else
                        {
                            _onValueChangedNonInteractive.Invoke(this);
                        }
                    }

                    // The full path is read after the value is stored and handlers have run, and
                    // only when an undo step was actually created.
                    if (controlsPath)
                    {
                        if (stateChange != null)
                        {
                            stateChange.CaptureEndStateFullPath();
                        }
                    }
                }
                else
                {
                    // A locked param keeps its value, but bound UI is refreshed so an input field
                    // that was edited shows the stored value again.
                    SyncValueUIElements();
                }
            }
        }

        /// <summary>
        /// Starts empty; constructors replace it through Init(string).
        /// </summary>
        protected string _value = "";
        public virtual string Value
        {
            get
            {
                return _value;
            }
            set
            {
                InternalSetValue(value, doCallback: true, undoOption: UndoOption.Normal, interactive: false);
            }
        }

        /// <summary>
        /// Writes with callbacks but records no undo step.
        /// </summary>
        public virtual string ValueNoUndo
        {
            get
            {
                return _value;
            }
            set
            {
                InternalSetValue(value, doCallback: true, undoOption: UndoOption.Skip, interactive: false);
            }
        }

        /// <summary>
        /// Writes and may record undo but raises none of the change events.
        /// </summary>
        public virtual string ValueNoCallback
        {
            get
            {
                return _value;
            }
            set
            {
                InternalSetValue(value, doCallback: false, undoOption: UndoOption.Normal, interactive: false);
            }
        }

        /// <summary>
        /// Does nothing when the value is unchanged, so no begin or end events fire then; otherwise
        /// the end event fires even if a locked param rejected the write.
        /// </summary>
        public virtual string ValueInteractive
        {
            get
            {
                return _value;
            }
            set
            {
                if (_value != value)
                {
                    _onBeginInteractiveValueChange.Invoke(this);

                    if (useCustomInteractiveUndo)
                    {
                        InternalSetValue(value, doCallback: true, undoOption: UndoOption.Normal, interactive: true);
                    }
                    else
                    {
                        // The override flag is enabled along with the value and both are captured
                        // in one undo step; the inner write uses Skip so it does not record a
                        // second step.
                        if (_isOverrideType)
                        {
                            if (undoEnabled)
                            {
                                ParamStringStateChange stateChange = new ParamStringStateChange(this);
                                stateChange.CaptureBeginState();

                                OverrideEnabled = true;
                                InternalSetValue(value, doCallback: true, undoOption: UndoOption.Skip, interactive: true);

                                stateChange.CaptureEndState();
                                UndoManager.RegisterStateChange(stateChange);
                            }
                            else
                            {
                                // With undo disabled the override flag is set and the new value is
                                // applied without an undo step.
                                OverrideEnabled = true;
                                InternalSetValue(value, doCallback: true, undoOption: UndoOption.Skip, interactive: true);
                            }
                        }
                        else
                        {
                            // Force records the edit even when the UndoManager is not recording.
                            InternalSetValue(value, doCallback: true, undoOption: UndoOption.Force, interactive: true);
                        }
                    }

                    _onEndInteractiveValueChange.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Counts registered texts, input fields and, in subclasses, dropdowns; SyncValueUIElements
        /// skips pushing values while it is zero, so every register call must be matched by one
        /// deregister call.
        /// </summary>
        protected int _valueUIElemntsCount = 0;
        protected HashSet<TMP_Text> _valueTexts;

        protected UnityEvent<ParamString> onSyncValueUI = new UnityEvent<ParamString>();
        public UnityEvent<ParamString> OnSyncValueUI { get { return onSyncValueUI; } }

        /// <summary>
        /// Pushes the current value into bound texts and input fields, then raises OnSyncValueUI,
        /// even when nothing is registered.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        protected void SyncValueUIElements()
        {
            if (_valueUIElemntsCount > 0)
            {
                UIUtils.SetTextsValue(_valueTexts, _value);
                UIUtils.SetInputFieldsValueWithoutNotify(_valueInputFields, _value);
            }

            onSyncValueUI.Invoke(this);
        }

        /// <summary>
        /// Adds the text to a set created on demand through ref and shows the current value in it.
        /// </summary>
        public virtual void RegisterValueText(TMP_Text text)
        {
            UIUtils.RegisterText(ref _valueTexts, text, _value);
            _valueUIElemntsCount++;
        }

        public virtual void DeregisterValueText(TMP_Text text)
        {
            UIUtils.DeregisterText(_valueTexts, text);
            _valueUIElemntsCount--;
        }

        protected HashSet<TMP_InputField> _valueInputFields;

        protected int _characterLimit;

        /// <summary>
        /// Edits typed into a registered input field arrive here and go through ValueInteractive,
        /// with its begin and end events and interactive undo handling.
        /// </summary>
        protected virtual void OnValueInputFieldValueChanged(string value)
        {
            ValueInteractive = value;
        }

        /// <summary>
        /// The field receives the current value, interactable state and character limit when
        /// registered.
        /// </summary>
        public virtual void RegisterValueInputField(TMP_InputField inputField)
        {
            UIUtils.RegisterInputField(ref _valueInputFields, inputField, _value, _interactable, _characterLimit, null, OnValueInputFieldValueChanged);
            _valueUIElemntsCount++;
        }

        public virtual void DeregisterValueInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(_valueInputFields, inputField, null, OnValueInputFieldValueChanged);
            _valueUIElemntsCount--;
        }

        /// <summary>
        /// Extends the base interactable sync to the registered input fields.
        /// </summary>
        protected override void SyncInteractable()
        {
            base.SyncInteractable();

            UIUtils.SetInputFieldsInteractable(_valueInputFields, _interactable);
        }

        /// <summary>
        /// A new limit is applied to every registered input field and the value is pushed to the UI
        /// again.
        /// </summary>
        public virtual int CharacterLimit
        {
            get
            {
                return _characterLimit;
            }
            set
            {
                if (_characterLimit != value)
                {
                    _characterLimit = value;

                    if (_valueInputFields != null)
                    {
                        foreach (TMP_InputField inputField in _valueInputFields)
                        {
                            inputField.characterLimit = _characterLimit;
                        }
                    }

                    SyncValueUIElements();
                }
            }
        }

        protected override void Init()
        {
            base.Init();

            AddTag("ParamString");
        }

        /// <summary>
        /// Sets value and default directly, without undo, events or UI sync, so a new param starts
        /// in its default state.
        /// </summary>
        protected void Init(string value)
        {
            _value = value;
            _defaultValue = value;
        }

        /// <summary>
        /// Each constructor passes the shared arguments to Param and then stores the initial value
        /// as both current and default.
        /// </summary>
        public ParamString(ControllablesSet set, string id, string type, string displayName, string value, string groupName = "", LevelOption level = LevelOption.Basic)
            : base(set, id, type, displayName, groupName, level)
        {
            Init(value);
        }

        public ParamString(ControllablesSet set, string id, string type, string displayName, string value, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic)
            : base(set, id, type, displayName, groupName, altGroupNames, alsoAddToSet, level)
        {
            Init(value);
        }

        public ParamString(string id, string type, string displayName, string value, LevelOption level = LevelOption.Basic)
            : base(id, type, displayName, level)
        {
            Init(value);
        }

        internal ParamString(ControllablesSetContainer container, string id, string type, string displayName, string value, LevelOption level = LevelOption.Basic)
            : base(container, id, type, displayName, level)
        {
            Init(value);
        }
    }
}
