/*
 * Undo record for a Param's OverrideEnabled flag. It keeps the Param and its full path. Do writes
 * the end value and Undo writes the begin value, and neither changes a Param that is not an
 * override type. If the held Param has been disposed, it is looked up again by the path saved at
 * construction before either value is applied.
 */
using UnityEngine;
using UltimateUtilities;
using TMPro;

namespace CalvoMex
{
    public class ParamStateChange : StateChange
    {
        protected string _paramPath;
        protected Param _param;
        /// <summary>
        /// Cached at construction so ToString can still report the values when the Param cannot be
        /// found.
        /// </summary>
        protected bool _isOverrideType;

        public bool beginOverrideEnabled;
        public bool endOverrideEnabled;

        protected virtual void ValidateParam()
        {
            // A null _param is not looked up again, and a failed lookup leaves _param null. Do and
            // Undo then change nothing.
            if (_param != null && _param.WasDisposed)
            {
                _param = ControllablesSetContainer.FindControllableAtPath(_paramPath) as Param;

                if (_param == null)
                {
                    Debug.LogError("ParamStateChange: ValidateParam: Param not found at path " + _paramPath);
                }
            }
        }

        public virtual Param Param => _param;

        /// <summary>
        /// A null param throws at the next line. Param's forced undo path builds this record with
        /// only endOverrideEnabled set, relying on the begin value read here.
        /// </summary>
        public ParamStateChange(Param param)
        {
            _param = param;
            _isOverrideType = _param.IsOverrideType;

            // The begin state is taken now, and the end state starts equal to it until it is set
            // by the caller or by CaptureEndStateInternal.
            if (_param.IsOverrideType)
            {
                beginOverrideEnabled = endOverrideEnabled = _param.OverrideEnabled;
            }
            // The path is taken once, so a later lookup uses the path the Param had when this
            // record was made.
            _paramPath = param.FullPath;
        }

        protected override void DoInternal()
        {
            ValidateParam();
            if (_param == null) return;

            if (_param.IsOverrideType)
            {
                // This goes through the Param's OverrideEnabled setter, so a locked Param is left
                // unchanged, and a new ParamStateChange is registered only while UndoManager is
                // recording or capturing this Param.
                _param.OverrideEnabled = endOverrideEnabled;
            }
        }

        protected override void UndoInternal()
        {
            ValidateParam();
            if (_param == null) return;

            if (_param.IsOverrideType)
            {
                _param.OverrideEnabled = beginOverrideEnabled;
            }
        }

        public override string ToString()
        {
            if (_isOverrideType)
                return "ParamStateChange " + _paramPath + " OverrideEnabled: " + beginOverrideEnabled.ToString() + " -> " + endOverrideEnabled.ToString();
            else
                return "ParamStateChange " + _paramPath;
        }

        /// <summary>
        /// These read the Param held now, without looking it up again by path first.
        /// </summary>
        protected override void CaptureBeginStateInternal()
        {
            if (_param.IsOverrideType)
            {
                beginOverrideEnabled = _param.OverrideEnabled;
            }
        }

        protected override void CaptureEndStateInternal()
        {
            if (_param.IsOverrideType)
            {
                endOverrideEnabled = _param.OverrideEnabled;
            }
        }
    }
}
