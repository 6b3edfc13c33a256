/*
 * Replaces ParamBool's interactive write so that a change can be undone together with the state of
 * the given physics object. When the global physics undo manager is enabled, the change is
 * bracketed by its BeginChange and EndChange calls. Otherwise a state change list is built,
 * listeners fill it through the begin and end events, and the list is registered as one undo step.
 * Custom undo or disabled undo fall back to a plain interactive write.
 */
using System.Collections.Generic;
using UnityEngine.Events;

namespace CalvoMex
{
	public class ParamBoolPhysics : ParamBool
	{
		#region Members

		protected IGlobalInteractivePhysicsObject _physicsObject;

		/// <summary>
		/// Receives the list already holding this parameter's state change, so listeners can add
		/// their own entries before the value changes.
		/// </summary>
		protected UnityEvent<ParamBoolPhysics, StateChangeList> _beginFillManualPhysicsStateChangeList = new UnityEvent<ParamBoolPhysics, StateChangeList>();
		protected UnityEvent<ParamBoolPhysics> _endFillManualPhysicsStateChangeList = new UnityEvent<ParamBoolPhysics>();

		#endregion

		public UnityEvent<ParamBoolPhysics, StateChangeList> BeginFillManualPhysicsStateChangeList => _beginFillManualPhysicsStateChangeList;
		public UnityEvent<ParamBoolPhysics> EndFillManualPhysicsStateChangeList => _endFillManualPhysicsStateChangeList;

		public override bool ValueInteractive
		{
			get => _value;
			set
			{
				if (_value != value)
				{
					_onBeginInteractiveValueChange.Invoke(this, value);

					if (useCustomInteractiveUndo || !undoEnabled)
					{
						// If the usercode has requested a custom behaviour, then don't do any physics-specific stuff
						InternalSetValue(value, true, UndoOption.Normal, true);
					}
					else
					{
						// The old value is kept before the write because InternalSetValue
						// overwrites _value. If the parameter is Locked, the recorded end value
						// equals the begin value.
						bool beginVal = _value;
						if (GlobalPhysicsUndoManager.Enabled)
						{
							GlobalPhysicsUndoManager.BeginChange(_physicsObject);
							InternalSetValue(value, true, UndoOption.Normal, true);
							ParamBoolStateChange paramState = new ParamBoolStateChange(this, beginVal, _value);
							GlobalPhysicsUndoManager.EndChange(_physicsObject, paramState, false);

						}
						else
						{
							// Order matters here. The parameter's begin state is captured and
							// added first, listeners add theirs, and then the value is set. Next
							// the end state is captured and listeners are told to finish, and only
							// after that is the whole list registered.
							StateChangeList list = new StateChangeList();
							ParamBoolStateChange paramState = new ParamBoolStateChange(this);

							paramState.CaptureBeginState();
							list.Add(paramState);
							_beginFillManualPhysicsStateChangeList.Invoke(this, list);

							InternalSetValue(value, true, UndoOption.Normal, true);

							paramState.CaptureEndState();
							_endFillManualPhysicsStateChangeList.Invoke(this);
							UndoManager.RegisterStateChange(list);
						}
					}

					_onEndInteractiveValueChange.Invoke(this);
				}
			}
		}

		#region Constructors and Initialization

		public ParamBoolPhysics(IGlobalInteractivePhysicsObject physicsObject, ControllablesSet set, string id, string type, string displayName, bool value, string groupName = "", LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, value, groupName, level)
		{
			_physicsObject = physicsObject;
		}
		public ParamBoolPhysics(IGlobalInteractivePhysicsObject physicsObject, ControllablesSet set, string id, string type, string displayName, bool value, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic)
			: base(set, id, type, displayName, value, groupName, altGroupNames, alsoAddToSet, level)
		{
			_physicsObject = physicsObject;
		}

		public ParamBoolPhysics(IGlobalInteractivePhysicsObject physicsObject, string id, string type, string displayName, bool value, LevelOption level = LevelOption.Basic) : base(id, type, displayName, value, level)
		{
			_physicsObject = physicsObject;
		}

		internal ParamBoolPhysics(IGlobalInteractivePhysicsObject physicsObject, ControllablesSetContainer container, string id, string type, string displayName, bool value, LevelOption level = LevelOption.Basic) : base(container, id, type, displayName, value, level)
		{
			_physicsObject = physicsObject;
		}

		#endregion
	}
}
