/*
 * Marks a ParamBool as an override type. ParamBool's interactive set and reset paths then also
 * switch the override flag and record it in the same undo step.
 */
using System.Collections.Generic;
using UltimateUtilities;

namespace CalvoMex
{
	public class ParamBoolOverride : ParamBool
	{
		public override int ValueType => ValueTypeBoolOverride;

		#region Constructors and Initialization

		protected override void Init()
		{
			// The flag is set before base.Init, so it is already true while base initialization
			// runs.
			_isOverrideType = true;
			base.Init();
			AddTag("ParamBoolOverride");
		}

		public ParamBoolOverride(ControllablesSet set, string id, string type, string displayName, bool value, string groupName = "", LevelOption level = LevelOption.Basic)
			: base(set, id, type, displayName, value, groupName, level)
		{ }

		public ParamBoolOverride(ControllablesSet set, string id, string type, string displayName, bool value, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic)
			: base(set, id, type, displayName, value, groupName, altGroupNames, alsoAddToSet, level)
		{ }

		public ParamBoolOverride(string id, string type, string displayName, bool value, LevelOption level = LevelOption.Basic)
			: base(id, type, displayName, value, level)
		{ }

		#endregion
	}
}
