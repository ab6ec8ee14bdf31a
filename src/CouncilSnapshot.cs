/*
 * Serializable top-level game state. It holds the phase, wave counters, fortress health, the next
 * id to hand out, the last message, one snapshot per commander, and the bookkeeping for the
 * current wave's economy and bounty contract.
 */
using System;

namespace Pritanor {
    /// <summary>The whole war council as plain data (CouncilModel.ExportSnapshot / ApplySnapshot).</summary>
    [Serializable]
    public sealed class CouncilSnapshot {
        public Phase Phase;
        public int Wave, WonWaves, LostWaves, NextId;
        public float FortressHealth;
        public string LastMessage;
        public CommanderSnapshot[] Players;
        public bool WaveEconomyCaptured;
        public int WaveEconomyWave, WaveBountyUnits, WaveOutpostCount, WaveOutpostGold, WaveOutpostXp;
        public int[] WaveStartGold;
        public bool[] WaveParticipants;
        public int ContractWave;
        public bool ContractCommitted, ContractResolved, ContractSucceeded;
        public bool[] ContractParticipants;
    }
}
