using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.InputSystem;
using UltimateUtilities;


namespace CalvoMex
{
	/// <summary>
	/// Simple undo/redo manager.
	/// </summary>
	[AddComponentMenu( "" )]
	public class UndoManager : MonoBehaviour
	{
		private static UndoManager master;


		/// <summary>
		/// Managers in enable order; every static Undo, Redo, Clear and Register call goes to the
		/// last node only, so the most recently enabled manager with PutOnManagerStack set receives
		/// them.
		/// </summary>
		private static LinkedList<UndoManager> stack = new LinkedList<UndoManager>();

		
		/// <summary>
		/// Finds a transform at the given path.
		/// `/root/container/someObject` for example.
		/// </summary>
		public static Transform FindTransform( string path )
		{
			// GameObject.Find only returns active objects, so a path to an inactive object gives
			// null.
			GameObject gameObject = GameObject.Find( path );

			if( gameObject != null )
			{
				return gameObject.transform;
			}

			return null;
		}

		/// <summary>
		/// Gets the transform path of the given transform.
		/// </summary>
		public static string GetTransformPath( Transform transform )
		{
			if( transform != null )
			{
				string path = transform.name;

				// Builds the path from leaf to root joined by '/', with no leading slash. For
				// example, child "C" under "B" under "A" gives "A/B/C".
				while( transform.parent != null )
				{
					transform = transform.parent;

					path = transform.name + "/" + path;
				}

				return path;
			}

			return null;
		}




		#region Record

		private static StateChangeList _stateChangeList;

		private static bool _isRecording = false;




		/// <summary>
		/// Gets the Master (singleton) reference. When you haven't directly place a reference to an
		/// UndoManager, it will use this for registering state changes.
		/// </summary>
		public static UndoManager Master { get { return master; } }




		public static bool IsRecording { get { return _isRecording; } }
		
		public static void BeginRecord()
		{
			// A second BeginRecord first commits the open recording as its own step rather than
			// merging it.
			if( _isRecording )
			{
				EndRecord();
			}

			_isRecording = true;
			// Steps registered while recording collect here and are registered as one change on
			// EndRecord, not one per call.
			_stateChangeList = new StateChangeList();
			_stateChangeList.isSimultaneous = false;
		}

		public static void EndRecord()
		{
			if( _isRecording )
			{
				// If no manager is on the stack when recording ends, the collected list is
				// dropped.
				if( stack != null && stack.Last != null && stack.Last.Value != null )
				{
					stack.Last.Value.DoRegisterStateChange( _stateChangeList );
				}

				_isRecording = false;
			}
		}

		public static void ToggleRecord()
		{
			if( _isRecording )
			{
				EndRecord();
			}
			else
			{
				BeginRecord();
			}
		}

		#endregion



		#region Capture

		private static StateChangeList _captureStateChangeList;

		private static bool _isCapturing = false;

		private static HashSet<Param> _capturingParams = new HashSet<Param>();


		public static bool IsCapturing { get { return _isCapturing; } }

		public static bool IsRecordingOrCapturing { get { return _isRecording || _isCapturing; } }

		/// <summary>
		/// Gets whether or not the Param will be added to the capturing list.
		/// </summary>
		public static bool IsCapturingParam( Param param )
		{
			// A null filter means every Param is captured; EndCapture sets it back to null, so
			// outside a capture this returns true.
			if( _capturingParams == null )
			{
				return true;
			}
			
			return _capturingParams.Contains( param );
		}

		public static void BeginCapture( HashSet<Param> matchParams = null )
		{
			// Unpaired calls drop the previous capture result, because EndCapture's return value
			// is ignored here.
			if( _isCapturing )
			{
				Debug.LogError( "Already capturing undo state. " +
				                "Ending previous capture. BeginCapture and EndCapture should be paired to prevent this." );
				EndCapture();
			}

			_isCapturing = true;

			// A null set passed here means capture all Params.
			_capturingParams = matchParams;

			_captureStateChangeList = new StateChangeList();
			_captureStateChangeList.isSimultaneous = false;
		}

		/// <summary>
		/// Ends capturing undo state, returning the StateChangeList that was captured.
		/// </summary>
		public static StateChangeList EndCapture()
		{
			if( _isCapturing )
			{
				_isCapturing = false;
				
				_capturingParams = null;
				
				// The list is handed to the caller and is not registered with any manager;
				// registering it is up to the caller.
				return _captureStateChangeList;
			}

			return null;
		}

		#endregion



		/// <summary>
		/// This event will notify all listeners whenever Undo() is called by any UndoManager.
		/// </summary>
		public static UnityEvent<UndoManager, StateChange> OnUndo { get { return _onUndo; } }
		
		/// <summary>
		/// This event will notify all listeners whenever Redo() is called by any UndoManager.
		/// </summary>
		public static UnityEvent<UndoManager, StateChange> OnRedo { get { return _onRedo; } }

		private static UnityEvent<UndoManager, StateChange> _onUndo = new UnityEvent<UndoManager, StateChange>();

		private static UnityEvent<UndoManager, StateChange> _onRedo = new UnityEvent<UndoManager, StateChange>();



		/// <summary>
		/// Undo the last state change.
		/// </summary>
		public static void Undo()
		{
			if( stack != null && stack.Last != null && stack.Last.Value != null )
			{
				StateChange stateChange = stack.Last.Value.DoUndo();
				
				// Reads stack.Last again after DoUndo, so listeners get the manager that was last
				// when the event fires.
				_onUndo.Invoke( stack.Last.Value, stateChange );
			}
		}

		/// <summary>
		/// Redo the last state change.
		/// </summary>
		public static void Redo()
		{
			if( stack != null && stack.Last != null && stack.Last.Value != null )
			{
				StateChange stateChange = stack.Last.Value.DoRedo();
				
				_onRedo.Invoke( stack.Last.Value, stateChange );
			}
		}

		/// <summary>
		/// Clears all undo and redo state changes.
		/// </summary>
		public static void ClearStateChanges()
		{
			if( stack != null && stack.Last != null && stack.Last.Value != null )
			{
				stack.Last.Value.DoClearStateChanges();
			}
		}

		/// <summary>
		/// Register a new state change to the last UndoManager on the stack. This should be a 
		/// Do/Undo reversable change. Any further redos will be cleared.
		/// </summary>
		public static void RegisterStateChange( StateChange stateChange )
		{
			// Recording takes priority over capturing; when both are active, the change goes only
			// to the recording list.
			if( _isRecording )
			{
				_stateChangeList.Add( stateChange );
			}
			else if( _isCapturing )
			{
				_captureStateChangeList.Add( stateChange );
			}
			else if( stack != null && stack.Last != null && stack.Last.Value != null )
			{
				stack.Last.Value.DoRegisterStateChange( stateChange );
			}
		}

		/// <summary>
		/// Registers a state change and appending it to the last registered state change. This if
		/// useful for combining multiple smaller state changes into one state undo state change.
		/// For example, when dragging an object around (and not using a simple Do/Undo for the
		/// whole thing).
		/// </summary>
		public static void RegisterAppendLastUndoStateChange( StateChange stateChange )
		{
			if( _isRecording )
			{
				_stateChangeList.Add( stateChange );
			}
			else if( _isCapturing )
			{
				_captureStateChangeList.Add( stateChange );
			}
			else if( stack != null && stack.Last != null && stack.Last.Value != null )
			{
				stack.Last.Value.DoRegisterAppendLastStateChange( stateChange );
			}
		}
		
		/// <summary>
		/// This will replace the last state change waiting to be undone with a new state change
		/// instead of adding the state change separately.
		/// </summary>
		public static void RegisterReplaceLastUndoStateChange( StateChange stateChange )
		{
			if( _isRecording )
			{
				// The last recorded or captured step is replaced the same way the manager history
				// does it.
				_stateChangeList.RemoveLast();
				_stateChangeList.Add( stateChange );
			}
			else if( _isCapturing )
			{
				_captureStateChangeList.RemoveLast();
				_captureStateChangeList.Add( stateChange );
			}
			else if( stack != null && stack.Last != null && stack.Last.Value != null )
			{
				stack.Last.Value.DoRegisterReplaceLastStateChange( stateChange );
			}
		}



		public void UndoAction( InputAction.CallbackContext ctx )
		{
			// Skipped while a text field is focused, so undo shortcuts don't fire during typing.
			if( UIUtilities.IsInputFieldActive() )
			{
				return;
			}

			Undo();
		}
		
		public void RedoAction( InputAction.CallbackContext ctx )
		{
			if( UIUtilities.IsInputFieldActive() )
			{
				return;
			}

			Redo();
		}
		

		#region Class

		/// <summary>
		/// If put on manager stack is set to true, whenever an UndoManager is enabled it will be
		/// added to a stack of managers that can be undone/redone. This is normally enabled so that
		/// whichever UndoManager was used last will receive the undo/redo.
		/// </summary>
		[SerializeField]
		protected bool _putOnManagerStack = true;
		public virtual bool PutOnManagerStack
		{
			get
			{
				return _putOnManagerStack;
			}
			set
			{
				// The check stops a second AddLast of the same manager while it is already on the
				// stack.
				if( _putOnManagerStack != value )
				{
					_putOnManagerStack = value;

					if( _putOnManagerStack )
					{
						// Adds only while the component is active and enabled; otherwise OnEnable
						// adds it later.
						if( isActiveAndEnabled )
						{
							stack.AddLast( this );
						}
					}
					else
					{
						stack.Remove( this );
					}
				}
			}
		}
		
		
		
		
		public int UndoStateChangesCount { get { return _undoStateChanges.Count; } }
		
		protected LinkedList<StateChange> _undoStateChanges = new LinkedList<StateChange>();
		
		public IEnumerable<StateChange> UndoStateChanges { get { return _undoStateChanges; } }
		
		/// <summary>
		/// Enumerates undo steps from newest to oldest, unlike UndoStateChanges, which runs from
		/// oldest to newest.
		/// </summary>
		public IEnumerator<StateChange> GetEnumerator()
		{
			LinkedListNode<StateChange> node = _undoStateChanges.Last;

			while( node != null )
			{
				yield return node.Value;
				
				node = node.Previous;
			}
		}
		
		protected LinkedList<StateChange> _redoStateChanges = new LinkedList<StateChange>();
		
		public IEnumerable<StateChange> RedoStateChanges { get { return _redoStateChanges; } }

		/// <summary>
		/// Determines the maximum amount of times this UndoManager can be undone/redone. This should
		/// only be set to 0 really if the UndoManager is used as a recorder.
		/// </summary>
		[SerializeField]
		protected int _undoLevels = 100;

		public virtual int UndoLevels
		{
			get
			{
				return _undoLevels;
			}
			set
			{
				if( _undoLevels != value )
				{
					_undoLevels = value;

					// Trims oldest entries from the front so the newest undo steps survive;
					// setting 0 or less empties both histories.
					while( _undoStateChanges.Count > _undoLevels )
					{
						_undoStateChanges.RemoveFirst();
					}

					// The redo list is trimmed from its front too, which holds the steps undone
					// first, so the ones closest to the current state are kept.
					while( _redoStateChanges.Count > _undoLevels )
					{
						_redoStateChanges.RemoveFirst();
					}
				}
			}
		}


		/// <summary>
		/// Clears all undo and redo state changes.
		/// </summary>
		public virtual void DoClearStateChanges()
		{
			_undoStateChanges.Clear();
			_redoStateChanges.Clear();
		}
	
		/// <summary>
		/// Register a new state change. This should be a Do/Undo reversable change. Any further redos
		/// will be cleared.
		/// </summary>
		public virtual void DoRegisterStateChange( StateChange stateChange )
		{
			_undoStateChanges.AddLast( stateChange );
			
			// A single AddLast can exceed the limit by at most one, so one RemoveFirst restores
			// the bound. With 100 levels, the 101st change drops the oldest.
			if( _undoStateChanges.Count > _undoLevels )
			{
				_undoStateChanges.RemoveFirst();
			}
			
			// A new change makes the redo branch invalid, so it is discarded.
			_redoStateChanges.Clear();
		}
		
		/// <summary>
		/// Register a new state change appending the state change to be undone with this change. Any 
		/// further redos will be cleared.
		/// </summary>
		public virtual void DoRegisterAppendLastStateChange( StateChange stateChange )
		{
			if( _undoStateChanges.Last != null )
			{
				StateChange last = _undoStateChanges.Last.Value;

				// An existing list absorbs the change in place, so the undo count stays the same
				// and a drag of many small steps undoes as one.
				if( last is StateChangeList )
				{
					((StateChangeList)last).Add( stateChange );
				}
				else
				{
					// A single step is wrapped with the new one into a list that replaces it, so
					// both undo together.
					StateChangeList changeList = new StateChangeList();

					changeList.Add( last );
					changeList.Add( stateChange );
					_undoStateChanges.RemoveLast();
					
					_undoStateChanges.AddLast( changeList );
				}
			}
			else
			{
				_undoStateChanges.AddLast( stateChange );
			}
			
			// Only reached on an empty history, where the count goes from 0 to 1, so this trims
			// only when levels are 0 or less.
			if( _undoStateChanges.Count > _undoLevels )
			{
				_undoStateChanges.RemoveFirst();
			}
			
			_redoStateChanges.Clear();
		}

		/// <summary>
		/// This will replace the last state change waiting to be undone with a new state change.
		/// </summary>
		public virtual void DoRegisterReplaceLastStateChange( StateChange stateChange )
		{
			// Replacing keeps the count unchanged; on an empty history it falls back to a plain
			// add.
			if( _undoStateChanges.Last != null )
			{
				_undoStateChanges.RemoveLast();

				_undoStateChanges.AddLast( stateChange );
			}
			else
			{
				_undoStateChanges.AddLast( stateChange );
			}
			
			if( _undoStateChanges.Count > _undoLevels )
			{
				_undoStateChanges.RemoveFirst();
			}
			
			_redoStateChanges.Clear();
		}
	
		/// <summary>
		/// Undo the last state change.
		/// </summary>
		public virtual StateChange DoUndo()
		{
			// Undoing with nothing left returns null, and the static Undo still passes that null
			// to OnUndo listeners.
			if( _undoStateChanges.Count > 0 )
			{
				StateChange stateChange = _undoStateChanges.Last.Value;

				// Removed before Undo() runs, so if Undo throws, the step is in neither list.
				_undoStateChanges.RemoveLast();

				stateChange.Undo();

				// Redo entries are not trimmed to UndoLevels here; only the UndoLevels setter
				// bounds them.
				_redoStateChanges.AddLast( stateChange );

				return stateChange;
			}

			return null;
		}
	
		/// <summary>
		/// Redo the last state change.
		/// </summary>
		public virtual StateChange DoRedo()
		{
			if( _redoStateChanges.Count > 0 )
			{
				StateChange stateChange = _redoStateChanges.Last.Value;

				_redoStateChanges.RemoveLast();

				// Do() replays the change; it goes back to the undo list without the level check.
				stateChange.Do();

				_undoStateChanges.AddLast( stateChange );

				return stateChange;
			}

			return null;
		}




		// MonoBehaviour Functions
		protected virtual void Awake()
		{
			// The first manager to wake becomes master; later ones don't replace it, and master is
			// not cleared here.
			if( master == null )
			{
				master = this;
			}
		}

		protected virtual void OnEnable()
		{
			if( _putOnManagerStack )
			{
				stack.AddLast( this );
			}

			// Only the master binds the input actions, so one key press triggers one undo no
			// matter how many managers exist.
			if( master == this )
			{
				if( undoActionReference != null )
				{
					undoActionReference.action.Enable();

					// Subscribed on every enable and unsubscribed in OnDisable, so enable and
					// disable stay paired and handlers are not doubled.
					undoActionReference.action.performed += UndoAction;
				}

				if( redoActionReference != null )
				{
					redoActionReference.action.Enable();

					redoActionReference.action.performed += RedoAction;
				}
			}
		}

		protected virtual void OnDisable()
		{
			if( _putOnManagerStack )
			{
				// Only removed if the flag is still set, matching the add in OnEnable and the
				// setter.
				stack.Remove( this );
			}

			if( master == this )
			{
				if( undoActionReference != null )
				{
					undoActionReference.action.Disable();

					undoActionReference.action.performed -= UndoAction;
				}

				if( redoActionReference != null )
				{
					redoActionReference.action.Disable();

					redoActionReference.action.performed -= RedoAction;
				}
			}
		}

		public InputActionReference undoActionReference;

		public InputActionReference redoActionReference;
		

		#endregion
	}

	
	/// <summary>
	/// Interface for an IBasisPhysicsObject meant for undo/redo state support.
	/// </summary>
	public interface IGlobalInteractivePhysicsObject
	{
		/// <summary>
		/// Begins an undo/redoable global interactive physics change to this physics object.
		/// This can be used to invoke the primary interaction to undo the state change.
		/// </summary>
		StateChange BeginGlobalInteractivePhysicsChange();

		/// <summary>
		/// Ends an undo/redoable global interactive physics change to this physics object.
		/// 
		/// This can be used to invoke the primary interaction to redo the state change.
		/// </summary>
		/// <param name="stateChange">
		/// the begun physics state change that should be ended.
		/// </param>
		/// <param name="forceStateChange">
		/// if true this will force a new state change to be created even if there isn't a change.
		/// Normally if a state change hasn't changed nothing will be returned.
		/// </param>
		StateChange EndGlobalInteractivePhysicsChange( StateChange stateChange, bool forceStateChange );
	}
}
