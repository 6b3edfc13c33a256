/*
 * Undo record for a param's override flag that keeps the param and its full path. It captures
 * begin and end flag values and reapplies the end value on do and the begin value on undo. If the
 * held param was disposed, it is looked up again by path before use.
 */
using UltimateUtilities;

namespace CalvoMex
{
    public class ParamStateChange : StateChange
    {
        /// <summary>
        /// Full path saved at construction so a replacement param can be found after disposal.
        /// </summary>
        protected string _paramPath;

        protected Param _param;

        protected bool _isOverrideType;
        public bool beginOverrideEnabled;

        public bool endOverrideEnabled;

        /// <summary>
        /// Re-resolves only when the held param reports WasDisposed; a failed lookup logs an error
        /// and leaves _param null.
        /// </summary>
        protected virtual void ValidateParam()
        {
            if (_param != null && _param.WasDisposed)
            {
                _param = ControllablesSetContainer.FindControllableAtPath(_paramPath) as Param;

                if (_param == null)
                {
                    UnityEngine.Debug.LogError($"{nameof(ParamStateChange)}: {nameof(ValidateParam)}: Param not found at path {_paramPath}");
                }
            }
        }

        public virtual Param Param => _param;

        public ParamStateChange(Param param)
        {
            this._param = param;

            // Cached so ToString can report the flag values without touching the param.
            this._isOverrideType = this._param.IsOverrideType;

            if (this._param.IsOverrideType)
            {
                this.beginOverrideEnabled = this._param.OverrideEnabled;
            }

            _paramPath = param.FullPath;
        }

        protected override void DoInternal()
        {
            ValidateParam();

            if (this._param.IsOverrideType)
            {
                // Assigns through OverrideEnabled, so the Normal undo rules apply and the changed
                // event fires when the value differs.
                this._param.OverrideEnabled = this.endOverrideEnabled;
            }
        }

        protected override void UndoInternal()
        {
            ValidateParam();

            if (this._param.IsOverrideType)
            {
                this._param.OverrideEnabled = this.beginOverrideEnabled;
            }
        }

        public override string ToString()
        {
            if (_isOverrideType)
            {
                return $"{nameof(ParamStateChange)} {_paramPath} OverrideEnabled: {beginOverrideEnabled} -> {endOverrideEnabled}";
            }
            else
            {
                return $"{nameof(ParamStateChange)} {_paramPath}";
            }
        }

        /// <summary>
        /// Capture only reads the flag, so both capture hooks do nothing for non-override params.
        /// </summary>
        protected override void CaptureBeginStateInternal()
        {
            if (this._param.IsOverrideType)
            {
                this.beginOverrideEnabled = this._param.OverrideEnabled;
            }
        }

        protected override void CaptureEndStateInternal()
        {
            if (this._param.IsOverrideType)
            {
                this.endOverrideEnabled = this._param.OverrideEnabled;
            }
        }
    }
}
