namespace Pritanor {
    /// <summary>
    /// The six garrison sites, by id, in valley coordinates, off the main roads: 0/1 Westwatch and
    /// Eastwatch on the mountain-pass tails, at either end of the backline traverse that the wave 5
    /// Bridgebreaker crosses (CanyonTerrain.BridgebreakerPath); 2/3 Riverwatch north of the river
    /// crossings, by the river-side loops of their spurs; 4/5 the Ashfang and Blightscar watches 7 m
    /// off their mine trails. They open in pairs with the outpost expansion at wave 4 and the
    /// outpost steps at waves 7 and 10.
    /// </summary>
    public static class GarrisonLayout {
        public const int SiteCount = 6;
        static readonly float[] xs = { -104f, 110f, -138f, 138f, -98f, 98f }, zs = { 73f, 73f, -22f, -22f, -175f, -175f };
        public static float X(int id) => xs[id];
        public static float Z(int id) => zs[id];
        public static int UnlockWave(int id) => 4 + id / 2 * 3;
    }
}
