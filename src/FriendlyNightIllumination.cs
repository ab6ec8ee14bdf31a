using System;
using UnityEngine;

namespace Pritanor {
    /// <summary>Torches, light pools and holy-blade glows that light the defenders at night.</summary>
    public sealed class FriendlyNightIllumination {
        public float Strength { get; private set; }
        public float TorchStrength { get; private set; }
        public int Count { get; private set; }
        public int ActivePointLights { get; private set; }
        public void BeginFrame(int wave, float dt) { throw new NotImplementedException(); }
        public void AddLight(Vector3 position, int id) { throw new NotImplementedException(); }
        public void AddPool(CanyonTerrain map, Vector3 position, float radius) { throw new NotImplementedException(); }
        public void AddHolyBlade(CanyonTerrain map, Vector3 from, Vector3 to, int id, float strength) { throw new NotImplementedException(); }
        public void UpdatePointLights(Camera camera, float time) { throw new NotImplementedException(); }
        public int Draw() { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
        public static float Flicker(int id, float time) { throw new NotImplementedException(); }
    }
}
