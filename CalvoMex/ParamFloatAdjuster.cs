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
    /// A class representing a float adjuster param, with a value between -1 and 1
    /// </summary>
    public class ParamFloatAdjuster : Param
    {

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

        #region Value-Displays

        #region Displays-Value

        /// <summary>
        /// UnityEvent that will be fired whenever the value changes 
        /// via script (ie. this.Value = 4) or through the UI, ANYTIME
        /// the value changes at all
        /// </summary>
        protected UnityEvent<ParamFloatAdjuster> _onValueChanged = new UnityEvent<ParamFloatAdjuster>();

        /// <summary>
        /// UnityEvent that will be fired whenever the value is changed 
        /// interactively. It will NOT be called when through script
        /// this.Value = 4; or this.ValueNoCallback = 4; However if called
        /// through ValueInteractive, it will.
        /// </summary>
        protected UnityEvent<ParamFloatAdjuster> _onValueChangedInteractive = new UnityEvent<ParamFloatAdjuster>();

        /// <summary>
        /// UnityEvent that will be fired whenever the value is changed 
        /// non-interactively, ie. through script or by dragging a slider.
        /// It will NOT be called when changed through ValueInteractive.
        /// </summary>
        protected UnityEvent<ParamFloatAdjuster> _onValueChangedNonInteractive = new UnityEvent<ParamFloatAdjuster>();

        /// <summary>
        /// UnityEvent that will be fired whenever an interactive value change begins
        /// </summary>
        protected UnityEvent<ParamFloatAdjuster> _onBeginInteractiveValueChange = new UnityEvent<ParamFloatAdjuster>();

        /// <summary>
        /// UnityEvent that will be fired whenever an interactive value change ends
        /// </summary>
        protected UnityEvent<ParamFloatAdjuster> _onEndInteractiveValueChange = new UnityEvent<ParamFloatAdjuster>();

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
        protected UnityEvent<ParamFloatAdjuster> onSyncValueUI = new UnityEvent<ParamFloatAdjuster>();

        /// <summary>
        /// This should theoretically never be more than one, because you can't drag 2 sliders at
        /// the same time, but I do it here just to be more robust.
        /// </summary>
        protected HashSet<Slider> _draggingSliders = new HashSet<Slider>();
        #endregion
        #endregion

        /// <summary>
        /// The value type of this param (26)
        /// </summary>
        public override int ValueType
        {
            get
            {
                return ValueTypeFloatAdjuster;
            }
        }

        /// <summary>Adjusters have no instant State change, always returns null</summary>
        public override StateChange GetInstantStateChange()
        {
            return null;
        }

        /// <summary>
        /// Does nothing, the default of an adjuster is always 0.
        /// </summary>
        public override void SetDefaultFromCurrent() { }
        /// <summary>
        /// Sets the current value to 0
        /// </summary>
        public override void SetValueToDefault()
        {
            this.Value = 0f;
        }

        /// <summary>
        /// Sets the Value to 0f interactively (uses ValueInteractive)
        /// </summary>
        public override void SetValueToDefaultInteractive()
        {
            this.ValueInteractive = 0f;
        }

        /// <summary>
        /// UnityEvent that will be fired whenever the value changes 
        /// via script (ie. this.Value = 4) or through the UI
        /// </summary>
        public UnityEvent<ParamFloatAdjuster> OnValueChanged { get => _onValueChanged; }

        /// <summary>
        /// UnityEvent that will be fired whenever the value is changed 
        /// interactively
        /// </summary>
        public UnityEvent<ParamFloatAdjuster> OnValueChangedInteractive { get => _onValueChangedInteractive; }

        /// <summary>
        /// UnityEvent that will be fired whenever the value is changed 
        /// non-interactively
        /// </summary>
        public UnityEvent<ParamFloatAdjuster> OnValueChangedNonInteractive { get => _onValueChangedNonInteractive; }

        /// <summary>
        /// UnityEvent that will be fired whenever an interactive value change begins
        /// </summary>
        public UnityEvent<ParamFloatAdjuster> OnBeginInteractiveValueChange { get => _onBeginInteractiveValueChange; }

        /// <summary>
        /// UnityEvent that will be fired whenever an interactive value change ends
        /// </summary>
        public UnityEvent<ParamFloatAdjuster> OnEndInteractiveValueChange { get => _onEndInteractiveValueChange; }


        /// <summary>
        /// Internal method to set this.value, clamped between -1 and 1, with an option for callbacks
        /// </summary>
        /// <param name="value"></param>
        /// <param name="doCallback"></param>
        /// <param name="interactive"></param>
        protected virtual void InternalSetValue(float value, bool doCallback = true, bool interactive = false)
        {

            // The value is rounded to _precision and then clamped to [-1, 1]; for example 1.004 at
            // precision 2 rounds to 1.00 and 1.7 clamps to 1.
            float newValue = (float)System.Math.Round(value, _precision, MidpointRounding.AwayFromZero);
            if (newValue < -(1f)) { newValue = -(1f); }
            else if (newValue > 1f) { newValue = 1f; }
            // Unlike ParamFloat, no undo is ever registered here; adjusters are transient, and
            // GetInstantStateChange returns null.
            if (_value != newValue)
            {
                if (!this.Locked)
                {
                    _value = newValue;
                    _valueAsStringDirty = true;
                    // The default of an adjuster is fixed at 0, so NotDefault simply means the
                    // value is not zero.
                    SetNotDefaultValue(!(this._value == 0f));
                    SyncValueUIElements();
                    if (doCallback) // send the callback if doCallback = true
                    {
                        _onChanged.Invoke(this);
                        _onValueChanged.Invoke(this);
                        if (interactive)
                            this._onValueChangedInteractive.Invoke(this);
                        else
                            this._onValueChangedNonInteractive.Invoke(this);
                    }
                }
                else
                {
                    // A locked adjuster keeps its value and resyncs the UI so the slider returns
                    // to the stored value.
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
            set => InternalSetValue(value);
        }

        /// <summary>
        /// Set or get the value, but do not trigger any callbacks
        /// </summary>
        public virtual float ValueNoCallback
        {
            get => _value;
            set => InternalSetValue(value, false);
        }

        /// <summary>
        /// Set the value interactively, firing the begin/end interactive callbacks
        /// </summary>
        public virtual float ValueInteractive
        {
            get => _value;
            set
            {
                // This compares the raw input, so an input that rounds to the current value still
                // fires begin and end.
                if (_value != value)
                {
                    _onBeginInteractiveValueChange.Invoke(this);
                    this.InternalSetValue(value, true, true);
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
                    _precision = value;
                    _precisionString = "F" + _precision.ToString();
                    _valueAsStringDirty = true;
                    // Re-rounds the current value at the new precision; callbacks fire if the
                    // value changes.
                    InternalSetValue(this._value);
                }
            }
        }

        /// <summary>
        /// Returns the UnityEvent that will be fired anytime UI is synced with value
        /// </summary>
        public UnityEvent<ParamFloatAdjuster> OnSyncValueUI { get => onSyncValueUI; }

        /// <summary>
        /// Syncs value as a string slot
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void RecalcValueAsString()
        {
            if (_valueAsStringDirty)
            {
                _valueAsString = _value.ToString(_precisionString);
                _valueAsStringDirty = false;
            }
        }

        /// <summary>
        /// Syncs all UI elements for this param, ie. valueSlider
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void SyncValueUIElements()
        {
            // Only sliders are kept in sync here; the string is still recalculated but no text or
            // input field uses it in this class.
            if (_valueUIElementsCount > 0)
            {
                RecalcValueAsString();
                UIUtils.SetSlidersValueWithoutNotify(_valueSliders, _value, _draggingSliders);
            }
            onSyncValueUI.Invoke(this);
        }

        /// <summary>
        /// callback for when the value slider has it's value changed
        /// </summary>
        /// <param name="value"></param>
        protected virtual void OnValueSliderValueChanged(float value)
        {
            // With no drag in progress, a value change marks the start of a click, because the
            // pointer-down event tends to come after it; the flag keeps OnBeginSliderDrag from
            // firing begin again.
            if (_draggingSliders.Count == 0)
            {
                _sliderClickValueChange = true;
                _onBeginInteractiveValueChange.Invoke(this);
            }
            // Slider changes are passed as non-interactive, so only OnValueChangedNonInteractive
            // fires from them.
            this.InternalSetValue(value, true, false);
        }

        /// <summary>
        /// callback for when the value begins to drag
        /// </summary>
        /// <param name="slider">The slider that is being dragged</param>
        protected virtual void OnBeginSliderDrag(Slider slider)
        {
            // Only the first slider to start dragging opens an interaction; the others just join
            // the set.
            if (_draggingSliders.Count == 0)
            {
                if (_sliderClickValueChange)
                {
                    _sliderClickValueChange = false;
                }
                else
                {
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
            // Unlike ParamFloat, the slider is not reset here; the snapback slider is expected to
            // handle its own return.
            _draggingSliders.Remove(slider);
            // The end callback fires only once the last dragging slider is released, which pairs
            // it with the single begin.
            if (_draggingSliders.Count == 0)
            {
                _onEndInteractiveValueChange.Invoke(this);
            }
        }

        /// <summary>
        /// Register a slider to this parameter
        /// </summary>
        public virtual void RegisterValueSlider(UltimateUtilities.SnapbackSlider slider)
        {
            // The slider range is fixed to [-1, 1] to match the clamp in InternalSetValue.
            UIUtils.RegisterSlider(
                ref _valueSliders, slider, _value, -1f, 1f,
                _interactable, OnValueSliderValueChanged
            );
            slider.onPointerDown.AddListener(this.OnBeginSliderDrag);
            slider.onPointerUp.AddListener(this.OnEndSliderDrag);
            slider.onMoveBegin.AddListener(this.OnBeginSliderDrag);
            slider.onMoveEnd.AddListener(this.OnEndSliderDrag);
            // The count gates SyncValueUIElements; each register must be paired with one
            // deregister.
            _valueUIElementsCount++;
        }

        /// <summary>
        /// Deregister a slider from this parameter
        /// </summary>
        public virtual void DeregisterValueSlider(UltimateUtilities.SnapbackSlider slider)
        {
            UIUtils.DeregisterSlider(_valueSliders, slider, OnValueSliderValueChanged);
            slider.onPointerDown.RemoveListener(this.OnBeginSliderDrag);
            slider.onPointerUp.RemoveListener(this.OnEndSliderDrag);
            slider.onMoveBegin.RemoveListener(this.OnBeginSliderDrag);
            slider.onMoveEnd.RemoveListener(this.OnEndSliderDrag);
            _valueUIElementsCount--;
        }

        /// <summary>
        /// Syncs the interactable state of all sliders.
        /// </summary>
        protected override void SyncInteractable()
        {
            base.SyncInteractable();
            UIUtils.SetSlidersInteractable(_valueSliders, _interactable);
        }

        // Constructors (we dont want defaults, because they could potentially mess with other constructors)
        #region Constructors

        /// <summary>
        /// Base initialization called by all constructors.
        /// </summary>
        protected override void Init()
        {
            // The base Init must run first so the base state exists before the tag is added.
            base.Init(); // THIS IS IMPORTANT
            AddTag("ParamFloatAdjuster");
        }

        /// <summary>
        /// Initializes the precision.
        /// </summary>
        protected void Init(int precision)
        {
            this._precision = precision;
            this._precisionString = "F" + _precision.ToString();
        }

        /// <summary>
        /// Main constructor
        /// </summary>
        /// <param name="set"></param>
        /// <param name="id"></param>
        /// <param name="type"></param>
        /// <param name="displayName"></param>
        /// <param name="groupName"></param>
        public ParamFloatAdjuster(ControllablesSet set, string id, string type, string displayName,
        int precision = 2, string groupName = "", Controllable.LevelOption level = Controllable.LevelOption.Basic) : base(set, id, type, displayName, groupName, level)
        {
            Init(precision);
        }

        /// <summary>
        /// Alternative main constructor, with more options regarding groupNames
        /// </summary>
        /// <param name="set"></param>
        /// <param name="id"></param>
        /// <param name="type"></param>
        /// <param name="displayName"></param>
        /// <param name="groupName"></param>
        public ParamFloatAdjuster(ControllablesSet set, string id, string type, string displayName,
        int precision, string groupName, List<String> altGroupNames, bool alsoAddToSet, Controllable.LevelOption level = Controllable.LevelOption.Basic) : base(set, id, type, displayName, groupName, altGroupNames, alsoAddToSet, level)
        {
            Init(precision);
        }

        /// <summary>
        /// Alternative constructor without pre-determined ControllablesSet
        /// </summary>
        /// <param name="id"></param>
        /// <param name="type"></param>
        /// <param name="displayName"></param>
        public ParamFloatAdjuster(string id, string type, string displayName, int precision = 2, Controllable.LevelOption level = Controllable.LevelOption.Basic) : base(id, type, displayName, level)
        {
            Init(precision);

        }

        internal ParamFloatAdjuster(ControllablesSetContainer container, string id, string type, string displayName,
        int precision = 2, Controllable.LevelOption level = Controllable.LevelOption.Basic) : base(container, id, type, displayName, level)
        {
            Init(precision);
        }

        #endregion
    }
}
