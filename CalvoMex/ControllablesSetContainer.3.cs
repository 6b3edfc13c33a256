/*
 * Keeps a tree of containers that follows the scene hierarchy. Each container holds controllables
 * (parameters and actions) and controllable sets, and the tree resolves slash-separated paths from
 * a main root or a system root. Awake registers the root, builds the built-in controllables,
 * attaches to the nearest parent container and then awakens the nested containers and sets,
 * including ones Unity has not awakened. A change of parent or Uid flows down the subtree to
 * rebuild cached full paths and up the ancestor chain as hierarchy events. Global selection is one
 * static slot shared by all containers, while local selection is kept per instance. Storing walks
 * the subtree into a JSON array keyed by store ids, and restoring runs parameter, early, normal
 * and late set passes over every container in turn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UltimateUtilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CalvoMex
{
    [AddComponentMenu("")]
    [DisallowMultipleComponent]
    public class ControllablesSetContainer : MonoBehaviour, IGlobalInteractivePhysicsObject
    {
        #region Root

        /// <summary>
        /// Awake assigns this field directly, bypassing the Root setter, so Root returns this
        /// container during its own initialisation without firing the ready listeners yet.
        /// </summary>
        private static ControllablesSetContainer _root = null;
        /// <summary>
        /// Awake assigns this through the SystemRoot setter, so its ready listeners fire at
        /// registration, before the system root builds its controllables.
        /// </summary>
        private static ControllablesSetContainer _systemRoot = null;

        /// <summary>
        /// Ready callbacks run once: the setters invoke them and then clear them, so a later
        /// reassignment does not run them again.
        /// </summary>
        private static UnityEvent _onRootReady = new UnityEvent();
        private static UnityEvent _onSystemRootReady = new UnityEvent();

        /// <summary>
        /// Runs the action at once when Root is already set. This includes the period inside the
        /// root's Awake after _root is written. Otherwise the action is queued until the Root
        /// setter fires.
        /// </summary>
        public static void CallWhenRootReady(UnityAction action)
        {
            if (Root != null)
                action();
            else
                _onRootReady.AddListener(action);
        }

        public static ControllablesSetContainer Root
        {
            get { return _root; }
            private set
            {
                _root = value;
                _onRootReady.Invoke();
                _onRootReady.RemoveAllListeners();
            }
        }

        /// <summary>
        /// Nothing in this class sets it to true. Awake clears it when a root is already
        /// registered, so the refused container carries on as an ordinary one.
        /// </summary>
        protected bool isRoot = false;

        /// <summary>
        /// Accepts a path with or without a leading slash. The test is a plain string prefix check
        /// against Root.Uid, and it is false while no root exists.
        /// </summary>
        private static bool IsRootPath(string path)
        {
            if (path.StartsWith("/"))
                path = path.Substring(1);
            if (Root != null && path.StartsWith(Root.Uid))
                return true;
            return false;
        }

        /// <summary>
        /// Assumes Root is set, because callers check IsRootPath first. Example with Root.Uid
        /// "Main": "/Main/Lights/Lamp" loses its slash to become "Main/Lights/Lamp", loses "Main"
        /// to become "/Lights/Lamp", then loses the next slash to give "Lights/Lamp", a path
        /// relative to the root. A path that does not start with the Uid only loses its leading
        /// slash.
        /// </summary>
        private static string FixRootPath(string path)
        {
            if (path.StartsWith("/"))
                path = path.Substring(1);
            if (path.StartsWith(Root.Uid))
            {
                path = path.Substring(Root.Uid.Length);
                if (path.StartsWith("/"))
                    path = path.Substring(1);
            }

            return path;
        }

        #endregion

        #region SystemRoot

        /// <summary>
        /// Same one-shot behaviour as CallWhenRootReady, for the system root.
        /// </summary>
        public static void CallWhenSystemRootReady(UnityAction action)
        {
            if(SystemRoot!=null)
                action();
            else
                _onSystemRootReady.AddListener(action);
        }

        public static ControllablesSetContainer SystemRoot
        {
            get { return _systemRoot; }
            private set
            {
                _systemRoot = value;
                _onSystemRootReady.Invoke();
                _onSystemRootReady.RemoveAllListeners();
            }
        }

        protected bool isSystemRoot = false;

        /// <summary>
        /// Same prefix rule as IsRootPath, checked against SystemRoot.Uid.
        /// </summary>
        private static bool IsSystemRootPath(string path)
        {
            if (path.StartsWith("/"))
                path = path.Substring(1);
            if (SystemRoot != null && path.StartsWith(SystemRoot.Uid))
                return true;
            return false;
        }

        /// <summary>
        /// Same stripping as FixRootPath, using SystemRoot.Uid. Callers check IsSystemRootPath
        /// first, since a null SystemRoot would throw a NullReferenceException here.
        /// </summary>
        private static string FixSystemRootPath(string path)
        {
            if (path.StartsWith("/"))
                path = path.Substring(1);
            if (path.StartsWith(SystemRoot.Uid))
            {
                path = path.Substring(SystemRoot.Uid.Length);
                if (path.StartsWith("/"))
                    path = path.Substring(1);
            }
        
            return path;
        }

        #endregion
        
        #region Find methods

        /// <summary>
        /// Tries to find the ControllablesSetContainer in the root indicated by the path.
        /// </summary>
        public static ControllablesSetContainer FindControllablesSetContainerAtPath(string path)
        {
            // Null or empty paths return null. The main root is tried before the system root, so a
            // path whose start matches both Uids resolves under Root. Once the root Uid is
            // stripped, the remainder is looked up among the root's children; the root itself is
            // not one of them.
            if (!string.IsNullOrEmpty(path))
            {
                if (Root != null && IsRootPath(path))
                {
                    path = FixRootPath(path);
                    return Root.GetControllablesSetContainerAtPath(path);
                }

                if (SystemRoot != null && IsSystemRootPath(path))
                {
                    path = FixSystemRootPath(path);
                    return SystemRoot.GetControllablesSetContainerAtPath(path);
                }
            }

            return null;
        }

        /// <summary>
        /// Tries to find the ControllablesSet in the root indicated by the path.
        /// </summary>
        public static ControllablesSet FindControllablesSetAtPath(string path)
        {
            // Same root selection as FindControllablesSetContainerAtPath. The last segment is a
            // set Id inside the container named by the segments before it, e.g. "Main/Room/Lights"
            // finds set "Lights" in the root's child "Room".
            if (!string.IsNullOrEmpty(path))
            {
                if (Root != null && IsRootPath(path))
                {
                    path = FixRootPath(path);
                    return Root.GetControllablesSetAtPath(path);
                }

                if (SystemRoot != null && IsSystemRootPath(path))
                {
                    path = FixSystemRootPath(path);
                    return SystemRoot.GetControllablesSetAtPath(path);
                }
            }

            return null;
        }

        /// <summary>
        /// Tries to find the ControllablesSetGroup in the root indicated by the path.
        /// </summary>
        public static ControllablesSetGroup FindControllablesSetGroupAtPath(string path)
        {
            // After the root is stripped, the remainder needs at least a set segment and a group
            // segment, because GetControllablesSetGroupAtPath returns null for a path without a
            // slash.
            if (!string.IsNullOrEmpty(path))
            {
                if (Root != null && IsRootPath(path))
                {
                    path = FixRootPath(path);
                    return Root.GetControllablesSetGroupAtPath(path);
                }

                if (SystemRoot != null && IsSystemRootPath(path))
                {
                    path = FixSystemRootPath(path);
                    return SystemRoot.GetControllablesSetGroupAtPath(path);
                }
            }

            return null;
        }

        /// <summary>
        /// Tries to find the Controllable at the indicated path.
        /// The path must be absolute: prepended with the name of the root object (Root Uid or System Root Uid).
        /// </summary>
        public static Controllable FindControllableAtPath(string path)
        {
            // The final segment is a controllable Id, such as "uid" or "enabled" on a container,
            // or the rest of the path is handed to a set whose Id matches.
            if (!string.IsNullOrEmpty(path))
            {
                if (Root != null && IsRootPath(path))
                {
                    path = FixRootPath(path);
                    return Root.GetControllableAtPath(path);
                }

                if (SystemRoot != null && IsSystemRootPath(path))
                {
                    path = FixSystemRootPath(path);
                    return SystemRoot.GetControllableAtPath(path);
                }
            }

            return null;
        }

        /// <summary>
        /// Read-only views of the root flags. They stay false for a container refused as a second
        /// root or system root.
        /// </summary>
        public bool IsRoot { get { return isRoot; } }
        public bool IsSystemRoot { get { return isSystemRoot; } }

        #endregion

        #region Can Be Modified and Is Organizational

        /// <summary>
        /// Fixed containers, where canBeModified is false, keep their GameObject name as Uid and
        /// get no delete action. Modifiable, non-organizational containers get their Uid through
        /// UidController, can be deleted and are stored under their own Uid. Organizational
        /// containers never get an enabled param and pass RealContainerUid up to their parent.
        /// </summary>
        protected bool canBeModified = false;
        protected bool isOrganizational = false;

        public bool CanBeModified { get { return canBeModified; } }
        public bool IsOrganizational { get { return isOrganizational; } }

        /// <summary>
        /// Used as the Uid of an organizational container when not empty; otherwise the GameObject
        /// name is used.
        /// </summary>
        protected string overrideOrganizationalName = "";

        #endregion

        #region Uid
        
        /// <summary>
        /// InitControllables adds this before any other built-in controllable, under the Id "uid".
        /// </summary>
        protected ParamString _uidParam;

        /// <summary>
        /// Runs on every Uid write. The current Uid is released before UidController.GetUid is
        /// asked for the requested value, and the modifier returns whatever GetUid gives, not the
        /// requested value itself.
        /// </summary>
        protected virtual string UidValueSetModifier(ParamString paramString, string value)
        {
            UidController.ReleaseUid(_uidParam.Value);
            return UidController.GetUid(value);
        }

        /// <summary>
        /// Keeps the GameObject name equal to the Uid and re-sorts the parent's child list, which
        /// is ordered by Uid. It then rebuilds the cached full paths of the whole subtree and
        /// raises hierarchy events up to the top container.
        /// </summary>
        protected virtual void OnUidValueChanged(ParamString paramString)
        {
            name = paramString.Value;
            if (_container != null)
                _container.SortChildren();
            NotifyChildrenOfHierarchyChangeRecursive();
            NotifyParentChainOfHierarchyChangeRecursive();
        }
        
        /// <summary>
        /// Reading the Uid runs Awake first, and Awake returns at once after its first run. Another
        /// container can therefore read this Uid before Unity has awakened this one and still get
        /// an initialised value.
        /// </summary>
        public virtual string Uid
        {
            get
            {
                Awake();
                return _uidParam.Value;
            }
            set => _uidParam.Value = value;
        }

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

        #endregion
        
        #region Enabled Param

        /// <summary>
        /// When false, and also for roots, system roots and organizational containers, no enabled
        /// param is built. Enabled then reads true and ignores writes.
        /// </summary>
        [SerializeField]
        protected bool allowEnableParam = true;
        protected ParamBool _enabledParam;

        public bool AllowEnableParam { get { return allowEnableParam; } }
        /// <summary>
        /// Only the ancestors are notified, since activating or deactivating the GameObject leaves
        /// the paths of this subtree unchanged.
        /// </summary>
        protected virtual void OnEnabledValueChanged(ParamBool paramBool)
        {
            gameObject.SetActive(paramBool.Value);
            NotifyParentChainOfHierarchyChangeRecursive();
        }

        public ParamBool EnabledParam { get { return _enabledParam; } }
        
        public virtual bool Enabled
        {
            get
            {
                if (_enabledParam == null)
                    return true;
                else
                    return _enabledParam.Value;
            }
            set
            {
                if (_enabledParam != null)
                    _enabledParam.Value = value;
            }
        }
        
        /// <summary>
        /// A container without an enabled param hides the toggle, because there is nothing to
        /// switch.
        /// </summary>
        public virtual void RegisterEnabledToggle(Toggle toggle)
        {
            if (_enabledParam != null)
                _enabledParam.RegisterValueToggle(toggle);
            else
                toggle.gameObject.SetActive(false);
        }
        
        /// <summary>
        /// Deregistering also hides the toggle when there is no enabled param.
        /// </summary>
        public virtual void DeregisterEnabledToggle(Toggle toggle)
        {
            if (_enabledParam != null)
                _enabledParam.DeregisterValueToggle(toggle);
            else
                toggle.gameObject.SetActive(false);
        }
        
        /// <summary>
        /// Without an enabled param the container counts as always enabled. The positive indicator
        /// is therefore shown, and RegisterEnabledNegativeIndicator hides the negative one.
        /// </summary>
        public virtual void RegisterEnabledIndicator(RectTransform indicator)
        {
            if (_enabledParam != null)
                _enabledParam.RegisterValueIndicator(indicator);
            else
                indicator.gameObject.SetActive(true);
        }
        
        public virtual void DeregisterEnabledIndicator(RectTransform indicator)
        {
            if (_enabledParam != null)
                _enabledParam.DeregisterValueIndicator(indicator);
        }
        
        public virtual void RegisterEnabledNegativeIndicator(RectTransform indicator)
        {
            if (_enabledParam != null)
                _enabledParam.RegisterNegativeValueIndicator(indicator);
            else
                indicator.gameObject.SetActive(false);
        }
        
        public virtual void DeregisterEnabledNegativeIndicator(RectTransform indicator)
        {
            if (_enabledParam != null)
                _enabledParam.DeregisterNegativeValueIndicator(indicator);
        }

        #endregion
        
        #region Physics Global Interactive (to know when "Enabled" changes can be applied without breaking physics)

        /// <summary>
        /// Both methods return null, so this container contributes no state change of its own when
        /// a global interactive physics change begins or ends.
        /// </summary>
        public StateChange BeginGlobalInteractivePhysicsChange() { return null; }
        
        public StateChange EndGlobalInteractivePhysicsChange(StateChange stateChange, bool forceStateChange) { return null; }

        #endregion

        #region Container
        
        /// <summary>
        /// Parent in the container tree, kept apart from transform parenting. Awake seeds it from
        /// the nearest container above in the scene.
        /// </summary>
        protected ControllablesSetContainer _container = null;

        public virtual ControllablesSetContainer Container
        {
            get { return _container; }
            set
            {
                // Roots and system roots never take a parent, and assigning the current parent or
                // this container itself does nothing. The old ancestor chain is notified before
                // _container changes, while the old parent is still reachable. After the switch,
                // the subtree recomputes its full paths, the new ancestors are notified and
                // OnContainerChanged fires.
                if (!isRoot && !isSystemRoot && _container!=value && value!=this)
                {
                    // Detach from previous container and notify hierarchy change
                    if(_container!=null)
                        _container.RemoveChild(this);
                    NotifyParentChainOfHierarchyChangeRecursive();
                    
                    // Change and register in new container
                    _container = value;
                    if(_container!=null)
                        _container.AddChild(this);
                    
                    // Notify container change and children hierarchy
                    NotifyChildrenOfHierarchyChangeRecursive();
                    NotifyParentChainOfHierarchyChangeRecursive();
                    
                    _onContainerChanged?.Invoke(this);
                }
            }
        }
        
        protected UnityEvent<ControllablesSetContainer> _onContainerChanged = new UnityEvent<ControllablesSetContainer>();
        
        public virtual UnityEvent<ControllablesSetContainer> OnContainerChanged { get { return _onContainerChanged; } }

        #endregion

        #region Children
        
        /// <summary>
        /// Raised on this container when its own subtree is recomputed, and also when anything
        /// below it changes, through the upward chain.
        /// </summary>
        protected UnityEvent<ControllablesSetContainer> _onHierarchyChanged = new UnityEvent<ControllablesSetContainer>();

        /// <summary>
        /// Kept sorted by Uid. In this class AddChild and RemoveChild are called only from a
        /// child's Container setter, so the list mirrors the children's _container fields.
        /// </summary>
        protected List<ControllablesSetContainer> _children = new List<ControllablesSetContainer>();

        /// <summary>
        /// Walks the whole subtree. Each container rebuilds its full path and raises its own event,
        /// then recurses into its children. The sets it holds are told only after all its child
        /// containers are done.
        /// </summary>
        protected virtual void NotifyChildrenOfHierarchyChangeRecursive()
        {
            RecalculateFullPath();
            
            // Notify self
            _onHierarchyChanged?.Invoke(this);
            
            // Notify children recursively
            foreach (ControllablesSetContainer child in _children)
                child.NotifyChildrenOfHierarchyChangeRecursive();
            
            foreach (ControllablesSet controllablesSet in _controllablesSets)
                controllablesSet.HierarchyChanged();
        }

        /// <summary>
        /// Walks upward only. Each ancestor raises OnHierarchyChanged with itself as the argument,
        /// so a listener on a high container hears about changes anywhere below it.
        /// </summary>
        protected virtual void NotifyParentChainOfHierarchyChangeRecursive()
        {
            // Notify self
            _onHierarchyChanged?.Invoke(this);
            
            // Notify upwards
            if (_container != null)
                _container.NotifyParentChainOfHierarchyChangeRecursive();
        }
        
        public virtual UnityEvent<ControllablesSetContainer> OnHierarchyChanged { get { return _onHierarchyChanged; } }
        
        protected UnityEvent<ControllablesSetContainer> _onChildrenChanged = new UnityEvent<ControllablesSetContainer>();

        /// <summary>
        /// string.CompareTo is culture-sensitive, so the order follows the current culture rather
        /// than raw character codes. Reading each Uid can also run that child's Awake.
        /// </summary>
        protected virtual void SortChildren()
        {
            _children.Sort((ControllablesSetContainer a, ControllablesSetContainer b)
                =>
                a.Uid.CompareTo(b.Uid));
        }
        
        /// <summary>
        /// Duplicates are ignored and raise no event. A new child triggers a full re-sort before
        /// OnChildrenChanged fires.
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
        /// Raises OnChildrenChanged even when the child was not in the list.
        /// </summary>
        protected virtual void RemoveChild(ControllablesSetContainer child)
        {
            _children.Remove(child);
            _onChildrenChanged?.Invoke(this);
        }

        public virtual UnityEvent<ControllablesSetContainer> OnChildrenChanged { get { return _onChildrenChanged; } }
        
        /// <summary>
        /// Awakens the sets on this transform and every nested container in this container's part
        /// of the scene. The walk stops at each nested container, because that container's own
        /// Awake continues it below. A foreach over a Transform includes inactive children, so
        /// containers Unity has not awakened get initialised here and attach themselves to this
        /// one.
        /// </summary>
        protected virtual void AwakenChildrenRecursive(Transform transform)
        {
            ControllablesSet[] controllablesSets = transform.GetComponents<ControllablesSet>();
            foreach (ControllablesSet set in controllablesSets)
                set.Awake();
            
            foreach (Transform child in transform)
            {
                ControllablesSetContainer childContainer = child.GetComponent<ControllablesSetContainer>();
                if (childContainer != null)
                    childContainer.Awake();
                else
                    AwakenChildrenRecursive(child);
            }
        }
        
        public virtual IEnumerable<ControllablesSetContainer> Children { get { return _children; } }
        
        #endregion

        #region Depth and Full Path

        /// <summary>
        /// Counts ancestors by following Container: a container with no parent is 0, its children
        /// are 1, and so on. The value is recomputed on every read.
        /// </summary>
        public virtual int Depth
        {
            get
            {
                int depth = 0;
                ControllablesSetContainer current = _container;
                while (current != null)
                {
                    depth++;
                    current = current.Container;
                }
                return depth;
            }
        }
        
        /// <summary>
        /// Multi-line display form with one ancestor per line, each line indented by that
        /// ancestor's depth in spaces and ending in a slash.
        /// </summary>
        protected string _fullPathFormatted;

        public virtual string FullPathFormatted => _fullPathFormatted;
        
        /// <summary>
        /// Uids from the top container down to this one, joined by slashes.
        /// </summary>
        protected string _fullPath;

        public virtual string FullPath => _fullPath;
        
        protected bool recalculatingFullPath = false;

        /// <summary>
        /// A nested call on the same instance returns at once. Such a call can arise because
        /// reading an ancestor's Uid may run that ancestor's Awake, which can reach this method
        /// again.
        /// </summary>
        protected virtual void RecalculateFullPath()
        {
            if (recalculatingFullPath)
                return;

            recalculatingFullPath = true;
            
            // Example for C inside B inside A, with A at depth 0. C starts as "  C" and "C".
            // Adding B at depth 1 gives " B/\n  C" and "B/C". Adding A gives "A/\n B/\n  C" and
            // "A/B/C".
            string prefix = Depth > 0 ? new string(' ', Depth) : "";
            _fullPathFormatted = prefix + _uidParam.Value;
            _fullPath = _uidParam.Value;
            
            ControllablesSetContainer current = _container;
            while (current != null)
            {
                prefix = current.Depth > 0 ? new string(' ', current.Depth) : "";
                _fullPathFormatted = prefix + current.Uid + "/\n" + _fullPathFormatted;
                _fullPath = current.Uid + "/" + _fullPath;
                current = current.Container;
            }
            
            // Pushes the new formatted path to every registered text.
            UIUtils.SetTextsValue(_fullPathTexts, _fullPathFormatted);
            
            recalculatingFullPath = false;
        }
        
        protected HashSet<TMP_Text> _fullPathTexts;
        
        /// <summary>
        /// The text is handed the current formatted path at registration. Later updates come from
        /// RecalculateFullPath.
        /// </summary>
        public virtual void RegisterFullPathText(TMP_Text fullPathText)
        {
            UIUtils.RegisterText(ref _fullPathTexts, fullPathText, _fullPathFormatted);
        }

        public virtual void DeregisterFullPathText(TMP_Text fullPathText)
        {
            UIUtils.DeregisterText(_fullPathTexts, fullPathText);
        }

        #endregion

        #region Real Container

        public virtual string RealContainerUid
        {
            get
            {
                // Organizational containers are skipped upward, so the first non-organizational
                // container on the chain supplies the Uid. Example: an organizational "Group"
                // inside "Room3" gives "Room3". An organizational chain with no such container
                // above it gives an empty string.
                if (isOrganizational)
                {
                    if (Container != null)
                        return Container.RealContainerUid;
                    else
                        return "";
                }
                else
                    return Uid;
            }
        }
        
        #endregion

        #region Get Children
        
        public virtual ControllablesSetContainer GetControllablesSetContainer(string uid)
        {
            // Searches direct children only, by exact Uid.
            foreach (ControllablesSetContainer child in _children)
                if (child.Uid == uid)
                    return child;

            return null;
        }

        /// <summary>
        /// Returns ControllablesSetContainer from children recursively
        /// </summary>
        public virtual ControllablesSetContainer GetControllablesSetContainerInHierarchy(string uid)
        {
            // All direct children are checked before any descent, so a direct child wins over a
            // deeper match. Below that level, the first child's whole branch is searched before
            // the second child's.
            foreach (ControllablesSetContainer child in _children)
                if (child.Uid == uid)
                    return child;

            ControllablesSetContainer result;
            foreach (ControllablesSetContainer child in _children)
            {
                result = child.GetControllablesSetContainerInHierarchy(uid);
                if (result != null)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// Returns ControllablesSetContainer from children recursively looking for storeUid instead of just uid
        /// </summary>
        public virtual ControllablesSetContainer GetControllablesSetContainerByStoreUidInHierarchy(string storeUid)
        {
            // Same search order as GetControllablesSetContainerInHierarchy, but matching StoreUid.
            // DoMainRestore uses it to map stored entries to containers.
            foreach (ControllablesSetContainer child in _children)
                if (child.StoreUid == storeUid)
                    return child;

            ControllablesSetContainer result;
            foreach (ControllablesSetContainer child in _children)
            {
                result = child.GetControllablesSetContainerByStoreUidInHierarchy(storeUid);
                if (result != null)
                    return result;
            }

            return null;
        }
        
        /// <summary>
        /// The path is made of Uids of containers separated by a slash, from a child of the container where this method
        /// is called to the container we want to get.
        /// </summary>
        public ControllablesSetContainer GetControllablesSetContainerAtPath(string path)
        {
            // Example: "A/B/C" finds child A and hands "B/C" to it; A finds its child B and looks
            // up "C" among B's children. A missing segment returns null. The path must not be
            // null, since Contains would throw; the static Find methods check for this first.
            if (path.Contains("/"))
            {
                string[] pathParts = path.Split('/');
                foreach (ControllablesSetContainer child in Children)
                {
                    if (child.Uid == pathParts[0])
                    {
                        return child.GetControllablesSetContainerAtPath(
                            string.Join("/", pathParts, 1, pathParts.Length - 1));
                    }
                }

                return null;
            }
            else
                return GetControllablesSetContainer(path);
        }

        #endregion

        #region Request UI Visibility (to show UI for this ControllablesList when needed)

        /// <summary>
        /// Static, so a single listener can react to a visibility request coming from any
        /// container.
        /// </summary>
        public static UnityEvent<ControllablesSetContainer> OnRequestedUIVisibility
        {
            get { return _onRequestedUIVisibility; }
        }

        protected static UnityEvent<ControllablesSetContainer> _onRequestedUIVisibility =
            new UnityEvent<ControllablesSetContainer>();

        public virtual void RequestUIVisibility()
        {
            // The request goes out before the highlight starts. Highlight does nothing if this
            // object is not active and enabled.
            _onRequestedUIVisibility.Invoke(this);
            Highlight();
        }

        public virtual void Highlight()
        {
            // A running highlight restarts by resetting its clock rather than starting a second
            // coroutine. Inactive or disabled containers are skipped, since a coroutine cannot
            // start on them.
            if (isActiveAndEnabled)
            {
                if (_highlightCoroutine == null)
                    _highlightCoroutine = StartCoroutine(HighlightCoroutine());
                else
                    _highlightTime = 0;
            }
        }
        
        /// <summary>
        /// Fade length in seconds, shared by all containers. Every running highlight reads it on
        /// each frame, so changing it also affects fades already in progress.
        /// </summary>
        public static float highlightDuration = 3;
        protected float _highlightTime = 0f;
        protected float _highlightLevel = 0f;
        protected Coroutine _highlightCoroutine = null;
        /// <summary>
        /// Fades linearly from 1 to 0 in unscaled time, so the fade also runs while the time scale
        /// is zero. Example with the default 3 s: after 1.5 s the level is 1 - 1.5 / 3 = 0.5. At
        /// the end the level is pinned to exactly 0, and the handle is cleared so the next
        /// Highlight starts a new coroutine.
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
        
        protected HashSet<Image> _highlightImages;

        public virtual void RegisterHighlightImage(Image image)
        {
            // The set is passed by ref, so the helper may allocate it. A new image receives the
            // current level, so it matches a fade already in progress.
            UIUtils.RegisterHighlightImage(ref _highlightImages, image, _highlightLevel);
        }

        public virtual void DeregisterHighlightImage(Image image)
        {
            UIUtils.DeregisterHighlightImage(_highlightImages, image);
        }

        #endregion
        
        #region Selection Management
        
        /// <summary>
        /// Static events shared by all containers. The general one fires on every change of the
        /// global selection. Exactly one of the Interactive and NonInteractive events also fires,
        /// depending on which setter made the change.
        /// </summary>
        protected static UnityEvent<ControllablesSetContainer> _onGlobalSelectControllablesSetContainer = new UnityEvent<ControllablesSetContainer>();
        protected static UnityEvent<ControllablesSetContainer> _onGlobalSelectControllablesSetContainerInteractive = new UnityEvent<ControllablesSetContainer>();
        protected static UnityEvent<ControllablesSetContainer> _onGlobalSelectControllablesSetContainerNonInteractive = new UnityEvent<ControllablesSetContainer>();
        
        /// <summary>
        /// The single globally selected container, or null when there is none.
        /// </summary>
        protected static ControllablesSetContainer _globalSelectedControllablesSetContainer = null;
        
        public static UnityEvent<ControllablesSetContainer> OnGlobalSelectControllablesSetContainer { get { return _onGlobalSelectControllablesSetContainer; } }
        public static UnityEvent<ControllablesSetContainer> OnGlobalSelectControllablesSetContainerInteractive { get { return _onGlobalSelectControllablesSetContainerInteractive; } }
        public static UnityEvent<ControllablesSetContainer> OnGlobalSelectControllablesSetContainerNonInteractive { get { return _onGlobalSelectControllablesSetContainerNonInteractive; } }
        
        public static ControllablesSetContainer GlobalSelectedControllablesSetContainer
        {
            get { return _globalSelectedControllablesSetContainer; }
            internal set
            {
                // The previous holder's GlobalDeselectCallback runs first. It writes false to that
                // holder's flag through ValueNoCallback and raises its OnGlobalDeselect. The new
                // value is then stored and the events fire, with null as the argument when the
                // selection is cleared.
                if (_globalSelectedControllablesSetContainer != value)
                {
                    if(_globalSelectedControllablesSetContainer!=null)
                        _globalSelectedControllablesSetContainer.GlobalDeselectCallback();
                    
                    _globalSelectedControllablesSetContainer = value;
                    
                    _onGlobalSelectControllablesSetContainer?.Invoke(_globalSelectedControllablesSetContainer);
                    _onGlobalSelectControllablesSetContainerNonInteractive?.Invoke(_globalSelectedControllablesSetContainer);
                }
            }
        }
        
        public static ControllablesSetContainer GlobalSelectedControllablesSetContainerInteractive
        {
            get { return _globalSelectedControllablesSetContainer; }
            internal set
            {
                // Same as GlobalSelectedControllablesSetContainer, but raises the interactive
                // event instead of the non-interactive one. Both properties read and write the
                // same static slot.
                if (_globalSelectedControllablesSetContainer != value)
                {
                    if(_globalSelectedControllablesSetContainer!=null)
                        _globalSelectedControllablesSetContainer.GlobalDeselectCallback();
                    
                    _globalSelectedControllablesSetContainer = value;
                    
                    _onGlobalSelectControllablesSetContainer?.Invoke(_globalSelectedControllablesSetContainer);
                    _onGlobalSelectControllablesSetContainerInteractive?.Invoke(_globalSelectedControllablesSetContainer);
                }
            }
        }
        
        /// <summary>
        /// Per-container flag for holding the global selection. It is neither stored nor restored.
        /// </summary>
        protected ParamBool _globalSelectedParam;
        
        protected Action _globalSelectAction;
        protected Action _globalDeselectAction;
        protected Action _globalToggleSelectAction;

        protected UnityEvent<ControllablesSetContainer> _onGlobalSelect = new UnityEvent<ControllablesSetContainer>();
        protected UnityEvent<ControllablesSetContainer> _onGlobalDeselect = new UnityEvent<ControllablesSetContainer>();

        public UnityEvent<ControllablesSetContainer> OnGlobalSelect { get { return _onGlobalSelect; } }
        public UnityEvent<ControllablesSetContainer> OnGlobalDeselect { get { return _onGlobalDeselect; } }

        protected virtual void OnGlobalSelectedValueChanged(ParamBool paramBool)
        {
            // This container's OnGlobalSelect fires before it takes the static slot, so those
            // listeners run while the previous holder is still selected.
            if (paramBool.Value)
            {
                _onGlobalSelect.Invoke(this);
                GlobalSelectedControllablesSetContainer = this;
            }
            else
                GlobalSelectedControllablesSetContainer = null;
        }

        protected virtual void OnGlobalSelectedValueChangedInteractive(ParamBool paramBool)
        {
            // Interactive counterpart, attached to the param's interactive change event in
            // InitControllables.
            if (paramBool.Value)
            {
                _onGlobalSelect.Invoke(this);
                GlobalSelectedControllablesSetContainerInteractive = this;
            }
            else
                GlobalSelectedControllablesSetContainerInteractive = null;
        }

        public virtual bool GlobalSelected
        {
            get => _globalSelectedParam.Value;
            set => _globalSelectedParam.Value = value;
        }
        
        public virtual bool GlobalSelectedInteractive
        {
            get => _globalSelectedParam.ValueInteractive;
            set => _globalSelectedParam.ValueInteractive = value;
        }

        protected virtual void GlobalDeselectCallback()
        {
            // In this class it is called only from the static setters, on the previous holder. It
            // lowers the flag and raises OnGlobalDeselect but leaves the static slot alone, since
            // the setter is about to replace it.
            _globalSelectedParam.ValueNoCallback = false;
            _onGlobalDeselect.Invoke(this);
        }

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
        /// The overloads that take an Action match the trigger event signature, so
        /// InitControllables can add them as listeners. They do the same as the parameterless
        /// forms.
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

        /// <summary>
        /// Listener form of GlobalDeselect for the global deselect action.
        /// </summary>
        protected virtual void GlobalDeselect(Action action)
        {
            GlobalSelected = false;
        }

        protected virtual void GlobalDeselectInteractive(Action action)
        {
            GlobalSelectedInteractive = false;
        }

        public virtual void ToggleGlobalSelect()
        {
            // Toggles from the current flag. While another container holds the global selection
            // this flag is false, so toggling selects this one.
            GlobalSelected = !_globalSelectedParam.Value;
        }
        
        public virtual void ToggleGlobalSelectInteractive()
        {
            GlobalSelectedInteractive = !_globalSelectedParam.Value;
        }

        /// <summary>
        /// Listener form of ToggleGlobalSelect for the global toggle select action.
        /// </summary>
        protected virtual void ToggleGlobalSelect(Action action)
        {
            GlobalSelected = !_globalSelectedParam.Value;
        }

        protected virtual void ToggleGlobalSelectInteractive(Action action)
        {
            GlobalSelectedInteractive = !_globalSelectedParam.Value;
        }

        public virtual void RegisterGlobalSelectButton(Button button)
        {
            // Buttons are tied to the action rather than to the flag, so a press goes through the
            // action's trigger events and their listeners.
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

        #endregion
        
        #region Local Selection Management

        /// <summary>
        /// Local selection is independent per container: any number can be selected at once, and
        /// none of it touches the global slot.
        /// </summary>
        protected UnityEvent<ControllablesSetContainer> _onSelect = new UnityEvent<ControllablesSetContainer>();
        protected UnityEvent<ControllablesSetContainer> _onDeselect = new UnityEvent<ControllablesSetContainer>();

        public UnityEvent<ControllablesSetContainer> OnSelect { get { return _onSelect; } }
        public UnityEvent<ControllablesSetContainer> OnDeselect { get { return _onDeselect; } }
        
        protected ParamBool _selectedParam;
        
        protected Action _selectAction;
        protected Action _deselectAction;
        protected Action _toggleSelectAction;

        protected virtual void OnSelectedValueChanged(ParamBool paramBool)
        {
            // Each change reported by the param raises exactly one of OnSelect or OnDeselect.
            if (paramBool.Value)
                _onSelect.Invoke(this);
            else
                _onDeselect.Invoke(this);
        }

        public virtual bool Selected
        {
            get => _selectedParam.Value;
            set => _selectedParam.Value = value;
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
        
        #endregion
        
        #region Restore methods

        public string StoreUid
        {
            get
            {
                // Modifiable, non-organizational containers use their own Uid, so their key stays
                // the same wherever they are moved. Other containers prefix their parent's
                // StoreUid. Example: a fixed "Lights" inside modifiable "Room3" stores as
                // "Room3/Lights"; inside a fixed root "Main" it stores as "Main/Lights".
                if (canBeModified && !isOrganizational)
                    return Uid;
                else
                {
                    if (Container != null)
                        return Container.StoreUid + "/" + Uid;
                    else
                        return Uid;
                }
            }
        }

        protected virtual bool StoreContainer(JSONClass jc, bool forceStore, bool isRootOfStore)
        {
            // "uid" is always written, but only "container", "params" or "sets" count toward the
            // result, so an entry holding only its uid is reported as empty.
            jc["uid"] = StoreUid;

            bool containerMarked = false;
            // The parent link is recorded only for modifiable, non-organizational containers that
            // have a parent, and never for the container the store started from.
            if (!isRootOfStore && canBeModified && !isOrganizational && Container != null)
            {
                containerMarked = true;

                jc["container"] = Container.StoreUid;
            }
            
            bool paramsMarked = false;
            JSONClass paramsJC = new JSONClass();
            foreach (Controllable controllable in _controllablesList)
            {
                // Only controllables that are Params and return a non-null JSON from StoreJSON are
                // kept, keyed by their Id.
                if (controllable is Param p)
                {
                    JSONClass paramJC = p.StoreJSON(null, forceStore);
                    if (paramJC != null)
                    {
                        paramsMarked = true;

                        paramsJC[p.Id] = paramJC;
                    }
                }
            }

            if (paramsMarked)
                jc["params"] = paramsJC;

            bool setsMarked = false;
            JSONClass setsJC = new JSONClass();
            foreach (ControllablesSet controllablesSet in _controllablesSets)
            {
                // Each set writes its own entry into setsJC and reports whether it wrote anything.
                if (controllablesSet.StoreJSON(setsJC, null, forceStore))
                    setsMarked = true;
            }
            
            if (setsMarked)
                jc["sets"] = setsJC;

            return containerMarked || paramsMarked || setsMarked;
        }
        
        public virtual JSONArray StoreJSON(JSONArray ja = null, bool forceStore = false, bool isRootOfStore = false)
        {
            // Pre-order walk: this container's entry, when not empty, comes before its children's.
            // Children are called with isRootOfStore false, so only the starting container leaves
            // out its "container" key. Example: storing modifiable "Room3" with isRootOfStore true
            // gives Room3 no "container", while a modifiable child inside it records "Room3".
            if (ja == null)
                ja = new JSONArray();

            JSONClass jc = new JSONClass();

            if (StoreContainer(jc, forceStore, isRootOfStore))
                ja.Add(jc);
            
            foreach (ControllablesSetContainer child in Children)
                child.StoreJSON(ja, forceStore);
            
            return ja;
        }
        
        protected virtual void GetAllContainers(HashSet<ControllablesSetContainer> containers)
        {
            // Collects this container and all its descendants; the HashSet makes a repeated visit
            // harmless.
            containers.Add(this);

            foreach (ControllablesSetContainer child in Children)
                child.GetAllContainers(containers);
        }
        
        protected virtual void DoMainRestore(JSONArray ja)
        {
            // The restore runs in phases. Every container's params are restored before any set is
            // restored, and each set phase finishes across all containers before the next phase
            // begins.
            HashSet<ControllablesSetContainer> allContainers = new HashSet<ControllablesSetContainer>();
            GetAllContainers(allContainers);
            
            Dictionary<string, ControllablesSetContainer> byUidContainers = new Dictionary<string, ControllablesSetContainer>();
            Dictionary<string, JSONClass> byUidJCs = new Dictionary<string, JSONClass>();
            List<string> byUidOrder = new List<string>();

            if (ja != null)
            {
                ControllablesSetContainer containerAux;
                foreach (JSONClass jc in ja)
                {
                    // Each entry is matched by StoreUid to this container or a descendant. Entries
                    // with no match are logged and skipped.
                    string storeUid = jc["uid"];

                    if (storeUid == StoreUid)
                        containerAux = this;
                    else
                        containerAux = GetControllablesSetContainerByStoreUidInHierarchy(storeUid);

                    if (containerAux != null)
                    {
                        byUidContainers[storeUid] = containerAux;
                        byUidJCs[storeUid] = jc;
                        byUidOrder.Add(storeUid);
                    }
                    else
                        Debug.LogError("Could not find container with id: " + storeUid);
                }
            }
            
            // Containers with no entry are added with a null JSON, so they are still restored with
            // null in place of their data. They come after the JSON entries, in HashSet
            // enumeration order, which is unspecified.
            foreach (ControllablesSetContainer container in allContainers)
            {
                if (!byUidContainers.ContainsKey(container.StoreUid))
                {
                    byUidContainers[container.StoreUid] = container;
                    byUidJCs[container.StoreUid] = null;
                    byUidOrder.Add(container.StoreUid);
                }
            }

            // Every phase uses the same order: the order of the array entries first, then the
            // containers that had no entry.
            foreach (string containerStoreUid in byUidOrder)
                byUidContainers[containerStoreUid].RestoreContainer(byUidJCs[containerStoreUid]);
            
            foreach (string containerStoreUid in byUidOrder)
                byUidContainers[containerStoreUid].EarlyRestoreSets(byUidJCs[containerStoreUid]);
            
            foreach (string containerStoreUid in byUidOrder)
                byUidContainers[containerStoreUid].RestoreSets(byUidJCs[containerStoreUid]);
            
            foreach (string containerStoreUid in byUidOrder)
                byUidContainers[containerStoreUid].LateRestoreSets(byUidJCs[containerStoreUid]);
            
            // Once all phases finish, highlights the container the restore was started on.
            Highlight();
        }

        public virtual void RestoreJSON(JSONArray ja)
        {
            DoMainRestore(ja);
        }

        public virtual void RestoreContainer(JSONClass jc)
        {
            JSONClass paramsJC = null;
            // A missing entry or missing "params" leaves paramsJC null.
            if (jc != null && jc.HasKey("params"))
                paramsJC = jc["params"].AsObject;
            
            foreach (Controllable controllable in _controllablesList)
            {
                if (controllable is Param p)
                {
                    JSONClass pJC = null;
                    // Every Param is restored: with its own object from "params", keyed by Id, or
                    // with null when that key is absent.
                    if (paramsJC != null && paramsJC.HasKey(p.Id))
                        pJC = paramsJC[p.Id].AsObject;
                    p.RestoreFromJSON(pJC, null, true);
                }
            }
        }

        public virtual void EarlyRestoreSets(JSONClass jc)
        {
            JSONClass setsJC = null;
            if (jc != null && jc.HasKey("sets"))
                setsJC = jc["sets"].AsObject;

            // Iterates over a copy of the set list, so sets that register or deregister during
            // restore do not break the enumeration. Sets with excludeFromStore are skipped. The
            // others get the object stored under their Id in "sets", or null.
            foreach (ControllablesSet controllablesSet in new List<ControllablesSet>(_controllablesSets))
            {
                if (!controllablesSet.excludeFromStore)
                {
                    JSONClass setJC = null;
                    if (setsJC != null && setsJC.HasKey(controllablesSet.Id))
                        setJC = setsJC[controllablesSet.Id].AsObject;
                    controllablesSet.EarlyRestoreFromJSON(setJC, null, true);
                }
            }
        }

        public virtual void RestoreSets(JSONClass jc)
        {
            JSONClass setsJC = null;
            if (jc != null && jc.HasKey("sets"))
                setsJC = jc["sets"].AsObject;

            // Same lookup and copy as EarlyRestoreSets, for the main restore phase.
            foreach (ControllablesSet controllablesSet in new List<ControllablesSet>(_controllablesSets))
            {
                if (!controllablesSet.excludeFromStore)
                {
                    JSONClass setJC = null;
                    if (setsJC != null && setsJC.HasKey(controllablesSet.Id))
                        setJC = setsJC[controllablesSet.Id].AsObject;
                    controllablesSet.RestoreFromJSON(setJC, null, true);
                }
            }
        }

        public virtual void LateRestoreSets(JSONClass jc)
        {
            JSONClass setsJC = null;
            if (jc != null && jc.HasKey("sets"))
                setsJC = jc["sets"].AsObject;

            // Same lookup and copy as EarlyRestoreSets, for the late restore phase.
            foreach (ControllablesSet controllablesSet in new List<ControllablesSet>(_controllablesSets))
            {
                if (!controllablesSet.excludeFromStore)
                {
                    JSONClass setJC = null;
                    if (setsJC != null && setsJC.HasKey(controllablesSet.Id))
                        setJC = setsJC[controllablesSet.Id].AsObject;
                    controllablesSet.LateRestoreFromJSON(setJC, null, true);
                }
            }
        }
        
        #endregion
        
        #region ControllablesSets

        /// <summary>
        /// Sorted by set Id using culture-sensitive string comparison. In this class the list
        /// changes only through RegisterControllablesSet and DeregisterControllablesSet.
        /// </summary>
        protected List<ControllablesSet> _controllablesSets = new List<ControllablesSet>();

        public virtual IEnumerable<ControllablesSet> ControllablesSets { get { return _controllablesSets; } }

        protected virtual void ControllablesSetGroupChanges(ControllablesSet controllablesSet)
        {
            // A set's group change leaves every path unchanged, so only the parent chain is
            // notified.
            NotifyParentChainOfHierarchyChangeRecursive();
        }

        public virtual void AddControllablesSet(ControllablesSet controllablesSet)
        {
            // Only assigns the set's own Container property; this container's list changes only
            // through the Register and Deregister methods.
            controllablesSet.Container = this;
        }
            
        public virtual void RemoveControllablesSet(ControllablesSet controllablesSet)
        {
            // Clears the set's Container only when it points here, so this call cannot detach a
            // set that belongs to another container.
            if (controllablesSet.Container == this)
                controllablesSet.Container = null;
        }
        
        internal virtual void RegisterControllablesSet(ControllablesSet controllablesSet)
        {
            // Duplicates are ignored. A new set re-sorts the list, subscribes to the set's group
            // changes and notifies the ancestors.
            if (!_controllablesSets.Contains(controllablesSet))
            {
                _controllablesSets.Add(controllablesSet);
                _controllablesSets.Sort((ControllablesSet a, ControllablesSet b) => a.Id.CompareTo(b.Id));
                controllablesSet.OnControllablesSetGroupChanges.AddListener(ControllablesSetGroupChanges);
                NotifyParentChainOfHierarchyChangeRecursive();
            }
        }
        
        internal virtual void DeregisterControllablesSet(ControllablesSet controllablesSet)
        {
            // Unsubscribes and notifies only when the set was actually in the list.
            if (_controllablesSets.Remove(controllablesSet))
            {
                controllablesSet.OnControllablesSetGroupChanges.RemoveListener(ControllablesSetGroupChanges);
                NotifyParentChainOfHierarchyChangeRecursive();
            }
        }

        public virtual ControllablesSet GetControllablesSet(string id)
        {
            // Linear scan by exact Id.
            foreach (ControllablesSet controllablesSet in _controllablesSets)
                if (controllablesSet.Id == id)
                    return controllablesSet;

            return null;
        }

        public ControllablesSet GetControllablesSetAtPath(string path)
        {
            // Same walk as GetControllablesSetContainerAtPath, but the final segment names a set
            // in the container reached. Example: "Room/Lights" is set "Lights" in child "Room".
            if (path.Contains("/"))
            {
                string[] pathParts = path.Split('/');
                foreach (ControllablesSetContainer child in Children)
                {
                    if (child.Uid == pathParts[0])
                    {
                        return child.GetControllablesSetAtPath(
                            string.Join("/", pathParts, 1, pathParts.Length - 1));
                    }
                }

                return null;
            }
            else
                return GetControllablesSet(path);
        }
        
        public ControllablesSetGroup GetControllablesSetGroupAtPath(string path)
        {
            // A child container whose Uid matches the first segment takes precedence over a set
            // with that Id. When a set matches, the rest of the path goes to its GetGroupAtPath. A
            // path without a slash returns null, so a group path needs at least a set segment and
            // a group segment.
            if (path.Contains("/"))
            {
                string[] pathParts = path.Split('/');
                foreach (ControllablesSetContainer child in Children)
                {
                    if (child.Uid == pathParts[0])
                    {
                        return child.GetControllablesSetGroupAtPath(
                            string.Join("/", pathParts, 1, pathParts.Length - 1));
                    }
                }

                foreach (ControllablesSet controllablesSet in _controllablesSets)
                {
                    if (controllablesSet.Id == pathParts[0])
                    {
                        return controllablesSet.GetGroupAtPath(
                            string.Join("/", pathParts, 1, pathParts.Length - 1));
                    }
                }

                return null;
            }
            
            return null;
        }

        #endregion
        
        #region Controllables
        
        protected Dictionary<string, Controllable> _controllables = new Dictionary<string, Controllable>();
        /// <summary>
        /// Two views of the same controllables: the dictionary gives lookup by Id, and the list
        /// keeps registration order for IndexOf and GetControllable(int). Example: on a container
        /// with an enabled param, index 0 is "uid" and index 1 is "enabled"; without that param,
        /// "globalSelected" is at index 1.
        /// </summary>
        protected List<Controllable> _controllablesList = new List<Controllable>();

        /// <summary>
        /// Raised by RegisterControllable and DeregisterControllable. AddControllable does not
        /// raise it.
        /// </summary>
        protected UnityEvent<ControllablesSetContainer> onControllablesChanged = new UnityEvent<ControllablesSetContainer>();

        public virtual int GetTotalControllablesCount()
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
        
        public bool HasControllableWithId(string id)
        {
            return _controllables.ContainsKey(id);
        }
        
        public bool HasControllable(Controllable controllable)
        {
            // True only when the object registered under this Id is this same instance; another
            // controllable with the same Id gives false.
            return _controllables.TryGetValue(controllable.Id, out Controllable c) && (c == controllable);
        }
        
        public Controllable GetControllable(string id)
        {
            if (_controllables.TryGetValue(id, out Controllable result))
                return result;
                
            return null;
        }

        public Controllable GetControllable(int index)
        {
            // Out-of-range indices, negatives included, return null.
            if (index >= 0 && index < _controllablesList.Count)
                return _controllablesList[index];

            return null;
        }
        
        /// <summary>
        /// The path is made of Uids of containers separated by a slash, from the container where the path starts
        /// to the controllable we want to get.
        /// </summary>
        public Controllable GetControllableAtPath(string path)
        {
            // For the first segment, child containers are tried before sets. The final segment is
            // looked up by Id in the container reached. Example: "Room/enabled" returns the
            // enabled param of child "Room".
            if (path.Contains("/"))
            {
                string[] pathParts = path.Split('/');
                foreach (ControllablesSetContainer child in Children)
                {
                    if (child.Uid == pathParts[0])
                    {
                        return child.GetControllableAtPath(
                            string.Join("/", pathParts, 1, pathParts.Length - 1));
                    }
                }

                foreach (ControllablesSet controllablesSet in _controllablesSets)
                {
                    if (controllablesSet.Id == pathParts[0])
                    {
                        return controllablesSet.GetControllableAtPath(
                            string.Join("/", pathParts, 1, pathParts.Length - 1));
                    }
                }

                return null;
            }
            else
                return GetControllable(path);
        }

        public virtual UnityEvent<ControllablesSetContainer> OnControllablesChanged { get { return onControllablesChanged; } }
        
        public void RegisterControllable(Controllable controllable)
        {
            // Ignored when the Id is already taken, even by a different object. Only a new entry
            // raises OnControllablesChanged.
            if (!_controllables.ContainsKey(controllable.Id))
            {
                _controllables.Add(controllable.Id, controllable);
                _controllablesList.Add(controllable);
                onControllablesChanged.Invoke(this);
            }
        }
        
        public void DeregisterControllable(Controllable controllable)
        {
            // Raises OnControllablesChanged only when the Id was present.
            if (_controllables.Remove(controllable.Id))
            {
                _controllablesList.Remove(controllable);
                onControllablesChanged.Invoke(this);
            }
        }

        /// <summary>
        /// Used while building the built-in controllables. It raises no event and, through
        /// Dictionary.Add, throws ArgumentException on a duplicate Id.
        /// </summary>
        protected void AddControllable(Controllable controllable)
        {
            _controllables.Add(controllable.Id, controllable);
            _controllablesList.Add(controllable);
        }
        
        #endregion
        
        #region Init and Awake

        protected virtual void CheckForPhysicsObjectsRecursive(Transform transform)
        {
            if (transform.GetComponent<IGlobalInteractivePhysicsObject>() != null)
                containsPhysicsObjects = true;
            else
            {
                foreach (Transform child in transform)
                {
                    ControllablesSetContainer childContainer = child.GetComponent<ControllablesSetContainer>();
                    if (childContainer!=null)
                        childContainer.CheckForPhysicsObjectsRecursive(child);
                }
            }
        }

        /// <summary>
        /// InitControllables reads this to choose between a ParamBoolPhysics and a plain ParamBool
        /// for the enabled param.
        /// </summary>
        protected bool containsPhysicsObjects = false;

        public bool ContainsPhysicsObjects => containsPhysicsObjects;

        protected virtual void InitControllables()
        {
            // Instantiated copies carry Unity's "(Clone)" suffix of 7 characters. Cutting it lets
            // the copy start from the source object's name.
            if (name.EndsWith("(Clone)"))
                name = name.Substring(0, name.Length - 7);
            
            // Register uid param (container controllable)
            if (isOrganizational)
            {
                // Organizational containers prefer overrideOrganizationalName over the GameObject
                // name.
                if(!string.IsNullOrEmpty(overrideOrganizationalName))
                    _uidParam = new ParamString(this, "uid", "uid", "Uid", overrideOrganizationalName, Controllable.LevelOption.Basic);
                else
                    _uidParam = new ParamString(this, "uid", "uid", "Uid", name, Controllable.LevelOption.Basic);
            }
            else if(!canBeModified)
                _uidParam = new ParamString(this, "uid", "uid", "Uid", name, Controllable.LevelOption.Basic);
            else
            {
                // UidController may return a different name. The GameObject is renamed to the
                // result before the param is built, so name and Uid start out equal.
                name = UidController.GetUid(name);
                _uidParam = new ParamString(this, "uid", "uid", "Uid", name, Controllable.LevelOption.Basic);
            }
            // Roots, system roots, organizational and fixed containers cannot have their Uid
            // edited.
            if (isRoot || isSystemRoot || isOrganizational || !canBeModified)
            {
                _uidParam.SetNeverInteractable();
                _uidParam.SetAlwaysLocked();
            }
            // The Uid is not saved as a param. Stored entries carry StoreUid under "uid" instead.
            _uidParam.isStorable = false;
            _uidParam.isRestorable = false;
            // The listener and the modifier are attached after construction, so the initial value
            // does not pass through UidValueSetModifier.
            _uidParam.OnValueChanged.AddListener(OnUidValueChanged);
            _uidParam.ValueSetModifier += UidValueSetModifier;
            AddControllable(_uidParam);
            
            // Register enabled param
            if (!isRoot && !isSystemRoot && !isOrganizational && allowEnableParam)
            {
                CheckForPhysicsObjectsRecursive(transform);
                
                // The initial value is the GameObject's own activeSelf, not its activeInHierarchy.
                if (containsPhysicsObjects)
                    _enabledParam = new ParamBoolPhysics(this, this, "enabled", "enabled", "Enabled", gameObject.activeSelf, Controllable.LevelOption.Basic);
                else
                    _enabledParam = new ParamBool(this, "enabled", "enabled", "Enabled", gameObject.activeSelf, Controllable.LevelOption.Basic);
                _enabledParam.OnValueChanged.AddListener(OnEnabledValueChanged);
                AddControllable(_enabledParam);
            }
            
            // Register global select stuff
            _globalSelectedParam = new ParamBool(this, "globalSelected", "globalSelected", "Global Selected", false, Controllable.LevelOption.Advanced);
            // Selection state lasts only for the session: it is neither stored nor restored, and
            // it is marked not Visible.
            _globalSelectedParam.isStorable = false;
            _globalSelectedParam.isRestorable = false;
            // Interactive and non-interactive changes go to separate handlers, which fire the
            // matching static selection events.
            _globalSelectedParam.useCustomInteractiveUndo = true;
            _globalSelectedParam.OnValueChangedNonInteractive.AddListener(OnGlobalSelectedValueChanged);
            _globalSelectedParam.OnValueChangedInteractive.AddListener(OnGlobalSelectedValueChangedInteractive);
            _globalSelectedParam.Visible = false;
            AddControllable(_globalSelectedParam);
            
            // Each global action forwards both of its trigger paths to the matching select,
            // deselect or toggle method.
            _globalSelectAction = new Action(this, "globalSelect", "globalSelect", "Global Select", Controllable.LevelOption.Advanced);
            _globalSelectAction.useCustomInteractiveUndo = true;
            _globalSelectAction.OnTriggeredNonInteractive.AddListener(GlobalSelect);
            _globalSelectAction.OnTriggeredInteractive.AddListener(GlobalSelectInteractive);
            AddControllable(_globalSelectAction);
            
            _globalDeselectAction = new Action(this, "globalDeselect", "globalDeselect", "Global Deselect", Controllable.LevelOption.Advanced);
            _globalDeselectAction.useCustomInteractiveUndo = true;
            _globalDeselectAction.OnTriggeredNonInteractive.AddListener(GlobalDeselect);
            _globalDeselectAction.OnTriggeredInteractive.AddListener(GlobalDeselectInteractive);
            _globalDeselectAction.Visible = false;
            AddControllable(_globalDeselectAction);
            
            _globalToggleSelectAction = new Action(this, "globalToggleSelect", "globalToggleSelect", "Global Toggle Select", Controllable.LevelOption.Advanced);
            _globalToggleSelectAction.useCustomInteractiveUndo = true;
            _globalToggleSelectAction.OnTriggeredNonInteractive.AddListener(ToggleGlobalSelect);
            _globalToggleSelectAction.OnTriggeredInteractive.AddListener(ToggleGlobalSelectInteractive);
            AddControllable(_globalToggleSelectAction);
            
            // Register selection stuff
            _selectedParam = new ParamBool(this, "selected", "selected", "Selected", false, Controllable.LevelOption.Advanced);
            _selectedParam.isStorable = false;
            _selectedParam.isRestorable = false;
            _selectedParam.OnValueChanged.AddListener(OnSelectedValueChanged);
            _selectedParam.Visible = false;
            AddControllable(_selectedParam);
            
            // The local actions only use OnTriggered, so there is no separate interactive path for
            // local selection.
            _selectAction = new Action(this, "select", "select", "Select", Controllable.LevelOption.Advanced);
            _selectAction.OnTriggered.AddListener(Select);
            _selectAction.Visible = false;
            AddControllable(_selectAction);
            
            _deselectAction = new Action(this, "deselect", "deselect", "Deselect", Controllable.LevelOption.Advanced);
            _deselectAction.OnTriggered.AddListener(Deselect);
            _deselectAction.Visible = false;
            AddControllable(_deselectAction);
            
            _toggleSelectAction = new Action(this, "toggleSelect", "toggleSelect", "Toggle Select", Controllable.LevelOption.Advanced);
            _toggleSelectAction.OnTriggered.AddListener(ToggleSelect);
            _toggleSelectAction.Visible = false;
            AddControllable(_toggleSelectAction);

            // Register delete action
            if (canBeModified && !isOrganizational)
            {
                // Both trigger paths end in Destroy, through Dispose or DisposeInteractive.
                Action deleteAction = new Action(this, "delete", "delete", "Delete", Controllable.LevelOption.Basic);
                deleteAction.OnTriggeredNonInteractive.AddListener((Action action) => { Dispose(); });
                deleteAction.OnTriggeredInteractive.AddListener((Action action) => { DisposeInteractive(); });
                AddControllable(deleteAction);
            }
        }
        
        protected bool awakeCalled = false;
        
        /// <summary>
        /// Remember to call this somewhere in your own Awake if you are overriding ControllablesSetContainer ,
        /// Awake method, or it won't have basic behavior (such as Uid automatic initialization)
        /// </summary>
        public virtual void Awake()
        {
            // Runs once, whichever comes first: Unity, a parent's AwakenChildrenRecursive or the
            // Uid getter.
            if (!awakeCalled)
            {
                awakeCalled = true;

                // A second root or system root is demoted to an ordinary container, and an error
                // is logged.
                if (isRoot)
                {
                    if (Root == null)
                        _root = this;
                    else
                    {
                        isRoot = false;
                        Debug.LogError("Attempted to register another root ControllablesSetContainer when one is already set. " +
                              "Existing is: "+Root.Uid+" This one: "+name);
                    }
                }
                else if (isSystemRoot)
                {
                    // Unlike the root, the system root is assigned through its setter here, so its
                    // ready listeners run before InitControllables.
                    if (SystemRoot == null)
                        SystemRoot = this;
                    else
                    {
                        isSystemRoot = false;
                        Debug.LogError("Attempted to register another system root ControllablesSetContainer when one is already set. " +
                              "Existing is: "+SystemRoot.Uid+" This one: "+name);
                    }
                }

                // The controllables must exist before attaching, because attaching recalculates
                // paths from _uidParam.
                InitControllables();
            
                if (transform.parent != null)
                {
                    // The search starts at the parent transform, so this container's own component
                    // is not found. The true argument includes inactive objects in the search.
                    ControllablesSetContainer parentContainer = transform.parent.GetComponentInParent<ControllablesSetContainer>(true);
                    if (parentContainer != null)
                        Container = parentContainer;
                    else
                        RecalculateFullPath(); // force recalculate if not found parent container
                }
                else
                    RecalculateFullPath(); // force recalculate if not parented
                
                // Nested containers are awakened after this one is attached, so their full paths
                // include this container's ancestors.
                AwakenChildrenRecursive(transform);

                // Root listeners run only once this container and its children are initialised.
                if (isRoot)
                    Root = this;
            }
        }
        
        #endregion

        #region Dispose

        protected UnityEvent<ControllablesSetContainer> _onDisposed = new UnityEvent<ControllablesSetContainer>();
        protected UnityEvent<ControllablesSetContainer> _onBeginDisposeInteractive = new UnityEvent<ControllablesSetContainer>();
        protected UnityEvent<ControllablesSetContainer> _onEndDisposeInteractive = new UnityEvent<ControllablesSetContainer>();

        public UnityEvent<ControllablesSetContainer> OnDisposed { get { return _onDisposed; } }
        public UnityEvent<ControllablesSetContainer> OnBeginDisposeInteractive { get { return _onBeginDisposeInteractive; } }
        public UnityEvent<ControllablesSetContainer> OnEndDisposeInteractive { get { return _onEndDisposeInteractive; } }

        public virtual void Dispose()
        {
            // Unity defers Destroy to the end of the frame. Detaching and releasing the Uid happen
            // later, in OnDestroy.
            if (canBeModified && !isOrganizational)
                Destroy(gameObject);
        }
        
        public virtual void DisposeInteractive()
        {
            // Both events fire before OnDestroy runs, since Destroy only schedules destruction.
            if (canBeModified && !isOrganizational)
            {
                _onBeginDisposeInteractive?.Invoke(this);
                Destroy(gameObject);
                _onEndDisposeInteractive?.Invoke(this);
            }
        }

        protected virtual void OnDisable()
        {
            // Unity stops coroutines when the GameObject is deactivated. Clearing the handle lets
            // the next Highlight start a new coroutine, and the images are reset to no highlight.
            _highlightCoroutine = null; // do not wait for potential long time to finish a now invalid coroutine
            _highlightLevel = 0;
            UIUtils.SetHighlightImagesValue(_highlightImages, _highlightLevel);
        }
        
        protected virtual void OnDestroy()
        {
            // Detaching removes this container from its parent's children and notifies the old
            // ancestors. For roots and system roots the setter ignores it.
            Container = null;

            // InitControllables reserves a Uid through UidController for modifiable,
            // non-organizational containers, and this releases it.
            if (!isOrganizational && canBeModified)
                UidController.ReleaseUid(_uidParam.Value);
            
            // Call dispose to release references and avoid memory leaks, responsibility of the implementer
            // of controllable to do so.
            foreach (Controllable controllable in _controllablesList)
                controllable.Dispose();
            
            // Raised last, after every controllable has been disposed.
            _onDisposed?.Invoke(this);
        }

        #endregion
    }
}
