/*
 * Abstract base for parameters that adds JSON persistence, default-value tracking, an optional
 * override-enabled flag, and binding of default buttons, not-default indicators and override
 * toggles. Storing happens only when the param is storable, matches the tag filter and differs
 * from its default, unless storing is forced. Restoring runs in one of three phases chosen by
 * restoreTime and is blocked while any restore lock is held. Every change to the override flag
 * goes through InternalSetOverrideEnabled, which records undo, updates the not-default state and
 * refreshes bound UI. Subclasses supply the value type, the default handling and the
 * value-specific JSON.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UltimateUtilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using static CalvoMex.UIUtils;

namespace CalvoMex
{
    public abstract class Param : Controllable
    {
        /// <summary>
        /// isStorable gates StoreJSON through NeedsStore; isRestorable gates every restore phase
        /// through NeedsRestoreBase.
        /// </summary>
        public bool isStorable = true;
        public bool isRestorable = true;
        /// <summary>
        /// Chooses which one of EarlyRestoreFromJSON, RestoreFromJSON or LateRestoreFromJSON
        /// applies to this param; the other two do nothing for it.
        /// </summary>
        public RestoreTime restoreTime = RestoreTime.Normal;

        public enum RestoreTime
        {
            Early,
            Normal,
            Late
        }

        /// <summary>
        /// When true, StoreJSON writes the param even when its value and override flag equal their
        /// defaults.
        /// </summary>
        public bool alwaysStore = false;

        /// <summary>
        /// Codes returned by ValueType; where a kind has a variant named Override, its code is one
        /// above the plain code, e.g. Int 10 and IntOverride 11, Texture 110 and TextureOverride
        /// 111.
        /// </summary>
        public const int ValueTypeNone = 0;
        public const int ValueTypeInt = 10;
        public const int ValueTypeIntOverride = 11;
        public const int ValueTypeFloat = 20;
        public const int ValueTypeFloatOverride = 21;
        public const int ValueTypeAngle = 25;
        public const int ValueTypeFloatAdjuster = 26;
        public const int ValueTypeBool = 30;
        public const int ValueTypeBoolOverride = 31;
        public const int ValueTypeString = 40;
        public const int ValueTypeStringOverride = 41;
        public const int ValueTypeStringChooser = 45;
        public const int ValueTypeStringChooserOverride = 46;
        public const int ValueTypeVector2 = 50;
        public const int ValueTypeVector3 = 60;
        public const int ValueTypeVector3Relative = 61;
        public const int ValueTypeVector4 = 70;
        public const int ValueTypeQuaternion = 80;
        public const int ValueTypeColor = 90;
        public const int ValueTypeColorOverride = 91;
        public const int ValueTypeFilePath = 100;
        public const int ValueTypeTexture = 110;
        public const int ValueTypeTextureOverride = 111;

        public abstract int ValueType { get; }

        public abstract StateChange GetInstantStateChange();
        public abstract void SetDefaultFromCurrent();
        public abstract void SetValueToDefault();
        public abstract void SetValueToDefaultInteractive();

        /// <summary>
        /// Bound buttons that call SetValueToDefaultInteractive when clicked.
        /// </summary>
        protected HashSet<Button> _defaultButtons;

        /// <summary>
        /// Changed through SetNotDefaultValue; together with _notDefaultOverrideEnabled it decides
        /// storing and indicator state.
        /// </summary>
        protected bool _notDefaultValue;
        protected HashSet<RectTransform> _notDefaultValueIndicators;

        /// <summary>
        /// While false, storing, restoring and InternalSetOverrideEnabled all ignore the override
        /// flag.
        /// </summary>
        protected bool _isOverrideType = false;
        /// <summary>
        /// Cached result of _overrideEnabled != _defaultOverrideEnabled, recomputed whenever either
        /// side changes.
        /// </summary>
        protected bool _notDefaultOverrideEnabled;
        protected bool _defaultOverrideEnabled;
        protected bool _overrideEnabled;
        protected HashSet<Toggle> _overrideEnabledToggles;

        public Param(ControllablesSet set, string id, string type, string displayName, string groupName = "", LevelOption level = LevelOption.Basic)
            : base(set, id, type, displayName, groupName, level)
        {
        }

        public Param(ControllablesSet set, string id, string type, string displayName, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic)
            : base(set, id, type, displayName, groupName, altGroupNames, alsoAddToSet, level)
        {
        }

        public Param(string id, string type, string displayName, LevelOption level = LevelOption.Basic)
            : base(id, type, displayName, level)
        {
        }

        internal Param(ControllablesSetContainer container, string id, string type, string displayName, LevelOption level = LevelOption.Basic)
            : base(container, id, type, displayName, level)
        {

        }

        /// <summary>
        /// True only for storable params; when a tag filter is given it must also match this
        /// param's tags.
        /// </summary>
        protected virtual bool NeedsStore(BooleanExpression tagMatchExpression = null)
        {
            bool result = false;

            if (isStorable)
            {
                if (tagMatchExpression != null)
                {
                    result = tagMatchExpression.Eval(_tags);
                }
                else
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Base payload, in which only override types write an overrideEnabled key; virtual so
        /// value-specific keys can be added.
        /// </summary>
        protected virtual JSONClass InternalStoreJSON()
        {
            JSONClass jsonClass = new JSONClass();

            if (_isOverrideType)
            {
                jsonClass["overrideEnabled"].AsBool = OverrideEnabled;
            }

            return jsonClass;
        }

        public virtual JSONClass StoreJSON(BooleanExpression tagMatchExpression = null, bool forceStore = false)
        {
            // Returns null when nothing needs storing. Example: a storable param with no filter,
            // value at default, override flag at default and alwaysStore false gives null. On an
            // override type, flipping the override flag sets _notDefaultOverrideEnabled and the
            // JSON is written.
            if (NeedsStore(tagMatchExpression) && (alwaysStore || forceStore || _notDefaultValue || (_isOverrideType && _notDefaultOverrideEnabled)))
            {
                return InternalStoreJSON();
            }
            else return null;
        }

        /// <summary>
        /// A null jc or a missing overrideEnabled key leaves the flag unchanged unless
        /// setMissingToDefault is true, which resets it to _defaultOverrideEnabled. Both paths
        /// assign through OverrideEnabled, so undo rules and the changed event apply.
        /// </summary>
        protected virtual void InternalRestoreFromJSON(JSONClass jc, bool setMissingToDefault)
        {
            if (_isOverrideType)
            {
                if (jc != null && jc["overrideEnabled"] != null)
                {
                    OverrideEnabled = jc["overrideEnabled"].AsBool;
                }
                else if (setMissingToDefault)
                {
                    OverrideEnabled = _defaultOverrideEnabled;
                }
            }
        }

        /// <summary>
        /// Shared gate for the three restore phases: the param must be restorable, hold no restore
        /// lock, have restoreTime equal to checkTime, and match the tag filter if one is given.
        /// </summary>
        public virtual bool NeedsRestoreBase(RestoreTime checkTime, BooleanExpression tagMatchExpression = null)
        {
            bool result = false;

            if (isRestorable && !RestoreLocked && checkTime == restoreTime)
            {
                if (tagMatchExpression != null)
                {
                    result = tagMatchExpression.Eval(this._tags);
                }
                else
                {
                    result = true;
                }
            }

            return result;
        }

        public virtual bool NeedsEarlyRestore(BooleanExpression tagMatchExpression = null)
        {
            return NeedsRestoreBase(RestoreTime.Early, tagMatchExpression);
        }

        public virtual void EarlyRestoreFromJSON(JSONClass jc, BooleanExpression tagMatchExpression = null, bool setMissingToDefault = true)
        {
            if (NeedsEarlyRestore(tagMatchExpression))
            {
                InternalRestoreFromJSON(jc, setMissingToDefault);
            }
        }

        public virtual bool NeedsRestore(BooleanExpression tagMatchExpression = null)
        {
            return NeedsRestoreBase(RestoreTime.Normal, tagMatchExpression);
        }

        /// <summary>
        /// Same as the early variant but for RestoreTime.Normal, the phase used unless restoreTime
        /// is changed.
        /// </summary>
        public virtual void RestoreFromJSON(JSONClass jc, BooleanExpression tagMatchExpression = null, bool setMissingToDefault = true)
        {
            if (NeedsRestore(tagMatchExpression))
            {
                InternalRestoreFromJSON(jc, setMissingToDefault);
            }
        }

        public virtual bool NeedsLateRestore(BooleanExpression tagMatchExpression = null)
        {
            return NeedsRestoreBase(RestoreTime.Late, tagMatchExpression);
        }

        public virtual void LateRestoreFromJSON(JSONClass jc, BooleanExpression tagMatchExpression = null, bool setMissingToDefault = true)
        {
            if (NeedsLateRestore(tagMatchExpression))
            {
                InternalRestoreFromJSON(jc, setMissingToDefault);
            }
        }

        /// <summary>
        /// For a never-interactable param the button is hidden and not bound; otherwise it is shown
        /// and bound with the current interactable state.
        /// </summary>
        public virtual void RegisterDefaultButton(Button button)
        {
            if (_neverInteractable)
            {
                button.gameObject.SetActive(false);
                return;
            }
            else
            {
                button.gameObject.SetActive(true);
            }

            RegisterButton(ref _defaultButtons, button, _interactable, SetValueToDefaultInteractive);
        }

        /// <summary>
        /// For a never-interactable param this only shows the button again, because
        /// RegisterDefaultButton never bound it.
        /// </summary>
        public virtual void DeregisterDefaultButton(Button button)
        {
            if (_neverInteractable)
            {
                button.gameObject.SetActive(true);
                return;
            }

            DeregisterButton(_defaultButtons, button, SetValueToDefaultInteractive);
        }

        public bool NotDefaultValue => _notDefaultValue;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void SyncNotDefaultValue()
        {
            // The indicators show when either the value or, for override types, the override flag
            // differs from its default.
            SetIndicatorsValue(_notDefaultValueIndicators, _notDefaultValue || (_isOverrideType && _notDefaultOverrideEnabled));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void SetNotDefaultValue(bool value)
        {
            // Skips the UI refresh when the flag does not change.
            if (_notDefaultValue != value)
            {
                _notDefaultValue = value;
                SyncNotDefaultValue();
            }
        }

        /// <summary>
        /// Uses the same hide-and-skip rule as RegisterDefaultButton; a bound indicator starts with
        /// the current not-default state.
        /// </summary>
        public virtual void RegisterNotDefaultValueIndicator(RectTransform indicator)
        {
            if (_neverInteractable)
            {
                indicator.gameObject.SetActive(false);
                return;
            }
            else
            {
                indicator.gameObject.SetActive(true);
            }

            RegisterIndicator(ref _notDefaultValueIndicators, indicator, _notDefaultValue || (_isOverrideType && _notDefaultOverrideEnabled));
        }

        public virtual void DeregisterNotDefaultValueIndicator(RectTransform indicator)
        {
            if (_neverInteractable)
            {
                indicator.gameObject.SetActive(true);
                return;
            }

            DeregisterIndicator(_notDefaultValueIndicators, indicator);
        }

        public virtual bool IsOverrideType => _isOverrideType;

        public UnityEvent<Param> OnOverrideEnabledChanged => _onOverrideEnabledChanged;

        protected UnityEvent<Param> _onOverrideEnabledChanged = new UnityEvent<Param>();

        /// <summary>
        /// Does nothing for non-override types or an unchanged value. When Locked, the value stays
        /// and the toggles are resynced to it. Normal records begin and end values only while the
        /// undo manager is recording, or capturing this param. Force records a ParamStateChange
        /// built from the current state, and None records nothing.
        /// </summary>
        protected virtual void InternalSetOverrideEnabled(bool value, bool doCallback = true, UndoOption undoOption = UndoOption.Normal, bool interactive = false)
        {
            if (_isOverrideType && _overrideEnabled != value)
            {
                if (!Locked)
                {
                    if (undoEnabled)
                    {
                        switch (undoOption)
                        {
                            case UndoOption.Normal:
                                if (UndoManager.IsRecording || (UndoManager.IsCapturing && UndoManager.IsCapturingParam(this)))
                                {
                                    UndoManager.RegisterStateChange(new ParamStateChange(this)
                                    {
                                        beginOverrideEnabled = this._overrideEnabled,
                                        endOverrideEnabled = value
                                    });
                                }
                                break;

                            case UndoOption.Force:
                                // Only the begin value is captured here, by the ParamStateChange
                                // constructor; endOverrideEnabled is not set at this point.
                                UndoManager.RegisterStateChange(new ParamStateChange(this));
                                break;

                            case UndoOption.None:
                            default:
                                break;
                        }
                    }

                    // Assigned before the sync calls so indicators and toggles read the new value.
                    _overrideEnabled = value;
                    _notDefaultOverrideEnabled = (_overrideEnabled != _defaultOverrideEnabled);

                    SyncNotDefaultValue();
                    SyncOverrideEnabled();

                    if (doCallback)
                    {
                        _onOverrideEnabledChanged.Invoke(this);
                    }
                }
                else
                {
                    SyncOverrideEnabled();
                }
            }
        }

        /// <summary>
        /// Changing the default can flip the not-default state without touching the value, so only
        /// the indicators are refreshed; no undo is recorded and no event fires.
        /// </summary>
        public virtual bool DefaultOverrideEnabled
        {
            get => _defaultOverrideEnabled;

            set
            {
                if (this._defaultOverrideEnabled != value)
                {
                    this._defaultOverrideEnabled = value;

                    _notDefaultOverrideEnabled = (_overrideEnabled != _defaultOverrideEnabled);

                    SyncNotDefaultValue();
                }
            }
        }

        public virtual bool OverrideEnabled
        {
            get => this._overrideEnabled;
            // Plain assignment uses the Normal undo option.
            set => InternalSetOverrideEnabled(value);
        }

        public virtual bool OverrideEnabledInteractive
        {
            get => this._overrideEnabled;
            // Interactive assignment always records an undo entry through the Force option.
            set => InternalSetOverrideEnabled(value, true, UndoOption.Force, true);
        }

        /// <summary>
        /// Updates toggles without firing their callbacks, so SetOverrideEnabled is not re-entered.
        /// </summary>
        protected virtual void SyncOverrideEnabled()
        {
            SetTogglesValueWithoutNotify(_overrideEnabledToggles, _overrideEnabled);
        }

        /// <summary>
        /// Target of bound toggles' value-changed callbacks; routes through the interactive setter.
        /// </summary>
        public virtual void SetOverrideEnabled(bool value)
        {
            this.OverrideEnabledInteractive = value;
        }

        public virtual void RegisterOverrideEnabledToggle(Toggle toggle)
        {
            RegisterToggle(ref _overrideEnabledToggles, toggle, _overrideEnabled, _interactable, SetOverrideEnabled);
        }

        public virtual void DeregisterOverrideEnabledToggle(Toggle toggle)
        {
            DeregisterToggle(_overrideEnabledToggles, toggle, SetOverrideEnabled);
        }

        /// <summary>
        /// Extends the base interactable sync to the default buttons and override toggles of this
        /// class.
        /// </summary>
        protected override void SyncInteractable()
        {
            base.SyncInteractable();
            SetButtonsInteractable(_defaultButtons, _interactable);
            SetTogglesInteractable(_overrideEnabledToggles, _interactable);
        }

        /// <summary>
        /// Held restore lock ids; any held id blocks all restore phases. Ids are stored once, so a
        /// single ClearRestoreLock removes a lock that was set several times.
        /// </summary>
        protected HashSet<string> _restoreLocks = new HashSet<string> ();

        public virtual bool RestoreLocked => _restoreLocks != null && _restoreLocks.Count > 0;

        public virtual void SetRestoreLock(string lockUid)
        {
            if (!_restoreLocks.Contains(lockUid))
            {
                _restoreLocks.Add(lockUid);
            }
        }

        public virtual void ClearRestoreLock(string lockUid)
        {
            _restoreLocks?.Remove(lockUid);
        }

        public virtual void ClearAllRestoreLocks()
        {
            _restoreLocks?.Clear();
        }

        /// <summary>
        /// Adds the Param tag so tag-match expressions given to store and restore can select
        /// params.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            AddTag("Param");
        }
    }
}
