using System;

namespace Pritanor {
    /// <summary>What the battle's exploration tracker has revealed, as a snapshot carries it.</summary>
    [Serializable]
    public sealed class ExplorationSnapshot {
        public bool[] RevealedRoutes;
    }
}
