/*
 * Holds the shared state of a named item that sits under a group, set or container, and mirrors
 * each piece of that state onto registered UI widgets. The identity values, level, lock,
 * visibility, interactability and selection values each follow one pattern: a backing field, a
 * property whose setter acts only when the value really changes and then calls a Sync method, and
 * Register/Deregister methods that attach TMP texts, toggles, buttons or indicators through
 * UIUtils. Paths and parent ids are computed on demand from the nearest parent, checking Group
 * first, then Set, then Container. Global selection is one static slot shared by every instance,
 * so selecting one controllable deselects the previous one through a callback. Disposal raises its
 * events only the first time.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Rendering.VirtualTexturing;
using UnityEngine.UI;
using TMPro;
using UltimateUtilities;

namespace CalvoMex
{
    /// <summary>
    /// Base class for things that can be controlled via UI or code
    /// </summary>
    public abstract class Controllable : System.IDisposable
    {
        #region Basics

        /// <summary>
        /// These text sets start out null; the Register helpers receive them by ref so they can
        /// assign them, and the path and parent id Sync methods check for null or empty before
        /// writing.
        /// </summary>
        protected HashSet<TMP_Text> _pathTexts;
        protected HashSet<TMP_Text> _fullPathTexts;
        protected HashSet<TMP_Text> _realContainerUidTexts;
        protected HashSet<TMP_Text> _parentIdTexts;
        
        protected string _id;
        protected HashSet<TMP_Text> _idTexts;

        protected string _type;
        protected HashSet<TMP_Text> _typeTexts;

        protected string _displayName;
        protected HashSet<TMP_Text> _displayNameTexts;

        public enum LevelOption { Basic, Advanced, Expert }
        protected LevelOption _level;
        protected HashSet<TMP_Text> _levelTexts;

        protected string _groupName;
        protected List<string> _altGroupNames;

        protected bool _alsoAddToSet;

        /// <summary>
        /// Set only by SetAlwaysLocked and never cleared in this class; while true the direct lock
        /// toggles are made non-interactable.
        /// </summary>
        protected bool _alwaysLocked;
        /// <summary>
        /// When true, Locked reports false no matter what direct lock or lock uids are present.
        /// </summary>
        protected bool _tempUnlock;
        protected bool _directLock;
        protected HashSet<Toggle> _directLockToggles;

        protected HashSet<Toggle> _visibleToggles;

        /// <summary>
        /// Set only by SetNeverInteractable; while true the interactable toggles are made
        /// non-interactable.
        /// </summary>
        protected bool _neverInteractable;
        protected HashSet<Toggle> _interactableToggles;

        /// <summary>
        /// The last controllable to become selected globally, including non-interactive ones
        /// </summary>
        protected static Controllable _globalSelectedControllable;
        /// <summary>
        /// Per-instance flag; the setters and GlobalDeselectCallback keep it in line with whether
        /// this instance sits in the static _globalSelectedControllable slot.
        /// </summary>
        protected bool _globalSelected;
        protected HashSet<RectTransform> globalSelectedIndicators;
        protected HashSet<Button> _globalSelectButtons, _globalDeselectButtons, _toggleGlobalSelectButtons;
        protected HashSet<Toggle> _globalSelectedToggles;

        protected bool _selected;
        protected HashSet<RectTransform> selectedIndicators;
        protected HashSet<Button> _selectButtons, _deselectButtons, _toggleSelectButtons;
        protected HashSet<Toggle> _selectedToggles;

        protected bool _wasDisposed;

        #endregion
        #region Hierarchy

        /// <summary>
        /// The container this controllable is directly under
        /// </summary>
        public virtual ControllablesSetContainer Container { get; internal set; }
        /// <summary>
        /// The set this controllable is directly under
        /// </summary>
        public virtual ControllablesSet Set { get; internal set; }
        /// <summary>
        /// The group this controllable is directly under
        /// </summary>
        public virtual ControllablesSetGroup Group { get; internal set; }

        /// <summary>
        /// The string path from the container to this controllable
        /// </summary>
        public virtual string Path
        {
            // Uses only the nearest parent's id, not the whole chain; for example, with a Group
            // whose Id is "audio" and Id "volume" this gives "audio/volume", and with no parent at
            // all it gives "/volume".
            get
            {
                if (Group != null)
                    return Group.Id + "/" + Id;
                if (Set != null)
                    return Set.Id + "/" + Id;
                if (Container != null)
                    return Container.Uid + "/" + Id;
                return "/" + Id;
            }
        }
        /// <summary>
        /// <inheritdoc cref="Path"/> relative to the top group
        /// </summary>
        public virtual string GroupPath
        {
            get
            {
                // Recurses through Group.GroupPath, so every group level is joined with "/"; a
                // controllable with no Group returns its bare Id with no leading slash.
                if (Group != null)
                    return Group.GroupPath + "/" + Id;
                return Id;
            }
        }
        /// <summary>
        /// Path is not cached, and the Container, Set and Group setters do not call this, so
        /// registered path texts keep the old value until this runs after a reparent.
        /// </summary>
        public virtual void SyncPathUI()
        {
            if (_pathTexts != null && _pathTexts.Count > 0)
            {
                UIUtils.SetTextsValue(_pathTexts, Path);
            }
        }
        /// <summary>
        /// The text is given the current Path at registration and is later refreshed only by
        /// SyncPathUI.
        /// </summary>
        public virtual void RegisterPathText(TMP_Text text)
        {
            UIUtils.RegisterText(ref _pathTexts, text, Path);
        }
        public virtual void DeregisterPathText(TMP_Text text)
        {
            UIUtils.DeregisterText(_pathTexts, text);
        }

        public virtual string FullPathFormatted
        {
            get
            {
                if (Group != null)
                {
                    string indent;
                    // The indent is Depth + 1 spaces for depth above zero and none at depth zero,
                    // so depth 2 gives three spaces and depth 1 gives two; the parent's formatted
                    // path, "/" and a line break come before it, so each level starts on its own
                    // line.
                    if (Group.Depth > 0)
                    {
                        indent = new(' ', Group.Depth + 1);
                    }
                    else
                    {
                        indent = "";
                    }
                    return Group.FullPathFormatted + "/\n" + indent + Id;
                }
                // Reached only when there is no Group; same indent rule as the Group branch, based
                // on the Set's depth.
                if (Set != null)
                {
                    string indent;
                    if (Set.Depth > 0)
                    {
                        indent = new(' ', Set.Depth + 1);
                    }
                    else
                    {
                        indent = "";
                    }
                    return Set.FullPathFormatted + "/\n" + indent + Id;
                }
                // Reached only when there is neither Group nor Set; same indent rule, based on the
                // Container's depth.
                if (Container != null)
                {
                    string indent;
                    if (Container.Depth > 0)
                    {
                        indent = new(' ', Container.Depth + 1);
                    }
                    else
                    {
                        indent = "";
                    }
                    return Container.FullPathFormatted + "/\n" + indent + Id;
                }
                // With no parent the result matches Path: a leading slash and the Id.
                return "/" + Id;
            }
        }
        /// <summary>
        /// Unlike Path, this recurses through each ancestor's FullPath, so a Set with FullPath
        /// "main/audio" and Id "volume" gives "main/audio/volume".
        /// </summary>
        public virtual string FullPath
        {
            get
            {
                if (Group != null)
                {
                    return Group.FullPath + "/" + Id;
                }
                if (Set != null)
                {
                    return Set.FullPath + "/" + Id;
                }
                if (Container != null)
                {
                    return Container.FullPath + "/" + Id;
                }
                return "/" + Id;
            }
        }
        public virtual void SyncFullPathUI()
        {
            if (_fullPathTexts != null && _fullPathTexts.Count > 0)
            {
                // The texts get the multi-line FullPathFormatted, not FullPath.
                UIUtils.SetTextsValue(_fullPathTexts, FullPathFormatted);
            }
        }
        public virtual void RegisterFullPathText(TMP_Text text)
        {
            UIUtils.RegisterText(ref _fullPathTexts, text, FullPathFormatted);
        }
        public virtual void DeregisterFullPathText(TMP_Text text)
        {
            UIUtils.DeregisterText(_fullPathTexts, text);
        }

        /// <summary>
        /// The container Uid for the container that ultimately contains this controllable
        /// </summary>
        public virtual string RealContainerUid
        {
            get
            {
                // Delegates upward until an ancestor answers, so the result comes from the top of
                // the chain; with no parent it is the empty string.
                if (Group != null)
                    return Group.RealContainerUid;
                if (Set != null)
                    return Set.RealContainerUid;
                if (Container != null)
                    return Container.RealContainerUid;
                return "";
            }
        }
        /// <summary>
        /// There is no Sync method for these texts, so they receive the value once, at
        /// registration.
        /// </summary>
        public virtual void RegisterRealContainerUidText(TMP_Text text)
        {
            UIUtils.RegisterText(ref _realContainerUidTexts, text, RealContainerUid);
        }
        public virtual void DeregisterRealContainerUidText(TMP_Text text)
        {
            UIUtils.DeregisterText(_realContainerUidTexts, text);
        }

        /// <summary>
        /// The Id string of this controllable's parent container or set 
        /// </summary>
        public virtual string ParentId
        {
            get
            {
                // For a Container parent the Uid is used instead of an Id; with no parent the
                // result is the empty string.
                if (Group != null)
                    return Group.Id;
                if (Set != null)
                    return Set.Id;
                if (Container != null)
                    return Container.Uid;
                return "";
            }
        }
        public virtual void SyncParentIdUI()
        {
            if (_parentIdTexts != null && _parentIdTexts.Count > 0)
            {
                UIUtils.SetTextsValue(_parentIdTexts, ParentId);
            }
        }
        public virtual void RegisterParentIdText(TMP_Text text)
        {
            UIUtils.RegisterText(ref _parentIdTexts, text, ParentId);
        }
        public virtual void DeregisterParentIdText(TMP_Text text)
        {
            UIUtils.DeregisterText(_parentIdTexts, text);
        }
        #endregion
        #region Info
        public virtual string Id
        {
            get { return _id; }
            // The equality check skips redundant UI writes; the protected setter means only this
            // class and subclasses, including constructors, can rename.
            protected set
            {
                if (_id != value)
                {
                    _id = value;
                    SyncId();
                }
            }
        }
        protected virtual void SyncId()
        {
            // Writes the raw _id into every registered id text.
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

        public virtual string DisplayName
        {
            get
            {
                // Falls back lazily to the id and caches it: with id "volume" and a null display
                // name, the first read stores and returns "volume". The protected setter and
                // RegisterDisplayNameText read the field directly, so they do not apply this
                // fallback.
                if (_displayName == null)
                    _displayName = _id;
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

        public virtual LevelOption Level
        {
            get { return _level; }
            // Internal setter; the UI shows the enum name, for example "Advanced".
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
            // Writes the level's enum name into every registered level text.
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

        public virtual string GroupName
        {
            get { return _groupName; }
            // GroupName, AltGroupNames and AlsoAddToSet are stored values only; nothing in this
            // class acts on them beyond the constructors that set them.
            protected internal set { _groupName = value; }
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

        /// <summary>
        /// A HashSet, so a tag is held at most once; Tags exposes this live set as an IEnumerable
        /// rather than a copy.
        /// </summary>
        protected HashSet<string> _tags = new();
        protected UnityEvent<Controllable> _tagsChanged = new();
        /// <summary>
        /// Get the temporary tags assigned to this controllable
        /// </summary>
        public virtual IEnumerable<string> Tags
        {
            get { return _tags; }
        }
        public virtual bool HasTag(string tag)
        {
            return _tags.Contains(tag);
        }
        public virtual void AddTag(string tag)
        {
            // The Contains check means TagsChanged fires only when the tag was actually added,
            // never for a duplicate.
            if (!_tags.Contains(tag))
            {
                _tags.Add(tag);
                InternalTagsChanged();
            }
        }
        public virtual void RemoveTag(string tag)
        {
            // Removing a tag that is absent does nothing and raises no event.
            if (_tags.Contains(tag))
            {
                _tags.Remove(tag);
                InternalTagsChanged();
            }
        }
        public UnityEvent<Controllable> TagsChanged
        {
            get { return _tagsChanged; }
        }
        protected virtual void InternalTagsChanged()
        {
            // Listeners receive this controllable, so a single handler can serve many instances.
            _tagsChanged.Invoke(this);
        }

        #endregion
        #region Locking
        public bool undoEnabled = true;

        protected enum UndoOption { Normal, Skip, Force }

        /// <summary>
        /// Permanently locks this controllable and disables its direct lock toggles
        /// </summary>
        public virtual void SetAlwaysLocked()
        {
            if (!_alwaysLocked)
            {
                // Writes the field directly instead of going through DirectLock, then syncs so
                // every direct lock toggle shows on and becomes non-interactable.
                _alwaysLocked = true;
                _directLock = true;
                SyncDirectLock();
            }
        }

        internal virtual void SetTempUnlock()
        {
            // Changes only the flag; no Sync runs and no event fires, so UI bound to Locked does
            // not refresh from this call.
            _tempUnlock = true;
        }
        internal virtual void ClearTempUnlock()
        {
            _tempUnlock = false;
        }

        protected HashSet<string> _locks = new();
        /// <summary>
        /// Whether this item is locked or not, and cannot have it's settings changed via UI
        /// </summary>
        public virtual bool Locked
        {
            get
            {
                // For example, with direct lock off and _locks holding one uid, this is true;
                // calling SetTempUnlock turns it false without touching either source.
                return !_tempUnlock && (_directLock || (_locks != null && _locks.Count > 0));
            }
        }
        /// <summary>
        /// Lock status of this controllable, set manually, 
        /// isn't reflected in <see cref="Locked"/> if <see cref="_tempUnlock"/> is enabled
        /// </summary>
        public virtual bool DirectLock
        {
            get { return _directLock; }
            set
            {
                if (_directLock != value)
                {
                    _directLock = value;
                    SyncDirectLock();
                }
            }
        }
        protected virtual void SyncDirectLock()
        {
            // The WithoutNotify setter keeps the toggle change from calling SetDirectLock back
            // through its listener.
            UIUtils.SetTogglesValueWithoutNotify(_directLockToggles, _directLock);
            UIUtils.SetTogglesInteractable(_directLockToggles, !_alwaysLocked);
        }
        /// <inheritdoc cref="DirectLock"/>
        public virtual void SetDirectLock(bool b)
        {
            DirectLock = b;
        }
        public virtual void RegisterDirectLockToggle(Toggle toggle)
        {
            // A new toggle gets the current lock value, is interactable unless always locked, and
            // calls SetDirectLock when the user flips it.
            UIUtils.RegisterToggle(ref _directLockToggles, toggle, _directLock, !_alwaysLocked, SetDirectLock);
        }
        public virtual void DeregisterDirectLockToggle(Toggle toggle)
        {
            // The same SetDirectLock callback is passed so the helper can detach the listener that
            // registration added.
            UIUtils.DeregisterToggle(_directLockToggles, toggle, SetDirectLock);
        }

        /// <summary>
        /// Add a lock to this controllable
        /// </summary>
        /// <param name="lockUid">The Uid of the lock Controllable</param>
        public virtual void SetLock(string lockUid)
        {
            // Each lock is keyed by the uid of the controllable that applied it, so one source
            // adds at most one entry and Locked stays true while any entry remains.
            if (!_locks.Contains(lockUid))
                _locks.Add(lockUid);
        }
        /// <summary>
        /// Remove locks made by the lock Controllable
        /// </summary>
        /// <param name="lockUid">The Uid of the lock Controllable</param>
        public virtual void ClearLock(string lockUid)
        {
            // Removing a uid that was never added is harmless, since HashSet.Remove just returns
            // false.
            _locks.Remove(lockUid);
        }
        /// <summary>
        /// Remove all locks made by specific Controllables
        /// </summary>
        public virtual void ClearAllLocks()
        {
            _locks.Clear();
        }

        #endregion
        #region Visiblity
        /// <summary>
        /// Registers a container that has visibility handled for by the owner of this controllable
        /// , e.g. a setting's gameobject being set active by this controllable
        /// </summary>
        /// <param name="container">UI elements gameobject to be turned off/on by this controllable</param>
        public virtual void RegisterUIContainer(GameObject container)
        {
            // Duplicates are ignored, and a new container is switched active or inactive right
            // away to match the current visibility.
            if (!_UIContainers.Contains(container))
            {
                _UIContainers.Add(container);
                container.SetActive(_visible);
            }
        }
        public virtual void DeregisterUIContainer(GameObject container)
        {
            if (_UIContainers != null && _UIContainers.Contains(container))
            {
                _UIContainers.Remove(container);
            }
        }

        /// <summary>
        /// Visibility starts true, so containers registered before any change are activated.
        /// </summary>
        protected HashSet<GameObject> _UIContainers = new();
        protected bool _visible = true;
        public virtual bool Visible
        {
            get { return _visible; }
            set
            {
                if (_visible != value)
                {
                    _visible = value;
                    SyncVisible();
                }
            }
        }
        protected virtual void SyncVisible()
        {
            // The parent is told about the change only when Container is null, and Group takes
            // precedence over Set, so only one of them is notified.
            if (Container == null)
            {
                if (Group != null)
                {
                    Group.NotifyControllableVisibilityChanged();
                }
                else if (Set != null)
                {
                    Set.NotifyControllableVisibilityChanged();
                }
            }
            // Toggles are updated without notify so SetVisible is not re-entered, then every
            // registered container is switched to match.
            UIUtils.SetTogglesValueWithoutNotify(_visibleToggles, _visible);
            if (_UIContainers != null)
            {
                foreach (GameObject UIContainer in _UIContainers)
                {
                    UIContainer.SetActive(_visible);
                }
            }
        }
        public virtual void SetVisible(bool b)
        {
            Visible = b;
        }
        public virtual void RegisterVisibleToggle(Toggle toggle)
        {
            UIUtils.RegisterToggle(ref _visibleToggles, toggle, _visible, true, SetVisible);
        }
        public virtual void DeregisterVisibleToggle(Toggle toggle)
        {
            UIUtils.DeregisterToggle(_visibleToggles, toggle, SetVisible);
        }

        /// <summary>
        /// Static, so one listener hears requests from every controllable; the sender is passed as
        /// the argument.
        /// </summary>
        protected static UnityEvent<Controllable> _onRequestedUIVisibility = new UnityEvent<Controllable>();
        public static UnityEvent<Controllable> OnRequestedUIVisibility { get { return _onRequestedUIVisibility; } }
        public virtual void RequestUIVisibility()
        {
            // Only raises the request; _visible and the registered containers are left unchanged.
            _onRequestedUIVisibility.Invoke(this);
        }

        #endregion
        #region Interactability
        /// <summary>
        /// Whether the controllable is permanently noninteractable
        /// </summary>
        public bool NeverInteractable
        {
            get { return _neverInteractable; }
        }
        /// <summary>
        /// Call this if the controllable should be permanently noninteractable
        /// </summary>
        public virtual void SetNeverInteractable()
        {
            if (!_neverInteractable)
            {
                // The field is forced off directly rather than through Interactable, then synced
                // so the toggles show off and stop responding.
                _neverInteractable = true;
                _interactable = false;
                SyncInteractable();
            }
        }

        protected bool _interactable = true;
        public virtual bool Interactable
        {
            get { return _interactable; }
            set
            {
                if (_interactable != value)
                {
                    _interactable = value;
                    SyncInteractable();
                }
            }
        }
        /// <summary>
        /// Toggle values follow _interactable, while whether the toggles respond follows
        /// _neverInteractable.
        /// </summary>
        protected virtual void SyncInteractable()
        {
            UIUtils.SetTogglesValueWithoutNotify(_interactableToggles, _interactable);
            UIUtils.SetTogglesInteractable(_interactableToggles, !_neverInteractable);
        }
        public virtual void SetInteractable(bool b)
        {
            Interactable = b;
        }
        public virtual void RegisterInteractableToggle(Toggle toggle)
        {
            // A new toggle gets the current value, is interactable unless never interactable, and
            // calls SetInteractable when flipped.
            UIUtils.RegisterToggle(ref _interactableToggles, toggle, _interactable, !_neverInteractable, SetInteractable);
        }
        public virtual void DeregisterInteractableToggle(Toggle toggle)
        {
            UIUtils.DeregisterToggle(_interactableToggles, toggle, SetInteractable);
        }




        #endregion

        #region Global select
        /// <summary>
        /// OnGlobalSelectControllable fires for every change of the global slot; exactly one of the
        /// Interactive or NonInteractive events also fires, depending on which property made the
        /// change.
        /// </summary>
        protected static UnityEvent<Controllable> _onGlobalSelectControllable = new UnityEvent<Controllable>();
        protected static UnityEvent<Controllable> _onGlobalSelectControllableInteractive = new UnityEvent<Controllable>();
        protected static UnityEvent<Controllable> _onGlobalSelectControllableNonInteractive = new UnityEvent<Controllable>();
        public static UnityEvent<Controllable> OnGlobalSelectControllable { get { return _onGlobalSelectControllable; } }
        public static UnityEvent<Controllable> OnGlobalSelectControllableInteractive 
            { get { return _onGlobalSelectControllableInteractive; } }
        public static UnityEvent<Controllable> OnGlobalSelectControllableNonInteractive 
            { get { return _onGlobalSelectControllableNonInteractive; } }
        public static Controllable GlobalSelectedControllable
        {
            get { return _globalSelectedControllable; }
            protected set
            {
                // Order matters: the previous holder is deselected first, then the slot is
                // replaced, then the events run, so listeners see the new value in the slot.
                if (_globalSelectedControllable != value)
                {
                    if (_globalSelectedControllable != null)
                    {
                        // GlobalDeselectCallback changes only the old instance's own flag and UI,
                        // so the static setter is not re-entered.
                        _globalSelectedControllable.GlobalDeselectCallback();
                    }
                    _globalSelectedControllable = value;
                    // When the selection is cleared these events are raised with null, so
                    // listeners must handle a null argument.
                    _onGlobalSelectControllable.Invoke(_globalSelectedControllable);
                    _onGlobalSelectControllableNonInteractive.Invoke(_globalSelectedControllable);
                }
            }
        }
        /// <summary>
        /// Shares the same static slot as GlobalSelectedControllable and differs only in raising
        /// the Interactive event instead of the NonInteractive one.
        /// </summary>
        public static Controllable GlobalSelectedControllableInteractive
        {
            get { return _globalSelectedControllable; }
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
        protected UnityEvent<Controllable> _onGlobalSelect = new UnityEvent<Controllable>();
        public UnityEvent<Controllable> OnGlobalSelect { get { return _onGlobalSelect; } }
        protected UnityEvent<Controllable> _onGlobalDeselect = new UnityEvent<Controllable>();
        public UnityEvent<Controllable> OnGlobalDeselect { get { return _onGlobalDeselect; } }
        public virtual bool GlobalSelected
        {
            get { return _globalSelected; }
            set
            {
                if (_globalSelected != value)
                {
                    _globalSelected = value;
                    // OnGlobalSelect fires before the slot changes, so this instance's select
                    // event runs before the previous holder's deselect event.
                    if (_globalSelected)
                    {
                        _onGlobalSelect.Invoke(this);
                        GlobalSelectedControllable = this;
                    }
                    else
                    {
                        // When this instance holds the slot, clearing it runs this instance's
                        // GlobalDeselectCallback, which raises OnGlobalDeselect; this setter
                        // raises no deselect event itself.
                        GlobalSelectedControllable = null;
                    }
                    SyncGlobalSelected();
                }
            }
        }
        public virtual bool GlobalSelectedInteractive
        {
            get { return _globalSelected; }
            set
            {
                if (_globalSelected != value)
                {
                    // Mirrors GlobalSelected, but goes through
                    // GlobalSelectedControllableInteractive so the Interactive event fires
                    // instead.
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
        /// Only should be called internally when setting the new globalselected controllable
        /// Deselect this controllable and don't affect outside code
        /// </summary>
        protected virtual void GlobalDeselectCallback()
        {
            // Only the flag, the event and the UI are touched; the static slot is assigned by the
            // caller after this returns.
            _globalSelected = false;
            _onGlobalDeselect.Invoke(this);
            SyncGlobalSelected();
        }
        protected virtual void SyncGlobalSelected()
        {
            // Indicators and toggles are pushed together; toggles are set without notify so their
            // callbacks do not fire again.
            UIUtils.SetIndicatorsValue(globalSelectedIndicators, _globalSelected);
            UIUtils.SetTogglesValueWithoutNotify(_globalSelectedToggles, _globalSelected);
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
            // When already selected no state changes, yet all three select events are raised again
            // so listeners still hear the repeated request.
            if (!_globalSelected)
            {
                GlobalSelected = true;
            }
            else
            {
                _onGlobalSelect.Invoke(this);
                _onGlobalSelectControllable.Invoke(this);
                _onGlobalSelectControllableNonInteractive.Invoke(this);
            }
        }
        public virtual void GlobalSelectInteractive()
        {
            // Same repeat behaviour as GlobalSelect, but raises the Interactive event instead of
            // the NonInteractive one.
            if (!_globalSelected)
            {
                GlobalSelectedInteractive = true;
            }
            else
            {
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

        public virtual void RegisterGlobalSelectButton(Button button)
        {
            // Each global select button is wired to an Interactive variant, so clicks raise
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
            UIUtils.RegisterButton(ref _toggleGlobalSelectButtons, button, true, this.ToggleGlobalSelectInteractive);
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
        public virtual void RegisterGlobalSelectedToggle(Toggle toggle)
        {
            // The toggle writes through SetGlobalSelectedInteractive, so user flips count as
            // interactive selections, while the displayed value comes from _globalSelected.
            UIUtils.RegisterToggle(ref _globalSelectedToggles, toggle, _globalSelected, true, SetGlobalSelectedInteractive);
        }
        public virtual void DeregisterGlobalSelectedToggle(Toggle toggle)
        {
            UIUtils.DeregisterToggle(_globalSelectedToggles, toggle, SetGlobalSelectedInteractive);
        }

        #endregion
        #region Local select
        protected UnityEvent<Controllable> _onSelect = new UnityEvent<Controllable>();
        public UnityEvent<Controllable> OnSelect { get { return _onSelect; } }
        protected UnityEvent<Controllable> _onDeselect = new UnityEvent<Controllable>();
        public UnityEvent<Controllable> OnDeselect { get { return _onDeselect; } }
        public virtual bool Selected
        {
            // Local selection is per instance with no shared slot, so selecting this controllable
            // does not change any other.
            get { return _selected; }
            set
            {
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
        protected virtual void SyncSelected()
        {
            UIUtils.SetIndicatorsValue(selectedIndicators, _selected);
            UIUtils.SetTogglesValueWithoutNotify(_selectedToggles, _selected);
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
            // As with GlobalSelect, a repeat select re-raises OnSelect without changing state; no
            // deselect event fires here.
            if (!_selected)
            {
                Selected = true;
            }
            else
            {
                _onSelect.Invoke(this);
            }
        }
        public virtual void Deselect()
        {
            Selected = false;
        }
        public virtual void ToggleSelect()
        {
            // Flips through the setter, so OnSelect or OnDeselect fires and the UI syncs.
            Selected = !_selected;
        }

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
            UIUtils.RegisterButton(ref _toggleSelectButtons, button, true, this.ToggleSelect);
        }
        public virtual void DeregisterToggleSelectButton(Button button)
        {
            UIUtils.DeregisterButton(_toggleSelectButtons, button, ToggleSelect);
        }
        public virtual void SetSelected(bool b)
        {
            Selected = b;
        }
        public virtual void RegisterSelectedToggle(Toggle toggle)
        {
            UIUtils.RegisterToggle(ref _selectedToggles, toggle, _selected, true, SetSelected);
        }
        public virtual void DeregisterSelectedToggle(Toggle toggle)
        {
            UIUtils.DeregisterToggle(_selectedToggles, toggle, SetSelected);
        }
        #endregion
        #region Extra functions

        /// <summary>
        /// Called first in every constructor, before Set, Id and the other values are assigned;
        /// because it is virtual, an override runs before the derived class's constructor body.
        /// </summary>
        protected virtual void Init()
        {

        }
        #endregion
        #region Creation
        public Controllable(ControllablesSet set, string id, string type, string displayName, string groupName = "", LevelOption level = LevelOption.Basic)
        {
            // The property setters below run their Sync methods while the text sets are still
            // unassigned; a null displayName leaves the field null so the DisplayName getter falls
            // back to the id.
            Init();

            this.Set = set;
            this.Id = id;
            this.Type = type;
            this.DisplayName = displayName;
            this.GroupName = groupName;
            this.Level = level;
        }
        public Controllable(ControllablesSet set, string id, string type, string displayName, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic)
        {
            Init();

            // Same as the shorter overload, but also stores the alternate group names and the
            // AlsoAddToSet flag.
            this.Set = set;
            this.Id = id;
            this.Type = type;
            this.DisplayName = displayName;
            this.GroupName = groupName;
            this.AltGroupNames = altGroupNames;
            this.AlsoAddToSet = alsoAddToSet;
            this.Level = level;
        }
        public Controllable(string id, string type, string displayName, LevelOption level = LevelOption.Basic)
        {
            Init();

            // With no parent assigned, Path and FullPath give "/" followed by the id, and ParentId
            // and RealContainerUid give the empty string.
            this.Id = id;
            this.Type = type;
            this.DisplayName = displayName;
            this.Level = level;
        }
        internal Controllable(ControllablesSetContainer container, string id, string type, string displayName, LevelOption level = LevelOption.Basic)
        {
            Init();

            // Internal, so only code in this assembly can place a controllable directly under a
            // container.
            this.Container = container;
            this.Id = id;
            this.Type = type;
            this.DisplayName = displayName;
            this.Level = level;
        }
        #endregion
        #region Destroy

        public virtual bool WasDisposed { get { return _wasDisposed; } }
        protected UnityEvent<Controllable> _onDisposed = new UnityEvent<Controllable>();
        public UnityEvent<Controllable> OnDisposed { get { return _onDisposed; } }

        protected UnityEvent<Controllable> _onBeginDisposeInteractive = new UnityEvent<Controllable>();
        public UnityEvent<Controllable> OnBeginDisposeInteractive { get { return _onBeginDisposeInteractive; } }
        protected UnityEvent<Controllable> _onEndDisposeInteractive = new UnityEvent<Controllable>();
        public UnityEvent<Controllable> OnEndDisposeInteractive { get { return _onEndDisposeInteractive; } }

        public virtual void Dispose()
        {
            // OnDisposed is raised only on the first call; the flag is set afterwards, so
            // listeners running during the event still see WasDisposed as false.
            if (!_wasDisposed)
            {
                _onDisposed.Invoke(this);
            }
            _wasDisposed = true;
        }
        public virtual void DisposeInteractive()
        {
            // Already disposed means nothing fires; otherwise the begin event, the OnDisposed
            // event and the end event run in that order.
            if (!_wasDisposed)
            {
                _onBeginDisposeInteractive.Invoke(this);
                Dispose();
                _onEndDisposeInteractive.Invoke(this);
            }
        }

        #endregion
    }

}
