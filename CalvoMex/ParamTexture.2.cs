/*
 * A parameter that holds a texture and shows it in registered RawImage components. The texture is
 * set only at construction and has no undo support: GetInstantStateChange returns null and only
 * the override flag takes part in default resets. Registered images receive the current texture,
 * and SyncTextureRawImages pushes it to all of them again.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using UltimateUtilities;

namespace CalvoMex
{
    public class ParamTexture : Param
    {
        override public int ValueType { get { return 110; } }

        public override StateChange GetInstantStateChange()
        {
            return null;
        }

        /// <summary>
        /// Does nothing, as no default texture is stored.
        /// </summary>
        public override void SetDefaultFromCurrent()
        {
        }

        public override void SetValueToDefault()
        {
            if (_isOverrideType)
            {
                OverrideEnabled = _defaultOverrideEnabled;
            }
        }

        /// <summary>
        /// Unlike SetValueToDefault, this assigns the flag whether or not the param is an override
        /// type.
        /// </summary>
        public override void SetValueToDefaultInteractive()
        {
            OverrideEnabledInteractive = _defaultOverrideEnabled;
        }

        protected Texture _texture;
        public Texture Texture
        {
            get
            {
                return _texture;
            }
        }

        protected HashSet<RawImage> _textureRawImages;

        public virtual void RegisterTextureRawImage(RawImage rawImage)
        {
            UIUtils.RegisterRawImage(ref _textureRawImages, rawImage, _texture);
        }

        public virtual void DeregisterTextureRawImage(RawImage rawImage)
        {
            UIUtils.DeregisterRawImage(_textureRawImages, rawImage);
        }

        protected virtual void SyncTextureRawImages()
        {
            UIUtils.SetRawImagesTexture(_textureRawImages, _texture);
        }

        protected override void Init()
        {
            base.Init();

            AddTag("ParamTexture");
        }

        protected void Init(Texture texture = null)
        {
            _texture = texture;
        }

        public ParamTexture(ControllablesSet set, string id, string type, string displayName, Texture texture, string groupName = "", LevelOption level = LevelOption.Basic)
            : base(set, id, type, displayName, groupName, level)
        {
            Init(texture: texture);
        }

        public ParamTexture(string id, string type, string displayName, Texture texture, LevelOption level = LevelOption.Basic)
            : base(id, type, displayName, level)
        {
            Init(texture: texture);
        }
    }
}
