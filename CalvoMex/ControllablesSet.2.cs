/*
 * Implements a Unity component that owns a named collection of controllables (params and actions).
 * It files them into a tree of groups built from slash-separated group names, and it sits in a
 * chain of containers that produces its path strings. On Awake it defaults its id, looks for a
 * parent container, and builds the built-in controllables (id, global and local selection, and
 * optional active-params actions). It then adds the derived class's list through one full rebuild;
 * later changes go through the incremental register and deregister methods. One static slot holds
 * the globally selected set across all instances, while Selected is per set. Storable params and
 * groups are written to JSON and restored in three phases, and on destroy the set leaves its
 * container and disposes every controllable it owns.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

using TMPro;
using UltimateUtilities;

namespace CalvoMex
{
    /// <summary>
    /// The empty menu path hides this component from Unity's Add Component menu. It implements
    /// IDisposable, and its Dispose destroys the whole GameObject rather than only releasing
    /// resources.
    /// </summary>
    [AddComponentMenu("")]
    public class ControllablesSet : MonoBehaviour, IDisposable
    {
        /// <summary>
        /// When false, runtime Id assignments are ignored and the id param is locked in
        /// InitBaseControllables. Edit-mode assignments still go through.
        /// </summary>
        [SerializeField]
        protected bool _allowIdChange;
        /// <summary>
        /// Built in InitBaseControllables, so it is null before Awake; RegisterIdText and
        /// DeregisterIdText need it to exist.
        /// </summary>
        protected ParamString _idParam;
        /// <summary>
        /// Serialized id. Awake fills it with the GameObject name when it is empty, and
        /// OnIdParamChanged keeps it in step with the param at runtime.
        /// </summary>
        [SerializeField]
        protected string _id;
        /// <summary>
        /// Listener added to the id param only when _allowIdChange is set. It copies the new value
        /// back to _id and then recalculates the paths of this set and of its groups.
        /// </summary>
        protected void OnIdParamChanged(ParamString param) {
            _id = param.Value;
            HierarchyChanged();
        }
        /// <summary>
        /// Resolution order: at play time the id param's value wins, otherwise the serialized _id,
        /// otherwise the GameObject name. For example, an object named "Lights" with an empty _id
        /// and no param reports "Lights".
        /// </summary>
        public virtual string Id {
            get {
                if (Application.isPlaying && _idParam != null)
                    return _idParam.Value;
                if (!string.IsNullOrEmpty(_id))
                    return _id;
                return name;
            }
            // The change test compares against _id, not the getter, so with an empty _id even
            // setting the current name counts as a change. At runtime a write goes to the param
            // when it exists, and the param's listener then updates _id and the paths. Without the
            // param only _id changes, and the paths are not recalculated.
            set {
                if (_id != value) {
                    if (Application.isPlaying) {
                        if (_allowIdChange) {
                            if (_idParam != null)
                                _idParam.Value = value;
                            else
                                _id = value;
                        }
                    }
                    else {
                        _id = value;
                    }
                }
            }
        }
        /// <summary>
        /// Forwards to the id param, so it must only be called after Awake has built that param.
        /// </summary>
        public virtual void RegisterIdText(TMP_Text text) {
            _idParam.RegisterValueText(text);
        }
        public virtual void DeregisterIdText(TMP_Text text) {
            _idParam.DeregisterValueText(text);
        }
        /// <summary>
        /// Container this set is registered with; change it only through Container so that
        /// registration and deregistration stay paired.
        /// </summary>
        protected ControllablesSetContainer _container;
        public virtual ControllablesSetContainer Container {
            get => _container;
            // Deregisters from the old container before assigning and registering with the new
            // one, then recalculates paths so Path and FullPath reflect the current container.
            // Assigning the same container does nothing, including no path refresh.
            protected internal set {
                if (_container != value) {
                    if (_container != null)
                        _container.DeregisterControllablesSet(this);

                    _container = value;

                    if (_container != null)
                        _container.RegisterControllablesSet(this);

                    HierarchyChanged();
                }
            }
        }
        /// <summary>
        /// Only looks when no container is set. GetComponentInParent with true searches this
        /// GameObject and its ancestors, inactive ones included, and a null result leaves Container
        /// unchanged.
        /// </summary>
        public virtual void SearchForContainer() {
            if (_container == null) {
                Container = GetComponentInParent<ControllablesSetContainer>(true);
            }
        }
        /// <summary>
        /// Both of this set's paths are updated before any group is notified. FullPath is built
        /// from the container's FullPath, so the container's own paths must already be current.
        /// </summary>
        protected internal virtual void HierarchyChanged() {
            RecalculatePath();
            RecalculateFullPath();
            foreach(var group in _controllablesSetGroups) {
                group.HierarchyChanged();
            }
        }
        /// <summary>
        /// Short path: the container Uid plus Id, or just Id when there is no container. It stays
        /// null until the first HierarchyChanged.
        /// </summary>
        protected string _path;
        public virtual string Path {
            get => _path;
        }
        /// <summary>
        /// For example, a container whose Uid is "c7" and an Id of "lights" give "c7/lights". After
        /// storing the string it pushes it to every registered text and asks each directly listed
        /// controllable to resync its path display.
        /// </summary>
        protected virtual void RecalculatePath() {
            if(_container != null) {
                _path = $"{_container.Uid}/{Id}";
            } else {
                _path = Id;
            }
            UIUtils.SetTextsValue(_pathTexts, Path);
            foreach(var controllable in _controllablesList) {
                controllable.SyncPathUI();
            }
        }
        /// <summary>
        /// Texts that display Path. The helper takes the set by ref, so the field may be null until
        /// the first registration.
        /// </summary>
        protected HashSet<TMP_Text> _pathTexts;
        public virtual void RegisterPathText(TMP_Text text) {
            UIUtils.RegisterText(ref _pathTexts, text, Path);
        }
        public virtual void DeregisterPathText(TMP_Text text) {
            UIUtils.DeregisterText(_pathTexts, text);
        }
        /// <summary>
        /// Counts links up the container chain by following each container's own Container. A set
        /// in container A, where A sits in container B with nothing above it, has depth 2; with no
        /// container the depth is 0. It is recomputed on every read.
        /// </summary>
        public virtual int Depth {
            get {
                int depth = 0;
                var parentContainer = _container;
                while (parentContainer != null) {
                    depth++;
                    parentContainer = parentContainer.Container;
                }
                return depth;
            }
        }
        /// <summary>
        /// Multi-line, indented form of FullPath that is pushed to the full-path texts; both
        /// strings are set only by RecalculateFullPath.
        /// </summary>
        protected string _fullPathFormatted;
        public virtual string FullPathFormatted {
            get => _fullPathFormatted;
        }
        protected string _fullPath;
        public virtual string FullPath {
            get => _fullPath;
        }
        /// <summary>
        /// Starts both paths as Id and, when there is a container, prefixes the container's paths.
        /// The formatted form breaks the line after each slash and indents by Depth spaces: a
        /// container formatted path "Root" at depth 1 with Id "fx" gives "Root/\n fx", while
        /// FullPath becomes "Root/fx". Registered texts receive the formatted form.
        /// </summary>
        protected virtual void RecalculateFullPath() {
            _fullPathFormatted = Id;
            _fullPath = Id;
            if (_container != null) {
                var formattedSpaces = Depth > 0 ? new string(' ', Depth) : "";
                _fullPathFormatted = $"{_container.FullPathFormatted}/\n{formattedSpaces}{Id}";
                _fullPath = $"{_container.FullPath}/{Id}";
            }
            UIUtils.SetTextsValue(_fullPathTexts, _fullPathFormatted);
            foreach (var controllable in _controllablesList) {
                controllable.SyncFullPathUI();
            }
        }
        /// <summary>
        /// Texts that show the formatted full path, not FullPath.
        /// </summary>
        protected HashSet<TMP_Text> _fullPathTexts;
        public virtual void RegisterFullPathText(TMP_Text text) {
            UIUtils.RegisterText(ref _fullPathTexts, text, _fullPathFormatted);
        }
        public virtual void DeregisterFullPathText(TMP_Text text) {
            UIUtils.DeregisterText(_fullPathTexts, text);
        }
        /// <summary>
        /// Delegates up to the container's own RealContainerUid; a set without a container returns
        /// an empty string.
        /// </summary>
        public virtual string RealContainerUid {
            get {
                if(Container != null)
                    return Container.RealContainerUid;
                return "";
            }
        }
        /// <summary>
        /// Serialized visibility flag. The Visible setter raises onControllablesChanged only on an
        /// actual change, so assigning the same value again is silent.
        /// </summary>
        [SerializeField]
        protected bool visible = true;
        public virtual bool Visible {
            get => visible;
            set {
                if (visible != value) {
                    visible = value;
                    onControllablesChanged?.Invoke(this);
                }
            }
        }
        /// <summary>
        /// Static, so one event is shared by every set; listeners receive whichever set asked to be
        /// shown.
        /// </summary>
        protected static UnityEvent<ControllablesSet> _onRequestedUIVisibility =
            new UnityEvent<ControllablesSet>();
        public static UnityEvent<ControllablesSet> OnRequestedUIVisibility {
            get => _onRequestedUIVisibility;
        }
        /// <summary>
        /// Raises the shared request first, then starts or restarts this set's highlight fade.
        /// </summary>
        public virtual void RequestUIVisibility() {
            _onRequestedUIVisibility.Invoke(this);
            Highlight();
        }
        /// <summary>
        /// Static, so changing it affects every set's fade, including one already running, because
        /// the loop re-reads it each frame.
        /// </summary>
        public static float highlightDuration = 3f;
        protected float _highlightTime;
        protected float _highlightLevel;
        protected Coroutine _highlightCoroutine;
        /// <summary>
        /// Coroutines can only start on an active and enabled component, so the call is ignored
        /// otherwise. If a fade is already running, resetting the elapsed time restarts it from
        /// full level instead of starting a second coroutine.
        /// </summary>
        public virtual void Highlight() {
            if (isActiveAndEnabled) {
                if(_highlightCoroutine == null)
                    _highlightCoroutine = StartCoroutine(HighlightCoroutine());
                else
                    _highlightTime = 0;
            }
        }
        /// <summary>
        /// Fades linearly from 1 to 0 using unscaled time, so pausing or slowing Time.timeScale
        /// does not stall it. With a duration of 3, the level is 0.5 after 1.5 seconds. The
        /// explicit 0 at the end covers a last frame that overshoots, and clearing the handle lets
        /// Highlight start a new fade.
        /// </summary>
        protected virtual IEnumerator HighlightCoroutine() {
            _highlightTime = 0;
            while(_highlightTime < highlightDuration) {
                _highlightTime += Time.unscaledDeltaTime;
                _highlightLevel = 1 - _highlightTime / highlightDuration;
                UIUtils.SetHighlightImagesValue(_highlightImages, _highlightLevel);
                yield return null;
            }
            _highlightLevel = 0;
            UIUtils.SetHighlightImagesValue(_highlightImages, _highlightLevel);
            _highlightCoroutine = null;
        }
        /// <summary>
        /// Images tinted by the fade. A newly registered image receives the current level, so it
        /// joins a running fade at the right point.
        /// </summary>
        protected HashSet<Image> _highlightImages;
        public virtual void RegisterHighlightImage(Image image) {
            UIUtils.RegisterHighlightImage(ref _highlightImages, image, _highlightLevel);
        }
        public virtual void DeregisterHighlightImage(Image image) {
            UIUtils.DeregisterHighlightImage(_highlightImages, image);
        }
        /// <summary>
        /// Three static events for global selection. The first fires on every change; the other two
        /// fire only for changes made through the interactive or the non-interactive path.
        /// </summary>
        protected static UnityEvent<ControllablesSet> _onGlobalSelectControllablesSet =
            new UnityEvent<ControllablesSet>();
        protected static UnityEvent<ControllablesSet> _onGlobalSelectControllablesSetInteractive =
            new UnityEvent<ControllablesSet>();
        protected static UnityEvent<ControllablesSet> _onGlobalSelectControllablesSetNonInteractive =
            new UnityEvent<ControllablesSet>();
        public static UnityEvent<ControllablesSet> OnGlobalSelectControllablesSet {
            get => _onGlobalSelectControllablesSet;
        }
        public static UnityEvent<ControllablesSet> OnGlobalSelectControllablesSetInteractive {
            get => _onGlobalSelectControllablesSetInteractive;
        }
        public static UnityEvent<ControllablesSet> OnGlobalSelectControllablesSetNonInteractive {
            get => _onGlobalSelectControllablesSetNonInteractive;
        }

        /// <summary>
        /// A single slot shared by all sets, so at most one set is globally selected at a time.
        /// </summary>
        protected static ControllablesSet _globalSelectedControllablesSet = null;
        /// <summary>
        /// On a real change the previous holder runs GlobalDeselectCallback first. Then the slot is
        /// replaced and the general and non-interactive events fire, passing null when the slot is
        /// cleared. Assigning the current holder again does nothing.
        /// </summary>
        public static ControllablesSet GlobalSelectedControllablesSet {
            get => _globalSelectedControllablesSet;
            internal set {
                if (_globalSelectedControllablesSet != value) {
                    if (_globalSelectedControllablesSet != null)
                        _globalSelectedControllablesSet.GlobalDeselectCallback();
                    _globalSelectedControllablesSet = value;
                    _onGlobalSelectControllablesSet.Invoke(_globalSelectedControllablesSet);
                    _onGlobalSelectControllablesSetNonInteractive.Invoke(_globalSelectedControllablesSet);
                }
            }
        }

        /// <summary>
        /// Reads and writes the same static slot as GlobalSelectedControllablesSet; the only
        /// difference is that the interactive event fires instead of the non-interactive one.
        /// </summary>
        public static ControllablesSet GlobalSelectedControllablesSetInteractive {
            get => _globalSelectedControllablesSet;
            internal set {
                if (_globalSelectedControllablesSet != value) {
                    if (_globalSelectedControllablesSet != null)
                        _globalSelectedControllablesSet.GlobalDeselectCallback();
                    _globalSelectedControllablesSet = value;
                    _onGlobalSelectControllablesSet.Invoke(_globalSelectedControllablesSet);
                    _onGlobalSelectControllablesSetInteractive.Invoke(_globalSelectedControllablesSet);
                }
            }
        }
        /// <summary>
        /// Per-set events. OnGlobalSelect fires before the static slot changes, and
        /// OnGlobalDeselect fires when this set leaves the slot.
        /// </summary>
        protected UnityEvent<ControllablesSet> _onGlobalSelect = new UnityEvent<ControllablesSet>();
        protected UnityEvent<ControllablesSet> _onGlobalDeselect = new UnityEvent<ControllablesSet>();
        public UnityEvent<ControllablesSet> OnGlobalSelect {
            get => _onGlobalSelect;
        }
        public UnityEvent<ControllablesSet> OnGlobalDeselect {
            get => _onGlobalDeselect;
        }
        /// <summary>
        /// Listener for non-interactive changes of the global selected param. True fires this set's
        /// select event and claims the static slot. False empties the slot, and if a set held it,
        /// that set's deselect callback runs first.
        /// </summary>
        protected virtual void OnGlobalSelectedValueChanged(ParamBool paramBool) {
            if (paramBool.Value) {
                _onGlobalSelect.Invoke(this);
                GlobalSelectedControllablesSet = this;
            }
            else
                GlobalSelectedControllablesSet = null;
        }
        /// <summary>
        /// Same as OnGlobalSelectedValueChanged but for interactive changes, routed through the
        /// interactive slot property so the interactive events fire.
        /// </summary>
        protected virtual void OnGlobalSelectedValueChangedInteractive(ParamBool paramBool) {
            if (paramBool.Value) {
                _onGlobalSelect.Invoke(this);
                GlobalSelectedControllablesSetInteractive = this;
            }
            else
                GlobalSelectedControllablesSetInteractive = null;
        }
        /// <summary>
        /// Both properties write the param rather than the slot; the param's listeners then move
        /// the static slot. The interactive variant writes ValueInteractive instead of Value.
        /// </summary>
        public virtual bool GlobalSelected {
            get => _globalSelectedParam.Value;
            set => _globalSelectedParam.Value = value;
        }
        public virtual bool GlobalSelectedInteractive {
            get => _globalSelectedParam.ValueInteractive;
            set => _globalSelectedParam.ValueInteractive = value;
        }
        /// <summary>
        /// Clears the flag through ValueNoCallback rather than Value, then raises this set's
        /// deselect event. The static slot setters call it while they switch sets.
        /// </summary>
        protected virtual void GlobalDeselectCallback() {
            _globalSelectedParam.ValueNoCallback = false;
            _onGlobalDeselect.Invoke(this);
        }
        public virtual void RegisterGlobalSelectedToggle(Toggle toggle) {
            _globalSelectedParam.RegisterValueToggle(toggle);
        }
        public virtual void DeregisterGlobalSelectedToggle(Toggle toggle) {
            _globalSelectedParam.DeregisterValueToggle(toggle);
        }
        public virtual void RegisterGlobalSelectedIndicator(RectTransform indicator) {
            _globalSelectedParam.RegisterValueIndicator(indicator);
        }
        public virtual void DeregisterGlobalSelectedIndicator(RectTransform indicator) {
            _globalSelectedParam.DeregisterValueIndicator(indicator);
        }
        /// <summary>
        /// The public entry points write the param. The overloads taking an Action match the
        /// trigger listeners added in InitBaseControllables and ignore their argument.
        /// </summary>
        public virtual void GlobalSelect() {
            GlobalSelected = true;
        }
        public virtual void GlobalSelectInteractive() {
            GlobalSelectedInteractive = true;
        }
        protected virtual void GlobalSelect(Action action) {
            GlobalSelected = true;
        }
        protected virtual void GlobalSelectInteractive(Action action) {
            GlobalSelectedInteractive = true;
        }
        public virtual void GlobalDeselect() {
            GlobalSelected = false;
        }
        public virtual void GlobalDeselectInteractive() {
            GlobalSelectedInteractive = false;
        }
        protected virtual void GlobalDeselect(Action action) {
            GlobalSelected = false;
        }
        protected virtual void GlobalDeselectInteractive(Action action) {
            GlobalSelectedInteractive = false;
        }
        /// <summary>
        /// Toggles based on the param's plain Value; the interactive variant reads the same Value
        /// and writes through the interactive path.
        /// </summary>
        public virtual void ToggleGlobalSelect() {
            GlobalSelected = !_globalSelectedParam.Value;
        }
        public virtual void ToggleGlobalSelectInteractive() {
            GlobalSelectedInteractive = !_globalSelectedParam.Value;
        }
        protected virtual void ToggleGlobalSelect(Action action) {
            GlobalSelected = !_globalSelectedParam.Value;
        }
        protected virtual void ToggleGlobalSelectInteractive(Action action) {
            GlobalSelectedInteractive = !_globalSelectedParam.Value;
        }
        /// <summary>
        /// Buttons are attached to the built-in actions, so these methods need
        /// InitBaseControllables to have run.
        /// </summary>
        public virtual void RegisterGlobalSelectButton(Button button) {
            _globalSelectAction.RegisterTriggerButton(button);
        }
        public virtual void DeregisterGlobalSelectButton(Button button) {
            _globalSelectAction.DeregisterTriggerButton(button);
        }
        public virtual void RegisterGlobalDeselectButton(Button button) {
            _globalDeselectAction.RegisterTriggerButton(button);
        }
        public virtual void DeregisterGlobalDeselectButton(Button button) {
            _globalDeselectAction.DeregisterTriggerButton(button);
        }
        public virtual void RegisterToggleGlobalSelectButton(Button button) {
            _globalToggleSelectAction.RegisterTriggerButton(button);
        }
        public virtual void DeregisterToggleGlobalSelectButton(Button button) {
            _globalToggleSelectAction.DeregisterTriggerButton(button);
        }
        /// <summary>
        /// Built-in global-selection controllables created in InitBaseControllables; the param is
        /// excluded from JSON store and restore.
        /// </summary>
        protected ParamBool _globalSelectedParam;
        protected Action _globalSelectAction;
        protected Action _globalDeselectAction;
        protected Action _globalToggleSelectAction;
        /// <summary>
        /// Per-set selection events; unlike global selection, any number of sets can be Selected at
        /// once.
        /// </summary>
        protected UnityEvent<ControllablesSet> _onSelect = new UnityEvent<ControllablesSet>();
        protected UnityEvent<ControllablesSet> _onDeselect = new UnityEvent<ControllablesSet>();
        public UnityEvent<ControllablesSet> OnSelect {
            get => _onSelect;
        }
        public UnityEvent<ControllablesSet> OnDeselect {
            get => _onDeselect;
        }
        /// <summary>
        /// Listener on the selected param; it fires the select or deselect event that matches the
        /// new value.
        /// </summary>
        protected virtual void OnSelectedValueChanged(ParamBool paramBool) {
            if (paramBool.Value)
                _onSelect.Invoke(this);
            else
                _onDeselect.Invoke(this);
        }
        /// <summary>
        /// Built in InitBaseControllables, so reading Selected before Awake throws a
        /// NullReferenceException.
        /// </summary>
        protected ParamBool _selectedParam;
        public virtual bool Selected {
            get => _selectedParam.Value;
            set => _selectedParam.Value = value;
        }
        public virtual void RegisterSelectedToggle(Toggle toggle) {
            _selectedParam.RegisterValueToggle(toggle);
        }
        public virtual void DeregisterSelectedToggle(Toggle toggle) {
            _selectedParam.DeregisterValueToggle(toggle);
        }
        public virtual void RegisterSelectedIndicator(RectTransform indicator) {
            _selectedParam.RegisterValueIndicator(indicator);
        }
        public virtual void DeregisterSelectedIndicator(RectTransform indicator) {
            _selectedParam.DeregisterValueIndicator(indicator);
        }
        protected Action _selectAction;
        protected Action _deselectAction;
        protected Action _toggleSelectAction;
        /// <summary>
        /// The Action-taking overloads match the trigger listeners of the select actions and ignore
        /// their argument.
        /// </summary>
        public virtual void Select() {
            Selected = true;
        }
        protected virtual void Select(Action action) {
            Selected = true;
        }
        public virtual void Deselect() {
            Selected = false;
        }
        protected virtual void Deselect(Action action) {
            Selected = false;
        }
        public virtual void ToggleSelect() {
            Selected = !_selectedParam.Value;
        }
        protected virtual void ToggleSelect(Action action) {
            Selected = !_selectedParam.Value;
        }
        public virtual void RegisterSelectButton(Button button) {
            _selectAction.RegisterTriggerButton(button);
        }
        public virtual void DeregisterSelectButton(Button button) {
            _selectAction.DeregisterTriggerButton(button);
        }
        public virtual void RegisterDeselectButton(Button button) {
            _deselectAction.RegisterTriggerButton(button);
        }
        public virtual void DeregisterDeselectButton(Button button) {
            _deselectAction.DeregisterTriggerButton(button);
        }
        public virtual void RegisterToggleSelectButton(Button button) {
            _toggleSelectAction.RegisterTriggerButton(button);
        }
        public virtual void DeregisterToggleSelectButton(Button button) {
            _toggleSelectAction.DeregisterTriggerButton(button);
        }
        /// <summary>
        /// excludeFromStore makes StoreJSON write nothing and makes all three restore methods do
        /// nothing.
        /// </summary>
        public bool excludeFromStore;
        public bool onlyStoreIfActive;
        /// <summary>
        /// Writes the id, the runtime class name and a params object, then adds one entry per
        /// storable param keyed by its Id. Controllables added to the set list through AlsoAddToSet
        /// are skipped. Returns true only if some param or group produced data; jc is filled either
        /// way, and StoreJSON drops it when the result is false.
        /// </summary>
        protected virtual bool StoreJSONInternal(JSONClass jc, BooleanExpression tagMatchExpression, bool forceStore) {
            bool jcUsed = false;

            jc["id"] = Id;
            jc["type"] = GetType().Name;
            var jcp = new JSONClass(); jc["params"] = jcp;
            foreach(var controllable in _controllablesList) {
                if(controllable is Param param) {
                    if(param.isStorable && !_altGroupControllables.Contains(controllable)) {
                        var storeParamJC = param.StoreJSON(tagMatchExpression, forceStore);
                        if(storeParamJC != null) {
                            jcUsed = true;
                            jcp[param.Id] = storeParamJC;
                        }
                    }
                }
            }
            // Groups write into one shared object, which is attached under "groups" only when at
            // least one group reported data, so empty groups leave no key.
            if(_controllablesSetGroups.Count > 0) {
                var jcg = new JSONClass();
                bool jcgUsed = false;
                foreach(var group in _controllablesSetGroups) {
                    if(group.StoreJSON(jcg, tagMatchExpression, forceStore)) {
                        jcgUsed = true;
                    }
                }
                if(jcgUsed) {
                    jc["groups"] = jcg;
                    jcUsed = true;
                }
            }
            return jcUsed;
        }
        /// <summary>
        /// Adds this set's object to setsJC keyed by Id, so two sets with the same Id in one setsJC
        /// overwrite each other's entry. Returns false and writes nothing when the set is excluded
        /// or nothing was stored.
        /// </summary>
        public virtual bool StoreJSON(JSONClass setsJC, BooleanExpression tagMatchExpression = null, bool forceStore = false) {
            bool jcUsed = false;
            if(!excludeFromStore) {
                var jc = new JSONClass();
                jcUsed = StoreJSONInternal(jc, tagMatchExpression, forceStore);
                if(jcUsed) 
                    setsJC[Id] = jc;
            }
            return jcUsed;
        }
        /// <summary>
        /// Shared body of the three restore phases. With no "params" key and setMissingToDefault
        /// false, params are skipped. Otherwise every restorable, non-AlsoAddToSet param is called
        /// with its own object or null, so a missing entry can fall back to default. The phase only
        /// picks which param method runs, and groups get the same phase.
        /// </summary>
        protected virtual void RestoreFromJSONInternal(JSONClass jc, BooleanExpression tagMatchExpression, bool setMissingToDefault, Param.RestoreTime restoreTime) {
            JSONClass jcp = null;
            if(jc != null && jc.HasKey("params"))
                jcp = jc["params"].AsObject;
            if (jcp != null || setMissingToDefault) {
                foreach(var controllable in _controllablesList) {
                    if(controllable is Param param) {
                        if(param.isRestorable && !_altGroupControllables.Contains(controllable)) {
                            JSONClass jcParam = null;
                            if(jcp != null && jcp.HasKey(param.Id))
                                jcParam = jcp[param.Id].AsObject;
                            switch(restoreTime) {
                                case Param.RestoreTime.Early:
                                    param.EarlyRestoreFromJSON(jcParam, tagMatchExpression, setMissingToDefault);
                                    break;
                                case Param.RestoreTime.Normal:
                                    param.RestoreFromJSON(jcParam, tagMatchExpression, setMissingToDefault);
                                    break;
                                case Param.RestoreTime.Late:
                                    param.LateRestoreFromJSON(jcParam, tagMatchExpression, setMissingToDefault);
                                    break;
                            }
                        }
                    }
                }
            }
            // Same rule for groups: without a "groups" object and without setMissingToDefault,
            // groups are left untouched. Otherwise each group gets the whole groups object, or
            // null.
            if(_controllablesSetGroups.Count > 0) {
                JSONClass jcg = null;
                if(jc != null && jc.HasKey("groups"))
                    jcg = jc["groups"].AsObject;
                if (jcg != null || setMissingToDefault) {
                    foreach(var group in _controllablesSetGroups) {
                        group.RestoreFromJSON(jcg, tagMatchExpression, setMissingToDefault, restoreTime);
                    }
                }
            }
        }
        /// <summary>
        /// The three phase entry points differ only in the RestoreTime they pass, and each does
        /// nothing for an excluded set.
        /// </summary>
        public virtual void EarlyRestoreFromJSON(JSONClass jc, BooleanExpression tagMatchExpression = null, bool setMissingToDefault = true) {
            if(!excludeFromStore)
                RestoreFromJSONInternal(jc, tagMatchExpression, setMissingToDefault, Param.RestoreTime.Early);
        }
        public virtual void RestoreFromJSON(JSONClass jc, BooleanExpression tagMatchExpression = null, bool setMissingToDefault = true) {
            if(!excludeFromStore)
                RestoreFromJSONInternal(jc, tagMatchExpression, setMissingToDefault, Param.RestoreTime.Normal);
        }
        public virtual void LateRestoreFromJSON(JSONClass jc, BooleanExpression tagMatchExpression = null, bool setMissingToDefault = true) {
            if (!excludeFromStore)
                RestoreFromJSONInternal(jc, tagMatchExpression, setMissingToDefault, Param.RestoreTime.Late);
        }
        /// <summary>
        /// Raised when groups are created, pruned or sorted, separately from
        /// onControllablesChanged.
        /// </summary>
        protected UnityEvent<ControllablesSet> _onControllablesSetGroupChanges =
            new UnityEvent<ControllablesSet>();
        public UnityEvent<ControllablesSet> OnControllablesSetGroupChanges {
            get => _onControllablesSetGroupChanges;
        }
        /// <summary>
        /// Top-level groups only; nested groups are reached through their parents.
        /// </summary>
        protected List<ControllablesSetGroup> _controllablesSetGroups = new List<ControllablesSetGroup>();
        public virtual IEnumerable<ControllablesSetGroup> ControllablesSetGroups => _controllablesSetGroups;
        public int ControllableSetGroupsCount => _controllablesSetGroups.Count;
        /// <summary>
        /// Resolves a slash-separated path one level at a time: the first segment is matched by Id
        /// among top-level groups, and the rest is handed to that group's GetGroup. For
        /// "fx/color/hue" it finds "fx" and then asks it for "color/hue". Returns null when the
        /// first segment has no match, and this level never creates a group.
        /// </summary>
        protected virtual ControllablesSetGroup GetGroup(string groupName) {
            var groupsNames = groupName.Split('/');
            ControllablesSetGroup foundGroup = null;
            foreach(var group in _controllablesSetGroups) {
                if(group.Id == groupsNames[0]) {
                    foundGroup = group;
                    break;
                }
            }
            if(foundGroup != null && groupsNames.Length > 1) {
                var newGroupName = string.Join("/", groupsNames, 1, groupsNames.Length - 1);
                return foundGroup.GetGroup(newGroupName);
            }
            return foundGroup;
        }
        /// <summary>
        /// Like GetGroup, but it creates a missing top-level group and, if needed, the remaining
        /// child path through the found group's CreateGroup. index places a new top-level group
        /// only when the path has one segment; for nested paths it is passed down instead. The
        /// change event fires once, after creation, and only if something was created.
        /// </summary>
        protected virtual ControllablesSetGroup GetOrCreateGroup(string groupName, int index = -1) {
            var groupsNames = groupName.Split('/');
            ControllablesSetGroup foundGroup = null;
            foreach (var group in _controllablesSetGroups) {
                if (group.Id == groupsNames[0]) {
                    foundGroup = group;
                    break;
                }
            }
            bool validateGroupChangesNotify = false;
            
            if (foundGroup == null) {
                foundGroup = new ControllablesSetGroup(this, groupsNames[0]);
                if (index != -1 && groupsNames.Length == 1)
                    _controllablesSetGroups.Insert(index, foundGroup);
                else
                    _controllablesSetGroups.Add(foundGroup);
                validateGroupChangesNotify = true;
            }
            if (groupsNames.Length > 1) {
                var newGroupName = string.Join("/", groupsNames, 1, groupsNames.Length - 1);                
                var childGroup = foundGroup.GetGroup(newGroupName);
                if (childGroup == null) {
                    childGroup = foundGroup.CreateGroup(newGroupName, index);
                    validateGroupChangesNotify = true;
                }
                if(validateGroupChangesNotify)
                    _onControllablesSetGroupChanges?.Invoke(this);
                return childGroup;
            }
            if(validateGroupChangesNotify)
                _onControllablesSetGroupChanges?.Invoke(this);
            return foundGroup;
        }
        /// <summary>
        /// Reused scratch list. Removals are collected first because the group list cannot be
        /// modified while it is being enumerated.
        /// </summary>
        protected List<ControllablesSetGroup> _removeGroupList = new List<ControllablesSetGroup>();
        /// <summary>
        /// Each top-level group prunes its own empty children and returns true when it should
        /// itself be removed. The change event fires only when a group raised the shared ref flag.
        /// </summary>
        protected virtual void CleanEmptyGroups() {
            _removeGroupList.Clear();
            
            bool groupsChangedNotify = false;
            foreach (var mainGroup in _controllablesSetGroups) {
                if(mainGroup.RemoveEmptyGroups(ref groupsChangedNotify)) {
                    _removeGroupList.Add(mainGroup);
                }
            }
            foreach(var removeGroup in _removeGroupList) {
                _controllablesSetGroups.Remove(removeGroup);
            }
            if (groupsChangedNotify)
                _onControllablesSetGroupChanges?.Invoke(this);
        }
        public virtual ControllablesSetGroup GetGroupAtPath(string path) {
            return GetGroup(path);
        }
        /// <summary>
        /// Sorts top-level groups by Id with string.CompareTo, which is culture-sensitive, then
        /// lets each group sort its children. The change event fires even when the order did not
        /// change.
        /// </summary>
        public virtual void SortGroups() {
            _controllablesSetGroups.Sort((x, y) => x.Id.CompareTo(y.Id));
            foreach (var group in _controllablesSetGroups) {
                group.SortGroups();
            }
            _onControllablesSetGroupChanges?.Invoke(this);
        }

        /// <summary>
        /// Active-params state, used only when a derived class makes ShouldCreateActiveParamsGroup
        /// true; otherwise these fields stay null.
        /// </summary>
        protected List<Controllable> _activeControllables;
        protected ControllablesSetGroup _activeParamsGroup;
        protected List<Controllable> _activeParamsBaseControllables;
        protected Action _refreshActiveParamsAction;
        protected Action _resetAllActiveParamsAction;
        protected virtual bool ShouldCreateActiveParamsGroup => false;
        /// <summary>
        /// Collects ungrouped params that differ from default and are storable, skipping built-ins
        /// and AlsoAddToSet entries, then lets each group append its own. It then rebuilds the
        /// active group from the refresh and reset actions plus that list. It dereferences
        /// _activeParamsGroup, so it only works after SetupControllables has assigned that group.
        /// </summary>
        protected virtual void RefreshActiveParams() {
            if (_activeControllables == null)
                _activeControllables = new List<Controllable>();
            else
                _activeControllables.Clear();
            foreach (var controllable in _controllablesList) {
                if (_baseControllablesSet.Contains(controllable) == false && _altGroupControllables.Contains(controllable) == false) {
                    if (controllable is Param param) {
                        if (param.NotDefaultValue && param.isStorable)
                            _activeControllables.Add(param);
                    }
                }
            }
            foreach (var group in _controllablesSetGroups) {
                group.RefreshActiveParams(_activeControllables);
            }
            _activeParamsGroup.PrepareForRebuild();
            _activeParamsGroup.RebuildControllablesFrom(_activeParamsBaseControllables, _activeControllables);
        }
        protected virtual void RefreshActiveParamsCallback(Action action) {
            RefreshActiveParams();
        }
        protected virtual void ActiveParamsGroupSelected(ControllablesSetGroup group) {
            RefreshActiveParams();
        }
        /// <summary>
        /// The first refresh collects the current non-default params, each one is reset to default,
        /// and the second refresh rebuilds the active group from the new state.
        /// </summary>
        protected virtual void ResetAllActiveParamsCallback(Action action) {
            RefreshActiveParams();
            foreach (var controllable in _activeControllables) {
                if (controllable is Param param)
                    param.SetValueToDefault();
            }
            RefreshActiveParams();
        }

        /// <summary>
        /// Counts only the set's direct list: ungrouped controllables plus AlsoAddToSet ones, not
        /// those that live only in groups.
        /// </summary>
        public virtual int GetTotalControllableCount() {
            return _controllablesList.Count;
        }
        public virtual IEnumerable<Controllable> GetControllables() {
            return _controllablesList;
        }
        public virtual int IndexOf(Controllable controllable) {
            return _controllablesList.IndexOf(controllable);
        }
        /// <summary>
        /// The id dictionary holds only ungrouped controllables, so AlsoAddToSet entries are in the
        /// list but are not found here.
        /// </summary>
        public bool HasControllableWithId(string id) {
            return _controllables.ContainsKey(id);
        }
        /// <summary>
        /// True only when the entry stored under the controllable's Id is that same instance, not
        /// merely one with an equal Id.
        /// </summary>
        public bool HasControllable(Controllable controllable) {
            return _controllables.TryGetValue(controllable.Id, out var value) && value == controllable;
        }
        public Controllable GetControllable(string id) {
            if (_controllables.TryGetValue(id, out var controllable))
                return controllable;
            return null;
        }
        /// <summary>
        /// Out-of-range indexes, negatives included, return null instead of throwing.
        /// </summary>
        public Controllable GetControllable(int index) {
            if(index >= 0 && index < _controllablesList.Count)
                return _controllablesList[index];
            return null;
        }
        /// <summary>
        /// The last segment is the controllable Id and the rest is the group path, so
        /// "fx/color/hue" looks up "hue" in group "fx/color". A path without a slash is looked up
        /// among ungrouped controllables.
        /// </summary>
        public Controllable GetControllableAtPath(string path) {
            if(path.Contains("/")) {
                var pathSplit = path.Split('/');
                var controllableId = pathSplit[pathSplit.Length - 1];
                var groupPath = string.Join("/", pathSplit, 0, pathSplit.Length - 1);
                var group = GetGroup(groupPath);
                if(group != null)
                    return group.GetControllable(controllableId);
                return null;
            }
            return GetControllable(path);
        }
        /// <summary>
        /// _controllables maps Id to ungrouped controllable. _controllablesList keeps order and
        /// also holds AlsoAddToSet entries. _allControllablesSet holds every controllable this set
        /// owns, grouped or not, and decides what gets disposed.
        /// </summary>
        protected Dictionary<string, Controllable> _controllables = new Dictionary<string, Controllable>();
        protected List<Controllable> _controllablesList = new List<Controllable>();
        protected HashSet<Controllable> _allControllablesSet = new HashSet<Controllable>();
        /// <summary>
        /// Scratch set filled during a rebuild and then swapped with _allControllablesSet, so
        /// neither set is reallocated on each rebuild.
        /// </summary>
        protected HashSet<Controllable> _newAllControllablesSet = new HashSet<Controllable>();
        /// <summary>
        /// Grouped controllables that are also listed directly on the set. JSON store, restore and
        /// active-params collection skip them.
        /// </summary>
        protected HashSet<Controllable> _altGroupControllables = new HashSet<Controllable>();
        protected UnityEvent<ControllablesSet> onControllablesChanged = new UnityEvent<ControllablesSet>();
        public virtual UnityEvent<ControllablesSet> OnControllablesChanged {
            get => onControllablesChanged;
        }
        /// <summary>
        /// Scratch maps from a group to its primary and alternate members. AddControllablesFromList
        /// fills them, and they are cleared at the end of each rebuild.
        /// </summary>
        protected Dictionary<ControllablesSetGroup, List<Controllable>> groupToControllables =
            new Dictionary<ControllablesSetGroup, List<Controllable>>();
        protected Dictionary<ControllablesSetGroup, List<Controllable>> altGroupToControllables =
            new Dictionary<ControllablesSetGroup, List<Controllable>>();
        protected List<Controllable> _disposeList = new List<Controllable>();
        /// <summary>
        /// Full paths of groups already rebuilt with primary members in the current rebuild, so the
        /// alternate-only pass skips them.
        /// </summary>
        protected HashSet<string> alreadyBuiltGroup = new HashSet<string>();
        /// <summary>
        /// Sorts each controllable into a primary group list, alternate group lists, or the set's
        /// own lists, creating groups on demand. Grouped items appear on the set too only with
        /// AlsoAddToSet, and even then they stay out of the id dictionary. Ungrouped items enter
        /// the dictionary through Add, which throws on a duplicate Id. A null list is ignored.
        /// </summary>
        protected void AddControllablesFromList(List<Controllable> controllables) {
            if (controllables != null) {
                foreach (var controllable in controllables) {
                    _newAllControllablesSet.Add(controllable);
                    if (!string.IsNullOrEmpty(controllable.GroupName)) {
                        var group = GetOrCreateGroup(controllable.GroupName);
                        if (!groupToControllables.TryGetValue(group, out var groupList)) {
                            groupList = new List<Controllable>();
                            groupToControllables.Add(group, groupList);
                        }
                        groupList.Add(controllable);
                        if(controllable.AltGroupNames != null) {
                            foreach (var altGroupName in controllable.AltGroupNames) {
                                var altGroup = GetOrCreateGroup(altGroupName);
                                if (!altGroupToControllables.TryGetValue(altGroup, out var altGroupList)) {
                                    altGroupList = new List<Controllable>();
                                    altGroupToControllables.Add(altGroup, altGroupList);
                                }
                                altGroupList.Add(controllable);
                            }
                        }
                        // Counted in the totals even though it is reached only through its group
                        // and the set's list.
                        if(controllable.AlsoAddToSet) {
                            _controllablesList.Add(controllable);
                            controllable.Set = this;
                            _altGroupControllables.Add(controllable);
                            if (controllable is Param)
                                totalParamCount++;
                            else if (controllable is Action)
                                totalActionCount++;
                        }
                    }
                    else {
                        if (controllable.AltGroupNames != null) {
                            foreach (var altGroupName in controllable.AltGroupNames) {
                                var altGroup = GetOrCreateGroup(altGroupName);
                                if (!altGroupToControllables.TryGetValue(altGroup, out var altGroupList)) {
                                    altGroupList = new List<Controllable>();
                                    altGroupToControllables.Add(altGroup, altGroupList);
                                }
                                altGroupList.Add(controllable);
                            }
                        }
                        _controllablesList.Add(controllable);
                        controllable.Set = this;
                        _controllables.Add(controllable.Id, controllable);
                        if (controllable is Param)
                            totalParamCount++;
                        else if (controllable is Action)
                            totalActionCount++;
                    }
                }
            }
        }
        /// <summary>
        /// Full rebuild: detaches the current controllables, clears lists and counts, prepares the
        /// groups, then re-adds the built-ins before the new list so they stay first. Each group is
        /// rebuilt once with its primary and alternate members, and groups with only alternate
        /// members get a null primary list. Owned controllables missing from the new input are
        /// disposed after the sets are swapped; then empty groups are pruned and one change event
        /// fires.
        /// </summary>
        protected virtual void RebuildControllablesFrom(List<Controllable> newControllablesList) {
            foreach (var controllable in _controllablesList) {
                controllable.Set = null;
            }
            _controllables.Clear();
            _controllablesList.Clear();
            _altGroupControllables.Clear();
            totalParamCount = 0;
            totalActionCount = 0;
            foreach (var group in _controllablesSetGroups) {
                group.PrepareForRebuild();
            }
            AddControllablesFromList(_baseControllables);
            AddControllablesFromList(newControllablesList);
            // A group present in both maps is rebuilt here with both lists, and its FullPath is
            // recorded so the loop below skips it.
            foreach (var kvp in groupToControllables) {
                altGroupToControllables.TryGetValue(kvp.Key, out var altGroupControllables);
                kvp.Key.RebuildControllablesFrom(kvp.Value, altGroupControllables);
                alreadyBuiltGroup.Add(kvp.Key.FullPath);
            }
            foreach (var kvp in altGroupToControllables) {
                if (!alreadyBuiltGroup.Contains(kvp.Key.FullPath)) {
                    kvp.Key.RebuildControllablesFrom(null, kvp.Value);
                }
            }
            alreadyBuiltGroup.Clear();
            groupToControllables.Clear();
            altGroupToControllables.Clear();
            _disposeList.Clear();
            // Old minus new: if {a, b, c} becomes {b, d}, a and c are disposed, d is newly owned,
            // and b is left alone.
            foreach (var item in _allControllablesSet) {
                if (!_newAllControllablesSet.Contains(item))
                    _disposeList.Add(item);
            }
            // Swap rather than copy; afterwards _newAllControllablesSet is the old set, emptied
            // for reuse.
            var tmpAllSet = _allControllablesSet;
            _allControllablesSet = _newAllControllablesSet;
            _newAllControllablesSet = tmpAllSet;
            _newAllControllablesSet.Clear();
            foreach(var disposeControllable in _disposeList) {
                disposeControllable.Dispose();
            }
            _disposeList.Clear();
            CleanEmptyGroups();
            onControllablesChanged.Invoke(this);
        }
        /// <summary>
        /// Incremental add without a rebuild. Items already owned are skipped, so registering twice
        /// has no further effect. Grouped items are registered with their group without notifying,
        /// and index only affects where a newly created group is placed. Ungrouped items mark the
        /// set dirty, and one hierarchical notification at the end flushes the set and all groups.
        /// </summary>
        public virtual void RegisterControllablesFromList(List<Controllable> additionalControllablesList, int index = -1) {
            foreach(var controllable in additionalControllablesList) {
                if(!_allControllablesSet.Contains(controllable)) {
                    _allControllablesSet.Add(controllable);
                    if(!string.IsNullOrEmpty(controllable.GroupName)) {
                        controllable.Set = this;
                        var group = GetOrCreateGroup(controllable.GroupName, index);
                        if (controllable is Action)
                            group.RegisterAction(controllable as Action, false);
                        else if (controllable is Param)
                            group.RegisterParam(controllable as Param, false);
                    } else {
                        controllable.Set = this;
                        controllable.Group = null;
                        _controllables.Add(controllable.Id, controllable);
                        _controllablesList.Add(controllable);
                        controllablesChangedNotificationDirty = true;
                        if (controllable is Action)
                            totalActionCount++;
                        else if (controllable is Param)
                            totalParamCount++;
                    }
                }
            }
            NotifyControllablesChangedHierarchical();
        }
        /// <summary>
        /// Reverse of RegisterControllablesFromList; items this set does not own are skipped. Each
        /// item is detached from its group or from the set's lists and disposed unless dispose is
        /// false. Empty groups are pruned before notifying.
        /// </summary>
        public virtual void DeregisterControllablesFromList(List<Controllable> deregisterControllablesList,
                                                            bool dispose = true) {
            foreach(var controllable in deregisterControllablesList) {
                if(_allControllablesSet.Contains(controllable)) {
                    _allControllablesSet.Remove(controllable);
                    if(controllable.Group != null) {
                        controllable.Set = null;
                        if (controllable is Action)
                            controllable.Group.DeregisterAction(controllable as Action, false);
                        else if(controllable is Param)
                            controllable.Group.DeregisterParam(controllable as Param, false);
                        if(dispose)
                            controllable.Dispose();
                    } else {
                        controllable.Set = null;
                        _controllables.Remove(controllable.Id);
                        _controllablesList.Remove(controllable);
                        if (controllable is Action)
                            totalActionCount--;
                        else if (controllable is Param)
                            totalParamCount--;
                        if (dispose)
                            controllable.Dispose();
                    }
                }
            }
            CleanEmptyGroups();
            NotifyControllablesChangedHierarchical();
        }
        
        /// <summary>
        /// Set when a change was recorded with its notification deferred; the Notify methods fire
        /// once and clear it.
        /// </summary>
        protected bool controllablesChangedNotificationDirty;
        /// <summary>
        /// Derived classes must override this to return their controllables, or null for none. The
        /// base body throws, so overrides must not call it.
        /// </summary>
        protected virtual List<Controllable> InitControllables() {
            throw new Exception("InitControllables should be defined in derived classes and should not call base method.");
        }
        /// <summary>
        /// Built-ins created by InitBaseControllables and re-added first on every rebuild. The set
        /// copy gives fast membership checks in RefreshActiveParams.
        /// </summary>
        protected List<Controllable> _baseControllables = new List<Controllable>();
        protected HashSet<Controllable> _baseControllablesSet = new HashSet<Controllable>();
        /// <summary>
        /// Must run before anything touches _idParam, _globalSelectedParam, _selectedParam or the
        /// built-in actions. The id param starts from the current Id and is never interactable. It
        /// is locked unless id changes are allowed, in which case it feeds OnIdParamChanged. The
        /// selection params are kept out of JSON, and the global ones use custom interactive undo
        /// with separate interactive and non-interactive listeners.
        /// </summary>
        protected void InitBaseControllables() {
            _idParam = new ParamString(this, "id", "id", "Id", Id, "", Controllable.LevelOption.Basic);
            _idParam.isStorable = false;
            _idParam.isRestorable = false;
            _idParam.SetNeverInteractable();
            if(_allowIdChange)
                _idParam.OnValueChanged.AddListener(OnIdParamChanged);
            else
                _idParam.SetAlwaysLocked();
            _baseControllables.Add(_idParam);
            _baseControllablesSet.Add(_idParam);

            _globalSelectedParam = new ParamBool(this, "globalSelected", "globalSelected", "Global Selected",
                                                    false, "", Controllable.LevelOption.Advanced);
            _globalSelectedParam.isStorable = false;
            _globalSelectedParam.isRestorable = false;
            _globalSelectedParam.useCustomInteractiveUndo = true;
            _globalSelectedParam.OnValueChangedNonInteractive.AddListener(OnGlobalSelectedValueChanged);
            _globalSelectedParam.OnValueChangedInteractive.AddListener(OnGlobalSelectedValueChangedInteractive);
            _globalSelectedParam.Visible = false;
            _baseControllables.Add(_globalSelectedParam);
            _baseControllablesSet.Add(_globalSelectedParam);

            _globalSelectAction = new Action(this, "globalSelect", "globalSelect", "Global Select", "",
                                                Controllable.LevelOption.Advanced);
            _globalSelectAction.useCustomInteractiveUndo = true;
            _globalSelectAction.OnTriggeredNonInteractive.AddListener(GlobalSelect);
            _globalSelectAction.OnTriggeredInteractive.AddListener(GlobalSelectInteractive);
            _baseControllables.Add(_globalSelectAction);
            _baseControllablesSet.Add(_globalSelectAction);

            _globalDeselectAction = new Action(this, "globalDeselect", "globalDeselect",
                                                "Global Deselect", "", Controllable.LevelOption.Advanced);
            _globalDeselectAction.useCustomInteractiveUndo = true;
            _globalDeselectAction.OnTriggeredNonInteractive.AddListener(GlobalDeselect);
            _globalDeselectAction.OnTriggeredInteractive.AddListener(GlobalDeselectInteractive);
            _globalDeselectAction.Visible = false;
            _baseControllables.Add(_globalDeselectAction);
            _baseControllablesSet.Add(_globalDeselectAction);

            _globalToggleSelectAction = new Action(this, "globalToggleSelect", "globalToggleSelect",
                                                    "Global Toggle Select", "", Controllable.LevelOption.Advanced);
            _globalToggleSelectAction.useCustomInteractiveUndo = true;
            _globalToggleSelectAction.OnTriggeredNonInteractive.AddListener(ToggleGlobalSelect);
            _globalToggleSelectAction.OnTriggeredInteractive.AddListener(ToggleGlobalSelectInteractive);
            _baseControllables.Add(_globalToggleSelectAction);
            _baseControllablesSet.Add(_globalToggleSelectAction);

            _selectedParam = new ParamBool(this, "selected", "selected", "Selected",
                                            false, "", Controllable.LevelOption.Advanced);
            _selectedParam.isStorable = false;
            _selectedParam.isRestorable = false;
            _selectedParam.OnValueChanged.AddListener(OnSelectedValueChanged);
            _selectedParam.Visible = false;
            _baseControllables.Add(_selectedParam);
            _baseControllablesSet.Add(_selectedParam);

            _selectAction = new Action(this, "select", "select", "Select", "",
                                        Controllable.LevelOption.Advanced);
            _selectAction.OnTriggered.AddListener(Select);
            _selectAction.Visible = false;
            _baseControllables.Add(_selectAction);
            _baseControllablesSet.Add(_selectAction);

            _deselectAction = new Action(this, "deselect", "deselect", "Deselect", "",
                                            Controllable.LevelOption.Advanced);
            _deselectAction.OnTriggered.AddListener(Deselect);
            _deselectAction.Visible = false;
            _baseControllables.Add(_deselectAction);
            _baseControllablesSet.Add(_deselectAction);

            _toggleSelectAction = new Action(this, "toggleSelect", "toggleSelect", "Toggle Select", "",
                                                Controllable.LevelOption.Advanced);
            _toggleSelectAction.OnTriggered.AddListener(ToggleSelect);
            _toggleSelectAction.Visible = false;
            _baseControllables.Add(_toggleSelectAction);
            _baseControllablesSet.Add(_toggleSelectAction);

            // The two active-params actions receive "Active" where the other built-ins pass an
            // empty string. SetupControllables later takes the refresh action's group as the
            // active-params group.
            if (ShouldCreateActiveParamsGroup) {
                _activeParamsBaseControllables = new List<Controllable>();
                _refreshActiveParamsAction = new Action(this, "refreshActiveParams", "refreshActiveParams",
                       "Refresh", "Active", Controllable.LevelOption.Basic);
                _refreshActiveParamsAction.OnTriggered.AddListener(RefreshActiveParamsCallback);
                _baseControllables.Add(_refreshActiveParamsAction);
                _baseControllablesSet.Add(_refreshActiveParamsAction);
                _activeParamsBaseControllables.Add(_refreshActiveParamsAction);

                _resetAllActiveParamsAction = new Action(this, "resetAllActiveParams", "resetAllActiveParams",
                       "Reset All", "Active", Controllable.LevelOption.Basic);
                _resetAllActiveParamsAction.OnTriggered.AddListener(ResetAllActiveParamsCallback);
                _baseControllables.Add(_resetAllActiveParamsAction);
                _baseControllablesSet.Add(_resetAllActiveParamsAction);
                _activeParamsBaseControllables.Add(_resetAllActiveParamsAction);
            }
        }
        /// <summary>
        /// Set once SetupControllables has finished, so readers can tell that the built-in and
        /// derived controllables have been created.
        /// </summary>
        bool controllablesWereInit;
        public bool ControllablesWereInit {
            get => controllablesWereInit;
            protected set => controllablesWereInit = value;
        }
        /// <summary>
        /// The order matters: built-ins first, then the derived list, then one rebuild that adds
        /// both. When the derived list is null and no active group is wanted, no rebuild happens,
        /// so the built-ins are created but never added to the set's lists or groups.
        /// </summary>
        protected virtual void SetupControllables() {
            InitBaseControllables();
            List<Controllable> controllablesList = InitControllables();
            if (controllablesList != null || ShouldCreateActiveParamsGroup) {
                RebuildControllablesFrom(controllablesList);
                if (ShouldCreateActiveParamsGroup) {
                    _activeParamsGroup = _refreshActiveParamsAction.Group;
                    _activeParamsGroup.IsActiveParamGroup = true;
                    _activeParamsGroup.OnGlobalSelect.AddListener(ActiveParamsGroupSelected);
                }
            }
            controllablesWereInit = true;
        }
        /// <summary>
        /// Disposes every owned controllable, grouped or not, then notifies; the collections are
        /// not cleared here.
        /// </summary>
        protected virtual void DisposeOfAllControllables() {
            foreach (var controllable in _allControllablesSet) {
                controllable.Dispose();
            }
            onControllablesChanged?.Invoke(this);
        }

        /// <summary>
        /// Fires immediately, bypassing the dirty flag.
        /// </summary>
        internal virtual void NotifyControllableVisibilityChanged() {
            onControllablesChanged.Invoke(this);
        }
        /// <summary>
        /// Flushes a deferred notification for this set only, and does nothing if none is pending.
        /// </summary>
        public virtual void NotifyControllablesChanged() {
            if (controllablesChangedNotificationDirty) {
                onControllablesChanged.Invoke(this);
                controllablesChangedNotificationDirty = false;
            }
        }
        /// <summary>
        /// Flushes this set's pending notification, then asks every top-level group to do the same
        /// through its own tree.
        /// </summary>
        public virtual void NotifyControllablesChangedHierarchical() {
            if (controllablesChangedNotificationDirty) {
                onControllablesChanged.Invoke(this);
                controllablesChangedNotificationDirty = false;
            }
            foreach (var group in _controllablesSetGroups) {
                group.NotifyControllablesChangedHierarchical();
            }
        }


        /// <summary>
        /// Counts actions in the set's direct list, AlsoAddToSet ones included; RegisterAction,
        /// DeregisterAction and the list methods keep it in step.
        /// </summary>
        protected int totalActionCount;
        public virtual int GetTotalActionCount() {
            return totalActionCount;
        }
        /// <summary>
        /// Yields lazily from the live list, so changing the list during enumeration throws.
        /// </summary>
        public virtual IEnumerable<Action> GetActions() {
            foreach (var controllable in _controllablesList) {
                if (controllable is Action action)
                    yield return action;
            }
        }
        /// <summary>
        /// Only ungrouped actions can be found by Id here; grouped ones are reached through
        /// GetControllableAtPath or through their group.
        /// </summary>
        public virtual bool HasAction(string id) {
            return _controllables.TryGetValue(id, out var controllable) && controllable is Action;
        }
        public virtual Action GetAction(string id) {
            if (_controllables.TryGetValue(id, out var controllable) && controllable is Action action)
                return action;
            return null;
        }
        /// <summary>
        /// Actions already owned are ignored. A grouped action is handed to its group, created if
        /// needed, with notification on whatever notify says. An ungrouped action joins the set's
        /// lists and either notifies now or marks the set dirty for a later Notify call.
        /// </summary>
        public virtual void RegisterAction(Action action, bool notify = true) {
            if (!_allControllablesSet.Contains(action)) {
                _allControllablesSet.Add(action);
                if (!string.IsNullOrEmpty(action.GroupName)) {
                    action.Set = this;
                    GetOrCreateGroup(action.GroupName).RegisterAction(action, true);
                }
                else {
                    action.Set = this;
                    action.Group = null;
                    _controllables.Add(action.Id, action);
                    _controllablesList.Add(action);
                    totalActionCount++;
                    if(notify)
                        onControllablesChanged?.Invoke(this);
                    else
                        controllablesChangedNotificationDirty = true;
                }
            }
        }
        /// <summary>
        /// A grouped action is removed from its group, the tree is pruned if that group reports
        /// NeedsRemoval, and then the action is disposed unless dispose is false. An ungrouped
        /// action leaves the set's lists, and the change is notified now or deferred through the
        /// dirty flag.
        /// </summary>
        public virtual void DeregisterAction(Action action, bool dispose = true, bool notify = true) {
            if (_allControllablesSet.Contains(action)) {
                _allControllablesSet.Remove(action);
                if (action.Group != null) {
                    action.Set = null;                    
                    action.Group.DeregisterAction(action, notify);
                    if (action.Group.NeedsRemoval)
                        CleanEmptyGroups();
                    if (dispose)
                        action.Dispose();
                }
                else {
                    action.Set = null;
                    _controllables.Remove(action.Id);
                    _controllablesList.Remove(action);
                    totalActionCount--;
                    if (dispose)
                        action.Dispose();
                    if (notify)
                        onControllablesChanged?.Invoke(this);
                    else
                        controllablesChangedNotificationDirty = true;
                }
            }
        }
        /// <summary>
        /// Param counterpart of totalActionCount, maintained by the same register and deregister
        /// paths.
        /// </summary>
        protected int totalParamCount;
        public virtual int GetTotalParamCount() {
            return totalParamCount;
        }
        public virtual IEnumerable<Param> GetParams() {
            foreach (var controllable in _controllablesList) {
                if (controllable is Param param)
                    yield return param;
            }
        }
        /// <summary>
        /// Param counterparts of HasAction and GetAction, limited to ungrouped params.
        /// </summary>
        public virtual bool HasParam(string id) {
            return _controllables.TryGetValue(id, out var controllable) && controllable is Param;
        }
        public virtual Param GetParam(string id) {
            if (_controllables.TryGetValue(id, out var controllable) && controllable is Param param)
                return param;
            return null;
        }
        /// <summary>
        /// Same flow as RegisterAction, for params.
        /// </summary>
        public virtual void RegisterParam(Param param, bool notify = true) {
            if (!_allControllablesSet.Contains(param)) {
                _allControllablesSet.Add(param);
                if (!string.IsNullOrEmpty(param.GroupName)) {
                    param.Set = this;
                    GetOrCreateGroup(param.GroupName).RegisterParam(param, true);
                }
                else {
                    param.Set = this;
                    param.Group = null;
                    totalParamCount++;
                    _controllables.Add(param.Id, param);
                    _controllablesList.Add(param);
                    if(notify)
                        onControllablesChanged?.Invoke(this);
                    else
                        controllablesChangedNotificationDirty = true;
                }
            }
        }
        /// <summary>
        /// Like DeregisterAction, except that the group is always told to notify, and an ungrouped
        /// param is removed only when its Id is in the dictionary.
        /// </summary>
        public virtual void DeregisterParam(Param param, bool dispose = true, bool notify = true) {
            if (_allControllablesSet.Contains(param)) {
                _allControllablesSet.Remove(param);
                if (param.Group != null) {
                    param.Set = null;
                    param.Group.DeregisterParam(param, true);
                    if(param.Group.NeedsRemoval)
                        CleanEmptyGroups();
                    if (dispose)
                        param.Dispose();
                }
                else if (_controllables.ContainsKey(param.Id)) {
                    param.Set = null;
                    totalParamCount--;
                    _controllables.Remove(param.Id);
                    _controllablesList.Remove(param);
                    if (dispose)
                        param.Dispose();
                    if (notify)
                        onControllablesChanged?.Invoke(this);
                    else
                        controllablesChangedNotificationDirty = true;
                }
            }
        }
        /// <summary>
        /// Awake is public, so if another script calls it first, Unity's own later call does
        /// nothing and setup runs once.
        /// </summary>
        protected bool awakeCalled;
        /// <summary>
        /// The id is defaulted to the GameObject name before setup, so the id param built in
        /// SetupControllables starts from the resolved id. The container search runs before any
        /// controllables or groups exist.
        /// </summary>
        public virtual void Awake() {
            if(!awakeCalled) {
                awakeCalled = true;
                if (string.IsNullOrEmpty(_id))
                    _id = name;
                SearchForContainer();
                SetupControllables();
            }
        }
        /// <summary>
        /// _onDisposed fires from OnDestroy; the interactive pair brackets DisposeInteractive.
        /// </summary>
        protected UnityEvent<ControllablesSet> _onDisposed = new UnityEvent<ControllablesSet>();
        protected UnityEvent<ControllablesSet> _onBeginDisposeInteractive = new UnityEvent<ControllablesSet>();
        protected UnityEvent<ControllablesSet> _onEndDisposeInteractive = new UnityEvent<ControllablesSet>();
        public UnityEvent<ControllablesSet> OnDisposed => _onDisposed;
        public UnityEvent<ControllablesSet> OnBeginDisposeInteractive => _onBeginDisposeInteractive;
        public UnityEvent<ControllablesSet> OnEndDisposeInteractive => _onEndDisposeInteractive;
        /// <summary>
        /// Unity's Destroy takes effect at the end of the frame, so OnDestroy and OnDisposed run
        /// later, not during this call.
        /// </summary>
        public virtual void Dispose() {
            Destroy(gameObject);
        }
        /// <summary>
        /// Because destruction is deferred, OnEndDisposeInteractive fires while the object still
        /// exists, before OnDestroy.
        /// </summary>
        public virtual void DisposeInteractive() {
            _onBeginDisposeInteractive.Invoke(this);
            Dispose();
            _onEndDisposeInteractive.Invoke(this);
        }
        /// <summary>
        /// Clears the coroutine handle so the next Highlight starts a fresh fade. It also resets
        /// the highlight images to zero and clears each group's highlight coroutine.
        /// </summary>
        protected virtual void OnDisable() {
            _highlightCoroutine = null;
            _highlightLevel = 0;
            UIUtils.SetHighlightImagesValue(_highlightImages, _highlightLevel);
            foreach(var controllablesSetGroup in _controllablesSetGroups) {
                controllablesSetGroup.ClearHighlightCoroutine();
            }
        }
        /// <summary>
        /// Clearing Container first deregisters this set from its container. Every owned
        /// controllable is then disposed, and OnDisposed is raised last.
        /// </summary>
        protected virtual void OnDestroy() {
            Container = null;
            DisposeOfAllControllables();
            _onDisposed.Invoke(this);
        }
    }
}
