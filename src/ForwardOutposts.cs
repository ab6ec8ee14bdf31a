using System;

namespace Pritanor {
    /// <summary>The valley's forward outposts (garrison sites 0..5) and their upgrade rules.</summary>
    public sealed class ForwardOutposts {
        // The names CanyonTerrain labels its garrison sites with, by id.
        static readonly string[] Names = { "Westwatch", "Eastwatch", "Riverwatch West", "Riverwatch East", "Ashfang Watch", "Blightscar Watch" };

        public ForwardOutpostState[] States;

        public ForwardOutposts() {
            States = new ForwardOutpostState[Names.Length];
            for (int id = 0; id < States.Length; id++) States[id] = new ForwardOutpostState { Id = id, Name = Names[id], UnlockWave = GarrisonLayout.UnlockWave(id) };
        }

        /// <summary>Gold for the next upgrade from this level: 6, then 10.</summary>
        public static int UpgradeCost(int level) => 6 + 4 * level;
        /// <summary>
        /// 100 for a forward watch, 140 and 180 for the later pairs, +50 per upgrade level, and a
        /// quarter more per commander beyond the first.
        /// </summary>
        public static float HealthForSite(int id, int players, int level) {
            players = players < 1 ? 1 : players > CouncilModel.MaxPlayers ? CouncilModel.MaxPlayers : players;
            return (100f + 40f * (id / 2) + 50f * level) * (0.75f + 0.25f * players);
        }
        public void BeginWave(CanyonTerrain map, int wave, int players) { throw new NotImplementedException(); }
        public void Tick(CouncilModel council, BattleSimulation battle, CanyonTerrain map, float dt, bool complete) { throw new NotImplementedException(); }
        public void CompleteWave(bool success) { throw new NotImplementedException(); }
        public static ForwardOutpostState[] Sites(CanyonTerrain map) { throw new NotImplementedException(); }
        public static string EquipmentName(int level) => level <= 0 ? "watchtower" : level == 1 ? "stake ballista" : "cannon battery";
    }
}
