using System.Collections.Generic;

namespace Pritanor {
    /// <summary>One commander slot of the war council: bank, shop, squads, flag and last wave's pay.</summary>
    public sealed class CommanderState {
        public int Id;
        public string Name;
        public bool IsActive, Ready;
        public int Gold, GoldRemainderUnits, Level, Xp, Reinforcements;
        public int[] Shop, ShopStars;
        public bool ShopLocked, ContractConsent;
        public readonly List<SquadState> Squads = new List<SquadState>();
        public readonly List<int> PendingContractRewards = new List<int>();
        public bool HasHome, HasRally;
        public float HomeX, HomeZ, RallyX, RallyZ;
        public int FlawlessStreak, LastWaveBaseIncome, LastWaveBountyUnits, LastWaveFlawless, LastWaveIncome, LastWaveInterest,
            LastWaveOutpostGold, LastWaveOutpostXp, LastWaveRawBountyUnits, LastWaveXp;

        public CommanderState(int id, string name, bool active) {
            Id = id; Name = name; IsActive = active; Level = CouncilModel.StartingLevel; Gold = CouncilModel.StartingGold;
            Shop = new int[5]; ShopStars = new int[5];
        }

        public int BenchCount => CountSlot(-1);
        public int StagingCount => CountSlot(-2);
        public int DeployedCount { get { int count = 0; foreach (SquadState squad in Squads) if (squad.Slot >= 0) count++; return count; } }
        /// <summary>Squads allowed on the field: the level's cap plus reinforcements bought at max level.</summary>
        public int DeploymentCap => CouncilModel.GetDeploymentCap(Level) + Reinforcements;
        /// <summary>XP to the next level, or to the next reinforcement at max level; 0 once fully reinforced.</summary>
        public int XpToNextLevel => Level < CouncilModel.MaxLevel ? CouncilModel.XpRequirement(Level) : CouncilModel.ReinforcementXp(Reinforcements);

        int CountSlot(int slot) { int count = 0; foreach (SquadState squad in Squads) if (squad.Slot == slot) count++; return count; }
    }
}
