/*
 * Holds an RGBA color parameter and handles storing, restoring, undoing and displaying it. Every
 * write goes through InternalSetValue. That method records undo according to the option, updates
 * the not-default flag, pushes the color to registered pickers and then fires the change events.
 * Interactive edits come from ValueInteractive, SetValueToDefaultInteractive, or picker clicks and
 * drags, and each is bracketed by begin and end events around a captured ParamColorStateChange.
 * Picker handlers share _draggingColorPickers, _stateChange and _colorPickerClickValueChange, so a
 * click that changes the value before a drag opens the undo span once, and the last drag end
 * closes it. ParamColorOverride turns on the override-type paths.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LiteDB;
using UltimateUtilities;
using UnityEngine;
using UnityEngine.Events;
namespace CalvoMex
{
    public class ParamColor : Param
    {
        /// <summary>
        /// When true, ValueInteractive uses the Normal undo option and the picker handlers build no
        /// state change of their own, so undo grouping is left to whoever drives the interaction.
        /// </summary>
        public bool useCustomInteractiveUndo;

        protected Color _defaultValue = new Color(1f, 1f, 1f, 1f);

        protected UnityEvent<ParamColor> _onValueChanged = new UnityEvent<ParamColor>();
        protected UnityEvent<ParamColor> _onValueChangedInteractive = new UnityEvent<ParamColor>();
        protected UnityEvent<ParamColor> _onValueChangedNonInteractive = new UnityEvent<ParamColor>();
        protected UnityEvent<ParamColor> _onBeginInteractiveValueChange = new UnityEvent<ParamColor>();
        protected UnityEvent<ParamColor> _onEndInteractiveValueChange = new UnityEvent<ParamColor>();

        protected Color _value = new Color(1f, 1f, 1f, 1f);

        /// <summary>
        /// Incremented by RegisterColorPicker and decremented by DeregisterColorPicker.
        /// SyncValueUIElements skips pushing to pickers while it is zero.
        /// </summary>
        protected int _valueUIElementsCount = 0;
        /// <summary>
        /// Starts null and is passed by ref to UIUtils.RegisterColorPicker on the first
        /// registration.
        /// </summary>
        protected HashSet<ColorPicker> _colorPickers = null;
        /// <summary>
        /// Set when a picker value change opens an interactive span while no drag is active. The
        /// next OnBeginColorPickerDrag clears it instead of opening a second span.
        /// </summary>
        protected bool _colorPickerClickValueChange = false;
        protected UnityEvent<ParamColor> onSyncValueUI = new UnityEvent<ParamColor>();

        /// <summary>
        /// Pickers currently mid-drag. The span opens when the first one is added and closes when
        /// the last one is removed.
        /// </summary>
        protected HashSet<ColorPicker> _draggingColorPickers = new HashSet<ColorPicker>();

        /// <summary>
        /// Undo record for the open picker interaction. It is created when the span starts and
        /// registered when the last drag ends.
        /// </summary>
        protected ParamColorStateChange _stateChange;

        public override int ValueType => ValueTypeColor;

        /// <summary>
        /// Begin and end are both the current color, so applying or undoing it leaves the color as
        /// it is now.
        /// </summary>
        public override StateChange GetInstantStateChange() => new ParamColorStateChange(this, _value, _value);

        /// <summary>
        /// Adds a "value" object with r, g, b and a float keys on top of the base fields.
        /// </summary>
        protected override JSONClass InternalStoreJSON()
        {
            JSONClass nodeClass = base.InternalStoreJSON();
            JSONClass valueClass = new JSONClass();
            valueClass["r"].AsFloat = _value.r;
            valueClass["g"].AsFloat = _value.g;
            valueClass["b"].AsFloat = _value.b;
            valueClass["a"].AsFloat = _value.a;
            nodeClass["value"] = valueClass;
            return nodeClass;
        }

        /// <summary>
        /// Stores the color as a four-element array in r, g, b, a order, which
        /// InternalRestoreFromBSON reads back by index.
        /// </summary>
        protected override BsonDocument InternalStoreBSON()
        {
            BsonDocument nodeDocument = base.InternalStoreBSON();
            BsonArray valueArray = new BsonArray();
            valueArray.Add(_value.r);
            valueArray.Add(_value.g);
            valueArray.Add(_value.b);
            valueArray.Add(_value.a);
            nodeDocument["value"] = valueArray;
            return nodeDocument;
        }

        /// <summary>
        /// A missing "value" or a non-object one resets to the default only when
        /// setMissingToDefault is set; otherwise the current color stays. The restored color is
        /// assigned through Value, so Normal undo rules and callbacks apply.
        /// </summary>
        protected override void InternalRestoreFromJSON(JSONClass jc, bool setMissingToDefault)
        {
            base.InternalRestoreFromJSON(jc, setMissingToDefault);
            if (jc != null && jc["value"] != null)
            {
                JSONClass cnode = jc["value"].AsObject;
                if (cnode != null)
                {
                    // All four channels are assigned before the struct is used.
                    Color col;
                    col.r = cnode["r"].AsFloat;
                    col.g = cnode["g"].AsFloat;
                    col.b = cnode["b"].AsFloat;
                    col.a = cnode["a"].AsFloat;
                    Value = col;
                }
                else if (setMissingToDefault)
                    Value = _defaultValue;
            }
            else if(setMissingToDefault)
                Value = _defaultValue;
        }

        protected override void InternalRestoreFromBSON(BsonDocument bd, bool setMissingToDefault)
        {
            base.InternalRestoreFromBSON(bd, setMissingToDefault);
            if (bd != null && bd.ContainsKey("value"))
            {
                BsonArray cnode = bd["value"].AsArray;
                // Anything other than exactly four elements is treated like a missing value; for
                // example, a three-element array falls to the default branch.
                if (cnode != null && cnode.Count == 4)
                {
                    Color col;
                    // Each element is read as a double and narrowed to float.
                    col.r = (float)cnode[0].AsDouble;
                    col.g = (float)cnode[1].AsDouble;
                    col.b = (float)cnode[2].AsDouble;
                    col.a = (float)cnode[3].AsDouble;
                    Value = col;
                }
                else if (setMissingToDefault)
                    Value = _defaultValue;
            }
            else if (setMissingToDefault)
                Value = _defaultValue;
        }

        /// <summary>
        /// Goes through the DefaultValue setter so the not-default flag is recomputed against the
        /// current color.
        /// </summary>
        public override void SetDefaultFromCurrent() => DefaultValue = _value;

        /// <summary>
        /// This is the non-interactive reset. Value uses the Normal option, so it is recorded only
        /// while UndoManager is recording or capturing this param. For override types, the default
        /// override flag is restored as well.
        /// </summary>
        public override void SetValueToDefault()
        {
            Value = _defaultValue;
            if (_isOverrideType)
                OverrideEnabled = _defaultOverrideEnabled;
        }

        public override void SetValueToDefaultInteractive()
        {
            // For override types with built-in undo, the color and the override flag are captured
            // in one state change, so a single undo reverts both.
            if (_isOverrideType && !useCustomInteractiveUndo && undoEnabled)
            {
                // Nothing is registered when the color and the override flag already match their
                // defaults.
                if (_value != _defaultValue || _overrideEnabled != _defaultOverrideEnabled)
                {
                    ParamColorStateChange stateChange = new ParamColorStateChange(this);
                    stateChange.CaptureBeginState();
                    Value = _defaultValue;
                    OverrideEnabled = _defaultOverrideEnabled;
                    stateChange.CaptureEndState();
                    UndoManager.RegisterStateChange(stateChange);
                }
            }
            else
            {
                // ValueInteractive does nothing if the color is already the default. For override
                // types without built-in undo it turns the override on, and the next line then
                // sets it back to the default flag.
                ValueInteractive = _defaultValue;
                if (_isOverrideType)
                    OverrideEnabled = _defaultOverrideEnabled;
            }
        }

        public virtual Color DefaultValue
        {
            get => _defaultValue;
            set
            {
                // Recomputes the not-default flag only when the default actually changes.
                if (_defaultValue != value)
                {
                    _defaultValue = value;
                    SetNotDefaultValue(_value != _defaultValue);
                }
            }
        }

        public UnityEvent<ParamColor> OnValueChanged => _onValueChanged;
        public UnityEvent<ParamColor> OnValueChangedInteractive => _onValueChangedInteractive;
        public UnityEvent<ParamColor> OnValueChangedNonInteractive => _onValueChangedNonInteractive;
        public UnityEvent<ParamColor> OnBeginInteractiveValueChange => _onBeginInteractiveValueChange;
        public UnityEvent<ParamColor> OnEndInteractiveValueChange => _onEndInteractiveValueChange;

        /// <summary>
        /// Central setter; an equal color is a no-op with no events. When Locked, the stored color
        /// is kept and the pickers are re-synced to it. Normal records undo only while UndoManager
        /// is recording or capturing this param, Force always records, and any other option records
        /// nothing.
        /// </summary>
        protected virtual void InternalSetValue(Color value, bool doCallback = true, UndoOption undoOption = UndoOption.Normal, bool interactive = false)
        {
            if (_value != value)
            {
                if (!Locked)
                {
                    if (undoEnabled)
                    {
                        switch (undoOption)
                        {
                            case UndoOption.Normal:
                                if (UndoManager.IsRecording || (UndoManager.IsCapturing && UndoManager.IsCapturingParam(this)))
                                    UndoManager.RegisterStateChange(new ParamColorStateChange(this, _value, value));
                                break;
                            case UndoOption.Force:
                                UndoManager.RegisterStateChange(new ParamColorStateChange(this, _value, value));
                                break;
                        }
                    }

                    _value = value;
                    SetNotDefaultValue(_value != _defaultValue);

                    // Pickers are updated before any change event fires.
                    SyncValueUIElements();

                    if (doCallback)
                    {
                        // Events fire in this order: the generic _onChanged, then _onValueChanged,
                        // then either the interactive or the non-interactive event.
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
        }

        public virtual Color Value
        {
            get => _value;
            set => InternalSetValue(value);
        }

        /// <summary>
        /// Skips undo recording but still fires callbacks.
        /// </summary>
        public virtual Color ValueNoUndo
        {
            get => _value;
            set => InternalSetValue(value, true, UndoOption.Skip);
        }

        /// <summary>
        /// Suppresses the events; undo still follows the Normal rule.
        /// </summary>
        public virtual Color ValueNoCallback
        {
            get => _value;
            set => InternalSetValue(value, false);
        }

        /// <summary>
        /// Acts only when the color differs, and always wraps the set in the begin and end
        /// interactive events. It has three paths: custom undo, override type, and plain param.
        /// </summary>
        public virtual Color ValueInteractive
        {
            get => _value;
            set
            {
                if (_value != value)
                {
                    _onBeginInteractiveValueChange.Invoke(this);
                    if (useCustomInteractiveUndo)
                        InternalSetValue(value, true, UndoOption.Normal, true);
                    else if (_isOverrideType)
                    {
                        // The state change covers the override flag and the color together. The
                        // inner set uses Skip so the change is not recorded twice.
                        if (undoEnabled)
                        {
                            ParamColorStateChange stateChange = new ParamColorStateChange(this);
                            stateChange.CaptureBeginState();
                            OverrideEnabled = true;
                            InternalSetValue(value, true, UndoOption.Skip, true);
                            stateChange.CaptureEndState();
                            UndoManager.RegisterStateChange(stateChange);
                        }
                        else
                        {
                            OverrideEnabled = true;
                            InternalSetValue(value, true, UndoOption.Skip, true);
                        }
                    }
                    else
                        InternalSetValue(value, true, UndoOption.Force, true);
                    _onEndInteractiveValueChange.Invoke(this);
                }
            }
        }

        public UnityEvent<ParamColor> OnSyncValueUI => onSyncValueUI;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void SyncValueUIElements()
        {
            // Pickers are touched only when some are registered, but onSyncValueUI fires on every
            // sync.
            if (_valueUIElementsCount > 0)
                UIUtils.SetColorPickersValueWithoutNotify(_colorPickers, _value);
            onSyncValueUI.Invoke(this);
        }

        /// <summary>
        /// A value change while no drag is active (such as a click) opens an interactive span: it
        /// captures the begin state, enables the override, sets the click flag and fires the begin
        /// event. Changes during a drag only set the color. Skip is used because the span's state
        /// change is registered at drag end.
        /// </summary>
        protected virtual void OnColorPickerValueChanged(Color color)
        {
            if (_draggingColorPickers.Count == 0)
            {
                if (undoEnabled && !useCustomInteractiveUndo)
                {
                    _stateChange = new ParamColorStateChange(this);
                    _stateChange.CaptureBeginState();
                }
                if (_isOverrideType)
                    OverrideEnabled = true;
                _colorPickerClickValueChange = true;
                _onBeginInteractiveValueChange.Invoke(this);
            }
            InternalSetValue(color, true, UndoOption.Skip);
        }

        /// <summary>
        /// Only the first picker to start dragging opens a span. If a click already opened one, the
        /// flag is cleared and that span is reused.
        /// </summary>
        protected virtual void OnBeginColorPickerDrag(ColorPicker colorPicker)
        {
            if (_draggingColorPickers.Count == 0)
            {
                if (_colorPickerClickValueChange)
                    _colorPickerClickValueChange = false;
                else
                {
                    if (undoEnabled && !useCustomInteractiveUndo)
                    {
                        _stateChange = new ParamColorStateChange(this);
                        _stateChange.CaptureBeginState();
                    }
                    if (_isOverrideType)
                        OverrideEnabled = true;
                    _onBeginInteractiveValueChange.Invoke(this);
                }                 
            }
            _draggingColorPickers.Add(colorPicker);
        }

        protected virtual void OnEndColorPickerDrag(ColorPicker colorPicker)
        {
            // When the last dragging picker ends, the span closes. undoEnabled is checked first,
            // and the record is registered only when the color differs from its captured begin
            // color.
            _draggingColorPickers.Remove(colorPicker);
            if (_draggingColorPickers.Count == 0)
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
        /// Registers the picker with the current color and interactable state, and hooks its value
        /// and drag events. DeregisterColorPicker unhooks the same listeners and decrements the
        /// counter.
        /// </summary>
        public virtual void RegisterColorPicker(ColorPicker colorPicker)
        {
            UIUtils.RegisterColorPicker(ref _colorPickers, colorPicker, _value, _interactable, OnColorPickerValueChanged);
            colorPicker.OnBeginDraggingChange.AddListener(OnBeginColorPickerDrag);
            colorPicker.OnEndDraggingChange.AddListener(OnEndColorPickerDrag);
            _valueUIElementsCount++;
        }

        public virtual void DeregisterColorPicker(ColorPicker colorPicker)
        {
            UIUtils.DeregisterColorPicker(_colorPickers, colorPicker, OnColorPickerValueChanged);
            colorPicker.OnBeginDraggingChange.RemoveListener(OnBeginColorPickerDrag);
            colorPicker.OnEndDraggingChange.RemoveListener(OnEndColorPickerDrag);
            _valueUIElementsCount--;
        }

        /// <summary>
        /// Extends the base interactable sync to the registered color pickers.
        /// </summary>
        protected override void SyncInteractable()
        { 
            base.SyncInteractable();
            UIUtils.SetColorPickersInteractable(_colorPickers, _interactable);
        }

        /// <summary>
        /// Adds this type's tag after the base initialisation.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            AddTag("ParamColor");
        }

        /// <summary>
        /// Sets the fields directly, bypassing InternalSetValue, so there is no undo, UI sync or
        /// event, and the current and default colors start out equal.
        /// </summary>
        protected void Init(Color value)
        {
            _value = value;
            _defaultValue = value;
        }

        public ParamColor(ControllablesSet set, string id, string type, string displayName, Color value, string groupName = "", LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, groupName, level)
        {
            Init(value);
        }

        public ParamColor(ControllablesSet set, string id, string type, string displayName, Color value, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, groupName, altGroupNames, alsoAddToSet, level)
        { 
            Init(value);
        }

        public ParamColor(string id, string type, string displayName, Color value, LevelOption level = LevelOption.Basic) : base(id, type, displayName, level)
        { 
            Init(value);
        }

        internal ParamColor(ControllablesSetContainer container, string id, string type, string displayName, Color value, LevelOption level = LevelOption.Basic) : base(container, id, type, displayName, level)
        { 
            Init(value);
        }
    }

    /// <summary>
    /// Override variant of the color param. Interactive edits switch OverrideEnabled on, and
    /// default resets also restore the default override flag.
    /// </summary>
    public class ParamColorOverride : ParamColor
    {
        public override int ValueType => ValueTypeColorOverride;

        protected override void Init()
        {
            // The override flag is set before base.Init runs.
            _isOverrideType = true;
            base.Init();
            AddTag("ParamColorOverride");
        }

        public ParamColorOverride(ControllablesSet set, string id, string type, string displayName, Color value, string groupName = "", LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, value, groupName, level)
        {
        }

        public ParamColorOverride(ControllablesSet set, string id, string type, string displayName, Color value, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, value, groupName, altGroupNames, alsoAddToSet, level)
        {
        }

        public ParamColorOverride(string id, string type, string displayName, Color value, LevelOption level = LevelOption.Basic) : base(id, type, displayName, value, level)
        {
        }
    }
}
