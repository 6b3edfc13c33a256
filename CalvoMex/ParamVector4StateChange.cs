/*
 * Records a ParamVector4's value before and after a change and reapplies either end for redo and
 * undo, or a blend between them. Every apply first looks the parameter up again by path if the
 * held one was disposed, and does nothing if no ParamVector4 is found.
 */
using System.Runtime.CompilerServices;
using CalvoMex;
using UnityEngine;

namespace CalvoMex
{
    /// <summary>
    /// PRE/POST state of Param (prior to modification being applied, and prior to modification but after DoAction event).
    /// </summary>
    public class ParamVector4StateChange : ParamStateChange
    {
        /// <summary>
        /// Typed view of _param, reset by each ValidateParam call; null when the parameter at the
        /// path is not a ParamVector4.
        /// </summary>
        protected ParamVector4 _paramVector4;

        public Vector4 beginValue;
        public Vector4 endValue;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void ValidateParam()
        {
            // A disposed parameter is looked up again at its stored path so the step still applies
            // to a recreated parameter; a missing one is logged and leaves _param null.
            if (_param != null && _param.WasDisposed)
            {
                _param = ControllablesSetContainer.FindControllableAtPath(_paramPath) as Param;
                if (_param == null)
                {
                    Debug.LogError("ParamStateChange: ValidateParam: Param not found at path " + _paramPath);
                }
            }
            _paramVector4 = _param as ParamVector4;
        }

        public ParamVector4 ParamVector4 => _paramVector4;

        public ParamVector4StateChange(ParamVector4 param) : base(param)
        {
            _paramVector4 = param;
        }

        protected override void CaptureBeginStateInternal()
        {
            base.CaptureBeginStateInternal();
            beginValue = _paramVector4.Value;
        }
        protected override void CaptureEndStateInternal()
        {
            base.CaptureEndStateInternal();
            endValue = _paramVector4.Value;
        }

        public ParamVector4StateChange(ParamVector4 param, Vector4 beginVal, Vector4 endVal) : base(param)
        {
            _paramVector4 = param;
            beginValue = beginVal;
            endValue = endVal;
        }

        public override string ToString()
        {
            return "ParamVector4 State Change " + _paramPath + " " + beginValue.ToString(_paramVector4._precisionString) + " -> " + endValue.ToString(_paramVector4._precisionString);
        }

        protected override void DoInternal()
        {
            ValidateParam();
            if (_paramVector4 == null) return;

            // Redo also restores the override switch captured at the end, and only for
            // override-type parameters.
            if (_param.IsOverrideType)
            {
                _param.OverrideEnabled = endOverrideEnabled;
            }

            _paramVector4.Value = endValue;
        }

        protected override void UndoInternal()
        {
            ValidateParam();
            if (_paramVector4 == null) return;

            if (_param.IsOverrideType)
            {
                _param.OverrideEnabled = beginOverrideEnabled;
            }

            _paramVector4.Value = beginValue;
        }

        public override void Interpolate(float t)
        {
            ValidateParam();
            if (_paramVector4 == null) return;
            // Blends each component with Unity's clamped Lerp: t=0.25 between (0,0,0,0) and
            // (4,8,0,0) gives (1,2,0,0); the override switch is left untouched.
            _paramVector4.Value = Vector4.Lerp(beginValue, endValue, t);
        }
    }
}
