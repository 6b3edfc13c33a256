using UnityEngine;


namespace CalvoMex
{
    /// <summary>
    /// A Control Settings Container to manage a modifiable control settings that do not implement the 'Singleton' pattern.
    /// This component is generally only used to organize components that are part of a different ControlSet.
    /// Multiple instances of this container will implement different control settings.
    /// With a normal ControlSet the control settings are shared by all instances since ControlSet is a 'Singleton' (and it's containers are always synchronized.)
    /// </summary>
    [AddComponentMenu("")]
    public class OrganizationalControllablesSetContainer : ControllablesSetContainer
    {
        public string organizationalName = "";

        /// <summary>
        /// The awakeCalled guard keeps a second Awake call from running setup again. Both flags are
        /// set before base.Awake so base setup uses the organizational name.
        /// </summary>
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
