using System.Collections.Generic;

namespace Pritanor {
    /// <summary>
    /// Where each commander may plant the war flag and which ground the army commands. Each slot
    /// has a home in the valley's opening ground in front of the gate (0, 155); the flag must stand
    /// inside the opening border around it. Once the flag stands, the command area around it and
    /// circles around the free-placed squads make up the territory.
    /// </summary>
    public static class CommanderInfluence {
        public const float OpeningRadius = 60f, CommandRadius = 40f;
        // West and east of the four roads first, so a party of two spreads across the valley.
        static readonly float[] HomeX = { -66f, 66f, -24f, 24f }, HomeZ = { 80f, 80f, 64f, 64f };

        /// <summary>Reset's new commanders: the active ones get their slot's home, the others one when they join.</summary>
        public static void ResetHomes(CouncilModel council) {
            foreach (CommanderState player in council.Players) if (player.IsActive) InitializeJoiningHome(council, player.Id);
        }
        public static void InitializeJoiningHome(CouncilModel council, int player) {
            CommanderState p = council.Players[player];
            if (p.HasHome) return;
            p.HasHome = true; p.HomeX = HomeX[player]; p.HomeZ = HomeZ[player];
        }
        /// <summary>Inside the opening border, and only while no squad of this commander holds the field.</summary>
        public static bool CanPlaceFlag(CouncilModel council, int player, float x, float z) {
            CommanderState p = council.Players[player];
            if (!p.HasHome || p.DeployedCount > 0) return false;
            float dx = x - p.HomeX, dz = z - p.HomeZ;
            return dx * dx + dz * dz <= OpeningRadius * OpeningRadius;
        }
        public static List<InfluenceCircle> GetCircles(CouncilModel council, int owner) {
            var circles = new List<InfluenceCircle>();
            if (owner < 0 || owner >= council.Players.Length || !council.Players[owner].IsActive) return circles;
            CommanderState p = council.Players[owner];
            if (!p.HasRally) {
                if (p.HasHome) circles.Add(new InfluenceCircle { X = p.HomeX, Z = p.HomeZ, Radius = OpeningRadius, SquadId = -1, IsSeed = true });
                return circles;
            }
            circles.Add(new InfluenceCircle { X = p.RallyX, Z = p.RallyZ, Radius = CommandRadius, SquadId = -1, IsSeed = true });
            // Squads on numbered posts stand where the valley's posts are; only free positions are known here.
            foreach (SquadState squad in p.Squads)
                if (squad.Slot >= 0 && squad.FreePlaced) circles.Add(new InfluenceCircle { X = squad.X, Z = squad.Z, Radius = 14f + 4f * squad.Star, SquadId = squad.Id });
            return circles;
        }
    }
}
