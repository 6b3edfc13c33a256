/*
 * Records a ParamColor's value before and after a change and replays it on Do or Undo. If the
 * parameter it held was disposed, it is found again by path, as in ParamBoolStateChange.
 */
using System.Runtime.CompilerServices;
using UltimateUtilities;
using UnityEngine;
using UnityEngine.UI;

namespace CalvoMex
{
	public class ParamColorStateChange : ParamStateChange
	{
		#region Members

		protected ParamColor _paramColor;

		public Color beginValue;
		public Color endValue;

		#endregion

		#region Methods

		#region Private and Protected methods

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected void ValidateParam()
		{
			if(_param != null && _param.WasDisposed)
			{
				_param = ControllablesSetContainer.FindControllableAtPath(_paramPath) as Param;
				if(_param == null)
				{
					Debug.LogError("ParamStateChange: ValidateParam: Param not found at path " + _paramPath);
				}
			}
			// This is null when the path lookup fails or the found parameter is not a ParamColor;
			// Do, Undo and Interpolate then return without acting.
			_paramColor = _param as ParamColor;
		}

		#endregion

		#endregion

		#region Properties

		public ParamColor ParamColor => _paramColor;

		#endregion

		#region Constructors

		public ParamColorStateChange(ParamColor param) : base(param)
		{
			_paramColor = param;
		}

		protected override void CaptureBeginStateInternal()
		{
			base.CaptureBeginStateInternal();
			beginValue = _paramColor.Value;
		}

		protected override void CaptureEndStateInternal()
		{
			base.CaptureEndStateInternal();
			endValue = _paramColor.Value;
		}

		public ParamColorStateChange(ParamColor param, Color beginVal, Color endVal) : base(param)
		{
			_paramColor = param;
			beginValue = beginVal;
			endValue = endVal;
		}
		
		public override string ToString()
		{
			return "ParamColor State Change " + _paramPath + " " + beginValue + " -> " + endValue;
		}


		#endregion

		#region StateChange Overrides

		protected override void DoInternal()
		{
			ValidateParam();
			if(_paramColor == null) return;
			if(_param.IsOverrideType)
				_param.OverrideEnabled = endOverrideEnabled;
			_paramColor.Value = endValue;
		}

		protected override void UndoInternal()
		{
			ValidateParam();
			if(_paramColor == null) return;
			if(_param.IsOverrideType)
				_param.OverrideEnabled = beginOverrideEnabled;
			_paramColor.Value = beginValue;
		}

		/// <summary>
		/// Sets an in-between colour without touching the override flag. Unity's Color.Lerp clamps
		/// t to 0..1, so t of 0.5 between black and white gives (0.5, 0.5, 0.5, 1).
		/// </summary>
		public override void Interpolate(float t)
		{
			ValidateParam();
			if(_paramColor == null) return;
			_paramColor.Value = Color.Lerp(beginValue, endValue, t);
		}

		#endregion
	}
}
