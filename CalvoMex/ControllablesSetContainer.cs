using LiteDB;
using System.Collections;
using System.Collections.Generic;
using System;
using TMPro;
using UltimateUtilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CalvoMex
{
    /// <summary>
    /// The empty menu path hides this component from Unity's Add Component menu, and
    /// DisallowMultipleComponent allows only one container per GameObject, which the parent lookups
    /// in Awake and AwakenChildrenRecursive depend on because they use GetComponent.
    /// </summary>
    [AddComponentMenu("")]
    [DisallowMultipleComponent]
    public class ControllablesSetContainer: MonoBehaviour, IGlobalInteractivePhysicsObject
    {
        /// <summary>
        /// Runs the action at once if a root is already registered; otherwise it is queued and runs
        /// when Awake assigns Root. Queued actions run once, because the Root setter clears the
        /// listeners right after invoking them.
        /// </summary>
        public static void CallWhenRootReady(UnityAction action)
        {
            if (Root != null)
            {
                action();
            }
            else
            {
                _onRootReady.AddListener(action);
            }
        }

        /// <summary>
        /// Holds actions waiting for Root; emptied every time Root is assigned.
        /// </summary>
        private static UnityEvent _onRootReady = new UnityEvent();

        private static ControllablesSetContainer _root;

        public static ControllablesSetContainer Root
        {
            get => _root;
            // Invoking before RemoveAllListeners lets every queued action see the new Root;
            // clearing afterwards keeps a later assignment from re-running them.
            private set
            {
                _root = value;
                _onRootReady.Invoke();
                _onRootReady.RemoveAllListeners();
            }
        }

        /// <summary>
        /// Strips at most one leading slash and then tests whether the path begins with Root.Uid.
        /// With Root.Uid "Main", both "/Main/Lights" and "Main" return true; with no root
        /// registered it returns false.
        /// </summary>
        private static bool IsRootPath(string path)
        {
            if (path.StartsWith("/"))
            {
                path = path.Substring(1);
            }

            if (Root != null && path.StartsWith(Root.Uid))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes one leading slash, then the Root.Uid prefix, then the slash that follows it.
        /// With Root.Uid "Main": "/Main/Lights/Lamp" becomes "Lights/Lamp" and "Main" becomes the
        /// empty string. Root.Uid is dereferenced without a null check, so callers test Root and
        /// IsRootPath first.
        /// </summary>
        private static string FixRootPath(string path)
        {
            if (path.StartsWith("/"))
            {
                path = path.Substring(1);
            }

            if (path.StartsWith(Root.Uid))
            {
                path = path.Substring(Root.Uid.Length);

                if (path.StartsWith("/"))
                {
                    path = path.Substring(1);
                }
            }

            return path;
        }

        /// <summary>
        /// Same queue-or-run behaviour as CallWhenRootReady, but for the system root slot.
        /// </summary>
        public static void CallWhenSystemRootReady(UnityAction action)
        {
            if (SystemRoot != null)
            {
                action();
            }
            else
            {
                _onSystemRootReady.AddListener(action);
            }
        }

        private static UnityEvent _onSystemRootReady = new UnityEvent();

        private static ControllablesSetContainer _systemRoot;

        public static ControllablesSetContainer SystemRoot
        {
            get => _systemRoot;
            // Fires and then clears the queued system-root actions, exactly like the Root setter.
            private set
            {
                _systemRoot = value;
                _onSystemRootReady.Invoke();
                _onSystemRootReady.RemoveAllListeners();
            }
        }

        /// <summary>
        /// System-root twin of IsRootPath: one leading slash removed, then a prefix test against
        /// SystemRoot.Uid.
        /// </summary>
        private static bool IsSystemRootPath(string path)
        {
            if (path.StartsWith("/"))
            {
                path = path.Substring(1);
            }

            if (SystemRoot != null && path.StartsWith(SystemRoot.Uid))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// System-root twin of FixRootPath; requires SystemRoot to be non-null.
        /// </summary>
        private static string FixSystemRootPath(string path)
        {
            if (path.StartsWith("/"))
            {
                path = path.Substring(1);
            }

            if (path.StartsWith(SystemRoot.Uid))
            {
                path = path.Substring(SystemRoot.Uid.Length);

                if (path.StartsWith("/"))
                {
                    path = path.Substring(1);
                }
            }

            return path;
        }

        /// <summary>
        /// Resolves an absolute path to a container. Root is tried before SystemRoot, so a path
        /// whose prefix matches both resolves under Root. A remainder that is empty after stripping
        /// returns the root itself; otherwise the remainder is walked by
        /// GetControllablesSetContainerAtPath. Example with Root.Uid "Main": "/Main" returns Root,
        /// "/Main/A/B" returns child B of child A. Null, empty or unmatched paths return null.
        /// </summary>
        public static ControllablesSetContainer FindControllablesSetContainerAtPath(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                if (Root != null && IsRootPath(path))
                {
                    path = FixRootPath(path);

                    if (path == "")
                    {
                        return Root;
                    }
                    else
                    {
                        return Root.GetControllablesSetContainerAtPath(path);
                    }
                }
                else if (SystemRoot != null && IsSystemRootPath(path))
                {
                    path = FixSystemRootPath(path);

                    if (path == "")
                    {
                        return SystemRoot;
                    }
                    else
                    {
                        return SystemRoot.GetControllablesSetContainerAtPath(path);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves an absolute path whose last segment is a set Id, e.g. "Main/A/Lights" returns
        /// the set "Lights" of child container A under Root. The remainder is passed on even when
        /// empty, and intermediate segments must name child containers.
        /// </summary>
        public static ControllablesSet FindControllablesSetAtPath(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                if (Root != null && IsRootPath(path))
                {
                    path = FixRootPath(path);
                    return Root.GetControllablesSetAtPath(path);
                }
                else if (SystemRoot != null && IsSystemRootPath(path))
                {
                    path = FixSystemRootPath(path);
                    return SystemRoot.GetControllablesSetAtPath(path);
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves an absolute path ending in a group inside a set. After the root prefix is
        /// removed, the remainder must still contain a slash, because
        /// GetControllablesSetGroupAtPath returns null for a single segment.
        /// </summary>
        public static ControllablesSetGroup FindControllablesSetGroupAtPath(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                if (Root != null && IsRootPath(path))
                {
                    path = FixRootPath(path);
                    return Root.GetControllablesSetGroupAtPath(path);
                }
                else if (SystemRoot != null && IsSystemRootPath(path))
                {
                    path = FixSystemRootPath(path);
                    return SystemRoot.GetControllablesSetGroupAtPath(path);
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves an absolute path to a single controllable, descending through child containers
        /// and then through a set when the next segment names one; a single segment after the root
        /// is looked up among the root's own controllables.
        /// </summary>
        public static Controllable FindControllableAtPath(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                if (Root != null && IsRootPath(path))
                {
                    path = FixRootPath(path);
                    return Root.GetControllableAtPath(path);
                }
                else if (SystemRoot != null && IsSystemRootPath(path))
                {
                    path = FixSystemRootPath(path);
                    return SystemRoot.GetControllableAtPath(path);
                }
            }

            return null;
        }

        /// <summary>
        /// Static notification of each container the first time it registers in Awake.
        /// </summary>
        public static UnityEvent<ControllablesSetContainer> OnControllablesSetContainerAdded
        {
            get => _onControllablesSetContainerAdded;
        }

        public static UnityEvent<ControllablesSetContainer> OnControllablesSetContainerRemoved
        {
            get => _onControllablesSetContainerRemoved;
        }

        /// <summary>
        /// Exposes the live registry; it changes as containers wake and are destroyed, so copy it
        /// before iterating if handlers can create or destroy containers.
        /// </summary>
        public static IEnumerable<ControllablesSetContainer> AllControllablesSetContainers
        {
            get => _allControllablesSetContainers;
        }
        
        protected static UnityEvent<ControllablesSetContainer> _onControllablesSetContainerAdded  = new UnityEvent<ControllablesSetContainer>();
        protected static UnityEvent<ControllablesSetContainer> _onControllablesSetContainerRemoved = new UnityEvent<ControllablesSetContainer>();
        protected static HashSet<ControllablesSetContainer>    _allControllablesSetContainers      = new HashSet<ControllablesSetContainer>();
        
        /// <summary>
        /// HashSet.Add returns false for a container already present, so the added event fires only
        /// once per container even if registration is repeated.
        /// </summary>
        protected static void RegisterControllablesSetContainer(ControllablesSetContainer container)
        {
            if (_allControllablesSetContainers.Add(container))
            {
                _onControllablesSetContainerAdded.Invoke(container);
            }
        }

        /// <summary>
        /// The removed event fires only when the container was actually in the registry.
        /// </summary>
        protected static void DeregisterControllablesSetContainer(ControllablesSetContainer container)
        {
            if (_allControllablesSetContainers.Remove(container))
            {
                _onControllablesSetContainerRemoved.Invoke(container);
            }
        }
        
        #region Private and Protected Members

        /// <summary>
        /// All flags start false and are only read by this class, except that Awake clears isRoot
        /// or isSystemRoot when the corresponding static slot is already taken. They decide uid
        /// locking, store keys, path behaviour and which controllables InitControllables creates.
        /// </summary>
        protected bool       isRoot                  = false;
        protected bool       isSystemRoot            = false;
        protected bool       canBeModified           = false;
        protected bool       isOrganizational        = false;
        protected bool       containsPhysicsObjects  = false;

        /// <summary>
        /// Used by InitControllables as the uid of an organizational container when non-empty;
        /// otherwise the GameObject name is used.
        /// </summary>
        protected string     overrideOrganizationalName = "";
        
        /// <summary>
        /// When false, InitControllables creates no enabled parameter, so Enabled reads true, its
        /// setter does nothing and the enabled UI helpers fall back to their null branches.
        /// </summary>
        [SerializeField]
        protected bool       allowEnableParam = true;

        protected ParamString  _uidParam;
        protected ParamBool    _enabledParam;

        /// <summary>
        /// Parent in the container tree; changed only through the Container setter so both ends
        /// stay linked.
        /// </summary>
        protected ControllablesSetContainer _container         = null;
        /// <summary>
        /// Cached display path with one line per level and indentation by depth, rebuilt by
        /// RecalculatePaths and pushed to every text in _fullPathTexts.
        /// </summary>
        protected string                    _fullPathFormatted = "";
        protected string                    _fullPath          = "";
        protected HashSet<TMP_Text>         _fullPathTexts     = new HashSet<TMP_Text>();
        /// <summary>
        /// Uid of the nearest non-organizational container on the path to the root, including this
        /// one; organizational containers inherit it from their parent.
        /// </summary>
        protected string                    _realContainerUid  = "";

        protected UnityEvent<ControllablesSetContainer> _onContainerChanged  = new UnityEvent<ControllablesSetContainer>();
        
        /// <summary>
        /// Re-entrancy guard for RecalculatePaths, since computing Depth and ancestor uids can call
        /// back into code that recalculates paths on this same node.
        /// </summary>
        protected bool                      recalculatingPaths = false;
        
        protected UnityEvent<ControllablesSetContainer> _onHierarchyChanged  = new UnityEvent<ControllablesSetContainer>();
        /// <summary>
        /// Direct child containers, kept sorted by Uid by AddChild and by the parent's SortChildren
        /// after a uid change.
        /// </summary>
        protected List<ControllablesSetContainer>       _children            = new List<ControllablesSetContainer>();
        protected UnityEvent<ControllablesSetContainer> _onChildrenChanged   = new UnityEvent<ControllablesSetContainer>();
        
        /// <summary>
        /// Seconds since the current highlight started; resetting it to zero restarts the fade of a
        /// running highlight.
        /// </summary>
        protected float                     _highlightTime           = 0.0f;
        /// <summary>
        /// Current highlight strength from 1 down to 0, applied to every image in _highlightImages.
        /// </summary>
        protected float                     _highlightLevel          = 0.0f;
        protected Coroutine                 _highlightCoroutine      = null;
        protected HashSet<UnityEngine.UI.Image>  _highlightImages         = new HashSet<UnityEngine.UI.Image>();
        
        /// <summary>
        /// Single static slot shared by all containers; at most one container is globally selected
        /// at a time.
        /// </summary>
        protected static ControllablesSetContainer _globalSelectedControllablesSetContainer      = null;
        /// <summary>
        /// GlobalStopwatch milliseconds at the moment a non-null container was last put in the
        /// slot; clearing the slot leaves the previous value.
        /// </summary>
        protected static double                    _globalSelectedControllablesSetContainerTimestamp = 0;
        protected       ParamBool                  _globalSelectedParam                      = null;
        protected       Action                     _globalSelectAction                       = null;
        protected       Action                     _globalDeselectAction                     = null;
        protected       Action                     _globalToggleSelectAction                 = null;

        protected ParamBool                 _selectedParam              = null;
        protected Action                    _selectAction               = null;
        protected Action                    _deselectAction             = null;
        protected Action                    _toggleSelectAction         = null;

        protected Action                    _deleteAction               = null;
        
        #endregion



        #region Public Members

        /// <summary>
        /// Length in unscaled seconds of the highlight fade, shared by all containers.
        /// </summary>
        public static float highlightDuration = 3.0f;

        public bool IsRoot => isRoot;
        public bool IsSystemRoot => isSystemRoot;
        public bool CanBeModified => canBeModified;
        public bool IsOrganizational => isOrganizational;
        public bool ContainsPhysicsObjects => containsPhysicsObjects;
        public bool AllowEnableParam => allowEnableParam;

        /// <summary>
        /// Hooked as the uid parameter's value-set modifier: the current uid is released with
        /// UidController before the new one is requested, and the value actually stored is whatever
        /// GetUid returns rather than the raw requested string.
        /// </summary>
        protected virtual string UidValueSetModifier(ParamString paramString, string value)
        {
            UidController.ReleaseUid(_uidParam.Value);
            return UidController.GetUid(value);
        }
        
        /// <summary>
        /// The GameObject is renamed to match, the parent re-sorts its children because their order
        /// depends on Uid, then cached paths are rebuilt for this subtree and hierarchy events fire
        /// up the parent chain.
        /// </summary>
        protected virtual void OnUidValueChanged(ParamString paramString)
        {
            name = paramString.Value;

            if (_container != null)
            {
                _container.SortChildren();
            }
            
            NotifyChildrenOfHierarchyChangeRecursive();
            NotifyParentChainOfHierarchyChangeRecursive();
        }

        /// <summary>
        /// The getter calls Awake, which returns at once after the first call, so a uid can be read
        /// before Unity has woken this object; without it _uidParam would still be null. The setter
        /// goes through UidValueSetModifier and then OnUidValueChanged.
        /// </summary>
        public virtual string Uid
        {
            get
            {
                Awake();
                return _uidParam.Value;
            }

            set { _uidParam.Value = value; }
        }

        /// <summary>
        /// Text and input-field bindings are forwarded to the uid parameter and therefore need
        /// Awake to have run.
        /// </summary>
        public virtual void RegisterUidText(TMP_Text uidText)
        {
            _uidParam.RegisterValueText(uidText);
        }

        public virtual void DeregisterUidText(TMP_Text uidText)
        {
            _uidParam.DeregisterValueText(uidText);
        }

        public virtual void RegisterUidInputField(TMP_InputField uidInputField)
        {
            _uidParam.RegisterValueInputField(uidInputField);
        }

        public virtual void DeregisterUidInputField(TMP_InputField uidInputField)
        {
            _uidParam.DeregisterValueInputField(uidInputField);
        }

        /// <summary>
        /// Activates or deactivates the GameObject to mirror the parameter. Deactivation runs
        /// OnDisable, which resets the highlight. Only the parent chain is notified because paths
        /// do not change.
        /// </summary>
        protected virtual void OnEnabledValueChanged(ParamBool paramBool)
        {
            gameObject.SetActive(paramBool.Value);
            NotifyParentChainOfHierarchyChangeRecursive();
        }

        public ParamBool EnabledParam => _enabledParam;

        /// <summary>
        /// Containers without an enabled parameter (roots, system roots, organizational ones, or
        /// allowEnableParam false) always read as enabled, and writes to them are dropped.
        /// </summary>
        public virtual bool Enabled
        {
            get
            {
                if (_enabledParam == null)
                {
                    return true;
                }

                return _enabledParam.Value;
            }

            set
            {
                if (_enabledParam != null)
                {
                    _enabledParam.Value = value;
                }
            }
        }

        /// <summary>
        /// With no enabled parameter the toggle is hidden, since there is nothing it could switch.
        /// </summary>
        public virtual void RegisterEnabledToggle(Toggle toggle)
        {
            if (_enabledParam != null)
            {
                _enabledParam.RegisterValueToggle(toggle);
            }
            else
            {
                toggle.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The toggle is hidden again on deregistration when there is no parameter to unbind from.
        /// </summary>
        public virtual void DeregisterEnabledToggle(Toggle toggle)
        {
            if (_enabledParam != null)
            {
                _enabledParam.DeregisterValueToggle(toggle);
            }
            else
            {
                toggle.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Without an enabled parameter the container counts as always enabled, so the positive
        /// indicator is shown.
        /// </summary>
        public virtual void RegisterEnabledIndicator(RectTransform indicator)
        {
            if (_enabledParam != null)
            {
                _enabledParam.RegisterValueIndicator(indicator);
            }
            else
            {
                indicator.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Nothing to unbind when there is no enabled parameter; the indicator is left as it is.
        /// </summary>
        public virtual void DeregisterEnabledIndicator(RectTransform indicator)
        {
            if (_enabledParam != null)
            {
                _enabledParam.DeregisterValueIndicator(indicator);
            }
        }

        /// <summary>
        /// Without an enabled parameter the container is never disabled, so the negative indicator
        /// is hidden.
        /// </summary>
        public virtual void RegisterEnabledNegativeIndicator(RectTransform indicator)
        {
            if (_enabledParam != null)
            {
                _enabledParam.RegisterNegativeValueIndicator(indicator);
            }
            else
            {
                indicator.gameObject.SetActive(false);
            }
        }

        public virtual void DeregisterEnabledNegativeIndicator(RectTransform indicator)
        {
            if (_enabledParam != null)
            {
                _enabledParam.DeregisterNegativeValueIndicator(indicator);
            }
        }

        /// <summary>
        /// Part of IGlobalInteractivePhysicsObject; a container captures no physics state here and
        /// returns null, and CheckForPhysicsObjectsRecursive skips components that are containers.
        /// </summary>
        public StateChange BeginGlobalInteractivePhysicsChange()
        {
            return null;
        }

        /// <summary>
        /// Returns null and ignores both arguments.
        /// </summary>
        public StateChange EndGlobalInteractivePhysicsChange(StateChange stateChange, bool forceStateChange)
        {
            return null;
        }
        
        /// <summary>
        /// Roots and system roots can never be given a parent, and assigning the current parent or
        /// the container itself is ignored. The old parent chain is notified before _container
        /// changes, so old ancestors see the removal; then the new parent adds this as a child,
        /// paths are rebuilt for the whole subtree, and the new ancestors and OnContainerChanged
        /// listeners are told. Assigning null detaches the node and makes it a top-level container.
        /// </summary>
        public virtual ControllablesSetContainer Container
        {
            get => _container;
            set
            {
                if (!isRoot && !isSystemRoot)
                {
                    if (_container != value && value != this)
                    {
                        if (_container != null)
                        {
                            _container.RemoveChild(this);
                        }

                        NotifyParentChainOfHierarchyChangeRecursive();

                        _container = value;

                        if (_container != null)
                        {
                            _container.AddChild(this);
                        }

                        NotifyChildrenOfHierarchyChangeRecursive();
                        NotifyParentChainOfHierarchyChangeRecursive();

                        _onContainerChanged?.Invoke(this);
                    }
                }
            }
        }

        public virtual UnityEvent<ControllablesSetContainer> OnContainerChanged => _onContainerChanged;
        public virtual UnityEvent<ControllablesSetContainer> OnHierarchyChanged => _onHierarchyChanged;

        public virtual IEnumerable<ControllablesSetContainer> Children => _children;

        /// <summary>
        /// Orders children by Uid using string.CompareTo, which is culture-sensitive. Each
        /// comparison reads Uid, which may wake a child that has not run Awake yet.
        /// </summary>
        protected virtual void SortChildren()
        {
            _children.Sort((a,b) => { return a.Uid.CompareTo(b.Uid); });
        }

        /// <summary>
        /// Duplicates are ignored; a new child is inserted, the list re-sorted, and the
        /// children-changed event fires.
        /// </summary>
        protected virtual void AddChild(ControllablesSetContainer child)
        {
            if (!_children.Contains(child))
            {
                _children.Add(child);
                SortChildren();
                _onChildrenChanged?.Invoke(this);
            }
        }

        /// <summary>
        /// The children-changed event fires even when the child was not in the list.
        /// </summary>
        protected virtual void RemoveChild(ControllablesSetContainer child)
        {
            _children.Remove(child);
            _onChildrenChanged?.Invoke(this);
        }

        public virtual UnityEvent<ControllablesSetContainer> OnChildrenChanged => _onChildrenChanged;

        /// <summary>
        /// Paths are rebuilt before the event fires so handlers see the new FullPath, children are
        /// then visited depth-first, and each set is told after the children. Because each node
        /// recalculates before its children, a child reading its parent's RealContainerUid gets the
        /// fresh value.
        /// </summary>
        protected virtual void NotifyChildrenOfHierarchyChangeRecursive()
        {
            RecalculatePaths();
            _onHierarchyChanged?.Invoke(this);

            foreach (var child in _children)
            {
                child.NotifyChildrenOfHierarchyChangeRecursive();
            }
            
            foreach (var set in _controllablesSets)
            {
                set.HierarchyChanged();
            }
        }
        
        /// <summary>
        /// Walks only upward and only fires events; it does not rebuild cached paths, so it is used
        /// when something changed that does not affect ancestors' paths.
        /// </summary>
        protected virtual void NotifyParentChainOfHierarchyChangeRecursive()
        {
            _onHierarchyChanged?.Invoke(this);

            if (_container != null)
            {
                _container.NotifyParentChainOfHierarchyChangeRecursive();
            }
        }

        /// <summary>
        /// Counts ancestors by walking Container links. Example: Root, then A, then B gives B a
        /// depth of 2 and Root a depth of 0.
        /// </summary>
        public virtual int Depth
        {
            get
            {
                int depth = 0;
                ControllablesSetContainer container = _container;

                while (container != null)
                {
                    depth++;
                    container = container.Container;
                }

                return depth;
            }
        }

        public virtual string FullPathFormatted => _fullPathFormatted;
        public virtual string FullPath => _fullPath;

        /// <summary>
        /// The new text is passed the current formatted path so it shows the right value before the
        /// next recalculation.
        /// </summary>
        public virtual void RegisterFullPathText(TMP_Text fullPathText)
        {
            UIUtils.RegisterText(ref _fullPathTexts, fullPathText, _fullPathFormatted);
        }

        public virtual void DeregisterFullPathText(TMP_Text fullPathText)
        {
            UIUtils.DeregisterText(_fullPathTexts, fullPathText);
        }

        public virtual string RealContainerUid => _realContainerUid;
        
        /// <summary>
        /// Builds both paths by walking up from this node and prepending each ancestor. Example:
        /// Root "Main" (depth 0), A (depth 1), this "Lamp" (depth 2): FullPath is "Main/A/Lamp" and
        /// FullPathFormatted starts as two spaces plus "Lamp", becomes " A/\n  Lamp", then "Main/\n
        /// A/\n  Lamp". An organizational node copies its parent's cached RealContainerUid, or the
        /// empty string when it has no parent; any other node uses its own Uid.
        /// </summary>
        protected virtual void RecalculatePaths()
        {
            if (recalculatingPaths)
            {
                return;
            }
            
            recalculatingPaths = true;
            
            // Depth is recomputed on each loop step by walking to the root again, so the cost
            // grows with the square of the depth.
            string indentation   = Depth > 0 ? new string(' ', Depth) : "";
            _fullPathFormatted = indentation + _uidParam.Value;
            _fullPath          = _uidParam.Value;

            ControllablesSetContainer container = _container;
            while (container != null)
            {
                indentation          = container.Depth > 0 ? new string(' ', container.Depth) : "";
                _fullPathFormatted = indentation + container.Uid + "/\n" + _fullPathFormatted;
                _fullPath          = container.Uid + "/" + _fullPath;
                container          = container.Container;
            }

            // Every registered text gets the new formatted path.
            UIUtils.SetTextsValue(_fullPathTexts, _fullPathFormatted);

            if (isOrganizational)
            {
                if (Container != null)
                {
                    _realContainerUid = Container.RealContainerUid;
                }
                else
                {
                    _realContainerUid = "";
                }
            }
            else
            {
                _realContainerUid = Uid;
            }
            
            recalculatingPaths = false;
        }

        /// <summary>
        /// Searches direct children only; the first with a matching Uid is returned, or null.
        /// </summary>
        public virtual ControllablesSetContainer GetControllablesSetContainer(string uid)
        {
            foreach (var container in _children)
            {
                if (container.Uid == uid)
                {
                    return container;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks all direct children before descending, so a match one level down wins over deeper
        /// ones; below that, subtrees are searched depth-first in child order and the first hit
        /// returns.
        /// </summary>
        public virtual ControllablesSetContainer GetControllablesSetContainerInHierarchy(string uid)
        {
            foreach (var container in _children)
            {
                if (container.Uid == uid)
                {
                    return container;
                }
            }

            foreach (var container in _children)
            {
                var result = container.GetControllablesSetContainerInHierarchy(uid);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Same search order as GetControllablesSetContainerInHierarchy but compares StoreUid, the
        /// key used in stored state, so DoMainRestore can match saved entries to containers.
        /// </summary>
        public virtual ControllablesSetContainer GetControllablesSetContainerByStoreUidInHierarchy(string storeUid)
        {
            foreach (var container in _children)
            {
                if (container.StoreUid == storeUid)
                {
                    return container;
                }
            }

            foreach (var container in _children)
            {
                var result = container.GetControllablesSetContainerByStoreUidInHierarchy(storeUid);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Relative lookup: the first segment must match a direct child's Uid and the rest is
        /// resolved by that child recursively; a single segment is looked up among direct children.
        /// Example: "A/B/C" goes to child A, then "B/C" to its child B, then "C" among B's
        /// children. Null is returned as soon as a segment fails to match.
        /// </summary>
        public ControllablesSetContainer GetControllablesSetContainerAtPath(string path)
        {
            if (path.Contains("/"))
            {
                var parts = path.Split('/');

                foreach (var container in Children)
                {
                    if (container.Uid == parts[0])
                    {
                        return container.GetControllablesSetContainerAtPath(String.Join("/", parts, 1, parts.Length - 1));
                    }
                }
                
                return null;
            }
            else
            {
                return GetControllablesSetContainer(path);
            }
        }

        /// <summary>
        /// Static event for UI that should reveal a container; RequestUIVisibility fires it and
        /// then starts the highlight.
        /// </summary>
        public static UnityEvent<ControllablesSetContainer> OnRequestedUIVisibility => _onRequestedUIVisibility;
        protected static UnityEvent<ControllablesSetContainer> _onRequestedUIVisibility = new UnityEvent<ControllablesSetContainer>();
        
        public virtual void RequestUIVisibility()
        {
            _onRequestedUIVisibility.Invoke(this);
            Highlight();
        }

        /// <summary>
        /// Coroutines cannot start on an inactive or disabled component, so nothing happens then.
        /// If a highlight is already running, resetting _highlightTime restarts its fade from full
        /// strength instead of starting a second coroutine.
        /// </summary>
        public virtual void Highlight()
        {
            if (isActiveAndEnabled)
            {
                if (_highlightCoroutine == null)
                {
                    _highlightCoroutine = StartCoroutine(HighlightCoroutine());
                }
                else
                {
                    _highlightTime = 0.0f;
                }
            }
        }

        /// <summary>
        /// Fades linearly from 1 to 0 over highlightDuration using unscaled time, so it keeps
        /// running while Time.timeScale is 0. Example with a 3 second duration: after 1.5 s the
        /// level is 0.5. At the end the level is forced to 0 and the handle cleared so the next
        /// Highlight starts a new coroutine.
        /// </summary>
        protected virtual IEnumerator HighlightCoroutine()
        {
            _highlightTime = 0.0f;

            while (_highlightTime < highlightDuration)
            {
                _highlightTime += Time.unscaledDeltaTime;
                _highlightLevel = 1.0f - _highlightTime / highlightDuration;
                UIUtils.SetHighlightImagesValue(_highlightImages, _highlightLevel);
                yield return null;
            }

            _highlightLevel = 0.0f;
            UIUtils.SetHighlightImagesValue(_highlightImages, _highlightLevel);
            _highlightCoroutine = null;
        }

        /// <summary>
        /// The image is registered with the current level so it matches a highlight already in
        /// progress.
        /// </summary>
        public virtual void RegisterHighlightImage(UnityEngine.UI.Image image)
        {
            UIUtils.RegisterHighlightImage(ref _highlightImages, image, _highlightLevel);
        }

        public virtual void DeregisterHighlightImage(UnityEngine.UI.Image image)
        {
            UIUtils.DeregisterHighlightImage(_highlightImages, image);
        }

        /// <summary>
        /// Fires on every change of the global slot, whichever setter made it; the Interactive and
        /// NonInteractive events below fire only for changes made through their matching setter.
        /// </summary>
        public static UnityEvent<ControllablesSetContainer> OnGlobalSelectControllablesSetContainer => _onGlobalSelectControllablesSetContainer;
        public static UnityEvent<ControllablesSetContainer> OnGlobalSelectControllablesSetContainerInteractive => _onGlobalSelectControllablesSetContainerInteractive;
        public static UnityEvent<ControllablesSetContainer> OnGlobalSelectControllablesSetContainerNonInteractive => _onGlobalSelectControllablesSetContainerNonInteractive;
        public static double GlobalSelectedControllablesSetContainerTimestamp => _globalSelectedControllablesSetContainerTimestamp;
        
        protected static UnityEvent<ControllablesSetContainer> _onGlobalSelectControllablesSetContainer = new UnityEvent<ControllablesSetContainer>();
        protected static UnityEvent<ControllablesSetContainer> _onGlobalSelectControllablesSetContainerInteractive = new UnityEvent<ControllablesSetContainer>();
        protected static UnityEvent<ControllablesSetContainer> _onGlobalSelectControllablesSetContainerNonInteractive = new UnityEvent<ControllablesSetContainer>();

        /// <summary>
        /// Assigning a different container first runs the previous holder's GlobalDeselectCallback,
        /// which clears its parameter without re-entering this setter, then stores the new value.
        /// The timestamp is updated only for a non-null value, and both the general and the
        /// non-interactive events fire, with null when the slot is cleared. Assigning the current
        /// value does nothing.
        /// </summary>
        public static ControllablesSetContainer GlobalSelectedControllablesSetContainer
        {
            get => _globalSelectedControllablesSetContainer;
            internal set
            {
                if (_globalSelectedControllablesSetContainer != value)
                {
                    if (_globalSelectedControllablesSetContainer != null)
                    {
                        _globalSelectedControllablesSetContainer.GlobalDeselectCallback();
                    }
                        
                    _globalSelectedControllablesSetContainer = value;
                        
                    if (_globalSelectedControllablesSetContainer != null)
                    {
                        _globalSelectedControllablesSetContainerTimestamp = GlobalStopwatch.ElapsedMilliseconds;
                    }
                        
                    _onGlobalSelectControllablesSetContainer?.Invoke(_globalSelectedControllablesSetContainer);
                    _onGlobalSelectControllablesSetContainerNonInteractive?.Invoke(_globalSelectedControllablesSetContainer);
                }
            }
        }

        /// <summary>
        /// Shares the same slot as GlobalSelectedControllablesSetContainer and differs only in
        /// firing the interactive event instead of the non-interactive one.
        /// </summary>
        public static ControllablesSetContainer GlobalSelectedControllablesSetContainerInteractive
        {
            get => _globalSelectedControllablesSetContainer;
            internal set
            {
                if (_globalSelectedControllablesSetContainer != value)
                {
                    if (_globalSelectedControllablesSetContainer != null)
                    {
                        _globalSelectedControllablesSetContainer.GlobalDeselectCallback();
                    }
                        
                    _globalSelectedControllablesSetContainer = value;
                        
                    if (_globalSelectedControllablesSetContainer != null)
                    {
                        _globalSelectedControllablesSetContainerTimestamp = GlobalStopwatch.ElapsedMilliseconds;
                    }

                    _onGlobalSelectControllablesSetContainer?.Invoke(_globalSelectedControllablesSetContainer);
                    _onGlobalSelectControllablesSetContainerInteractive?.Invoke(_globalSelectedControllablesSetContainer);
                }
            }
        }

        /// <summary>
        /// Per-instance events; OnGlobalSelect fires from the parameter listeners, OnGlobalDeselect
        /// from GlobalDeselectCallback.
        /// </summary>
        public UnityEvent<ControllablesSetContainer> OnGlobalSelect   => _onGlobalSelect;
        public UnityEvent<ControllablesSetContainer> OnGlobalDeselect => _onGlobalDeselect;
        
        protected UnityEvent<ControllablesSetContainer> _onGlobalSelect     = new UnityEvent<ControllablesSetContainer>();
        protected UnityEvent<ControllablesSetContainer> _onGlobalDeselect   = new UnityEvent<ControllablesSetContainer>();


        /// <summary>
        /// Listener for non-interactive changes of the global-selected parameter. On true, this
        /// container's OnGlobalSelect fires before the slot changes, so it comes before the
        /// previous holder's OnGlobalDeselect. On false, the slot is cleared, which runs
        /// GlobalDeselectCallback on whichever container holds it.
        /// </summary>
        protected virtual void OnGlobalSelectedValueChanged(ParamBool paramBool)
        {
            if (paramBool.Value)
            {
                _onGlobalSelect.Invoke(this);
                GlobalSelectedControllablesSetContainer = this;
            }
            else
            {
                GlobalSelectedControllablesSetContainer = null;
            }
        }
        
        /// <summary>
        /// Interactive counterpart of OnGlobalSelectedValueChanged, writing through the interactive
        /// slot setter.
        /// </summary>
        protected virtual void OnGlobalSelectedValueChangedInteractive(ParamBool paramBool)
        {
            if (paramBool.Value)
            {
                _onGlobalSelect.Invoke(this);
                GlobalSelectedControllablesSetContainerInteractive = this;
            }
            else
            {
                GlobalSelectedControllablesSetContainerInteractive = null;
            }
        }

        /// <summary>
        /// Reads and writes the global-selected parameter; it is null until InitControllables has
        /// run.
        /// </summary>
        public virtual bool GlobalSelected
        {
            get => _globalSelectedParam.Value;
            set { _globalSelectedParam.Value = value; }
        }
        
        /// <summary>
        /// Goes through the parameter's interactive value, whose listener is
        /// OnGlobalSelectedValueChangedInteractive.
        /// </summary>
        public virtual bool GlobalSelectedInteractive
        {
            get => _globalSelectedParam.ValueInteractive;
            set { _globalSelectedParam.ValueInteractive = value; }
        }

        /// <summary>
        /// ValueNoCallback sets the parameter to false without invoking its listeners, which would
        /// otherwise set the global slot to null again while the slot setter is still running.
        /// </summary>
        protected virtual void GlobalDeselectCallback()
        {
            _globalSelectedParam.ValueNoCallback = false;
            _onGlobalDeselect.Invoke(this);
        }

        /// <summary>
        /// Toggle and indicator bindings are forwarded to the global-selected parameter.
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

        public virtual void GlobalSelect()
        {
            GlobalSelected = true;
        }

        public virtual void GlobalSelectInteractive()
        {
            GlobalSelectedInteractive = true;
        }
        
        /// <summary>
        /// Overload with the signature the action trigger events expect; the action argument does
        /// not change what happens.
        /// </summary>
        protected virtual void GlobalSelect(Action action)
        {
            GlobalSelected = true;
        }
        
        protected virtual void GlobalSelectInteractive(Action action)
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

        protected virtual void GlobalDeselect(Action action)
        {
            GlobalSelected = false;
        }
        
        protected virtual void GlobalDeselectInteractive(Action action)
        {
            GlobalSelectedInteractive = false;
        }

        /// <summary>
        /// The new value is the negation of the parameter's current value.
        /// </summary>
        public virtual void ToggleGlobalSelect()
        {
            GlobalSelected = !_globalSelectedParam.Value;
        }

        /// <summary>
        /// Negates the parameter's plain Value and writes it through the interactive setter.
        /// </summary>
        public virtual void ToggleGlobalSelectInteractive()
        {
            GlobalSelectedInteractive = !_globalSelectedParam.Value;
        }

        protected virtual void ToggleGlobalSelect(Action action)
        {
            GlobalSelected = !_globalSelectedParam.Value;
        }
        
        protected virtual void ToggleGlobalSelectInteractive(Action action)
        {
            GlobalSelectedInteractive = !_globalSelectedParam.Value;
        }

        /// <summary>
        /// Button bindings are forwarded to the corresponding action created in InitControllables,
        /// so they need Awake to have run.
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
        
        public UnityEvent<ControllablesSetContainer> OnSelect   => _onSelect;
        public UnityEvent<ControllablesSetContainer> OnDeselect => _onDeselect;
        
        protected UnityEvent<ControllablesSetContainer> _onSelect     = new UnityEvent<ControllablesSetContainer>();
        protected UnityEvent<ControllablesSetContainer> _onDeselect   = new UnityEvent<ControllablesSetContainer>();

        /// <summary>
        /// Per-instance selection, independent of the global slot; any number of containers can be
        /// selected at once and each fires only its own events.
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

        /// <summary>
        /// Backed by _selectedParam, which InitControllables marks as neither stored nor restored.
        /// </summary>
        public virtual bool Selected
        {
            get => _selectedParam.Value;
            set { _selectedParam.Value = value; }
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

        /// <summary>
        /// Selection methods just write Selected; the overloads taking an Action are the listeners
        /// for the select actions' trigger events.
        /// </summary>
        public virtual void Select()
        {
            Selected = true;
        }
        
        protected virtual void Select(Action action)
        {
            Selected = true;
        }

        public virtual void Deselect()
        {
            Selected = false;
        }
        
        protected virtual void Deselect(Action action)
        {
            Selected = false;
        }

        public virtual void ToggleSelect()
        {
            Selected = !_selectedParam.Value;
        }

        protected virtual void ToggleSelect(Action action)
        {
            Selected = !_selectedParam.Value;
        }

        /// <summary>
        /// Button bindings are forwarded to the select, deselect and toggle actions.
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
        /// Key used in stored state. Modifiable non-organizational containers are keyed by their
        /// bare Uid; every other container is keyed by its parent's StoreUid plus its own Uid.
        /// Example: fixed root "Main" gives "Main", organizational child "Group" gives
        /// "Main/Group", a modifiable "Lamp1" under it gives "Lamp1", and a fixed child "Bulb" of
        /// Lamp1 gives "Lamp1/Bulb". The key of a modifiable container therefore does not depend on
        /// where it sits in the tree.
        /// </summary>
        public string StoreUid
        {
            get
            {
                if (canBeModified && !isOrganizational)
                {
                    return Uid;
                }
                else if (Container != null)
                {
                    return Container.StoreUid + "/" + Uid;
                }
                else
                {
                    return Uid;
                }
            }
        }
        
        /// <summary>
        /// Writes uid always, but returns true only when something else was written, so StoreJSON
        /// drops entries that would hold nothing but the key. A parent link is written only for
        /// modifiable, non-organizational containers that have a parent and are not the node the
        /// store started from. Params go under "params" by Id when their StoreJSON returns
        /// non-null; sets write into a shared "sets" object and report whether they wrote anything.
        /// </summary>
        protected virtual bool StoreContainer(JSONClass jc, bool forceStore, bool isRootOfStore)
        {
            jc["uid"] = StoreUid;

            bool stored = false;
            
            if (!isRootOfStore && canBeModified && !isOrganizational && Container != null)
            {
                stored = true;
                jc["container"] = Container.StoreUid;
            }
            
            bool paramsStored = false;
            var paramsObject = new JSONClass();
            
            foreach (var controllable in _controllablesList)
            {
                if (controllable is Param param)
                {
                    // Only Param controllables are stored; actions and other controllables in the
                    // list are skipped.
                    JSONClass stateClass = param.StoreJSON(null, forceStore);
                    if (stateClass != null)
                    {
                        paramsStored = true;
                        paramsObject[param.Id] = stateClass;
                    }
                }
            }
            
            if (paramsStored)
            {
                jc["params"] = paramsObject;
            }
            
            bool setsStored = false;
            var setsObject = new JSONClass();
            
            foreach (var controllablesSet in _controllablesSets)
            {
                if (controllablesSet.StoreJSON(setsObject, null, forceStore))
                {
                    setsStored = true;
                }
            }
            
            if (setsStored)
            {
                jc["sets"] = setsObject;
            }
            
            return stored || paramsStored || setsStored;
        }
        
        /// <summary>
        /// BSON twin of the JSON StoreContainer with the same keys and the same return rule.
        /// </summary>
        protected virtual bool StoreContainer(BsonDocument bd, bool forceStore, bool isRootOfStore)
        {
            bd["uid"] = StoreUid;

            bool stored = false;
            
            if (!isRootOfStore && canBeModified && !isOrganizational && Container != null)
            {
                stored = true;
                bd["container"] = Container.StoreUid;
            }
            
            bool paramsStored = false;
            var paramsObject = new BsonDocument();
            
            foreach (var controllable in _controllablesList)
            {
                if (controllable is Param param)
                {
                    BsonDocument stateClass = param.StoreBSON(null, forceStore);
                    if (stateClass != null)
                    {
                        paramsStored = true;
                        paramsObject[param.Id] = stateClass;
                    }
                }
            }
            
            if (paramsStored)
            {
                bd["params"] = paramsObject;
            }
            
            bool setsStored = false;
            var setsObject = new BsonDocument();
            
            foreach (var controllablesSet in _controllablesSets)
            {
                if (controllablesSet.StoreBSON(setsObject, null, forceStore))
                {
                    setsStored = true;
                }
            }
            
            if (setsStored)
            {
                bd["sets"] = setsObject;
            }
            
            return stored || paramsStored || setsStored;
        }

        /// <summary>
        /// Appends entries in pre-order: this container before its children, children in Uid order.
        /// Passing an existing array appends to it; passing null starts a new one. Children are
        /// stored with isRootOfStore false, so they record their parent link even when this node
        /// does not.
        /// </summary>
        public virtual JSONArray StoreJSON(JSONArray ja = null, bool forceStore = false, bool isRootOfStore = false)
        {
            if (ja == null)
            {
                ja = new JSONArray();
            }

            var jc = new JSONClass();
            if (StoreContainer(jc, forceStore, isRootOfStore))
            {
                ja.Add(jc);
            }

            foreach (var child in Children)
            {
                child.StoreJSON(ja, forceStore, false);
            }

            return ja;
        }
        
        /// <summary>
        /// BSON twin of StoreJSON with the same order and append behaviour.
        /// </summary>
        public virtual BsonArray StoreBSON(BsonArray ba = null, bool forceStore = false, bool isRootOfStore = false)
        {
            if (ba == null)
            {
                ba = new BsonArray();
            }

            var bd = new BsonDocument();
            if (StoreContainer(bd, forceStore, isRootOfStore))
            {
                ba.Add(bd);
            }

            foreach (var child in Children)
            {
                child.StoreBSON(ba, forceStore, false);
            }

            return ba;
        }

        /// <summary>
        /// Adds this node and every descendant reachable through Children into the given set.
        /// </summary>
        protected virtual void GetAllContainers(HashSet<ControllablesSetContainer> containers)
        {
            containers.Add(this);

            foreach (var container in Children)
            {
                container.GetAllContainers(containers);
            }
        }
        
        /// <summary>
        /// Matches each stored entry to this node or a descendant by StoreUid; entries that match
        /// nothing are logged and skipped. Every container with no entry is then added with null
        /// state, so each container in the subtree goes through all four passes. Each pass finishes
        /// on every container before the next starts, so sets restoring in one container can rely
        /// on params of all containers already being restored. Stored entries keep their array
        /// order; the others follow in HashSet order. A repeated uid overwrites the earlier entry
        /// but its key is listed twice, so that container is restored twice with the last entry.
        /// </summary>
        protected virtual void DoMainRestore(JSONArray ja)
        {
            var allContainers = new HashSet<ControllablesSetContainer>();
            GetAllContainers(allContainers);

            var containersToRestore = new Dictionary<string, ControllablesSetContainer>();
            var jcToRestore         = new Dictionary<string, JSONClass>();
            var keysInOrder         = new List<string>();

            if (ja != null)
            {
                foreach (JSONClass jc in ja)
                {
                    // The node's implicit string conversion reads the stored key written by
                    // StoreContainer.
                    string uid = jc["uid"];

                    ControllablesSetContainer container;

                    if (uid == StoreUid)
                    {
                        container = this;
                    }
                    else
                    {
                        container = GetControllablesSetContainerByStoreUidInHierarchy(uid);
                    }

                    if (container != null)
                    {
                        containersToRestore[uid] = container;
                        jcToRestore[uid]         = jc;
                        keysInOrder.Add(uid);
                    }
                    else
                    {
                        Debug.LogError("Could not find container with id: " + uid);
                    }
                }
            }

            // Containers with no state might still need to be restored, add them as well

            foreach (var container in allContainers)
            {
                if (!containersToRestore.ContainsKey(container.StoreUid))
                {
                    containersToRestore[container.StoreUid] = container;
                    jcToRestore[container.StoreUid]         = null;
                    keysInOrder.Add(container.StoreUid);
                }
            }

            // Restore the containers in the right order
            
            foreach (var id in keysInOrder)
            {
                containersToRestore[id].RestoreContainer(jcToRestore[id]);
            }

            foreach (var id in keysInOrder)
            {
                containersToRestore[id].EarlyRestoreSets(jcToRestore[id]);
            }
            
            foreach (var id in keysInOrder)
            {
                containersToRestore[id].RestoreSets(jcToRestore[id]);
            }
            
            foreach (var id in keysInOrder)
            {
                containersToRestore[id].LateRestoreSets(jcToRestore[id]);
            }

            // Highlights the restoring node once all passes have finished.
            Highlight();
        }
        
        /// <summary>
        /// BSON twin of the JSON DoMainRestore; the uid is read with AsString, and the matching and
        /// four-pass order are the same.
        /// </summary>
        protected virtual void DoMainRestore(BsonArray ba)
        {
            var allContainers = new HashSet<ControllablesSetContainer>();
            GetAllContainers(allContainers);

            var containersToRestore = new Dictionary<string, ControllablesSetContainer>();
            var bdToRestore         = new Dictionary<string, BsonDocument>();
            var keysInOrder         = new List<string>();

            if (ba != null)
            {
                foreach (BsonDocument bd in ba)
                {
                    var uid = bd["uid"].AsString;

                    ControllablesSetContainer container;

                    if (uid == StoreUid)
                    {
                        container = this;
                    }
                    else
                    {
                        container = GetControllablesSetContainerByStoreUidInHierarchy(uid);
                    }

                    if (container != null)
                    {
                        containersToRestore[uid] = container;
                        bdToRestore[uid]         = bd;
                        keysInOrder.Add(uid);
                    }
                    else
                    {
                        Debug.LogError("Could not find container with id: " + uid);
                    }
                }
            }

            // Containers with no state might still need to be restored, add them as well

            foreach (var container in allContainers)
            {
                if (!containersToRestore.ContainsKey(container.StoreUid))
                {
                    containersToRestore[container.StoreUid] = container;
                    bdToRestore[container.StoreUid]         = null;
                    keysInOrder.Add(container.StoreUid);
                }
            }

            // Restore the containers in the right order
            
            foreach (var id in keysInOrder)
            {
                containersToRestore[id].RestoreContainer(bdToRestore[id]);
            }

            foreach (var id in keysInOrder)
            {
                containersToRestore[id].EarlyRestoreSets(bdToRestore[id]);
            }

            foreach (var id in keysInOrder)
            {
                containersToRestore[id].RestoreSets(bdToRestore[id]);
            }

            foreach (var id in keysInOrder)
            {
                containersToRestore[id].LateRestoreSets(bdToRestore[id]);
            }

            Highlight();
        }

        /// <summary>
        /// Restores this node's subtree from an array produced by StoreJSON.
        /// </summary>
        public virtual void RestoreJSON(JSONArray ja)
        {
            DoMainRestore(ja);
        }

        public virtual void RestoreBSON(BsonArray ba)
        {
            DoMainRestore(ba);
        }

        /// <summary>
        /// Every Param in the list is restored, with its stored object when present and null when
        /// the entry, its "params" object or its key is missing. Controllables that are not Param
        /// are left alone.
        /// </summary>
        public virtual void RestoreContainer(JSONClass jc)
        {
            var paramsObject = jc != null && jc.HasKey("params") ? jc["params"].AsObject : null;

            foreach (var controllable in _controllablesList)
            {
                if (controllable is Param param)
                {
                    JSONClass paramObject = null;

                    if (paramsObject != null && paramsObject.HasKey(param.Id))
                    {
                        paramObject = paramsObject[param.Id].AsObject;
                    }

                    param.RestoreFromJSON(paramObject, null, true);
                }
            }
        }
        
        /// <summary>
        /// BSON twin of the JSON RestoreContainer.
        /// </summary>
        public virtual void RestoreContainer(BsonDocument bd)
        {
            var paramsObject = bd != null && bd.ContainsKey("params") ? bd["params"].AsDocument : null;

            foreach (var controllable in _controllablesList)
            {
                if (controllable is Param param)
                {
                    BsonDocument paramObject = null;

                    if (paramsObject != null && paramsObject.ContainsKey(param.Id))
                    {
                        paramObject = paramsObject[param.Id].AsDocument;
                    }

                    param.RestoreFromBSON(paramObject, null, true);
                }
            }
        }
        
        /// <summary>
        /// Iterates a copy of the set list because restoring can register or deregister sets, and
        /// modifying a List during foreach throws. Sets flagged excludeFromStore are skipped; every
        /// other set is called, with null when it has no stored object.
        /// </summary>
        public virtual void EarlyRestoreSets(JSONClass jc)
        {
            var setsObject = jc != null && jc.HasKey("sets") ? jc["sets"].AsObject : null;

            var controllablesSets = new List<ControllablesSet>(_controllablesSets);
            
            foreach (var controllablesSet in controllablesSets)
            {
                if (controllablesSet.excludeFromStore)
                {
                    continue;
                }

                JSONClass setObject = null;

                if (setsObject != null && setsObject.HasKey(controllablesSet.Id))
                {
                    setObject = setsObject[controllablesSet.Id].AsObject;
                }

                controllablesSet.EarlyRestoreFromJSON(setObject, null, true);
            }
        }
        
        /// <summary>
        /// BSON twin of the JSON EarlyRestoreSets.
        /// </summary>
        public virtual void EarlyRestoreSets(BsonDocument bd)
        {
            var setsObject = bd != null && bd.ContainsKey("sets") ? bd["sets"].AsDocument : null;

            var controllablesSets = new List<ControllablesSet>(_controllablesSets);
            
            foreach (var controllablesSet in controllablesSets)
            {
                if (controllablesSet.excludeFromStore)
                {
                    continue;
                }

                BsonDocument setObject = null;

                if (setsObject != null && setsObject.ContainsKey(controllablesSet.Id))
                {
                    setObject = setsObject[controllablesSet.Id].AsDocument;
                }

                controllablesSet.EarlyRestoreFromBSON(setObject, null, true);
            }
        }

        /// <summary>
        /// Second set pass; same copy, skip and null rules as EarlyRestoreSets.
        /// </summary>
        public virtual void RestoreSets(JSONClass jc)
        {
            var setsObject = jc != null && jc.HasKey("sets") ? jc["sets"].AsObject : null;

            var controllablesSets = new List<ControllablesSet>(_controllablesSets);
            
            foreach (var controllablesSet in controllablesSets)
            {
                if (controllablesSet.excludeFromStore)
                {
                    continue;
                }

                JSONClass setObject = null;

                if (setsObject != null && setsObject.HasKey(controllablesSet.Id))
                {
                    setObject = setsObject[controllablesSet.Id].AsObject;
                }

                controllablesSet.RestoreFromJSON(setObject, null, true);
            }
        }
        
        /// <summary>
        /// BSON twin of the JSON RestoreSets.
        /// </summary>
        public virtual void RestoreSets(BsonDocument bd)
        {
            var setsObject = bd != null && bd.ContainsKey("sets") ? bd["sets"].AsDocument : null;

            var controllablesSets = new List<ControllablesSet>(_controllablesSets);
            
            foreach (var controllablesSet in controllablesSets)
            {
                if (controllablesSet.excludeFromStore)
                {
                    continue;
                }

                BsonDocument setObject = null;

                if (setsObject != null && setsObject.ContainsKey(controllablesSet.Id))
                {
                    setObject = setsObject[controllablesSet.Id].AsDocument;
                }

                controllablesSet.RestoreFromBSON(setObject, null, true);
            }
        }

        /// <summary>
        /// Final set pass, run after every container's RestoreSets has completed.
        /// </summary>
        public virtual void LateRestoreSets(JSONClass jc)
        {
            var setsObject = jc != null && jc.HasKey("sets") ? jc["sets"].AsObject : null;

            var controllablesSets = new List<ControllablesSet>(_controllablesSets);
            
            foreach (var controllablesSet in controllablesSets)
            {
                if (controllablesSet.excludeFromStore)
                {
                    continue;
                }

                JSONClass setObject = null;

                if (setsObject != null && setsObject.HasKey(controllablesSet.Id))
                {
                    setObject = setsObject[controllablesSet.Id].AsObject;
                }

                controllablesSet.LateRestoreFromJSON(setObject, null, true);
            }
        }
        
        /// <summary>
        /// BSON twin of the JSON LateRestoreSets.
        /// </summary>
        public virtual void LateRestoreSets(BsonDocument bd)
        {
            var setsObject = bd != null && bd.ContainsKey("sets") ? bd["sets"].AsDocument : null;

            var controllablesSets = new List<ControllablesSet>(_controllablesSets);
            
            foreach (var controllablesSet in controllablesSets)
            {
                if (controllablesSet.excludeFromStore)
                {
                    continue;
                }

                BsonDocument setObject = null;

                if (setsObject != null && setsObject.ContainsKey(controllablesSet.Id))
                {
                    setObject = setsObject[controllablesSet.Id].AsDocument;
                }

                controllablesSet.LateRestoreFromBSON(setObject, null, true);
            }
        }

        public virtual IEnumerable<ControllablesSet> ControllablesSets => _controllablesSets;

        /// <summary>
        /// Listener added to each registered set so a change to its groups is reported up the
        /// parent chain.
        /// </summary>
        protected virtual void ControllablesSetGroupChanges(ControllablesSet controllablesSet)
        {
            NotifyParentChainOfHierarchyChangeRecursive();
        }


        /// <summary>
        /// Only assigns the set's Container; this method does not touch _controllablesSets itself.
        /// </summary>
        public virtual void AddControllablesSet(ControllablesSet controllablesSet)
        {
            controllablesSet.Container = this;
        }

        /// <summary>
        /// A set owned by a different container is left unchanged.
        /// </summary>
        public virtual void RemoveControllablesSet(ControllablesSet controllablesSet)
        {
            if (controllablesSet.Container == this)
            {
                controllablesSet.Container = null;
            }
        }

        public virtual UnityEvent<ControllablesSet> OnControllablesSetAdded   => _onControllablesSetAdded;
        public virtual UnityEvent<ControllablesSet> OnControllablesSetRemoved => _onControllablesSetRemoved;

        /// <summary>
        /// Sets registered here, kept sorted by Id so lookups and FindControllablesSetByType scan
        /// them in a stable order.
        /// </summary>
        protected List<ControllablesSet>        _controllablesSets    = new List<ControllablesSet>();
        protected UnityEvent<ControllablesSet>  _onControllablesSetAdded   = new UnityEvent<ControllablesSet>();
        protected UnityEvent<ControllablesSet>  _onControllablesSetRemoved = new UnityEvent<ControllablesSet>();

        /// <summary>
        /// Duplicates are ignored. A new set is inserted, the list re-sorted by Id, its
        /// group-change event hooked, ancestors notified, and the added event fired.
        /// </summary>
        internal virtual void RegisterControllablesSet(ControllablesSet controllablesSet)
        {
            if (!_controllablesSets.Contains(controllablesSet))
            {
                _controllablesSets.Add(controllablesSet);
                _controllablesSets.Sort((a, b) => { return a.Id.CompareTo(b.Id); });
                controllablesSet.OnControllablesSetGroupChanges.AddListener(ControllablesSetGroupChanges);
                NotifyParentChainOfHierarchyChangeRecursive();
                _onControllablesSetAdded.Invoke(controllablesSet);
            }
        }

        /// <summary>
        /// Only a set that was actually in the list is unhooked and reported as removed.
        /// </summary>
        internal virtual void DeregisterControllablesSet(ControllablesSet controllablesSet)
        {
            if (_controllablesSets.Remove(controllablesSet))
            {
                controllablesSet.OnControllablesSetGroupChanges.RemoveListener(ControllablesSetGroupChanges);
                NotifyParentChainOfHierarchyChangeRecursive();
                _onControllablesSetRemoved.Invoke(controllablesSet);
            }
        }

        /// <summary>
        /// Linear scan of the sets; the first with a matching Id is returned, or null.
        /// </summary>
        public virtual ControllablesSet GetControllablesSet(string id)
        {
            foreach (var set in _controllablesSets)
            {
                if (set.Id == id)
                {
                    return set;
                }
            }

            return null;
        }

        /// <summary>
        /// Intermediate segments are matched only against child containers, never against sets; the
        /// last segment is looked up as a set Id. Example: "A/Lights" returns the set "Lights" of
        /// child container A.
        /// </summary>
        public ControllablesSet GetControllablesSetAtPath(string path)
        {
            if (path.Contains("/"))
            {
                var parts = path.Split('/');

                foreach (var container in Children)
                {
                    if (container.Uid == parts[0])
                    {
                        return container.GetControllablesSetAtPath(String.Join("/", parts, 1, parts.Length - 1));
                    }
                }
                
                return null;
            }
            else
            {
                return GetControllablesSet(path);
            }
        }

        /// <summary>
        /// Needs at least two segments. The first segment is tried against child containers before
        /// sets, so a child container and a set sharing that name resolve to the container. When it
        /// names a set, the rest of the path is handed to that set's GetGroupAtPath.
        /// </summary>
        public ControllablesSetGroup GetControllablesSetGroupAtPath(string path)
        {
            if (path.Contains("/"))
            {
                var parts = path.Split('/');

                foreach (var container in Children)
                {
                    if (container.Uid == parts[0])
                    {
                        return container.GetControllablesSetGroupAtPath(String.Join("/", parts, 1, parts.Length - 1));
                    }
                }
                
                foreach (var set in _controllablesSets)
                {
                    if (set.Id == parts[0])
                    {
                        return set.GetGroupAtPath(String.Join("/", parts, 1, parts.Length - 1));
                    }
                }
                
                return null;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first set, in Id order, that passes every filter, or null. With
        /// includeSubTypes, any set assignable to type qualifies unless its exact runtime type is
        /// listed in excludedSubTypes; a subclass of an excluded type is not excluded. Without it,
        /// only sets of exactly that type qualify. Each required component type must also be found
        /// with GetComponent on the set's GameObject. Example:
        /// FindControllablesSetByType(typeof(Base), true, new[] { typeof(DerivedA) }) skips
        /// DerivedA sets but accepts Base and any other subclass.
        /// </summary>
        public ControllablesSet FindControllablesSetByType(Type type,
                                                           bool includeSubTypes,
                                                           Type[] excludedSubTypes = null,
                                                           Type[] additionalRequiredComponents = null)
        {
            ControllablesSet candidate = null;

            foreach (var set in _controllablesSets)
            {
                ControllablesSet candidateHere = null;

                if (includeSubTypes)
                {
                    Type setType = set.GetType();

                    if (type.IsAssignableFrom(setType))
                    {
                        if (excludedSubTypes != null)
                        {
                            bool subTypeExcluded = false;
                            foreach (var excludedType in excludedSubTypes)
                            {
                                if (setType == excludedType)
                                {
                                    subTypeExcluded = true;
                                    break;
                                }
                            }

                            if (subTypeExcluded)
                            {
                                continue;
                            }
                        }
                        
                        candidateHere = set;
                    }
                }
                else
                {
                    if (set.GetType() == type)
                    {
                        candidateHere = set;
                    }
                }

                if (candidateHere != null)
                {
                    if (additionalRequiredComponents != null)
                    {
                        bool componentsFulfilled = true;

                        foreach (var componentType in additionalRequiredComponents)
                        {
                            if (candidateHere.GetComponent(componentType) == null)
                            {
                                componentsFulfilled = false;
                                break;
                            }
                        }

                        if (!componentsFulfilled)
                        {
                            continue;
                        }
                    }
                    
                    candidate = candidateHere;
                    break;
                }
            }

            return candidate;
        }

        /// <summary>
        /// Counts every controllable, including those InitControllables creates: right after it, a
        /// fixed root holds 9 (uid, globalSelected, three global-select actions, selected, three
        /// select actions) and a modifiable non-organizational container with the enabled parameter
        /// holds 11, adding enabled and Delete.
        /// </summary>
        public virtual int GetTotalControllablesCount()
        {
            return _controllablesList.Count;
        }

        public virtual IEnumerable<Controllable> GetControllables()
        {
            return _controllablesList;
        }

        /// <summary>
        /// Position in registration order, or -1 when not present.
        /// </summary>
        public virtual int IndexOf(Controllable controllable)
        {
            return _controllablesList.IndexOf(controllable);
        }

        public bool HasControllableWithId(string id)
        {
            return _controllables.ContainsKey(id);
        }

        /// <summary>
        /// True only when this exact instance is registered under its Id, not merely another
        /// controllable with the same Id.
        /// </summary>
        public bool HasControllable(Controllable controllable)
        {
            return _controllables.TryGetValue(controllable.Id, out var value) && value == controllable;
        }

        public Controllable GetControllable(string id)
        {
            if (_controllables.TryGetValue(id, out var value))
            {
                return value;
            }

            return null;
        }

        /// <summary>
        /// Out-of-range indices return null instead of throwing.
        /// </summary>
        public Controllable GetControllable(int index)
        {
            if (index >= 0 && index < _controllablesList.Count)
            {
                return _controllablesList[index];
            }

            return null;
        }
        
        /// <summary>
        /// The first segment is tried against child containers, then against sets; a match on a set
        /// hands the rest of the path to that set. Example: "A/Lights/intensity" goes to child A,
        /// which has no child "Lights", finds its set "Lights" and asks it for "intensity". A
        /// single segment is looked up among this container's own controllables by Id.
        /// </summary>
        public Controllable GetControllableAtPath(string path)
        {
            if (path.Contains("/"))
            {
                var parts = path.Split('/');

                foreach (var container in Children)
                {
                    if (container.Uid == parts[0])
                    {
                        return container.GetControllableAtPath(String.Join("/", parts, 1, parts.Length - 1));
                    }
                }
                
                foreach (var set in _controllablesSets)
                {
                    if (set.Id == parts[0])
                    {
                        return set.GetControllableAtPath(String.Join("/", parts, 1, parts.Length - 1));
                    }
                }
                
                return null;
            }
            else
            {
                return GetControllable(path);
            }
        }

        public virtual UnityEvent<ControllablesSetContainer> OnControllablesChanged => onControllablesChanged;

        protected UnityEvent<ControllablesSetContainer>         onControllablesChanged          = new UnityEvent<ControllablesSetContainer>();
        /// <summary>
        /// Lookup by Id and ordered list of the same controllables; every add and remove updates
        /// both so they stay in step.
        /// </summary>
        protected Dictionary<string, Controllable>              _controllables                 = new Dictionary<string, Controllable>();
        protected List<Controllable>                            _controllablesList             = new List<Controllable>();

        /// <summary>
        /// An Id already present is ignored, keeping the first registration; a new one is appended
        /// and OnControllablesChanged fires.
        /// </summary>
        public void RegisterControllable(Controllable controllable)
        {
            if (!_controllables.ContainsKey(controllable.Id))
            {
                _controllables.Add(controllable.Id, controllable);
                _controllablesList.Add(controllable);
                onControllablesChanged.Invoke(this);
            }
        }

        /// <summary>
        /// Removal is keyed by the controllable's Id; the list entry is removed and the event fires
        /// only when that Id was present.
        /// </summary>
        public void DeregisterControllable(Controllable controllable)
        {
            if (_controllables.Remove(controllable.Id))
            {
                _controllablesList.Remove(controllable);
                onControllablesChanged.Invoke(this);
            }
        }
        
        /// <summary>
        /// Null for containers that cannot be deleted, because InitControllables creates it only
        /// for modifiable, non-organizational containers.
        /// </summary>
        public Action DeleteAction => _deleteAction;
        
        protected UnityEvent<ControllablesSetContainer> _onDisposed = new UnityEvent<ControllablesSetContainer>();
        protected UnityEvent<ControllablesSetContainer> _onBeginDisposeInteractive   = new UnityEvent<ControllablesSetContainer>();
        protected UnityEvent<ControllablesSetContainer> _onEndDisposeInteractive     = new UnityEvent<ControllablesSetContainer>();

        /// <summary>
        /// Initialisation-only add: no duplicate check and no event, so a second controllable with
        /// an existing Id makes Dictionary.Add throw an ArgumentException.
        /// </summary>
        protected void AddControllable(Controllable controllable)
        {
            _controllables.Add(controllable.Id, controllable);
            _controllablesList.Add(controllable);
        }
    
        /// <summary>
        /// Marks containsPhysicsObjects when this transform carries an
        /// IGlobalInteractivePhysicsObject that is not itself a container, which excludes the
        /// container's own component. Otherwise it recurses only into child transforms that carry a
        /// container, and the recursive call runs on that child, so what it finds is recorded in
        /// the child's containsPhysicsObjects field.
        /// </summary>
        protected virtual void CheckForPhysicsObjectsRecursive(Transform transform)
        {
            foreach (var interactivePhysicsObject in transform.GetComponents<IGlobalInteractivePhysicsObject>())
            {
                if (!(interactivePhysicsObject is ControllablesSetContainer))
                {
                    containsPhysicsObjects = true;
                    return;
                }
            }

            foreach (var childTransform in transform)
            {
                var container = (childTransform as Transform).GetComponent<ControllablesSetContainer>();
            
                if (container != null)
                {
                    container.CheckForPhysicsObjectsRecursive(childTransform as Transform);
                }
            }
        }
    
        /// <summary>
        /// Creates every built-in controllable in a fixed order, which fixes their list positions.
        /// The uid comes from the override or GameObject name for organizational containers, from
        /// the name for fixed ones, and from UidController.GetUid for modifiable ones, whose
        /// GameObject is renamed to match.
        /// </summary>
        protected virtual void InitControllables()
        {
            // Strip name from "(Clone)" suffix, if any
            if (name.EndsWith("(Clone)"))
            {
                // "(Clone)" is 7 characters, so "Lamp(Clone)" becomes "Lamp" before it is used as
                // the uid.
                name = name.Substring(0, name.Length - 7);
            }

            if (isOrganizational)
            {
                if (!string.IsNullOrEmpty(overrideOrganizationalName))
                {
                    _uidParam = new ParamString(this, "uid", "uid", "Uid", overrideOrganizationalName, Controllable.LevelOption.Basic);
                }
                else
                {
                    _uidParam = new ParamString(this, "uid", "uid", "Uid", name, Controllable.LevelOption.Basic);
                }
            }
            else if (!canBeModified)
            {
                _uidParam = new ParamString(this, "uid", "uid", "Uid", name, Controllable.LevelOption.Basic);
            }
            else
            {
                name = UidController.GetUid(name);
                _uidParam = new ParamString(this, "uid", "uid", "Uid", name, Controllable.LevelOption.Basic);
            }

            // Containers whose identity is fixed get a uid that can never be edited and is shown
            // only at the Advanced level.
            if (isRoot || isSystemRoot || isOrganizational || !canBeModified)
            {
                _uidParam.SetNeverInteractable();
                _uidParam.SetAlwaysLocked();
                _uidParam.Level = Controllable.LevelOption.Advanced;
            }
            
            // The uid is not stored as a parameter because StoreContainer writes it under "uid" as
            // the entry key.
            _uidParam.isStorable = false;
            _uidParam.isRestorable = false;
            
            _uidParam.OnValueChanged.AddListener(OnUidValueChanged);
            // The modifier is attached after construction, so the initial uid is not passed
            // through UidValueSetModifier again.
            _uidParam.ValueSetModifier += UidValueSetModifier;

            AddControllable(_uidParam);

            if (!isRoot && !isSystemRoot && !isOrganizational && allowEnableParam)
            {
                // Decides which enabled parameter type to build; ParamBoolPhysics is given this
                // container as its physics object.
                CheckForPhysicsObjectsRecursive(transform);

                if (containsPhysicsObjects)
                {
                    // The enabled parameter starts from activeSelf so it matches the GameObject's
                    // current state.
                    _enabledParam = new ParamBoolPhysics(this, this, "enabled", "enabled", "Enabled", gameObject.activeSelf, Controllable.LevelOption.Basic);
                }
                else
                {
                    _enabledParam = new ParamBool(this, "enabled", "enabled", "Enabled", gameObject.activeSelf, Controllable.LevelOption.Basic);
                }

                _enabledParam.OnValueChanged.AddListener(OnEnabledValueChanged);
                AddControllable(_enabledParam);
            }

            // Global selection is session state: never stored or restored, hidden, and routed
            // through separate listeners for interactive and non-interactive changes.
            _globalSelectedParam = new ParamBool(this, "globalSelected", "globalSelected", "Global Selected", false, Controllable.LevelOption.Expert);
            _globalSelectedParam.isStorable     = false;
            _globalSelectedParam.isRestorable   = false;
            _globalSelectedParam.useCustomInteractiveUndo = true;
            _globalSelectedParam.OnValueChangedNonInteractive.AddListener(OnGlobalSelectedValueChanged);
            _globalSelectedParam.OnValueChangedInteractive.AddListener(OnGlobalSelectedValueChangedInteractive);
            _globalSelectedParam.Visible        = false;
            AddControllable(_globalSelectedParam);
            
            _globalSelectAction = new Action(this, "GlobalSelect", "GlobalSelect", "Global Select", Controllable.LevelOption.Expert);
            _globalSelectAction.useCustomInteractiveUndo = true;
            _globalSelectAction.OnTriggeredNonInteractive.AddListener(GlobalSelect);
            _globalSelectAction.OnTriggeredInteractive.AddListener(GlobalSelectInteractive);
            AddControllable(_globalSelectAction);
            
            _globalDeselectAction = new Action(this, "GlobalDeselect", "GlobalDeselect", "Global Deselect", Controllable.LevelOption.Expert);
            _globalDeselectAction.useCustomInteractiveUndo = true;
            _globalDeselectAction.OnTriggeredNonInteractive.AddListener(GlobalDeselect);
            _globalDeselectAction.OnTriggeredInteractive.AddListener(GlobalDeselectInteractive);
            _globalDeselectAction.Visible   = false;
            AddControllable(_globalDeselectAction);
            
            _globalToggleSelectAction = new Action(this, "GlobalToggleSelect", "GlobalToggleSelect", "Global Toggle Select", Controllable.LevelOption.Expert);
            _globalToggleSelectAction.useCustomInteractiveUndo = true;
            _globalToggleSelectAction.OnTriggeredNonInteractive.AddListener(ToggleGlobalSelect);
            _globalToggleSelectAction.OnTriggeredInteractive.AddListener(ToggleGlobalSelectInteractive);
            AddControllable(_globalToggleSelectAction);
            
            // Local selection state is likewise kept out of stored state and hidden.
            _selectedParam = new ParamBool(this, "selected", "selected", "Selected", false, Controllable.LevelOption.Expert);
            _selectedParam.isStorable   = false;
            _selectedParam.isRestorable = false;
            _selectedParam.OnValueChanged.AddListener(OnSelectedValueChanged);
            _selectedParam.Visible      = false;
            AddControllable(_selectedParam);
            
            _selectAction = new Action(this, "Select", "Select", "Select", Controllable.LevelOption.Expert);
            _selectAction.OnTriggered.AddListener(Select);
            _selectAction.Visible = false;
            AddControllable(_selectAction);
            
            _deselectAction = new Action(this, "Deselect", "Deselect", "Deselect", Controllable.LevelOption.Expert);
            _deselectAction.OnTriggered.AddListener(Deselect);
            _deselectAction.Visible = false;
            AddControllable(_deselectAction);
            
            _toggleSelectAction = new Action(this, "ToggleSelect", "ToggleSelect", "Toggle Select", Controllable.LevelOption.Expert);
            _toggleSelectAction.OnTriggered.AddListener(ToggleSelect);
            _toggleSelectAction.Visible = false;
            AddControllable(_toggleSelectAction);

            if (canBeModified && !isOrganizational)
            {
                _deleteAction = new Action(this, "Delete", "Delete", "Delete", Controllable.LevelOption.Basic);
                // Both listeners ignore the action argument; the interactive path fires the begin
                // and end dispose events, the other does not.
                _deleteAction.OnTriggeredNonInteractive.AddListener(action => Dispose());
                _deleteAction.OnTriggeredInteractive.AddListener(action => DisposeInteractive());
                AddControllable(_deleteAction);
            }
        }

        /// <summary>
        /// Wakes every set on this transform, then walks child transforms. A child carrying a
        /// container is woken directly and its own Awake handles its subtree; other children are
        /// searched further. Calling Awake here reaches sets and containers on inactive
        /// GameObjects, which Unity does not wake.
        /// </summary>
        protected virtual void AwakenChildrenRecursive(Transform transform)
        {
            foreach (var childSet in transform.GetComponents<ControllablesSet>())
            {
                childSet.Awake();
            }
            
            foreach (Transform childTransform in transform)
            {
                var childContainer = childTransform.GetComponent<ControllablesSetContainer>();
                if (childContainer != null)
                {
                    childContainer.Awake();
                }
                else
                {
                    AwakenChildrenRecursive(childTransform);
                }
            }
        }
        
        /// <summary>
        /// Awake can run several times, from Unity, from the Uid getter, or from a parent's
        /// AwakenChildrenRecursive, so this flag makes it run its body once.
        /// </summary>
        protected bool awakeCalled      = false;
        protected bool onDestroyCalled  = false;

        /// <summary>
        /// InitControllables runs first because assigning Container rebuilds paths and re-sorts
        /// siblings, which read _uidParam. The parent search starts at transform.parent so it
        /// cannot find this component, and includes inactive objects. Children are woken before a
        /// root slot is claimed, so CallWhenRootReady actions run with the whole subtree
        /// initialised. A second root or system root keeps working as an ordinary container and
        /// logs an error.
        /// </summary>
        public virtual void Awake()
        {
            if (!awakeCalled)
            {
                awakeCalled = true;

                InitControllables();

                if (transform.parent != null)
                {
                    var parent = transform.parent.GetComponentInParent<ControllablesSetContainer>(true);

                    if (parent != null)
                    {
                        Container = parent;
                    }
                    else
                    {
                        // A top-level node still needs its own paths built, because no Container
                        // assignment happened to do it.
                        RecalculatePaths();
                    }
                }
                else
                {
                    RecalculatePaths();
                }

                AwakenChildrenRecursive(transform);
                
                if (isRoot)
                {
                    if (Root == null)
                    {
                        Root = this;
                    }
                    else
                    {
                        isRoot = false;
                        Debug.LogError($"Attempted to register another root ControllablesSetContainer when one is already set. Existing is: {Root.Uid} This one: {name}");
                    }
                }
                else if (isSystemRoot)
                {
                    if (SystemRoot == null)
                    {
                        SystemRoot = this;
                    }
                    else
                    {
                        isSystemRoot = false;
                        Debug.LogError($"Attempted to register another system root ControllablesSetContainer when one is already set. Existing is: {SystemRoot.Uid} This one: {name}");
                    }
                }
                
                RegisterControllablesSetContainer(this);
            }
        }
        
        public UnityEvent<ControllablesSetContainer> OnDisposed                 => _onDisposed;
        public UnityEvent<ControllablesSetContainer> OnBeginDisposeInteractive  => _onBeginDisposeInteractive;
        public UnityEvent<ControllablesSetContainer> OnEndDisposeInteractive    => _onEndDisposeInteractive;

        /// <summary>
        /// Only modifiable, non-organizational containers can be destroyed this way. Unity defers
        /// Destroy to the end of the frame, and the cleanup itself happens in OnDestroy.
        /// </summary>
        public virtual void Dispose()
        {
            if (canBeModified && !isOrganizational)
            {
                Destroy(gameObject);
            }
        }
        
        /// <summary>
        /// The begin and end events bracket the Destroy call; since destruction is deferred, the
        /// object still exists when the end event fires.
        /// </summary>
        public virtual void DisposeInteractive()
        {
            if (canBeModified && !isOrganizational)
            {
                _onBeginDisposeInteractive?.Invoke(this);
                Destroy(gameObject);
                _onEndDisposeInteractive?.Invoke(this);
            }
        }
        
        protected UnityEvent<ControllablesSetContainer> _onEnabled  = new UnityEvent<ControllablesSetContainer>();
        protected UnityEvent<ControllablesSetContainer> _onDisabled = new UnityEvent<ControllablesSetContainer>();

        public UnityEvent<ControllablesSetContainer> OnEnabled => _onEnabled;

        protected virtual void OnEnable()
        {
            _onEnabled.Invoke(this);
        }
        
        public UnityEvent<ControllablesSetContainer> OnDisabled => _onDisabled;

        /// <summary>
        /// The coroutine handle is cleared and the images zeroed so the next Highlight starts a
        /// fresh fade from full strength.
        /// </summary>
        protected virtual void OnDisable()
        {
            _highlightCoroutine = null;
            _highlightLevel = 0.0f;
            UIUtils.SetHighlightImagesValue(_highlightImages, _highlightLevel);
            _onDisabled.Invoke(this);
        }
        
        /// <summary>
        /// Detaches from the parent (nothing happens for roots), releases the uid only for
        /// containers that took it from UidController, disposes every controllable, leaves the
        /// static registry and then fires OnDisposed. The flag lets the cleanup run once even if
        /// this method is also called directly.
        /// </summary>
        public virtual void OnDestroy()
        {
            if (!onDestroyCalled)
            {
                onDestroyCalled = true;
                
                Container = null;

                if (!isOrganizational && canBeModified)
                {
                    UidController.ReleaseUid(_uidParam.Value);
                }
                
                foreach (Controllable controllable in _controllablesList)
                {
                    controllable.Dispose();
                }

                DeregisterControllablesSetContainer(this);
                
                _onDisposed?.Invoke(this);
            }
        }
        #endregion
    }
}
