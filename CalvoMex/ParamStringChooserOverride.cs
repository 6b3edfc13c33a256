using System.Collections.Generic;
using UnityEngine;

namespace CalvoMex
{
    /// <summary>
    /// Parameter holding string value with a list of choices and index determining current selection. Override variant.
    /// </summary>
    public class ParamStringChooserOverride : ParamStringChooser
    {
        /// <summary>
        /// Value type enumeration value. (46)
        /// </summary>
        public override int ValueType => ValueTypeStringChooserOverride;

        /// <summary>
        /// Adds value chooser to tags.
        /// </summary>
        protected override void Init()
        {
            // Set before base.Init() so the flag is already true during the whole Init chain. As
            // an override type, interactive edits also turn the override on and store value and
            // flag in one state change, and resets and undo restore the override flag as well.
            _isOverrideType = true;
            // base.Init adds the ParamString and ParamStringChooser tags.
            base.Init();

            // The most specific tag goes last, after all base tags.
            AddTag("ParamStringChooserOverride");
        }

        /// <summary>
        /// Create <c>ParamStringChooserOverride</c> in provided <c>ControllableSet</c>.
        /// </summary>
        /// <remarks>
        /// <para> Compared to <c>Param(string, string, string, string, List<string>, Control.LevelOption)</c> constructor this constructor defines hierarchal position for this parameter. </para>
        /// </remarks>
        /// <param name="set"> <c>ControllableSet</c> that will contain this parameter. </param>
        /// <param name="id"> Unique id for this <c>ParamStringChooser</c> in scope of the <c>ControllableSet</c> containing it. </param>
        /// <param name="type"> ID of this parameter's type. </param>
        /// <param name="displayName"> Name suitable to display to the user. </param>
        /// <param name="value"> Default value. </param>
        /// <param name="valueChoices"> Choices for the value. </param>
        /// <param name="groupName"> Name of the group this parameter belongs to. (optional) </param>
        /// <param name="level"> Level of operator access required to interact with this parameter.  (optional) </param>
        public ParamStringChooserOverride(ControllablesSet set, string id, string type, string displayName, string value, List<string> valueChoices, string groupName = "", LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, value, valueChoices, groupName, level)
        {
        }

        /// <summary>
        /// Create <c>ParamStringChooserOverride</c> in provided <c>ControllableSet</c> and group <c>ControllableGroup</c>.
        ///
        /// <para/> User selects alternative group names (<c>altGroupNames</c>) in UI which is a filter causing UI to list only parameters that contain given name in their group names list.
        /// </summary>
        /// <remarks>
        /// <para> Compared to <c>Param(ControllablesSet, string, string, string, string, string, Control.LevelOption)</c> constructor this constructor gives option to assign parameter to multiple alternative groups/categories.</para>
        /// </remarks>
        /// <param name="set"> <c>ControllableSet</c> that will contain this parameter. </param>
        /// <param name="id"> Unique id for this <c>ParamStringChooserOverride</c> in scope of the <c>ControllableSet</c> containing it. </param>
        /// <param name="type"> ID of this parameter's type. </param>
        /// <param name="displayName"> Name suitable to display to the user. </param>
        /// <param name="value"> Default value. </param>
        /// <param name="valueChoices"> Choices for the value. </param>
        /// <param name="groupName"> Name of the group this parameter belongs to. </param>
        /// <param name="altGroupNames"> User selectable names for alternative groups along with <c>groupName</c> that will determine position of this parameter in UI. </param>
        /// <param name="alsoAddToSet"> If this parameter should be added to its additional set. </param>
        /// <param name="level"> Level of operator access required to interact with this parameter. (optional) </param>
        public ParamStringChooserOverride(ControllablesSet set, string id, string type, string displayName, string value, List<string> valueChoices, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, value, valueChoices, groupName, altGroupNames, alsoAddToSet, level)
        {
        }

        /// <summary>
        /// Create <c>ParamStringChooserOverride</c> in main (first in list) set, but it won't be connected to it, thus, it won't be connected to the entire system. It won't be possible to create Param active animation override or input. For parenting within the system check other constructors.
        ///
        /// <para/> List of <c>ParamStringChooserOverride</c> instances created this way can be handled by system independent methods like <c>ControllableStore.From(ParamType, List,Controllable)</c>.
        /// </summary>
        /// <remarks>
        /// <para> Compared to other constructors this constructor doesn't tries to connect parameter to <c>ControllableSet</c> or groups. </para>
        /// </remarks>
        /// <param name="id"> Unique id for this <c>ParamStringChooserOverride</c>. </param>
        /// <param name="type"> ID of this parameter's type. </param>
        /// <param name="displayName"> Name suitable to display to the user. </param>
        /// <param name="value"> Default value. </param>
        /// <param name="valueChoices"> Choices for the value. </param>
        /// <param name="level"> Level of operator access required to interact with this parameter.  (optional) </param>
        public ParamStringChooserOverride(string id, string type, string displayName, string value, List<string> valueChoices, LevelOption level = LevelOption.Basic) : base(id, type, displayName, value, valueChoices, level)
        {
        }
    }
}
