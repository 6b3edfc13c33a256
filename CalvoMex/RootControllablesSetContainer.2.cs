/*
 * Marks the container as root before running the base Awake, skipping both if Awake already ran.
 */
using UnityEngine;

namespace CalvoMex
{
    [AddComponentMenu("")]
    public class RootControllablesSetContainer : ControllablesSetContainer
    {
        public override void Awake()
        {
            if (!awakeCalled)
            {
                isRoot = true;
                base.Awake();
            }
        }
    }
}
