/*
 * An undo step for a ParamString that holds the string before and after a change. It is built
 * either with both values at once, or empty and then filled through the base class's begin and end
 * capture calls. Do and Undo reapply the end or begin string, and on override types the matching
 * override flag first. If the param was disposed, ValidateParam finds it again by its path and,
 * failing that, by a second path recorded when its full path changed during the edit.
 */
using UnityEngine;

namespace CalvoMex
{
    public class ParamStringStateChange : ParamStateChange
    {
        /// <summary>
        /// Errors are only logged; when both lookups fail, _param and _paramString end up null.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        protected void ValidateParam()
        {
            if (_param != null)
            {
                if (_param.WasDisposed)
                {
                    _param = ControllablesSetContainer.FindControllableAtPath(_paramPath) as Param;

                    if (_param == null)
                    {
                        if (_paramPathAlt != null)
                        {
                            _param = ControllablesSetContainer.FindControllableAtPath(_paramPathAlt) as Param;

                            if (_param == null)
                            {
                                Debug.LogError("ParamStateChange: ValidateParam: Param not found at path " + _paramPath + " or " + _paramPathAlt);
                            }
                        }
                        else
                        {
                            Debug.LogError("ParamStateChange: ValidateParam: Param not found at path " + _paramPath);
                        }
                    }
                }
            }

            _paramString = _param as ParamString;
        }

        protected string _paramPathAlt = null;
        protected ParamString _paramString;
        public ParamString ParamString
        {
            get
            {
                return _paramString;
            }
        }

        public string beginValue;
        public string endValue;

        public ParamStringStateChange(ParamString param)
            : base(param)
        {
            _paramString = param;
        }

        protected override void CaptureBeginStateInternal()
        {
            base.CaptureBeginStateInternal();

            beginValue = _paramString.Value;
        }

        protected override void CaptureEndStateInternal()
        {
            base.CaptureEndStateInternal();

            endValue = _paramString.Value;
        }

        /// <summary>
        /// Stores the param's current full path as the second lookup path only when it differs from
        /// _paramPath.
        /// </summary>
        protected internal void CaptureEndStateFullPath()
        {
            string fullPath = _paramString.FullPath;

            if (fullPath != _paramPath)
            {
                _paramPathAlt = fullPath;
            }
        }

        public ParamStringStateChange(ParamString param, string beginVal, string endVal)
            : base(param)
        {
            _paramString = param;
            beginValue = beginVal;
            endValue = endVal;
        }

        public override string ToString()
        {
            return "ParamString State Change " + _paramPath + " " + beginValue + " -> " + endValue;
        }

        /// <summary>
        /// The override flag is set before the value; the value goes through Value, so it takes the
        /// normal undo and callback path.
        /// </summary>
        protected override void DoInternal()
        {
            ValidateParam();

            if (_param.IsOverrideType)
            {
                _param.OverrideEnabled = endOverrideEnabled;
            }

            _paramString.Value = endValue;
        }

        protected override void UndoInternal()
        {
            ValidateParam();

            if (_param.IsOverrideType)
            {
                _param.OverrideEnabled = beginOverrideEnabled;
            }

            _paramString.Value = beginValue;
        }
    }
}
