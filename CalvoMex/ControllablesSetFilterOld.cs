/*
 * Keeps a filtered view of a ControllablesSet: each controllable is tested against a boolean
 * expression made of text literals, and the matches are cached lazily by id, by index and in list
 * order. The cache is rebuilt on the first query after the source set reports a change. The filter
 * also tracks two selection states and mirrors them onto registered buttons, toggles, indicators
 * and texts through UIUtils: its own Selected flag, and a global selection that at most one filter
 * holds at a time. The constructor subscribes to the source set's change and dispose events, and
 * Dispose removes those subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UltimateUtilities;

namespace CalvoMex
{
    public class ControllablesSetFilterOld : IDisposable
    {
        protected HashSet<TMP_Text> _displayNameTexts;
        protected BooleanExpression _booleanExpression;
        /// <summary>
        /// Controllable currently being tested during a rebuild. It is how LiteralEvaluator, which
        /// only receives the literal text, knows which controllable to read. It is meaningful only
        /// inside RecalculateIfDirty.
        /// </summary>
        protected Controllable _controllableToEval;

        protected HashSet<TMP_Text> _booleanExpressionTexts;

        /// <summary>
        /// Shared by all instances. It holds the one filter that is globally selected, or null when
        /// none is.
        /// </summary>
        protected static ControllablesSetFilterOld _globalSelectedControllablesSetFilter = null;
        protected bool _globalSelected = false;
        protected HashSet<RectTransform> globalSelectedIndicators;

        protected HashSet<Button> _globalSelectButtons;
        protected HashSet<Button> _globalDeselectButtons;
        protected HashSet<Button> _toggleGlobalSelectButtons;

        protected HashSet<Toggle> _globalSelectedToggles;

        protected UnityEvent<ControllablesSetFilterOld> _onGlobalSelect = new();
        protected UnityEvent<ControllablesSetFilterOld> _onGlobalDeselect = new();
        
        protected bool _selected = false;
        protected HashSet<RectTransform> selectedIndicators;

        protected HashSet<Button> _selectButtons;
        protected HashSet<Button> _deselectButtons;
        protected HashSet<Button> _toggleSelectButtons;

        protected HashSet<Toggle> _selectedToggles;

        protected UnityEvent<ControllablesSetFilterOld> _onSelect = new();
        protected UnityEvent<ControllablesSetFilterOld> _onDeselect = new();

        /// <summary>
        /// True when the cached collections below may be out of date with the source set. Every
        /// query method checks it before reading them.
        /// </summary>
        protected bool _dirty;
        protected Dictionary<string, Controllable> _controllables = new();
        protected Dictionary<Controllable, int> _controllablesToIndex = new();
        protected List<Controllable> _controllablesList = new();

        protected UnityEvent<ControllablesSetFilterOld> onControllablesChanged = new();

        protected UnityEvent<ControllablesSetFilterOld> _onDisposed = new();
        
        public ControllablesSet ControllablesSet { get; protected set; }
        public string DisplayName { get; protected set; }
        public virtual void RegisterDisplayNameText(TMP_Text text) { UIUtils.RegisterText(ref _displayNameTexts, text, DisplayName); }
        public virtual void DeregisterDisplayNameText(TMP_Text text) { UIUtils.DeregisterText(_displayNameTexts, text); }

        /// <summary>
        /// Called by the boolean expression for each literal. The text before the first colon picks
        /// the test, and the text after it is the operand. For example, "Level.LE:3" splits into
        /// ["Level.LE","3"] and is true when the Level, cast to int, is 3 or less. "Visible" takes
        /// no operand, and any unrecognised name evaluates to false.
        /// </summary>
        protected bool LiteralEvaluator(string literal)
        {
            var s = literal.Split(':');

            switch (s[0])
            {
                case "Level.Equals": return (int)_controllableToEval.Level == int.Parse(s[1]);
                case "Level.LE": return (int)_controllableToEval.Level <= int.Parse(s[1]);
                case "Visible": return _controllableToEval.Visible;
            }
            return false;
        }

        public virtual void RegisterBooleanExpressionText(TMP_Text text) { UIUtils.RegisterText(ref _booleanExpressionTexts, text, _booleanExpression.ToString()); }
        public virtual void DeregisterBooleanExpressionText(TMP_Text text) { UIUtils.DeregisterText(_booleanExpressionTexts, text); }

        public static ControllablesSetFilterOld GlobalSelectedControllablesSetFilter
        {
            get { return _globalSelectedControllablesSetFilter; }
            // Switching the global selection first clears the previous holder through
            // GlobalDeselectCallback, so its flag, event and UI are updated. Then the static event
            // is raised with the new holder, which is null when the selection is cleared.
            // Assigning the current value does nothing.
            internal set
            {
                if(_globalSelectedControllablesSetFilter != value)
                {
                    if(_globalSelectedControllablesSetFilter != null) _globalSelectedControllablesSetFilter.GlobalDeselectCallback();
                    _globalSelectedControllablesSetFilter = value;
                    _onGlobalSelectControllablesSetFilter?.Invoke(_globalSelectedControllablesSetFilter);
                }
            }
        }
        protected static UnityEvent<ControllablesSetFilterOld> _onGlobalSelectControllablesSetFilter = new();
        public static UnityEvent<ControllablesSetFilterOld> OnGlobalSelectControllablesSetFilter { get { return _onGlobalSelectControllablesSetFilter; } }
        public virtual bool GlobalSelected
        {
            get { return _globalSelected; }
            set
            {
                // When this filter is selected, its own OnGlobalSelect fires before the previous
                // holder is deselected. When it is deselected, the static setter calls back into
                // GlobalDeselectCallback on this instance, which raises OnGlobalDeselect. The UI
                // is then synced again here.
                if (_globalSelected != value)
                {
                    _globalSelected = value;
                    if (_globalSelected)
                    {
                        _onGlobalSelect?.Invoke(this);
                        GlobalSelectedControllablesSetFilter = this;
                    }
                    else
                    {
                        GlobalSelectedControllablesSetFilter = null;
                    }
                    SyncGlobalSelected();
                }
            }
        }
        /// <summary>
        /// Used by the static setter when another filter takes over or the selection is cleared. It
        /// writes the field directly instead of going through GlobalSelected, which would reenter
        /// the static setter.
        /// </summary>
        protected virtual void GlobalDeselectCallback()
        {
            _globalSelected = false;
            _onGlobalDeselect?.Invoke(this);
            SyncGlobalSelected();
        }
        public UnityEvent<ControllablesSetFilterOld> OnGlobalSelect { get { return _onGlobalSelect; } }
        public UnityEvent<ControllablesSetFilterOld> OnGlobalDeselect { get { return _onGlobalDeselect; } }
        /// <summary>
        /// Toggles are updated without notifying, so the SetGlobalSelected listener they were
        /// registered with does not fire and loop back into the setter.
        /// </summary>
        protected virtual void SyncGlobalSelected() { UIUtils.SetIndicatorsValue(globalSelectedIndicators, _globalSelected); UIUtils.SetTogglesValueWithoutNotify(_globalSelectedToggles, _globalSelected); }
        public virtual void RegisterGlobalSelectedIndicator(RectTransform indicator)
        {
            UIUtils.RegisterIndicator(ref globalSelectedIndicators, indicator, _globalSelected);
        }
        public virtual void DeregisterGlobalSelectedIndicator(RectTransform indicator) { UIUtils.DeregisterIndicator(globalSelectedIndicators, indicator); }

        public virtual void GlobalSelect() { GlobalSelected = true; }
        public virtual void GlobalDeselect() { GlobalSelected = false; }
        public virtual void ToggleGlobalSelect() { GlobalSelected = !_globalSelected; }
        public virtual void RegisterGlobalSelectButton(Button button) { UIUtils.RegisterButton(ref _globalSelectButtons, button, true, GlobalSelect); }
        public virtual void DeregisterGlobalSelectButton(Button button) { UIUtils.DeregisterButton(_globalSelectButtons, button, GlobalSelect); }
        public virtual void RegisterGlobalDeselectButton(Button button) { UIUtils.RegisterButton(ref _globalDeselectButtons, button, true, GlobalDeselect); }
        public virtual void DeregisterGlobalDeselectButton(Button button) { UIUtils.DeregisterButton(_globalDeselectButtons, button, GlobalDeselect); }
        public virtual void RegisterToggleGlobalSelectButton(Button button) { UIUtils.RegisterButton(ref _toggleGlobalSelectButtons, button, true, ToggleGlobalSelect); }
        public virtual void DeregisterToggleGlobalSelectButton(Button button) { UIUtils.DeregisterButton(_toggleGlobalSelectButtons, button, ToggleGlobalSelect); }

        public virtual void SetGlobalSelected(bool b) { GlobalSelected = b; }
        /// <summary>
        /// The current global state is passed so that a newly registered toggle starts out matching
        /// this filter.
        /// </summary>
        public virtual void RegisterGlobalSelectedToggle(Toggle toggle)
        {
            UIUtils.RegisterToggle(ref _globalSelectedToggles, toggle,_globalSelected, true, SetGlobalSelected);
        }
        public virtual void DeregisterGlobalSelectedToggle(Toggle toggle) { UIUtils.DeregisterToggle(_globalSelectedToggles, toggle, SetGlobalSelected); }
        /// <summary>
        /// Unlike GlobalSelected, this flag is per instance, and selecting one filter does not
        /// affect any other. Events fire only on an actual change.
        /// </summary>
        public virtual bool Selected
        {
            get { return _selected; }
            set
            {
                if (_selected != value)
                {
                    _selected = value;
                    if (_selected)
                    {
                        _onSelect?.Invoke(this);
                    }
                    else
                    {
                        _onDeselect?.Invoke(this);
                    }
                    SyncSelected();
                }
            }
        }
        public UnityEvent<ControllablesSetFilterOld> OnSelect { get { return _onSelect; } }
        public UnityEvent<ControllablesSetFilterOld> OnDeselect { get { return _onDeselect; } }
        /// <summary>
        /// As with the global state, toggles are set without notification, so SetSelected is not
        /// triggered again.
        /// </summary>
        protected virtual void SyncSelected() { UIUtils.SetIndicatorsValue(selectedIndicators, _selected); UIUtils.SetTogglesValueWithoutNotify(_selectedToggles, _selected); }
        public virtual void RegisterSelectedIndicator(RectTransform indicator)
        {
            UIUtils.RegisterIndicator(ref selectedIndicators, indicator,  _selected);
        }
        public virtual void DeregisterSelectedIndicator(RectTransform indicator) { UIUtils.DeregisterIndicator(selectedIndicators, indicator); }

        public virtual void Select() { Selected = true; }
        public virtual void Deselect() { Selected = false; }
        public virtual void ToggleSelect() { Selected = !_selected; }
        public virtual void RegisterSelectButton(Button button) { UIUtils.RegisterButton(ref _selectButtons, button, true, Select); }
        public virtual void DeregisterSelectButton(Button button) { UIUtils.DeregisterButton(_selectButtons, button, Select); }
        public virtual void RegisterDeselectButton(Button button) { UIUtils.RegisterButton(ref _deselectButtons, button, true, Deselect); }
        public virtual void DeregisterDeselectButton(Button button) { UIUtils.DeregisterButton(_deselectButtons, button, Deselect); }
        public virtual void RegisterToggleSelectButton(Button button) { UIUtils.RegisterButton(ref _toggleSelectButtons, button, true, ToggleSelect); }
        public virtual void DeregisterToggleSelectButton(Button button) { UIUtils.DeregisterButton(_toggleSelectButtons, button, ToggleSelect); }

        public virtual void SetSelected(bool b) { Selected = b; }
        public virtual void RegisterSelectedToggle(Toggle toggle)
        {
            UIUtils.RegisterToggle(ref _selectedToggles, toggle, _selected, true, SetSelected);
        }
        public virtual void DeregisterSelectedToggle(Toggle toggle) { UIUtils.DeregisterToggle(_selectedToggles, toggle, SetSelected); }

        /// <summary>
        /// Returns the internal cached list itself, after making sure it reflects the current
        /// source set.
        /// </summary>
        public virtual IEnumerable<Controllable> GetControllables() { RecalculateIfDirty(); return _controllablesList; }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void RecalculateIfDirty()
        {
            if (_dirty)
            {
                _controllables.Clear();
                _controllablesToIndex.Clear();
                _controllablesList.Clear();
                var index = 0;
                foreach (var c in ControllablesSet.GetControllables())
                {
                    _controllableToEval = c;
                    if (_booleanExpression.Eval(LiteralEvaluator))
                    {
                        _controllables.Add(c.Id, c);
                        _controllablesToIndex.Add(c, index);
                        index++;
                        _controllablesList.Add(c);
                    }
                }
                // Cleared only after a full pass, so an exception during evaluation leaves the
                // filter dirty and the next query rebuilds again.
                _dirty = false;
            }
        }
        /// <summary>
        /// Returns -1 when the controllable is not among the current matches.
        /// </summary>
        public virtual int IndexOf(Controllable controllable) { RecalculateIfDirty(); return _controllablesToIndex.TryGetValue(controllable, out var i) ? i : -1; }
        public bool HasControllableWithId(string id) { RecalculateIfDirty(); return _controllables.ContainsKey(id); }
        /// <summary>
        /// Requires both that the id is present and that the stored entry is this same controllable
        /// compared with ==. A different object that shares the id therefore gives false.
        /// </summary>
        public bool HasControllable(Controllable controllable) { RecalculateIfDirty(); return _controllables.TryGetValue(controllable.Id, out var c) && c == controllable; }
        public Controllable GetControllable(string id)
        {
            RecalculateIfDirty();
            if (_controllables.TryGetValue(id, out var c)) { return c; }
            return null;
        }
        public Controllable GetControllable(int index)
        {
            RecalculateIfDirty();
            // An out-of-range index, negative or past the end, yields null instead of throwing.
            return index >= 0 && index < _controllablesList.Count ? _controllablesList[index] : null;
        }

        public virtual UnityEvent<ControllablesSetFilterOld> OnControllablesChanged => onControllablesChanged;

        /// <summary>
        /// Recalculation is deferred. The filter is only marked dirty, and listeners that query it
        /// from the event trigger the rebuild themselves.
        /// </summary>
        protected virtual void OnControllablesSetChanged(ControllablesSet controllablesSet)
        {
            _dirty = true;
            onControllablesChanged.Invoke(this);
        }

        /// <summary>
        /// Ties the filter's lifetime to its source set, so disposing the set disposes the filter
        /// too.
        /// </summary>
        protected virtual void OnControllablesSetDisposed(ControllablesSet controllablesSet)
        {
            Dispose();
        }

        public ControllablesSetFilterOld(ControllablesSet controllablesSet, string displayName, string booleanExpression)
        {
            // An error is logged every time an instance is constructed.
            Debug.LogError("ControllablesSetFilterOld is deprecated and should not be used.");
            ControllablesSet = controllablesSet;
            controllablesSet.OnControllablesChanged.AddListener(OnControllablesSetChanged);
            controllablesSet.OnDisposed.AddListener(OnControllablesSetDisposed);
            DisplayName = displayName;
            _booleanExpression = BooleanExpression.MakeFromExpression(booleanExpression);
            // Starts dirty so the first query performs the initial evaluation. The expression is
            // parsed once here and reused for every rebuild.
            _dirty = true;
        }
        public UnityEvent<ControllablesSetFilterOld> OnDisposed { get { return _onDisposed; } }

        public virtual void Dispose()
        {
            // Releasing the global selection first stops the static field from keeping a reference
            // to this disposed filter. It also notifies OnGlobalSelectControllablesSetFilter with
            // null.
            if (ReferenceEquals(_globalSelectedControllablesSetFilter, this))
                GlobalSelected = false;
            ControllablesSet.OnControllablesChanged.RemoveListener(OnControllablesSetChanged);
            ControllablesSet.OnDisposed.RemoveListener(OnControllablesSetDisposed);
            // Raised last, after the subscriptions to the source set have been removed.
            _onDisposed.Invoke(this);
        }

    }
}
