/*
 * Undo record for a quaternion parameter that captures begin and end rotations. On do or undo it
 * reapplies one of them with the matching override flag, and it blends between them for
 * interpolation. Each apply first re-resolves the parameter by its path if the held instance was
 * disposed.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

namespace CalvoMex
{
    public class ParamQuaternionStateChange : ParamStateChange
    {
        protected ParamQuaternion _paramQuaternion;
        
        public Quaternion beginValue;
        public Quaternion endValue;
        
        #region Utils
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void ValidateParam()
        {
            // A disposed parameter is looked up again by its stored path, so the record can still
            // apply after the instance is replaced. The typed reference is refreshed in either
            // case.
            if (_param!= null && _param.WasDisposed)
            {
                _param = ControllablesSetContainer.FindControllableAtPath(_paramPath) as Param;
                if(_param == null) Debug.LogError("ParamStateChange: ValidateParam: Param not found at path "+_paramPath);
            }
            _paramQuaternion = _param as ParamQuaternion;
        }
        
        public ParamQuaternion ParamQuaternion => _paramQuaternion;
        
        #endregion

        #region Ctors

        public ParamQuaternionStateChange(ParamQuaternion param) : base(param) => _paramQuaternion = param;
        
        #endregion

        #region Capture / Store / Interpolate

        protected override void CaptureBeginStateInternal()
        {
            base.CaptureBeginStateInternal();
            beginValue = _paramQuaternion.Value;
        }
        
        protected override void CaptureEndStateInternal()
        {
            base.CaptureEndStateInternal();
            endValue = _paramQuaternion.Value;
        }

        public ParamQuaternionStateChange(ParamQuaternion param, Quaternion beginVal, Quaternion endVal) : base(param)
        {
            _paramQuaternion = param;
            beginValue = beginVal;
            endValue = endVal;
        }
        
        /// <summary>
        /// Rotations are printed as Euler angles with two decimals.
        /// </summary>
        public override string ToString() => "ParamQuaternion State Change " + _paramPath + 
                                             " "              + beginValue.eulerAngles.ToString("F2") + 
                                             " -> "           + endValue  .eulerAngles.ToString("F2");

        #endregion

        #region Do / Undo

        #region Do

        protected override void DoInternal()
        {
            ValidateParam();
            // The override flag is restored before the value, so the value is written with the
            // flag as it was at that end of the change.
            if (_param.IsOverrideType) _param.OverrideEnabled = endOverrideEnabled;
            _paramQuaternion.Value = endValue;
        }
        
        #endregion
        
        #region Undo

        protected override void UndoInternal()
        {
            ValidateParam();
            if(_param.IsOverrideType) _param.OverrideEnabled = beginOverrideEnabled;
            _paramQuaternion.Value = beginValue;
        }
       
        #endregion
        
        /// <summary>
        /// Blends from beginValue at t = 0 to endValue at t = 1, so t = 0.5 gives the midpoint
        /// rotation; the override flag is left as it is.
        /// </summary>
        public override void Interpolate(float t)
        {
            ValidateParam();

            _paramQuaternion.Value = Quaternion.Lerp(beginValue, endValue, t);
        }
        #endregion
    }
}
