using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace CalvoMex
{
    /// <summary>
    /// A class representing a float param
    /// </summary>
    public class ParamFloat : Param
    {
        protected float _defaultValue;

        /// <summary>
        /// Usually sliders are used to update ValuesInteractive, disable this field 
        /// if you don't want them to do that.
        /// </summary>
        public bool disableSliders;

        /// <summary>
        /// Just like all Controllables, ParamFloats support undo/redo. If your onBegin/
        /// onEndInteractiveValueChange callbacks properly update the undo/redo bookmarks, 
        /// you can set this to true and handle it yourself. Otherwise, ValueInteractive
        /// will attempt to update the bookmarks itself. This is useful in situations
        /// where multiple ParamFloats can be changed and u/r bookmarks need updating in 
        /// a central location (see ColorUI.ParamColor for an example).
        /// </summary>
        public bool useCustomInteractiveUndo;

        /// <summary>
        /// The protected value variable.
        /// </summary>
        protected float _value;

        /// <summary>Refers to the count of all the ui elements that are "registered" to this param</summary>
        protected int _valueUIElementsCount;

        /// <summary>Refers to the Slider that represents the current value slider, null by default</summary>
        protected HashSet<Slider> _valueSliders;

        /// <summary>
        /// Since slider OnPointerDown events are usually fired AFTER value change events (for some odd reason)
        /// </summary>
        protected bool _sliderClickValueChange;

        /// <summary>
        /// The state change that represents change in value
        /// </summary>
        protected ParamFloatStateChange _stateChange;

        /// <summary>Refers to the Text that represents the current value, null by default</summary>
        protected HashSet<TMP_Text> _valueTexts;

        /// <summary>Refers to the InputField that represents the current value, null by default</summary>
        protected HashSet<TMP_InputField> _valueInputFields;

        #region Value-Displays

        #region Displays-Value

        /// <summary>
        /// UnityEvent that will be fired whenever the value changes 
        /// via script (ie. this.Value = 4) or through the UI, ANYTIME
        /// the value changes at all
        /// </summary>
        protected UnityEvent<ParamFloat> _onValueChanged = new UnityEvent<ParamFloat>();

        /// <summary>
        /// UnityEvent that will be fired whenever the value is changed 
        /// interactively. It will NOT be called when through script
        /// this.Value = 4; or this.ValueNoCallback = 4; However if called
        /// through ValueInteractive, it will.
        /// </summary>
        protected UnityEvent<ParamFloat> _onValueChangedInteractive = new UnityEvent<ParamFloat>();

        /// <summary>
        /// UnityEvent that will be fired whenever the value is changed 
        /// non-interactively, ie. through script or by dragging a slider.
        /// It will NOT be called when changed through ValueInteractive.
        /// </summary>
        protected UnityEvent<ParamFloat> _onValueChangedNonInteractive = new UnityEvent<ParamFloat>();

        /// <summary>
        /// UnityEvent that will be fired whenever an interactive value change begins
        /// </summary>
        protected UnityEvent<ParamFloat> _onBeginInteractiveValueChange = new UnityEvent<ParamFloat>();

        /// <summary>
        /// UnityEvent that will be fired whenever an interactive value change ends
        /// </summary>
        protected UnityEvent<ParamFloat> _onEndInteractiveValueChange = new UnityEvent<ParamFloat>();

        /// <summary>Whether or not the string value has changed, just to save on precision rounding number</summary>
        protected bool _valueAsStringDirty = true;
        /// <summary>value of this param as a string, rounded to the decimal precision</summary>
        protected string _valueAsString = "0.00";

        /// <summary>The format string used for ToString(precision) calls</summary>
        internal string _precisionString = "F2";

        /// <summary>The decimal precision of ValueAsString</summary>
        protected int _precision = 2;

        /// <summary>
        /// UnityEvent that will be fired anytime UI is synced with value
        /// </summary>
        protected UnityEvent<ParamFloat> onSyncValueUI = new UnityEvent<ParamFloat>();

        /// <summary>
        /// This should theoretically never be more than one, because you can't drag 2 sliders at
        /// the same time, but I do it here just to be more robust.
        /// </summary>
        protected HashSet<Slider> _draggingSliders = new HashSet<Slider>();
        #endregion
        #endregion

        #region Constrained

        /// <summary>
        /// Unity event that is called any time constrained is changed
        /// </summary>
        protected UnityEvent<ParamFloat> _onConstrainedChanged = new UnityEvent<ParamFloat>();

        /// <summary>Whether or not @min and @max are enforced or not</summary>
        protected bool _constrained = false;

        /// <summary> A collection of the UI elements for controlling the constrained, null by default </summary>
        protected HashSet<Toggle> _constrainedToggles;

        #endregion

        #region MinMax

        /// <summary>
        /// Unity event that is called any time min is changed
        /// </summary>
        protected UnityEvent<ParamFloat> _onMinChanged = new UnityEvent<ParamFloat>();

        /// <summary>
        /// Unity event that is called any time max is changed
        /// </summary>
        protected UnityEvent<ParamFloat> _onMaxChanged = new UnityEvent<ParamFloat>();

        /// <summary>Refers to the default minimum value for this param (used to determine Min.NotDefault)</summary>
        protected float _defaultMin = 0f;

        /// <summary>Refers to the current min for this param</summary>
        protected float _min = 0f;

        /// <summary>Refers to the default maximum value for this param (used to determine Max.NotDefault)</summary>
        protected float _defaultMax = 1f;

        /// <summary>Refers to the current max for this param</summary>
        protected float _max = 1f;

        /// <summary>All the min input fields</summary>
        protected HashSet<TMP_InputField> _minInputFields;

        /// <summary>All the max input fields</summary>
        protected HashSet<TMP_InputField> _maxInputFields;
        #endregion

        #region Implementations
        /// <summary>Gets an instant State change from this param, ie. with the current value as beginValue and endValue (to avoid null errors)</summary>
        public override StateChange GetInstantStateChange()
        {
            return new ParamFloatStateChange(this, _value, _value);
        }


        /// <summary>
        /// The value type of this param (20)
        /// </summary>
        public override int ValueType
        {
            get
            {
                return 20;
            }
        }

        /// <summary>
        /// Outputs Json for saving
        /// </summary>
        protected override UltimateUtilities.JSONClass InternalStoreJSON()
        {
            var jc = base.InternalStoreJSON();
            jc["value"].AsFloat = _value;
            // Min and max are written only when they differ from their defaults, which keeps saved
            // data small; a restore then keeps the current bounds for any missing key.
            if (_min != _defaultMin) jc["min"].AsFloat = _min;
            if (_max != _defaultMax) jc["max"].AsFloat = _max;
            return jc;
        }

        /// <summary>
        /// Restore JSON
        /// </summary>
        protected override void InternalRestoreFromJSON(UltimateUtilities.JSONClass jc, bool setMissingToDefault)
        {
            base.InternalRestoreFromJSON(jc, setMissingToDefault);

            if (jc != null)
            {
                // Bounds are restored before the value so clamping and auto-widening in
                // InternalSetValue apply to the restored range.
                if (jc["min"] != null) InternalSetMin(jc["min"].AsFloat);
                if (jc["max"] != null) InternalSetMax(jc["max"].AsFloat);
                if (jc["value"] != null)
                {
                    this.Value = jc["value"].AsFloat;
                }
                else
                {
                    // A missing value is reset to the default only when setMissingToDefault is
                    // true; otherwise the current value is left as it is.
                    if (setMissingToDefault) this.Value = _defaultValue;
                }
            }
            else
            {
                if (setMissingToDefault) this.Value = _defaultValue;
            }
        }
        #endregion


        /// <summary>
        /// Set <see cref="DefaultValue"/> to the current value.
        /// </summary>
        public override void SetDefaultFromCurrent()
        {
            this.DefaultValue = this._value;
        }

        /// <summary>
        /// Sets the current value to <see cref="DefaultValue"/>, and sets OverrideEnabled
        /// to <see cref="Param._defaultOverrideEnabled"/> if <see cref="Param._isOverrideType"/>
        /// </summary>
        public override void SetValueToDefault()
        {
            this.Value = this._defaultValue;
            if (_isOverrideType) this.OverrideEnabled = _defaultOverrideEnabled;
        }

        /// <summary>
        /// Sets the Value to DefaultValue interactively (uses ValueInteractive)
        /// </summary>
        public override void SetValueToDefaultInteractive()
        {
            if (_isOverrideType && !useCustomInteractiveUndo && undoEnabled)
            {
                // No undo entry is made when value and override flag already match their defaults.
                if (_value != _defaultValue || _overrideEnabled != _defaultOverrideEnabled)
                {
                    var before = new ParamFloatStateChange(this);
                    before.CaptureBeginState();
                    this.Value = _defaultValue;
                    this.OverrideEnabled = _defaultOverrideEnabled;
                    before.CaptureEndState();
                    UndoManager.RegisterStateChange(before);
                }
            }
            else
            {
                this.ValueInteractive = _defaultValue;
                if (_isOverrideType) this.OverrideEnabled = _defaultOverrideEnabled;
            }
        }

        /// <summary>
        /// Gets or sets the default value of this parameter.
        /// </summary>
        /// <remarks>
        /// Accodring to IEEE 754 doubles can contain 15-17 digits of precision, however
        /// Unity doesn't really use these, so it limits in some cases.
        /// 
        /// References:
        /// - https://stackoverflow.com/a/38593149/2373034
        /// - http://www.cplusplus.com/forum/beginner/264590/
        /// 
        /// int	4 bytes -2147483648 to 2147483647
        /// float	4 bytes	Precision of 6 or 9 digits (implimentation independant)
        /// double	8 bytes	Precision of 15 or 17 digits (implimentation independant)
        /// Vector3	4 floats
        /// float   -3 to +38 (F28)
        /// double  -14 to +308 (D323)
        /// </remarks>
        public virtual float DefaultValue
        {
            get => _defaultValue;
            set
            {
                // The default is rounded just like the value, so the NotDefault equality check
                // compares like with like.
                float tempValue = (float)System.Math.Round(value, _precision, MidpointRounding.AwayFromZero);
                if (_defaultValue != tempValue)
                {
                    _defaultValue = tempValue;
                    SetNotDefaultValue(!(this._value == this._defaultValue));
                }
            }
        }

        /// <summary>
        /// UnityEvent that will be fired whenever the value changes 
        /// via script (ie. this.Value = 4) or through the UI
        /// </summary>
        public UnityEvent<ParamFloat> OnValueChanged { get => _onValueChanged; }

        /// <summary>
        /// UnityEvent that will be fired whenever the value is changed 
        /// interactively
        /// </summary>
        public UnityEvent<ParamFloat> OnValueChangedInteractive { get => _onValueChangedInteractive; }

        /// <summary>
        /// UnityEvent that will be fired whenever the value is changed 
        /// non-interactively
        /// </summary>
        public UnityEvent<ParamFloat> OnValueChangedNonInteractive { get => _onValueChangedNonInteractive; }

        /// <summary>
        /// UnityEvent that will be fired whenever an interactive value change begins
        /// </summary>
        public UnityEvent<ParamFloat> OnBeginInteractiveValueChange { get => _onBeginInteractiveValueChange; }

        /// <summary>
        /// UnityEvent that will be fired whenever an interactive value change ends
        /// </summary>
        public UnityEvent<ParamFloat> OnEndInteractiveValueChange { get => _onEndInteractiveValueChange; }


        /// <summary>
        /// Internal method to set this.value, with options for callbacks and undo/redo
        /// </summary>
        /// <param name="value"></param>
        /// <param name="doCallback"></param>
        /// <param name="undoOption"></param>
        /// <param name="interactive"></param>
        protected virtual void InternalSetValue(float value, bool doCallback = true, CalvoMex.Controllable.UndoOption undoOption = Controllable.UndoOption.Normal, bool interactive = false)
        {

            // The incoming value is rounded to _precision before any comparison, so with precision
            // 2, 0.125 becomes 0.13 and 0.124 becomes 0.12; every stored value is already rounded,
            // which is what makes the != check below meaningful.
            float newValue = (float)System.Math.Round(value, _precision, MidpointRounding.AwayFromZero);
            if (_constrained)
            {

                if (newValue < _min) newValue = _min;
                else if (newValue > _max) newValue = _max;
            }
            // Setting the same rounded value again does nothing: no undo entry, no callbacks and
            // no UI sync, so repeated slider events at one position cost nothing.
            if (_value != newValue)
            {
                if (!this.Locked)
                {
                    if (this.undoEnabled && undoOption != Controllable.UndoOption.Skip)
                    {
                        // Undo is recorded only when forced or when the UndoManager is recording
                        // or capturing this param; a plain script assignment outside those modes
                        // changes the value without a bookmark.
                        if (
                            undoOption == Controllable.UndoOption.Force
                            || UndoManager.IsRecording || (UndoManager.IsCapturing && UndoManager.IsCapturingParam(this))
                        ) UndoManager.RegisterStateChange(new ParamFloatStateChange(this, _value, newValue));
                    }
                    // The state change above must be built before _value is overwritten, because
                    // it takes the old value as its begin value.
                    _value = newValue;
                    _valueAsStringDirty = true;
                    // NotDefault is recomputed on every real change, since the new value may equal
                    // the default again.
                    SetNotDefaultValue(!(this._value == this._defaultValue));

                    // Set the min or max automatically if value goes over them
                    if (_min > _value) Min = _value;
                    if (_max < _value) Max = _value;

                    // trigger any associated callbacks
                    SyncValueUIElements();
                    if (doCallback) // send the callback if doCallback = true
                    {
                        _onValueChanged.Invoke(this);
                        if (interactive)
                            this._onValueChangedInteractive.Invoke(this);
                        else
                            this._onValueChangedNonInteractive.Invoke(this);
                    }
                }
                else
                {
                    // A locked param keeps its value, but the UI is resynced so a slider or field
                    // the user moved snaps back to the stored value.
                    SyncValueUIElements();
                }
            }
            else if (interactive && value != newValue)
            {
                SyncValueUIElements();
            }
        }

        /// <summary>
        /// Gets or sets the value of this parameter.
        /// </summary>
        /// <value></value>
        public virtual float Value
        {
            get => _value;
            set => this.InternalSetValue(value, true);
        }

        /// <summary>
        /// Set or get the value, but do not register any undo bookmarks
        /// </summary>
        public virtual float ValueNoUndo
        {
            get => _value;
            set => this.InternalSetValue(value, true, CalvoMex.Controllable.UndoOption.Skip);
        }

        /// <summary>
        /// Set or get the value, but do not trigger any callbacks
        /// </summary>
        public virtual float ValueNoCallback
        {
            get => _value;
            set => this.InternalSetValue(value, false);
        }

        /// <summary>
        /// Set the value interactively, firing the begin/end interactive callbacks and handling undo/redo
        /// </summary>
        public virtual float ValueInteractive
        {
            get => _value;
            set
            {
                // This compares against the raw, unrounded input, so begin and end still fire when
                // the input rounds to the current value; InternalSetValue then only resyncs the
                // UI.
                if (_value != value)
                {
                    _onBeginInteractiveValueChange.Invoke(this);
                    // With custom undo the caller's begin and end handlers are expected to manage
                    // bookmarks, so Normal undo is used here and registers only if the UndoManager
                    // is recording.
                    if (this.useCustomInteractiveUndo)
                        this.InternalSetValue(value, true, interactive: true);
                    else if (_isOverrideType)
                    {
                        if (undoEnabled)
                        {
                            // Override types record the value and the OverrideEnabled flag as one
                            // state change, so a single undo restores both; the value set itself
                            // skips undo to avoid a second entry.
                            var before = new ParamFloatStateChange(this);
                            before.CaptureBeginState();
                            this.OverrideEnabled = true;
                            this.InternalSetValue(value, true, CalvoMex.Controllable.UndoOption.Skip, true);
                            before.CaptureEndState();
                            UndoManager.RegisterStateChange(before);
                        }
                        else
                        {
                            // With undo disabled on an override type, OverrideEnabled and the value
                            // are set here without any undo entry.
                            this.OverrideEnabled = true;
                            this.InternalSetValue(value, true, CalvoMex.Controllable.UndoOption.Skip, true);
                        }
                    }
                    else
                        this.InternalSetValue(value, true, CalvoMex.Controllable.UndoOption.Force, true);
                    _onEndInteractiveValueChange.Invoke(this);
                }
            }
        }


        /// <summary>
        /// Get or set the precision level for this parameter in decimal
        /// </summary>
        public virtual int Precision
        {
            get => _precision;
            set
            {
                if (_precision != value)
                {
                    // The default, value, min and max are re-rounded after the change, so lowering
                    // precision from 2 to 0 turns 0.75 into 1; the value change fires callbacks
                    // and may register undo.
                    _precision = value;
                    _precisionString = "F" + _precision.ToString();
                    _valueAsStringDirty = true;
                    DefaultValue = this._defaultValue;
                    this.InternalSetValue(this._value);
                    InternalSetMin(_min);
                    InternalSetMax(_max);
                }
            }
        }

        /// <summary>
        /// Returns the UnityEvent that will be fired anytime UI is synced with value
        /// </summary>
        public UnityEvent<ParamFloat> OnSyncValueUI { get => onSyncValueUI; }

        /// <summary>
        /// Syncs value as a string slot
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void RecalcValueAsString()
        {
            // The string is rebuilt only when the value or precision changed, so frequent UI syncs
            // don't format the float again.
            if (_valueAsStringDirty)
            {
                _valueAsString = _value.ToString(_precisionString);
                _valueAsStringDirty = false;
            }
        }

        /// <summary>
        /// Syncs all UI elements for this param, ie. valueSlider, valueTexts
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void SyncValueUIElements()
        {
            // Formatting is skipped when nothing is registered, but onSyncValueUI still fires, so
            // listeners stay in step without registered elements.
            if (_valueUIElementsCount > 0)
            {
                RecalcValueAsString();
                // Sliders being dragged are passed in so they are not pushed back while the user
                // holds them.
                UIUtils.SetSlidersValueWithoutNotify(_valueSliders, _value, _draggingSliders);
                UIUtils.SetTextsValue(_valueTexts, _valueAsString);
                UIUtils.SetInputFieldsValueWithoutNotify(_valueInputFields, _valueAsString);
            }
            onSyncValueUI.Invoke(this);
        }

        /// <summary>
        /// callback for when the value slider has it's value changed
        /// </summary>
        /// <param name="value"></param>
        protected virtual void OnValueSliderValueChanged(float value)
        {
            // A value change with no drag in progress is treated as the start of a click, because
            // the pointer-down event usually arrives after this change; the flag stops
            // OnBeginSliderDrag from starting a second interaction.
            if (_draggingSliders.Count == 0)
            {
                if (undoEnabled && !useCustomInteractiveUndo)
                {
                    this._stateChange = new ParamFloatStateChange(this);
                    this._stateChange.CaptureBeginState();
                }
                if (_isOverrideType) OverrideEnabled = true;
                _sliderClickValueChange = true;
                _onBeginInteractiveValueChange.Invoke(this);
            }
            // Slider changes pass through as non-interactive; undo for the whole drag is
            // registered at the end from _stateChange.
            this.InternalSetValue(value, true);
        }

        /// <summary>
        /// callback for when the value begins to drag
        /// </summary>
        /// <param name="slider">The slider that is being dragged</param>
        protected virtual void OnBeginSliderDrag(Slider slider)
        {
            // Begin logic runs only for the first slider to start dragging; later ones only join
            // the set.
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
                        this._stateChange = new ParamFloatStateChange(this);
                        this._stateChange.CaptureBeginState();
                    }
                    if (_isOverrideType) OverrideEnabled = true;
                    _onBeginInteractiveValueChange.Invoke(this);
                }
            }
            _draggingSliders.Add(slider);
        }

        /// <summary>
        /// callback for when the value ends to drag
        /// </summary>
        /// <param name="slider">The slider that is being used</param>
        protected virtual void OnEndSliderDrag(Slider slider)
        {
            _draggingSliders.Remove(slider);
            // Once released, the slider snaps to the rounded or clamped stored value, since
            // updates were withheld from it while it was dragged.
            slider.SetValueWithoutNotify(this._value);
            if (_draggingSliders.Count == 0)
            {
                // A drag that ends at its starting value registers no undo entry, though the end
                // callback still fires to balance the begin.
                if (undoEnabled && !useCustomInteractiveUndo && _stateChange.beginValue != _value)
                {
                    _stateChange.CaptureEndState();
                    UndoManager.RegisterStateChange(_stateChange);
                }
                _onEndInteractiveValueChange.Invoke(this);
            }
        }

        /// <summary>
        /// Register a slider to this parameter
        /// </summary>
        public virtual void RegisterValueSlider(UltimateUtilities.ExtendedSlider slider)
        {
            UIUtils.RegisterSlider(
                ref _valueSliders, slider, _value, _min, _max,
                _interactable && !disableSliders, OnValueSliderValueChanged
            );
            slider.onPointerDown.AddListener(this.OnBeginSliderDrag);
            slider.onPointerUp.AddListener(this.OnEndSliderDrag);
            slider.onMoveBegin.AddListener(this.OnBeginSliderDrag);
            slider.onMoveEnd.AddListener(this.OnEndSliderDrag);
            // The element count gates SyncValueUIElements; every register must be matched by one
            // deregister or the count drifts.
            _valueUIElementsCount++;
        }

        /// <summary>
        /// Deregister a slider from this parameter
        /// </summary>
        public virtual void DeregisterValueSlider(UltimateUtilities.ExtendedSlider slider)
        {
            UIUtils.DeregisterSlider(_valueSliders, slider, OnValueSliderValueChanged);
            slider.onPointerDown.RemoveListener(this.OnBeginSliderDrag);
            slider.onPointerUp.RemoveListener(this.OnEndSliderDrag);
            slider.onMoveBegin.RemoveListener(this.OnBeginSliderDrag);
            slider.onMoveEnd.RemoveListener(this.OnEndSliderDrag);
            _valueUIElementsCount--;
        }

        /// <summary>
        /// Register a text element (Textmeshpro) to this parameter
        /// </summary>
        public virtual void RegisterValueText(TMP_Text text)
        {
            RecalcValueAsString();
            UIUtils.RegisterText(ref _valueTexts, text, _valueAsString);
            _valueUIElementsCount++;
        }

        /// <summary>
        /// Deregister a text element (Textmeshpro) from this parameter
        /// </summary>
        public virtual void DeregisterValueText(TMP_Text text)
        {
            UIUtils.DeregisterText(_valueTexts, text);
            _valueUIElementsCount--;
        }

        /// <summary>
        /// callback for when the value input field has it's value changed
        /// </summary>
        /// <param name="value"></param>
        protected virtual void OnValueInputFieldValueChanged(string value)
        {
            // Text that does not parse is discarded and the fields are rewritten with the current
            // value.
            if (float.TryParse(value, out float floatValue)) ValueInteractive = floatValue;
            else SyncValueUIElements();
        }

        /// <summary>
        /// Register an input field (Textmeshpro) element to this parameter
        /// </summary>
        public virtual void RegisterValueInputField(TMP_InputField inputField)
        {
            RecalcValueAsString();
            UIUtils.RegisterInputField(
                ref _valueInputFields, inputField,
                _valueAsString, _interactable, 20, null, OnValueInputFieldValueChanged
            );
            _valueUIElementsCount++;
        }

        /// <summary>
        /// Deregister an input field (Textmeshpro) element from this parameter
        /// </summary>
        public virtual void DeregisterValueInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(
                _valueInputFields, inputField, null, OnValueInputFieldValueChanged
            );
            _valueUIElementsCount--;
        }

        /// <summary>
        /// Syncs the interactable state of all sliders, button and input fields.
        /// </summary>
        protected override void SyncInteractable()
        {
            base.SyncInteractable();
            UIUtils.SetSlidersInteractable(_valueSliders, _interactable && !disableSliders);
            UIUtils.SetInputFieldsInteractable(_valueInputFields, _interactable);
        }

        #region Constrained

        /// <summary>
        /// onConstainedChanged unity event getter
        /// </summary>
        public UnityEvent<ParamFloat> OnConstrainedChanged { get => _onConstrainedChanged; }

        /// <summary>Set/Get whether this parameter should be constrained to @max and @min</summary>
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

        /// <summary>Syncs all the Constrained toggles to the value of _constrained</summary>
        protected virtual void SyncConstrainedToggles()
        {
            UIUtils.SetTogglesValueWithoutNotify(_constrainedToggles, _constrained);
        }

        /// <summary>Call back for when any registered constrained toggle triggers it's OnValueChanged</summary>
        protected virtual void OnConstrainedToggleValueChanged(bool value)
        {
            Constrained = value;
        }

        /// <summary>Registers a toggle UI element to act as a controller for Constrained</summary>
        /// <param name="toggle">The UnityEngine.UI.Toggle</param>
        public virtual void RegisterConstrainedToggle(Toggle toggle)
        {
            UIUtils.RegisterToggle(
                ref _constrainedToggles, toggle, _constrained, true,
                OnConstrainedToggleValueChanged
            );
        }

        /// <summary>Deregisters a toggle UI element as a controller for Constrained</summary>
        /// <param name="toggle">The UnityEngine.UI.Toggle</param>
        public virtual void DeregisterConstrainedToggle(Toggle toggle)
        {
            UIUtils.DeregisterToggle(_constrainedToggles, toggle, OnConstrainedToggleValueChanged);
        }

        #endregion

        #region MinMax

        /// <summary>
        /// onMinChanged unity event getter
        /// </summary>
        public UnityEvent<ParamFloat> OnMinChanged { get => _onMinChanged; }

        /// <summary>
        /// Internal method to set _min to value, with self-correcting methods. Used
        /// for programatically changing _min.
        /// </summary>
        /// <param name="value"></param>
        protected virtual void InternalSetMin(float value)
        {
            float tempValue = (float)System.Math.Round(value, _precision, MidpointRounding.AwayFromZero);
            if (_min != tempValue)
            {
                _min = tempValue;

                // Self-correcting measures
                if (this._constrained && _value < _min) Value = _min;

                if (_valueSliders != null)
                    foreach (Slider slider in _valueSliders)
                        slider.minValue = _min;

                SyncMinInputFields();
                _onMinChanged.Invoke(this);
            }
        }

        /// <summary>
        /// Get or set the absolute minimum value for this parameter. Usually used
        /// in cojunction with OnConstrainedChanged and OnMinChanged
        /// </summary>
        /// <value></value>
        public virtual float Min
        {
            get => _min;
            set
            {
                InternalSetMin(value);
                // The public setter also moves the default, so a later Min is not stored as
                // non-default in JSON; InternalSetMin leaves the default alone for restores and
                // user input.
                this._defaultMin = _min;
            }
        }

        /// <summary>
        /// Syncs the text of the min InputFields
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected virtual void SyncMinInputFields()
        {
            UIUtils.SetInputFieldsValueWithoutNotify(_minInputFields, _min.ToString(_precisionString));
        }

        /// <summary>
        /// callback for when the min input field has it's value changed
        /// </summary>
        /// <param name="value"></param>
        protected virtual void OnMinInputFieldValueChanged(string value)
        {
            if (float.TryParse(value, out float floatValue)) InternalSetMin(floatValue);
            else SyncMinInputFields();
        }

        /// <summary>
        /// Register an input field (Textmeshpro) element to this parameter, this 
        /// InputField allows for setting the min value of this parameter
        /// </summary>
        public virtual void RegisterMinInputField(TMP_InputField inputField)
        {
            UIUtils.RegisterInputField(
                ref _minInputFields, inputField,
                _min.ToString(_precisionString), _interactable, 20, null, OnMinInputFieldValueChanged
            );
        }

        /// <summary>
        /// Deregister an input field (Textmeshpro) element to this parameter , this 
        /// InputField allows for setting the min value of this parameter
        /// </summary>
        public virtual void DeregisterMinInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(
                _minInputFields, inputField, null, OnMinInputFieldValueChanged
            );
        }

        /// <summary>
        /// onMaxChanged unity event getter
        /// </summary>
        public UnityEvent<ParamFloat> OnMaxChanged { get => _onMaxChanged; }

        /// <summary>
        /// Internal method to set _max to value, with self-correcting methods. Used
        /// for programatically changing _max.
        /// </summary>
        /// <param name="value"></param>
        protected virtual void InternalSetMax(float value)
        {
            float tempValue = (float)System.Math.Round(value, _precision, MidpointRounding.AwayFromZero);
            if (_max != tempValue)
            {
                _max = tempValue;

                // Self-correcting measures
                if (this._constrained && _value > _max) Value = _max;

                if (_valueSliders != null)
                    foreach (Slider slider in _valueSliders)
                        slider.maxValue = _max;

                SyncMaxInputFields();
                _onMaxChanged.Invoke(this);
            }
        }

        /// <summary>
        /// Get or set the absolute maximum value for this parameter. Usually used
        /// in cojunction with OnConstrainedChanged and OnMaxChanged
        /// </summary>
        /// <value></value>
        public virtual float Max
        {
            get => _max;
            set
            {
                InternalSetMax(value);
                // As with Min, the public setter also makes the new max the default;
                // InternalSetMax does not.
                this._defaultMax = _max;
            }
        }

        /// <summary>
        /// Syncs the text of the max InputFields
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected virtual void SyncMaxInputFields()
        {
            UIUtils.SetInputFieldsValueWithoutNotify(_maxInputFields, _max.ToString(_precisionString));
        }

        /// <summary>
        /// callback for when the max input field has it's value changed
        /// </summary>
        /// <param name="value"></param>
        protected virtual void OnMaxInputFieldValueChanged(string value)
        {
            if (float.TryParse(value, out float floatValue)) InternalSetMax(floatValue);
            else SyncMaxInputFields();
        }

        /// <summary>
        /// Register an input field (Textmeshpro) element to this parameter, this 
        /// InputField allows for setting the max value of this parameter
        /// </summary>
        public virtual void RegisterMaxInputField(TMP_InputField inputField)
        {
            UIUtils.RegisterInputField(
                ref _maxInputFields, inputField,
                _max.ToString(_precisionString), _interactable, 20, null, OnMaxInputFieldValueChanged
            );
        }

        /// <summary>
        /// Deregister an input field (Textmeshpro) element to this parameter , this 
        /// InputField allows for setting the max value of this parameter
        /// </summary>
        public virtual void DeregisterMaxInputField(TMP_InputField inputField)
        {
            UIUtils.DeregisterInputField(
                _maxInputFields, inputField, null, OnMaxInputFieldValueChanged
            );
        }

        #endregion

        // Constructors (we dont want defaults, because they could potentially mess with other constructors)
        #region Constructors

        /// <summary>
        /// Base initialization called by all constructors.
        /// </summary>
        protected override void Init()
        {
            // The base Init must run first so the base state exists before the tag is added.
            base.Init(); // THIS IS IMPORTANT
            AddTag("ParamFloat");
        }

        /// <summary>
        /// Initializes the value and precision, widening min/max to fit the value.
        /// </summary>
        protected void Init(float value, int precision)
        {
            _precision = precision;
            _precisionString = "F" + _precision.ToString();
            float tempValue = (float)System.Math.Round(value, _precision, MidpointRounding.AwayFromZero);
            _value = tempValue;
            _defaultValue = tempValue;
            // The range is widened to twice the initial value, so with defaults 0..1 a value of 3
            // gives max 6, and a value of -2 gives min -4; both become the defaults.
            if (_value * 2 > _max)
            {
                _max = _value * 2;
                _defaultMax = _max;
            }
            if (_value * 2 < _min)
            {
                _min = _value * 2;
                _defaultMin = _min;
            }
        }

        /// <summary>
        /// Main constructor
        /// </summary>
        /// <param name="set"></param>
        /// <param name="id"></param>
        /// <param name="type"></param>
        /// <param name="displayName"></param>
        /// <param name="groupName"></param>
        /// <param name="value"></param>
        public ParamFloat(ControllablesSet set, string id, string type, string displayName, float value,
        int precision = 2, string groupName = "", Controllable.LevelOption level = Controllable.LevelOption.Basic) : base(set, id, type, displayName, groupName, level)
        {
            Init(value, precision);
        }

        /// <summary>
        /// Alternative main constructor, with more options regarding groupNames
        /// </summary>
        /// <param name="set"></param>
        /// <param name="id"></param>
        /// <param name="type"></param>
        /// <param name="displayName"></param>
        /// <param name="groupName"></param>
        /// <param name="value"></param>
        public ParamFloat(ControllablesSet set, string id, string type, string displayName, float value,
        int precision, string groupName, List<String> altGroupNames, bool alsoAddToSet, Controllable.LevelOption level = Controllable.LevelOption.Basic) : base(set, id, type, displayName, groupName, altGroupNames, alsoAddToSet, level)
        {
            Init(value, precision);
        }

        /// <summary>
        /// Alternative constructor without pre-determined ControllablesSet
        /// </summary>
        /// <param name="id"></param>
        /// <param name="type"></param>
        /// <param name="displayName"></param>
        /// <param name="value"></param>
        public ParamFloat(string id, string type, string displayName, float value,
        int precision = 2, Controllable.LevelOption level = Controllable.LevelOption.Basic) : base(id, type, displayName, level)
        {
            Init(value, precision);
        }

        internal ParamFloat(ControllablesSetContainer container, string id, string type, string displayName,
        float value, int precision = 2, Controllable.LevelOption level = Controllable.LevelOption.Basic) : base(container, id, type, displayName, level)
        {
            Init(value, precision);
        }

        #endregion

    }
}
