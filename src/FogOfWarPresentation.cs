using UnityEngine;

namespace Pritanor {
    /// <summary>
    /// Answers whether a point of the valley is visible to the defenders, from the battle's
    /// exploration. The game root hands the battle's tracker in; with none set, nothing is fogged.
    /// </summary>
    public static class FogOfWarPresentation {
        public static ExplorationTracker Exploration { get; set; }

        public static bool IsVisible(Vector3 position) => Exploration == null || Exploration.IsVisible(position);
    }
}
