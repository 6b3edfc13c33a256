/*
 * Texture parameter flagged as an override type, adding its own tag and pass-through constructors.
 */
using UnityEngine;

namespace CalvoMex
{
    public class ParamTextureOverride : ParamTexture
    {
        override public int ValueType { get { return 111; } }

        /// <summary>
        /// Calls the one-argument Init with null rather than base.Init, so the texture is cleared
        /// here and only this class's tag is added.
        /// </summary>
        protected override void Init()
        {
            _isOverrideType = true;

            Init(null);

            AddTag("ParamTextureOverride");
        }

        public ParamTextureOverride(ControllablesSet set, string id, string type, string displayName, Texture value, string groupName = "", LevelOption level = LevelOption.Basic)
            : base(set, id, type, displayName, value, groupName, level)
        {

        }

        public ParamTextureOverride(string id, string type, string displayName, Texture value, LevelOption level = LevelOption.Basic)
            : base(id, type, displayName, value, level)
        {
        }
    }
}
