/*
 * Implements a boolean parameter with undo, JSON persistence and UI binding, together with its
 * undo record type and two specialized subclasses. A new value enters through one of the Value
 * properties and ends in InternalSetValue. That method registers a ParamBoolStateChange according
 * to the undo option, stores the value, updates the not-default flag, refreshes registered toggles
 * and indicators, and fires events. ParamBoolStateChange replays the begin or end value and
 * override flag through Value, looking its parameter up again by path if the original was
 * disposed. ParamBoolOverride switches on override behavior, and ParamBoolPhysics routes
 * interactive changes through the physics undo manager or a manually filled state change list.
 */
using System.Runtime.CompilerServices;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

using UltimateUtilities;

using System;
using System.Collections.Generic;

namespace CalvoMex
{
    /// <summary>
    /// Undo record for one boolean parameter, holding its value before and after a change. The
    /// override flag's begin and end states live in inherited fields.
    /// </summary>
    public class ParamBoolStateChange : ParamStateChange
    {
        protected ParamBool _paramBool;

        public bool beginValue;
        public bool endValue;

        /// <summary>
        /// Refreshes the reference before replaying: a disposed parameter is looked up again by its
        /// stored path, and an error is logged when nothing is found. The cast leaves _paramBool
        /// null if _param is null or not a ParamBool.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void ValidateParam()
        {
            if (_param != null)
            {
                if (_param.WasDisposed)
                {
                    _param = ControllablesSetContainer.FindControllableAtPath(_paramPath) as Param;

                    if (_param == null) { UnityEngine.Debug.LogError("ParamStateChange: ValidateParam: Param not found at path " + _paramPath); }
                }
            }

            _paramBool = _param as ParamBool;
        }

        public ParamBool ParamBool
        { get { return _paramBool; } }


        /// <summary>
        /// Used with CaptureBeginState and CaptureEndState around a change, as ValueInteractive and
        /// SetValueToDefaultInteractive do.
        /// </summary>
        public ParamBoolStateChange(ParamBool param) : base(param)
        { _paramBool = param; }

        protected override void CaptureBeginStateInternal()
        {
            base.CaptureBeginStateInternal();

            beginValue = _paramBool.Value;
        }

        protected override void CaptureEndStateInternal()
        {
            base.CaptureEndStateInternal();

            endValue = _paramBool.Value;
        }

        /// <summary>
        /// Builds a record from values already known, as InternalSetValue does with the old and new
        /// value.
        /// </summary>
        public ParamBoolStateChange(ParamBool param, bool beginVal, bool endVal) : base(param)
        {
            _paramBool = param;

            beginValue = beginVal;
            endValue = endVal;
        }

        public override string ToString()
        { return "ParamBool State Change " + _paramPath + " " + beginValue.ToString() + " -> " + endValue.ToString(); }

        /// <summary>
        /// Redo: the override flag is restored before the value, so the value is written under the
        /// override state captured at the end of the change.
        /// </summary>
        protected override void DoInternal()
        {
            ValidateParam();

            if (_param.IsOverrideType) { _param.OverrideEnabled = endOverrideEnabled; }
            _paramBool.Value = endValue;
        }

        /// <summary>
        /// Undo: mirror of DoInternal using the begin states.
        /// </summary>
        protected override void UndoInternal()
        {
            ValidateParam();

            if (_param.IsOverrideType) { _param.OverrideEnabled = beginOverrideEnabled; }
            _paramBool.Value = beginValue;
        }
    }

    public class ParamBool : Param
    {
        #region Internal

        #region ValueType

        public override int ValueType { get { return 30; } }

        #endregion

        #region StateChange

        /// <summary>
        /// Snapshot of the present state, where begin and end are both the current value.
        /// </summary>
        public override StateChange GetInstantStateChange()
        {
            return new ParamBoolStateChange(this, _value, _value);
        }

        #endregion

        #region JSON

        /// <summary>
        /// Adds the value under the "value" key to whatever the base stores.
        /// </summary>
        protected override JSONClass InternalStoreJSON()
        {
            JSONClass jc = base.InternalStoreJSON();

            jc["value"].AsBool = _value;

            return jc;
        }

        /// <summary>
        /// A present "value" key is applied through Value, so undo and callbacks behave as for any
        /// plain set. A missing key or null jc resets to the default only when setMissingToDefault
        /// is true; otherwise the value is left untouched.
        /// </summary>
        protected override void InternalRestoreFromJSON(JSONClass jc, bool setMissingToDefault)
        {
            base.InternalRestoreFromJSON(jc, setMissingToDefault);

            if (jc != null && jc["value"] != null)
            {
                Value = jc["value"].AsBool;
            }
            else
            {
                if (setMissingToDefault)
                { Value = _defaultValue; }
            }
        }

        #endregion

        #region Default Value

        public override void SetDefaultFromCurrent()
        { DefaultValue = _value; }

        /// <summary>
        /// Resets the value with normal undo and callbacks, then restores the override flag for
        /// override types.
        /// </summary>
        public override void SetValueToDefault()
        {
            Value = _defaultValue;

            if (_isOverrideType)
            { OverrideEnabled = _defaultOverrideEnabled; }
        }

        /// <summary>
        /// For override types with built-in undo, the value and override flag are reset under one
        /// captured state change, so a single undo restores both. Nothing is recorded when both
        /// already match their defaults. Otherwise the reset goes through ValueInteractive, which
        /// fires the interactive begin and end events only if the value differs.
        /// </summary>
        public override void SetValueToDefaultInteractive()
        {
            if (_isOverrideType && useCustomInteractiveUndo == false && undoEnabled)
            {
                if (_value != _defaultValue || _overrideEnabled != _defaultOverrideEnabled)
                {
                    ParamBoolStateChange stateChange = new ParamBoolStateChange(this);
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

                if (_isOverrideType)
                { OverrideEnabled = _defaultOverrideEnabled; }
            }
        }

        /// <summary>
        /// Changing the default re-evaluates the not-default flag. Assigning the same default does
        /// nothing.
        /// </summary>
        public virtual bool DefaultValue
        {
            get { return _defaultValue; }

            set
            {
                if (_defaultValue != value)
                {
                    _defaultValue = value;
                    SetNotDefaultValue(_value != _defaultValue);
                }
            }
        }

        #endregion

        #region Callbacks

        /// <summary>
        /// Begin-interactive receives the new value before it is applied. End-interactive fires
        /// after the change and its undo handling complete.
        /// </summary>
        protected UnityEvent<ParamBool> _onValueChanged = new UnityEvent<ParamBool>();
        protected UnityEvent<ParamBool> _onValueChangedInteractive = new UnityEvent<ParamBool>();
        protected UnityEvent<ParamBool> _onValueChangedNonInteractive = new UnityEvent<ParamBool>();
        protected UnityEvent<ParamBool, bool> _onBeginInteractiveValueChange = new UnityEvent<ParamBool, bool>();
        protected UnityEvent<ParamBool> _onEndInteractiveValueChange = new UnityEvent<ParamBool>();

        public UnityEvent<ParamBool> OnValueChanged
        { get { return _onValueChanged; } }
        public UnityEvent<ParamBool> OnValueChangedInteractive
        { get { return _onValueChangedInteractive; } }
        public UnityEvent<ParamBool> OnValueChangedNonInteractive
        { get { return _onValueChangedNonInteractive; } }
        public UnityEvent<ParamBool, bool> OnBeginInteractiveValueChange
        { get { return _onBeginInteractiveValueChange; } }
        public UnityEvent<ParamBool> OnEndInteractiveValueChange
        { get { return _onEndInteractiveValueChange; } }

        #endregion

        #region Value

        #region Internal

        /// <summary>
        /// Commits only a value that differs from the current one on an unlocked parameter. Normal
        /// registers undo only while the UndoManager records or captures this parameter, and Force
        /// always registers. Any other option, such as Skip, registers nothing. The value,
        /// not-default flag, UI and events are then updated in that order.
        /// </summary>
        protected virtual void InternalSetValue(bool value, bool doCallback = true, UndoOption undoOption = UndoOption.Normal, bool interactive = false)
        {
            if (_value != value)
            {
                if (Locked == false)
                {
                    if (undoEnabled)
                    {
                        switch (undoOption)
                        {
                            case UndoOption.Normal:
                            if (UndoManager.IsRecording || (UndoManager.IsCapturing && UndoManager.IsCapturingParam(this)))
                            { UndoManager.RegisterStateChange(new ParamBoolStateChange(this, _value, value)); }
                            break;

                            case UndoOption.Force:
                            UndoManager.RegisterStateChange(new ParamBoolStateChange(this, _value, value));
                            break;
                        }
                    }

                    _value = value;

                    SetNotDefaultValue(_value != _defaultValue);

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
                    // Locked: the value is kept and the UI is re-synced, so a toggle the user
                    // changed is set back to the stored value.
                    SyncValueUIElements();
                }
            }
        }

        #endregion

        #region Public

        /// <summary>
        /// Plain set: undo follows the Normal rule, callbacks are on, and the non-interactive event
        /// fires.
        /// </summary>
        public virtual bool Value
        {
            get { return _value; }
            set { InternalSetValue(value); }
        }
        /// <summary>
        /// Sets the value without recording undo; callbacks still fire.
        /// </summary>
        public virtual bool ValueNoUndo
        {
            get { return _value; }
            set { InternalSetValue(value, true, UndoOption.Skip); }
        }
        /// <summary>
        /// Sets the value without callbacks; undo still follows the Normal rule and the UI is still
        /// refreshed.
        /// </summary>
        public virtual bool ValueNoCallback
        {
            get { return _value; }
            set { InternalSetValue(value, false); }
        }
        /// <summary>
        /// User-driven set that does nothing if the value is unchanged. With custom interactive
        /// undo, registration follows the Normal rule. Override types with undo enabled wrap the
        /// forced override enable and the value change in one captured state change, using Skip so
        /// the value is not registered twice. All other parameters use Force, so each interactive
        /// change is recorded while undo is enabled.
        /// </summary>
        public virtual bool ValueInteractive
        {
            get { return _value; }

            set
            {
                if (_value != value)
                {
                    _onBeginInteractiveValueChange.Invoke(this, value);

                    if (useCustomInteractiveUndo)
                    {
                        InternalSetValue(value, true, UndoOption.Normal, interactive: true);
                    }
                    else if (_isOverrideType)
                    {
                        if (undoEnabled)
                        {
                            ParamBoolStateChange stateChange = new ParamBoolStateChange(this);
                            stateChange.CaptureBeginState();
                            OverrideEnabled = true;
                            InternalSetValue(value, true, UndoOption.Skip, interactive: true);
                            stateChange.CaptureEndState();
                            UndoManager.RegisterStateChange(stateChange);
                        }
                        else
                        {
                            // Undo is disabled on this branch, so the Normal option registers
                            // nothing.
                            OverrideEnabled = true;
                            InternalSetValue(value, true, UndoOption.Normal, interactive: true);
                        }
                    }
                    else
                    {
                        InternalSetValue(value, true, UndoOption.Force, interactive: true);
                    }

                    _onEndInteractiveValueChange.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Handler given to registered toggles, so toggle changes take the interactive path.
        /// </summary>
        protected virtual void SetValue(bool value)
        { ValueInteractive = value; }

        #endregion

        #endregion

        #endregion

        #region UI

        #region Param Sync

        /// <summary>
        /// Fires on every UI sync, even when no toggles or indicators are registered.
        /// </summary>
        protected UnityEvent<ParamBool> onSyncValueUI = new UnityEvent<ParamBool>();
        public UnityEvent<ParamBool> OnSyncValueUI
        { get { return onSyncValueUI; } }

        /// <summary>
        /// Pushes _value to toggles and indicators, with negative indicators receiving the inverted
        /// value. The element updates are skipped while the counter is zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void SyncValueUIElements()
        {
            if (_valueUIElementsCount > 0)
            {
                UIUtils.SetTogglesValueWithoutNotify(_valueToggles, _value);

                UIUtils.SetIndicatorsValue(_valueIndicators, _value);
                UIUtils.SetIndicatorsValue(_negativeValueIndicators, _value == false);
            }

            onSyncValueUI.Invoke(this);
        }

        #endregion

        /// <summary>
        /// Shared count over toggles, value indicators and negative indicators. It changes by one
        /// on every register or deregister call, whichever set is involved, and gates
        /// SyncValueUIElements.
        /// </summary>
        protected int _valueUIElementsCount = 0;

        protected HashSet<Toggle> _valueToggles;
        protected HashSet<RectTransform> _valueIndicators;
        protected HashSet<RectTransform> _negativeValueIndicators;

        /// <summary>
        /// The toggle is set up with the current value and interactable state and wired to
        /// SetValue.
        /// </summary>
        public virtual void RegisterValueToggle(Toggle valueToggle)
        { UIUtils.RegisterToggle(ref _valueToggles, valueToggle, _value, _interactable, SetValue); _valueUIElementsCount++; }
        public virtual void DeregisterValueToggle(Toggle valueToggle)
        { UIUtils.DeregisterToggle(_valueToggles, valueToggle, SetValue);  _valueUIElementsCount--; }

        public virtual void RegisterValueIndicator(RectTransform valueIndicator)
        {  UIUtils.RegisterIndicator(ref _valueIndicators, valueIndicator, _value); _valueUIElementsCount++; }
        public virtual void DeregisterValueIndicator(RectTransform valueIndicator)
        { UIUtils.DeregisterIndicator(_valueIndicators, valueIndicator);  _valueUIElementsCount--; }

        public virtual void RegisterNegativeValueIndicator(RectTransform negativeValueIndicator)
        {  UIUtils.RegisterIndicator(ref _negativeValueIndicators, negativeValueIndicator, _value == false); _valueUIElementsCount++; }
        public virtual void DeregisterNegativeValueIndicator(RectTransform negativeValueIndicator)
        { UIUtils.DeregisterIndicator(_negativeValueIndicators, negativeValueIndicator);  _valueUIElementsCount--; }

        #endregion

        #region Interactable


        /// <summary>
        /// Keeps the interactable state of registered toggles in step with the parameter.
        /// </summary>
        protected override void SyncInteractable()
        {
            base.SyncInteractable();

            UIUtils.SetTogglesInteractable(_valueToggles, _interactable);
        }

        #endregion

        protected bool _defaultValue;
        /// <summary>
        /// When true, interactive sets use the Normal undo rule and SetValueToDefaultInteractive
        /// skips its combined state change. Undo then depends on the caller's recording or
        /// capturing.
        /// </summary>
        public bool useCustomInteractiveUndo;
        protected bool _value;

        #region Constructor

        protected override void Init()
        {
            base.Init();

            AddTag("ParamBool");
        }

        /// <summary>
        /// Runs after the base constructor; the initial value also becomes the default, so value
        /// and default start equal.
        /// </summary>
        protected void Init(bool value)
        {
            _value = value;

            _defaultValue = value;
        }

        public ParamBool(ControllablesSet set, string id, string type, string displayName, bool value, string groupName = "", Controllable.LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, groupName, level)
        { Init(value); }
        public ParamBool(ControllablesSet set, string id, string type, string displayName, bool value, string groupName, List<string> altGroupNames, bool alsoAddToSet, Controllable.LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, groupName, altGroupNames, alsoAddToSet, level)
        { Init(value); }

        public ParamBool(string id, string type, string displayName, bool value, Controllable.LevelOption level = LevelOption.Basic) : base(id, type, displayName, level)
        { Init(value); }

        internal ParamBool(ControllablesSetContainer container, string id, string type, string displayName, bool value, Controllable.LevelOption level = LevelOption.Basic) : base(container, id, type, displayName, level)
        { Init(value); }

        #endregion
    }

    /// <summary>
    /// Boolean parameter with override behavior switched on.
    /// </summary>
    public class ParamBoolOverride : ParamBool
    {
        #region ValueType

        public override int ValueType { get { return 31; } }

        #endregion

        /// <summary>
        /// The flag is set before base.Init runs, so it is already true during the base
        /// initialization.
        /// </summary>
        protected override void Init()
        {
            _isOverrideType = true;

            base.Init();

            AddTag("ParamBoolOverride");
        }

        public ParamBoolOverride(ControllablesSet set, string id, string type, string displayName, bool value, string groupName = "", Controllable.LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, value, groupName, level)
        { }
        public ParamBoolOverride(ControllablesSet set, string id, string type, string displayName, bool value, string groupName, List<string> altGroupNames, bool alsoAddToSet, Controllable.LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, value, groupName, altGroupNames, alsoAddToSet, level)
        { }

        public ParamBoolOverride(string id, string type, string displayName, bool value, Controllable.LevelOption level = LevelOption.Basic) : base(id, type, displayName, value, level)
        { }
    }





    /// <summary>
    /// Boolean parameter tied to a physics object, whose interactive changes are grouped with
    /// physics undo.
    /// </summary>
    public class ParamBoolPhysics : ParamBool
    {
        #region Callbacks

        /// <summary>
        /// Begin receives the state change list already holding this parameter's record, so
        /// listeners can add their own records before the value changes. End carries no list, so a
        /// listener that needs it must keep it from the begin call.
        /// </summary>
        protected UnityEvent<ParamBoolPhysics, StateChangeList> _beginFillManualPhysicsStateChangeList = new UnityEvent<ParamBoolPhysics, StateChangeList>();
        protected UnityEvent<ParamBoolPhysics> _endFillManualPhysicsStateChangeList = new UnityEvent<ParamBoolPhysics>();
        public UnityEvent<ParamBoolPhysics, StateChangeList> BeginFillManualPhysicsStateChangeList
        { get { return _beginFillManualPhysicsStateChangeList; } }
        public UnityEvent<ParamBoolPhysics> EndFillManualPhysicsStateChangeList
        { get { return _endFillManualPhysicsStateChangeList; } }

        #endregion

        #region Value

        /// <summary>
        /// Unchanged values do nothing, and with custom undo or undo disabled the set simply
        /// follows the Normal rule. When the global physics undo manager is enabled, the change is
        /// bracketed by BeginChange and EndChange on the physics object, and a record of old to
        /// resulting value goes to EndChange. Otherwise a StateChangeList is built with this record
        /// first, listeners fill it around the change, and the whole list is registered as one undo
        /// step.
        /// </summary>
        public override bool ValueInteractive
        {
            get { return _value; }

            set
            {
                if (_value != value)
                {
                    _onBeginInteractiveValueChange.Invoke(this, value);

                    if (useCustomInteractiveUndo || undoEnabled == false)
                    {
                        InternalSetValue(value, true, UndoOption.Normal, interactive: true);
                    }
                    else
                    {
                        bool oldValue = _value;

                        if (GlobalPhysicsUndoManager.Enabled)
                        {
                            GlobalPhysicsUndoManager.BeginChange(_physicsObject);
                            InternalSetValue(value, true, UndoOption.Normal, interactive: true);
                            // Uses _value after the set rather than the requested value, so a
                            // locked parameter yields a record whose begin and end are equal.
                            ParamBoolStateChange sc = new ParamBoolStateChange(this, oldValue, _value);
                            GlobalPhysicsUndoManager.EndChange(_physicsObject, sc, false);
                        }
                        else
                        {
                            StateChangeList scList = new StateChangeList();
                            ParamBoolStateChange sc = new ParamBoolStateChange(this);
                            sc.CaptureBeginState();
                            scList.Add(sc);
                            _beginFillManualPhysicsStateChangeList.Invoke(this, scList);
                            InternalSetValue(value, true, UndoOption.Normal, interactive: true);
                            sc.CaptureEndState();
                            _endFillManualPhysicsStateChangeList.Invoke(this);

                            UndoManager.RegisterStateChange(scList);
                        }
                    }

                    _onEndInteractiveValueChange.Invoke(this);
                }
            }
        }
        #endregion

        /// <summary>
        /// Physics object passed to the global physics undo manager to bracket interactive changes.
        /// </summary>
        protected IGlobalInteractivePhysicsObject _physicsObject;

        #region Constructor

        public ParamBoolPhysics(IGlobalInteractivePhysicsObject physicsObject, ControllablesSet set, string id, string type, string displayName, bool value, string groupName = "", Controllable.LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, value, groupName, level)
        { _physicsObject = physicsObject; }
        public ParamBoolPhysics(IGlobalInteractivePhysicsObject physicsObject, ControllablesSet set, string id, string type, string displayName, bool value, string groupName, List<string> altGroupNames, bool alsoAddToSet, Controllable.LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, value, groupName, altGroupNames, alsoAddToSet, level)
        { _physicsObject = physicsObject; }

        public ParamBoolPhysics(IGlobalInteractivePhysicsObject physicsObject, string id, string type, string displayName, bool value, Controllable.LevelOption level = LevelOption.Basic) : base(id, type, displayName, value, level)
        { _physicsObject = physicsObject; }

        internal ParamBoolPhysics(IGlobalInteractivePhysicsObject physicsObject, ControllablesSetContainer container, string id, string type, string displayName, bool value, Controllable.LevelOption level = LevelOption.Basic) : base(container, id, type, displayName, value, level)
        { _physicsObject = physicsObject; }

        #endregion
    }
}
