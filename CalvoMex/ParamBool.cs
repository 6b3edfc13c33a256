/*
 * Holds a controllable boolean with a default, sending every write through InternalSetValue, which
 * handles locking, undo registration, the not-default flag, syncing of registered toggles and
 * indicators, and change events. Value, ValueNoUndo, ValueNoCallback and ValueInteractive differ
 * in the options they pass; ValueInteractive also brackets the change with begin and end events
 * and builds its own undo step. Registered toggles call back into ValueInteractive through
 * SetValue, and the value is saved and restored under the "value" key in JSON and BSON.
 */
using LiteDB;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UltimateUtilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CalvoMex
{
	/// <summary>
	/// Represents a boolean value that is controllable. Can be used for basic on/off value.
	/// </summary>
	public class ParamBool : Param
	{
		#region Members

		protected UnityEvent<ParamBool> _onValueChanged = new UnityEvent<ParamBool>();
		protected UnityEvent<ParamBool> _onValueChangedInteractive = new UnityEvent<ParamBool>();
		protected UnityEvent<ParamBool> _onValueChangedNonInteractive = new UnityEvent<ParamBool>();
		protected UnityEvent<ParamBool, bool> _onBeginInteractiveValueChange = new UnityEvent<ParamBool, bool>();
		protected UnityEvent<ParamBool> _onEndInteractiveValueChange = new UnityEvent<ParamBool>();
		/// <summary>
		/// Raised at the end of every SyncValueUIElements call, even when no toggles or indicators
		/// are registered.
		/// </summary>
		protected UnityEvent<ParamBool> onSyncValueUI = new UnityEvent<ParamBool>();

		protected bool _defaultValue;

		/// <summary>
		/// Used in effects and specific processes where you want to customize the interactive undo behaviour.
		/// By setting this to true, you are responsible to make sure that you supply the correct add-on statechanges as required.
		/// </summary>
		public bool useCustomInteractiveUndo;

		protected bool _value;

		/// <summary>
		/// Counts register calls across all three sets and is decremented by each deregister call.
		/// While it is zero, SyncValueUIElements skips the UIUtils updates.
		/// </summary>
		protected int _valueUIElementsCount;
		protected HashSet<Toggle> _valueToggles;
		protected HashSet<RectTransform> _valueIndicators;
		/// <summary>
		/// These indicators are driven by the inverted value, so they show when the bool is false.
		/// </summary>
		protected HashSet<RectTransform> _negativeValueIndicators;

		#endregion

		#region Methods

		#region Methods overriden from Param

		public override int ValueType => ValueTypeBool;

		public override StateChange GetInstantStateChange()
		{
			// Begin and end are both the current value, so doing or undoing this change restores
			// the value as it is now.
			return new ParamBoolStateChange(this, _value, _value);
		}

		protected override JSONClass InternalStoreJSON()
		{
			JSONClass jc = base.InternalStoreJSON();
			jc["value"].AsBool = _value;
			return jc;
		}

		protected override BsonDocument InternalStoreBSON()
		{
			BsonDocument bd = base.InternalStoreBSON();
			bd["value"] = _value;
			return bd;
		}

		protected override void InternalRestoreFromJSON(JSONClass jc, bool setMissingToDefault)
		{
			base.InternalRestoreFromJSON(jc, setMissingToDefault);

			// A present key is applied through Value and so takes the normal set path. A missing
			// key or a null jc resets to the default only when setMissingToDefault is true;
			// otherwise the value is left alone.
			if (jc != null && jc["value"] != null)
			{
				Value = jc["value"].AsBool;
			}
			else
			{
				if (setMissingToDefault)
					Value = _defaultValue;
			}
		}

		protected override void InternalRestoreFromBSON(BsonDocument bd, bool setMissingToDefault)
		{
			base.InternalRestoreFromBSON(bd, setMissingToDefault);

			if (bd != null && bd.ContainsKey("value"))
			{
				Value = bd["value"].AsBoolean;
			}
			else
			{
				if (setMissingToDefault)
					Value = _defaultValue;
			}
		}

		public override void SetDefaultFromCurrent()
		{
			DefaultValue = _value;
		}

		public override void SetValueToDefault()
		{
			Value = _defaultValue;
			if(_isOverrideType)
				OverrideEnabled = _defaultOverrideEnabled;
		}

		public override void SetValueToDefaultInteractive()
		{
			// For override types, the value and override flag are captured together in one state
			// change, so a single undo reverts both. Nothing is registered when both already match
			// their defaults.
			if(_isOverrideType && !useCustomInteractiveUndo && undoEnabled)
			{
				if(_value != _defaultValue || _overrideEnabled != _defaultOverrideEnabled)
				{
					ParamBoolStateChange state = new ParamBoolStateChange(this);
					state.CaptureBeginState();

					Value = _defaultValue;
					OverrideEnabled = _defaultOverrideEnabled;

					state.CaptureEndState();
					UndoManager.RegisterStateChange(state);
				}
			}
			else
			{
				ValueInteractive = _defaultValue;
				if(_isOverrideType)
					OverrideEnabled = _defaultOverrideEnabled;
			}
		}

		#endregion

		#region Public properties

		public virtual bool DefaultValue
		{
			get => _defaultValue;
			set
			{
				if (_defaultValue != value)
				{
					_defaultValue = value;
					SetNotDefaultValue(_value != _defaultValue);
				}
			}
		}

		public UnityEvent<ParamBool> OnValueChanged => _onValueChanged;
		public UnityEvent<ParamBool> OnValueChangedInteractive => _onValueChangedInteractive;
		public UnityEvent<ParamBool> OnValueChangedNonInteractive => _onValueChangedNonInteractive;
		public UnityEvent<ParamBool, bool> OnBeginInteractiveValueChange => _onBeginInteractiveValueChange;
		public UnityEvent<ParamBool> OnEndInteractiveValueChange => _onEndInteractiveValueChange;

		protected virtual void InternalSetValue(bool value, bool doCallback = true, UndoOption undoOption = UndoOption.Normal, bool interactive = false)
		{
			// A write that matches the stored value does nothing: no UI sync and no events.
			if (_value != value)
			{
				// When Locked, the value is kept and only the UI is resynced, so a clicked toggle
				// shows the unchanged value again.
				if(!Locked)
				{
					if(undoEnabled)
					{
						// Normal registers only while the UndoManager is recording or capturing
						// this parameter. Force always registers, and Skip registers nothing.
						switch(undoOption)
						{
							case UndoOption.Normal:
								if (UndoManager.IsRecording || (UndoManager.IsCapturing && UndoManager.IsCapturingParam(this)))
									UndoManager.RegisterStateChange(new ParamBoolStateChange(this, _value, value));
								break;
							case UndoOption.Force:
								UndoManager.RegisterStateChange(new ParamBoolStateChange(this, _value, value));
								break;
						}
					}

					// The value is stored before syncing and callbacks, so listeners read the new
					// value. Events fire in this order: base _onChanged, then _onValueChanged,
					// then either the interactive or the non-interactive event.
					_value = value;
					SetNotDefaultValue(_value != _defaultValue);

					SyncValueUIElements();
					if(doCallback)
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
				{
					SyncValueUIElements();
				}
			}
		}

		public virtual bool Value
		{
			get => _value;
			set => InternalSetValue(value);
		}

		public virtual bool ValueNoUndo
		{
			get => _value;
			set => InternalSetValue(value, true, UndoOption.Skip);
		}

		public virtual bool ValueNoCallback
		{
			get => _value;
			set => InternalSetValue(value, false);
		}

		public virtual bool ValueInteractive
		{
			get => _value;
			set
			{
				// The begin and end events fire only on a real change, and the begin event
				// receives the new value before it is applied.
				if (_value != value)
				{
					_onBeginInteractiveValueChange.Invoke(this, value);

					if (useCustomInteractiveUndo)
					{
						InternalSetValue(value, true, UndoOption.Normal, true);
					}
					else
					{
						// Override types turn the override on and set the value inside one
						// captured state change. The value write uses Skip so it is not registered
						// a second time. Without undo, the same two steps run with no state
						// change.
						if (_isOverrideType)
						{
							if (undoEnabled)
							{
								ParamBoolStateChange state = new ParamBoolStateChange(this);

								state.CaptureBeginState();

								OverrideEnabled = true;
								InternalSetValue(value, true, UndoOption.Skip, true);

								state.CaptureEndState();
								UndoManager.RegisterStateChange(state);
							}
							else
							{
								OverrideEnabled = true;
								InternalSetValue(value, true, UndoOption.Skip, true);
							}
						}
						else
						{
							// Plain bools use Force, so an interactive edit is undoable even when
							// the UndoManager is not recording.
							InternalSetValue(value, true, UndoOption.Force, true);
						}
					}

					_onEndInteractiveValueChange.Invoke(this);
				}
			}
		}

		/// <summary>
		/// Invokes ValueInteractive
		/// </summary>
		protected virtual void SetValue(bool value)
		{
			ValueInteractive = value;
		}

		public UnityEvent<ParamBool> OnSyncValueUI => onSyncValueUI;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected void SyncValueUIElements()
		{
			if (_valueUIElementsCount > 0)
			{
				// Toggles are set without notify so that their handler, SetValue, is not fired
				// again by this sync.
				UIUtils.SetTogglesValueWithoutNotify(_valueToggles, _value);

				UIUtils.SetIndicatorsValue(_valueIndicators, _value);
				UIUtils.SetIndicatorsValue(_negativeValueIndicators, !_value);
			}
			onSyncValueUI.Invoke(this);
		}
		public virtual void RegisterValueToggle(Toggle valueToggle)
		{
			// SetValue is passed as the toggle's handler, so user clicks go through
			// ValueInteractive.
			UIUtils.RegisterToggle(ref _valueToggles, valueToggle, _value, _interactable, SetValue);
			++_valueUIElementsCount;
		}

		public virtual void DeregisterValueToggle(Toggle valueToggle)
		{
			UIUtils.DeregisterToggle(_valueToggles, valueToggle, SetValue);
			--_valueUIElementsCount;
		}

		public virtual void RegisterValueIndicator(RectTransform valueIndicator)
		{
			UIUtils.RegisterIndicator(ref _valueIndicators, valueIndicator, _value);
			++_valueUIElementsCount;
		}

		public virtual void DeregisterValueIndicator(RectTransform valueIndicator)
		{
			UIUtils.DeregisterIndicator(_valueIndicators, valueIndicator);
			--_valueUIElementsCount;
		}

		public virtual void RegisterNegativeValueIndicator(RectTransform negativeValueIndicator)
		{
			UIUtils.RegisterIndicator(ref _negativeValueIndicators, negativeValueIndicator, !_value);
			++_valueUIElementsCount;
		}

		public virtual void DeregisterNegativeValueIndicator(RectTransform negativeValueIndicator)
		{
			UIUtils.DeregisterIndicator(_negativeValueIndicators, negativeValueIndicator);
			--_valueUIElementsCount;
		}

		protected override void SyncInteractable()
		{
			base.SyncInteractable();
			UIUtils.SetTogglesInteractable(_valueToggles, _interactable);
		}

		#endregion

		#region Constructors and Initialization

		protected override void Init()
		{
			base.Init();
			AddTag("ParamBool");
		}

		protected void Init(bool value)
		{
			// This runs after the base constructor, so the value and default start equal.
			_value = value;
			_defaultValue = value;
		}

		public ParamBool(ControllablesSet set, string id, string type, string displayName, bool value, string groupName = "", LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, groupName, level)
		{
			Init(value);
		}

		public ParamBool(ControllablesSet set, string id, string type, string displayName, bool value, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic)
			: base(set, id, type, displayName, groupName, altGroupNames, alsoAddToSet, level)
		{
			Init(value);
		}

		public ParamBool(string id, string type, string displayName, bool value, LevelOption level = LevelOption.Basic) : base(id, type, displayName, level)
		{
			Init(value);
		}

		internal ParamBool(ControllablesSetContainer container, string id, string type, string displayName, bool value, LevelOption level = LevelOption.Basic) : base(container, id, type, displayName, level)
		{
			Init(value);
		}

		#endregion

		#endregion
	}
}
