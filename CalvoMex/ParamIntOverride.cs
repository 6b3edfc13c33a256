/*
 * Integer parameter variant that flags itself as an override type, so the ParamInt paths that
 * enable OverrideEnabled and bundle it into undo records apply to it. It adds its own tag and
 * forwards three constructor shapes to ParamInt unchanged.
 */
using System.Collections.Generic;

namespace CalvoMex
{
    public class ParamIntOverride : ParamInt
    {
        public override int ValueType => 11;
        
        protected override void Init()
        {
            // Set before base.Init() runs, so the flag is already true during base initialisation.
            _isOverrideType = true;
            base.Init();
            AddTag("ParamIntOverride");
        }
        
        public ParamIntOverride (ControllablesSet set, string id,                       string type, string displayName,                int value, 
            string groupName                     = "",             LevelOption level = LevelOption.Basic) :
            base(set, id, type, displayName, value,                groupName,                    level) 
        { }
        public ParamIntOverride (ControllablesSet set, string id,                       string type, string displayName,                int value, 
            string groupName, List<string> altGroupNames,   bool alsoAddToSet, LevelOption level = LevelOption.Basic) :
            base(set, id, type, displayName, value,                groupName, altGroupNames, alsoAddToSet, level) 
        { }
        public ParamIntOverride (string id, string type, string displayName,    int value, 
            LevelOption level = LevelOption.Basic) :
            base(id, type, displayName, value, level) 
        { }
    }
}
