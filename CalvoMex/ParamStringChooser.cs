using UnityEngine;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine.Events;
using UltimateUtilities;

namespace CalvoMex
{
    /// <summary>
    /// Parameter holding string value with a list of choices and index determining current selection.
    /// </summary>
    public class ParamStringChooser : ParamString
    {
        /// <summary>
        /// Value type enumeration value. (45)
        /// </summary>
        public override int ValueType => ValueTypeStringChooser;

        /// <summary>
        /// Mapping from value (choice string) to index in the choices list.
        /// </summary>
        protected Dictionary<string, int> _choiceToIndex;

        /// <summary>
        /// Dropdown options based on the choices.
        /// </summary>
        protected List<TMP_Dropdown.OptionData> _valueDropdownOptions;

        /// <summary>
        /// List of allowed choices for the value.
        /// </summary>
        protected List<string> _choices;

        /// <summary>
        /// References to Dropdowns that represent value.
        ///
        /// <para/> WARNING: This property should not be modified outside of CalvoMex framework. Not following this warning might result in undefined behavior.
        /// </summary>
        protected HashSet<TMP_Dropdown> _valueDropdowns;

        /// <summary>
        /// References to IndexedToggleGroups that represent value.
        ///
        /// <para/> WARNING: This property should not be modified outside of CalvoMex framework. Not following this warning might result in undefined behavior.
        /// </summary>
        protected HashSet<IndexedToggleGroup> _registeredIndexedToggleGroups;


        /// <summary>
        /// Event called when 'value' gets changed.
        ///
        /// <para/> This and other 'OnValueChanged*' events are the best choice for UI callbacks that need to respond to value changes. They are superior to 'OnChanged' event, which is general event to respond to any parameter value change and might be used for other purposes.
        /// </summary>
        protected UnityEvent<ParamStringChooser> _onValueChanged = new UnityEvent<ParamStringChooser>();

        /// <summary>
        /// Event called when <c>value</c> gets changed by an interactive change.
        ///
        /// <para/> This and other 'OnValueChanged*' events are the best choice for UI callbacks that need to respond to value changes. They are superior to 'OnChanged' event, which is general event to respond to any parameter value change and might be used for other purposes.
        /// </summary>
        protected UnityEvent<ParamStringChooser> _onValueChangedInteractive = new UnityEvent<ParamStringChooser>();

        /// <summary>
        /// Event called when <c>value</c> gets changed by a non interactive change.
        ///
        /// <para/> This and other 'OnValueChanged*' events are the best choice for UI callbacks that need to respond to value changes. They are superior to 'OnChanged' event, which is general event to respond to any parameter value change and might be used for other purposes.
        /// </summary>
        protected UnityEvent<ParamStringChooser> _onValueChangedNonInteractive = new UnityEvent<ParamStringChooser>();


        /// <summary>
        /// Index of this selection in choices list.
        /// </summary>
        protected int _valueIndex = -1;

        /// <summary>
        /// Unmodifiable list of choices.
        /// </summary>
        public virtual IEnumerable<string> Choices => _choices;

        /// <summary>
        /// Add choice to the list.
        /// </summary>
        /// <param name="choice"> Choice to add. </param>
        public virtual void AddChoice(string choice)
        {
            // Null and empty choices are refused because "" stands for no selection in
            // InternalSetValue.
            if (!string.IsNullOrEmpty(choice))
            {
                if (!_choices.Contains(choice))
                {
                    // Appending keeps existing indices valid; the new choice gets the last index,
                    // Count - 1.
                    _choices.Add(choice);
                    _choiceToIndex.Add(choice, _choices.Count - 1);
                    // Options stay in the same order as _choices, so a dropdown index equals a
                    // choice index.
                    _valueDropdownOptions.Add(new TMP_Dropdown.OptionData(choice));

                    // Null until the first dropdown is registered; later dropdowns receive the
                    // options when they register.
                    if (_valueDropdowns != null)
                    {
                        UIUtils.SetDropdownsOptions(_valueDropdowns, _valueDropdownOptions);
                    }
                }
                else
                {
                    Debug.LogWarning("ParamStringChooser: Choice " + choice + " already exists.");
                }
            }
            else
            {
                Debug.LogWarning("ParamStringChooser: Empty choice provided. Skipping.");
            }
        }

        /// <summary>
        /// Remove choice from the list.
        /// </summary>
        /// <param name="choice"> Choice to remove. </param>
        public virtual void RemoveChoice(string choice)
        {
            if (!string.IsNullOrEmpty(choice))
            {
                if (_choices.Contains(choice))
                {
                    // Removing shifts every later choice down by one index.
                    _choices.Remove(choice);

                    bool hasToChangeValue = false;
                    if (_value == choice)
                    {
                        hasToChangeValue = true;
                    }

                    // The whole map is rebuilt because of that shift. Example: [a, b, c] minus a
                    // gives b at 0 and c at 1.
                    _choiceToIndex.Clear();
                    for (int i = 0; i < _choices.Count; i++)
                    {
                        _choiceToIndex.Add(_choices[i], i);
                    }

                    // Choices are unique, so this removes at most one option and keeps the options
                    // aligned with _choices.
                    _valueDropdownOptions.RemoveAll(option => option.text == choice);

                    if (_valueDropdowns != null)
                    {
                        UIUtils.SetDropdownsOptions(_valueDropdowns, _valueDropdownOptions);
                    }

                    // A removed current value is replaced by the first remaining choice, or by ""
                    // when none is left, through Value so undo and events run.
                    if (hasToChangeValue)
                    {
                        if (_choices.Count > 0)
                        {
                            Value = _choices[0];
                        }
                        else
                        {
                            Value = "";
                        }
                    }
                    else
                    {
                        // The value string is unchanged, so only the index and UI are updated and
                        // no change events fire. Example: value c at index 2 moves to 1 after
                        // removing a. A value of "" has no entry and is left as is.
                        if (_choiceToIndex.TryGetValue(_value, out int index))
                        {
                            _valueIndex = index;
                            SyncValueUIElements();
                        }
                    }
                }
                else
                {
                    Debug.LogWarning("ParamStringChooser: Choice " + choice + " not found.");
                }
            }
            else
            {
                Debug.LogWarning("ParamStringChooser: Empty choice provided. Skipping.");
            }
        }

        /// <summary>
        /// Clear choices list.
        /// </summary>
        public virtual void ClearChoices()
        {
            // All three collections are cleared together so choices, indices and options stay
            // aligned.
            _choices.Clear();
            _choiceToIndex.Clear();
            _valueDropdownOptions.Clear();

            if (_valueDropdowns != null)
            {
                UIUtils.SetDropdownsOptions(_valueDropdowns, _valueDropdownOptions);
            }

            // Goes through Value: a non-empty value becomes "" with undo and events, and an
            // already empty value is a no-op.
            Value = "";
        }

        /// <summary>
        /// Set choices list value.
        /// </summary>
        /// <param name="newChoices"> New choices list. </param>
        public virtual void SetChoices(List<string> newChoices)
        {
            // newChoices must not be null. A repeated choice is skipped with a warning, as AddChoice
            // does.
            _choices.Clear();
            _choiceToIndex.Clear();
            _valueDropdownOptions.Clear();

            // counter advances only on accepted entries, so skipped empty strings leave no gaps in
            // the indices.
            int counter = 0;
            int prevIndex = -1;
            foreach (string choice in newChoices)
            {
                if (!string.IsNullOrEmpty(choice))
                {
                    if (_choiceToIndex.ContainsKey(choice))
                    {
                        Debug.LogWarning("ParamStringChooser: Choice " + choice + " already exists.");
                        continue;
                    }

                    _choices.Add(choice);
                    _choiceToIndex.Add(choice, counter);

                    // Remembers where the current value lands in the new list, if it is still
                    // present.
                    if (choice == _value)
                    {
                        prevIndex = counter;
                    }

                    _valueDropdownOptions.Add(new TMP_Dropdown.OptionData(choice));

                    counter++;
                }
                else
                {
                    Debug.LogWarning("ParamStringChooser: Empty choice provided in newChoices argument. Skipping.");
                }
            }

            if (_valueDropdowns != null)
            {
                UIUtils.SetDropdownsOptions(_valueDropdowns, _valueDropdownOptions);
            }

            // The current value survives, so only the index and UI are refreshed, with no undo
            // entry and no change events.
            if (prevIndex != -1)
            {
                _valueIndex = prevIndex;
                SyncValueUIElements();
            }
            else
            {
                // Otherwise the value falls back to the first choice or "", through Value with the
                // usual undo and events.
                if (_choices.Count > 0)
                {
                    Value = _choices[0];
                }
                else
                {
                    Value = "";
                }
            }
        }

        /// <summary>
        /// Event called when 'value' gets changed.
        ///
        /// <para/> This and other 'OnValueChanged*' events are the best choice for UI callbacks that need to respond to value changes. They are superior to 'OnChanged' event, which is general event to respond to any parameter value change and might be used for other purposes.
        /// </summary>
        public UnityEvent<ParamStringChooser> OnValueChanged => _onValueChanged;

        /// <summary>
        /// Event called when <c>value</c> gets changed by an interactive change.
        ///
        /// <para/> This and other 'OnValueChanged*' events are the best choice for UI callbacks that need to respond to value changes. They are superior to 'OnChanged' event, which is general event to respond to any parameter value change and might be used for other purposes.
        /// </summary>
        public UnityEvent<ParamStringChooser> OnValueChangedInteractive => _onValueChangedInteractive;

        /// <summary>
        /// Event called when <c>value</c> gets changed by a non interactive change.
        ///
        /// <para/> This and other 'OnValueChanged*' events are the best choice for UI callbacks that need to respond to value changes. They are superior to 'OnChanged' event, which is general event to respond to any parameter value change and might be used for other purposes.
        /// </summary>
        public UnityEvent<ParamStringChooser> OnValueChangedNonInteractive => _onValueChangedNonInteractive;


        /// <summary>
        /// Set internal parameter value.
        /// </summary>
        /// <param name="value"> Value to be set. </param>
        /// <param name="doCallback"> Wheter to do callback after value set. </param>
        /// <param name="undoOption"> Behavior toward undo system. </param>
        /// <param name="interactive"> True if this set should be registered as interactive change. </param>
        protected override void InternalSetValue(string value, bool doCallback = true, UndoOption undoOption = UndoOption.Normal, bool interactive = false)
        {
            // Unlike the base version, ValueSetModifier is not applied here and no path is
            // captured for controlsPath.
            if (_value != value)
            {
                if (!Locked)
                {
                    int index = -1;
                    // Only "" or a known choice is accepted. For "", short-circuiting skips the
                    // lookup, so index stays -1, meaning no selection.
                    if (value == "" || _choiceToIndex.TryGetValue(value, out index))
                    {
                        if (undoEnabled)
                        {
                            switch (undoOption)
                            {
                                case UndoOption.Normal:
                                    if (UndoManager.IsRecording || (UndoManager.IsCapturing && UndoManager.IsCapturingParam(this)))
                                    {
                                        // The state change stores strings, not indices, so undo
                                        // and redo work out the index again through this method.
                                        UndoManager.RegisterStateChange(new ParamStringStateChange(this, _value, value));
                                    }

                                    break;
                                case UndoOption.Force:
                                    UndoManager.RegisterStateChange(new ParamStringStateChange(this, _value, value));

                                    break;
                            }
                        }

                        _value = value;

                        SetNotDefaultValue(_value != _defaultValue);

                        // The index is stored together with the value and before the UI sync,
                        // which reads both.
                        _valueIndex = index;
                        SyncValueUIElements();

                        if (doCallback)
                        {
                            // Only the chooser-typed events fire here; the ParamString-typed
                            // onValueChanged events inherited from the base class are not invoked
                            // for a chooser.
                            _onChanged.Invoke(this);
                            _onValueChanged.Invoke(this);
                            if (interactive)
                            {
                                _onValueChangedInteractive.Invoke(this);
                            }
                            else
                            {
                                _onValueChangedNonInteractive.Invoke(this);
                            }
                        }
                    }
                    else
                    {
                        // An unknown value is rejected, and the UI is re-synced so a widget that
                        // showed it reverts to the stored value.
                        SyncValueUIElements();
                    }
                }
                else
                {
                    // Locked: the value is kept and the UI is reverted to it.
                    SyncValueUIElements();
                }
            }
        }


        /// <summary>
        /// The index of the current selection in the choices list.
        /// </summary>
        public virtual int ValueIndex
        {
            get
            {
                return _valueIndex;
            }
            set
            {
                // Equal or out-of-range indices are ignored silently; -1 cannot be set this way,
                // only through Value = "".
                if (_valueIndex != value)
                    if (value >= 0 && value < _choices.Count)
                        Value = _choices[value];
            }
        }

        /// <summary>
        /// Value index while preventing undo system actions.
        /// </summary>
        public virtual int ValueIndexNoUndo
        {
            get
            {
                return _valueIndex;
            }
            set
            {
                // Same guard as ValueIndex; the choice string goes through ValueNoUndo.
                if (_valueIndex != value)
                    if (value >= 0 && value < _choices.Count)
                        ValueNoUndo = _choices[value];
            }
        }

        /// <summary>
        /// The index of the current selection in the choices list while preventing callbacks.
        /// </summary>
        public virtual int ValueIndexNoCallback
        {
            get
            {
                return _valueIndex;
            }
            set
            {
                // Same guard as ValueIndex; the choice string goes through ValueNoCallback.
                if (_valueIndex != value)
                    if (value >= 0 && value < _choices.Count)
                        ValueNoCallback = _choices[value];
            }
        }

        /// <summary>
        /// The index of the current selection in the choices list as an interactive change. This means that change offered by UI or direct script actions can be temporary (waiting for deactivation) until "permanent" change starts.
        ///
        /// For example, after this change starts using UI/direct action it can be changed multiple times and if canceled (UI lost focus) becomes "permanent" change. But if its stopped/deactivated it will undo to the state when change started.
        /// </summary>
        public virtual int ValueIndexInteractive
        {
            get
            {
                return _valueIndex;
            }
            set
            {
                // Same guard as ValueIndex; the choice string goes through ValueInteractive.
                if (_valueIndex != value)
                    if (value >= 0 && value < _choices.Count)
                        ValueInteractive = _choices[value];
            }
        }


        /// <summary>
        /// Synchronizes value UI elements.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected new void SyncValueUIElements()
        {
            // Declared with new, not override: calls from ParamString code, such as the
            // CharacterLimit setter, still reach the base version, which leaves dropdowns and
            // toggle groups untouched.
            if (_valueUIElemntsCount > 0)
            {
                UIUtils.SetTextsValue(_valueTexts, _value);
                UIUtils.SetInputFieldsValueWithoutNotify(_valueInputFields, _value);
                // Without-notify setters stop the dropdown and toggle callbacks from firing back
                // into this parameter.
                UIUtils.SetDropdownsValueWithoutNotify(_valueDropdowns, _valueIndex);
                UIUtils.SetIndexedToggleGroupsValueWithoutNotify(_registeredIndexedToggleGroups, _valueIndex);
            }

            onSyncValueUI.Invoke(this);
        }


        /// <summary>
        /// Callback for UI Dropdown selection changed event that copies the selection.
        /// </summary>
        /// <param name="valueIndex"> Index of the new selection from the UI Dropdown. </param>
        protected virtual void OnValueDropdownValueChanged(int valueIndex)
        {
            // Echoes of the current index are ignored. An index outside the choices, such as -1,
            // clears the value to "".
            if (valueIndex != _valueIndex)
            {
                string newValue = "";
                if (valueIndex >= 0 && valueIndex < _choices.Count)
                {
                    newValue = _choices[valueIndex];
                }

                ValueInteractive = newValue;
            }
        }

        /// <summary>
        /// Registers automatically handled UI dropdown that might be used for UI dispaly and manipulation of value index.
        ///
        /// <para/> The dropdown will be automatically set to display value index and callbacks for regulating value and interactable state change will be set. On destruction of UI dropdown the system will deregister it automatically.
        /// </summary>
        /// <param name="dropdown"> Dropdown to register. </param>
        public virtual void RegisterValueDropdown(TMP_Dropdown dropdown)
        {
            // The shared options list and the current index seed the dropdown, and it counts
            // toward the same counter as texts and input fields.
            UIUtils.RegisterDropdown(ref _valueDropdowns, dropdown, _valueDropdownOptions, _valueIndex, _interactable, OnValueDropdownValueChanged);

            _valueUIElemntsCount++;
        }

        /// <summary>
        /// Deregisters dropdown from display/manipulation of value index.
        /// </summary>
        /// <param name="dropdown"> Dropdown to deregister. </param>
        public virtual void DeregisterValueDropdown(TMP_Dropdown dropdown)
        {
            UIUtils.DeregisterDropdown(_valueDropdowns, dropdown, OnValueDropdownValueChanged);

            // Must pair one-to-one with RegisterValueDropdown to keep the counter in step.
            _valueUIElemntsCount--;
        }


        /// <summary>
        /// Callback for UI IndexedToggleGroup selection changed event that copies the selection.
        /// </summary>
        /// <param name="valueIndex"> Index of the new selection from the UI IndexedToggleGroup. </param>
        protected virtual void OnValueIndexedToggleGroupValueChanged(int valueIndex)
        {
            // Same rules as OnValueDropdownValueChanged.
            if (valueIndex != _valueIndex)
            {
                string newValue = "";
                if (valueIndex >= 0 && valueIndex < _choices.Count)
                {
                    newValue = _choices[valueIndex];
                }

                ValueInteractive = newValue;
            }
        }

        /// <summary>
        /// Registers automatically handled UI IndexedToggleGroup that might be used for UI dispaly and manipulation of value index.
        ///
        /// <para/> The IndexedToggleGroup will be automatically set to display value index and callbacks for regulating value and interactable state change will be set. On destruction of UI IndexedToggleGroup the system will deregister it automatically.
        /// </summary>
        /// <param name="indexedToggleGroup"> IndexedToggleGroup to register. </param>
        public virtual void RegisterIndexedToggleGroup(IndexedToggleGroup indexedToggleGroup)
        {
            UIUtils.RegisterIndexedToggleGroup(ref _registeredIndexedToggleGroups, indexedToggleGroup, _valueIndex, _interactable, OnValueIndexedToggleGroupValueChanged);

            _valueUIElemntsCount++;
        }

        /// <summary>
        /// Deregisters IndexedToggleGroup from display/manipulation of value index.
        /// </summary>
        /// <param name="indexedToggleGroup"> IndexedToggleGroup to deregister. </param>
        public virtual void DeregisterIndexedToggleGroup(IndexedToggleGroup indexedToggleGroup)
        {
            UIUtils.DeregisterIndexedToggleGroup(_registeredIndexedToggleGroups, indexedToggleGroup, OnValueIndexedToggleGroupValueChanged);

            _valueUIElemntsCount--;
        }



        /// <summary>
        /// Synchronizes interactable state with UI elements
        /// </summary>
        protected override void SyncInteractable()
        {
            base.SyncInteractable();

            // The base call covers input fields; dropdowns and indexed toggle groups are added here.
            UIUtils.SetDropdownsInteractable(_valueDropdowns, _interactable);
            UIUtils.SetIndexedToggleGroupsInteractable(_registeredIndexedToggleGroups, _interactable);
        }

        /// <summary>
        /// Adds value chooser to tags.
        /// </summary>
        protected override void Init()
        {
            base.Init();

            AddTag("ParamStringChooser");
        }

        /// <summary>
        /// Initializes the instance.
        /// </summary>
        /// <param name="value"> Default value. </param>
        /// <param name="valueChoices"> Choices for the value. </param>
        protected void Init(string value, List<string> valueChoices)
        {
            // The collections are created here, after the base constructor has already set the
            // value and default, so no choice method can be used before this runs.
            _choices = new List<string>();
            _choiceToIndex = new Dictionary<string, int>();
            _valueDropdownOptions = new List<TMP_Dropdown.OptionData>();

            int counter = 0;
            foreach (string choice in valueChoices)
            {
                // Empty entries are skipped and do not use up an index.
                if (!string.IsNullOrEmpty(choice))
                {
                    _choices.Add(choice);
                    // Duplicate entries in valueChoices make Dictionary.Add throw.
                    _choiceToIndex.Add(choice, counter);
                    _valueDropdownOptions.Add(new TMP_Dropdown.OptionData(choice));

                    // A value that is not among the choices is still kept as the value, with
                    // _valueIndex left at -1.
                    if (choice == value)
                    {
                        _valueIndex = counter;
                    }

                    counter++;
                }
                else
                {
                    Debug.LogWarning("ParamStringChooser: Empty choice provided in valueChoices argument. Skipping.");
                }
            }
        }

        /// <summary>
        /// Create <c>ParamStringChooser</c> in provided <c>ControllableSet</c>.
        /// </summary>
        /// <remarks>
        /// <para> Compared to <c>Param(string, string, string, string, List<string>, Control.LevelOption)</c> constructor this constructor defines hierarchal position for this parameter. </para>
        /// </remarks>
        /// <param name="set"> <c>ControllableSet</c> that will contain this parameter. </param>
        /// <param name="id"> Unique id for this <c>ParamStringChooser</c> in scope of the <c>ControllableSet</c> containing it. </param>
        /// <param name="type"> ID of this parameter's type. </param>
        /// <param name="displayName"> Name suitable to display to the user. </param>
        /// <param name="value"> Default value. </param>
        /// <param name="valueChoices"> Choices for the value. </param>
        /// <param name="groupName"> Name of the group this parameter belongs to. (optional) </param>
        /// <param name="level"> Level of operator access required to interact with this parameter.  (optional) </param>
        public ParamStringChooser(ControllablesSet set, string id, string type, string displayName, string value, List<string> valueChoices, string groupName = "", LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, value, groupName, level)
        {
            // The base constructor sets value and default; this call adds the choices.
            Init(value, valueChoices);
        }

        /// <summary>
        /// Create <c>ParamStringChooser</c> in provided <c>ControllableSet</c> and group <c>ControllableGroup</c>.
        ///
        /// <para/> User selects alternative group names (<c>altGroupNames</c>) in UI which is a filter causing UI to list only parameters that contain given name in their group names list.
        /// </summary>
        /// <remarks>
        /// <para> Compared to <c>Param(ControllablesSet, string, string, string, string, string, Control.LevelOption)</c> constructor this constructor gives option to assign parameter to multiple alternative groups/categories.</para>
        /// </remarks>
        /// <param name="set"> <c>ControllableSet</c> that will contain this parameter. </param>
        /// <param name="id"> Unique id for this <c>ParamStringChooser</c> in scope of the <c>ControllableSet</c> containing it. </param>
        /// <param name="type"> ID of this parameter's type. </param>
        /// <param name="displayName"> Name suitable to display to the user. </param>
        /// <param name="value"> Default value. </param>
        /// <param name="valueChoices"> Choices for the value. </param>
        /// <param name="groupName"> Name of the group this parameter belongs to. </param>
        /// <param name="altGroupNames"> User selectable names for alternative groups along with <c>groupName</c> that will determine position of this parameter in UI. </param>
        /// <param name="alsoAddToSet"> If this parameter should be added to its additional set. </param>
        /// <param name="level"> Level of operator access required to interact with this parameter. (optional) </param>
        public ParamStringChooser(ControllablesSet set, string id, string type, string displayName, string value, List<string> valueChoices, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, value, groupName, altGroupNames, alsoAddToSet, level)
        {
            Init(value, valueChoices);
        }

        /// <summary>
        /// Create <c>ParamStringChooser</c> in main (first in list) set, but it won't be connected to it, thus, it won't be connected to the entire system. It won't be possible to create Param active animation override or input. For parenting within the system check other constructors.
        ///
        /// <para/> List of <c>ParamStringChooser</c> instances created this way can be handled by system independent methods like <c>ControllableStore.From(ParamType, List,Controllable)</c>.
        /// </summary>
        /// <remarks>
        /// <para> Compared to other constructors this constructor doesn't tries to connect parameter to <c>ControllableSet</c> or groups. </para>
        /// </remarks>
        /// <param name="id"> Unique id for this <c>ParamStringChooser</c>. </param>
        /// <param name="type"> ID of this parameter's type. </param>
        /// <param name="displayName"> Name suitable to display to the user. </param>
        /// <param name="value"> Default value. </param>
        /// <param name="valueChoices"> Choices for the value. </param>
        /// <param name="level"> Level of operator access required to interact with this parameter.  (optional) </param>
        public ParamStringChooser(string id, string type, string displayName, string value, List<string> valueChoices, LevelOption level = LevelOption.Basic) : base(id, type, displayName, value, level)
        {
            Init(value, valueChoices);
        }

        /// <summary>
        /// Create <c>ParamStringChooser</c> only limited to its own container.
        /// </summary>
        /// <param name="container"> Container that will contain this <c>ParamStringChooser</c>. </param>
        /// <param name="id"> Unique id for this <c>ParamStringChooser</c> in scope of the <c>ControllablesSetContainer</c> containing it. </param>
        /// <param name="type"> ID of this parameter's type. </param>
        /// <param name="displayName"> Name suitable to display to the user. </param>
        /// <param name="value"> Default value. </param>
        /// <param name="valueChoices"> Choices for the value. </param>
        /// <param name="level"> Level of operator access required to interact with this parameter. Default is <c>Control.LevelOption.Basic</c>. </param>
        internal ParamStringChooser(ControllablesSetContainer container, string id, string type, string displayName, string value, List<string> valueChoices, LevelOption level = LevelOption.Basic) : base(container, id, type, displayName, value, level)
        {
            Init(value, valueChoices);
        }
    }
}
