/*
 * Stores a Vector3 param's value before and after a change so it can be redone, undone or blended
 * between. The values come either from the two capture methods or from the three-argument
 * constructor. Each apply method first re-resolves the param by its stored path if the held one
 * was disposed, then assigns to its Value property.
 */
using System;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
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
	public class ParamVector3StateChange : ParamStateChange
		{
		/// <summary>
		/// ParamVector3 that this StateChange refers to
		/// </summary>
		protected ParamVector3 _paramVector3;
		public Vector3 beginValue;
		public Vector3 endValue;

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		protected void ValidateParam()
			{
			// Only a disposed param is looked up again; a null one stays null, so the cast below
			// gives null and the apply methods return early.
			if ( _param != null && _param.WasDisposed )
				{
				_param = ControllablesSetContainer.FindControllableAtPath( _paramPath ) as Param;
				if ( _param == null )
					{
					Debug.LogError( "ParamStateChange: ValidateParam: Param not found at path " + _paramPath );
					}
				}
			// Refreshing the typed field after a lookup keeps it on the replacement; a failed
			// lookup or a param of another type leaves it null.
			_paramVector3 = _param as ParamVector3;
			}

		public ParamVector3 ParamVector3 { get { return _paramVector3; } }

		public ParamVector3StateChange( ParamVector3 param ) : base( param )
			{
			_paramVector3 = param;
			}

		protected override void CaptureBeginStateInternal()
			{
			base.CaptureBeginStateInternal();
			beginValue = _paramVector3.Value;
			}

		protected override void CaptureEndStateInternal()
			{
			base.CaptureEndStateInternal();
			endValue = _paramVector3.Value;
			}

		public ParamVector3StateChange( ParamVector3 param, Vector3 beginVal, Vector3 endVal ) : base( param )
			{
			_paramVector3 = param;
			beginValue = beginVal;
			endValue = endVal;
			}

		public override string ToString()
			{
			// Both vectors are formatted with the param's precision string, so this needs a
			// non-null param.
			return "ParamVector3 State Change " + _paramPath + " " + beginValue.ToString( _paramVector3._precisionString ) + " -> " + endValue.ToString( _paramVector3._precisionString );
			}

		protected override void DoInternal()
			{
			ValidateParam();
			if ( _paramVector3 == null ) return;
			if ( _param.IsOverrideType ) _param.OverrideEnabled = endOverrideEnabled;
			_paramVector3.Value = endValue;
			}

		protected override void UndoInternal()
			{
			ValidateParam();
			if ( _paramVector3 == null ) return;
			if ( _param.IsOverrideType ) _param.OverrideEnabled = beginOverrideEnabled;
			_paramVector3.Value = beginValue;
			}

		public override void Interpolate( float t )
			{
			ValidateParam();
			if ( _paramVector3 == null ) return;
			// Unity's Vector3.Lerp clamps t to 0..1; t = 0.5 between (0,0,0) and (2,4,6) gives
			// (1,2,3). Unlike undo and redo, the override flag is not touched here.
			_paramVector3.Value = Vector3.Lerp( beginValue, endValue, t );
			}
		}
	}
