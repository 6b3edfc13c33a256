using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CalvoMex
{
    /// <summary>
    /// Represents a list of state changes.
    /// </summary>
    public class StateChangeList : StateChange
    {
        #region Fields
        /// <summary>
        /// The list of state changes.
        /// </summary>
        protected List<StateChange> stateChanges = new List<StateChange>();

        /// <summary>
        /// An optional label to be added to the name of the state change list.
        /// </summary>
        public string label = "";

        /// <summary>
        /// A flag indicating whether all state changes in the list are simultaneous or not.
        /// If not simultaneous then there is a proper order in which the state changes need to be undone.
        /// </summary>
        public bool isSimultaneous = true;
        #endregion

        #region Public Methods
        /// <inheritdoc/>
        public IEnumerator<StateChange> GetEnumerator()
        {
            // This lets foreach walk the list directly; changing the list while enumerating
            // throws, so Add, Remove and Clear must not run inside such a loop.
            return stateChanges.GetEnumerator();
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// The number of state changes in the list.
        /// </summary>
        public int Count { get { return stateChanges.Count; } }

        /// <summary>
        /// Retrieves the state change at the given index.
        /// </summary>
        /// <param name="index">The index of the state change to retrieve.</param>
        /// <returns>The state change in the list at the given index.</returns>
        public StateChange this[int index] { get { return stateChanges[index]; } }
        #endregion

        #region Public Methods
        /// <summary>
        /// Adds a given state change to the list.
        /// </summary>
        /// <param name="stateChange">The state change to add to the list.</param>
        public void Add(StateChange stateChange)
        {
            // Nothing stops the same change being added twice; its own done flag then makes the
            // second Do or Undo in one pass a no-op.
            stateChanges.Add(stateChange);
        }

        /// <summary>
        /// Remove the provided state change from the list.
        /// </summary>
        /// <param name="stateChange">The state change to remove from the list.</param>
        public void Remove(StateChange stateChange)
        {
            // Only the first matching entry is removed, and a change that is not in the list is
            // ignored.
            stateChanges.Remove(stateChange);
        }

        /// <summary>
        /// Remove the last state change in the list.
        /// </summary>
        public void RemoveLast()
        {
            // On an empty list this throws because the index would be -1, so callers must check
            // Count first.
            stateChanges.RemoveAt(stateChanges.Count - 1);
        }

        /// <summary>
        /// Clears the state changes in the list.
        /// </summary>
        public void Clear()
        {
            // The removed changes keep their own done flags; clearing does not undo them.
            stateChanges.Clear();
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            // Create the list string to return.
            string listString = "State Change List " + label + " Count: " + stateChanges.Count;

            // Go through each state change in the list.
            for (int i = 0; i < stateChanges.Count; i++)
            {
                // Add it to the string.
                listString = listString + "\n  " + stateChanges[i].ToString();
            }

            // Return the final list string.
            return listString;
        }
        #endregion

        #region Protected Methods
        /// <inheritdoc/>
        protected override void CaptureBeginStateInternal()
        {
            // Go through each state change in the list.
            foreach (StateChange stateChange in stateChanges)
            {
                // Capture the begin state for the state change.
                stateChange.CaptureBeginState();
            }
        }

        /// <inheritdoc/>
        protected override void CaptureEndStateInternal()
        {
            // Go through each state change in the list.
            foreach (StateChange stateChange in stateChanges)
            {
                // Capture the end state for the state change.
                stateChange.CaptureEndState();
            }
        }

        /// <inheritdoc/>
        protected override void DoInternal()
        {
            // Go through each state change in the list.
            foreach (StateChange stateChange in stateChanges)
            {
                // Do the state change.
                stateChange.Do();
            }
        }

        /// <inheritdoc/>
        protected override void UndoInternal()
        {
            // Check if it's simultaneous.
            if (isSimultaneous == true)
            {
                // Go through each state change in the list.
                foreach (StateChange stateChange in stateChanges)
                {
                    // Undo the state change.
                    stateChange.Undo();
                }
            }
            // Otherwise
            else
            {
                // Undo state changes in the reverse order.
                foreach (StateChange stateChange in stateChanges.Reverse<StateChange>())
                {
                    // Undo the state change.
                    stateChange.Undo();
                }
            }
        }
        #endregion

        #region Public Methods
        /// <inheritdoc/>
        public override void Interpolate(float t)
        {
            // Go through each state change in the list.
            foreach (StateChange stateChange in stateChanges)
            {
                // Interpolate the state change.
                stateChange.Interpolate(t);
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// A state change list constructor that initializes the default state where no actual state is stored
        /// and no state change is perfomed.
        /// </summary>
        public StateChangeList() { }
        #endregion
    }
}
