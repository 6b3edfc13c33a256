using System.Collections.Generic;
using LiteDB;
using UnityEngine;
using UnityEngine.UI;
using UltimateUtilities;

namespace CalvoMex
{
    /// <summary>
    /// Parameter holding texture value. Input not supported at this moment.
    /// </summary>
    public class ParamTexture : Param
    {
        /// <summary>
        /// Value type enumeration value. (110)
        /// </summary>
        public override int ValueType => ValueTypeTexture;

        /// <summary>
        /// Texture.
        /// </summary>
        protected Texture _texture;

        /// <summary>
        /// References to RawImages that display value.
        ///
        /// <para/> WARNING: This property should not be modified outside of CalvoMex framework. Not following this warning might result in undefined behavior.
        /// </summary>
        protected HashSet<RawImage> _textureRawImages;

        /// <summary>
        /// Creates instant state change if its beneficial for this parameter.
        /// </summary>
        /// <returns> Instant state change or null. </returns>
        public override StateChange GetInstantStateChange()
        {
            // Texture changes are not recorded for undo, so no instant state change is offered.
            return null;
        }

        /// <summary>
        /// Set default value from current value.
        /// </summary>
        public override void SetDefaultFromCurrent()
        {

        }

        /// <summary>
        /// Change parameter value and override enabled to default ones.
        /// </summary>
        public override void SetValueToDefault()
        {
            // No default texture is stored, so a reset only restores the override flag and leaves
            // the texture as it is.
            if (_isOverrideType)
            {
                OverrideEnabled = _defaultOverrideEnabled;
            }
        }

        /// <summary>
        /// Change parameter value and override enabled to default ones interactively.
        /// </summary>
        public override void SetValueToDefaultInteractive()
        {
            // Only the override flag is reset; the texture is untouched.
            OverrideEnabledInteractive = _defaultOverrideEnabled;
        }

        /// <summary>
        /// Texture.
        /// </summary>
        public Texture Texture => _texture;

        /// <summary>
        /// Registers automatically handled RawImage UI element that will display value.
        /// </summary>
        /// <param name="rawImage"> RawImage UI element to register. </param>
        public virtual void RegisterTextureRawImage(RawImage rawImage)
        {
            // The image shows the current texture from the moment it is registered.
            UIUtils.RegisterRawImage(ref _textureRawImages, rawImage, _texture);
        }

        /// <summary>
        /// Deregisters RawImage UI element that displays value.
        /// </summary>
        /// <param name="rawImage"> RawImage UI element to deregister. </param>
        public virtual void DeregisterTextureRawImage(RawImage rawImage)
        {
            // No element counter is kept for raw images, unlike ParamString.
            UIUtils.DeregisterRawImage(_textureRawImages, rawImage);
        }

        /// <summary>
        /// Synchronizes value UI elements.
        /// </summary>
        protected virtual void SyncTextureRawImages()
        {
            // Pushes _texture to every registered RawImage.
            UIUtils.SetRawImagesTexture(_textureRawImages, _texture);
        }

        /// <summary>
        /// Adds texture to tags.
        /// </summary>
        protected override void Init()
        {
            base.Init();

            AddTag("ParamTexture");
        }

        /// <summary>
        /// Initializes the instance.
        /// </summary>
        /// <param name="texture"> Default texture. </param>
        protected void Init(Texture texture)
        {
            // The texture given here is the only value; it is not kept as a separate default.
            _texture = texture;
        }

        /// <summary>
        /// Create <c>ParamTexture</c> in provided <c>ControllableSet</c>.
        /// </summary>
        /// <remarks>
        /// <para> Compared to <c>Param(string, string, string, Control.LevelOption)</c> constructor this constructor defines hierarchal position for this parameter. </para>
        /// </remarks>
        /// <param name="set"> <c>ControllableSet</c> that will contain this parameter. </param>
        /// <param name="id"> Unique id for this <c>ParamTexture</c> in scope of the <c>ControllableSet</c> containing it. </param>
        /// <param name="type"> ID of this parameter's type. </param>
        /// <param name="displayName"> Name suitable to display to the user. </param>
        /// <param name="groupName"> Name of the group this parameter belongs to. (optional) </param>
        /// <param name="level"> Level of operator access required to interact with this parameter.  (optional) </param>
        public ParamTexture(ControllablesSet set, string id, string type, string displayName, Texture texture, string groupName = "", LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, groupName, level)
        {
            Init(texture);
        }

        /// <summary>
        /// Create <c>ParamTexture</c> in main (first in list) set, but it won't be connected to it, thus, it won't be connected to the entire system. It won't be possible to create Param active animation override or input. For parenting within the system check other constructors.
        ///
        /// <para/> List of <c>ParamTexture</c> instances created this way can be handled by system independent methods like <c>ControllableStore.From(ParamType, List,Controllable)</c>.
        /// </summary>
        /// <remarks>
        /// <para> Compared to other constructors this constructor doesn't tries to connect parameter to <c>ControllableSet</c> or groups. </para>
        /// </remarks>
        /// <param name="id"> Unique id for this <c>ParamTexture</c>. </param>
        /// <param name="type"> ID of this parameter's type. </param>
        /// <param name="displayName"> Name suitable to display to the user. </param>
        /// <param name="level"> Level of operator access required to interact with this parameter.  (optional) </param>
        public ParamTexture(string id, string type, string displayName, Texture texture, LevelOption level = LevelOption.Basic) : base(id, type, displayName, level)
        {
            Init(texture);
        }
    }
}
