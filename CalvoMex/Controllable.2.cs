using System;
using System.Collections.Generic;
using System.Linq;
using UltimateUtilities;
using TMPro;
using UnityEngine;
using static UltimateUtilities.UIUtils;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CalvoMex
{
    /// <summary>
    /// Base for objects that can be stored within a ControllablesSet. Comes with many built-in UI features.
    /// </summary>
    public abstract class Controllable : IDisposable
    {
        public enum LevelOption
        {
            Basic = 0,
            Advanced = 1,
            Expert = 2
        }

        // Undo Enabling/Disabling //

        public bool undoEnabled = true;

        // Methods //

        protected enum UndoOption
        {
            Normal = 0,
            Skip = 1,
            Force = 2
        }

        #region Path/ID/Containers...

        // Path //

            // Strings //
        
        protected HashSet<TMP_Text> _pathTexts;

        /// <summary>
        /// This will always point at the Controllable via its Id and its Parent.
        /// </summary>
        public virtual ControllablesSetContainer Container { get; internal set; }

        /// <summary>
        /// This will always point at the Controllable via its Id and its Parent.
        /// </summary>
        public virtual ControllablesSet Set { get; internal set; }

        /// <summary>
        /// This will always point at the Controllable via its Id and its Parent.
        /// </summary>
        public virtual ControllablesSetGroup Group { get; internal set; }

        /// <summary>
        /// Only points at the Controllable via its Id and its Parent, not its UidInUISystem or its hash.
        /// This is mainly useful for removing a Controllable from its Parent.
        /// </summary>
        public virtual string Path
        {
            get
            {
                // Precedence is Group, then Set, then Container. With both Group and Set assigned,
                // only Group's Id shows up.
                if (Group != null) // Group is the most placed in, so check it 1st
                {
                    return Group.Id + '/' + Id;
                }
                else if (Set != null) // Set is 2nd
                {
                    return Set.Id + '/' + Id;
                }
                else if (Container != null) // Container is 3rd, despite it's parent Set being 2nd since it's more like a "homebase" than a deeply placed object
                {
                    // A Container contributes its Uid, not its Id, while a Group or Set
                    // contributes its Id.
                    return Container.Uid + '/' + Id;
                }
                else
                {
                    // With no parent the path is just "/" + Id. A null Id gives "/".
                    return '/' + Id;
                }
            }
        }
        public virtual void SyncPathUI()
        {
            // Path is only recomputed when at least one text is registered.
            if (_pathTexts != null && _pathTexts.Count > 0) UIUtils.SetTextsValue(_pathTexts, Path);
        }
        public virtual void RegisterPathText(TMP_Text text)
        {
            UIUtils.RegisterText(ref _pathTexts, text, Path);
        }
        public virtual void DeregisterPathText(TMP_Text text)
        {
            UIUtils.DeregisterText(_pathTexts, text);
        }

        protected HashSet<TMP_Text> _fullPathTexts;

        public virtual string FullPathFormatted
        {
            get
            {
                if (Group != null) // Group is the most placed in, so check it 1st
                {
                    // Nested parents get Depth + 1 spaces of indentation; depth 0 gets none. For
                    // example, with the parent formatted as "/a", Depth 2 and Id "x", the result
                    // is "/a/\n   x".
                    string depth = Group.Depth > 0 ? new string(' ', Group.Depth + 1) : "";
                    // Recursion runs up through each parent's own FullPathFormatted, so every
                    // level adds one line.
                    return Group.FullPathFormatted + '/' + '\n' + depth + Id;
                }
                else if (Set != null) // Set is 2nd
                {
                    string depth = Set.Depth > 0 ? new string(' ', Set.Depth + 1) : "";
                    return Set.FullPathFormatted + '/' + '\n' + depth + Id;
                }
                else if (Container != null) // Container is 3rd, despite it's parent Set being 2nd since it's more like a "homebase" than a deeply placed object
                {
                    string depth = Container.Depth > 0 ? new string(' ', Container.Depth + 1) : "";
                    return Container.FullPathFormatted + '/' + '\n' + depth + Id;
                }
                else
                {
                    return '/' + Id;
                }
            }
        }

        /// <summary>
        /// The full path of this Controllable through its whole parental hierarchy, ending in its own Id.
        /// </summary>
        public virtual string FullPath
        {
            get
            {
                if (Group != null) // Group is the most placed in, so check it 1st
                {
                    // Unlike Path, this recurses through every parent's FullPath, so it carries
                    // the whole chain down to the root.
                    return Group.FullPath + '/' + Id;
                }
                else if (Set != null) // Set is 2nd
                {
                    return Set.FullPath + '/' + Id;
                }
                else if (Container != null) // Container is 3rd, despite it's parent Set being 2nd since it's more like a "homebase" than a deeply placed object
                {
                    return Container.FullPath + '/' + Id;
                }
                else
                {
                    return '/' + Id;
                }
            }
        }
        public virtual void SyncFullPathUI()
        {
            if (_fullPathTexts != null && _fullPathTexts.Count > 0) UIUtils.SetTextsValue(_fullPathTexts, FullPathFormatted);
        }
        public virtual void RegisterFullPathText(TMP_Text text)
        {
            UIUtils.RegisterText(ref _fullPathTexts, text, FullPathFormatted);
        }
        public virtual void DeregisterFullPathText(TMP_Text text)
        {
            UIUtils.DeregisterText(_fullPathTexts, text);
        }

        protected HashSet<TMP_Text> _realContainerUidTexts;

        /// <summary>
        /// If this is placed directly in a Container, this will return its Uid. If this is placed in a Set, this will return the Set's RealContainerUid.
        /// </summary>
        public virtual string RealContainerUid
        {
            get
            {
                if (Group != null) // Group is the most placed in, so check it 1st
                {
                    return Group.RealContainerUid;
                }
                else if (Set != null) // Set is 2nd
                {
                    return Set.RealContainerUid;
                }
                else if (Container != null) // Container is 3rd, despite it's parent Set being 2nd since it's more like a "homebase" than a deeply placed object
                {
                    // This recurses until some parent answers from a Container; with no parent the
                    // answer is "".
                    return Container.RealContainerUid;
                }
                else
                {
                    // An empty string, not null, marks "no container".
                    return "";
                }
            }
        }
        public virtual void RegisterRealContainerUidText(TMP_Text text)
        {
            UIUtils.RegisterText(ref _realContainerUidTexts, text, RealContainerUid);
        }
        public virtual void DeregisterRealContainerUidText(TMP_Text text)
        {
            UIUtils.DeregisterText(_realContainerUidTexts, text);
        }
        
        protected HashSet<TMP_Text> _parentIdTexts;

        public virtual string ParentId
        {
            get
            {
                if (Group != null) // Group is the most placed in, so check it 1st
                {
                    return Group.Id;
                }
                else if (Set != null) // Set is 2nd
                {
                    return Set.Id;
                }
                else if (Container != null) // Container is 3rd, despite it's parent Set being 2nd since it's more like a "homebase" than a deeply placed object
                {
                    return Container.Uid;
                }
                else
                {
                    // An empty string, not null, means no parent.
                    return "";
                }
            }
        }
        /// <summary>
        /// Parent changes do not call this on their own; whoever moves the item must call it.
        /// </summary>
        public virtual void SyncParentIdUI()
        {
            if (_parentIdTexts != null && _parentIdTexts.Count > 0) UIUtils.SetTextsValue(_parentIdTexts, ParentId);
        }
        public virtual void RegisterParentIdText(TMP_Text text)
        {
            UIUtils.RegisterText(ref _parentIdTexts, text, ParentId);
        }
        public virtual void DeregisterParentIdText(TMP_Text text)
        {
            UIUtils.DeregisterText(_parentIdTexts, text);
        }

        // ID //

            // Strings //

        protected string _id;
        protected HashSet<TMP_Text> _idTexts;

        /// <summary>
        /// This is the name this Controllable is refered to in a Parent's functions. 
        /// Is not the name visible in the UI.
        /// </summary>
        public virtual string Id
        {
            get { return _id; }
            protected set
            {
                // The sync runs only on an actual change. Setting an equal Id does not refresh the
                // texts.
                if (_id != value)
                {
                    _id = value;
                    SyncId();
                }
            }
        }
        protected virtual void SyncId()
        {
            // Only the Id texts are refreshed. Path, FullPath and ParentId texts that depend on Id
            // need their own Sync calls.
            UIUtils.SetTextsValue(_idTexts, _id);
        }
        public virtual void RegisterIdText(TMP_Text text)
        {
            UIUtils.RegisterText(ref _idTexts, text, _id);
        }
        public virtual void DeregisterIdText(TMP_Text text)
        {
            UIUtils.DeregisterText(_idTexts, text);
        }

            // Data //

        protected string _type;
        protected HashSet<TMP_Text> _typeTexts;

        /// <summary>
        /// What kind of Controllable this is, EG: "button". 
        /// </summary>
        public virtual string Type
        {
            get { return _type; }
            protected set
            {
                if (_type != value)
                {
                    _type = value;
                    SyncType();
                }
            }
        }
        protected virtual void SyncType()
        {
            UIUtils.SetTextsValue(_typeTexts, _type);
        }
        public virtual void RegisterTypeText(TMP_Text text)
        {
            UIUtils.RegisterText(ref _typeTexts, text, _type);
        }
        public virtual void DeregisterTypeText(TMP_Text text)
        {
            UIUtils.DeregisterText(_typeTexts, text);
        }

            // Display //

        protected string _displayName;
        protected HashSet<TMP_Text> _displayNameTexts;

        /// <summary>
        /// What a user should see as the name of this Controllable. 
        /// If set to null, the DisplayName will use the controllable's assigned ID instead. 
        /// </summary>
        public virtual string DisplayName
        {
            get
            {
                // A null display name is replaced by the current Id on first read and kept from
                // then on. A later Id change does not reach DisplayName, and this fill does not
                // call SyncDisplayName.
                if (_displayName == null) _displayName = _id;
                return _displayName;
            }
            protected set
            {
                if (_displayName != value)
                {
                    _displayName = value;
                    SyncDisplayName();
                }
            }
        }
        protected virtual void SyncDisplayName()
        {
            UIUtils.SetTextsValue(_displayNameTexts, _displayName);
        }
        public virtual void RegisterDisplayNameText(TMP_Text text)
        {
            UIUtils.RegisterText(ref _displayNameTexts, text, _displayName);
        }
        public virtual void DeregisterDisplayNameText(TMP_Text text)
        {
            UIUtils.DeregisterText(_displayNameTexts, text);
        }

        protected LevelOption _level;
        protected HashSet<TMP_Text> _levelTexts;

        /// <summary>
        /// At what detail user setting this Controllable should be visible at, from basic, advanced or expert.
        /// </summary>
        public virtual LevelOption Level
        {
            get
            {
                return _level;
            }
            internal set
            {
                if (_level != value)
                {
                    _level = value;
                    SyncLevel();
                }
            }
        }
        protected virtual void SyncLevel()
        {
            UIUtils.SetTextsValue(_levelTexts, _level.ToString());
        }
        public virtual void RegisterLevelText(TMP_Text text)
        {
            UIUtils.RegisterText(ref _levelTexts, text, _level.ToString());
        }
        public virtual void DeregisterLevelText(TMP_Text text)
        {
            UIUtils.DeregisterText(_levelTexts, text);
        }

            // Hierarchy //

        protected string _groupName;
        protected List<string> _altGroupNames;
        protected bool _alsoAddToSet;

        /// <summary>
        /// The name of the VRGroup to place the UI for the Controllable in (if the Controllable is in a set).
        /// </summary>
        public virtual string GroupName
        {
            get
            {
                return _groupName;
            }
            protected set
            {
                _groupName = value;
            }
        }
        public virtual List<string> AltGroupNames
        {
            get { return _altGroupNames; }
            protected set { _altGroupNames = value; }
        }
        public virtual bool AlsoAddToSet
        {
            get { return _alsoAddToSet; }
            protected set { _alsoAddToSet = value; }
        }
        #endregion

        #region Tagging
        // Tagging //

        protected HashSet<string> _tags = new HashSet<string>();

        public virtual IEnumerable<string> Tags
        {
            get
            {
                return _tags;
            }
        }

        public virtual bool HasTag(string tag)
        {
            return _tags.Contains(tag);
        }
        /// <summary>
        /// Adding an existing tag neither changes the set nor fires TagsChanged.
        /// </summary>
        public virtual void AddTag(string tag)
        {
            if (!_tags.Contains(tag))
            {
                _tags.Add(tag);
                InternalTagsChanged();
            }
        }
        /// <summary>
        /// Removing a missing tag fires nothing.
        /// </summary>
        public virtual void RemoveTag(string tag)
        {
            if (_tags.Contains(tag))
            {
                _tags.Remove(tag);
                InternalTagsChanged();
            }
        }

        /// <summary>
        /// Note that this does not give the specific tag that was added or removed.
        /// </summary>
        public UnityEvent<Controllable> TagsChanged
        {
            get
            {
                return _tagsChanged;
            }
        }
        protected UnityEvent<Controllable> _tagsChanged = new UnityEvent<Controllable>();

        /// <summary>
        /// Listeners get only the item and must re-read Tags to learn what changed.
        /// </summary>
        protected virtual void InternalTagsChanged()
        {
            _tagsChanged.Invoke(this);
        }
        #endregion

        #region Lock/Visibility
        // Lock / Visibility //

            // Locking //

        public virtual void SetAlwaysLocked()
        {
            // After this, the direct-lock toggles stay visible but can no longer be clicked.
            if (!_alwaysLocked)
            {
                _alwaysLocked = true;
                // The direct lock is forced on and the UI synced, even if DirectLock was already
                // true.
                _directLock = true;
                SyncDirectLock();
            }
        }

        protected bool _alwaysLocked;
        protected bool _tempUnlock;
        /// <summary>
        /// Whether the Controllable is interactable, from the <see cref="_directLock"/> value and its locks.
        /// </summary>
        public virtual bool Locked { get { return (!_tempUnlock && (_directLock || (_locks != null && _locks.Count > 0))); } }

        internal virtual void SetTempUnlock()
        {
            _tempUnlock = true;
        }
        internal virtual void ClearTempUnlock()
        {
            _tempUnlock = false;
        }

        /// <summary>
        /// Whether the Controllable is locked from its own for interactions.
        /// </summary>
        public virtual bool DirectLock
        {
            get
            {
                return _directLock;
            }
            set
            {
                if (_directLock != value)
                {
                    _directLock = value;
                    SyncDirectLock();
                }
            }
        }
        protected bool _directLock = false;
        protected HashSet<Toggle> _directLockToggles;

        protected virtual void SyncDirectLock()
        {
            // The value is pushed without notify, so the toggle's own SetDirectLock listener does
            // not fire back into this setter.
            UIUtils.SetTogglesValueWithoutNotify(_directLockToggles, _directLock);
            UIUtils.SetTogglesInteractable(_directLockToggles, !_alwaysLocked);
        }

        public virtual void SetDirectLock(bool b)
        {
            DirectLock = b;
        }
        
        public virtual void RegisterDirectLockToggle(Toggle toggle)
        {
            // A new toggle is disabled from the start when the item is always locked.
            UIUtils.RegisterToggle(ref _directLockToggles, toggle, _directLock, !_alwaysLocked, SetDirectLock);
        }
        public virtual void DeregisterDirectLockToggle(Toggle toggle)
        {
            UIUtils.DeregisterToggle(_directLockToggles, toggle, SetDirectLock);
        }

            // Locks //

        /// <summary>
        /// Add a Lock to this Controllable, from its UiSystem's UI Uid.
        /// </summary>
        public virtual void SetLock(string lockUid)
        {
            // A HashSet ignores duplicates anyway, so adding the same lock id twice leaves one
            // entry. Changing locks updates no UI and fires no event.
            if (!_locks.Contains(lockUid))
            {
                _locks.Add(lockUid);
            }
        }
        /// <summary>
        /// Remove a Lock from this Controllable, from its UiSystem's UI Uid.
        /// </summary>
        public virtual void ClearLock(string lockUid)
        {
            // Removing an id that was never added does nothing.
            _locks.Remove(lockUid);
        }
        /// <summary>
        /// Remove all Locks from this Controllable, from its UiSystem's UI Uid.
        /// </summary>
        public virtual void ClearAllLocks()
        {
            _locks.Clear();
        }

        protected HashSet<string> _locks = new HashSet<string>();

            // Visibility //

        /// <summary>
        /// Register a UI's container, meaning the UI will enable and disable from this Controllable's visibility.
        /// </summary>
        public virtual void RegisterUIContainer(GameObject container)
        {
            if (!_UIContainers.Contains(container))
            {
                _UIContainers.Add(container);
                // A new container is switched to the current visibility at once, so it never shows
                // while the item is hidden.
                container.SetActive(_visible);
            }
        }

        /// <summary>
        /// Deregister a UI's container from the Controllable.
        /// </summary>
        public virtual void DeregisterUIContainer(GameObject container)
        {
            if (_UIContainers != null && _UIContainers.Contains(container))
            {
                _UIContainers.Remove(container);
            }
        }

        protected HashSet<GameObject> _UIContainers = new HashSet<GameObject>();

        /// <summary>
        /// Whether or not the Controllable should be visible (its UI active or not).
        /// </summary>
        public virtual bool Visible
        {
            get 
            { 
                return _visible;
            }
            set
            {
                if (_visible != value)
                {
                    _visible = value;
                    SyncVisible();
                }
            }
        }
        protected bool _visible = true;
        protected HashSet<Toggle> _visibleToggles;

        protected virtual void SyncVisible()
        {
            // Only items without a Container tell their parent. Group takes precedence over Set,
            // matching the Path order.
            if (Container == null)
            {
                if (Group != null) Group.NotifyControllableVisibilityChanged();
                else if (Set != null) Set.NotifyControllableVisibilityChanged();
            }
            // The value is pushed without notify, so the SetVisible listener on the toggle does
            // not fire again.
            UIUtils.SetTogglesValueWithoutNotify(_visibleToggles, _visible);
            if (_UIContainers != null)
            {
                foreach (GameObject UiContainer in _UIContainers)
                {
                    UiContainer.SetActive(_visible);
                }
            }
        }

        public virtual void SetVisible(bool b)
        {
            Visible = b;
        }

        public virtual void RegisterVisibleToggle(Toggle toggle)
        {
            // Visible toggles are always interactable, unlike the lock and interactable toggles.
            UIUtils.RegisterToggle(ref _visibleToggles, toggle, _visible, true, SetVisible);
        }
        public virtual void DeregisterVisibleToggle(Toggle toggle)
        {
            UIUtils.DeregisterToggle(_visibleToggles, toggle, SetVisible);
        }

            // Interactable //

        protected bool _neverInteractable;
        /// <summary>
        /// If this Controllable should never be able to be interacted with.
        /// Is completely evaluated when this is changed. 
        /// That means that other data like <see cref="Interactable"/> will be ignored.
        /// </summary>
        public bool NeverInteractable
        {
            get
            {
                return _neverInteractable;
            }
        }

        /// <summary>
        /// This only ever moves one way; nothing shown here clears _neverInteractable.
        /// </summary>
        public virtual void SetNeverInteractable()
        {
            if (!_neverInteractable)
            {
                _neverInteractable = true;
                // Interactable is forced false, and the toggles are disabled through
                // SyncInteractable.
                _interactable = false;
                SyncInteractable();
            }
        }

        protected bool _interactable = true;
        protected HashSet<Toggle> _interactableToggles;
        /// <summary>
        /// Whether or not the Controllable is interactable. 
        /// </summary>
        public virtual bool Interactable
        {
            get
            {
                return _interactable;
            }

            set
            {
                if (_interactable != value)
                {
                    _interactable = value;
                    SyncInteractable();
                }
            }
        }

        protected virtual void SyncInteractable()
        {
            UIUtils.SetTogglesValueWithoutNotify(_interactableToggles, _interactable);
            // The toggles still show _interactable but are greyed out once NeverInteractable is
            // set.
            UIUtils.SetTogglesInteractable(_interactableToggles, !_neverInteractable);
        }

        public virtual void SetInteractable(bool b)
        {
            Interactable = b;
        }

        public virtual void RegisterInteractableToggle(Toggle toggle)
        {
            UIUtils.RegisterToggle(ref _interactableToggles, toggle, _interactable, !_neverInteractable, SetInteractable);
        }
        public virtual void DeregisterInteractableToggle(Toggle toggle)
        {
            UIUtils.DeregisterToggle(_interactableToggles, toggle, SetInteractable);
        }

            // Query //

        /// <summary>
        /// Event for subscribers to a tactic for providing UIVisibility. 
        /// Fired via <see cref="RequestUIVisibility"/>.
        /// </summary>
        public static UnityEvent<Controllable> OnRequestedUIVisibility
        {
            get
            {
                return _onRequestedUIVisibility;
            }
        }
        protected static UnityEvent<Controllable> _onRequestedUIVisibility = new UnityEvent<Controllable>();

        /// <summary>
        /// Asks subscribers to <see cref="OnRequestedUIVisibility"/> if this Controllable should be visible in the UI, thus the UI for this Controllable should be active.
        /// Subscribers should be tactics that each check different things that have control over the visibility of a Controllable's UI.
        /// </summary>
        public virtual void RequestUIVisibility()
        {
            // The event is static, so every subscriber sees the request from every Controllable
            // and must check the argument.
            _onRequestedUIVisibility.Invoke(this);
        }
        #endregion
        #region Selections
        // Selection //

            // Global //

        public static UnityEvent<Controllable> OnGlobalSelectControllable
        {
            get
            {
                return _onGlobalSelectControllable;
            }
        }
        protected static UnityEvent<Controllable> _onGlobalSelectControllable = new UnityEvent<Controllable>();
        public static UnityEvent<Controllable> OnGlobalSelectControllableInteractive
        {
            get
            {
                return _onGlobalSelectControllableInteractive;
            }
        }
        protected static UnityEvent<Controllable> _onGlobalSelectControllableInteractive = new UnityEvent<Controllable>();
        public static UnityEvent<Controllable> OnGlobalSelectControllableNonInteractive
        {
            get
            {
                return _onGlobalSelectControllableNonInteractive;
            }
        }
        protected static UnityEvent<Controllable> _onGlobalSelectControllableNonInteractive = new UnityEvent<Controllable>();
        /// <summary>
        /// Only one Controllable is globally selected at a time, across all instances.
        /// </summary>
        public static Controllable GlobalSelectedControllable
        {
            get
            {
                return _globalSelectedControllable;
            }
            protected set
            {
                if (_globalSelectedControllable != value)
                {
                    // The old holder is cleared through its callback rather than its
                    // GlobalSelected setter. Going through the setter would write this static
                    // property again and recurse.
                    if (_globalSelectedControllable != null)
                    {
                        _globalSelectedControllable.GlobalDeselectCallback();
                    }
                    _globalSelectedControllable = value;
                    // The general event fires first, then the non-interactive one. The interactive
                    // setter below fires the interactive one instead.
                    _onGlobalSelectControllable.Invoke(_globalSelectedControllable);
                    _onGlobalSelectControllableNonInteractive.Invoke(_globalSelectedControllable);
                }
            }
        }
        protected static Controllable _globalSelectedControllable;
        /// <summary>
        /// This holds the same backing field as GlobalSelectedControllable; only the event fired on
        /// change differs.
        /// </summary>
        public static Controllable GlobalSelectedControllableInteractive
        {
            get
            {
                return _globalSelectedControllable;
            }
            protected set
            {
                if (_globalSelectedControllable != value)
                {
                    if (_globalSelectedControllable != null)
                    {
                        _globalSelectedControllable.GlobalDeselectCallback();
                    }
                    _globalSelectedControllable = value;
                    _onGlobalSelectControllable.Invoke(_globalSelectedControllable);
                    _onGlobalSelectControllableInteractive.Invoke(_globalSelectedControllable);
                }
            }
        }
        public UnityEvent<Controllable> OnGlobalSelect
        {
            get
            {
                return _onGlobalSelect;
            }
        }
        protected UnityEvent<Controllable> _onGlobalSelect = new UnityEvent<Controllable>();
        public UnityEvent<Controllable> OnGlobalDeselect
        {
            get
            {
                return _onGlobalDeselect;
            }
        }
        protected UnityEvent<Controllable> _onGlobalDeselect = new UnityEvent<Controllable>();
        public virtual bool GlobalSelected
        {
            get
            {
                return _globalSelected;
            }
            set
            {
                if (_globalSelected != value)
                {
                    _globalSelected = value;
                    if (_globalSelected)
                    {
                        // The per-instance select event fires before the static selection moves,
                        // so a listener here still sees the previous holder in
                        // GlobalSelectedControllable.
                        _onGlobalSelect.Invoke(this);
                        GlobalSelectedControllable = this;
                    }
                    else
                    {
                        // Clearing the static property runs GlobalDeselectCallback on this item
                        // when it is the holder. That is where OnGlobalDeselect fires.
                        GlobalSelectedControllable = null;
                    }
                    SyncGlobalSelected();
                }
            }
        }
        public virtual bool GlobalSelectedInteractive
        {
            get
            {
                return _globalSelected;
            }
            set
            {
                if (_globalSelected != value)
                {
                    _globalSelected = value;
                    if (_globalSelected)
                    {
                        _onGlobalSelect.Invoke(this);
                        GlobalSelectedControllableInteractive = this;
                    }
                    else
                    {
                        GlobalSelectedControllableInteractive = null;
                    }
                    SyncGlobalSelected();
                }
            }
        }
        /// <summary>
        /// This is called on the outgoing holder when the selection moves. It clears only the local
        /// flag and leaves the static field to the caller.
        /// </summary>
        protected virtual void GlobalDeselectCallback()
        {
            _globalSelected = false;
            _onGlobalDeselect.Invoke(this);
            SyncGlobalSelected();
        }
        protected bool _globalSelected = false;
        protected HashSet<RectTransform> globalSelectedIndicators;
        protected virtual void SyncGlobalSelected()
        {
            UIUtils.SetIndicatorsValue(globalSelectedIndicators, _globalSelected);
        }
        public virtual void RegisterGlobalSelectedIndicator(RectTransform indicator)
        {
            UIUtils.RegisterIndicator(ref globalSelectedIndicators, indicator, _globalSelected);
        }
        public virtual void DeregisterGlobalSelectedIndicator(RectTransform indicator)
        {
            UIUtils.DeregisterIndicator(globalSelectedIndicators, indicator);
        }

        public virtual void GlobalSelect()
        {
            if (!_globalSelected)
            {
                GlobalSelected = true;
            }
            else
            {
                // When already selected, the events fire again without a state change. The
                // interactive event fires here even on this non-interactive path.
                _onGlobalSelect.Invoke(this);
                _onGlobalSelectControllable.Invoke(this);
                _onGlobalSelectControllableInteractive.Invoke(this);
            }
        }
        public virtual void GlobalSelectInteractive()
        {
            if (!_globalSelected)
            {
                GlobalSelectedInteractive = true;
            }
            else
            {
                // Same re-fire as GlobalSelect: all three events fire, with no change in state.
                _onGlobalSelect.Invoke(this);
                _onGlobalSelectControllable.Invoke(this);
                _onGlobalSelectControllableInteractive.Invoke(this);
            }
        }
        public virtual void GlobalDeselect()
        {
            GlobalSelected = false;
        }
        public virtual void GlobalDeselectInteractive()
        {
            GlobalSelectedInteractive = false;
        }
        public virtual void ToggleGlobalSelect()
        {
            GlobalSelected = !_globalSelected;
        }
        public virtual void ToggleGlobalSelectInteractive()
        {
            GlobalSelectedInteractive = !_globalSelected;
        }


        protected HashSet<Button> _globalSelectButtons;
        protected HashSet<Button> _globalDeselectButtons;
        protected HashSet<Button> _toggleGlobalSelectButtons;

        public virtual void RegisterGlobalSelectButton(Button button)
        {
            // UI buttons and toggles always use the interactive variants, so user clicks raise
            // OnGlobalSelectControllableInteractive.
            UIUtils.RegisterButton(ref _globalSelectButtons, button, true, GlobalSelectInteractive);
        }
        public virtual void DeregisterGlobalSelectButton(Button button)
        {
            UIUtils.DeregisterButton(_globalSelectButtons, button, GlobalSelectInteractive);
        }
        public virtual void RegisterGlobalDeselectButton(Button button)
        {
            UIUtils.RegisterButton(ref _globalDeselectButtons, button, true, GlobalDeselectInteractive);
        }
        public virtual void DeregisterGlobalDeselectButton(Button button)
        {
            UIUtils.DeregisterButton(_globalDeselectButtons, button, GlobalDeselectInteractive);
        }
        public virtual void RegisterToggleGlobalSelectButton(Button button)
        {
            UIUtils.RegisterButton(ref _toggleGlobalSelectButtons, button, true, ToggleGlobalSelectInteractive);
        }
        public virtual void DeregisterToggleGlobalSelectButton(Button button)
        {
            UIUtils.DeregisterButton(_toggleGlobalSelectButtons, button, ToggleGlobalSelectInteractive);
        }

        public virtual void SetGlobalSelected(bool b)
        {
            GlobalSelected = b;
        }
        public virtual void SetGlobalSelectedInteractive(bool b)
        {
            GlobalSelectedInteractive = b;
        }
        protected HashSet<Toggle> _globalSelectedToggles;

        public virtual void RegisterGlobalSelectedToggle(Toggle toggle)
        {
            // This is bound to the interactive setter, so toggling from the UI counts as
            // interactive.
            UIUtils.RegisterToggle(ref _globalSelectedToggles, toggle, _globalSelected, true, SetGlobalSelectedInteractive);
        }
        public virtual void DeregisterGlobalSelectedToggle(Toggle toggle)
        {
            UIUtils.DeregisterToggle(_globalSelectedToggles, toggle, SetGlobalSelectedInteractive);
        }

            // Local //

        public UnityEvent<Controllable> OnSelect
        {
            get
            {
                return _onSelect;
            }
        }
        protected UnityEvent<Controllable> _onSelect = new UnityEvent<Controllable>();

        public UnityEvent<Controllable> OnDeselect
        {
            get
            {
                return _onDeselect;
            }
        }
        protected UnityEvent<Controllable> _onDeselect = new UnityEvent<Controllable>();

        public virtual bool Selected
        {
            get
            {
                return _selected;
            }
            set
            {
                // Local selection is independent per instance. Selecting one item never deselects
                // another here.
                if (_selected != value)
                {
                    _selected = value;
                    if (_selected)
                    {
                        _onSelect.Invoke(this);
                    }
                    else
                    {
                        _onDeselect.Invoke(this);
                    }
                    SyncSelected();
                }
            }
        }
        protected bool _selected = false;
        protected HashSet<RectTransform> selectedIndicators;

        protected virtual void SyncSelected()
        {
            // Indicators reflect only _selected; the global selection has its own indicator set.
            UIUtils.SetIndicatorsValue(selectedIndicators, _selected);
        }
        public virtual void RegisterSelectedIndicator(RectTransform indicator)
        {
            UIUtils.RegisterIndicator(ref selectedIndicators, indicator, _selected);
        }
        public virtual void DeregisterSelectedIndicator(RectTransform indicator)
        {
            UIUtils.DeregisterIndicator(selectedIndicators, indicator);
        }

        public virtual void Select()
        {
            if (!_selected)
            {
                Selected = true;
            }
            else
            {
                // Selecting an already selected item fires OnSelect again but does not re-sync the
                // indicators.
                _onSelect.Invoke(this);
            }
        }
        public virtual void Deselect()
        {
            Selected = false;
        }
        public virtual void ToggleSelect()
        {
            Selected = !_selected;
        }

        protected HashSet<Button> _selectButtons;
        protected HashSet<Button> _deselectButtons;
        protected HashSet<Button> _toggleSelectButtons;

        public virtual void RegisterSelectButton(Button button)
        {
            UIUtils.RegisterButton(ref _selectButtons, button, true, Select);
        }
        public virtual void DeregisterSelectButton(Button button)
        {
            UIUtils.DeregisterButton(_selectButtons, button, Select);
        }
        public virtual void RegisterDeselectButton(Button button)
        {
            UIUtils.RegisterButton(ref _deselectButtons, button, true, Deselect);
        }
        public virtual void DeregisterDeselectButton(Button button)
        {
            UIUtils.DeregisterButton(_deselectButtons, button, Deselect);
        }
        public virtual void RegisterToggleSelectButton(Button button)
        {
            UIUtils.RegisterButton(ref _toggleSelectButtons, button, true, ToggleSelect);
        }
        public virtual void DeregisterToggleSelectButton(Button button)
        {
            UIUtils.DeregisterButton(_toggleSelectButtons, button, ToggleSelect);
        }

        public virtual void SetSelected(bool b)
        {
            Selected = b;
        }

        protected HashSet<Toggle> _selectedToggles;

        public virtual void RegisterSelectedToggle(Toggle toggle)
        {
            UIUtils.RegisterToggle(ref _selectedToggles, toggle, _selected, true, SetSelected);
        }
        public virtual void DeregisterSelectedToggle(Toggle toggle)
        {
            UIUtils.DeregisterToggle(_selectedToggles, toggle, SetSelected);
        }

        #endregion

        #region Initializations...

        // Constructors //

        /// <summary>
        /// Main Constructor, for when the Controllable will be placed in a Set.
        /// </summary>
        /// <param name="set">The clear, original Set for the Controllable by code.</param>
        /// <param name="level">The advancement level that this controllable should be visible at.</param>
        public Controllable(ControllablesSet set, string id, string type, string displayName, string groupName = "", LevelOption level = LevelOption.Basic)
        {
            // Init runs before any field is assigned, so an override sees Set, Container, Id, Type
            // and DisplayName still null. Set is assigned before Id, so Path is already correct by
            // the time the Id texts sync.
            Init();
            Set = set;
            Id = id;
            Type = type;
            DisplayName = displayName;
            GroupName = groupName;
            Level = level;
        }
        /// <summary>
        /// Constructor, for when the creator of the Controllable wants it to optionally alse be placed in a second Set.
        /// </summary>
        /// <param name="altGroupNames">The names of other groups that the UISystem's set would also have that this Controllable should be placed into (in addition to being visible in the Set that this Controllable is native to).</param>
        /// <param name="alsoAddToSet">If the UiSystem's set should also see this Controllable.</param>
        public Controllable(ControllablesSet set, string id, string type, string displayName, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic)
        {
            // Same order as the main constructor: Init first, then Set before Id.
            Init();
            Set = set;
            Id = id;
            Type = type;
            DisplayName = displayName;
            GroupName = groupName;
            AltGroupNames = altGroupNames;
            AlsoAddToSet = alsoAddToSet;
            Level = level;
        }
        /// <summary>
        /// Constructor, for when the Controllable will be placed directly inside a Container.
        /// </summary>
        public Controllable(string id, string type, string displayName, LevelOption level = LevelOption.Basic)
        {
            // No parent is assigned here. Path stays "/" + Id and ParentId stays "" until a parent
            // sets Set, Group or Container.
            Init();
            Id = id;
            Type = type;
            DisplayName = displayName;
            Level = level;
        }
        /// <summary>
        /// This constructor is for internal setups of Controllables that need intended parents, like Sets that extend Controllables themselves.
        /// </summary>
        internal Controllable(ControllablesSetContainer container, string id, string type, string displayName, LevelOption level = LevelOption.Basic)
        {
            // Container is assigned before Id, so Path resolves to Container.Uid + "/" + Id from
            // the start.
            Init();
            Container = container;
            Id = id;
            Type = type;
            DisplayName = displayName;
            Level = level;
        }
        // Just note that others should never set their own Parent to a Set. That should only be done by code by the Set it's placed into. Use Set.Add(controllable) for other classes instead

        /// <summary>
        /// All code that should be ran on boot should be in this method, in addition to the Base Constructors.
        /// </summary>
        protected virtual void Init() { }

        #endregion

        #region Disposing
        // Disposing //
        
        /// <summary>
        /// Whether the Controllable is set to be disposed or not.
        /// </summary>
        public virtual bool WasDisposed
        {
            get { return _wasDisposed; }
        }
        protected bool _wasDisposed = false;

        /// <summary>
        /// Event that is fired when the Controllable is disposed. The OnDisposed event is fired just before the object is destroyed.
        /// This is when you can run cleanup code, like removing event listeners.
        /// Is only fired via Dispose(), not if objected is just destroyed. 
        /// To guarantee it always happens upon destroy, subscribe object with OnDestroy() in a MonoBehaviour, unsubscribing if Dispose is fired first.
        /// </summary>
        public UnityEvent<Controllable> OnDisposed
        {
            get
            {
                return _onDisposed;
            }
        }
        protected UnityEvent<Controllable> _onDisposed = new UnityEvent<Controllable>();

        /// <summary>
        /// Event that is fired when the Controllable is interactively disposed using DisposeInteractive. 
        /// Event is fired before OnDisposed.
        /// </summary>
        public UnityEvent<Controllable> OnBeginDisposeInteractive
        {
            get
            {
                return _onBeginDisposeInteractive;
            }
        }
        protected UnityEvent<Controllable> _onBeginDisposeInteractive = new UnityEvent<Controllable>();

        /// <summary>
        /// Event that is fired when the Controllable is interactively disposed using DisposeInteractive. 
        /// This event is fired after Dispose in DisposeInteractive.
        /// Event is fired after OnDisposed.
        /// </summary>
        public UnityEvent<Controllable> OnEndDisposeInteractive
        {
            get
            {
                return _onEndDisposeInteractive;
            }
        }
        protected UnityEvent<Controllable> _onEndDisposeInteractive = new UnityEvent<Controllable>();

        /// <summary>
        /// Dispose the Controllable, firing OnDisposed the first time.
        /// </summary>
        public virtual void Dispose()
        {
            // OnDisposed fires at most once. The flag is set after the invoke, so handlers still
            // see WasDisposed as false.
            if (!_wasDisposed)
            {
                _onDisposed.Invoke(this);
            }
            _wasDisposed = true;
        }
            
        /// <summary>
        /// This is the function that is intended to be used exclusively by user end code when an interactive removal or disposing of the Controllable is made. 
        /// It fires OnBeginDisposeInteractive, disposes the Controllable and then fires OnEndDisposeInteractive.
        /// </summary>
        public virtual void DisposeInteractive()
        {
            // A second interactive dispose fires neither the begin nor the end event.
            if (!_wasDisposed)
            {
                _onBeginDisposeInteractive.Invoke(this);
                Dispose();
                // This fires after Dispose, so WasDisposed is already true for these handlers.
                _onEndDisposeInteractive.Invoke(this);
            }
        }

        #endregion
    }
}
