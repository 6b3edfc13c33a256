/*
 * Undo entry for an integer parameter. It stores a begin and an end value and reapplies one of
 * them on redo or undo, together with the override-enabled flag for override-type parameters, and
 * it can also blend between the two. Before each use it re-resolves a parameter that was disposed,
 * by its stored path.
 */
using UnityEngine;
using System.Runtime.CompilerServices;

namespace CalvoMex
{
    public class ParamIntStateChange : ParamStateChange
    {

        protected ParamInt _paramInt;

        public int beginValue;
        public int endValue;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void ValidateParam()
        {
            // A disposed parameter is looked up again by path, so the entry still applies after
            // the parameter was recreated.
            if (_param != null && _param.WasDisposed)
            {
                _param = ControllablesSetContainer.FindControllableAtPath(_paramPath) as Param;
                if (_param == null)
                {
                    // Only an error is logged, and the calls after ValidateParam change nothing.
                    Debug.LogError("ParamStateChange: ValidateParam: Param not found at path " + _paramPath);
                }
            }
            // Recast on every call; if the lookup failed or found a non-int parameter, _paramInt
            // becomes null and callers return early.
            _paramInt = _param as ParamInt;
        }
        public ParamInt ParamInt
        {
            get { return _paramInt; }
        }

        public ParamIntStateChange(ParamInt param) : base(param)
        {
            _paramInt = param;
        }

        protected override void CaptureBeginStateInternal()
        {
            base.CaptureBeginStateInternal();
            // The base capture runs first; only the integer value is recorded here.
            beginValue = _paramInt.Value;
        }

        protected override void CaptureEndStateInternal()
        {
            base.CaptureEndStateInternal();
            endValue = _paramInt.Value;
        }

        /// <summary>
        /// Builds an entry from known values without reading the parameter.
        /// </summary>
        public ParamIntStateChange(ParamInt param, int beginVal, int endVal) : base (param)
        {
            _paramInt = param;
            beginValue = beginVal;
            endValue = endVal;
        }
        public override string ToString()
        {
            return "ParamInt State Change " + _paramPath + " " + beginValue + " -> " + endValue;
        }

        protected override void DoInternal()
        {
            ValidateParam();
            if (_paramInt == null) return;
            // For override parameters the enabled flag is restored before the value is written.
            if (_param.IsOverrideType)
            {
                _param.OverrideEnabled = endOverrideEnabled;
            }
            _paramInt.Value = endValue;
        }

        protected override void UndoInternal()
        {
            ValidateParam();
            if (_paramInt == null) return;
            if (_param.IsOverrideType)
            {
                _param.OverrideEnabled = beginOverrideEnabled;
            }
            _paramInt.Value = beginValue;
        }

        /// <summary>
        /// Applies only the value, not the override flag. Mathf.Lerp clamps t to 0..1. Example:
        /// begin 2, end 5, t 0.3 gives 2.9, which rounds to 3.
        /// </summary>
        public override void Interpolate(float t)
        {
            ValidateParam();
            if (_paramInt == null) return;
            _paramInt.Value = Mathf.RoundToInt(Mathf.Lerp(beginValue, endValue, t));
        }
    }
}
