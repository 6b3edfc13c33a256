/*
 * A string parameter limited to a list of choices and also bound to TextMeshPro dropdowns. It
 * keeps three parallel structures (the ordered choice list, a map from choice to position, and the
 * dropdown option list) plus the index of the current value, which is -1 when the value is empty
 * or not a choice. AddChoice, RemoveChoice, SetChoices and ClearChoices keep these in step,
 * refresh registered dropdowns and move the value to a valid choice when the old one is gone. Its
 * own InternalSetValue rejects any string that is neither a choice nor empty, and the index
 * properties turn a position into a choice before calling the matching Value property.
 */
using UnityEngine;
using UnityEngine.Events;
using TMPro;
using System.Collections.Generic;
using UltimateUtilities;
using static UltimateUtilities.UIUtils;

namespace CalvoMex
{
    public class ParamStringChooser : ParamString
    {
        override public int ValueType { get { return 45; } }

        /// <summary>
        /// Maps each choice to its position in _choices; rebuilt whenever positions shift.
        /// </summary>
        protected Dictionary<string, int> _choiceToIndex;
        /// <summary>
        /// One option per choice in the same order as _choices, so a dropdown index equals a choice
        /// index.
        /// </summary>
        protected List<TMP_Dropdown.OptionData> _valueDropdownOptions;
        protected List<string> _choices;
        public virtual IEnumerable<string> Choices
        {
            get
            {
                return _choices;
            }
        }

        /// <summary>
        /// Appends the choice, so existing indices and _valueIndex stay valid and the current value
        /// is untouched; an empty or duplicate choice only logs a warning.
        /// </summary>
        public virtual void AddChoice(string choice)
        {
            if (!string.IsNullOrEmpty(choice))
            {
                if (!_choices.Contains(choice))
                {
                    _choices.Add(choice);
                    _choiceToIndex.Add(choice, _choices.Count - 1);

                    _valueDropdownOptions.Add(new TMP_Dropdown.OptionData(choice));
                    if (_valueDropdowns != null)
                    {
                        SetDropdownsOptions(_valueDropdowns, _valueDropdownOptions);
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
        /// Removing shifts later choices down, so the map is rebuilt and the current index
        /// refreshed. Example: choices A, B, C with C chosen at index 2; removing A leaves B, C,
        /// the map gives C index 1 and _valueIndex becomes 1 with no value change. If the removed
        /// choice was chosen, Value moves to the first remaining choice or to "" when none are
        /// left, which records undo and fires events.
        /// </summary>
        public virtual void RemoveChoice(string choice)
        {
            if (!string.IsNullOrEmpty(choice))
            {
                if (_choices.Contains(choice))
                {
                    _choices.Remove(choice);

                    bool chosenToBeRemoved = false;
                    if (_value == choice)
                    {
                        chosenToBeRemoved = true;
                    }

                    _choiceToIndex.Clear();
                    for (int i = 0; i < _choices.Count; i++)
                    {
                        _choiceToIndex.Add(_choices[i], i);
                    }

                    // Options are matched by text, which equals the choice string.
                    _valueDropdownOptions.RemoveAll(option => option.text == choice);
                    if (_valueDropdowns != null)
                    {
                        SetDropdownsOptions(_valueDropdowns, _valueDropdownOptions);
                    }

                    if (chosenToBeRemoved)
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
                        int index;
                        if (_choiceToIndex.TryGetValue(_value, out index))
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
        /// Empties all structures and dropdowns and sets the value to "", the one value accepted
        /// without a matching choice.
        /// </summary>
        public virtual void ClearChoices()
        {
            _choices.Clear();
            _choiceToIndex.Clear();
            _valueDropdownOptions.Clear();
            if (_valueDropdowns != null)
            {
                SetDropdownsOptions(_valueDropdowns, _valueDropdownOptions);
            }
            Value = "";
        }

        /// <summary>
        /// Replaces the list in the given order, skipping empty entries and later duplicates with a
        /// warning. If the current value is still a choice, only its index is updated and the UI
        /// resynced, with no events or undo; otherwise Value is set to the first new choice, or ""
        /// for an empty list. Example: value "B" and new choices C, B, B give the list C, B, index
        /// 1, value unchanged.
        /// </summary>
        public virtual void SetChoices(List<string> newChoices)
        {
            _choices.Clear();
            _choiceToIndex.Clear();
            _valueDropdownOptions.Clear();

            int index = 0;
            int currentValueIndex = -1;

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
                    _choiceToIndex.Add(choice, index);

                    if (choice == _value)
                    {
                        currentValueIndex = index;
                    }

                    _valueDropdownOptions.Add(new TMP_Dropdown.OptionData(choice));
                    index++;
                }
                else
                {
                    Debug.LogWarning("ParamStringChooser: Empty choice provided in newChoices argument. Skipping.");
                }
            }

            if (_valueDropdowns != null)
            {
                SetDropdownsOptions(_valueDropdowns, _valueDropdownOptions);
            }

            if (currentValueIndex != -1)
            {
                _valueIndex = currentValueIndex;
                SyncValueUIElements();
            }
            else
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
        }

        /// <summary>
        /// These events hide the base class ones of the same name; this class's InternalSetValue
        /// raises them, passing the chooser itself.
        /// </summary>
        protected UnityEvent<ParamStringChooser> _onValueChanged = new UnityEvent<ParamStringChooser>();
        public UnityEvent<ParamStringChooser> OnValueChanged { get { return _onValueChanged; } }

        protected UnityEvent<ParamStringChooser> _onValueChangedInteractive = new UnityEvent<ParamStringChooser>();
        public UnityEvent<ParamStringChooser> OnValueChangedInteractive { get { return _onValueChangedInteractive; } }

        protected UnityEvent<ParamStringChooser> _onValueChangedNonInteractive = new UnityEvent<ParamStringChooser>();
        public UnityEvent<ParamStringChooser> OnValueChangedNonInteractive { get { return _onValueChangedNonInteractive; } }

        /// <summary>
        /// -1 means no valid selection; it stays there when the initial value is not among the
        /// choices.
        /// </summary>
        protected int _valueIndex = -1;

        /// <summary>
        /// Accepts only a listed choice or "", stores the matching index with the value and syncs
        /// dropdowns too. A rejected or locked write changes nothing but resyncs the UI, so a
        /// dropdown or input field showing another value goes back to the stored one.
        /// </summary>
        protected override void InternalSetValue(string value, bool doCallback = true, UndoOption undoOption = UndoOption.Normal, bool interactive = false)
        {
            if (_value != value)
            {
                if (!Locked)
                {
                    int index = -1;

                    // For "" the lookup is short-circuited, so index stays -1.
                    if (value == "" || _choiceToIndex.TryGetValue(value, out index))
                    {
                        if (undoEnabled)
                        {
                            switch (undoOption)
                            {
                                case UndoOption.Normal:
                                    {
                                        if (UndoManager.IsRecording || (UndoManager.IsCapturing && UndoManager.IsCapturingParam(this)))
                                        {
                                            UndoManager.RegisterStateChange(new ParamStringStateChange(this, _value, value));
                                        }
                                    }
                                    break;

                                case UndoOption.Force:
                                    {
                                        UndoManager.RegisterStateChange(new ParamStringStateChange(this, _value, value));
                                    }
                                    break;
                            }
                        }

                        _value = value;

                        SetNotDefaultValue(_value != _defaultValue);
                        _valueIndex = index;
                        SyncValueUIElements();

                        if (doCallback)
                        {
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
                        SyncValueUIElements();
                    }
                }
                else
                {
                    SyncValueUIElements();
                }
            }
        }

        /// <summary>
        /// Ignores indices that are out of range or already current; otherwise sets the choice at
        /// that position through Value, with normal undo and callbacks. The three properties below
        /// do the same through ValueNoUndo, ValueNoCallback and ValueInteractive.
        /// </summary>
        public virtual int ValueIndex
        {
            get
            {
                return _valueIndex;
            }
            set
            {
                if (_valueIndex != value && value >= 0 && value < _choices.Count)
                {
                    Value = _choices[value];
                }
            }
        }

        public virtual int ValueIndexNoUndo
        {
            get
            {
                return _valueIndex;
            }
            set
            {
                if (_valueIndex != value && value >= 0 && value < _choices.Count)
                {
                    ValueNoUndo = _choices[value];
                }
            }
        }

        public virtual int ValueIndexNoCallback
        {
            get
            {
                return _valueIndex;
            }
            set
            {
                if (_valueIndex != value && value >= 0 && value < _choices.Count)
                {
                    ValueNoCallback = _choices[value];
                }
            }
        }

        public virtual int ValueIndexInteractive
        {
            get
            {
                return _valueIndex;
            }
            set
            {
                if (_valueIndex != value && value >= 0 && value < _choices.Count)
                {
                    ValueInteractive = _choices[value];
                }
            }
        }

        /// <summary>
        /// Hides the base method so this class's writes also push _valueIndex into registered
        /// dropdowns; OnSyncValueUI is raised on every call.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        protected void SyncValueUIElements()
        {
            if (_valueUIElemntsCount > 0)
            {
                UIUtils.SetTextsValue(_valueTexts, _value);
                UIUtils.SetInputFieldsValueWithoutNotify(_valueInputFields, _value);
                UIUtils.SetDropdownsValueWithoutNotify(_valueDropdowns, _valueIndex);
            }

            onSyncValueUI.Invoke(this);
        }

        /// <summary>
        /// Repeats of the current index are ignored; an index outside the choice list becomes "",
        /// which clears the selection, and any other index writes its choice through
        /// ValueInteractive.
        /// </summary>
        protected virtual void OnValueDropdownValueChanged(int valueIndex)
        {
            if (valueIndex != _valueIndex)
            {
                string value = "";

                if (valueIndex >= 0 && valueIndex < _choices.Count)
                {
                    value = _choices[valueIndex];
                }

                ValueInteractive = value;
            }
        }

        protected HashSet<TMP_Dropdown> _valueDropdowns;
        /// <summary>
        /// The dropdown receives the current options, index and interactable state, reports changes
        /// to OnValueDropdownValueChanged and counts toward _valueUIElemntsCount like texts and
        /// input fields.
        /// </summary>
        public virtual void RegisterValueDropdown(TMP_Dropdown dropdown)
        {
            RegisterDropdown(ref _valueDropdowns, dropdown, _valueDropdownOptions, _valueIndex, _interactable, OnValueDropdownValueChanged);
            _valueUIElemntsCount++;
        }

        public virtual void DeregisterValueDropdown(TMP_Dropdown dropdown)
        {
            DeregisterDropdown(_valueDropdowns, dropdown, OnValueDropdownValueChanged);
            _valueUIElemntsCount--;
        }

        /// <summary>
        /// Extends the interactable sync to registered dropdowns.
        /// </summary>
        protected override void SyncInteractable()
        {
            base.SyncInteractable();

            SetDropdownsInteractable(_valueDropdowns, _interactable);
        }

        protected override void Init()
        {
            base.Init();

            AddTag("ParamStringChooser");
        }

        /// <summary>
        /// Runs after the base constructor has stored the value and builds the choice structures in
        /// the given order, skipping empty entries; _valueIndex is set only if the value matches a
        /// choice.
        /// </summary>
        protected void Init(string value, List<string> valueChoices)
        {
            _choices = new List<string>();
            _choiceToIndex = new Dictionary<string, int>();
            _valueDropdownOptions = new List<TMP_Dropdown.OptionData>();

            int index = 0;

            foreach (string choice in valueChoices)
            {
                if (!string.IsNullOrEmpty(choice))
                {
                    _choices.Add(choice);
                    _choiceToIndex.Add(choice, index);
                    _valueDropdownOptions.Add(new TMP_Dropdown.OptionData(choice));
                    if (choice == value)
                    {
                        _valueIndex = index;
                    }

                    index++;
                }
                else
                {
                    Debug.LogWarning("ParamStringChooser: Empty choice provided in valueChoices argument. Skipping.");
                }
            }
        }

        /// <summary>
        /// Each constructor passes through to ParamString and then builds the choice list from
        /// valueChoices.
        /// </summary>
        public ParamStringChooser(ControllablesSet set, string id, string type, string displayName, string value, List<string> valueChoices, string groupName = "", LevelOption level = LevelOption.Basic)
            : base(set, id, type, displayName, value, groupName, level)
        {
            Init(value, valueChoices);
        }

        public ParamStringChooser(ControllablesSet set, string id, string type, string displayName, string value, List<string> valueChoices, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic)
            : base(set, id, type, displayName, value, groupName, altGroupNames, alsoAddToSet, level)
        {
            Init(value, valueChoices);
        }

        public ParamStringChooser(string id, string type, string displayName, string value, List<string> valueChoices, LevelOption level = LevelOption.Basic)
            : base(id, type, displayName, value, level)
        {
            Init(value, valueChoices);
        }

        internal ParamStringChooser(ControllablesSetContainer container, string id, string type, string displayName, string value, List<string> valueChoices, LevelOption level = LevelOption.Basic)
            : base(container, id, type, displayName, value, level)
        {
            Init(value, valueChoices);
        }
    }
}
