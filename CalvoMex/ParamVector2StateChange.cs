/*
 * An undo step for a two-component vector parameter that holds its value before and after a
 * change. Values are either passed in or read through the base begin and end capture calls. Do,
 * Undo and Interpolate write back through the param's Value after ValidateParam finds a disposed
 * param again by its path. Interpolate can also set values between the two ends.
 */
using UnityEngine;

namespace CalvoMex
{
    public class ParamVector2StateChange : ParamStateChange
    {
        /// <summary>
        /// If the param is disposed and not found, only an error is logged and the cast reference
        /// becomes null.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        protected void ValidateParam()
        {
            if (_param != null)
            {
                if (_param.WasDisposed)
                {
                    _param = ControllablesSetContainer.FindControllableAtPath(_paramPath) as Param;

                    if (_param == null)
                    {
                        Debug.LogError("ParamStateChange: ValidateParam: Param not found at path " + _paramPath);
                    }
                }
            }

            _paramVector2 = _param as ParamVector2;
        }

        protected ParamVector2 _paramVector2;
        public ParamVector2 ParamVector2
        {
            get
            {
                return _paramVector2;
            }
        }

        public Vector2 beginValue;
        public Vector2 endValue;

        public ParamVector2StateChange(ParamVector2 param)
            : base(param)
        {
            _paramVector2 = param;
        }

        protected override void CaptureBeginStateInternal()
        {
            base.CaptureBeginStateInternal();

            beginValue = _paramVector2.Value;
        }

        protected override void CaptureEndStateInternal()
        {
            base.CaptureEndStateInternal();

            endValue = _paramVector2.Value;
        }

        public ParamVector2StateChange(ParamVector2 param, Vector2 beginVal, Vector2 endVal)
            : base(param)
        {
            _paramVector2 = param;
            beginValue = beginVal;
            endValue = endVal;
        }

        /// <summary>
        /// Both vectors are formatted with the param's _precisionString.
        /// </summary>
        public override string ToString()
        {
            return "ParamVector2 State Change " + _paramPath + " " + beginValue.ToString(_paramVector2._precisionString) + " -> " + endValue.ToString(_paramVector2._precisionString);
        }

        protected override void DoInternal()
        {
            ValidateParam();

            if (_param.IsOverrideType)
            {
                _param.OverrideEnabled = endOverrideEnabled;
            }

            _paramVector2.Value = endValue;
        }

        protected override void UndoInternal()
        {
            ValidateParam();

            if (_param.IsOverrideType)
            {
                _param.OverrideEnabled = beginOverrideEnabled;
            }

            _paramVector2.Value = beginValue;
        }

        /// <summary>
        /// Writes the value Vector2.Lerp gives for t, which Unity clamps to 0..1; begin (0, 0), end
        /// (2, 4) and t 0.5 give (1, 2). The override flag is left as it is.
        /// </summary>
        public override void Interpolate(float t)
        {
            ValidateParam();
            _paramVector2.Value = Vector2.Lerp(beginValue, endValue, t);
        }
    }
}
