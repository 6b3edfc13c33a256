/*
 * Holds a two-component float parameter whose value is rounded to a set number of decimals, and
 * keeps undo records, change events, JSON state and bound UI in step with it. Value writes go
 * through InternalSetValue, which rounds, checks the lock, records undo by the chosen option,
 * stores the value, refreshes the cached strings and registered texts and input fields, and then
 * raises events. Input fields write one component through ValueInteractive. Snapback sliders
 * instead drive a per-frame coroutine that nudges the value at a speed set by how far the slider
 * is pulled, with one undo record spanning the whole drag. Precision, default and current value
 * share the same rounding, so comparing the value against the default is exact.
 */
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
    public class ParamVector2 : Param
    {
        /// <summary>
        /// Stored already rounded to _precision and set only through DefaultValue or Init. It is
        /// compared with _value whenever either one changes, which keeps the not-default flag
        /// current.
        /// </summary>
        protected Vector2 _defaultValue;

        protected Vector2 _value = Vector2.zero;

        public override int ValueType => 50;

        public override StateChange GetInstantStateChange()
        {
            // Begin and end are both the current value, so this record is a snapshot of the
            // present state rather than a change.
            return new ParamVector2StateChange(this, _value, _value);
        }

        protected override JSONClass InternalStoreJSON()
        {
            JSONClass jc = base.InternalStoreJSON();

            // Writes the value as a nested object: (1.5, -2) becomes value: {x: 1.5, y: -2}, next
            // to whatever the base class stores.
            JSONClass value = new JSONClass();
            value["x"].AsFloat = _value.x;
            value["y"].AsFloat = _value.y;

            jc["value"] = value;

            return jc;
        }

        protected override void InternalRestoreFromJSON(JSONClass jc, bool setMissingToDefault = true)
        {
            base.InternalRestoreFromJSON(jc, setMissingToDefault);

            // A missing or non-object value entry falls back to the default only when
            // setMissingToDefault is set. Otherwise the current value is kept.
            if (jc != null && jc["value"] != null)
            {
                JSONClass value = jc["value"].AsObject;
                if (value != null)
                {
                    Vector2 vector = Vector2.zero;
                    vector.x = value["x"].AsFloat;
                    vector.y = value["y"].AsFloat;

                    // Assigned through Value, so it is rounded, may be recorded for undo and
                    // raises the change events.
                    Value = vector;
                }
                else if (setMissingToDefault)
                    Value = _defaultValue;
            }
            else if (setMissingToDefault)
                Value = _defaultValue;
        }

        public override void SetDefaultFromCurrent()
        {
            // The setter re-rounds, but _value is already rounded at the same precision, so
            // afterwards the two are equal and the not-default flag clears.
            DefaultValue = _value;
        }

        public override void SetValueToDefault()
        {
            // Goes through Value, so undo is recorded only while the UndoManager is recording or
            // capturing this param, and no begin or end interactive events fire.
            Value = _defaultValue;
            if (_isOverrideType)
                OverrideEnabled = _defaultOverrideEnabled;
        }

        public override void SetValueToDefaultInteractive()
        {
            // For override-type params the value and the override flag are reset under one state
            // change, so a single undo restores both. Nothing is registered when both already
            // equal their defaults.
            if (_isOverrideType && !useCustomInteractiveUndo)
            {
                if (_value != _defaultValue || _overrideEnabled != _defaultOverrideEnabled)
                {
                    ParamVector2StateChange stateChange = new ParamVector2StateChange(this);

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

        public virtual Vector2 DefaultValue
        {
            get => _defaultValue;
            set
            {
                // Rounded at the current precision so it can be compared exactly with _value. A
                // value that rounds to the present default changes nothing.
                Vector2 val = Round(value, _precision);
                if (_defaultValue != val)
                {
                    _defaultValue = val;
                    SetNotDefaultValue(_value != _defaultValue);
                }
            }
        }

        /// <summary>
        /// Fires on every accepted change while callbacks are on. Exactly one of the interactive or
        /// non-interactive events fires right after it.
        /// </summary>
        protected UnityEvent<ParamVector2> _onValueChanged = new UnityEvent<ParamVector2>();

        public UnityEvent<ParamVector2> OnValueChanged { get => _onValueChanged; }

        protected UnityEvent<ParamVector2> _onValueChangedInteractive = new UnityEvent<ParamVector2>();

        public UnityEvent<ParamVector2> OnValueChangedInteractive { get => _onValueChangedInteractive; }

        protected UnityEvent<ParamVector2> _onValueChangedNonInteractive = new UnityEvent<ParamVector2>();

        public UnityEvent<ParamVector2> OnValueChangedNonInteractive { get => _onValueChangedNonInteractive; }

        /// <summary>
        /// The begin and end events bracket an interactive edit: either one ValueInteractive write,
        /// or a slider interaction from its first press to its last release.
        /// </summary>
        protected UnityEvent<ParamVector2> _onBeginInteractiveValueChange = new UnityEvent<ParamVector2>();
        
        public UnityEvent<ParamVector2> OnBeginInteractiveValueChange { get => _onBeginInteractiveValueChange; }

        protected UnityEvent<ParamVector2> _onEndInteractiveValueChange = new UnityEvent<ParamVector2>();

        public UnityEvent<ParamVector2> OnEndInteractiveValueChange { get => _onEndInteractiveValueChange; }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector2 Round(Vector2 value, int precision)
        {
            Vector2 result;
            result.x = (float)Math.Round(value.x, precision, MidpointRounding.AwayFromZero);
            result.y = (float)Math.Round(value.y, precision, MidpointRounding.AwayFromZero);
            return result;
        }

        /// <summary>
        /// This is the shared setter behind every value property. doCallback turns the change
        /// events on or off, undoOption picks whether and how undo is recorded, and interactive
        /// picks which of the two extra events fires.
        /// </summary>
        protected virtual void InternalSetValue(Vector2 value, bool doCallback = true, UndoOption undoOption = UndoOption.Normal, bool interactive = false)
        {
            // If the rounded value is unchanged but an interactive input differed before rounding,
            // the UI is resynced so the field shows the rounded value.
            Vector2 val = Round(value, _precision);

            // Compared after rounding: at precision 3, writing 1.0004 over 1.000 counts as no
            // change.
            if (_value != val)
            {
                // When the param is locked, the else branch only resyncs the UI, so an edited
                // field shows the stored value again.
                if (!Locked)
                {
                    if (undoEnabled)
                    {
                        // Normal records only while the UndoManager is recording or capturing this
                        // param. Force always records. Any other option, such as Skip, records
                        // nothing.
                        switch (undoOption)
                        {
                            case UndoOption.Normal:
                                if (UndoManager.IsRecording || (UndoManager.IsCapturing && UndoManager.IsCapturingParam(this)))
                                    UndoManager.RegisterStateChange(new ParamVector2StateChange(this, _value, val));
                                break;
                            case UndoOption.Force:
                                UndoManager.RegisterStateChange(new ParamVector2StateChange(this, _value, val));
                                break;
                        }
                    }

                    _value = val;
                    // Marks the cached strings stale so the next sync reformats them with the new
                    // value.
                    _valueAsStringDirty = true;

                    SetNotDefaultValue(_value != _defaultValue);

                    // The UI is synced before the events fire, so listeners run after the bound
                    // elements have been updated.
                    SyncValueUIElements();

                    if (doCallback)
                    {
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
            else if (interactive && value != val)
                SyncValueUIElements();
        }

        public virtual Vector2 Value
        {
            get => _value;
            set => InternalSetValue(value);
        }

        /// <summary>
        /// Same as Value, but it never records undo.
        /// </summary>
        public virtual Vector2 ValueNoUndo
        {
            get => _value;
            set => InternalSetValue(value, true, UndoOption.Skip);
        }

        /// <summary>
        /// Records undo the same way Value does, but raises no change events.
        /// </summary>
        public virtual Vector2 ValueNoCallback
        {
            get => _value;
            set => InternalSetValue(value, false);
        }

        public virtual Vector2 ValueInteractive
        {
            get => _value;
            set
            {
                // Compared before rounding. A write that rounds back to the current value still
                // raises the begin and end events and lets InternalSetValue resync the UI.
                if (_value != value)
                {
                    _onBeginInteractiveValueChange.Invoke(this);

                    // With custom interactive undo, the write uses the Normal option and leaves
                    // undo to the caller. Otherwise each write is forced into its own undo record.
                    if (useCustomInteractiveUndo)
                        InternalSetValue(value, interactive: true);
                    else
                        InternalSetValue(value, undoOption: UndoOption.Force, interactive: true);

                    _onEndInteractiveValueChange.Invoke(this);
                }
            }
        }

        /// <summary>
        /// When set, interactive writes use the Normal undo option instead of forcing a record, and
        /// slider interactions build no state change of their own.
        /// </summary>
        public bool useCustomInteractiveUndo;

        /// <summary>
        /// Numeric format for each component, kept as F followed by _precision. Precision and Init
        /// update it together with _precision.
        /// </summary>
        internal string _precisionString = "F3";

        protected int _precision = 3;

        public virtual int Precision
        {
            get => _precision;
            // Changing precision re-rounds both the default and the current value. The current
            // value takes the Normal path, so it can record undo and raise change events. For
            // example, 1.235 at precision 3 becomes 1.24 at precision 2.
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

        /// <summary>
        /// Set whenever the value or the format changes. RecalcValueAsString clears it after
        /// reformatting.
        /// </summary>
        protected bool _valueAsStringDirty = true;

        protected string _valueXAsString = "0.00";

        protected string _valueYAsString = "0.00";

        /// <summary>
        /// Counts registered texts and input fields; sliders are not counted. Each register adds
        /// one and each deregister subtracts one, so calls must be paired. While the count is zero,
        /// SyncValueUIElements skips formatting and pushing strings.
        /// </summary>
        protected int _valueUIElementsCount;

        /// <summary>
        /// These sets start null and are handed to UIUtils by ref when the first element of their
        /// kind registers.
        /// </summary>
        protected HashSet<TMP_Text> _valueXTexts;

        protected HashSet<TMP_Text> _valueYTexts;

        protected HashSet<TMP_InputField> _valueXInputFields;

        protected HashSet<TMP_InputField> _valueYInputFields;

        /// <summary>
        /// Set when a slider value change arrives while no slider is held, so the pointer-down that
        /// follows does not open a second interaction.
        /// </summary>
        protected bool _sliderClickValueChange = false;

        /// <summary>
        /// Undo record for the current slider interaction. It opens on the first press or first
        /// value change, and is registered on the last release only if the value moved.
        /// </summary>
        protected ParamVector2StateChange _stateChange;

        /// <summary>
        /// Raised after every UI sync, even when no texts or fields are registered.
        /// </summary>
        protected UnityEvent<ParamVector2> onSyncValueUI = new UnityEvent<ParamVector2>();

        public UnityEvent<ParamVector2> OnSyncValueUI { get => onSyncValueUI; }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void RecalcValueAsString()
        {
            // Formats only when dirty, so repeated syncs without a value change reuse the cached
            // strings.
            if (_valueAsStringDirty)
            {
                _valueXAsString = _value.x.ToString(_precisionString);
                _valueYAsString = _value.y.ToString(_precisionString);
                _valueAsStringDirty = false;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void SyncValueUIElements()
        {
            if (_valueUIElementsCount > 0)
            {
                RecalcValueAsString();

                UIUtils.SetTextsValue(_valueXTexts, _valueXAsString);
                UIUtils.SetTextsValue(_valueYTexts, _valueYAsString);

                UIUtils.SetInputFieldsValueWithoutNotify(_valueXInputFields, _valueXAsString);
                UIUtils.SetInputFieldsValueWithoutNotify(_valueYInputFields, _valueYAsString);
            }

            onSyncValueUI.Invoke(this);
        }

        public virtual void RegisterValueXText(TMP_Text text)
        {
            // Formats first so the new text starts out showing the current value.
            RecalcValueAsString();
            UIUtils.RegisterText(ref _valueXTexts, text, _valueXAsString);
            _valueUIElementsCount++;
        }

        public virtual void DeregisterValueXText(TMP_Text text)
        {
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

        protected virtual void OnValueXInputFieldValueChanged(string value)
        {
            // Parses with the current culture. On success only x is replaced and the vector is
            // written interactively, so it is rounded and normally forced into undo. Unparsable
            // text resyncs the fields back to the stored value.
            if (Single.TryParse(value, out float fValue))
            {
                Vector2 vector = _value;
                vector.x = fValue;
                ValueInteractive = vector;
            }
            else
                SyncValueUIElements();
        }

        public virtual void RegisterValueXInputField(TMP_InputField inputField)
        {
            RecalcValueAsString();
            // The field gets the current string, the current interactable state and the x handler.
            // Deregistering must pass the same handler to detach it.
            UIUtils.RegisterInputField(ref _valueXInputFields, inputField, _valueXAsString, _interactable, onValueChanged: OnValueXInputFieldValueChanged);
            _valueUIElementsCount++;
        }

        public virtual void DeregisterValueXInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(_valueXInputFields, inputField, onValueChanged: OnValueXInputFieldValueChanged);
            _valueUIElementsCount--;
        }

        protected virtual void OnValueYInputFieldValueChanged(string value)
        {
            // Mirrors the x handler, replacing only the y component.
            if (Single.TryParse(value, out float fValue))
            {
                Vector2 vector = _value;
                vector.y = fValue;
                ValueInteractive = vector;
            }
            else
                SyncValueUIElements();
        }

        public virtual void RegisterValueYInputField(TMP_InputField inputField)
        {
            RecalcValueAsString();
            UIUtils.RegisterInputField(ref _valueYInputFields, inputField, _valueYAsString, _interactable, onValueChanged: OnValueYInputFieldValueChanged);
            _valueUIElementsCount++;
        }

        public virtual void DeregisterValueYInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(_valueYInputFields, inputField, onValueChanged: OnValueYInputFieldValueChanged);
            _valueUIElementsCount--;
        }

        /// <summary>
        /// Scales the speed of slider-driven adjustment in CalcChange.
        /// </summary>
        public float adjustRate = 1;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected float CalcChange(float value)
        {
            // The change grows with the square of the slider offset, keeps its sign and uses
            // unscaled frame time. At offset 0.5, 60 fps, rate 1 and precision 3: 0.25 × 2000 / 60
            // ≈ 8.33, divided by 1000 ≈ 0.0083 per frame.
            float change = Mathf.Sign(value) * Mathf.Pow(value, 2f) * Time.unscaledDeltaTime * 2000f * adjustRate;

            // Dividing by 10^precision keeps the speed in units of the smallest step, about 8
            // steps per frame in that example. At precision 0 the division is skipped.
            if (_precision > 0)
                change /= (float)Math.Pow(10, _precision);

            return change;
        }

        /// <summary>
        /// Sliders currently held down. Begin handling runs only on the first press and end
        /// handling only on the last release.
        /// </summary>
        protected HashSet<Slider> _draggingSliders = new HashSet<Slider>();

        protected float _xAdjustValue;

        protected float _yAdjustValue;

        protected Coroutine _adjustValueCoroutine;

        /// <summary>
        /// Runs once per frame from its start until the last slider is released. Its writes skip
        /// undo because the whole drag is recorded as one state change.
        /// </summary>
        protected IEnumerator AdjustValue()
        {
            float xChange = 0;
            float yChange = 0;

            while (true)
            {
                Vector2 beginValue = _value;

                Vector2 adjustedValue = _value;
                // Changes too small to survive rounding are accumulated. At offset 0.1, precision
                // 3 and 60 fps each frame adds about 0.00033, which rounds away, so xChange grows
                // until the sum reaches a new step (on the second frame here) and then resets.
                if (_xAdjustValue != 0)
                {
                    xChange += CalcChange(_xAdjustValue);
                    adjustedValue.x += xChange;
                }
                if (_yAdjustValue != 0)
                {
                    yChange += CalcChange(_yAdjustValue);
                    adjustedValue.y += yChange;
                }

                InternalSetValue(adjustedValue, undoOption: UndoOption.Skip, interactive: true);

                // Only an axis that actually moved is reset, so the other axis keeps accumulating.
                if (_value.x != beginValue.x)
                    xChange = 0;
                if (_value.y != beginValue.y)
                    yChange = 0;

                yield return null;
            }
        }

        protected virtual void OnBeginValueAdjustSliderDrag(Slider slider)
        {
            // If a value change already opened the interaction, this only clears the flag.
            // Otherwise it begins the undo record and raises the begin event. In both cases the
            // slider is tracked as held.
            if (_draggingSliders.Count == 0)
            {
                if (_sliderClickValueChange)
                    _sliderClickValueChange = false;
                else
                {
                    if (undoEnabled && !useCustomInteractiveUndo)
                    {
                        _stateChange = new ParamVector2StateChange(this);
                        _stateChange.CaptureBeginState();
                    }
                    _onBeginInteractiveValueChange.Invoke(this);
                }
            }
            _draggingSliders.Add(slider);
        }

        protected virtual void OnEndValueAdjustSliderDrag(Slider slider)
        {
            _draggingSliders.Remove(slider);
            // On the last release, stops the coroutine, registers the undo record only if the
            // value moved from its begin value, and raises the end event.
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

        protected virtual void OnValueXAdjustSliderValueChanged(float value)
        {
            // A value change while no slider is held opens the interaction here, which covers the
            // case where the value event comes before pointer-down.
            if (_draggingSliders.Count == 0)
            {
                _sliderClickValueChange = true;

                if (undoEnabled && !useCustomInteractiveUndo)
                {
                    _stateChange = new ParamVector2StateChange(this);
                    _stateChange.CaptureBeginState();
                }
                _onBeginInteractiveValueChange.Invoke(this);
            }
            _xAdjustValue = value;
            // The coroutine starts on the first nonzero-or-zero change, provided there is a set to
            // run it on, and then keeps reading the stored offset.
            if (_adjustValueCoroutine == null && Set != null)
                _adjustValueCoroutine = Set.StartCoroutine(AdjustValue());
        }

        protected HashSet<Slider> _valueXAdjustSnapbackSliders;

        public virtual void RegisterValueXAdjustSlider(SnapbackSlider slider)
        {
            // Registered at 0 within -1 to 1, so the sign of the offset picks the direction.
            // Pointer down and up bracket the drag for both axes.
            UIUtils.RegisterSlider(ref _valueXAdjustSnapbackSliders, slider, 0f, -1f, 1f, _interactable, OnValueXAdjustSliderValueChanged);
            slider.onPointerDown.AddListener(OnBeginValueAdjustSliderDrag);
            slider.onPointerUp.AddListener(OnEndValueAdjustSliderDrag);
        }

        public virtual void DeregisterValueXAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.DeregisterSlider(_valueXAdjustSnapbackSliders, slider, onValueChanged: OnValueXAdjustSliderValueChanged);
            slider.onPointerDown.RemoveListener(OnBeginValueAdjustSliderDrag);
            slider.onPointerUp.RemoveListener(OnEndValueAdjustSliderDrag);
        }

        protected virtual void OnValueYAdjustSliderValueChanged(float value)
        {
            if (_draggingSliders.Count == 0)
            {
                _sliderClickValueChange = true;

                if (undoEnabled && !useCustomInteractiveUndo)
                {
                    _stateChange = new ParamVector2StateChange(this);
                    _stateChange.CaptureBeginState();
                }
                _onBeginInteractiveValueChange.Invoke(this);
            }
            _yAdjustValue = value;
            if (_adjustValueCoroutine == null && Set != null)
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
            UIUtils.DeregisterSlider(_valueYAdjustSnapbackSliders, slider, onValueChanged: OnValueYAdjustSliderValueChanged);
            slider.onPointerDown.RemoveListener(OnBeginValueAdjustSliderDrag);
            slider.onPointerUp.RemoveListener(OnEndValueAdjustSliderDrag);
        }

        protected override void SyncInteractable()
        {
            base.SyncInteractable();
            // Extends the base to the input fields and adjust sliders. Texts are display-only and
            // are left alone.
            UIUtils.SetInputFieldsInteractable(_valueXInputFields, _interactable);
            UIUtils.SetInputFieldsInteractable(_valueYInputFields, _interactable);
            UIUtils.SetSlidersInteractable(_valueXAdjustSnapbackSliders, _interactable);
            UIUtils.SetSlidersInteractable(_valueYAdjustSnapbackSliders, _interactable);
        }

        protected override void Init()
        {
            base.Init();

            AddTag("ParamVector2");
        }

        protected void Init(Vector2 value, int precision)
        {
            // Sets precision and value directly, without undo, events or UI sync. Value and
            // default start equal, so the param begins at its default.
            _precision = precision;
            _precisionString = "F" + _precision.ToString();

            Vector2 val = Round(value, _precision);
            _value = val;
            _defaultValue = val;
        }

        public ParamVector2(ControllablesSet set, string id, string type, string displayName, Vector2 value, int precision = 3, string groupName = "",
            LevelOption level = LevelOption.Basic)
            : base(set, id, type, displayName, groupName, level)
        {
            // Each constructor passes its own arguments to the base, then applies value and
            // precision through Init.
            Init(value, precision);
        }

        public ParamVector2(ControllablesSet set, string id, string type, string displayName, Vector2 value, int precision, string groupName, List<string> altGroupNames, bool alsoAddToSet,
            LevelOption level = LevelOption.Basic)
            : base(set, id, type, displayName, groupName, altGroupNames, alsoAddToSet, level)
        {
            Init(value, precision);
        }

        public ParamVector2(string id, string type, string displayName, Vector2 value, int precision = 3, LevelOption level = LevelOption.Basic)
            : base(id, type, displayName, level)
        {
            Init(value, precision);
        }

        internal ParamVector2(ControllablesSetContainer container, string id, string type, string displayName, Vector2 value, int precision = 3, LevelOption level = LevelOption.Basic)
            : base(container, id, type, displayName, level)
        {
            Init(value, precision);
        }
    }
}
