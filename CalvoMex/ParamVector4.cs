/*
 * Holds a four-component float vector parameter, rounds it to a set number of decimals, and keeps
 * it in step with text labels, per-component input fields and spring-back adjust sliders. Every
 * write goes through InternalSetValue, which rounds the value, respects Locked, records undo
 * according to an UndoOption, updates the not-default flag, refreshes registered UI and fires the
 * change events. Saving writes the value as a JSON object with x, y, z, w keys or as a four-number
 * BSON array, and restoring assigns through Value so rounding and events still apply. Adjust
 * sliders open an interactive edit, run a per-frame coroutine on the owning Set that nudges the
 * value by the squared slider deflection, and record one undo step when the last held slider is
 * released.
 */
namespace CalvoMex
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using LiteDB;
    using UltimateUtilities;
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.UI;
    using TMPro;

    /// <summary>
    /// This Param represents a Vector4 value.
    /// </summary>
    public class ParamVector4 : Param
    {
        #region Global Properties

        /// <summary>
        /// Reports the Vector4 value-type code from the base constants so generic code can tell
        /// what kind of value this param holds.
        /// </summary>
        public override int ValueType => ValueTypeVector4;


        /// <summary>
        /// Begin and end are both the current value, so the returned state change is a snapshot of
        /// the present value rather than a transition.
        /// </summary>
        public override StateChange GetInstantStateChange()
        {
            return new ParamVector4StateChange(this, _value, _value);
        }


        protected override JSONClass InternalStoreJSON()
        {
            // The base fields are written first and the vector is added under "value"; for example
            // (1, 2.5, 0, -1) becomes {"x":1,"y":2.5,"z":0,"w":-1}.
            var jsonClass = base.InternalStoreJSON();
            var valueClass = new JSONClass();
            valueClass["x"].AsFloat = _value.x;
            valueClass["y"].AsFloat = _value.y;
            valueClass["z"].AsFloat = _value.z;
            valueClass["w"].AsFloat = _value.w;
            jsonClass["value"] = valueClass;
            return jsonClass;
        }


        protected override BsonDocument InternalStoreBSON()
        {
            var bd = base.InternalStoreBSON();
            // Component order in the array is x, y, z, w; InternalRestoreFromBSON reads by index
            // and depends on this order and on exactly four entries.
            var valueArray = new BsonArray
            {
                _value.x,
                _value.y,
                _value.z,
                _value.w,
            };
            bd["value"] = valueArray;
            return bd;
        }


        /// <summary>
        /// Only the "value" object is read here; when it is present its x/y/z/w fields are assigned
        /// through Value, so the restored vector is rounded to the current precision and fires the
        /// normal change events.
        /// </summary>
        protected override void InternalRestoreFromJSON(JSONClass jc, bool setMissingToDefault)
        {
            base.InternalRestoreFromJSON(jc, setMissingToDefault);

            // A null document or a missing "value" key leaves the current value untouched unless
            // setMissingToDefault asks for the default.
            if (jc != null && jc["value"] != null)
            {
                var valueClass = jc["value"].AsObject;
                if (valueClass != null)
                {
                    var value = Vector4.zero;
                    value.x = valueClass["x"].AsFloat;
                    value.y = valueClass["y"].AsFloat;
                    value.z = valueClass["z"].AsFloat;
                    value.w = valueClass["w"].AsFloat;
                    Value = value;
                }
                else if (setMissingToDefault)
                    Value = _defaultValue;
            }
            else if (setMissingToDefault)
                Value = _defaultValue;
        }


        /// <summary>
        /// BSON numbers are read as doubles and narrowed to float; an array that is not exactly
        /// four long is treated like a missing value.
        /// </summary>
        protected override void InternalRestoreFromBSON(BsonDocument bd, bool setMissingToDefault)
        {
            base.InternalRestoreFromBSON(bd, setMissingToDefault);

            if (bd != null && bd.ContainsKey("value"))
            {
                var valueArray = bd["value"].AsArray;
                // A wrong-length array, for example three entries, falls through to the default
                // branch instead of partially filling the vector.
                if (valueArray != null && valueArray.Count == 4)
                {
                    var value = Vector4.zero;
                    value.x = (float)valueArray[0].AsDouble;
                    value.y = (float)valueArray[1].AsDouble;
                    value.z = (float)valueArray[2].AsDouble;
                    value.w = (float)valueArray[3].AsDouble;
                    Value = value;
                }
                else if (setMissingToDefault)
                    Value = _defaultValue;
            }
            else if (setMissingToDefault)
                Value = _defaultValue;
        }


        /// <summary>
        /// Goes through the DefaultValue setter, so the default is re-rounded and the not-default
        /// flag is recomputed.
        /// </summary>
        public override void SetDefaultFromCurrent()
        {
            DefaultValue = _value;
        }


        /// <summary>
        /// For override-type params the override switch is reset too, so a full reset restores both
        /// value and override state.
        /// </summary>
        public override void SetValueToDefault()
        {
            Value = _defaultValue;
            if (_isOverrideType)
                OverrideEnabled = _defaultOverrideEnabled;
        }


        /// <summary>
        /// Override-type params without custom undo record the value and override switch in one
        /// state change, so a single undo step restores both; every other case goes through
        /// ValueInteractive, which fires the begin/end interactive events and forces an undo
        /// record.
        /// </summary>
        public override void SetValueToDefaultInteractive()
        {
            if (_isOverrideType && !useCustomInteractiveUndo)
            {
                // Nothing is recorded or changed when both value and override state already match
                // their defaults, so no empty undo step is created.
                if (_value != _defaultValue || _overrideEnabled != _defaultOverrideEnabled)
                {
                    var stateChange = new ParamVector4StateChange(this);
                    // Begin state must be captured before the two assignments and end state after
                    // them; swapping the order would record a change with no difference.
                    stateChange.CaptureBeginState();
                        Value = _defaultValue;
                        OverrideEnabled = _defaultOverrideEnabled;
                    stateChange.CaptureEndState();
                    UndoManager.RegisterStateChange(stateChange);
                }
            }
            else
                ValueInteractive = _defaultValue;
        }

        #endregion

        #region Params Specific Properties

        /// <summary>
        /// Default value.
        /// </summary>
        public virtual Vector4 DefaultValue
        {
            get => _defaultValue;
            set
            {
                // The default is rounded with the current precision before comparing, so a value
                // that rounds to the existing default is a no-op.
                var newValue = Round(value, _precision);
                if (_defaultValue != newValue)
                {
                    _defaultValue = newValue;
                    // The not-default flag depends on both value and default, so it is refreshed
                    // here as well as in InternalSetValue.
                    SetNotDefaultValue(_value != _defaultValue);
                }
            }
        }

        protected Vector4 _defaultValue;

        #endregion

        #region Events

        /// <summary>
        /// Unity Event triggered when the value changes.
        /// </summary>
        public UnityEvent<ParamVector4> OnValueChanged => _onValueChanged;
        /// <summary>
        /// Fires for every callback-enabled change, after the base _onChanged and before the
        /// interactive or non-interactive event.
        /// </summary>
        protected UnityEvent<ParamVector4> _onValueChanged = new UnityEvent<ParamVector4>();
        /// <summary>
        /// Unity Event triggered when the value is changed through the UI.
        /// </summary>
        public UnityEvent<ParamVector4> OnValueChangedInteractive => _onValueChangedInteractive;
        protected UnityEvent<ParamVector4> _onValueChangedInteractive = new UnityEvent<ParamVector4>();
        /// <summary>
        /// Unity Event triggered when the value is changed through code.
        /// </summary>
        public UnityEvent<ParamVector4> OnValueChangedNonInteractive => _onValueChangedNonInteractive;
        protected UnityEvent<ParamVector4> _onValueChangedNonInteractive = new UnityEvent<ParamVector4>();
        /// <summary>
        /// Unity Event triggered when the value starts being changed through the UI.
        /// </summary>
        public UnityEvent<ParamVector4> OnBeginInteractiveValueChange => _onBeginInteractiveValueChange;
        protected UnityEvent<ParamVector4> _onBeginInteractiveValueChange = new UnityEvent<ParamVector4>();
        /// <summary>
        /// Unity Event triggered when the value stops being changed through the UI.
        /// </summary>
        public UnityEvent<ParamVector4> OnEndInteractiveValueChange => _onEndInteractiveValueChange;
        protected UnityEvent<ParamVector4> _onEndInteractiveValueChange = new UnityEvent<ParamVector4>();

        #endregion

        #region Value Setters/Getters

        /// <summary>
        /// When true, interactive edits (ValueInteractive, adjust sliders, interactive reset) build
        /// no state change of their own; the value then uses the Normal undo option, which records
        /// only while UndoManager is recording or capturing this param.
        /// </summary>
        public bool useCustomInteractiveUndo;


        /// <summary>
        /// Rounds each component separately in double precision with midpoints away from zero, for
        /// example 0.125 at precision 2 becomes 0.13 and -0.125 becomes -0.13; Math.Round accepts
        /// only 0 to 15 digits and throws outside that range, so Precision must stay in it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector4 Round(Vector4 value, int precision)
        {
            Vector4 newValue;
            newValue.x = (float)Math.Round(value.x, precision, MidpointRounding.AwayFromZero);
            newValue.y = (float)Math.Round(value.y, precision, MidpointRounding.AwayFromZero);
            newValue.z = (float)Math.Round(value.z, precision, MidpointRounding.AwayFromZero);
            newValue.w = (float)Math.Round(value.w, precision, MidpointRounding.AwayFromZero);
            return newValue;
        }


        /// <summary>
        /// All value writes end here; the rounded value, not the raw input, is compared with the
        /// stored value and stored, so a write that rounds to the current value changes nothing and
        /// fires no events.
        /// </summary>
        protected virtual void InternalSetValue(Vector4 value, bool doCallback = true, UndoOption undoOption = UndoOption.Normal, bool interactive = false)
        {
            var newValue = Round(value, _precision);
            if (_value != newValue)
            {
                // While Locked the stored value stays as it is, but the UI is still re-synced so
                // an edited input field snaps back to the held value.
                if (!Locked)
                {
                    if (undoEnabled)
                    {
                        // Normal records only while UndoManager is recording or capturing this
                        // param, Force always records, and any other option (Skip) records
                        // nothing; the state change is built before _value is overwritten so it
                        // holds the old value.
                        switch (undoOption)
                        {
                            case UndoOption.Normal:
                            {
                                if (UndoManager.IsRecording || (UndoManager.IsCapturing && UndoManager.IsCapturingParam(this)))
                                    UndoManager.RegisterStateChange(new ParamVector4StateChange(this, _value, newValue));
                                break;
                            }
                            case UndoOption.Force:
                            {
                                UndoManager.RegisterStateChange(new ParamVector4StateChange(this, _value, newValue));
                                break;
                            }
                        }
                    }
                    _value = newValue;
                    // Must be set before SyncValueUIElements, which rebuilds the cached strings
                    // only when this flag is set.
                    _valueAsStringDirty = true;
                    SetNotDefaultValue(_value != _defaultValue);
                    SyncValueUIElements();
                    if (doCallback)
                    {
                        // Event order is base _onChanged, then _onValueChanged, then exactly one
                        // of the interactive or non-interactive events.
                        _onChanged.Invoke(this);
                        _onValueChanged.Invoke(this);
                        if (interactive)
                            _onValueChangedInteractive.Invoke(this);
                        else
                            _onValueChangedNonInteractive.Invoke(this);
                    }
                }
                else
                    SyncValueUIElements();
            }
            else if (interactive && value != newValue)
                SyncValueUIElements();
        }

        /// <summary>
        /// Value as a Vector4.
        /// </summary>
        public virtual Vector4 Value
        {
            get => _value;
            // Normal undo option with callbacks, so undo is recorded only when UndoManager is
            // recording or capturing this param.
            set => InternalSetValue(value);
        }
        /// <summary>
        /// Value as a Vector4 without triggering the undo action.
        /// </summary>
        public virtual Vector4 ValueNoUndo
        {
            get => _value;
            // Skips undo recording but still fires callbacks and syncs UI.
            set => InternalSetValue(value, undoOption: UndoOption.Skip);
        }
        /// <summary>
        /// Value as a Vector4 without triggering the callback.
        /// </summary>
        public virtual Vector4 ValueNoCallback
        {
            get => _value;
            // Suppresses all change events but keeps the Normal undo option and UI sync.
            set => InternalSetValue(value, doCallback: false);
        }

        /// <summary>
        /// Value as a Vector4, changed as if through the UI.
        /// </summary>
        public virtual Vector4 ValueInteractive
        {
            get => _value;
            set
            {
                // Compares the raw input before rounding, so an input that rounds to the current
                // value still fires begin/end events and lets InternalSetValue re-sync the UI.
                if (_value != value)
                {
                    _onBeginInteractiveValueChange.Invoke(this);
                        // With custom undo the Normal option applies; otherwise Force makes every
                        // interactive set its own undo step.
                        if (useCustomInteractiveUndo)
                            InternalSetValue(value, interactive: true);
                        else
                            InternalSetValue(value, undoOption: UndoOption.Force, interactive: true);
                    _onEndInteractiveValueChange.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Starts dirty so the placeholder strings below are replaced by RecalcValueAsString before
        /// they are first shown.
        /// </summary>
        protected bool _valueAsStringDirty = true;
        protected string _valueXAsString = "0.00";
        protected string _valueYAsString = "0.00";
        protected string _valueZAsString = "0.00";
        protected string _valueWAsString = "0.00";

        /// <summary>
        /// Fixed-point format string built from the precision, for example precision 2 gives "F2"
        /// and shows 1.5 as "1.50"; float.ToString with it uses the current culture, as does
        /// float.TryParse in the input handlers.
        /// </summary>
        internal string _precisionString = "F3";
        protected Vector4 _value = Vector4.zero;


        /// <summary>
        /// Precision (digits after the period).
        /// </summary>
        public virtual int Precision
        {
            get => _precision;
            // The precision change re-rounds the default through its setter and the current value
            // through InternalSetValue (Normal undo, with callbacks), so both fit the new number
            // of decimals; the strings are marked dirty and rebuilt on the next sync or
            // registration.
            set
            {
                if (_precision != value)
                {
                    _precision = value;
                    _precisionString = "F" + _precision;
                    _valueAsStringDirty = true;
                    DefaultValue = _defaultValue;
                    InternalSetValue(_value);
                }
            }
        }
        protected int _precision = 3;

        /// <summary>
        /// Unity Event triggered when the value UI elements are synced.
        /// </summary>
        public UnityEvent<ParamVector4> OnSyncValueUI => onSyncValueUI;
        protected UnityEvent<ParamVector4> onSyncValueUI = new UnityEvent<ParamVector4>();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void RecalcValueAsString()
        {
            if (_valueAsStringDirty)
            {
                _valueXAsString = _value.x.ToString(_precisionString);
                _valueYAsString = _value.y.ToString(_precisionString);
                _valueZAsString = _value.z.ToString(_precisionString);
                _valueWAsString = _value.w.ToString(_precisionString);
                _valueAsStringDirty = false;
            }
        }


        /// <summary>
        /// Text and input-field work is skipped when no text or field is registered, but
        /// onSyncValueUI is raised on every call.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void SyncValueUIElements()
        {
            if (_valueUIElementsCount > 0)
            {
                RecalcValueAsString();
                UIUtils.SetTextsValue(_valueXTexts, _valueXAsString);
                UIUtils.SetTextsValue(_valueYTexts, _valueYAsString);
                UIUtils.SetTextsValue(_valueZTexts, _valueZAsString);
                UIUtils.SetTextsValue(_valueWTexts, _valueWAsString);
                // Input fields are set without notify, so writing the value back does not call the
                // input handlers and loop into another set.
                UIUtils.SetInputFieldsValueWithoutNotify(_valueXInputFields, _valueXAsString);
                UIUtils.SetInputFieldsValueWithoutNotify(_valueYInputFields, _valueYAsString);
                UIUtils.SetInputFieldsValueWithoutNotify(_valueZInputFields, _valueZAsString);
                UIUtils.SetInputFieldsValueWithoutNotify(_valueWInputFields, _valueWAsString);
            }
            onSyncValueUI.Invoke(this);
        }

        //
        // Texts
        //

        protected int _valueUIElementsCount = 0;

        protected HashSet<TMP_Text> _valueXTexts;
        /// <summary>
        /// The cached string is refreshed first so the new text shows the current value as soon as
        /// it is registered.
        /// </summary>
        public virtual void RegisterValueXText(TMP_Text text)
        {
            RecalcValueAsString();
            UIUtils.RegisterText(ref _valueXTexts, text, _valueXAsString);
            _valueUIElementsCount++;
        }
        /// <summary>
        /// Removes the text from the X set and lowers the shared count that gates
        /// SyncValueUIElements.
        /// </summary>
        public virtual void DeregisterValueXText(TMP_Text text)
        {
            UIUtils.DeregisterText(_valueXTexts, text);
            _valueUIElementsCount--;
        }

        /// <summary>
        /// Same pattern as X, for the y component.
        /// </summary>
        protected HashSet<TMP_Text> _valueYTexts;
        public virtual void RegisterValueYText(TMP_Text text)
        {
            RecalcValueAsString();
            UIUtils.RegisterText(ref _valueYTexts, text, _valueYAsString);
            _valueUIElementsCount++;
        }
        public virtual void DeregisterValueYText(TMP_Text text)
        {
            UIUtils.DeregisterText(_valueYTexts, text);
            _valueUIElementsCount--;
        }

        /// <summary>
        /// Same pattern as X, for the z component.
        /// </summary>
        protected HashSet<TMP_Text> _valueZTexts;
        public virtual void RegisterValueZText(TMP_Text text)
        {
            RecalcValueAsString();
            UIUtils.RegisterText(ref _valueZTexts, text, _valueZAsString);
            _valueUIElementsCount++;
        }
        public virtual void DeregisterValueZText(TMP_Text text)
        {
            UIUtils.DeregisterText(_valueZTexts, text);
            _valueUIElementsCount--;
        }

        /// <summary>
        /// Same pattern as X, for the w component.
        /// </summary>
        protected HashSet<TMP_Text> _valueWTexts;
        public virtual void RegisterValueWText(TMP_Text text)
        {
            RecalcValueAsString();
            UIUtils.RegisterText(ref _valueWTexts, text, _valueWAsString);
            _valueUIElementsCount++;
        }
        public virtual void DeregisterValueWText(TMP_Text text)
        {
            UIUtils.DeregisterText(_valueWTexts, text);
            _valueUIElementsCount--;
        }

        //
        // Input Fields
        //

        protected virtual void OnValueXInputFieldValueChanged(string value)
        {
            // A parseable entry replaces only x and goes through ValueInteractive, so it is
            // rounded, fires interactive events and records undo; unparseable text re-syncs the UI
            // so the field shows the stored value again.
            if (float.TryParse(value, out var floatValue))
            {
                var newValue = _value;
                newValue.x = floatValue;
                ValueInteractive = newValue;
            }
            else
                SyncValueUIElements();
        }

        protected HashSet<TMP_InputField> _valueXInputFields;
        public virtual void RegisterValueXInputField(TMP_InputField inputField)
        {
            RecalcValueAsString();
            // The same handler is passed on register and deregister so the listener added here is
            // the one removed later.
            UIUtils.RegisterInputField(ref _valueXInputFields, inputField, _valueXAsString,
                                       _interactable, 20, null, OnValueXInputFieldValueChanged);
            _valueUIElementsCount++;
        }
        public virtual void DeregisterValueXInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(_valueXInputFields, inputField, null, OnValueXInputFieldValueChanged);
            _valueUIElementsCount--;
        }

        protected virtual void OnValueYInputFieldValueChanged(string value)
        {
            // Same as the x handler, replacing only the y component.
            if (float.TryParse(value, out var floatValue))
            {
                var newValue = _value;
                newValue.y = floatValue;
                ValueInteractive = newValue;
            }
            else
                SyncValueUIElements();
        }

        protected HashSet<TMP_InputField> _valueYInputFields;
        public virtual void RegisterValueYInputField(TMP_InputField inputField)
        {
            RecalcValueAsString();
            UIUtils.RegisterInputField(ref _valueYInputFields, inputField, _valueYAsString,
                                       _interactable, 20, null, OnValueYInputFieldValueChanged);
            _valueUIElementsCount++;
        }
        public virtual void DeregisterValueYInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(_valueYInputFields, inputField, null, OnValueYInputFieldValueChanged);
            _valueUIElementsCount--;
        }

        protected virtual void OnValueZInputFieldValueChanged(string value)
        {
            // Same as the x handler, replacing only the z component.
            if (float.TryParse(value, out var floatValue))
            {
                var newValue = _value;
                newValue.z = floatValue;
                ValueInteractive = newValue;
            }
            else
                SyncValueUIElements();
        }

        protected HashSet<TMP_InputField> _valueZInputFields;
        public virtual void RegisterValueZInputField(TMP_InputField inputField)
        {
            RecalcValueAsString();
            UIUtils.RegisterInputField(ref _valueZInputFields, inputField, _valueZAsString,
                                       _interactable, 20, null, OnValueZInputFieldValueChanged);
            _valueUIElementsCount++;
        }
        public virtual void DeregisterValueZInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(_valueZInputFields, inputField, null, OnValueZInputFieldValueChanged);
            _valueUIElementsCount--;
        }

        protected virtual void OnValueWInputFieldValueChanged(string value)
        {
            // Same as the x handler, replacing only the w component.
            if (float.TryParse(value, out var floatValue))
            {
                var newValue = _value;
                newValue.w = floatValue;
                ValueInteractive = newValue;
            }
            else
                SyncValueUIElements();
        }

        protected HashSet<TMP_InputField> _valueWInputFields;
        public virtual void RegisterValueWInputField(TMP_InputField inputField)
        {
            RecalcValueAsString();
            UIUtils.RegisterInputField(ref _valueWInputFields, inputField, _valueWAsString,
                                       _interactable, 20, null, OnValueWInputFieldValueChanged);
            _valueUIElementsCount++;
        }
        public virtual void DeregisterValueWInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(_valueWInputFields, inputField, null, OnValueWInputFieldValueChanged);
            _valueUIElementsCount--;
        }

        //
        // Sliders
        //

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected float CalcChange(float value)
        {
            // Squaring keeps fine control near the slider centre while Sign keeps the direction,
            // and unscaledDeltaTime makes the speed independent of frame rate and time scale; for
            // example deflection 0.5, 16 ms frame, adjustRate 1 and precision 3 give 0.25 × 0.016
            // × 2000 / 1000 = 0.008 per frame, and at precision 0 no division happens.
            float change = Mathf.Sign(value) * Mathf.Pow(value, 2) * Time.unscaledDeltaTime * 2000 * adjustRate;
            if (_precision > 0)
                change /= (float)Math.Pow(10, _precision);
            return change;
        }
        /// <summary>
        /// Rate of value change when adjusting through the sliders. Can be negative.
        /// </summary>
        public float adjustRate = 1f;

        /// <summary>
        /// Current deflection of each component's adjust slider in the range -1 to 1; zero means
        /// that component is not being moved.
        /// </summary>
        protected float _xAdjustValue;
        protected float _yAdjustValue;
        protected float _zAdjustValue;
        protected float _wAdjustValue;

        protected Coroutine _adjustValueCoroutine;
        /// <summary>
        /// Runs once per frame until OnEndValueAdjustSliderDrag stops it; undo is skipped per frame
        /// because one state change covers the whole drag.
        /// </summary>
        protected IEnumerator AdjustValue()
        {
            float xChange = 0f;
            float yChange = 0f;
            float zChange = 0f;
            float wChange = 0f;
            // Each component's change accumulates across frames until rounding actually moves the
            // value, then resets; for example at precision 3 with 0.0003 per frame, frame one
            // rounds back to the old x, frame two adds 0.0006 and rounds up by 0.001.
            while (true)
            {
                var xValue = _value.x;
                var yValue = _value.y;
                var zValue = _value.z;
                var wValue = _value.w;
                var newValue = _value;
                if (_xAdjustValue != 0f)
                {
                    xChange += CalcChange(_xAdjustValue);
                    newValue.x += xChange;
                }
                if (_yAdjustValue != 0f)
                {
                    yChange += CalcChange(_yAdjustValue);
                    newValue.y += yChange;
                }
                if (_zAdjustValue != 0f)
                {
                    zChange += CalcChange(_zAdjustValue);
                    newValue.z += zChange;
                }
                if (_wAdjustValue != 0f)
                {
                    wChange += CalcChange(_wAdjustValue);
                    newValue.w += wChange;
                }
                InternalSetValue(newValue, undoOption: UndoOption.Skip, interactive: true);
                // Comparing with the values saved before the set tells whether rounding let the
                // component move; only then is its accumulator cleared.
                if (_value.x != xValue)
                    xChange = 0;
                if (_value.y != yValue)
                    yChange = 0;
                if (_value.z != zValue)
                    zChange = 0;
                if (_value.w != wValue)
                    wChange = 0;
                yield return null;
            }
        }

        /// <summary>
        /// Sliders whose pointer is currently held, across all four components; the first one added
        /// opens the interactive edit and the last one removed closes it.
        /// </summary>
        protected HashSet<Slider> _draggingSliders = new HashSet<Slider>();

        protected virtual void OnBeginValueAdjustSliderDrag(Slider slider)
        {
            // If a value change arrived while no slider was held, that handler already opened the
            // edit and captured the undo start, so here the flag is only cleared to avoid a second
            // begin event and a replaced state change.
            if (_draggingSliders.Count == 0)
            {
                if (_sliderClickValueChange)
                    _sliderClickValueChange = false;
                else
                {
                    if (undoEnabled && !useCustomInteractiveUndo)
                    {
                        _stateChange = new ParamVector4StateChange(this);
                        _stateChange.CaptureBeginState();
                    }
                    _onBeginInteractiveValueChange.Invoke(this);
                }
            }
            _draggingSliders.Add(slider);
        }
        protected virtual void OnEndValueAdjustSliderDrag(Slider slider)
        {
            // The coroutine is stopped and the edit closed only when no slider of any component is
            // still held.
            _draggingSliders.Remove(slider);
            if (_draggingSliders.Count == 0)
            {
                if (_adjustValueCoroutine != null)
                {
                    Set.StopCoroutine(_adjustValueCoroutine);
                    _adjustValueCoroutine = null;
                }
                // Relies on _stateChange having been created by one of the begin paths under the
                // same undoEnabled and custom-undo conditions; a drag that ends where it started
                // records nothing.
                if (undoEnabled && !useCustomInteractiveUndo && _stateChange.beginValue != _value)
                {
                    _stateChange.CaptureEndState();
                    UndoManager.RegisterStateChange(_stateChange);
                }
                _onEndInteractiveValueChange.Invoke(this);
            }
        }

        /// <summary>
        /// Set by a value-change handler that opened the edit while no slider was held, and
        /// consumed by the next pointer-down.
        /// </summary>
        protected bool _sliderClickValueChange = false;
        protected ParamVector4StateChange _stateChange;
        /// <summary>
        /// Stores the x deflection and starts the shared coroutine only if none is running and the
        /// owning Set is active, since a coroutine needs an active host; with an inactive Set the
        /// deflection is stored but the value does not move.
        /// </summary>
        protected virtual void OnValueXAdjustSliderValueChanged(float value)
        {
            if (_draggingSliders.Count == 0)
            {
                _sliderClickValueChange = true;
                if (undoEnabled && !useCustomInteractiveUndo)
                {
                    _stateChange = new ParamVector4StateChange(this);
                    _stateChange.CaptureBeginState();
                }
                _onBeginInteractiveValueChange.Invoke(this);
            }
            _xAdjustValue = value;
            if (_adjustValueCoroutine == null && Set != null && Set.isActiveAndEnabled)
                _adjustValueCoroutine = Set.StartCoroutine(AdjustValue());
        }

        protected HashSet<Slider> _valueXAdjustSnapbackSliders;
        public virtual void RegisterValueXAdjustSlider(SnapbackSlider slider)
        {
            // Slider starts at 0 with range -1 to 1; the pointer handlers are shared by all four
            // components so the dragging set spans every adjust slider of this param.
            UIUtils.RegisterSlider(ref _valueXAdjustSnapbackSliders, slider, 0f, -1f, 1f, _interactable, OnValueXAdjustSliderValueChanged);
            slider.onPointerDown.AddListener(OnBeginValueAdjustSliderDrag);
            slider.onPointerUp.AddListener(OnEndValueAdjustSliderDrag);
        }
        public virtual void DeregisterValueXAdjustSlider(SnapbackSlider slider)
        {
            // Removes the same value handler and pointer listeners that registration added.
            UIUtils.DeregisterSlider(_valueXAdjustSnapbackSliders, slider, OnValueXAdjustSliderValueChanged);
            slider.onPointerDown.RemoveListener(OnBeginValueAdjustSliderDrag);
            slider.onPointerUp.RemoveListener(OnEndValueAdjustSliderDrag);
        }

        /// <summary>
        /// Same as the x handler, feeding the y deflection.
        /// </summary>
        protected virtual void OnValueYAdjustSliderValueChanged(float value)
        {
            if (_draggingSliders.Count == 0)
            {
                _sliderClickValueChange = true;
                if (undoEnabled && !useCustomInteractiveUndo)
                {
                    _stateChange = new ParamVector4StateChange(this);
                    _stateChange.CaptureBeginState();
                }
                _onBeginInteractiveValueChange.Invoke(this);
            }
            _yAdjustValue = value;
            if (_adjustValueCoroutine == null && Set != null && Set.isActiveAndEnabled)
                _adjustValueCoroutine = Set.StartCoroutine(AdjustValue());
        }

        protected HashSet<Slider> _valueYAdjustSnapbackSliders;
        public virtual void RegisterValueYAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.RegisterSlider(ref _valueYAdjustSnapbackSliders, slider, 0f, -1f, 1f, _interactable, OnValueYAdjustSliderValueChanged);
            slider.onPointerDown.AddListener(OnBeginValueAdjustSliderDrag);
            slider.onPointerUp.AddListener(OnEndValueAdjustSliderDrag);
        }
        public virtual void DeregisterValueYAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.DeregisterSlider(_valueYAdjustSnapbackSliders, slider, OnValueYAdjustSliderValueChanged);
            slider.onPointerDown.RemoveListener(OnBeginValueAdjustSliderDrag);
            slider.onPointerUp.RemoveListener(OnEndValueAdjustSliderDrag);
        }

        /// <summary>
        /// Same as the x handler, feeding the z deflection.
        /// </summary>
        protected virtual void OnValueZAdjustSliderValueChanged(float value)
        {
            if (_draggingSliders.Count == 0)
            {
                _sliderClickValueChange = true;
                if (undoEnabled && !useCustomInteractiveUndo)
                {
                    _stateChange = new ParamVector4StateChange(this);
                    _stateChange.CaptureBeginState();
                }
                _onBeginInteractiveValueChange.Invoke(this);
            }
            _zAdjustValue = value;
            if (_adjustValueCoroutine == null && Set != null && Set.isActiveAndEnabled)
                _adjustValueCoroutine = Set.StartCoroutine(AdjustValue());
        }

        protected HashSet<Slider> _valueZAdjustSnapbackSliders;
        public virtual void RegisterValueZAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.RegisterSlider(ref _valueZAdjustSnapbackSliders, slider, 0f, -1f, 1f, _interactable, OnValueZAdjustSliderValueChanged);
            slider.onPointerDown.AddListener(OnBeginValueAdjustSliderDrag);
            slider.onPointerUp.AddListener(OnEndValueAdjustSliderDrag);
        }
        public virtual void DeregisterValueZAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.DeregisterSlider(_valueZAdjustSnapbackSliders, slider, OnValueZAdjustSliderValueChanged);
            slider.onPointerDown.RemoveListener(OnBeginValueAdjustSliderDrag);
            slider.onPointerUp.RemoveListener(OnEndValueAdjustSliderDrag);
        }

        /// <summary>
        /// Same as the x handler, feeding the w deflection.
        /// </summary>
        protected virtual void OnValueWAdjustSliderValueChanged(float value)
        {
            if (_draggingSliders.Count == 0)
            {
                _sliderClickValueChange = true;
                if (undoEnabled && !useCustomInteractiveUndo)
                {
                    _stateChange = new ParamVector4StateChange(this);
                    _stateChange.CaptureBeginState();
                }
                _onBeginInteractiveValueChange.Invoke(this);
            }
            _wAdjustValue = value;
            if (_adjustValueCoroutine == null && Set != null && Set.isActiveAndEnabled)
                _adjustValueCoroutine = Set.StartCoroutine(AdjustValue());
        }

        protected HashSet<Slider> _valueWAdjustSnapbackSliders;
        public virtual void RegisterValueWAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.RegisterSlider(ref _valueWAdjustSnapbackSliders, slider, 0f, -1f, 1f, _interactable, OnValueWAdjustSliderValueChanged);
            slider.onPointerDown.AddListener(OnBeginValueAdjustSliderDrag);
            slider.onPointerUp.AddListener(OnEndValueAdjustSliderDrag);
        }
        public virtual void DeregisterValueWAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.DeregisterSlider(_valueWAdjustSnapbackSliders, slider, OnValueWAdjustSliderValueChanged);
            slider.onPointerDown.RemoveListener(OnBeginValueAdjustSliderDrag);
            slider.onPointerUp.RemoveListener(OnEndValueAdjustSliderDrag);
        }

        /// <summary>
        /// Pushes the interactable state to all input fields and adjust sliders after the base
        /// handling; text labels are not interactive and are left alone.
        /// </summary>
        protected override void SyncInteractable()
        {
            base.SyncInteractable();
            UIUtils.SetInputFieldsInteractable(_valueXInputFields, _interactable);
            UIUtils.SetInputFieldsInteractable(_valueYInputFields, _interactable);
            UIUtils.SetInputFieldsInteractable(_valueZInputFields, _interactable);
            UIUtils.SetInputFieldsInteractable(_valueWInputFields, _interactable);
            UIUtils.SetSlidersInteractable(_valueXAdjustSnapbackSliders, _interactable);
            UIUtils.SetSlidersInteractable(_valueYAdjustSnapbackSliders, _interactable);
            UIUtils.SetSlidersInteractable(_valueZAdjustSnapbackSliders, _interactable);
            UIUtils.SetSlidersInteractable(_valueWAdjustSnapbackSliders, _interactable);
        }

        #endregion

        #region Constructors

        protected override void Init()
        {
            base.Init();
            // Tags the param with its type name in addition to what the base Init sets up.
            AddTag("ParamVector4");
        }

        /// <summary>
        /// Sets fields directly instead of through InternalSetValue, so construction records no
        /// undo, fires no events and touches no UI; value and default start identical, for example
        /// (0.125, 0, 0, 0) at precision 2 becomes (0.13, 0, 0, 0) for both.
        /// </summary>
        protected void Init(Vector4 value, int precision)
        {
            _precision = precision;
            _precisionString = "F" + _precision;
            var v = Round(value, _precision);
            _value = v;
            _defaultValue = v;
        }

        /// <summary>
        /// Creates a ParamVector4 and registers it in a ControllablesSet.
        /// </summary>
        /// <param name="set">ControllablesSet to register the parameter in.</param>
        /// <param name="id">Identifier that represents this Control.</param>
        /// <param name="type">Specifies the type of param.</param>
        /// <param name="displayName">Display name.</param>
        /// <param name="groupName">Name of the group to assign the param to.</param>
        /// <param name="value">Value as a Vector4.</param>
        /// <param name="precision">Precision (digits after the period).</param>
        /// <param name="level">Complexity level of the Control.</param>
        public ParamVector4(ControllablesSet set, string id, string type, string displayName, Vector4 value, int precision = 3, string groupName = "", LevelOption level = LevelOption.Basic)
        : base(set, id, type, displayName, groupName, level)
        {
            // Runs after the base constructor has registered the param, so precision, value and
            // default are set only once the param is in the set.
            Init(value, precision);
        }


        /// <summary>
        /// Creates a ParamVector4 and registers it in a ControllablesSet.
        /// </summary>
        /// <param name="set">ControllablesSet to register the parameter in.</param>
        /// <param name="id">Identifier that represents this Control.</param>
        /// <param name="type">Specifies the type of param.</param>
        /// <param name="displayName">Display name.</param>
        /// <param name="value">Value as a Vector4.</param>
        /// <param name="precision">Precision (digits after the period).</param>
        /// <param name="groupName">Name of the group to assign the param to.</param>
        /// <param name="altGroupNames">Additional groups to assign the param to.</param>
        /// <param name="alsoAddToSet">Also registers the Control to the maint set.</param>
        /// <param name="level">Complexity level of the Control.</param>
        public ParamVector4(ControllablesSet set, string id, string type, string displayName, Vector4 value, int precision, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic)
        : base(set, id, type, displayName, groupName, altGroupNames, alsoAddToSet, level)
        {
            Init(value, precision);
        }

        /// <summary>
        /// Creates a ParamVector4.
        /// </summary>
        /// <param name="id">Identifier that represents this Control.</param>
        /// <param name="type">Specifies the type of param.</param>
        /// <param name="displayName">Display name.</param>
        /// <param name="value">Value as a Vector4.</param>
        /// <param name="precision">Precision (digits after the period).</param>
        /// <param name="level">Complexity level of the Control.</param>
        public ParamVector4(string id, string type, string displayName, Vector4 value, int precision = 3, LevelOption level = LevelOption.Basic)
        : base(id, type, displayName, level)
        {
            Init(value, precision);
        }
        
        /// <summary>
        /// Container-based constructor visible only inside this assembly; it applies the same Init
        /// as the public ones.
        /// </summary>
        internal ParamVector4(ControllablesSetContainer container, string id, string type, string displayName, Vector4 value, int precision = 3, LevelOption level = LevelOption.Basic)
        : base(container, id, type, displayName, level)
        {
            Init(value, precision);
        }

        #endregion
    }
}
