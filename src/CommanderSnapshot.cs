/*
 * Serializable per-commander record inside a CouncilSnapshot. It holds identity and readiness
 * flags, gold, level and reinforcements, shop slots with their stars, pending contract rewards,
 * squad states, home and rally coordinates, and the last wave's income and experience breakdown.
 */
using System;

namespace Pritanor {
    /// <summary>One commander of a CouncilSnapshot, with arrays in place of lists.</summary>
    [Serializable]
    public sealed class CommanderSnapshot {
        public int Id;
        public string Name;
        public bool IsActive, Ready, ShopLocked, ContractConsent;
        public int Gold, GoldRemainderUnits, Level, Xp, Reinforcements;
        public int[] Shop, ShopStars, PendingContractRewards;
        public SquadState[] Squads;
        public bool HasHome, HasRally;
        public float HomeX, HomeZ, RallyX, RallyZ;
        public int FlawlessStreak, LastWaveBaseIncome, LastWaveBountyUnits, LastWaveFlawless, LastWaveIncome, LastWaveInterest,
            LastWaveOutpostGold, LastWaveOutpostXp, LastWaveRawBountyUnits, LastWaveXp;
    }
}
