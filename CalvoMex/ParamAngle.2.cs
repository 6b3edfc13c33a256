/*
 * Specializes a float parameter into an angle in degrees, kept within -180 to 180. Every incoming
 * value, default, min and max is first rounded to the parameter's precision and then wrapped into
 * that range. InternalSetValue also clamps to min and max when the parameter is constrained. It
 * then records undo, refreshes the UI and fires the angle-typed events, in that order. Each
 * constructor runs the base float constructor and then Init(float), which overwrites the value,
 * default and limits with normalized angle values.
 */
using System.Runtime.CompilerServices;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

using UltimateUtilities;

using TMPro;

using System;
using System.Collections.Generic;

namespace CalvoMex
{
    public class ParamAngle : ParamFloat
    {
        #region Internal

        #region ValueType

        public override int ValueType
        { get { return 25; } }

        #endregion

        #region DefaultValue

        /// <summary>
        /// The default goes through the same rounding and wrapping as values but is not clamped to
        /// min and max. Changing it re-evaluates the not-default flag against the current value.
        /// </summary>
        public override float DefaultValue
        {
            get { return _defaultValue; }

            set
            {
                float defValueChecked = GetCheckValue(value);
                if (_defaultValue != defValueChecked)
                {
                    _defaultValue = defValueChecked;
                    SetNotDefaultValue(_value != _defaultValue);
                }
            }
        }

        #endregion

        #region Callbacks

        /// <summary>
        /// Events typed to ParamAngle. For each committed change with callbacks on, OnValueChanged
        /// fires first and then exactly one of the interactive or non-interactive events.
        /// </summary>
        protected UnityEvent<ParamAngle> _onValueChanged = new UnityEvent<ParamAngle>();
        protected UnityEvent<ParamAngle> _onValueChangedInteractive = new UnityEvent<ParamAngle>();
        protected UnityEvent<ParamAngle> _onValueChangedNonInteractive = new UnityEvent<ParamAngle>();

        public UnityEvent<ParamAngle> OnValueChanged
        { get { return _onValueChanged; } }
        public UnityEvent<ParamAngle> OnValueChangedInteractive
        { get { return _onValueChangedInteractive; } }
        public UnityEvent<ParamAngle> OnValueChangedNonInteractive
        { get { return _onValueChangedNonInteractive; } }

        #endregion

        #region Value

        #region Internal

        /// <summary>
        /// Rounds to _precision decimals with midpoints away from zero, then wraps into [-180,
        /// 180]. The modulo brings large inputs near the range in one step and keeps their sign,
        /// and the loops finish the wrap. At precision 1, 270.04 rounds to 270.0 and 270 % 360 is
        /// 270; subtracting 360 gives -90. -540 % 360 gives -180, which is kept, so both 180 and
        /// -180 can come out.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected float GetCheckValue(float f)
        {
            float value = (float)Math.Round(f, _precision, MidpointRounding.AwayFromZero);

            if (value > 180 || value < -180) { value %= 360f; }
            while (value > 180) { value -= 360; }
            while (value < -180) { value += 360; }

            return value;
        }

        /// <summary>
        /// Normalizes the value and clamps it when constrained. It commits only when the result
        /// differs from the current value and the parameter is unlocked. With Normal, undo is
        /// registered only while the UndoManager is recording or capturing this parameter. Force
        /// always registers, and any other option registers nothing.
        /// </summary>
        protected override void InternalSetValue(float value, bool doCallback = true, UndoOption undoOption = UndoOption.Normal, bool interactive = false)
        {
            float valueChecked = GetCheckValue(value);

            if (_constrained)
            {
                if (valueChecked < _min) { valueChecked = _min; }
                if (valueChecked > _max) { valueChecked = _max; }
            }

            if (_value != valueChecked)
            {
                if (Locked == false)
                {
                    if (undoEnabled)
                    {
                        switch (undoOption)
                        {
                            case UndoOption.Normal:
                            if (UndoManager.IsRecording || (UndoManager.IsCapturing && UndoManager.IsCapturingParam(this)))
                            { UndoManager.RegisterStateChange(new ParamFloatStateChange(this, _value, valueChecked)); }
                            break;

                            case UndoOption.Force:
                            UndoManager.RegisterStateChange(new ParamFloatStateChange(this, _value, valueChecked));
                            break;
                        }
                    }

                    _value = valueChecked;
                    _valueAsStringDirty = true;

                    SetNotDefaultValue(_value != _defaultValue);


                    // Widens the limits when an unconstrained value lands outside them. With
                    // _constrained set, the clamp above already keeps the value inside.
                    if (_min > _value) { Min = _value; }
                    if (_max < _value) { Max = _value; }

                    SyncValueUIElements();

                    if (doCallback)
                    {
                        _onValueChanged.Invoke(this);

                        if (interactive)
                        { _onValueChangedInteractive.Invoke(this); }
                        else
                        { _onValueChangedNonInteractive.Invoke(this); }
                    }
                }
                else
                {
                    // Locked: the stored value is kept and the UI is re-synced to it.
                    SyncValueUIElements();
                }
            }
            else
            {
                // The value did not change after normalization, yet the input differed from its
                // normalized form. For example, typing 370 while the value is 10 yields 10, so the
                // UI is refreshed to show 10 instead of the raw entry.
                if (interactive)
                {
                    if (value != valueChecked)
                    {
                        SyncValueUIElements();
                    }
                }
            }
        }

        /// <summary>
        /// Rounds and wraps the new minimum using the loops alone. If the minimum changes and the
        /// parameter is constrained, a value below it is pulled up through the Value property.
        /// Every registered slider and the min input fields are then updated.
        /// </summary>
        protected override void InternalSetMin(float value)
        {
            float valueChecked = (float)Math.Round(value, _precision, MidpointRounding.AwayFromZero);
            while (valueChecked > 180) { valueChecked -= 360; }
            while (valueChecked < -180) { valueChecked += 360; }

            if (_min != valueChecked)
            {
                _min = valueChecked;

                if (_constrained)
                {
                    if (_value < _min)
                    { Value = _min; }
                }

                if (_valueSliders != null)
                {
                    foreach (Slider s in _valueSliders)
                    { s.minValue = _min; }
                }

                SyncMinInputFields();
            }
        }

        /// <summary>
        /// Mirror of InternalSetMin for the upper limit: a constrained value above the new maximum
        /// is pulled down to it.
        /// </summary>
        protected override void InternalSetMax(float value)
        {
            float valueChecked = (float)Math.Round(value, _precision, MidpointRounding.AwayFromZero);
            while (valueChecked > 180) { valueChecked -= 360; }
            while (valueChecked < -180) { valueChecked += 360; }

            if (_max != valueChecked)
            {
                _max = valueChecked;

                if (_constrained)
                {
                    if (_value > _max)
                    { Value = _max; }
                }

                if (_valueSliders != null)
                {
                    foreach (Slider s in _valueSliders)
                    { s.maxValue = _max; }
                }

                SyncMaxInputFields();
            }
        }

        #endregion

        #endregion

        #endregion

        #region Constructor

        /// <summary>
        /// Appends the ParamAngle tag after the base initialization runs.
        /// </summary>
        protected override void Init()
        {
            base.Init();

            AddTag("ParamAngle");
        }

        /// <summary>
        /// Runs after the base constructor, so it replaces what the base stored. Value and default
        /// become the normalized angle, and the limits are reset to the full -180..180 range.
        /// </summary>
        protected void Init(float value)
        {
            float valueChecked = GetCheckValue(value);

            _value = valueChecked;
            _defaultValue = valueChecked;

            _min = -180f;
            _max = 180f;
        }

        public ParamAngle(ControllablesSet set, string id, string type, string displayName, float value, int precision = 1, string groupName = "", Controllable.LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, value, precision, groupName, level)
        { Init(value); }
        public ParamAngle(ControllablesSet set, string id, string type, string displayName, float value, int precision, string groupName, List<string> altGroupNames, bool alsoAddToSet, Controllable.LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, value, precision, groupName, altGroupNames, alsoAddToSet, level)
        { Init(value); }

        public ParamAngle(string id, string type, string displayName, float value, int precision = 1, Controllable.LevelOption level = LevelOption.Basic) : base(id, type, displayName, value, precision, level)
        { Init(value); }

        internal ParamAngle(ControllablesSetContainer container, string id, string type, string displayName, float value, int precision = 1, Controllable.LevelOption level = LevelOption.Basic) : base(container, id, type, displayName, value, precision, level)
        { Init(value); }

        #endregion
    }
}
