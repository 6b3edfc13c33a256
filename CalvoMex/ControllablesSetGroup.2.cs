/*
 * Keeps one node of a tree of groups under a ControllablesSet: a keyed, ordered collection of
 * Controllables (Params and Actions), a list of child groups, cached path strings pushed into
 * registered TMP_Text labels, and highlight and selection state. Each group starts with nine base
 * controllables made in InitBaseControllables; PrepareForRebuild empties the collections,
 * RebuildControllablesFrom fills them again with the base ones first, and RemoveEmptyGroups then
 * prunes and disposes groups left with nothing. Path recalculation, highlight clearing, JSON store
 * and restore, active-param collection and change notification all recurse from a group into its
 * children. A static field holds the one globally selected group for all instances and deselects
 * the previous holder whenever it changes, while Dispose runs when the owning set raises
 * OnDisposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

namespace CalvoMex
{
    public class ControllablesSetGroup
    {
        /// <summary>
        /// The getter reads the id param. The setter acts only when the group has a set: if another
        /// group in the set's ControllablesSetGroups already uses the value, it logs a warning and
        /// keeps the old id. Otherwise it writes the id and recomputes paths.
        /// </summary>
        public virtual string Id
        {
            get
            {
                return _idParam.Value;
            }
            set
            {
                // With no owning set the new value is dropped without a warning.
                if (ControllablesSet != null)
                {
                    foreach (ControllablesSetGroup group in ControllablesSet.ControllablesSetGroups)
                    {
                        if (group != this && group.Id == value)
                        {
                            Debug.LogWarning("ControllablesSetGroup Id "+value+" is not unique within ControllablesSet "+ControllablesSet.Id);
                            return;
                        }
                    }
                    // The id param is made with SetAlwaysLocked in InitBaseControllables, so the
                    // write is wrapped in a temporary unlock that is cleared straight after.
                    _idParam.SetTempUnlock();
                    _idParam.Value = value;
                    _idParam.ClearTempUnlock();
                    // Paths of this group and of every descendant embed this Id, so they all have
                    // to be rebuilt.
                    HierarchyChanged();
                }
            }
        }

        /// <summary>
        /// The label follows the id param's value, so it updates whenever Id is changed through the
        /// setter.
        /// </summary>
        public virtual void RegisterIdText(TMP_Text text)
        {
            _idParam.RegisterValueText(text);
        }

        public virtual void DeregisterIdText(TMP_Text text)
        {
            _idParam.DeregisterValueText(text);
        }

        protected ParamString _idParam;

        /// <summary>
        /// Assigned once in either constructor. Path, Depth, full path and highlight all read it to
        /// anchor a top-level group or to host its coroutine.
        /// </summary>
        public ControllablesSet ControllablesSet { get; protected set; }

        /// <summary>
        /// Parent group. It stays null for groups made with the two-argument constructor, and those
        /// take their path and depth from ControllablesSet instead.
        /// </summary>
        protected ControllablesSetGroup _containerGroup;

        public virtual ControllablesSetGroup ContainerGroup => _containerGroup;

        /// <summary>
        /// Slash-joined chain of ids, set only in the constructors: a top group "a" holds "a", and
        /// its child "b" holds "a/b".
        /// </summary>
        protected string _groupPath;

        public virtual string GroupPath => _groupPath;

        /// <summary>
        /// Order matters: this group recomputes its own strings before recursing, because each
        /// child builds its Path and FullPath from its parent's freshly cached values.
        /// </summary>
        internal virtual void HierarchyChanged()
        {
            RecalculatePath();
            RecalculateFullPath();
            foreach (ControllablesSetGroup group in _controllablesSetGroups)
            {
                group.HierarchyChanged();
            }
        }

        protected string _path;

        public virtual string Path => _path;

        /// <summary>
        /// Prefixes Id with the parent's Path, or with the set's Path for a top-level group. For
        /// example, a container Path of "S/a" and an Id of "b" give "S/a/b". The new value is
        /// pushed to the registered labels, and each controllable then resyncs its path and
        /// parent-id UI.
        /// </summary>
        protected void RecalculatePath()
        {
            if (_containerGroup != null)
            {
                _path = _containerGroup.Path + "/" + Id;
            }
            else
            {
                _path = ControllablesSet.Path + "/" + Id;
            }
            UIUtils.SetTextsValue(_pathTexts, Path);

            foreach (Controllable controllable in _controllablesList)
            {
                controllable.SyncPathUI();
                controllable.SyncParentIdUI();
            }
        }

        /// <summary>
        /// Never created in this class; RegisterText gets it by ref, so the helper can assign the
        /// set.
        /// </summary>
        protected HashSet<TMP_Text> _pathTexts;

        public virtual void RegisterPathText(TMP_Text text)
        {
            // The current Path is passed along with the label; later changes reach it through
            // SetTextsValue in RecalculatePath.
            UIUtils.RegisterText(ref _pathTexts, text, Path);
        }

        public virtual void DeregisterPathText(TMP_Text text)
        {
            UIUtils.DeregisterText(_pathTexts, text);
        }

        /// <summary>
        /// Worked out recursively on every read and not cached. With a set of Depth 0, a top-level
        /// group has Depth 1 and its child has Depth 2.
        /// </summary>
        public virtual int Depth => _containerGroup != null ? _containerGroup.Depth + 1 : ControllablesSet.Depth + 1;

        protected string _fullPathFormatted;

        public virtual string FullPathFormatted => _fullPathFormatted;

        protected string _fullPath;

        public virtual string FullPath => _fullPath;

        /// <summary>
        /// Builds two forms. _fullPath joins the levels with "/". _fullPathFormatted also puts each
        /// level on a new line, indented by one space per level of the parent's Depth. For example,
        /// a set with FullPath and FullPathFormatted "S" and Depth 0, a top group "a" and its child
        /// "b": "a" gets "S/a" and "S/\na"; "b" (parent Depth 1) gets "S/a/b" and "S/\na/\n b".
        /// </summary>
        protected void RecalculateFullPath()
        {
            if (_containerGroup != null)
            {
                string tabsString = Depth > 0 ? new String(' ', _containerGroup.Depth) : "";
                _fullPathFormatted = _containerGroup.FullPathFormatted + "/\n" + tabsString + Id;
                _fullPath = _containerGroup.FullPath + "/" + Id;
            }
            else
            {
                string tabsString = Depth > 0 ? new String(' ', ControllablesSet.Depth) : "";
                _fullPathFormatted = ControllablesSet.FullPathFormatted + "/\n" + tabsString + Id;
                _fullPath = ControllablesSet.FullPath + "/" + Id;
            }
            // Labels get the multi-line formatted form. Each controllable then resyncs its own
            // full-path UI, which is built on this group's.
            UIUtils.SetTextsValue(_fullPathTexts, _fullPathFormatted);

            foreach (Controllable controllable in _controllablesList)
            {
                controllable.SyncFullPathUI();
            }
        }

        protected HashSet<TMP_Text> _fullPathTexts;

        public virtual void RegisterFullPathText(TMP_Text text)
        {
            UIUtils.RegisterText(ref _fullPathTexts, text, _fullPathFormatted);
        }

        public virtual void DeregisterFullPathText(TMP_Text text)
        {
            UIUtils.DeregisterText(_fullPathTexts, text);
        }

        /// <summary>
        /// Forwarded from the owning set, or an empty string when there is none.
        /// </summary>
        public virtual string RealContainerUid
        {
            get
            {
                if (ControllablesSet != null)
                {
                    return ControllablesSet.RealContainerUid;
                }
                return "";
            }
        }

        /// <summary>
        /// One static event shared by all groups. RequestUIVisibility raises it with the requesting
        /// group as the argument, so any listener can find out which group asked.
        /// </summary>
        protected static UnityEvent<ControllablesSetGroup> _onRequestedUIVisibility = new UnityEvent<ControllablesSetGroup>();

        public static UnityEvent<ControllablesSetGroup> OnRequestedUIVisibility => _onRequestedUIVisibility;

        public virtual void RequestUIVisibility()
        {
            _onRequestedUIVisibility.Invoke(this);
        }

        /// <summary>
        /// Seconds since the current highlight started or was last restarted, counted in unscaled
        /// time.
        /// </summary>
        protected float _highlightTime;

        /// <summary>
        /// Current highlight strength, fading from 1 to 0 over highlightDuration, and applied to
        /// every registered highlight image.
        /// </summary>
        protected float _highlightLevel;

        /// <summary>
        /// Static and read on every coroutine frame, so a change affects all groups, including
        /// fades already running.
        /// </summary>
        public static float highlightDuration = 3f;

        protected Coroutine _highlightCoroutine;

        /// <summary>
        /// The coroutine runs on the owning set, so nothing happens without a set or while that set
        /// is not active and enabled. When a fade is already running, resetting the time restarts
        /// it from full strength without starting a second coroutine.
        /// </summary>
        public virtual void Highlight()
        {
            if (ControllablesSet != null && ControllablesSet.isActiveAndEnabled)
            {
                if (_highlightCoroutine == null)
                {
                    _highlightCoroutine = ControllablesSet.StartCoroutine(HighlightCoroutine());
                }
                else
                {
                    _highlightTime = 0;
                }
            }
        }

        /// <summary>
        /// Each frame adds Time.unscaledDeltaTime, so Time.timeScale has no effect. The level is 1
        /// - t / duration: with a duration of 3, after 1.5 s the level is 0.5. When the loop ends
        /// the level is forced to exactly 0, and the handle is cleared so the next Highlight starts
        /// a new coroutine.
        /// </summary>
        protected virtual IEnumerator HighlightCoroutine()
        {
            _highlightTime = 0;
            while (_highlightTime < highlightDuration)
            {
                _highlightTime += Time.unscaledDeltaTime;
                _highlightLevel = 1-_highlightTime/highlightDuration;
                UIUtils.SetHighlightImagesValue(_highlightImages, _highlightLevel);
                yield return null;
            }
            _highlightLevel = 0;
            UIUtils.SetHighlightImagesValue(_highlightImages, _highlightLevel);

            _highlightCoroutine = null;
        }

        protected HashSet<Image> _highlightImages;

        /// <summary>
        /// Turns the highlight off for this group and every descendant, and forgets the coroutine
        /// handle, so the next Highlight call starts a fresh coroutine rather than only resetting
        /// the time.
        /// </summary>
        internal virtual void ClearHighlightCoroutine()
        {
            _highlightCoroutine = null;
            _highlightLevel = 0;
            UIUtils.SetHighlightImagesValue(_highlightImages, _highlightLevel);

            foreach (ControllablesSetGroup group in _controllablesSetGroups)
            {
                group.ClearHighlightCoroutine();
            }
        }

        public virtual void RegisterHighlightImage(Image image)
        {
            // The current level is passed in, so an image registered mid-fade can match the other
            // images.
            UIUtils.RegisterHighlightImage(ref _highlightImages, image, _highlightLevel);
        }

        public virtual void DeregisterHighlightImage(Image image)
        {
            UIUtils.DeregisterHighlightImage(_highlightImages, image);
        }

        /// <summary>
        /// Per-instance events. _onGlobalSelect is raised by the value-change handlers before the
        /// static selection moves to this group; _onGlobalDeselect is raised from
        /// GlobalDeselectCallback when another group takes the selection or it is cleared.
        /// </summary>
        protected UnityEvent<ControllablesSetGroup> _onGlobalSelect = new UnityEvent<ControllablesSetGroup>();

        protected UnityEvent<ControllablesSetGroup> _onGlobalDeselect = new UnityEvent<ControllablesSetGroup>();

        /// <summary>
        /// The single globally selected group across every instance, or null. Only the two internal
        /// setters below change it.
        /// </summary>
        protected static ControllablesSetGroup _globalSelectedControllablesSetGroup;

        protected static UnityEvent<ControllablesSetGroup> _onGlobalSelectControllablesSetGroup = new UnityEvent<ControllablesSetGroup>();

        protected static UnityEvent<ControllablesSetGroup> _onGlobalSelectControllablesSetGroupInteractive = new UnityEvent<ControllablesSetGroup>();

        protected static UnityEvent<ControllablesSetGroup> _onGlobalSelectControllablesSetGroupNonInteractive = new UnityEvent<ControllablesSetGroup>();

        public static UnityEvent<ControllablesSetGroup> OnGlobalSelectControllablesSetGroup => _onGlobalSelectControllablesSetGroup;

        public static UnityEvent<ControllablesSetGroup> OnGlobalSelectControllablesSetGroupInteractive => _onGlobalSelectControllablesSetGroupInteractive;

        public static UnityEvent<ControllablesSetGroup> OnGlobalSelectControllablesSetGroupNonInteractive => _onGlobalSelectControllablesSetGroupNonInteractive;

        /// <summary>
        /// Does nothing if the value is unchanged. Otherwise it deselects the previous holder,
        /// stores the new one, and raises the general event followed by the non-interactive event.
        /// Setting null clears the selection and still raises both events with null.
        /// </summary>
        public static ControllablesSetGroup GlobalSelectedControllablesSetGroup
        {
            get { return _globalSelectedControllablesSetGroup; }
            internal set
            {
                if (_globalSelectedControllablesSetGroup != value)
                {
                    if (_globalSelectedControllablesSetGroup != null)
                    {
                        _globalSelectedControllablesSetGroup.GlobalDeselectCallback();
                    }
                    _globalSelectedControllablesSetGroup = value;
                    _onGlobalSelectControllablesSetGroup.Invoke(_globalSelectedControllablesSetGroup);
                    _onGlobalSelectControllablesSetGroupNonInteractive.Invoke(_globalSelectedControllablesSetGroup);
                }
            }
        }

        /// <summary>
        /// Same switch as GlobalSelectedControllablesSetGroup, except that after the general event
        /// it raises the interactive event instead of the non-interactive one. Both properties
        /// share one backing field.
        /// </summary>
        public static ControllablesSetGroup GlobalSelectedControllablesSetGroupInteractive
        {
            get { return _globalSelectedControllablesSetGroup; }
            internal set
            {
                if (_globalSelectedControllablesSetGroup != value)
                {
                    if (_globalSelectedControllablesSetGroup != null)
                    {
                        _globalSelectedControllablesSetGroup.GlobalDeselectCallback();
                    }
                    _globalSelectedControllablesSetGroup = value;
                    _onGlobalSelectControllablesSetGroup.Invoke(_globalSelectedControllablesSetGroup);
                    _onGlobalSelectControllablesSetGroupInteractive.Invoke(_globalSelectedControllablesSetGroup);
                }
            }
        }

        public UnityEvent<ControllablesSetGroup> OnGlobalSelect => _onGlobalSelect;

        public UnityEvent<ControllablesSetGroup> OnGlobalDeselect => _onGlobalDeselect;

        protected ParamBool _globalSelectedParam;

        /// <summary>
        /// Listener on the param's non-interactive change. On true it raises this group's
        /// OnGlobalSelect and then takes the static selection, which deselects the previous holder.
        /// On false it clears the static selection.
        /// </summary>
        protected virtual void OnGlobalSelectedValueChanged(ParamBool paramBool)
        {
            if (paramBool.Value)
            {
                _onGlobalSelect.Invoke(this);
                GlobalSelectedControllablesSetGroup = this;
            }
            else
            {
                GlobalSelectedControllablesSetGroup = null;
            }
        }

        /// <summary>
        /// Interactive twin of OnGlobalSelectedValueChanged, which routes through the interactive
        /// static setter so the interactive event fires.
        /// </summary>
        protected virtual void OnGlobalSelectedValueChangedInteractive(ParamBool paramBool)
        {
            if (paramBool.Value)
            {
                _onGlobalSelect.Invoke(this);
                GlobalSelectedControllablesSetGroupInteractive = this;
            }
            else
            {
                GlobalSelectedControllablesSetGroupInteractive = null;
            }
        }

        /// <summary>
        /// Writes go through the param, whose non-interactive change listener, added in
        /// InitBaseControllables, updates the static selection.
        /// </summary>
        public virtual bool GlobalSelected
        {
            get
            {
                return _globalSelectedParam.Value;
            }
            set
            {
                _globalSelectedParam.Value = value;
            }
        }

        /// <summary>
        /// Writes through ValueInteractive, so the param's interactive listener,
        /// OnGlobalSelectedValueChangedInteractive, handles the change.
        /// </summary>
        public virtual bool GlobalSelectedInteractive
        {
            get
            {
                return _globalSelectedParam.ValueInteractive;
            }
            set
            {
                _globalSelectedParam.ValueInteractive = value;
            }
        }

        /// <summary>
        /// Called by the static setters on the group losing the selection. ValueNoCallback is used
        /// instead of Value so the change handlers above, which assign the static selection
        /// themselves, are not entered again while it is being switched.
        /// </summary>
        protected virtual void GlobalDeselectCallback()
        {
            _globalSelectedParam.ValueNoCallback = false;
            _onGlobalDeselect.Invoke(this);
        }

        /// <summary>
        /// The toggle is bound to the same param that GlobalSelected reads and writes.
        /// </summary>
        public virtual void RegisterGlobalSelectedToggle(Toggle toggle)
        {
            _globalSelectedParam.RegisterValueToggle(toggle);
        }

        public virtual void DeregisterGlobalSelectedToggle(Toggle toggle)
        {
            _globalSelectedParam.DeregisterValueToggle(toggle);
        }

        public virtual void RegisterGlobalSelectedIndicator(RectTransform indicator)
        {
            _globalSelectedParam.RegisterValueIndicator(indicator);
        }

        public virtual void DeregisterGlobalSelectedIndicator(RectTransform indicator)
        {
            _globalSelectedParam.DeregisterValueIndicator(indicator);
        }

        /// <summary>
        /// Created in InitBaseControllables. Their trigger listeners call GlobalSelect,
        /// GlobalDeselect and ToggleGlobalSelect, or their Interactive forms.
        /// </summary>
        protected Action _globalSelectAction;

        protected Action _globalDeselectAction;

        protected Action _globalToggleSelectAction;

        public virtual void GlobalSelect()
        {
            GlobalSelected = true;
        }

        public virtual void GlobalSelectInteractive()
        {
            GlobalSelectedInteractive = true;
        }

        public virtual void GlobalSelect(Action action)
        {
            GlobalSelected = true;
        }

        public virtual void GlobalSelectInteractive(Action action)
        {
            GlobalSelectedInteractive = true;
        }

        public virtual void GlobalDeselect()
        {
            GlobalSelected = false;
        }

        public virtual void GlobalDeselectInteractive()
        {
            GlobalSelectedInteractive = false;
        }

        public virtual void GlobalDeselect(Action action)
        {
            GlobalSelected = false;
        }

        public virtual void GlobalDeselectInteractive(Action action)
        {
            GlobalSelectedInteractive = false;
        }

        /// <summary>
        /// Flips the param's current value through the non-interactive path.
        /// </summary>
        public virtual void ToggleGlobalSelect()
        {
            GlobalSelected = !_globalSelectedParam.Value;
        }

        /// <summary>
        /// The new value is the opposite of the param's Value, written through the interactive
        /// path.
        /// </summary>
        public virtual void ToggleGlobalSelectInteractive()
        {
            GlobalSelectedInteractive = !_globalSelectedParam.Value;
        }

        public virtual void ToggleGlobalSelect(Action action)
        {
            GlobalSelected = !_globalSelectedParam.Value;
        }

        public virtual void ToggleGlobalSelectInteractive(Action action)
        {
            GlobalSelectedInteractive = !_globalSelectedParam.Value;
        }


        /// <summary>
        /// Binds the button to the global-select Action, whose trigger listeners call GlobalSelect
        /// or GlobalSelectInteractive.
        /// </summary>
        public virtual void RegisterGlobalSelectButton(Button button)
        {
            _globalSelectAction.RegisterTriggerButton(button);
        }

        public virtual void DeregisterGlobalSelectButton(Button button)
        {
            _globalSelectAction.DeregisterTriggerButton(button);
        }

        public virtual void RegisterGlobalDeselectButton(Button button)
        {
            _globalDeselectAction.RegisterTriggerButton(button);
        }

        public virtual void DeregisterGlobalDeselectButton(Button button)
        {
            _globalDeselectAction.DeregisterTriggerButton(button);
        }

        public virtual void RegisterToggleGlobalSelectButton(Button button)
        {
            _globalToggleSelectAction.RegisterTriggerButton(button);
        }

        public virtual void DeregisterToggleGlobalSelectButton(Button button)
        {
            _globalToggleSelectAction.DeregisterTriggerButton(button);
        }

        /// <summary>
        /// Local selection has no static holder: nothing in this class deselects other groups when
        /// one group is selected.
        /// </summary>
        protected UnityEvent<ControllablesSetGroup> _onSelect = new UnityEvent<ControllablesSetGroup>();

        protected UnityEvent<ControllablesSetGroup> _onDeselect = new UnityEvent<ControllablesSetGroup>();

        public UnityEvent<ControllablesSetGroup> OnSelect => _onSelect;
        
        public UnityEvent<ControllablesSetGroup> OnDeselect => _onDeselect;

        protected ParamBool _selectedParam;

        /// <summary>
        /// Registered on the selected param's OnValueChanged; raises OnSelect or OnDeselect
        /// according to the new value.
        /// </summary>
        protected virtual void OnSelectedValueChanged(ParamBool paramBool)
        {
            if (paramBool.Value)
            {
                _onSelect.Invoke(this);
            }
            else
            {
                _onDeselect.Invoke(this);
            }
        }

        public virtual bool Selected
        {
            get
            {
                return _selectedParam.Value;
            }
            set
            {
                _selectedParam.Value = value;
            }
        }

        public virtual void RegisterSelectedToggle(Toggle toggle)
        {
            _selectedParam.RegisterValueToggle(toggle);
        }

        public virtual void DeregisterSelectedToggle(Toggle toggle)
        {
            _selectedParam.DeregisterValueToggle(toggle);
        }

        public virtual void RegisterSelectedIndicator(RectTransform indicator)
        {
            _selectedParam.RegisterValueIndicator(indicator);
        }

        public virtual void DeregisterSelectedIndicator(RectTransform indicator)
        {
            _selectedParam.DeregisterValueIndicator(indicator);
        }

        protected Action _selectAction;

        protected Action _deselectAction;

        protected Action _toggleSelectAction;


        public virtual void Select()
        {
            Selected = true;
        }


        public virtual void Select(Action action)
        {
            Selected = true;
        }


        public virtual void Deselect()
        {
            Selected = false;
        }


        public virtual void Deselect(Action action)
        {
            Selected = false;
        }


        /// <summary>
        /// Flips the selected param's current value.
        /// </summary>
        public virtual void ToggleSelect()
        {
            Selected = !_selectedParam.Value;
        }

        public virtual void ToggleSelect(Action action)
        {
            Selected = !_selectedParam.Value;
        }

        /// <summary>
        /// Binds the button to the select Action, whose OnTriggered listener calls Select.
        /// </summary>
        public virtual void RegisterSelectButton(Button button)
        {
            _selectAction.RegisterTriggerButton(button);
        }

        public virtual void DeregisterSelectButton(Button button)
        {
            _selectAction.DeregisterTriggerButton(button);
        }

        public virtual void RegisterDeselectButton(Button button)
        {
            _deselectAction.RegisterTriggerButton(button);
        }

        public virtual void DeregisterDeselectButton(Button button)
        {
            _deselectAction.DeregisterTriggerButton(button);
        }

        public virtual void RegisterToggleSelectButton(Button button)
        {
            _toggleSelectAction.RegisterTriggerButton(button);
        }

        public virtual void DeregisterToggleSelectButton(Button button)
        {
            _toggleSelectAction.DeregisterTriggerButton(button);
        }

        /// <summary>
        /// True from RebuildControllablesFrom until the next PrepareForRebuild; NeedsRemoval reads
        /// it.
        /// </summary>
        private bool wasBuilt = false;

        /// <summary>
        /// Writes "id" and a "params" object into jc. Each storable Param that is not an alt-group
        /// controllable adds its StoreJSON result under its own Id when that result is non-null.
        /// The method returns true only if at least one param wrote something, so the id alone does
        /// not count as content.
        /// </summary>
        protected virtual bool StoreJSONInternal(UltimateUtilities.JSONClass jc, BooleanExpression tagMatchExpression, bool forceStore)
        {
            bool jcHasContent = false;
            jc["id"] = Id;

            UltimateUtilities.JSONClass paramsJC = new UltimateUtilities.JSONClass();
            jc["params"] = paramsJC;
            foreach (Controllable controllable in _controllablesList)
            {
                Param param = controllable as Param;
                if (param != null && param.isStorable && !_altGroupControllables.Contains(controllable))
                {
                    UltimateUtilities.JSONClass paramJC = param.StoreJSON(tagMatchExpression, forceStore);
                    if (paramJC != null)
                    {
                        jcHasContent = true;
                        paramsJC[param.Id] = paramJC;
                    }
                }
            }
            
            return jcHasContent;
        }

        /// <summary>
        /// Stores flat: this group and every descendant write into the same groupsJC, each keyed by
        /// its own Id, so a group "a" with a child "b" gives {"a": {...}, "b": {...}} rather than
        /// nesting. A group with no content gets no entry. The result is true if this group or any
        /// descendant stored something.
        /// </summary>
        public virtual bool StoreJSON(UltimateUtilities.JSONClass groupsJC, BooleanExpression tagMatchExpression = null, bool forceStore = false)
        {
            bool jcHasContent = false;
            UltimateUtilities.JSONClass jc = new UltimateUtilities.JSONClass();
            jcHasContent = StoreJSONInternal(jc, tagMatchExpression, forceStore);
            if (jcHasContent)
            {
                groupsJC[Id] = jc;
            }

            if (_controllablesSetGroups.Count > 0)
            {
                foreach (ControllablesSetGroup group in _controllablesSetGroups)
                {
                    if (group.StoreJSON(groupsJC, tagMatchExpression, forceStore))
                    {
                        jcHasContent = true;
                    }
                }
            }
            return jcHasContent;
        }

        /// <summary>
        /// Looks up this group's Id in the same flat groupsJC that StoreJSON fills. Each
        /// restorable, non-alt Param gets its own sub-object, or null if it has none. With
        /// setMissingToDefault the params are still visited when the group or param entry is
        /// missing. Child groups always get the whole groupsJC, whether or not this group had an
        /// entry.
        /// </summary>
        public virtual void RestoreFromJSON(UltimateUtilities.JSONClass groupsJC, BooleanExpression tagMatchExpression = null, bool setMissingToDefault = true, Param.RestoreTime restoreTime = Param.RestoreTime.Normal)
        {
            UltimateUtilities.JSONClass jc = null;
            if (groupsJC != null && groupsJC.HasKey(Id))
            {
                jc = groupsJC[Id].AsObject;
            }
            // Without an entry for this group and without setMissingToDefault, this group's params
            // are left untouched, but the children below are still restored.
            if (jc != null || setMissingToDefault)
            {
                UltimateUtilities.JSONClass paramsJC = null;
                if (jc != null && jc.HasKey("params"))
                {
                    paramsJC = jc["params"].AsObject;
                }

                if (paramsJC != null || setMissingToDefault)
                {
                    foreach (Controllable controllable in _controllablesList)
                    {
                        Param param = controllable as Param;
                        if (param != null && param.isRestorable && !_altGroupControllables.Contains(controllable))
                        {
                            UltimateUtilities.JSONClass paramJC = null;
                            if (paramsJC != null && paramsJC.HasKey(param.Id))
                            {
                                paramJC = paramsJC[param.Id].AsObject;
                            }
                            // Each call runs exactly one phase (early, normal or late) for every
                            // param. Callers wanting all three have to call this method three
                            // times.
                            if (restoreTime == Param.RestoreTime.Early)
                            {
                                param.EarlyRestoreFromJSON(paramJC, tagMatchExpression, setMissingToDefault);
                            }
                            else if (restoreTime == Param.RestoreTime.Normal)
                            {
                                param.RestoreFromJSON(paramJC, tagMatchExpression, setMissingToDefault);
                            }
                            else if (restoreTime == Param.RestoreTime.Late)
                            {
                                param.LateRestoreFromJSON(paramJC, tagMatchExpression, setMissingToDefault);
                            }
                        }
                    }
                }
            }
            if (_controllablesSetGroups.Count > 0)
            {
                foreach (ControllablesSetGroup group in _controllablesSetGroups)
                {
                    group.RestoreFromJSON(groupsJC, tagMatchExpression, setMissingToDefault, restoreTime);
                }
            }
        }

        public virtual IEnumerable<ControllablesSetGroup> ControllableSetGroups => _controllablesSetGroups;

        public virtual int ControllableSetGroupsCount => _controllablesSetGroups.Count;

        protected List<ControllablesSetGroup> _controllablesSetGroups = new List<ControllablesSetGroup>();

        /// <summary>
        /// Splits on '/' and matches only the first segment against direct children by Id, then
        /// recurses with the rest. For example, "a/b/c" finds child "a" and calls
        /// a.GetGroup("b/c"). A missing segment at any level returns null.
        /// </summary>
        internal virtual ControllablesSetGroup GetGroup(string groupName)
        {
            string[] path = groupName.Split('/');
            ControllablesSetGroup c = null;
            foreach (ControllablesSetGroup group in _controllablesSetGroups)
            {
                if (group.Id == path[0])
                {
                    c = group;
                    break;
                }
            }

            if (c == null)
            {
                return null;
            }
            else
            {
                if (path.Length > 1)
                {
                    string newGroupName = String.Join("/", path, 1, path.Length-1);
                    return c.GetGroup(newGroupName);
                }
                return c;
            }
        }

        /// <summary>
        /// Walks the path like GetGroup, but creates any missing segment as a new child with this
        /// group as its container, and returns the deepest group. The index is passed down but only
        /// used where the last segment is created. For example, "a/b" with index 0 appends "a" if
        /// it is missing, then inserts "b" at position 0 in a's list. If the last segment already
        /// exists, the index is ignored.
        /// </summary>
        internal virtual ControllablesSetGroup CreateGroup(string groupName, int index = -1)
        {
            string[] path = groupName.Split('/');
            ControllablesSetGroup c = null;
            foreach (ControllablesSetGroup group in _controllablesSetGroups)
            {
                if (group.Id == path[0])
                {
                    c = group;
                    break;
                }
            }

            if (c == null)
            {
                // The three-argument constructor builds the paths from this group, so the child's
                // strings are correct before it is added to the list.
                c = new ControllablesSetGroup(ControllablesSet, path[0], this);

                if (index != -1 && path.Length == 1)
                {
                    _controllablesSetGroups.Insert(index, c);
                }
                else
                {
                    _controllablesSetGroups.Add(c);
                }
            }

            if (path.Length > 1)
            {
                string newGroupName = String.Join("/", path, 1, path.Length-1);
                return c.CreateGroup(newGroupName, index);
            }
            return c;
        }

        /// <summary>
        /// Sorts by Id with string.CompareTo, which is culture-sensitive, and then sorts each
        /// subtree the same way.
        /// </summary>
        public virtual void SortGroups()
        {
            _controllablesSetGroups.Sort((a,b)=>{return(a.Id.CompareTo(b.Id));});
            foreach (ControllablesSetGroup group in _controllablesSetGroups)
            {
                group.SortGroups();
            }
        }

        public bool IsActiveParamGroup { get; internal set; } = false;

        /// <summary>
        /// Appends, depth first, this group's params and then its descendants' params to the
        /// caller's list. A param is added only if it is not a base or alt-group controllable, is
        /// storable, and reports NotDefaultValue. The list is only appended to, never cleared.
        /// </summary>
        internal virtual void RefreshActiveParams(List<Controllable> activeControllables)
        {
            foreach (Controllable controllable in _controllablesList)
            {
                if (!_baseControllablesSet.Contains(controllable) &&
                    !_altGroupControllables.Contains(controllable))
                {
                    Param param = controllable as Param;
                    if (param != null && param.NotDefaultValue && param.isStorable)
                    {
                        activeControllables.Add(param);
                    }
                }
            }

            foreach (ControllablesSetGroup group in _controllablesSetGroups)
            {
                group.RefreshActiveParams(activeControllables);
            }
        }

        /// <summary>
        /// Counts the whole list, including base and alt-group controllables.
        /// </summary>
        public virtual int GetTotalControllableCount()
        {
            return _controllablesList.Count;
        }

        public virtual IEnumerable<Controllable> GetControllables()
        {
            return _controllablesList;
        }

        public virtual int IndexOf(Controllable controllable)
        {
            return _controllablesList.IndexOf(controllable);
        }


        /// <summary>
        /// Searches only the id dictionary. Alt-group controllables are in the list but not in the
        /// dictionary, so lookups by id never find them.
        /// </summary>
        public bool HasControllableWithId(string id)
        {
            return _controllables.ContainsKey(id);
        }

        /// <summary>
        /// Requires the very same instance to be stored under its id; a different controllable with
        /// an equal id gives false.
        /// </summary>
        public bool HasControllable(Controllable controllable)
        {
            Controllable foundControllable;
            return _controllables.TryGetValue(controllable.Id, out foundControllable) && foundControllable == controllable;
        }

        public Controllable GetControllable(string id)
        {
            Controllable controllable;
            if (_controllables.TryGetValue(id, out controllable))
            {
                return controllable;
            }
            return null;
        }

        /// <summary>
        /// An out-of-range index returns null instead of throwing.
        /// </summary>
        public Controllable GetControllable(int index)
        {
            if (index >=0 && index < _controllablesList.Count)
            {
                return _controllablesList[index];
            }
            return null;
        }

        /// <summary>
        /// Maps id to controllable for base, rebuilt and registered controllables. Ids must be
        /// unique here, because Dictionary.Add throws ArgumentException on a duplicate key.
        /// </summary>
        protected Dictionary<string, Controllable> _controllables = new Dictionary<string, Controllable>();

        /// <summary>
        /// Ordered view used for iteration and indexing. It holds everything in _controllables in
        /// insertion order, plus the alt-group controllables.
        /// </summary>
        protected List<Controllable> _controllablesList = new List<Controllable>();

        /// <summary>
        /// Controllables listed here without belonging to this group: they are left out of storing,
        /// restoring and active-param collection, and never get Group or Set changed by this class.
        /// </summary>
        protected HashSet<Controllable> _altGroupControllables = new HashSet<Controllable>();

        protected UnityEvent<ControllablesSetGroup> onControllablesChanged = new UnityEvent<ControllablesSetGroup>();
        public virtual UnityEvent<ControllablesSetGroup> OnControllablesChanged => onControllablesChanged;

        /// <summary>
        /// Filled once by InitBaseControllables and added again at the head of every rebuild, so
        /// they survive PrepareForRebuild. The HashSet copy gives constant-time membership tests.
        /// </summary>
        protected List<Controllable> _baseControllables = new List<Controllable>();
        protected HashSet<Controllable> _baseControllablesSet = new HashSet<Controllable>();

        /// <summary>
        /// Only Params and Actions are counted, base and alt-group ones included; any other
        /// Controllable kind adds to neither count.
        /// </summary>
        protected int totalActionCount = 0, totalParamCount = 0;

        /// <summary>
        /// Detaches every owned controllable, base ones included, by clearing Group and Set;
        /// alt-group controllables keep theirs because this group never set them. It then empties
        /// all three collections and the counts, clears wasBuilt, and recurses. Child groups stay
        /// in the list until RemoveEmptyGroups prunes them.
        /// </summary>
        internal virtual void PrepareForRebuild()
        {
            foreach (Controllable controllable in _controllablesList)
            {
                if (!_altGroupControllables.Contains(controllable))
                {
                    controllable.Group = null;
                    controllable.Set = null;
                }
            }
            _controllables.Clear();
            _controllablesList.Clear();
            _altGroupControllables.Clear();
            totalActionCount = 0;
            totalParamCount = 0;
            wasBuilt = false;

            foreach (ControllablesSetGroup group in _controllablesSetGroups)
            {
                group.PrepareForRebuild();
            }
        }

        /// <summary>
        /// Assigns each controllable to this group and set and counts it. A duplicate id throws
        /// from Dictionary.Add, leaving the list partly filled.
        /// </summary>
        protected void AddControllablesFromList(List<Controllable> controllables)
        {
            foreach (Controllable controllable in controllables)
            {
                _controllables.Add(controllable.Id, controllable);
                _controllablesList.Add(controllable);
                
                controllable.Group = this;
                controllable.Set = ControllablesSet;

                if (controllable is Param)
                {
                    totalParamCount++;
                }
                else if (controllable is Action)
                {
                    totalActionCount++;
                }
            }
        }

        /// <summary>
        /// Alt-group entries join only the list and the marker set, so lookups by id never find
        /// them, though they still add to the counts.
        /// </summary>
        protected void AddAltGroupControllablesFromList(List<Controllable> controllables)
        {
            foreach (Controllable controllable in controllables)
            {
                _controllablesList.Add(controllable);
                _altGroupControllables.Add(controllable);

                if (controllable is Param)
                {
                    totalParamCount++;
                }
                else if (controllable is Action)
                {
                    totalActionCount++;
                }
            }
        }

        /// <summary>
        /// Base controllables go first, then the optional new list, then the optional alt-group
        /// list; this order is what GetControllables, IndexOf and GetControllable(int) see.
        /// OnControllablesChanged fires once at the end, not for each item.
        /// </summary>
        internal virtual void RebuildControllablesFrom(List<Controllable> newControllablesList, List<Controllable> newAltGroupControllablesList)
        {
            wasBuilt = true;

            AddControllablesFromList(_baseControllables);
            if (newControllablesList != null)
            {
                AddControllablesFromList(newControllablesList);
            }
            if (newAltGroupControllablesList != null)
            {
                AddAltGroupControllablesFromList(newAltGroupControllablesList);
            }

            onControllablesChanged.Invoke(this);
        }

        /// <summary>
        /// Must run after ControllablesSet is assigned, because the id param is built with it. It
        /// creates nine base controllables: the id param, the global-selected and selected params,
        /// and six actions. Both selection params are neither storable nor restorable, so selection
        /// never enters saved JSON.
        /// </summary>
        protected void InitBaseControllables(string id)
        {
            _idParam = new ParamString(ControllablesSet, "id", "id", "Id", id, "", Controllable.LevelOption.Basic);
            _idParam.isStorable = false;
            _idParam.isRestorable = false;
            _idParam.SetNeverInteractable();
            _idParam.SetAlwaysLocked();
            _baseControllables.Add(_idParam);
            _baseControllablesSet.Add(_idParam);
            
            // Interactive and non-interactive changes get separate listeners, so each path can
            // raise its own static selection event.
            _globalSelectedParam = new ParamBool("globalSelected", "globalSelected", "Global Selected", false, Controllable.LevelOption.Advanced);
            _globalSelectedParam.isStorable = false;
            _globalSelectedParam.isRestorable = false;
            _globalSelectedParam.useCustomInteractiveUndo = true;
            _globalSelectedParam.OnValueChangedNonInteractive.AddListener(OnGlobalSelectedValueChanged);
            _globalSelectedParam.OnValueChangedInteractive.AddListener(OnGlobalSelectedValueChangedInteractive);
            _globalSelectedParam.Visible = false;
            _baseControllables.Add(_globalSelectedParam);
            _baseControllablesSet.Add(_globalSelectedParam);

            _globalSelectAction = new Action("globalSelect", "globalSelect", "Global Select", Controllable.LevelOption.Advanced);
            _globalSelectAction.useCustomInteractiveUndo = true;
            _globalSelectAction.OnTriggeredNonInteractive.AddListener(GlobalSelect);
            _globalSelectAction.OnTriggeredInteractive.AddListener(GlobalSelectInteractive);
            _baseControllables.Add(_globalSelectAction);
            _baseControllablesSet.Add(_globalSelectAction);

            _globalDeselectAction = new Action("globalDeselect", "globalDeselect", "Global Deselect", Controllable.LevelOption.Advanced);
            _globalDeselectAction.useCustomInteractiveUndo = true;
            _globalDeselectAction.OnTriggeredNonInteractive.AddListener(GlobalDeselect);
            _globalDeselectAction.OnTriggeredInteractive.AddListener(GlobalDeselectInteractive);
            _globalDeselectAction.Visible = false;
            _baseControllables.Add(_globalDeselectAction);
            _baseControllablesSet.Add(_globalDeselectAction);

            _globalToggleSelectAction = new Action("globalToggleSelect", "globalToggleSelect", "Global Toggle Select", Controllable.LevelOption.Advanced);
            _globalToggleSelectAction.useCustomInteractiveUndo = true;
            _globalToggleSelectAction.OnTriggeredNonInteractive.AddListener(ToggleGlobalSelect);
            _globalToggleSelectAction.OnTriggeredInteractive.AddListener(ToggleGlobalSelectInteractive);
            _baseControllables.Add(_globalToggleSelectAction);
            _baseControllablesSet.Add(_globalToggleSelectAction);

            // Unlike the global param, this one uses the plain OnValueChanged, so the same handler
            // serves every kind of change.
            _selectedParam = new ParamBool("selected", "selected", "Selected", false, Controllable.LevelOption.Advanced);
            _selectedParam.OnValueChanged.AddListener(OnSelectedValueChanged);
            _selectedParam.isStorable = false;
            _selectedParam.isRestorable = false;
            _selectedParam.Visible = false;
            _baseControllables.Add(_selectedParam);
            _baseControllablesSet.Add(_selectedParam);

            _selectAction = new Action("select", "select", "Select", Controllable.LevelOption.Advanced);
            _selectAction.OnTriggered.AddListener(Select);
            _selectAction.Visible = false;
            _baseControllables.Add(_selectAction);
            _baseControllablesSet.Add(_selectAction);

            _deselectAction = new Action("deselect", "deselect", "Deselect", Controllable.LevelOption.Advanced);
            _deselectAction.OnTriggered.AddListener(Deselect);
            _deselectAction.Visible = false;
            _baseControllables.Add(_deselectAction);
            _baseControllablesSet.Add(_deselectAction);

            _toggleSelectAction = new Action("toggleSelect", "toggleSelect", "Toggle Select", Controllable.LevelOption.Advanced);
            _toggleSelectAction.OnTriggered.AddListener(ToggleSelect);
            _toggleSelectAction.Visible = false;
            _baseControllables.Add(_toggleSelectAction);
            _baseControllablesSet.Add(_toggleSelectAction);
        }

        /// <summary>
        /// True when there are no child groups and either the group was never built or it was built
        /// with nothing beyond its base controllables. For example, after a rebuild with only the 9
        /// base controllables, 9 - 9 = 0, so it is true. Alt-group entries are in the list, so they
        /// keep a group alive.
        /// </summary>
        internal virtual bool NeedsRemoval
        {
            get
            {
                return ((!wasBuilt || _controllablesList.Count - _baseControllables.Count == 0)
                    && _controllablesSetGroups.Count == 0);
            }
        }
        protected List<ControllablesSetGroup> removeList = new List<ControllablesSetGroup>();

        /// <summary>
        /// Works post-order: children decide first, and those returning true are collected and only
        /// removed after the loop, because removing from a List during foreach throws. This group
        /// disposes itself and returns true only when no child survived and its list is empty. A
        /// group that was rebuilt still holds its base controllables, so only groups left cleared
        /// by PrepareForRebuild qualify. aGroupWasRemoved is only ever set to true, at any depth.
        /// </summary>
        internal virtual bool RemoveEmptyGroups(ref bool aGroupWasRemoved)
        {
            bool hasContent = false;
            removeList.Clear();

            foreach (ControllablesSetGroup childGroup in _controllablesSetGroups)
            {
                if (childGroup.RemoveEmptyGroups(ref aGroupWasRemoved))
                {
                    removeList.Add(childGroup);
                }
                else
                {
                    hasContent = true;
                }
            }

            foreach (ControllablesSetGroup childGroup in removeList)
            {
                _controllablesSetGroups.Remove(childGroup);
            }

            if (!hasContent && _controllablesList.Count == 0)
            {
                Dispose();
                aGroupWasRemoved = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Fires immediately, whatever the dirty flag says, and leaves the flag unchanged.
        /// </summary>
        internal virtual void NotifyControllableVisibilityChanged()
        {
            onControllablesChanged.Invoke(this);
        }

        /// <summary>
        /// Set by Register/Deregister calls made with notify false, so a batch of changes can be
        /// announced once by NotifyControllablesChanged.
        /// </summary>
        protected bool controllablesChangedNotificationDirty = false;

        /// <summary>
        /// Fires at most once per batch and clears the flag; does nothing when no silent change is
        /// pending.
        /// </summary>
        public virtual void NotifyControllablesChanged()
        {
            if (controllablesChangedNotificationDirty)
            {
                onControllablesChanged.Invoke(this);
                controllablesChangedNotificationDirty = false;
            }
        }

        /// <summary>
        /// Flushes this group's pending notification, then each descendant's, top-down.
        /// </summary>
        public virtual void NotifyControllablesChangedHierarchical()
        {
            if (controllablesChangedNotificationDirty)
            {
                onControllablesChanged.Invoke(this);
                controllablesChangedNotificationDirty = false;
            }
            foreach (ControllablesSetGroup childGroup in _controllablesSetGroups)
            {
                childGroup.NotifyControllablesChangedHierarchical();
            }
        }


        public virtual int GetTotalActionCount()
        {
            return totalActionCount;
        }

        /// <summary>
        /// A lazy iterator over the live list, alt-group actions included; registering or
        /// deregistering while it runs makes List enumeration throw.
        /// </summary>
        public virtual IEnumerable<Action> GetActions()
        {
            foreach (Controllable controllable in _controllablesList)
            {
                Action action = controllable as Action;
                if (action != null)
                {
                    yield return action;
                }
            }
        }

        /// <summary>
        /// Looks only in the id dictionary, so a matching id that belongs to a Param gives false.
        /// </summary>
        public virtual bool HasAction(string id)
        {
            Controllable controllable = null;
            return _controllables.TryGetValue(id, out controllable) && controllable is Action;
        }

        public virtual Action GetAction(string id)
        {
            Controllable controllable = null;
            if (_controllables.TryGetValue(id, out controllable) && controllable is Action)
            {
                return (Action)controllable;
            }
            return null;
        }

        /// <summary>
        /// An id already present makes this a no-op; the existing entry is not replaced. The action
        /// is not in _baseControllables, so PrepareForRebuild drops it unless the next rebuild list
        /// contains it again.
        /// </summary>
        public virtual void RegisterAction(Action action, bool notify = true)
        {
            if (!_controllables.ContainsKey(action.Id))
            {
                action.Group = this;
                _controllables.Add(action.Id, action);
                _controllablesList.Add(action);
                totalActionCount++;
                if (notify)
                {
                    onControllablesChanged.Invoke(this);
                }
                else
                {
                    controllablesChangedNotificationDirty = true;
                }
            }
        }

        /// <summary>
        /// Acts only when the id is present; with notify false the change is only marked dirty for
        /// a later Notify call.
        /// </summary>
        public virtual void DeregisterAction(Action action, bool notify = true)
        {
            if (_controllables.ContainsKey(action.Id))
            {
                action.Group = null;
                _controllables.Remove(action.Id);
                _controllablesList.Remove(action);
                totalActionCount--;
                if (notify)
                {
                    onControllablesChanged.Invoke(this);
                }
                else
                {
                    controllablesChangedNotificationDirty = true;
                }
            }
        }

        public virtual int GetTotalParamCount()
        {
            return totalParamCount;
        }

        public virtual IEnumerable<Param> GetParams()
        {
            foreach (Controllable controllable in _controllablesList)
            {
                Param param = controllable as Param;
                if (param != null)
                {
                    yield return param;
                }
            }
        }

        /// <summary>
        /// Looks only in the id dictionary, so a matching id that belongs to an Action gives false.
        /// </summary>
        public virtual bool HasParam(string id)
        {
            Controllable controllable = null;
            return _controllables.TryGetValue(id, out controllable) && controllable is Param;
        }

        public virtual Param GetParam(string id)
        {
            Controllable controllable = null;
            if (_controllables.TryGetValue(id, out controllable) && controllable is Param)
            {
                return (Param)controllable;
            }
            return null;
        }

        /// <summary>
        /// Same rules as RegisterAction: a duplicate id is ignored, and the param does not survive
        /// a rebuild unless it is in the new list.
        /// </summary>
        public virtual void RegisterParam(Param param, bool notify = true)
        {
            if (!_controllables.ContainsKey(param.Id))
            {
                param.Group = this;
                totalParamCount++;
                _controllables.Add(param.Id, param);
                _controllablesList.Add(param);
                if (notify)
                {
                    onControllablesChanged.Invoke(this);
                }
                else
                {
                    controllablesChangedNotificationDirty = true;
                }
            }
        }

        /// <summary>
        /// Mirror of DeregisterAction for params: the count and both collections shrink only when
        /// the id is present.
        /// </summary>
        public virtual void DeregisterParam(Param param, bool notify = true)
        {
            if (_controllables.ContainsKey(param.Id))
            {
                param.Group = null;
                totalParamCount--;
                _controllables.Remove(param.Id);
                _controllablesList.Remove(param);
                if (notify)
                {
                    onControllablesChanged.Invoke(this);
                }
                else
                {
                    controllablesChangedNotificationDirty = true;
                }
            }
        }


        /// <summary>
        /// Child constructor. ControllablesSet is assigned before InitBaseControllables because the
        /// id param is built with it, and the container is assigned before HierarchyChanged so the
        /// paths hang off the parent. Every group subscribes to the set's OnDisposed on its own.
        /// </summary>
        public ControllablesSetGroup(ControllablesSet set, string id, ControllablesSetGroup container)
        {
            _groupPath = container._groupPath + "/" + id;

            ControllablesSet = set;
            set.OnDisposed.AddListener(OnControllablesSetDisposed);
            InitBaseControllables(id);

            _containerGroup = container;

            HierarchyChanged();
        }

        /// <summary>
        /// Top-level constructor: _containerGroup stays null, so Path, FullPath and Depth come from
        /// the set.
        /// </summary>
        public ControllablesSetGroup(ControllablesSet set, string id)
        {
            _groupPath = id;

            ControllablesSet = set;
            set.OnDisposed.AddListener(OnControllablesSetDisposed);
            InitBaseControllables(id);

            HierarchyChanged();
        }

        /// <summary>
        /// Each group listens to the set itself, so disposing the set reaches every group without
        /// recursion through the tree.
        /// </summary>
        protected virtual void OnControllablesSetDisposed(ControllablesSet controllablesSet)
        {
            Dispose();
        }

        protected bool _wasDisposed = false;

        public virtual bool WasDisposed => _wasDisposed;

        protected UnityEvent<ControllablesSetGroup> _onDisposed = new UnityEvent<ControllablesSetGroup>();

        public UnityEvent<ControllablesSetGroup> OnDisposed { get { return _onDisposed; } }

        protected UnityEvent<ControllablesSetGroup> _onBeginDisposeInteractive = new UnityEvent<ControllablesSetGroup>();

        public UnityEvent<ControllablesSetGroup> OnBeginDisposeInteractive => _onBeginDisposeInteractive;

        protected UnityEvent<ControllablesSetGroup> _onEndDisposeInteractive = new UnityEvent<ControllablesSetGroup>();

        public UnityEvent<ControllablesSetGroup> OnEndDisposeInteractive => _onEndDisposeInteractive;

        /// <summary>
        /// Safe to call more than once: only the first call unsubscribes from the set and raises
        /// OnDisposed. Child groups are not disposed from here.
        /// </summary>
        public virtual void Dispose()
        {
            if (!_wasDisposed)
            {
                ControllablesSet.OnDisposed.RemoveListener(OnControllablesSetDisposed);

                _onDisposed.Invoke(this);
            }

            _wasDisposed = true;
        }

        /// <summary>
        /// Raises begin and end events around Dispose, and only if the group is not disposed yet,
        /// so listeners see both or neither.
        /// </summary>
        public virtual void DisposeInteractive()
        {
            if (!_wasDisposed)
            {
                _onBeginDisposeInteractive.Invoke(this);

                Dispose();

                _onEndDisposeInteractive.Invoke(this);
            }
        }
    }
}
