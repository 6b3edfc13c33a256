using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CalvoMex
{
    /// <summary>
    ///     A class that represents a directory item in a file browser.
    /// </summary>
    public class FileBrowserDirectoryItem
    {
        /// <summary>
        ///     Unity event that is triggered when the item is selected.
        /// </summary>
        public UnityEvent<FileBrowserDirectoryItem> OnSelected => _onSelected;

        /// <summary>
        ///     The path of the directory.
        /// </summary>
        public string Path { get; protected set; }

        /// <summary>
        ///     The name of the directory.
        /// </summary>
        public string Name { get; protected set; }

        /// <summary>
        ///     The last write time of the directory.
        /// </summary>
        public System.DateTime LastWriteTime { get; protected set; }

        /// <summary>
        ///     The list of child directories.
        /// </summary>
        public virtual List<FileBrowserDirectoryItem> Children
        {
            // Each read builds a fresh list by querying the file system again, so callers should
            // cache the result rather than read this property in a loop.
            get
            {
                List<FileBrowserDirectoryItem> result = new List<FileBrowserDirectoryItem>();

                // Items whose directory info is null have no children and return an empty list.
                if (_directoryInfo != null)
                {
                    foreach (DirectoryInfo childDir in _directoryInfo.GetDirectories())
                    {
                        // Every child item is a new instance, so text and button registrations
                        // made on an earlier child do not carry over.
                        FileBrowserDirectoryItem childItem = new(childDir);
                        // Forwards each child's selection through this item's event, so one
                        // listener on the root hears picks anywhere below it.
                        childItem.OnSelected.AddListener(_onSelected.Invoke);
                        result.Add(childItem);
                    }
                }

                return result;
            }
        }

        /// <summary>
        ///     The Unity event that is triggered when the item is selected.
        /// </summary>
        protected UnityEvent<FileBrowserDirectoryItem> _onSelected = new();

        /// <summary>
        ///     A hash set of text components for path.
        /// </summary>
        protected HashSet<TMP_Text> _pathTexts = new();

        /// <summary>
        ///     A hash set of text components for name.
        /// </summary>
        protected HashSet<TMP_Text> _nameTexts = new();

        /// <summary>
        ///     A hash set of text components for the last write time.
        /// </summary>
        protected HashSet<TMP_Text> _lastWriteTimeTexts = new();

        /// <summary>
        ///     A hash set of buttons that triggers the selection event.
        /// </summary>
        protected HashSet<Button> _onClickButtons = new();

        /// <summary>
        ///     The directory info of the directory.
        /// </summary>
        protected DirectoryInfo _directoryInfo;

        /// <summary>
        ///     Creates a new instance of the <see cref="FileBrowserDirectoryItem" /> class.
        /// </summary>
        /// <param name="directoryInfo">The directory info object for the directory.</param>
        public FileBrowserDirectoryItem(DirectoryInfo directoryInfo)
        {
            // Path, name and time are copied once here and are not refreshed if the directory
            // changes later.
            _directoryInfo = directoryInfo;
            Path = directoryInfo.FullName;
            Name = directoryInfo.Name;
            LastWriteTime = directoryInfo.LastWriteTime;
        }

        /// <summary>
        ///     Registers a text component to display the directory path.
        /// </summary>
        /// <param name="text">The text component to register.</param>
        public virtual void RegisterPathText(TMP_Text text)
        {
            UIUtils.RegisterText(ref _pathTexts, text, Path);
        }

        /// <summary>
        ///     Deregisters a text component that was displaying the directory path.
        /// </summary>
        /// <param name="text">The text component to deregister.</param>
        public virtual void DeregisterPathText(TMP_Text text)
        {
            UIUtils.DeregisterText(_pathTexts, text);
        }

        /// <summary>
        ///     Registers a text component to display the directory name.
        /// </summary>
        /// <param name="text">The text component to register.</param>
        public virtual void RegisterNameText(TMP_Text text)
        {
            UIUtils.RegisterText(ref _nameTexts, text, Name);
        }

        /// <summary>
        ///     Deregisters a text component that was displaying the directory name.
        /// </summary>
        /// <param name="text">The text component to deregister.</param>
        public virtual void DeregisterNameText(TMP_Text text)
        {
            UIUtils.DeregisterText(_nameTexts, text);
        }

        /// <summary>
        ///     Registers a text component to display the last write time of the directory.
        /// </summary>
        /// <param name="text">The text component to register.</param>
        public virtual void RegisterLastWriteTimeText(TMP_Text text)
        {
            // Uses the current culture's default date format, so the displayed text varies with
            // the machine's locale.
            UIUtils.RegisterText(ref _lastWriteTimeTexts, text, LastWriteTime.ToString());
        }

        /// <summary>
        ///     Deregisters a text component that was displaying the last write time of the directory.
        /// </summary>
        /// <param name="text">The text component to deregister.</param>
        public virtual void DeregisterLastWriteTimeText(TMP_Text text)
        {
            UIUtils.DeregisterText(_lastWriteTimeTexts, text);
        }

        /// <summary>
        ///     Called when the button that triggers the selection event is clicked.
        /// </summary>
        protected virtual void OnClick()
        {
            // Passes this item itself, so listeners forwarded from a parent receive the child that
            // was clicked, not the parent.
            _onSelected?.Invoke(this);
        }

        /// <summary>
        ///     Registers a button that triggers the selection event.
        /// </summary>
        /// <param name="button">The button to register.</param>
        public virtual void RegisterOnClickButton(Button button)
        {
            // Buttons are registered as interactable; the item has no notion of being disabled.
            UIUtils.RegisterButton(ref _onClickButtons, button, true, OnClick);
        }

        /// <summary>
        ///     Deregisters a button that was triggering the selection event.
        /// </summary>
        /// <param name="button">The button to deregister.</param>
        public virtual void DeregisterOnClickButton(Button button)
        {
            UIUtils.DeregisterButton(_onClickButtons, button, OnClick);
        }
    }
}
