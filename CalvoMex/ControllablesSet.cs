/*
 * Keeps a named collection of controllables (Param and Action objects) for one scene object, sorts
 * them into a tree of groups by slash-separated group names, and writes or reads their values as
 * JSON or BSON. During play, Awake finds a parent ControllablesSetContainer, creates the built-in
 * controllables (id, set type, local and global selection) plus the list a derived class returns
 * from InitControllables, and then adds the set to a static registry. After that, controllables
 * can be added or removed one at a time or by list, and each change is reported through
 * onControllablesChanged, either at once or later through a dirty flag. Whenever the id or
 * container changes, the path strings are rebuilt and pushed to registered TMP_Text labels and to
 * each controllable. A single static global selection is shared by all sets, and OnDestroy leaves
 * the container, disposes every controllable and leaves the registry, in that order.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UltimateUtilities;
using LiteDB;
using UnityEngine.UI;
using System;
using Object = UnityEngine.Object;

namespace CalvoMex
{
    /// <summary>
    /// An empty menu path keeps this component out of Unity's Add Component menu. The base
    /// InitControllables throws, so only a subclass that overrides it can finish Awake without an
    /// exception.
    /// </summary>
    [AddComponentMenu("")]
    /**\brief Container of Params and Actions that comform a singe set of UI and internal params, with their storage and restore of the values functions.
    *  Namespace:: CalvoMex
    */
    public class ControllablesSet : MonoBehaviour, System.IDisposable
    {
        #region Controllables Manager
        // SET INSTANCE MANAGEMENT
        protected static UnityEvent<ControllablesSet> _onControllablesSetAdded = new UnityEvent<ControllablesSet>();
        /// <summary>
        /// Static, like the added event, so one listener sees removals from every set in the
        /// process, not from a single instance.
        /// </summary>
        protected static UnityEvent<ControllablesSet> _onControllablesSetRemoved = new UnityEvent<ControllablesSet>();
        /// <summary>
        /// Static registry of every set that has run its play-mode Awake. Whether a set is already
        /// in it decides whether the added and removed events fire, so adding or removing the same
        /// set twice raises each event only once.
        /// </summary>
        protected static HashSet<ControllablesSet> _allControllablesSets = new HashSet<ControllablesSet>();
        /// <summary>
        /// Callback used to register for events concerning the adding of sets.
        /// </summary>
        public static UnityEvent<ControllablesSet> OnControllablesSetAdded
        {
            get { return _onControllablesSetAdded; }
        }

        /// <summary>
        /// Callback used to register for events concerning the removal of sets.
        /// </summary>
        public static UnityEvent<ControllablesSet> OnControllablesSetRemoved
        {
            get { return _onControllablesSetRemoved; }
        }

        /// <summary>
        /// List with all sets.
        /// </summary>
        public static IEnumerable<ControllablesSet> AllControllablesSets
        {
            // Exposes the live HashSet, not a copy. Enumerating it while a set awakes or is
            // destroyed changes the collection under the enumerator, and .NET HashSet enumerators
            // throw in that case.
            get { return _allControllablesSets; }
        }

        /// <summary>
        /// Register the specified controllablesSet.
        /// </summary>
        /// <param name="controllablesSet">Controllables set.</param>
        protected static void RegisterControllablesSet(ControllablesSet controllablesSet)
        {
            // HashSet.Add returns false for an element already present, so a second registration
            // of the same set is silent.
            if (_allControllablesSets.Add(controllablesSet))
            {
                // The set is already in the registry when listeners run, so AllControllablesSets
                // includes it inside the callback.
                _onControllablesSetAdded.Invoke(controllablesSet);
            }
        }

        /// <summary>
        /// Deregister the specified controllablesSet.
        /// </summary>
        /// <param name="controllablesSet">Controllables set.</param>
        protected static void DeregisterControllablesSet(ControllablesSet controllablesSet)
        {
            // HashSet.Remove returns false when the element is absent, so removing a set twice, or
            // one that never registered, raises nothing.
            if (_allControllablesSets.Remove(controllablesSet))
            {
                // The set is already gone from the registry when listeners run.
                _onControllablesSetRemoved.Invoke(controllablesSet);
            }
        }
        #endregion //ControllablesManager

        #region Main Attributes

        /// <summary>
        /// Read at play time both by the Id setter and by InitBaseControllables. When false,
        /// runtime Id assignments are ignored and the id param is locked. The value in effect when
        /// the base controllables are built decides whether the change listener is attached.
        /// </summary>
        [SerializeField]
        protected bool _allowIdChange = false;

        /// <summary>
        /// Created in InitBaseControllables and null before that. While it is null, Id falls back
        /// to _id or to the GameObject name, and RegisterIdText and DeregisterIdText cannot be
        /// used.
        /// </summary>
        protected ParamString _idParam = null;
        /// <summary>
        /// Set Id.
        /// </summary>
        [SerializeField]
        protected string _id = null;
        /// <summary>
        /// Attached to the id param only when _allowIdChange is true. It copies the new value into
        /// the serialized _id and rebuilds this set's paths and its groups' paths through
        /// HierarchyChanged.
        /// </summary>
        protected void OnIdParamChanged(ParamString param) { _id = param.Value; HierarchyChanged(); }

        public int selectionPriority;
        
        /// <summary>
        /// Set Id.
        /// </summary>
        public virtual string Id
        {
            get
            {
                // Precedence is the id param during play, then the serialized _id, then the
                // GameObject name. For example, in edit mode with an empty _id on an object named
                // "Lamp", Id is "Lamp". Awake copies the name into _id when _id is empty, so the
                // same value carries into the id param.
                if (Application.isPlaying && _idParam != null)
                {
                    return _idParam.Value;
                }
                else
                if (!string.IsNullOrEmpty(_id))
                {
                    return _id;
                }
                else
                {
                    return name; // last substitute
                }
            }
            set
            {
                // Compares against the serialized _id, not the param value. During play with
                // _allowIdChange, _id is kept equal to the param by OnIdParamChanged, so both
                // agree.
                if (_id != value)
                {
                    // At play time a change is applied only when _allowIdChange is set. Otherwise
                    // the assignment is dropped without any message. In edit mode it always writes
                    // _id.
                    if (Application.isPlaying)
                    {
                        if (_allowIdChange)
                        {
                            if (_idParam != null)
                            {
                                // Writes through the param so that its change listener,
                                // OnIdParamChanged, can update _id and recompute the paths.
                                _idParam.Value = value;
                            }
                            else
                            {
                                // Before the base controllables exist, the value goes straight
                                // into _id, and no paths are recomputed here.
                                _id = value;
                            }
                        }

                    }
                    else
                    {
                        // Edit-mode assignments only touch the serialized field and trigger no
                        // path update.
                        _id = value;
                    }
                }
            }
        }

        /// <summary>
        /// Register for Id changes.
        /// </summary>
        public virtual void RegisterIdText(TMP_Text text)
        {
            // Requires SetupControllables to have run, because _idParam is null until then.
            _idParam.RegisterValueText(text);
        }
        /// <summary>
        /// Deregister for Id changes.
        /// </summary>
        public virtual void DeregisterIdText(TMP_Text text)
        {
            _idParam.DeregisterValueText(text);
        }

        /// <summary>
        /// Created in InitBaseControllables with the runtime class name as its value and marked
        /// neither storable nor restorable. SetType therefore needs setup to have run, and it never
        /// comes back from stored data.
        /// </summary>
        protected ParamString _setTypeParam = null;
        /// <summary>
        /// Set a type to be used for storing and restoring.
        /// </summary>
        public virtual string SetType
        {
            get
            {
                return _setTypeParam.Value;
            }
            set
            {
                _setTypeParam.Value = value;
            }
        }

        /// <summary>
        /// Changed only through the Container property, so that registering with one container and
        /// leaving the previous one always happen together.
        /// </summary>
        protected ControllablesSetContainer _container = null;
        /// <summary>
        /// Set parent container.
        /// </summary>
        public virtual ControllablesSetContainer Container
        {
            get { return _container; }
            protected internal set
            {
                // Reassigning the same container does nothing: there is no re-registration and no
                // path recomputation.
                if (_container != value)
                {
                    if (_container != null)
                    {
                        // The set leaves the old container before the field switches, so the old
                        // container does not keep this set registered.
                        _container.DeregisterControllablesSet(this);
                    }
                    _container = value;
                    if (_container != null)
                    {
                        _container.RegisterControllablesSet(this);
                    }
                    // Runs for every real change, including a change to null as in OnDestroy, so
                    // paths and groups reflect the new parent.
                    HierarchyChanged();
                }
            }
        }

        /// <summary>
        /// Search for container in parent if not set.
        /// </summary>
        public virtual void SearchForContainer()
        {
            if (_container == null)
            {
                // Runs only when no container is assigned. GetComponentInParent starts at this
                // GameObject and walks up, and the true argument includes inactive objects.
                // Assigning through Container also registers this set with the container it finds.
                Container = GetComponentInParent<ControllablesSetContainer>(true);
            }
        }

        /// <summary>
        /// Notification of HierarchyChanged.
        /// </summary>
        protected internal virtual void HierarchyChanged()
        {
            // Recalculate paths
            RecalculatePaths();

            // Notify the groups
            foreach (ControllablesSetGroup group in _controllablesSetGroups)
            {
                // Paths are recomputed first and the groups are notified afterwards, so each group
                // is told only after this set's path strings are current.
                group.HierarchyChanged();
            }
        }

        /// <summary>
        /// Set path up to the scene.
        /// </summary>
        public virtual string Path
        {
            // The cached value from RecalculatePaths: container Uid plus "/" plus Id, or just Id
            // without a container. It is null until the first recomputation.
            get { return _path; }
        }

        /// <summary>
        /// Register for path changes.
        /// </summary>
        public virtual void RegisterPathText(TMP_Text text)
        {
            // The label set starts null and is passed by reference so the helper can hold it. The
            // current Path is handed along as the initial text.
            UIUtils.RegisterText(ref _pathTexts, text, Path);
        }
        /// <summary>
        /// Deregister for path changes.
        /// </summary>
        public virtual void DeregisterPathText(TMP_Text text)
        {
            UIUtils.DeregisterText(_pathTexts, text);
        }

        /// <summary>
        /// Set depth (the way it's implemented is inefficient, but it's not critical and it avoids code redundancy).
        /// </summary>
        public virtual int Depth 
        { 
            get
            {
                // Counts the container chain upward. For a set inside container A, which sits
                // inside container B that has no container, the loop counts A and then B and
                // returns 2. A set without a container returns 0.
                int result = 0;
                ControllablesSetContainer container = _container;
                while (container != null)
                {
                    result++;
                    // Each container exposes its own parent container, so the walk ends when a
                    // container has none.
                    container = container.Container;
                }
                return result;
            }
        }

        /// <summary>
        /// Formatted set path up to the scene.
        /// </summary>
        public virtual string FullPathFormatted
        {
            // Multi-line form of the path, with one line per level and indentation growing with
            // depth. It is null until the first RecalculatePaths.
            get { return _fullPathFormatted; }
        }

        /// <summary>
        /// Set path with no format.
        /// </summary>
        public virtual string FullPath
        {
            get { return _fullPath; }
        }

        /// <summary>
        /// Register for formatted path changes.
        /// </summary>
        public virtual void RegisterFullPathText(TMP_Text text)
        {
            // The current formatted path is handed along as the label's initial text.
            UIUtils.RegisterText(ref _fullPathTexts, text, _fullPathFormatted);
        }
        /// <summary>
        /// Deregister for formatted path changes.
        /// </summary>
        public virtual void DeregisterFullPathText(TMP_Text text)
        {
            UIUtils.DeregisterText(_fullPathTexts, text);
        }

        /// <summary>
        /// Set path up to the scene with real container Uids.
        /// </summary>
        public virtual string RealContainerUid
        {
            // Copied from the container's RealContainerUid. It is the empty string when there is
            // no container.
            get { return _realContainerUid; }
        }

        /// <summary>
        /// Set path up to the scene with real container Uids using ':' to separate uids instead of '/'
        /// </summary>
        public virtual string RealContainerUidAndId
        {
            // Built in RecalculatePaths by joining the container's RealContainerUid, a slash and
            // Id. It equals Id alone when there is no container.
            get { return _realContainerUidAndId; }
        }

        /// <summary>
        /// Cached path strings, all null until RecalculatePaths first runs. The public getters
        /// return these caches and never compute on demand, so they are only as fresh as the last
        /// id or container change.
        /// </summary>
        protected string _path = null;
        /// <summary>
        /// Label sets start null and are held through the UIUtils register helpers, which receive
        /// them by reference.
        /// </summary>
        protected HashSet<TMP_Text> _pathTexts = null;
        protected string _fullPathFormatted = null;
        protected string _fullPath = null;
        protected HashSet<TMP_Text> _fullPathTexts = null;
        protected string _realContainerUid = null;
        protected string _realContainerUidAndId = null;

        /// <summary>
        /// Recalculates the paths.
        /// </summary>
        protected virtual void RecalculatePaths()
        {
            // CALCULATE PATH
            if (_container != null)
            {
                // For example, a container whose Uid is "Stage" and an Id of "Lamp" give
                // "Stage/Lamp".
                _path = _container.Uid + "/" + Id;
            }
            else
            {
                _path = Id; // if no container we use the local id
            }
            // Labels are updated first, then each controllable in the set's own list re-syncs its
            // path display.
            UIUtils.SetTextsValue(_pathTexts, Path);   // Notify the label controllables

            // Notify the controllables that are viewing a label
            foreach (var controllable in _controllablesList)
            {
                controllable.SyncPathUI();
            }


            // CALCULATE FULL PATH FORMATTED
            _fullPathFormatted = Id;
            // Both full paths start as the bare Id, which is the result when there is no
            // container.
            _fullPath = Id;
            if (_container != null)
            {
                // Inside this branch the container is non-null, so Depth is at least 1 and the
                // indentation has that many spaces. Depth walks the chain again on every call.
                string indentation = Depth > 0 ? new string(' ', Depth) : "";
                _fullPathFormatted = _container.FullPathFormatted + "/\n" + indentation + Id;
                // For example, a container FullPath of "Scene/Stage" and an Id of "Lamp" give
                // "Scene/Stage/Lamp". The formatted form instead gets "/\n" and, at depth 2, two
                // leading spaces before "Lamp".
                _fullPath = _container.FullPath + "/" + Id;
            }
            UIUtils.SetTextsValue(_fullPathTexts, _fullPathFormatted);   // Notify the label controllables

            // Notify the controllables that are viewing a label
            foreach (var controllable in _controllablesList)
            {
                controllable.SyncFullPathUI();
            }


            // REAL CONTAINER UID
            if (_container != null)
            {
                // The container's value is taken as is, and the Id is appended after a slash for
                // the combined form.
                _realContainerUid = _container.RealContainerUid;
                _realContainerUidAndId = _realContainerUid + "/" + Id;
            }
            else
            {
                // Empty, not null, when there is no container, while the combined form falls back
                // to the local Id.
                _realContainerUid = "";
                _realContainerUidAndId = Id; // if no container we use the local id
            }
        }
        #endregion


        #region Visibility

        /// <summary>
        /// Serialized visibility flag. It is not tied to the GameObject's active state.
        /// </summary>
        [SerializeField]
        protected bool visible = true;
        /// <summary>
        /// Set visibility.
        /// </summary>
        public virtual bool Visible
        {
            get
            {
                return visible;
            }
            set
            {
                if (visible != value)
                {
                    visible = value;
                    // Fires only on a real change. It uses the same event that reports changes to
                    // the controllable list, so listeners cannot tell the two kinds of change
                    // apart.
                    onControllablesChanged?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Static, so one listener list serves requests from every set.
        /// </summary>
        protected static UnityEvent<ControllablesSet> _onRequestedUIVisibility = new UnityEvent<ControllablesSet>();
        /// <summary>
        /// Callback to listen to requests to set visibility of UI to this set.
        /// </summary>
        public static UnityEvent<ControllablesSet> OnRequestedUIVisibility
        {
            get { return _onRequestedUIVisibility; }
        }

        /// <summary>
        /// Request setting the visibility of UI to this set's or this set's children.
        /// </summary>
        public virtual void RequestUIVisibility()
        {
            // The request is raised before the highlight starts, and the highlight only starts
            // while the component is active and enabled.
            _onRequestedUIVisibility.Invoke(this);
            Highlight();
        }

        /// <summary>
        /// Duration of UI highlights.
        /// </summary>
        public static float highlightDuration = 3f;
        /// <summary>
        /// Seconds since the current highlight began, counted in unscaled time. Highlight resets it
        /// to restart the fade.
        /// </summary>
        protected float _highlightTime = 0f;
        /// <summary>
        /// Current highlight intensity from 1 down to 0. Newly registered images start at this
        /// value.
        /// </summary>
        protected float _highlightLevel = 0f;
        /// <summary>
        /// Handle of the running fade, or null when none is running. Highlight uses it to decide
        /// between starting a fade and restarting the one in progress.
        /// </summary>
        protected Coroutine _highlightCoroutine = null;
        protected HashSet<Image> _highlightImages = null;

        /// <summary>
        /// Highlight this set in the UI.
        /// </summary>
        public virtual void Highlight()
        {
            // Unity cannot start a coroutine on an inactive GameObject, so a request on an
            // inactive or disabled set is ignored.
            if (isActiveAndEnabled)
            {
                if (_highlightCoroutine == null)
                {
                    _highlightCoroutine = StartCoroutine(HighlightCoroutine());
                }
                else
                {
                    // While a fade is running, resetting the elapsed time brings it back to full
                    // intensity without starting a second coroutine.
                    _highlightTime = 0f;
                }
            }
        }

        protected virtual IEnumerator HighlightCoroutine()
        {
            // If highlightDuration is zero or negative, the loop never runs and the images go
            // straight to level zero.
            _highlightTime = 0f;
            while (_highlightTime < highlightDuration)
            {
                // update highlight
                _highlightTime += Time.unscaledDeltaTime;
                // Linear fade from 1 to 0. With the default duration of 3 seconds, the level is
                // 0.5 after 1.5 seconds. Unscaled time keeps the fade running when Time.timeScale
                // is 0.
                _highlightLevel = 1 - _highlightTime / highlightDuration;
                // Runs every frame. The first frame already has one frame's delta added, so the
                // level starts just below 1.
                UIUtils.SetHighlightImagesValue(_highlightImages, _highlightLevel);
                
                yield return null;
            }

            // end highlight
            _highlightLevel = 0f;
            UIUtils.SetHighlightImagesValue(_highlightImages, _highlightLevel);
            // Clearing the handle lets the next Highlight call start a new coroutine instead of
            // only resetting time.
            _highlightCoroutine = null;
        }

        /// <summary>
        /// Register a highlight image.
        /// </summary>
        /// <param name="image">Highlight image.</param>
        public virtual void RegisterHighlightImage(Image image)
        {
            // Passes the current level so an image registered mid-fade matches the others at once.
            UIUtils.RegisterHighlightImage(ref _highlightImages, image, _highlightLevel);
        }
        /// <summary>
        /// Deregister a highlight image.
        /// </summary>
        /// <param name="image">Highlight image.</param>
        public virtual void DeregisterHighlightImage(Image image)
        {
            UIUtils.DeregisterHighlightImage(_highlightImages, image);
        }
        #endregion


        #region Global Selection
        /// <summary>
        /// Fires on every change of the static selection from either setter. The two events below
        /// fire only for the setter whose name they share.
        /// </summary>
        protected static UnityEvent<ControllablesSet> _onGlobalSelectControllablesSet = new UnityEvent<ControllablesSet>();
        public static UnityEvent<ControllablesSet> OnGlobalSelectControllablesSet { get { return _onGlobalSelectControllablesSet; } }

        protected static UnityEvent<ControllablesSet> _onGlobalSelectControllablesSetInteractive = new UnityEvent<ControllablesSet>();
        public static UnityEvent<ControllablesSet> OnGlobalSelectControllablesSetInteractive { get { return _onGlobalSelectControllablesSetInteractive; } }

        protected static UnityEvent<ControllablesSet> _onGlobalSelectControllablesSetNonInteractive = new UnityEvent<ControllablesSet>();
        public static UnityEvent<ControllablesSet> OnGlobalSelectControllablesSetNonInteractive { get { return _onGlobalSelectControllablesSetNonInteractive; } }

        /// <summary>
        /// The single globally selected set shared by all instances, or null. Selecting one set
        /// deselects the previous one through its GlobalDeselectCallback.
        /// </summary>
        protected static ControllablesSet _globalSelectedControllablesSet = null;
        /// <summary>
        /// Set from GlobalStopwatch.ElapsedMilliseconds only when a non-null set is selected.
        /// Clearing the selection leaves the last value in place.
        /// </summary>
        protected static double _globalSelectedControllablesSetTimestamp;
        public static double GlobalSelectedControllablesSetTimestamp => _globalSelectedControllablesSetTimestamp;
        public static ControllablesSet GlobalSelectedControllablesSet 
        { 
            get
            {
                return _globalSelectedControllablesSet;
            }
            internal set
            {
                // Only a different value triggers the deselect callback, the update and the
                // events. Assigning the already selected set does nothing.
                if (_globalSelectedControllablesSet != value)
                {
                    if (_globalSelectedControllablesSet != null)
                    {
                        // The previous set resets its own param and raises its OnGlobalDeselect
                        // before the field changes, so during that callback
                        // GlobalSelectedControllablesSet still returns the previous set.
                        _globalSelectedControllablesSet.GlobalDeselectCallback();
                    }
                    _globalSelectedControllablesSet = value;
                    if (_globalSelectedControllablesSet != null)
                    {
                        _globalSelectedControllablesSetTimestamp = GlobalStopwatch.ElapsedMilliseconds;
                    }
                    // Listeners receive the new value, which may be null when the selection was
                    // cleared.
                    _onGlobalSelectControllablesSet.Invoke(_globalSelectedControllablesSet);
                    _onGlobalSelectControllablesSetNonInteractive.Invoke(_globalSelectedControllablesSet);
                }
            }
        }

        /// <summary>
        /// Reads and writes the same static field as GlobalSelectedControllablesSet. The only
        /// difference is that the setter raises the interactive event instead of the
        /// non-interactive one.
        /// </summary>
        public static ControllablesSet GlobalSelectedControllablesSetInteractive 
        { 
            get
            {
                return _globalSelectedControllablesSet;
            }
            internal set
            {
                if (_globalSelectedControllablesSet != value)
                {
                    if (_globalSelectedControllablesSet != null)
                    {
                        _globalSelectedControllablesSet.GlobalDeselectCallback();
                    }
                    _globalSelectedControllablesSet = value;
                    if (_globalSelectedControllablesSet != null)
                    {
                        _globalSelectedControllablesSetTimestamp = GlobalStopwatch.ElapsedMilliseconds;
                    }

                    _onGlobalSelectControllablesSet.Invoke(_globalSelectedControllablesSet);
                    // Both this event and the shared event above receive null when the selection
                    // is cleared.
                    _onGlobalSelectControllablesSetInteractive.Invoke(_globalSelectedControllablesSet);
                }
            }
        }

        /// <summary>
        /// ParamBool created in InitBaseControllables and kept out of storing and restoring. Its
        /// non-interactive change listener goes to GlobalSelectedControllablesSet and its
        /// interactive one to the interactive setter.
        /// </summary>
        protected ParamBool _globalSelectedParam = null;
        protected Action _globalSelectAction = null;
        protected Action _globalDeselectAction = null;
        protected Action _globalToggleSelectAction = null;

        protected UnityEvent<ControllablesSet> _onGlobalSelect = new UnityEvent<ControllablesSet>();
        public UnityEvent<ControllablesSet> OnGlobalSelect { get { return _onGlobalSelect; } }

        protected UnityEvent<ControllablesSet> _onGlobalDeselect = new UnityEvent<ControllablesSet>();
        public UnityEvent<ControllablesSet> OnGlobalDeselect { get { return _onGlobalDeselect; } }

        /// <summary>
        /// Listener for non-interactive changes of the global-selected param.
        /// </summary>
        protected virtual void OnGlobalSelectedValueChanged(ParamBool paramBool)
        {
            if (paramBool.Value)
            {
                // This set's OnGlobalSelect fires before the static selection moves, so its
                // listeners still see the previously selected set through
                // GlobalSelectedControllablesSet.
                _onGlobalSelect.Invoke(this);
                GlobalSelectedControllablesSet = this;
            }
            else
            {
                // A false value writes null into the static selection.
                GlobalSelectedControllablesSet = null;
            }
        }
        protected virtual void OnGlobalSelectedValueChangedInteractive(ParamBool paramBool)
        {
            if (paramBool.Value)
            {
                _onGlobalSelect.Invoke(this);
                GlobalSelectedControllablesSetInteractive = this;
            }
            else
            {
                GlobalSelectedControllablesSetInteractive = null;
            }
        }

        /// <summary>
        /// Writing Value leads to OnGlobalSelectedValueChanged through the param's non-interactive
        /// listener. The interactive property below goes through ValueInteractive and the
        /// interactive listener.
        /// </summary>
        public virtual bool GlobalSelected { get { return _globalSelectedParam.Value; } set { _globalSelectedParam.Value = value; } }
        /// <summary>
        /// Requires the base controllables to exist, as do all members that touch
        /// _globalSelectedParam.
        /// </summary>
        public virtual bool GlobalSelectedInteractive { get { return _globalSelectedParam.ValueInteractive; } set { _globalSelectedParam.ValueInteractive = value; } }

        /// <summary>
        /// Uses ValueNoCallback rather than Value, so the listeners registered in
        /// InitBaseControllables, which write the static selection, are skipped while the static
        /// setter is mid-change. The set's own OnGlobalDeselect is then raised.
        /// </summary>
        protected virtual void GlobalDeselectCallback() { _globalSelectedParam.ValueNoCallback = false; _onGlobalDeselect.Invoke(this); }

        public virtual void RegisterGlobalSelectedToggle(Toggle toggle) { _globalSelectedParam.RegisterValueToggle(toggle); }
        public virtual void DeregisterGlobalSelectedToggle(Toggle toggle) { _globalSelectedParam.DeregisterValueToggle(toggle); }

        public virtual void RegisterGlobalSelectedIndicator(RectTransform indicator) { _globalSelectedParam.RegisterValueIndicator(indicator); }
        public virtual void DeregisterGlobalSelectedIndicator(RectTransform indicator) { _globalSelectedParam.DeregisterValueIndicator(indicator); }

        /// <summary>
        /// Public entry points for code and UI. Each one only writes the param, which then drives
        /// the static selection through its listeners.
        /// </summary>
        public virtual void GlobalSelect() { GlobalSelected = true; }
        public virtual void GlobalSelectInteractive() { GlobalSelectedInteractive = true; }

        /// <summary>
        /// These overloads match the Action trigger event signature, so they can be attached as
        /// listeners in InitBaseControllables. The triggering Action argument is ignored.
        /// </summary>
        protected virtual void GlobalSelect(Action action) { GlobalSelected = true; }
        protected virtual void GlobalSelectInteractive(Action action) { GlobalSelectedInteractive = true; }

        public virtual void GlobalDeselect() { GlobalSelected = false; }
        public virtual void GlobalDeselectInteractive() { GlobalSelectedInteractive = false; }

        protected virtual void GlobalDeselect(Action action) { GlobalSelected = false; }
        protected virtual void GlobalDeselectInteractive(Action action) { GlobalSelectedInteractive = false; }

        /// <summary>
        /// Flips based on the param's current Value. The interactive variant also reads Value and
        /// writes through GlobalSelectedInteractive.
        /// </summary>
        public virtual void ToggleGlobalSelect() { GlobalSelected = !_globalSelectedParam.Value; }
        public virtual void ToggleGlobalSelectInteractive() { GlobalSelectedInteractive = !_globalSelectedParam.Value; }

        protected virtual void ToggleGlobalSelect(Action action) { GlobalSelected = !_globalSelectedParam.Value; }
        protected virtual void ToggleGlobalSelectInteractive(Action action) { GlobalSelectedInteractive = !_globalSelectedParam.Value; }

        /// <summary>
        /// Button wiring is delegated to the matching built-in Action, which must already exist, so
        /// this only works after setup.
        /// </summary>
        public virtual void RegisterGlobalSelectButton(Button button) { _globalSelectAction.RegisterTriggerButton(button); }
        public virtual void DeregisterGlobalSelectButton(Button button) { _globalSelectAction.DeregisterTriggerButton(button); }

        public virtual void RegisterGlobalDeselectButton(Button button) { _globalDeselectAction.RegisterTriggerButton(button); }
        public virtual void DeregisterGlobalDeselectButton(Button button) { _globalDeselectAction.DeregisterTriggerButton(button); }

        public virtual void RegisterToggleGlobalSelectButton(Button button) { _globalToggleSelectAction.RegisterTriggerButton(button); }
        public virtual void DeregisterToggleGlobalSelectButton(Button button) { _globalToggleSelectAction.DeregisterTriggerButton(button); }
        #endregion

        #region Selection
        /// <summary>
        /// Per-set selection, separate from the static global selection: any number of sets can be
        /// Selected at once. It is neither stored nor restored.
        /// </summary>
        protected ParamBool _selectedParam = null;
        protected Action _selectAction = null;
        protected Action _deselectAction = null;
        protected Action _toggleSelectAction = null;

        protected UnityEvent<ControllablesSet> _onSelect = new UnityEvent<ControllablesSet>();
        public UnityEvent<ControllablesSet> OnSelect { get { return _onSelect; } }

        protected UnityEvent<ControllablesSet> _onDeselect = new UnityEvent<ControllablesSet>();
        public UnityEvent<ControllablesSet> OnDeselect { get { return _onDeselect; } }

        /// <summary>
        /// Selection change is reported through OnSelect when true and OnDeselect when false, so
        /// one listener on the param feeds both events.
        /// </summary>
        protected virtual void OnSelectedValueChanged(ParamBool paramBool)
        {
            if (paramBool.Value) _onSelect.Invoke(this);
            else _onDeselect.Invoke(this);
        }

        public virtual bool Selected { get { return _selectedParam.Value; } set { _selectedParam.Value = value; } }

        public virtual void RegisterSelectedToggle(Toggle toggle) { _selectedParam.RegisterValueToggle(toggle); }
        public virtual void DeregisterSelectedToggle(Toggle toggle) { _selectedParam.DeregisterValueToggle(toggle); }

        public virtual void RegisterSelectedIndicator(RectTransform indicator) { _selectedParam.RegisterValueIndicator(indicator); }
        public virtual void DeregisterSelectedIndicator(RectTransform indicator) { _selectedParam.DeregisterValueIndicator(indicator); }

        public virtual void Select() { Selected = true; }

        /// <summary>
        /// Overloads that take an Action are attached to the built-in actions' OnTriggered events.
        /// The Action argument is ignored.
        /// </summary>
        protected virtual void Select(Action action) { Selected = true; }

        public virtual void Deselect() { Selected = false; }

        protected virtual void Deselect(Action action) { Selected = false; }

        public virtual void ToggleSelect() { Selected = !_selectedParam.Value; }

        protected virtual void ToggleSelect(Action action) { Selected = !_selectedParam.Value; }

        public virtual void RegisterSelectButton(Button button) { _selectAction.RegisterTriggerButton(button); }
        public virtual void DeregisterSelectButton(Button button) { _selectAction.DeregisterTriggerButton(button); }

        public virtual void RegisterDeselectButton(Button button) { _deselectAction.RegisterTriggerButton(button); }
        public virtual void DeregisterDeselectButton(Button button) { _deselectAction.DeregisterTriggerButton(button); }

        public virtual void RegisterToggleSelectButton(Button button) { _toggleSelectAction.RegisterTriggerButton(button); }
        public virtual void DeregisterToggleSelectButton(Button button) { _toggleSelectAction.DeregisterTriggerButton(button); }
        #endregion


        #region Store and Restore


        /// <summary>
        /// Whether or not to exclude this set from the storage system.
        /// </summary>
        public bool excludeFromStore = false;

        /// <summary>
        /// Should we only store the set if it is active when storing.
        /// </summary>
        public bool onlyStoreIfActive = false;

        /// <summary>
        /// Whether or not to store the data in group paths.
        /// </summary>
        public bool storeByGroupPath = true;

        #region JSON
        /// <summary>
        /// Writes id, runtime class name and a params object into the given JSONClass, then a
        /// groups object if any group stored something. The return value is true only when at least
        /// one param or group produced data. The id, type and params keys are written even on
        /// false, but StoreJSON discards that object in that case.
        /// </summary>
        protected virtual bool StoreJSONInternal(JSONClass jc, BooleanExpression tagMatchExpression, bool forceStore)
        {
            bool canStore = false;
            jc["id"] = Id;
            jc["type"] = GetType().Name;

            JSONClass paramsJC = new JSONClass();
            jc["params"] = paramsJC;

            foreach (var controllable in _controllablesList)
            {
                Param par = controllable as Param;
                // Only Params marked isStorable qualify. Controllables in _altGroupControllables
                // sit in this list only through AlsoAddToSet and also belong to a group, which is
                // stored separately under groups, so they are skipped here.
                if (par != null && par.isStorable && !_altGroupControllables.Contains(controllable))
                {
                    // A null result means the param has nothing to store for this tag expression
                    // and force flag. Such a param is left out and does not count toward the
                    // result.
                    JSONClass paramJC = par.StoreJSON(tagMatchExpression, forceStore);
                    if (paramJC != null)
                    {
                        canStore = true;
                        // Entries are keyed by the param's Id, so lookup on restore works by Id
                        // and not by position.
                        paramsJC[par.Id] = paramJC;
                    }
                }
            }

            // The groups object is only built when this set has top-level groups.
            if (_controllablesSetGroups.Count > 0)
            {
                JSONClass groupsJC = new JSONClass();
                bool stored = false;
                foreach (var group in _controllablesSetGroups)
                {
                    // Each group writes its own entry into the shared groups object and reports
                    // whether it stored anything. One success is enough to keep the object.
                    if (group.StoreJSON(groupsJC, tagMatchExpression, forceStore))
                    {
                        stored = true;
                    }
                }
                // When no group stored anything, the groups key is left out entirely.
                if (stored)
                {
                    jc["groups"] = groupsJC;
                    canStore = true;
                }
            }
            return canStore;
        }

        /// <summary>
        /// BSON mirror of StoreJSONInternal, with the same keys (id, type, params, groups) and the
        /// same rules on what counts as stored.
        /// </summary>
        protected virtual bool StoreBSONInternal(BsonDocument bd, BooleanExpression tagMatchExpression, bool forceStore)
        {
            bool canStore = false;
            // All ControllablesSets
            bd["id"] = Id;
            bd["type"] = GetType().Name;

            BsonDocument paramsBD = new BsonDocument();
            bd["params"] = paramsBD;

            foreach (var controllable in _controllablesList)
            {
                Param par = controllable as Param;
                if (par != null && par.isStorable && !_altGroupControllables.Contains(controllable))
                {
                    BsonDocument paramBD = par.StoreBSON(tagMatchExpression, forceStore);
                    if (paramBD != null)
                    {
                        canStore = true;
                        paramsBD[par.Id] = paramBD;
                    }
                }
            }

            if (_controllablesSetGroups.Count > 0)
            {
                BsonDocument groupsBD = new BsonDocument();
                bool stored = false;
                foreach (var group in _controllablesSetGroups)
                {
                    if (group.StoreBSON(groupsBD, tagMatchExpression, forceStore))
                    {
                        stored = true;
                    }
                }
                if (stored)
                {
                    bd["groups"] = groupsBD;
                    canStore = true;
                }
            }
            return canStore;
        }

        /// <summary>
        /// Adds this set under its Id to the caller's object. Excluded sets, and sets where nothing
        /// was stored, add nothing and return false. For example, a set "Lamp" with one param that
        /// yields data adds setsJC["Lamp"] = {id, type, params:{...}}.
        /// </summary>
        public virtual bool StoreJSON(JSONClass setsJC, BooleanExpression tagMatchExpression = null, bool forceStore = false)
        {
            bool canStore = false;
            if (!excludeFromStore)
            {
                JSONClass jc = new JSONClass();
                canStore = StoreJSONInternal(jc, tagMatchExpression, forceStore);
                // Two sets with the same Id stored into the same object leave only the one written
                // last.
                if (canStore) setsJC[Id] = jc;
            }
            return canStore;
        }

        /// <summary>
        /// BSON counterpart of StoreJSON, with the same keying by Id and the same exclusion rule.
        /// </summary>
        public virtual bool StoreBSON(BsonDocument setsBD, BooleanExpression tagMatchExpression = null, bool forceStore = false)
        {
            bool canStore = false;
            if (!excludeFromStore)
            {
                BsonDocument bd = new BsonDocument();
                canStore = StoreBSONInternal(bd, tagMatchExpression, forceStore);
                if (canStore) setsBD[Id] = bd;
            }
            return canStore;
        }


        /// <summary>
        /// Restores one phase, chosen by restoreTime. The public Early, Normal and Late wrappers
        /// let callers run three passes over the same data. A null JSONClass is accepted and is
        /// treated as having no params and no groups.
        /// </summary>
        protected virtual void RestoreFromJSONInternal(JSONClass jc, BooleanExpression tagMatchExpression, bool setMissingToDefault, Param.RestoreTime restoreTime)
        {
            // Restore params
            JSONClass paramsJC = null;
            // A missing params key leaves the params object null.
            if (jc != null && jc.HasKey("params"))
            {
                paramsJC = jc["params"].AsObject;
            }
            // With no stored params and setMissingToDefault false, params are not touched at all.
            // With it true, every restorable param is still visited with null data so it can apply
            // its missing-value handling.
            if (paramsJC != null || setMissingToDefault)
            {
                foreach (var controllable in _controllablesList)
                {
                    Param param = controllable as Param;
                    // Built-in params (id, set type, selection) are created with isRestorable
                    // false, so stored data never overwrites them. AlsoAddToSet controllables are
                    // skipped because their group restores them.
                    if (param != null && param.isRestorable && !_altGroupControllables.Contains(controllable))
                    {
                        JSONClass paramJC = null;
                        // A param whose Id is missing from the stored object gets null data, just
                        // like the case where no params object exists.
                        if (paramsJC != null && paramsJC.HasKey(param.Id))
                        {
                            paramJC = paramsJC[param.Id].AsObject;
                        }

                        // The same data and flags go to the param's method for the requested
                        // phase.
                        switch (restoreTime)
                        {
                            case Param.RestoreTime.Early:
                                param.EarlyRestoreFromJSON(paramJC, tagMatchExpression, setMissingToDefault);
                                break;
                            case Param.RestoreTime.Normal:
                                param.RestoreFromJSON(paramJC, tagMatchExpression, setMissingToDefault);
                                break;
                            case Param.RestoreTime.Late:
                                param.LateRestoreFromJSON(paramJC, tagMatchExpression, setMissingToDefault);
                                break;
                        }
                    }
                }
            }

            // Restore Group params
            if (_controllablesSetGroups.Count > 0)
            {
                // Groups receive the whole groups object, or null, and look up their own entries
                // in it. They follow the same rule on setMissingToDefault as params.
                JSONClass groupsJC = null;
                if (jc != null && jc.HasKey("groups"))
                {
                    groupsJC = jc["groups"].AsObject;
                }
                if (groupsJC != null || setMissingToDefault)
                {
                    foreach (var group in _controllablesSetGroups)
                    {
                        group.RestoreFromJSON(groupsJC, tagMatchExpression, setMissingToDefault, restoreTime);
                    }
                }
            }

        }

        /// <summary>
        /// BSON mirror of RestoreFromJSONInternal. ContainsKey and AsDocument take the place of
        /// HasKey and AsObject, and the skip rules are the same.
        /// </summary>
        protected virtual void RestoreFromBSONInternal(BsonDocument bd, BooleanExpression tagMatchExpression, bool setMissingToDefault, Param.RestoreTime restoreTime)
        {
            // Restore params
            BsonDocument paramsBD = null;
            // A null BsonDocument is accepted, and the params document stays null.
            if (bd != null && bd.ContainsKey("params"))
            {
                paramsBD = bd["params"].AsDocument;
            }
            if (paramsBD != null || setMissingToDefault)
            {
                foreach (var controllable in _controllablesList)
                {
                    Param param = controllable as Param;
                    if (param != null && param.isRestorable && !_altGroupControllables.Contains(controllable))
                    {
                        BsonDocument paramBD = null;
                        if (paramsBD != null && paramsBD.ContainsKey(param.Id))
                        {
                            paramBD = paramsBD[param.Id].AsDocument;
                        }

                        switch (restoreTime)
                        {
                            case Param.RestoreTime.Early:
                                param.EarlyRestoreFromBSON(paramBD, tagMatchExpression, setMissingToDefault);
                                break;
                            case Param.RestoreTime.Normal:
                                param.RestoreFromBSON(paramBD, tagMatchExpression, setMissingToDefault);
                                break;
                            case Param.RestoreTime.Late:
                                param.LateRestoreFromBSON(paramBD, tagMatchExpression, setMissingToDefault);
                                break;
                        }
                    }
                }
            }

            // Restore Group params
            if (_controllablesSetGroups.Count > 0)
            {
                BsonDocument groupsBD = null;
                if (bd != null && bd.ContainsKey("groups"))
                {
                    groupsBD = bd["groups"].AsDocument;
                }
                if (groupsBD != null || setMissingToDefault)
                {
                    foreach (var group in _controllablesSetGroups)
                    {
                        group.RestoreFromBSON(groupsBD, tagMatchExpression, setMissingToDefault, restoreTime);
                    }
                }
            }
        }

        /// <summary>
        /// setMissingToDefault defaults to true. Calling with null data therefore still visits
        /// every restorable param and group with that flag set. Excluded sets ignore all restore
        /// calls.
        /// </summary>
        public virtual void EarlyRestoreFromJSON(JSONClass jc, BooleanExpression tagMatchExpression = null, bool setMissingToDefault = true)
        {
            if (!excludeFromStore)
            {
                RestoreFromJSONInternal(jc, tagMatchExpression, setMissingToDefault, Param.RestoreTime.Early);
            }
        }

        public virtual void EarlyRestoreFromBSON(BsonDocument bd, BooleanExpression tagMatchExpression = null, bool setMissingToDefault = true)
        {
            if (!excludeFromStore)
            {
                RestoreFromBSONInternal(bd, tagMatchExpression, setMissingToDefault, Param.RestoreTime.Early);
            }
        }

        /// <summary>
        /// Normal phase. Callers doing a full restore run Early, Normal and Late in sequence with
        /// the same data.
        /// </summary>
        public virtual void RestoreFromJSON(JSONClass jc, BooleanExpression tagMatchExpression = null, bool setMissingToDefault = true)
        {
            if (!excludeFromStore)
            {
                RestoreFromJSONInternal(jc, tagMatchExpression, setMissingToDefault, Param.RestoreTime.Normal);
            }
        }
        public virtual void RestoreFromBSON(BsonDocument bd, BooleanExpression tagMatchExpression = null, bool setMissingToDefault = true)
        {
            if (!excludeFromStore)
            {
                RestoreFromBSONInternal(bd, tagMatchExpression, setMissingToDefault, Param.RestoreTime.Normal);
            }
        }

        /// <summary>
        /// Late phase. It uses the same data and filters as the other two phases.
        /// </summary>
        public virtual void LateRestoreFromJSON(JSONClass jc, BooleanExpression tagMatchExpression = null, bool setMissingToDefault = true)
        {
            if (!excludeFromStore)
            {
                RestoreFromJSONInternal(jc, tagMatchExpression, setMissingToDefault, Param.RestoreTime.Late);
            }
        }

        public virtual void LateRestoreFromBSON(BsonDocument bd, BooleanExpression tagMatchExpression = null, bool setMissingToDefault = true)
        {
            if (!excludeFromStore)
            {
                RestoreFromBSONInternal(bd, tagMatchExpression, setMissingToDefault, Param.RestoreTime.Late);
            }
        }
        #endregion
        #endregion

        #region Groups

        /// <summary>
        /// Serialized flag that decides whether grouped registrations and rebuilds re-sort the
        /// group tree.
        /// </summary>
        [SerializeField]
        protected bool autoSortGroups = true;
        /// <summary>
        /// Whether or not to automatically sort groups.
        /// </summary>
        public virtual bool AutoSortGroups
        {
            get
            {
                return autoSortGroups;
            }
            set
            {
                if (autoSortGroups != value)
                {
                    autoSortGroups = value;
                    // Turning sorting on sorts at once. Turning it off leaves the current order as
                    // it is.
                    if (autoSortGroups) SortGroups();
                }
            }
        }
        
        /// <summary>
        /// Raised when groups are created, removed or re-sorted. Listeners receive the set, not the
        /// group.
        /// </summary>
        protected UnityEvent<ControllablesSet> _onControllablesSetGroupChanges = new UnityEvent<ControllablesSet>();
        public UnityEvent<ControllablesSet> OnControllablesSetGroupChanges
        {
            get { return _onControllablesSetGroupChanges; }
        }

        /// <summary>
        /// Only the top-level groups. Nested groups are reached through each group's own GetGroup
        /// and CreateGroup.
        /// </summary>
        protected List<ControllablesSetGroup> _controllablesSetGroups = new List<ControllablesSetGroup>();
        /// <summary>
        /// The list of groups in this set.
        /// </summary>
        public virtual IEnumerable<ControllablesSetGroup> ControllablesSetGroups
        {
            get { return _controllablesSetGroups; }
        }

        /// <summary>
        /// Get the groups count.
        /// </summary>
        public int ControllableSetGroupsCount
        {
            // Counts only the top-level groups, not the nested ones.
            get { return _controllablesSetGroups.Count; }
        }

        /// <summary>
        /// retrieves a group with the specified name (may or not be a compound path with '/' as a separator.
        /// </summary>
        /// <param name="groupName">Group name or path.</param>
        /// <returns>ControllablesSetGroup</returns>
        protected virtual ControllablesSetGroup GetGroup(string groupName)
        {
            // get the first name in groupName path
            string[] groupNames = groupName.Split('/');
            // get base name
            string baseName = groupNames[0];

            // Linear search on the first path segment, where the first match wins. For example,
            // "Light/Color" finds the top-level "Light" and then asks it for "Color". A null name
            // throws from Split.
            ControllablesSetGroup retGroup = null;
            foreach (var group in _controllablesSetGroups)
            {
                if (group.Id == baseName)
                {
                    retGroup = group; // found
                    break;
                }
            }

            // If the first segment is missing, the result is null even when deeper segments were
            // given.
            if (retGroup != null && groupNames.Length > 1)
            {   // we have more names, try to return a sub groups
                // String.Join with a start index and count rebuilds the remaining path. For
                // "A/B/C" it yields "B/C".
                string newGroupName = string.Join("/", groupNames, 1, groupNames.Length - 1);
                return retGroup.GetGroup(newGroupName);
            }
            else
            {
                return retGroup;    // we don't have more sub-group names, return the group
            }
        }


        /// <summary>
        /// Get or creates the group by name.
        /// </summary>
        /// <param name="groupName">Group name or path.</param>
        /// <param name="groupType">Group type, if specified.</param>
        /// <param name="index">Group index (-1 for end of list).</param>
        /// <returns>ControllablesSetGroup</returns>
        protected virtual ControllablesSetGroup GetOrCreateGroup(string groupName, string groupType = null, int index = -1)
        {
            // get the first name in groupName path
            string[] groupNames = groupName.Split('/');
            // get base name
            string baseName = groupNames[0];

            // Same first-segment lookup as GetGroup, but anything missing is created, so the
            // result is non-null for any non-null name.
            ControllablesSetGroup retGroup = null;
            foreach (var group in _controllablesSetGroups)
            {
                if (group.Id == baseName)
                {
                    retGroup = group;
                    break;
                }
            }

            bool hasModifiedGroups = false;
            if (retGroup == null)
            {
                // New top-level groups are created with this set as owner. The optional group type
                // is passed along.
                retGroup = new ControllablesSetGroup(this, baseName, groupType);
                // The index applies only when the path has a single segment. For "A/B" with index
                // 0 and no group A, A is appended at the end and the index goes to creating B
                // inside A.
                if (index != -1 && groupNames.Length == 1)
                {
                    // List.Insert throws ArgumentOutOfRangeException for an index below zero other
                    // than -1, or above the current count.
                    _controllablesSetGroups.Insert(index, retGroup);
                }
                else
                {
                    _controllablesSetGroups.Add(retGroup);
                }
                hasModifiedGroups = true;
            }

            // With more segments, the existing subgroup is looked up before anything new is
            // created.
            if (groupNames.Length > 1)
            {
                // we have more names, try to return a sub groups
                string newGroupName = string.Join("/", groupNames, 1, groupNames.Length - 1);
                // Only an existing subgroup is returned here. A missing one is created below with
                // the full remaining path.
                ControllablesSetGroup subGroup = retGroup.GetGroup(newGroupName);
                if (subGroup == null)
                {
                    // The group type and index given for the whole path are passed to the nested
                    // creation.
                    subGroup = retGroup.CreateGroup(newGroupName, groupType, index);
                    hasModifiedGroups = true;
                }

                // notify if changed
                if (hasModifiedGroups)
                {
                    // One notification covers the case where both levels were created in the same
                    // call.
                    _onControllablesSetGroupChanges?.Invoke(this);
                }

                return subGroup;
            }
            else
            {
                // we don't have more names, return the group

                // notify if changed
                if (hasModifiedGroups)
                {
                    _onControllablesSetGroupChanges?.Invoke(this);
                }

                return retGroup;
            }
        }

        /// <summary>
        /// Reusable scratch list for CleanEmptyGroups. Top-level groups are collected first and
        /// removed afterwards, because removing them inside the foreach would change the list being
        /// enumerated.
        /// </summary>
        protected List<ControllablesSetGroup> _removeGroupList = new List<ControllablesSetGroup>();
        /// <summary>
        /// Removes the empty groups.
        /// </summary>
        protected virtual void CleanEmptyGroups()
        {
            _removeGroupList.Clear();

            bool hasModifiedGroups = false;
            foreach (var group in _controllablesSetGroups)
            {
                // A true result marks the top-level group for removal. The flag passed by
                // reference records whether anything was removed further down.
                if (group.RemoveEmptyGroups(ref hasModifiedGroups))
                {
                    _removeGroupList.Add(group);
                }
            }

            // Removal happens after enumeration, when _controllablesSetGroups is no longer being
            // iterated.
            foreach (var group in _removeGroupList)
            {
                _controllablesSetGroups.Remove(group);
            }

            // notify if changed
            if (hasModifiedGroups)
            {
                // Raised only when the nested cleanup reported a change through the reference
                // flag.
                _onControllablesSetGroupChanges?.Invoke(this);
            }
        }

        /// <summary>
        /// Same as GetGroup but uses full path syntax ('/' as separator).
        /// </summary>
        /// <param name="path">Group full path.</param>
        /// <returns>ControllablesSetGroup</returns>
        public virtual ControllablesSetGroup GetGroupAtPath(string path)
        {
            // Same lookup as GetGroup, public. It never creates groups and returns null for any
            // missing segment.
            return GetGroup(path);
        }

        /// <summary>
        /// Sorts the groups by group name.
        /// </summary>
        public virtual void SortGroups()
        {
            // String.CompareTo compares using the current culture. A group with a null Id would
            // make the comparison throw.
            _controllablesSetGroups.Sort((ControllablesSetGroup x, ControllablesSetGroup y) => { return x.Id.CompareTo(y.Id); });
            foreach (var controllablesSetGroup in _controllablesSetGroups)
            {
                // Sorting recurses, so every nested level is ordered too. The change event below
                // fires even when the order did not change.
                controllablesSetGroup.SortGroups();
            }

            // notify change
            _onControllablesSetGroupChanges?.Invoke(this);
        }
        #endregion //Groups

        #region Active Param Group
        /// <summary>
        /// The group that lists params differing from their default. It exists only when
        /// ShouldCreateActiveParamsGroup is true, and it is taken from the refresh action's Group
        /// after the first rebuild.
        /// </summary>
        protected ControllablesSetGroup _activeParamsGroup = null;
        /// <summary>
        /// The refresh and reset actions. They head the active group's contents on every rebuild.
        /// </summary>
        protected List<Controllable> _activeParamsBaseControllables = null;
        protected Action _refreshActiveParamsAction = null;
        protected Action _resetAllActiveParamsAction = null;

        /// <summary>
        /// Returns whether or not to create an Active Params group.
        /// </summary>
        protected virtual bool ShouldCreateActiveParamsGroup
        {
            // The base class returns false. A subclass returns true to get the refresh and reset
            // actions and the active params group. The value is read both in InitBaseControllables
            // and in SetupControllables.
            get { return false; }
        }

        /// <summary>
        /// Reused between refreshes, created on first use and cleared afterwards, so no new list is
        /// allocated each time.
        /// </summary>
        protected List<Controllable> _activeControllables = null;
        /// <summary>
        /// Refreshes the params in the Active Params group.
        /// </summary>
        protected virtual void RefreshActiveParams()
        {
            if (_activeControllables == null)
            {
                _activeControllables = new List<Controllable>();
            }
            else
            {
                _activeControllables.Clear();
            }

            // Collect the actve params
            foreach (var controllable in _controllablesList)
            {
                // Built-in controllables and AlsoAddToSet entries are skipped. Only ungrouped
                // controllables in the set's own list are checked here.
                if (!_baseControllablesSet.Contains(controllable) && !_altGroupControllables.Contains(controllable))
                {
                    Param par = controllable as Param;
                    // A param counts as active when it differs from its default value and is
                    // storable.
                    if (par != null && par.NotDefaultValue && par.isStorable)
                    {
                        _activeControllables.Add(par);
                    }
                }
            }


            // update groups to collect the active params in the groups
            foreach (var controllablesSetGroup in _controllablesSetGroups)
            {
                // Each group receives the same list and adds its own active params to it. The
                // final list mixes this set's params with those of every group.
                controllablesSetGroup.RefreshActiveParams(_activeControllables);
            }

            // build the active params group
            _activeParamsGroup.PrepareForRebuild();
            // Requires _activeParamsGroup to exist, meaning setup has run with
            // ShouldCreateActiveParamsGroup true. Otherwise this throws NullReferenceException.
            _activeParamsGroup.RebuildControllablesFrom(_activeParamsBaseControllables, _activeControllables);
        }

        protected virtual void RefreshActiveParamsCallback(Action action) { RefreshActiveParams(); }

        /// <summary>
        /// Added in SetupControllables as a listener on the active group's OnGlobalSelect, so the
        /// list is rebuilt each time that group is globally selected.
        /// </summary>
        protected virtual void ActiveParamsGroupSelected(ControllablesSetGroup group)
        {
            // Refresh the controls after the parent scope has finished
            RefreshActiveParams();
        }

        /// <summary>
        /// First refreshes to gather the params that are currently active. Each one is then set to
        /// default, and a final refresh rebuilds the group from whatever params still differ from
        /// their default.
        /// </summary>
        protected virtual void ResetAllActiveParamsCallback(Action action)
        {
            // The gathered list is reused by the loop below, so this refresh must come before the
            // reset.
            RefreshActiveParams();

            // reset params
            foreach (var controllable in _activeControllables)
            {
                Param param = controllable as Param;
                if (param != null)
                {
                    param.SetValueToDefault();
                }
            }

            // update the controls
            RefreshActiveParams();
        }
        #endregion // Active Param group

        #region Controllables
        /// <summary>
        /// Lookup by Id for ungrouped controllables only. Grouped ones, including those also added
        /// through AlsoAddToSet, are never entered here, so Id lookups on the set miss them.
        /// </summary>
        protected Dictionary<string, Controllable> _controllables = new Dictionary<string, Controllable>();
        /// <summary>
        /// The set's own ordered list: ungrouped controllables plus grouped ones marked
        /// AlsoAddToSet. It drives storing, restoring, path sync and the active params scan.
        /// </summary>
        protected List<Controllable> _controllablesList = new List<Controllable>();
        /// <summary>
        /// Marks entries of _controllablesList that are there through AlsoAddToSet. Storing,
        /// restoring and the active params scan skip them.
        /// </summary>
        protected HashSet<Controllable> _altGroupControllables = new HashSet<Controllable>();
        /// <summary>
        /// Every controllable registered with this set, grouped or not. It guards against
        /// registering the same instance twice and is the list disposed in OnDestroy.
        /// </summary>
        protected HashSet<Controllable> _allControllablesSet = new HashSet<Controllable>();

        public virtual int GetTotalControllableCount()
        {
            // Counts only the set's own list. Controllables held only by groups are not included.
            return _controllablesList.Count;
        }
        /// <summary>
        /// Enumerator to get all controllables.
        /// </summary>
        /// <returns>The controllables.</returns>
        public virtual IEnumerable<Controllable> GetControllables()
        {
            return _controllablesList;
        }

        /// <summary>
        /// Global index of the specified controlalble.
        /// </summary>
        /// <param name="controllable">Controllable.</param>
        /// <returns>int</returns>
        public virtual int IndexOf(Controllable controllable)
        {
            // Returns -1 when the controllable is not in the set's own list.
            return _controllablesList.IndexOf(controllable);
        }

        /// <summary>
        /// Check whether a controllable with the specified Id exists.
        /// </summary>
        /// <param name="id">Id of the controllable to get.</param>
        /// <returns>bool</returns>
        public bool HasControllableWithId(string id)
        {
            // True only for ungrouped controllables, since grouped ones are never in the
            // dictionary.
            return _controllables.ContainsKey(id);
        }

        /// <summary>
        /// Check whether the specified controllable exists.
        /// </summary>
        /// <param name="controllable">Controllable.</param>
        /// <returns>bool</returns>
        public bool HasControllable(Controllable controllable)
        {
            Controllable c;
            // Matches on both Id and instance, so a different controllable with the same Id gives
            // false. A null argument throws on .Id.
            if (_controllables.TryGetValue(controllable.Id, out c) && c == controllable)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Get controllable with the specified id from this set.
        /// </summary>
        /// <param name="id">Id of the controllable to get.</param>
        /// <returns>Controllable</returns>
        public Controllable GetControllable(string id)
        {
            // Dictionary lookup among ungrouped controllables. It returns null rather than
            // throwing when the Id is unknown.
            Controllable c;
            if (_controllables.TryGetValue(id, out c))
            {
                return c;
            }
            else
                return null;
        }

        /// <summary>
        /// Get controllable with the specified index from this set.
        /// </summary>
        /// <param name="index">Index of the controllable to get.</param>
        /// <returns>Controllable</returns>
        public Controllable GetControllable(int index)
        {
            // Out-of-range indexes, negative ones included, return null instead of throwing.
            if (index >= 0 && index < _controllablesList.Count)
            { 
                return _controllablesList[index]; 
            }

            return null;
        }

        /// <summary>
        /// Gets the controllable at the specified path (including the control name).
        /// </summary>
        /// <param name="path">Path to the controllable.</param>
        /// <returns>Controllable</returns>
        public Controllable GetControllableAtPath(string path)
        {
            // A path without a slash is looked up only among ungrouped controllables.
            if (path.Contains("/"))
            {
                // look into the groups
                string[] pathNames = path.Split('/');

                // The last segment names the controllable. For "Light/Color/intensity" this is
                // "intensity".
                string controllableName = pathNames[pathNames.Length - 1];
                // Everything before the last segment is the group path, here "Light/Color".
                string groupPath = string.Join("/", pathNames, 0, pathNames.Length - 1);

                // GetGroup never creates groups, so an unknown group path yields null below.
                ControllablesSetGroup group = GetGroup(groupPath);

                if (group != null)
                {
                    return group.GetControllable(controllableName);
                }
                else
                {
                    return null; // invalid group
                }
            }
            else
            {
                return GetControllable(path);
            }
        }
        #endregion //Controllables

        #region Controllables Changed Notification
        /// <summary>
        /// Get the event triggered when a controllable changes in any way at any level.
        /// </summary>
        public virtual UnityEvent<ControllablesSet> OnControllablesChanged { get { return onControllablesChanged; } }

        /// <summary>
        /// One event for every kind of change: list rebuilds, single registrations, visibility and
        /// disposal. Listeners receive the set.
        /// </summary>
        protected UnityEvent<ControllablesSet> onControllablesChanged = new UnityEvent<ControllablesSet>();
        /// <summary>
        /// Set by operations run with notify false or through RegisterControllablesFromList. It is
        /// cleared when NotifyControllablesChanged or NotifyControllablesChangedHierarchical fires
        /// the event.
        /// </summary>
        protected bool controllablesChangedNotificationDirty = false;
        #endregion //Notification

        #region Rebuild Controllables
        /// <summary>
        /// Scratch maps from group to the controllables gathered for it, one for main membership
        /// and one for alternate groups. AddControllablesFromList fills them, and
        /// RebuildControllablesFrom empties them once the groups are built.
        /// </summary>
        protected Dictionary<ControllablesSetGroup, List<Controllable>> groupToControllables = new Dictionary<ControllablesSetGroup, List<Controllable>>();
        protected Dictionary<ControllablesSetGroup, List<Controllable>> altGroupToControllables = new Dictionary<ControllablesSetGroup, List<Controllable>>();

        /// <summary>
        /// Sorts a list into the rebuild state. Each accepted controllable goes into
        /// _newAllControllablesSet. A grouped one is bucketed for its group, while an ungrouped one
        /// goes straight into the set's list and dictionary. A null list adds nothing.
        /// </summary>
        protected void AddControllablesFromList(List<Controllable> controllables)
        {
            if (controllables != null)
            {
                foreach (var controllable in controllables)
                {
                    // Only the set that is PreferencesSystem.singleton accepts preference params.
                    // Anywhere else the param is logged and left out completely, even from
                    // _newAllControllablesSet.
                    if (controllable is Param && (controllable as Param).IsPreference && PreferencesSystem.singleton != this)
                    {
                        Debug.LogError("Tried to add preference param '" + (controllable as Param).Id + "' to controllables set '" + Id 
                            + "'. Preference params can only be added to the Preferences System controllables set with RegisterPreference.");
                    }
                    else
                    {
                        // Recorded before any filtering below, so an ungrouped controllable
                        // skipped for a duplicate Id still counts as present and is not disposed
                        // by this rebuild.
                        _newAllControllablesSet.Add(controllable);
                        // A non-empty GroupName sends the controllable into the group tree,
                        // creating groups along its path as needed.
                        if (!string.IsNullOrEmpty(controllable.GroupName))
                        {
                            // Add to group
                            ControllablesSetGroup group = GetOrCreateGroup(controllable.GroupName);

                            List<Controllable> groupControllables;
                            // A list is created the first time a group is seen in this rebuild.
                            if (!groupToControllables.TryGetValue(group, out groupControllables))
                            {
                                groupControllables = new List<Controllable>();
                                groupToControllables.Add(group, groupControllables);
                            }
                            groupControllables.Add(controllable);

                            // Add Alt Group
                            if (controllable.AltGroupNames != null)
                            {
                                // Each alternate group path is created if missing and collects the
                                // controllable separately from its main group.
                                foreach (var altGroupName in controllable.AltGroupNames)
                                {
                                    ControllablesSetGroup altGroup = GetOrCreateGroup(altGroupName);

                                    List<Controllable> altGroupControllables;
                                    if (!altGroupToControllables.TryGetValue(altGroup, out altGroupControllables))
                                    {
                                        altGroupControllables = new List<Controllable>();
                                        altGroupToControllables.Add(altGroup, altGroupControllables);
                                    }
                                    altGroupControllables.Add(controllable);
                                }
                            }


                            // add controllable to list of IXControls
                            if (controllable.AlsoAddToSet)
                            {
                                // AlsoAddToSet also places a grouped controllable in the set's own
                                // list and marks it in _altGroupControllables. It stays out of the
                                // Id dictionary.
                                _controllablesList.Add(controllable);
                                controllable.Set = this;
                                _altGroupControllables.Add(controllable);

                                // The counters track the set's own list, so grouped controllables
                                // raise them only when AlsoAddToSet is set.
                                if (controllable is Param) totalParamCount++; else if (controllable is Action) totalActionCount++;
                            }
                        }
                        else
                        {
                            // add it directly to param list
                            if (!_controllables.ContainsKey(controllable.Id))
                            {
                                // Add alt group
                                if (controllable.AltGroupNames != null)
                                {
                                    // For ungrouped controllables, alternate groups are only
                                    // filled when the Id is not yet taken.
                                    foreach (var altGroupName in controllable.AltGroupNames)
                                    {
                                        ControllablesSetGroup altGroup = GetOrCreateGroup(altGroupName);

                                        List<Controllable> altGroupControllables;
                                        if (!altGroupToControllables.TryGetValue(altGroup, out altGroupControllables))
                                        {
                                            altGroupControllables = new List<Controllable>();
                                            altGroupToControllables.Add(altGroup, altGroupControllables);
                                        }
                                        altGroupControllables.Add(controllable);
                                    }
                                }

                                // First one wins: because base controllables are added first, a
                                // derived controllable that reuses a built-in Id is skipped.
                                _controllablesList.Add(controllable);
                                controllable.Set = this;
                                _controllables.Add(controllable.Id, controllable);

                                if (controllable is Param) totalParamCount++; else if (controllable is Action) totalActionCount++;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scratch list of controllables that dropped out of the set during a rebuild. It is filled
        /// and emptied within RebuildControllablesFrom.
        /// </summary>
        protected List<Controllable> _disposeList = new List<Controllable>();
        /// <summary>
        /// Full paths of groups already rebuilt with main members. Alternate-only groups whose path
        /// is in here are not rebuilt a second time.
        /// </summary>
        protected HashSet<string> alreadyBuiltGroup = new HashSet<string>();

        /// <summary>
        /// Rebuilds the controllables from a list.
        /// </summary>
        /// <param name="newControllablesList">New controllables list.</param>
        protected virtual void RebuildControllablesFrom(List<Controllable> newControllablesList)
        {
            // munual reset
            foreach (var controllable in _controllablesList)
            {
                // Every controllable is detached first. Those that come back through the lists
                // below get this set assigned again in AddControllablesFromList.
                controllable.Set = null;
            }
            // The dictionary, list and marker set are emptied together so they start the rebuild
            // in the same state.
            _controllables.Clear();
            _controllablesList.Clear();
            _altGroupControllables.Clear();
            // The counters restart from zero and are rebuilt as controllables are added back.
            totalParamCount = 0;
            totalActionCount = 0;
            foreach (var group in _controllablesSetGroups)
            {
                // Every existing group is reset before any controllable is bucketed into it.
                group.PrepareForRebuild();
            }

            // Add base controllables
            AddControllablesFromList(_baseControllables);

            // Base controllables go in before the derived list, so their Ids take precedence in
            // the dictionary.
            AddControllablesFromList(newControllablesList);

            // build groups
            foreach (var keyValue in groupToControllables)
            {
                // get alt group
                List<Controllable> altGroupControllables;
                // TryGetValue leaves the alternate list null when the group has no alternate
                // members.
                altGroupToControllables.TryGetValue(keyValue.Key, out altGroupControllables);

                // rebuild group
                keyValue.Key.RebuildControllablesFrom(keyValue.Value, altGroupControllables);

                // add group to already list
                alreadyBuiltGroup.Add(keyValue.Key.FullPath);
            }

            // build remaining alt groups (only alt groups)
            foreach (var keyValue in altGroupToControllables)
            {
                // Groups that received only alternate members are built here with a null main
                // list.
                if (!alreadyBuiltGroup.Contains(keyValue.Key.FullPath))
                {
                    keyValue.Key.RebuildControllablesFrom(null, keyValue.Value);
                }
            }

            // The scratch maps and the path set are emptied so the next rebuild starts clean.
            alreadyBuiltGroup.Clear();
            groupToControllables.Clear();
            altGroupToControllables.Clear();




            // build _allControllablesSet and dispose controllables that are not registered anymore
            _disposeList.Clear();

            // dispose the ones that disappeared
            foreach (var controllable in _allControllablesSet)
            {
                // Anything registered before but absent from the new membership is disposed. For
                // example, an old set {a,b,c} and a new set {b,c,d} dispose only a.
                if (!_newAllControllablesSet.Contains(controllable))
                {
                    _disposeList.Add(controllable);
                }
            }

            // swap _allControllablesSet
            var allControllablesTmp = _allControllablesSet;
            // Swapping the two HashSets avoids allocating. The old set, once cleared, becomes the
            // next rebuild's scratch set.
            _allControllablesSet = _newAllControllablesSet;
            _newAllControllablesSet = allControllablesTmp;
            // Safe to clear because the loop above already copied every controllable to dispose
            // into _disposeList.
            _newAllControllablesSet.Clear();

            // dispose controllables that needs to be disposed
            foreach (var controllable in _disposeList)
            {
                // Disposal runs after the swap, so _allControllablesSet no longer contains these
                // controllables when Dispose is called.
                controllable.Dispose();
            }
            _disposeList.Clear();

            // Post process
            CleanEmptyGroups();
            // Groups left empty by the rebuild are removed before sorting, so only groups that
            // still exist are ordered.
            if (autoSortGroups)
            {
                SortGroups();
            }

            // A single change notification covers the whole rebuild.
            onControllablesChanged.Invoke(this);
        }

        /// <summary>
        /// Counts of Actions and Params in the set's own list. They are adjusted by every add and
        /// remove path and reset by rebuilds.
        /// </summary>
        protected int totalActionCount = 0;
        protected int totalParamCount = 0;
        #endregion //RebuildControllables

        #region Custom Controllable Add and Remove

        /// <summary>
        /// Adds controls after UI has been instatiated from current containers.
        /// </summary>
        public virtual void RegisterControllablesFromList(List<Controllable> additionalControllablesList, int index = -1)
        {
            // Adds each controllable without a full rebuild. Instances already registered are
            // ignored. Preference params are rejected as in the other add paths.
            foreach (Controllable c in additionalControllablesList)
            {
                // Same rule as AddControllablesFromList: only the PreferencesSystem.singleton set
                // accepts preference params.
                if (c is Param && (c as Param).IsPreference && PreferencesSystem.singleton != this)
                {
                    Debug.LogError("Tried to add preference param '" + (c as Param).Id + "' to controllables set '" + Id 
                        + "'. Preference params can only be added to the Preferences System controllables set with RegisterPreference.");
                }
                else
                {
                    // Membership in _allControllablesSet is the duplicate check for grouped and
                    // ungrouped controllables alike.
                    if (!_allControllablesSet.Contains(c))
                    {
                        _allControllablesSet.Add(c);

                        if (!string.IsNullOrEmpty(c.GroupName))
                        {
                            c.Set = this;
                            // The index positions a newly created top-level group, as described in
                            // GetOrCreateGroup.
                            ControllablesSetGroup group = GetOrCreateGroup(c.GroupName, null, index);
                            if (c is Action) group.RegisterAction(c as Action, false);
                            else if (c is Param) group.RegisterParam(c as Param, false);
                        }
                        else
                        {
                            // add it directly to param list
                            if (!_controllables.ContainsKey(c.Id))
                            {
                                // Ungrouped ones are added only when their Id is free. A duplicate
                                // stays in _allControllablesSet but goes into no list.
                                c.Set = this;
                                // Clears any group reference so the controllable counts as
                                // ungrouped from now on.
                                c.Group = null;
                                _controllables.Add(c.Id, c);
                                _controllablesList.Add(c);
                                // Instead of raising the event per item, the dirty flag is set.
                                // The hierarchical notification below fires it once.
                                controllablesChangedNotificationDirty = true;

                                if (c is Action) totalActionCount++; else if (c is Param) totalParamCount++;
                            }
                        }
                    }
                }
            }

            // Fires the set's event if dirty and then asks each group to do the same for its own
            // pending changes.
            NotifyControllablesChangedHierarchical();
        }

        /// <summary>
        /// Removes a control and optionally destroys it.
        /// </summary>
        public virtual void DeregisterControllablesFromList(List<Controllable> deregisterControllablesList, bool dispose = true)
        {
            // Removes each listed controllable. Those not registered with this set are skipped.
            foreach (Controllable c in deregisterControllablesList)
            {
                if (_allControllablesSet.Contains(c))
                {
                    _allControllablesSet.Remove(c);
                    // Branches on the actual Group reference, not on GroupName, to decide whether
                    // the group or the set's own list holds it.
                    if (c.Group != null)
                    {
                        // The set is detached before the group deregistration, and disposal comes
                        // last.
                        c.Set = null;
                        if (c is Action) c.Group.DeregisterAction(c as Action, false);
                        else if (c is Param) c.Group.DeregisterParam(c as Param, false);

                        // Disposal happens only after removal. A false dispose argument lets the
                        // caller keep using the controllable elsewhere.
                        if (dispose)
                        {
                            c.Dispose();
                        }
                    }
                    else
                    {
                        // remove it directly from param list
                        if (_controllables.ContainsKey(c.Id))
                        {
                            // Dictionary, list and counters are updated together for ungrouped
                            // controllables.
                            c.Set = null;
                            _controllables.Remove(c.Id);
                            _controllablesList.Remove(c);

                            if (c is Action) totalActionCount--; else if (c is Param) totalParamCount--;

                            if (dispose)
                            {
                                c.Dispose();
                            }
                        }
                    }
                }
            }
            // Empty groups are cleaned once after all removals rather than per item.
            CleanEmptyGroups();
            // Removals here set no dirty flag, so the set's own event fires only if something else
            // left the flag set. Groups still get the hierarchical call.
            NotifyControllablesChangedHierarchical();
        }
        #endregion //Custom Controllable Add

        #region Init Controllables
        /// <summary>
        /// Returns the list of controllables for this scope.
        /// </summary>
        /// <returns>List of controllables to create for this scope</returns>
        protected virtual List<Controllable> InitControllables()
        {
            // The base version always throws. Every subclass must override it, without calling the
            // base method, and return its controllables or null.
            throw new System.Exception("InitControllables should be defined in derived classes and should not call base method.");
        }

        /// <summary>
        /// Built-in controllables in creation order. Each rebuild adds them before the derived
        /// list.
        /// </summary>
        protected List<Controllable> _baseControllables = new List<Controllable>();
        /// <summary>
        /// Same built-ins as a HashSet, for quick membership tests in the active params scan.
        /// </summary>
        protected HashSet<Controllable> _baseControllablesSet = new HashSet<Controllable>();
        /// <summary>
        /// Creates the base controllables.
        /// </summary>
        protected void InitBaseControllables()
        {
            // Init Id
            _idParam = new ParamString(this, "id", "id", "Id", Id, "", Controllable.LevelOption.Expert);
            // The id param is neither stored nor restored, and never interactable. Its starting
            // value is Id at setup time, which Awake has already filled from the name when empty.
            _idParam.isStorable = false;
            _idParam.isRestorable = false;
            _idParam.SetNeverInteractable();
            // Checked once here. Changing _allowIdChange later neither adds the listener nor lifts
            // the lock.
            if (_allowIdChange)
            {
                // Changes to the param copy into _id and rebuild paths through OnIdParamChanged.
                _idParam.OnValueChanged.AddListener(OnIdParamChanged);
            }
            else
            { 
                // make param nonchangeable
                _idParam.SetAlwaysLocked();
            }
            _baseControllables.Add(_idParam);
            _baseControllablesSet.Add(_idParam);

            // SetName
            _setTypeParam = new ParamString(this, "setType", "setType", "Set Type", GetType().Name, "", Controllable.LevelOption.Expert);
            // The set type is display-only and kept out of storing and restoring.
            _setTypeParam.isStorable = false;
            _setTypeParam.isRestorable = false;
            _setTypeParam.SetNeverInteractable();
            _baseControllables.Add(_setTypeParam);
            _baseControllablesSet.Add(_setTypeParam);

            // GlobalSelect
            _globalSelectedParam = new ParamBool(this, "globalSelected", "globalSelected", "Global Selected", false, "", Controllable.LevelOption.Expert);
            // Global selection is runtime state, so it is never stored or restored.
            _globalSelectedParam.isStorable = false;
            _globalSelectedParam.isRestorable = false;
            _globalSelectedParam.useCustomInteractiveUndo = true;
            // Two listeners keep non-interactive and interactive changes apart, so each reaches
            // its own static setter and event.
            _globalSelectedParam.OnValueChangedNonInteractive.AddListener(OnGlobalSelectedValueChanged);
            _globalSelectedParam.OnValueChangedInteractive.AddListener(OnGlobalSelectedValueChangedInteractive);
            // Hidden from the UI, while buttons and toggles can still be wired to it through the
            // Register methods.
            _globalSelectedParam.Visible = false;
            _baseControllables.Add(_globalSelectedParam);
            _baseControllablesSet.Add(_globalSelectedParam);

            // Each global action has both trigger events wired to the matching non-interactive or
            // interactive selection method.
            _globalSelectAction = new Action(this, "GlobalSelect", "GlobalSelect", "Global Select", "", Controllable.LevelOption.Expert);
            _globalSelectAction.useCustomInteractiveUndo = true;
            _globalSelectAction.OnTriggeredNonInteractive.AddListener(GlobalSelect);
            _globalSelectAction.OnTriggeredInteractive.AddListener(GlobalSelectInteractive);
            _baseControllables.Add(_globalSelectAction);
            _baseControllablesSet.Add(_globalSelectAction);

            _globalDeselectAction = new Action(this, "GlobalDeselect", "GlobalDeselect", "Global Deselect", "", Controllable.LevelOption.Expert);
            _globalDeselectAction.useCustomInteractiveUndo = true;
            _globalDeselectAction.OnTriggeredNonInteractive.AddListener(GlobalDeselect);
            _globalDeselectAction.OnTriggeredInteractive.AddListener(GlobalDeselectInteractive);
            _globalDeselectAction.Visible = false;
            _baseControllables.Add(_globalDeselectAction);
            _baseControllablesSet.Add(_globalDeselectAction);

            _globalToggleSelectAction = new Action(this, "GlobalToggleSelect", "GlobalToggleSelect", "Global Toggle Select", "", Controllable.LevelOption.Expert);
            _globalToggleSelectAction.useCustomInteractiveUndo = true;
            _globalToggleSelectAction.OnTriggeredNonInteractive.AddListener(ToggleGlobalSelect);
            _globalToggleSelectAction.OnTriggeredInteractive.AddListener(ToggleGlobalSelectInteractive);
            _baseControllables.Add(_globalToggleSelectAction);
            _baseControllablesSet.Add(_globalToggleSelectAction);

            // Select
            _selectedParam = new ParamBool(this, "selected", "selected", "Selected", false, "", Controllable.LevelOption.Expert);
            // Local selection is runtime state as well and is excluded from storing and restoring.
            _selectedParam.isStorable = false;
            _selectedParam.isRestorable = false;
            // A single listener handles both directions of the local selection change.
            _selectedParam.OnValueChanged.AddListener(OnSelectedValueChanged);
            _selectedParam.Visible = false;
            _baseControllables.Add(_selectedParam);
            _baseControllablesSet.Add(_selectedParam);

            // The local actions use one OnTriggered event, with no interactive and non-interactive
            // split.
            _selectAction = new Action(this, "Select", "Select", "Select", "", Controllable.LevelOption.Expert);
            _selectAction.OnTriggered.AddListener(Select);
            _selectAction.Visible = false;
            _baseControllables.Add(_selectAction);
            _baseControllablesSet.Add(_selectAction);

            _deselectAction = new Action(this, "Deselect", "Deselect", "Deselect", "", Controllable.LevelOption.Expert);
            _deselectAction.OnTriggered.AddListener(Deselect);
            _deselectAction.Visible = false;
            _baseControllables.Add(_deselectAction);
            _baseControllablesSet.Add(_deselectAction);

            _toggleSelectAction = new Action(this, "ToggleSelect", "ToggleSelect", "Toggle Select", "", Controllable.LevelOption.Expert);
            _toggleSelectAction.OnTriggered.AddListener(ToggleSelect);
            _toggleSelectAction.Visible = false;
            _baseControllables.Add(_toggleSelectAction);
            _baseControllablesSet.Add(_toggleSelectAction);

            // Read again in SetupControllables. The value must not change between the two reads.
            if (ShouldCreateActiveParamsGroup)
            {
                // The list holds the refresh and reset actions that head the active params group.
                _activeParamsBaseControllables = new List<Controllable>();

                // Both actions share the same fifth constructor argument. SetupControllables later
                // takes the refresh action's Group as the active params group.
                _refreshActiveParamsAction = new Action(this, "RefreshActiveParams", "RefreshActiveParams", "Refresh", "Active");
                _refreshActiveParamsAction.OnTriggered.AddListener(RefreshActiveParamsCallback);
                _baseControllables.Add(_refreshActiveParamsAction);
                _baseControllablesSet.Add(_refreshActiveParamsAction);
                // Each action is added both to the base controllables and to the active group's
                // head list.
                _activeParamsBaseControllables.Add(_refreshActiveParamsAction);

                _resetAllActiveParamsAction = new Action(this, "ResetAllActiveParams", "ResetAllActiveParams", "Reset All", "Active");
                _resetAllActiveParamsAction.OnTriggered.AddListener(ResetAllActiveParamsCallback);
                _baseControllables.Add(_resetAllActiveParamsAction);
                _baseControllablesSet.Add(_resetAllActiveParamsAction);
                _activeParamsBaseControllables.Add(_resetAllActiveParamsAction);
            }
        }

        /// <summary>
        /// Scratch membership set filled during a rebuild and swapped with _allControllablesSet at
        /// its end.
        /// </summary>
        protected HashSet<Controllable> _newAllControllablesSet = new HashSet<Controllable>();
        /// <summary>
        /// Whether or not the setup of controllables has started.
        /// </summary>
        public bool ControllablesWereInit { get; protected set; }

        /// <summary>
        /// Setups the controllables.
        /// </summary>
        protected virtual void SetupControllables()
        {
            // Base Controllables setup
            InitBaseControllables();

            // Controllables setup
            List<Controllable> controllables = InitControllables();

            // Rebuild controllables
            if (controllables != null || ShouldCreateActiveParamsGroup)
            {
                // Runs when the derived class returned a list or an active params group is needed.
                // A null list is accepted by AddControllablesFromList.
                RebuildControllablesFrom(controllables);

                // misc post init
                if (ShouldCreateActiveParamsGroup)
                {
                    // By this point the rebuild has placed the refresh action in a group. That
                    // group is marked and kept as the active params group.
                    _activeParamsGroup = _refreshActiveParamsAction.Group;
                    _activeParamsGroup.IsActiveParamGroup = true;

                    // Selecting the active group globally refreshes its content.
                    _activeParamsGroup.OnGlobalSelect.AddListener(ActiveParamsGroupSelected);
                }
            }

            // Set whether or not the rebuild ran, once setup has finished.
            ControllablesWereInit = true;
        }

        #endregion //Init

        #region Disposing
        /// <summary>
        /// Disposes all controllables.
        /// </summary>
        protected virtual void DisposeOfAllControllables()
        {
            // Disposes every registered controllable, grouped and built-in ones included. The
            // membership set itself is not cleared here.
            foreach (var controllable in _allControllablesSet)
            {
                controllable.Dispose();
            }
            // regenrate the UI
            onControllablesChanged?.Invoke(this);
        }
        #endregion

        #region Notification to UI

        /// <summary>
        /// Fires immediately, without checking or clearing the dirty flag.
        /// </summary>
        internal virtual void NotifyControllableVisibilityChanged()
        {
            onControllablesChanged.Invoke(this);
        }

        /// <summary>
        /// Notifies the controllables changed.
        /// </summary>
        public virtual void NotifyControllablesChanged()
        {
            // Fires only when a notify-false call or a list registration left changes pending, and
            // resets the flag after firing.
            if (controllablesChangedNotificationDirty)
            {
                onControllablesChanged.Invoke(this);
                controllablesChangedNotificationDirty = false;
            }
        }

        /// <summary>
        /// Notifies the controllables changed hierarchical.
        /// </summary>
        public virtual void NotifyControllablesChangedHierarchical()
        {
            // The set's pending change fires first. Each top-level group is then asked to flush
            // its own.
            if (controllablesChangedNotificationDirty)
            {
                onControllablesChanged.Invoke(this);
                controllablesChangedNotificationDirty = false;
            }

            // Groups are visited every time, even when the set itself had nothing pending.
            foreach (var group in _controllablesSetGroups)
            {
                group.NotifyControllablesChangedHierarchical();
            }
        }
        #endregion //Notification


        #region Action
        /// <summary>
        /// Actions held only by groups are not counted.
        /// </summary>
        public virtual int GetTotalActionCount()
        {
            return totalActionCount;
        }

        /// <summary>
        /// Returns the enumeration of all actions.
        /// </summary>
        /// <returns>The actions.</returns>
        public virtual IEnumerable<Action> GetActions()
        {
            // Lazy iterator over the set's own list. Changing that list while enumerating throws
            // an InvalidOperationException.
            foreach (var controllable in _controllablesList)
            {
                if (controllable is Action)
                {
                    yield return (Action)controllable;
                }
            }
        }

        /// <summary>
        /// Determines whether an action with the specified string id exists.
        /// </summary>
        /// <returns><c>true</c> if has action the specified id; otherwise, <c>false</c>.</returns>
        /// <param name="id">Action id.</param>
        public virtual bool HasAction(string id)
        {
            Controllable controllable;
            // True only for ungrouped Actions. A Param with the same Id gives false.
            if (_controllables.TryGetValue(id, out controllable) && controllable is Action)
            { 
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the action with the specified string id.
        /// </summary>
        /// <returns>The action.</returns>
        /// <param name="id">Action id.</param>
        public virtual Action GetAction(string id)
        {
            // Returns null for unknown Ids, for grouped actions and when the Id belongs to a
            // Param.
            Controllable controllable;
            if (_controllables.TryGetValue(id, out controllable) && controllable is Action)
            { 
                return (Action)controllable;
            }
            else
            { 
                return null;
            }
        }

        /// <summary>
        /// Registers the action with the specified action and automatically creates the UI for this action (if the set has an UI container)
        /// </summary>
        /// <param name="action">Action to register.</param>
        public virtual void RegisterAction(Action action, bool notify = true)
        {
            // An action already registered with this set, by any path, is ignored.
            if (!_allControllablesSet.Contains(action))
            {
                _allControllablesSet.Add(action);
                // A non-empty GroupName sends the action to its group, which is created at the end
                // of the list if missing.
                if (!string.IsNullOrEmpty(action.GroupName))
                {
                    action.Set = this;
                    // The group receives the action through its own RegisterAction with default
                    // arguments.
                    GetOrCreateGroup(action.GroupName).RegisterAction(action);

                    // Add alt group
                    if (action.AltGroupNames != null)
                    {
                        foreach (var altGroupName in action.AltGroupNames)
                        {
                            // Alternate groups are created if missing and each receives the action
                            // as an alternate member.
                            GetOrCreateGroup(altGroupName).RegisterAltGroupAction(action);
                        }
                    }

                    // AlsoAddToSet also puts the action in the set's own list and marks it,
                    // without an Id entry.
                    if (action.AlsoAddToSet)
                    {
                        _controllablesList.Add(action);
                        _altGroupControllables.Add(action);
                        totalActionCount++;

                        // With notify false the event is deferred through the dirty flag, to be
                        // flushed later by NotifyControllablesChanged or
                        // NotifyControllablesChangedHierarchical.
                        if (notify)
                        {
                            onControllablesChanged?.Invoke(this);
                        }
                        else
                        {
                            controllablesChangedNotificationDirty = true;
                        }
                    }

                    // Each grouped registration re-sorts the whole tree and raises the group
                    // change event when autoSortGroups is on.
                    if (autoSortGroups)
                    {
                        SortGroups();
                    }
                }
                else
                {
                    // add it directly to action list
                    if (!_controllables.ContainsKey(action.Id))
                    {
                        // Only runs when the Id is free. A duplicate Id leaves the action recorded
                        // in _allControllablesSet but in no list, so a later RegisterAction with
                        // the same instance is ignored.
                        action.Set = this;
                        // Clears a leftover group reference so DeregisterAction later takes the
                        // ungrouped branch.
                        action.Group = null;

                        // Add alt group
                        if (action.AltGroupNames != null)
                        {
                            foreach (var altGroupName in action.AltGroupNames)
                            {
                                GetOrCreateGroup(altGroupName).RegisterAltGroupAction(action);
                            }
                        }

                        // Dictionary, list and counter are updated together, matching the
                        // ungrouped branch of DeregisterAction.
                        _controllables.Add(action.Id, action);
                        _controllablesList.Add(action);
                        totalActionCount++;
                        if (notify)
                        {
                            onControllablesChanged?.Invoke(this);
                        }
                        else
                        {
                            controllablesChangedNotificationDirty = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deregisters the action and optionally dispose it.
        /// </summary>
        /// <param name="action">Action to deregister.</param>
        /// <param name="dispose">If set to <c>true</c>, disposes the action.</param>
        public virtual void DeregisterAction(Action action, bool dispose = true, bool notify = true)
        {
            // Only actions registered with this set are processed. Anything else is ignored.
            if (_allControllablesSet.Contains(action))
            {
                _allControllablesSet.Remove(action);
                // Deregister from alt group
                if (action.AltGroupNames != null)
                {
                    // Alternate groups are looked up without being created, and missing ones are
                    // skipped.
                    foreach (var altGroupName in action.AltGroupNames)
                    {
                        // The same alternate group names used at registration locate the groups
                        // here.
                        ControllablesSetGroup group = GetGroup(altGroupName);
                        if (group != null)
                        {
                            group.DeregisterAltGroupAction(action, notify);
                        }
                    }
                }

                // Branches on the live Group reference, mirroring the branch taken at
                // registration.
                if (action.Group != null)
                {
                    // The set is detached before the group deregistration.
                    action.Set = null;
                    var group = action.Group;
                    // The group is kept in a local variable so its removal state can be checked
                    // after the action leaves it.
                    group.DeregisterAction(action, notify);

                    // remove group if empty
                    if (group.NeedsRemoval)
                    {
                        // Empty groups may be cleaned here and again below. A second cleanup finds
                        // nothing more to remove.
                        CleanEmptyGroups();
                    }

                    // AlsoAddToSet entries are also removed from the set's list and from the
                    // marker set.
                    if (action.AlsoAddToSet)
                    {
                        _altGroupControllables.Remove(action);
                        _controllablesList.Remove(action);
                        totalActionCount--;

                        if (notify)
                        {
                            onControllablesChanged?.Invoke(this);
                        }
                        else
                        {
                            controllablesChangedNotificationDirty = true;
                        }
                    }

                    // Disposal follows all list removal.
                    if (dispose)
                    {
                        action.Dispose();
                    }
                }
                else
                {
                    // remove it directly from Action list
                    if (_controllables.ContainsKey(action.Id))
                    {
                        // For ungrouped actions the Id entry is the membership test, and all three
                        // structures are updated.
                        action.Set = null;
                        _controllables.Remove(action.Id);
                        _controllablesList.Remove(action);
                        totalActionCount--;
                        if (dispose)
                        {
                            action.Dispose();
                        }

                        if (notify)
                        {
                            onControllablesChanged?.Invoke(this);
                        }
                        else
                        {
                            controllablesChangedNotificationDirty = true;
                        }
                    }
                }

                // Runs for every processed action, which covers alternate groups left empty.
                CleanEmptyGroups();
            }
        }
        #endregion

        #region Params

        /// <summary>
        /// Params held only by groups are not counted.
        /// </summary>
        public virtual int GetTotalParamCount()
        {
            return totalParamCount;
        }

        /// <summary>
        /// Returns the enumeration of all parameters <see cref="Param"/>.
        /// </summary>
        /// <returns>The params.</returns>
        public virtual IEnumerable<Param> GetParams()
        {
            // Lazy iterator with the same restriction as GetActions: no changes to the list while
            // enumerating.
            foreach (var controllable in _controllablesList)
            {
                if (controllable is Param)
                {
                    yield return (Param)controllable;
                }
            }
        }

        /// <summary>
        /// Determines whether a parameter with the specified string id exists.
        /// </summary>
        /// <returns><c>true</c> if has param the specified id; otherwise, <c>false</c>.</returns>
        /// <param name="id">Param id.</param>
        public virtual bool HasParam(string id)
        {
            Controllable controllable;
            // True only for ungrouped Params. An Action with the same Id gives false.
            if (_controllables.TryGetValue(id, out controllable) && controllable is Param)
            { 
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the param with the specified string id.
        /// </summary>
        /// <returns>The param.</returns>
        /// <param name="id">Param id.</param>
        public virtual Param GetParam(string id)
        {
            Controllable controllable;
            if (_controllables.TryGetValue(id, out controllable) && controllable is Param)
            { 
                return (Param)controllable;
            }
            else
            { 
                return null;
            }
        }

        /// <summary>
        /// Registers the parameter with the specified param and automatically creates the UI for this parameter (if the set has an UI container)
        /// </summary>
        /// <param name="param">Parameter to register.</param>
        public virtual void RegisterParam(Param param, bool notify = true)
        {
            // Only the set that is PreferencesSystem.singleton accepts preference params. Other
            // sets log the attempt and leave the param unregistered.
            if (param.IsPreference && PreferencesSystem.singleton != this)
            {
                Debug.LogError("Tried to add preference param '" + param.Id + "' to controllables set '" + Id 
                    + "'. Preference params can only be added to the Preferences System controllables set with RegisterPreference.");
            }
            else
            {
                // An instance already registered with this set is ignored.
                if (!_allControllablesSet.Contains(param))
                {
                    _allControllablesSet.Add(param);
                    // Grouped params follow the same route as grouped actions: main group, then
                    // alternate groups, then the optional AlsoAddToSet entry.
                    if (!string.IsNullOrEmpty(param.GroupName))
                    {
                        param.Set = this;
                        GetOrCreateGroup(param.GroupName).RegisterParam(param);

                        // Add alt group
                        if (param.AltGroupNames != null)
                        {
                            foreach (var altGroupName in param.AltGroupNames)
                            {
                                // Alternate groups are created on demand and get the param as an
                                // alternate member.
                                GetOrCreateGroup(altGroupName).RegisterAltGroupParam(param);
                            }
                        }

                        // AlsoAddToSet also lists the param in the set's own list, marked in
                        // _altGroupControllables.
                        if (param.AlsoAddToSet)
                        {
                            _controllablesList.Add(param);
                            _altGroupControllables.Add(param);
                            totalParamCount++;

                            if (notify)
                            {
                                onControllablesChanged?.Invoke(this);
                            }
                            else
                            {
                                controllablesChangedNotificationDirty = true;
                            }
                        }

                        // With autoSortGroups on, each grouped param registration re-sorts the
                        // tree.
                        if (autoSortGroups)
                        {
                            SortGroups();
                        }
                    }
                    else
                    {
                        // add it directly to param list
                        if (!_controllables.ContainsKey(param.Id))
                        {
                            // A duplicate Id skips this block, leaving the param in
                            // _allControllablesSet only.
                            param.Set = this;
                            param.Group = null;

                            // Add alt group
                            if (param.AltGroupNames != null)
                            {
                                foreach (var altGroupName in param.AltGroupNames)
                                {
                                    GetOrCreateGroup(altGroupName).RegisterAltGroupParam(param);
                                }
                            }

                            // The counter, dictionary and list are updated together for ungrouped
                            // params.
                            totalParamCount++;
                            _controllables.Add(param.Id, param);
                            _controllablesList.Add(param);
                            if (notify)
                            {
                                onControllablesChanged?.Invoke(this);
                            }
                            else
                            {
                                controllablesChangedNotificationDirty = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deregisters the parameter and optionally dispose it.
        /// </summary>
        /// <param name="param">Parameter to deregister.</param>
        /// <param name="dispose">If set to <c>true</c>, disposes the parameter.</param>
        public virtual void DeregisterParam(Param param, bool dispose = true, bool notify = true)
        {
            // Only params registered with this set are processed.
            if (_allControllablesSet.Contains(param))
            {
                // Collects the need for cleanup from alternate groups and the main group, so
                // CleanEmptyGroups runs at most once and only when some group reports it needs
                // removal.
                bool cleanEmptyGroups = false;
                _allControllablesSet.Remove(param);
                // Deregister from alt group
                if (param.AltGroupNames != null)
                {
                    foreach (var altGroupName in param.AltGroupNames)
                    {
                        ControllablesSetGroup group = GetGroup(altGroupName);
                        if (group != null)
                        {
                            group.DeregisterAltGroupParam(param, notify);
                            // An alternate group that became removable also requests the final
                            // cleanup.
                            if (group.NeedsRemoval) cleanEmptyGroups = true;
                        }
                    }
                }

                // Branches on the live Group reference, mirroring the registration branch.
                if (param.Group != null)
                {
                    param.Set = null;
                    var group = param.Group;
                    // The group is kept in a local variable so its removal state can be checked
                    // afterwards.
                    group.DeregisterParam(param, notify);

                    // remove group if empty
                    if (group.NeedsRemoval) cleanEmptyGroups = true;

                    // AlsoAddToSet entries are also removed from the set's list and marker set.
                    if (param.AlsoAddToSet)
                    {
                        _altGroupControllables.Remove(param);
                        _controllablesList.Remove(param);
                        totalParamCount--;

                        if (notify)
                        {
                            onControllablesChanged?.Invoke(this);
                        }
                        else
                        {
                            controllablesChangedNotificationDirty = true;
                        }
                    }

                    if (dispose)
                    {
                        param.Dispose();
                    }
                }
                else
                {
                    // remove it directly from param list
                    if (_controllables.ContainsKey(param.Id))
                    {
                        // For ungrouped params the set is detached and dictionary, list and
                        // counter are updated together.
                        param.Set = null;
                        totalParamCount--;
                        _controllables.Remove(param.Id);
                        _controllablesList.Remove(param);
                        if (dispose)
                        {
                            param.Dispose();
                        }

                        if (notify)
                        {
                            onControllablesChanged?.Invoke(this);
                        }
                        else
                        {
                            controllablesChangedNotificationDirty = true;
                        }
                    }
                }

                // Unlike DeregisterAction, cleanup runs only when some group reported that it
                // needs removal.
                if (cleanEmptyGroups) CleanEmptyGroups();
            }
        }

        #endregion

        #region MonoBehaviour
        /// <summary>
        /// Awake is public and can run more than once. The flag limits setup to a single pass.
        /// </summary>
        protected bool awakeCalled = false;

        public virtual void Awake()
        {
            // A second call after setup does nothing.
            if (!awakeCalled)
            {
                // In edit mode nothing happens and the flag stays false, so the play-mode Awake
                // still performs setup.
                if (Application.isPlaying) // do the awake init just on play
                {
                    awakeCalled = true;
                    // Caches the GameObject name as the id so Id and the id param start from a
                    // non-empty value.
                    if (string.IsNullOrEmpty(_id)) _id = name; // cache the id not valid empty id by default

                    // The container is found before the controllables exist. The path
                    // recomputation triggered by the Container setter therefore runs before
                    // anything is in the set's list.
                    SearchForContainer(); //  search container if does exist
                    // Builds the built-in and derived controllables and, when needed, the active
                    // params group.
                    SetupControllables();
                    // Registration comes last, so listeners of OnControllablesSetAdded receive a
                    // fully set-up set.
                    RegisterControllablesSet(this);
                }
            }
        }

        /// <summary>
        /// Raised at the end of OnDestroy, after the controllables are disposed and the set has
        /// left the registry.
        /// </summary>
        protected UnityEvent<ControllablesSet> _onDisposed = new UnityEvent<ControllablesSet>();
        public UnityEvent<ControllablesSet> OnDisposed { get { return _onDisposed; } }

        /// <summary>
        /// The begin and end events bracket DisposeInteractive only, not plain Dispose.
        /// </summary>
        protected UnityEvent<ControllablesSet> _onBeginDisposeInteractive = new UnityEvent<ControllablesSet>();
        public UnityEvent<ControllablesSet> OnBeginDisposeInteractive { get { return _onBeginDisposeInteractive; } }

        protected UnityEvent<ControllablesSet> _onEndDisposeInteractive = new UnityEvent<ControllablesSet>();
        public UnityEvent<ControllablesSet> OnEndDisposeInteractive { get { return _onEndDisposeInteractive; } }

        /// <summary>
        /// Unity's Destroy is deferred until the end of the current frame. Teardown happens later
        /// in OnDestroy, not during this call.
        /// </summary>
        public virtual void Dispose()
        {
            Destroy(gameObject);
        }

        /// <summary>
        /// Because destruction is deferred, the end event fires before OnDestroy and before
        /// OnDisposed.
        /// </summary>
        public virtual void DisposeInteractive()
        {
            _onBeginDisposeInteractive.Invoke(this);

            // May be overridden, and the begin and end events fire around whatever the override
            // does.
            Dispose();

            // The set is still registered and its controllables are not yet disposed at this
            // point.
            _onEndDisposeInteractive.Invoke(this);
        }

        protected UnityEvent<ControllablesSet> _onEnabled = new UnityEvent<ControllablesSet>();
        public UnityEvent<ControllablesSet> OnEnabled { get { return _onEnabled; } }

        /// <summary>
        /// Unity calls this after Awake on an active object, so groups exist when they are told. It
        /// also runs after each re-enable.
        /// </summary>
        protected virtual void OnEnable()
        {
            foreach (var controllablesSetGroup in _controllablesSetGroups)
            {
                controllablesSetGroup.Enabled();
            }

            _onEnabled.Invoke(this);
        }

        protected UnityEvent<ControllablesSet> _onDisabled = new UnityEvent<ControllablesSet>();
        public UnityEvent<ControllablesSet> OnDisabled { get { return _onDisabled; } }

        /// <summary>
        /// Clearing the handle lets the next Highlight start a fresh coroutine. The images are set
        /// to level zero at once.
        /// </summary>
        protected virtual void OnDisable()
        {
            // Only the reference is dropped here. No coroutine is stopped explicitly.
            _highlightCoroutine = null;
            _highlightLevel = 0f;
            UIUtils.SetHighlightImagesValue(_highlightImages, _highlightLevel);

            foreach (var controllablesSetGroup in _controllablesSetGroups)
            {
                controllablesSetGroup.Disabled();
            }

            _onDisabled.Invoke(this);
        }

        /// <summary>
        /// Order matters. Leaving the container recomputes paths while the controllables still
        /// exist, then all controllables are disposed, and only then does the set leave the
        /// registry and raise OnDisposed.
        /// </summary>
        protected virtual void OnDestroy()
        {
            // Unregister set
            Container = null;

            // Dispose of all controllables
            DisposeOfAllControllables();

            // Deregister this control set
            DeregisterControllablesSet(this);

            // Raised last, after the set has left the container and the static registry.
            _onDisposed.Invoke(this);
        }

        #endregion
    }
} // namespace CalvoMex
