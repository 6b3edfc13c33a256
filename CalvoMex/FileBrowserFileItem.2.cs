using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CalvoMex
{
    /// <summary>
    ///     A class that represents a file item in a file browser.
    /// </summary>
    public class FileBrowserFileItem
    {
        /// <summary>
        ///     Unity event that is triggered when the item is selected.
        /// </summary>
        public UnityEvent<FileBrowserFileItem> OnSelected => _onSelected;

        /// <summary>
        ///     The path of the file.
        /// </summary>
        public string Path { get; protected set; }

        /// <summary>
        ///     The name of the file.
        /// </summary>
        public string Name { get; protected set; }

        /// <summary>
        ///     The last write time of the file.
        /// </summary>
        public System.DateTime LastWriteTime { get; protected set; }

        /// <summary>
        ///     The size of the file.
        /// </summary>
        public long Size { get; protected set; }

        /// <summary>
        ///     The Unity event that is triggered when the item is selected.
        /// </summary>
        protected UnityEvent<FileBrowserFileItem> _onSelected = new();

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
        ///     A hash set of text components for the size.
        /// </summary>
        protected HashSet<TMP_Text> _sizeTexts = new();

        /// <summary>
        ///     A hash set of buttons that triggers the selection event.
        /// </summary>
        protected HashSet<Button> _onClickButtons = new();

        /// <summary>
        ///     Creates a new instance of the <see cref="FileBrowserFileItem" /> class.
        /// </summary>
        /// <param name="fileInfo">The file info object for the file.</param>
        public FileBrowserFileItem(FileInfo fileInfo)
        {
            // All values are copied at construction; a file that is later changed or deleted keeps
            // showing these values.
            Path = fileInfo.FullName;
            Name = fileInfo.Name;
            LastWriteTime = fileInfo.LastWriteTime;
            // Length is the size in bytes, for example 2048 for a 2 KB file.
            Size = fileInfo.Length;
        }

        /// <summary>
        ///     Registers a text component to display the file path.
        /// </summary>
        /// <param name="text">The text component to register.</param>
        public virtual void RegisterPathText(TMP_Text text)
        {
            UIUtils.RegisterText(ref _pathTexts, text, Path);
        }

        /// <summary>
        ///     Deregisters a text component that was displaying the file path.
        /// </summary>
        /// <param name="text">The text component to deregister.</param>
        public virtual void DeregisterPathText(TMP_Text text)
        {
            UIUtils.DeregisterText(_pathTexts, text);
        }

        /// <summary>
        ///     Registers a text component to display the file name.
        /// </summary>
        /// <param name="text">The text component to register.</param>
        public virtual void RegisterNameText(TMP_Text text)
        {
            UIUtils.RegisterText(ref _nameTexts, text, Name);
        }

        /// <summary>
        ///     Deregisters a text component that was displaying the file name.
        /// </summary>
        /// <param name="text">The text component to deregister.</param>
        public virtual void DeregisterNameText(TMP_Text text)
        {
            UIUtils.DeregisterText(_nameTexts, text);
        }

        /// <summary>
        ///     Registers a text component to display the last write time of the file.
        /// </summary>
        /// <param name="text">The text component to register.</param>
        public virtual void RegisterLastWriteTimeText(TMP_Text text)
        {
            // Uses the current culture's default date format, so the text differs between locales.
            UIUtils.RegisterText(ref _lastWriteTimeTexts, text, LastWriteTime.ToString());
        }

        /// <summary>
        ///     Deregisters a text component that was displaying the last write time of the file.
        /// </summary>
        /// <param name="text">The text component to deregister.</param>
        public virtual void DeregisterLastWriteTimeText(TMP_Text text)
        {
            UIUtils.DeregisterText(_lastWriteTimeTexts, text);
        }

        /// <summary>
        ///     Registers a text component to display the size of the file.
        /// </summary>
        /// <param name="text">The text component to register.</param>
        public virtual void RegisterSizeText(TMP_Text text)
        {
            // Shown as a raw byte count with no unit, for example "1048576" for a 1 MB file.
            UIUtils.RegisterText(ref _sizeTexts, text, Size.ToString());
        }

        /// <summary>
        ///     Deregisters a text component that was displaying the size of the file.
        /// </summary>
        /// <param name="text">The text component to deregister.</param>
        public virtual void DeregisterSizeText(TMP_Text text)
        {
            UIUtils.DeregisterText(_sizeTexts, text);
        }

        /// <summary>
        ///     Called when the button that triggers the selection event is clicked.
        /// </summary>
        protected virtual void OnClick()
        {
            // Passes this item so a shared listener can tell which file was picked.
            _onSelected?.Invoke(this);
        }

        /// <summary>
        ///     Registers a button that triggers the selection event.
        /// </summary>
        /// <param name="button">The button to register.</param>
        public virtual void RegisterOnClickButton(Button button)
        {
            // Buttons are always registered as interactable.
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
