/*
 * Holds a three-component float parameter, rounded to a set number of decimals, and keeps it in
 * step with undo, storage and on-screen widgets. Every write goes through InternalSetValue, which
 * rounds, may record an undo state change, stores the value, refreshes registered texts and input
 * fields, and fires change events. JSON and BSON store the vector as an x/y/z object or a
 * three-element array, and restore it through Value, falling back to the default on request.
 * Per-axis input fields feed parsed text into ValueInteractive. Per-axis snapback sliders set
 * adjust rates that a coroutine on Set turns into continuous change until the last slider is
 * released.
 */
using LiteDB;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UltimateUtilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CalvoMex
{
    /// <summary>
    /// Each serialization override calls the base first and then adds or reads only the "value"
    /// entry.
    /// </summary>
    public class ParamVector3 : Param
    {
        /// <summary>
        /// _onValueChanged fires on every change made with callbacks enabled. The interactive and
        /// non-interactive events split those same changes by the interactive flag. The base
        /// _onChanged fires before all of them.
        /// </summary>
        protected UnityEvent<ParamVector3> _onValueChanged = new UnityEvent<ParamVector3>();
        protected UnityEvent<ParamVector3> _onValueChangedInteractive = new UnityEvent<ParamVector3>();
        protected UnityEvent<ParamVector3> _onValueChangedNonInteractive = new UnityEvent<ParamVector3>();
        protected UnityEvent<ParamVector3> _onBeginInteractiveValueChange = new UnityEvent<ParamVector3>();
        protected UnityEvent<ParamVector3> _onEndInteractiveValueChange = new UnityEvent<ParamVector3>();

        /// <summary>
        /// Starts true so that the first RecalcValueAsString replaces the placeholder strings
        /// below. It is set again whenever the value or the precision changes.
        /// </summary>
        protected bool _valueAsStringDirty = true;
        protected string _valueXAsString = "0.00";
        protected string _valueYAsString = "0.00";
        protected string _valueZAsString = "0.00";
        /// <summary>
        /// _defaultValue is assigned in Init and is kept rounded to _precision by the DefaultValue
        /// setter.
        /// </summary>
        protected Vector3 _value = Vector3.zero, _defaultValue;
        /// <summary>
        /// Numeric format string kept equal to "F" plus _precision, both in Init and in the
        /// Precision setter.
        /// </summary>
        internal string _precisionString = "F3";
        protected int _precision = 3;
        /// <summary>
        /// When true, interactive changes are not forced into undo and slider gestures capture no
        /// state change, so the caller is responsible for undo.
        /// </summary>
        public bool useCustomInteractiveUndo;

        /// <summary>
        /// Counts the registered texts and input fields. Adjust sliders are not counted.
        /// SyncValueUIElements skips the widget refresh while this is zero.
        /// </summary>
        protected int _valueUIElementsCount;
        /// <summary>
        /// These sets stay null until a Register call passes them by ref to UIUtils.
        /// </summary>
        protected HashSet<TMP_Text> _valueXTexts, _valueYTexts, _valueZTexts;
        protected HashSet<TMP_InputField> _valueXInputFields, _valueYInputFields, _valueZInputFields;
        /// <summary>
        /// Set when a slider value change arrives before any pointer-down. The following
        /// pointer-down then only clears it, so the begin event and state capture are not repeated.
        /// </summary>
        protected bool _sliderClickValueChange;
        /// <summary>
        /// Begin state captured at the start of a slider gesture. It is registered with UndoManager
        /// when the last slider is released, if the value moved.
        /// </summary>
        protected ParamVector3StateChange _stateChange;
        /// <summary>
        /// Invoked after every sync, even when no widgets are registered.
        /// </summary>
        protected UnityEvent<ParamVector3> onSyncValueUI = new UnityEvent<ParamVector3>();
        /// <summary>
        /// Multiplies the per-frame step in CalcChange.
        /// </summary>
        public float adjustRate = 1f;
        /// <summary>
        /// Latest slider positions per axis, within -1..1. Zero leaves that axis unchanged in
        /// AdjustValue.
        /// </summary>
        protected float _xAdjustValue = 0, _yAdjustValue = 0, _zAdjustValue = 0;
        /// <summary>
        /// Handle of the running AdjustValue coroutine, or null. It prevents a second coroutine
        /// from starting.
        /// </summary>
        protected Coroutine _adjustValueCoroutine;
        /// <summary>
        /// _draggingSliders holds the pressed sliders of all three axes, so the begin and end
        /// events fire once per gesture, not once per slider.
        /// </summary>
        protected HashSet<Slider> _valueXAdjustSnapbackSliders, _valueYAdjustSnapbackSliders, _valueZAdjustSnapbackSliders,
            _draggingSliders = new HashSet<Slider>();

        public override int ValueType { get { return ValueTypeVector3; } }

        /// <summary>
        /// Snapshot whose before and after values are both the current value.
        /// </summary>
        public override StateChange GetInstantStateChange()
        {
            return new ParamVector3StateChange(this, _value, _value);
        }

        /// <summary>
        /// Stores the vector under "value" as an object with keys x, y and z. For example, (1, 2,
        /// 3) gives x 1, y 2, z 3.
        /// </summary>
        protected override JSONClass InternalStoreJSON()
        {
            JSONClass baseJC = base.InternalStoreJSON();

            JSONClass jc = new JSONClass();
            jc["x"].AsFloat = _value.x;
            jc["y"].AsFloat = _value.y;
            jc["z"].AsFloat = _value.z;
            baseJC["value"] = jc;

            return baseJC;
        }

        /// <summary>
        /// Array order is x, y, z. InternalRestoreFromBSON accepts only an array of exactly three
        /// items.
        /// </summary>
        protected override BsonDocument InternalStoreBSON()
        {
            BsonDocument baseBD = base.InternalStoreBSON();

            var array = new BsonArray();
            array.Add(_value.x);
            array.Add(_value.y);
            array.Add(_value.z);
            baseBD["value"] = array;

            return baseBD;
        }

        /// <summary>
        /// Restores through Value, so rounding, undo recording and callbacks apply as for any
        /// normal write. A null jc, a missing "value" key or a non-object value falls back to the
        /// default only when setMissingToDefault is true. Otherwise the current value is kept.
        /// </summary>
        protected override void InternalRestoreFromJSON(JSONClass jc, bool setMissingToDefault)
        {
            base.InternalRestoreFromJSON(jc, setMissingToDefault);

            if (jc != null)
            {
                if (jc["value"] != null)
                {
                    JSONClass value = jc["value"].AsObject;
                    if (value != null)
                    {
                        Vector3 calcValue = Vector3.zero;
                        calcValue.x = value["x"].AsFloat;
                        calcValue.y = value["y"].AsFloat;
                        calcValue.z = value["z"].AsFloat;
                        Value = calcValue;
                    }
                    else
                    {
                        if (setMissingToDefault)
                        {
                            Value = _defaultValue;
                        }
                    }
                }
                else
                {
                    if (setMissingToDefault)
                    {
                        Value = _defaultValue;
                    }
                }
            }
            else
            {
                if (setMissingToDefault)
                {
                    Value = _defaultValue;
                }
            }
        }

        /// <summary>
        /// Each double is cast to float and then assigned through Value. An array of any length
        /// other than three is treated the same as a missing entry.
        /// </summary>
        protected override void InternalRestoreFromBSON(BsonDocument bd, bool setMissingToDefault)
        {
            base.InternalRestoreFromBSON(bd, setMissingToDefault);

            if (bd != null && bd.ContainsKey("value"))
            {
                BsonArray value = bd["value"].AsArray;
                if (value != null && value.Count == 3)
                {
                    Vector3 calcValue = Vector3.zero;
                    calcValue.x = (float)value[0].AsDouble;
                    calcValue.y = (float)value[1].AsDouble;
                    calcValue.z = (float)value[2].AsDouble;
                    Value = calcValue;
                }
                else
                {
                    if (setMissingToDefault)
                    {
                        Value = _defaultValue;
                    }
                }
            }
            else
            {
                if (setMissingToDefault)
                {
                    Value = _defaultValue;
                }
            }
        }

        /// <summary>
        /// The DefaultValue setter rounds, but _value is already rounded, so the default becomes
        /// exactly the current value.
        /// </summary>
        public override void SetDefaultFromCurrent()
        {
            DefaultValue = _value;
        }

        /// <summary>
        /// Uses Value, so the reset follows the normal undo rules and fires the non-interactive
        /// callbacks.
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
        /// For override params without custom undo, the value and the override flag are reset
        /// inside one state change, so a single undo restores both. Nothing is recorded when both
        /// are already at their defaults. In every other case only the value is reset, through
        /// ValueInteractive.
        /// </summary>
        public override void SetValueToDefaultInteractive()
        {
            if (_isOverrideType && !useCustomInteractiveUndo)
            {
                if (_value != _defaultValue || _overrideEnabled != _defaultOverrideEnabled)
                {
                    ParamVector3StateChange paramVector3Change = new ParamVector3StateChange(this);
                    paramVector3Change.CaptureBeginState();
                    Value = _defaultValue;
                    OverrideEnabled = _defaultOverrideEnabled;
                    paramVector3Change.CaptureEndState();
                    UndoManager.RegisterStateChange(paramVector3Change);
                }
            }
            else
            {
                ValueInteractive = _defaultValue;
            }
        }

        /// <summary>
        /// The setter rounds to the current precision and refreshes the not-default flag only when
        /// the stored default actually changes. For example, with precision 2, a component of 0.125
        /// becomes 0.13.
        /// </summary>
        public virtual Vector3 DefaultValue
        {
            get { return _defaultValue; }
            set
            {
                Vector3 calcValue = Round(value, _precision);
                if (_defaultValue != calcValue)
                {
                    _defaultValue = calcValue;
                    SetNotDefaultValue(_value != _defaultValue);
                }
            }
        }

        public UnityEvent<ParamVector3> OnValueChanged { get { return _onValueChanged; } }
        public UnityEvent<ParamVector3> OnValueChangedInteractive { get { return _onValueChangedInteractive; } }
        public UnityEvent<ParamVector3> OnValueChangedNonInteractive { get { return _onValueChangedNonInteractive; } }
        public UnityEvent<ParamVector3> OnBeginInteractiveValueChange { get { return _onBeginInteractiveValueChange; } }
        public UnityEvent<ParamVector3> OnEndInteractiveValueChange { get { return _onEndInteractiveValueChange; } }

        /// <summary>
        /// Rounds each component as a double, with midpoints away from zero. For example, precision
        /// 1 maps (1.25, -1.25, 0) to (1.3, -1.3, 0). Math.Round throws if precision is outside
        /// 0..15.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3 Round(Vector3 value, int precision)
        {
            Vector3 result = default;
            result.x = (float)Math.Round(value.x, precision, MidpointRounding.AwayFromZero);
            result.y = (float)Math.Round(value.y, precision, MidpointRounding.AwayFromZero);
            result.z = (float)Math.Round(value.z, precision, MidpointRounding.AwayFromZero);
            return result;
        }

        /// <summary>
        /// The undo record is made before _value changes, because the state change needs the old
        /// value. UndoOption.Normal records only while UndoManager is recording, or capturing this
        /// param. Force always records. Skip matches no case and records nothing. The UI is synced
        /// before the callbacks run, so listeners see the widgets already updated.
        /// </summary>
        protected virtual void InternalSetValue(Vector3 value, bool doCallback = true, UndoOption undoOption = UndoOption.Normal, bool interactive = false)
        {
            var calcValue = Round(value, _precision);
            if (_value != calcValue)
            {
                if (!Locked)
                {
                    if (undoEnabled)
                    {
                        switch (undoOption)
                        {
                            case UndoOption.Normal:
                                if (UndoManager.IsRecording || (UndoManager.IsCapturing && UndoManager.IsCapturingParam(this)))
                                {
                                    UndoManager.RegisterStateChange(new ParamVector3StateChange(this, _value, calcValue));
                                }
                                break;
                            case UndoOption.Force:
                                UndoManager.RegisterStateChange(new ParamVector3StateChange(this, _value, calcValue));
                                break;
                        }
                    }

                    _value = calcValue;
                    _valueAsStringDirty = true;
                    SetNotDefaultValue(_value != _defaultValue);
                    SyncValueUIElements();

                    if (doCallback)
                    {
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
                    // When locked, the value stays the same but the widgets are resynced, so edits
                    // made in them are reverted.
                    SyncValueUIElements();
                }
            }
            else
            {
                // The rounded value equals the current one, but the raw input differed from it.
                // For example, typing 1.2349 at precision 3 when the value is 1.235: the field is
                // rewritten to "1.235".
                if (interactive && value != calcValue)
                {
                    SyncValueUIElements();
                }
            }
        }

        public virtual Vector3 Value
        {
            get { return _value; }
            set
            {
                InternalSetValue(value);
            }
        }

        /// <summary>
        /// Skips undo recording but still fires every callback.
        /// </summary>
        public virtual Vector3 ValueNoUndo
        {
            get { return _value; }
            set
            {
                InternalSetValue(value, undoOption: UndoOption.Skip);
            }
        }

        /// <summary>
        /// Records undo normally and syncs the UI, but fires no events.
        /// </summary>
        public virtual Vector3 ValueNoCallback
        {
            get { return _value; }
            set
            {
                InternalSetValue(value, false);
            }
        }

        /// <summary>
        /// The check compares the unrounded input. An input that rounds to the current value still
        /// fires the begin and end events, while InternalSetValue only resyncs the widgets.
        /// </summary>
        public virtual Vector3 ValueInteractive
        {
            get { return _value; }
            set
            {
                if (_value != value)
                {
                    _onBeginInteractiveValueChange.Invoke(this);
                    if (useCustomInteractiveUndo)
                    {
                        InternalSetValue(value, interactive: true);
                    }
                    else
                    {
                        InternalSetValue(value, undoOption: UndoOption.Force, interactive: true);
                    }
                    _onEndInteractiveValueChange.Invoke(this);
                }
            }
        }

        /// <summary>
        /// The format string is rebuilt and marked dirty. The default is re-rounded through its
        /// setter, and the current value is re-applied through InternalSetValue, so it is rounded
        /// to the new precision with normal undo and callbacks.
        /// </summary>
        public virtual int Precision
        {
            get { return _precision; }
            set
            {
                if (_precision != value)
                {
                    _precision = value;
                    _precisionString = "F" + _precision.ToString();
                    _valueAsStringDirty = true;
                    DefaultValue = _defaultValue;
                    InternalSetValue(_value);
                }
            }
        }

        public UnityEvent<ParamVector3> OnSyncValueUI { get { return onSyncValueUI; } }

        /// <summary>
        /// Uses float.ToString with the current culture, matching the float.TryParse calls on
        /// input. For example, "F2" formats 1.5 as "1.50".
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void RecalcValueAsString()
        {
            if (_valueAsStringDirty)
            {
                _valueXAsString = _value.x.ToString(_precisionString);
                _valueYAsString = _value.y.ToString(_precisionString);
                _valueZAsString = _value.z.ToString(_precisionString);
                _valueAsStringDirty = false;
            }
        }

        /// <summary>
        /// The widget refresh runs only while a text or input field is registered. onSyncValueUI
        /// fires either way.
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

                UIUtils.SetInputFieldsValueWithoutNotify(_valueXInputFields, _valueXAsString);
                UIUtils.SetInputFieldsValueWithoutNotify(_valueYInputFields, _valueYAsString);
                UIUtils.SetInputFieldsValueWithoutNotify(_valueZInputFields, _valueZAsString);
            }
            onSyncValueUI.Invoke(this);
        }

        /// <summary>
        /// Recalculates first so that the new text receives the current string. Each Register must
        /// be paired with its Deregister to keep _valueUIElementsCount right.
        /// </summary>
        public virtual void RegisterValueXText(TMP_Text text)
        {
            RecalcValueAsString();

            UIUtils.RegisterText(ref _valueXTexts, text, _valueXAsString);

            ++_valueUIElementsCount;
        }

        /// <summary>
        /// Lowers the count that RegisterValueXText raised.
        /// </summary>
        public virtual void DeregisterValueXText(TMP_Text text)
        {
            UIUtils.DeregisterText(_valueXTexts, text);

            --_valueUIElementsCount;
        }

        /// <summary>
        /// Same as RegisterValueXText, for the y component.
        /// </summary>
        public virtual void RegisterValueYText(TMP_Text text)
        {
            RecalcValueAsString();

            UIUtils.RegisterText(ref _valueYTexts, text, _valueYAsString);

            ++_valueUIElementsCount;
        }

        public virtual void DeregisterValueYText(TMP_Text text)
        {
            UIUtils.DeregisterText(_valueYTexts, text);

            --_valueUIElementsCount;
        }

        /// <summary>
        /// Same as RegisterValueXText, for the z component.
        /// </summary>
        public virtual void RegisterValueZText(TMP_Text text)
        {
            RecalcValueAsString();

            UIUtils.RegisterText(ref _valueZTexts, text, _valueZAsString);

            ++_valueUIElementsCount;
        }

        public virtual void DeregisterValueZText(TMP_Text text)
        {
            UIUtils.DeregisterText(_valueZTexts, text);

            --_valueUIElementsCount;
        }

        /// <summary>
        /// End-edit handler. It replaces only x and applies the result as an interactive change.
        /// Unparsable text, such as "abc", makes the field resync and show the stored value again.
        /// </summary>
        protected virtual void OnValueXInputFieldValueChanged(string value)
        {
            if (float.TryParse(value, out float newValue))
            {
                Vector3 temp = _value;
                temp.x = newValue;
                ValueInteractive = temp;
            }
            else
            {
                SyncValueUIElements();
            }
        }

        /// <summary>
        /// Recalculates first so that the field starts with the current string, and hooks
        /// OnValueXInputFieldValueChanged as its end-edit callback.
        /// </summary>
        public virtual void RegisterValueXInputField(TMP_InputField inputField)
        {
            RecalcValueAsString();

            UIUtils.RegisterInputField(ref _valueXInputFields, inputField, _valueXAsString,
                _interactable, 20, onEndEditCallback: OnValueXInputFieldValueChanged);

            ++_valueUIElementsCount;
        }

        /// <summary>
        /// Unhooks the same end-edit callback that RegisterValueXInputField added.
        /// </summary>
        public virtual void DeregisterValueXInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(_valueXInputFields, inputField, onEndEditCallback: OnValueXInputFieldValueChanged);

            --_valueUIElementsCount;
        }

        /// <summary>
        /// Same as the x handler, replacing only y.
        /// </summary>
        protected virtual void OnValueYInputFieldValueChanged(string value)
        {
            if (float.TryParse(value, out float newValue))
            {
                Vector3 temp = _value;
                temp.y = newValue;
                ValueInteractive = temp;
            }
            else
            {
                SyncValueUIElements();
            }
        }

        public virtual void RegisterValueYInputField(TMP_InputField inputField)
        {
            RecalcValueAsString();

            UIUtils.RegisterInputField(ref _valueYInputFields, inputField, _valueYAsString,
                _interactable, 20, onEndEditCallback: OnValueYInputFieldValueChanged);

            ++_valueUIElementsCount;
        }

        public virtual void DeregisterValueYInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(_valueYInputFields, inputField, onEndEditCallback: OnValueYInputFieldValueChanged);

            --_valueUIElementsCount;
        }

        /// <summary>
        /// Same as the x handler, replacing only z.
        /// </summary>
        protected virtual void OnValueZInputFieldValueChanged(string value)
        {
            if (float.TryParse(value, out float newValue))
            {
                Vector3 temp = _value;
                temp.z = newValue;
                ValueInteractive = temp;
            }
            else
            {
                SyncValueUIElements();
            }
        }

        public virtual void RegisterValueZInputField(TMP_InputField inputField)
        {
            RecalcValueAsString();

            UIUtils.RegisterInputField(ref _valueZInputFields, inputField, _valueZAsString,
                _interactable, 20, onEndEditCallback: OnValueZInputFieldValueChanged);

            ++_valueUIElementsCount;
        }

        public virtual void DeregisterValueZInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(_valueZInputFields, inputField, onEndEditCallback: OnValueZInputFieldValueChanged);

            --_valueUIElementsCount;
        }

        /// <summary>
        /// The square keeps the sign but makes small deflections slow. Unscaled time ignores
        /// timescale. For example, deflection 0.5, dt 0.016, rate 1 and precision 3 give 0.25 ×
        /// 0.016 × 2000 / 1000 = 0.008 per frame, about 0.5 per second. Full deflection gives about
        /// 2 per second. At precision 0 there is no division.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected float CalcChange(float value)
        {
            float change = Mathf.Sign(value) * Mathf.Pow(value, 2) * Time.unscaledDeltaTime * 2000f * adjustRate;
            if (_precision > 0) change /= Mathf.Pow(10, _precision);
            return change;
        }

        /// <summary>
        /// newValue is read once and then keeps accumulating unrounded. Per-frame steps smaller
        /// than the rounding unit still add up and change the stored value every few frames. Each
        /// frame writes with normal undo and non-interactive callbacks. The loop ends only when
        /// OnEndValueAdjustSliderDrag stops the coroutine.
        /// </summary>
        protected IEnumerator AdjustValue()
        {
            Vector3 newValue = _value;
            
            while (true)
            {
                if (_xAdjustValue != 0)
                {
                    newValue.x += CalcChange(_xAdjustValue);
                }

                if (_yAdjustValue != 0)
                {
                    newValue.y += CalcChange(_yAdjustValue);
                }

                if (_zAdjustValue != 0)
                {
                    newValue.z += CalcChange(_zAdjustValue);
                }

                InternalSetValue(newValue);
                
                yield return null;
            }
        }

        /// <summary>
        /// The first pressed slider starts the gesture. If a value change already started it, only
        /// the click flag is cleared.
        /// </summary>
        protected virtual void OnBeginValueAdjustSliderDrag(Slider slider)
        {
            if (_draggingSliders.Count == 0)
            {
                if (_sliderClickValueChange)
                {
                    _sliderClickValueChange = false;
                }
                else
                {
                    if (undoEnabled && !useCustomInteractiveUndo)
                    {
                        _stateChange = new ParamVector3StateChange(this);
                        _stateChange.CaptureBeginState();
                    }
                    _onBeginInteractiveValueChange.Invoke(this);
                }
            }
            _draggingSliders.Add(slider);
        }

        /// <summary>
        /// Releasing the last pressed slider stops the coroutine, registers the captured state
        /// change if the value moved, and fires the end event.
        /// </summary>
        protected virtual void OnEndValueAdjustSliderDrag(Slider slider)
        {
            _draggingSliders.Remove(slider);
            if (_draggingSliders.Count == 0)
            {
                if (_adjustValueCoroutine != null)
                {
                    Set.StopCoroutine(_adjustValueCoroutine);
                    _adjustValueCoroutine = null;
                }
                if (undoEnabled && !useCustomInteractiveUndo && _stateChange.beginValue != _value)
                {
                    _stateChange.CaptureEndState();
                    UndoManager.RegisterStateChange(_stateChange);
                }
                _onEndInteractiveValueChange.Invoke(this);
            }
        }

        /// <summary>
        /// Receives the x slider position in -1..1. With no slider pressed, this change starts the
        /// gesture itself. The coroutine starts only if Set exists and is active and enabled.
        /// Otherwise the rate is stored but nothing moves. A rate of zero stops x, but the
        /// coroutine keeps running.
        /// </summary>
        protected virtual void OnValueXAdjustSliderValueChanged(float value)
        {
            if (_draggingSliders.Count == 0)
            {
                _sliderClickValueChange = true;
                if (undoEnabled && !useCustomInteractiveUndo)
                {
                    _stateChange = new ParamVector3StateChange(this);
                    _stateChange.CaptureBeginState();
                }
                _onBeginInteractiveValueChange.Invoke(this);
            }
            _xAdjustValue = value;
            if (_adjustValueCoroutine == null && Set != null && Set.isActiveAndEnabled)
            {
                _adjustValueCoroutine = Set.StartCoroutine(AdjustValue());
            }
        }

        /// <summary>
        /// Registers the slider with range -1..1 and start value 0. Pointer-down and pointer-up
        /// drive the gesture begin and end. The slider does not change _valueUIElementsCount.
        /// </summary>
        public virtual void RegisterValueXAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.RegisterSlider(ref _valueXAdjustSnapbackSliders, slider, 0, -1, 1, _interactable, callback: OnValueXAdjustSliderValueChanged);

            slider.onPointerDown.AddListener(OnBeginValueAdjustSliderDrag);
            slider.onPointerUp.AddListener(OnEndValueAdjustSliderDrag);
        }

        /// <summary>
        /// Removes the value callback and both pointer listeners that RegisterValueXAdjustSlider
        /// added.
        /// </summary>
        public virtual void DeregisterValueXAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.DeregisterSlider(_valueXAdjustSnapbackSliders, slider, callback: OnValueXAdjustSliderValueChanged);

            slider.onPointerDown.RemoveListener(OnBeginValueAdjustSliderDrag);
            slider.onPointerUp.RemoveListener(OnEndValueAdjustSliderDrag);
        }

        /// <summary>
        /// Same as the x handler, for the y rate.
        /// </summary>
        protected virtual void OnValueYAdjustSliderValueChanged(float value)
        {
            if (_draggingSliders.Count == 0)
            {
                _sliderClickValueChange = true;
                if (undoEnabled && !useCustomInteractiveUndo)
                {
                    _stateChange = new ParamVector3StateChange(this);
                    _stateChange.CaptureBeginState();
                }
                _onBeginInteractiveValueChange.Invoke(this);
            }
            _yAdjustValue = value;
            if (_adjustValueCoroutine == null && Set != null && Set.isActiveAndEnabled)
            {
                _adjustValueCoroutine = Set.StartCoroutine(AdjustValue());
            }
        }

        /// <summary>
        /// Same as RegisterValueXAdjustSlider, for the y component.
        /// </summary>
        public virtual void RegisterValueYAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.RegisterSlider(ref _valueYAdjustSnapbackSliders, slider, 0, -1, 1, _interactable, callback: OnValueYAdjustSliderValueChanged);

            slider.onPointerDown.AddListener(OnBeginValueAdjustSliderDrag);
            slider.onPointerUp.AddListener(OnEndValueAdjustSliderDrag);
        }

        public virtual void DeregisterValueYAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.DeregisterSlider(_valueYAdjustSnapbackSliders, slider, callback: OnValueYAdjustSliderValueChanged);

            slider.onPointerDown.RemoveListener(OnBeginValueAdjustSliderDrag);
            slider.onPointerUp.RemoveListener(OnEndValueAdjustSliderDrag);
        }

        /// <summary>
        /// Same as the x handler, for the z rate.
        /// </summary>
        protected virtual void OnValueZAdjustSliderValueChanged(float value)
        {
            if (_draggingSliders.Count == 0)
            {
                _sliderClickValueChange = true;
                if (undoEnabled && !useCustomInteractiveUndo)
                {
                    _stateChange = new ParamVector3StateChange(this);
                    _stateChange.CaptureBeginState();
                }
                _onBeginInteractiveValueChange.Invoke(this);
            }
            _zAdjustValue = value;
            if (_adjustValueCoroutine == null && Set != null && Set.isActiveAndEnabled)
            {
                _adjustValueCoroutine = Set.StartCoroutine(AdjustValue());
            }
        }

        /// <summary>
        /// Same as RegisterValueXAdjustSlider, for the z component.
        /// </summary>
        public virtual void RegisterValueZAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.RegisterSlider(ref _valueZAdjustSnapbackSliders, slider, 0, -1, 1, _interactable, callback: OnValueZAdjustSliderValueChanged);

            slider.onPointerDown.AddListener(OnBeginValueAdjustSliderDrag);
            slider.onPointerUp.AddListener(OnEndValueAdjustSliderDrag);
        }

        public virtual void DeregisterValueZAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.DeregisterSlider(_valueZAdjustSnapbackSliders, slider, callback: OnValueZAdjustSliderValueChanged);

            slider.onPointerDown.RemoveListener(OnBeginValueAdjustSliderDrag);
            slider.onPointerUp.RemoveListener(OnEndValueAdjustSliderDrag);
        }

        /// <summary>
        /// Applies _interactable to the input fields and adjust sliders of all three axes. Texts
        /// are not touched.
        /// </summary>
        protected override void SyncInteractable()
        {
            base.SyncInteractable();

            UIUtils.SetInputFieldsInteractable(_valueXInputFields, _interactable);
            UIUtils.SetInputFieldsInteractable(_valueYInputFields, _interactable);
            UIUtils.SetInputFieldsInteractable(_valueZInputFields, _interactable);

            UIUtils.SetSlidersInteractable(_valueXAdjustSnapbackSliders, _interactable);
            UIUtils.SetSlidersInteractable(_valueYAdjustSnapbackSliders, _interactable);
            UIUtils.SetSlidersInteractable(_valueZAdjustSnapbackSliders, _interactable);
        }

        protected override void Init()
        {
            base.Init();

            AddTag("ParamVector3");
        }

        /// <summary>
        /// Assigns the fields directly, bypassing InternalSetValue, so there is no undo, no
        /// callback and no UI sync. The parameter starts equal to its default.
        /// </summary>
        protected void Init(Vector3 value, int precision)
        {
            _precision = precision;
            _precisionString = "F" + _precision.ToString();
            Vector3 calcValue = Round(value, _precision);
            _value = calcValue;
            _defaultValue = calcValue;
        }

        /// <summary>
        /// Every constructor runs its base constructor and then Init, which rounds the initial
        /// value to the given precision.
        /// </summary>
        public ParamVector3(ControllablesSet set, string id, string type, string displayName, Vector3 value,
            int precision = 3, string groupName = "", LevelOption level = LevelOption.Basic) :
            base(set, id, type, displayName, groupName, level)
        {
            Init(value, precision);
        }

        /// <summary>
        /// Passes the alternate group names and alsoAddToSet on to the base.
        /// </summary>
        public ParamVector3(ControllablesSet set, string id, string type, string displayName, Vector3 value,
            int precision, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic) :
            base(set, id, type, displayName, groupName, altGroupNames, alsoAddToSet, level)
        {
            Init(value, precision);
        }

        public ParamVector3(string id, string type, string displayName, Vector3 value,
            int precision = 3, LevelOption level = LevelOption.Basic) :
            base(id, type, displayName, level)
        {
            Init(value, precision);
        }

        /// <summary>
        /// Uses the same base constructor as the set-less public constructor.
        /// </summary>
        internal ParamVector3(ControllablesSetContainer container, string id, string type, string displayName, Vector3 value,
            int precision = 3, LevelOption level = LevelOption.Basic) :
            base(id, type, displayName, level)
        {
            Init(value, precision);
        }
    }
}
