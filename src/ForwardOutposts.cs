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
        /// <summary>
        /// Sites unlock with their wave and stand at full health for the party; a fallen watch is rebuilt bare. A campaign
        /// that starts over locks them again.
        /// </summary>
        public void BeginWave(CanyonTerrain map, int wave, int players) {
            foreach (ForwardOutpostState site in States) {
                site.Position = map.GarrisonPosition(site.Id);
                if (wave < site.UnlockWave) { site.Built = site.Destroyed = false; site.UpgradeLevel = 0; site.Health = site.MaxHealth = 0f; }
                else { site.Built = true; site.Destroyed = false; site.MaxHealth = site.Health = HealthForSite(site.Id, players, site.UpgradeLevel); }
            }
            map.GunshipForecastForts = States;
        }
        /// <summary>
        /// A battered site falls. At the wave's end the held sites report their pay: 3 gold and 1 XP each, 2 gold more per
        /// upgrade level and 1 XP more when fully equipped.
        /// </summary>
        public void Tick(CouncilModel council, BattleSimulation battle, CanyonTerrain map, float dt, bool complete) {
            int held = 0, gold = 0, xp = 0;
            foreach (ForwardOutpostState site in States) {
                if (!site.Built || site.Destroyed) continue;
                if (site.Health <= 0f) { site.Destroyed = true; battle.EventMessage = site.Name + " has fallen!"; continue; }
                held++; gold += 3 + 2 * site.UpgradeLevel; xp += 1 + site.UpgradeLevel / 2;
            }
            if (complete) council.SetForwardOutpostRewards(held, gold, Math.Min(CouncilModel.MaxOutpostXp, xp));
        }
        /// <summary>A fallen site loses its equipment; after a won wave the standing ones are repaired.</summary>
        public void CompleteWave(bool success) {
            foreach (ForwardOutpostState site in States)
                if (site.Destroyed) site.UpgradeLevel = 0;
                else if (success && site.Built) site.Health = site.MaxHealth;
        }
        public static ForwardOutpostState[] Sites(CanyonTerrain map) {
            var sites = new ForwardOutposts().States;
            foreach (ForwardOutpostState site in sites) site.Position = map.GarrisonPosition(site.Id);
            return sites;
        }
        public static string EquipmentName(int level) => level <= 0 ? "watchtower" : level == 1 ? "stake ballista" : "cannon battery";
    }
}
