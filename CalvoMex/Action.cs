using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace CalvoMex
{
    /// <summary>
    /// Represents an action (an imperative element added to user interface, which has no value).
    /// The action may be undoable.
    /// </summary>
    public class Action : Controllable
    {
        #region FIELDS
        /// <summary>
        /// If true, will end interactive capture only after a call to EndCustomInteractiveUndo. USE WITH CATION!!!!
        /// The event OnEndInteractiveTrigger will trigger independently of this variable.
        /// </summary>
        public bool useCustomInteractiveUndo;
        /// <summary>
        /// Holds the buttons wired to TriggerInteractive; passed by ref to registration, so it may
        /// be created on first use and can still be null.
        /// </summary>
        protected HashSet<Button> _triggerButtons;
        #endregion
        #region PROPERTIES
        /// <summary>
        /// This event triggers both from non-interactive and interactive trigger.
        /// </summary>
        public UnityEvent<Action> OnTriggered { get { return _onTriggered; } }
        /// <summary>
        /// Triggers on interactive action.
        /// </summary>
        public UnityEvent<Action> OnTriggeredInteractive { get { return _onTriggeredInteractive; } }
        /// <summary>
        /// Triggers on non-interactive action.
        /// </summary>
        public UnityEvent<Action> OnTriggeredNonInteractive { get { return _onTriggeredNonInteractive; } }
        /// <summary>
        /// Triggers when a non-locked TriggerInteractive is called, before the action executes and before undo capture begins.
        /// </summary>
        public UnityEvent<Action> OnBeginInteractiveTrigger { get { return _onBeginInteractiveTrigger; } }
        /// <summary>
        /// Triggers when a non-locked TriggerInteractive is called, after the action executes and after undo capture ends.
        /// </summary>
        public UnityEvent<Action> OnEndInteractiveTrigger { get { return _onEndInteractiveTrigger; } }
        #endregion
        #region EVENT FIELDS
        protected UnityEvent<Action> _onTriggered = new UnityEvent<Action>();
        protected UnityEvent<Action> _onTriggeredInteractive = new UnityEvent<Action>();
        protected UnityEvent<Action> _onTriggeredNonInteractive = new UnityEvent<Action>();
        protected UnityEvent<Action> _onBeginInteractiveTrigger = new UnityEvent<Action>();
        protected UnityEvent<Action> _onEndInteractiveTrigger = new UnityEvent<Action>();
        #endregion
        #region METHODS
        /// <summary>
        /// Non-interactive path: fires OnTriggered then OnTriggeredNonInteractive, with no
        /// begin/end hooks and no undo capture.
        /// </summary>
        public virtual void Trigger()
        {
            // A locked action fires no events at all, including the begin/end hooks.
            if (Locked)
                return;

            _onTriggered.Invoke(this);
            _onTriggeredNonInteractive.Invoke(this);
        }
        /// <summary>
        /// Order matters: begin hook, undo capture start, OnTriggered, OnTriggeredInteractive, undo
        /// capture end, end hook. Listeners of the begin hook run outside the capture, so their
        /// changes are not undoable.
        /// </summary>
        public virtual void TriggerInteractive()
        {
            if (Locked)
                return;

            _onBeginInteractiveTrigger.Invoke(this);

            // With useCustomInteractiveUndo set, no capture is opened or closed here; the caller
            // must pair BeginCapture with its own end call or the capture stays open.
            if (undoEnabled && useCustomInteractiveUndo == false)
                UndoManager.BeginCapture(null);

            _onTriggered.Invoke(this);
            _onTriggeredInteractive.Invoke(this);

            // Must test the same condition as the BeginCapture branch so that an EndCapture only
            // happens after a matching BeginCapture.
            if (undoEnabled && useCustomInteractiveUndo == false)
                UndoManager.RegisterStateChange(UndoManager.EndCapture());

            _onEndInteractiveTrigger.Invoke(this);
        }
        public virtual void RegisterTriggerButton(Button button)
        {
            // Buttons start with the action's current interactable state and call the interactive
            // path, so clicks get hooks and undo.
            UIUtils.RegisterButton(ref _triggerButtons, button, _interactable, TriggerInteractive);
        }
        public virtual void DeregisterTriggerButton(Button button)
        {
            UIUtils.DeregisterButton(_triggerButtons, button, TriggerInteractive);
        }
        #endregion

        #region OVERRIDE
        /// <summary>
        /// Keeps every registered button's interactable state in step with the action whenever the
        /// base class syncs.
        /// </summary>
        protected override void SyncInteractable()
        {
            base.SyncInteractable();
            UIUtils.SetButtonsInteractable(_triggerButtons, _interactable);
        }
        #endregion

        #region INITIALIZATION
        public Action(ControllablesSet set, string id, string type, string displayName, string groupName = "", LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, groupName, level)
        {
        }
        /// <param name="alsoAddToSet">If the action is to belong to an alternative group (different from <see cref="Controllable.GroupName"/>), should it also be automatically added to the set?</param>
        public Action(ControllablesSet set, string id, string type, string displayName, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, groupName, altGroupNames, alsoAddToSet, level)
        {
        }
        public Action(string id, string type, string displayName, LevelOption level = LevelOption.Basic) : base(id, type, displayName, level)
        {
        }
        internal Action(ControllablesSetContainer container, string id, string type, string displayName, LevelOption level = LevelOption.Basic) : base(container, id, type, displayName, level)
        { }
        protected override void Init()
        {
            base.Init();
            // Tags every action so it can be found by type tag.
            AddTag("Action");
        }
        #endregion
    }
}
