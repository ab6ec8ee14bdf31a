using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pritanor {
    /// <summary>
    /// Scorch marks that artillery impacts leave on the valley floor. Each blast of a bombard cannon
    /// or mortar battery, and each impact of an enemy siege engine (siege tank, catapult, war
    /// airship), leaves a scar that follows the terrain and lasts ScarLifetime seconds of battle
    /// time. The scars are baked into one mesh, rebuilt when they change, drawn in a single call,
    /// and cleared when the wave changes or the battle clock starts over.
    /// </summary>
    public sealed class ArtilleryGroundScars {
        const int MaxScars = 96, Segments = 12;
        const float ScarLifetime = 45f;

        struct Scar { public Vector3 Center; public float Radius, Yaw, Born; }

        readonly List<Scar> scars = new List<Scar>(MaxScars);
        readonly HashSet<int> scarredEffects = new HashSet<int>();
        readonly List<Vector3> vertices = new List<Vector3>();
        readonly List<Color> colors = new List<Color>();
        readonly List<int> triangles = new List<int>();
        int wave = -1;
        float lastElapsed;
        bool dirty;
        Mesh mesh;
        Material material;

        /// <summary>The triangles of the scar mesh that Draw submits.</summary>
        public long TriangleCount { get; private set; }

        public void Update(CanyonTerrain map, int wave, float elapsed, IReadOnlyList<BattleEffect> effects, bool combat) {
            if (wave != this.wave || elapsed < lastElapsed) { Reset(); this.wave = wave; }
            lastElapsed = elapsed;
            for (int i = scars.Count - 1; i >= 0; i--)
                if (elapsed - scars[i].Born >= ScarLifetime) { scars.RemoveAt(i); dirty = true; }
            if (combat)
                foreach (BattleEffect effect in effects) {
                    if (!Artillery(effect) || !scarredEffects.Add(effect.Id)) continue;
                    // The oldest scar gives way to a new one.
                    if (scars.Count >= MaxScars) scars.RemoveAt(0);
                    scars.Add(new Scar { Center = effect.To, Radius = Mathf.Clamp(effect.Size * .55f, .8f, 4.5f),
                        Yaw = effect.Id * 137.508f, Born = elapsed - (effect.MaxLife - effect.Life) });
                    dirty = true;
                }
            if (dirty) Rebuild(map);
        }

        static bool Artillery(BattleEffect effect) {
            int enemy = effect.SourceKind - BattlePresentation.FriendlyCount;
            return effect.Type == 1 && effect.Explosion && (effect.SourceKind == (int)UnitKind.BombardCannon || effect.SourceKind == (int)UnitKind.MortarBattery ||
                enemy == (int)EnemyKind.TimberSiegeTank || enemy == (int)EnemyKind.OrcCatapult || enemy == (int)EnemyKind.OrcWarAirship);
        }

        /// <summary>Each scar is a ragged fan whose rim sits on the ground and fades out.</summary>
        void Rebuild(CanyonTerrain map) {
            dirty = false;
            vertices.Clear(); colors.Clear(); triangles.Clear();
            foreach (Scar scar in scars) {
                int center = vertices.Count;
                Vector3 point = scar.Center;
                point.y = map.GroundHeight(point) + .06f;
                vertices.Add(point);
                colors.Add(new Color(.08f, .07f, .06f, .85f));
                for (int i = 0; i < Segments; i++) {
                    float angle = (scar.Yaw + i * 360f / Segments) * Mathf.Deg2Rad;
                    float reach = scar.Radius * (.75f + .25f * Mathf.Abs(Mathf.Sin(scar.Yaw + i * 2.39996f)));
                    point = scar.Center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * reach;
                    point.y = map.GroundHeight(point) + .06f;
                    vertices.Add(point);
                    colors.Add(new Color(.2f, .17f, .14f, 0f));
                    triangles.Add(center); triangles.Add(center + 1 + (i + 1) % Segments); triangles.Add(center + 1 + i);
                }
            }
            if (mesh == null) { mesh = new Mesh { name = "Artillery ground scars" }; mesh.MarkDynamic(); }
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            TriangleCount = triangles.Count / 3;
        }

        /// <summary>Returns the draw calls made: one while any scar lies on the ground.</summary>
        public int Draw() {
            if (TriangleCount == 0) return 0;
            if (material == null) material = new Material(Resources.Load<Material>("Art/Range")) { name = "Artillery ground scars" };
            var scarParams = new RenderParams(material) { shadowCastingMode = ShadowCastingMode.Off, receiveShadows = true };
            Graphics.RenderMesh(in scarParams, mesh, 0, Matrix4x4.Translate(Vector3.zero));
            return 1;
        }

        public void Reset() {
            scars.Clear();
            scarredEffects.Clear();
            TriangleCount = 0;
            dirty = false;
        }

        /// <summary>Releases the mesh and material; the scars stay and are rebuilt on the next Update.</summary>
        public void Dispose() {
            if (mesh != null) { if (Application.isPlaying) Object.Destroy(mesh); else Object.DestroyImmediate(mesh); }
            if (material != null) { if (Application.isPlaying) Object.Destroy(material); else Object.DestroyImmediate(material); }
            mesh = null;
            material = null;
            TriangleCount = 0;
            dirty = scars.Count > 0;
        }
    }
}
