/*
 * Flags this container as the root before base Awake runs, skipping repeated Awake calls.
 */
using UnityEngine;

namespace CalvoMex
{
    [AddComponentMenu("")]
    public class RootControllablesSetContainer : ControllablesSetContainer
    {
        public override void Awake() {
            if (!awakeCalled) {
                isRoot = true;
                base.Awake();
            }
        }
    }
}
