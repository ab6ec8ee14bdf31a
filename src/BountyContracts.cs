/*
 * Defines the state of a bounty contract and the static rules for milestone waves: which boss
 * appears and its star, name, texts, reward and spawn time. It also holds per-wave tuning
 * multipliers. Offer builds a fresh state that starts as Offered on milestone waves and Inactive
 * otherwise, and the boss forecast calls Offer to place the contract boss.
 */
using System;
using UnityEngine;

namespace Pritanor
{
    [Serializable]
    public sealed class BountyContractState
    {
        public int Wave;
        public int Route;
        public EnemyKind Kind;
        public int Star;
        public BountyContractStatus Status;
        public string Name;
        public string Objective;
        public string Reward;
        public string Landmark;
        public string Outcome;
        public string SkillSummary;
        public Vector3 ObjectivePosition;
        public int EnemyId = -1;
        public float SpawnAt;
        public float StartedAt;
        public float Deadline;
        public float Remaining;
        public bool StandAndFight;
        public float BossCastAt;
        public float BossNextAbilityAt;
        public float BossAftershockAt;
        public Vector3 BossOrigin;
        public Vector3 BossAim;
        public Vector3 BossSideA;
        public Vector3 BossSideB;
        public int BossCasts;
    }

    public static class BountyContracts
    {
        public const float FailureGateDamage = 15f;

        public static bool IsMilestone(int wave) => CouncilModel.IsContractMilestone(wave);
        /// <summary>
        /// The contract boss always uses route 0.
        /// </summary>
        public static int SpawnRoute(int wave) => 0;
        public static int RewardTier(int wave) => CouncilModel.ContractRewardTier(wave);
        public static int RewardXp(int wave) => CouncilModel.ContractRewardXp(wave);
        /// <summary>
        /// For example, tier 2 and 50 XP give "Tier 2 recruit + 50 XP each".
        /// </summary>
        public static string RewardSummary(int wave) => "Tier " + RewardTier(wave) + " recruit + " + RewardXp(wave) + " XP each";

        public static BountyContractState Offer(int wave, CanyonTerrain map)
        {
            var state = new BountyContractState { Wave = wave, Status = IsMilestone(wave) ? BountyContractStatus.Offered : BountyContractStatus.Inactive };
            // A non-milestone state comes back with only Wave and Status set.
            if (state.Status == BountyContractStatus.Inactive) return state;
            // Integer division gives wave 5 index 1, waves 10 and 12 index 2, wave 15 index 3 and
            // wave 20 index 4. Index 1 or 4 gives Ram, index 2 gives airship and anything else
            // gives FrostDrake, and indices 4 and up are named The Ancient of Ash.
            int index = wave / 5;
            state.Route = SpawnRoute(wave);
            state.Kind = index == 1 || index == 4 ? EnemyKind.Ram : index == 2 ? EnemyKind.OrcWarAirship : EnemyKind.FrostDrake;
            // Star is 2 up to index 1 and 3 after it.
            state.Star = index <= 1 ? 2 : 3;
            // Only the drake flies past troops without stopping to fight.
            state.StandAndFight = state.Kind != EnemyKind.FrostDrake;
            state.Name = index == 1 ? "The Bridgebreaker" : index == 2 ? "The Iron Challenger" : index == 3 ? "The Rime Sovereign" : "The Ancient of Ash";
            // Wave 12 already maps to the airship by index, but it overrides the name and turns
            // off stand-and-fight.
            if (wave == 12)
            {
                state.Kind = EnemyKind.OrcWarAirship;
                state.StandAndFight = false;
                state.Name = "The Iron Tempest";
            }
            state.SkillSummary = SkillSummary(wave);
            state.Landmark = "Stone Seal";
            // Without a map the objective falls back to a fixed point.
            state.ObjectivePosition = map == null ? new Vector3(0f, 0f, 117f) : map.BarrierPosition;
            state.Objective = state.StandAndFight ? "Defeat the marked giant before it reaches the Stone Seal. It stops to fight nearby soldiers." : "Bring down the marked drake before it crosses the Stone Seal.";
            if (wave == 5)
                state.Objective = "The Bridgebreaker marches through Westwatch and Eastwatch before the Stone Seal. It fights nearby troops, but abandons prolonged chases and presses forward. Intercept its route and dodge its faultlines.";
            if (wave == 12)
                state.Objective = "The Iron Tempest hunts every constructed garrison, destroying one before moving to the next. Defend the hunted fort with anti-air troops and dodge its marked bombardments. With no forts left it heads for the Stone Seal.";
            state.Reward = RewardSummary(wave) + "; claim your recruit during the War Council";
            // Spawn time comes from the second packet of the single-player plan, so that plan must
            // contain at least two packets.
            state.SpawnAt = BattleSimulation.BuildPacketPlan(wave, 1)[1].StartAt;
            state.Remaining = 0f;
            return state;
        }

        public static float TimeLimit(int wave) => 0f;
        /// <summary>
        /// The base multiplier is scaled by players clamped to 1 through 4. Wave 10 with 3 players
        /// gives 3.2 * 3 = 9.6, and 6 players count as 4.
        /// </summary>
        public static float HealthMultiplier(int wave, int players) => (wave == 12 ? 1.35f : wave == 10 ? 3.2f : wave < 10 ? 1.4f : 1.65f) * Mathf.Clamp(players, 1, 4);
        public static float SizeMultiplier(int wave) => wave == 12 ? 1f : wave > 10 ? 1.90f : 1.7f;
        /// <summary>
        /// Wave 12 and wave 10 take their own values first. Higher waves then get 0.72 and lower
        /// waves 0.65.
        /// </summary>
        public static float SpeedMultiplier(int wave) => wave == 12 ? 1f : wave == 10 ? 0.85f : wave >= 10 ? 0.72f : 0.65f;
        /// <summary>
        /// Waves without a case, including 12 and 20, take the final value in this chain and in the
        /// two below.
        /// </summary>
        public static float BossRadius(int wave) => wave == 15 ? 3.4f : wave == 10 ? 6.5f : wave == 5 ? 2.2f : 3.6f;
        public static float BossWindup(int wave) => wave == 15 ? 2.6f : wave == 10 ? 1.8f : wave == 5 ? 1.65f : 2.8f;
        public static float BossCooldown(int wave) => wave == 15 ? 13f : wave == 10 ? 12f : wave == 5 ? 9f : 14f;

        public static string SkillSummary(int wave)
        {
            switch (wave)
            {
                case 5: return "Faultline Slam: a marked line erupts after a long club windup. Flank the giant or interrupt its cast.";
                case 10: return "Iron Requiem sweeps nearby ground troops and hastens the horde. Garrison cannons draw a marked siege quake against their fort: interrupt the raised glaive before it strikes. Cannons still deal full damage.";
                case 12: return "The Iron Tempest hunts constructed garrisons across the whole valley. It fires its heavy bow cannon head-on during approach, then commits to a circling direction and fires naval broadsides from its inward-facing side guns. It keeps sailing through warnings, volleys and reloads, moving to the next surviving fort when its target falls. Its guns target structures only: troops cannot draw its fire, but can be caught in the marked blasts. Marks lock before firing. Intercept with anti-air troops outside the barrage. Once no forts remain it heads for the Stone Seal. No regeneration or troop drops.";
                case 15: return "Rimefall: three marked frost impacts damage and briefly freeze ground troops and aircraft. Spread the army and interrupt the drake.";
                case 20: return "Ashfall: three marked meteors strike clustered ground troops and erupt again two seconds later. Spread, interrupt, and keep reserves outside the marks.";
                // Waves without a scripted skill get an empty summary.
                default: return string.Empty;
            }
        }
    }
}
