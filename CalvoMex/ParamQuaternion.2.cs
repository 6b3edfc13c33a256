/*
 * Holds a rotation as a quaternion parameter and keeps it in step with JSON storage, undo history,
 * change events and UI widgets. Every write goes through InternalSetValue, which treats near-equal
 * values as unchanged, respects Locked, records undo according to the undo option, marks the
 * cached Euler angles stale, refreshes bound widgets and fires events. Text and input widgets show
 * or edit the value as three Euler angles built lazily from the quaternion. Snapback sliders open
 * an interactive session, start a per-frame RotateValue coroutine on Set, and on release stop it
 * and register one undo step for the whole drag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UltimateUtilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CalvoMex
{
	/// <summary>
	/// Angle widgets and rotate sliders are held per axis in lazily created sets, and
	/// _valueUIElementsCount only gates whether SyncValueUIElements touches the text and input
	/// widgets.
	/// </summary>
	public class ParamQuaternion : Param
	{
		/// <summary>Triggered when the actual value is changed</summary>
		protected UnityEvent<ParamQuaternion> _onValueChanged = new UnityEvent<ParamQuaternion>();
		/// <summary>Triggered when the actual value is changed interactively (by the user)</summary>
		protected UnityEvent<ParamQuaternion> _onValueChangedInteractive = new UnityEvent<ParamQuaternion>();
		/// <summary>Triggered when the actual value is changed non interactively (by the code itself)</summary>
		protected UnityEvent<ParamQuaternion> _onValueChangedNonInteractive = new UnityEvent<ParamQuaternion>();
		/// <summary>Triggered when the actual value have begun changing interactively (by the user)</summary>
		protected UnityEvent<ParamQuaternion> _onBeginInteractiveValueChange = new UnityEvent<ParamQuaternion>();
		/// <summary>Triggered when the actual value have ended changing interactively (by the user)</summary>
		protected UnityEvent<ParamQuaternion> _onEndInteractiveValueChange = new UnityEvent<ParamQuaternion>();

		/// <summary>The parameter's default value, if not changed will be the initial value</summary>
		protected Quaternion _defaultValue;

		/// <summary>
		/// Cleared only by RecalcValueAsAngles and set again by InternalSetValue whenever _value
		/// changes, so the cached angles and strings below are valid only while this is false.
		/// </summary>
		protected bool _valueAsAnglesDirty = true;
		protected Vector3 _valueAsAngles = Vector3.zero;
		/// <summary>
		/// These placeholders are never shown before recomputation, because the dirty flag starts
		/// true and every reader calls RecalcValueAsAngles first.
		/// </summary>
		protected string _valueAsAnglesXString = "0.00";
		protected string _valueAsAnglesYString = "0.00";
		protected string _valueAsAnglesZString = "0.00";

		/// <summary>The parameter's actual stored value</summary>
		protected Quaternion _value = Quaternion.identity;

		public override int ValueType => 80;

		/// <summary>Triggered when all UI targets are to sync values</summary>
		protected UnityEvent<ParamQuaternion> onSyncValueUI = new UnityEvent<ParamQuaternion>();

		// Adjustment parameters
		public float adjustRate = 1f;
		/// <summary>
		/// When true, ValueInteractive uses the Normal undo option instead of Force, slider
		/// sessions build no _stateChange, and SetValueToDefaultInteractive skips its combined
		/// value and override undo step.
		/// </summary>
		public bool useCustomInteractiveUndo = false;

		// UI elements
		protected int _valueUIElementsCount = 0;
		/// <summary>
		/// Sliders whose pointer is currently down; a slider session begins when this goes from
		/// empty to one entry and ends when it is empty again.
		/// </summary>
		protected HashSet<Slider> _draggingSliders = new HashSet<Slider>();

		/// <summary>
		/// These stay null until a widget is registered; they are passed by ref to the UIUtils
		/// registration calls, and SyncValueUIElements passes them to UIUtils even when still null.
		/// </summary>
		protected HashSet<TMP_Text> _valueAsAngleXTexts = null;
		protected HashSet<TMP_Text> _valueAsAngleYTexts = null;
		protected HashSet<TMP_Text> _valueAsAngleZTexts = null;
		protected HashSet<TMP_InputField> _valueAsAngleXInputFields = null;
		protected HashSet<TMP_InputField> _valueAsAngleYInputFields = null;
		protected HashSet<TMP_InputField> _valueAsAngleZInputFields = null;

		/// <summary>
		/// Set when a slider value changes while no slider is pressed, which has already fired the
		/// begin event and captured undo state, so the following pointer-down clears the flag
		/// instead of starting a second session.
		/// </summary>
		protected bool _sliderClickValueChange = false;

		/// <summary>
		/// Built at the start of a slider session with its begin state captured, and completed and
		/// registered in OnEndValueRotateSliderDrag; it is built only when undo is enabled and
		/// custom interactive undo is off.
		/// </summary>
		protected ParamQuaternionStateChange _stateChange;

		/// <summary>
		/// Current deflection of each rotate slider, registered with range arguments -1 and 1;
		/// RotateValue reads these every frame, and a zero means no rotation on that axis.
		/// </summary>
		protected float _rotateLocalXValue = 0;
		protected float _rotateLocalYValue = 0;
		protected float _rotateLocalZValue = 0;
		protected float _rotateGlobalXValue = 0;
		protected float _rotateGlobalYValue = 0;
		protected float _rotateGlobalZValue = 0;
		/// <summary>
		/// Non-null while a RotateValue coroutine runs on Set; handlers check it so only one
		/// coroutine is started per session.
		/// </summary>
		protected Coroutine _rotateValueCoroutine = null;

		/// <summary>
		/// One set per axis and frame for snapback sliders, used for registration and for pushing
		/// the interactable state.
		/// </summary>
		protected HashSet<Slider> _valueRotateLocalXSnapbackSliders = null;
		protected HashSet<Slider> _valueRotateLocalYSnapbackSliders = null;
		protected HashSet<Slider> _valueRotateLocalZSnapbackSliders = null;
		protected HashSet<Slider> _valueRotateGlobalXSnapbackSliders = null;
		protected HashSet<Slider> _valueRotateGlobalYSnapbackSliders = null;
		protected HashSet<Slider> _valueRotateGlobalZSnapbackSliders = null;

		#region Initializations

		/// <summary>Parameter constructor</summary>
		public ParamQuaternion(ControllablesSet set, string id, string type, string displayName, Quaternion value, string groupName = "", Controllable.LevelOption level = Controllable.LevelOption.Basic) : base(set, id, type, displayName, groupName, level) { Init(value); }
		/// <summary>Parameter constructor</summary>
		public ParamQuaternion(ControllablesSet set, string id, string type, string displayName, Quaternion value, string groupName, List<string> altGroupNames, bool alsoAddToSet, Controllable.LevelOption level = Controllable.LevelOption.Basic) : base(set, id, type, displayName, groupName, altGroupNames, alsoAddToSet, level) { Init(value); }
		/// <summary>Parameter constructor. Prefer this if no Controllables or ControllablesGroup is known</summary>
		public ParamQuaternion(string id, string type, string displayName, Quaternion value, Controllable.LevelOption level = Controllable.LevelOption.Basic) : base(id, type, displayName, level) { Init(value); }
		/// <summary>Parameter constructor. Prefer this if no Controllables or ControllablesGroup is known, and actual access to the returned instance previous to this constructor is needed</summary>
		internal ParamQuaternion(ControllablesSetContainer container, string id, string type, string displayName, Quaternion value, Controllable.LevelOption level = Controllable.LevelOption.Basic) : base(container, id, type, displayName, level) { Init(value); }

		/// <summary>Init</summary>
		protected override void Init() { base.Init(); AddTag("ParamQuaternion"); }
		/// <summary>Init</summary>
		protected void Init(Quaternion value) { _value = value; _defaultValue = value; }

		#endregion Initializations

		/// <summary>
		/// Begin and end both hold the current value, so the result is a snapshot of the present
		/// state rather than a recorded change.
		/// </summary>
		public override StateChange GetInstantStateChange() => new ParamQuaternionStateChange(this, _value, _value);

		// JSON
		protected override JSONClass InternalStoreJSON()
		{
			// Raw components are written rather than Euler angles, so a restore gets the same
			// quaternion back without an angle-conversion round trip.
			var jc = base.InternalStoreJSON();
			var v = new JSONClass();
			v["x"].AsFloat = _value.x;
			v["y"].AsFloat = _value.y;
			v["z"].AsFloat = _value.z;
			v["w"].AsFloat = _value.w;
			jc["value"] = v;
			return jc;
		}
		/// <summary>
		/// A missing "value" entry, or one that is not an object, leaves the value alone unless
		/// setMissingToDefault asks for the default.
		/// </summary>
		protected override void InternalRestoreFromJSON(JSONClass jc, bool setMissingToDefault)
		{
			base.InternalRestoreFromJSON(jc, setMissingToDefault);
			if (jc != null && jc["value"] != null)
			{
				var v = jc["value"].AsObject;
				if (v != null)
				{
					// Each component read from JSON overwrites the identity start value; the
					// result is assigned through Value, so undo, UI sync and change events apply
					// as for any code-driven change.
					var quat = Quaternion.identity;
					quat.x = v["x"].AsFloat;
					quat.y = v["y"].AsFloat;
					quat.z = v["z"].AsFloat;
					quat.w = v["w"].AsFloat;
					Value = quat;
				}
				else if (setMissingToDefault) Value = _defaultValue;
			}
			else if (setMissingToDefault) Value = _defaultValue;
		}

		// Default
		/// <summary>The default value</summary>
		public virtual Quaternion DefaultValue
		{
			get => _defaultValue;
			set
			{
				// Uses Unity's quaternion equality operator rather than IsQuaternionEqual, so a
				// new default close to the old one is ignored.
				if (_defaultValue != value)
				{
					_defaultValue = value;
					// The not-default flag must be recomputed here, since moving the default can
					// change it even though _value stays the same.
					SetNotDefaultValue(_value != _defaultValue);
				}
			}
		}
		/// <summary>Cause the current value to be the default one</summary>
		public override void SetDefaultFromCurrent()
		{
			DefaultValue = _value;
		}

		/// <summary>Resets to the parameter default value</summary>
		public override void SetValueToDefault()
		{
			// Goes through Value, so undo is registered only when the UndoManager is recording or
			// capturing this parameter, and the non-interactive event fires.
			Value = _defaultValue;
			if (_isOverrideType) OverrideEnabled = _defaultOverrideEnabled;
		}
		/// <summary>Resets to the parameter default value, but assuming interactive change. Meaning all interactive Set* implementations would get called, allowing for way more customized reset of parameters</summary>
		public override void SetValueToDefaultInteractive()
		{
			// For override-type parameters one state change captures both the value and the
			// override flag, so a single undo restores both; otherwise the reset runs as an
			// ordinary interactive change.
			if (_isOverrideType && !useCustomInteractiveUndo)
			{
				// Nothing is recorded when both the value and the override flag already equal
				// their defaults.
				if (_value != _defaultValue || _overrideEnabled != _defaultOverrideEnabled)
				{
					var sc = new ParamQuaternionStateChange(this);
					sc.CaptureBeginState();
					Value = _defaultValue;
					OverrideEnabled = _defaultOverrideEnabled;
					sc.CaptureEndState();
					UndoManager.RegisterStateChange(sc);
				}
			}
			else ValueInteractive = _defaultValue;
		}

		/// <summary>Triggered when the actual value is changed</summary>
		public UnityEvent<ParamQuaternion> OnValueChanged => _onValueChanged;
		/// <summary>Triggered when the actual value is changed interactively (by the user)</summary>
		public UnityEvent<ParamQuaternion> OnValueChangedInteractive => _onValueChangedInteractive;
		/// <summary>Triggered when the actual value is changed non interactively (by the code itself)</summary>
		public UnityEvent<ParamQuaternion> OnValueChangedNonInteractive => _onValueChangedNonInteractive;
		/// <summary>Triggered when the actual value have begun changing interactively (by the user)</summary>
		public UnityEvent<ParamQuaternion> OnBeginInteractiveValueChange => _onBeginInteractiveValueChange;
		/// <summary>Triggered when the actual value have ended changing interactively (by the user)</summary>
		public UnityEvent<ParamQuaternion> OnEndInteractiveValueChange => _onEndInteractiveValueChange;

		/// <summary>Inlined Quaternion approximation</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool Approximately(float a, float b) => Math.Round(a, 6) == Math.Round(b, 6);
		/// <summary>Inlined Quaternion approximation</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsQuaternionEqual(Quaternion a, Quaternion b)
			=> ((a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w) || (Approximately(a.x, b.x) && Approximately(a.y, b.y) && Approximately(a.z, b.z) && Approximately(a.w, b.w)));

		/// <summary>The actual stored value</summary>
		protected virtual void InternalSetValue(Quaternion value, bool doCallback = true, Controllable.UndoOption undoOption = Controllable.UndoOption.Normal, bool interactive = false)
		{
			// Values equal exactly, or equal after rounding each component to six decimals, count
			// as unchanged, so for example 0.7071067 and 0.7071068 both round to 0.707107 and
			// nothing happens; q and -q are the same rotation but differ component by component,
			// so they count as a change.
			if (!IsQuaternionEqual(_value, value))
			{
				// A locked parameter keeps its value, but widgets are resynced so any control
				// already showing the rejected value is put back.
				if (!Locked)
				{
					// Normal records a step only while the UndoManager is recording or capturing
					// this parameter, Force always records one, and every other option records
					// nothing; the state change is built before _value is overwritten so it holds
					// the old value.
					if (undoEnabled) switch (undoOption)
					{
						case Controllable.UndoOption.Normal:
							if (UndoManager.IsRecording || (UndoManager.IsCapturing && UndoManager.IsCapturingParam(this))) UndoManager.RegisterStateChange(new ParamQuaternionStateChange(this, _value, value));
							break;
						case Controllable.UndoOption.Force:
							UndoManager.RegisterStateChange(new ParamQuaternionStateChange(this, _value, value));
							break;
						default: break;
					}
					// Order matters: the value is stored and the angle cache invalidated before
					// SyncValueUIElements, which recomputes the strings from the new value.
					_value = value;
					_valueAsAnglesDirty = true;
					SetNotDefaultValue(_value != _defaultValue);
					SyncValueUIElements();
					// With doCallback false, as ValueNoCallback uses, no event fires, but widgets
					// are still synced.
					if (doCallback)
					{
						_onValueChanged.Invoke(this);
						if (interactive) _onValueChangedInteractive.Invoke(this);
						else _onValueChangedNonInteractive.Invoke(this);
					}
				}
				else SyncValueUIElements(); // Necessary for when locked param need to restore value back
			}
			else if (interactive) SyncValueUIElements(); // Necessary for when param need to restore value back to clamped value
		}

		/// <summary>The ParamQuaternion's value</summary>
		public virtual Quaternion Value { get => _value; set => InternalSetValue(value); }
		/// <summary>The ParamQuaternion's value, without undo</summary>
		public virtual Quaternion ValueNoUndo { get => _value; set => InternalSetValue(value, true, Controllable.UndoOption.Skip); }
		/// <summary>The ParamQuaternion's value, without triggering a callback</summary>
		public virtual Quaternion ValueNoCallback { get => _value; set => InternalSetValue(value, false); }
		/// <summary>The actual stored value, but assuming interactive change. Meaning a call would trigger OnBeginInteractiveValueChange, OnValueChangedInteractive and OnEndInteractiveValueChange</summary>
		public virtual Quaternion ValueInteractive
		{
			get => _value;
			set
			{
				// This gate uses Unity's equality operator, so a value that is approximately equal
				// fires no begin or end events and never reaches InternalSetValue.
				if (_value != value)
				{
					_onBeginInteractiveValueChange.Invoke(this);
					// Force records one undo step per interactive change even when the UndoManager
					// is not recording; with custom interactive undo the Normal rules apply
					// instead.
					if (useCustomInteractiveUndo) InternalSetValue(value, true, Controllable.UndoOption.Normal, true);
					else InternalSetValue(value, true, Controllable.UndoOption.Force, true);
					_onEndInteractiveValueChange.Invoke(this);
				}
			}
		}

		// UI Elements
		/// <summary>Triggered when all UI targets are to sync values</summary>
		public UnityEvent<ParamQuaternion> OnSyncValueUI => onSyncValueUI;

		/// <summary>
		/// Lazy: Euler angles and their two-decimal strings are rebuilt only after a value change.
		/// Unity's eulerAngles returns degrees in 0 to 360, so a rotation of -90 degrees about Y
		/// shows as "270.00".
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected void RecalcValueAsAngles()
		{
			if (_valueAsAnglesDirty)
			{
				_valueAsAngles = _value.eulerAngles;
				_valueAsAnglesXString = _valueAsAngles.x.ToString("F2");
				_valueAsAnglesYString = _valueAsAngles.y.ToString("F2");
				_valueAsAnglesZString = _valueAsAngles.z.ToString("F2");
				_valueAsAnglesDirty = false;
			}
		}

		/// <summary>
		/// Widget writes are skipped while nothing is registered, but onSyncValueUI fires on every
		/// call so outside listeners still refresh.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected void SyncValueUIElements()
		{
			if (_valueUIElementsCount > 0)
			{
				RecalcValueAsAngles();

				UIUtils.SetTextsValue(_valueAsAngleXTexts, _valueAsAnglesXString);
				UIUtils.SetTextsValue(_valueAsAngleYTexts, _valueAsAnglesYString);
				UIUtils.SetTextsValue(_valueAsAngleZTexts, _valueAsAnglesZString);

				UIUtils.SetInputFieldsValueWithoutNotify(_valueAsAngleXInputFields, _valueAsAnglesXString);
				UIUtils.SetInputFieldsValueWithoutNotify(_valueAsAngleYInputFields, _valueAsAnglesYString);
				UIUtils.SetInputFieldsValueWithoutNotify(_valueAsAngleZInputFields, _valueAsAnglesZString);
			}
			onSyncValueUI.Invoke(this);
		}

		/// <summary>
		/// Recomputes first so the new text starts with the current angle; each Register call
		/// raises the widget count and must be matched by its Deregister call, which lowers it
		/// without any check.
		/// </summary>
		public void RegisterValueAsAngleXText(TMP_Text text)
		{
			RecalcValueAsAngles();
			UIUtils.RegisterText(ref _valueAsAngleXTexts, text, _valueAsAnglesXString);
			_valueUIElementsCount++;
		}
		/// <summary>
		/// The count is lowered even if the text was never registered, so calls must stay paired.
		/// </summary>
		public void DeregisterValueAsAngleXText(TMP_Text text)
		{
			UIUtils.DeregisterText(_valueAsAngleXTexts, text);
			_valueUIElementsCount--;
		}

		/// <summary>
		/// Same as the X text, for the Y angle.
		/// </summary>
		public void RegisterValueAsAngleYText(TMP_Text text)
		{
			RecalcValueAsAngles();
			UIUtils.RegisterText(ref _valueAsAngleYTexts, text, _valueAsAnglesYString);
			_valueUIElementsCount++;
		}
		public void DeregisterValueAsAngleYText(TMP_Text text)
		{
			UIUtils.DeregisterText(_valueAsAngleYTexts, text);
			_valueUIElementsCount--;
		}

		/// <summary>
		/// Same as the X text, for the Z angle.
		/// </summary>
		public void RegisterValueAsAngleZText(TMP_Text text)
		{
			RecalcValueAsAngles();
			UIUtils.RegisterText(ref _valueAsAngleZTexts, text, _valueAsAnglesZString);
			_valueUIElementsCount++;
		}
		public void DeregisterValueAsAngleZText(TMP_Text text)
		{
			UIUtils.DeregisterText(_valueAsAngleZTexts, text);
			_valueUIElementsCount--;
		}

		/// <summary>
		/// Only the X angle is replaced; Y and Z come from the cache, which is why it is recomputed
		/// first. With cached angles (0, 270, 0) and "45" typed, the new value is Euler(45, 270,
		/// 0). Text that does not parse is overwritten by a resync with the current angle.
		/// </summary>
		protected virtual void OnValueAsAngleXInputFieldEndEdit(string value)
		{
			if (float.TryParse(value, out float newValue))
			{
				RecalcValueAsAngles();
				_valueAsAngles.x = newValue;
				ValueInteractive = Quaternion.Euler(_valueAsAngles);
			}
			else SyncValueUIElements();
		}
		/// <summary>
		/// The field starts with the current angle string and the current interactable state, and
		/// its end-edit event is routed to OnValueAsAngleXInputFieldEndEdit.
		/// </summary>
		public void RegisterValueAsAngleXInputField(TMP_InputField inputField)
		{
			RecalcValueAsAngles();
			UIUtils.RegisterInputField(ref _valueAsAngleXInputFields, inputField, _valueAsAnglesXString, _interactable, 20, null, OnValueAsAngleXInputFieldEndEdit);
			_valueUIElementsCount++;
		}
		/// <summary>
		/// The same end-edit handler must be passed as at registration so the listener is removed.
		/// </summary>
		public void DeregisterValueAsAngleXInputField(TMP_InputField inputField)
		{
			UIUtils.DeregisterInputField(_valueAsAngleXInputFields, inputField, null, OnValueAsAngleXInputFieldEndEdit);
			_valueUIElementsCount--;
		}

		/// <summary>
		/// Same as X, but only the cached Y angle is replaced before the quaternion is rebuilt.
		/// </summary>
		protected virtual void OnValueAsAngleYInputFieldEndEdit(string value)
		{
			if (float.TryParse(value, out float newValue))
			{
				RecalcValueAsAngles();
				_valueAsAngles.y = newValue;
				ValueInteractive = Quaternion.Euler(_valueAsAngles);
			}
			else SyncValueUIElements();
		}
		public void RegisterValueAsAngleYInputField(TMP_InputField inputField)
		{
			RecalcValueAsAngles();
			UIUtils.RegisterInputField(ref _valueAsAngleYInputFields, inputField, _valueAsAnglesYString, _interactable, 20, null, OnValueAsAngleYInputFieldEndEdit);
			_valueUIElementsCount++;
		}
		public void DeregisterValueAsAngleYInputField(TMP_InputField inputField)
		{
			UIUtils.DeregisterInputField(_valueAsAngleYInputFields, inputField, null, OnValueAsAngleYInputFieldEndEdit);
			_valueUIElementsCount--;
		}

		/// <summary>
		/// Same as X, but only the cached Z angle is replaced before the quaternion is rebuilt.
		/// </summary>
		protected virtual void OnValueAsAngleZInputFieldEndEdit(string value)
		{
			if (float.TryParse(value, out float newValue))
			{
				RecalcValueAsAngles();
				_valueAsAngles.z = newValue;
				ValueInteractive = Quaternion.Euler(_valueAsAngles);
			}
			else SyncValueUIElements();
		}
		public void RegisterValueAsAngleZInputField(TMP_InputField inputField)
		{
			RecalcValueAsAngles();
			UIUtils.RegisterInputField(ref _valueAsAngleZInputFields, inputField, _valueAsAnglesZString, _interactable, 20, null, OnValueAsAngleZInputFieldEndEdit);
			_valueUIElementsCount++;
		}
		public void DeregisterValueAsAngleZInputField(TMP_InputField inputField)
		{
			UIUtils.DeregisterInputField(_valueAsAngleZInputFields, inputField, null, OnValueAsAngleZInputFieldEndEdit);
			_valueUIElementsCount--;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected float CalcChange(float value) => Mathf.Sign(value) * Mathf.Pow(value, 2) * Time.unscaledDeltaTime * 50 * adjustRate;
		/// <summary>
		/// Runs once per frame until OnEndValueRotateSliderDrag stops it. The per-axis amounts
		/// build up across frames and are cleared only once a step actually changes the value, so
		/// steps too small to pass IsQuaternionEqual are not lost.
		/// </summary>
		protected IEnumerator RotateValue()
		{
			float localXChange = 0;
			float localYChange = 0;
			float localZChange = 0;
			float globalXChange = 0;
			float globalYChange = 0;
			float globalZChange = 0;

			while (true)
			{
				// _value is read again each frame, so changes made elsewhere during a drag are
				// kept and rotated from.
				var current = _value;
				var result = current;

				var localValue = Vector3.zero;
				var anyLocal = false;
				if (_rotateLocalXValue != 0)
				{
					localXChange += CalcChange(_rotateLocalXValue);
					localValue.x = localXChange;
					anyLocal = true;
				}

				if (_rotateLocalYValue != 0)
				{
					localYChange += CalcChange(_rotateLocalYValue);
					localValue.y = localYChange;
					anyLocal = true;
				}

				if (_rotateLocalZValue != 0)
				{
					localZChange += CalcChange(_rotateLocalZValue);
					localValue.z = localZChange;
					anyLocal = true;
				}

				if (anyLocal)
				{
					// Multiplying on the right applies the local Euler rotation in the object's
					// own frame.
					result *= Quaternion.Euler(localValue.x, localValue.y, localValue.z);
					// Normalizing after each multiplication keeps repeated small rotations from
					// drifting away from unit length.
					result.Normalize();
					localValue = Vector3.zero;
				}

				var globalValue = Vector3.zero;
				var anyGlobal = false;
				if (_rotateGlobalXValue != 0)
				{
					globalXChange += CalcChange(_rotateGlobalXValue);
					globalValue.x = globalXChange;
					anyGlobal = true;
				}

				if (_rotateGlobalYValue != 0)
				{
					globalYChange += CalcChange(_rotateGlobalYValue);
					globalValue.y = globalYChange;
					anyGlobal = true;
				}

				if (_rotateGlobalZValue != 0)
				{
					globalZChange += CalcChange(_rotateGlobalZValue);
					globalValue.z = globalZChange;
					anyGlobal = true;
				}

				if (anyGlobal)
				{
					// result × (result⁻¹ × G × result) equals G × result, so the global Euler
					// rotation G is applied in world axes on top of any local step made this
					// frame.
					result *= Quaternion.Inverse(result) * Quaternion.Euler(globalValue.x, globalValue.y, globalValue.z) * result;
					result.Normalize();
				}

				if (!IsQuaternionEqual(result, current))
				{
					localXChange = 0;
					localYChange = 0;
					localZChange = 0;
					globalXChange = 0;
					globalYChange = 0;
					globalZChange = 0;
					// Marked non-interactive with Normal undo, so frame-by-frame steps are not
					// recorded one by one while the UndoManager is idle; the whole drag is
					// recorded by _stateChange when the last slider is released.
					InternalSetValue(result, interactive: false);
				}

				// Yielding null resumes the loop on the next frame.
				yield return null;
			}
		}

		/// <summary>
		/// Only the first pressed slider can begin a session. If a value change came first, the
		/// session is already open and only the flag is cleared. The slider is added after the
		/// check so an empty set marks the first press.
		/// </summary>
		protected virtual void OnBeginValueRotateSliderDrag(Slider slider)
		{
			if (_draggingSliders.Count == 0)
			{
				if (_sliderClickValueChange) _sliderClickValueChange = false;
				else
				{
					if (undoEnabled && !useCustomInteractiveUndo)
					{
						_stateChange = new ParamQuaternionStateChange(this);
						_stateChange.CaptureBeginState();
					}
					_onBeginInteractiveValueChange.Invoke(this);
				}
			}
			_draggingSliders.Add(slider);
		}
		/// <summary>
		/// When the last pressed slider is released, the rotation stops, one undo step covering the
		/// whole drag is registered if the value moved, and the end event fires.
		/// </summary>
		protected virtual void OnEndValueRotateSliderDrag(Slider slider)
		{
			_draggingSliders.Remove(slider);
			if (_draggingSliders.Count == 0)
			{
				if (_rotateValueCoroutine != null)
				{
					Set.StopCoroutine(_rotateValueCoroutine);
					_rotateValueCoroutine = null;
				}
				// The undo step is skipped when the value ended approximately where it began, so a
				// press without movement adds nothing to history.
				if (undoEnabled && !useCustomInteractiveUndo && _stateChange.beginValue != _value)
				{
					_stateChange.CaptureEndState();
					UndoManager.RegisterStateChange(_stateChange);
				}
				_onEndInteractiveValueChange.Invoke(this);
			}
		}

		/// <summary>
		/// A change while no slider is pressed opens the session here and sets
		/// _sliderClickValueChange. The coroutine is started lazily, and only when Set exists, so
		/// with no Set the deflection is stored but nothing rotates.
		/// </summary>
		protected virtual void OnValueRotateLocalXSliderValueChanged(float value)
		{
			if (_draggingSliders.Count == 0)
			{
				_sliderClickValueChange = true;
				if (undoEnabled && !useCustomInteractiveUndo)
				{
					_stateChange = new ParamQuaternionStateChange(this);
					_stateChange.CaptureBeginState();
				}
				_onBeginInteractiveValueChange.Invoke(this);
			}
			_rotateLocalXValue = value;
			if (_rotateValueCoroutine == null && Set != null)
			{
				_rotateValueCoroutine = Set.StartCoroutine(RotateValue());
			}
		}
		/// <summary>
		/// The slider is registered at 0 with range -1 to 1. Pointer down and up are hooked so
		/// pressed sliders are tracked in _draggingSliders and share one session with every other
		/// rotate slider.
		/// </summary>
		public virtual void RegisterValueRotateLocalXSlider(SnapbackSlider slider)
		{
			UIUtils.RegisterSlider(ref _valueRotateLocalXSnapbackSliders, slider, 0, -1, 1, _interactable, OnValueRotateLocalXSliderValueChanged);
			slider.onPointerDown.AddListener(OnBeginValueRotateSliderDrag);
			slider.onPointerUp.AddListener(OnEndValueRotateSliderDrag);
		}
		/// <summary>
		/// Removes the same handler and listeners that registration added, so they must stay in
		/// step with it.
		/// </summary>
		public virtual void DeregisterValueRotateLocalXSlider(SnapbackSlider slider)
		{
			UIUtils.DeregisterSlider(_valueRotateLocalXSnapbackSliders, slider, OnValueRotateLocalXSliderValueChanged);
			slider.onPointerDown.RemoveListener(OnBeginValueRotateSliderDrag);
			slider.onPointerUp.RemoveListener(OnEndValueRotateSliderDrag);
		}

		/// <summary>
		/// Same as local X, for rotation about the local Y axis.
		/// </summary>
		protected virtual void OnValueRotateLocalYSliderValueChanged(float value)
		{
			if (_draggingSliders.Count == 0)
			{
				_sliderClickValueChange = true;
				if (undoEnabled && !useCustomInteractiveUndo)
				{
					_stateChange = new ParamQuaternionStateChange(this);
					_stateChange.CaptureBeginState();
				}
				_onBeginInteractiveValueChange.Invoke(this);
			}
			_rotateLocalYValue = value;
			if (_rotateValueCoroutine == null && Set != null)
			{
				_rotateValueCoroutine = Set.StartCoroutine(RotateValue());
			}
		}
		public virtual void RegisterValueRotateLocalYSlider(SnapbackSlider slider)
		{
			UIUtils.RegisterSlider(ref _valueRotateLocalYSnapbackSliders, slider, 0, -1, 1, _interactable, OnValueRotateLocalYSliderValueChanged);
			slider.onPointerDown.AddListener(OnBeginValueRotateSliderDrag);
			slider.onPointerUp.AddListener(OnEndValueRotateSliderDrag);
		}
		public virtual void DeregisterValueRotateLocalYSlider(SnapbackSlider slider)
		{
			UIUtils.DeregisterSlider(_valueRotateLocalYSnapbackSliders, slider, OnValueRotateLocalYSliderValueChanged);
			slider.onPointerDown.RemoveListener(OnBeginValueRotateSliderDrag);
			slider.onPointerUp.RemoveListener(OnEndValueRotateSliderDrag);
		}

		/// <summary>
		/// Same as local X, for rotation about the local Z axis.
		/// </summary>
		protected virtual void OnValueRotateLocalZSliderValueChanged(float value)
		{
			if (_draggingSliders.Count == 0)
			{
				_sliderClickValueChange = true;
				if (undoEnabled && !useCustomInteractiveUndo)
				{
					_stateChange = new ParamQuaternionStateChange(this);
					_stateChange.CaptureBeginState();
				}
				_onBeginInteractiveValueChange.Invoke(this);
			}
			_rotateLocalZValue = value;
			if (_rotateValueCoroutine == null && Set != null)
			{
				_rotateValueCoroutine = Set.StartCoroutine(RotateValue());
			}
		}
		public virtual void RegisterValueRotateLocalZSlider(SnapbackSlider slider)
		{
			UIUtils.RegisterSlider(ref _valueRotateLocalZSnapbackSliders, slider, 0, -1, 1, _interactable, OnValueRotateLocalZSliderValueChanged);
			slider.onPointerDown.AddListener(OnBeginValueRotateSliderDrag);
			slider.onPointerUp.AddListener(OnEndValueRotateSliderDrag);
		}
		public virtual void DeregisterValueRotateLocalZSlider(SnapbackSlider slider)
		{
			UIUtils.DeregisterSlider(_valueRotateLocalZSnapbackSliders, slider, OnValueRotateLocalZSliderValueChanged);
			slider.onPointerDown.RemoveListener(OnBeginValueRotateSliderDrag);
			slider.onPointerUp.RemoveListener(OnEndValueRotateSliderDrag);
		}

		/// <summary>
		/// Same session logic as the local handlers, but the deflection drives rotation about the
		/// world X axis.
		/// </summary>
		protected virtual void OnValueRotateGlobalXSliderValueChanged(float value)
		{
			if (_draggingSliders.Count == 0)
			{
				_sliderClickValueChange = true;
				if (undoEnabled && !useCustomInteractiveUndo)
				{
					_stateChange = new ParamQuaternionStateChange(this);
					_stateChange.CaptureBeginState();
				}
				_onBeginInteractiveValueChange.Invoke(this);
			}
			_rotateGlobalXValue = value;
			if (_rotateValueCoroutine == null && Set != null)
			{
				_rotateValueCoroutine = Set.StartCoroutine(RotateValue());
			}
		}
		public virtual void RegisterValueRotateGlobalXSlider(SnapbackSlider slider)
		{
			UIUtils.RegisterSlider(ref _valueRotateGlobalXSnapbackSliders, slider, 0, -1, 1, _interactable, OnValueRotateGlobalXSliderValueChanged);
			slider.onPointerDown.AddListener(OnBeginValueRotateSliderDrag);
			slider.onPointerUp.AddListener(OnEndValueRotateSliderDrag);
		}
		public virtual void DeregisterValueRotateGlobalXSlider(SnapbackSlider slider)
		{
			UIUtils.DeregisterSlider(_valueRotateGlobalXSnapbackSliders, slider, OnValueRotateGlobalXSliderValueChanged);
			slider.onPointerDown.RemoveListener(OnBeginValueRotateSliderDrag);
			slider.onPointerUp.RemoveListener(OnEndValueRotateSliderDrag);
		}

		/// <summary>
		/// Same as global X, for the world Y axis.
		/// </summary>
		protected virtual void OnValueRotateGlobalYSliderValueChanged(float value)
		{
			if (_draggingSliders.Count == 0)
			{
				_sliderClickValueChange = true;
				if (undoEnabled && !useCustomInteractiveUndo)
				{
					_stateChange = new ParamQuaternionStateChange(this);
					_stateChange.CaptureBeginState();
				}
				_onBeginInteractiveValueChange.Invoke(this);
			}
			_rotateGlobalYValue = value;
			if (_rotateValueCoroutine == null && Set != null)
			{
				_rotateValueCoroutine = Set.StartCoroutine(RotateValue());
			}
		}
		public virtual void RegisterValueRotateGlobalYSlider(SnapbackSlider slider)
		{
			UIUtils.RegisterSlider(ref _valueRotateGlobalYSnapbackSliders, slider, 0, -1, 1, _interactable, OnValueRotateGlobalYSliderValueChanged);
			slider.onPointerDown.AddListener(OnBeginValueRotateSliderDrag);
			slider.onPointerUp.AddListener(OnEndValueRotateSliderDrag);
		}
		public virtual void DeregisterValueRotateGlobalYSlider(SnapbackSlider slider)
		{
			UIUtils.DeregisterSlider(_valueRotateGlobalYSnapbackSliders, slider, OnValueRotateGlobalYSliderValueChanged);
			slider.onPointerDown.RemoveListener(OnBeginValueRotateSliderDrag);
			slider.onPointerUp.RemoveListener(OnEndValueRotateSliderDrag);
		}

		/// <summary>
		/// Same as global X, for the world Z axis.
		/// </summary>
		protected virtual void OnValueRotateGlobalZSliderValueChanged(float value)
		{
			if (_draggingSliders.Count == 0)
			{
				_sliderClickValueChange = true;
				if (undoEnabled && !useCustomInteractiveUndo)
				{
					_stateChange = new ParamQuaternionStateChange(this);
					_stateChange.CaptureBeginState();
				}
				_onBeginInteractiveValueChange.Invoke(this);
			}
			_rotateGlobalZValue = value;
			if (_rotateValueCoroutine == null && Set != null)
			{
				_rotateValueCoroutine = Set.StartCoroutine(RotateValue());
			}
		}
		/// <summary>
		/// Registered like the local sliders, so all six rotate slider kinds share the
		/// drag-tracking handlers.
		/// </summary>
		public virtual void RegisterValueRotateGlobalZSlider(SnapbackSlider slider)
		{
			UIUtils.RegisterSlider(ref _valueRotateGlobalZSnapbackSliders, slider, 0, -1, 1, _interactable, OnValueRotateGlobalZSliderValueChanged);
			slider.onPointerDown.AddListener(OnBeginValueRotateSliderDrag);
			slider.onPointerUp.AddListener(OnEndValueRotateSliderDrag);
		}
		public virtual void DeregisterValueRotateGlobalZSlider(SnapbackSlider slider)
		{
			UIUtils.DeregisterSlider(_valueRotateGlobalZSnapbackSliders, slider, OnValueRotateGlobalZSliderValueChanged);
			slider.onPointerDown.RemoveListener(OnBeginValueRotateSliderDrag);
			slider.onPointerUp.RemoveListener(OnEndValueRotateSliderDrag);
		}

		/// <summary>
		/// Pushes the current interactable state to every angle input field and rotate slider;
		/// angle texts are display only and are not included.
		/// </summary>
		protected override void SyncInteractable()
		{
			base.SyncInteractable();
			UIUtils.SetInputFieldsInteractable(_valueAsAngleXInputFields, _interactable);
			UIUtils.SetInputFieldsInteractable(_valueAsAngleYInputFields, _interactable);
			UIUtils.SetInputFieldsInteractable(_valueAsAngleZInputFields, _interactable);
			UIUtils.SetSlidersInteractable(_valueRotateLocalXSnapbackSliders, _interactable);
			UIUtils.SetSlidersInteractable(_valueRotateLocalYSnapbackSliders, _interactable);
			UIUtils.SetSlidersInteractable(_valueRotateLocalZSnapbackSliders, _interactable);
			UIUtils.SetSlidersInteractable(_valueRotateGlobalXSnapbackSliders, _interactable);
			UIUtils.SetSlidersInteractable(_valueRotateGlobalYSnapbackSliders, _interactable);
			UIUtils.SetSlidersInteractable(_valueRotateGlobalZSnapbackSliders, _interactable);
		}
	}
}
