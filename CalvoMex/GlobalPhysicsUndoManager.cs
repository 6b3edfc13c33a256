/*
 * Groups undo records for interactions that can move many physics objects at once. BeginChange
 * takes a begin state from every registered object into a pooled dictionary. EndChange has each
 * object in that snapshot close its change, wraps the results and any extra change in one
 * StateChangeList for UndoManager, then returns the dictionary to the pool. interactorCount lets
 * interactions overlap: a begin or end while another interaction is open closes the current
 * snapshot as its own undo step and starts a new one. BeginChange must come before the first
 * EndChange, because ending reads the dictionary a begin creates.
 */
using UnityEngine;
using System.Collections.Generic;

namespace CalvoMex
{
    /// <summary>Undo functionality for global physics object changes.</summary>
    /// <remarks>This class is an alternative to standard UndoManager.
    /// A Global Physics Object is assumed to be able to effect multiple other game objects.
    /// Otherwish the undo data would not be global.
    /// Undo is handled with manual interaction begin and end events rather than the OnMouseDown and OnMouseUp.
    /// The Undo calls are made directly from the interactable object.</remarks>
    public static class GlobalPhysicsUndoManager
    {
        #region Public Variables
        /// <summary>If set to true, Undo will be enabled.</summary>
        /// <remarks><note type="note">By default Undo is enabled.</note></remarks>
        public static bool Enabled { get { return _enabled; } set { _enabled = value; } }

        /// <summary>If set to true, Undo will record with high accuracy mode.</summary>
        /// <remarks><note type="note">By default high accuracy is enabled.</note></remarks>
        public static bool HighAccuracy { get { return _highAccuracy; } set { _highAccuracy = value; } }

        #endregion

        #region Private Variables
        static bool _enabled = true;
        static bool _highAccuracy = true;

        /// <summary>
        /// Dictionaries move between these two sets so snapshots reuse storage; a dictionary sits
        /// in the used set from GetPooledDictionary until ReturnPooledDictionary clears it.
        /// </summary>
        static HashSet<Dictionary<IGlobalInteractivePhysicsObject, StateChange>> _availablePool = new HashSet<Dictionary<IGlobalInteractivePhysicsObject, StateChange>>();
        static HashSet<Dictionary<IGlobalInteractivePhysicsObject, StateChange>> _usedPool = new HashSet<Dictionary<IGlobalInteractivePhysicsObject, StateChange>>();

        static Dictionary<IGlobalInteractivePhysicsObject, Dictionary<IGlobalInteractivePhysicsObject, StateChange>> _objToStateChangeMap = new Dictionary<IGlobalInteractivePhysicsObject, Dictionary<IGlobalInteractivePhysicsObject, StateChange>>();
        /// <summary>
        /// The open snapshot, mapping each object to the begin state it returned; replaced on every
        /// capture and null until the first BeginChange.
        /// </summary>
        static Dictionary<IGlobalInteractivePhysicsObject, StateChange> activeStateChangeMap;

        static Dictionary<IGlobalInteractivePhysicsObject, StateChange> GetPooledDictionary()
        {
            Dictionary<IGlobalInteractivePhysicsObject, StateChange> pooledDict = null;

            var enumerator = _availablePool.GetEnumerator();
            // Takes whichever dictionary the set enumerates first; enumeration does not continue
            // after Remove, so removing here is allowed.
            if (enumerator.MoveNext())
            {
                pooledDict = enumerator.Current;
                _availablePool.Remove(pooledDict);
            }
            else
            {
                pooledDict = new Dictionary<IGlobalInteractivePhysicsObject, StateChange>();
            }

            _usedPool.Add(pooledDict);

            return pooledDict;
        }

        static void ReturnPooledDictionary(Dictionary<IGlobalInteractivePhysicsObject, StateChange> dict)
        {
            // Cleared before reuse so begin states from an old snapshot cannot be ended again.
            dict.Clear();
            _usedPool.Remove(dict);
            _availablePool.Add(dict);

        }

        /// <summary>
        /// A set, so registering the same object twice keeps one entry; an object registered while
        /// a snapshot is open joins at the next capture.
        /// </summary>
        static HashSet<IGlobalInteractivePhysicsObject> _globalPhysicsObjects = new HashSet<IGlobalInteractivePhysicsObject>();

        public static void RegisterObject(IGlobalInteractivePhysicsObject obj) { _globalPhysicsObjects.Add(obj); }
        public static void UnregisterObject(IGlobalInteractivePhysicsObject obj) { _globalPhysicsObjects.Remove(obj); }
        /// <summary>
        /// Number of BeginChange calls not yet matched by EndChange while enabled.
        /// </summary>
        public static int interactorCount = 0;

        #endregion

        #region Public Static Methods

        static void RegisterStateChange(IGlobalInteractivePhysicsObject initiator, StateChange additionalStateChange = null, bool forceStateCapture = false)
        {
            StateChangeList stateChange = new StateChangeList();
            stateChange.label = "GlobalPhysicsUndoManager";
            // The initiator is ended first and removed from the snapshot, so its change leads the
            // list and the loop below does not end it again; an initiator missing from the
            // snapshot adds nothing of its own.
            if (activeStateChangeMap.TryGetValue(initiator, out var initiatorBeginStateChange))
            {
                // The flag is true when HighAccuracy is on or the caller forces capture;
                // InstantChange always forces it.
                var initiatorSC = initiator.EndGlobalInteractivePhysicsChange(initiatorBeginStateChange, (HighAccuracy || forceStateCapture));
                if (initiatorSC != null)
                {
                    stateChange.Add(initiatorSC);
                }
                activeStateChangeMap.Remove(initiator);
            }

            foreach (var globalPhysicsBeginStateChangeKP in activeStateChangeMap)
            {
                var globalPhysicsSC = globalPhysicsBeginStateChangeKP.Key.EndGlobalInteractivePhysicsChange(globalPhysicsBeginStateChangeKP.Value, (HighAccuracy || forceStateCapture));
                if (globalPhysicsSC != null)
                {
                    stateChange.Add(globalPhysicsSC);
                }
            }

            // After this the dictionary belongs to the pool, so activeStateChangeMap must be
            // replaced by a capture before it is read again.
            ReturnPooledDictionary(activeStateChangeMap);

            // The extra change goes last, after every object change.
            if (additionalStateChange != null)
            {
                stateChange.Add(additionalStateChange);
            }

            // The list is registered even when no object returned a change.
            UndoManager.RegisterStateChange(stateChange);
        }

        static void CaptureBeginStateChange()
        {
            activeStateChangeMap = GetPooledDictionary(); //recreate a fresh list.
            foreach (var globalPhysicsObject in _globalPhysicsObjects)
            {
                // Objects that return null are left out of the snapshot and are not asked to end
                // when it closes.
                var globalPhysicsBeginStateChange = globalPhysicsObject.BeginGlobalInteractivePhysicsChange();
                if (globalPhysicsBeginStateChange != null)
                {
                    activeStateChangeMap[globalPhysicsObject] = globalPhysicsBeginStateChange;
                }
            }
        }

        /// <summary>
        /// Start a new global change
        /// </summary>
        /// <param name="initiator">This object initiates a global physics change</param>
        public static void BeginChange(IGlobalInteractivePhysicsObject initiator)
        {
            if (_enabled)
            {
                // Example: A begins (count 0 to 1, snapshot S1); B begins, so S1 closes with B as
                // initiator (count 2, S2); A ends, closing S2 (count 1, S3); B ends, closing S3
                // (count 0, no new snapshot). That gives three undo steps.
                if (interactorCount != 0)
                {
                    RegisterStateChange(initiator);
                }

                interactorCount++;

                CaptureBeginStateChange();
            }
        }

        public static void EndChange(IGlobalInteractivePhysicsObject initiator, StateChange additionalStateChange = null, bool forceStateCapture = false)
        {
            if (_enabled)
            {
                RegisterStateChange(initiator, additionalStateChange, forceStateCapture);

                // Each EndChange must match an earlier BeginChange; while Enabled is false,
                // EndChange leaves the count and the open snapshot as they are.
                interactorCount--;

                if (interactorCount != 0)
                {
                    CaptureBeginStateChange();
                }
            }
        }

        /// <summary>
        /// Begin and end back to back make one undo step for this call, with capture forced; if
        /// another interaction is open, its snapshot closes first as a separate step.
        /// </summary>
        public static void InstantChange(IGlobalInteractivePhysicsObject initiator, StateChange additionalStateChange = null)
        {
            BeginChange(initiator);
            EndChange(initiator, additionalStateChange, true);
        }


        #endregion
    }
}
