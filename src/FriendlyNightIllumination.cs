using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pritanor {
    /// <summary>
    /// Torches, light pools and holy-blade glows that light the defenders at night. Every fifth wave
    /// is fought at night and the wave before it at dusk; the darkness eases in and out over two
    /// seconds. Each frame the presentation adds the frame's torch lights and ground pools; the point
    /// lights nearest the camera are picked, and Draw submits the pools as instanced ground discs
    /// that carry those lights.
    /// </summary>
    public sealed class FriendlyNightIllumination {
        const int MaxPointLights = 8;
        static readonly int PoolId = Shader.PropertyToID("_PoolStrength");
        static readonly int PointLightsId = Shader.PropertyToID("_PointLights");
        static readonly int PointLightCountId = Shader.PropertyToID("_PointLightCount");

        struct LightSource { public Vector3 Position; public int Id; public float Strength; public bool Torch; }

        readonly List<Matrix4x4> pools = new List<Matrix4x4>(192);
        readonly List<Vector4> poolStrengths = new List<Vector4>(192);
        readonly List<LightSource> lights = new List<LightSource>(192);
        readonly Vector4[] pointLights = new Vector4[MaxPointLights];
        readonly Matrix4x4[] buffer = new Matrix4x4[1023];
        readonly Vector4[] strengthBuffer = new Vector4[1023];
        readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        readonly System.Comparison<LightSource> nearestFirst;
        Vector3 eye;
        Mesh disc;
        Material material;

        public FriendlyNightIllumination() {
            nearestFirst = (a, b) => (a.Position - eye).sqrMagnitude.CompareTo((b.Position - eye).sqrMagnitude);
        }

        /// <summary>How dark the valley is, 0 by day to 1 at night; the defenders' own glow follows it.</summary>
        public float Strength { get; private set; }
        /// <summary>Torches are lit once dusk has passed a quarter of the way to night.</summary>
        public float TorchStrength => Mathf.Clamp01((Strength - .25f) / .75f);
        /// <summary>The light pools added this frame; Draw submits one instance each.</summary>
        public int Count => pools.Count;
        public int ActivePointLights { get; private set; }

        public void BeginFrame(int wave, float dt) {
            float night = wave % 5 == 0 ? 1f : wave % 5 == 4 ? .5f : 0f;
            Strength = Mathf.MoveTowards(Strength, night, dt * .5f);
            pools.Clear();
            poolStrengths.Clear();
            lights.Clear();
            ActivePointLights = 0;
        }

        public void AddLight(Vector3 position, int id) {
            lights.Add(new LightSource { Position = position, Id = id, Strength = TorchStrength, Torch = true });
        }

        public void AddPool(CanyonTerrain map, Vector3 position, float radius) {
            Pool(map, position, radius, TorchStrength);
        }

        /// <summary>An empowered blade lights the ground under its bearer, brightest as it ignites.</summary>
        public void AddHolyBlade(CanyonTerrain map, Vector3 from, Vector3 to, int id, float strength) {
            if (Strength <= .005f) return;
            float glow = Strength * (.6f + .4f * strength);
            lights.Add(new LightSource { Position = to, Id = id, Strength = glow });
            Pool(map, from, 2.2f + 1.3f * strength, glow);
        }

        void Pool(CanyonTerrain map, Vector3 position, float radius, float strength) {
            position.y = map.GroundHeight(position) + .05f;
            pools.Add(Matrix4x4.TRS(position, Quaternion.identity, new Vector3(radius, 1f, radius)));
            poolStrengths.Add(new Vector4(strength, 0f, 0f, 0f));
        }

        /// <summary>The lights nearest the camera, in front of it, become this frame's point lights.</summary>
        public void UpdatePointLights(Camera camera, float time) {
            ActivePointLights = 0;
            if (camera == null) return;
            eye = camera.transform.position;
            lights.Sort(nearestFirst);
            foreach (LightSource light in lights) {
                if (camera.WorldToViewportPoint(light.Position).z <= 0f) continue;
                float intensity = light.Strength * (light.Torch ? Flicker(light.Id, time) : 1f);
                pointLights[ActivePointLights++] = new Vector4(light.Position.x, light.Position.y, light.Position.z, intensity);
                if (ActivePointLights == MaxPointLights) break;
            }
        }

        /// <summary>Submits the pools in instanced batches of at most 1023; returns the draw calls made.</summary>
        public int Draw() {
            if (pools.Count == 0) return 0;
            if (disc == null) {
                disc = BuildDisc();
                material = new Material(Resources.Load<Material>("Art/Range")) { name = "Night light pools", color = new Color(1f, 0.72f, 0.38f, 0.35f), enableInstancing = true };
            }
            int calls = 0;
            for (int start = 0; start < pools.Count; start += 1023) {
                int count = Mathf.Min(1023, pools.Count - start);
                pools.CopyTo(start, buffer, 0, count);
                poolStrengths.CopyTo(start, strengthBuffer, 0, count);
                properties.Clear();
                properties.SetVectorArray(PoolId, strengthBuffer);
                properties.SetVectorArray(PointLightsId, pointLights);
                properties.SetFloat(PointLightCountId, ActivePointLights);
                var batch = new RenderParams(material) { matProps = properties, shadowCastingMode = ShadowCastingMode.Off, receiveShadows = false };
                Graphics.RenderMeshInstanced(in batch, disc, 0, buffer, count);
                calls++;
            }
            return calls;
        }

        /// <summary>Releases the pool mesh and material; the next Draw builds them again.</summary>
        public void Dispose() {
            if (disc != null) { if (Application.isPlaying) Object.Destroy(disc); else Object.DestroyImmediate(disc); }
            if (material != null) { if (Application.isPlaying) Object.Destroy(material); else Object.DestroyImmediate(material); }
            disc = null;
            material = null;
            pools.Clear();
            poolStrengths.Clear();
            lights.Clear();
            ActivePointLights = 0;
        }

        /// <summary>A torch's flame strength, between .64 and 1; each id flickers in its own rhythm.</summary>
        public static float Flicker(int id, float time) =>
            .82f + .1f * Mathf.Sin(time * 11f + id * 1.7f) + .08f * Mathf.Sin(time * 23f + id * .61f);

        /// <summary>A flat disc of radius 1 facing up.</summary>
        static Mesh BuildDisc() {
            const int segments = 16;
            var vertices = new List<Vector3>(segments + 1) { Vector3.zero };
            var triangles = new List<int>(segments * 3);
            for (int i = 0; i < segments; i++) {
                float angle = i * Mathf.PI * 2f / segments;
                vertices.Add(new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)));
                triangles.Add(0); triangles.Add(1 + (i + 1) % segments); triangles.Add(1 + i);
            }
            var mesh = new Mesh { name = "Night light pool" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            return mesh;
        }
    }
}
