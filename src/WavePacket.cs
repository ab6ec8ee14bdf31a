using System;

namespace Pritanor {
    /// <summary>One packet of a wave: a contiguous slice of the schedule spawned across [StartAt, EndAt].</summary>
    [Serializable]
    public sealed class WavePacket {
        public int Number;
        public int FirstSpawn;
        public int Count;
        public float StartAt;
        public float EndAt;
    }
}
