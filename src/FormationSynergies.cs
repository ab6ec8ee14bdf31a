using System.Collections.Generic;

namespace Pritanor {
    /// <summary>
    /// Formation synergies between neighbouring squads: a Vanguard line beside melee squads makes
    /// them hit harder, Arcanists and Support beside a squad speed its mana, neighbouring Artillery
    /// and high ground widen its blasts.
    /// </summary>
    public static class FormationSynergies {
        /// <summary>Squads whose centres stand within this flat distance are neighbours.</summary>
        public const float NeighbourRadius = 8f;

        /// <summary>What Evaluate finds around one squad: its living neighbours by class.</summary>
        public struct Evaluation { public int Vanguards, Casters, Artillery; }

        public static Evaluation Evaluate(FormationMember self, List<FormationMember> all) {
            Evaluation evaluation = default;
            if (!self.Alive) return evaluation;
            foreach (FormationMember other in all) {
                float dx = other.X - self.X, dz = other.Z - self.Z;
                if (other.SquadId == self.SquadId || !other.Alive || dx * dx + dz * dz > NeighbourRadius * NeighbourRadius) continue;
                string unitClass = CouncilModel.Definitions[(int)other.Kind].Class;
                if (unitClass == "Vanguard") evaluation.Vanguards++;
                else if (unitClass == "Arcanist" || unitClass == "Support") evaluation.Casters++;
                else if (unitClass == "Artillery") evaluation.Artillery++;
            }
            return evaluation;
        }

        /// <summary>Each kind of neighbour counts up to three (Artillery two); high ground adds 15% splash.</summary>
        public static FormationBonuses GetBonuses(Evaluation evaluation, bool highGround) => new FormationBonuses {
            MeleeDamageMultiplier = 1f + 0.1f * System.Math.Min(3, evaluation.Vanguards),
            BasicAttackMana = 2f * System.Math.Min(3, evaluation.Casters),
            SplashMultiplier = 1f + 0.1f * System.Math.Min(2, evaluation.Artillery) + (highGround ? 0.15f : 0f)
        };
    }
}
