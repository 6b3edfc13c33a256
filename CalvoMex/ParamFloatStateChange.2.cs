/*
 * Undo record for a float parameter that stores begin and end values and applies one of them, or a
 * blend of the two, back to the parameter. Before each apply it finds a disposed parameter again
 * by its path and recasts it, so the record stays usable after the parameter object is rebuilt.
 */
using UnityEngine;
using UnityEngine.Events;

namespace CalvoMex
{
	public class ParamFloatStateChange : ParamStateChange
	{
		protected ParamFloat _paramFloat;

		public float beginValue;
		public float endValue;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		protected void ValidateParam()
		{
			// A parameter is looked up again only once it has been disposed; if the path no longer
			// resolves, an error is logged.
			if (_param != null && _param.WasDisposed)
			{
				_param = ControllablesSetContainer.FindControllableAtPath(_paramPath) as Param;

				if (_param == null)
					Debug.LogError("ParamStateChange: ValidateParam: Param not found at path " + _paramPath);
			}

			_paramFloat = _param as ParamFloat;
		}

		public ParamFloat ParamFloat => _paramFloat;

		public ParamFloatStateChange(ParamFloat param) : base(param) { _paramFloat = param; }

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
			// Both values are formatted with the parameter's precision string.
			return "ParamFloat Change " + _paramPath + " " + beginValue.ToString(_paramFloat._precisionString) + " -> " + endValue.ToString(_paramFloat._precisionString);
		}

		/// <summary>
		/// The override flag is restored before the value, in both DoInternal and UndoInternal.
		/// </summary>
		protected override void DoInternal()
		{
			ValidateParam();
			if (_param.IsOverrideType)
				_param.OverrideEnabled = endOverrideEnabled;
			_paramFloat.Value = endValue;
		}

		protected override void UndoInternal()
		{
			ValidateParam();
			if (_param.IsOverrideType)
				_param.OverrideEnabled = beginOverrideEnabled;
			_paramFloat.Value = beginValue;
		}

		/// <summary>
		/// Blends linearly and leaves the override flag alone; for example, begin 0, end 10 and t
		/// 0.5 set the value to 5.
		/// </summary>
		public override void Interpolate(float t)
		{
			ValidateParam();
			_paramFloat.Value = Mathf.Lerp(beginValue, endValue, t);
		}
	}
}
