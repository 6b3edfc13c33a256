using System.Collections.Generic;
using LiteDB;
using UnityEngine;
using UltimateUtilities;

namespace CalvoMex
{
    /// <summary>
    /// Override against <c>ParamTexture</c>.
    /// </summary>
    public class ParamTextureOverride : ParamTexture
    {
        /// <summary>
        /// Value type enumeration value. (111)
        /// </summary>
        public override int ValueType => ValueTypeTextureOverride;

        /// <summary>
        /// Set override properties.
        /// </summary>
        protected override void Init()
        {
            // Set first so the override flag already holds before anything else in Init runs.
            _isOverrideType = true;
            // The base Init adds the Param and ParamTexture tags.
            base.Init();

            // Tags this instance as the override variant.
            AddTag("ParamTextureOverride");
        }

        /// <summary>
        /// Create <c>ParamTextureOverride</c> in provided <c>ControllableSet</c>.
        /// </summary>
        /// <param name="set"> <c>ControllableSet</c> that will contain this parameter. </param>
        /// <param name="id"> Unique id for this <c>ParamTextureOverride</c> in scope of the <c>ControllableSet</c> containing it. </param>
        /// <param name="type"> ID of this parameter's type. </param>
        /// <param name="displayName"> Name suitable to display to the user. </param>
        /// <param name="groupName"> Name of the group this parameter belongs to. </param>
        /// <param name="level"> Level of operator access required to interact with this parameter. (optional) </param>
        public ParamTextureOverride(ControllablesSet set, string id, string type, string displayName, Texture value, string groupName = "", LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, value, groupName, level)
        {
        }

        /// <summary>
        /// Create <c>ParamTextureOverride</c> in main (first in list) set, but it won't be connected to it, thus, it won't be connected to the entire system. It won't be possible to create Param active animation override or input. For parenting within the system check other constructors.
        ///
        /// <para/> List of <c>ParamTextureOverride</c> instances created this way can be handled by system independent methods like <c>ControllableStore.From(ParamType, List<Controllables>, Controllable)</c>.
        /// </summary>
        /// <param name="id"> Unique id for this <c>ParamTextureOverride</c>. </param>
        /// <param name="type"> ID of this parameter's type. </param>
        /// <param name="displayName"> Name suitable to display to the user. </param>
        /// <param name="level"> Level of operator access required to interact with this parameter. (optional) </param>
        public ParamTextureOverride(string id, string type, string displayName, Texture value, LevelOption level = LevelOption.Basic) : base(id, type, displayName, value, level)
        {
        }
    }
}
