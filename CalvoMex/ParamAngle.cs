/*
 * Keeps a float parameter within -180 to 180 degrees by passing every incoming value, default,
 * minimum and maximum through GetCheckValue, which rounds to the parameter's precision and then
 * wraps by whole turns. InternalSetValue then clamps to min/max when constrained, records undo,
 * widens the range if needed, refreshes bound UI and raises the angle-typed events after the base
 * change event. Each constructor lets the base build the parameter and then calls Init(float),
 * which re-wraps the starting value and resets the range to the full circle.
 */
using System;
using UnityEngine;
using System.Runtime.CompilerServices;
using UnityEngine.UI;
using LiteDB;
using UltimateUtilities;
using System.Collections.Generic;
using UnityEngine.Events;

namespace CalvoMex
{
	/// <summary>
	/// Represents a <see cref="ParamFloat"/> that takes values between -180 and 180 degrees.
	/// </summary>
	public class ParamAngle : ParamFloat
	{
		#region Members

		protected UnityEvent<ParamAngle> _onValueChanged = new UnityEvent<ParamAngle>();
		protected UnityEvent<ParamAngle> _onValueChangedInteractive = new UnityEvent<ParamAngle>();
		protected UnityEvent<ParamAngle> _onValueChangedNonInteractive = new UnityEvent<ParamAngle>();

		#endregion

		#region Public properties

		public override int ValueType => ValueTypeAngle;

		public override float DefaultValue
		{
			get => _defaultValue;
			set
			{
				// The default is wrapped like the value, so setting 370 stores 10. The not-default
				// flag is recomputed only when the stored default really changes.
				float val = GetCheckValue(value);
				if (_defaultValue != val)
				{
					_defaultValue = val;
					SetNotDefaultValue(_value != _defaultValue);
				}
			}
		}

		public UnityEvent<ParamAngle> OnValueChanged => _onValueChanged;
		public UnityEvent<ParamAngle> OnValueChangedInteractive => _onValueChangedInteractive;
		public UnityEvent<ParamAngle> OnValueChangedNonInteractive => _onValueChangedNonInteractive;

		#endregion

		#region Public and internal methods

		/// <summary>
		/// Returns value that is rounded to precision and between value -180 and 180.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected float GetCheckValue(float f)
		{
			// Rounding comes first, so the wrap tests see the rounded number. With precision 1,
			// 370.04 rounds to 370.0 and the remainder gives 10.0. -190 keeps its sign under %, so
			// the second loop adds 360 to give 170. 181 becomes -179, while exactly 180 and -180
			// are kept.
			float result = (float)Math.Round(f, _precision, MidpointRounding.AwayFromZero);
			if (result > 180f || result < -180f) result %= 360f;
			while(result > 180f) result -= 360f;
			while(result < -180f) result += 360f;
			return result;
		}

		protected override void InternalSetValue(float value, bool doCallback = true, UndoOption undoOption = UndoOption.Normal, bool interactive = false)
		{
			float val = GetCheckValue(value);
			// Clamping happens after wrapping, so the range applies to the wrapped angle. With min
			// -90 and max 90, an input of 270 wraps to -90 and passes, while 120 becomes 90.
			if(_constrained)
			{
				if(val < _min)
					val = _min;
				if(val > _max)
					val = _max;
			}

			if(_value != val)
			{
				// When Locked, the stored value is kept and only the UI is resynced, so a moved
				// slider or field snaps back.
				if(!Locked)
				{
					if (undoEnabled)
					{
						// Normal registers undo only while the UndoManager is recording or
						// capturing this parameter. Force always registers, and any other option
						// registers nothing.
						switch (undoOption)
						{
							case UndoOption.Normal:
								if(UndoManager.IsRecording || (UndoManager.IsCapturing && UndoManager.IsCapturingParam(this)))
									UndoManager.RegisterStateChange(new ParamFloatStateChange(this, _value, val));
								break;
							case UndoOption.Force:
								UndoManager.RegisterStateChange(new ParamFloatStateChange(this, _value, val));
								break;
						}
					}

					_value = val;
					_valueAsStringDirty = true;
					SetNotDefaultValue(_value != _defaultValue);

					// So that the slider min and max fields are always containing the value
					if (_min > _value)
						Min = _value;
					if (_max < _value)
						Max = _value;

					SyncValueUIElements();

					if (doCallback)
					{
						_onChanged.Invoke(this);
						_onValueChanged.Invoke(this);
						if(interactive)
							_onValueChangedInteractive.Invoke(this);
						else
							_onValueChangedNonInteractive.Invoke(this);
					}
				}
				else
					SyncValueUIElements();
			}
			else
			{
				// This branch is reached when the checked value equals the stored one. If an
				// interactive input was changed by rounding or wrapping, for example 360 typed
				// while the value is 0, the UI is resynced to show the stored value instead of the
				// raw input.
				if (interactive)
				{
					if(value != val)
					{
						SyncValueUIElements();
					}
				}
			}
		}

		protected override void InternalSetMin(float value)
		{
			// Rounded and wrapped by GetCheckValue, like the value. It sets no minimum against the
			// current Max.
			float val = GetCheckValue(value);

			if(_min != val)
			{
				_min = val;
				// When constrained, a value now below the new minimum is pulled up to it through
				// the Value property. The slider limits and min input fields then follow.
				if (_constrained && _value < _min)
					Value = _min;
				if (_valueSliders != null)
				{
					foreach (Slider slider in _valueSliders)
						slider.minValue = _min;
				}
				SyncMinInputFields();
			}
		}

		protected override void InternalSetMax(float value)
		{
			float val = GetCheckValue(value);

			if(_max != val)
			{
				_max = val;
				if (_constrained && _value > _max)
					Value = _max;
				if (_valueSliders != null)
				{
					foreach (Slider slider in _valueSliders)
						slider.maxValue = _max;
				}
				SyncMaxInputFields();
			}
		}
		#endregion

		#region Constructors and Initialization

		protected override void Init()
		{
			base.Init();
			AddTag("ParamAngle");
		}

		/// <summary>
		/// This runs after the base constructor and overwrites the value and default with the
		/// wrapped starting value. It also resets min and max to the full -180 to 180 range.
		/// </summary>
		protected void Init(float value)
		{
			float val = GetCheckValue(value);
			_value = val;
			_defaultValue = val;
			
			_min = -180f;
			_max = 180f;
		}

		public ParamAngle(ControllablesSet set, string id, string type, string displayName, float value, int precision = 1, string groupName = "", LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, value, precision, groupName, level)
		{
			Init(value);
		}

		public ParamAngle(ControllablesSet set, string id, string type, string displayName, float value, int precision, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic) 
			: base(set, id, type, displayName, value, precision, groupName, altGroupNames, alsoAddToSet, level)
		{
			Init(value);
		}

		public ParamAngle(string id, string type, string displayName, float value, int precision = 1, LevelOption level = LevelOption.Basic) : base(id, type, displayName, value, precision, level)
		{
			Init(value);
		}

		internal ParamAngle(ControllablesSetContainer container, string id, string type, string displayName, float value, int precision = 1, LevelOption level = LevelOption.Basic) 
			: base(container, id, type, displayName, value, precision, level)
		{
			Init(value);
		}

		#endregion
	}
}
