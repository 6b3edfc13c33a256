/*
 * A string chooser flagged as an override type, so ParamString's ValueInteractive turns the
 * override on with each interactive edit and default resets restore the default override flag. It
 * adds only that flag, a tag and constructors that pass through to ParamStringChooser.
 */
using UnityEngine;
using System.Collections.Generic;

namespace CalvoMex
{
    public class ParamStringChooserOverride : ParamStringChooser
    {
        override public int ValueType { get { return 46; } }

        protected override void Init()
        {
            // The flag is set before base.Init runs, so the rest of the Init chain sees an
            // override type.
            _isOverrideType = true;

            base.Init();

            AddTag("ParamStringChooserOverride");
        }

        public ParamStringChooserOverride(ControllablesSet set, string id, string type, string displayName, string value, List<string> valueChoices, string groupName = "", LevelOption level = LevelOption.Basic)
            : base(set, id, type, displayName, value, valueChoices, groupName, level)
        {

        }

        public ParamStringChooserOverride(ControllablesSet set, string id, string type, string displayName, string value, List<string> valueChoices, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic)
            : base(set, id, type, displayName, value, valueChoices, groupName, altGroupNames, alsoAddToSet, level)
        {

        }

        public ParamStringChooserOverride(string id, string type, string displayName, string value, List<string> valueChoices, LevelOption level = LevelOption.Basic)
            : base(id, type, displayName, value, valueChoices, level)
        {
        }
    }
}
