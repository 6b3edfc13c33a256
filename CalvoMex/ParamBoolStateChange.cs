/*
 * Records a ParamBool's value before and after a change, with the override flag handled by the
 * base class, so the change can be redone or undone. Values come either from the three-argument
 * constructor or from the capture methods, and each Do or Undo first revalidates the parameter
 * reference.
 */
using System.Runtime.CompilerServices;
using UltimateUtilities;
using UnityEngine;
using UnityEngine.UI;

namespace CalvoMex
{
	public class ParamBoolStateChange : ParamStateChange
	{
		#region Members

		protected ParamBool _paramBool;

		public bool beginValue;
		public bool endValue;

		#endregion

		#region Methods

		#region Private and Protected methods

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected void ValidateParam()
		{
			// A disposed parameter is looked up again by its stored path. The typed field is then
			// recast each time and ends up null if the path is not found or holds another type.
			if(_param != null && _param.WasDisposed)
			{
				_param = ControllablesSetContainer.FindControllableAtPath(_paramPath) as Param;
				if(_param == null)
				{
					Debug.LogError("ParamStateChange: ValidateParam: Param not found at path " + _paramPath);
				}
			}
			_paramBool = _param as ParamBool;
		}

		#endregion

		#endregion

		#region Properties

		public ParamBool ParamBool => _paramBool;

		#endregion

		#region Constructors

		public ParamBoolStateChange(ParamBool param) : base(param)
		{
			_paramBool = param;
		}

		protected override void CaptureBeginStateInternal()
		{
			base.CaptureBeginStateInternal();
			beginValue = _paramBool.Value;
		}

		protected override void CaptureEndStateInternal()
		{
			base.CaptureEndStateInternal();
			endValue = _paramBool.Value;
		}

		public ParamBoolStateChange(ParamBool param, bool beginVal, bool endVal) : base(param)
		{
			_paramBool = param;
			beginValue = beginVal;
			endValue = endVal;
		}
		
		public override string ToString()
		{
			return "ParamBool State Change " + _paramPath + " " + beginValue + " -> " + endValue;
		}


		#endregion

		#region StateChange Implementation

		protected override void DoInternal()
		{
			ValidateParam();
			if(_paramBool == null) return;
			// The override flag is applied before the value, and only for override types.
			if(_param.IsOverrideType)
				_param.OverrideEnabled = endOverrideEnabled;
			_paramBool.Value = endValue;
		}
		protected override void UndoInternal()
		{
			ValidateParam();
			if(_paramBool == null) return;
			if(_param.IsOverrideType)
				_param.OverrideEnabled = beginOverrideEnabled;
			_paramBool.Value = beginValue;
		}

		#endregion
	}
}
