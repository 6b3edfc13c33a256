using UnityEngine;

namespace CalvoMex
{
    /// <summary>
    /// A Hierarchy component to manage a modifiable control settings that do not implement the 'Singleton' pattern.  For preferences or project settings use SingletonControllablesSetContainer instead.
    /// </summary>
    /// <remarks>
    /// Diffeent instances of this container may have different sets of controllable settings.
    /// This container implements does not the 'Singleton' pattern and therefore multiple instances of this container will implement different control settings.
    /// </remarks>
    [AddComponentMenu("")]
    public class ModifiableControllablesSetContainer : ControllablesSetContainer
    {
        #region MonoBehaviour interface

        /// <summary>
        /// The awakeCalled guard keeps a second Awake call from running setup again. canBeModified
        /// is set before base.Awake so base setup sees it.
        /// </summary>
        public override void Awake()
        {
            if (!awakeCalled)
            {
                canBeModified = true;

                base.Awake();
            }
        }
        #endregion
    }
}
