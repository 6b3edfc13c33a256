/*
 * Holds a color parameter's current and default value and sends changes through one setter,
 * InternalSetValue. That setter checks the lock, records undo entries as its undo option requires,
 * updates the not-default flag, refreshes registered color pickers and fires the change events.
 * The Value, ValueNoUndo, ValueNoCallback and ValueInteractive properties differ only in the undo
 * option, callback and interactive flags they pass, and the interactive path brackets the change
 * with begin and end events. Registered color pickers feed clicks and drags back in. A shared set
 * of dragging pickers and a click flag make one gesture yield one begin event and at most one undo
 * entry.
 */
namespace CalvoMex
{
	using UnityEngine;
	using UnityEngine.UI;
	using UnityEngine.Events;
	using TMPro;
	using UltimateUtilities;
	using System.Collections.Generic;

	public class ParamColor : Param
	{
		/// <summary>
		/// Starts as opaque white, but every constructor overwrites it with the initial color
		/// through Init(Color).
		/// </summary>
		protected Color _defaultValue = new Color(1, 1, 1, 1);

		protected UnityEvent<ParamColor> _onValueChanged = new UnityEvent<ParamColor>();
		protected UnityEvent<ParamColor> _onValueChangedInteractive = new UnityEvent<ParamColor>();
		protected UnityEvent<ParamColor> _onValueChangedNonInteractive = new UnityEvent<ParamColor>();
		protected UnityEvent<ParamColor> _onBeginInteractiveValueChange = new UnityEvent<ParamColor>();
		protected UnityEvent<ParamColor> _onEndInteractiveValueChange = new UnityEvent<ParamColor>();

		public bool useCustomInteractiveUndo = false;

		/// <summary>
		/// Number of registered color pickers; RegisterColorPicker increments it and
		/// DeregisterColorPicker decrements it, so calls must be paired.
		/// </summary>
		protected int _valueUIElementsCount = 0;
		protected Color _value = new Color(1, 1, 1, 1);
		protected UnityEvent<ParamColor> onSyncValueUI = new UnityEvent<ParamColor>();
		/// <summary>
		/// Not created here; RegisterColorPicker passes it by reference to
		/// UIUtils.RegisterColorPicker, and the count guard in SyncValueUIElements keeps it from
		/// being passed there while no picker is registered.
		/// </summary>
		protected HashSet<ColorPicker> _colorPickers;
		/// <summary>
		/// Pickers currently being dragged; the first add opens a gesture and the last removal
		/// closes it.
		/// </summary>
		protected HashSet<ColorPicker> _draggingColorPickers = new HashSet<ColorPicker>();
		/// <summary>
		/// Set when a click value change has already opened a gesture, so the drag-begin that
		/// follows does not open a second one.
		/// </summary>
		protected bool _colorPickerClickValueChange = false;
		/// <summary>
		/// Undo record whose begin state is captured when a picker gesture opens and whose end
		/// state is captured when the last drag ends.
		/// </summary>
		protected ParamColorStateChange _stateChange;

		public override int ValueType => 90;

		public ParamColor(ControllablesSet set, string id, string type, string displayName, Color value,
			string groupName = "", LevelOption level = LevelOption.Basic) :
			base(set, id, type, displayName, groupName, level)
		{
			Init(value);
		}

		public ParamColor(ControllablesSet set, string id, string type, string displayName, Color value,
			string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic) :
			base(
				set, id, type, displayName, groupName, altGroupNames, alsoAddToSet, level)
		{
			Init(value);
		}

		public ParamColor(string id, string type, string displayName, Color value, LevelOption level = LevelOption.Basic) :
			base(id, type, displayName, level)
		{
			Init(value);
		}

		internal ParamColor(ControllablesSetContainer container, string id, string type, string displayName, Color value,
			LevelOption level = LevelOption.Basic) :
			base(container, id, type, displayName, level)
		{
			Init(value);
		}

		/// <summary>
		/// Snapshot record whose begin and end values are both the current color.
		/// </summary>
		public override StateChange GetInstantStateChange()
		{
			return new ParamColorStateChange(this, _value, _value);
		}

		/// <summary>
		/// Adds the color under "value" as an object with float r, g, b and a fields, on top of
		/// whatever the base class writes.
		/// </summary>
		protected override JSONClass InternalStoreJSON()
		{
			var jc = base.InternalStoreJSON();

			var colorJC = new JSONClass();
			colorJC["r"].AsFloat = _value.r;
			colorJC["g"].AsFloat = _value.g;
			colorJC["b"].AsFloat = _value.b;
			colorJC["a"].AsFloat = _value.a;
			jc["value"] = colorJC;

			return jc;
		}

		/// <summary>
		/// A missing "value" entry, or one that is not an object, resets to the default only when
		/// setMissingToDefault is true; otherwise the color is left as it is.
		/// </summary>
		protected override void InternalRestoreFromJSON(JSONClass jc, bool setMissingToDefault)
		{
			base.InternalRestoreFromJSON(jc, setMissingToDefault);

			if (jc != null && jc["value"] != null)
			{
				var colorJC = jc["value"].AsObject;
				if (colorJC != null)
				{
					var newValue = new Color
					{
						r = colorJC["r"].AsFloat,
						g = colorJC["g"].AsFloat,
						b = colorJC["b"].AsFloat,
						a = colorJC["a"].AsFloat
					};
					// Assigning through Value runs the full setter: undo recording, UI sync and
					// change callbacks.
					Value = newValue;
				}
				else if (setMissingToDefault)
					Value = _defaultValue;
			}
			else if (setMissingToDefault)
				Value = _defaultValue;
		}

		public override void SetDefaultFromCurrent()
		{
			DefaultValue = _value;
		}

		public override void SetValueToDefault()
		{
			Value = _defaultValue;

			if (_isOverrideType)
				OverrideEnabled = _defaultOverrideEnabled;
		}

		/// <summary>
		/// For override types using built-in undo, the value reset and the override flag reset
		/// share one state change, so a single undo restores both; nothing is registered when
		/// neither differs from its default.
		/// </summary>
		public override void SetValueToDefaultInteractive()
		{
			if (_isOverrideType && !useCustomInteractiveUndo && undoEnabled)
			{
				if (_value != _defaultValue || _overrideEnabled != _defaultOverrideEnabled)
				{
					var stateChange = new ParamColorStateChange(this);
					stateChange.CaptureBeginState();

					Value = _defaultValue;
					OverrideEnabled = _defaultOverrideEnabled;

					stateChange.CaptureEndState();

					UndoManager.RegisterStateChange(stateChange);
				}
			}
			else
			{
				// Other cases go through ValueInteractive, which does its own undo handling and
				// fires the begin and end interactive events.
				ValueInteractive = _defaultValue;

				if (_isOverrideType)
					OverrideEnabled = _defaultOverrideEnabled;
			}
		}

		public virtual Color DefaultValue
		{
			get { return _defaultValue; }
			set
			{
				// Recomputes the not-default flag against the current value; for example, with the
				// value red, setting the default to red clears the flag.
				if (_defaultValue != value)
				{
					_defaultValue = value;

					SetNotDefaultValue(_value != _defaultValue);
				}
			}
		}

		public UnityEvent<ParamColor> OnValueChanged => _onValueChanged;
		public UnityEvent<ParamColor> OnValueChangedInteractive => _onValueChangedInteractive;
		public UnityEvent<ParamColor> OnValueChangedNonInteractive => _onValueChangedNonInteractive;
		public UnityEvent<ParamColor> OnBeginInteractiveValueChange => _onBeginInteractiveValueChange;
		public UnityEvent<ParamColor> OnEndInteractiveValueChange => _onEndInteractiveValueChange;

		protected virtual void InternalSetValue(Color value, bool doCallback = true, UndoOption undoOption = UndoOption.Normal, bool interactive = false)
		{
			if (_value != value)
			{
				// A locked parameter keeps its value, and the UI is resynced so a picker that was
				// moved shows the held color again.
				if (Locked)
				{
					SyncValueUIElements();
					return;
				}

				if (undoEnabled)
				{
					switch (undoOption)
					{
						// Normal records only while the undo manager is recording, or capturing
						// this parameter; Force always records; any other option, such as Skip,
						// records nothing.
						case UndoOption.Normal: if (UndoManager.IsRecording || (UndoManager.IsCapturing && UndoManager.IsCapturingParam(this)))
								UndoManager.RegisterStateChange(new ParamColorStateChange(this, _value, value)); break;
						case UndoOption.Force: UndoManager.RegisterStateChange(new ParamColorStateChange(this, _value, value)); break;
					}
				}

				// The value is stored before the UI sync and the callbacks so that both read the
				// new color.
				_value = value;
				SetNotDefaultValue(_value != _defaultValue);

				SyncValueUIElements();

				// OnValueChanged always fires first, then exactly one of the interactive or
				// non-interactive events.
				if (doCallback)
				{
					_onValueChanged.Invoke(this);

					if (interactive)
						_onValueChangedInteractive.Invoke(this);
					else _onValueChangedNonInteractive.Invoke(this);
				}
			}
		}

		public virtual Color Value
		{
			get { return _value; }
			set { InternalSetValue(value); }
		}

		public virtual Color ValueNoUndo
		{
			get { return _value; }
			set { InternalSetValue(value, true, UndoOption.Skip); }
		}

		public virtual Color ValueNoCallback
		{
			get { return _value; }
			set { InternalSetValue(value, false); }
		}

		/// <summary>
		/// An equal value fires nothing, not even the begin and end events.
		/// </summary>
		public virtual Color ValueInteractive
		{
			get { return _value; }
			set
			{
				if (_value != value)
				{
					_onBeginInteractiveValueChange.Invoke(this);

					// With custom interactive undo, only the Normal recording rules apply.
					if (useCustomInteractiveUndo)
						InternalSetValue(value, true, UndoOption.Normal, true);
					else if (_isOverrideType)
					{
						// Override types turn the override on and set the value inside one
						// captured state change, so undo reverts both together.
						if (undoEnabled)
						{
							var stateChange = new ParamColorStateChange(this);
							stateChange.CaptureBeginState();

							OverrideEnabled = true;
							InternalSetValue(value, true, UndoOption.Skip, true);

							stateChange.CaptureEndState();

							UndoManager.RegisterStateChange(stateChange);
						}
						else
						{
							OverrideEnabled = true;
							InternalSetValue(value, true, UndoOption.Skip, true);
						}
					}
					else InternalSetValue(value, true, UndoOption.Force, true);

					_onEndInteractiveValueChange.Invoke(this);
				}
			}
		}

		public UnityEvent<ParamColor> OnSyncValueUI => onSyncValueUI;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		protected void SyncValueUIElements()
		{
			// Listeners of OnSyncValueUI are invoked on every sync, even when no picker is
			// registered and when a locked parameter rejects a change.
			if (_valueUIElementsCount > 0)
				UIUtils.SetColorPickersValueWithoutNotify(_colorPickers, _value);

			onSyncValueUI.Invoke(this);
		}

		/// <summary>
		/// A value change that arrives while no drag is open is treated as the start of a click
		/// gesture. The value is set with Skip because the gesture's own _stateChange carries the
		/// undo. Since the interactive flag is not passed, OnValueChangedNonInteractive is the
		/// event that fires.
		/// </summary>
		protected virtual void OnColorPickerValueChanged(Color color)
		{
			if (_draggingColorPickers.Count == 0)
			{
				if (undoEnabled && !useCustomInteractiveUndo)
				{
					_stateChange = new ParamColorStateChange(this);
					_stateChange.CaptureBeginState();
				}
				if (_isOverrideType)
					OverrideEnabled = true;

				_colorPickerClickValueChange = true;
				_onBeginInteractiveValueChange.Invoke(this);
			}

			InternalSetValue(color, true, UndoOption.Skip);
		}

		protected virtual void OnBeginColorPickerDrag(ColorPicker colorPicker)
		{
			// Only the first of several concurrent drags opens the gesture, because the picker is
			// added after this check.
			if (_draggingColorPickers.Count == 0)
			{
				if (_colorPickerClickValueChange)
					_colorPickerClickValueChange = false;
				else
				{
					if (undoEnabled && !useCustomInteractiveUndo)
					{
						_stateChange = new ParamColorStateChange(this);
						_stateChange.CaptureBeginState();
					}
					if (_isOverrideType)
					OverrideEnabled = true;

					_onBeginInteractiveValueChange.Invoke(this);
				}
			}

			_draggingColorPickers.Add(colorPicker);
		}

		/// <summary>
		/// When the last drag ends, an undo entry is registered only if the color differs from the
		/// captured begin value. For example, dragging away from white and back to white records
		/// nothing, while the end event still fires.
		/// </summary>
		protected virtual void OnEndColorPickerDrag(ColorPicker colorPicker)
		{
			_draggingColorPickers.Remove(colorPicker);

			if (_draggingColorPickers.Count == 0)
			{
				if (undoEnabled && !useCustomInteractiveUndo && _stateChange.beginValue != _value)
				{
					_stateChange.CaptureEndState();
					UndoManager.RegisterStateChange(_stateChange);
				}
				
				_onEndInteractiveValueChange.Invoke(this);
			}
		}

		/// <summary>
		/// Hooks the picker's value change and its drag begin and end events, then counts it toward
		/// the UI sync guard.
		/// </summary>
		public virtual void RegisterColorPicker(ColorPicker colorPicker)
		{
			UIUtils.RegisterColorPicker(ref _colorPickers, colorPicker, _value, _interactable, OnColorPickerValueChanged);

			colorPicker.OnBeginDraggingChange.AddListener(OnBeginColorPickerDrag);
			colorPicker.OnEndDraggingChange.AddListener(OnEndColorPickerDrag);

			_valueUIElementsCount++;
		}

		public virtual void DeregisterColorPicker(ColorPicker colorPicker)
		{
			UIUtils.DeregisterColorPicker(_colorPickers, colorPicker, OnColorPickerValueChanged);

			colorPicker.OnBeginDraggingChange.RemoveListener(OnBeginColorPickerDrag);
			colorPicker.OnEndDraggingChange.RemoveListener(OnEndColorPickerDrag);

			_valueUIElementsCount--;
		}

		/// <summary>
		/// Also carries the parameter's interactable state onto every registered picker.
		/// </summary>
		protected override void SyncInteractable()
		{
			base.SyncInteractable();

			UIUtils.SetColorPickersInteractable(_colorPickers, _interactable);
		}

		protected override void Init()
		{
			base.Init();

			AddTag("ParamColor");
		}

		/// <summary>
		/// Sets the value and the default to the same color.
		/// </summary>
		protected void Init(Color value)
		{
			_value = value;
			_defaultValue = value;
		}
	}

	/// <summary>
	/// Override variant of the color parameter, with its own value type number and tag.
	/// </summary>
	public class ParamColorOverride : ParamColor
	{
		public override int ValueType => 91;

		public ParamColorOverride(ControllablesSet set, string id, string type, string displayName, Color value,
			string groupName = "", LevelOption level = LevelOption.Basic) :
			base(set, id, type, displayName, value, groupName, level)
		{
		}

		public ParamColorOverride(ControllablesSet set, string id, string type, string displayName, Color value,
			string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic) :
			base(
				set, id, type, displayName, value, groupName, altGroupNames, alsoAddToSet, level)
		{
		}

		public ParamColorOverride(string id, string type, string displayName, Color value, LevelOption level = LevelOption.Basic) :
			base(id, type, displayName, value, level)
		{
		}

		protected override void Init()
		{
			// Set first, so the flag is already true when base.Init and the tagging run.
			_isOverrideType = true;

			base.Init();

			AddTag("ParamColorOverride");
		}
	}
}
