/*
 * Plain string parameter flagged as an override type: with that flag, ParamString's
 * ValueInteractive enables the override together with each interactive edit. Only the flag, a tag
 * and pass-through constructors are added.
 */
using UnityEngine;
using System.Collections.Generic;

namespace CalvoMex
{
    public class ParamStringOverride : ParamString
    {
        override public int ValueType { get { return 41; } }

        protected override void Init()
        {
            // Set before base.Init so the rest of the Init chain runs with the flag already on.
            _isOverrideType = true;

            base.Init();

            AddTag("ParamStringOverride");
        }

        public ParamStringOverride(ControllablesSet set, string id, string type, string displayName, string value, string groupName = "", LevelOption level = LevelOption.Basic)
            : base(set, id, type, displayName, value, groupName, level)
        {

        }

        public ParamStringOverride(ControllablesSet set, string id, string type, string displayName, string value, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic)
            : base(set, id, type, displayName, value, groupName, altGroupNames, alsoAddToSet, level)
        {

        }

        public ParamStringOverride(string id, string type, string displayName, string value, LevelOption level = LevelOption.Basic)
            : base(id, type, displayName, value, level)
        {
        }
    }
}
