using System;
using UnityEngine;

namespace Pritanor.Tests {
    /// <summary>A started game shared by a test class, so its valley is built once.</summary>
    public sealed class GameFixture {
        public readonly ValeguardGame Game = GameHarness.Start();
    }

    /// <summary>Plays the engine's part for tests, as the example host does.</summary>
    static class GameHarness {
        public const float Step = 1f / 30f;

        /// <summary>A fresh scene with the game root, after its first frame.</summary>
        public static ValeguardGame Start() {
            StandInEngine.Reset();
            ValeguardGame game = new GameObject("Valeguard").AddComponent<ValeguardGame>();
            StandInEngine.Frame(Step);
            return game;
        }

        public static void Frames(int count, float step = Step) { for (int i = 0; i < count; i++) StandInEngine.Frame(step); }

        /// <summary>Runs frames until the condition holds; false if it did not within maxFrames.</summary>
        public static bool RunUntil(Func<bool> condition, int maxFrames, float step = Step) {
            for (int i = 0; i < maxFrames; i++) { if (condition()) return true; StandInEngine.Frame(step); }
            return condition();
        }
    }
}
