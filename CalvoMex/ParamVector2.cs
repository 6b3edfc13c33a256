using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using LiteDB;
using TMPro;
using UltimateUtilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Scripting;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using JSONNode = UltimateUtilities.JSONNode;

namespace CalvoMex
	{
	/// <summary>
	/// Undo record for one ParamVector2: the values before and after a change, plus the override
	/// state kept by the base type.
	/// </summary>
	public class ParamVector2StateChange : ParamStateChange
		{
		/// <summary>
		/// ParamVector2 that this StateChange refers to
		/// </summary>
		protected ParamVector2 _paramVector2;
		public Vector2 beginValue;
		public Vector2 endValue;

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		protected void ValidateParam()
			{
			// A disposed param is looked up again by path so undo still reaches a recreated param;
			// _paramVector2 is always recast from _param.
			if ( _param != null && _param.WasDisposed )
				{
				_param = ControllablesSetContainer.FindControllableAtPath( _paramPath ) as Param;
				if ( _param == null )
					{
					Debug.LogError( "ParamStateChange: ValidateParam: Param not found at path " + _paramPath );
					}
				}
			_paramVector2 = _param as ParamVector2;
			}

		public ParamVector2 ParamVector2 { get { return _paramVector2; } }

		public ParamVector2StateChange( ParamVector2 param ) : base( param )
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

		public ParamVector2StateChange( ParamVector2 param, Vector2 beginVal, Vector2 endVal ) : base( param )
			{
			_paramVector2 = param;
			beginValue = beginVal;
			endValue = endVal;
			}

		public override string ToString()
			{
			return "ParamVector2 State Change " + _paramPath + " " + beginValue.ToString( _paramVector2._precisionString ) + " -> " + endValue.ToString( _paramVector2._precisionString );
			}

		protected override void DoInternal()
			{
			ValidateParam();
			if ( _paramVector2 == null ) return;
			if ( _param.IsOverrideType ) _param.OverrideEnabled = endOverrideEnabled;
			_paramVector2.Value = endValue;
			}

		protected override void UndoInternal()
			{
			ValidateParam();
			if ( _paramVector2 == null ) return;
			if ( _param.IsOverrideType ) _param.OverrideEnabled = beginOverrideEnabled;
			_paramVector2.Value = beginValue;
			}

		/// <summary>
		/// Lerps per component, then Value rounds; (0, 0) to (1, 2) at t = 0.5 gives (0.5, 1). The
		/// override flag is not interpolated.
		/// </summary>
		public override void Interpolate( float t )
			{
			ValidateParam();
			if ( _paramVector2 == null ) return;
			_paramVector2.Value = Vector2.Lerp( beginValue, endValue, t );
			}
		}

	/// <summary>
	/// A Param Vector2 is a Param, with an addition of a value and a default value
	/// </summary>
	public class ParamVector2 : Param
		{
		#region Protected Variables

		/// <summary>
		/// This is the inner value of this Param Vector2.
		/// Always prefer to read and write this value using the inner Value property
		/// </summary>
		protected Vector2 _value = Vector2.zero;

		protected Vector2 _defaultValue;

		protected UnityEvent<ParamVector2> _onValueChanged               = new UnityEvent<ParamVector2>();
		protected UnityEvent<ParamVector2> _onValueChangedInteractive    = new UnityEvent<ParamVector2>();
		protected UnityEvent<ParamVector2> _onValueChangedNonInteractive = new UnityEvent<ParamVector2>();

		protected UnityEvent<ParamVector2> _onBeginInteractiveValueChange = new UnityEvent<ParamVector2>();
		protected UnityEvent<ParamVector2> _onEndInteractiveValueChange = new UnityEvent<ParamVector2>();

		#endregion

		#region Public Variables

		/// <summary>
		/// If true, will NOT register an automatic ParamStateChange for undo operations, allowing instead to handle custom undo for interactive changes
		/// </summary>
		public bool useCustomInteractiveUndo = false;

		#endregion

		#region Private and internal Variables

		protected bool _valueAsStringDirty = true;
		protected string _valueXAsString = "0.00";
		protected string _valueYAsString = "0.00";

		/// <summary>
		/// NEVER EVER EVER use this outside the library. Use Precision instead 
		/// </summary>
		protected int _precision = 3;
		/// <summary>
		/// NEVER EVER EVER use this outside the library. Use Precision instead 
		/// </summary>
		internal string _precisionString = "F3";

		#endregion
		
		#region UI

		protected int _valueUIElementsCount = 0;
		
		/// <summary>
		/// These are the registered Texts that will display the current value of this ParamVector
		/// </summary>
		protected HashSet<TMP_Text> _valueXTexts;

		/// <summary>
		/// These are the registered Texts that will display the current value of this ParamVector
		/// </summary>
		protected HashSet<TMP_Text> _valueYTexts;

		/// <summary>
		/// These are the registered InputFields that will display the current value of this ParamVector and allow to change it
		/// </summary>
		protected HashSet<TMP_InputField> _valueXInputFields;

		/// <summary>
		/// These are the registered InputFields that will display the current value of this ParamVector and allow to change it
		/// </summary>
		protected HashSet<TMP_InputField> _valueYInputFields;

		protected UnityEvent<ParamVector2> onSyncValueUI = new UnityEvent<ParamVector2>();

		public float adjustRate = 1f;

		protected bool _sliderClickValueChange;

		protected ParamVector2StateChange _stateChange;
		
		protected HashSet<Slider> _draggingSliders = new HashSet<Slider>();
		
		protected float _xAdjustValue;
		
		protected float _yAdjustValue;
		
		protected Coroutine _adjustValueCoroutine;

		/// <summary>
		/// These are the registered AdjustSliders that will allow to change the value of this ParamVector
		/// </summary>
		protected HashSet<Slider> _valueXAdjustSnapbackSliders;

		/// <summary>
		/// These are the registered AdjustSliders that will allow to change the value of this ParamVector
		/// </summary>
		protected HashSet<Slider> _valueYAdjustSnapbackSliders;

		#endregion

		#region API

		public override int ValueType => ValueTypeVector2;

		/// <summary>
		/// Gets a duplicate of the current state, to be kept as a reference for undo
		/// </summary>
		/// <returns></returns>
		public override StateChange GetInstantStateChange() => new ParamVector2StateChange( this, _value, _value );

		protected override JSONClass InternalStoreJSON()
			{
			JSONClass jc = base.InternalStoreJSON();
			JSONClass jc2 = new JSONClass();
			// Stored as an object with x and y keys under "value".
			jc2[ "x" ].AsFloat = _value.x;
			jc2[ "y" ].AsFloat = _value.y;

			jc[ "value" ] = jc2;
			return jc;
			}

		protected override BsonDocument InternalStoreBSON()
			{
			BsonDocument bd = base.InternalStoreBSON();
			// Stored as a two-element [x, y] array; restore accepts exactly two elements and
			// treats any other count as missing.
			BsonArray ba = new BsonArray() {_value.x, _value.y};
			bd[ "value" ] = ba;
			return bd;
			}

		protected override void InternalRestoreFromJSON( JSONClass jc, bool setMissingToDefault )
			{
			base.InternalRestoreFromJSON( jc, setMissingToDefault );
			// A missing or non-object value keeps the current value unless setMissingToDefault is
			// set. Restoring goes through Value, so the value is rounded, fires callbacks and
			// registers undo if recording.
			if ( jc != null && jc[ "value" ] != null )
				{
				JSONClass jc2 = jc[ "value" ].AsObject;
				if ( jc2 != null )
					{
					Vector2 value = Vector2.zero;
					value.x = jc2[ "x" ].AsFloat;
					value.y = jc2[ "y" ].AsFloat;

					// We don't want to push to Set in case this is a container used for preloading
					Value = value;
					}
				else
					{
					if ( setMissingToDefault ) Value = _defaultValue;
					}
				}
			else
				{
				if ( setMissingToDefault ) Value = _defaultValue;
				}
			}

		protected override void InternalRestoreFromBSON( BsonDocument bd, bool setMissingToDefault )
			{
			base.InternalRestoreFromBSON( bd, setMissingToDefault );
			if ( bd != null && bd.ContainsKey( "value" ) )
				{
				BsonArray ba = bd[ "value" ].AsArray;
				if ( ba != null && ba.Count == 2 )
					{
					Vector2 value = Vector2.zero;
					// BSON numbers are read as double and narrowed back to float.
					value.x = (float)ba[ 0 ].AsDouble;
					value.y = (float)ba[ 1 ].AsDouble;
					// We don't want to push to Set in case this is a container used for preloading
					Value = value;
					}
				else
					{
					if ( setMissingToDefault ) Value = _defaultValue;
					}
				}
			else
				{
				if ( setMissingToDefault ) Value = _defaultValue;
				}
			}

		/// <summary>
		/// Permanently sets the current value as default for this ParamVector. Useful for Params that have their value set at initialisation
		/// </summary>
		public override void SetDefaultFromCurrent()
			{
			DefaultValue = _value;
			}

		/// <summary>
		/// Resets the value to default
		/// </summary>
		public override void SetValueToDefault()
			{
			Value = _defaultValue;
			if ( _isOverrideType ) OverrideEnabled = _defaultOverrideEnabled;
			}

		/// <summary>
		/// Resets the value to default in an interactive, immediate way
		/// </summary>
		public override void SetValueToDefaultInteractive()
			{
			// For override types the value and the override flag change under one state change, so
			// one undo reverts both. Nothing is registered when both already match their defaults.
			if ( _isOverrideType && !useCustomInteractiveUndo )
				{
				if ( _value != _defaultValue || _overrideEnabled != _defaultOverrideEnabled )
					{
					ParamVector2StateChange sc = new ParamVector2StateChange( this );
					sc.CaptureBeginState();
					Value = _defaultValue;
					OverrideEnabled = _defaultOverrideEnabled;
					sc.CaptureEndState();
					UndoManager.RegisterStateChange( sc );
					}
				}
			else
				{
				// This branch resets only the value, never the override flag.
				ValueInteractive = _defaultValue;
				}
			}

		/// <summary>
		/// Default value
		/// </summary>
		public virtual Vector2 DefaultValue
			{
			get { return _defaultValue; }
			set
				{
				// The default is kept at the current precision; the not-default flag is refreshed
				// only when the rounded default really changes.
				var v = Round( value, _precision );
				if ( _defaultValue != v )
					{
					_defaultValue = v;
					SetNotDefaultValue( _value != _defaultValue );
					}
				}
			}

		/// <summary>
		///  Event invoked every time the ParamVector2 value changes
		/// </summary>
		public UnityEvent<ParamVector2> OnValueChanged { get { return _onValueChanged; } }

		/// <summary>
		/// Event invoked every time the ParamVector2 value changes interactively (aka when the user drags an adjust slider or writes values in a string input)
		/// </summary>
		public UnityEvent<ParamVector2> OnValueChangedInteractive { get { return _onValueChangedInteractive; } }

		/// <summary>
		/// Event invoked every time the ParamVector2 value changes NOT interactively
		/// </summary>
		public UnityEvent<ParamVector2> OnValueChangedNonInteractive { get { return _onValueChangedNonInteractive; } }

		/// <summary>
		/// Event invoked when an interactive value change starts
		/// </summary>
		public UnityEvent<ParamVector2> OnBeginInteractiveValueChange { get { return _onBeginInteractiveValueChange; } }

		/// <summary>
		/// Event invoked when an interactive value change ends
		/// </summary>
		public UnityEvent<ParamVector2> OnEndInteractiveValueChange { get { return _onEndInteractiveValueChange; } }

		/// <summary>
		/// AwayFromZero rounds halves outward: 0.5 at precision 0 gives 1 and -2.5 gives -3, where
		/// banker's rounding would give 0 and -2.
		/// </summary>
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static Vector2 Round( Vector2 value, int precision )
			{
			Vector2 out_value;
			out_value.x = (float)System.Math.Round( value.x, precision, MidpointRounding.AwayFromZero );
			out_value.y = (float)System.Math.Round( value.y, precision, MidpointRounding.AwayFromZero );
			return out_value;
			}

		/// <summary>
		/// The rounded value is what gets compared, so input that rounds to the current value
		/// changes nothing and fires no callbacks. The undo entry is built before _value is
		/// overwritten because it reads the old value.
		/// </summary>
		protected virtual void InternalSetValue( Vector2 value, bool doCallback = true, Controllable.UndoOption undoOption = Controllable.UndoOption.Normal, bool interactive = false )
			{
			var v = Round( value, _precision );
			if ( _value != v )
				{
				if ( !Locked )
					{
					// Undo/Redo handling
					if ( undoEnabled )
						{
						switch ( undoOption )
							{
						// Registers only while the UndoManager is recording or capturing this
						// param; otherwise the change leaves no undo entry.
						case UndoOption.Normal:
							// Normal change, register undo/redo
							if ( UndoManager.IsRecording || ( UndoManager.IsCapturing && UndoManager.IsCapturingParam( this ) ) )
								UndoManager.RegisterStateChange( new ParamVector2StateChange( this, _value, v ) );
							break;
						case UndoOption.Force:
							// Custom undo/redo. Register but do not check for capturing, as we want this to happen consistently from the beginning
							UndoManager.RegisterStateChange( new ParamVector2StateChange( this, _value, v ) );
							break;
						case UndoOption.Skip:
							// No register, skipping undo/redo
							break;
							}
						}
					_value = v;
					_valueAsStringDirty = true;
					SetNotDefaultValue( _value != _defaultValue );
					SyncValueUIElements();
					// State and UI are updated before any listener runs, so listeners read the new
					// value.
					if ( doCallback )
						{
						_onChanged.Invoke( this );
						_onValueChanged.Invoke( this );
						if ( interactive ) _onValueChangedInteractive.Invoke( this );
						else _onValueChangedNonInteractive.Invoke( this );
						}
					}
				else
					{
					// A locked param keeps its value, but the UI is resynced so a field holding
					// rejected text shows the current value again.
					SyncValueUIElements();
					return;
					}
					// Locked
				}
			else
				{
				// Example: with x at 1.235 and precision 3, a typed 1.23456 rounds to the same
				// value, so nothing is stored, yet the field is rewritten to 1.235.
				if ( interactive && value != v ) // Anyway sync in case the given variable doesn't correspond with the real rounded value (like -0)
					{
					SyncValueUIElements();
					}
				}
			}

		/// <summary>
		/// Value of this Param.
		/// Will call the callback and register undo/redo operations
		/// </summary>
		public virtual Vector2 Value
			{
			get { return _value; }
			set { InternalSetValue( value ); }
			}

		/// <summary>
		/// Value of this Param.
		/// Will call the callback and will NOT register undo/redo operations
		/// </summary>
		public virtual Vector2 ValueNoUndo
			{
			get { return _value; }
			set { InternalSetValue( value, true, UndoOption.Skip );}
			}

		/// <summary>
		/// Value of this Param.
		/// Will NOT call the callback and register undo/redo operations
		/// </summary>
		public virtual Vector2 ValueNoCallback
			{
			get { return _value; }
			set { InternalSetValue( value, false );}
			}

		/// <summary>
		/// Value of this Param.
		/// Will call interactive callbacks and register undo/redo operations if using an implicit undo handling (some derived types require custom undo/redo handling) 
		/// </summary>
		public virtual Vector2 ValueInteractive
			{
			get { return _value; }
			set
				{
				// The unrounded input is compared here, so the begin and end events fire even when
				// rounding makes the set a no-op.
				if ( _value != value )
					{
					_onBeginInteractiveValueChange.Invoke( this );
					// Custom undo uses Normal, which registers only while recording or capturing;
					// otherwise Force makes each interactive change its own undo step.
					if ( useCustomInteractiveUndo ) InternalSetValue( value, true, undoOption: UndoOption.Normal, true );
					else InternalSetValue( value, true, undoOption: UndoOption.Force, true ); // Registering Undo/Redo in case not using custom set for interactive
					_onEndInteractiveValueChange.Invoke( this );
					}
				}
			}

		public virtual int Precision
			{
			get { return _precision; }
			set
				{
				// The format string is updated before the default and the value are rounded again.
				// Lowering precision loses digits for good: 1.235 at precision 3 becomes 1.2 at
				// precision 1 and stays 1.2 if precision is raised again. Math.Round accepts only
				// 0 to 15 digits.
				if ( _precision != value )
					{
					_precision = value;
					_precisionString = "F" + _precision;
					_valueAsStringDirty = true;
					DefaultValue = _defaultValue;
					// Goes through the normal setter, so a value changed by rounding again fires
					// callbacks and may register undo.
					InternalSetValue( _value );
					}
				}
			}

		public UnityEvent<ParamVector2> OnSyncValueUI { get { return onSyncValueUI; } }

		/// <summary>
		/// Strings are rebuilt only after something marks them dirty. Formatting uses the current
		/// culture, as does float.TryParse in the input handlers.
		/// </summary>
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		protected void RecalcValueAsString()
			{
			if ( _valueAsStringDirty )
				{
				_valueXAsString = _value.x.ToString( _precisionString );
				_valueYAsString = _value.y.ToString( _precisionString );
				_valueAsStringDirty = false;
				}
			}

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		protected void SyncValueUIElements()
			{
			// One counter covers X and Y texts and input fields; sliders are not counted. Each
			// register needs exactly one deregister, since the counter moves whatever the sets
			// contain.
			if ( _valueUIElementsCount > 0 )
				{
				RecalcValueAsString();
				UIUtils.SetTextsValue( _valueXTexts, _valueXAsString );
				UIUtils.SetTextsValue( _valueYTexts, _valueYAsString );
				UIUtils.SetInputFieldsValueWithoutNotify( _valueXInputFields, _valueXAsString );
				UIUtils.SetInputFieldsValueWithoutNotify( _valueYInputFields, _valueYAsString );
				}
			onSyncValueUI.Invoke( this );
			}
		
		public virtual void RegisterValueXText( TMP_Text text )
			{
			RecalcValueAsString();
			UIUtils.RegisterText( ref _valueXTexts, text, _valueXAsString );
			_valueUIElementsCount++;
			}

		public virtual void DeregisterValueXText( TMP_Text text )
			{
			UIUtils.DeregisterText( _valueXTexts, text );
			_valueUIElementsCount--;
			}
		
		public virtual void RegisterValueYText( TMP_Text text )
			{
			RecalcValueAsString();
			UIUtils.RegisterText( ref _valueYTexts, text, _valueYAsString );
			_valueUIElementsCount++;
			}
		
		public virtual void DeregisterValueYText( TMP_Text text )
			{
			UIUtils.DeregisterText( _valueYTexts, text );
			_valueUIElementsCount--;
			}

		/// <summary>
		/// The parsed x is combined with the current y and set through ValueInteractive, so
		/// rounding, undo and interactive events apply. Unparsable text resyncs the field.
		/// </summary>
		protected virtual void OnValueXInputFieldValueChanged( string value )
			{
			if ( float.TryParse( value, out var f ) )
				{
				var v = _value;
				v.x = f;
				ValueInteractive = v;
				}
			else
				{
				SyncValueUIElements();
				}
			}
		
		public virtual void RegisterValueXInputField( TMP_InputField inputField )
			{
			RecalcValueAsString();
			UIUtils.RegisterInputField( ref _valueXInputFields, inputField, _valueXAsString, _interactable, onEndEditCallback: OnValueXInputFieldValueChanged );
			_valueUIElementsCount++;
			}

		public virtual void DeregisterValueXInputField( TMP_InputField inputField )
			{
			UIUtils.DeregisterInputField( _valueXInputFields, inputField, onEndEditCallback: OnValueXInputFieldValueChanged );
			_valueUIElementsCount--;
			}
		
		protected virtual void OnValueYInputFieldValueChanged( string value )
			{
			if ( float.TryParse( value, out var f ) )
				{
				var v = _value;
				v.y = f;
				ValueInteractive = v;
				}
			else
				{
				SyncValueUIElements();
				}
			}
		
		public virtual void RegisterValueYInputField( TMP_InputField inputField )
			{
			RecalcValueAsString();
			UIUtils.RegisterInputField( ref _valueYInputFields, inputField, _valueYAsString, _interactable, onEndEditCallback: OnValueYInputFieldValueChanged );
			_valueUIElementsCount++;
			}

		public virtual void DeregisterValueYInputField( TMP_InputField inputField )
			{
			UIUtils.DeregisterInputField( _valueYInputFields, inputField, onEndEditCallback: OnValueYInputFieldValueChanged );
			_valueUIElementsCount--;
			}
		
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		protected float CalcChange( float value )
			{
			// The squared slider position keeps its sign, so small deflections move slowly.
			// Example: position 0.5, a 0.016 s frame, adjustRate 1 and precision 3 give 0.25 ×
			// 0.016 × 2000 / 1000 = 0.008 per frame; at precision 0 there is no division, giving
			// 8.
			float change = Mathf.Sign( value ) * Mathf.Pow( value, 2 ) * Time.unscaledDeltaTime * 2000 * adjustRate;
			if ( _precision > 0 ) change /= (float)System.Math.Pow( 10, _precision );
			return change;
			}

		/// <summary>
		/// Runs every frame until OnEndValueAdjustSliderDrag stops it; the loop never exits by
		/// itself. Change builds up per axis across frames, so steps smaller than half a precision
		/// unit are not rounded away every frame.
		/// </summary>
		protected IEnumerator AdjustValue()
			{
			float xChange = 0;
			float yChange = 0;
			while ( true )
				{
				var currentValue = _value;

				var newValue = _value;
				if ( _xAdjustValue != 0 )
					{
					xChange += CalcChange( _xAdjustValue );
					newValue.x += xChange;
					}
				if ( _yAdjustValue != 0 )
					{
					yChange += CalcChange( _yAdjustValue );
					newValue.y += yChange;
					}

				// We can safely skip undo here, as it's handled separately for interactive changes
				InternalSetValue( newValue, undoOption: UndoOption.Skip, interactive: true );

				// An axis that really moved starts building up again from zero; one still held
				// back by rounding keeps growing until it crosses a rounding step.
				if ( _value.x != currentValue.x ) xChange = 0;
				if ( _value.y != currentValue.y ) yChange = 0;

				yield return null;
				}
			}
		
		/// <summary>
		/// Only the first held slider opens an interaction. If a value change already opened it
		/// before pointer down, the flag is consumed instead of opening a second one.
		/// </summary>
		protected virtual void OnBeginValueAdjustSliderDrag( Slider slider )
			{
			if ( _draggingSliders.Count == 0 )
				{
				if ( _sliderClickValueChange )
					{
					_sliderClickValueChange = false;
					}
				else
					{
					if ( undoEnabled && !useCustomInteractiveUndo )
						{
						_stateChange = new ParamVector2StateChange( this );
						_stateChange.CaptureBeginState();
						}
					_onBeginInteractiveValueChange.Invoke( this );
					}
				}
			_draggingSliders.Add( slider );
			}

		/// <summary>
		/// Releasing the last held slider stops the coroutine and registers one undo entry for the
		/// whole drag, only when the value differs from its start.
		/// </summary>
		protected virtual void OnEndValueAdjustSliderDrag( Slider slider )
			{
			_draggingSliders.Remove( slider );
			if ( _draggingSliders.Count == 0 )
				{
				if ( _adjustValueCoroutine != null )
					{
					Set.StopCoroutine( _adjustValueCoroutine );
					_adjustValueCoroutine = null;
					}

				if ( undoEnabled && !useCustomInteractiveUndo && _stateChange.beginValue != _value )
					{
					_stateChange.CaptureEndState();
					UndoManager.RegisterStateChange( _stateChange );
					}

				_onEndInteractiveValueChange.Invoke( this );
				}
			}

		/// <summary>
		/// A value change with no slider held opens the interaction itself and sets the flag so the
		/// pointer down that follows does not open another.
		/// </summary>
		protected virtual void OnValueXAdjustSliderValueChanged( float value )
			{
			if ( _draggingSliders.Count == 0 )
				{
				_sliderClickValueChange = true;

				if ( undoEnabled && !useCustomInteractiveUndo )
					{
					_stateChange = new ParamVector2StateChange( this );
					_stateChange.CaptureBeginState();
					}

				_onBeginInteractiveValueChange.Invoke( this );
				}

			// The slider position, from -1 to 1, is an adjust speed, not the value.
			_xAdjustValue = value;
			// One coroutine serves both axes. It starts only while Set is active, since Unity
			// cannot run coroutines on an inactive object; otherwise the position is stored but
			// nothing moves.
			if ( _adjustValueCoroutine == null && Set != null && Set.isActiveAndEnabled )
				{
				_adjustValueCoroutine = Set.StartCoroutine( AdjustValue() );
				}
			}

		public virtual void RegisterValueXAdjustSlider( SnapbackSlider slider )
			{
			UIUtils.RegisterSlider( ref _valueXAdjustSnapbackSliders, slider, 0, -1, 1, _interactable, OnValueXAdjustSliderValueChanged );
			slider.onPointerDown.AddListener( OnBeginValueAdjustSliderDrag );
			slider.onPointerUp.AddListener( OnEndValueAdjustSliderDrag );
			}

		public virtual void DeregisterValueXAdjustSlider( SnapbackSlider slider )
			{
			UIUtils.DeregisterSlider( _valueXAdjustSnapbackSliders, slider, OnValueXAdjustSliderValueChanged );
			slider.onPointerDown.RemoveListener( OnBeginValueAdjustSliderDrag );
			slider.onPointerUp.RemoveListener( OnEndValueAdjustSliderDrag );
			}
		
		protected virtual void OnValueYAdjustSliderValueChanged( float value )
			{
			if ( _draggingSliders.Count == 0 )
				{
				_sliderClickValueChange = true;

				if ( undoEnabled && !useCustomInteractiveUndo )
					{
					_stateChange = new ParamVector2StateChange( this );
					_stateChange.CaptureBeginState();
					}

				_onBeginInteractiveValueChange.Invoke( this );
				}

			_yAdjustValue = value;
			if ( _adjustValueCoroutine == null && Set != null && Set.isActiveAndEnabled )
				{
				_adjustValueCoroutine = Set.StartCoroutine( AdjustValue() );
				}
			}

		public virtual void RegisterValueYAdjustSlider( SnapbackSlider slider )
			{
			UIUtils.RegisterSlider( ref _valueYAdjustSnapbackSliders, slider, 0, -1, 1, _interactable, OnValueYAdjustSliderValueChanged );
			slider.onPointerDown.AddListener( OnBeginValueAdjustSliderDrag );
			slider.onPointerUp.AddListener( OnEndValueAdjustSliderDrag );
			}

		public virtual void DeregisterValueYAdjustSlider( SnapbackSlider slider )
			{
			UIUtils.DeregisterSlider( _valueYAdjustSnapbackSliders, slider, OnValueYAdjustSliderValueChanged );
			slider.onPointerDown.RemoveListener( OnBeginValueAdjustSliderDrag );
			slider.onPointerUp.RemoveListener( OnEndValueAdjustSliderDrag );
			}
		
		/// <summary>
		/// Texts only display, so only input fields and sliders follow the interactable state.
		/// </summary>
		protected override void SyncInteractable()
			{
			base.SyncInteractable();
			UIUtils.SetInputFieldsInteractable( _valueXInputFields, _interactable );
			UIUtils.SetInputFieldsInteractable( _valueYInputFields, _interactable );
			UIUtils.SetSlidersInteractable( _valueXAdjustSnapbackSliders, _interactable );
			UIUtils.SetSlidersInteractable( _valueYAdjustSnapbackSliders, _interactable );
			}

		#endregion

		#region Private Methods

		protected override void Init()
			{
			base.Init();
			AddTag( "ParamVector2" );
			}

		/// <summary>
		/// Fields are written directly, bypassing InternalSetValue, so construction fires no
		/// callbacks and registers no undo.
		/// </summary>
		protected void Init( Vector2 value, int precision )
			{
			_precision = precision;
			_precisionString = "F" + _precision;
			Vector2 vr = Round( value, _precision );
			_value = vr;
			_defaultValue = vr;
			}

		#endregion

		#region Constructors

		#region Instance Constructors

		/// <summary>
		/// Creates a new Param
		/// </summary>
		public ParamVector2( ControllablesSet set, string id, string type, string displayName, Vector2 value, int precision = 3, string groupName = "", LevelOption level = LevelOption.Basic ) :
			base( set, id, type, displayName, groupName, level )
			{
			Init( value, precision );
			}

		/// <summary>
		/// Creates a new Param
		/// </summary>
		public ParamVector2( ControllablesSet set, string id, string type, string displayName, Vector2 value, int precision, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic ) :
			base( set, id, type, displayName, groupName, altGroupNames, alsoAddToSet, level )
			{
			Init( value, precision );
			}

		/// <summary>
		/// Creates a new Param
		/// </summary>
		public ParamVector2( string id, string type, string displayName, Vector2 value, int precision = 3, LevelOption level = LevelOption.Basic ) :
			base( id, type, displayName, level )
			{
			Init( value, precision );
			}

		/// <summary>
		/// Creates a new Param
		/// </summary>
		internal ParamVector2( ControllablesSetContainer container, string id, string type, string displayName, Vector2 value, int precision = 3, LevelOption level = LevelOption.Basic ) :
			base( container, id, type, displayName, level )
			{
			Init( value, precision );
			}

		#endregion

		#endregion
		}
	}
