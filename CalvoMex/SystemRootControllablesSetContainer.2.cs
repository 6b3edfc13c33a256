using UltimateUtilities;
using UnityEngine;

namespace CalvoMex
{
    /// <summary>
    /// Represents a singleton controllables set container of the system root controllable.
    /// </summary>
    [AddComponentMenu("")]
    public class SystemRootControllablesSetContainer : ControllablesSetContainer
    {
        #region Public Methods
        /// <inheritdoc/>
        public override void Awake()
        {
            // Check if awake wasn't called before.
            if (awakeCalled == false)
            {
                // Mark the container as the system root container.
                isSystemRoot = true;

                // Awake as a regular root controllables set container.
                base.Awake();
            }
        }
        #endregion
    }
}
