/*
 * Holds a four-component float parameter whose value is rounded to a configurable number of
 * decimals before it is stored, compared or used as a default. Every write goes through
 * InternalSetValue, which may record an undo step, refreshes registered labels and input fields
 * from cached formatted strings, and raises the general change event plus the interactive or
 * non-interactive one. Input fields parse a single component and commit it through
 * ValueInteractive. Snapback sliders instead store per-axis deflections that a coroutine on the
 * owning set turns into per-frame nudges. Their pointer-down and pointer-up handlers bracket the
 * whole gesture with one undo record and one pair of begin/end events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UltimateUtilities;

namespace CalvoMex
{
    public class ParamVector4 : Param
    {
        /// <summary>
        /// Kept rounded to the current precision whenever it is set; SetNotDefaultValue compares
        /// _value against it after each change.
        /// </summary>
        protected Vector4 _defaultValue;
        /// <summary>
        /// When true, interactive edits record undo only through the Normal path, while the undo
        /// manager is recording or capturing this param. Slider gestures and interactive resets
        /// then build no state change of their own.
        /// </summary>
        public bool useCustomInteractiveUndo;

        protected UnityEvent<ParamVector4> _onValueChanged = new UnityEvent<ParamVector4>();
        protected UnityEvent<ParamVector4> _onValueChangedInteractive = new UnityEvent<ParamVector4>();
        protected UnityEvent<ParamVector4> _onValueChangedNonInteractive = new UnityEvent<ParamVector4>();
        protected UnityEvent<ParamVector4> _onBeginInteractiveValueChange = new UnityEvent<ParamVector4>();
        protected UnityEvent<ParamVector4> _onEndInteractiveValueChange = new UnityEvent<ParamVector4>();
        /// <summary>
        /// Incremented by each Register call for a text or input field and decremented by the
        /// matching Deregister; adjust sliders are not counted. While it is zero,
        /// SyncValueUIElements skips formatting and only raises onSyncValueUI.
        /// </summary>
        protected int _valueUIElementsCount;
        /// <summary>
        /// These sets start null, and only the Register calls that take them by ref assign them.
        /// </summary>
        protected HashSet<TMP_Text> _valueXTexts;
        protected HashSet<TMP_Text> _valueYTexts;
        protected HashSet<TMP_Text> _valueZTexts;
        protected HashSet<TMP_Text> _valueWTexts;
        protected HashSet<TMP_InputField> _valueXInputFields;
        protected HashSet<TMP_InputField> _valueYInputFields;
        protected HashSet<TMP_InputField> _valueZInputFields;
        protected HashSet<TMP_InputField> _valueWInputFields;
        /// <summary>
        /// Set when a slider value change arrives while no slider is pressed, so the next
        /// OnBeginValueAdjustSliderDrag knows the undo record and begin event already exist and
        /// does not repeat them.
        /// </summary>
        protected bool _sliderClickValueChange;
        /// <summary>
        /// Undo record opened when an adjust gesture starts and registered when the last pressed
        /// slider is released, provided the value moved.
        /// </summary>
        protected ParamVector4StateChange _stateChange;
        /// <summary>
        /// Latest deflection reported by each axis's adjust slider; zero means that axis is not
        /// moving in AdjustValue.
        /// </summary>
        protected float _xAdjustValue;
        protected float _yAdjustValue;
        protected float _zAdjustValue;
        protected float _wAdjustValue;
        /// <summary>
        /// Running AdjustValue loop, started on the owning set by the first slider change and
        /// stopped when the last pressed slider is released.
        /// </summary>
        protected Coroutine _adjustValueCoroutine;
        protected HashSet<Slider> _valueXAdjustSnapbackSliders;
        protected HashSet<Slider> _valueYAdjustSnapbackSliders;
        protected HashSet<Slider> _valueZAdjustSnapbackSliders;
        protected HashSet<Slider> _valueWAdjustSnapbackSliders;
        /// <summary>
        /// Marks the four cached strings below as stale; set on value or precision change and
        /// cleared by RecalcValueAsString.
        /// </summary>
        protected bool _valueAsStringDirty = true;
        protected string _valueXAsString = "0.00";
        protected string _valueYAsString = "0.00";
        protected string _valueZAsString = "0.00";
        protected string _valueWAsString = "0.00";
        protected Vector4 _value = Vector4.zero;
        /// <summary>
        /// Format string built as "F" plus the precision, so precision 2 gives F2 and 1.5 is shown
        /// as 1.50.
        /// </summary>
        internal string _precisionString = "F3";
        protected int _precision = 3;
        /// <summary>
        /// Raised at the end of every SyncValueUIElements, even when no elements are registered.
        /// </summary>
        protected UnityEvent<ParamVector4> onSyncValueUI = new UnityEvent<ParamVector4>();

        public override int ValueType => 70;

        public float adjustRate = 1f;

        /// <summary>
        /// Sliders currently under a pointer. A gesture begins when this set goes from empty to one
        /// entry and ends when it is empty again, so several sliders pressed together share one
        /// undo record.
        /// </summary>
        protected HashSet<Slider> _draggingSliders = new HashSet<Slider>();

        /// <summary>
        /// Each constructor defers to a base overload and then calls Init(value, precision), which
        /// rounds the starting value and uses it as both the current value and the default.
        /// </summary>
        public ParamVector4(ControllablesSet set, string id, string type, string displayName, Vector4 value, int precision = 3, string groupName = "", Controllable.LevelOption level = Controllable.LevelOption.Basic) : base(set, id, type, displayName, groupName, level)
        {
            Init(value, precision);
        }

        public ParamVector4(ControllablesSet set, string id, string type, string displayName, Vector4 value, int precision, string groupName, List<string> altGroupNames, bool alsoAddToSet, Controllable.LevelOption level = Controllable.LevelOption.Basic) : base(set, id, type, displayName, groupName, altGroupNames, alsoAddToSet, level)
        {
            Init(value, precision);
        }

        public ParamVector4(string id, string type, string displayName, Vector4 value, int precision = 3, Controllable.LevelOption level = Controllable.LevelOption.Basic) : base(id, type, displayName, level)
        {
            Init(value, precision);
        }

        //===================================== ControllablesSetContainer

        internal ParamVector4(ControllablesSetContainer container, string id, string type, string displayName, Vector4 value, int precision = 3, Controllable.LevelOption level = Controllable.LevelOption.Basic) : base(container, id, type, displayName, level)
        {
            Init(value, precision);
        }

        //===================================== Init

        protected override void Init()
        {
            base.Init();

            AddTag("ParamVector4");
        }

        /// <summary>
        /// Precision is stored before rounding so the default and current value start out equal;
        /// e.g. (0.12345, 1, 2, 3) at precision 3 becomes (0.123, 1, 2, 3) for both. No undo,
        /// events or UI sync happen here.
        /// </summary>
        protected void Init(Vector4 value, int precision)
        {
            _precision = precision;
            _precisionString = "F" + _precision.ToString();

            Vector4 value2 = Round(value, _precision);
            _value = value2;
            _defaultValue = value2;
        }

        //===================================== InstantState

        public override StateChange GetInstantStateChange()
        {
            // Begin and end are both the current value, giving a snapshot of the present state
            // rather than a transition.
            return new ParamVector4StateChange(this, _value, _value);
        }

        //===================================== Store/Restore

        protected override JSONClass InternalStoreJSON()
        {
            // The four components are written as a nested object under "value", next to whatever
            // the base class stores.
            JSONClass jc = base.InternalStoreJSON();

            JSONClass valueJSON = new JSONClass();
            valueJSON["x"].AsFloat = _value.x;
            valueJSON["y"].AsFloat = _value.y;
            valueJSON["z"].AsFloat = _value.z;
            valueJSON["w"].AsFloat = _value.w;
            jc["value"] = valueJSON;

            return jc;
        }

        protected override void InternalRestoreFromJSON(JSONClass jc, bool setMissingToDefault)
        {
            base.InternalRestoreFromJSON(jc, setMissingToDefault);

            // Restoring goes through the Value setter, so the value is rounded, may be recorded
            // for undo and raises change events. A missing or non-object "value" entry falls back
            // to the default only when setMissingToDefault is true; otherwise the current value is
            // kept.
            if (jc != null && jc["value"] != null)
            {
                JSONClass valueJSON = jc["value"].AsObject;
                if (valueJSON != null)
                {
                    Vector4 v = Vector4.zero;
                    v.x = valueJSON["x"].AsFloat;
                    v.y = valueJSON["y"].AsFloat;
                    v.z = valueJSON["z"].AsFloat;
                    v.w = valueJSON["w"].AsFloat;
                    Value = v;
                }
                else if (setMissingToDefault)
                {
                    Value = _defaultValue;
                }
            }
            else if (setMissingToDefault)
            {
                Value = _defaultValue;
            }
        }

        //===================================== DefaultValue

        public virtual Vector4 DefaultValue
        {
            get { return _defaultValue; }
            set
            {
                // The new default is rounded like the value, and only a real change refreshes the
                // not-default flag; e.g. at precision 2, setting 1.004 when the default is 1.00
                // leaves everything as it is.
                Vector4 roundedValue = Round(value, _precision);
                if (_defaultValue != roundedValue)
                {
                    _defaultValue = roundedValue;
                    SetNotDefaultValue(_value != _defaultValue);
                }
            }
        }

        //===================================== Events

        public UnityEvent<ParamVector4> OnValueChanged { get { return _onValueChanged; } }
        public UnityEvent<ParamVector4> OnValueChangedInteractive { get { return _onValueChangedInteractive; } }
        public UnityEvent<ParamVector4> OnValueChangedNonInteractive { get { return _onValueChangedNonInteractive; } }
        public UnityEvent<ParamVector4> OnBeginInteractiveValueChange { get { return _onBeginInteractiveValueChange; } }
        public UnityEvent<ParamVector4> OnEndInteractiveValueChange { get { return _onEndInteractiveValueChange; } }

        /// <summary>
        /// _value is already rounded, so the new default equals it exactly and the not-default flag
        /// clears.
        /// </summary>
        public override void SetDefaultFromCurrent()
        {
            DefaultValue = _value;
        }

        /// <summary>
        /// Non-interactive reset: it uses the Value setter with Normal undo and, for override-type
        /// params, also restores the override flag.
        /// </summary>
        public override void SetValueToDefault()
        {
            Value = _defaultValue;
            if (_isOverrideType)
            {
                OverrideEnabled = _defaultOverrideEnabled;
            }
        }

        public override void SetValueToDefaultInteractive()
        {
            // For override-type params without custom undo, value and override flag are reset
            // inside one captured state change, so a single undo restores both. It is registered
            // only if either actually differed from its default. All other cases go through
            // ValueInteractive.
            if (_isOverrideType && !useCustomInteractiveUndo)
            {
                if (_value != _defaultValue || _overrideEnabled != _defaultOverrideEnabled)
                {
                    ParamVector4StateChange stateChange = new ParamVector4StateChange(this);
                    stateChange.CaptureBeginState();
                    Value = _defaultValue;
                    OverrideEnabled = _defaultOverrideEnabled;
                    stateChange.CaptureEndState();
                    UndoManager.RegisterStateChange(stateChange);
                }
            }
            else
            {
                ValueInteractive = _defaultValue;
            }
        }

        /// <summary>
        /// Rounds each component half away from zero in double precision and narrows back to float;
        /// e.g. precision 2 turns (0.125, -0.125, 1.999, 0) into (0.13, -0.13, 2, 0). Math.Round
        /// throws for a precision below 0 or above 15.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector4 Round(Vector4 value, int precision)
        {
            Vector4 roundedValue;
            roundedValue.x = (float) Math.Round(value.x, precision, MidpointRounding.AwayFromZero);
            roundedValue.y = (float) Math.Round(value.y, precision, MidpointRounding.AwayFromZero);
            roundedValue.z = (float) Math.Round(value.z, precision, MidpointRounding.AwayFromZero);
            roundedValue.w = (float) Math.Round(value.w, precision, MidpointRounding.AwayFromZero);
            return roundedValue;
        }

        /// <summary>
        /// The comparison happens after rounding, so writes that round to the stored value are
        /// ignored; e.g. at precision 3, setting x from 1.000 to 1.0004 changes nothing. When
        /// locked, the value is kept and the UI is resynced so edited fields show the old value
        /// again. For undo, Normal records only while the undo manager is recording or capturing
        /// this param, Force always records and Skip never does.
        /// </summary>
        protected virtual void InternalSetValue(Vector4 value, bool doCallback = true, Controllable.UndoOption undoOption = Controllable.UndoOption.Normal, bool interactive = false)
        {
            Vector4 roundedValue = Round(value, _precision);
            if (_value != roundedValue)
            {
                if (!Locked)
                {
                    if (undoEnabled)
                    {
                        switch (undoOption)
                        {
                            case Controllable.UndoOption.Normal:
                                if (UndoManager.IsRecording || (UndoManager.IsCapturing && UndoManager.IsCapturingParam(this)))
                                {
                                    UndoManager.RegisterStateChange(new ParamVector4StateChange(this, _value, roundedValue));
                                }
                                break;
                            case Controllable.UndoOption.Force:
                                UndoManager.RegisterStateChange(new ParamVector4StateChange(this, _value, roundedValue));
                                break;
                        }
                    }
                    // State is updated before the UI sync and callbacks so that listeners and
                    // fields read the new rounded value.
                    _value = roundedValue;
                    _valueAsStringDirty = true;
                    SetNotDefaultValue(_value != _defaultValue);
                    SyncValueUIElements();
                    if (doCallback)
                    {
                        // OnValueChanged fires for every change, followed by exactly one of the
                        // interactive or non-interactive events.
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
            else if (interactive && value != roundedValue)
            {
                // An interactive write that rounds back to the current value still resyncs, so a
                // field showing the unrounded text, e.g. 1.0004, is reset to 1.000.
                SyncValueUIElements();
            }
        }
        
        public virtual Vector4 Value
        {
            get { return _value; }
            set
            {
                InternalSetValue(value);
            }
        }

        /// <summary>
        /// Records no undo but still raises the change events.
        /// </summary>
        public virtual Vector4 ValueNoUndo
        {
            get { return _value; }
            set
            {
                InternalSetValue(value, true, Controllable.UndoOption.Skip);
            }
        }

        /// <summary>
        /// Undo is handled as Normal, but no change events are raised; the UI is still synced.
        /// </summary>
        public virtual Vector4 ValueNoCallback
        {
            get { return _value; }
            set
            {
                InternalSetValue(value, false);
            }
        }

        /// <summary>
        /// The guard compares the unrounded input, so a value that rounds to the current one still
        /// raises the begin and end events and resyncs the UI. Without custom undo, each change is
        /// force-recorded as its own undo step.
        /// </summary>
        public virtual Vector4 ValueInteractive
        {
            get { return _value; }
            set
            {
                if (_value != value)
                {
                    _onBeginInteractiveValueChange.Invoke(this);
                    if (useCustomInteractiveUndo)
                    {
                        InternalSetValue(value, true, Controllable.UndoOption.Normal, true);
                    }
                    else
                    {
                        InternalSetValue(value, true, Controllable.UndoOption.Force, true);
                    }
                    _onEndInteractiveValueChange.Invoke(this);
                }
            }
        }

        /// <summary>
        /// A precision change rebuilds the format string, re-rounds the default through its setter
        /// and re-rounds the current value through InternalSetValue. That last step may record undo
        /// and raise events; e.g. going from 3 to 1 turns 0.456 into 0.5. The strings are marked
        /// stale because the format changed even where the numbers did not.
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

        public UnityEvent<ParamVector4> OnSyncValueUI { get { return onSyncValueUI; } }

        /// <summary>
        /// Formats only when the cache is stale, so repeated syncs and registrations between
        /// changes reuse the strings. ToString uses the current culture, matching the
        /// float.TryParse calls in the input handlers.
        /// </summary>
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
        /// Pushes the cached strings into every registered label and input field. The input fields
        /// are updated through the WithoutNotify helper rather than being assigned directly.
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
                UIUtils.SetInputFieldsValueWithoutNotify(_valueXInputFields, _valueXAsString);
                UIUtils.SetInputFieldsValueWithoutNotify(_valueYInputFields, _valueYAsString);
                UIUtils.SetInputFieldsValueWithoutNotify(_valueZInputFields, _valueZAsString);
                UIUtils.SetInputFieldsValueWithoutNotify(_valueWInputFields, _valueWAsString);
            }
            onSyncValueUI.Invoke(this);
        }

        //===================================== Value Text UI support ==============================

        public virtual void RegisterValueXText(TMP_Text text)
        {
            // Formatting first gives a newly registered label the current text straight away.
            RecalcValueAsString();
            UIUtils.RegisterText(ref _valueXTexts, text, _valueXAsString);
            _valueUIElementsCount++;
        }

        public virtual void DeregisterValueXText(TMP_Text text)
        {
            // The count drops on every call, so each Deregister must pair with an earlier Register
            // to keep _valueUIElementsCount correct.
            UIUtils.DeregisterText(_valueXTexts, text);
            _valueUIElementsCount--;
        }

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

        protected virtual void OnValueXInputFieldValueChanged(string value)
        {
            // Parses with the current culture, replaces only x and commits through
            // ValueInteractive, which rounds it; e.g. typing 1.23456 at precision 3 stores 1.235
            // and the sync rewrites the field. Unparseable text, such as an empty field, just
            // resyncs the field to the current value.
            if (float.TryParse(value, out float valueX))
            {
                Vector4 v = _value;
                v.x = valueX;
                ValueInteractive = v;
            }
            else
            {
                SyncValueUIElements();
            }
        }

        //===================================== Value InputField UI support ===========================

        public virtual void RegisterValueXInputField(TMP_InputField inputField)
        {
            RecalcValueAsString();
            // The field gets the current text and the param's interactable state, with
            // OnValueXInputFieldValueChanged as its change handler.
            UIUtils.RegisterInputField(ref _valueXInputFields, inputField, _valueXAsString, _interactable, 20, null, OnValueXInputFieldValueChanged);
            _valueUIElementsCount++;
        }

        public virtual void DeregisterValueXInputField(TMP_InputField inputField)
        {
            // Detaches the same handler that registration attached.
            UIUtils.DeregisterInputField(_valueXInputFields, inputField, null, OnValueXInputFieldValueChanged);
            _valueUIElementsCount--;
        }

        protected virtual void OnValueYInputFieldValueChanged(string value)
        {
            // Same parse-and-commit flow as x, replacing only y.
            if (float.TryParse(value, out float valueY))
            {
                Vector4 v = _value;
                v.y = valueY;
                ValueInteractive = v;
            }
            else
            {
                SyncValueUIElements();
            }
        }

        public virtual void RegisterValueYInputField(TMP_InputField inputField)
        {
            RecalcValueAsString();
            // Same registration as for x, wired to the y handler.
            UIUtils.RegisterInputField(ref _valueYInputFields, inputField, _valueYAsString, _interactable, 20, null, OnValueYInputFieldValueChanged);
            _valueUIElementsCount++;
        }

        public virtual void DeregisterValueYInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(_valueYInputFields, inputField, null, OnValueYInputFieldValueChanged);
            _valueUIElementsCount--;
        }

        protected virtual void OnValueZInputFieldValueChanged(string value)
        {
            // Same parse-and-commit flow as x, replacing only z.
            if (float.TryParse(value, out float valueZ))
            {
                Vector4 v = _value;
                v.z = valueZ;
                ValueInteractive = v;
            }
            else
            {
                SyncValueUIElements();
            }
        }

        public virtual void RegisterValueZInputField(TMP_InputField inputField)
        {
            RecalcValueAsString();
            UIUtils.RegisterInputField(ref _valueZInputFields, inputField, _valueZAsString, _interactable, 20, null, OnValueZInputFieldValueChanged);
            _valueUIElementsCount++;
        }

        public virtual void DeregisterValueZInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(_valueZInputFields, inputField, null, OnValueZInputFieldValueChanged);
            _valueUIElementsCount--;
        }

        protected virtual void OnValueWInputFieldValueChanged(string value)
        {
            // Same parse-and-commit flow as x, replacing only w.
            if (float.TryParse(value, out float valueW))
            {
                Vector4 v = _value;
                v.w = valueW;
                ValueInteractive = v;
            }
            else
            {
                SyncValueUIElements();
            }
        }

        public virtual void RegisterValueWInputField(TMP_InputField inputField)
        {
            RecalcValueAsString();
            UIUtils.RegisterInputField(ref _valueWInputFields, inputField, _valueWAsString, _interactable, 20, null, OnValueWInputFieldValueChanged);
            _valueUIElementsCount++;
        }

        public virtual void DeregisterValueWInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(_valueWInputFields, inputField, null, OnValueWInputFieldValueChanged);
            _valueUIElementsCount--;
        }

        //===================================== Value Adjust UI support ========================

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected float CalcChange(float value)
        {
            // The step grows with the square of the deflection, keeps its sign and scales with
            // unscaled frame time and adjustRate. It is then divided by 10^precision, so finer
            // precision moves in smaller steps. For example, deflection 0.5, a 1/60 s frame and
            // rate 1 give 0.25 * 2000 / 60 ≈ 8.33, which at precision 3 is about 0.0083 per frame.
            float change = Mathf.Sign(value) * Mathf.Pow(value, 2) * Time.unscaledDeltaTime * 2000 * adjustRate;
            if (_precision > 0)
            {
                change /= (float)Math.Pow(10, (double)_precision);
            }
            return change;
        }

        /// <summary>
        /// Runs once per frame on the owning set until stopped. Each axis accumulates its change
        /// across frames instead of adding it to the rounded value alone, because a step below half
        /// the rounding unit would be rounded away every frame. E.g. at precision 3, steps of
        /// 0.0002 leave x at 1.000 until the third frame, when the sum 0.0006 rounds x up to 1.001.
        /// </summary>
        protected IEnumerator AdjustValue()
        {
            float xChange = 0;
            float yChange = 0;
            float zChange = 0;
            float wChange = 0;
            while (true)
            {
                // prevValue lets the loop see which components the rounded write actually moved.
                Vector4 prevValue = _value;
                Vector4 newValue = _value;
                if (_xAdjustValue != 0)
                {
                    xChange += CalcChange(_xAdjustValue);
                    newValue.x += xChange;
                }
                if (_yAdjustValue != 0)
                {
                    yChange += CalcChange(_yAdjustValue);
                    newValue.y += yChange;
                }
                if (_zAdjustValue != 0)
                {
                    zChange += CalcChange(_zAdjustValue);
                    newValue.z += zChange;
                }
                if (_wAdjustValue != 0)
                {
                    wChange += CalcChange(_wAdjustValue);
                    newValue.w += wChange;
                }
                // Undo is skipped because the gesture handlers record the whole drag as one state
                // change; interactive=true raises the interactive change event each frame the
                // value moves.
                InternalSetValue(newValue, true, Controllable.UndoOption.Skip, true);
                // Once the rounded _value has moved, reset the accumulated change, to prevent flying off
                if (_value.x != prevValue.x)
                {
                    xChange = 0;
                }
                if (_value.y != prevValue.y)
                {
                    yChange = 0;
                }
                if (_value.z != prevValue.z)
                {
                    zChange = 0;
                }
                if (_value.w != prevValue.w)
                {
                    wChange = 0;
                }
                // Yields one frame; the loop ends only when OnEndValueAdjustSliderDrag stops the
                // coroutine.
                yield return null; 
            } // End of while(true)
        } // End of AdjustValue()


        /// <summary>
        /// Only the first pressed slider opens the gesture. If a value change already arrived
        /// before this pointer-down, that handler opened the undo record and raised the begin
        /// event, so the flag is consumed here instead.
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
                        _stateChange = new ParamVector4StateChange(this);
                        _stateChange.CaptureBeginState();
                    }
                    _onBeginInteractiveValueChange.Invoke(this);
                }
            }
            _draggingSliders.Add(slider);
        }

        /// <summary>
        /// When the last pressed slider is released, this stops the adjust loop and registers the
        /// undo record only if the value differs from where the gesture began. It then raises the
        /// end event.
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
        /// A change with no slider pressed opens the gesture here and sets _sliderClickValueChange
        /// for the pointer-down that follows. The deflection is stored, and the adjust loop is
        /// started on the owning set if it is not already running; with no set, no loop starts.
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
            if (_adjustValueCoroutine == null && Set != null)
            {
                _adjustValueCoroutine = Set.StartCoroutine(AdjustValue());
            }
        }

        public virtual void RegisterValueXAdjustSlider(SnapbackSlider slider)
        {
            // Pointer down and up are hooked to the shared gesture handlers, so sliders of every
            // axis feed the same _draggingSliders set.
            UIUtils.RegisterSlider(ref _valueXAdjustSnapbackSliders, slider, 0f, -1f, 1f, _interactable, OnValueXAdjustSliderValueChanged);
            slider.onPointerDown.AddListener(OnBeginValueAdjustSliderDrag);
            slider.onPointerUp.AddListener(OnEndValueAdjustSliderDrag);
        }

        public virtual void DeregisterValueXAdjustSlider(SnapbackSlider slider)
        {
            // Detaches the value handler and both pointer handlers that registration attached.
            UIUtils.DeregisterSlider(_valueXAdjustSnapbackSliders, slider, OnValueXAdjustSliderValueChanged);
            slider.onPointerDown.RemoveListener(OnBeginValueAdjustSliderDrag);
            slider.onPointerUp.RemoveListener(OnEndValueAdjustSliderDrag);
        }


        /// <summary>
        /// Same as the x handler, but stores the deflection in _yAdjustValue.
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
            if (_adjustValueCoroutine == null && Set != null)
            {
                _adjustValueCoroutine = Set.StartCoroutine(AdjustValue());
            }
        }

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
        /// Same as the x handler, but stores the deflection in _zAdjustValue.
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
            if (_adjustValueCoroutine == null && Set != null)
            {
                _adjustValueCoroutine = Set.StartCoroutine(AdjustValue());
            }
        }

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
        /// Same as the x handler, but stores the deflection in _wAdjustValue.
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
            if (_adjustValueCoroutine == null && Set != null)
            {
                _adjustValueCoroutine = Set.StartCoroutine(AdjustValue());
            }
        }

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

        //=========================== Getters/Setters Interaction/Lock

        protected override void SyncInteractable()
        {
            // After the base sync, the interactable state is applied to every input field and
            // adjust slider set; text labels are left unchanged.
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
    }
}
