using System.Runtime.CompilerServices;
using UnityEngine;

namespace CalvoMex
{
    /// <summary>
    /// A state change object that encompasses a parameter quaternion value that changed.
    /// </summary>
    public class ParamQuaternionStateChange : ParamStateChange
    {
        #region Param

        /// <summary>
        /// Reconstitutes the param assignments of this object by looking up the paramPath string. This
        /// function is not intended to be used externally.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void ValidateParam()
        {
            // A disposed param is resolved again through the stored path, so the change applies to
            // a param recreated at the same path.
            if (_param != null)
            {
                if (_param.WasDisposed)
                {
                    _param =
                        ControllablesSetContainer.FindControllableAtPath(_paramPath) as Param;

                    if (_param == null)
                    {
                        Debug.LogError("ParamStateChange: ValidateParam: Param not found at path " + _paramPath);
                    }
                }
            }

            // Recast every time; it is null when the param is not a ParamQuaternion.
            _paramQuaternion = _param as ParamQuaternion;
        }

        /// <summary>
        /// Controllable reference if controllableType is Param.
        /// </summary>
        protected ParamQuaternion _paramQuaternion;

        /// <summary>
        /// Controllable reference if controllableType is Param.
        /// </summary>
        public ParamQuaternion ParamQuaternion => _paramQuaternion;

        /// <inheritdoc />
        public ParamQuaternionStateChange(ParamQuaternion param) : base(param)
        {
            _paramQuaternion = param;
        }

        #endregion Param

        #region State

        /// <summary>
        /// The value of the parameter quaternion before it was changed.
        /// </summary>
        public Quaternion beginValue;

        /// <summary>
        /// The value of the parameter quaternion after it was changed.
        /// </summary>
        public Quaternion endValue;

        /// <inheritdoc />
        protected override void CaptureBeginStateInternal()
        {
            base.CaptureBeginStateInternal();
            // Reads the current value, so this must run before the param is changed.
            beginValue = _paramQuaternion.Value;
        }

        /// <inheritdoc />
        protected override void CaptureEndStateInternal()
        {
            base.CaptureEndStateInternal();
            endValue = _paramQuaternion.Value;
        }

        /// <inheritdoc />
        public ParamQuaternionStateChange
        (
            ParamQuaternion param, Quaternion beginVal, Quaternion endVal
        ) : base(param)
        {
            _paramQuaternion = param;
            beginValue = beginVal;
            endValue = endVal;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return
                $"ParamQuaternion State Change {_paramPath} {beginValue.eulerAngles.ToString("F2")} -> {endValue.eulerAngles.ToString("F2")}";
        }

        #endregion State

        #region DoUndo

        /// <inheritdoc />
        protected override void DoInternal()
        {
            ValidateParam();
            if (_paramQuaternion == null) return;

            // The override flag is restored before the value, so the value is assigned with the
            // flag already in its target state.
            if (_param.IsOverrideType)
            {
                _param.OverrideEnabled = endOverrideEnabled;
            }

            _paramQuaternion.Value = endValue;
        }

        /// <inheritdoc />
        protected override void UndoInternal()
        {
            ValidateParam();
            if (_paramQuaternion == null) return;

            if (_param.IsOverrideType)
            {
                _param.OverrideEnabled = beginOverrideEnabled;
            }

            _paramQuaternion.Value = beginValue;
        }

        /// <inheritdoc />
        public override void Interpolate(float t)
        {
            ValidateParam();
            if (_paramQuaternion == null) return;
            // Quaternion.Lerp clamps t to 0..1 and normalizes the result; the override flag is
            // left untouched.
            _paramQuaternion.Value = Quaternion.Lerp(beginValue, endValue, t);
        }

        #endregion DoUndo
    }
}
