/*
 * Serves as an undo record for a four-component parameter, holding its value from before and after
 * a change. Do and Undo first re-resolve the parameter. They then restore its override flag when
 * it is an override type and write the end or begin value. Interpolate writes a blend of the two
 * values.
 */
using UltimateUtilities;
using UnityEngine;
using UnityEngine.UI;
using CalvoMex;
using CalvoMex.Math;
using static CalvoMex.Math.Filter;
using static CalvoMex.Math.Filters;
using System.Runtime.CompilerServices;
using System;

namespace CalvoMex
{
    public class ParamVector4StateChange : ParamStateChange
    {
        /// <summary>
        /// Typed view of the base _param, refreshed by ValidateParam.
        /// </summary>
        protected ParamVector4 _paramVector4;

        public Vector4 beginValue;
        public Vector4 endValue;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void ValidateParam()
        {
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
            this._paramVector4 = param;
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

        /// <summary>
        /// Builds a record from known values directly, without capturing them from the parameter.
        /// </summary>
        public ParamVector4StateChange(ParamVector4 param, Vector4 beginVal, Vector4 endVal) : base(param) 
        {
            this._paramVector4 = param;
            this.beginValue = beginVal;
            this.endValue = endVal;
        }

        public override string ToString()
        {            
            // Formats both values with the parameter's precision string.
            return $"{"ParamVector4 State Change " + _paramPath} {beginValue.ToString(_paramVector4._precisionString)} -> {endValue.ToString(_paramVector4._precisionString)}";
        }

        protected override void DoInternal()
        {
            ValidateParam();

            if (_param.IsOverrideType)
            {
                // The override flag is restored before the value is written.
                _param.OverrideEnabled = endOverrideEnabled;
            }

            _paramVector4.Value = endValue;
        }

        protected override void UndoInternal()
        {
            ValidateParam();

            if (_param.IsOverrideType)
            {
                _param.OverrideEnabled = beginOverrideEnabled;                
            }

            _paramVector4.Value = beginValue;
        }

        /// <summary>
        /// Writes the blend of begin and end at t. Vector4.Lerp clamps t to 0..1, so begin
        /// (0,0,0,0), end (2,4,6,8) and t = 0.25 give (0.5,1,1.5,2). The override flag is left
        /// unchanged.
        /// </summary>
        public override void Interpolate(float t)
        {
            ValidateParam();
            _paramVector4.Value = Vector4.Lerp(beginValue, endValue, t);
        }

    }
}
