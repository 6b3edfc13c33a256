/*
 * Undo record for a color parameter: it stores the color before and after a change, replays either
 * one through Value, and can blend between them.
 */
using System.Runtime.CompilerServices;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

using UltimateUtilities;

using TMPro;


namespace CalvoMex
{
    public class ParamColorStateChange : ParamStateChange
    {
        protected ParamColor _paramColor;

        public Color beginValue;
        public Color endValue;

        /// <summary>
        /// A disposed parameter is looked up again by its stored path, and an error is logged if
        /// that fails. The cast then leaves _paramColor null when _param is null or not a
        /// ParamColor.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void ValidateParam()
        {
            if (_param != null)
            {
                if (_param.WasDisposed)
                {
                    _param = ControllablesSetContainer.FindControllableAtPath(_paramPath) as Param;

                    if (_param == null) { UnityEngine.Debug.LogError("ParamStateChange: ValidateParam: Param not found at path " + _paramPath); }
                }
            }

            _paramColor = _param as ParamColor;
        }

        public ParamColor ParamColor
        { get { return _paramColor; } }


        public ParamColorStateChange(ParamColor param) : base(param)
        { _paramColor = param; }

        protected override void CaptureBeginStateInternal()
        {
            base.CaptureBeginStateInternal();

            beginValue = _paramColor.Value;
        }

        protected override void CaptureEndStateInternal()
        {
            base.CaptureEndStateInternal();

            endValue = _paramColor.Value;
        }

        public ParamColorStateChange(ParamColor param, Color beginVal, Color endVal) : base(param)
        {
            _paramColor = param;

            beginValue = beginVal;
            endValue = endVal;
        }

        public override string ToString()
        { return "ParamColor State Change " + _paramPath + " " + beginValue.ToString() + " -> " + endValue.ToString(); }

        /// <summary>
        /// Restores the override flag before writing the end color. UndoInternal does the same with
        /// the begin states.
        /// </summary>
        protected override void DoInternal()
        {
            ValidateParam();

            if (_param.IsOverrideType) { _param.OverrideEnabled = endOverrideEnabled; }
            _paramColor.Value = endValue;
        }

        protected override void UndoInternal()
        {
            ValidateParam();

            if (_param.IsOverrideType) { _param.OverrideEnabled = beginOverrideEnabled; }
            _paramColor.Value = beginValue;
        }

        /// <summary>
        /// Sets the color to Color.Lerp(begin, end, t) without touching the override flag. t is
        /// clamped to 0..1, so t = 0.5 between black and white gives (0.5, 0.5, 0.5, 1).
        /// </summary>
        public override void Interpolate(float t)
        {
            ValidateParam();

            _paramColor.Value = Color.Lerp(beginValue, endValue, t);
        }
    }
}
