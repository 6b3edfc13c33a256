using UnityEngine;

namespace CalvoMex
{
    /// <summary>
    /// Represents a change in the state of an object including how to do and undo
    /// and how to interpolate and represent the state change.
    /// </summary>
    public abstract class StateChange
    {
        #region Fields
        /// <summary>
        /// The time when the state begins.
        /// </summary>
        public float beginTime;

        /// <summary>
        /// The time when the state ends, detached from the begin time so it's possible
        /// to represent a potentially modified state during the execution of a response
        /// but not actually shifting the overall timing of the response itself which is
        /// more appropriate for most present use cases.
        /// </summary>
        public float endTime;

        /// <summary>
        /// A flag indicating whether the state change has happened or not.
        /// </summary>
        protected bool wasDone;
        #endregion

        #region Public Methods
        /// <inheritdoc/>
        public abstract override string ToString();
        #endregion

        #region Protected Methods
        /// <summary>
        /// Captures the begin state according to the derived class implementation.
        /// </summary>
        protected abstract void CaptureBeginStateInternal();

        /// <summary>
        /// Captures the end state according to the derived class implementation.
        /// </summary>
        protected abstract void CaptureEndStateInternal();

        /// <summary>
        /// Executes the desired state change according to the derived class implementation.
        /// </summary>
        protected abstract void DoInternal();

        /// <summary>
        /// Undoes the desired state change according to the derived class implementation.
        /// </summary>
        protected abstract void UndoInternal();
        #endregion

        #region Public Methods
        /// <summary>
        /// Captures the begin state from the begin target object into a stored object according to the derived class.
        /// </summary>
        public virtual void CaptureBeginState()
        {
            // Store the begin time.
            beginTime = Time.unscaledTime;

            // Capture the begin state according to the derived type.
            CaptureBeginStateInternal();
        }

        /// <summary>
        /// Captures the end state from the end target object into a stored object according to the derived class.
        /// </summary>
        public virtual void CaptureEndState()
        {
            // Store the end time.
            endTime = Time.unscaledTime;

            // Capture the end state according to the derived type.
            CaptureEndStateInternal();
        }

        /// <summary>
        /// Performs the state change according to the derived class.
        /// </summary>
        public virtual void Do()
        {
            // Check if it wasn't done.
            if (wasDone == false)
            {
                // Perform the state change according to the derived type.
                DoInternal();

                // Store the state change as done.
                wasDone = true;
            }
        }

        /// <summary>
        /// Undoes the state change according to the derived class.
        /// </summary>
        public virtual void Undo()
        {
            // Check if it was done.
            if (wasDone == true)
            {
                // Undo the state change according to the derived type.
                UndoInternal();

                // Store the state change as undone.
                wasDone = false;
            }
        }

        /// <summary>
        /// Interpolates the state change from the begin to the end target state and
        /// performs it according to the interpolation value t. If t is 0 then the state
        /// change is undone if it was done before.
        /// </summary>
        /// <param name="t">The value to use for interpolation where t = 0 results in the state
        /// change being undone if it was done.</param>
        public virtual void Interpolate(float t)
        {
            // Check if the interpolation value of 0.
            if (t == 0)
            {
                // Undo the state change.
                Undo();
            }
            else
            {
                // Do the state change.
                Do();
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// A state change constructor that stores an interval frame as a state.
        /// </summary>
        public StateChange()
        {
            // Capture the creation time.
            beginTime = Time.unscaledTime;
            // The end time starts equal to the begin time, so a change that never captures an end
            // state spans zero seconds.
            endTime = beginTime;

            // Store the state change as done.
            wasDone = true;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Resets the state change by marking it as done.
        /// </summary>
        public virtual void Reset()
        {
            // Store the state change as done.
            wasDone = true;
        }
        #endregion
    }
}
