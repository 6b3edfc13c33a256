/*
 * Routes StateChanges through static calls to the last enabled manager on a static stack, or into
 * a pending list while recording or capturing. Each manager keeps bounded undo and redo linked
 * lists. Registering a change pushes it onto undo and clears redo; Undo reverts the newest entry
 * and moves it to redo, and Redo applies it again and moves it back. The first manager to Awake
 * becomes master, and only the master binds the undo and redo input actions when enabled. A
 * recording is registered as one entry at EndRecord, whereas EndCapture hands its list back to the
 * caller.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Events;
using System.Linq;

using UnityEngine.InputSystem;
using UltimateUtilities;

namespace CalvoMex
{
    [AddComponentMenu("")]
    public class UndoManager : MonoBehaviour
    {
        /// <summary>
        /// Set only by the first manager whose Awake runs while it is null.
        /// </summary>
        static UndoManager master;

        /// <summary>
        /// Managers in enable order; Last is the target for every static undo, redo, clear and
        /// register call.
        /// </summary>
        static LinkedList<UndoManager> stack = new LinkedList<UndoManager>();

        static bool _isRecording = false;
        static StateChangeList _stateChangeList;

        static bool _isCapturing = false;
        /// <summary>
        /// Null means no filter: IsCapturingParam then returns true for every param, also when no
        /// capture is active.
        /// </summary>
        static HashSet<Param> _capturingParams = new HashSet<Param>();
        static StateChangeList _captureStateChangeList;

        static UnityEvent<UndoManager, StateChange> _onUndo = new UnityEvent<UndoManager, StateChange>();
        static UnityEvent<UndoManager, StateChange> _onRedo = new UnityEvent<UndoManager, StateChange>();

        public static Transform FindTransform(string path) {
            // GameObject.Find accepts a slash-separated hierarchy path such as the one
            // GetTransformPath builds.
            GameObject obj = GameObject.Find(path);
            if (obj != null) return obj.transform;
            return null;
        }

        /// <summary>
        /// Walks up the parents, prefixing each name. Example: "Lid" under "Box" under root "Scene"
        /// gives "Scene/Box/Lid". A null transform gives null.
        /// </summary>
        public static string GetTransformPath(Transform transform) {
            if (transform != null) {
                string path = transform.name;
                while (transform.parent != null) {
                    transform = transform.parent;
                    path = transform.name + "/" + path;
                }
                return path;
            }
            return null;
        }

        public static UndoManager Master => master;

        public static bool IsRecording => _isRecording;
        public static void BeginRecord() {
            // Starting while a recording is active first ends it, registering the earlier
            // recording as its own entry.
            if(_isRecording) EndRecord();
            _isRecording = true;
            _stateChangeList = new StateChangeList();
            // Not simultaneous, so undoing the recording reverts its changes newest first.
            _stateChangeList.isSimultaneous = false;
        }
        public static void EndRecord() {
            if (_isRecording) {
                // The whole list becomes one undo entry on the active manager, even when empty.
                // With no manager on the stack the recording is discarded.
                if(stack != null && stack.Last != null && stack.Last.Value != null) {
                    stack.Last.Value.DoRegisterStateChange(_stateChangeList);
                }
                _isRecording = false;
            }
        }
        public static void ToggleRecord() {
            if (_isRecording) EndRecord();
            else BeginRecord();
        }

        public static bool IsCapturing => _isCapturing;
        public static bool IsRecordingOrCapturing => _isRecording || _isCapturing;

        public static bool IsCapturingParam(Param param) {
            if (_capturingParams == null) return true;
            return _capturingParams.Contains(param);
        }

        // Capturing invokes parameter OnChanged events, so for capturing values normally for the expected operations first begin capture, then EndCapture right after, then perform the operation
        //  Note: use begin and end for performance if you are not expecting parameter OnChanged events to invoke changes to the project's state
        public static void BeginCapture(HashSet<Param> matchParams = null) {
            // An unpaired BeginCapture drops the earlier capture, since the list returned by
            // EndCapture here is not kept.
            if (_isCapturing) {
                Debug.LogError("Already capturing undo state. Ending previous capture. BeginCapture and EndCapture should be paired to prevent this.");
                EndCapture();
            }
            _isCapturing = true;
            _capturingParams = matchParams;
            _captureStateChangeList = new StateChangeList();
            _captureStateChangeList.isSimultaneous = false;
        }

        /// <summary>
        /// Returns null when no capture is active. The returned list is not registered anywhere, so
        /// the caller decides what to do with it.
        /// </summary>
        public static StateChangeList EndCapture() {
            if (_isCapturing) {
                _isCapturing = false;
                _capturingParams = null;
                return _captureStateChangeList;
            }
            return null;
        }

        // Undo Manager Operations
        public static UnityEvent<UndoManager, StateChange> OnUndo => _onUndo;
        public static UnityEvent<UndoManager, StateChange> OnRedo => _onRedo;
        public static void Undo()
        {
            if (stack != null && stack.Last != null && stack.Last.Value != null)
            {
                // Listeners are invoked even when there was nothing to undo; the change they
                // receive is then null.
                var change = stack.Last.Value.DoUndo();
                _onUndo.Invoke(stack.Last.Value, change);
            }
        }
        public static void Redo()
        {
            if (stack != null && stack.Last != null && stack.Last.Value != null)
            {
                // As with Undo, listeners receive null when the redo list was empty.
                var change = stack.Last.Value.DoRedo();
                _onRedo.Invoke(stack.Last.Value, change);
            }
        }

        public static void ClearStateChanges()
        {
            if (stack != null && stack.Last != null && stack.Last.Value != null)
            {
                stack.Last.Value.DoClearStateChanges();
            }
        }

        /// <summary>
        /// Recording takes priority over capturing, and both over the active manager. With none of
        /// these present, the change is dropped.
        /// </summary>
        public static void RegisterStateChange(StateChange stateChange)
        {
            if (_isRecording) {
                _stateChangeList.Add(stateChange);
            }
            else if (_isCapturing) {
                _captureStateChangeList.Add(stateChange);
            }
            else if (stack != null && stack.Last != null && stack.Last.Value != null) {
                stack.Last.Value.DoRegisterStateChange(stateChange);
            }
        }

        /// <summary>
        /// Outside recording and capturing, this merges the change into the newest undo entry, so
        /// one Undo reverts both.
        /// </summary>
        public static void RegisterAppendLastUndoStateChange(StateChange stateChange) {
            if (_isRecording) {
                _stateChangeList.Add(stateChange);
            }
            else if (_isCapturing) {
                _captureStateChangeList.Add(stateChange);
            }
            else if (stack != null && stack.Last != null && stack.Last.Value != null) {
                stack.Last.Value.DoRegisterAppendLastStateChange(stateChange);
            }
        }

        public static void RegisterReplaceLastUndoStateChange(StateChange stateChange) {
            if (_isRecording) {
                // While recording or capturing, the last pending entry is swapped out, so that
                // list must already hold at least one entry.
                _stateChangeList.RemoveLast();
                _stateChangeList.Add(stateChange);
            }
            else if (_isCapturing) {
                _captureStateChangeList.RemoveLast();
                _captureStateChangeList.Add(stateChange);
            }
            else if (stack != null && stack.Last != null && stack.Last.Value != null) {
                stack.Last.Value.DoRegisterReplaceLastStateChange(stateChange);
            }
        }


        // Input System
        public InputActionReference undoActionReference;
        public InputActionReference redoActionReference;

        public void UndoAction(InputAction.CallbackContext ctx) {
            // Keeps the shortcut from reverting changes while text is being typed.
            if (UIUtilities.IsInputFieldActive()) return; // Prevents undo/redo when typing in an input field
            Undo();
        }

        public void RedoAction(InputAction.CallbackContext ctx) {
            if (UIUtilities.IsInputFieldActive()) return;
            Redo();
        }

        /// <summary>
        /// True by default, so a manager joins the stack as soon as it is enabled.
        /// </summary>
        protected bool _putOnManagerStack = true;
        /// <summary>
        /// While enabled, changing this adds or removes the manager on the stack at once.
        /// </summary>
        public virtual bool PutOnManagerStack {
            get { return _putOnManagerStack; }
            set {
                if (_putOnManagerStack != value) {
                    _putOnManagerStack = value;
                    // For a disabled manager only the flag changes; OnEnable and OnDisable apply
                    // it later.
                    if (!isActiveAndEnabled) return;
                    if (_putOnManagerStack)
                        stack.AddLast(this);
                    else
                        stack.Remove(this);
                }
            }
        }
        
        /// <summary>
        /// First node is the oldest change and last node the newest; redo's last node is the most
        /// recently undone change.
        /// </summary>
        protected LinkedList<StateChange> _undoStateChanges = new LinkedList<StateChange>();
        protected LinkedList<StateChange> _redoStateChanges = new LinkedList<StateChange>();
        /// <summary>
        /// Caps both lists; registering past the cap drops the oldest undo entry.
        /// </summary>
        protected int _undoLevels = 100;

        public int UndoStateChangesCount => _undoStateChanges.Count;
        public IEnumerable<StateChange> UndoStateChanges => _undoStateChanges;
        /// <summary>
        /// Yields undo entries from newest to oldest, unlike UndoStateChanges, which runs oldest
        /// first.
        /// </summary>
        public IEnumerator<StateChange> GetEnumerator() {
            var node = _undoStateChanges.Last;
            while (node != null) {
                yield return node.Value;
                node = node.Previous;
            }
        }
        
        public IEnumerable<StateChange> RedoStateChanges => _redoStateChanges;

        public virtual int UndoLevels {
            get { return _undoLevels; }
            // Lowering the cap trims the oldest entries from both lists at once. Example: 100 undo
            // entries with the cap set to 60 drops the first 40.
            set { if (_undoLevels != value) {
                    _undoLevels = value;
                    while (_undoStateChanges.Count > _undoLevels)
                        _undoStateChanges.RemoveFirst();
                    while (_redoStateChanges.Count > _undoLevels)
                        _redoStateChanges.RemoveFirst();
                }
            }
        }

        public virtual void DoClearStateChanges() {
            _undoStateChanges.Clear();
            _redoStateChanges.Clear();
        }

        public virtual void DoRegisterStateChange(StateChange stateChange) {
            _undoStateChanges.AddLast(stateChange);
            if (_undoStateChanges.Count > _undoLevels)
                _undoStateChanges.RemoveFirst();
            // Any newly registered change invalidates the redo history.
            _redoStateChanges.Clear();
        }

        /// <summary>
        /// Example: if the newest entry is a single change A, appending B replaces it with a new
        /// list [A, B]. That list is simultaneous by default, so its Undo reverts A and then B. If
        /// the newest entry is already a list, B is added into it. With an empty history, B is
        /// pushed on its own.
        /// </summary>
        public virtual void DoRegisterAppendLastStateChange(StateChange stateChange) {
            if(_undoStateChanges.Last != null) {
                StateChange lastChange = _undoStateChanges.Last.Value;
                if(lastChange is StateChangeList sc) {
                    sc.Add(stateChange);
                } else {
                    StateChangeList groupedChanges = new StateChangeList();
                    groupedChanges.Add(lastChange);
                    groupedChanges.Add(stateChange);
                    _undoStateChanges.RemoveLast();
                    _undoStateChanges.AddLast(groupedChanges);
                }
                
            } else
                _undoStateChanges.AddLast(stateChange);
            if (_undoStateChanges.Count > _undoLevels)
                _undoStateChanges.RemoveFirst();
            _redoStateChanges.Clear();
        }

        /// <summary>
        /// The previous newest entry is removed without calling its Undo, so whatever it changed
        /// stays applied.
        /// </summary>
        public virtual void DoRegisterReplaceLastStateChange(StateChange stateChange) {
            if (_undoStateChanges.Last != null) {
                _undoStateChanges.RemoveLast();
                _undoStateChanges.AddLast(stateChange);
            }
            else
                _undoStateChanges.AddLast(stateChange);
            if (_undoStateChanges.Count > _undoLevels)
                _undoStateChanges.RemoveFirst();
            _redoStateChanges.Clear();
        }

        /// <summary>
        /// Performs the undo operation.
        /// </summary>
        /// <returns>The action that was undone, so derived classes can react to it</returns>
        public virtual StateChange DoUndo() {
            // Returns null when there is nothing to undo. Otherwise the entry moves to the redo
            // list even though Undo is its own concern to skip if already undone.
            if (_undoStateChanges.Count > 0) {
                var stateChange = _undoStateChanges.Last.Value;
                _undoStateChanges.RemoveLast();
                stateChange.Undo();
                _redoStateChanges.AddLast(stateChange);
                return stateChange;
            }
            return null;
        }
        /// <summary>
        /// Performs the redo operation.
        /// </summary>
        /// <returns>The action that was redone, so derived classes can react to it</returns>
        public virtual StateChange DoRedo() {
            if (_redoStateChanges.Count > 0) {
                var stateChange = _redoStateChanges.Last.Value;
                _redoStateChanges.RemoveLast();
                // Do only applies the change if it was undone before, matching the Undo that moved
                // it to the redo list.
                stateChange.Do();
                _undoStateChanges.AddLast(stateChange);
                return stateChange;
            }
            return null;
        }

        protected virtual void Awake()
        {
            // Later managers never replace an existing master.
            if (master == null) master = this;
        }

        protected virtual void OnEnable() {
            // Pushing here makes the most recently enabled manager the target of all static calls.
            if (_putOnManagerStack)
                stack.AddLast(this);

            if(master == this) {
                // Only the master enables the actions and subscribes the handlers, so a shortcut
                // press triggers only one Undo or Redo.
                if (undoActionReference != null) {
                    undoActionReference.action.Enable();
                    undoActionReference.action.performed += UndoAction;
                }
                if (redoActionReference != null) {
                    redoActionReference.action.Enable();
                    redoActionReference.action.performed += RedoAction;
                }
            }
        }

        protected virtual void OnDisable()
        {
            // Removing the manager hands control back to the previously enabled manager still on
            // the stack.
            if (_putOnManagerStack)
                stack.Remove(this);

            if (master == this) {
                // Mirrors OnEnable: the master disables its actions and unsubscribes the handlers
                // it added.
                if (undoActionReference != null) {
                    undoActionReference.action.Disable();
                    undoActionReference.action.performed -= UndoAction;
                }
                if (redoActionReference != null) {
                    redoActionReference.action.Disable();
                    redoActionReference.action.performed -= RedoAction;
                }
            }
        }
    }
}
