using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Events;
using TMPro;
using System.Runtime.CompilerServices;
using LiteDB;
using UltimateUtilities;

namespace CalvoMex
{
    /// <summary>
    /// Parameter holding string value.
    /// </summary>
    public class ParamString : Param
    {
        /// <summary>
        /// Delegate for value set modifier that returns modified value.
        /// </summary>
        /// <param name="paramString"> The modified <c>ParamString</c>. </param>
        /// <param name="value"> Provided value got from value set. </param>
        /// <returns>Modified value.</returns>
        public delegate string ValueSetModifierDelegate(ParamString paramString, string value);

        /// <summary>
        /// Value type enumeration value. (40)
        /// </summary>
        public override int ValueType => ValueTypeString;

        /// <summary>
        /// Default value.
        /// </summary>
        protected string _defaultValue;


        /// <summary>
        /// Event called when 'value' gets changed.
        ///
        /// <para/> This and other 'OnValueChanged*' events are the best choice for UI callbacks that need to respond to value changes. They are superior to 'OnChanged' event, which is general event to respond to any parameter value change and might be used for other purposes.
        /// </summary>
        protected UnityEvent<ParamString> onValueChanged = new UnityEvent<ParamString>();

        /// <summary>
        /// Event called when <c>value</c> gets changed by an interactive change.
        ///
        /// <para/> This and other 'OnValueChanged*' events are the best choice for UI callbacks that need to respond to value changes. They are superior to 'OnChanged' event, which is general event to respond to any parameter value change and might be used for other purposes.
        /// </summary>
        protected UnityEvent<ParamString> onValueChangedInteractive = new UnityEvent<ParamString>();

        /// <summary>
        /// Event called when <c>value</c> gets changed by a non interactive change.
        ///
        /// <para/> This and other 'OnValueChanged*' events are the best choice for UI callbacks that need to respond to value changes. They are superior to 'OnChanged' event, which is general event to respond to any parameter value change and might be used for other purposes.
        /// </summary>
        protected UnityEvent<ParamString> onValueChangedNonInteractive = new UnityEvent<ParamString>();

        /// <summary>
        /// Event called when an interactive value change begins.
        ///
        /// <para/> Together with <c>OnEndInteractiveValueChange</c> and is more efficient method than <c>OnValueChangedInteractive</c> for situations when you need to handle interactive and non-interactive/regular value changes differently.
        /// </summary>
        protected UnityEvent<ParamString> _onBeginInteractiveValueChange = new UnityEvent<ParamString>();

        /// <summary>
        /// Event called when an interactive value change ends.
        ///
        /// <para/> Together with <c>OnBeginInteractiveValueChange</c> is more efficient method than <c>OnValueChangedInteractive</c> for situations when you need to handle interactive and non-interactive/regular value changes differently.
        /// </summary>
        protected UnityEvent<ParamString> _onEndInteractiveValueChange = new UnityEvent<ParamString>();

        /// <summary>
        /// Value.
        /// </summary>
        protected string _value = "";

        /// <summary>
        /// Event called when value is synchronized with UI elements.
        /// </summary>
        protected UnityEvent<ParamString> onSyncValueUI = new UnityEvent<ParamString>();


        /// <summary>
        /// Count of registered UI Elements.
        /// </summary>
        protected int _valueUIElemntsCount = 0;


        /// <summary>
        /// References to Texts that display value.
        /// <para/> WARNING: This property should not be modified outside of CalvoMex framework. Not following this warning might result in undefined behavior.
        /// </summary>
        protected HashSet<TMP_Text> _valueTexts;

        /// <summary>
        /// References to InputFields that represent value.
        /// <para/> WARNING: This property should not be modified outside of CalvoMex framework. Not following this warning might result in undefined behavior.
        /// </summary>
        protected HashSet<TMP_InputField> _valueInputFields;

        /// <summary>
        /// Character limit of the value in UI input fields.
        /// </summary>
        protected int _characterLimit = 0;

        /// <summary>
        /// Creates instant state change if its beneficial for this parameter.
        /// </summary>
        /// <returns> Instant state change or null. </returns>
        public override StateChange GetInstantStateChange()
        {
            // Begin and end are both the current value, so this change records the present state
            // without altering it.
            return new ParamStringStateChange(this, _value, _value);
        }

        /// <summary>
        /// Modifier for value set. Can be used to create custom set callback or by controlling category parameters tweak value set.
        ///
        /// NOTE: This modifier is called before handling given value and can not be used to override behavior of this class!
        /// </summary>
        public ValueSetModifierDelegate ValueSetModifier = null;

        /// <summary>
        /// If this parameter uses custom analog to Param interactive behavior, when not using override type parameter (not override type parameter has this feature already).
        ///
        /// Interactive change is done by mouse hold/UI slider manipulation/etc that doesn't change the value permanently until the change ends.
        /// </summary>
        public bool useCustomInteractiveUndo = false;


        /// <summary>
        /// Request multi line textarea UI element instead of single line text field UI element.
        /// </summary>
        public bool requestMultiLineUI = false;


        /// <summary>
        /// If this parameter is supposed to control path in the <c>ControllableSetContainer</c>. True adds functionality that tracks path change on undo/redo history.
        /// </summary>
        public bool controlsPath = false;


        /// <summary>
        /// Protected as override may differ for inherited types.
        /// </summary>
        protected override JSONClass InternalStoreJSON()
        {
            JSONClass json = base.InternalStoreJSON();

            // Stored under the key "value". Both restore methods read the same key, so renaming it
            // breaks loading of saved data.
            json["value"] = _value;

            return json;
        }

        protected override BsonDocument InternalStoreBSON()
        {
            BsonDocument bd = base.InternalStoreBSON();

            // The BSON form mirrors the JSON form: same key, raw string.
            bd["value"] = _value;

            return bd;
        }

        protected override void InternalRestoreFromJSON(JSONClass jc, bool setMissingToDefault)
        {
            base.InternalRestoreFromJSON(jc, setMissingToDefault);

            // A stored value wins. Without one, the default is applied only when
            // setMissingToDefault is set; otherwise the current value stays.
            if (jc != null && jc["value"] != null)
            {
                // Assigned through Value, so the usual undo registration, UI sync and change
                // events also run on restore.
                Value = jc["value"];
            }
            else if (setMissingToDefault)
            {
                Value = _defaultValue;
            }
        }

        protected override void InternalRestoreFromBSON(BsonDocument bd, bool setMissingToDefault)
        {
            base.InternalRestoreFromBSON(bd, setMissingToDefault);


            // ContainsKey keeps a missing key from being read, and AsString expects the stored
            // entry to be a string.
            if (bd != null && bd.ContainsKey("value"))
            {
                Value = bd["value"].AsString;
            }
            else if (setMissingToDefault)
            {
                Value = _defaultValue;
            }
        }

        /// <summary>
        /// Set default value from current value.
        /// </summary>
        public override void SetDefaultFromCurrent()
        {
            // Goes through the DefaultValue setter so the not-default flag is recomputed against
            // the current value.
            DefaultValue = _value;
        }

        /// <summary>
        /// Change parameter value and override enabled to default ones.
        /// </summary>
        public override void SetValueToDefault()
        {
            // Non-interactive reset: the value goes through Value with normal undo handling, and
            // the override flag is only touched on override types.
            Value = _defaultValue;

            if (_isOverrideType)
            {
                OverrideEnabled = _defaultOverrideEnabled;
            }
        }

        /// <summary>
        /// Change parameter value and override enabled to default ones interactively.
        /// </summary>
        public override void SetValueToDefaultInteractive()
        {
            // Override types with built-in undo get one combined state change covering value and
            // override flag, so a single undo reverts both.
            if (_isOverrideType && !useCustomInteractiveUndo && undoEnabled)
            {
                // Nothing is registered when both already match their defaults, which keeps empty
                // entries out of the undo history.
                if (_value != _defaultValue || _overrideEnabled != _defaultOverrideEnabled)
                {
                    ParamStringStateChange stateChange = new ParamStringStateChange(this);
                    // The begin state is taken before either assignment and the end state after
                    // both.
                    stateChange.CaptureBeginState();

                    Value = _defaultValue;
                    OverrideEnabled = _defaultOverrideEnabled;

                    stateChange.CaptureEndState();

                    UndoManager.RegisterStateChange(stateChange);
                }
            }
            else
            {
                // All other cases use the interactive setter, which does its own undo handling;
                // the override flag follows separately.
                ValueInteractive = _defaultValue;
                if (_isOverrideType)
                {
                    OverrideEnabled = _defaultOverrideEnabled;
                }
            }
        }

        /// <summary>
        /// Default value.
        /// </summary>
        public virtual string DefaultValue
        {
            get
            {
                return _defaultValue;
            }
            set
            {
                // Only a real change updates the flag. Example: with value "a", changing the
                // default from "a" to "b" marks the value as not default.
                if (_defaultValue != value)
                {
                    _defaultValue = value;
                    SetNotDefaultValue(_value != _defaultValue);
                }
            }
        }

        /// <summary>
        /// Event called when 'value' gets changed.
        ///
        /// <para/> This and other 'OnValueChanged*' events are the best choice for UI callbacks that need to respond to value changes. They are superior to 'OnChanged' event, which is general event to respond to any parameter value change and might be used for other purposes.
        /// </summary>
        public UnityEvent<ParamString> OnValueChanged => onValueChanged;

        /// <summary>
        /// Event called when <c>value</c> gets changed by an interactive change.
        ///
        /// <para/> This and other 'OnValueChanged*' events are the best choice for UI callbacks that need to respond to value changes. They are superior to 'OnChanged' event, which is general event to respond to any parameter value change and might be used for other purposes.
        /// </summary>
        public UnityEvent<ParamString> OnValueChangedInteractive => onValueChangedInteractive;

        /// <summary>
        /// Event called when <c>value</c> gets changed by a non interactive change.
        ///
        /// <para/> This and other 'OnValueChanged*' events are the best choice for UI callbacks that need to respond to value changes. They are superior to 'OnChanged' event, which is general event to respond to any parameter value change and might be used for other purposes.
        /// </summary>
        public UnityEvent<ParamString> OnValueChangedNonInteractive => onValueChangedNonInteractive;

        /// <summary>
        /// Event called when an interactive value change begins.
        ///
        /// <para/> Together with <c>OnEndInteractiveValueChange</c> is more efficient method than <c>OnValueChangedInteractive</c> for situations when you need to handle interactive and non-interactive/regular value changes differently.
        /// </summary>
        public UnityEvent<ParamString> OnBeginInteractiveValueChange => _onBeginInteractiveValueChange;

        /// <summary>
        /// Event called when an interactive value change ends.
        ///
        /// <para/> Together with <c>OnBeginInteractiveValueChange</c> is more efficient method than <c>OnValueChangedInteractive</c> for situations when you need to handle interactive and non-interactive/regular value changes differently.
        /// </summary>
        public UnityEvent<ParamString> OnEndInteractiveValueChange => _onEndInteractiveValueChange;

        /// <summary>
        /// Set internal parameter value.
        /// </summary>
        /// <param name="value"> Value to be set. </param>
        /// <param name="doCallback"> Wheter to do callback after value set. </param>
        /// <param name="undoOption"> Behavior toward undo system. </param>
        /// <param name="interactive"> True if this set should be registered as interactive change. </param>
        protected virtual void InternalSetValue(string value, bool doCallback = true, UndoOption undoOption = UndoOption.Normal, bool interactive = false)
        {
            // Equal values return at once, with no undo entry, UI sync or events. The comparison
            // uses the value before ValueSetModifier runs, so the modified result is what gets
            // stored and recorded.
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
                                // Normal registers only while the undo manager records, or while
                                // it captures this very parameter.
                                if (UndoManager.IsRecording || (UndoManager.IsCapturing && UndoManager.IsCapturingParam(this)))
                                {
                                    // Created before _value is assigned, so beginValue holds the
                                    // old value and endValue the possibly modified new one.
                                    stateChange = new ParamStringStateChange(this, _value, value);
                                    UndoManager.RegisterStateChange(stateChange);
                                }

                                break;
                            // Force always registers; Skip and any other option register nothing.
                            case UndoOption.Force:
                                stateChange = new ParamStringStateChange(this, _value, value);
                                UndoManager.RegisterStateChange(stateChange);

                                break;
                        }
                    }

                    _value = value;

                    // The not-default flag is refreshed on every change, before UI and listeners
                    // run.
                    SetNotDefaultValue(_value != _defaultValue);

                    // UI is updated before events, so listeners read UI elements that already
                    // match _value.
                    SyncValueUIElements();

                    if (doCallback)
                    {
                        // Event order is general _onChanged, then onValueChanged, then exactly one
                        // of the interactive or non-interactive events.
                        _onChanged.Invoke(this);
                        onValueChanged.Invoke(this);
                        if (interactive)
                        {
                            onValueChangedInteractive.Invoke(this);
                        }
                        else
                        {
                            onValueChangedNonInteractive.Invoke(this);
                        }
                    }

                    // The full path is read after the listeners have run, so any path change they
                    // caused is recorded; without a registered state change there is nothing to
                    // update.
                    if (controlsPath && stateChange != null)
                    {
                        stateChange.CaptureEndStateFullPath();
                    }
                }
                else
                {
                    // A locked parameter keeps its value, but UI elements are re-synced so an
                    // edited input field shows the stored value again.
                    SyncValueUIElements();
                }
            }
        }

        /// <summary>
        /// Value.
        /// </summary>
        public virtual string Value
        {
            get
            {
                return _value;
            }
            set
            {
                InternalSetValue(value);
            }
        }

        /// <summary>
        /// Value while preventing undo system actions.
        /// </summary>
        public virtual string ValueNoUndo
        {
            get
            {
                return _value;
            }
            set
            {
                // doCallback stays true here; only undo registration is skipped.
                InternalSetValue(value, true, UndoOption.Skip);
            }
        }

        /// <summary>
        /// Value while preventing callbacks.
        /// </summary>
        public virtual string ValueNoCallback
        {
            get
            {
                return _value;
            }
            set
            {
                // Undo registration still follows the normal rules and UI elements are still
                // synced; only the events are suppressed.
                InternalSetValue(value, false);
            }
        }


        /// <summary>
        /// Value as an interactive change. This means that change offered by UI or direct script actions can be temporary (waiting for deactivation) until "permanent" change starts.
        ///
        /// For example, after this change starts using UI/direct action it can be changed multiple times and if canceled (UI lost focus) becomes "permanent" change. But if its stopped/deactivated it will undo to the state when change started.
        /// </summary>
        public virtual string ValueInteractive
        {
            get
            {
                return _value;
            }
            set
            {
                // The begin and end events fire only for an actual change, always as a pair around
                // the set.
                if (_value != value)
                {
                    _onBeginInteractiveValueChange.Invoke(this);

                    // With custom interactive undo the change uses Normal, so it is recorded only
                    // when the undo manager records or captures this parameter.
                    if (useCustomInteractiveUndo)
                    {

                        InternalSetValue(value, true, UndoOption.Normal, true);

                    }
                    else if (_isOverrideType)
                    {
                        // Override types turn the override on as part of the interactive edit, and
                        // value and flag go into one state change.
                        if (undoEnabled)
                        {
                            ParamStringStateChange undoState = new ParamStringStateChange(this);
                            undoState.CaptureBeginState();

                            OverrideEnabled = true;
                            // Skip, because the surrounding state change already covers this
                            // value; a second entry would duplicate it.
                            InternalSetValue(value, true, UndoOption.Skip, true);

                            undoState.CaptureEndState();

                            UndoManager.RegisterStateChange(undoState);
                        }
                        else
                        {
                            OverrideEnabled = true;
                            InternalSetValue(value, true, UndoOption.Skip, true);
                        }
                    }
                    else
                    {
                        // Plain parameters use Force, so every interactive edit leaves an undo
                        // entry regardless of recording state.
                        InternalSetValue(value, true, UndoOption.Force, true);
                    }

                    _onEndInteractiveValueChange.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Event called when value is synchronized with UI elements.
        /// </summary>
        public UnityEvent<ParamString> OnSyncValueUI => onSyncValueUI;


        /// <summary>
        /// Synchronizes value UI elements.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void SyncValueUIElements()
        {
            // The counter skips UI work when nothing is registered; onSyncValueUI still fires
            // every time.
            if (_valueUIElemntsCount > 0)
            {
                UIUtils.SetTextsValue(_valueTexts, _value);
                // Without-notify setters keep the input fields from calling
                // OnValueInputFieldValueChanged and feeding the value back in.
                UIUtils.SetInputFieldsValueWithoutNotify(_valueInputFields, _value);
            }

            onSyncValueUI.Invoke(this);
        }



        /// <summary>
        /// Registers automatically handled text UI element that will display value.
        /// </summary>
        /// <param name="text"> Text UI element to register. </param>
        public virtual void RegisterValueText(TMP_Text text)
        {
            // The counter rises on every call, whether or not the element was already in the set,
            // so each Register needs exactly one matching Deregister.
            UIUtils.RegisterText(ref _valueTexts, text, _value);

            _valueUIElemntsCount++;
        }

        /// <summary>
        /// Deregisters text UI element that displays value.
        /// </summary>
        /// <param name="text"> Text UI element to deregister. </param>
        public virtual void DeregisterValueText(TMP_Text text)
        {
            // Mirrors RegisterValueText call for call to keep the counter in step.
            UIUtils.DeregisterText(_valueTexts, text);

            _valueUIElemntsCount--;
        }

        /// <summary>
        /// UI callback for value display/input input field
        /// </summary>
        /// <param name="value"> Input value. </param>
        protected virtual void OnValueInputFieldValueChanged(string value)
        {
            // User input is treated as an interactive change, so it is undoable and raises the
            // interactive events.
            ValueInteractive = value;
        }

        /// <summary>
        /// Registers input field that might be used for UI dispaly and manipulation of value.
        ///
        /// <para/> The input field will be automatically set to display value and callbacks for input and interactable state change will be set. On destruction of UI input field the system will deregister it automatically.
        /// </summary>
        /// <param name="inputField"> Input field to register. </param>
        public virtual void RegisterValueInputField(TMP_InputField inputField)
        {
            // The field starts with the current value, interactable state and character limit;
            // OnValueInputFieldValueChanged is the only callback passed.
            UIUtils.RegisterInputField(ref _valueInputFields, inputField, _value, _interactable, _characterLimit, null, OnValueInputFieldValueChanged);

            _valueUIElemntsCount++;
        }

        /// <summary>
        /// Deregisters input field from display/manipulation of value.
        /// </summary>
        /// <param name="inputField"> Input field to deregister. </param>
        public virtual void DeregisterValueInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(_valueInputFields, inputField, null, OnValueInputFieldValueChanged);

            _valueUIElemntsCount--;
        }

        /// <summary>
        /// Synchronizes interactable state with UI elements
        /// </summary>
        protected override void SyncInteractable()
        {
            base.SyncInteractable();

            // The base class syncs its own elements first; input fields follow.
            UIUtils.SetInputFieldsInteractable(_valueInputFields, _interactable);
        }

        /// <summary>
        /// Character limit of the value in UI input fields.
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
                    // Applied to every registered input field. In TMP_InputField a limit of 0
                    // means no limit, which is the initial value here.
                    _characterLimit = value;

                    // Null until the first input field is registered.
                    if (_valueInputFields != null)
                    {
                        foreach (TMP_InputField inputField in _valueInputFields)
                        {
                            inputField.characterLimit = _characterLimit;
                        }
                    }

                    // Re-synced after the limit change so fields, texts and onSyncValueUI
                    // listeners see the current value.
                    SyncValueUIElements();
                }
            }
        }

        /// <summary>
        /// Adds value to tags.
        /// </summary>
        protected override void Init()
        {
            // Base tags come first. Override subclasses set _isOverrideType before calling this.
            base.Init();

            AddTag("ParamString");
        }

        /// <summary>
        /// Initializes the instance.
        /// </summary>
        /// <param name="value"> Default value. </param>
        protected void Init(string value)
        {
            // Value and default start equal, so a new parameter is not marked as changed from its
            // default.
            _value = value;
            _defaultValue = value;
        }

        /// <summary>
        /// Create <c>ParamString</c> in provided <c>ControllableSet</c>.
        /// </summary>
        /// <remarks>
        /// <para> Compared to <c>Param(string, string, string, Control.LevelOption)</c> constructor this constructor defines hierarchal position for this parameter. </para>
        /// </remarks>
        /// <param name="set"> <c>ControllableSet</c> that will contain this parameter. </param>
        /// <param name="id"> Unique id for this <c>ParamString</c> in scope of the <c>ControllableSet</c> containing it. </param>
        /// <param name="type"> ID of this parameter's type. </param>
        /// <param name="displayName"> Name suitable to display to the user. </param>
        /// <param name="groupName"> Name of the group this parameter belongs to. (optional) </param>
        /// <param name="level"> Level of operator access required to interact with this parameter.  (optional) </param>
        public ParamString(ControllablesSet set, string id, string type, string displayName, string value, string groupName = "", LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, groupName, level)
        {
            // Value and default are set only once the base constructor has finished.
            Init(value);
        }

        /// <summary>
        /// Create <c>ParamString</c> in provided <c>ControllableSet</c> and group <c>ControllableGroup</c>.
        ///
        /// <para/> User selects alternative group names (<c>altGroupNames</c>) in UI which is a filter causing UI to list only parameters that contain given name in their group names list.
        /// </summary>
        /// <remarks>
        /// <para> Compared to <c>Param(ControllablesSet, string, string, string, string, string, Control.LevelOption)</c> constructor this constructor gives option to assign parameter to multiple alternative groups/categories.</para>
        /// </remarks>
        /// <param name="set"> <c>ControllableSet</c> that will contain this parameter. </param>
        /// <param name="id"> Unique id for this <c>ParamString</c> in scope of the <c>ControllableSet</c> containing it. </param>
        /// <param name="type"> ID of this parameter's type. </param>
        /// <param name="displayName"> Name suitable to display to the user. </param>
        /// <param name="groupName"> Name of the group this parameter belongs to. </param>
        /// <param name="altGroupNames"> User selectable names for alternative groups along with <c>groupName</c> that will determine position of this parameter in UI. </param>
        /// <param name="alsoAddToSet"> If this parameter should be added to its additional set. </param>
        /// <param name="level"> Level of operator access required to interact with this parameter. (optional) </param>
        public ParamString(ControllablesSet set, string id, string type, string displayName, string value, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, groupName, altGroupNames, alsoAddToSet, level)
        {
            Init(value);
        }

        /// <summary>
        /// Create <c>ParamString</c> in main (first in list) set, but it won't be connected to it, thus, it won't be connected to the entire system. It won't be possible to create Param active animation override or input. For parenting within the system check other constructors.
        ///
        /// <para/> List of <c>ParamString</c> instances created this way can be handled by system independent methods like <c>ControllableStore.From(ParamType, List,Controllable)</c>.
        /// </summary>
        /// <remarks>
        /// <para> Compared to other constructors this constructor doesn't tries to connect parameter to <c>ControllableSet</c> or groups. </para>
        /// </remarks>
        /// <param name="id"> Unique id for this <c>ParamString</c>. </param>
        /// <param name="type"> ID of this parameter's type. </param>
        /// <param name="displayName"> Name suitable to display to the user. </param>
        /// <param name="level"> Level of operator access required to interact with this parameter.  (optional) </param>
        public ParamString(string id, string type, string displayName, string value, LevelOption level = LevelOption.Basic) : base(id, type, displayName, level)
        {
            Init(value);
        }

        /// <summary>
        /// Create <c>ParamString</c> only limited to its own container.
        /// </summary>
        /// <param name="container"> Container that will contain this <c>ParamString</c>. </param>
        /// <param name="id"> Unique id for this <c>ParamString</c> in scope of the <c>ControllablesSetContainer</c> containing it. </param>
        /// <param name="type"> ID of this parameter's type. </param>
        /// <param name="displayName"> Name suitable to display to the user. </param>
        /// <param name="level"> Level of operator access required to interact with this parameter. Default is <c>Control.LevelOption.Basic</c>. </param>
        internal ParamString(ControllablesSetContainer container, string id, string type, string displayName, string value, LevelOption level = LevelOption.Basic) : base(container, id, type, displayName, level)
        {
            Init(value);
        }
    }
}
