/*
 * Lets a float parameter adjuster record its edits in a physics object's undo history. Each
 * interactive change is bracketed in one of two ways. When the global physics undo manager is
 * enabled, BeginChange and EndChange on the stored physics object wrap the value update. Otherwise
 * an empty StateChangeList is handed to BeginFill listeners before the update, EndFill listeners
 * are notified after it, and the list is then registered with UndoManager. Slider input splits
 * that bracket across calls: BeginUndo opens it on the first value change or drag start, and
 * OnEndSliderDrag closes it once no slider is still dragging, with _stateChangeList carrying the
 * open list between them.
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
    public class ParamFloatAdjusterPhysics : ParamFloatAdjuster
    {

        /// <summary>
        /// Target of GlobalPhysicsUndoManager.BeginChange and EndChange; set by every constructor.
        /// </summary>
        protected IGlobalInteractivePhysicsObject _physicsObject;

        /// <summary>
        /// Raised with the fresh list before the value is written, so listeners can add entries and
        /// capture their begin state while the old value still holds.
        /// </summary>
        public UnityEvent<ParamFloatAdjusterPhysics, StateChangeList> BeginFillManualPhysicsStateChangeList { get { return _beginFillManualPhysicsStateChangeList; } }
        protected UnityEvent<ParamFloatAdjusterPhysics, StateChangeList> _beginFillManualPhysicsStateChangeList = new UnityEvent<ParamFloatAdjusterPhysics, StateChangeList>();

        /// <summary>
        /// Raised after the value is written and before the list is registered, so listeners can
        /// capture end state into entries they added earlier.
        /// </summary>
        public UnityEvent<ParamFloatAdjusterPhysics> EndFillManualPhysicsStateChangeList { get { return _endFillManualPhysicsStateChangeList; } }
        protected UnityEvent<ParamFloatAdjusterPhysics> _endFillManualPhysicsStateChangeList = new UnityEvent<ParamFloatAdjusterPhysics>();

        /// <summary>
        /// When true, or when undoEnabled is false, edits write the value without opening any undo
        /// bracket here.
        /// </summary>
        public bool useCustomInteractiveUndo = false;
        /// <summary>
        /// Holds the list that BeginUndo opens for a slider gesture, until OnEndSliderDrag
        /// registers it.
        /// </summary>
        protected StateChangeList _stateChangeList;

        public override float ValueInteractive
        {
            set
            {
                // An equal value raises no events and records no undo entry.
                if (_value != value)
                {
                    _onBeginInteractiveValueChange.Invoke(this);

                    if (useCustomInteractiveUndo || !undoEnabled)
                        InternalSetValue(value);
                    else
                    {
                        if (GlobalPhysicsUndoManager.Enabled)
                        {
                            GlobalPhysicsUndoManager.BeginChange(_physicsObject);

                            InternalSetValue(value);

                            GlobalPhysicsUndoManager.EndChange(_physicsObject);
                        }
                        else
                        {
                            // In this class the list starts empty and only BeginFill listeners add
                            // to it.
                            StateChangeList stateChangeList = new StateChangeList();

                            _beginFillManualPhysicsStateChangeList.Invoke(this, stateChangeList);
                            InternalSetValue(value);

                            _endFillManualPhysicsStateChangeList.Invoke(this);
                            UndoManager.RegisterStateChange(stateChangeList);
                        }
                    }

                    _onEndInteractiveValueChange.Invoke(this);
                }
            }

            get => _value;
        }

        /// <summary>
        /// Opens only the first half of an undo bracket; OnEndSliderDrag closes it under the same
        /// undoEnabled and useCustomInteractiveUndo test.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void BeginUndo()
        {
            if (undoEnabled && !useCustomInteractiveUndo)
            {
                if (GlobalPhysicsUndoManager.Enabled)
                    GlobalPhysicsUndoManager.BeginChange(_physicsObject);
                else
                {
                    _stateChangeList = new StateChangeList();

                    _beginFillManualPhysicsStateChangeList.Invoke(this, _stateChangeList);
                }
            }
        }

        protected override void OnValueSliderValueChanged(float value)
        {
            // An empty drag set means the change came from a click, not a drag. Click then drag:
            // this call opens undo and sets the flag, the following OnBeginSliderDrag sees the
            // flag and clears it, and the bracket is not opened twice.
            if(_draggingSliders.Count == 0)
            {
                BeginUndo();
                _sliderClickValueChange = true;
                _onBeginInteractiveValueChange.Invoke(this);
            }

            // Later changes during a drag only write the value; the bracket is already open.
            InternalSetValue(value, doCallback:true, interactive:false);
        }

        protected override void OnBeginSliderDrag(Slider slider)
        {
            if (_draggingSliders.Count == 0)
            {
                // The bracket was already opened by the click that started this gesture.
                if (_sliderClickValueChange)
                    _sliderClickValueChange = false;
                else
                {
                    BeginUndo();
                    _onBeginInteractiveValueChange.Invoke(this);
                }
            }

            // Several sliders can drag at once; the bracket stays open until the set is empty
            // again.
            _draggingSliders.Add(slider);
        }

        protected override void OnEndSliderDrag(Slider slider)
        {
            _draggingSliders.Remove(slider);

            // Only releasing the last dragging slider closes the bracket and ends the interactive
            // change.
            if (_draggingSliders.Count == 0)
            {
                if (undoEnabled && !useCustomInteractiveUndo)
                {
                    if (GlobalPhysicsUndoManager.Enabled)
                        GlobalPhysicsUndoManager.EndChange(_physicsObject);
                    else
                    {
                        _endFillManualPhysicsStateChangeList.Invoke(this);
                        UndoManager.RegisterStateChange(_stateChangeList);
                    }
                }

                _onEndInteractiveValueChange.Invoke(this);
            }
        }

        /// <summary>
        /// Each constructor forwards to the matching base constructor and only stores the physics
        /// object.
        /// </summary>
        public ParamFloatAdjusterPhysics(IGlobalInteractivePhysicsObject physicsObject, ControllablesSet set, string id, string type, string displayName, int precision = 2, string groupName = "", Controllable.LevelOption level = Controllable.LevelOption.Basic) : base(set, id, type, displayName, precision, groupName, level)
        {
            _physicsObject = physicsObject;
        }

        public ParamFloatAdjusterPhysics(IGlobalInteractivePhysicsObject physicsObject, ControllablesSet set, string id, string type, string displayName, int precision, string groupName, List<string> altGroupNames, bool alsoAddToSet, Controllable.LevelOption level = Controllable.LevelOption.Basic) : base( set, id, type, displayName, precision, groupName, altGroupNames, alsoAddToSet, level)
        {
            _physicsObject = physicsObject;
        }
        public ParamFloatAdjusterPhysics(IGlobalInteractivePhysicsObject physicsObject, string id, string type, string displayName, int precision = 2, Controllable.LevelOption level = Controllable.LevelOption.Basic) : base(id, type, displayName, precision, level)
        {
            _physicsObject = physicsObject;
        }
        internal ParamFloatAdjusterPhysics(IGlobalInteractivePhysicsObject physicsObject, ControllablesSetContainer container, string id, string type, string displayName, int precision = 2, Controllable.LevelOption level = Controllable.LevelOption.Basic) : base(container, id, type, displayName, precision, level)
        {
            _physicsObject = physicsObject;
        }

    }
}
