/*
 * Draws short-lived battle effects as instanced particles: spell impacts, shadow-step bursts and
 * trails, the sapper bomb's arc and blast, and sparks on burning enemies. Each drawer turns a
 * normalized time t into positions and sizes and calls Particle, which drops degenerate or
 * off-screen instances and appends a matrix to the list for that particle group. Draw later
 * submits such lists in batches and adds to the instance, draw-call and triangle counters. The
 * file also declares small data holders for the partial class, including a mesh builder for box
 * geometry. Outside the class, serializable wave recap records carry per-commander earnings and
 * per-squad stats, with deep Copy methods and range-checking IsValid methods.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Pritanor
{
    public sealed partial class BattlePresentation
    {
        /// <summary>
        /// Shader property names are hashed to integer IDs once, in static fields, so material
        /// writes can pass IDs instead of strings.
        /// </summary>
        static readonly int MotionId = Shader.PropertyToID("_Motion");
        static readonly int OwnerId = Shader.PropertyToID("_OwnerAppearance");
        static readonly int RigId = Shader.PropertyToID("_RigInfo");
        static readonly int TorchId = Shader.PropertyToID("_FriendlyTorchStrength");
        static readonly string[] EnemyNames = { "Orc", "Wolf", "Troll", "Ram", "Skitterer", "Harpy", "HuskCarrier", "Parasite", "Phalanx", "Charger", "Wurm", "BlightHurler", "Warboss", "FrostDrake", "Skeleton", "OrcBrute", "OrcShaman", "ShadowAssassin", "IronwoodDreadnought", "DeathKnight", "SkeletonArcher", "SkeletonGiant", "OrcCatapult", "OrcAirship", "OrcWarAirship" };
        private sealed class AirshipSection
        {
            public Mesh Mesh;
            public Vector3 Center;
            public bool Balloon;
        }
        /// <summary>
        /// Debris pieces point at a shared AirshipSection for their mesh instead of owning one, so
        /// many pieces can reuse the same section data.
        /// </summary>
        private sealed class AirshipDebris
        {
            public AirshipSection Section;
            public Vector3 Position;
            public Vector3 Velocity;
            public Vector3 Spin;
            public Quaternion Rotation;
            public int Bounces;
        }
        private sealed class AirshipCrash
        {
            public int Model;
            public int Star;
            public int Seed;
            public float Born;
            public float Scale;
            public float Facing;
            public float Fall;
            public float RestSupport;
            public float LastAge;
            public Vector3 Start;
            public Vector3 End;
            public Quaternion Rest;
            public List<AirshipDebris> Debris;
        }
        /// <summary>
        /// Contacts and Ready are parallel fixed arrays of 32 created with the layout, so valid
        /// slot indexes run from 0 to 31.
        /// </summary>
        private sealed class BodyArrowLayout
        {
            public Vector3[] Vertices;
            public Vector2[] Groups;
            public int[] Triangles;
            public Bounds Torso;
            public bool AuthoredTorso;
            public readonly Vector3[] Contacts = new Vector3[32];
            public readonly bool[] Ready = new bool[32];
        }
        struct GraveVertex
        {
            public Vector3 Position;
            public Vector2 Uv;
            public GraveVertex(Vector3 position, Vector2 uv)
            {
                Position = position;
                Uv = uv;
            }
        }
        /// <summary>
        /// Collects unindexed triangles: every triangle appends three new vertices and shares none.
        /// As a result, RecalculateNormals in Create gives each face its own flat normal. Create
        /// does not clear the lists, so a second call would include all earlier geometry again.
        /// </summary>
        private sealed class GraveGeometry
        {
            readonly List<Vector3> positions = new List<Vector3>();
            readonly List<Vector2> uvs = new List<Vector2>();
            readonly List<int> triangles = new List<int>();
            public void Triangle(Vector3 a, Vector3 b, Vector3 c, Vector2 uvA, Vector2 uvB, Vector2 uvC)
            {
                // The index of the first new vertex is read before the adds, so the three triangle
                // indexes point at the vertices about to be appended.
                int i = positions.Count;
                positions.Add(a); positions.Add(b); positions.Add(c);
                uvs.Add(uvA); uvs.Add(uvB); uvs.Add(uvC);
                triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2);
            }
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, int palette)
            {
                // Every vertex of a quad samples the centre of one of 32 texture columns. For
                // example, palette 3 gives u = 3.5/32 ≈ .109. Palettes outside 0..31 give u
                // outside 0..1.
                Vector2 uv = new Vector2((palette + .5f) / 32f, .5f);
                Triangle(a, b, c, uv, uv, uv);
                // The quad is split along the a–c diagonal, so a, b, c, d must go around the face
                // in one consistent order for both halves to face the same way.
                Triangle(a, c, d, uv, uv, uv);
            }
            public void Box(Vector3 center, Vector3 size, int palette, float yaw = 0f)
            {
                Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
                // Corner signs of ±1 are scaled by size and halved, then turned by yaw about Y and
                // offset by center. For example, size (2,4,2) and corner (1,1,1) give (1,2,1)
                // before rotation.
                Vector3 P(float x, float y, float z) => center + turn * Vector3.Scale(new Vector3(x, y, z), size) * .5f;
                // Six faces of four corners each make 12 triangles, or 36 vertices, per box.
                Quad(P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1), P(1, -1, -1), palette);
                Quad(P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), P(-1, -1, 1), palette);
                Quad(P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), P(-1, -1, -1), palette);
                Quad(P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), P(1, -1, 1), palette);
                Quad(P(-1, 1, -1), P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1), palette);
                Quad(P(-1, -1, 1), P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), palette);
            }
            public Mesh Create(string label)
            {
                Mesh m = new Mesh(); m.name = label;
                m.SetVertices(positions); m.SetTriangles(triangles, 0); m.SetUVs(0, uvs);
                m.RecalculateNormals(); m.RecalculateBounds(); return m;
            }
        }
        public struct AirshipFragmentDraw
        {
            public Mesh Mesh;
            public Matrix4x4 Matrix;
            public int Star;
        }
        struct DownedPose
        {
            public Vector3 Position;
            public float Time;
            public float Facing;
        }
        struct GyrocopterCrash
        {
            public Vector3 StartCenter;
            public Vector3 EndCenter;
            public Vector3 ImpactCenter;
            public Quaternion ImpactRotation;
            public float Facing;
            public float Sign;
            public float ImpactAge;
        }
        struct MotionTrack
        {
            public Vector3 Position;
            public float MovingUntil;
            public float Blend;
            public float Health;
            public float HurtUntil;
            public float LastDamage;
        }
        /// <summary>
        /// Returns true when this effect was drawn here and false when the caller must handle it
        /// itself.
        /// </summary>
        bool DrawSpellImpact(BattleEffect effect, float t)
        {
            // This source kind and sequence pairing is tested before the friendly-range check and
            // goes to its own drawer.
            if (effect.SourceKind == (int)UnitKind.Arbalest && effect.SequenceIndex == 92) { DrawGarrisonStakeImpact(effect, t); return true; }
            // Source kinds outside the friendly range are not handled here, which also keeps the
            // UnitKind cast below in range.
            if (effect.SourceKind < 0 || effect.SourceKind >= FriendlyCount) return false;
            var kind = (UnitKind)effect.SourceKind;
            if (kind == UnitKind.WindrunnerSentinel && effect.IsAbility)
            {
                // Eighteen blades are spaced 2.4 radians apart and fan out to effect.Size at t =
                // 1. Their height follows sin(tπ) and peaks at 1.0 when t = .5.
                for (int i = 0; i < 18; i++)
                {
                    float angle = i * 2.4f;
                    Vector3 p = effect.To + new Vector3(Mathf.Cos(angle) * effect.Size * t, .2f + Mathf.Sin(t * Mathf.PI) * .8f, Mathf.Sin(angle) * effect.Size * t);
                    Particle(i % 3 == 0 ? 12 : 4, p, new Vector3(.07f, .12f, .42f) * (1f - t), Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 30f));
                }
                return true;
            }
            // Only these four kinds fall through; every other friendly kind returns false.
            if (kind != UnitKind.FrostMage && kind != UnitKind.Alchemist && kind != UnitKind.Geomancer && kind != UnitKind.AetherColossus) return false;
            // The radius is kept at no less than .7, so a zero or small Size still shows a visible
            // ring.
            Vector3 center = effect.To; float radius = Mathf.Max(.7f, effect.Size), fade = 1f - t;
            if (kind == UnitKind.Geomancer)
            {
                // Head 0 sits at the centre with no spread and a taller peak: 2.7 against 1.7. At
                // t = .5, its column of height 2.7 is centred at 1.35.
                for (int head = 0; head < 5; head++)
                {
                    float angle = head * 2.4f, spread = head == 0 ? 0f : radius * .5f;
                    float age = Mathf.Sin(t * Mathf.PI) * (head == 0 ? 2.7f : 1.7f);
                    Vector3 p = center + new Vector3(Mathf.Cos(angle) * spread, age * .5f, Mathf.Sin(angle) * spread);
                    Particle(6, p, new Vector3(.42f, age, .48f), Quaternion.Euler(0f, head * 42f, 5f));
                    Particle(4, p + Vector3.up * age * .36f, new Vector3(.45f, .07f, .5f), Quaternion.Euler(0f, head * 42f, 5f));
                }
                return true;
            }
            // Geomancer has already returned, so the last option only serves AetherColossus.
            // FrostMage's main particle picks its own group, but its ability ring still uses this
            // value.
            int blast = kind == UnitKind.Alchemist ? 13 : kind == UnitKind.FrostMage ? 4 : 9;
            for (int i = 0; i < 12; i++)
            {
                // Twelve directions, 30 degrees apart.
                float angle = i * Mathf.PI / 6f; Vector3 direction = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                // Each particle starts .25 from the centre and reaches .25 + radius at t = 1.
                Vector3 p = center + direction * (.25f + t * radius);
                float rise = Mathf.Sin(t * Mathf.PI) * (kind == UnitKind.Alchemist ? .6f : 1.1f);
                if (kind == UnitKind.FrostMage) Particle(i % 3 == 0 ? 12 : 4, p + Vector3.up * rise, new Vector3(.1f, .32f, .1f) * fade, Quaternion.Euler(i * 17, t * 210f, 35f));
                else if (kind == UnitKind.Alchemist) Particle(blast, p + Vector3.up * rise, Vector3.one * (.15f + (i % 3) * .04f) * fade);
                else Particle(blast, p + Vector3.up * .2f, new Vector3(.22f, .09f, .36f) * fade, Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f));
                // Abilities add a second flat ring that sweeps from .6 to 1.0 of the radius.
                if (effect.IsAbility) Particle(blast, center + direction * (radius * (.6f + t * .4f)) + Vector3.up * .09f, new Vector3(.26f, .035f, .12f) * fade, Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f));
            }
            return true;
        }
        /// <summary>
        /// Follows a parabola over the straight From–To line. 4t(1−t) peaks at 1 when t = .5, so
        /// arc is the peak height. Arc is 19% of the distance, clamped to 2.7..5.6: a distance of
        /// 20 gives 3.8, and a distance of 5 gives .95, which is raised to 2.7.
        /// </summary>
        static Vector3 SapperBombPoint(BattleEffect effect, float t)
        {
            float arc = Mathf.Clamp(Vector3.Distance(effect.From, effect.To) * .19f, 2.7f, 5.6f);
            return Vector3.Lerp(effect.From, effect.To, t) + Vector3.up * (4f * t * (1f - t) * arc);
        }
        void DrawShadowStep(BattleEffect effect, float t)
        {
            t = Mathf.Clamp01(t); float fade = 1f - t;
            // Fog shadows can end their move in darkness; only visible endpoints/trails get trigger particles.
            for (int endpoint = 0; endpoint < 2; endpoint++)
            {
                Vector3 p = endpoint == 0 ? effect.From : effect.To;
                if (!FogOfWarPresentation.IsVisible(p)) continue;
                for (int i = 0; i < 8; i++)
                {
                    // The step of about 2.39996 radians (the golden angle) spreads the eight
                    // particles without lining them up. Adding .8 for the second endpoint keeps
                    // the two bursts from matching.
                    float angle = i * 2.39996f + endpoint * .8f;
                    Vector3 q = p + new Vector3(Mathf.Cos(angle) * (.13f + t * .7f), .12f + Mathf.Sin(t * Mathf.PI) * (.3f + i * .035f), Mathf.Sin(angle) * (.13f + t * .7f));
                    float s = (.16f + (i % 3) * .035f) * fade;
                    Particle(i % 3 == 0 ? 9 : 11, q, new Vector3(s, s * 1.25f, s), Quaternion.Euler(i * 17f, t * 160f, i * 29f));
                }
                // During the first half, three pieces at the start point shrink linearly: shell
                // goes from 1 to 0 as t goes from 0 to .5.
                if (endpoint == 0 && t < .5f)
                {
                    float shell = 1f - t * 2f;
                    Particle(11, p + Vector3.up * .98f, new Vector3(.43f, .75f, .25f) * shell, Quaternion.Euler(0f, 0f, -8f));
                    Particle(11, p + Vector3.up * 1.51f, Vector3.one * .31f * shell, Quaternion.Euler(0f, 45f, 0f));
                    Particle(9, p + new Vector3(0f, .73f, -.18f), new Vector3(.34f, .85f, .09f) * shell);
                }
            }
            Vector3 delta = effect.To - effect.From; float length = delta.magnitude;
            // Very short moves skip the trail, which also keeps LookRotation from getting a zero
            // vector.
            if (length < .01f) return;
            Quaternion forward = Quaternion.LookRotation(delta);
            for (int trail = 0; trail < 6; trail++)
            {
                // The lead point reaches To at t ≈ .417, since 1/2.4 ≈ .417. Each later trail
                // point lags by min(.06, .7/length) of the path. For a length of 20 that is .035,
                // so trail 5 lags .175.
                float back = Mathf.Clamp01(t * 2.4f) - trail * Mathf.Min(.06f, .7f / length);
                if (back < 0f) continue;
                Vector3 q = Vector3.Lerp(effect.From, effect.To, back) + Vector3.up * .75f;
                // Each trail point is tested against fog on its own, so a trail can appear only in
                // part.
                if (!FogOfWarPresentation.IsVisible(q)) continue;
                float s = (.14f - trail * .015f) * fade;
                Particle(trail % 2 == 0 ? 9 : 11, q, new Vector3(s, s * .75f, .38f) * fade, forward);
            }
        }
        void DrawSapperBomb(BattleEffect effect, float t)
        {
            t = Mathf.Clamp01(t); Vector3 bomb = SapperBombPoint(effect, t);
            float size = effect.IsAbility ? .54f : .44f;
            // Mixing in effect.Id gives each bomb its own spin phase, with no random state.
            Quaternion spin = Quaternion.Euler(t * 520f, effect.Id * 37f + t * 210f, 20f);
            Particle(11, bomb, Vector3.one * size, spin);
            Particle(8, bomb, new Vector3(size * 1.07f, size * .18f, size * 1.07f), spin);
            Particle(8, bomb, new Vector3(size * .18f, size * 1.07f, size * 1.07f), spin);
            // The fuse is placed along the bomb's rotated up axis, so it turns with the body.
            Vector3 fuse = bomb + spin * Vector3.up * size * .7f;
            Particle(6, bomb + spin * Vector3.up * size * .53f, new Vector3(.075f, .22f, .075f), spin);
            Particle(10, fuse, new Vector3(.13f, .16f, .13f), spin);
            Particle(5, fuse + Vector3.up * .1f, new Vector3(.1f, .17f, .1f), spin);
            for (int trail = 1; trail <= 8; trail++)
            {
                // Each trail point is sampled .045 earlier on the same arc. Because that lag grows
                // with trail, the first negative time ends the loop.
                float back = trail * .045f, whole = t - back;
                if (whole < 0f) break;
                Vector3 p = SapperBombPoint(effect, whole) + Vector3.up * (.1f + trail * .028f);
                // A replay-local phase nudges alternate points sideways (no Unity random stream).
                float wave = Mathf.Sin(effect.Id + trail * 2.4f + t * 24f);
                p.x += wave * .045f;
                float s = .075f + (trail % 3) * .015f;
                Particle(trail < 3 ? 5 : 11, p, Vector3.one * s, Quaternion.Euler(0f, trail * 31f, 45f));
                if (trail % 3 == 0) Particle(10, p + Vector3.up * .09f, Vector3.one * .055f);
            }
        }
        void DrawSapperImpact(BattleEffect effect, float t)
        {
            Vector3 center = effect.To; float radius = Mathf.Clamp(effect.Size, .6f, 7f), fade = 1f - t;
            // A white flash fades from 1 to 0 over the first 28% of the impact.
            float hotWhite = 1f - Mathf.Clamp01(t / .28f);
            if (hotWhite > 0f)
            {
                Particle(10, center + Vector3.up * .28f, Vector3.one * (.2f + radius * .24f) * hotWhite, Quaternion.Euler(25f, 45f, 15f));
                Particle(5, center + Vector3.up * .3f, new Vector3(1f, .6f, 1f) * (.4f + radius * .35f) * hotWhite, Quaternion.Euler(15f, t * 120f, 35f));
            }
            for (int i = 0; i < 14; i++)
            {
                float angle = i * 2.39996f; Vector3 d = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // Fragments travel .55, .68 or .81 of the radius depending on i % 3. Their rise
                // never drops below .07, so they stay above the ground even at t = 0 and t = 1.
                float travel = t * radius * (.55f + (i % 3) * .13f), rise = Mathf.Max(.07f, Mathf.Sin(t * Mathf.PI) * (i % 2 == 0 ? 1.15f : .7f));
                Vector3 p = center + d * travel + Vector3.up * rise;
                float s = (i % 3 == 0 ? .18f : .105f) * fade;
                // Groups are chosen in order: every fourth fragment uses 5, other multiples of
                // three use 8, and the rest use 6.
                Particle(i % 4 == 0 ? 5 : i % 3 == 0 ? 8 : 6, p, new Vector3(s, s * .7f, s * 1.8f), Quaternion.Euler(i * 37 + t * 500, i * 19, t * 330));
            }
            // A low iron-splinter ring and four bright upward tears keep it from reading as flat sand.
            if (t < .72f)
                for (int i = 0; i < 18; i++)
                {
                    float angle = i * Mathf.PI / 9f;
                    // Ring pieces shrink to zero scale exactly at t = .72, where the enclosing
                    // check stops drawing them.
                    Particle(6, center + new Vector3(Mathf.Cos(angle) * radius * t, .055f, Mathf.Sin(angle) * radius * t), new Vector3(.16f, .025f, .34f) * (1f - t / .72f), Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f));
                }
            for (int i = 0; i < 4; i++) { float angle = i * Mathf.PI * .5f; Particle(11, center + new Vector3(Mathf.Cos(angle) * t * .7f, .3f + t * .9f, Mathf.Sin(angle) * t * .7f), Vector3.one * (.12f + Mathf.Sin(t * Mathf.PI) * .2f) * fade, Quaternion.Euler(15f, angle * Mathf.Rad2Deg, 30f)); }
        }
        void DrawBurns(BattleSimulation battle, Camera camera)
        {
            // Counts burners decorated this frame against MaxBurnVisualEnemies.
            int budget = 0;
            foreach (var enemy in battle.Enemies)
                if (enemy.Alive && !enemy.Burrowed && !(enemy.BurnUntil <= battle.Elapsed) && FogOfWarPresentation.IsVisible(enemy.Position))
                {
                    // Off-screen burners are skipped and the number decorated per frame is capped to keep UI time bounded.
                    if (camera != null)
                    {
                        // With no camera there is no screen culling. Otherwise, points behind the
                        // camera (z < 0) or more than 10% outside the viewport are skipped.
                        Vector3 viewport = camera.WorldToViewportPoint(enemy.Position);
                        if (viewport.z < 0f || viewport.x < -.1f || viewport.x > 1.1f || viewport.y < -.1f || viewport.y > 1.1f) continue;
                    }
                    // Burners are counted only after the visibility and viewport filters. Once 192
                    // have been decorated, the whole pass stops for this frame.
                    if (budget++ >= MaxBurnVisualEnemies) return;
                    // ContractScale is floored at 1, so it can only enlarge the visual.
                    float visual = EnemyBodyScale(enemy.Kind) * BattleSimulation.EnemyVisualScale(enemy.Star) * Mathf.Max(1f, enemy.ContractScale);
                    // Enemy meshes are stored after the friendly ones, indexed by FriendlyCount
                    // plus the enemy kind.
                    float height = meshes[FriendlyCount + (int)enemy.Kind].bounds.size.y * visual;
                    // Sizes scale with body height. For example, height 2 gives spark size .22 and
                    // ring radius .5. Height 3 gives .33, which is clamped to .25, and ring radius
                    // .75.
                    float size = Mathf.Clamp(height * .11f, .1f, .25f), ringRadius = height * .25f;
                    // Three staggered, rotating sparks make the burn readable without altering the burn model.
                    for (int spark = 0; spark < 3; spark++)
                    {
                        // Each spark's phase loops 2.2 times per second, offset by enemy id and
                        // spark index so neighbours do not flicker in step.
                        float lifetime = Mathf.Repeat(battle.Elapsed * 2.2f + enemy.Id * .173f + spark * .31f, 1f);
                        // The three sparks sit 120 degrees apart around the body.
                        float angle = enemy.Id * .72f + spark * Mathf.PI * 2f / 3f;
                        Vector3 orbit = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                        Vector3 p = enemy.Position + orbit * ringRadius + Vector3.up * (height * (.25f + spark * .1f) + lifetime * .2f);
                        float stretched = size * (1f - lifetime * .5f);
                        Quaternion tilted = Quaternion.Euler(8f, angle * Mathf.Rad2Deg, 22f + Mathf.Sin(lifetime * Mathf.PI * 2f) * 14f);
                        Particle(5, p, new Vector3(stretched, stretched * (1.6f + lifetime), stretched), tilted);
                        Particle(10, p + orbit * stretched * .34f + Vector3.up * stretched * .53f, new Vector3(stretched * .46f, stretched * .85f, stretched * .46f), tilted);
                        // Only the middle spark adds a small rising ember.
                        if (spark == 1) Particle(5, p + Vector3.up * (.16f + lifetime * .55f), Vector3.one * .055f * (1f - lifetime * .4f));
                    }
                }
        }
        void Particle(int group, Vector3 p, Vector3 scale, Quaternion? rotation = null)
        {
            // NaN compares false against .001, so it needs its own test. Tiny or NaN scales would
            // otherwise reach the instance list.
            if (scale.x < .001f || scale.y < .001f || scale.z < .001f || float.IsNaN(scale.x + scale.y + scale.z)) return;
            // The culling radius is half the scale's length plus a 1-unit margin, so large
            // particles near the edge are kept.
            if (!Visible(p, scale.magnitude * .5f + 1f)) return;
            particles[group].Add(Matrix4x4.TRS(p, rotation ?? Quaternion.identity, scale));
        }
        void Draw(Mesh mesh, Material mat, List<Matrix4x4> instances)
        {
            // Instances are submitted in chunks of at most 1023 through the shared buffer, which
            // must hold 1023 matrices. For example, 2500 instances become 1023 + 1023 + 454: three
            // draw calls.
            for (int start = 0; start < instances.Count; start += 1023)
            {
                int count = Mathf.Min(1023, instances.Count - start);
                instances.CopyTo(start, buffer, 0, count);
                var par = new RenderParams(mat) { shadowCastingMode = ShadowCastingMode.On, receiveShadows = true };
                Graphics.RenderMeshInstanced(par, mesh, 0, buffer, count);
                LastInstances += count;
                // Triangles equal index count / 3 per instance times count. This is computed in
                // long so large batches do not overflow int.
                LastDrawCalls++; LastSubmittedTriangles += (long)mesh.GetIndexCount(0) / 3L * count;
            }
        }
    }

    [System.Serializable]
    public sealed class CommanderWaveEarnings
    {
        public int Gold;
        public int BaseGold;
        public int Interest;
        public int BountyGold;
        public int FlawlessGold;
        public int OutpostGold;
        public int Xp;
        public int OutpostXp;
        public int BossXp;
        /// <summary>
        /// −1 is the only negative value IsValid accepts here; any other value must index
        /// CouncilModel.Definitions.
        /// </summary>
        public int BossRecruit = -1;
        /// <summary>
        /// Every field is a value type, so MemberwiseClone yields a fully independent copy.
        /// </summary>
        public CommanderWaveEarnings Copy() => (CommanderWaveEarnings)MemberwiseClone();
        public bool IsValid()
        {
            // Gold must equal the exact sum of its parts, added in long so huge values cannot wrap
            // into a match. For example, 20 + 3 + 5 + 2 + 0 requires Gold = 30. The caps apply:
            // Interest ≤ 5, FlawlessGold ≤ 3, OutpostGold ≤ 42, OutpostXp ≤ 8 and ≤ Xp, BossXp ≤
            // 16.
            return Gold >= 0 && BaseGold >= 0 && Interest >= 0 && Interest <= 5 &&
                   BountyGold >= 0 && FlawlessGold >= 0 && FlawlessGold <= 3 &&
                   OutpostGold >= 0 && OutpostGold <= 42 &&
                   (long)BaseGold + Interest + BountyGold + FlawlessGold + OutpostGold == Gold &&
                   Xp >= 0 && OutpostXp >= 0 && OutpostXp <= 8 && OutpostXp <= Xp &&
                   BossXp >= 0 && BossXp <= 16 && BossRecruit >= -1 && BossRecruit < CouncilModel.Definitions.Length;
        }
    }
    [System.Serializable]
    public sealed class SquadWaveStats
    {
        public int SquadId, Owner, Star, Kills, RestoredSoldiers;
        public UnitKind Kind;
        public float Damage, Healing, DamageTaken, ShieldAbsorbed;
        public SquadWaveStats Copy() => (SquadWaveStats)MemberwiseClone();
    }
    [System.Serializable]
    public sealed class BattleRecap
    {
        public int Wave;
        public int Kills;
        public int Leaks;
        public int SelfDestructed;
        public int ForwardBasesSecured, ForwardBasesAvailable;
        public bool Won;
        public float Duration;
        public float GateHealth;
        public string[] CommanderNames;
        public SquadWaveStats[] Squads;
        public CommanderWaveEarnings[] Earnings;
        public BattleRecap Copy()
        {
            // MemberwiseClone would share the arrays, so each array below is replaced with a new
            // one. Null arrays and null elements stay null.
            var c = (BattleRecap)MemberwiseClone();
            // A shallow array clone is enough here because string elements are immutable.
            c.CommanderNames = CommanderNames == null ? null : (string[])CommanderNames.Clone();
            if (Squads != null) { c.Squads = new SquadWaveStats[Squads.Length]; for (int i = 0; i < Squads.Length; i++) c.Squads[i] = Squads[i]?.Copy(); }
            if (Earnings != null) { c.Earnings = new CommanderWaveEarnings[Earnings.Length]; for (int i = 0; i < Earnings.Length; i++) c.Earnings[i] = Earnings[i]?.Copy(); }
            return c;
        }
        public bool IsValid()
        {
            // A recap needs a wave of 1..25, exactly four commander names and four earnings
            // entries, at most 80 squads, and secured ≤ available ≤ 6 forward bases. Finite makes
            // GateHealth fall within 0..100. The names' contents are not checked, only the array
            // length.
            if (Wave < 1 || Wave > 25 || Kills < 0 || Leaks < 0 || SelfDestructed < 0 || !Finite(Duration) || !Finite(GateHealth) || GateHealth > 100f || CommanderNames == null || CommanderNames.Length != 4 || Squads == null || Squads.Length > 80 || ForwardBasesSecured < 0 || ForwardBasesAvailable < ForwardBasesSecured || ForwardBasesAvailable > 6 || Earnings == null || Earnings.Length != 4) return false;
            foreach (var earnings in Earnings) if (earnings == null || !earnings.IsValid()) return false;
            for (int i = 0; i < Squads.Length; i++)
            {
                var s = Squads[i];
                if (s == null || s.Owner < 0 || s.Owner >= 4 || s.SquadId < 0 || s.Star < 1 || s.Star > 3 || (int)s.Kind < 0 || (int)s.Kind >= CouncilModel.Definitions.Length || s.Kills < 0 || s.RestoredSoldiers < 0 || !Finite(s.Damage) || !Finite(s.Healing) || !Finite(s.DamageTaken) || !Finite(s.ShieldAbsorbed)) return false;
                // Duplicate squad IDs are rejected by comparing with every earlier entry, which
                // was already checked to be non-null. With 80 squads this is at most 3160
                // comparisons.
                for (int j = 0; j < i; j++) if (Squads[j].SquadId == s.SquadId) return false;
            }
            return true;
        }
        /// <summary>
        /// Besides NaN and infinity, this also rejects negative values, so every float it checks
        /// must be zero or greater.
        /// </summary>
        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f;
    }
}
