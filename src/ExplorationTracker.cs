using System;

namespace Pritanor {
    /// <summary>The battle's fog of war: which parts of the valley the defenders have seen.</summary>
    public sealed class ExplorationTracker {
        public void RevealSpawn(CanyonTerrain map, int route, int wave, EnemyKind kind) { throw new NotImplementedException(); }
    }
}
