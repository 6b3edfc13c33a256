/*
 * Keeps one node of a tree of groups inside a ControllablesSet. Each node holds its Params and
 * Actions, its child groups, and cached path strings. Regular members are keyed by id in a
 * dictionary and kept in order in a list. "Alt group" members appear in that list but are not
 * keyed, owned or stored by the group. The constructor builds a fixed set of base controllables,
 * such as id, group type and selection. After that, PrepareForRebuild followed by
 * RebuildControllablesFrom refills the members, and HierarchyChanged pushes path changes down to
 * the children. A single static field holds the globally selected group, and every instance shares
 * it, while storing and restoring walk the tree into one flat document of groups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LiteDB;
using TMPro;
using UltimateUtilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CalvoMex
{
    // A ControllablesSetGroup contains Params and other ControllableSetGroups. The top level group of a ContrallablesSet if often the same as the ContrallablesSet, and is usually called "Base". The other groups build a hierarchy within the group.
    public class ControllablesSetGroup
    {
        // Stores and binds custom id param
        protected ParamString _idParam;
        /// <summary>
        /// The setter only acts when the group has a ControllablesSet; without one the assignment
        /// is silently dropped. A value already used by another group of the same set is refused
        /// with a warning, and the old id stays.
        /// </summary>
        public virtual string Id
        {
            get { return _idParam.Value; }
            set
            {
                if (ControllablesSet != null)
                {
                    foreach (var grp in ControllablesSet.ControllablesSetGroups)
                    {
                        if (grp != this && grp.Id == value)
                        {
                            Debug.LogWarning("ControllablesSetGroup Id " + value + " is not unique within ControllablesSet " + ControllablesSet.Id);
                            return;
                        }
                    }
                    // The id param is created always-locked in InitBaseControllables, so the write
                    // is bracketed by a temporary unlock. HierarchyChanged then recomputes the
                    // cached paths of this group and all its descendants, because every one of
                    // them embeds this Id.
                    _idParam.SetTempUnlock();
                    _idParam.Value = value;
                    _idParam.ClearTempUnlock();
                    HierarchyChanged();
                }
            }
        }
        public virtual void RegisterIdText(TMPro.TMP_Text text) { _idParam.RegisterValueText(text); }
        public virtual void DeregisterIdText(TMPro.TMP_Text text) { _idParam.DeregisterValueText(text); }

        // Stores and binds custom groupType param
        protected ParamString _groupTypeParam;
        /// <summary>
        /// Unlike Id, this has no uniqueness check and no path recalculation, because no path
        /// string uses the group type.
        /// </summary>
        public virtual string GroupType { get { return _groupTypeParam.Value; } set { _groupTypeParam.Value = value; } }
        public virtual void RegisterGroupTypeText(TMPro.TMP_Text text) { _groupTypeParam.RegisterValueText(text); }
        public virtual void DeregisterGroupTypeText(TMPro.TMP_Text text) { _groupTypeParam.DeregisterValueText(text); }

        // Reference to the ControllablesSet containing the group.
        public ControllablesSet ControllablesSet { get; protected set; }

        // Holds other group that contains this group (if any)
        protected ControllablesSetGroup _containerGroup;
        /// <summary>
        /// Null for a top-level group. Such a group takes its Path, FullPath and Depth from
        /// ControllablesSet instead of from a parent group.
        /// </summary>
        public virtual ControllablesSetGroup ContainerGroup { get { return _containerGroup; } }

        // Gets the hierarchy path of the group, seperated by "/" symbols
        public virtual string GroupPath
        {
            // Worked out recursively on every access rather than cached. It contains only group
            // ids and never the set's own path. For example, a root "Base" with a child "Fx" that
            // holds "Blur" gives "Base/Fx/Blur" for the grandchild.
            get
            {
                if (_containerGroup != null)
                    return _containerGroup.GroupPath + "/" + Id;
                else
                    return Id;
            }
        }

        // Called when a change that might change the path was made, and recalculates them to raise notifications.
        internal virtual void HierarchyChanged()
        {
            // The group's own strings are recalculated before recursing, because each child builds
            // its paths from the parent's cached Path, FullPath and FullPathFormatted. Reversing
            // the order would leave the children one change behind.
            RecalculatePaths();
            foreach (ControllablesSetGroup childGroup in _controllablesSetGroups)
                childGroup.HierarchyChanged();
        }

        // Holds the hierarchy path excluding parameter name.
        protected string _path;
        /// <summary>
        /// Cached value, valid only after RecalculatePaths has run. The constructor ensures that by
        /// calling HierarchyChanged.
        /// </summary>
        public virtual string Path { get { return _path; } }
        protected HashSet<TMP_Text> _pathTexts;
        /// <summary>
        /// A newly registered text is filled with the current Path right away; later changes reach
        /// it through RecalculatePaths.
        /// </summary>
        public virtual void RegisterPathText(TMPro.TMP_Text text) { UIUtils.RegisterText(ref _pathTexts, text, Path); }
        public virtual void DeregisterPathText(TMPro.TMP_Text text) { UIUtils.DeregisterText(_pathTexts, text); }

        // Gets the depth of the _path hierarchy
        public virtual int Depth
        {
            // Worked out recursively on each call: one more than the parent group, or one more
            // than the ControllablesSet for a top-level group. For example, if the set's Depth is
            // 0, then Base is 1, its child is 2, and so on.
            get
            {
                if (_containerGroup != null)
                    return _containerGroup.Depth + 1;
                else
                    return ControllablesSet.Depth + 1;
            }
        }

        // Gets the formatted full hierarchy path, including indentations for path levels
        protected string _fullPathFormatted;
        public virtual string FullPathFormatted { get { return _fullPathFormatted; } }

        // Gets the complete full hierarchy path, including ControllablesSet name, group names and parameter name, seperated by "/"
        protected string _fullPath;
        public virtual string FullPath { get { return _fullPath; } }
        protected HashSet<TMP_Text> _fullPathTexts;
        /// <summary>
        /// Registered texts show the formatted multi-line path, not the plain slash-separated
        /// _fullPath.
        /// </summary>
        public virtual void RegisterFullPathText(TMPro.TMP_Text text) { UIUtils.RegisterText(ref _fullPathTexts, text, _fullPathFormatted); }
        public virtual void DeregisterFullPathText(TMPro.TMP_Text text) { UIUtils.DeregisterText(_fullPathTexts, text); }

        /// <summary>
        /// Copied from the ControllablesSet on each RecalculatePaths call and extended with this
        /// group's Id. Without a set the uid is empty and the combined value is just the Id.
        /// </summary>
        protected string _realContainerUid;
        public virtual string RealContainerUid { get { return _realContainerUid; } }
        protected string _realContainerUidAndId;
        public virtual string RealContainerUidAndId { get { return _realContainerUidAndId; } }

        // Called to recalculate the path strings
        protected virtual void RecalculatePaths()
        {
            // Path prefixes the parent's cached Path (or the set's Path at the top level). For
            // example, a parent Path "S/Base" and Id "Fx" give "S/Base/Fx".
            if (_containerGroup != null)
                _path = _containerGroup.Path + "/" + Id;
            else
                _path = ControllablesSet.Path + "/" + Id;
            UIUtils.SetTextsValue(_pathTexts, Path);

            // Runs after _path is assigned, so any member that reads this group's Path during its
            // sync sees the new value.
            foreach (var controllable in _controllablesList)
            {
                controllable.SyncPathUI();
                controllable.SyncParentIdUI();
            }

            if (_containerGroup != null)
            {
                // Each level starts a new line, indented by as many spaces as the parent's Depth.
                // For example, with a parent formatted path "P", parent Depth 2 and Id "Blur", the
                // result is "P/\n  Blur", while _fullPath becomes the parent's FullPath + "/Blur".
                string indentSpacesPath = Depth > 0 ? new String(' ', _containerGroup.Depth) : "";
                _fullPathFormatted = _containerGroup.FullPathFormatted + "/\n" + indentSpacesPath + Id;
                _fullPath = _containerGroup.FullPath + "/" + Id;
            }
            else
            {
                string indentSpacesPath = Depth > 0 ? new String(' ', ControllablesSet.Depth) : "";
                _fullPathFormatted = ControllablesSet.FullPathFormatted + "/\n" + indentSpacesPath + Id;
                _fullPath = ControllablesSet.FullPath + "/" + Id;
            }
            UIUtils.SetTextsValue(_fullPathTexts, _fullPathFormatted);

            // A second pass over the members, made only after both full path strings are final, so
            // members syncing their full path see the finished values.
            foreach (var controllable in _controllablesList)
            {
                controllable.SyncFullPathUI();
            }

            // The uid pair is refreshed here along with the other strings, so it follows id and
            // hierarchy changes as well.
            if (ControllablesSet != null)
            {
                _realContainerUid = ControllablesSet.RealContainerUid;
                _realContainerUidAndId = _realContainerUid + "/" + Id;
            }
            else
            {
                _realContainerUid = "";
                _realContainerUidAndId = Id;
            }
        }

        // Stores the transform associated to this group (used for UI visibility)
        [SerializeField] protected Transform _associatedTransform;
        /// <summary>
        /// Only stored and exposed here; this class never reads it.
        /// </summary>
        public virtual Transform AssociatedTransform { get { return _associatedTransform; } set { _associatedTransform = value; } }

        // An event that is called when the UI visibility of this group should be set to visible for usability reasons.
        protected static UnityEvent<ControllablesSetGroup> _onRequestedUIVisibility = new UnityEvent<ControllablesSetGroup>();
        /// <summary>
        /// Static, so one event serves every group. Listeners tell which group asked by its
        /// argument.
        /// </summary>
        public static UnityEvent<ControllablesSetGroup> OnRequestedUIVisibility { get { return _onRequestedUIVisibility; } }

        // Performs a request of UI visibility of this group (for example when it was selected in another UI)
        public virtual void RequestUIVisibility()
        {
            _onRequestedUIVisibility.Invoke(this);
        }

        // The time in seconds for highlight fadeout, that starts each time the group is highlighted
        static public float highlightDuration = 3;
        
        // Makes the group flash indicating UI.
        public virtual void Highlight()
        {
            // The coroutine runs on the ControllablesSet component, so nothing happens without a
            // set or while it is inactive. If a fade is already running, resetting _highlightTime
            // restarts it at full brightness instead of starting a second coroutine.
            if (ControllablesSet != null)
                if (ControllablesSet.isActiveAndEnabled)
                {
                    if (_highlightCoroutine == null)
                        _highlightCoroutine = ControllablesSet.StartCoroutine(HighlightCoroutine());
                    else
                        _highlightTime = 0;
                }
        }

        protected float _highlightTime = 0;
        protected float _highlightLevel = 0;
        protected Coroutine _highlightCoroutine;
        /// <summary>
        /// The level falls linearly from 1 to 0 using unscaled time, so Time.timeScale has no
        /// effect on it. With a duration of 3, the level is 0.5 after 1.5 seconds. At the end it is
        /// forced to exactly 0 and the handle is cleared, so the next Highlight starts a fresh
        /// coroutine.
        /// </summary>
        protected virtual IEnumerator HighlightCoroutine()
        {
            _highlightTime = 0;
            while (_highlightTime < highlightDuration)
            {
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
        /// Resets only this group's bookkeeping and images to zero. Called from Disabled, so a
        /// later Highlight is not mistaken for a restart of an old handle.
        /// </summary>
        protected virtual void ClearHighlightCoroutine()
        {
            _highlightCoroutine = null;
            _highlightLevel = 0;
            UIUtils.SetHighlightImagesValue(_highlightImages, _highlightLevel);
        }

        protected HashSet<Image> _highlightImages;
        /// <summary>
        /// A new image picks up the current highlight level at once, so an image registered
        /// mid-fade matches the others.
        /// </summary>
        public virtual void RegisterHighlightImage(Image image) { UIUtils.RegisterHighlightImage(ref _highlightImages, image, _highlightLevel); }
        public virtual void DeregisterHighlightImage(Image image) { UIUtils.DeregisterHighlightImage(_highlightImages, image); }

        // Globally Selected handling
        protected static UnityEvent<ControllablesSetGroup> _onGlobalSelectControllablesSetGroup = new UnityEvent<ControllablesSetGroup>();
        public static UnityEvent<ControllablesSetGroup> OnGlobalSelectControllablesSetGroup { get { return _onGlobalSelectControllablesSetGroup; } }

        protected static UnityEvent<ControllablesSetGroup> _onGlobalSelectControllablesSetGroupInteractive = new UnityEvent<ControllablesSetGroup>();
        public static UnityEvent<ControllablesSetGroup> OnGlobalSelectControllablesSetGroupInteractive { get { return _onGlobalSelectControllablesSetGroupInteractive; } }

        protected static UnityEvent<ControllablesSetGroup> _onGlobalSelectControllablesSetGroupNonInteractive = new UnityEvent<ControllablesSetGroup>();
        public static UnityEvent<ControllablesSetGroup> OnGlobalSelectControllablesSetGroupNonInteractive { get { return _onGlobalSelectControllablesSetGroupNonInteractive; } }

        /// <summary>
        /// Milliseconds from GlobalStopwatch, updated only when a non-null group becomes selected.
        /// Clearing the selection keeps the old timestamp.
        /// </summary>
        protected static double _globalSelectedControllablesSetGroupTimestamp = 0;
        public static double GlobalSelectedControllablesSetGroupTimestamp { get { return _globalSelectedControllablesSetGroupTimestamp; } }

        // Grabs the globally selected ControllablesSetGroup.
        protected static ControllablesSetGroup _globalSelectedControllablesSetGroup;
        /// <summary>
        /// Both this and the Interactive property read and write the same static field, so only one
        /// group is globally selected at a time. A change first clears the previous group through
        /// its GlobalDeselectCallback. Then it fires the shared event and the variant-specific
        /// event. Assigning the current value again does nothing.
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
                    if (_globalSelectedControllablesSetGroup != null)
                    {
                        _globalSelectedControllablesSetGroupTimestamp = GlobalStopwatch.ElapsedMilliseconds;
                    }
                    _onGlobalSelectControllablesSetGroup.Invoke(_globalSelectedControllablesSetGroup);
                    _onGlobalSelectControllablesSetGroupNonInteractive.Invoke(_globalSelectedControllablesSetGroup);
                }
            }
        }
        /// <summary>
        /// Same transition as GlobalSelectedControllablesSetGroup, except that the Interactive
        /// event fires instead of the NonInteractive one.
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
                    if (_globalSelectedControllablesSetGroup != null)
                    {
                        _globalSelectedControllablesSetGroupTimestamp = GlobalStopwatch.ElapsedMilliseconds;
                    }
                    _onGlobalSelectControllablesSetGroup.Invoke(_globalSelectedControllablesSetGroup);
                    _onGlobalSelectControllablesSetGroupInteractive.Invoke(_globalSelectedControllablesSetGroup);
                }
            }
        }

        // Grabs the param that stores the global select state
        protected ParamBool _globalSelectedParam;

        // Grabs the action that triggers setting the globally select state to true.
        protected Action _globalSelectAction;

        // Grabs the action that triggers setting the globally select state to false
        protected Action _globalDeselectAction;

        // Grabs the action that triggers toggling the globally select state
        protected Action _globalToggleSelectAction;

        public UnityEvent<ControllablesSetGroup> OnGlobalSelect { get { return _onGlobalSelect; } }
        public UnityEvent<ControllablesSetGroup> OnGlobalDeselect { get { return _onGlobalDeselect; } }
        protected UnityEvent<ControllablesSetGroup> _onGlobalSelect = new UnityEvent<ControllablesSetGroup>();
        protected UnityEvent<ControllablesSetGroup> _onGlobalDeselect = new UnityEvent<ControllablesSetGroup>();

        /// <summary>
        /// Listens to non-interactive changes of _globalSelectedParam. When the param becomes true,
        /// the group's own OnGlobalSelect fires first, and only then is the previous group
        /// deselected through the static setter. When it becomes false, the static selection is
        /// cleared.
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
        /// Interactive counterpart of OnGlobalSelectedValueChanged, routed through the Interactive
        /// static property so the interactive event fires instead.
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
        /// Writes go through the param, and the param's change listeners are what update the static
        /// selection. Setting the same value presumably causes no callback.
        /// </summary>
        public virtual bool GlobalSelected { get { return _globalSelectedParam.Value; } set { _globalSelectedParam.Value = value; } }
        public virtual bool GlobalSelectedInteractive { get { return _globalSelectedParam.ValueInteractive; } set { _globalSelectedParam.ValueInteractive = value; } }
        /// <summary>
        /// ValueNoCallback clears the param without raising its change listeners. Without it,
        /// deselecting the old group would run OnGlobalSelectedValueChanged(false) and null the
        /// static field while the new group is being selected.
        /// </summary>
        protected virtual void GlobalDeselectCallback()
        {
            _globalSelectedParam.ValueNoCallback = false;
            _onGlobalDeselect.Invoke(this);
        }

        public virtual void RegisterGlobalSelectedToggle(Toggle toggle) { _globalSelectedParam.RegisterValueToggle(toggle); }
        public virtual void DeregisterGlobalSelectedToggle(Toggle toggle) { _globalSelectedParam.DeregisterValueToggle(toggle); }
        public virtual void RegisterGlobalSelectedIndicator(RectTransform indicator) { _globalSelectedParam.RegisterValueIndicator(indicator); }
        public virtual void DeregisterGlobalSelectedIndicator(RectTransform indicator) { _globalSelectedParam.DeregisterValueIndicator(indicator); }
        /// <summary>
        /// The overloads taking an Action ignore their argument and behave like the parameterless
        /// ones. Toggle variants read the param's plain Value, even the interactive ones.
        /// </summary>
        public virtual void GlobalSelect() { GlobalSelected = true; }
        public virtual void GlobalSelectInteractive() { GlobalSelectedInteractive = true; }
        public virtual void GlobalSelect(Action action) { GlobalSelected = true; }
        public virtual void GlobalSelectInteractive(Action action) { GlobalSelectedInteractive = true; }
        public virtual void GlobalDeselect() { GlobalSelected = false; }
        public virtual void GlobalDeselectInteractive() { GlobalSelectedInteractive = false; }
        public virtual void GlobalDeselect(Action action) { GlobalSelected = false; }
        public virtual void GlobalDeselectInteractive(Action action) { GlobalSelectedInteractive = false; }
        public virtual void ToggleGlobalSelect() { GlobalSelected = !_globalSelectedParam.Value; }
        public virtual void ToggleGlobalSelectInteractive() { GlobalSelectedInteractive = !_globalSelectedParam.Value; }
        public virtual void ToggleGlobalSelect(Action action) { GlobalSelected = !_globalSelectedParam.Value; }
        public virtual void ToggleGlobalSelectInteractive(Action action) { GlobalSelectedInteractive = !_globalSelectedParam.Value; }
        /// <summary>
        /// Buttons are bound to the three global selection actions created in
        /// InitBaseControllables; pressing one triggers that action, which calls back into the
        /// matching method here.
        /// </summary>
        public virtual void RegisterGlobalSelectButton(Button button) { _globalSelectAction.RegisterTriggerButton(button); }
        public virtual void DeregisterGlobalSelectButton(Button button) { _globalSelectAction.DeregisterTriggerButton(button); }
        public virtual void RegisterGlobalDeselectButton(Button button) { _globalDeselectAction.RegisterTriggerButton(button); }
        public virtual void DeregisterGlobalDeselectButton(Button button) { _globalDeselectAction.DeregisterTriggerButton(button); }
        public virtual void RegisterToggleGlobalSelectButton(Button button) { _globalToggleSelectAction.RegisterTriggerButton(button); }
        public virtual void DeregisterToggleGlobalSelectButton(Button button) { _globalToggleSelectAction.DeregisterTriggerButton(button); }

        // Group selected / deselected selection handling
        public UnityEvent<ControllablesSetGroup> OnSelect { get { return _onSelect; } }
        public UnityEvent<ControllablesSetGroup> OnDeselect { get { return _onDeselect; } }
        protected UnityEvent<ControllablesSetGroup> _onSelect = new UnityEvent<ControllablesSetGroup>();
        protected UnityEvent<ControllablesSetGroup> _onDeselect = new UnityEvent<ControllablesSetGroup>();

        /// <summary>
        /// Local selection is independent per group, unlike global selection: no static state is
        /// touched, and several groups can be selected at once.
        /// </summary>
        protected virtual void OnSelectedValueChanged(ParamBool paramBool)
        {
            if (paramBool.Value)
                _onSelect.Invoke(this);
            else
                _onDeselect.Invoke(this);
        }

        // Grabs the param that stores the select state
        protected ParamBool _selectedParam;

        // Grabs the action that triggers setting the select state to true.
        protected Action _selectAction;

        // Grabs the action that triggers setting the select state to false
        protected Action _deselectAction;

        // Grabs the action that triggers toggling the select state
        protected Action _toggleSelectAction;

        /// <summary>
        /// Writes go through _selectedParam, whose OnValueChanged listener fires OnSelect or
        /// OnDeselect.
        /// </summary>
        public virtual bool Selected { get { return _selectedParam.Value; } set { _selectedParam.Value = value; } }

        public virtual void RegisterSelectedToggle(Toggle toggle) { _selectedParam.RegisterValueToggle(toggle); }
        public virtual void DeregisterSelectedToggle(Toggle toggle) { _selectedParam.DeregisterValueToggle(toggle); }
        public virtual void RegisterSelectedIndicator(RectTransform indicator) { _selectedParam.RegisterValueIndicator(indicator); }
        public virtual void DeregisterSelectedIndicator(RectTransform indicator) { _selectedParam.DeregisterValueIndicator(indicator); }
        public virtual void Select() { Selected = true; }
        public virtual void Select(Action action) { Selected = true; }
        public virtual void Deselect() { Selected = false; }
        public virtual void Deselect(Action action) { Selected = false; }
        public virtual void ToggleSelect() { Selected = !_selectedParam.Value; }
        public virtual void ToggleSelect(Action action) { Selected = !_selectedParam.Value; }
        public virtual void RegisterSelectButton(Button button) { _selectAction.RegisterTriggerButton(button); }
        public virtual void DeregisterSelectButton(Button button) { _selectAction.DeregisterTriggerButton(button); }
        public virtual void RegisterDeselectButton(Button button) { _deselectAction.RegisterTriggerButton(button); }
        public virtual void DeregisterDeselectButton(Button button) { _deselectAction.DeregisterTriggerButton(button); }
        public virtual void RegisterToggleSelectButton(Button button) { _toggleSelectAction.RegisterTriggerButton(button); }
        public virtual void DeregisterToggleSelectButton(Button button) { _toggleSelectAction.DeregisterTriggerButton(button); }

        // Internal base function for storing JSON
        protected virtual bool StoreJSONInternal(JSONClass jc, BooleanExpression tagMatchExpression, bool forceStore)
        {
            // The group identifies itself inside its own object by "groupPath" or "id", depending
            // on the set's storeByGroupPath. The "params" object is attached even if it ends up
            // empty, but the caller discards the whole group object unless this returns true.
            bool anyParamStored = false;
            if (ControllablesSet != null && ControllablesSet.storeByGroupPath)
                jc["groupPath"] = GroupPath;
            else
                jc["id"] = Id;


            JSONClass paramsJC = new JSONClass();
            jc["params"] = paramsJC;
            foreach (var controllable in _controllablesList)
            {
                // Only Params are written; Actions are skipped. The base params are never written
                // because they are all non-storable. Alt group members are skipped because alt
                // registration never sets their Group, so they belong to another group's data.
                Param param = controllable as Param;
                if (param != null)
                    if (param.isStorable)
                        if (!_altGroupControllables.Contains(controllable))
                        {
                            // A null result means the param had nothing to store for this tag
                            // filter, so it is left out and does not count toward the return
                            // value.
                            JSONClass paramJC = param.StoreJSON(tagMatchExpression, forceStore);
                            if (paramJC != null)
                            {
                                anyParamStored = true;
                                paramsJC[param.Id] = paramJC;
                            }
                        }
            }
            return anyParamStored;
        }

        // Internal base function for storing BSON
        protected virtual bool StoreBSONInternal(BsonDocument bd, BooleanExpression tagMatchExpression, bool forceStore)
        {
            // BSON mirror of StoreJSONInternal with the same key choice and skip rules.
            bool anyParamStored = false;
            if (ControllablesSet != null && ControllablesSet.storeByGroupPath)
                bd["groupPath"] = GroupPath;
            else
                bd["id"] = Id;

            BsonDocument paramsBD = new BsonDocument();
            bd["params"] = paramsBD;
            foreach (var controllable in _controllablesList)
            {
                Param param = controllable as Param;
                if (param != null)
                    if (param.isStorable)
                        if (!_altGroupControllables.Contains(controllable))
                        {
                            BsonDocument paramBD = param.StoreBSON(tagMatchExpression, forceStore);
                            if (paramBD != null)
                            {
                                anyParamStored = true;
                                paramsBD[param.Id] = paramBD;
                            }
                        }
            }
            return anyParamStored;
        }

        // Stores the groups parameters and child groups parameters as a JSONClass. Returns true if any Params needed storage.
        public virtual bool StoreJSON(JSONClass groupsJC, BooleanExpression tagMatchExpression = null, bool forceStore = false)
        {
            // All groups of the tree write into the same flat groupsJC and are not nested. Keys
            // are the GroupPath or the Id, so with id keys the uniqueness check in the Id setter
            // keeps entries from overwriting each other. A group with nothing stored gets no
            // entry, but its children are still visited, and true is returned if any group in the
            // subtree stored something.
            bool anyParamStored = false;
            JSONClass groupJC = new JSONClass();
            anyParamStored = StoreJSONInternal(groupJC, tagMatchExpression, forceStore);
            if (anyParamStored)
            {
                if (ControllablesSet != null && ControllablesSet.storeByGroupPath)
                    groupsJC[GroupPath] = groupJC;
                else
                    groupsJC[Id] = groupJC;
            }

            if (_controllablesSetGroups.Count > 0)
                foreach (var childGroup in _controllablesSetGroups)
                {
                    if (childGroup.StoreJSON(groupsJC, tagMatchExpression, forceStore))
                        anyParamStored = true;
                }
            return anyParamStored;
        }

        // Stores the groups parameters and child groups parameters as a BsonDocument. Returns true if any Params needed storage.
        public virtual bool StoreBSON(BsonDocument groupsBD, BooleanExpression tagMatchExpression = null, bool forceStore = false)
        {
            // BSON mirror of StoreJSON: each group writes into the flat groupsBD under GroupPath
            // or Id, and children are visited even when this group stored nothing.
            bool anyParamStored = false;
            BsonDocument groupBD = new BsonDocument();
            anyParamStored = StoreBSONInternal(groupBD, tagMatchExpression, forceStore);
            if (anyParamStored)
            {
                if (ControllablesSet != null && ControllablesSet.storeByGroupPath)
                    groupsBD[GroupPath] = groupBD;
                else
                    groupsBD[Id] = groupBD;
            }

            if (_controllablesSetGroups.Count > 0)
                foreach (var childGroup in _controllablesSetGroups)
                {
                    if (childGroup.StoreBSON(groupsBD, tagMatchExpression, forceStore))
                        anyParamStored = true;
                }
            return anyParamStored;
        }

        // Restores the Params of the groups and childgroups from the given JSONClass (for use at the default "Normal" restore time only, use Early and Late after all params have been created if nessesarry).
        public virtual void RestoreFromJSON(JSONClass groupsJC, BooleanExpression tagMatchExpression = null, bool setMissingToDefault = true, Param.RestoreTime restoreTime = Param.RestoreTime.Normal)
        {
            // GroupPath is tried before Id, so data saved in either storeByGroupPath mode can be
            // read back.
            JSONClass groupJC = null;
            if (groupsJC != null)
            {
                if (groupsJC.HasKey(GroupPath))
                    groupJC = groupsJC[GroupPath].AsObject;
                else if (groupsJC.HasKey(Id))
                    groupJC = groupsJC[Id].AsObject;
            }
            // The non-short-circuit | is used on plain bools, so it acts like ||. When
            // setMissingToDefault is true, params are still visited with null data so they can
            // fall back to defaults. When it is false and the group is missing, this group's
            // params are left untouched.
            if (groupJC != null | setMissingToDefault)
            {
                JSONClass paramsJC = null;
                if (groupJC != null)
                    if (groupJC.HasKey("params"))
                        paramsJC = groupJC["params"].AsObject;

                if (paramsJC != null | setMissingToDefault)
                {
                    foreach (var controllable in _controllablesList)
                    {
                        Param param = controllable as Param;
                        if (param != null)
                            if (param.isRestorable)
                                if (!_altGroupControllables.Contains(controllable))
                                {
                                    // A param missing from the data gets null, leaving the choice
                                    // between default and unchanged to the param and
                                    // setMissingToDefault.
                                    JSONClass paramJC = null;
                                    if (paramsJC != null)
                                        if (paramsJC.HasKey(param.Id))
                                            paramJC = paramsJC[param.Id].AsObject;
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
                                        default:
                                            break;
                                    }
                                }
                    }
                }
            }
            // Children get the whole flat groupsJC, not a sub-object, because storing keeps every
            // group at the top level. Children are visited even when this group had no entry.
            if (_controllablesSetGroups.Count > 0)
                foreach (var childGroup in _controllablesSetGroups)
                    childGroup.RestoreFromJSON(groupsJC, tagMatchExpression, setMissingToDefault, restoreTime);
        }

        // Restores the Params of the groups and childgroups from the given BsonDocument (for use at the default "Normal" restore time only, use Early and Late after all params have been created if nessesarry).
        public virtual void RestoreFromBSON(BsonDocument groupsBD, BooleanExpression tagMatchExpression = null, bool setMissingToDefault = true, Param.RestoreTime restoreTime = Param.RestoreTime.Normal)
        {
            // BSON mirror of RestoreFromJSON: lookup by GroupPath then Id, and the same default
            // handling and restore-time dispatch.
            BsonDocument groupBD = null;
            if (groupsBD != null)
            {
                if (groupsBD.ContainsKey(GroupPath))
                    groupBD = groupsBD[GroupPath].AsDocument;
                else if (groupsBD.ContainsKey(Id))
                    groupBD = groupsBD[Id].AsDocument;
            }
            if (groupBD != null | setMissingToDefault)
            {
                BsonDocument paramsBD = null;
                if (groupBD != null)
                    if (groupBD.ContainsKey("params"))
                        paramsBD = groupBD["params"].AsDocument;

                if (paramsBD != null | setMissingToDefault)
                {
                    foreach (var controllable in _controllablesList)
                    {
                        Param param = controllable as Param;
                        if (param != null)
                            if (param.isRestorable)
                                if (!_altGroupControllables.Contains(controllable))
                                {
                                    BsonDocument paramBD = null;
                                    if (paramsBD != null)
                                        if (paramsBD.ContainsKey(param.Id))
                                            paramBD = paramsBD[param.Id].AsDocument;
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
                                        default:
                                            break;
                                    }
                                }
                    }
                }
            }
            // As with JSON, each child searches the full flat groupsBD for its own entry.
            if (_controllablesSetGroups.Count > 0)
                foreach (var childGroup in _controllablesSetGroups)
                    childGroup.RestoreFromBSON(groupsBD, tagMatchExpression, setMissingToDefault, restoreTime);
        }

        // Gets the child groups registered to this group
        protected List<ControllablesSetGroup> _controllablesSetGroups = new List<ControllablesSetGroup>();
        /// <summary>
        /// Returns the live list; callers that change it bypass CreateGroup and RemoveEmptyGroups.
        /// </summary>
        public virtual IEnumerable<ControllablesSetGroup> ControllableSetGroups { get { return _controllablesSetGroups; } }

        // Gets the count of registered child groups in this group
        public virtual int ControllableSetGroupsCount { get { return _controllablesSetGroups.Count; } }

        // Gets a child group by a group path (seperated by "/" symbols). Does not create the group if it doesn't exist
        internal virtual ControllablesSetGroup GetGroup(string groupName)
        {
            // The path is relative to this group and does not include this group's own id. Only
            // the first segment is matched among direct children, and the rest is handed to the
            // match recursively. For example, "Fx/Blur" finds the child "Fx" and then calls
            // Fx.GetGroup("Blur"). A miss at any level returns null.
            string[] nameParts = groupName.Split('/');
            ControllablesSetGroup foundGroup = null;
            foreach (var group in _controllablesSetGroups)
                if (group.Id == nameParts[0])
                {
                    foundGroup = group;
                    break;
                }
            if (foundGroup == null)
                return null;//group was not created

            if (nameParts.Length > 1)
            {
                string subGroupName = String.Join("/", nameParts, 1, nameParts.Length - 1);
                return foundGroup.GetGroup(subGroupName);
            }
            else
                return foundGroup;
        }

        // Gets a child group by a group path (seperated by "/" symbols). Does creates the group if it doesn't exist
        internal virtual ControllablesSetGroup CreateGroup(string groupName, string groupType, int index = -1)
        {
            // Walks the path like GetGroup but creates each missing segment, with this group as
            // container and the same groupType for intermediate and final groups. An existing
            // group keeps its old type.
            string[] nameParts = groupName.Split('/');
            ControllablesSetGroup foundGroup = null;
            foreach (var group in _controllablesSetGroups)
                if (group.Id == nameParts[0])
                {
                    foundGroup = group;
                    break;
                }
            if (foundGroup == null)
            {
                foundGroup = new ControllablesSetGroup(ControllablesSet, nameParts[0], groupType, this);
                // The index only applies when inserting the last segment into its parent;
                // intermediate groups are appended. List.Insert throws if the index is outside
                // 0..Count.
                if (index != -1 && nameParts.Length == 1)
                    _controllablesSetGroups.Insert(index, foundGroup);
                else
                    _controllablesSetGroups.Add(foundGroup);
            }

            if (nameParts.Length > 1)
            {
                string subGroupName = String.Join("/", nameParts, 1, nameParts.Length - 1);
                // The index is passed down unchanged, so it refers to the position among the final
                // parent's children, not this group's.
                return foundGroup.CreateGroup(subGroupName, groupType, index);
            }
            else
                return foundGroup;

        }

        public virtual void SortGroups()
        {
            // Orders children by Id using string.CompareTo, which is culture-sensitive. It then
            // recurses, so the whole subtree ends up sorted.
            _controllablesSetGroups.Sort((ControllablesSetGroup a, ControllablesSetGroup b) => { return a.Id.CompareTo(b.Id); });
            foreach (var group in _controllablesSetGroups)
                group.SortGroups();
        }

        // Stores if the group is currently in the active param list
        public bool IsActiveParamGroup { get; internal set; }

        // Refreshes the list of active (non default) Params in all group
        internal virtual void RefreshActiveParams(List<Controllable> activeControllables)
        {
            // Appends to the caller's list without clearing it, this group first and then each
            // child in list order. Only storable Params with non-default values qualify. Base
            // controllables and alt group members are excluded.
            foreach (Controllable controllable in _controllablesList)
                if (!_baseControllablesSet.Contains(controllable))
                    if (!_altGroupControllables.Contains(controllable))
                    {
                        Param param = controllable as Param;
                        if (param != null)
                            if (param.NotDefaultValue)
                                if (param.isStorable)
                                    activeControllables.Add(param);
                    }
            foreach (ControllablesSetGroup group in _controllablesSetGroups)
                group.RefreshActiveParams(activeControllables);
        }

        // Gets the count of registered Controllables in this group
        public virtual int GetTotalControllableCount()
        {
            // Counts the ordered list, so base controllables and alt group members are included.
            return _controllablesList.Count;
        }

        // Gets the regsitered Controllables in this group (Recommended only to get the count, since modifying the registration should be done using the register and deregister functions)
        public virtual IEnumerable<Controllable> GetControllables()
        {
            return _controllablesList;
        }
        public virtual int IndexOf(Controllable controllable)
        {
            // Position in the ordered list, which covers both regular and alt group members; -1
            // when absent.
            return _controllablesList.IndexOf(controllable);
        }

        // Tells if the group has a Controllable with specific id
        public bool HasControllableWithId(string id)
        {
            return _controllables.ContainsKey(id);
        }

        // Tells if the given Controllable is registered in the group
        public bool HasControllable(Controllable controllable)
        {
            Controllable foundControllable;
            // Needs both a matching id and the same instance, so another object with that id
            // returns false. Alt group members are never in the dictionary, so they also return
            // false.
            return _controllables.TryGetValue(controllable.Id, out foundControllable) && (foundControllable == controllable);
        }

        // Grabs a Controllable with specific id from the group (if not found returns null)
        public Controllable GetControllable(string id)
        {
            Controllable controllable;
            // Looks only at regular members keyed by id; alt group members cannot be found this
            // way.
            if (_controllables.TryGetValue(id, out controllable))
                return controllable;
            else
                return null;
        }

        // Grabs a Controllable with specific ordered index from the group (if not found returns null)
        public Controllable GetControllable(int index)
        {
            // Uses the ordered list, so unlike the id overload it can return alt group members.
            // Out-of-range indices give null rather than throwing.
            if (index >= 0 && index < _controllablesList.Count)
                return _controllablesList[index];
            else
                return null;
        }

        // An event that is called when the Controllables registered to the group changed (triggered by registration and deregistration of Controllables)
        protected UnityEvent<ControllablesSetGroup> onControllablesChanged = new UnityEvent<ControllablesSetGroup>();
        /// <summary>
        /// Fires immediately on register or deregister with notify true, on rebuild, and on
        /// visibility change. Deferred changes fire it later through NotifyControllablesChanged.
        /// </summary>
        public virtual UnityEvent<ControllablesSetGroup> OnControllablesChanged { get { return onControllablesChanged; } }

        // Holds a list of registered Controllables in the group
        protected Dictionary<string, Controllable> _controllables = new Dictionary<string, Controllable>();
        protected List<Controllable> _controllablesList = new List<Controllable>();
        protected HashSet<Controllable> _altGroupControllables = new HashSet<Controllable>();

        internal virtual void PrepareForRebuild()
        {
            // Detaches every regular member, base controllables included, by clearing Group and
            // Set. Alt group members are left alone because this group never set their Group.
            // After this the group is empty and unbuilt until RebuildControllablesFrom runs.
            foreach (Controllable controllable in _controllablesList)
                if (!_altGroupControllables.Contains(controllable))
                {
                    controllable.Group = null;
                    controllable.Set = null;
                }
            _controllables.Clear();
            _controllablesList.Clear();
            _altGroupControllables.Clear();
            totalParamCount = 0;
            totalActionCount = 0;
            wasBuilt = false;

            foreach (ControllablesSetGroup group in _controllablesSetGroups)
                group.PrepareForRebuild();
        }
        protected void AddControllablesFromList(List<Controllable> controllables)
        {
            // A duplicate id is skipped silently, so the first controllable with an id wins. Group
            // and Set are pointed at this group, and each member counts toward the Param or Action
            // total by type.
            foreach (Controllable controllable in controllables)
                if (!_controllables.ContainsKey(controllable.Id))
                {
                    _controllables.Add(controllable.Id, controllable);
                    _controllablesList.Add(controllable);
                    controllable.Group = this;
                    controllable.Set = ControllablesSet;
                    if (controllable is Param)
                        totalParamCount++;
                    else if (controllable is Action)
                        totalActionCount++;
                }
        }
        protected void AddAltGroupControllablesFromList(List<Controllable> controllables)
        {
            // Checks membership by instance rather than id and leaves Group and Set untouched, so
            // an alt member can share an id with a regular member.
            foreach (Controllable controllable in controllables)
                if (!_altGroupControllables.Contains(controllable))
                {
                    _controllablesList.Add(controllable);
                    _altGroupControllables.Add(controllable);
                    if (controllable is Param)
                        totalParamCount++;
                    else if (controllable is Action)
                        totalActionCount++;
                }
        }

        internal virtual void RebuildControllablesFrom(List<Controllable> newControllablesList, List<Controllable> newAltGroupControllablesList)
        {
            // Base controllables are added first, so they take the first list positions and win
            // any id conflict with the new members. Only one change notification is raised for the
            // whole rebuild.
            wasBuilt = true;
            AddControllablesFromList(_baseControllables);
            if (newControllablesList != null)
                AddControllablesFromList(newControllablesList);
            if (newAltGroupControllablesList != null)
                AddAltGroupControllablesFromList(newAltGroupControllablesList);
            onControllablesChanged.Invoke(this);
        }

        protected void InitBaseControllables(string id, string groupType)
        {
            // These controllables exist from construction but only join the dictionary and list
            // when RebuildControllablesFrom runs. The two string params are fixed values: not
            // stored, not restored, not interactable and locked.
            _idParam = new ParamString(ControllablesSet, "id", "id", "Id", id, "", Controllable.LevelOption.Expert);
            _idParam.isStorable = false;
            _idParam.isRestorable = false;
            _idParam.SetNeverInteractable();
            _idParam.SetAlwaysLocked();
            _baseControllables.Add(_idParam);
            _baseControllablesSet.Add(_idParam);

            _groupTypeParam = new ParamString(ControllablesSet, "groupType", "groupType", "Group Type", groupType, "", Controllable.LevelOption.Expert);
            _groupTypeParam.isStorable = false;
            _groupTypeParam.isRestorable = false;
            _groupTypeParam.SetNeverInteractable();
            _groupTypeParam.SetAlwaysLocked();
            _baseControllables.Add(_groupTypeParam);
            _baseControllablesSet.Add(_groupTypeParam);

            // Two listeners split the param's changes into non-interactive and interactive paths,
            // which lead to the matching static selection property. It is neither stored nor
            // restored, so global selection never survives a save.
            _globalSelectedParam = new ParamBool("globalSelected", "globalSelected", "Global Selected", false, Controllable.LevelOption.Expert);
            _globalSelectedParam.isStorable = false;
            _globalSelectedParam.isRestorable = false;
            _globalSelectedParam.useCustomInteractiveUndo = true;
            _globalSelectedParam.OnValueChangedNonInteractive.AddListener(OnGlobalSelectedValueChanged);
            _globalSelectedParam.OnValueChangedInteractive.AddListener(OnGlobalSelectedValueChangedInteractive);
            _globalSelectedParam.Visible = false;
            _baseControllables.Add(_globalSelectedParam);
            _baseControllablesSet.Add(_globalSelectedParam);


            // Each global action maps its non-interactive trigger and its interactive trigger to
            // the matching pair of methods.
            _globalSelectAction = new Action("GlobalSelect", "GlobalSelect", "Global Select", Controllable.LevelOption.Expert);
            _globalSelectAction.useCustomInteractiveUndo = true;
            _globalSelectAction.OnTriggeredNonInteractive.AddListener(GlobalSelect);
            _globalSelectAction.OnTriggeredInteractive.AddListener(GlobalSelectInteractive);
            _baseControllables.Add(_globalSelectAction);
            _baseControllablesSet.Add(_globalSelectAction);

            _globalDeselectAction = new Action("GlobalDeselect", "GlobalDeselect", "Global Deselect", Controllable.LevelOption.Expert);
            _globalDeselectAction.useCustomInteractiveUndo = true;
            _globalDeselectAction.OnTriggeredNonInteractive.AddListener(GlobalDeselect);
            _globalDeselectAction.OnTriggeredInteractive.AddListener(GlobalDeselectInteractive);
            _globalDeselectAction.Visible = false;
            _baseControllables.Add(_globalDeselectAction);
            _baseControllablesSet.Add(_globalDeselectAction);

            _globalToggleSelectAction = new Action("GlobalToggleSelect", "GlobalToggleSelect", "Global Toggle Select", Controllable.LevelOption.Expert);
            _globalToggleSelectAction.useCustomInteractiveUndo = true;
            _globalToggleSelectAction.OnTriggeredNonInteractive.AddListener(ToggleGlobalSelect);
            _globalToggleSelectAction.OnTriggeredInteractive.AddListener(ToggleGlobalSelectInteractive);
            _baseControllables.Add(_globalToggleSelectAction);
            _baseControllablesSet.Add(_globalToggleSelectAction);




            // A single OnValueChanged listener covers both interactive and non-interactive
            // changes, unlike the global selection param.
            _selectedParam = new ParamBool("selected", "selected", "Selected", false, Controllable.LevelOption.Expert);
            _selectedParam.OnValueChanged.AddListener(OnSelectedValueChanged);
            _selectedParam.isStorable = false;
            _selectedParam.isRestorable = false;
            _selectedParam.Visible = false;
            _baseControllables.Add(_selectedParam);
            _baseControllablesSet.Add(_selectedParam);


            _selectAction = new Action("Select", "Select", "Select", Controllable.LevelOption.Expert);
            _selectAction.OnTriggered.AddListener(Select);
            _selectAction.Visible = false;
            _baseControllables.Add(_selectAction);
            _baseControllablesSet.Add(_selectAction);

            _deselectAction = new Action("Deselect", "Deselect", "Deselect", Controllable.LevelOption.Expert);
            _deselectAction.OnTriggered.AddListener(Deselect);
            _deselectAction.Visible = false;
            _baseControllables.Add(_deselectAction);
            _baseControllablesSet.Add(_deselectAction);

            _toggleSelectAction = new Action("ToggleSelect", "ToggleSelect", "Toggle Select", Controllable.LevelOption.Expert);
            _toggleSelectAction.OnTriggered.AddListener(ToggleSelect);
            _toggleSelectAction.Visible = false;
            _baseControllables.Add(_toggleSelectAction);
            _baseControllablesSet.Add(_toggleSelectAction);

        }
        /// <summary>
        /// The list keeps creation order for RebuildControllablesFrom. The set makes membership
        /// checks in RefreshActiveParams quick.
        /// </summary>
        protected List<Controllable> _baseControllables = new List<Controllable>();
        protected HashSet<Controllable> _baseControllablesSet = new HashSet<Controllable>();

        private bool wasBuilt = false;
        /// <summary>
        /// True when there are no child groups and the group either was never rebuilt or was
        /// rebuilt with nothing beyond its base controllables. For example, if the list holds only
        /// the base controllables, the difference is 0, so a childless group qualifies. Alt group
        /// members count as content.
        /// </summary>
        internal virtual bool NeedsRemoval { get { return ((!(wasBuilt) || ((_controllablesList.Count - _baseControllables.Count) == 0)) && (_controllablesSetGroups.Count == 0)); } }
        protected List<ControllablesSetGroup> removeList = new List<ControllablesSetGroup>();
        internal virtual bool RemoveEmptyGroups(ref bool aGroupWasRemoved)
        {
            // Works from the bottom up: children decide first, and any removed child is taken out
            // only after the loop, because changing a List during foreach throws. aGroupWasRemoved
            // becomes true if any group in the subtree went away.
            bool hasValidChildGroups = false;
            removeList.Clear();
            foreach (ControllablesSetGroup group in _controllablesSetGroups)
            {
                if (group.RemoveEmptyGroups(ref aGroupWasRemoved))
                    removeList.Add(group);
                else
                    hasValidChildGroups = true;
            }
            foreach (ControllablesSetGroup group in removeList)
                _controllablesSetGroups.Remove(group);
            // _controllablesList is empty only when the group has no members, not even base ones,
            // as after PrepareForRebuild. A group that passes disposes itself and returns true so
            // its parent drops it.
            if (!hasValidChildGroups && _controllablesList.Count == 0)
            {
                Dispose();
                aGroupWasRemoved = true;
                return true;
            }
            return false;
        }

        internal virtual void NotifyControllableVisibilityChanged()
        {
            // Fires at once, with no dirty-flag check, and leaves a pending deferred notification
            // still pending.
            onControllablesChanged.Invoke(this);
        }

        /// <summary>
        /// Set by any register or deregister call made with notify false. This lets a batch of
        /// changes raise one notification through NotifyControllablesChanged.
        /// </summary>
        protected bool controllablesChangedNotificationDirty = false;
        public virtual void NotifyControllablesChanged()
        {
            if (controllablesChangedNotificationDirty)
            {
                onControllablesChanged.Invoke(this);
                controllablesChangedNotificationDirty = false;
            }
        }
        /// <summary>
        /// Each group fires only if its own flag is set, but the walk always continues into
        /// children, so deferred changes anywhere in the subtree are flushed.
        /// </summary>
        public virtual void NotifyControllablesChangedHierarchical()
        {
            if (controllablesChangedNotificationDirty)
            {
                onControllablesChanged.Invoke(this);
                controllablesChangedNotificationDirty = false;
            }
            foreach (ControllablesSetGroup childGroup in _controllablesSetGroups)
                childGroup.NotifyControllablesChangedHierarchical();
        }

        protected int totalActionCount = 0;
        /// <summary>
        /// A running count kept by every add and remove path, alt group Actions included.
        /// </summary>
        public virtual int GetTotalActionCount()
        {
            return totalActionCount;
        }

        public virtual IEnumerable<Action> GetActions()
        {
            // Lazy over the live list, alt group Actions included. Registering or deregistering
            // during the enumeration makes the List enumerator throw.
            foreach (Controllable controllable in _controllablesList)
            {
                Action action = controllable as Action;
                if (action != null)
                    yield return action;
            }
        }

        public virtual bool HasAction(string id)
        {
            Controllable controllable;
            // Only regular members keyed by id are found; alt group Actions are not.
            return _controllables.TryGetValue(id, out controllable) && controllable is Action;
        }

        public virtual Action GetAction(string id)
        {
            Controllable controllable;
            if (_controllables.TryGetValue(id, out controllable) && controllable is Action)
                return (Action)controllable;
            else
                return null;
        }

        public virtual void RegisterAction(Action action, bool notify = true)
        {
            // A duplicate id is ignored with no notification. Unlike AddControllablesFromList,
            // this sets only Group, not Set.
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
        public virtual void DeregisterAction(Action action, bool notify = true)
        {
            // The entry is found by id, so the dictionary entry for action.Id is removed and the
            // count drops even if the stored instance differs.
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

        /// <summary>
        /// Tracked by instance only; the action is listed and counted but not keyed, so GetAction
        /// and HasAction do not see it. Its Group stays as it was.
        /// </summary>
        public virtual void RegisterAltGroupAction(Action action, bool notify = true)
        {
            if (!_altGroupControllables.Contains(action))
            {
                _altGroupControllables.Add(action);
                totalActionCount++;
                _controllablesList.Add(action);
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
        /// Undoes RegisterAltGroupAction by instance and keeps the count in step.
        /// </summary>
        public virtual void DeregisterAltGroupAction(Action action, bool notify = true)
        {
            if (_altGroupControllables.Contains(action))
            {
                _altGroupControllables.Remove(action);
                totalActionCount--;
                _controllablesList.Remove(action);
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
        /// A running count kept by every add and remove path, alt group Params included.
        /// </summary>
        protected int totalParamCount = 0;

        public virtual int GetTotalParamCount()
        {
            return totalParamCount;
        }

        public virtual IEnumerable<Param> GetParams()
        {
            // Lazy over the live list, alt group Params included; the list must not change during
            // enumeration.
            foreach (Controllable controllable in _controllablesList)
            {
                Param param = controllable as Param;
                if (param != null)
                    yield return param;
            }
        }

        public virtual bool HasParam(string id)
        {
            Controllable controllable;
            // Only regular members keyed by id are found; alt group Params are not.
            return _controllables.TryGetValue(id, out controllable) && controllable is Param;
        }

        public virtual Param GetParam(string id)
        {
            Controllable controllable;
            if (_controllables.TryGetValue(id, out controllable) && controllable is Param)
                return (Param)controllable;
            else
                return null;
        }

        public virtual void RegisterParam(Param param, bool notify = true)
        {
            // A duplicate id is ignored with no notification. Only Group is set, not Set.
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

        public virtual void DeregisterParam(Param param, bool notify = true)
        {
            // The entry is found by id, so the dictionary entry for param.Id is removed and the
            // count drops even if the stored instance differs.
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

        public virtual void RegisterAltGroupParam(Param param, bool notify = true)
        {
            // Tracked by instance only; the param is listed and counted but not keyed, stored or
            // restored by this group. Its Group is left unchanged.
            if (!_altGroupControllables.Contains(param))
            {
                _altGroupControllables.Add(param);
                totalParamCount++;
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

        public virtual void DeregisterAltGroupParam(Param param, bool notify = true)
        {
            // Undoes RegisterAltGroupParam by instance and keeps the count in step.
            if (_altGroupControllables.Contains(param))
            {
                _altGroupControllables.Remove(param);
                totalParamCount--;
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

        // Group constructor
        public ControllablesSetGroup(ControllablesSet set, string id, string groupType, ControllablesSetGroup container)
        {
            // A null groupType falls back to the id. Container and set are assigned before
            // InitBaseControllables and HierarchyChanged, because the id params are created
            // against the set and the paths are built from the container. set must not be null,
            // since its OnDisposed is subscribed to.
            if (groupType == null) groupType = id;
            _containerGroup = container;
            ControllablesSet = set;
            set.OnDisposed.AddListener(OnControllablesSetDisposed);
            InitBaseControllables(id, groupType);
            HierarchyChanged();
        }

        // ControllablesSet group constructor
        public ControllablesSetGroup(ControllablesSet set, string id, string groupType)
        {
            // Top-level form with no container, so Path, FullPath and Depth are derived from the
            // ControllablesSet. Child groups are made through CreateGroup instead.
            if (groupType == null) groupType = id;
            ControllablesSet = set;
            set.OnDisposed.AddListener(OnControllablesSetDisposed);
            InitBaseControllables(id, groupType);
            HierarchyChanged();
        }

        protected virtual void OnControllablesSetDisposed(ControllablesSet controllablesSet)
        {
            // Each group subscribes to the set on its own, so disposing the set disposes every
            // group of the tree without this group recursing.
            Dispose();
        }

        protected bool _wasDisposed = false;
        public virtual bool WasDisposed { get { return _wasDisposed; } }
        public UnityEvent<ControllablesSetGroup> OnDisposed { get { return _onDisposed; } }
        public UnityEvent<ControllablesSetGroup> OnBeginDisposeInteractive { get { return _onBeginDisposeInteractive; } }
        public UnityEvent<ControllablesSetGroup> OnEndDisposeInteractive { get { return _onEndDisposeInteractive; } }
        protected UnityEvent<ControllablesSetGroup> _onDisposed = new UnityEvent<ControllablesSetGroup>();
        protected UnityEvent<ControllablesSetGroup> _onBeginDisposeInteractive = new UnityEvent<ControllablesSetGroup>();
        protected UnityEvent<ControllablesSetGroup> _onEndDisposeInteractive = new UnityEvent<ControllablesSetGroup>();
        public virtual void Dispose()
        {
            // Idempotent: the listener removal and OnDisposed run only on the first call. Child
            // groups and members are not touched here.
            if (!(_wasDisposed))
            {
                ControllablesSet.OnDisposed.RemoveListener(OnControllablesSetDisposed);
                _onDisposed.Invoke(this);
            }
            _wasDisposed = true;
        }

        public virtual void DisposeInteractive()
        {
            // The begin and end events wrap Dispose only when the group is not yet disposed, so a
            // repeat call raises neither.
            if (!(_wasDisposed))
            {
                _onBeginDisposeInteractive.Invoke(this);
                Dispose();
                _onEndDisposeInteractive.Invoke(this);
            }
        }

        public UnityEvent<ControllablesSetGroup> OnEnabled { get { return _onEnabled; } }
        protected UnityEvent<ControllablesSetGroup> _onEnabled = new UnityEvent<ControllablesSetGroup>();
        internal virtual void Enabled() //called from ControllablesSet
        {
            // Children are notified before this group raises its own event, so listeners on a
            // parent see a subtree that is already enabled.
            foreach (ControllablesSetGroup childGroup in _controllablesSetGroups)//propagate to child groups
                childGroup.Enabled();
            _onEnabled.Invoke(this);
        }

        public UnityEvent<ControllablesSetGroup> OnDisabled { get { return _onDisabled; } }
        protected UnityEvent<ControllablesSetGroup> _onDisabled = new UnityEvent<ControllablesSetGroup>();
        internal virtual void Disabled() //called from ControllablesSet
        {
            // The highlight state is reset first, then children are notified before this group
            // raises its own OnDisabled.
            ClearHighlightCoroutine();
            foreach (ControllablesSetGroup childGroup in _controllablesSetGroups)//propagate to child groups
                childGroup.Disabled();
            _onDisabled.Invoke(this);
        }
    }
}
