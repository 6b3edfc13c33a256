using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System;

namespace CalvoMex
{
    /// <summary>
    /// A class that filters a <see cref="ControllablesSet"/> down to an enumerable of <see cref="Controllable"/>s that match a <see cref="BooleanExpression"/>.<br/>
    /// The <see cref="BooleanExpression"/>s used in these filters supports the following literals:
    /// <list type="table">
    /// <item>
    /// <term><c>Level.Equals:<value></c></term>
    /// <description>
    /// Matches if the <see cref="Controllable.Level"/> equals the <paramref name="value"/> (as an <c>int</c>).
    /// </description>
    /// </item>
    /// <item>
    /// <term><c>Level.LE:<value></c></term>
    /// <description>
    /// Matches if the <see cref="Controllable.Level"/> is less than or equal to the <paramref name="value"/> (as an <c>int</c>).
    /// </description>
    /// </item>
    /// <item>
    /// <term><c>Visible</c></term>
    /// <description>
    /// Matches if the <see cref="Controllable.Visible"/>property is <c>true</c>.
    /// </description>
    /// </item>
    /// </list>
    /// </summary>
    public class ControllablesSetFilter: IDisposable
    {
        #region Fields

        protected HashSet<TMP_Text> _displayNameTexts;
        protected BooleanExpression _booleanExpression;
        protected Controllable _controllableToEval;
        protected HashSet<TMP_Text> _booleanExpressionTexts;
        protected static ControllablesSetFilter _globalSelectedControllablesSetFilter;
        protected UnityEvent<ControllablesSetFilter> _onGlobalSelect = new UnityEvent<ControllablesSetFilter>();
        protected UnityEvent<ControllablesSetFilter> _onGlobalDeselect = new UnityEvent<ControllablesSetFilter>();
        protected bool _globalSelected;
        protected HashSet<RectTransform> globalSelectedIndicators;
        protected HashSet<Button> _globalSelectButtons;
        protected HashSet<Button> _globalDeselectButtons;
        protected HashSet<Button> _toggleGlobalSelectButtons;
        protected HashSet<Toggle> _globalSelectedToggles;
        protected UnityEvent<ControllablesSetFilter> _onSelect = new UnityEvent<ControllablesSetFilter>();
        protected UnityEvent<ControllablesSetFilter> _onDeselect = new UnityEvent<ControllablesSetFilter>();
        protected bool _selected;
        protected HashSet<RectTransform> selectedIndicators;
        protected HashSet<Button> _selectButtons;
        protected HashSet<Button> _deselectButtons;
        protected HashSet<Button> _toggleSelectButtons;
        protected HashSet<Toggle> _selectedToggles;
        protected Dictionary<string, Controllable> _controllables = new Dictionary<string, Controllable>();
        protected Dictionary<Controllable, int> _controllablesToIndex = new Dictionary<Controllable, int>();
        protected List<Controllable> _controllablesList = new List<Controllable>();
        protected bool _dirty;
        protected UnityEvent<ControllablesSetFilter> onControllablesChanged = new UnityEvent<ControllablesSetFilter>();
        protected UnityEvent<ControllablesSetFilter> _onDisposed = new UnityEvent<ControllablesSetFilter>();

        #endregion
        #region Properties

        /// <summary>
        /// Controllables set to be filtered.
        /// </summary>
        public ControllablesSet ControllablesSet { get; protected set; }
        /// <summary>
        /// Display name for this filter.
        /// </summary>
        public string DisplayName { get; protected set; }

        #endregion
        #region Functions

        #region Display Name Text and Display Name UI

        /// <summary>
        /// Register and sync a <see cref="TMP_Text"/> for the display name of this filter.
        /// </summary>
        /// <param name="text">The text to be registered and sync.</param>
        public virtual void RegisterDisplayNameText(TMP_Text text) => UIUtils.RegisterText(ref _displayNameTexts, text, DisplayName);
        /// <summary>
        /// Stop syncing the display name text of this filter on <see cref="TMP_Text"/>.
        /// </summary>
        /// <param name="text">The text to stop syncing.</param>
        public virtual void DeregisterDisplayNameText(TMP_Text text) => UIUtils.DeregisterText(_displayNameTexts, text);


        #endregion
        #region Indicators

        protected bool LiteralEvaluator(string literal)
        {
            // Text after the first colon is the argument, so "Level.LE:3" gives the name
            // "Level.LE" and "3". A literal without a colon for a Level case throws
            // IndexOutOfRangeException, and a non-numeric argument makes int.Parse throw
            // FormatException; either one aborts the rebuild.
            string[] literalArgs = literal.Split(':');
            switch (literalArgs[0])
            {
                case "Level.Equals":
                    // Level is cast to int, so the argument is compared with its numeric value
                    // rather than a name.
                    return (int) _controllableToEval.Level == int.Parse(literalArgs[1]);
                case "Level.LE":
                    return (int) _controllableToEval.Level <= int.Parse(literalArgs[1]);
                case "Visible":
                    return _controllableToEval.Visible;
                // An unknown literal name evaluates to false instead of throwing, so a misspelt
                // literal silently makes its term never match.
                default:
                    return false;
            }
        }

        /// <summary>
        /// The current expression is converted to text once, when the label is registered.
        /// </summary>
        public virtual void RegisterBooleanExpressionText(TMP_Text text) => UIUtils.RegisterText(ref _booleanExpressionTexts, text, _booleanExpression.ToString());
        public virtual void DeregisterBooleanExpressionText(TMP_Text text) => UIUtils.DeregisterText(_booleanExpressionTexts, text);


        /// <summary>
        /// Which <see cref="ControllablesSetFilter"/> is the one that is selected at the moment between all available ones.<br/>
        /// Can be <c>null</c>.
        /// </summary>
        public static ControllablesSetFilter GlobalSelectedControllablesSetFilter
        {
            get => _globalSelectedControllablesSetFilter;
            internal set
            {
                // Reassigning the filter that is already selected does nothing, so the deselect
                // callback and the change event fire only on a real change.
                if (!ReferenceEquals(_globalSelectedControllablesSetFilter, value))
                {
                    // The previous holder is told before the field moves on, so its
                    // OnGlobalDeselect runs while the static field still points at it. It is
                    // notified through the callback rather than its GlobalSelected setter, which
                    // would write null back into this same property.
                    if (_globalSelectedControllablesSetFilter != null)
                        _globalSelectedControllablesSetFilter.GlobalDeselectCallback();
                    _globalSelectedControllablesSetFilter = value;
                    // Listeners receive the new holder, which is null after a deselect.
                    _onGlobalSelectControllablesSetFilter?.Invoke(_globalSelectedControllablesSetFilter);
                }
            }
        }
        protected static UnityEvent<ControllablesSetFilter> _onGlobalSelectControllablesSetFilter = new UnityEvent<ControllablesSetFilter>();
        /// <summary>
        /// Event that triggers when the <see cref="GlobalSelectedControllablesSetFilter"/> changes.<br/>
        /// To get the new <see cref="GlobalSelectedControllablesSetFilter"/>, check the event data.
        /// </summary>
        public static UnityEvent<ControllablesSetFilter> OnGlobalSelectControllablesSetFilter { get => _onGlobalSelectControllablesSetFilter; }

        /// <summary>
        /// Variable to set and indicate if this <see cref="ControllablesSetFilter"/> is the selected one.
        /// </summary>
        public virtual bool GlobalSelected
        {
            get => _globalSelected;
            set
            {
                // Setting the current value is a no-op, so handlers and UI syncing do not run
                // again.
                if (_globalSelected != value)
                {
                    // The flag is written before any event fires, so handlers that read
                    // GlobalSelected already see the new value.
                    _globalSelected = value;
                    // We do this to get events in the right order
                    if (_globalSelected)
                    {
                        // OnGlobalSelect fires on this filter before the static holder changes.
                        // The old holder's OnGlobalDeselect and the static change event only
                        // follow after it.
                        _onGlobalSelect?.Invoke(this);
                        GlobalSelectedControllablesSetFilter = this;
                    }
                    else
                    {
                        // Clearing the static holder while this filter holds it calls
                        // GlobalDeselectCallback on this filter. That callback raises
                        // OnGlobalDeselect and syncs indicators, so this branch raises no event of
                        // its own.
                        GlobalSelectedControllablesSetFilter = null;
                    }
                    // The indicators are synced again even when the callback above already synced
                    // them; in the select branch this is the only sync of this filter's own
                    // indicators.
                    SyncGlobalSelected();
                }
            }
        }

        /// <summary>
        /// The static setter calls this when another filter takes the selection or the selection is
        /// cleared. It writes the field directly, because going through GlobalSelected would set
        /// the static holder again from inside its own setter.
        /// </summary>
        protected virtual void GlobalDeselectCallback()
        {
            _globalSelected = false;
            _onGlobalDeselect?.Invoke(this);
            SyncGlobalSelected();
        }

        /// <summary>
        /// Event that triggers when this <see cref="ControllablesSetFilter"/> is set as the selected one.
        /// </summary>
        public UnityEvent<ControllablesSetFilter> OnGlobalSelect { get => _onGlobalSelect; }
        /// <summary>
        /// Event that triggers when this <see cref="ControllablesSetFilter"/> is de-selected as the selected one.
        /// </summary>
        public UnityEvent<ControllablesSetFilter> OnGlobalDeselect { get => _onGlobalDeselect; }

        /// <summary>
        /// RectTransform indicators and registered toggles are refreshed here. Toggles are updated
        /// without raising their value-changed callbacks.
        /// </summary>
        protected virtual void SyncGlobalSelected()
        {
            UIUtils.SetIndicatorsValue(globalSelectedIndicators, _globalSelected);
            UIUtils.SetTogglesValueWithoutNotify(_globalSelectedToggles, _globalSelected);
        }

        /// <summary>
        /// Register and sync an indicator for this filter on this <see cref="RectTransform"/>.
        /// </summary>
        /// <param name="indicator">The selected indicator to be registered and sync.</param>
        public virtual void RegisterGlobalSelectedIndicator(RectTransform indicator) => UIUtils.RegisterIndicator(ref globalSelectedIndicators, indicator, _globalSelected);
        /// <summary>
        /// Stop syncing the indicator for this filter on a <see cref="RectTransform"/>
        /// </summary>
        /// <param name="indicator">The selected indicator to stop syncing.</param>
        public virtual void DeregisterGlobalSelectedIndicator(RectTransform indicator) => UIUtils.DeregisterIndicator(globalSelectedIndicators, indicator);
        /// <summary>
        /// Button to make this filter the selected one.
        /// </summary>
        public virtual void GlobalSelect() => GlobalSelected = true;
        /// <summary>
        /// Button to de-select this filter, making as such no filter selected.
        /// </summary>
        public virtual void GlobalDeselect() => GlobalSelected = false;
        /// <summary>
        /// Button to toggle this filter as the selected one, or not.
        /// </summary>
        public virtual void ToggleGlobalSelect() => GlobalSelected = !_globalSelected;
        /// <summary>
        /// Register a <see cref="Button"/> to make this filter the selected one.
        /// </summary>
        /// <param name="button">The button to register.</param>
        public virtual void RegisterGlobalSelectButton(Button button) => UIUtils.RegisterButton(ref _globalSelectButtons, button, true, GlobalSelect);
        /// <summary>
        /// Deregister a <see cref="Button"/> to upmake this filter the selected one.
        /// </summary>
        /// <param name="button">The button to deregister.</param>
        public virtual void DeregisterGlobalSelectButton(Button button) => UIUtils.DeregisterButton(_globalSelectButtons, button, GlobalSelect);
        /// <summary>
        /// Register a <see cref="Button"/> to de-select this filter, making as such no filter selected.
        /// </summary>
        /// <param name="button">The button to register.</param>
        public virtual void RegisterGlobalDeselectButton(Button button) => UIUtils.RegisterButton(ref _globalDeselectButtons, button, true, GlobalDeselect);
        /// <summary>
        /// Deregister a <see cref="Button"/> to de-select this filter, making as such no filter selected.
        /// </summary>
        /// <param name="button">The button to deregister.</param>
        public virtual void DeregisterGlobalDeselectButton(Button button) => UIUtils.DeregisterButton(_globalDeselectButtons, button, GlobalDeselect);
        /// <summary>
        /// Register a <see cref="Button"/> to toggle this filter as the selected one, or not.
        /// </summary>
        /// <param name="button">The button to register.</param>
        public virtual void RegisterToggleGlobalSelectButton(Button button) => UIUtils.RegisterButton(ref _toggleGlobalSelectButtons, button, true, ToggleGlobalSelect);
        /// <summary>
        /// Deregister a <see cref="Button"/> to toggle this filter as the selected one, or not.
        /// </summary>
        /// <param name="button">The button to deregister.</param>
        public virtual void DeregisterToggleGlobalSelectButton(Button button) => UIUtils.DeregisterButton(_toggleGlobalSelectButtons, button, ToggleGlobalSelect);
        /// <summary>
        /// Set and get this filter as the selected one, or not.<br/>
        /// Useful for creating interactivable UI for setting if this filter is selected.
        /// </summary>
        /// <param name="b">The value to set the filter selection to.</param>
        public virtual void SetGlobalSelected(bool b) => GlobalSelected = b;
        /// <summary>
        /// Register and sync a selection <see cref="Toggle"/> for this filter.
        /// </summary>
        /// <param name="toggle">The toggle to be registered and sync.</param>
        public virtual void RegisterGlobalSelectedToggle(Toggle toggle) => UIUtils.RegisterToggle(ref _globalSelectedToggles, toggle, _globalSelected, true, SetGlobalSelected);
        /// <summary>
        /// Stop syncing the selection <see cref="Toggle"/> for this filter.
        /// </summary>
        /// <param name="toggle">The toggle to stop syncing.</param>
        public virtual void DeregisterGlobalSelectedToggle(Toggle toggle) => UIUtils.DeregisterToggle(_globalSelectedToggles, toggle, SetGlobalSelected);

        #endregion Global Selected Filter
        #region Selected Filter

        /// <summary>
        /// Variable to set and indicate if this <see cref="ControllablesSetFilter"/> is the selected one.
        /// </summary>
        public virtual bool Selected
        {
            get => _selected;
            set
            {
                // Unlike GlobalSelected, this flag is per filter. Any number of filters may be
                // selected at once, and nothing static is touched.
                if (_selected != value)
                {
                    // The field is written before the event, so handlers read the new state.
                    _selected = value;
                    // We do this to get events in the right order
                    if (_selected)
                        _onSelect?.Invoke(this);
                    else
                        _onDeselect?.Invoke(this);
                    SyncSelected();
                }
            }
        }

        /// <summary>
        /// Event that triggers when this <see cref="ControllablesSetFilter"/> is set as the selected one.
        /// </summary>
        public UnityEvent<ControllablesSetFilter> OnSelect { get => _onSelect; }
        /// <summary>
        /// Event that triggers when this <see cref="ControllablesSetFilter"/> is de-selected as the selected one.
        /// </summary>
        public UnityEvent<ControllablesSetFilter> OnDeselect { get => _onDeselect; }

        /// <summary>
        /// As with the global flag, indicators and registered toggles are refreshed on a change.
        /// </summary>
        protected virtual void SyncSelected()
        {
            UIUtils.SetIndicatorsValue(selectedIndicators, _selected);
            UIUtils.SetTogglesValueWithoutNotify(_selectedToggles, _selected);
        }

        // Register/Deregister

        /// <summary>
        /// Register and sync an indicator for this filter on this <see cref="RectTransform"/>.
        /// </summary>
        /// <param name="indicator">The selected indicator to be registered and sync.</param>
        public virtual void RegisterSelectedIndicator(RectTransform indicator) => UIUtils.RegisterIndicator(ref selectedIndicators, indicator, _selected);
        /// <summary>
        /// Stop syncing the indicator for this filter on a <see cref="RectTransform"/>
        /// </summary>
        /// <param name="indicator">The selected indicator to stop syncing.</param>
        public virtual void DeregisterSelectedIndicator(RectTransform indicator) => UIUtils.DeregisterIndicator(selectedIndicators, indicator);
        /// <summary>
        /// Button to make this filter the selected one.
        /// </summary>
        public virtual void Select() => Selected = true;
        /// <summary>
        /// Button to de-select this filter, making as such no filter selected.
        /// </summary>
        public virtual void Deselect() => Selected = false;
        /// <summary>
        /// Button to toggle this filter as the selected one, or not.
        /// </summary>
        public virtual void ToggleSelect() => Selected = !_selected;
        /// <summary>
        /// Register a <see cref="Button"/> to make this filter the selected one.
        /// </summary>
        /// <param name="button">The button to register.</param>
        public virtual void RegisterSelectButton(Button button) => UIUtils.RegisterButton(ref _selectButtons, button, true, Select);
        /// <summary>
        /// Deregister a <see cref="Button"/> to upmake this filter the selected one.
        /// </summary>
        /// <param name="button">The button to deregister.</param>
        public virtual void DeregisterSelectButton(Button button) => UIUtils.DeregisterButton(_selectButtons, button, Select);
        /// <summary>
        /// Register a <see cref="Button"/> to de-select this filter, making as such no filter selected.
        /// </summary>
        /// <param name="button">The button to register.</param>
        public virtual void RegisterDeselectButton(Button button) => UIUtils.RegisterButton(ref _deselectButtons, button, true, Deselect);
        /// <summary>
        /// Deregister a <see cref="Button"/> to de-select this filter, making as such no filter selected.
        /// </summary>
        /// <param name="button">The button to deregister.</param>
        public virtual void DeregisterDeselectButton(Button button) => UIUtils.DeregisterButton(_deselectButtons, button, Deselect);
        /// <summary>
        /// Register a <see cref="Button"/> to toggle this filter as the selected one, or not.
        /// </summary>
        /// <param name="button">The button to register.</param>
        public virtual void RegisterToggleSelectButton(Button button) => UIUtils.RegisterButton(ref _toggleSelectButtons, button, true, ToggleSelect);
        /// <summary>
        /// Deregister a <see cref="Button"/> to toggle this filter as the selected one, or not.
        /// </summary>
        /// <param name="button">The button to deregister.</param>
        public virtual void DeregisterToggleSelectButton(Button button) => UIUtils.DeregisterButton(_toggleSelectButtons, button, ToggleSelect);
        /// <summary>
        /// Set and get this filter as the selected one, or not.<br/>
        /// Useful for creating interactivable UI for setting if this filter is selected.
        /// </summary>
        /// <param name="b">The value to set the filter selection to.</param>
        public virtual void SetSelected(bool b) => Selected = b;
        /// <summary>
        /// Register and sync a selection <see cref="Toggle"/> for this filter.
        /// </summary>
        /// <param name="toggle">The toggle to be registered and sync.</param>
        public virtual void RegisterSelectedToggle(Toggle toggle) => UIUtils.RegisterToggle(ref _selectedToggles, toggle, _selected, true, SetSelected);
        /// <summary>
        /// Stop syncing the selection <see cref="Toggle"/> for this filter.
        /// </summary>
        /// <param name="toggle">The toggle to stop syncing.</param>
        public virtual void DeregisterSelectedToggle(Toggle toggle) => UIUtils.DeregisterToggle(_selectedToggles, toggle, SetSelected);

        #endregion // Filter selection
        #region Filtering

        /// <summary>
        /// Returns an enumerable of <see cref="Controllable"/>s that match both this <see cref="ControllablesSetFilter"/>'s
        /// <see cref="BooleanExpression"/> and are in <see cref="ControllablesSet"/> being filtered.
        /// </summary>
        /// <returns>The enumerable of <see cref="Controllable"/>s filtered.</returns>
        public virtual IEnumerable<Controllable>GetControllables()
        {
            // The returned list is the live cache, so a later rebuild clears and refills the same
            // instance. Callers enumerating it across a change in the set may see it emptied or
            // fail with a modification error.
            RecalculateIfDirty();
            return _controllablesList;
        }

        /// <summary>
        /// Returns the index of the given <see cref="Controllable"/> within the sub-set of
        /// <see cref="Controllable"/>s that match both this <see cref="ControllablesSetFilter"/>'s
        /// <see cref="BooleanExpression"/> and are in <see cref="ControllablesSet"/> being filtered.<br/>
        /// Returns <c>-1</c> if the <see cref="Controllable"/> is not filtered.
        /// </summary>
        /// <param name="controllable">The <see cref="Controllable"/> to get its index of.</param>
        /// <returns>The index of the <see cref="Controllable"/> on the filtered sub-set, or <c>-1</c> if not in the filter sub-set.</returns>
        public virtual int IndexOf(Controllable controllable)
        {
            RecalculateIfDirty();
            // TryGetValue on a null key throws ArgumentNullException, so a null argument does not
            // return -1.
            if (_controllablesToIndex.TryGetValue(controllable, out int index))
                return index;
            return -1;
        }

        /// <summary>
        /// Returns <c>true</c> if a <see cref="Controllable"/> with the given ID in this <see cref="ControllablesSetFilter"/>'s
        /// <see cref="ControllablesSet"/> that matches this <see cref="ControllablesSetFilter"/>'s <see cref="BooleanExpression"/>.<br/>
        /// Returns <c>false</c> if not.
        /// </summary>
        /// <param name="id">The ID of the <see cref="Controllable"/> to search.</param>
        /// <returns><c>true</c> if the controllable was found in the filter, <c>false</c> if not.</returns>
        public bool HasControllableWithId(string id)
        {
            RecalculateIfDirty();
            return _controllables.ContainsKey(id);
        }

        /// <summary>
        /// Returns <c>true</c> if the given <see cref="Controllable"/> is in this <see cref="ControllablesSetFilter"/>'s
        /// <see cref="ControllablesSet"/> that matches this <see cref="ControllablesSetFilter"/>'s <see cref="BooleanExpression"/>.<br/>
        /// Returns <c>false</c> if not.
        /// </summary>
        /// <param name="controllable">The <see cref="Controllable"/> to search.</param>
        /// <returns><c>true</c> if the controllable was found in the filter, <c>false</c> if not.</returns>
        public bool HasControllable(Controllable controllable)
        {
            RecalculateIfDirty();
            // The identity check rejects an object that only shares the Id of a matching item. A
            // null argument throws when its Id is read.
            return _controllables.TryGetValue(controllable.Id, out Controllable c) && ReferenceEquals(c, controllable);
        }

        /// <summary>
        /// Gets the <see cref="Controllable"/> with the given ID from all <see cref="Controllable"/>s within
        /// this <see cref="ControllablesSetFilter"/>'s <see cref="ControllablesSet"/> that match this
        /// <see cref="ControllablesSetFilter"/>'s <see cref="BooleanExpression"/>.<br/>
        /// Returns <c>null</c> if none is found.
        /// </summary>
        /// <param name="id">The ID of the <see cref="Controllable"/> to get.</param>
        /// <returns>The <see cref="Controllable"/>, or <c>null</c> if none of the ID matches a <see cref="Controllable"/>
        /// in the filter <see cref="ControllablesSet"/> that adheres to the filter <see cref="BooleanExpression"/>.</returns>
        public Controllable GetControllable(string id)
        {
            RecalculateIfDirty();
            if (_controllables.TryGetValue(id, out Controllable controllable))
                return controllable;
            return null;
        }

        /// <summary>
        /// Gets the <see cref="Controllable"/> with the given index from all <see cref="Controllable"/>s within this
        /// <see cref="ControllablesSetFilter"/>'s <see cref="ControllablesSet"/> that match this
        /// <see cref="ControllablesSetFilter"/>'s <see cref="BooleanExpression"/>.<br/>
        /// Returns <c>null</c> if the index is out of bounds.
        /// </summary>
        /// <param name="index">The index of the <see cref="Controllable"/> within the filtered sub-set to get.</param>
        /// <returns>The <see cref="Controllable"/>, or <c>null</c> if the index is out of range.</returns>
        public Controllable GetControllable(int index)
        {
            RecalculateIfDirty();
            // Out-of-range indexes, including negative ones, give null rather than an exception.
            if (index >= 0 && index < _controllablesList.Count)
                return _controllablesList[index];
            return null;
        }

        /// <summary>
        /// Event that triggers when the exposed <see cref="Controllable"/>s in this <see cref="ControllablesSetFilter"/><br/>
        /// change, be it by adding or removing controllables in the filter <see cref="ControllablesSet"/>,
        /// <see cref="Controllable"/>s that do or do not match the filter <see cref="BooleanExpression"/>.
        /// </summary>
        public virtual UnityEvent<ControllablesSetFilter> OnControllablesChanged { get => onControllablesChanged; }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void RecalculateIfDirty()
        {
            // The cache is rebuilt only here and only when a change was flagged, so every reader
            // calls this first; without it a reader would see the result from before the last
            // change in the set. The three collections are cleared and refilled together, so they
            // always describe the same matches in the same order.
            if (_dirty)
            {
                _controllables.Clear();
                _controllablesToIndex.Clear();
                _controllablesList.Clear();
                int i = 0;
                foreach (Controllable controllable in ControllablesSet.GetControllables())
                {
                    // The current item is passed through a field because LiteralEvaluator takes
                    // only the literal string. A recursive rebuild started from inside an
                    // evaluation would overwrite this field mid-way, so evaluation must not read
                    // back from this filter.
                    _controllableToEval = controllable;
                    if (_booleanExpression.Eval(LiteralEvaluator))
                    {
                        // Dictionary.Add throws on a duplicate key, so two matching items with the
                        // same Id in the set would abort the rebuild. The throw comes before the
                        // item reaches the index map and list, but _dirty stays true, so the next
                        // reader starts again from cleared collections.
                        _controllables.Add(controllable.Id, controllable);
                        // Indexes count matches only, not positions in the source set. With items
                        // A, B, C where only A and C match, A gets 0 and C gets 1, and
                        // GetControllable(1) returns C.
                        _controllablesToIndex.Add(controllable, i);
                        i++;
                        _controllablesList.Add(controllable);
                    }
                }
                // The flag is cleared only after a full pass, so an exception during evaluation
                // leaves the filter dirty and the next reader retries the whole rebuild.
                _dirty = false;
            }
        }

        #endregion // Getting controllables

        #region Constructors and Event handling

        /// <summary>
        /// Constructor of a <see cref="ControllablesSetFilter"/>.
        /// </summary>
        /// <param name="controllablesSet">The <see cref="ControllablesSet"/> to filter.</param>
        /// <param name="displayName">The display name for this <see cref="ControllablesSetFilter"/>.</param>
        /// <param name="booleanExpression">The <see cref="BooleanExpression"/> (in <see cref="string"/> format) that elements in
        /// <paramref name="controllablesSet"/> must match.</param>
        public ControllablesSetFilter(ControllablesSet controllablesSet, string displayName, string booleanExpression)
        {
            ControllablesSet = controllablesSet;
            // These listeners are removed only by Dispose, so a filter that is never disposed
            // stays reachable from the set and keeps receiving its events.
            controllablesSet.OnControllablesChanged.AddListener(OnControllablesSetChanged);
            controllablesSet.OnDisposed.AddListener(OnControllablesSetDisposed);
            DisplayName = displayName;
            // The expression is parsed once here, so an expression that fails to parse makes
            // construction fail.
            _booleanExpression = BooleanExpression.MakeFromExpression(booleanExpression);
            // No filtering is done yet; the first read does the work.
            _dirty = true;
        }

        protected virtual void OnControllablesSetChanged(ControllablesSet controllablesSet)
        {
            // The flag is raised before listeners run, so a listener that reads this filter gets
            // the rebuilt result.
            _dirty = true;
            onControllablesChanged.Invoke(this);
        }
        /// <summary>
        /// When the set is disposed, this filter disposes itself, which removes both listeners and
        /// raises OnDisposed.
        /// </summary>
        protected virtual void OnControllablesSetDisposed(ControllablesSet controllablesSet) => Dispose();

        /// <summary>
        /// Event that triggers when this <see cref="ControllablesSetFilter"/> has been disposed.
        /// </summary>
        public UnityEvent<ControllablesSetFilter> OnDisposed { get => _onDisposed; }

        public virtual void Dispose()
        {
            // Listeners are detached before OnDisposed fires, so a handler that touches the set
            // causes no more callbacks here. Calling Dispose twice raises OnDisposed twice.
            if (ReferenceEquals(_globalSelectedControllablesSetFilter, this))
                GlobalSelected = false;
            ControllablesSet.OnControllablesChanged.RemoveListener(OnControllablesSetChanged);
            ControllablesSet.OnDisposed.RemoveListener(OnControllablesSetDisposed);
            _onDisposed.Invoke(this);
        }

        #endregion
        #endregion
    }
}
