/*
 * Wraps one folder for a file browser list. The constructor copies the folder's full path, name
 * and last write time into properties once. Each Register method hands one of those copied values,
 * with a set that tracks the registered text or button, to UIUtils. Children lists the subfolders
 * on each read and wraps each in a new item whose selection is forwarded to this item's
 * OnSelected, so one listener on a root item hears clicks from items at any depth reached through
 * Children.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

using System.Collections.Generic;

using UltimateUtilities;

namespace CalvoMex
{
    public class FileBrowserDirectoryItem
    {
        #region Public Data
        public string Path { get; protected set; }
        #endregion

        #region Protected Data
        protected DirectoryInfo _directoryInfo;

        protected UnityEvent<FileBrowserDirectoryItem> _onSelected = new UnityEvent<FileBrowserDirectoryItem>();
        public UnityEvent<FileBrowserDirectoryItem> OnSelected => _onSelected;

        protected HashSet<TMP_Text> _pathTexts = new HashSet<TMP_Text>();
        protected HashSet<TMP_Text> _nameTexts = new HashSet<TMP_Text>();
        protected HashSet<TMP_Text> _lastWriteTimeTexts = new HashSet<TMP_Text>();

        protected HashSet<Button> _onClickButtons = new HashSet<Button>();
        #endregion

        #region Constructors

        /// <summary>
        /// directoryInfo is dereferenced here, so a null argument throws before any property is
        /// set.
        /// </summary>
        public FileBrowserDirectoryItem(DirectoryInfo directoryInfo)
        {
            _directoryInfo = directoryInfo;
            Path = directoryInfo.FullName;
            Name = directoryInfo.Name;
            LastWriteTime = directoryInfo.LastWriteTime;
        }

        #endregion

        #region Public Properties

        public string Name { get; protected set; }
        public DateTime LastWriteTime { get; protected set; }

        /// <summary>
        /// Each read calls GetDirectories again and returns new items, so listeners added to a
        /// child from one read are not on the items from the next read; a missing or unreadable
        /// folder makes GetDirectories throw out of this getter.
        /// </summary>
        public virtual List<FileBrowserDirectoryItem> Children
        {
            get
            {
                List<FileBrowserDirectoryItem> result = new List<FileBrowserDirectoryItem>();
                // Only a derived class can make this null, since the constructor dereferences its
                // argument; in that case the list is empty.
                if (_directoryInfo != null)
                {
                    foreach (var child in _directoryInfo.GetDirectories())
                    {
                        FileBrowserDirectoryItem childItem = new FileBrowserDirectoryItem(child);
                        // Forwarding keeps the selected child as the argument: clicking a
                        // grandchild raises its own event, then its parent's, then this one's,
                        // each time with the grandchild.
                        childItem.OnSelected.AddListener(_onSelected.Invoke);
                        result.Add(childItem);
                    }
                }

                return result;
            }
        }

        #endregion

        #region Public Functions
        public virtual void RegisterPathText(TMP_Text text)
        {
            // Path has a protected setter and this class sets it only in the constructor, so the
            // value passed here stays the item's path.
            UIUtils.RegisterText(ref _pathTexts, text, Path);
        }

        public virtual void DeregisterPathText(TMP_Text text)
        {
            UIUtils.DeregisterText(_pathTexts, text);
        }

        public virtual void RegisterNameText(TMP_Text text)
        {
            UIUtils.RegisterText(ref _nameTexts, text, Name);
        }

        public virtual void DeregisterNameText(TMP_Text text)
        {
            UIUtils.DeregisterText(_nameTexts, text);
        }

        public virtual void RegisterLastWriteTimeText(TMP_Text text)
        {
            // DateTime.ToString uses the current culture's date and time format.
            UIUtils.RegisterText(ref _lastWriteTimeTexts, text, LastWriteTime.ToString());
        }

        public virtual void DeregisterLastWriteTimeText(TMP_Text text)
        {
            UIUtils.DeregisterText(_lastWriteTimeTexts, text);
        }

        protected virtual void OnClick()
        {
            _onSelected?.Invoke(this);
        }

        public virtual void RegisterOnClickButton(Button button)
        {
            UIUtils.RegisterButton(ref _onClickButtons, button, true, OnClick);
        }

        public virtual void DeregisterOnClickButton(Button button)
        {
            // A delegate built from this instance's OnClick compares equal to the one given at
            // registration, so passing the same method group again identifies that listener.
            UIUtils.DeregisterButton(_onClickButtons, button, OnClick);
        }

        #endregion
    }
}
