using UnityEngine;
using System.Runtime.CompilerServices;

namespace CalvoMex
{
    /// <summary>
    /// Parameter state change representing change of <c>ParamString</c> value.
    /// </summary>
    public class ParamStringStateChange : ParamStateChange
    {
        /// <summary>
        /// Parameter path alternative. Is set when the path was changed.
        /// </summary>
        protected string _paramPathAlt;

        /// <summary>
        /// The parameter reference.
        /// </summary>
        protected ParamString _paramString;

        /// <summary>
        /// Value of <c>ParamString</c> at the beginning.
        /// </summary>
        public string beginValue;

        /// <summary>
        /// Value of <c>ParamString</c> at the end.
        /// </summary>
        public string endValue;

        /// <summary>
        /// Check if required param exists, if not trys to find alternative by alternative path.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void ValidateParam()
        {
            // Re-resolves only when the held parameter was disposed; a live reference is reused as
            // is.
            if (_param != null)
            {
                if (_param.WasDisposed)
                {
                    // The primary path is tried first; the alternative path is only consulted when
                    // that lookup finds nothing.
                    _param = ControllablesSetContainer.FindControllableAtPath(_paramPath) as Param;
                    if (_param == null)
                    {
                        // _paramPathAlt is non-null only when CaptureEndStateFullPath saw the full
                        // path differ from _paramPath.
                        if (_paramPathAlt != null)
                        {
                            _param = ControllablesSetContainer.FindControllableAtPath(_paramPathAlt) as Param;
                            if (_param == null)
                            {
                                Debug.LogError("ParamStateChange: ValidateParam: Param not found at path " + _paramPath + " or " + _paramPathAlt);
                            }
                        }
                        else
                        {
                            Debug.LogError("ParamStateChange: ValidateParam: Param not found at path " + _paramPath);
                        }
                    }
                }
            }

            // Refreshed on every call so the typed reference follows any re-resolution; it is null
            // whenever _param is null or is not a ParamString.
            _paramString = _param as ParamString;
        }

        /// <summary>
        /// Parameter reference.
        /// </summary>
        public ParamString ParamString => _paramString;

        /// <summary>
        /// Create <c>ParamStringStateChange</c> for provided <c>ParamString</c> parameter.
        /// </summary>
        /// <param name="param"> <c>ParamString</c> parameter to request state from. </param>
        public ParamStringStateChange(ParamString param) : base(param)
        {
            _paramString = param;
        }

        /// <summary>
        /// Capture <c>ParamString</c> variables representing its begin state.
        /// </summary>
        /// <remarks>
        /// <para> <c>base.CaptureBeginStateInternal()</c> captures <c>ParamState</c>. </para>
        /// </remarks>
        protected override void CaptureBeginStateInternal()
        {
            // Base first, so the override state and the value are captured as one snapshot.
            base.CaptureBeginStateInternal();
            beginValue = _paramString.Value;
        }

        /// <summary>
        /// Capture <c>ParamString</c> variables representing its ending state.
        /// </summary>
        /// <remarks>
        /// <para> <c>base.CaptureEndStateInternal()</c> captures <c>ParamState</c>. </para>
        /// </remarks>
        protected override void CaptureEndStateInternal()
        {
            base.CaptureEndStateInternal();
            endValue = _paramString.Value;
        }

        /// <summary>
        /// Stores full path under _paramPathAlt if different from _paramPath.
        /// </summary>
        internal protected void CaptureEndStateFullPath()
        {
            // Read after the value change, because a parameter with controlsPath can move itself;
            // undo and redo can then find it under either path.
            string fullPath = _paramString.FullPath;

            // Left null when the path did not move, so ValidateParam has only one path to try.
            if (fullPath != _paramPath)
            {
                _paramPathAlt = fullPath;
            }
        }

        /// <summary>
        /// Create <c>ParamStringStateChange</c> for provided <c>ParamString</c> parameter and beginVal -> endVal change.
        /// </summary>
        /// <param name="param"> <c>ParamString</c> parameter to request state from. </param>
        /// <param name="beginVal"> Value for <c>beginValue</c>. </param>
        /// <param name="endVal"> Value for <c>endValue</c>.</param>
        public ParamStringStateChange(ParamString param, string beginVal, string endVal) : base(param)
        {
            // Nothing is captured here: callers pass the old and new values before the parameter
            // is assigned, as InternalSetValue does.
            _paramString = param;
            beginValue = beginVal;
            endValue = endVal;
        }

        /// <summary>
        /// Returns string representation of this state change.
        /// </summary>
        /// <returns>String representation of this state change.</returns>
        public override string ToString()
        {
            return "ParamString State Change " + _paramPath + " " + beginValue + " -> " + endValue;
        }

        /// <summary>
        /// Set parameter value to values of endVal state.
        /// </summary>
        protected override void DoInternal()
        {
            ValidateParam();
            if (_paramString == null) return;

            // The override flag is applied before the value, so listeners triggered by the value
            // set already see the matching flag.
            if (_param.IsOverrideType)
            {
                _param.OverrideEnabled = endOverrideEnabled;
            }
            _paramString.Value = endValue;
        }

        /// <summary>
        /// Set parameter value to values of beginVal state.
        /// </summary>
        protected override void UndoInternal()
        {
            // Same order as DoInternal, restoring the begin snapshot instead.
            ValidateParam();
            if (_paramString == null) return;

            if (_param.IsOverrideType)
            {
                _param.OverrideEnabled = beginOverrideEnabled;
            }
            _paramString.Value = beginValue;
        }
    }
}
