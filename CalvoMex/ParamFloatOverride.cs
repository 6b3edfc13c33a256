/*
 * Marks a float parameter as an override type and reports its own value-type code, leaving all
 * value handling to ParamFloat.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UltimateUtilities;
using TMPro;

namespace CalvoMex
{
    public class ParamFloatOverride : ParamFloat
    {
        /// <summary>
        /// Lets code that switches on ValueType tell this parameter apart from a plain float.
        /// </summary>
        public override int ValueType => ValueTypeFloatOverride;

        protected override void Init()
        {
            // Set before base.Init() so the flag already holds while the base initialization runs.
            _isOverrideType = true;
            base.Init();
            // The tag text is the class name, "ParamFloatOverride".
            AddTag(typeof(ParamFloatOverride).Name);
        }

        /// <summary>
        /// The constructors add nothing beyond forwarding to ParamFloat.
        /// </summary>
        public ParamFloatOverride(ControllablesSet set, string id, string type, string displayName, float value, int precision = 2, string groupName = "", Controllable.LevelOption level = Controllable.LevelOption.Basic) : base(set, id, type, displayName, value, precision, groupName, level)
        {
        }

        public ParamFloatOverride(ControllablesSet set, string id, string type, string displayName, float value, int precision, string groupName, List<string> altGroupNames, bool alsoAddToSet, Controllable.LevelOption level = Controllable.LevelOption.Basic) : base(set, id, type, displayName, value, precision, groupName, altGroupNames, alsoAddToSet, level)
        {

        }
        public ParamFloatOverride(string id, string type, string displayName, float value, int precision = 2, Controllable.LevelOption level = Controllable.LevelOption.Basic)
            : base(id, type, displayName, value, precision, level)
        {

        }


    }

}
