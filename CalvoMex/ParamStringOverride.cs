using UnityEngine;
using System.Collections.Generic;

namespace CalvoMex
{
    /// <summary>
    /// Override against <c>ParamString</c>.
    /// </summary>
    public class ParamStringOverride : ParamString
    {
        /// <summary>
        /// Value type enumeration value. (41)
        /// </summary>
        public override int ValueType => ValueTypeStringOverride;

        /// <summary>
        /// Set override properties.
        /// </summary>
        protected override void Init()
        {
            // The flag goes first so every base Init sees an override type. With it,
            // ValueInteractive turns the override on, and SetValueToDefault also restores the
            // default override flag.
            _isOverrideType = true;
            // Adds the ParamString tag before this class's own.
            base.Init();

            // The most specific tag goes last.
            AddTag("ParamStringOverride");
        }

        /// <summary>
        /// Create <c>ParamStringOverride</c> in provided <c>ControllableSet</c>.
        /// </summary>
        /// <param name="set"> <c>ControllableSet</c> that will contain this parameter. </param>
        /// <param name="id"> Unique id for this <c>ParamStringOverride</c> in scope of the <c>ControllableSet</c> containing it. </param>
        /// <param name="type"> ID of this parameter's type. </param>
        /// <param name="displayName"> Name suitable to display to the user. </param>
        /// <param name="groupName"> Name of the group this parameter belongs to. </param>
        /// <param name="level"> Level of operator access required to interact with this parameter. (optional) </param>
        public ParamStringOverride(ControllablesSet set, string id, string type, string displayName, string value, string groupName = "", LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, value, groupName, level)
        {
        }

        /// <summary>
        /// Create <c>ParamStringOverride</c> in provided <c>ControllableSet</c> and group <c>ControllableGroup</c>.
        ///
        /// <para/> User selects alternative group names (<c>altGroupNames</c>) in UI which is a filter causing UI to list only parameters that contain given name in their group names list.
        /// </summary>
        /// <param name="set"> <c>ControllableSet</c> that will contain this parameter. </param>
        /// <param name="id"> Unique id for this <c>ParamStringOverride</c> in scope of the <c>ControllableSet</c> containing it. </param>
        /// <param name="type"> ID of this parameter's type. </param>
        /// <param name="displayName"> Name suitable to display to the user. </param>
        /// <param name="groupName"> Name of the group this parameter belongs to. </param>
        /// <param name="altGroupNames"> User selectable names for alternative groups along with <c>groupName</c> that will determine position of this parameter in UI. </param>
        /// <param name="alsoAddToSet"> If this parameter should be added to its additional set. </param>
        /// <param name="level"> Level of operator access required to interact with this parameter. (optional) </param>
        public ParamStringOverride(ControllablesSet set, string id, string type, string displayName, string value, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, value, groupName, altGroupNames, alsoAddToSet, level)
        {
        }

        /// <summary>
        /// Create <c>ParamStringOverride</c> in main (first in list) set, but it won't be connected to it, thus, it won't be connected to the entire system. It won't be possible to create Param active animation override or input. For parenting within the system check other constructors.
        ///
        /// <para/> List of <c>ParamStringOverride</c> instances created this way can be handled by system independent methods like <c>ControllableStore.From(ParamType, List<Controllables>, Controllable)</c>.
        /// </summary>
        /// <param name="id"> Unique id for this <c>ParamStringOverride</c>. </param>
        /// <param name="type"> ID of this parameter's type. </param>
        /// <param name="displayName"> Name suitable to display to the user. </param>
        /// <param name="level"> Level of operator access required to interact with this parameter. (optional) </param>
        public ParamStringOverride(string id, string type, string displayName, string value, LevelOption level = LevelOption.Basic) : base(id, type, displayName, value, level)
        {
        }
    }
}
