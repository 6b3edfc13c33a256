using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using CalvoMex;
using UltimateUtilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CalvoMex
{
	/// <summary>
	/// Provides useful methods for UI management during the runtime execution of UI elements.
	/// </summary>
	public static class UIUtils
    {
        #region Text
        /// <summary>
        /// Registers a given text inside of a given texts HashSet and changes its value accordingly.
        /// </summary>
        /// <param name="textsSet">The reference to the HashSet of texts to add the text to.</param>
        /// <param name="text">The text to register and update.</param>
        /// <param name="value">The new text value to set.</param>
        public static void RegisterText(ref HashSet<TMP_Text> textsSet, TMP_Text text, string value)
        {
            // Check if the set wasn't initialized yet.
            if (textsSet == null)
            {
                // The set is passed by reference so the caller's field receives the new set;
                // registering into a null set is the usual first use.
                textsSet = new HashSet<TMP_Text>();
            }

            // Check if the text isn't already registered.
            if (textsSet.Contains(text) == false)
            {
                // Register the text.
                textsSet.Add(text);

                // Change its value.
                text.text = value;
            }
        }

        /// <summary>
        /// Deregisters a given text from a given texts hash set and changes its
        /// value accordingly.
        /// If the set and text are correct the text will be deregistered and its display updated.
        /// </summary>
        /// <param name="textsSet">The HashSet of texts to remove the text from.</param>
        /// <param name="text">The text to deregister from the texts set and update.</param>
        public static void DeregisterText(HashSet<TMP_Text> textsSet, TMP_Text text)
        {
            // Check if the set is initialized and contains the text.
            if (textsSet != null && textsSet.Contains(text) == true)
            {
                // Deregister the text.
                textsSet.Remove(text);

                // Clear its value.
                text.text = "";
            }
        }

        /// <summary>
        /// Sets a given value to all texts in a given texts HashSet.
        /// </summary>
        /// <param name="textsSet">The HashSet of texts to set the new value to.</param>
        /// <param name="value">The new text value to set.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetTextsValue(HashSet<TMP_Text> textsSet, string value)
        {
            // Check if the set is initialized.
            if (textsSet != null)
            {
                // Go through each text in the set.
                foreach (TMP_Text text in textsSet)
                {
                    // Update the text.
                    text.text = value;
                }
            }
        }
        #endregion

        #region Button
        /// <summary>
        /// Registers a given button inside of a given buttons HashSet and changes its
        /// interactable status accordingly.
        /// </summary>
        /// <param name="buttonsSet">The reference to the HashSet of buttons to add the button to.</param>
        /// <param name="button">The button to register and update.</param>
        /// <param name="interactable">Whether the button is interactable for direction input or not.</param>
        /// <param name="callback">The method to invoke when the button is clicked.</param>
        public static void RegisterButton(ref HashSet<Button> buttonsSet, Button button, bool interactable = true, UnityAction callback = null)
        {
            // Check if the set wasn't initialized yet.
            if (buttonsSet == null)
            {
                // As with texts, a null set is created here and handed back through the ref
                // parameter.
                buttonsSet = new HashSet<Button>();
            }

            // Check if the button isn't already registered.
            if (buttonsSet.Contains(button) == false)
            {
                // Register the button.
                buttonsSet.Add(button);

                // Change its interactable status.
                button.interactable = interactable;

                // Add the listener.
                if (callback != null)
                {
                    // The listener is added only on first registration, so registering the same
                    // button again never adds it twice.
                    button.onClick.AddListener(callback);
                }
            }
        }

        /// <summary>
        /// Deregisters a given button from a given buttons hash set and changes its
        /// interactable status and removes the listener callback method accordingly.
        /// If the set and button are correct the button will be deregistered
        /// and restored to its pre-registered state.
        /// </summary>
        /// <param name="buttonsSet">The HashSet of buttons to remove the button from.</param>
        /// <param name="button">The button to deregister from the buttons set and restore.</param>
        /// <param name="callback">The method to no longer invoke when the button is clicked.</param>
        public static void DeregisterButton(HashSet<Button> buttonsSet, Button button, UnityAction callback)
        {
            // Check if the set is initialized and contains the button.
            if (buttonsSet != null && buttonsSet.Contains(button) == true)
            {
                // Deregister the button.
                buttonsSet.Remove(button);

                // Remove the listener.
                if (callback != null)
                {
                    // The interactable state set at registration is left as it is; only the set
                    // membership and the given listener are undone.
                    button.onClick.RemoveListener(callback);
                }
            }
        }

        /// <summary>
        /// Sets a given interactable status to all buttons in a given buttons HashSet.
        /// </summary>
        /// <param name="buttonsSet">The HashSet of buttons to set the interactable status to.</param>
        /// <param name="interactable">The new interactable status to set.</param>
        public static void SetButtonsInteractable(HashSet<Button> buttonsSet, bool interactable)
        {
            // Check if the set is initialized.
            if (buttonsSet != null)
            {
                // Go through each button in the set.
                foreach (Button button in buttonsSet)
                {
                    // Update the button.
                    button.interactable = interactable;
                }
            }
        }
        #endregion

        #region InputField
        /// <summary>
        /// Registers a given input field inside of a given input fields HashSet and changes its
        /// value and interactable status accordingly.
        /// </summary>
        /// <param name="inputFieldsSet">The reference to the HashSet of input fields to add the input field to.</param>
        /// <param name="inputField">The input field to register and update.</param>
        /// <param name="value">The new input field value to set.</param>
        /// <param name="interactable">Whether the input field is interactable for direction input or not.</param>
        /// <param name="characterLimit">The maximum character length of the input field, or 0 if unlimited.</param>
        /// <param name="onValueChangeCallback">The method to invoke when the input field value is changed.</param>
        /// <param name="onEndEditCallback">The method to invoke when the input field editing is ended.</param>
        public static void RegisterInputField(ref HashSet<TMP_InputField> inputFieldsSet, TMP_InputField inputField, string value, bool interactable = true,
            int characterLimit = 0, UnityAction<string> onValueChangeCallback = null, UnityAction<string> onEndEditCallback = null)
        {
            // Check if the set wasn't initialized yet.
            if (inputFieldsSet == null)
            {
                // A null set is created here and handed back through the ref parameter.
                inputFieldsSet = new HashSet<TMP_InputField>();
            }

            // Check if the input field isn't already registered.
            if (inputFieldsSet.Contains(inputField) == false)
            {
                // Register the input field.
                inputFieldsSet.Add(inputField);

                // Change its interactable status.
                inputField.interactable = interactable;

                // Change its character limit.
                inputField.characterLimit = characterLimit;

                // Change its value.
                inputField.text = value;

                // Set the callbacks.
                if (onValueChangeCallback != null)
                {
                    // Listeners are attached after the text is set, so setting the initial value
                    // does not reach these callbacks.
                    inputField.onValueChanged.AddListener(onValueChangeCallback);
                }

                // Both callbacks are optional and independent; either may be null.
                if (onEndEditCallback != null)
                {
                    // Editing-finished events go to this listener, separate from per-keystroke
                    // changes.
                    inputField.onEndEdit.AddListener(onEndEditCallback);
                }
            }
        }

        /// <summary>
        /// Deregisters a given input field from a given input fields hash set and changes its
        /// interactable status accordingly.
        /// If the set and input field are correct the input field will be deregistered
        /// and restored to its pre-registered state.
        /// </summary>
        /// <param name="inputFieldsSet">The HashSet of input fields to remove the input field from.</param>
        /// <param name="inputField">The input field to deregister from the input fields set and restore.</param>
        /// <param name="onValueChangeCallback">The method to no longer invoke when the input field value is changed.</param>
        /// <param name="onEndEditCallback">The method to no longer invoke when the input field editing is ended.</param>
        public static void DeregisterInputField(HashSet<TMP_InputField> inputFieldsSet, TMP_InputField inputField, 
            UnityAction<string> onValueChangeCallback = null, UnityAction<string> onEndEditCallback = null)
        {
            // Check if the set is initialized and contains the input field.
            if (inputFieldsSet != null && inputFieldsSet.Contains(inputField) == true)
            {
                // Deregister the input field.
                inputFieldsSet.Remove(inputField);

                // Remove the callbacks.
                if (onValueChangeCallback != null)
                {
                    // Interactable state, character limit and text set at registration stay as
                    // they are after removal.
                    inputField.onValueChanged.RemoveListener(onValueChangeCallback);
                }

                // A null callback here simply leaves any matching listener attached.
                if (onEndEditCallback != null)
                {
                    // Passing the same delegate that was registered is needed for the removal to
                    // match.
                    inputField.onEndEdit.RemoveListener(onEndEditCallback);
                }
            }
        }

        /// <summary>
        /// Sets a given interactable status to all input fields in a given input fields HashSet.
        /// </summary>
        /// <param name="inputFieldsSet">The HashSet of input fields to set the interactable status to.</param>
        /// <param name="interactable">The new interactable status to set.</param>
        public static void SetInputFieldsInteractable(HashSet<TMP_InputField> inputFieldsSet, bool interactable)
        {
            // Check if the set is initialized.
            if (inputFieldsSet != null)
            {
                // Go through each input field in the set.
                foreach (TMP_InputField inputField in inputFieldsSet)
                {
                    // Update the input field.
                    inputField.interactable = interactable;
                }
            }
        }

        /// <summary>
        /// Sets a given value to all input fields in a given input fields HashSet to answer to external events.
        /// </summary>
        /// <param name="inputFieldsSet">The HashSet of input fields to set the new value to.</param>
        /// <param name="value">The new input field value to set.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetInputFieldsValue(HashSet<TMP_InputField> inputFieldsSet, string value)
        {
            // Check if the set is initialized.
            if (inputFieldsSet != null)
            {
                // Go through each input field in the set.
                foreach (TMP_InputField inputField in inputFieldsSet)
                {
                    // Check if the input field isn't focused and can't be updated by interaction.
                    if (inputField.isFocused == false)
                    {
                        // Update the input field.
                        inputField.text = value;
                    }
                }
            }
        }

        /// <summary>
        /// Sets a given value without notifying the callback to all input fields in a given input fields HashSet.
        /// </summary>
        /// <param name="inputFieldsSet">The HashSet of input fields to set the new value to.</param>
        /// <param name="value">The new input field value to set.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetInputFieldsValueWithoutNotify(HashSet<TMP_InputField> inputFieldsSet, string value)
        {
            // Check if the set is initialized.
            if (inputFieldsSet != null)
            {
                // Go through each input field in the set.
                foreach (TMP_InputField inputField in inputFieldsSet)
                {
                    // Check if the input field isn't focused and can't be updated by interaction.
                    if (inputField.isFocused == false)
                    {
                        // Update the input field without notify.
                        inputField.SetTextWithoutNotify(value);
                    }
                }
            }
        }
        #endregion

        #region Dropdown
        /// <summary>
        /// Registers a given dropdown inside of a given dropdowns HashSet and changes its
        /// options, value and interactable status accordingly.
        /// </summary>
        /// <param name="dropdownsSet">The reference to the HashSet of dropdowns to add the dropdown to.</param>
        /// <param name="dropdown">The dropdown to register and update.</param>
        /// <param name="options">The new dropdown options to set.</param>
        /// <param name="value">The new dropdown value to set.</param>
        /// <param name="interactable">Whether the dropdown is interactable for direction input or not.</param>
        /// <param name="callback">The method to invoke when the dropdown is changed.</param>
        public static void RegisterDropdown(ref HashSet<TMP_Dropdown> dropdownsSet, TMP_Dropdown dropdown, List<TMP_Dropdown.OptionData> options,
            int value, bool interactable = true, UnityAction<int> callback = null)
        {
            // Check if the set wasn't initialized yet.
            if (dropdownsSet == null)
            {
                // A null set is created here and handed back through the ref parameter.
                dropdownsSet = new HashSet<TMP_Dropdown>();
            }

            // Check if the dropdown isn't already registered.
            if (dropdownsSet.Contains(dropdown) == false)
            {
                // Register the dropdown.
                dropdownsSet.Add(dropdown);

                // Change its options.
                dropdown.options = options;

                // Change its value.
                dropdown.value = value;

                // Change its interactable status.
                dropdown.interactable = interactable;

                // Change its value changed status.
                if (callback != null)
                {
                    // The options and value are assigned before the listener is added, so the
                    // initial value does not reach this callback.
                    dropdown.onValueChanged.AddListener(callback);
                }
            }
        }

        /// <summary>
        /// Deregisters a given dropdown from a given dropdowns hash set and changes its
        /// options and interactable status accordingly.
        /// If the set and dropdown are correct the dropdown will be deregistered
        /// and restored to its pre-registered state.
        /// </summary>
        /// <param name="dropdownsSet">The HashSet of dropdowns to remove the dropdown from.</param>
        /// <param name="dropdown">The dropdown to deregister from the dropdowns set and restore.</param>
        /// <param name="callback">The method to no longer invoke when the dropdown is changed.</param>
        public static void DeregisterDropdown(HashSet<TMP_Dropdown> dropdownsSet, TMP_Dropdown dropdown, UnityAction<int> callback = null)
        {
            // Check if the set is initialized and contains the dropdown.
            if (dropdownsSet != null && dropdownsSet.Contains(dropdown) == true)
            {
                // Deregister the dropdown.
                dropdownsSet.Remove(dropdown);

                // Deregister the value changed.
                if (callback != null)
                {
                    // Options and interactable state set at registration stay as they are after
                    // removal.
                    dropdown.onValueChanged.RemoveListener(callback);
                }
            }
        }

        /// <summary>
        /// Sets a given options to all dropdowns in a given dropdowns HashSet.
        /// </summary>
        /// <param name="dropdownsSet">The HashSet of dropdowns to set the options to.</param>
        /// <param name="options">The new dropdown options to set.</param>
        public static void SetDropdownsOptions(HashSet<TMP_Dropdown> dropdownsSet, List<TMP_Dropdown.OptionData> options)
        {
            // Check if the set is initialized.
            if (dropdownsSet != null)
            {
                // Go through each dropdown in the set.
                foreach (TMP_Dropdown dropdown in dropdownsSet)
                {
                    // Update the dropdown.
                    dropdown.options = options;
                }
            }
        }

        /// <summary>
        /// Sets a given interactable status to all dropdowns in a given dropdowns HashSet.
        /// </summary>
        /// <param name="dropdownsSet">The HashSet of dropdowns to set the interactable status to.</param>
        /// <param name="interactable">The new interactable status to set.</param>
        public static void SetDropdownsInteractable(HashSet<TMP_Dropdown> dropdownsSet, bool interactable)
        {
            // Check if the set is initialized.
            if (dropdownsSet != null)
            {
                // Go through each dropdown in the set.
                foreach (TMP_Dropdown dropdown in dropdownsSet)
                {
                    // Update the dropdown.
                    dropdown.interactable = interactable;
                }
            }
        }

        /// <summary>
        /// Sets a given value to all dropdowns in a given dropdowns HashSet.
        /// </summary>
        /// <param name="dropdownsSet">The HashSet of dropdowns to set the new value to.</param>
        /// <param name="value">The new dropdown value to set.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetDropdownsValue(HashSet<TMP_Dropdown> dropdownsSet, int value)
        {
            // Check if the set is initialized.
            if (dropdownsSet != null)
            {
                // Go through each dropdown in the set.
                foreach (TMP_Dropdown dropdown in dropdownsSet)
                {
                    // Update the dropdown.
                    dropdown.value = value;
                }
            }
        }

        /// <summary>
        /// Sets a given value without notifying the callback to all dropdowns in a given dropdowns HashSet.
        /// </summary>
        /// <param name="dropdownsSet">The HashSet of dropdowns to set the new value to.</param>
        /// <param name="value">The new dropdown value to set.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetDropdownsValueWithoutNotify(HashSet<TMP_Dropdown> dropdownsSet, int value)
        {
            // Check if the set is initialized.
            if (dropdownsSet != null)
            {
                // Go through each dropdown in the set.
                foreach (TMP_Dropdown dropdown in dropdownsSet)
                {
                    // Update the dropdown without notify.
                    dropdown.SetValueWithoutNotify(value);
                }
            }
        }
        #endregion

        #region IndexedToggleGroup
        /// <summary>
        /// Registers a given indexed toggle group inside of a given indexed toggle groups HashSet and changes its
        /// value and interactable status accordingly.
        /// </summary>
        /// <param name="indexedToggleGroupsSet">The reference to the HashSet of indexed toggle groups to add the indexed toggle group to.</param>
        /// <param name="indexedToggleGroup">The indexed toggle group to register and update.</param>
        /// <param name="value">The new indexed toggle group value to set.</param>
        /// <param name="interactable">Whether the indexed toggle group is interactable for direction input or not.</param>
        /// <param name="callback">The method to invoke when the indexed toggle group is changed.</param>
        public static void RegisterIndexedToggleGroup(ref HashSet<IndexedToggleGroup> indexedToggleGroupsSet, IndexedToggleGroup indexedToggleGroup,
            int value, bool interactable = true, UnityAction<int> callback = null)
        {
            // Check if the set wasn't initialized yet.
            if (indexedToggleGroupsSet == null)
            {
                indexedToggleGroupsSet = new HashSet<IndexedToggleGroup>();
            }

            // Check if the indexed toggle group isn't already registered.
            if (indexedToggleGroupsSet.Contains(indexedToggleGroup) == false)
            {
                // Register the indexed toggle group.
                indexedToggleGroupsSet.Add(indexedToggleGroup);

                // Change its value.
                indexedToggleGroup.value = value;

                // Change its interactable status.
                indexedToggleGroup.interactable = interactable;

                // Change its value changed status.
                if (callback != null)
                {
                    indexedToggleGroup.onValueChanged.AddListener(callback);
                }
            }
        }

        /// <summary>
        /// Deregisters a given indexed toggle group from a given indexed toggle groups hash set.
        /// </summary>
        /// <param name="indexedToggleGroupsSet">The HashSet of indexed toggle groups to remove the indexed toggle group from.</param>
        /// <param name="indexedToggleGroup">The indexed toggle group to deregister from the indexed toggle groups set.</param>
        /// <param name="callback">The method to no longer invoke when the indexed toggle group is changed.</param>
        public static void DeregisterIndexedToggleGroup(HashSet<IndexedToggleGroup> indexedToggleGroupsSet, IndexedToggleGroup indexedToggleGroup, UnityAction<int> callback = null)
        {
            // Check if the set is initialized and contains the indexed toggle group.
            if (indexedToggleGroupsSet != null && indexedToggleGroupsSet.Contains(indexedToggleGroup) == true)
            {
                // Deregister the indexed toggle group.
                indexedToggleGroupsSet.Remove(indexedToggleGroup);

                // Deregister the value changed.
                if (callback != null)
                {
                    indexedToggleGroup.onValueChanged.RemoveListener(callback);
                }
            }
        }

        /// <summary>
        /// Sets a given interactable status to all indexed toggle groups in a given indexed toggle groups HashSet.
        /// </summary>
        /// <param name="indexedToggleGroupsSet">The HashSet of indexed toggle groups to set the interactable status to.</param>
        /// <param name="interactable">The new interactable status to set.</param>
        public static void SetIndexedToggleGroupsInteractable(HashSet<IndexedToggleGroup> indexedToggleGroupsSet, bool interactable)
        {
            // Check if the set is initialized.
            if (indexedToggleGroupsSet != null)
            {
                // Go through each indexed toggle group in the set.
                foreach (IndexedToggleGroup indexedToggleGroup in indexedToggleGroupsSet)
                {
                    // Update the indexed toggle group.
                    indexedToggleGroup.interactable = interactable;
                }
            }
        }

        /// <summary>
        /// Sets a given value without notifying the callback to all indexed toggle groups in a given indexed toggle groups HashSet.
        /// </summary>
        /// <param name="indexedToggleGroupsSet">The HashSet of indexed toggle groups to set the new value to.</param>
        /// <param name="value">The new indexed toggle group value to set.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetIndexedToggleGroupsValueWithoutNotify(HashSet<IndexedToggleGroup> indexedToggleGroupsSet, int value)
        {
            // Check if the set is initialized.
            if (indexedToggleGroupsSet != null)
            {
                // Go through each indexed toggle group in the set.
                foreach (IndexedToggleGroup indexedToggleGroup in indexedToggleGroupsSet)
                {
                    // Update the indexed toggle group without notify.
                    indexedToggleGroup.SetValueWithoutNotify(value);
                }
            }
        }
        #endregion

        #region Toggle
        /// <summary>
        /// Registers a given toggle inside of a given toggles HashSet and changes its
        /// value and interactable status accordingly.
        /// </summary>
        /// <param name="togglesSet">The reference to the HashSet of toggles to add the toggle to.</param>
        /// <param name="toggle">The toggle to register and update.</param>
        /// <param name="value">The new toggle value to set.</param>
        /// <param name="interactable">Whether the toggle is interactable for direction input or not.</param>
        /// <param name="callback">The method to invoke when the toggle is changed.</param>
        public static void RegisterToggle(ref HashSet<Toggle> togglesSet, Toggle toggle, bool value, bool interactable = true, UnityAction<bool> callback = null)
        {
            // Check if the set wasn't initialized yet.
            if (togglesSet == null)
            {
                // A null set is created here and handed back through the ref parameter.
                togglesSet = new HashSet<Toggle>();
            }

            // Check if the toggle isn't already registered.
            if (togglesSet.Contains(toggle) == false)
            {
                // Register the toggle.
                togglesSet.Add(toggle);

                // Change its value.
                toggle.isOn = value;

                // Change its interactable status.
                toggle.interactable = interactable;

                // Change its value changed status.
                if (callback != null)
                {
                    // The initial isOn is set before the listener is added, so that first change
                    // does not reach this callback.
                    toggle.onValueChanged.AddListener(callback);
                }
            }
        }

        /// <summary>
        /// Deregisters a given toggle from a given toggles hash set and changes its
        /// interactable status accordingly.
        /// If the set and toggle are correct the toggle will be deregistered
        /// and restored to its pre-registered state.
        /// </summary>
        /// <param name="togglesSet">The HashSet of toggles to remove the toggle from.</param>
        /// <param name="toggle">The toggle to deregister from the toggles set and restore.</param>
        /// <param name="callback">The method to no longer invoke when the toggle is changed.</param>
        public static void DeregisterToggle(HashSet<Toggle> togglesSet, Toggle toggle, UnityAction<bool> callback = null)
        {
            // Check if the set is initialized and contains the toggle.
            if (togglesSet != null && togglesSet.Contains(toggle) == true)
            {
                // Deregister the toggle.
                togglesSet.Remove(toggle);

                // Deregister the value changed.
                if (callback != null)
                {
                    // The toggle keeps its current value and interactable state after removal.
                    toggle.onValueChanged.RemoveListener(callback);
                }
            }
        }

        /// <summary>
        /// Sets a given interactable status to all toggles in a given toggles HashSet.
        /// </summary>
        /// <param name="togglesSet">The HashSet of toggles to set the interactable status to.</param>
        /// <param name="interactable">The new interactable status to set.</param>
        public static void SetTogglesInteractable(HashSet<Toggle> togglesSet, bool interactable)
        {
            // Check if the set is initialized.
            if (togglesSet != null)
            {
                // Go through each toggle in the set.
                foreach (Toggle toggle in togglesSet)
                {
                    // Update the toggle.
                    toggle.interactable = interactable;
                }
            }
        }

        /// <summary>
        /// Sets a given value to all toggles in a given toggles HashSet.
        /// </summary>
        /// <param name="togglesSet">The HashSet of toggles to set the new value to.</param>
        /// <param name="value">The new toggle value to set.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetTogglesValue(HashSet<Toggle> togglesSet, bool value)
        {
            // Check if the set is initialized.
            if (togglesSet != null)
            {
                // Go through each toggle in the set.
                foreach (Toggle toggle in togglesSet)
                {
                    // Update the toggle.
                    toggle.isOn = value;
                }
            }
        }

        /// <summary>
        /// Sets a given value without notifying the callback to all toggles in a given toggles HashSet.
        /// </summary>
        /// <param name="togglesSet">The HashSet of toggles to set the new value to.</param>
        /// <param name="value">The new toggle value to set.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetTogglesValueWithoutNotify(HashSet<Toggle> togglesSet, bool value)
        {
            // Check if the set is initialized.
            if (togglesSet != null)
            {
                // Go through each toggle in the set.
                foreach (Toggle toggle in togglesSet)
                {
                    // Update the toggle without notify.
                    toggle.SetIsOnWithoutNotify(value);
                }
            }
        }
        #endregion

        #region Slider
        /// <summary>
        /// Registers a given slider inside of a given sliders HashSet and changes its
        /// value and interactable status accordingly.
        /// </summary>
        /// <param name="slidersSet">The reference to the HashSet of sliders to add the slider to.</param>
        /// <param name="slider">The slider to register and update.</param>
        /// <param name="value">The new slider value to set.</param>
        /// <param name="minValue">The new slider min value to set.</param>
        /// <param name="maxValue">The new slider max value to set.</param>
        /// <param name="interactable">Whether the slider is interactable for direction input or not.</param>
        /// <param name="callback">The method to invoke when the slider is changed.</param>
        public static void RegisterSlider(ref HashSet<Slider> slidersSet, Slider slider, float value, float minValue, float maxValue,
            bool interactable = true, UnityAction<float> callback = null)
        {
            // Check if the set wasn't initialized yet.
            if (slidersSet == null)
            {
                // A null set is created here and handed back through the ref parameter.
                slidersSet = new HashSet<Slider>();
            }

            // Check if the slider isn't already registered.
            if (slidersSet.Contains(slider) == false)
            {
                // Register the slider.
                slidersSet.Add(slider);

                // Change its min value.
                slider.minValue = minValue;

                // Change its max value.
                slider.maxValue = maxValue;

                // Change its value.
                slider.value = value;

                // Change its interactable status.
                slider.interactable = interactable;

                // Change its value changed status.
                if (callback != null)
                {
                    // Min and max are set before the value so the value is clamped to the new
                    // range, and the listener is added last so the initial value does not reach
                    // it.
                    slider.onValueChanged.AddListener(callback);
                }
            }
        }

        /// <summary>
        /// Deregisters a given slider from a given sliders hash set and changes its
        /// interactable status accordingly.
        /// If the set and slider are correct the slider will be deregistered
        /// and restored to its pre-registered state.
        /// </summary>
        /// <param name="slidersSet">The HashSet of sliders to remove the slider from.</param>
        /// <param name="slider">The slider to deregister from the sliders set and restore.</param>
        /// <param name="callback">The method to no longer invoke when the slider is changed.</param>
        public static void DeregisterSlider(HashSet<Slider> slidersSet, Slider slider, UnityAction<float> callback = null)
        {
            // Check if the set is initialized and contains the slider.
            if (slidersSet != null && slidersSet.Contains(slider) == true)
            {
                // Deregister the slider.
                slidersSet.Remove(slider);

                // Deregister the value changed.
                if (callback != null)
                {
                    // Range, value and interactable state stay as they are after removal.
                    slider.onValueChanged.RemoveListener(callback);
                }
            }
        }

        /// <summary>
        /// Sets a given interactable status to all sliders in a given sliders HashSet.
        /// </summary>
        /// <param name="slidersSet">The HashSet of sliders to set the interactable status to.</param>
        /// <param name="interactable">The new interactable status to set.</param>
        public static void SetSlidersInteractable(HashSet<Slider> slidersSet, bool interactable)
        {
            // Check if the set is initialized.
            if (slidersSet != null)
            {
                // Go through each slider in the set.
                foreach (Slider slider in slidersSet)
                {
                    // Update the slider.
                    slider.interactable = interactable;
                }
            }
        }

        /// <summary>
        /// Sets a given value to all sliders in a given sliders HashSet.
        /// </summary>
        /// <param name="slidersSet">The HashSet of sliders to set the new value to.</param>
        /// <param name="value">The new slider value to set.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetSlidersValue(HashSet<Slider> slidersSet, float value)
        {
            // Check if the set is initialized.
            if (slidersSet != null)
            {
                // Go through each slider in the set.
                foreach (Slider slider in slidersSet)
                {
                    // Update the slider.
                    slider.value = value;
                }
            }
        }

        /// <summary>
        /// Sets a given value without notifying the callback to all sliders in a given sliders HashSet.
        /// </summary>
        /// <param name="slidersSet">The HashSet of sliders to set the new value to.</param>
        /// <param name="value">The new slider value to set.</param>
        /// <param name="draggingSlidersSet">If provided, the set of sliders that are currently being dragged
        /// that would otherwise be updated by this operation.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetSlidersValueWithoutNotify(HashSet<Slider> slidersSet, float value, HashSet<Slider> draggingSlidersSet = null)
        {
            // Check if the set is initialized.
            if (slidersSet != null)
            {
                // Go through each slider in the set.
                foreach (Slider slider in slidersSet)
                {
                    // Check if we either aren't checking for a dragging sliders set or we are and the slider is not being dragged.
                    if (draggingSlidersSet == null || draggingSlidersSet.Contains(slider) == false)
                    {
                        // Update the slider without notify.
                        slider.SetValueWithoutNotify(value);
                    }
                }
            }
        }

        /// <summary>
        /// Sets a given min value to all sliders in a given sliders HashSet.
        /// </summary>
        /// <param name="slidersSet">The HashSet of sliders to set the new min value to.</param>
        /// <param name="minValue">The new slider min value to set.</param>
        public static void SetSlidersMinValue(HashSet<Slider> slidersSet, float minValue)
        {
            // Check if the set is initialized.
            if (slidersSet != null)
            {
                // Go through each slider in the set.
                foreach (Slider slider in slidersSet)
                {
                    // Update the slider.
                    slider.minValue = minValue;
                }
            }
        }

        /// <summary>
        /// Sets a given max value to all sliders in a given sliders HashSet.
        /// </summary>
        /// <param name="slidersSet">The HashSet of sliders to set the new max value to.</param>
        /// <param name="maxValue">The new slider max value to set.</param>
        public static void SetSlidersMaxValue(HashSet<Slider> slidersSet, float maxValue)
        {
            // Check if the set is initialized.
            if (slidersSet != null)
            {
                // Go through each slider in the set.
                foreach (Slider slider in slidersSet)
                {
                    // Update the slider.
                    slider.maxValue = maxValue;
                }
            }
        }
        #endregion

        #region Indicator
        /// <summary>
        /// Registers a given indicator, represented by a provided rect transform element, inside
        /// of a given indicators RectTransform HashSet and changes its activeness status accordingly.
        /// </summary>
        /// <param name="indicatorsSet">The reference to the HashSet of indicators to add the indicator to.</param>
        /// <param name="indicator">The indicator to register and update.</param>
        /// <param name="value">The new indicator activated status to set.</param>
        public static void RegisterIndicator(ref HashSet<RectTransform> indicatorsSet, RectTransform indicator, bool value)
        {
            // Check if the set wasn't initialized yet.
            if (indicatorsSet == null)
            {
                // A null set is created here and handed back through the ref parameter.
                indicatorsSet = new HashSet<RectTransform>();
            }

            // Check if the indicator isn't already registered.
            if (indicatorsSet.Contains(indicator) == false)
            {
                // Register the indicator.
                indicatorsSet.Add(indicator);

                // Change its activeness.
                indicator.gameObject.SetActive(value);
            }
        }

        /// <summary>
        /// Deregisters a given indicator, represented by a provided rect transform element,
        /// from a given indicators rect transform hash set and changes its activeness status accordingly.
        /// If the set and indicator are correct the indicator will be deregistered
        /// and restored to its pre-registered state.
        /// </summary>
        /// <param name="indicatorsSet">The HashSet of indicators to remove the indicator from.</param>
        /// <param name="indicator">The indicator to deregister from the indicators set and restore.</param>
        public static void DeregisterIndicator(HashSet<RectTransform> indicatorsSet, RectTransform indicator)
        {
            // Check if the set is initialized and contains the indicator.
            if (indicatorsSet != null && indicatorsSet.Contains(indicator) == true)
            {
                // Deregister the indicator.
                indicatorsSet.Remove(indicator);

                // Deactivate it.
                indicator.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Sets a given value to all indicators in a given indicators HashSet.
        /// </summary>
        /// <param name="indicatorsSet">The HashSet of indicators to set the new value to.</param>
        /// <param name="value">The new activated status to set.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetIndicatorsValue(HashSet<RectTransform> indicatorsSet, bool value)
        {
            // Check if the set is initialized.
            if (indicatorsSet != null)
            {
                // Go through each indicator in the set.
                foreach (RectTransform indicator in indicatorsSet)
                {
                    // Update the indicator.
                    indicator.gameObject.SetActive(value);
                }
            }
        }

        /// <summary>
        /// Registers a given highlight image inside of a given highlight images HashSet
        /// and changes its alpha to a given highlight level accordingly.
        /// </summary>
        /// <param name="highlightImagesSet">The reference to the HashSet of highlight images to add the highlight image to.</param>
        /// <param name="highlightImage">The highlight image to register and update.</param>
        /// <param name="highlightLevel">The new highlight level to set.</param>
        public static void RegisterHighlightImage(ref HashSet<Image> highlightImagesSet, Image highlightImage, float highlightLevel)
        {
            // Check if the set wasn't initialized yet.
            if (highlightImagesSet == null)
            {
                // A null set is created here and handed back through the ref parameter.
                highlightImagesSet = new HashSet<Image>();
            }

            // Check if the highlight image isn't already registered.
            if (highlightImagesSet.Contains(highlightImage) == false)
            {
                // Register the highlight image.
                highlightImagesSet.Add(highlightImage);

                // Change its color.
                Color color = highlightImage.color;
                // Only alpha changes; the colour's red, green and blue are kept, so the highlight
                // level works as opacity from 0 to 1.
                color.a = highlightLevel;
                // Color is a struct, so the changed copy must be assigned back for the image to
                // update.
                highlightImage.color = color;
            }
        }

        /// <summary>
        /// Deregisters a given highlight image from a given highlight images hash set and
        /// changes its color to be transparent, also accordingly.
        /// If the set and highlight image are correct the highlight image will be deregistered
        /// and restored to its pre-registered state.
        /// </summary>
        /// <param name="highlightImagesSet">The HashSet of highlight images to remove the highlight image from.</param>
        /// <param name="highlightImage">The highlight image to deregister from the highlight images set and restore.</param>
        public static void DeregisterHighlightImage(HashSet<Image> highlightImagesSet, Image highlightImage)
        {
            // Check if the set is initialized and contains the highlight image.
            if (highlightImagesSet != null && highlightImagesSet.Contains(highlightImage) == true)
            {
                // Deregister the highlight image.
                highlightImagesSet.Remove(highlightImage);

                // Change its color.
                Color color = highlightImage.color;
                // Deregistering hides the highlight by zero alpha while keeping its colour
                // channels.
                color.a = 0f;
                // The copy is assigned back because Color is a value type.
                highlightImage.color = color;
            }
        }

        /// <summary>
        /// Sets a given highlight level to all highlight images in a given highlight images HashSet.
        /// </summary>
        /// <param name="highlightImagesSet">The HashSet of highlight images to set the new highlight level to.</param>
        /// <param name="highlightLevel">The new highlight level to set.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetHighlightImagesValue(HashSet<Image> highlightImagesSet, float highlightLevel)
        {
            // Check if the set is initialized.
            if (highlightImagesSet != null)
            {
                // Go through each highlight image in the set.
                foreach (Image highlightImage in highlightImagesSet)
                {
                    // Change its color.
                    Color color = highlightImage.color;
                    // Every image in the set gets the same alpha while keeping its own colour.
                    color.a = highlightLevel;
                    // Assigning back is needed since the local Color is a copy.
                    highlightImage.color = color;
                }
            }
        }
        #endregion

        #region Color Picker
        /// <summary>
        /// Registers a given color picker inside of a given color pickers HashSet and changes its
        /// value and interactable status accordingly.
        /// </summary>
        /// <param name="colorPickersSet">The reference to the HashSet of color pickers to add the color picker to.</param>
        /// <param name="colorPicker">The color picker to register and update.</param>
        /// <param name="value">The new color picker value to set.</param>
        /// <param name="interactable">Whether the color picker is interactable for direction input or not.</param>
        /// <param name="callback">The method to invoke when the color picker is changed.</param>
        public static void RegisterColorPicker(ref HashSet<ColorPicker> colorPickersSet, ColorPicker colorPicker,
            Color value, bool interactable = true, UnityAction<Color> callback = null)
        {
            // Check if the set wasn't initialized yet.
            if (colorPickersSet == null)
            {
                // A null set is created here and handed back through the ref parameter.
                colorPickersSet = new HashSet<ColorPicker>();
            }

            // Check if the color picker isn't already registered.
            if (colorPickersSet.Contains(colorPicker) == false)
            {
                // Register the color picker.
                colorPickersSet.Add(colorPicker);

                // Change its value.
                colorPicker.CurrentColor = value;

                // Change its interactable status.
                colorPicker.Interactable = interactable;

                // Change its value changed status.
                if (callback != null)
                {
                    // The colour is set before the listener is added, so the initial value does
                    // not reach this callback.
                    colorPicker.OnValueChanged.AddListener(callback);
                }
            }
        }

        /// <summary>
        /// Deregisters a given color picker from a given color pickers hash set and changes its
        /// interactable status accordingly.
        /// If the set and color picker are correct the color picker will be deregistered
        /// and restored to its pre-registered state.
        /// </summary>
        /// <param name="colorPickersSet">The HashSet of color pickers to remove the color picker from.</param>
        /// <param name="colorPicker">The color picker to deregister from the color pickers set and restore.</param>
        /// <param name="callback">The method to no longer invoke when the color picker is changed.</param>
        public static void DeregisterColorPicker(HashSet<ColorPicker> colorPickersSet, ColorPicker colorPicker, UnityAction<Color> callback)
        {
            // Check if the set is initialized and contains the color picker.
            if (colorPickersSet != null && colorPickersSet.Contains(colorPicker) == true)
            {
                // Deregister the color picker.
                colorPickersSet.Remove(colorPicker);

                // Deregister the value changed.
                if (callback != null)
                {
                    // Colour and interactable state stay as they are after removal.
                    colorPicker.OnValueChanged.RemoveListener(callback);
                }
            }
        }

        /// <summary>
        /// Sets a given interactable status to all color pickers in a given color pickers HashSet.
        /// </summary>
        /// <param name="colorPickersSet">The HashSet of color pickers to set the interactable status to.</param>
        /// <param name="interactable">The new interactable status to set.</param>
        public static void SetColorPickersInteractable(HashSet<ColorPicker> colorPickersSet, bool interactable)
        {
            // Check if the set is initialized.
            if (colorPickersSet != null)
            {
                // Go through each color picker in the set.
                foreach (ColorPicker colorPicker in colorPickersSet)
                {
                    // Update the color picker.
                    colorPicker.Interactable = interactable;
                }
            }
        }

        /// <summary>
        /// Sets a given value to all color pickers in a given color pickers HashSet.
        /// </summary>
        /// <param name="colorPickersSet">The HashSet of color pickers to set the new value to.</param>
        /// <param name="value">The new color picker value to set.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetColorPickersValue(HashSet<ColorPicker> colorPickersSet, Color value)
        {
            // Check if the set is initialized.
            if (colorPickersSet != null)
            {
                // Go through each color picker in the set.
                foreach (ColorPicker colorPicker in colorPickersSet)
                {
                    // Update the color picker.
                    colorPicker.CurrentColor = value;
                }
            }
        }

        /// <summary>
        /// Sets a given value without notifying the callback to all color pickers in a given color pickers HashSet.
        /// </summary>
        /// <param name="colorPickersSet">The HashSet of color pickers to set the new value to.</param>
        /// <param name="value">The new color picker value to set.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetColorPickersValueWithoutNotify(HashSet<ColorPicker> colorPickersSet, Color value)
        {
            // Check if the set is initialized.
            if (colorPickersSet != null)
            {
                // Go through each color picker in the set.
                foreach (ColorPicker colorPicker in colorPickersSet)
                {
                    // Update the color picker without notify.
                    colorPicker.CurrentColorWithoutNotify = value;
                }
            }
        }
        #endregion

        #region RawImage
        /// <summary>
        /// Registers a given raw image inside of a given raw images HashSet
        /// and changes its texture accordingly.
        /// </summary>
        /// <param name="rawImagesSet">The reference to the HashSet of raw images to add the raw image to.</param>
        /// <param name="rawImage">The raw image to register and update.</param>
        /// <param name="texture">The new texture to set.</param>
        public static void RegisterRawImage(ref HashSet<RawImage> rawImagesSet, RawImage rawImage, Texture texture)
        {
            // Check if the set wasn't initialized yet.
            if (rawImagesSet == null)
            {
                // A null set is created here and handed back through the ref parameter.
                rawImagesSet = new HashSet<RawImage>();
            }

            // Check if the raw image isn't already registered.
            if (rawImagesSet.Contains(rawImage) == false)
            {
                // Register the raw image.
                rawImagesSet.Add(rawImage);

                // Change its texture.
                rawImage.texture = texture;
            }
        }

        /// <summary>
        /// Deregisters a given raw image from a given raw images hash set and
        /// changes its texture accordingly.
        /// If the set and raw image are correct the raw image will be deregistered
        /// and restored to its pre-registered state.
        /// </summary>
        /// <param name="rawImagesSet">The HashSet of raw images to remove the raw image from.</param>
        /// <param name="rawImage">The raw image to deregister from the raw images set and restore.</param>
        public static void DeregisterRawImage(HashSet<RawImage> rawImagesSet, RawImage rawImage)
        {
            // Check if the set is initialized and contains the raw image.
            if (rawImagesSet != null && rawImagesSet.Contains(rawImage) == true)
            {
                // Deregister the raw image.
                rawImagesSet.Remove(rawImage);

                // Clear its texture.
                rawImage.texture = null;
            }
        }

        /// <summary>
        /// Sets a given texture to all raw images in a given raw images HashSet.
        /// </summary>
        /// <param name="rawImagesSet">The HashSet of raw images to set the new texture to.</param>
        /// <param name="texture">The new texture to set.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetRawImagesTexture(HashSet<RawImage> rawImagesSet, Texture texture)
        {
            // Check if the set is initialized.
            if (rawImagesSet != null)
            {
                // Go through each raw image in the set.
                foreach (RawImage rawImage in rawImagesSet)
                {
                    // Update the raw image.
                    rawImage.texture = texture;
                }
            }
        }
        #endregion
    }
}
