using System;
using System.Collections.Generic;

namespace Pritanor {
    /// <summary>Formation synergies between neighbouring squads.</summary>
    public static class FormationSynergies {
        /// <summary>What Evaluate finds around one squad.</summary>
        public struct Evaluation { }

        public static Evaluation Evaluate(FormationMember self, List<FormationMember> all) { throw new NotImplementedException(); }
        public static FormationBonuses GetBonuses(Evaluation evaluation, bool highGround) { throw new NotImplementedException(); }
    }
}
