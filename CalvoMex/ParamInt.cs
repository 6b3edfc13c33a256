using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LiteDB;
using TMPro;
using UltimateUtilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CalvoMex
{
    /// <summary>
    /// Integer parameter with a default value, optional min/max clamping, undo/redo, JSON and BSON
    /// storage, and sync to sliders, texts, input fields and toggles.
    /// </summary>
    public class ParamInt : Param
    {
        #region DefaultValue

        /// <summary>
        /// The default value of this ParamInt.
        /// </summary>
        protected int _defaultValue;

        /// <summary>
        /// The default value of this ParamInt.
        /// </summary>
        public virtual int DefaultValue
        {
            get => _defaultValue;

            set
            {
                if (_defaultValue != value)
                {
                    _defaultValue = value;
                    // Changing the default can flip the not-default state without any change to
                    // the value.
                    SetNotDefaultValue(_value != _defaultValue);
                }
            }
        }

        #endregion DefaultValue

        #region UndoRedo

        /// <summary>
        /// If a consumer is overriding the standard undo handling in an inherited group by overriding
        /// InternalSetValue. This must be set to true if the use case requires state capture from
        /// outside. For example in the case of sliders, the sliders are dragged in between begin and end,
        /// but the value does only change during drag events. A custom state capture action is
        /// registered instead during the dragging process that then get registered during end drag.
        /// </summary>
        public bool useCustomInteractiveUndo;

        #endregion UndoRedo

        #region Value

        /// <summary>
        /// The current ParamInt value.
        /// </summary>
        protected int _value;

        /// <summary>
        /// State change event that is called when the value itself of this parameter changes.
        /// </summary>
        protected UnityEvent<ParamInt> _onValueChanged = new UnityEvent<ParamInt>();

        /// <summary>
        /// State change event that is called when the value changes via interactive change.
        /// </summary>
        protected UnityEvent<ParamInt> _onValueChangedInteractive = new UnityEvent<ParamInt>();

        /// <summary>
        /// State change event that is called when the value changes via non-interactive change.
        /// </summary>
        protected UnityEvent<ParamInt> _onValueChangedNonInteractive = new UnityEvent<ParamInt>();

        /// <summary>
        /// State change event that is called when the value is starting to get changed interactively from
        /// the outside.
        /// </summary>
        protected UnityEvent<ParamInt> _onBeginInteractiveValueChange = new UnityEvent<ParamInt>();

        /// <summary>
        /// State change event that is called when the value ended getting changed interactively from the
        /// outside.
        /// </summary>
        protected UnityEvent<ParamInt> _onEndInteractiveValueChange = new UnityEvent<ParamInt>();

        #endregion Value

        #region ValueAsString

        /// <summary>
        /// True if value as string is dirty and needs updating.
        /// </summary>
        protected bool _valueAsStringDirty = true;

        /// <summary>
        /// The value as string.
        /// </summary>
        protected string _valueAsString = "0";

        /// <summary>
        /// State change event that is called when the UI for this ParamInt needs a manual refresh.
        /// </summary>
        protected UnityEvent<ParamInt> onSyncValueUI = new UnityEvent<ParamInt>();

        #endregion ValueAsString

        #region ValueUIElements

        /// <summary>
        /// The number of UI elements registered to display the value.
        /// </summary>
        protected int _valueUIElementsCount;

        /// <summary>
        /// Value sliders set.
        /// </summary>
        protected HashSet<Slider> _valueSliders;

        /// <summary>
        /// The state change captured during interactive slider changes.
        /// </summary>
        protected ParamIntStateChange _stateChange;

        /// <summary>
        /// Value texts set.
        /// </summary>
        protected HashSet<TMP_Text> _valueTexts;

        /// <summary>
        /// Value input fields set.
        /// </summary>
        protected HashSet<TMP_InputField> _valueInputFields;

        #endregion ValueUIElements

        #region Sliders

        /// <summary>
        /// Which sliders are registered to interact with this parameter value.
        /// </summary>
        protected HashSet<Slider> _draggingSliders = new HashSet<Slider>();

        #endregion Sliders

        #region Constraint

        /// <summary>
        /// The upper bound on the ParamInt. The value will be clamped to this if constrained.
        /// </summary>
        protected int _max = 100;

        #endregion Constraint

        #region Constructors

        /// <summary>
        /// Constructs a ParamInt with the given value.
        /// </summary>
        /// <param name="value">The initial value.</param>
        /// <param name="set">The ControllablesSet to register this controllable with.</param>
        /// <param name="id">The id of the new controllable.</param>
        /// <param name="type">The type of controllable.</param>
        /// <param name="displayName">The display name of the new controllable.</param>
        /// <param name="groupName">The group that new controllable will belong to.</param>
        /// <param name="level">The level of complexity of this group.</param>
        public ParamInt
        (
            ControllablesSet set, string id, string type, string displayName, int value,
            string groupName = "", LevelOption level = LevelOption.Basic
        ) : base(set, id, type, displayName, groupName, level) { Init(value); }

        /// <summary>
        /// Constructs a ParamInt with the given value.
        /// </summary>
        /// <param name="value">The initial value.</param>
        /// <param name="set">The ControllablesSet to register this controllable with.</param>
        /// <param name="id">The id of the new controllable.</param>
        /// <param name="type">The type of controllable.</param>
        /// <param name="displayName">The display name of the new controllable.</param>
        /// <param name="groupName">The group that new controllable will belong to.</param>
        /// <param name="altGroupNames">
        /// An alternative set of group names to register this controllable with.
        /// </param>
        /// <param name="alsoAddToSet">
        /// If a Set controllable should also be generated for the primary group based on the passed in
        /// alternative groups.
        /// </param>
        /// <param name="level">The level of complexity of this group.</param>
        public ParamInt
        (
            ControllablesSet set, string id, string type, string displayName, int value, string groupName,
            List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic
        ) : base(set, id, type, displayName, groupName, altGroupNames, alsoAddToSet, level) { Init(value); }

        /// <summary>
        /// Constructs a ParamInt with the given value.
        /// </summary>
        /// <param name="value">The initial value.</param>
        /// <param name="id">The id of the new controllable.</param>
        /// <param name="type">The type of controllable.</param>
        /// <param name="displayName">The display name of the new controllable.</param>
        /// <param name="level">The level of complexity of this group.</param>
        public ParamInt
        (
            string id, string type, string displayName, int value, LevelOption level = LevelOption.Basic
        ) : base(id, type, displayName, level) { Init(value); }

        /// <summary>
        /// Constructs a ParamInt with the given value.
        /// </summary>
        /// <param name="value">The initial value.</param>
        /// <param name="container">The ControllablesSetContainer to add to.</param>
        /// <param name="id">The id of the new controllable.</param>
        /// <param name="type">The type of controllable.</param>
        /// <param name="displayName">The display name of the new controllable.</param>
        /// <param name="level">The level of complexity of this group.</param>
        public ParamInt
        (
            ControllablesSetContainer container, string id, string type, string displayName, int value,
            LevelOption level = LevelOption.Basic
        ) : base(container, id, type, displayName, level) { Init(value); }

        #endregion Constructors

        #region get/set

        public override int ValueType => ValueTypeInt;

        #endregion get/set

        #region StateChange

        /// <inheritdoc />
        public override StateChange GetInstantStateChange()
        {
            // Begin and end are both the current value, so applying this change restores the
            // present state.
            return new ParamIntStateChange(this, _value, _value);
        }

        #endregion StateChange

        #region Serialization

        /// <summary>
        /// <inheritdoc />
        ///
        /// Also stores the int value.
        /// </summary>
        protected override JSONClass InternalStoreJSON()
        {
            JSONClass jc = base.InternalStoreJSON();
            jc["value"].AsInt = _value;
            return jc;
        }

        /// <inheritdoc />
        protected override BsonDocument InternalStoreBSON()
        {
            BsonDocument bd = base.InternalStoreBSON();
            bd["value"] = _value;
            return bd;
        }

        /// <summary>
        /// <inheritdoc />
        ///
        /// Also restored the int value.
        /// </summary>
        protected override void InternalRestoreFromJSON(JSONClass jc, bool setMissingToDefault)
        {
            base.InternalRestoreFromJSON(jc, setMissingToDefault);

            // With no stored value and setMissingToDefault false, the current value is kept.
            // Assigning through Value clamps, may record undo and fires callbacks.
            if (jc != null && jc["value"] != null)
            {
                Value = jc["value"].AsInt;
            }
            else if (setMissingToDefault)
            {
                Value = _defaultValue;
            }
        }

        /// <inheritdoc />
        protected override void InternalRestoreFromBSON(BsonDocument bd, bool setMissingToDefault)
        {
            base.InternalRestoreFromBSON(bd, setMissingToDefault);

            if (bd != null && bd.ContainsKey("value"))
            {
                Value = bd["value"].AsInt32;
            }
            else if (setMissingToDefault)
            {
                Value = _defaultValue;
            }
        }

        #endregion Serialization

        #region DefaultValue

        /// <inheritdoc />
        public override void SetDefaultFromCurrent()
        {
            DefaultValue = _value;
        }

        /// <inheritdoc />
        public override void SetValueToDefault()
        {
            // Goes through Value, so clamping, undo recording and callbacks apply; the override
            // flag is restored only for override types.
            Value = _defaultValue;

            if (_isOverrideType)
            {
                OverrideEnabled = _defaultOverrideEnabled;
            }
        }

        /// <inheritdoc />
        public override void SetValueToDefaultInteractive()
        {
            // For override types, the value and override flag are captured in one state change, so
            // a single undo restores both; nothing is registered when both already match their
            // defaults.
            if (_isOverrideType && !useCustomInteractiveUndo && undoEnabled)
            {
                if (_value != _defaultValue || _overrideEnabled != _defaultOverrideEnabled)
                {
                    ParamIntStateChange s = new ParamIntStateChange(this);
                    s.CaptureBeginState();

                    Value = _defaultValue;
                    OverrideEnabled = _defaultOverrideEnabled;

                    s.CaptureEndState();
                    UndoManager.RegisterStateChange(s);
                }
            }
            else
            {
                // OverrideEnabled is set after ValueInteractive because the override branch of
                // ValueInteractive turns it on; the default flag must win.
                ValueInteractive = _defaultValue;

                if (_isOverrideType)
                {
                    OverrideEnabled = _defaultOverrideEnabled;
                }
            }
        }

        #endregion DefaultValue

        #region Value

        /// <param name="doCallback">If to invoke the change state callbacks or not.</param>
        /// <param name="undoOption">
        /// In the case where this call gets made from a state change due to undo or redo.
        /// </param>
        protected virtual void InternalSetValue
        (
            int value, bool doCallback = true, Controllable.UndoOption undoOption = UndoOption.Normal,
            bool interactive = false
        )
        {
            // Clamping applies only while constrained. Example: min 0, max 100, value 150 becomes
            // 100.
            int targetValue = value;

            if (_constrained)
            {
                if (targetValue < _min)
                {
                    targetValue = _min;
                }
                else if (targetValue > _max)
                {
                    targetValue = _max;
                }
            }

            // Compared after clamping, so a value that clamps to the current one changes nothing.
            if (_value != targetValue)
            {
                // While locked the value is kept, but the UI is resynced so edited widgets snap
                // back to the stored value.
                if (!Locked)
                {
                    if (undoEnabled)
                    {
                        switch (undoOption)
                        {
                            case UndoOption.Normal:
                                // && binds tighter than ||, so this records while the manager is
                                // recording, or while it is capturing this particular param.
                                if (UndoManager.IsRecording || UndoManager.IsCapturing &&
                                    UndoManager.IsCapturingParam(this))
                                {
                                    UndoManager.RegisterStateChange(new ParamIntStateChange(this, _value, targetValue));
                                }

                                break;

                            // Force registers regardless of manager state; Skip matches no case
                            // and records nothing.
                            case UndoOption.Force:
                                UndoManager.RegisterStateChange(new ParamIntStateChange(this, _value, targetValue));
                                break;
                        }
                    }

                    // The state change above is built before this assignment because it needs the
                    // old _value.
                    _value = targetValue;

                    _valueAsStringDirty = true;
                    SetNotDefaultValue(_value != _defaultValue);

                    // An unconstrained value outside the bounds widens Min or Max to it, so
                    // sliders can still show it. Example: max 100, value set to 150 unconstrained,
                    // Max becomes 150.
                    if (_min > _value)
                    {
                        Min = _value;
                    }

                    if (_max < _value)
                    {
                        Max = _value;
                    }

                    // UI is synced before callbacks and also when doCallback is false.
                    SyncValueUIElements();

                    if (doCallback)
                    {
                        // Callbacks run in order: generic change, value change, then exactly one
                        // of interactive or non-interactive.
                        _onChanged.Invoke(this);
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
                }
                else
                {
                    SyncValueUIElements();
                }
            }
            else if (interactive && value != targetValue)
            {
                SyncValueUIElements();
            }
        }

        /// <summary>
        /// The current value.
        /// </summary>
        public virtual int Value
        {
            get => _value;
            set => InternalSetValue(value);
        }

        /// <summary>
        /// The current value exposed to the outside where the value change will not be undoable.
        /// </summary>
        public virtual int ValueNoUndo
        {
            get => _value;
            set => InternalSetValue(value, true, UndoOption.Skip);
        }

        /// <summary>
        /// The current value exposed to the outside where no callback will be called at the time of
        /// assignment.
        /// </summary>
        public virtual int ValueNoCallback
        {
            get => _value;
            set => InternalSetValue(value, false);
        }

        /// <summary>
        /// The current value exposed to the outside where assignment is considered to be done in an
        /// interactive mode.
        /// </summary>
        public virtual int ValueInteractive
        {
            get => _value;
            set
            {
                // An assignment equal to the current unclamped value does nothing and fires no
                // begin or end events.
                if (_value != value)
                {
                    _onBeginInteractiveValueChange.Invoke(this);

                    if (useCustomInteractiveUndo)
                    {
                        // With custom undo, Normal records only when the UndoManager is recording
                        // or capturing this param; any other capture is left to the consumer.
                        InternalSetValue(value, true, UndoOption.Normal, true);
                    }
                    else if (_isOverrideType)
                    {
                        if (undoEnabled)
                        {
                            // The override flag and the value go into one state change; Skip stops
                            // InternalSetValue from registering a second one.
                            ParamIntStateChange s = new ParamIntStateChange(this);
                            s.CaptureBeginState();

                            OverrideEnabled = true;
                            InternalSetValue(value, true, UndoOption.Skip, true);

                            s.CaptureEndState();
                            UndoManager.RegisterStateChange(s);
                        }
                        else
                        {
                            OverrideEnabled = true;
                            InternalSetValue(value, true, UndoOption.Skip, true);
                        }
                    }
                    else
                    {
                        // Force records every interactive change, even when the UndoManager is not
                        // recording.
                        InternalSetValue(value, true, UndoOption.Force, true);
                    }

                    _onEndInteractiveValueChange.Invoke(this);
                }
            }
        }

        /// <summary>
        /// State change event that is called when the value changes.
        /// </summary>
        public UnityEvent<ParamInt> OnValueChanged => _onValueChanged;

        /// <summary>
        /// State change event that is called when the value changed interactively.
        /// </summary>
        public UnityEvent<ParamInt> OnValueChangedInteractive => _onValueChangedInteractive;

        /// <summary>
        /// State change event that is called when the value changed but not interactively.
        /// </summary>
        public UnityEvent<ParamInt> OnValueChangedNonInteractive => _onValueChangedNonInteractive;

        /// <summary>
        /// State change event that is called when the value is starting to get changed interactively from
        /// the outside.
        /// </summary>
        public UnityEvent<ParamInt> OnBeginInteractiveValueChange => _onBeginInteractiveValueChange;

        /// <summary>
        /// State change event that is called when the value ended getting changed interactively from the
        /// outside.
        /// </summary>
        public UnityEvent<ParamInt> OnEndInteractiveValueChange => _onEndInteractiveValueChange;

        /// <summary>
        /// Optimization: Recalculates the value as string member.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void RecalcValueAsString()
        {
            // The string is rebuilt only after a value change has marked it dirty.
            if (_valueAsStringDirty)
            {
                _valueAsString = _value.ToString();
                _valueAsStringDirty = false;
            }
        }

        /// <summary>
        /// Optimization: Forcibly synchronizes the UI elements.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void SyncValueUIElements()
        {
            // Widget work is skipped when nothing is registered, but onSyncValueUI always fires.
            if (_valueUIElementsCount > 0)
            {
                RecalcValueAsString();

                // The set of sliders under drag is passed separately; each one is reset to the
                // stored value when its drag ends.
                UIUtils.SetSlidersValueWithoutNotify(_valueSliders, _value, _draggingSliders);
                UIUtils.SetTextsValue(_valueTexts, _valueAsString);
                UIUtils.SetInputFieldsValueWithoutNotify(_valueInputFields, _valueAsString);
            }

            onSyncValueUI.Invoke(this);
        }

        /// <summary>
        /// State change event that is called when the UI for this ParamInt needs a manual refresh.
        /// </summary>
        public UnityEvent<ParamInt> OnSyncValueUI => onSyncValueUI;

        #endregion Value

        #region ValueUIElements

        /// <summary>
        /// Slider event callback for value sliders.
        /// </summary>
        protected virtual void OnValueSliderValueChanged(float valueFloat)
        {
            // Mathf.RoundToInt rounds halves to the even integer: 2.5 gives 2 and 3.5 gives 4.
            int value = Mathf.RoundToInt(valueFloat);

            // The first value change with no drag in progress opens the interaction and sets
            // _sliderClickValueChange, so the OnBeginSliderDrag that follows does not capture a
            // second begin state.
            if (_draggingSliders.Count == 0)
            {
                if (undoEnabled && !useCustomInteractiveUndo)
                {
                    _stateChange = new ParamIntStateChange(this);
                    _stateChange.CaptureBeginState();
                }

                if (_isOverrideType)
                {
                    OverrideEnabled = true;
                }

                _sliderClickValueChange = true;
                _onBeginInteractiveValueChange.Invoke(this);
            }

            // Skip keeps per-step slider changes out of undo; the whole gesture is registered once
            // in OnEndSliderDrag.
            InternalSetValue(value, true, UndoOption.Skip);
        }

        /// <summary>
        /// True if changing slider value without dragging.
        /// </summary>
        protected bool _sliderClickValueChange;

        /// <summary>
        /// Interactive drag start event callback for value sliders.
        /// </summary>
        protected virtual void OnBeginSliderDrag(Slider slider)
        {
            // Only the first slider to begin opens the interaction; later ones just join the
            // dragging set.
            if (_draggingSliders.Count == 0)
            {
                // Consumes the flag set by a value change that already opened this interaction.
                if (_sliderClickValueChange)
                {
                    _sliderClickValueChange = false;
                }
                else
                {
                    if (undoEnabled && !useCustomInteractiveUndo)
                    {
                        _stateChange = new ParamIntStateChange(this);
                        _stateChange.CaptureBeginState();
                    }

                    if (_isOverrideType)
                    {
                        OverrideEnabled = true;
                    }

                    _onBeginInteractiveValueChange.Invoke(this);
                }
            }

            _draggingSliders.Add(slider);
        }

        /// <summary>
        /// Interactive drag end event callback for value sliders.
        /// </summary>
        protected virtual void OnEndSliderDrag(Slider slider)
        {
            // Removed before the count check, so the interaction closes only when the last
            // dragging slider is released.
            _draggingSliders.Remove(slider);

            // force slider reset
            slider.SetValueWithoutNotify(_value);

            if (_draggingSliders.Count == 0)
            {
                if (undoEnabled && !useCustomInteractiveUndo)
                {
                    // Registers only when the value differs from the captured begin value;
                    // _stateChange must have been created when this interaction began.
                    if (_stateChange.beginValue != _value)
                    {
                        _stateChange.CaptureEndState();
                        UndoManager.RegisterStateChange(_stateChange);
                    }
                }

                // The end event fires even when the value ended where it started.
                _onEndInteractiveValueChange.Invoke(this);
            }
        }

        /// <summary>
        /// Registers a slider as being able to control the value of this parameter interactively.
        /// </summary>
        public virtual void RegisterValueSlider(ExtendedSlider slider)
        {
            // _valueSliders starts null; it is passed by ref so the helper can assign it.
            UIUtils.RegisterSlider
            (
                ref _valueSliders, slider, _value, _min, _max, _interactable, OnValueSliderValueChanged
            );

            // Pointer and move begin/end events both count as a drag, so either path opens and
            // closes one undo step.
            slider.onPointerDown.AddListener(OnBeginSliderDrag);
            slider.onPointerUp.AddListener(OnEndSliderDrag);
            slider.onMoveBegin.AddListener(OnBeginSliderDrag);
            slider.onMoveEnd.AddListener(OnEndSliderDrag);

            // The count alone gates UI syncing, so each register must be paired with exactly one
            // deregister.
            _valueUIElementsCount++;
        }

        /// <summary>
        /// Deregisters a slider as being able to control the value of this parameter interactively.
        /// </summary>
        public virtual void DeregisterValueSlider(ExtendedSlider slider)
        {
            UIUtils.DeregisterSlider(_valueSliders, slider, OnValueSliderValueChanged);

            slider.onPointerDown.RemoveListener(OnBeginSliderDrag);
            slider.onPointerUp.RemoveListener(OnEndSliderDrag);
            slider.onMoveBegin.RemoveListener(OnBeginSliderDrag);
            slider.onMoveEnd.RemoveListener(OnEndSliderDrag);

            _valueUIElementsCount--;
        }

        /// <summary>
        /// Registers a text to display the value.
        /// </summary>
        public virtual void RegisterValueText(TMP_Text text)
        {
            // The cached string must be current before it is handed to the new text.
            RecalcValueAsString();
            UIUtils.RegisterText(ref _valueTexts, text, _valueAsString);
            _valueUIElementsCount++;
        }

        /// <summary>
        /// Deregisters a text.
        /// </summary>
        public virtual void DeregisterValueText(TMP_Text text)
        {
            UIUtils.DeregisterText(_valueTexts, text);
            _valueUIElementsCount--;
        }

        /// <summary>
        /// Input field event callback for value input fields.
        /// </summary>
        protected virtual void OnValueInputFieldValueChanged(string value)
        {
            // Unparsable text, including numbers outside the int range, is refused and the fields
            // show the current value again.
            if (Int32.TryParse(value, out int intValue))
            {
                // Goes through ValueInteractive, so typed values are clamped and undoable.
                ValueInteractive = intValue;
            }
            else
            {
                SyncValueUIElements();
            }
        }

        /// <summary>
        /// Registers a input field to set the value fromm.
        /// </summary>
        public virtual void RegisterValueInputField(TMP_InputField inputField)
        {
            RecalcValueAsString();

            UIUtils.RegisterInputField
            (
                ref _valueInputFields, inputField, _valueAsString, _interactable, 20, null,
                OnValueInputFieldValueChanged
            );

            _valueUIElementsCount++;
        }

        /// <summary>
        /// Deregisters a text input field.
        /// </summary>
        public virtual void DeregisterValueInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(_valueInputFields, inputField, null, OnValueInputFieldValueChanged);
            _valueUIElementsCount--;
        }

        #endregion ValueUIElements

        #region Interactable

        /// <inheritdoc />
        protected override void SyncInteractable()
        {
            base.SyncInteractable();
            UIUtils.SetSlidersInteractable(_valueSliders, _interactable);
            UIUtils.SetInputFieldsInteractable(_valueInputFields, _interactable);
        }

        #endregion Interactable

        #region Constraint

        /// <summary>
        /// Whether this ParamInt is constrained to its lower and upper bounds.
        /// </summary>
        public virtual bool Constrained
        {
            get => _constrained;

            set
            {
                // Turning the constraint on does not clamp the current value; clamping happens on
                // the next assignment.
                if (_constrained != value)
                {
                    _constrained = value;
                    SyncConstrainedToggles();
                }
            }
        }

        /// <summary>
        /// Whether this ParamInt is constrained to its lower and upper bounds.
        /// </summary>
        protected bool _constrained;

        /// <summary>
        /// Synchronizes the constrained toggle UI.
        /// </summary>
        protected virtual void SyncConstrainedToggles()
        {
            UIUtils.SetTogglesValueWithoutNotify(_constrainedToggles, _constrained);
        }

        /// <summary>
        /// The constrained toggle callback.
        /// </summary>
        protected virtual void OnConstrainedToggleValueChanged(bool value)
        {
            Constrained = value;
        }

        /// <summary>
        /// Registers a constrained toggle for this ParamInt.
        /// </summary>
        public virtual void RegisterConstrainedToggle(Toggle toggle)
        {
            UIUtils.RegisterToggle(ref _constrainedToggles, toggle, _constrained, true,
                OnConstrainedToggleValueChanged);
        }

        /// <summary>
        /// Deregisters a constrained toggle for this ParamInt.
        /// </summary>
        public virtual void DeregisterConstrainedToggle(Toggle toggle)
        {
            UIUtils.DeregisterToggle(_constrainedToggles, toggle, OnConstrainedToggleValueChanged);
        }

        /// <summary>
        /// Constrained value toggles state.
        /// </summary>
        protected HashSet<Toggle> _constrainedToggles;

        #region MinMax

        /// <summary>
        /// The lower bound on the ParamInt. The value will be clamped to this if constrained.
        /// </summary>
        protected int _min;

        /// <summary>
        /// The lower bound on the ParamInt. The value will be clamped to this if constrained.
        /// </summary>
        protected virtual void InternalSetMin(int value)
        {
            if (_min != value)
            {
                // Assigned before clamping, so Value is compared against the new bound.
                _min = value;

                // Raising the min while constrained moves the value up through Value, so undo and
                // callbacks apply as for any assignment.
                if (_constrained && _value < _min)
                {
                    Value = _min;
                }

                if (_valueSliders != null)
                {
                    foreach (Slider s in _valueSliders)
                    {
                        s.minValue = _min;
                    }
                }

                SyncMinInputFields();
            }
        }

        /// <summary>
        /// The lower bound on the ParamInt. The value will be clamped to this if constrained.
        /// </summary>
        public virtual int Min
        {
            get => _min;
            set => InternalSetMin(value);
        }

        /// <summary>
        /// Synchronizes the min value.
        /// </summary>
        protected virtual void SyncMinInputFields()
        {
            if (_minInputFields != null)
            {
                UIUtils.SetInputFieldsValueWithoutNotify(_minInputFields, _min.ToString());
            }
        }

        /// <summary>
        /// The min input field value change callback.
        /// </summary>
        protected virtual void OnMinInputFieldValueChanged(string value)
        {
            // Unparsable text, including numbers outside the int range, puts the current min back
            // into the fields.
            if (Int32.TryParse(value, out int parsedValue))
            {
                InternalSetMin(parsedValue);
            }
            else
            {
                SyncMinInputFields();
            }
        }

        /// <summary>
        /// Min input fields set.
        /// </summary>
        protected HashSet<TMP_InputField> _minInputFields;

        /// <summary>
        /// Registers a input field to set the min value from.
        /// </summary>
        public virtual void RegisterMinInputField(TMP_InputField inputField)
        {
            UIUtils.RegisterInputField(ref _minInputFields, inputField, _min.ToString(), _interactable, 20,
                null, OnMinInputFieldValueChanged);
        }

        /// <summary>
        /// Deregisters a input field to set the min value from.
        /// </summary>
        public virtual void DeregisterMinInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(_minInputFields, inputField, null, OnMinInputFieldValueChanged);
        }

        /// <summary>
        /// The upper bound on the ParamInt. The value will be clamped to this if constrained.
        /// </summary>
        protected virtual void InternalSetMax(int value)
        {
            if (_max != value)
            {
                _max = value;

                // Lowering the max while constrained moves the value down through Value, with undo
                // and callbacks.
                if (_constrained && _value > _max)
                {
                    Value = _max;
                }

                if (_valueSliders != null)
                {
                    foreach (Slider s in _valueSliders)
                    {
                        s.maxValue = _max;
                    }
                }

                SyncMaxInputFields();
            }
        }

        /// <summary>
        /// The upper bound on the ParamInt. The value will be clamped to this if constrained.
        /// </summary>
        public virtual int Max
        {
            get => _max;
            set => InternalSetMax(value);
        }

        /// <summary>
        /// Synchronizes the max value.
        /// </summary>
        protected virtual void SyncMaxInputFields()
        {
            if (_maxInputFields != null)
            {
                UIUtils.SetInputFieldsValueWithoutNotify(_maxInputFields, _max.ToString());
            }
        }

        /// <summary>
        /// The max input field value change callback.
        /// </summary>
        protected virtual void OnMaxInputFieldValueChanged(string value)
        {
            // Unparsable text, including numbers outside the int range, puts the current max back
            // into the fields.
            if (Int32.TryParse(value, out int parsedValue))
            {
                InternalSetMax(parsedValue);
            }
            else
            {
                SyncMaxInputFields();
            }
        }

        /// <summary>
        /// Max input fields set.
        /// </summary>
        protected HashSet<TMP_InputField> _maxInputFields;

        /// <summary>
        /// Registers a input field to set the max value from.
        /// </summary>
        public virtual void RegisterMaxInputField(TMP_InputField inputField)
        {
            UIUtils.RegisterInputField(ref _maxInputFields, inputField, _max.ToString(), _interactable, 20,
                null, OnMaxInputFieldValueChanged);
        }

        /// <summary>
        /// Deregisters a input field to set the max value from.
        /// </summary>
        public virtual void DeregisterMaxInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(_maxInputFields, inputField, null, OnMaxInputFieldValueChanged);
        }

        #endregion MinMax

        #endregion Constraint

        #region Init

        /// <inheritdoc />
        protected override void Init()
        {
            base.Init();
            AddTag("ParamInt");
        }

        /// <summary>
        /// Initializes this class.
        /// </summary>
        protected void Init(int value)
        {
            // Fields are set directly, so construction records no undo step, invokes no callbacks
            // and applies no clamping.
            _value = value;
            _defaultValue = value;

            // Widens the default 0..100 range to fit the initial value. Example: 150 gives max
            // 300; -10 gives min -20.
            if (_value > _max)
            {
                _max = _value * 2;
            }

            if (_value < _min)
            {
                _min = _value * 2;
            }
        }

        #endregion Init
    }

    /// <summary>
    /// Override variant of ParamInt; interactive edits turn its override flag on.
    /// </summary>
    public class ParamIntOverride : ParamInt
    {
        public override int ValueType => ValueTypeIntOverride;

        /// <inheritdoc />
        protected override void Init()
        {
            // Set before base.Init() so the base initialization already sees the override flag.
            _isOverrideType = true;
            base.Init();
            AddTag("ParamIntOverride");
        }

        /// <inheritdoc />
        public ParamIntOverride
        (
            ControllablesSet set, string id, string type, string displayName, int value,
            string groupName = "", LevelOption level = LevelOption.Basic
        ) : base(set, id, type, displayName, value, groupName, level) { }

        /// <inheritdoc />
        public ParamIntOverride
        (
            ControllablesSet set, string id, string type, string displayName, int value,
            string groupName, List<string> altGroupNames, bool alsoAddToSet,
            LevelOption level = LevelOption.Basic
        ) : base(set, id, type, displayName, value, groupName, altGroupNames, alsoAddToSet, level) { }

        /// <inheritdoc />
        public ParamIntOverride
        (
            string id, string type, string displayName, int value, LevelOption level = LevelOption.Basic
        ) : base(id, type, displayName, value, level) { }
    }
}
