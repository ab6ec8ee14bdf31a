// Stand-in for UnityEngine.Time: the clock that StandInEngine.Frame advances.
namespace UnityEngine {
    public static class Time {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static double realtimeSinceStartupAsDouble { get; private set; }
        internal static void Reset() { time = deltaTime = unscaledTime = unscaledDeltaTime = 0f; frameCount = 0; realtimeSinceStartupAsDouble = 0; }
        /// <summary>
        /// This stub has no time scale: deltaTime always equals unscaledDeltaTime, and
        /// realtimeSinceStartupAsDouble advances by dt, not by wall-clock time. In Unity, timeScale
        /// scales deltaTime.
        /// </summary>
        internal static void Advance(float dt) {
            deltaTime = unscaledDeltaTime = dt; time += dt; unscaledTime += dt; realtimeSinceStartupAsDouble += dt; frameCount++;
        }
    }
}
