/*
 * Records a change of a ParamVector3 between a begin and an end value so it can be done, undone or
 * blended. The values come either from the constructor or from capturing the param's value before
 * and after an edit. Doing or undoing first restores the override flag for override-type params,
 * then writes the value. Each replay calls ValidateParam first, which looks the param up again by
 * path if the one it holds was disposed.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CalvoMex
{
    public class ParamVector3StateChange : ParamStateChange
    {
        protected ParamVector3 _paramVector3;

        public Vector3 beginValue;
        public Vector3 endValue;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void ValidateParam()
        {
            // A disposed param is replaced by whatever now sits at the same path. If nothing is
            // found, an error is logged and both references become null.
            if (_param != null && _param.WasDisposed)
            {
                _param = ControllablesSetContainer.FindControllableAtPath(_paramPath) as Param;
                if (_param == null)
                    Debug.LogError("ParamStateChange: ValidateParam: Param not found at path " + _paramPath);
            }
            _paramVector3 = _param as ParamVector3;
        }

        public ParamVector3 ParamVector3 { get => _paramVector3; }

        public ParamVector3StateChange(ParamVector3 param) : base(param)
        {
            _paramVector3 = param;
        }

        protected override void CaptureBeginStateInternal()
        {
            base.CaptureBeginStateInternal();

            beginValue = _paramVector3.Value;
        }

        protected override void CaptureEndStateInternal()
        {
            base.CaptureEndStateInternal();

            endValue = _paramVector3.Value;
        }

        public ParamVector3StateChange(ParamVector3 param, Vector3 beginVal, Vector3 endVal) : base(param)
        {
            _paramVector3 = param;
            beginValue = beginVal;
            endValue = endVal;
        }

        public override string ToString()
        {
            // Both vectors are formatted with the param's own precision string.
            return "ParamVector3 State Change " + _paramPath + " " + beginValue.ToString(_paramVector3._precisionString) + " -> " + endValue.ToString(_paramVector3._precisionString);
        }

        protected override void DoInternal()
        {
            ValidateParam();

            if (_param.IsOverrideType)
                _param.OverrideEnabled = endOverrideEnabled;

            _paramVector3.Value = endValue;
        }

        protected override void UndoInternal()
        {
            ValidateParam();

            if (_param.IsOverrideType)
                _param.OverrideEnabled = beginOverrideEnabled;

            _paramVector3.Value = beginValue;
        }

        public override void Interpolate(float t)
        {
            // Lerp at t = 0.5 between (0,0,0) and (2,4,6) writes (1,2,3). The override flag is
            // left unchanged.
            ValidateParam();

            _paramVector3.Value = Vector3.Lerp(beginValue, endValue, t);
        }
    }
}
