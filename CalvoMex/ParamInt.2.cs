/*
 * Holds an integer parameter value together with its default, an optional min/max range and the UI
 * widgets bound to it. Every write goes through InternalSetValue. It clamps when constrained,
 * records undo according to the caller's option, widens the range when unconstrained, pushes the
 * value to registered sliders, texts and input fields, and fires change events. Interactive writes
 * from code, input fields and slider drags wrap that call in begin/end events and group the change
 * into one undo record. For slider drags, that record lives in _stateChange between the
 * pointer-down and pointer-up handlers. The value round-trips through JSON under the "value" key.
 */
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using TMPro;
using UltimateUtilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CalvoMex
{
    public class ParamInt : Param
    {
        #region Members

        /// <summary>
        /// Baseline for the not-default flag; set by Init, DefaultValue and SetDefaultFromCurrent.
        /// </summary>
        protected int     _defaultValue;

        #region Interaction settings

        /// <summary>
        /// When true, ValueInteractive writes through InternalSetValue with the normal undo option
        /// instead of building its own record, and slider interactions open no undo record at all.
        /// </summary>
        public bool useCustomInteractiveUndo = false;

        #endregion
        #region Value

        protected int                              _value;
        /// <summary>
        /// Number of registered sliders, texts and input fields. SyncValueUIElements updates
        /// widgets only while this is above zero, so each Register call must be paired with its
        /// Deregister call.
        /// </summary>
        protected int                              _valueUIElementsCount;
        protected HashSet<Slider>                  _valueSliders;
        /// <summary>
        /// Set when a slider value change starts an interaction before any drag is registered, so
        /// the following OnBeginSliderDrag does not begin it a second time.
        /// </summary>
        protected bool                             _sliderClickValueChange = false;
        /// <summary>
        /// Undo record opened when a slider interaction begins and registered when the last
        /// dragging slider is released.
        /// </summary>
        protected ParamIntStateChange              _stateChange;
        protected HashSet<TMP_Text>                _valueTexts;
        protected HashSet<TMP_InputField>          _valueInputFields;
        /// <summary>
        /// Sliders currently pressed or moving; an interaction begins when this set goes from empty
        /// to one entry and ends when it is empty again.
        /// </summary>
        protected HashSet<Slider>                  _draggingSliders = new HashSet<Slider>();
        
        public override int ValueType => 10;

        /// <summary>
        /// Begin and end are both the current value, so the record captures the present state
        /// without any change.
        /// </summary>
        public override StateChange GetInstantStateChange() => new ParamIntStateChange(this, _value, _value);

        protected override JSONClass InternalStoreJSON()
        {
            var jc = base.InternalStoreJSON();

            jc["value"].AsInt = _value;

            return jc;
        }

        protected override void InternalRestoreFromJSON(JSONClass jc, bool setMissingToDefault)
        {
            base.InternalRestoreFromJSON(jc, setMissingToDefault);
            
            // Uses the Value setter, so the restored number is clamped when constrained, may be
            // recorded for undo under the normal option, and fires change events. If the key is
            // missing and setMissingToDefault is false, the value stays as it was.
            if (jc != null && jc["value"] != null) Value = jc["value"].AsInt;
            else if (setMissingToDefault) Value = _defaultValue;
        }

        public override void SetDefaultFromCurrent() => DefaultValue = _value;

        /// <summary>
        /// Non-interactive reset: the value goes through the Value setter, and override types also
        /// get their default override flag back.
        /// </summary>
        public override void SetValueToDefault()
        {
            Value = _defaultValue;
            if (_isOverrideType) OverrideEnabled = _defaultOverrideEnabled;
        }

        public override void SetValueToDefaultInteractive()
        {
            // For override types with built-in undo, the value and the override flag are reset
            // inside one captured state change, so a single undo restores both. Nothing is
            // recorded when both already match their defaults.
            if (_isOverrideType && !useCustomInteractiveUndo && undoEnabled)
            {
                if (_value != _defaultValue || _overrideEnabled != _defaultOverrideEnabled)
                {
                    var stateChange = new ParamIntStateChange(this);
                    stateChange.CaptureBeginState();

                    Value = _defaultValue;
                    OverrideEnabled = _defaultOverrideEnabled;

                    stateChange.CaptureEndState();
                    UndoManager.RegisterStateChange(stateChange);
                }
            }
            else
            {
                // ValueInteractive returns early when the value already equals the default, so the
                // override flag is reset separately afterwards.
                ValueInteractive = _defaultValue;
                if (_isOverrideType) OverrideEnabled = _defaultOverrideEnabled;
            }
        }

        public virtual int DefaultValue
        {
            get             => _defaultValue;
            set
            {
                // Changing the default can flip the not-default flag without touching the value;
                // for example, value 5 with the default moved from 5 to 3 marks the parameter as
                // not default.
                if (_defaultValue == value) return;
                _defaultValue = value;
                SetNotDefaultValue(_value != _defaultValue);
            }
        }
        /// <summary>
        /// OnValueChanged fires on every change that allows callbacks, followed by exactly one of
        /// the interactive or non-interactive variants. The begin/end pair brackets each
        /// ValueInteractive write and each slider interaction.
        /// </summary>
        public UnityEvent<ParamInt> OnValueChanged => _onValueChanged;
        protected UnityEvent<ParamInt> _onValueChanged = new UnityEvent<ParamInt>();
        public UnityEvent<ParamInt> OnValueChangedInteractive => _onValueChangedInteractive;
        protected UnityEvent<ParamInt> _onValueChangedInteractive = new UnityEvent<ParamInt>();
        public UnityEvent<ParamInt> OnValueChangedNonInteractive => _onValueChangedNonInteractive;
        protected UnityEvent<ParamInt> _onValueChangedNonInteractive = new UnityEvent<ParamInt>();
        public UnityEvent<ParamInt> OnBeginInteractiveValueChange => _onBeginInteractiveValueChange;
        protected UnityEvent<ParamInt> _onBeginInteractiveValueChange = new UnityEvent<ParamInt>();
        public UnityEvent<ParamInt> OnEndInteractiveValueChange => _onEndInteractiveValueChange;
        protected UnityEvent<ParamInt> _onEndInteractiveValueChange = new UnityEvent<ParamInt>();

        /// <summary>
        /// Central setter behind every Value property, ValueInteractive and the slider handler.
        /// Steps run in order: clamp, undo, store, range widening, widget sync, events.
        /// </summary>
        protected virtual void InternalSetValue(int value, bool doCallback = true, UndoOption undoOption = UndoOption.Normal, bool interactive = false)
        {
            // Clamps only when constrained; with min 0 and max 100, a write of 140 becomes 100 and
            // a write of -3 becomes 0.
            int valueClamped = value;
            if (_constrained)
            {
                if(valueClamped < _min) valueClamped = _min; 
                else if (valueClamped > _max) valueClamped = _max;
            }
            
            // When the clamped value equals the stored one, nothing is stored. For an interactive
            // write that got clamped, widgets are still resynced: typing 150 with the value
            // already at max 100 makes the field show 100 again.
            if (_value != valueClamped)
            {
                // A locked parameter keeps its value, but widgets are resynced so any that already
                // show the rejected number revert.
                if (!Locked)
                {
                    // Normal records only while the undo manager is recording or capturing this
                    // parameter, and Force always records. Any other option, such as Skip, records
                    // nothing, and nothing is recorded when undo is disabled.
                    if (undoEnabled)
                        switch (undoOption)
                        {
                            case UndoOption.Normal when UndoManager.IsRecording || UndoManager.IsCapturing && UndoManager.IsCapturingParam(this): UndoManager.RegisterStateChange(new ParamIntStateChange(this, _value, valueClamped));
                                break;
                            case UndoOption.Force:
                                UndoManager.RegisterStateChange(new ParamIntStateChange(this, _value, valueClamped));
                                break;
                        }
                    _value = valueClamped;
                    // Marking the cached string dirty makes the following SyncValueUIElements
                    // re-render the number.
                    _valueAsStringDirty = true;
                    SetNotDefaultValue(_value != _defaultValue);

                    // These checks can only fire when unconstrained, since a constrained value was
                    // already clamped. The range then widens to include the value: with max 100, a
                    // write of 250 sets Max to 250 and updates the slider limits.
                    if (_min > _value) Min = _value;
                    if (_max < _value) Max = _value;
                    SyncValueUIElements();

                    // ValueNoCallback passes false here, so widgets still update but no value
                    // event fires.
                    if (doCallback)
                    {
                        _onValueChanged.Invoke(this);
                        if (interactive) _onValueChangedInteractive.Invoke(this);
                        else _onValueChangedNonInteractive.Invoke(this); 
                    }   
                }
                else SyncValueUIElements();
            }
            else if (interactive && value != valueClamped) SyncValueUIElements();
        }

        /// <summary>
        /// Value uses the normal undo option, ValueNoUndo skips undo, and ValueNoCallback
        /// suppresses events; all three share the clamping and sync in InternalSetValue.
        /// </summary>
        public virtual int Value
        {
            get => _value;
            set => InternalSetValue(value);
        }
        public virtual int ValueNoUndo
        {
            get => _value;
            set => InternalSetValue(value, undoOption: UndoOption.Skip);
        }
        public virtual int ValueNoCallback
        {
            get => _value;
            set=> InternalSetValue(value, false);
        }
        public virtual int ValueInteractive
        {
            get => _value;
            set
            {
                // Compares the unclamped input, so a write that clamps back to the current value
                // still fires the begin and end events.
                if (_value == value) return;
                _onBeginInteractiveValueChange.Invoke(this);
                
                // With custom undo, the write uses the normal option. Otherwise, non-override
                // types use Force, so a record is made even when the undo manager is not
                // recording.
                if (useCustomInteractiveUndo) InternalSetValue(value, interactive: true);
                else if (_isOverrideType)
                {
                    // Override types enable the override flag and set the value under one captured
                    // state change. The inner write skips undo, so only that grouped record is
                    // registered.
                    if (undoEnabled)
                    {
                        var stateChange = new ParamIntStateChange(this);
                        stateChange.CaptureBeginState();

                        OverrideEnabled = true;
                        InternalSetValue(value, undoOption: UndoOption.Skip, interactive: true);

                        stateChange.CaptureEndState();
                        UndoManager.RegisterStateChange(stateChange);
                    }
                    else
                    {
                        OverrideEnabled = true;
                        InternalSetValue(value, undoOption: UndoOption.Skip, interactive: true);
                    }
                }
                else InternalSetValue(value, undoOption: UndoOption.Force, interactive: true);

                _onEndInteractiveValueChange.Invoke(this);
            }
        }
        protected UnityEvent<ParamInt> onSyncValueUI = new UnityEvent<ParamInt>();
        public UnityEvent<ParamInt> OnSyncValueUI => onSyncValueUI;
        /// <summary>
        /// Cached text form of the value, rebuilt by RecalcValueAsString only when dirty, so
        /// repeated syncs and registrations reuse one string.
        /// </summary>
        protected bool _valueAsStringDirty = true;
        protected string _valueAsString = "0";

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void RecalcValueAsString()
        {
            if (!_valueAsStringDirty) return;
            _valueAsString = _value.ToString();
            _valueAsStringDirty = false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void SyncValueUIElements()
        {
            // Widget updates are skipped when nothing is registered, but OnSyncValueUI is still
            // invoked on every sync.
            if (_valueUIElementsCount > 0)
            {
                RecalcValueAsString();
                UIUtils.SetSlidersValueWithoutNotify    (_valueSliders, _value, _draggingSliders);
                UIUtils.SetTextsValue                   (_valueTexts, _valueAsString);
                UIUtils.SetInputFieldsValueWithoutNotify(_valueInputFields, _valueAsString);
            }
            onSyncValueUI.Invoke(this);
        }

        protected virtual void OnValueSliderValueChanged(float valueFloat)
        {
            // Slider floats are rounded to the nearest integer, so 7.4 becomes 7.
            int value = Mathf.RoundToInt(valueFloat);
            // A value change with no slider in the dragging set starts the interaction here: it
            // opens the undo record, enables the override flag and fires the begin event.
            // _sliderClickValueChange then stops the next OnBeginSliderDrag from repeating this.
            if (_draggingSliders.Count == 0)
            {
                if(undoEnabled && !useCustomInteractiveUndo)
                {
                    _stateChange = new ParamIntStateChange(this);
                    _stateChange.CaptureBeginState();
                }
                if (_isOverrideType) OverrideEnabled = true;
                _sliderClickValueChange = true;
                _onBeginInteractiveValueChange.Invoke(this);
            }
            // Each step skips undo; the whole interaction becomes one record in OnEndSliderDrag.
            InternalSetValue(value, undoOption: UndoOption.Skip);
        }

        protected virtual void OnBeginSliderDrag(Slider slider)
        {
            if (_draggingSliders.Count == 0)
            {
                // Consumes the flag set by OnValueSliderValueChanged, so one press yields one
                // begin event.
                if(_sliderClickValueChange) _sliderClickValueChange = false;
                else
                {    
                    if(undoEnabled && !useCustomInteractiveUndo)
                    {
                        _stateChange = new ParamIntStateChange(this);
                        _stateChange.CaptureBeginState();
                    }
                    if (_isOverrideType) OverrideEnabled = true;
                    _onBeginInteractiveValueChange.Invoke(this);
                }
            }
            // Added after the empty check, so only the first slider in a drag starts the
            // interaction.
            _draggingSliders.Add(slider);
        }

        protected virtual void OnEndSliderDrag(Slider slider)
        {
            _draggingSliders.Remove(slider);
            // Snaps the released slider to the stored value, which can differ from its position
            // after clamping, rounding or a locked write.
            slider.SetValueWithoutNotify(_value);
            if (_draggingSliders.Count == 0)
            {
                // A record is registered only when the value at release differs from the value
                // captured at begin, so a press that ends where it started adds no undo step.
                if(undoEnabled && !useCustomInteractiveUndo && _stateChange.beginValue != _value)
                {
                    _stateChange.CaptureEndState();
                    UndoManager.RegisterStateChange(_stateChange);
                }
                _onEndInteractiveValueChange.Invoke(this);
            }
        }

        public virtual void RegisterValueSlider(ExtendedSlider slider)
        { 
            // The slider starts with the current value, range and interactable state. Pointer and
            // move events both feed the drag set, so they share one begin/end path.
            UIUtils.RegisterSlider(ref _valueSliders, slider, _value, _min, _max, _interactable, OnValueSliderValueChanged);
            slider.onPointerDown.AddListener(OnBeginSliderDrag);
            slider.onPointerUp.AddListener(OnEndSliderDrag);
            slider.onMoveBegin.AddListener(OnBeginSliderDrag);
            slider.onMoveEnd.AddListener(OnEndSliderDrag);
            // Counted so SyncValueUIElements knows widgets exist; the matching Deregister
            // decrements it.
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
        
        public virtual void RegisterValueText(TMP_Text text)
        {
            // The cached string is refreshed first, so the text starts with the current value.
            RecalcValueAsString();
            UIUtils.RegisterText(ref _valueTexts, text, _valueAsString);
            _valueUIElementsCount++;
        }
        
        public virtual void DeregisterValueText(TMP_Text text)
        {
            UIUtils.DeregisterText(_valueTexts, text);
            _valueUIElementsCount--;
        }
        
        protected virtual void OnValueInputFieldValueChanged(string value)
        {
            // Text that does not parse as an integer is ignored. Valid numbers go through
            // ValueInteractive, with its begin/end events and undo handling.
            if (int.TryParse(value, out int intValue)) ValueInteractive = intValue;
        }

        public virtual void RegisterValueInputField(TMP_InputField inputField)
        {
            RecalcValueAsString();
            UIUtils.RegisterInputField(ref _valueInputFields, inputField, _valueAsString, 
                _interactable, 20, null, OnValueInputFieldValueChanged);
            _valueUIElementsCount++;
        }
        
        public virtual void DeregisterValueInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(_valueInputFields, inputField, onValueChanged: OnValueInputFieldValueChanged);
            _valueUIElementsCount--;
        }
        
        protected override void SyncInteractable()
        {
            base.SyncInteractable();
            // Only sliders and input fields take the interactable state here; registered texts are
            // not touched.
            UIUtils.SetSlidersInteractable(_valueSliders, _interactable);
            UIUtils.SetInputFieldsInteractable(_valueInputFields, _interactable);
        }

        #endregion
        #region Constrain

        protected bool                             _constrained;
        protected HashSet<Toggle>                  _constrainedToggles;
        protected int                              _min          = 0;

        public virtual bool Constrained
        {
            get => _constrained;
            set
            {
                // Only the flag and its toggles change; the current value is clamped on its next
                // write, not here.
                if (_constrained != value)
                {
                    _constrained = value;
                    SyncConstrainedToggles();
                }
            }
        }
        
        protected virtual void SyncConstrainedToggles() => UIUtils.SetTogglesValueWithoutNotify(_constrainedToggles, _constrained);

        protected virtual void OnConstrainedToggleValueChanged(bool value) => Constrained = value;
        
        /// <summary>
        /// Toggles start at the current flag and write back through Constrained.
        /// </summary>
        public virtual void RegisterConstrainedToggle(Toggle toggle) => 
            UIUtils.RegisterToggle(ref _constrainedToggles, toggle, _constrained, true, OnConstrainedToggleValueChanged);
        
        public virtual void DeregisterConstrainedToggle(Toggle toggle) 
            => UIUtils.DeregisterToggle(_constrainedToggles, toggle, OnConstrainedToggleValueChanged);

        #region Min

        protected HashSet<TMP_InputField>          _minInputFields;

        protected virtual void InternalSetMin(int value)
        {
            if (_min != value)
            {
                _min = value;
                // Goes through the Value setter, so raising the value fires events and may record
                // undo; a constrained value of 5 with Min set to 10 becomes 10.
                if (_constrained && _value < _min) Value = _min;
                
                // Slider limits follow the range whether or not it is constrained.
                if (_valueSliders != null) foreach (Slider valueSlider in _valueSliders) valueSlider.minValue = _min;
                
                SyncMinInputFields();
            }
        }
        
        public virtual int Min
        {
            get => _min;
            set => InternalSetMin(value);
        }
        
        protected virtual void SyncMinInputFields() => UIUtils.SetInputFieldsValueWithoutNotify(_minInputFields, _min.ToString());

        protected virtual void OnMinInputFieldValueChanged(string value)
        {
            // Unparsable text restores the field to the current minimum instead of leaving the
            // invalid text.
            if (int.TryParse(value, out int intValue)) InternalSetMin(intValue);
            else SyncMinInputFields();
        }

        public virtual void RegisterMinInputField(TMP_InputField inputField)
        {
            UIUtils.RegisterInputField(ref _minInputFields, inputField, _min.ToString(), 
                _interactable, 20, null, OnMinInputFieldValueChanged);
        }
        
        public virtual void DeregisterMinInputField(TMP_InputField inputField) 
            => UIUtils.DeregisterInputField(_minInputFields, inputField, onValueChanged: OnMinInputFieldValueChanged);

        #endregion

        #region Max

        protected int                              _max          = 100;
        protected HashSet<TMP_InputField>          _maxInputFields;

        public virtual int Max
        {
            get => _max;
            set => InternalSetMax(value);
        }
        protected virtual void InternalSetMax(int value)
        {
            if (_max != value)
            {
                _max = value;
                // Mirrors InternalSetMin: a constrained value of 80 with Max set to 50 becomes 50
                // through the Value setter.
                if (_constrained && _value > _max) Value = _max;
                
                if (_valueSliders != null) foreach (Slider valueSlider in _valueSliders) valueSlider.maxValue = _max;
                
                SyncMaxInputFields();
            }
        }
        protected virtual void SyncMaxInputFields() => UIUtils.SetInputFieldsValueWithoutNotify(_maxInputFields, _max.ToString());
        protected virtual void OnMaxInputFieldValueChanged(string value)
        {
            // Unparsable text restores the field to the current maximum.
            if (int.TryParse(value, out int intValue)) InternalSetMax(intValue);
            else SyncMaxInputFields();
        }

        public virtual void RegisterMaxInputField(TMP_InputField inputField)
        {
            UIUtils.RegisterInputField(ref _maxInputFields, inputField, _max.ToString(), 
                _interactable, 20, null, OnMaxInputFieldValueChanged);
        }
        
        public virtual void DeregisterMaxInputField(TMP_InputField inputField)
            => UIUtils.DeregisterInputField(_maxInputFields, inputField, onValueChanged: OnMaxInputFieldValueChanged);

        #endregion

        #endregion

        protected override void Init()
        {
            base.Init();
            AddTag("ParamInt");
        }

        /// <summary>
        /// Sets value and default together without InternalSetValue, so no events, undo or clamping
        /// occur. The range widens if the initial value falls outside it: 150 raises Max to 300,
        /// and -5 lowers Min to -10.
        /// </summary>
        protected void Init(int value)
        {
            _value = value;
            _defaultValue = value;

            if (_value > _max) _max = _value * 2;
            if (_value < _min) _min = _value * 2;
        }

        /// <summary>
        /// Each constructor forwards to the matching base constructor and then runs Init(value).
        /// </summary>
        public ParamInt (ControllablesSet set, string id,                       string type, string displayName,                int value, 
                         string groupName                     = "",             LevelOption level = LevelOption.Basic) :
                            base(set, id, type, displayName,                          groupName,                    level) 
                            => Init(value);
        public ParamInt (ControllablesSet set, string id,                       string type, string displayName,                int value, 
            string groupName, List<string> altGroupNames,   bool alsoAddToSet, LevelOption level = LevelOption.Basic) :
            base(set, id, type, displayName,                groupName, altGroupNames, alsoAddToSet, level) 
            => Init(value);
        public ParamInt (string id, string type, string displayName,    int value, 
                         LevelOption level = LevelOption.Basic) :
                            base(id, type, displayName                 , level) 
                                => Init(value);
        public ParamInt (ControllablesSetContainer container, string id,        string type, string displayName, int value, 
                         LevelOption level = LevelOption.Basic) :
                            base(container, id, type, displayName,    level) 
                                => Init(value);
        #endregion
    }
}
