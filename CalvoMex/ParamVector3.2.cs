using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UltimateUtilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CalvoMex
{
	public class ParamVector3 : Param
	{
		#region Events

		protected UnityEvent<ParamVector3> _onValueChanged = new UnityEvent<ParamVector3>();
		protected UnityEvent<ParamVector3> _onValueChangedInteractive = new UnityEvent<ParamVector3>();
		protected UnityEvent<ParamVector3> _onValueChangedNonInteractive = new UnityEvent<ParamVector3>();
		protected UnityEvent<ParamVector3> _onBeginInteractiveValueChange = new UnityEvent<ParamVector3>();
		protected UnityEvent<ParamVector3> _onEndInteractiveValueChange = new UnityEvent<ParamVector3>();

		#endregion

		#region Variables

		/// <summary>
		/// value as a string
		/// </summary>
		protected bool _valueAsStringDirty = true;
		protected string _valueXAsString = "0.00";
		protected string _valueYAsString = "0.00";
		protected string _valueZAsString = "0.00";

		/// <summary>
		/// value
		/// </summary>
		protected Vector3 _value = Vector3.zero;

		/// <summary>
		/// precison string ("F" + parameter precision)
		/// </summary>
		internal string _precisionString = "F3";

		/// <summary>
		/// precision of the value (the amount of decimal places the value will remain rounded to)
		/// </summary>
		protected int _precision = 3;

		/// <summary>
		/// default value
		/// </summary>
		protected Vector3 _defaultValue;

		public bool useCustomInteractiveUndo;

		/// <summary>
		/// sync value ui callback
		/// </summary>
		protected UnityEvent<ParamVector3> onSyncValueUI = new UnityEvent<ParamVector3>();

		#endregion

		#region Initialization

		/// <summary>
		/// initialize the parameter
		/// </summary>
		/// <param name="value">initial parameter value</param>
		/// <param name="precision">precision of the vlaue (the amount of decimal places the value will remain rounded to).</param>
		protected void Init(Vector3 value, int precision)
		{
			// Precision feeds both rounding and the "F" format string, e.g. 2 gives "F2" and 1.005
			// shows as "1.01"-style output. The two must stay in step.
			_precision = precision;
			_precisionString = "F" + _precision.ToString();

			// round the value
			var initialValue = Round(value, _precision);
			// The stored value and the default start equal, so a fresh parameter begins in its
			// default state.
			_value = initialValue;
			
			// set the default value
			_defaultValue = initialValue;
		}

		/// <inheritdoc />
		/// <summary>
		/// initializer (only to be used internally)
		/// </summary>
		protected override void Init()
		{
			base.Init();

			// tag the controllable
			AddTag("ParamVector3");
		}

		#endregion

		#region Constructors

		/// <inheritdoc />
		/// <summary>
		/// create a new parameter vector3.
		/// </summary>
		/// <param name="set">controllable set to add the parameter to.</param>
		/// <param name="id">id of the parameter. lower case, no spaces. used for saving, accessing in code and any other case where you depend on a single, non-ambigious reference.</param>
		/// <param name="type">parameter type, used to group parameters of the same nature (used for UI generation)</param>
		/// <param name="displayName">display name of the parameter. used for UI generation.</param>
		/// <param name="value">initial value of the parameter</param>
		/// <param name="precision">precision of the vlaue (the amount of decimal places the value will remain rounded to).</param>
		/// <param name="groupName">group name. if not null or empty, the parameter will be added to this group. if the group doesn't exist, it will be automatically created.</param>
		/// <param name="level">the level of the parameter. used to categorize UI functionality.</param>
		public ParamVector3(ControllablesSet set, string id, string type, string displayName, Vector3 value, int precision = 3, string groupName = "", LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, groupName, level)
		{
			Init(value, precision);
		}

		/// <inheritdoc />
		/// <summary>
		/// create a new parameter vector3.
		/// </summary>
		/// <param name="set">controllable set to add the parameter to.</param>
		/// <param name="id">id of the parameter. lower case, no spaces. used for saving, accessing in code and any other case where you depend on a single, non-ambigious reference.</param>
		/// <param name="type">parameter type, used to group parameters of the same nature (used for UI generation)</param>
		/// <param name="displayName">display name of the parameter. used for UI generation.</param>
		/// <param name="value">initial value of the parameter</param>
		/// <param name="precision">precision of the vlaue (the amount of decimal places the value will remain rounded to).</param>
		/// <param name="groupName">group name. if not null or empty, the parameter will be added to this group. if the group doesn't exist, it will be automatically created.</param>
		/// <param name="altGroupNames">alternate group names, if not null the parameter will be added to those groups.</param>
		/// <param name="alsoAddToSet">wheather or not to also add the controllable to the set (useful if the group was also meant to be a subset).</param>
		/// <param name="level">the level of the parameter. used to categorize UI functionality.</param>
		public ParamVector3(ControllablesSet set, string id, string type, string displayName, Vector3 value, int precision, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, groupName, altGroupNames, alsoAddToSet, level)
		{
			Init(value, precision);
		}

		/// <inheritdoc />
		/// <summary>
		/// create a new parameter vector3. only to be called from a controllables set.
		/// </summary>
		/// <param name="id">id of the parameter. lower case, no spaces. used for saving, accessing in code and any other case where you depend on a single, non-ambigious reference.</param>
		/// <param name="type">parameter type, used to group parameters of the same nature (used for UI generation)</param>
		/// <param name="displayName">display name of the parameter. used for UI generation.</param>
		/// <param name="value">initial value of the parameter</param>
		/// <param name="precision">precision of the vlaue (the amount of decimal places the value will remain rounded to).</param>
		/// <param name="level">the level of the parameter. used to categorize UI functionality.</param>
		public ParamVector3(string id, string type, string displayName, Vector3 value, int precision = 3, LevelOption level = LevelOption.Basic) : base(id, type, displayName, level)
		{
			Init(value, precision);
		}

		/// <inheritdoc />
		/// <summary>
		/// create a new parameter vector3. only to be called from a controllables set container.
		/// </summary>
		/// <param name="container">container the parameter set belongs to.</param>
		/// <param name="id">id of the parameter. lower case, no spaces. used for saving, accessing in code and any other case where you depend on a single, non-ambigious reference.</param>
		/// <param name="type">parameter type, used to group parameters of the same nature (used for UI generation)</param>
		/// <param name="displayName">display name of the parameter. used for UI generation.</param>
		/// <param name="value">initial value of the parameter</param>
		/// <param name="precision">precision of the vlaue (the amount of decimal places the value will remain rounded to).</param>
		/// <param name="level">the level of the parameter. used to categorize UI functionality.</param>
		internal ParamVector3(ControllablesSetContainer container, string id, string type, string displayName, Vector3 value, int precision = 3, LevelOption level = LevelOption.Basic) : base(id, type, displayName, level)
		{
			Init(value, precision);
		}

		#endregion

		#region Value Type

		/// <inheritdoc />
		public override int ValueType
		{
			get
			{
				return 60;
			}
		}

		#endregion

		#region State Change

		/// <inheritdoc />
		public override StateChange GetInstantStateChange()
		{
			// Begin and end are the same value, so applying this change restores the current state
			// rather than recording a transition.
			return new ParamVector3StateChange(this, _value, _value);
		}

		#endregion

		#region JSON

		/// <inheritdoc />
		protected override JSONClass InternalStoreJSON()
		{
			var jc = base.InternalStoreJSON();

			var value = new JSONClass();
			value["x"].AsFloat = _value.x;
			value["y"].AsFloat = _value.y;
			value["z"].AsFloat = _value.z;

			jc["value"] = value;

			return jc;
		}

		/// <inheritdoc />
		protected override void InternalRestoreFromJSON(JSONClass jc, bool setMissingToDefault)
		{
			base.InternalRestoreFromJSON(jc, setMissingToDefault);

			// When the key or the object is missing, the value is kept unless setMissingToDefault
			// is set. Restoring goes through Value, so it rounds, may record undo and fires
			// callbacks.
			if (jc != null && jc["value"] != null)
			{
				var value = jc["value"].AsObject;
				if (value != null)
				{
					var v = Vector3.zero;

					v.x = value["x"].AsFloat;
					v.y = value["y"].AsFloat;
					v.z = value["z"].AsFloat;

					this.Value = v;
				}
				else
				{
					if (setMissingToDefault)
						this.Value = _defaultValue;
				}
			}
			else
			{
				if (setMissingToDefault)
					this.Value = _defaultValue;
			}
		}

		#endregion

		#region Value

		/// <summary>
		/// default value
		/// </summary>
		public virtual Vector3 DefaultValue
		{
			get
			{
				return _defaultValue;
			}
			set
			{
				var value2 = Round(value, _precision);

				if (_defaultValue != value2)
				{
					_defaultValue = value2;

					// determine if the parameter is currently the default value
					SetNotDefaultValue(_value != _defaultValue);
				}
			}
		}

		/// <summary>
		/// value changed callback. On value changed, not registered if the value was changed interactively.
		/// </summary>
		public UnityEvent<ParamVector3> OnValueChanged
		{
			get
			{
				return _onValueChanged;
			}
		}

		/// <summary>
		/// Value changed interactive event.
		/// </summary>
		public UnityEvent<ParamVector3> OnValueChangedInteractive
		{
			get
			{
				return _onValueChangedInteractive;
			}
		}

		/// <summary>
		/// Value changed non-interactive event.
		/// </summary>
		public UnityEvent<ParamVector3> OnValueChangedNonInteractive
		{
			get
			{
				return _onValueChangedNonInteractive;
			}
		}

		/// <summary>
		/// Begin interactive value change callback. Useful for when starting to drag a value slider.
		/// </summary>
		public UnityEvent<ParamVector3> OnBeginInteractiveValueChange
		{
			get
			{
				return _onBeginInteractiveValueChange;
			}
		}

		/// <summary>
		/// End interactive value change callback. Not invoked when the value is changed on click, for example, and there is no dragging.
		/// </summary>
		public UnityEvent<ParamVector3> OnEndInteractiveValueChange
		{
			get
			{
				return _onEndInteractiveValueChange;
			}
		}

		/// <summary>
		/// round value given a precision
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Vector3 Round(Vector3 value, int precision)
		{
			var result = new Vector3();

			// Decimal midpoints round away from zero, e.g. 0.125 at precision 2 gives 0.13 when
			// the float holds it exactly. The result is cast back to float and may not hold the
			// decimal exactly.
			result.x = (float)Math.Round(value.x, precision, MidpointRounding.AwayFromZero);
			result.y = (float)Math.Round(value.y, precision, MidpointRounding.AwayFromZero);
			result.z = (float)Math.Round(value.z, precision, MidpointRounding.AwayFromZero);

			return result;
		}

		/// <summary>
		/// internally set the value
		/// </summary>
		protected virtual void InternalSetValue(Vector3 value, bool doCallback = true, UndoOption undoOption = UndoOption.Normal, bool interactive = false)
		{
			// round the value
			var value2 = Round(value, _precision);

			// if the new value is different from the current one, continue
			if (_value != value2)
			{
				// if the parameter is not locked, set the new value
				if (!Locked)
				{
					// store the undo operation for the parameter

					// if the undo in not disabled
					if (undoEnabled)
					{
						switch (undoOption)
						{
							case UndoOption.Normal:
								{
									// if an already existent undo operation is being recorded, or the parameter is being individually captured
									if (UndoManager.IsRecording || (UndoManager.IsCapturing && UndoManager.IsCapturingParam(this)))
									{
										// Normal mode records only inside an active recording or a
										// capture of this parameter. Skip and any other option
										// record nothing.
										UndoManager.RegisterStateChange(new ParamVector3StateChange(this, _value, value2));
									}
								}
								break;

							case UndoOption.Force:
								{
									UndoManager.RegisterStateChange(new ParamVector3StateChange(this, _value, value2));
								}
								break;
						}
					}

					// change the value
					_value = value2;

					// value as string is now dirty
					_valueAsStringDirty = true;

					// determine if the parameter is currently the default value
					SetNotDefaultValue(_value != _defaultValue);

					// sync UI elements
					SyncValueUIElements();

					// if a callback is required
					if (doCallback)
					{
						// regular value changed callback
						_onValueChanged.Invoke(this);

						// interactive/non_interactive callback
						if (interactive)
						{
							_onValueChangedInteractive.Invoke(this);
						}
						else
						{
							_onValueChangedNonInteractive.Invoke(this);
						}
					}
				}
				// if the parameter is locked, only sync the locked value and return
				else
				{
					// sync UI elements
					SyncValueUIElements();
				}
			}
			// if the value is the same as the requested value but it's interactive, still sync the value in the number UI
			else
			{
				// Reached when the rounded value equals the current one but the raw input
				// differed, e.g. typing 1.23456 at precision 3 when the value is already 1.235.
				// Syncing rewrites the box to the rounded text instead of leaving the unrounded
				// entry shown.
				if (interactive && value != value2)
				{
					// sync UI elements
					SyncValueUIElements();
				}
			}
		}

		/// <summary>
		/// value
		/// </summary>
		public virtual Vector3 Value
		{
			get
			{
				return _value;
			}
			set
			{
				InternalSetValue(value);
			}
		}

		/// <summary>
		/// value without storing the operation for undo
		/// </summary>
		public virtual Vector3 ValueNoUndo
		{
			get
			{
				return _value;
			}
			set
			{
				InternalSetValue(value, true, UndoOption.Skip);
			}
		}

		/// <summary>
		/// value and do not do the value changed callback
		/// </summary>
		public virtual Vector3 ValueNoCallback
		{
			get
			{
				return _value;
			}
			set
			{
				InternalSetValue(value, false);
			}
		}

		/// <summary>
		/// internally used value (use this when changing the value of the parameter by dragging continuosly).
		/// </summary>
		public virtual Vector3 ValueInteractive
		{
			get
			{
				return _value;
			}
			set
			{
				// This compares against the unrounded input, so an input that rounds to the
				// current value still raises begin/end events. InternalSetValue then just resyncs
				// the UI.
				if (_value != value)
				{
					// call on begin slider drag callback
					_onBeginInteractiveValueChange.Invoke(this);

					// Without custom undo, each interactive set forces its own undo entry
					// regardless of recording state. With custom undo, recording is left to the
					// outer UndoManager capture.
					if (useCustomInteractiveUndo)
						InternalSetValue(value, true, UndoOption.Normal, true);
					else
						InternalSetValue(value, true, UndoOption.Force, true);

					// call on end slider drag callback
					_onEndInteractiveValueChange.Invoke(this);
				}
			}
		}

		/// <inheritdoc />
		public override void SetDefaultFromCurrent()
		{
			DefaultValue = _value;
		}

		/// <inheritdoc />
		public override void SetValueToDefault()
		{
			Value = _defaultValue;

			if (_isOverrideType)
			{
				OverrideEnabled = _defaultOverrideEnabled;
			}

			return;
		}

		/// <inheritdoc />
		public override void SetValueToDefaultInteractive()
		{
			// For override-type parameters, the value and override flag are reset together inside
			// one state change, so a single undo restores both. The state change is skipped when
			// both already equal their defaults.
			if (_isOverrideType && !useCustomInteractiveUndo)
			{
				if (_value != _defaultValue || _overrideEnabled != _defaultOverrideEnabled)
				{
					var sc = new ParamVector3StateChange(this);
					sc.CaptureBeginState();

					Value = _defaultValue;

					if (_isOverrideType)
					{
						OverrideEnabled = _defaultOverrideEnabled;
					}

					sc.CaptureEndState();

					UndoManager.RegisterStateChange(sc);
				}
			}
			else
			{
				ValueInteractive = _defaultValue;
			}

			return;
		}

		#endregion

		#region Precision

		/// <summary>
		/// precision of the value (the amount of decimal places the value will remain rounded to)
		/// </summary>
		public virtual int Precision
		{
			get
			{
				return _precision;
			}
			set
			{
				if (_precision != value)
				{
					_precision = value;

					// recalculate precision string
					_precisionString = "F" + _precision.ToString();

					// the value as string is now dirty
					_valueAsStringDirty = true;

					// also recalculate the default value
					DefaultValue = _defaultValue;

					// set the value again to round it
					InternalSetValue(_value);
				}
			}
		}

		#endregion

		#region UI

		/// <summary>
		/// sync value ui callback
		/// </summary>
		public UnityEvent<ParamVector3> OnSyncValueUI
		{
			get
			{
				return onSyncValueUI;
			}
		}

		/// <summary>
		/// recalculate the current value as a string
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected void RecalcValueAsString()
		{
			if (_valueAsStringDirty == true)
			{
				_valueXAsString = _value.x.ToString(_precisionString);
				_valueYAsString = _value.y.ToString(_precisionString);
				_valueZAsString = _value.z.ToString(_precisionString);

				_valueAsStringDirty = false;
			}
		}

		/// <summary>
		/// count of UI elements associated with this value
		/// </summary>
		protected int _valueUIElementsCount = 0;

		/// <summary>
		/// sync value UI elements
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected void SyncValueUIElements()
		{
			// The count is kept by register/deregister pairs. Unbalanced calls could let it go
			// negative and skip text and input updates, while onSyncValueUI still fires either
			// way.
			if (_valueUIElementsCount > 0)
			{
				// if the value as string is dirty
				RecalcValueAsString();

				// set the texts
				UIUtils.SetTextsValue(_valueXTexts, _valueXAsString);
				UIUtils.SetTextsValue(_valueYTexts, _valueYAsString);
				UIUtils.SetTextsValue(_valueZTexts, _valueZAsString);
				
				// set the input fields
				UIUtils.SetInputFieldsValueWithoutNotify(_valueXInputFields, _valueXAsString);
				UIUtils.SetInputFieldsValueWithoutNotify(_valueYInputFields, _valueYAsString);
				UIUtils.SetInputFieldsValueWithoutNotify(_valueZInputFields, _valueZAsString);
			}

			onSyncValueUI.Invoke(this);
		}

		#region Value Text

		/// <summary>
		/// value texts
		/// </summary>
		protected HashSet<TMPro.TMP_Text> _valueXTexts;
		protected HashSet<TMPro.TMP_Text> _valueYTexts;
		protected HashSet<TMPro.TMP_Text> _valueZTexts;

		/// <summary>
		/// register UI text element for value text
		/// </summary>
		public virtual void RegisterValueXText(TMPro.TMP_Text text)
		{
			// if the value as string is dirty
			RecalcValueAsString();

			// register in the UI helper
			UIUtils.RegisterText(ref _valueXTexts, text, _valueXAsString);

			// increase count
			_valueUIElementsCount++;
		}

		/// <summary>
		/// deregister UI text element for value text
		/// </summary>
		public virtual void DeregisterValueXText(TMPro.TMP_Text text)
		{
			// deregister in the UI helper
			UIUtils.DeregisterText(_valueXTexts, text);

			// decrease count
			_valueUIElementsCount--;
		}

		public virtual void RegisterValueYText(TMPro.TMP_Text text)
		{
			// if the value as string is dirty
			RecalcValueAsString();

			// register in the UI helper
			UIUtils.RegisterText(ref _valueYTexts, text, _valueYAsString);

			// increase count
			_valueUIElementsCount++;
		}

		/// <summary>
		/// deregister UI text element for value text
		/// </summary>
		public virtual void DeregisterValueYText(TMPro.TMP_Text text)
		{
			// deregister in the UI helper
			UIUtils.DeregisterText(_valueYTexts, text);

			// decrease count
			_valueUIElementsCount--;
		}

		public virtual void RegisterValueZText(TMPro.TMP_Text text)
		{
			// if the value as string is dirty
			RecalcValueAsString();

			// register in the UI helper
			UIUtils.RegisterText(ref _valueZTexts, text, _valueZAsString);

			// increase count
			_valueUIElementsCount++;
		}

		/// <summary>
		/// deregister UI text element for value text
		/// </summary>
		public virtual void DeregisterValueZText(TMPro.TMP_Text text)
		{
			// deregister in the UI helper
			UIUtils.DeregisterText(_valueZTexts, text);

			// decrease count
			_valueUIElementsCount--;
		}

		#endregion

		#region Value Text Input

		#region Value X

		/// <summary>
		/// value text input fields
		/// </summary>
		protected HashSet<TMPro.TMP_InputField> _valueXInputFields;

		/// <summary>
		/// on value text input field value changed callback
		/// </summary>
		/// <param name="value">value.</param>
		protected virtual void OnValueXInputFieldValueChanged(string value)
		{
			// parse value
			if (float.TryParse(value, out var newValue))
			{
				// Only one component is replaced, and the others keep the current value.
				// Unparseable text restores the displayed value instead of changing it.
				var val = _value;
				val.x = newValue;
				ValueInteractive = val;
			}
			else
			{
				// sync UI elements (set it to old value)
				SyncValueUIElements();
			}
		}

		/// <summary>
		/// register UI input field element for value text input
		/// </summary>
		public virtual void RegisterValueXInputField(TMPro.TMP_InputField inputField)
		{
			// if the value as string is dirty
			RecalcValueAsString();

			// register in the UI helper
			UIUtils.RegisterInputField(ref _valueXInputFields, inputField, _valueXAsString, _interactable, 20, null, OnValueXInputFieldValueChanged);

			// increase count
			_valueUIElementsCount++;
		}

		/// <summary>
		/// deregister UI input field element for value text input
		/// </summary>
		public virtual void DeregisterValueXInputField(TMPro.TMP_InputField inputField)
		{
			// deregister in the UI helper
			UIUtils.DeregisterInputField(_valueXInputFields, inputField, null, OnValueXInputFieldValueChanged);

			// decrease count
			_valueUIElementsCount--;
		}

		#endregion

		#region Value Y

		/// <summary>
		/// value text input fields
		/// </summary>
		protected HashSet<TMPro.TMP_InputField> _valueYInputFields;

		/// <summary>
		/// on value text input field value changed callback
		/// </summary>
		/// <param name="value">value.</param>
		protected virtual void OnValueYInputFieldValueChanged(string value)
		{
			// parse value
			if (float.TryParse(value, out var newValue))
			{
				var val = _value;
				val.y = newValue;
				ValueInteractive = val;
			}
			else
			{
				// sync UI elements (set it to old value)
				SyncValueUIElements();
			}
		}

		/// <summary>
		/// register UI input field element for value text input
		/// </summary>
		public virtual void RegisterValueYInputField(TMPro.TMP_InputField inputField)
		{
			// if the value as string is dirty
			RecalcValueAsString();

			// register in the UI helper
			UIUtils.RegisterInputField(ref _valueYInputFields, inputField, _valueYAsString, _interactable, 20, null, OnValueYInputFieldValueChanged);

			// increase count
			_valueUIElementsCount++;
		}

		/// <summary>
		/// deregister UI input field element for value text input
		/// </summary>
		public virtual void DeregisterValueYInputField(TMPro.TMP_InputField inputField)
		{
			// deregister in the UI helper
			UIUtils.DeregisterInputField(_valueYInputFields, inputField, null, OnValueYInputFieldValueChanged);

			// decrease count
			_valueUIElementsCount--;
		}

		#endregion

		#region Value Z

		/// <summary>
		/// value text input fields
		/// </summary>
		protected HashSet<TMPro.TMP_InputField> _valueZInputFields;

		/// <summary>
		/// on value text input field value changed callback
		/// </summary>
		/// <param name="value">value.</param>
		protected virtual void OnValueZInputFieldValueChanged(string value)
		{
			// parse value
			if (float.TryParse(value, out var newValue))
			{
				var val = _value;
				val.z = newValue;
				ValueInteractive = val;
			}
			else
			{
				// sync UI elements (set it to old value)
				SyncValueUIElements();
			}
		}

		/// <summary>
		/// register UI input field element for value text input
		/// </summary>
		public virtual void RegisterValueZInputField(TMPro.TMP_InputField inputField)
		{
			// if the value as string is dirty
			RecalcValueAsString();

			// register in the UI helper
			UIUtils.RegisterInputField(ref _valueZInputFields, inputField, _valueZAsString, _interactable, 20, null, OnValueZInputFieldValueChanged);

			// increase count
			_valueUIElementsCount++;
		}

		/// <summary>
		/// deregister UI input field element for value text input
		/// </summary>
		public virtual void DeregisterValueZInputField(TMPro.TMP_InputField inputField)
		{
			// deregister in the UI helper
			UIUtils.DeregisterInputField(_valueZInputFields, inputField, null, OnValueZInputFieldValueChanged);

			// decrease count
			_valueUIElementsCount--;
		}

		#endregion

		#endregion

		#region Value Slider Textless Snapback

		/// <summary>
		/// adjust slider dragging sliders
		/// </summary>
		protected HashSet<Slider> _draggingSliders = new HashSet<Slider>();
		protected bool _sliderClickValueChange = false;
		protected ParamVector3StateChange _stateChange = null;

		/// <summary>
		/// adjust rate, value multiplier when using click adjust
		/// </summary>
		public float adjustRate = 1;

		/// <summary>
		/// amount to adjust value
		/// </summary>
		protected float _xAdjustValue = 0;
		protected float _yAdjustValue = 0;
		protected float _zAdjustValue = 0;

		/// <summary>
		/// adjust value coroutine
		/// </summary>
		protected Coroutine _adjustValueCoroutine;

		/// <summary>
		/// calculate change to value based on rate and current time delta
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected float CalcChange(float value)
		{
			// The rate is the slider offset squared, with its sign kept, so small deflections give
			// fine control. At offset 0.5, precision 3, adjustRate 1 and a 60 fps delta (about
			// 0.0167 s), the change is 0.25 * 0.0167 * 2000 / 1000, about 0.0083 per frame.
			var change = (Mathf.Sign(value) * Mathf.Pow(value, 2) * Time.unscaledDeltaTime * 2000 * adjustRate);
			// At precision 0 or below, no divide is applied, so the step is in whole units. Each
			// further decimal scales the step down by 10.
			if (_precision > 0)
			{
				change /= Mathf.Pow(10, _precision);
			}

			return change;
		}

		/// <summary>
		/// adjust value coroutine
		/// </summary>
		protected IEnumerator AdjustValue()
		{
			// The working value is copied once when the coroutine starts and then only
			// accumulates. Sub-step changes therefore build up across frames even though each
			// InternalSetValue call rounds. Changes made elsewhere during the hold are overwritten
			// on the next frame.
			var value = _value;
			while (true)
			{
				if (_xAdjustValue != 0)
				{
					value.x += CalcChange(_xAdjustValue);
				}
				if (_yAdjustValue != 0)
				{
					value.y += CalcChange(_yAdjustValue);
				}
				if (_zAdjustValue != 0)
				{
					value.z += CalcChange(_zAdjustValue);
				}

				// This goes through the normal path with UndoOption.Normal, so per-frame changes
				// are recorded only while an undo recording or capture is active. The drag-level
				// undo entry comes from _stateChange.
				InternalSetValue(value);

				// This loops every frame until OnEndValueAdjustSliderDrag stops it. Without that
				// stop it runs forever, even when every adjust value is zero.
				yield return null;
			}
		}

		#region Value Slider

		protected HashSet<Slider> _valueXAdjustSnapbackSliders;

		protected virtual void OnBeginValueAdjustSliderDrag(Slider slider)
		{
			if (_draggingSliders.Count == 0)
			{
				// A click with no prior pointer-down fires the value change first, which already
				// captured begin state and invoked begin. The flag prevents a second capture and a
				// duplicate begin event.
				if (_sliderClickValueChange == true)
				{
					// don't call the callback (it was already called by the slider value change)
					_sliderClickValueChange = false;
				}
				else
				{
					// store state
					if (undoEnabled && !useCustomInteractiveUndo)
					{
						_stateChange = new ParamVector3StateChange(this);
						_stateChange.CaptureBeginState();
					}

					// call on begin slider drag callback
					_onBeginInteractiveValueChange.Invoke(this);
				}
			}

			// The set is keyed by slider, so several held sliders share one begin/end pair. Begin
			// fires only when the first is pressed and end only when the last is released.
			_draggingSliders.Add(slider);
		}

		protected virtual void OnEndValueAdjustSliderDrag(Slider slider)
		{
			_draggingSliders.Remove(slider);

			if (_draggingSliders.Count == 0)
			{
				if (_adjustValueCoroutine != null)
				{
					Set.StopCoroutine(_adjustValueCoroutine);
					_adjustValueCoroutine = null;
				}

				// create undo operation
				if (undoEnabled && !useCustomInteractiveUndo && _stateChange.beginValue != _value)
				{
					_stateChange.CaptureEndState();

					UndoManager.RegisterStateChange(_stateChange);
				}

				// call on end slider drag callback
				_onEndInteractiveValueChange.Invoke(this);
			}
		}

		protected virtual void OnValueXAdjustSliderValueChanged(float value)
		{
			// A value change with no slider held marks the start of an interaction. It captures
			// begin state here because pointer-down may not have run yet.
			if (_draggingSliders.Count == 0)
			{
				_sliderClickValueChange = true;

				// store state
				if (undoEnabled && !useCustomInteractiveUndo)
				{
					_stateChange = new ParamVector3StateChange(this);
					_stateChange.CaptureBeginState();
				}

				// call on begin slider drag callback
				_onBeginInteractiveValueChange.Invoke(this);
			}

			_xAdjustValue = value;
			// Only one coroutine runs for all three axes. It needs the Set as a host, so with no
			// Set the sliders only store the offset and never change the value.
			if (_adjustValueCoroutine == null && Set != null)
			{
				_adjustValueCoroutine = Set.StartCoroutine(AdjustValue());
			}
		}

		/// <summary>
		/// register a snapback slider (textless)
		/// </summary>
		public virtual void RegisterValueXAdjustSlider(SnapbackSlider slider)
		{
			// register in the UI helper
			UIUtils.RegisterSlider(ref _valueXAdjustSnapbackSliders, slider, 0, -1, 1, _interactable, OnValueXAdjustSliderValueChanged);

			// These listeners are added per slider and removed only in the matching deregister
			// method.
			slider.onPointerDown.AddListener(OnBeginValueAdjustSliderDrag);
			slider.onPointerUp.AddListener(OnEndValueAdjustSliderDrag);
		}

		/// <summary>
		/// deregister a snapback slider (textless)
		/// </summary>
		public virtual void DeregisterValueXAdjustSlider(SnapbackSlider slider)
		{
			// deregister in the UI helper
			UIUtils.DeregisterSlider(_valueXAdjustSnapbackSliders, slider, OnValueXAdjustSliderValueChanged);

			slider.onPointerDown.RemoveListener(OnBeginValueAdjustSliderDrag);
			slider.onPointerUp.RemoveListener(OnEndValueAdjustSliderDrag);
		}

		protected HashSet<Slider> _valueYAdjustSnapbackSliders;

		protected virtual void OnValueYAdjustSliderValueChanged(float value)
		{
			if (_draggingSliders.Count == 0)
			{
				_sliderClickValueChange = true;

				// store state
				if (undoEnabled && !useCustomInteractiveUndo)
				{
					_stateChange = new ParamVector3StateChange(this);
					_stateChange.CaptureBeginState();
				}

				// call on begin slider drag callback
				_onBeginInteractiveValueChange.Invoke(this);
			}

			_yAdjustValue = value;
			if (_adjustValueCoroutine == null && Set != null)
			{
				_adjustValueCoroutine = Set.StartCoroutine(AdjustValue());
			}
		}

		/// <summary>
		/// register a snapback slider (textless)
		/// </summary>
		public virtual void RegisterValueYAdjustSlider(SnapbackSlider slider)
		{
			// register in the UI helper
			UIUtils.RegisterSlider(ref _valueYAdjustSnapbackSliders, slider, 0, -1, 1, _interactable, OnValueYAdjustSliderValueChanged);

			slider.onPointerDown.AddListener(OnBeginValueAdjustSliderDrag);
			slider.onPointerUp.AddListener(OnEndValueAdjustSliderDrag);
		}

		/// <summary>
		/// deregister a snapback slider (textless)
		/// </summary>
		public virtual void DeregisterValueYAdjustSlider(SnapbackSlider slider)
		{
			// deregister in the UI helper
			UIUtils.DeregisterSlider(_valueYAdjustSnapbackSliders, slider, OnValueYAdjustSliderValueChanged);

			slider.onPointerDown.RemoveListener(OnBeginValueAdjustSliderDrag);
			slider.onPointerUp.RemoveListener(OnEndValueAdjustSliderDrag);
		}

		protected HashSet<Slider> _valueZAdjustSnapbackSliders;

		protected virtual void OnValueZAdjustSliderValueChanged(float value)
		{
			if (_draggingSliders.Count == 0)
			{
				_sliderClickValueChange = true;

				// store state
				if (undoEnabled && !useCustomInteractiveUndo)
				{
					_stateChange = new ParamVector3StateChange(this);
					_stateChange.CaptureBeginState();
				}

				// call on begin slider drag callback
				_onBeginInteractiveValueChange.Invoke(this);
			}

			_zAdjustValue = value;
			if (_adjustValueCoroutine == null && Set != null)
			{
				_adjustValueCoroutine = Set.StartCoroutine(AdjustValue());
			}
		}

		/// <summary>
		/// register a snapback slider (textless)
		/// </summary>
		public virtual void RegisterValueZAdjustSlider(SnapbackSlider slider)
		{
			// register in the UI helper
			UIUtils.RegisterSlider(ref _valueZAdjustSnapbackSliders, slider, 0, -1, 1, _interactable, OnValueZAdjustSliderValueChanged);

			slider.onPointerDown.AddListener(OnBeginValueAdjustSliderDrag);
			slider.onPointerUp.AddListener(OnEndValueAdjustSliderDrag);
		}

		/// <summary>
		/// deregister a snapback slider (textless)
		/// </summary>
		public virtual void DeregisterValueZAdjustSlider(SnapbackSlider slider)
		{
			// deregister in the UI helper
			UIUtils.DeregisterSlider(_valueZAdjustSnapbackSliders, slider, OnValueZAdjustSliderValueChanged);

			slider.onPointerDown.RemoveListener(OnBeginValueAdjustSliderDrag);
			slider.onPointerUp.RemoveListener(OnEndValueAdjustSliderDrag);
		}

		#endregion

		#endregion

		#endregion

		#region Interactable

		/// <inheritdoc />
		protected override void SyncInteractable()
		{
			base.SyncInteractable();

			// sync interactable of the input fields
			UIUtils.SetInputFieldsInteractable(_valueXInputFields, _interactable);
			UIUtils.SetInputFieldsInteractable(_valueYInputFields, _interactable);
			UIUtils.SetInputFieldsInteractable(_valueZInputFields, _interactable);

			// sync interactable of the value adjust sliders (textless)
			UIUtils.SetSlidersInteractable(_valueXAdjustSnapbackSliders, _interactable);
			UIUtils.SetSlidersInteractable(_valueYAdjustSnapbackSliders, _interactable);
			UIUtils.SetSlidersInteractable(_valueZAdjustSnapbackSliders, _interactable);
		}

		#endregion
	}
}
