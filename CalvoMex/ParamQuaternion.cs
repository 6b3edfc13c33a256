/*
 * Holds a quaternion rotation parameter that saves to and loads from JSON and BSON, keeps a
 * default value, and shows its value as Euler-angle texts and input fields or changes it through
 * rotate sliders. Every write goes through InternalSetValue, which checks for equality and the
 * lock, registers undo according to an UndoOption, updates the not-default flag, refreshes the UI
 * and fires the change events. The angle strings are cached and rebuilt only when a dirty flag is
 * set. Six snapback sliders feed per-axis speeds to a coroutine started on Set, which rotates the
 * value each frame around local or world axes. Pointer down and up on those sliders group the
 * whole gesture into one undo state change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LiteDB;
using TMPro;
using UltimateUtilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CalvoMex
{
	/// <summary>
	/// Quaternion-valued Param: the six per-axis slider fields and the three angle-string caches
	/// are shared state between the UI callbacks, the rotation coroutine and InternalSetValue.
	/// </summary>
	public class ParamQuaternion : Param
	{
		/// <summary>
		/// Value that SetValueToDefault restores and that a restore falls back to when stored data
		/// lacks a usable value and setMissingToDefault is true; Init(Quaternion) sets it to the
		/// constructor value.
		/// </summary>
		protected Quaternion _defaultValue;
		
		/// <summary>
		/// When true, the interactive paths build no state change of their own: ValueInteractive
		/// uses UndoOption.Normal instead of Force, slider gestures capture nothing, and
		/// SetValueToDefaultInteractive goes through ValueInteractive.
		/// </summary>
		public bool useCustomInteractiveUndo;

        public override int ValueType {get{return ValueTypeQuaternion;}}

        public override StateChange GetInstantStateChange()
        {
            // Before and after are both the current value, so the state change is a snapshot of
            // the present rotation rather than a transition.
            return new ParamQuaternionStateChange(this, _value, _value);
        }

        protected override JSONClass InternalStoreJSON()
        {
            var jc = base.InternalStoreJSON();
            // The value is written as an object with named x, y, z and w float fields under
            // "value", next to whatever the base class stored.
            var valueNode = new JSONClass();
            valueNode["x"].AsFloat = _value.x;
            valueNode["y"].AsFloat = _value.y;
            valueNode["z"].AsFloat = _value.z;
            valueNode["w"].AsFloat = _value.w;
            jc["value"] = valueNode;
            return jc;
        }

        protected override BsonDocument InternalStoreBSON()
        {
            var storedDoc = base.InternalStoreBSON();
            // BSON keeps the components as a four-element array in x, y, z, w order;
            // InternalRestoreFromBSON reads them back by position and accepts only exactly four
            // entries.
            var valueArray = new BsonArray {_value.x, _value.y, _value.z, _value.w};
            storedDoc["value"] = valueArray;
            return storedDoc;
        }

        protected override void InternalRestoreFromJSON(JSONClass jc, bool setMissingToDefault)
        {
            base.InternalRestoreFromJSON(jc, setMissingToDefault);
            // The restored quaternion is assigned through Value, so it goes through
            // InternalSetValue with normal undo handling and fires callbacks when it differs from
            // the current value.
            if(jc != null && jc["value"] != null)
            {
                var valueNode = jc["value"].AsObject;
                if(valueNode != null)
                {
                    Quaternion v = Quaternion.identity;
                    v.x = valueNode["x"].AsFloat;
                    v.y = valueNode["y"].AsFloat;
                    v.z = valueNode["z"].AsFloat;
                    v.w = valueNode["w"].AsFloat;
                    Value = v;
                    return;
                }
                // Reached when "value" exists but is not an object; the value is reset only if
                // setMissingToDefault is set, otherwise it is left unchanged.
                if(setMissingToDefault)
                {
                    Value = _defaultValue;
                }
            }
            else if(setMissingToDefault)
            {
                Value = _defaultValue;
            }
        }

        protected override void InternalRestoreFromBSON(BsonDocument bd, bool setMissingToDefault)
        {
            base.InternalRestoreFromBSON(bd, setMissingToDefault);
            if(bd != null && bd.ContainsKey("value"))
            {
                var valueArray = bd["value"].AsArray;
                // An array that is missing or has a length other than four is treated like an
                // absent value and falls through to the default branch.
                if(valueArray != null && valueArray.Count == 4)
                {
                    Quaternion v = Quaternion.identity;
                    // The floats were widened to BSON doubles when stored, so each is read as a
                    // double and narrowed back to float.
                    v.x = (float)valueArray[0].AsDouble;
                    v.y = (float)valueArray[1].AsDouble;
                    v.z = (float)valueArray[2].AsDouble;
                    v.w = (float)valueArray[3].AsDouble;
                    Value = v;
                    return;
                }
                if(setMissingToDefault)
                {
                    Value = _defaultValue;
                }
            }
            else if(setMissingToDefault)
            {
                Value = _defaultValue;
            }
        }

        public override void SetDefaultFromCurrent()
        {
            // Goes through the DefaultValue setter so the not-default flag is recomputed against
            // the current value.
            DefaultValue = _value;
        }
        public override void SetValueToDefault()
        {
            // The value is reset first, then the override flag, and the flag only for
            // override-type params.
            Value = _defaultValue;
            if(_isOverrideType) 
            {
                OverrideEnabled = _defaultOverrideEnabled;
            }
        }
        public override void SetValueToDefaultInteractive()
        {
            // For override-type params without custom undo, the value and override-flag resets are
            // wrapped in one state change, so a single undo restores both; nothing is registered
            // when both already match their defaults.
            if(_isOverrideType && !useCustomInteractiveUndo)
            {
                if(_value != _defaultValue || _overrideEnabled != _defaultOverrideEnabled)
                {
	                ParamQuaternionStateChange state = new ParamQuaternionStateChange(this);
                    state.CaptureBeginState();
                    Value = _defaultValue;
                    OverrideEnabled = _defaultOverrideEnabled;
                    state.CaptureEndState();
                    UndoManager.RegisterStateChange(state);
                }
            }
            else 
            {
                // ValueInteractive fires the begin and end interactive events and, unless custom
                // undo is on, forces its own undo entry; this branch resets only the value.
                ValueInteractive = _defaultValue;
            }
        }
        
        public virtual Quaternion DefaultValue
        {
            get 
            {
                return _defaultValue;
            }
            set
            {
                // The comparison uses Quaternion's own inequality operator; the not-default flag
                // is refreshed only when the default actually changes.
                if(_defaultValue != value)
                {
                    _defaultValue = value;
                    SetNotDefaultValue(_value != _defaultValue);
                }
            }
        }

        /// <summary>
        /// Fired on every change made with callbacks on, whether interactive or not;
        /// InternalSetValue fires it after the base _onChanged event.
        /// </summary>
        protected UnityEvent<ParamQuaternion> _onValueChanged = new UnityEvent<ParamQuaternion>();
        public UnityEvent<ParamQuaternion> OnValueChanged {get{return _onValueChanged;}}

        /// <summary>
        /// Fired only for changes made with interactive set, that is through ValueInteractive; the
        /// non-interactive event below covers every other change made with callbacks on.
        /// </summary>
        protected UnityEvent<ParamQuaternion> _onValueChangedInteractive = new UnityEvent<ParamQuaternion>();
        public UnityEvent<ParamQuaternion> OnValueChangedInteractive {get{return _onValueChangedInteractive;}}
        
        protected UnityEvent<ParamQuaternion> _onValueChangedNonInteractive = new UnityEvent<ParamQuaternion>();
        public UnityEvent<ParamQuaternion> OnValueChangedNonInteractive {get{return _onValueChangedNonInteractive;}}

        /// <summary>
        /// The begin and end events bracket each ValueInteractive assignment and each rotate-slider
        /// gesture, so listeners see one begin and one end around the changes.
        /// </summary>
        protected UnityEvent<ParamQuaternion> _onBeginInteractiveValueChange = new UnityEvent<ParamQuaternion>();
        public UnityEvent<ParamQuaternion> OnBeginInteractiveValueChange {get{return _onBeginInteractiveValueChange;}}

        protected UnityEvent<ParamQuaternion> _onEndInteractiveValueChange = new UnityEvent<ParamQuaternion>();
        public UnityEvent<ParamQuaternion> OnEndInteractiveValueChange {get{return _onEndInteractiveValueChange;}}
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Approximately(float a, float b)
        {
            return Math.Round(a, 6) == Math.Round(b, 6);
        }

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsQuaternionEqual(Quaternion a, Quaternion b)
		{
            // Exact comparison is tried first; the per-component rounded comparison runs only when
            // that fails. A quaternion and its negation describe the same rotation but compare
            // unequal here.
            if(a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w)
            {
                return true;
            }
            else if(Approximately(a.x, b.x) && Approximately(a.y, b.y) && Approximately(a.z, b.z) && Approximately(a.w, b.w))
            {
                return true;
            }
			return false;
		}
		
		/// <summary>
		/// The single write path used by every setter, restore and the rotation coroutine. If the
		/// new value counts as equal, nothing changes, and the UI is refreshed only for interactive
		/// writes so an edited input field is reformatted. If the param is locked, the value is
		/// kept and the UI is refreshed so widgets return to the stored value.
		/// </summary>
		protected virtual void InternalSetValue(Quaternion value, bool doCallback = true, UndoOption undoOption = UndoOption.Normal, bool interactive = false)
		{
			if(!IsQuaternionEqual(_value, value))
			{
				if(!Locked)
				{
					if(undoEnabled)
					{
						switch(undoOption)
						{
						case UndoOption.Normal:
						{
							// With Normal, a state change is recorded only while the undo manager
							// is recording, or while it is capturing this specific param. Force
							// always records one, and any other option, such as Skip, records
							// nothing.
							if(UndoManager.IsRecording || (UndoManager.IsCapturing && UndoManager.IsCapturingParam(this)))
							{
								UndoManager.RegisterStateChange(new ParamQuaternionStateChange(this, _value, value));
							}
							break;
						}
						case UndoOption.Force:
						{
							UndoManager.RegisterStateChange(new ParamQuaternionStateChange(this, _value, value));
							break;
						}
						}
					}

					_value = value;
                    // Must be set before SyncValueUIElements, otherwise RecalcValueAsAngles would
                    // keep showing the old angle strings.
                    _valueAsAnglesDirty = true;

                    SetNotDefaultValue(_value != _defaultValue);

                    SyncValueUIElements();

					// Event order is the base change event, then OnValueChanged, then exactly one
					// of the interactive or non-interactive events.
					if(doCallback)
					{
						_onChanged.Invoke(this);
						_onValueChanged.Invoke(this);
                        if(interactive)
                        {
                            _onValueChangedInteractive.Invoke(this);
                        }
                        else
                        {
                            _onValueChangedNonInteractive.Invoke(this);
                        }
					}
				}
				else
				{
                    SyncValueUIElements();
				}
			}
            else if(interactive)
            {
                SyncValueUIElements();
            }
		}
		/// <summary>
		/// Starts as identity; every constructor replaces it through Init(Quaternion).
		/// </summary>
		protected Quaternion _value = Quaternion.identity;
		public virtual Quaternion Value
		{
			get
			{
				return _value;
			}
			set
			{
				// Normal undo handling, callbacks on, non-interactive.
				InternalSetValue(value);
			}
		}
		public virtual Quaternion ValueNoUndo
		{
			get
			{
				return _value;
			}
			set
			{
				// Callbacks still fire; only undo registration is skipped.
				InternalSetValue(value, true, UndoOption.Skip);
			}
		}
		public virtual Quaternion ValueNoCallback
		{
			get
			{
				return _value;
			}
			set
			{
				// Undo still follows the Normal rule; only the events are suppressed.
				InternalSetValue(value, false);
			}
		}
        public virtual Quaternion ValueInteractive
        {
            get
            {
                return _value;
            }
            set
            {
                // The pre-check uses Quaternion's inequality operator, while InternalSetValue
                // applies its own IsQuaternionEqual check. The begin and end events fire only when
                // this first check sees a difference.
                if(_value != value)
                {
                    _onBeginInteractiveValueChange.Invoke(this);

                    if(useCustomInteractiveUndo)
                    {
                        InternalSetValue(value, true, UndoOption.Normal, true);
                    }
                    else
                    {
                        // Force makes each interactive assignment its own undo step, even when no
                        // recording is active.
                        InternalSetValue(value, true, UndoOption.Force, true);
                    }

                    _onEndInteractiveValueChange.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Invoked at the end of every SyncValueUIElements call, even when no texts or input fields
        /// are registered.
        /// </summary>
        protected UnityEvent<ParamQuaternion> onSyncValueUI = new UnityEvent<ParamQuaternion>();
        public UnityEvent<ParamQuaternion> OnSyncValueUI
        {
            get {return onSyncValueUI;}
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void RecalcValueAsAngles()
        {
            // Converts lazily: eulerAngles, in degrees, and the three "F2" strings are rebuilt
            // only after InternalSetValue marks them dirty. For example, an X angle of 90.456
            // becomes "90.46".
            if(_valueAsAnglesDirty)
            {
                _valueAsAngles = _value.eulerAngles;
                _valueAsAnglesXString = _valueAsAngles.x.ToString("F2");
                _valueAsAnglesYString = _valueAsAngles.y.ToString("F2");
                _valueAsAnglesZString = _valueAsAngles.z.ToString("F2");
                _valueAsAnglesDirty = false;
            }
        }

		/// <summary>
		/// Counts the registered angle texts and input fields across all six sets; sliders are not
		/// counted. At zero, SyncValueUIElements skips the Euler conversion entirely.
		/// </summary>
		protected int _valueUIElementsCount = 0;

        protected bool _valueAsAnglesDirty = true;
        protected Vector3 _valueAsAngles = Vector3.zero;
        /// <summary>
        /// These initial strings match the identity rotation; the dirty flag starts true, so the
        /// first use recomputes them anyway.
        /// </summary>
        protected string _valueAsAnglesXString = "0.00";
        protected string _valueAsAnglesYString = "0.00";
        protected string _valueAsAnglesZString = "0.00";
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void SyncValueUIElements()
        {
            // The angle conversion and text updates run only when some text or input field is
            // registered; the onSyncValueUI event fires in either case.
            if(_valueUIElementsCount > 0)
            {
                RecalcValueAsAngles();
                UIUtils.SetTextsValue(_valueAsAngleXTexts, _valueAsAnglesXString);
                UIUtils.SetTextsValue(_valueAsAngleYTexts, _valueAsAnglesYString);
                UIUtils.SetTextsValue(_valueAsAngleZTexts, _valueAsAnglesZString);
                // Input fields are updated without notification so that writing the text does not
                // trigger the edit handlers again.
                UIUtils.SetInputFieldsValueWithoutNotify(_valueAsAngleXInputFields, _valueAsAnglesXString);
                UIUtils.SetInputFieldsValueWithoutNotify(_valueAsAngleYInputFields, _valueAsAnglesYString);
                UIUtils.SetInputFieldsValueWithoutNotify(_valueAsAngleZInputFields, _valueAsAnglesZString);
            }   
            onSyncValueUI.Invoke(this);
        }

		protected HashSet<TMP_Text> _valueAsAngleXTexts;
		public void RegisterValueAsAngleXText(TMP_Text text)
		{
            // Recalculating first makes sure a newly registered text receives the current angle
            // string, not a stale cached one.
            RecalcValueAsAngles();
			UIUtils.RegisterText(ref _valueAsAngleXTexts, text, _valueAsAnglesXString);
			_valueUIElementsCount++;
		}
		public void DeregisterValueAsAngleXText(TMP_Text text)
		{
			UIUtils.DeregisterText(_valueAsAngleXTexts, text);
			// Each deregistration must pair with an earlier registration, or the element count
			// drifts and the UI refresh may be skipped or run needlessly.
			_valueUIElementsCount--;
		}
		protected HashSet<TMP_Text> _valueAsAngleYTexts;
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
		protected HashSet<TMP_Text> _valueAsAngleZTexts;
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

		protected HashSet<TMP_InputField> _valueAsAngleXInputFields;
		
		/// <summary>
		/// Parses the typed number as degrees and replaces only the X angle. RecalcValueAsAngles
		/// runs first so the Y and Z used in the rebuild match the current value. The rotation is
		/// rebuilt with Quaternion.Euler and assigned interactively: with cached angles (30, 0, 0),
		/// typing "45" assigns Euler(45, 0, 0).
		/// </summary>
		protected virtual void OnValueAsAngleXInputFieldEndEdit(string value)
		{
            if(float.TryParse(value, out float valueAsFloat))
            {
                RecalcValueAsAngles();
                _valueAsAngles.x = valueAsFloat;
                ValueInteractive = Quaternion.Euler(_valueAsAngles);
            }
            else
            {
                // Text that is not a number is not applied; resyncing writes the current angle
                // back over the invalid entry.
                SyncValueUIElements();
            }
		}

		public void RegisterValueAsAngleXInputField(TMP_InputField inputField)
		{
            RecalcValueAsAngles();
			// The field receives the current X string and the interactable state, and the end-edit
			// handler is attached; DeregisterValueAsAngleXInputField must pass the same handler so
			// it is detached.
			UIUtils.RegisterInputField(ref _valueAsAngleXInputFields, inputField, _valueAsAnglesXString, _interactable, 20, null, OnValueAsAngleXInputFieldEndEdit);
			_valueUIElementsCount++;
		}

		public void DeregisterValueAsAngleXInputField(TMP_InputField inputField)
		{
			UIUtils.DeregisterInputField(_valueAsAngleXInputFields, inputField, null, OnValueAsAngleXInputFieldEndEdit);
			_valueUIElementsCount--;
		}

		protected HashSet<TMP_InputField> _valueAsAngleYInputFields;

		protected virtual void OnValueAsAngleYInputFieldEndEdit(string value)
		{

            // Same flow as the X handler, but only the Y angle is replaced.
            if(float.TryParse(value, out float valueAsFloat))
            {
                RecalcValueAsAngles();
                _valueAsAngles.y = valueAsFloat;
                ValueInteractive = Quaternion.Euler(_valueAsAngles);
            }
            else
            {
                SyncValueUIElements();
            }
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
		
		protected HashSet<TMP_InputField> _valueAsAngleZInputFields;

		protected virtual void OnValueAsAngleZInputFieldEndEdit(string value)
		{
            // Same flow as the X handler, but only the Z angle is replaced.
            if(float.TryParse(value, out float valueAsFloat))
            {
                RecalcValueAsAngles();
                _valueAsAngles.z = valueAsFloat;
                ValueInteractive = Quaternion.Euler(_valueAsAngles);
            }
            else
            {
                SyncValueUIElements();
            }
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
		
		/// <summary>
		/// Set when a slider value changes before any pointer-down has been registered. The
		/// pointer-down that follows then only clears the flag instead of starting a second state
		/// change and a second begin event.
		/// </summary>
		protected bool _sliderClickValueChange = false;
		/// <summary>
		/// A single state change shared by all six rotate sliders; it is created at the start of a
		/// gesture and registered when the last slider is released.
		/// </summary>
		protected ParamQuaternionStateChange _stateChange;
		/// <summary>
		/// Sliders currently held down. A gesture begins when this set goes from empty to one
		/// slider and ends when it becomes empty again.
		/// </summary>
		protected HashSet<Slider> _draggingSliders = new HashSet<Slider>();
		
		/// <summary>
		/// Multiplier on rotation speed in CalcChange; 2 doubles the degrees per second at any
		/// slider position.
		/// </summary>
		public float adjustRate = 1f; 
		
		/// <summary>
		/// Latest slider positions, in the range -1 to 1; zero means no rotation about that axis.
		/// The coroutine reads them every frame.
		/// </summary>
		protected float _rotateLocalXValue = 0f;
		protected float _rotateLocalYValue = 0f;
		protected float _rotateLocalZValue = 0f;
		protected float _rotateGlobalXValue = 0f;
		protected float _rotateGlobalYValue = 0f;
		protected float _rotateGlobalZValue = 0f;
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected float CalcChange(float value)
		{
			// Squares the slider position but keeps its sign, so small deflections give fine
			// control, and scales by unscaled frame time so rotation continues when the time scale
			// is zero. At position 0.5, a frame of 1/60 s and rate 1: 0.25 × (1/60) × 50 ≈ 0.21
			// degrees per frame, about 12.5 degrees per second; at full deflection, 50 degrees per
			// second.
			return (Mathf.Sign(value) * Mathf.Pow(value, 2)) * Time.unscaledDeltaTime * 50f * adjustRate;
		}
		
		protected Coroutine _rotateValueCoroutine;
		/// <summary>
		/// Runs once per frame until OnEndValueRotateSliderDrag stops it. The change accumulators
		/// are cleared only when a frame actually changes the value, so increments too small to
		/// pass IsQuaternionEqual keep adding up until they are applied. An axis whose slider is at
		/// zero contributes nothing, even if its accumulator holds an earlier sum.
		/// </summary>
		protected IEnumerator RotateValue()
		{
			float localXChange = 0f;
			float localYChange = 0f;
			float localZChange = 0f;
			float globalXChange = 0f;
			float globalYChange = 0f;
			float globalZChange = 0f;
			
			while(true)
			{
				Quaternion q = _value;
                Quaternion qCopy = _value;
                Vector3 v = Vector3.zero;
                bool anyAxisChanged = false;
                if(_rotateLocalXValue != 0f)
                {
					localXChange += CalcChange(_rotateLocalXValue);
					v.x = localXChange;
                    anyAxisChanged = true;
                }
                if(_rotateLocalYValue != 0f)
                {
					localYChange += CalcChange(_rotateLocalYValue);
					v.y = localYChange;
                    anyAxisChanged = true;
                }
                if(_rotateLocalZValue != 0f)
                {
					localZChange += CalcChange(_rotateLocalZValue);
					v.z = localZChange;
                    anyAxisChanged = true;
                }
                if(anyAxisChanged)
                {
                    // Multiplying on the right applies the Euler rotation in the rotation's own
                    // frame, which gives rotation about local axes.
                    qCopy *= Quaternion.Euler(v.x, v.y, v.z);
                    // Normalizing after each multiplication keeps rounding errors from building up
                    // in the quaternion's length.
                    qCopy.Normalize();
                    v = Vector3.zero;
                }
				
                anyAxisChanged = false;
                if(_rotateGlobalXValue != 0f)
                {
					globalXChange += CalcChange(_rotateGlobalXValue);
					v.x = globalXChange;
                    anyAxisChanged = true;
                }
                if(_rotateGlobalYValue != 0f)
                {
					globalYChange += CalcChange(_rotateGlobalYValue);
					v.y = globalYChange;
                    anyAxisChanged = true;
                }
                if(_rotateGlobalZValue != 0f)
                {
					globalZChange += CalcChange(_rotateGlobalZValue);
					v.z = globalZChange;
                    anyAxisChanged = true;
                }
                if(anyAxisChanged)
                {
                    // The right-hand side is evaluated before the assignment, so the result is
                    // qCopy · qCopy⁻¹ · E · qCopy = E · qCopy. That is a left multiplication,
                    // which rotates about world axes.
                    qCopy *= Quaternion.Inverse(qCopy) * Quaternion.Euler(v.x, v.y, v.z) * qCopy;
                    qCopy.Normalize();
                }

                if(!IsQuaternionEqual(qCopy, q))
                {
                    localXChange = localYChange = localZChange = globalXChange = globalYChange = globalZChange = 0f;
					// Non-interactive with Normal undo, so each frame records a step only while a
					// recording is active; the undo step for the whole gesture comes from
					// _stateChange.
					InternalSetValue(qCopy, true, UndoOption.Normal);
                }

				yield return null;
			}
		}

		protected virtual void OnBeginValueRotateSliderDrag(Slider slider)
		{
			// Only the first slider pressed starts a gesture; pressing further sliders at the same
			// time joins the gesture already in progress.
			if(_draggingSliders.Count == 0)
			{
				if(_sliderClickValueChange)
				{
					_sliderClickValueChange = false;
				}
				else
				{
	                if(undoEnabled && !useCustomInteractiveUndo)
	                {
	                    _stateChange = new ParamQuaternionStateChange(this);
	                    _stateChange.CaptureBeginState();
	                }

                    _onBeginInteractiveValueChange.Invoke(this);
				}
			}

			// Added after the count check, so the check above sees how many sliders were held
			// before this one.
			_draggingSliders.Add(slider);
		}

		protected virtual void OnEndValueRotateSliderDrag(Slider slider)
		{
			_draggingSliders.Remove(slider);
			if(_draggingSliders.Count == 0)
			{
				if(_rotateValueCoroutine != null) 
				{
					// The coroutine was started on Set, so it must be stopped there.
					Set.StopCoroutine(_rotateValueCoroutine);
					_rotateValueCoroutine = null;
				}

	            // The gesture's state change is registered only when the value ended up different
	            // from where the gesture began.
	            if(undoEnabled && !useCustomInteractiveUndo && _stateChange.beginValue != _value)
	            {
	                _stateChange.CaptureEndState();
	                UndoManager.RegisterStateChange(_stateChange);
	            }

                _onEndInteractiveValueChange.Invoke(this);
			}
		}

		protected virtual void OnValueRotateLocalXSliderValueChanged(float value)
		{
			// A value change with no slider held, such as a click that moves the slider before its
			// pointer-down arrives, starts the gesture here; the flag tells
			// OnBeginValueRotateSliderDrag not to start it again.
			if(_draggingSliders.Count == 0)
			{
				_sliderClickValueChange = true;
                if(undoEnabled && !useCustomInteractiveUndo)
                {
                    _stateChange = new ParamQuaternionStateChange(this);
                    _stateChange.CaptureBeginState();
                }

                _onBeginInteractiveValueChange.Invoke(this);
			}

			// The coroutine reads this value every frame, so dragging only updates the number; the
			// rotation itself happens in RotateValue.
			_rotateLocalXValue = value;
			// At most one coroutine runs, and it is started only when Set exists and is active and
			// enabled; otherwise moving the slider changes nothing.
			if(_rotateValueCoroutine == null && Set != null && Set.isActiveAndEnabled) 
			{
				_rotateValueCoroutine = Set.StartCoroutine(RotateValue());
			}
		}
		protected HashSet<Slider> _valueRotateLocalXSnapbackSliders = null;
		public virtual void RegisterValueRotateLocalXSlider(SnapbackSlider slider)
		{
            // Starts at 0 with range -1 to 1, which matches the sign-preserving speed in
            // CalcChange. Pointer down and up go to the shared gesture handlers, which are used by
            // all six sliders.
            UIUtils.RegisterSlider(ref _valueRotateLocalXSnapbackSliders, slider, 0f, -1f, 1f, _interactable, OnValueRotateLocalXSliderValueChanged);
			slider.onPointerDown.AddListener(OnBeginValueRotateSliderDrag);
			slider.onPointerUp.AddListener(OnEndValueRotateSliderDrag);
		}
		public virtual void DeregisterValueRotateLocalXSlider(SnapbackSlider slider)
		{
			// Detaches the same value handler and pointer listeners that registration attached.
			UIUtils.DeregisterSlider(_valueRotateLocalXSnapbackSliders, slider, OnValueRotateLocalXSliderValueChanged);
			slider.onPointerDown.RemoveListener(OnBeginValueRotateSliderDrag);
			slider.onPointerUp.RemoveListener(OnEndValueRotateSliderDrag);
		}

		protected virtual void OnValueRotateLocalYSliderValueChanged(float value)
		{
			if(_draggingSliders.Count == 0)
			{
				_sliderClickValueChange = true;
                if(undoEnabled && !useCustomInteractiveUndo)
                {
                    _stateChange = new ParamQuaternionStateChange(this);
                    _stateChange.CaptureBeginState();
                }

                _onBeginInteractiveValueChange.Invoke(this);
			}

			_rotateLocalYValue = value;
			if(_rotateValueCoroutine == null && Set != null && Set.isActiveAndEnabled) 
			{
				_rotateValueCoroutine = Set.StartCoroutine(RotateValue());
			}
		}
		protected HashSet<Slider> _valueRotateLocalYSnapbackSliders = null;
		public virtual void RegisterValueRotateLocalYSlider(SnapbackSlider slider)
		{
            UIUtils.RegisterSlider(ref _valueRotateLocalYSnapbackSliders, slider, 0f, -1f, 1f, _interactable, OnValueRotateLocalYSliderValueChanged);
			slider.onPointerDown.AddListener(OnBeginValueRotateSliderDrag);
			slider.onPointerUp.AddListener(OnEndValueRotateSliderDrag);
		}
		public virtual void DeregisterValueRotateLocalYSlider(SnapbackSlider slider)
		{
			UIUtils.DeregisterSlider(_valueRotateLocalYSnapbackSliders, slider, OnValueRotateLocalYSliderValueChanged);
			slider.onPointerDown.RemoveListener(OnBeginValueRotateSliderDrag);
			slider.onPointerUp.RemoveListener(OnEndValueRotateSliderDrag);
		}

		protected virtual void OnValueRotateLocalZSliderValueChanged(float value)
		{
			if(_draggingSliders.Count == 0)
			{
				_sliderClickValueChange = true;
                if(undoEnabled && !useCustomInteractiveUndo)
                {
                    _stateChange = new ParamQuaternionStateChange(this);
                    _stateChange.CaptureBeginState();
                }

                _onBeginInteractiveValueChange.Invoke(this);
			}

			_rotateLocalZValue = value;
			if(_rotateValueCoroutine == null && Set != null && Set.isActiveAndEnabled) 
			{
				_rotateValueCoroutine = Set.StartCoroutine(RotateValue());
			}
		}
		protected HashSet<Slider> _valueRotateLocalZSnapbackSliders = null;
		public virtual void RegisterValueRotateLocalZSlider(SnapbackSlider slider)
		{
            UIUtils.RegisterSlider(ref _valueRotateLocalZSnapbackSliders, slider, 0f, -1f, 1f, _interactable, OnValueRotateLocalZSliderValueChanged);
			slider.onPointerDown.AddListener(OnBeginValueRotateSliderDrag);
			slider.onPointerUp.AddListener(OnEndValueRotateSliderDrag);
		}
		public virtual void DeregisterValueRotateLocalZSlider(SnapbackSlider slider)
		{
			UIUtils.DeregisterSlider(_valueRotateLocalZSnapbackSliders, slider, OnValueRotateLocalZSliderValueChanged);
			slider.onPointerDown.RemoveListener(OnBeginValueRotateSliderDrag);
			slider.onPointerUp.RemoveListener(OnEndValueRotateSliderDrag);
		}

		protected virtual void OnValueRotateGlobalXSliderValueChanged(float value)
		{
			if(_draggingSliders.Count == 0)
			{
				_sliderClickValueChange = true;
                if(undoEnabled && !useCustomInteractiveUndo)
                {
                    _stateChange = new ParamQuaternionStateChange(this);
                    _stateChange.CaptureBeginState();
                }

                _onBeginInteractiveValueChange.Invoke(this);
			}

			_rotateGlobalXValue = value;
			if(_rotateValueCoroutine == null && Set != null && Set.isActiveAndEnabled) 
			{
				_rotateValueCoroutine = Set.StartCoroutine(RotateValue());
			}
		}
		protected HashSet<Slider> _valueRotateGlobalXSnapbackSliders = null;
		public virtual void RegisterValueRotateGlobalXSlider(SnapbackSlider slider)
		{
            UIUtils.RegisterSlider(ref _valueRotateGlobalXSnapbackSliders, slider, 0f, -1f, 1f, _interactable, OnValueRotateGlobalXSliderValueChanged);
			slider.onPointerDown.AddListener(OnBeginValueRotateSliderDrag);
			slider.onPointerUp.AddListener(OnEndValueRotateSliderDrag);
		}
		public virtual void DeregisterValueRotateGlobalXSlider(SnapbackSlider slider)
		{
			UIUtils.DeregisterSlider(_valueRotateGlobalXSnapbackSliders, slider, OnValueRotateGlobalXSliderValueChanged);
			slider.onPointerDown.RemoveListener(OnBeginValueRotateSliderDrag);
			slider.onPointerUp.RemoveListener(OnEndValueRotateSliderDrag);
		}

		protected virtual void OnValueRotateGlobalYSliderValueChanged(float value)
		{
			if(_draggingSliders.Count == 0)
			{
				_sliderClickValueChange = true;
                if(undoEnabled && !useCustomInteractiveUndo)
                {
                    _stateChange = new ParamQuaternionStateChange(this);
                    _stateChange.CaptureBeginState();
                }

                _onBeginInteractiveValueChange.Invoke(this);
			}

			_rotateGlobalYValue = value;
			if(_rotateValueCoroutine == null && Set != null && Set.isActiveAndEnabled) 
			{
				_rotateValueCoroutine = Set.StartCoroutine(RotateValue());
			}
		}
		protected HashSet<Slider> _valueRotateGlobalYSnapbackSliders = null;
		public virtual void RegisterValueRotateGlobalYSlider(SnapbackSlider slider)
		{
            UIUtils.RegisterSlider(ref _valueRotateGlobalYSnapbackSliders, slider, 0f, -1f, 1f, _interactable, OnValueRotateGlobalYSliderValueChanged);
			slider.onPointerDown.AddListener(OnBeginValueRotateSliderDrag);
			slider.onPointerUp.AddListener(OnEndValueRotateSliderDrag);
		}
		public virtual void DeregisterValueRotateGlobalYSlider(SnapbackSlider slider)
		{
			UIUtils.DeregisterSlider(_valueRotateGlobalYSnapbackSliders, slider, OnValueRotateGlobalYSliderValueChanged);
			slider.onPointerDown.RemoveListener(OnBeginValueRotateSliderDrag);
			slider.onPointerUp.RemoveListener(OnEndValueRotateSliderDrag);
		}

		protected virtual void OnValueRotateGlobalZSliderValueChanged(float value)
		{
			if(_draggingSliders.Count == 0)
			{
				_sliderClickValueChange = true;
                if(undoEnabled && !useCustomInteractiveUndo)
                {
                    _stateChange = new ParamQuaternionStateChange(this);
                    _stateChange.CaptureBeginState();
                }

                _onBeginInteractiveValueChange.Invoke(this);
			}

			_rotateGlobalZValue = value;
			if(_rotateValueCoroutine == null && Set != null && Set.isActiveAndEnabled) 
			{
				_rotateValueCoroutine = Set.StartCoroutine(RotateValue());
			}
		}
		protected HashSet<Slider> _valueRotateGlobalZSnapbackSliders = null;
		public virtual void RegisterValueRotateGlobalZSlider(SnapbackSlider slider)
		{
            UIUtils.RegisterSlider(ref _valueRotateGlobalZSnapbackSliders, slider, 0f, -1f, 1f, _interactable, OnValueRotateGlobalZSliderValueChanged);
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
		/// Pushes the interactable state to every input field and all six slider sets; texts are
		/// display-only and are left as they are.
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
		
		#region Constructor
		
		protected override void Init()
		{
			// Base initialization runs first, then the tag shared by all quaternion params is
			// added.
			base.Init();
            // common tags to all Quaternion params
            AddTag("ParamQuaternion");
		}
		/// <summary>
		/// Sets the current and default values directly, bypassing InternalSetValue, so no undo,
		/// callbacks or UI sync happen and a new param starts at its default.
		/// </summary>
		protected void Init(Quaternion value)
		{
			_value = value;
			_defaultValue = value;
		}
		
		/// <summary>
		/// Creates an instance of the ParamQuaternion class.
		/// </summary>
		/// <param name="set">Set.</param>
		/// <param name="id">Identifier.</param>
		/// <param name="displayName">Display name.</param>
		/// <param name="value">Value.</param>
		/// <param name="level">Level associated with this Param.</param>
		public ParamQuaternion(ControllablesSet set, string id, string type, string displayName, Quaternion value, string groupName="", LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, groupName, level)
		{
			Init(value);
		}
		/// <summary>
		/// Same as the constructor above, but it also passes alternate group names and alsoAddToSet
		/// to the base class.
		/// </summary>
		public ParamQuaternion(ControllablesSet set, string id, string type, string displayName, Quaternion value, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, groupName, altGroupNames, alsoAddToSet, level)
		{
			Init(value);
		}
		/// <summary>
		/// Variant without a set; the value and default are initialized the same way.
		/// </summary>
		public ParamQuaternion(string id, string type, string displayName, Quaternion value, LevelOption level = LevelOption.Basic) : base(id, type, displayName, level)
		{
			Init(value);
		}
		/// <summary>
		/// Internal variant created from a container rather than a set.
		/// </summary>
		internal ParamQuaternion(ControllablesSetContainer container, string id, string type, string displayName, Quaternion value, LevelOption level = LevelOption.Basic) : base(container, id, type, displayName, level) 
		{
			Init(value);
		}
		#endregion Constructor
	}
}
