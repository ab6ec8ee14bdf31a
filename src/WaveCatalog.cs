using System;

namespace Pritanor {
    /// <summary>Per-wave tuning shared by the wave plan and the forecast.</summary>
    public static class WaveCatalog {
        /// <summary>No wave alters the defenders' listed reach; ranged aggro and range scale by this.</summary>
        public static float FriendlyRangeMultiplier(int wave) => 1f;
        /// <summary>
        /// Shadow Assassins per `scale` enemies of a wave's roster, rounded up: none before wave 13, then 2%, one point
        /// more every four waves (5% at wave 25).
        /// </summary>
        public static int ShadowAssassinWeight(int wave, int scale) => wave < 13 ? 0 : (scale * (2 + (Math.Min(wave, 25) - 13) / 4) + 99) / 100;
    }
}
