/*
 * Undo record for a ParamFloat holding begin and end floats alongside the override flags kept by
 * the base class. It applies them on redo, undo and interpolation. Before each application,
 * ValidateParam re-resolves a disposed param from its stored path, so the record can act on a
 * param recreated at the same path.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
namespace CalvoMex
{
    public class ParamFloatStateChange : ParamStateChange
    {
        protected ParamFloat _paramFloat;

        public float beginValue;
        public float endValue;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void ValidateParam()
        {
            // A disposed param is looked up again by path, and an error is logged if nothing is
            // found. The ParamFloat cast is refreshed on every call.
            if (_param != null && _param.WasDisposed)
            {
                _param = ControllablesSetContainer.FindControllableAtPath(_paramPath) as Param;
                if (_param == null)
                    Debug.LogError("ParamStateChange: ValidateParam: Param not found at path " + _paramPath);
            }
            _paramFloat = _param as ParamFloat;
        }

        public ParamFloat ParamFloat => _paramFloat;

        public ParamFloatStateChange(ParamFloat param) : base(param)
        {
            _paramFloat = param;
        }

        protected override void CaptureBeginStateInternal()
        {
            base.CaptureBeginStateInternal();
            beginValue = _paramFloat.Value;
        }

        protected override void CaptureEndStateInternal()
        {
            base.CaptureEndStateInternal();
            endValue = _paramFloat.Value;
        }

        public ParamFloatStateChange(ParamFloat param, float beginVal, float endVal) : base(param)
        {
            _paramFloat = param;

            beginValue = beginVal;
            endValue = endVal;
        }

        public override string ToString()
        {
            // Both values are formatted with the param's precision string.
            return "ParamFloat Change " + _paramPath + " " + beginValue.ToString(_paramFloat._precisionString) + " -> " + endValue.ToString(_paramFloat._precisionString);
        }

        protected override void DoInternal()
        {
            ValidateParam();
            if (_param == null)
                return;
            // For override types, the override flag is applied before the value.
            if (_param.IsOverrideType)
                _param.OverrideEnabled = endOverrideEnabled;
            _paramFloat.Value = endValue;
        }

        protected override void UndoInternal()
        {
            ValidateParam();
            if (_param == null)
                return;
            if (_param.IsOverrideType)
                _param.OverrideEnabled = beginOverrideEnabled;
            _paramFloat.Value = beginValue;
        }

        public override void Interpolate(float t)
        {
            ValidateParam();
            if (_param == null)
                return;
            // Mathf.Lerp clamps t to 0..1; for example, begin 2, end 6 and t 0.25 give 3. The
            // override flag is not touched here.
            _paramFloat.Value = Mathf.Lerp(beginValue, endValue, t);
        }
    }
}
