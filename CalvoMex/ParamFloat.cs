/*
 * Holds a single float parameter that is rounded to a set number of decimals and can optionally be
 * clamped to a min/max range. It saves and restores that value and its range as JSON or BSON,
 * keeps registered sliders, texts, input fields and toggles in step with it, and records undo
 * state changes. Every value setter, including the slider and input-field handlers, ends in
 * InternalSetValue. That method rounds, clamps, registers undo according to the chosen option,
 * widens the range, refreshes the UI and fires events. Interactive paths bracket a change with
 * begin/end events and can group it into one state change. The slider handlers share
 * _draggingSliders, _stateChange and _sliderClickValueChange between calls.
 */
using UltimateUtilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System.Collections.Generic;
using LiteDB;
using TMPro;
using System.Runtime.CompilerServices;
using UnityEngine.EventSystems;

namespace CalvoMex
{
    public class ParamFloat : Param
    {
        #region  Properties
        public override int ValueType => ValueTypeFloat;
        #endregion

        /// <summary>
        /// Begin and end both hold the current value, so the returned change is a snapshot that
        /// alters nothing when applied.
        /// </summary>
        public override StateChange GetInstantStateChange() { return new ParamFloatStateChange(this, _value, _value); }

        #region Storage & Restore
        /// <summary>
        /// The value is always written, but min and max only when they differ from the defaults.
        /// Only the Min/Max setters and Init move those defaults, so a bound written through
        /// InternalSetMin/InternalSetMax (restore, bound input fields) is saved and a bound set
        /// through Min/Max is not.
        /// </summary>
        protected override JSONClass InternalStoreJSON()
        {
            JSONClass values = base.InternalStoreJSON();
            values["value"].AsFloat = _value;
            if (_min != _defaultMin) { values["min"].AsFloat = _min; }
            if (_max != _defaultMax) { values["max"].AsFloat = _max; }
            return values;
        }
        /// <summary>
        /// Same layout as the JSON form; the float is stored in the document's numeric form and
        /// read back as a double.
        /// </summary>
        protected override BsonDocument InternalStoreBSON()
        {
            BsonDocument values = base.InternalStoreBSON();
            values["value"] = _value;
            if (_min != _defaultMin) { values["min"] = _min; }
            if (_max != _defaultMax) { values["max"] = _max; }
            return values;
        }

        /// <summary>
        /// Min and max are restored before the value, so a constrained value is clamped against the
        /// restored range and not the old one. The value goes through Value, so it may register an
        /// undo step if the undo manager is recording.
        /// </summary>
        protected override void InternalRestoreFromJSON(JSONClass jc, bool setMissingToDefault)
        {
            base.InternalRestoreFromJSON(jc, setMissingToDefault);
            if (jc != null)
            {
                if (jc["min"] != null) { InternalSetMin(jc["min"].AsFloat); }
                if (jc["max"] != null) { InternalSetMax(jc["max"].AsFloat); }
                if (jc["value"] != null) { this.Value = jc["value"].AsFloat; }
                else if (setMissingToDefault) { this.Value = _defaultValue; }
            }
            else if (setMissingToDefault) { this.Value = _defaultValue; }
        }
        protected override void InternalRestoreFromBSON(BsonDocument bd, bool setMissingToDefault)
        {
            base.InternalRestoreFromBSON(bd, setMissingToDefault);
            if (bd != null)
            {
                // Values are read as double and narrowed to float before passing through the usual
                // rounding setters.
                if (bd.ContainsKey("min")) { InternalSetMin((float)bd["min"].AsDouble); }
                if (bd.ContainsKey("max")) { InternalSetMax((float)bd["max"].AsDouble); }
                if (bd.ContainsKey("value")) { this.Value = (float)bd["value"].AsDouble; }
                else if (setMissingToDefault) { this.Value = _defaultValue; }
            }
            else if (setMissingToDefault) { this.Value = _defaultValue; }
        }
        #endregion

        #region Set To Default
        /// <summary>
        /// Goes through the DefaultValue setter, so the default is re-rounded and the not-default
        /// flag is refreshed.
        /// </summary>
        public override void SetDefaultFromCurrent() { this.DefaultValue = _value; }
        public override void SetValueToDefault()
        {
            this.Value = _defaultValue;
            if (_isOverrideType) { OverrideEnabled = _defaultOverrideEnabled; }
        }
        /// <summary>
        /// For override-type params with built-in undo, the value and the override flag are reset
        /// inside one captured state change, so a single undo restores both. Nothing is recorded
        /// when both already equal their defaults. Otherwise ValueInteractive handles undo and the
        /// begin/end events.
        /// </summary>
        public override void SetValueToDefaultInteractive()
        {
            if (_isOverrideType && !useCustomInteractiveUndo && undoEnabled)
            {
                if ((_value != _defaultValue) || (_overrideEnabled != _defaultOverrideEnabled))
                {
                    ParamFloatStateChange sc = new ParamFloatStateChange(this);
                    sc.CaptureBeginState();
                    this.Value = _defaultValue;
                    OverrideEnabled = _defaultOverrideEnabled;
                    sc.CaptureEndState();
                    UndoManager.RegisterStateChange(sc);
                }
            }
            else
            {
                ValueInteractive = _defaultValue;
                if (_isOverrideType) { OverrideEnabled = _defaultOverrideEnabled; }
            }
        }
        #endregion

        #region Default Value
        protected float _defaultValue;
        public virtual float DefaultValue
        {
            get => _defaultValue;
            set
            {
                // Rounds half away from zero at the current precision; with precision 2, 0.125
                // becomes 0.13.
                float roundedValue = (float)System.Math.Round(value, _precision, System.MidpointRounding.AwayFromZero);
                if (_defaultValue != roundedValue)
                {
                    _defaultValue = roundedValue;
                    // Only the default moved here, so the flag is recomputed against the unchanged
                    // current value.
                    SetNotDefaultValue(_value != _defaultValue);
                }
            }
        }
        #endregion

        #region Value Events
        /// <summary>
        /// Fires on every value change that runs callbacks; the Interactive and NonInteractive
        /// events below split the same changes by the interactive flag passed to InternalSetValue.
        /// </summary>
        public UnityEvent<ParamFloat> OnValueChanged { get { return _OnValueChanged; } }
        protected UnityEvent<ParamFloat> _OnValueChanged = new UnityEvent<ParamFloat>();

        public UnityEvent<ParamFloat> OnValueChangedInteractive { get { return _OnValueChangedInteractive; } }
        protected UnityEvent<ParamFloat> _OnValueChangedInteractive = new UnityEvent<ParamFloat>();

        public UnityEvent<ParamFloat> OnValueChangedNonInteractive { get { return _OnValueChangedNonInteractive; } }
        protected UnityEvent<ParamFloat> _OnValueChangedNonInteractive = new UnityEvent<ParamFloat>();

        /// <summary>
        /// Begin and end bracket one interactive edit (ValueInteractive or a slider session) and
        /// fire even when the value ends up unchanged by clamping or locking.
        /// </summary>
        public UnityEvent<ParamFloat> OnBeginInteractiveValueChange => _onBeginInteractiveValueChange;
        protected UnityEvent<ParamFloat> _onBeginInteractiveValueChange = new UnityEvent<ParamFloat>();

        public UnityEvent<ParamFloat> OnEndInteractiveValueChange => _onEndInteractiveValueChange;
        protected UnityEvent<ParamFloat> _onEndInteractiveValueChange = new UnityEvent<ParamFloat>();
        #endregion

        #region Value
        protected float _value;

        /// <summary>
        /// Example with precision 2, constrained, range 0–1: input 1.237 rounds to 1.24 and clamps
        /// to 1. When not constrained, a value outside the range widens it through the public
        /// Min/Max setters, which also move the defaults. Setting 3 with max 1 makes both max and
        /// default max 3. Undo: Normal registers only while the manager records or captures this
        /// param, Force always registers, and any other option such as Skip registers nothing.
        /// </summary>
        protected virtual void InternalSetValue(float value, bool doCallback = true, Controllable.UndoOption undoOption = Controllable.UndoOption.Normal, bool interactive = false)
        {
            float roundedValue = (float)System.Math.Round(value, _precision, System.MidpointRounding.AwayFromZero);
            if (_constrained)
            {
                if (roundedValue < _min) { roundedValue = _min; }
                else if (roundedValue > _max) { roundedValue = _max; }
            }

            if (_value != roundedValue)
            {
                // A locked param keeps its value, but the UI is re-synced so widgets the user
                // moved snap back.
                if (!Locked)
                {
                    if (undoEnabled)
                    {
                        switch (undoOption)
                        {
                            case Controllable.UndoOption.Normal:
                                if (UndoManager.IsRecording || (UndoManager.IsCapturing && UndoManager.IsCapturingParam(this)))
                                { UndoManager.RegisterStateChange(new ParamFloatStateChange(this, _value, roundedValue)); }
                                break;
                            case Controllable.UndoOption.Force:
                                UndoManager.RegisterStateChange(new ParamFloatStateChange(this, _value, roundedValue));
                                break;
                        }
                    }
                    _value = roundedValue;
                    _valueAsStringDirty = true;
                    SetNotDefaultValue(_value != _defaultValue);
                    if (_min > _value) { Min = _value; }
                    if (_max < _value) { Max = _value; }
                    SyncValueUIElements();
                    if (doCallback)
                    {
                        // The base change event fires first, then the float-specific ones.
                        _onChanged.Invoke(this);
                        _OnValueChanged.Invoke(this);
                        if (interactive) { _OnValueChangedInteractive.Invoke(this); }
                        else { _OnValueChangedNonInteractive.Invoke(this); }
                    }
                }
                else { SyncValueUIElements(); }
            }
            else if (interactive && value != roundedValue) { SyncValueUIElements(); }
        }

        public virtual float Value
        {
            get => _value;
            set { InternalSetValue(value, true, Controllable.UndoOption.Normal); }
        }
        public virtual float ValueNoUndo
        {
            get => _value;
            set { InternalSetValue(value, true, Controllable.UndoOption.Skip); }
        }
        /// <summary>
        /// Still refreshes the UI and still registers undo under the Normal option; only the events
        /// are suppressed.
        /// </summary>
        public virtual float ValueNoCallback
        {
            get => _value;
            set { InternalSetValue(value, false); }
        }
        public virtual float ValueInteractive
        {
            get => _value;
            set
            {
                // The raw input is compared before rounding, so an input that rounds to the
                // current value still fires begin/end and the UI re-sync.
                if (_value != value)
                {
                    _onBeginInteractiveValueChange.Invoke(this);
                    // With custom interactive undo, the Normal option defers recording to whatever
                    // the caller has set up on the undo manager.
                    if (useCustomInteractiveUndo) { InternalSetValue(value, true, Controllable.UndoOption.Normal, true); }
                    else if (_isOverrideType)
                    {
                        if (undoEnabled)
                        {
                            // Enabling the override and setting the value are captured together,
                            // and the value is written with Skip so the same change is not
                            // registered twice.
                            ParamFloatStateChange sc = new ParamFloatStateChange(this);
                            sc.CaptureBeginState();
                            OverrideEnabled = true;
                            InternalSetValue(value, true, Controllable.UndoOption.Skip, true);
                            sc.CaptureEndState();
                            UndoManager.RegisterStateChange(sc);
                        }
                        else
                        {
                            OverrideEnabled = true;
                            InternalSetValue(value, true, Controllable.UndoOption.Skip, true);
                        }
                    }
                    else { InternalSetValue(value, true, Controllable.UndoOption.Force, true); }
                    _onEndInteractiveValueChange.Invoke(this);
                }
            }
        }
        #endregion
        
        #region Value Precision
        public virtual int Precision
        {
            get => _precision;
            // Re-applies default, value, min and max so each is re-rounded at the new precision.
            // The default goes first so that the not-default check inside InternalSetValue
            // compares against the re-rounded default. Going from 2 to 0 decimals turns a value of
            // 0.6 into 1, with callbacks and Normal undo.
            set
            {
                if (_precision != value)
                {
                    _precision = value;
                    _precisionString = "F" + _precision.ToString();
                    _valueAsStringDirty = true;
                    DefaultValue = _defaultValue;
                    InternalSetValue(_value);
                    InternalSetMin(_min);
                    InternalSetMax(_max);
                }
            }
        }
        #endregion

        #region Value UI
        public UnityEvent<ParamFloat> OnSyncValueUI => onSyncValueUI;
        protected UnityEvent<ParamFloat> onSyncValueUI = new UnityEvent<ParamFloat>();

	    //**
	    //* Sync all registered UI Elements to display current value
	    //*/

        protected bool _valueAsStringDirty = true;
        /// <summary>
        /// The cached display string is rebuilt only when _valueAsStringDirty is set; the initial
        /// "F2"/2 pair matches the default precision.
        /// </summary>
        protected string _valueAsString = "0.00";
        internal string _precisionString = "F2";
        protected int _precision = 2;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void RecalcValueAsString() { if (_valueAsStringDirty) { _valueAsString = _value.ToString(_precisionString); _valueAsStringDirty = false; } }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void SyncValueUIElements()
        {
            if (_valueUIElementsCount > 0)
            {
                RecalcValueAsString();
                UIUtils.SetSlidersValueWithoutNotify(_valueSliders, _value, _draggingSliders);
                UIUtils.SetTextsValue(_valueTexts, _valueAsString);
                UIUtils.SetInputFieldsValueWithoutNotify(_valueInputFields, _valueAsString);
            }
            onSyncValueUI.Invoke(this);
        }

        /// <summary>
        /// Counts registered sliders, texts and value input fields together, so every Register call
        /// must be paired with its Deregister to keep the skip check correct.
        /// </summary>
        protected int _valueUIElementsCount;

        // Value Slider
        //*************
        
        public bool disableSliders = false;
        /// <summary>
        /// When set, sliders, ValueInteractive and SetValueToDefaultInteractive build no state
        /// change of their own.
        /// </summary>
        public bool useCustomInteractiveUndo = false;

        protected HashSet<Slider> _valueSliders;

        /// <summary>
        /// Set when a slider value change opened the interactive session before any drag began, so
        /// the next OnBeginSliderDrag does not open a second one.
        /// </summary>
        protected bool _sliderClickValueChange;
        /// <summary>
        /// Opened by the first slider that starts a session and closed by the last slider that ends
        /// one; stays null when built-in undo is off.
        /// </summary>
        protected ParamFloatStateChange _stateChange;

        protected HashSet<Slider> _draggingSliders = new HashSet<Slider>();

        /// <summary>
        /// A value change that arrives while no slider is marked as dragging opens the session
        /// itself. The value is then set with Normal undo, so it is not recorded separately while
        /// the session's state change covers the whole edit. It is passed as non-interactive, so
        /// OnValueChangedNonInteractive fires.
        /// </summary>
        protected virtual void OnValueSliderValueChanged(float value)
        {
            if (_draggingSliders.Count == 0)
            {
                if (undoEnabled && !useCustomInteractiveUndo)
                {
                    _stateChange = new ParamFloatStateChange(this);
                    _stateChange.CaptureBeginState();
                }
                if (_isOverrideType) { OverrideEnabled = true; }
                _sliderClickValueChange = true;
                _onBeginInteractiveValueChange.Invoke(this);
            }
            InternalSetValue(value, true, Controllable.UndoOption.Normal, false);
        }

        /// <summary>
        /// Pointer-down and move-begin both route here. Only the first slider opens a session, and
        /// the set ignores a second add of the same slider.
        /// </summary>
        protected virtual void OnBeginSliderDrag(Slider slider)
        {
            if (_draggingSliders.Count == 0)
            {
                if (_sliderClickValueChange) { _sliderClickValueChange = false; }
                else
                {
                    if (undoEnabled && !useCustomInteractiveUndo)
                    {
                        _stateChange = new ParamFloatStateChange(this);
                        _stateChange.CaptureBeginState();
                    }
                    if (_isOverrideType) { OverrideEnabled = true; }
                    _onBeginInteractiveValueChange.Invoke(this);
                }
            }
            _draggingSliders.Add(slider);
        }
        /// <summary>
        /// The released slider is snapped to the stored value, which may differ from its position
        /// after rounding, clamping or locking. The session closes only when no slider is still
        /// dragging. It registers undo only if the value moved, so a click with no net change
        /// leaves no undo step.
        /// </summary>
        protected virtual void OnEndSliderDrag(Slider slider)
        {
            _draggingSliders.Remove(slider);
            slider.SetValueWithoutNotify(_value);
            if (_draggingSliders.Count == 0)
            {
                if (undoEnabled && !useCustomInteractiveUndo && _stateChange.beginValue != _value)
                {
                    _stateChange.CaptureEndState();
                    UndoManager.RegisterStateChange(_stateChange);
                }
                _onEndInteractiveValueChange.Invoke(this);
            }
        }
        /// <summary>
        /// Each slider gets the current value and range, plus paired begin/end listeners for
        /// pointer and move events; DeregisterValueSlider must remove the same listeners.
        /// </summary>
        public virtual void RegisterValueSlider(ExtendedSlider slider)
        {
            UIUtils.RegisterSlider(ref _valueSliders, slider, _value, _min, _max, _interactable && !disableSliders, OnValueSliderValueChanged);
            slider.onPointerDown.AddListener(OnBeginSliderDrag);
            slider.onPointerUp.AddListener(OnEndSliderDrag);
            slider.onMoveBegin.AddListener(OnBeginSliderDrag);
            slider.onMoveEnd.AddListener(OnEndSliderDrag);
            _valueUIElementsCount++;
        }
        public virtual void DeregisterValueSlider(ExtendedSlider slider)
        {
            UIUtils.DeregisterSlider(_valueSliders, slider, OnValueSliderValueChanged);
            slider.onPointerDown.RemoveListener(OnBeginSliderDrag);
            slider.onPointerUp.RemoveListener(OnEndSliderDrag);
            slider.onMoveBegin.RemoveListener(OnBeginSliderDrag);
            slider.onMoveEnd.RemoveListener(OnEndSliderDrag);
            _valueUIElementsCount--;
        }
        // Value Text
        //***********

        protected HashSet<TMP_Text> _valueTexts;

        /// <summary>
        /// The cache is refreshed first so the new text shows the current value at the current
        /// precision.
        /// </summary>
        public virtual void RegisterValueText(TMP_Text text)
        {
            RecalcValueAsString();
            UIUtils.RegisterText(ref _valueTexts, text, _valueAsString);
            _valueUIElementsCount++;
        }
        public virtual void DeregisterValueText(TMP_Text text)
        {
            UIUtils.DeregisterText(_valueTexts, text);
            _valueUIElementsCount--;
        }

        // Value InputField
        //*****************

        protected HashSet<TMP_InputField> _valueInputFields;

        /// <summary>
        /// Valid input goes through ValueInteractive and so becomes an undo step. Unparsable input
        /// re-syncs every widget, putting the current value back in the field.
        /// </summary>
        protected virtual void OnValueInputFieldValueChanged(string value)
        {
            if (float.TryParse(value, out float valueFlt)) { ValueInteractive = valueFlt; }
            else { SyncValueUIElements(); }
        }
        public virtual void RegisterValueInputField(TMP_InputField inputField)
        {
            RecalcValueAsString();
            UIUtils.RegisterInputField(ref _valueInputFields, inputField, _valueAsString, _interactable, 20, null, OnValueInputFieldValueChanged);
            _valueUIElementsCount++;
        }
        public virtual void DeregisterValueInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(_valueInputFields, inputField, null, OnValueInputFieldValueChanged);
            _valueUIElementsCount--;
        }

        // Throw OnSyncInteractable to UI Elements, at Param.SyncInteractable()
        protected override void SyncInteractable()
        {
            base.SyncInteractable();
            // Sliders also honour disableSliders; input fields follow the param's interactable
            // state alone.
            UIUtils.SetSlidersInteractable(_valueSliders, _interactable && !disableSliders);
            UIUtils.SetInputFieldsInteractable(_valueInputFields, _interactable);
        }
        #endregion

        #region Constrained
        public UnityEvent<ParamFloat> OnConstrainedChanged => _onConstrainedChanged;
        protected UnityEvent<ParamFloat> _onConstrainedChanged = new UnityEvent<ParamFloat>();
        /// <summary>
        /// Turning the constraint on does not clamp the current value; clamping happens on the next
        /// value set or bound change.
        /// </summary>
        public virtual bool Constrained
        {
            get => _constrained;
            set
            {
                if (_constrained != value)
                {
                    _constrained = value;
                    SyncConstrainedToggles();
                    _onConstrainedChanged.Invoke(this);
                }
            }
        }

        protected bool _constrained;

        // Constrained Toggle
        //*******************

        protected HashSet<Toggle> _constrainedToggles;
        protected virtual void SyncConstrainedToggles()
        {
            UIUtils.SetTogglesValueWithoutNotify(_constrainedToggles, _constrained);
        }
        /// <summary>
        /// Toggles drive Constrained, and SyncConstrainedToggles pushes the result back without
        /// re-triggering this handler.
        /// </summary>
        protected virtual void OnConstrainedToggleValueChanged(bool value) { Constrained = value; }
        public virtual void RegisterConstrainedToggle(Toggle toggle)
        {
            UIUtils.RegisterToggle(ref _constrainedToggles, toggle, _constrained, true, OnConstrainedToggleValueChanged);
        }
        public virtual void DeregisterConstrainedToggle(Toggle toggle)
        {
            UIUtils.DeregisterToggle(_constrainedToggles, toggle, OnConstrainedToggleValueChanged);
        }
        #endregion

        #region Value Min
        public UnityEvent<ParamFloat> OnMinChanged => _onMinChanged;
        protected UnityEvent<ParamFloat> _onMinChanged = new UnityEvent<ParamFloat>();

        /// <summary>
        /// Rounds like the value. A constrained value below the new min is raised through Value, so
        /// it fires callbacks and may register undo. The default min is left alone, so the bound is
        /// saved on store.
        /// </summary>
        protected virtual void InternalSetMin(float value)
        {
            float roundedValue = (float)System.Math.Round(value, _precision, System.MidpointRounding.AwayFromZero);

            if (_min != roundedValue)
            {
                _min = roundedValue;
                if (_constrained && _value < _min) { Value = _min; }
                if (_valueSliders != null) { foreach (Slider sld in _valueSliders) { sld.minValue = _min; } }
                SyncMinInputFields();
                _onMinChanged.Invoke(this);
            }
        }
        public virtual float Min
        {
            get => _min;
            // Also moves the default, so a bound set here is not written by the store methods.
            set { InternalSetMin(value); _defaultMin = _min; }
        }

        // Min InputField
        //***************

        protected float _defaultMin;
        protected float _min;
        protected HashSet<TMP_InputField> _minInputFields;

        protected virtual void SyncMinInputFields()
        {
            // Formats with the same precision string as the value display.
            if (_minInputFields != null) { UIUtils.SetInputFieldsValueWithoutNotify(_minInputFields, _min.ToString(_precisionString)); }
        }

        protected virtual void OnMinInputFieldValueChanged(string value)
        {
            // Unparsable text restores the field from the stored min instead of leaving the typed
            // text.
            if (float.TryParse(value, out float valueFlt)) { InternalSetMin(valueFlt); }
            else { SyncMinInputFields(); }
        }
        public virtual void RegisterMinInputField(TMP_InputField inputField)
        {
            UIUtils.RegisterInputField(ref _minInputFields, inputField, _min.ToString(_precisionString), _interactable, 20, null, OnMinInputFieldValueChanged);
        }
        public virtual void DeregisterMinInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(_minInputFields, inputField, null, OnMinInputFieldValueChanged);
        }
        #endregion

        #region Value Max
        public UnityEvent<ParamFloat> OnMaxChanged => _onMaxChanged;
        protected UnityEvent<ParamFloat> _onMaxChanged = new UnityEvent<ParamFloat>();

        /// <summary>
        /// Mirror of InternalSetMin: a constrained value above the new max is lowered through
        /// Value, and the default max is left alone.
        /// </summary>
        protected virtual void InternalSetMax(float value)
        {
            float roundedValue = (float)System.Math.Round(value, _precision, System.MidpointRounding.AwayFromZero);

            if (_max != roundedValue)
            {
                _max = roundedValue;
                if (_constrained && _value > _max) { Value = _max; }
                if (_valueSliders != null) foreach (Slider sld in _valueSliders) { sld.maxValue = _max; }
                SyncMaxInputFields();
                _onMaxChanged.Invoke(this);
            }
        }
        public virtual float Max
        {
            get => _max;
            // Also moves the default, so a bound set here is not written by the store methods.
            set { InternalSetMax(value); _defaultMax = _max; }
        }

        // Max InputField
        //***************

        protected float _defaultMax = 1f;
        /// <summary>
        /// The range starts at 0 to 1; _min and _defaultMin take the field default of 0.
        /// </summary>
        protected float _max = 1f;
        protected HashSet<TMP_InputField> _maxInputFields;

        protected virtual void SyncMaxInputFields()
        {
            if (_maxInputFields != null) { UIUtils.SetInputFieldsValueWithoutNotify(_maxInputFields, _max.ToString(_precisionString)); }
        }

        protected virtual void OnMaxInputFieldValueChanged(string value)
        {
            // Unparsable text restores the field from the stored max.
            if (float.TryParse(value, out float valueFlt)) { InternalSetMax(valueFlt); }
            else { SyncMaxInputFields(); }
        }
        public virtual void RegisterMaxInputField(TMP_InputField inputField)
        {
            UIUtils.RegisterInputField(ref _maxInputFields, inputField, _max.ToString(_precisionString), _interactable, 20, null, OnMaxInputFieldValueChanged);
        }
        public virtual void DeregisterMaxInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(_maxInputFields, inputField, null, OnMaxInputFieldValueChanged);
        }
        #endregion

        #region Constructor & Init
        protected override void Init()
        {
            base.Init();
            AddTag("ParamFloat");
        }
        /// <summary>
        /// Sets fields directly, with no events, UI sync or undo. A value whose double exceeds max
        /// widens the range: 3 makes max 6, and 0.4 leaves max at 1. Since min starts at 0, any
        /// negative value moves min: -2 makes min -4. The new bound also becomes the default, so it
        /// is not saved.
        /// </summary>
        protected void Init(float value, int precision)
        {
            _precision = precision;
            _precisionString = "F" + _precision.ToString();
            float roundedValue = (float)System.Math.Round(value, _precision, System.MidpointRounding.AwayFromZero);
            this._value = roundedValue;
            this._defaultValue = roundedValue;
            if (_value * 2f > _max)
            {
                _max = _value * 2f;
                _defaultMax = _max;
            }
            if (_value * 2f < _min)
            {
                _min = _value * 2f;
                _defaultMin = _min;
            }
        }
        /// <summary>
        /// Each constructor lets the base set identity and grouping, then applies the initial value
        /// and precision through Init.
        /// </summary>
        public ParamFloat(ControllablesSet set, string id, string type, string displayName, float value, int precision = 2, string groupName = "", Controllable.LevelOption level = Controllable.LevelOption.Basic)
        : base(set, id, type, displayName, groupName, level) { Init(value, precision); }
        public ParamFloat(ControllablesSet set, string id, string type, string displayName, float value, int precision, string groupName, List<string> altGroupNames, bool alsoAddToSet, Controllable.LevelOption level = Controllable.LevelOption.Basic)
        : base(set, id, type, displayName, groupName, altGroupNames, alsoAddToSet, level) { Init(value, precision); }
        public ParamFloat(string id, string type, string displayName, float value, int precision = 2, Controllable.LevelOption level = Controllable.LevelOption.Basic)
        : base(id, type, displayName, level) { Init(value, precision); }
        internal ParamFloat(ControllablesSetContainer container, string id, string type, string displayName, float value, int precision = 2, Controllable.LevelOption level = Controllable.LevelOption.Basic)
        : base(container, id, type, displayName, level) { Init(value, precision); }
        #endregion
    }
}
