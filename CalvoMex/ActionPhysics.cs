using UnityEngine;
using UnityEngine.Events;

namespace CalvoMex
{
    /// <summary>
    /// An action connected to an IGlobalInteractivePhysicsObject.
    /// Uses GlobalPhysicsUndoManager instead of regular UndoManager.
    /// </summary>
    public class ActionPhysics : Action
    {
        #region FIELDS
        protected IGlobalInteractivePhysicsObject _physicsObject;
        #endregion
        #region PROPERTIES
        /// <summary>
        /// This event is called when the globalphysicsundomanager is DISABLED, because the program falls back on a regular UndoManager. This event allows for handling the actual physics state change event manually.
        /// </summary>
        public UnityEvent<ActionPhysics, StateChangeList> FillManualPhysicsStateChangeList { get { return _fillManualPhysicsStateChangeList; } }
        #endregion

        /// <summary>
        /// Same sequence as Action.TriggerInteractive, except where the captured changes are
        /// registered; changes to the base sequence must be mirrored here.
        /// </summary>
        public override void TriggerInteractive()
        {
            if (Locked)
                return;

            _onBeginInteractiveTrigger.Invoke(this);

            if (undoEnabled && useCustomInteractiveUndo == false)
                UndoManager.BeginCapture(null);

            _onTriggered.Invoke(this);
            _onTriggeredInteractive.Invoke(this);

            if (undoEnabled && useCustomInteractiveUndo == false)
            {
                // The captured list goes to exactly one undo system, never both.
                var changeList = UndoManager.EndCapture();

                // When the physics undo manager is on, the change is tied to _physicsObject there
                // and the regular UndoManager gets nothing.
                if (GlobalPhysicsUndoManager.Enabled)
                    GlobalPhysicsUndoManager.InstantChange(_physicsObject, changeList); // Use global physics undo manager instead of regular UndoManager
                else
                {
                    // Listeners run before registration, so anything they add to changeList
                    // becomes part of the same undo step.
                    _fillManualPhysicsStateChangeList.Invoke(this, changeList);
                    UndoManager.RegisterStateChange(changeList); // Use regular UndoManager
                }
            }

            _onEndInteractiveTrigger.Invoke(this);
        }

        #region EVENT FIELDS
        /// <summary>
        /// Two-argument event: the action and the change list being registered.
        /// </summary>
        protected UnityEvent<ActionPhysics, StateChangeList> _fillManualPhysicsStateChangeList = new UnityEvent<ActionPhysics, StateChangeList>();
        #endregion

        #region INITIALIZATION
        public ActionPhysics(IGlobalInteractivePhysicsObject physicsObject, ControllablesSet set, string id, string type, string displayName, string groupName = "", LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, groupName, level)
        {
            _physicsObject = physicsObject;
        }
        public ActionPhysics(IGlobalInteractivePhysicsObject physicsObject, string id, string type, string displayName, LevelOption level = LevelOption.Basic) : base(id, type, displayName, level)
        {
            _physicsObject = physicsObject;
        }
        internal ActionPhysics(IGlobalInteractivePhysicsObject physicsObject, ControllablesSetContainer container, string id, string type, string displayName, LevelOption level = LevelOption.Basic) : base(container, id, type, displayName, level)
        {
            _physicsObject = physicsObject;
        }
        #endregion
    }
}
