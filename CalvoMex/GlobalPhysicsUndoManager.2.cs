/*
 * Groups the state changes of all registered physics objects into combined undo entries.
 * BeginChange asks each registered object for a begin snapshot and keeps the non-null ones in a
 * pooled dictionary, activeStateChangeMap. EndChange asks each snapshotted object to finish its
 * change and sends the results to UndoManager as one StateChangeList. interactorCount tracks
 * overlapping interactions: when a second one begins, or one of several ends, the open span is
 * registered and a new one is captured. Each registered entry therefore covers an interval with a
 * constant set of interactors. Dictionaries are recycled between spans through two pools.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CalvoMex
{
    public static class GlobalPhysicsUndoManager
    {
        public static bool Enabled { get => _enabled; set => _enabled = value; }
        public static bool HighAccuracy { get => _highAccuracy; set => _highAccuracy = value; }

        static bool _enabled = true;
        static bool _highAccuracy = true;

        /// <summary>
        /// Cleared dictionaries ready for reuse; _usedPool holds those handed out and not yet
        /// returned.
        /// </summary>
        static HashSet<Dictionary<IGlobalInteractivePhysicsObject, StateChange>> _availablePool = new HashSet<Dictionary<IGlobalInteractivePhysicsObject, StateChange>>();
        static HashSet<Dictionary<IGlobalInteractivePhysicsObject, StateChange>> _usedPool = new HashSet<Dictionary<IGlobalInteractivePhysicsObject, StateChange>>();

        static Dictionary<IGlobalInteractivePhysicsObject, Dictionary<IGlobalInteractivePhysicsObject, StateChange>> _objToStateChangeMap = new Dictionary<IGlobalInteractivePhysicsObject, Dictionary<IGlobalInteractivePhysicsObject, StateChange>>();

        /// <summary>
        /// Map for the currently open span; it is null until the first CaptureBeginStateChange, and
        /// RegisterStateChange reads it without a null check.
        /// </summary>
        static Dictionary<IGlobalInteractivePhysicsObject, StateChange> activeStateChangeMap;

        static HashSet<IGlobalInteractivePhysicsObject> _globalPhysicsObjects = new HashSet<IGlobalInteractivePhysicsObject>();


        /// <summary>
        /// Takes an arbitrary dictionary from the available pool, since HashSet order is
        /// unspecified, or creates one if the pool is empty, and records it as used.
        /// </summary>
        static Dictionary<IGlobalInteractivePhysicsObject, StateChange> GetPooledDictionary()
        {
            Dictionary<IGlobalInteractivePhysicsObject, StateChange> result = null;

            var enumerator = _availablePool.GetEnumerator();

            if (enumerator.MoveNext())
            {
                result = enumerator.Current;
                _availablePool.Remove(result);
            }
            else
            {
                result = new Dictionary<IGlobalInteractivePhysicsObject, StateChange>();
            }

            _usedPool.Add(result);

            return result;
        }

        /// <summary>
        /// Clears before pooling so snapshots from a finished span cannot reach the next one.
        /// </summary>
        static void ReturnPooledDictionary(Dictionary<IGlobalInteractivePhysicsObject, StateChange> dict)
        {
            dict.Clear();
            _usedPool.Remove(dict);
            _availablePool.Add(dict);
        }

        public static void RegisterObject(IGlobalInteractivePhysicsObject obj)
        {
            _globalPhysicsObjects.Add(obj);
        }

        public static void UnregisterObject(IGlobalInteractivePhysicsObject obj)
        {
            _globalPhysicsObjects.Remove(obj);
        }

        /// <summary>
        /// Closes the open span. The initiator is finished first and removed so the loop does not
        /// finish it twice; then every other snapshotted object is finished, and null results are
        /// dropped. Full capture is requested when HighAccuracy or forceStateCapture is true.
        /// Afterwards the map is back in the pool, so activeStateChangeMap points at a cleared
        /// pooled dictionary until the next capture. The extra change, if any, is appended last.
        /// </summary>
        static void RegisterStateChange(IGlobalInteractivePhysicsObject initiator, StateChange additionalStateChange = null, bool forceStateCapture = false)
        {
            var complexStateChange = new StateChangeList();
            complexStateChange.label = nameof(GlobalPhysicsUndoManager);

            if (activeStateChangeMap.TryGetValue(initiator, out StateChange interactorStateChange))
            {
                StateChange stateChange = initiator.EndGlobalInteractivePhysicsChange(interactorStateChange, HighAccuracy || forceStateCapture);

                if (stateChange != null)
                {
                    complexStateChange.Add(stateChange);
                }

                activeStateChangeMap.Remove(initiator);
            }

            foreach (KeyValuePair<IGlobalInteractivePhysicsObject, StateChange> kv in activeStateChangeMap)
            {
                StateChange stateChange = kv.Key.EndGlobalInteractivePhysicsChange(kv.Value, HighAccuracy || forceStateCapture);

                if (stateChange != null)
                {
                    complexStateChange.Add(stateChange);
                }
            }

            ReturnPooledDictionary(activeStateChangeMap);

            if (additionalStateChange != null)
            {
                complexStateChange.Add(additionalStateChange);
            }

            UndoManager.RegisterStateChange(complexStateChange);
        }

        /// <summary>
        /// Only objects whose begin call returns non-null are tracked and later finished for this
        /// span.
        /// </summary>
        static void CaptureBeginStateChange()
        {
            activeStateChangeMap = GetPooledDictionary();

            foreach (IGlobalInteractivePhysicsObject obj in _globalPhysicsObjects)
            {
                StateChange stateChange = obj.BeginGlobalInteractivePhysicsChange();

                if (stateChange != null)
                {
                    activeStateChangeMap[obj] = stateChange;
                }
            }
        }

        /// <summary>
        /// Count of interactions begun and not yet ended.
        /// </summary>
        public static int interactorCount = 0;

        public static void BeginChange(IGlobalInteractivePhysicsObject initiator)
        {
            if (Enabled)
            {
                // Example: A begins, count 0→1, and a span is captured. B begins while the count
                // is 1, so A's span is registered first, the count becomes 2, and a fresh span
                // starts.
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
            if (Enabled)
            {
                RegisterStateChange(initiator, additionalStateChange, forceStateCapture);

                // Continuing the example: B ends and the span is registered, count 2→1. Because A
                // is still active a new span is captured; when A ends the count reaches 0 and
                // nothing more is captured.
                interactorCount--;

                if (interactorCount != 0)
                {
                    CaptureBeginStateChange();
                }
            }
        }

        /// <summary>
        /// Records a one-shot change as a begin/end pair with forced full capture; if another
        /// interaction is open, BeginChange registers that span first.
        /// </summary>
        public static void InstantChange(IGlobalInteractivePhysicsObject initiator, StateChange additionalStateChange = null)
        {
            BeginChange(initiator);
            EndChange(initiator, additionalStateChange, true);
        }
    }
}
