/*
 * Float parameter tied to a physics object, whose edits are undone together with that object's
 * physics state. It brackets changes the same way as the physics adjuster but also records its own
 * value. A ParamFloatStateChange holding the before and after floats is either passed to
 * GlobalPhysicsUndoManager.EndChange or, when that manager is disabled, placed first in the
 * StateChangeList that BeginFill listeners extend. BeginUndo opens the record in _stateChange, and
 * in _stateChangeList for the manual path, on the first slider value change or drag start.
 * OnEndSliderDrag captures the end state and closes the record once no slider is still dragging.
 */
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UltimateUtilities;
using TMPro;

namespace CalvoMex
{
    public class ParamFloatPhysics : ParamFloat
    {

        /// <summary>
        /// Passed to every BeginChange and EndChange call on GlobalPhysicsUndoManager; set by every
        /// constructor.
        /// </summary>
        protected IGlobalInteractivePhysicsObject _physicsObject;

        /// <summary>
        /// Receives the list after this parameter's own entry is already in it, so listeners append
        /// physics entries behind it.
        /// </summary>
        public UnityEvent<ParamFloatPhysics, StateChangeList> BeginFillManualPhysicsStateChangeList { get { return _beginFillManualPhysicsStateChangeList; } }
        protected UnityEvent<ParamFloatPhysics, StateChangeList> _beginFillManualPhysicsStateChangeList = new UnityEvent<ParamFloatPhysics, StateChangeList>();

        /// <summary>
        /// Raised after the end value is captured and before the list is registered.
        /// </summary>
        public UnityEvent<ParamFloatPhysics> EndFillManualPhysicsStateChangeList { get { return _endFillManualPhysicsStateChangeList; } }
        protected UnityEvent<ParamFloatPhysics> _endFillManualPhysicsStateChangeList = new UnityEvent<ParamFloatPhysics>();

        /// <summary>
        /// Open list for a slider gesture on the manual path, shared by BeginUndo and
        /// OnEndSliderDrag.
        /// </summary>
        protected StateChangeList _stateChangeList;

        public override float ValueInteractive
        {
            set
            {
                // Writing the current value again raises no events and records nothing.
                if (_value != value)
                {
                    _onBeginInteractiveValueChange.Invoke(this);

                    // The last argument marks this write as interactive, unlike slider writes,
                    // which pass false.
                    if (useCustomInteractiveUndo || !undoEnabled)
                        InternalSetValue(value, true, UndoOption.Normal, true);
                    else
                    {
                        if (GlobalPhysicsUndoManager.Enabled)
                        {
                            // The old value is read before BeginChange, and the new one is read
                            // from _value after the write rather than from the value argument, so
                            // the entry holds what was actually stored.
                            float lastInternalValue = _value;
                            GlobalPhysicsUndoManager.BeginChange(_physicsObject);

                            InternalSetValue(value, true, UndoOption.Normal, true);

                            ParamFloatStateChange stateChange = new ParamFloatStateChange(this, lastInternalValue, _value);

                            GlobalPhysicsUndoManager.EndChange(_physicsObject, stateChange);
                        }
                        else
                        {
                            StateChangeList stateChangeList = new StateChangeList();
                            // Begin state is captured and the entry added before listeners run, so
                            // the float entry comes first in the list.
                            ParamFloatStateChange valueStateChange = new ParamFloatStateChange(this);
                            valueStateChange.CaptureBeginState();
                            stateChangeList.Add(valueStateChange);

                            _beginFillManualPhysicsStateChangeList.Invoke(this, stateChangeList);
                            InternalSetValue(value, true, UndoOption.Normal, true);

                            // End state is captured before EndFill listeners run and the list is
                            // registered.
                            valueStateChange.CaptureEndState();

                            _endFillManualPhysicsStateChangeList.Invoke(this);
                            UndoManager.RegisterStateChange(stateChangeList);
                        }
                    }

                    _onEndInteractiveValueChange.Invoke(this);
                }
            }

            get => _value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void BeginUndo() {
            if(undoEnabled && !useCustomInteractiveUndo)
            { 
                if (GlobalPhysicsUndoManager.Enabled)
                {
                    _stateChange = new ParamFloatStateChange(this);
                    _stateChange.CaptureBeginState();

                    GlobalPhysicsUndoManager.BeginChange(_physicsObject);
                }
                else
                {
                    _stateChangeList = new StateChangeList();
                    _stateChange = new ParamFloatStateChange(this);
                    _stateChange.CaptureBeginState();
                    _stateChangeList.Add(_stateChange);

                    _beginFillManualPhysicsStateChangeList.Invoke(this, _stateChangeList);
                }
            }
        }

        protected override void OnValueSliderValueChanged(float value)
        {
            // No slider dragging means a click changed the value. Opening undo here and setting
            // the flag keeps the following OnBeginSliderDrag from opening it a second time.
            if (_draggingSliders.Count == 0)
            {
                BeginUndo();
                _sliderClickValueChange = true;
                _onBeginInteractiveValueChange.Invoke(this);
            }

            // Mid-gesture changes only write the value; the open entry gets its end value when the
            // drag finishes.
            InternalSetValue(value, doCallback: true, undoOption: UndoOption.Normal, interactive: false);
        }

        protected override void OnBeginSliderDrag(Slider slider)
        {
            if (_draggingSliders.Count == 0)
            {
                // A set flag means this drag continues a click whose bracket is already open.
                if (_sliderClickValueChange)
                    _sliderClickValueChange = false;
                else
                {
                    BeginUndo();
                    _onBeginInteractiveValueChange.Invoke(this);
                }
            }

            _draggingSliders.Add(slider);
        }

        protected override void OnEndSliderDrag(Slider slider)
        {
            _draggingSliders.Remove(slider);

            // Runs for every released slider, before the count check, so each one shows the stored
            // value.
            slider.SetValueWithoutNotify(_value);      //since Slider triggers ValueChanged when manually setting value event though it's not supposed to

            if (_draggingSliders.Count == 0)
            {
                // Same test as BeginUndo, so an entry is only closed when one was opened.
                if (undoEnabled && !useCustomInteractiveUndo)
                {
                    if (GlobalPhysicsUndoManager.Enabled)
                    {
                        // The global path hands the float entry to EndChange alongside the physics
                        // change.
                        _stateChange.CaptureEndState();
                        GlobalPhysicsUndoManager.EndChange(_physicsObject, _stateChange);
                    }
                    else
                    {
                        _stateChange.CaptureEndState();
                        _endFillManualPhysicsStateChangeList.Invoke(this);
                        UndoManager.RegisterStateChange(_stateChangeList);
                    }
                }

                _onEndInteractiveValueChange.Invoke(this);
            }
        }

        /// <summary>
        /// The constructors only forward to ParamFloat and store the physics object.
        /// </summary>
        public ParamFloatPhysics(IGlobalInteractivePhysicsObject physicsObject, ControllablesSet set, string id, string type, string displayName, float value, int precision = 2, string groupName = "", Controllable.LevelOption level = Controllable.LevelOption.Basic) : base(set, id, type, displayName, value, precision, groupName, level)
        {
            _physicsObject = physicsObject;
        }

        public ParamFloatPhysics(IGlobalInteractivePhysicsObject physicsObject, ControllablesSet set, string id, string type, string displayName, float value, int precision, string groupName, List<string> altGroupNames, bool alsoAddToSet, Controllable.LevelOption level = Controllable.LevelOption.Basic) : base(set, id, type, displayName, value, precision, groupName, altGroupNames, alsoAddToSet, level)
        {
            _physicsObject = physicsObject;

        }
        public ParamFloatPhysics(IGlobalInteractivePhysicsObject physicsObject, string id, string type, string displayName, float value, int precision = 2, Controllable.LevelOption level = Controllable.LevelOption.Basic)
            : base(id, type, displayName, value, precision, level)
        {
            _physicsObject = physicsObject;
        }

        internal ParamFloatPhysics(IGlobalInteractivePhysicsObject physicsObject, ControllablesSetContainer container, string id, string type, string displayName, float value, int precision = 2, Controllable.LevelOption level = Controllable.LevelOption.Basic)
            : base(container, id, type, displayName, value, precision, level)
        {
            _physicsObject = physicsObject;
        }


    }

}
