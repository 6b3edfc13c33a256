using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CalvoMex
{
    /// <summary>
    /// Represents a single state change that can be applied (Do) or reverted (Undo).
    /// Subclasses should capture all necessary state and implement Do/Undo behavior.
    /// </summary>
    public abstract class StateChange
    {
        /// <summary>
        /// Unscaled time, so pauses and timeScale don't affect recorded timestamps.
        /// </summary>
        public float beginTime;
        public float endTime;

        /// <summary>
        /// Starts true: a new change is assumed already applied, so the first Do is a no-op and
        /// Undo reverts it. Do and Undo each run at most once in a row.
        /// </summary>
        protected bool wasDone = true; // Track if Do was called since last Undo, to prevent redundant calls

        public StateChange() {
            beginTime = Time.unscaledTime;
            endTime = beginTime;
            wasDone = true;
        }

        // Capture state at the beginning of a state change about to take place
        public virtual void CaptureBeginState() {
            beginTime = Time.unscaledTime;
            CaptureBeginStateInternal();
        }

        // Capture state at the end of a state change that has just taken place
        public virtual void CaptureEndState() {
            endTime = Time.unscaledTime;
            CaptureEndStateInternal();
        }

        public abstract override string ToString();

        protected abstract void CaptureBeginStateInternal();
        protected abstract void CaptureEndStateInternal();

        // Apply the state change.
        public virtual void Do() {
            if(!wasDone) {
                DoInternal();
                wasDone = true;
            }
        }

        // Revert the state change.
        public virtual void Undo() {
            if(wasDone) {
                UndoInternal();
                wasDone = false;
            }
        }

        /// <summary>
        /// Marks the change as applied without calling DoInternal.
        /// </summary>
        public virtual void Reset() {
            wasDone = true;
        }

        protected abstract void DoInternal();
        protected abstract void UndoInternal();

        public virtual void Interpolate(float t) {
            // Only exactly 0 undoes; any other t, such as 0.5, applies the change fully.
            if (t == 0f) {
                Undo();
            }
            else {
                Do();
            }
        }
    }

    /// <summary>
    /// Groups changes into one undo step. Do always runs children in insertion order.
    /// </summary>
    public class StateChangeList : StateChange
    {
        protected List<StateChange> stateChanges = new List<StateChange>();

        public string label = "";
        /// <summary>
        /// True undoes children in insertion order. False undoes them newest first, for changes
        /// that depend on earlier ones.
        /// </summary>
        public bool isSimultaneous = true;

        public System.Collections.Generic.IEnumerator<StateChange> GetEnumerator() => stateChanges.GetEnumerator();

        public int Count => stateChanges.Count;
        public StateChange this[int index] => stateChanges[index];

        public void Add(StateChange stateChange) => stateChanges.Add(stateChange);
        public void Remove(StateChange stateChange) => stateChanges.Remove(stateChange);
        /// <summary>
        /// Throws on an empty list; callers must have added at least one change.
        /// </summary>
        public void RemoveLast() => stateChanges.RemoveAt(stateChanges.Count - 1);
        public void Clear() => stateChanges.Clear();

        public override string ToString() {
            string rval = "State Change List " + label + " Count: " + stateChanges.Count;
            for (int i = 0; i < stateChanges.Count; i++) {
                rval += "\n  " + stateChanges[i].ToString();
            }
            return rval;
        }

        protected override void CaptureBeginStateInternal() { foreach (var stateChange in stateChanges) stateChange.CaptureBeginState(); }
        protected override void CaptureEndStateInternal() { foreach (var stateChange in stateChanges) stateChange.CaptureEndState(); }

        protected override void DoInternal() { foreach (var stateChange in stateChanges) stateChange.Do(); }
        protected override void UndoInternal() {
            if(isSimultaneous) {
                foreach(var stateChange in stateChanges) stateChange.Undo();
            }
            else {
                foreach (var stateChange in Enumerable.Reverse(stateChanges)) stateChange.Undo();
            }
        }

        public override void Interpolate(float t) {
            foreach (var stateChange in stateChanges) stateChange.Interpolate(t);
        }
    }
}
