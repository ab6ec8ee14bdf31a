using System;

namespace Pritanor {
    /// <summary>Per-wave tuning shared by the wave plan and the forecast.</summary>
    public static class WaveCatalog {
        public static float FriendlyRangeMultiplier(int wave) { throw new NotImplementedException(); }
        public static int ShadowAssassinWeight(int wave, int scale) { throw new NotImplementedException(); }
    }
}
