/*
 * Flags this container as the system root before base Awake runs, skipping repeated Awake calls.
 */
using UnityEngine;

namespace CalvoMex
{
    [AddComponentMenu("")]
    public class SystemRootControllablesSetContainer : ControllablesSetContainer
    {
        public override void Awake() {
            if (!awakeCalled) {
                isSystemRoot = true;
                base.Awake();
            }
        }
    }
}
