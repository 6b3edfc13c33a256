/*
 * Wraps one file for a file browser list in the same way as the folder item, adding the file's
 * size. The constructor copies full path, name, last write time and length once. Each Register
 * method hands one of those copied values, with a tracking set, to UIUtils. A click on a
 * registered button raises OnSelected with this item. Nothing here reads the file again, so shown
 * values stay as they were when the item was built.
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
    public class FileBrowserFileItem
    {
        #region Public Data
        public string Path { get; protected set; }
        #endregion

        #region Protected Data
        protected UnityEvent<FileBrowserFileItem> _onSelected = new UnityEvent<FileBrowserFileItem>();
        public UnityEvent<FileBrowserFileItem> OnSelected => _onSelected;

        protected HashSet<TMP_Text> _pathTexts = new HashSet<TMP_Text>();
        protected HashSet<TMP_Text> _nameTexts = new HashSet<TMP_Text>();
        protected HashSet<TMP_Text> _lastWriteTimeTexts = new HashSet<TMP_Text>();
        protected HashSet<TMP_Text> _sizeTexts = new HashSet<TMP_Text>();

        protected HashSet<Button> _onClickButtons = new HashSet<Button>();
        #endregion

        #region Constructors

        /// <summary>
        /// A null fileInfo throws on its first use; FileInfo.Length throws when the file does not
        /// exist, so a file removed after listing fails here rather than when shown.
        /// </summary>
        public FileBrowserFileItem(FileInfo fileInfo)
        {
            Path = fileInfo.FullName;
            Name = fileInfo.Name;
            LastWriteTime = fileInfo.LastWriteTime;
            // Length is the file size in bytes.
            Size = fileInfo.Length;
        }

        #endregion

        #region Public Properties

        public string Name { get; protected set; }
        public DateTime LastWriteTime { get; protected set; }
        public long Size { get; protected set; }

        #endregion

        #region Public Functions
        public virtual void RegisterPathText(TMP_Text text)
        {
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
            UIUtils.RegisterText(ref _lastWriteTimeTexts, text, LastWriteTime.ToString());
        }

        public virtual void DeregisterLastWriteTimeText(TMP_Text text)
        {
            UIUtils.DeregisterText(_lastWriteTimeTexts, text);
        }

        public virtual void RegisterSizeText(TMP_Text text)
        {
            // The size is shown as the raw byte count, so a 1536-byte file reads as 1536, with no
            // unit.
            UIUtils.RegisterText(ref _sizeTexts, text, Size.ToString());
        }

        public virtual void DeregisterSizeText(TMP_Text text)
        {
            UIUtils.DeregisterText(_sizeTexts, text);
        }

        protected virtual void OnClick()
        {
            // _onSelected is set by its initializer and never reassigned in this class, so the
            // null check matters only if a derived class clears it.
            _onSelected?.Invoke(this);
        }

        public virtual void RegisterOnClickButton(Button button)
        {
            UIUtils.RegisterButton(ref _onClickButtons, button, true, OnClick);
        }

        public virtual void DeregisterOnClickButton(Button button)
        {
            UIUtils.DeregisterButton(_onClickButtons, button, OnClick);
        }

        #endregion
    }
}
