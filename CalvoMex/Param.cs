using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UltimateUtilities;
using TMPro;
using LiteDB;

namespace CalvoMex
{
    /// <summary>
    /// One control setting, almost always used to change some other setting that is not a preference.  Use PreferenceControllable for preferences
    /// </summary>
    public abstract class Param : Controllable
    {
        #region Constants

        /// <summary>
        /// ValueType for Param class when ValueType is not relevant to the Param class
        /// </summary>
        public const int ValueTypeNone = 0;

        /// <summary>
        /// ValueType for IntParam and other classes that derive from IntParam
        /// </summary>
        public const int ValueTypeInt = 10;

        /// <summary>
        /// ValueType for OverrideIntParam and other classes the implements an "Override" where the Param has an OverrideEnabled property.
        /// </summary>
        public const int ValueTypeIntOverride = 11;

        /// <summary>
        /// ValueType for FloatParam and other classes that derive from FloatParam
        /// </summary>
        public const int ValueTypeFloat = 20;

        /// <summary>
        /// ValueType for OverrideFloatParam and other classes the implements an "Override" where the Param has an OverrideEnabled property.
        /// </summary>
        public const int ValueTypeFloatOverride = 21;

        /// <summary>
        /// ValueType for Angle Params that implement a value that is an angle value
        /// </summary>
        public const int ValueTypeAngle = 25;

        /// <summary>
        /// ValueType for FloatAdjuster and other classes that derive from FloatAdjuster.  Floats that change dynamically.
        /// </summary>
        public const int ValueTypeFloatAdjuster = 26;

        /// <summary>
        /// ValueType for BoolParam and other classes that derive from BoolParam
        /// </summary>
        public const int ValueTypeBool = 30;

        /// <summary>
        /// ValueType for OverrideBoolParam and other classes the implements an "Override" where the Param has an OverrideEnabled property.
        /// </summary>
        public const int ValueTypeBoolOverride = 31;

        /// <summary>
        /// ValueType for StringParam and other classes that derive from StringParam
        /// </summary>
        public const int ValueTypeString = 40;

        /// <summary>
        /// ValueType for OverrideStringParam and other classes the implements an "Override" where the Param has an OverrideEnabled property.
        /// </summary>
        public const int ValueTypeStringOverride = 41;

        /// <summary>
        /// ValueType for StringChooserParam and other classes that derive from StringChooserParam
        /// </summary>
        public const int ValueTypeStringChooser = 45;

        /// <summary>
        /// ValueType for OverrideStringChooserParam and other classes the implements an "Override" where the Param has an OverrideEnabled property.
        /// </summary>
        public const int ValueTypeStringChooserOverride = 46;

        /// <summary>
        /// ValueType for Vector2Param and other classes that derive from Vector2Param
        /// </summary>
        public const int ValueTypeVector2 = 50;

        /// <summary>
        /// ValueType for Vector3Param and other classes that derive from Vector3Param
        /// </summary>
        public const int ValueTypeVector3 = 60;

        /// <summary>
        /// ValueType for RelativeVector3Param and other classes that derive from RelativeVector3Param
        /// </summary>
        public const int ValueTypeVector3Relative = 61;

        /// <summary>
        /// ValueType for Vector4Param and other classes that derive from Vector4Param
        /// </summary>
        public const int ValueTypeVector4 = 70;

        /// <summary>
        /// ValueType for QuaternionParam and other classes that derive from QuaternionParam
        /// </summary>
        public const int ValueTypeQuaternion = 80;

        /// <summary>
        /// ValueType for ColorParam and other classes that derive from ColorParam
        /// </summary>
        public const int ValueTypeColor = 90;

        /// <summary>
        /// ValueType for ColorOverrideParam and other classes that derive from ColorOverrideParam
        /// </summary>
        public const int ValueTypeColorOverride = 91;

        /// <summary>
        /// ValueType for FilePathParam and other classes that derive from FilePathParam
        /// </summary>
        public const int ValueTypeFilePath= 100;

        /// <summary>
        /// ValueType for TextureParam and other classes that derive from TextureParam
        /// </summary>
        public const int ValueTypeTexture = 110;

        /// <summary>
        /// ValueType for TextureOverrideParam and other classes the implements an "Override" where the Param has an OverrideEnabled property.
        /// </summary>
        public const int ValueTypeTextureOverride = 111;

        #endregion

        #region Value Type
        /// <summary>
        /// Values come from the constants above. Each override variant is its base type plus one,
        /// e.g. ValueTypeInt 10 → ValueTypeIntOverride 11 and ValueTypeColor 90 →
        /// ValueTypeColorOverride 91.
        /// </summary>
        public abstract int ValueType { get; }
        #endregion

        #region Event Code
        public UnityEvent<Param> OnChanged => _onChanged;
        protected UnityEvent<Param> _onChanged = new UnityEvent<Param>();
        #endregion

        #region Storage and Restore Code

        public bool isStorable = true;

        public bool isRestorable = true;
        public RestoreTime restoreTime = RestoreTime.Normal;

        protected bool isPreference = false;
        /// <summary>
        /// If this variable is set to true then settings will be saved in a database stored in Application.persistentDataPath of the user's system
        /// and a RestoreSettingsFromJSON() must be called somewhere in the early game/app intalization process.
        /// </summary>
        public bool alwaysStore = false;

        //restorable should always be checked before storable.

        //PreferenceId should generally be GroupName + "/" + name but we can fall back on the ID if GroupName is empty.
        public bool IsPreference
        {
            get
            {
                return isPreference;
            }
            set
            {
                // Turning preference on forces undo off and storage and restore on. Turning it off
                // leaves those three flags as they are.
                if (isPreference != value)
                {
                    isPreference = value;

                    if (isPreference)
                    {
                        undoEnabled = false;
                        isStorable = true;
                        isRestorable = true;
                    }
                }

            }
        }

        /// <summary>
        /// Empty for non-preferences. For example, GroupName "Audio" and Id "volume" give
        /// "Audio/volume", while an empty GroupName gives just "volume".
        /// </summary>
        public string PreferenceId
        {
            get
            {
                if (isPreference)
                {
                    if (!string.IsNullOrEmpty(GroupName))
                        return GroupName + "/" + Id;
                    else
                        return Id;
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// isStorable gates everything. With a tag expression, storage also requires the Param's
        /// tags to match, and without one every storable Param qualifies.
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

        protected virtual JSONClass InternalStoreJSON()
        {
            JSONClass jc = new JSONClass();
            if (_isOverrideType)
            {
                jc["overrideEnabled"].AsBool = OverrideEnabled;
            }
            return jc;
        }

        protected virtual BsonDocument InternalStoreBSON()
        {
            BsonDocument bd = new BsonDocument();
            if (_isOverrideType)
            {
                bd["overrideEnabled"] = OverrideEnabled;
            }
            return bd;
        }

        public virtual JSONClass StoreJSON(BooleanExpression tagMatchExpression = null, bool forceStore = false)
        {
            // Returns null, meaning "nothing to save", when nothing differs from defaults and
            // storage was not forced or marked always. For example, a storable Param at its
            // default value with OverrideEnabled equal to its default yields null.
            if (NeedsStore(tagMatchExpression) && ((alwaysStore || forceStore) || _notDefaultValue || (_isOverrideType && _notDefaultOverrideEnabled)))
            {
                return InternalStoreJSON();
            }
            else
            {
                return null;
            }
        }

        public virtual BsonDocument StoreBSON(BooleanExpression tagMatchExpression = null, bool forceStore = false)
        {
            if (NeedsStore(tagMatchExpression) && ((alwaysStore || forceStore) || _notDefaultValue || (_isOverrideType && _notDefaultOverrideEnabled)))
            {
                return InternalStoreBSON();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// A null document or missing key counts as missing. The Param is reset to the default only
        /// when setMissingToDefault is true; otherwise the current value is kept.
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

        protected virtual void InternalRestoreFromBSON(BsonDocument bd, bool setMissingToDefault)
        {
            if (_isOverrideType)
            {
                if (bd != null && bd.ContainsKey("overrideEnabled"))
                {
                    OverrideEnabled = bd["overrideEnabled"].AsBoolean;
                }
                else if (setMissingToDefault)
                {
                    OverrideEnabled = _defaultOverrideEnabled;
                }
            }
        }

        public virtual bool NeedsRestoreBase(RestoreTime checkTime, BooleanExpression tagMatchExpression = null)
        {
            bool result = false;

            // Each Param matches exactly one RestoreTime, so across the Early, Normal and Late
            // passes it is restored at most once. Any restore lock blocks every pass.
            if (isRestorable && !RestoreLocked && checkTime == restoreTime)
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

        public virtual bool NeedsEarlyRestore(BooleanExpression tagMatchExpression = null)
        {
            return NeedsRestoreBase(RestoreTime.Early, tagMatchExpression);
        }

        public virtual void EarlyRestoreFromJSON(JSONClass jc, BooleanExpression tagMatchExpression = null, bool setMissingToDefault = true)
        {
            if(NeedsEarlyRestore(tagMatchExpression))
            {
                InternalRestoreFromJSON(jc, setMissingToDefault);
            }
        }

        public virtual void EarlyRestoreFromBSON(BsonDocument bd, BooleanExpression tagMatchExpression = null, bool setMissingToDefault = true)
        {
            if(NeedsEarlyRestore(tagMatchExpression))
            {
                InternalRestoreFromBSON(bd, setMissingToDefault);
            }
        }

        public virtual bool NeedsRestore(BooleanExpression tagMatchExpression = null)
        {
            return NeedsRestoreBase(RestoreTime.Normal, tagMatchExpression);
        }

        public virtual void RestoreFromJSON(JSONClass jc, BooleanExpression tagMatchExpression = null, bool setMissingToDefault = true)
        {
            if (NeedsRestore(tagMatchExpression))
            {
                InternalRestoreFromJSON(jc, setMissingToDefault);
            }
        }

        public virtual void RestoreFromBSON(BsonDocument bd, BooleanExpression tagMatchExpression = null, bool setMissingToDefault = true)
        {
            if(NeedsRestore(tagMatchExpression))
            {
                InternalRestoreFromBSON(bd, setMissingToDefault);
            }
        }

        public virtual bool NeedsLateRestore(BooleanExpression tagMatchExpression = null)
        {
            return NeedsRestoreBase(RestoreTime.Late, tagMatchExpression);
        }

        public virtual void LateRestoreFromJSON(JSONClass jc, BooleanExpression tagMatchExpression = null, bool setMissingToDefault = true)
        {
            if(NeedsLateRestore(tagMatchExpression))
            {
                InternalRestoreFromJSON(jc, setMissingToDefault);
            }
        }

        public virtual void LateRestoreFromBSON(BsonDocument bd, BooleanExpression tagMatchExpression = null, bool setMissingToDefault = true)
        {
            if(NeedsLateRestore(tagMatchExpression))
            {
                InternalRestoreFromBSON(bd, setMissingToDefault);
            }
        }

        public enum RestoreTime
        {
            Early,
            Normal,
            Late
        }
        #endregion

        #region Default UI Implementation
        public virtual void RegisterDefaultButton(Button button)
        {
            // Params that can never be edited hide their default button instead of registering it.
            if(_neverInteractable)
            {
                button.gameObject.SetActive(false);
                return;
            }
            else
            {
                button.gameObject.SetActive(true); 
                UIUtils.RegisterButton(ref _defaultButtons, button, _interactable, SetValueToDefaultInteractive);
            }

        }

        public virtual void DeregisterDefaultButton(Button button)
        {
            if(_neverInteractable)
            {
                // Makes the button visible again on deregistration, undoing the hide done on
                // registration.
                button.gameObject.SetActive(true);
                return;
            }
            else
                UIUtils.DeregisterButton(_defaultButtons, button, SetValueToDefaultInteractive);
        }

        public abstract StateChange GetInstantStateChange();

        public abstract void SetDefaultFromCurrent();
        public abstract void SetValueToDefault();
        public abstract void SetValueToDefaultInteractive();

        protected HashSet<Button> _defaultButtons;
        #endregion

        #region NotDefault UI Implementation

        public bool NotDefaultValue => _notDefaultValue;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void SyncNotDefaultValue()
        {
            // The indicator shows if either the value or OverrideEnabled differs from its default.
            UIUtils.SetIndicatorsValue(_notDefaultValueIndicators, _notDefaultValue || (_isOverrideType && _notDefaultOverrideEnabled));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void SetNotDefaultValue(bool value)
        {
            // The indicators are only touched when the flag actually flips.
            if (_notDefaultValue != value)
            {
                _notDefaultValue = value;
                SyncNotDefaultValue();
            }
        }

        public virtual void RegisterNotDefaultValueIndicator(RectTransform indicator)
        {
            if(_neverInteractable)
            {
                indicator.gameObject.SetActive(false);
                return;
            }
            else
            {
                indicator.gameObject.SetActive(true); 
                UIUtils.RegisterIndicator(ref _notDefaultValueIndicators, indicator, _notDefaultValue || (_isOverrideType && _notDefaultOverrideEnabled));
            }
        }

        public virtual void DeregisterNotDefaultValueIndicator(RectTransform indicator)
        {
            if(_neverInteractable)
            {
                indicator.gameObject.SetActive(true);
                return;
            }
            else
                UIUtils.DeregisterIndicator(_notDefaultValueIndicators, indicator);
        }

        protected bool _notDefaultValue;
        protected HashSet<RectTransform> _notDefaultValueIndicators;
        #endregion

        #region OverrideEnabled UI Implementation
        /// <summary>
        /// Used to check if an instance of Param is actually an Override enabled param.
        /// </summary>
        /// <remarks>For normal Params instances IsOverrideType property will be false, for an instances of OverrideParam IsOverrideType will be true.</remarks>
        public virtual bool IsOverrideType => _isOverrideType;

        /// <summary>
        /// Called when OverrideEnabled property is changed
        /// </summary>
        public UnityEvent<Param> OnOverrideEnabledChanged => _onOverrideEnabledChanged;
        protected UnityEvent<Param> _onOverrideEnabledChanged = new UnityEvent<Param>();

        protected virtual void InternalSetOverrideEnabled(bool value, bool doCallback = true, UndoOption undoOption = UndoOption.Normal, bool interactive = false)
        {
            // Does nothing for non-override Params or when the value is unchanged, so no undo
            // entry or callback fires in either case.
            if (_isOverrideType && _overrideEnabled != value)
            {
                if (!Locked)
                {
                    // Recorded before _overrideEnabled changes. In the Force case the
                    // ParamStateChange constructor reads the old value as its begin state.
                    if (undoEnabled)
                    {
                        switch (undoOption)
                        {
                            case UndoOption.Normal:
                                // A normal set is only recorded while the UndoManager is recording
                                // or capturing this Param. Both states are given explicitly here.
                                if (UndoManager.IsRecording || (UndoManager.IsCapturing && UndoManager.IsCapturingParam(this)))
                                    UndoManager.RegisterStateChange(new ParamStateChange(this) { beginOverrideEnabled = _overrideEnabled, endOverrideEnabled = value });
                                break;
                            case UndoOption.Force:
                                UndoManager.RegisterStateChange(new ParamStateChange(this) { endOverrideEnabled = value });
                                break;
                            default:
                                break;
                        }
                    }

                    _overrideEnabled = value;

                    // Recomputed before syncing so the indicator reflects the new value.
                    _notDefaultOverrideEnabled = !(_overrideEnabled == _defaultOverrideEnabled);
                    SyncNotDefaultValue();

                    SyncOverrideEnabled();

                    if (doCallback)
                    {
                        _onOverrideEnabledChanged.Invoke(this);
                    }
                }
                else
                {
                    // When locked the value is kept. Toggles that the user already flipped are set
                    // back to the stored value.
                    SyncOverrideEnabled(); //Restores the ui elements to be synced with the original value without actually applying the change.
                }
            }
        }

        /// <summary>
        /// The default OverrideEnabled state.
        /// </summary>
        /// <remarks>
        /// The default state indicator indicates when the OverrideEnabled state is not the default.
        /// </remarks>
        public virtual bool DefaultOverrideEnabled
        {
            get => _defaultOverrideEnabled;
            set
            {
                // Changing the default never changes OverrideEnabled itself, only whether the
                // not-default indicator shows.
                if (_defaultOverrideEnabled != value)
                {
                    _defaultOverrideEnabled = value;

                    _notDefaultOverrideEnabled = !(_overrideEnabled == _defaultOverrideEnabled);
                    SyncNotDefaultValue();
                }
            }
        }

        /// <summary>
        /// Non-Interactive set and get property for OverrideEnabled.
        /// </summary>
        /// <remarks>
        /// When a change is made it will be recorded by UndoManager and will cause all OverrideEnabled toggles to sync to the new value.
        /// Use the call <see cref="IControllable.Lock"/> and <see cref="IControllable.Unlock"/>  to effectively ignore changes.
        /// <seealso cref="OverrideEnabledInteractive"/>
        /// <seealso cref="DefaultOverrideEnabled"/>
        /// </remarks>
        public virtual bool OverrideEnabled
        {
            get => _overrideEnabled;
            // The non-interactive setter records undo only when the UndoManager is recording or
            // capturing this Param.
            set => InternalSetOverrideEnabled(value, true, UndoOption.Normal, false);
        }

        /// <summary>
        /// Interactive set and get property for OverrideEnabled.
        /// </summary>
        /// <remarks>
        /// When a change is made it will always be recorded by UndoManager and will cause all OverrideEnabled toggles to sync to the new value.
        /// Use the call <see cref="IControllable.Lock"/> and <see cref="IControllable.Unlock"/>  to effectively ignore changes.
        /// <seealso cref="DefaultOverrideEnabled"/>
        /// </remarks>
        public virtual bool OverrideEnabledInteractive
        {
            get => _overrideEnabled;
            // The interactive setter always records an undo entry while undo is enabled.
            set => InternalSetOverrideEnabled(value, true, UndoOption.Force, true);
        }

        protected virtual void SyncOverrideEnabled()
        {
            UIUtils.SetTogglesValueWithoutNotify(_overrideEnabledToggles, _overrideEnabled);
        }

        /// <summary>
        /// Used as the toggle callback, so user clicks go through the interactive, always-recorded
        /// path.
        /// </summary>
        public virtual void SetOverrideEnabled(bool value)
        {
            OverrideEnabledInteractive = value;
        }

        public virtual void RegisterOverrideEnabledToggle(Toggle toggle)
        {
            UIUtils.RegisterToggle(ref _overrideEnabledToggles, toggle, _overrideEnabled, _interactable, SetOverrideEnabled);
        }

        public virtual void DeregisterOverrideEnabledToggle(Toggle toggle)
        {
            UIUtils.DeregisterToggle(_overrideEnabledToggles, toggle, SetOverrideEnabled);
        }
        #endregion

        #region Interactable UI Implementation
        protected override void SyncInteractable()
        {
            base.SyncInteractable();

            UIUtils.SetButtonsInteractable(_defaultButtons, _interactable);
            UIUtils.SetTogglesInteractable(_overrideEnabledToggles, _interactable);
        }
        #endregion

        #region RestoreLock Implementation
        /// <summary>
        /// Restore locks are held as a set of ids so several owners can lock at once. Restores stay
        /// blocked until every id is cleared.
        /// </summary>
        protected HashSet<string> _restoreLocks = new HashSet<string>();

        public virtual bool RestoreLocked => _restoreLocks != null && _restoreLocks.Count > 0;

        public virtual void SetRestoreLock(string lockUid)
        {
            if(!_restoreLocks.Contains(lockUid))
                _restoreLocks.Add(lockUid);
        }

        public virtual void ClearRestoreLock(string lockUid)
        {
            if(_restoreLocks != null)
                _restoreLocks.Remove(lockUid);
        }

        public virtual void ClearAllRestoreLocks()
        {
            _restoreLocks?.Clear();
        }
        #endregion

        #region Public Members

        public Param(ControllablesSet set, string id, string type, string displayName, string groupName = "", LevelOption level = LevelOption.Basic) : base (set, id, type, displayName, groupName, level) { }

        public Param(ControllablesSet set, string id, string type, string displayName, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic) : base (set, id, type, displayName, groupName, altGroupNames, alsoAddToSet, level) { }

        public Param(string id, string type, string displayName, LevelOption level = LevelOption.Basic) : base (id, type, displayName, level) { }

        internal Param(ControllablesSetContainer container, string id, string type, string displayName, LevelOption level = LevelOption.Basic) : base (container, id, type, displayName, level) { }

        protected bool _isOverrideType = false;

        protected bool _notDefaultOverrideEnabled;

        protected bool _defaultOverrideEnabled;

        protected bool _overrideEnabled;

        protected HashSet<Toggle> _overrideEnabledToggles;

        #endregion

        #region Protected Members

        protected override void Init()
        {
            base.Init();
            // Every Param carries the "Param" tag, so tag expressions used in store and restore
            // can select all Params by it.
            AddTag("Param");
        }

        #endregion
    }


}
