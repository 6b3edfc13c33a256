/*
 * Two container components that set a base-class flag and then call the base Awake, doing nothing
 * once awakeCalled is true; the organizational one also copies its organizationalName field into
 * overrideOrganizationalName first.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CalvoMex
{
    [AddComponentMenu("")]
    public class ModifiableControllablesSetContainer : ControllablesSetContainer
    {
        public override void Awake()
        {
            if (!awakeCalled)
            {
                canBeModified = true;
                base.Awake();
            }
        }
    }

    [AddComponentMenu("")]
    public class OrganizationalControllablesSetContainer : ControllablesSetContainer
    {
        public string organizationalName = "";

        public override void Awake()
        {
            if (!awakeCalled)
            {
                isOrganizational = true;
                overrideOrganizationalName = organizationalName;
                base.Awake();
            }
        }
    }
}
