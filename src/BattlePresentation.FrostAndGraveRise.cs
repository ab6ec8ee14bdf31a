/*
 * Draws per-frame battle visuals: projectile and burst particles for one group of enemy source
 * kinds, fear tear spirals, frost overlays on enemies, friendly members and ground patches, thrown
 * stakes and their impacts, and a staged skeleton grave-rise animation. Frost and grave rise both
 * collect and then submit. A Begin...Frame method clears per-style matrix lists and per-frame
 * counters, the Draw and Add methods append TRS matrices up to per-frame caps, and
 * DrawFrostVisuals or DrawGraveRiseVisuals submits them with Graphics.RenderMeshInstanced. Frost
 * meshes and material are built lazily on first add and freed by ReleaseFrostVisuals. Both submit
 * methods add to the shared LastDrawCalls, LastInstances and LastSubmittedTriangles counters.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattlePresentation
    {
        /// <summary>
        /// t is used as 0–1 progress. Warboss effects and the two source kinds checked next are
        /// handed to other methods. Type 0 is drawn as a projectile moving along From→To, Type 1 as
        /// a burst centred on To, and any other type draws nothing.
        /// </summary>
        private void DrawDarkArmyEffect(BattleEffect fx, float t)
        {
            if (WarbossCombatEffect(fx)) { DrawWarbossCombatEffect(fx, t); return; }
            if (fx.SourceKind == FriendlyCount + 1 || fx.SourceKind == FriendlyCount + 7) { DrawPredatorEffect(fx, t); return; }

            bool deathKnight = fx.SourceKind == FriendlyCount + 19;
            bool brood = fx.SourceKind == FriendlyCount + 6;
            if (fx.Type == 0)
            {
                Vector3 point = Vector3.Lerp(fx.From, fx.To, t);
                if (brood)
                {
                    // sin(t·π)·3 lifts the point by 0 at both ends and by a peak of 3 units at t =
                    // 0.5, which gives an arc. The elapsed life t·MaxLife is passed on.
                    point.y += Mathf.Sin(t * Mathf.PI) * 3f;
                    DrawBroodBundle(point, 0.85f, t * fx.MaxLife);
                }
                else if (deathKnight && fx.SequenceIndex == 2)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        // Each of the four particles lags the one before it by 0.055 of progress
                        // and is 13% smaller. At t = 0.1 the last one (i = 3) clamps to 0 and sits
                        // at From, with scale 0.08·0.61 ≈ 0.049.
                        float segment = Mathf.Clamp01(t - i * 0.055f);
                        Particle(i == 0 ? 13 : 9, Vector3.Lerp(fx.From, fx.To, segment) + Vector3.up * Mathf.Sin(segment * Mathf.PI) * 0.4f, Vector3.one * (0.08f * (1f - i * 0.13f)));
                    }
                }
                else
                {
                    // normalized gives a zero vector when From equals To, which is why the
                    // rotation below falls back to identity.
                    Vector3 direction = (fx.To - fx.From).normalized;
                    // Keep the long axis in the rocket's forward +Z axis.
                    Quaternion bodyRotation = direction.sqrMagnitude > 0.001f ? Quaternion.LookRotation(direction) : Quaternion.identity;
                    Particle(9, point, Vector3.one * 0.52f, bodyRotation);
                    // These offsets are in the body's local frame, so rotating them by
                    // bodyRotation keeps the parts placed along the direction of travel.
                    Particle(12, point + bodyRotation * new Vector3(0f, 0f, 0.24f), new Vector3(0.3f, 0.32f, 0.2f), bodyRotation);
                    for (int side = -1; side <= 1; side += 2)
                        Particle(11, point + bodyRotation * new Vector3(side * 0.08f, 0.05f, 0.355f), new Vector3(0.07f, 0.09f, 0.045f), bodyRotation);
                    for (int trailing = 1; trailing < 8; trailing++)
                    {
                        // Seven trail samples sit 0.026 of progress apart and clamp at 0, so early
                        // in flight they bunch at From. The wobble below moves them up to 0.12
                        // across the travel axis (local X and Y) only.
                        float previous = Mathf.Max(0f, t - trailing * 0.026f);
                        Vector3 trailingPoint = Vector3.Lerp(fx.From, fx.To, previous) + bodyRotation * new Vector3(Mathf.Sin(t * 18f + trailing) * 0.12f, Mathf.Cos(t * 16f + trailing) * 0.12f, 0f);
                        Particle(trailing % 3 == 0 ? 13 : 9, trailingPoint, Vector3.one * (0.27f * (1f - trailing / 9f)));
                    }
                }
                return;
            }
            if (fx.Type != 1) return;

            int fireball = deathKnight ? 9 : 13;
            const int count = 16;
            for (int i = 0; i < count; i++)
            {
                // 2.39996 rad is the golden angle (≈137.5°), so the 16 particles spread evenly
                // around the ring without lining up in spokes.
                float angle = i * 2.39996f;
                // The ring radius grows linearly from 0 to fx.Size at t = 1. Height then arcs with
                // sin(t·π), peaking at 0.3 for i % 4 == 0 and 0.72 for i % 4 == 3.
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * fx.Size * t;
                offset.y = Mathf.Sin(t * Mathf.PI) * (0.3f + i % 4 * 0.14f);
                // Particle size falls from 0.175 at t = 0 to 0.025 at t = 1.
                Particle(fireball, fx.To + offset, Vector3.one * (0.15f * (1f - t) + 0.025f), Quaternion.Euler(t * 300f, i * 30f, 20f));
            }
            // Death-knight bursts get no ground marker, and the others drop it for the last 20% of
            // the effect.
            if (!deathKnight && t < 0.8f) GroundThreat(fx.To, fx.Size, 13, 16);
        }

        private void DrawFear(MemberCombatState member, Vector3 point, float scale, float elapsed)
        {
            // Parasite acid is drawn for every member, whether or not fear is active.
            DrawParasiteAcid(member, point, scale, elapsed);
            if (member.FearUntil <= elapsed) return;
            // A stylised, high-contrast spiral of tears above the knight's head.
            Vector3 head = point + Vector3.up * 2.25f * scale;
            for (int i = 0; i < 3; i++)
            {
                // Three particles 120° apart orbit the head at radius 0.27 and 4 rad/s. Using
                // sin(2θ) makes each one bob twice per orbit.
                float theta = elapsed * 4f + i * Mathf.PI * 2f / 3f;
                Particle(9, head + new Vector3(Mathf.Cos(theta) * 0.27f, Mathf.Sin(theta * 2f) * 0.07f, Mathf.Sin(theta) * 0.27f), new Vector3(0.09f, 0.18f, 0.07f));
            }
        }

        // Ice draws its own crystalline geometry instead of tinting the enemy model.
        public int LastFrostEnemies { get; private set; }
        public int LastFrostFriendlies { get; private set; }
        public int LastFrostGroundAreas { get; private set; }

        /// <summary>
        /// Must run once per frame before any frost is added. Otherwise the caps stay used up and
        /// the instance lists keep growing between frames.
        /// </summary>
        private void BeginFrostFrame()
        {
            LastFrostEnemies = LastFrostFriendlies = LastFrostGroundAreas = 0;
            for (int i = 0; i < frostInstances.Length; i++) frostInstances[i].Clear();
        }

        private void DrawEnemyFrost(EnemyState enemy, Vector3 shown, float scale, float elapsed)
        {
            // An enemy gets an overlay only while alive, above ground, still slowed, under the
            // per-frame cap, and Visible within a 3-unit margin.
            if (!enemy.Alive || enemy.Burrowed || enemy.SlowUntil <= elapsed || LastFrostEnemies >= MaxFrostStatusEnemies || !Visible(shown, 3f)) return;
            LastFrostEnemies++;
            // Style 1 (deep) is chosen for a slow fraction of 0.6 or more, or while stunned;
            // otherwise style 0.
            bool deep = enemy.SlowFraction >= 0.6f || enemy.StunnedUntil > elapsed;
            // The overlay shrinks over the last 0.4 s of the slow. With 0.2 s left, fill = 0.5 and
            // the size factor is Lerp(0.64, 1, 0.5) = 0.82. With scale 1 the base size is 0.84,
            // clamped to 0.46–1.6.
            float fill = Mathf.Clamp01((enemy.SlowUntil - elapsed) / 0.4f);
            float size = Mathf.Clamp(scale * 0.84f, 0.46f, 1.6f) * Mathf.Lerp(0.64f, 1f, fill);
            // Yaw of Id·137.508 mod 360 gives each enemy a fixed, well-spread rotation, so nearby
            // overlays don't match. Id 2 gives 275.016°.
            AddFrost(deep ? 1 : 0, shown + Vector3.up * 0.075f, Quaternion.Euler(0f, enemy.Id * 137.508f % 360f, 0f), new Vector3(size, size, size));
        }

        private void DrawFriendlyFrost(MemberCombatState member, Vector3 point, float scale)
        {
            if (!member.Alive || !member.FrozenForWave || LastFrostFriendlies >= MaxFrostStatusFriendlies || !Visible(point, 3f)) return;
            LastFrostFriendlies++;
            // Friendly frost always uses the deep style, is stretched 1.45× in height, and lasts
            // as long as FrozenForWave is set.
            AddFrost(1, point + Vector3.up * 0.075f, Quaternion.Euler(0f, member.Id * 137.508f % 360f, 0f), new Vector3(scale, scale * 1.45f, scale));
        }

        private void DrawFrozenGround(FrozenArea patch, CanyonTerrain map)
        {
            // A patch must pass both the view check and the fog-of-war check.
            if (LastFrostGroundAreas >= MaxFrostGroundAreas || !Visible(patch.Center, patch.HalfExtents.magnitude + 1f) || !FogOfWarPresentation.IsVisible(patch.Center)) return;
            LastFrostGroundAreas++;
            // Lays a 3×3 grid of tiles at ±0.63 of the half extents. Each tile is 0.34 of the half
            // extents, and its yaw varies with the source enemy and grid cell.
            for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                {
                    Vector3 point = patch.Center + new Vector3(x * patch.HalfExtents.x * 0.63f, 0f, z * patch.HalfExtents.z * 0.63f);
                    // Each tile snaps to the terrain under it, plus 0.085 to lift it just above
                    // the ground.
                    point.y = map.GroundHeight(point) + 0.085f;
                    AddFrost(2, point, Quaternion.Euler(0f, patch.SourceEnemy * 17 + x * 43 + z * 71, 0f), new Vector3(patch.HalfExtents.x * 0.34f, 1f, patch.HalfExtents.z * 0.34f));
                }
        }

        /// <summary>
        /// style indexes frostInstances and frostMeshes: 0, 1 or 2, matching BuildFrostMesh.
        /// EnsureFrostVisuals runs on every add, so meshes exist by the time DrawFrostVisuals runs.
        /// </summary>
        private void AddFrost(int style, Vector3 point, Quaternion rotation, Vector3 scale)
        {
            EnsureFrostVisuals();
            frostInstances[style].Add(Matrix4x4.TRS(point, rotation, scale));
        }

        private void DrawFrostVisuals()
        {
            // frostMeshes is still null if nothing has been added since the last release, so there
            // is nothing to draw.
            if (frostMeshes == null) return;
            for (int style = 0; style < frostInstances.Length; style++)
            {
                List<Matrix4x4> all = frostInstances[style];
                // Each style's list is sent in chunks of at most 1023 through buffer. For example,
                // 2500 matrices become draws of 1023, 1023 and 454.
                for (int offset = 0; offset < all.Count; offset += 1023)
                {
                    int count = Mathf.Min(1023, all.Count - offset);
                    all.CopyTo(offset, buffer, 0, count);
                    var batch = new RenderParams(frostMaterial) { shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off, receiveShadows = false };
                    Graphics.RenderMeshInstanced(in batch, frostMeshes[style], 0, buffer, count);
                    // Submitted triangles are the index count / 3 times the instance count,
                    // widened to long to avoid overflow.
                    LastInstances += count; LastDrawCalls++; LastSubmittedTriangles += (long)frostMeshes[style].GetIndexCount(0) / 3L * count;
                }
            }
        }

        private void EnsureFrostVisuals()
        {
            if (frostMeshes != null) return;
            // Instancing is enabled on the material because the frost is drawn with
            // RenderMeshInstanced.
            frostMaterial = new Material(Resources.Load<Shader>("Art/FrostStatus")) { name = "Instanced rime and ice facets", enableInstancing = true };
            frostMeshes = new[] { BuildFrostMesh(0), BuildFrostMesh(1), BuildFrostMesh(2) };
        }

        private void ReleaseFrostVisuals()
        {
            // Destroy works only in play mode, so DestroyImmediate is used in the editor. Setting
            // both fields to null afterwards lets EnsureFrostVisuals build them again.
            if (frostMeshes != null) foreach (var mesh in frostMeshes) if (Application.isPlaying) Object.Destroy(mesh); else Object.DestroyImmediate(mesh);
            if (frostMaterial != null) if (Application.isPlaying) Object.Destroy(frostMaterial); else Object.DestroyImmediate(frostMaterial);
            frostMeshes = null; frostMaterial = null;
        }

        /// <summary>
        /// Every triangle gets its own three vertices, so each face keeps one flat colour. The
        /// shape has six arms 60° apart, alternating 0.88 and 1.02 long. Each arm has a main vein,
        /// two side branches, a spur and a knot.
        /// </summary>
        private static Mesh BuildFrostMesh(int style)
        {
            var vertices = new List<Vector3>(384); var colors = new List<Color>(384); var indices = new List<int>(576);
            Color edge = new Color(0.61f, 0.83f, 0.89f, 1f), core = new Color(0.2f, 0.46f, 0.58f, 1f), tip = new Color(0.83f, 0.95f, 1f, 1f);
            void Triangle(Vector3 a, Vector3 b, Vector3 c, Color color)
            {
                int i = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                colors.Add(color); colors.Add(color); colors.Add(color);
                indices.Add(i); indices.Add(i + 1); indices.Add(i + 2);
            }
            void Vein(Vector3 a, Vector3 b, float width, Color color)
            {
                // side is perpendicular to the vein in the XZ plane. Two triangles then make a
                // flat strip of full width 2·width.
                Vector3 side = Vector3.Cross(Vector3.up, b - a).normalized * width;
                Triangle(a - side, a + side, b + side, color); Triangle(a - side, b + side, b - side, color);
            }
            void Crystal(Vector3 center, float width, float height, float angle)
            {
                // Each crystal is a four-faced pyramid on a square base raised 0.025. Its tip is
                // shifted sideways by 20% of its height, so it leans, and each face gets a
                // different colour.
                Vector3 tip3 = center + new Vector3(Mathf.Cos(angle) * height * 0.2f, height, Mathf.Sin(angle) * height * 0.2f);
                for (int face = 0; face < 4; face++)
                {
                    float a0 = angle + face * Mathf.PI * 0.5f, a1 = a0 + Mathf.PI * 0.5f;
                    Vector3 b0 = center + new Vector3(Mathf.Cos(a0) * width, 0.025f, Mathf.Sin(a0) * width), b1 = center + new Vector3(Mathf.Cos(a1) * width, 0.025f, Mathf.Sin(a1) * width);
                    Triangle(b0, tip3, b1, face == 0 ? tip : face == 1 ? edge : face == 2 ? core : Color.Lerp(core, edge, 0.55f));
                }
            }
            for (int i = 0; i < 6; i++)
            {
                float angle = i * Mathf.PI / 3f; Vector3 d = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)), side = Vector3.Cross(Vector3.up, d);
                float length = i % 2 == 0 ? 0.88f : 1.02f;
                Vein(d * 0.23f, d * length, style == 2 ? 0.025f : 0.022f, edge);
                for (int branch = -1; branch <= 1; branch += 2) Vein(d * 0.61f, d * 0.42f + side * 0.19f * branch, 0.015f, tip);
                Vein(d * 0.83f, d * 0.73f + side * 0.13f, 0.013f, edge);
                // && binds tighter than ||, so this means style 1 on every arm, or style 0 on even
                // arms only. Heights are scaled by 1, 1.18 or 1.36 as i % 3 runs 0–2.
                if (style == 1 || style == 0 && i % 2 == 0) Crystal(d * (i % 2 == 0 ? 0.62f : 0.8f), style == 1 ? 0.13f : 0.08f, (style == 1 ? 0.4f : 0.17f) * (1 + i % 3 * 0.18f), angle);
                if (style == 2) Crystal(d * 0.74f, 0.085f, 0.13f + i % 2 * 0.07f, angle);
                Vector3 knot = d * (0.94f + i % 2 * 0.12f) + side * 0.12f;
                Triangle(knot - side * 0.07f, knot + d * 0.12f, knot + side * 0.055f, Color.Lerp(core, edge, 0.65f));
            }
            var mesh = new Mesh { name = style == 1 ? "Deep frost crystals" : style == 0 ? "Chilled rime" : "Fractured ground frost" };
            mesh.SetVertices(vertices); mesh.SetColors(colors); mesh.SetTriangles(indices, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }

        private void DrawGarrisonStake(BattleEffect effect, float t)
        {
            Vector3 travel = effect.To - effect.From;
            // The identity fallback avoids LookRotation on a near-zero travel vector.
            Quaternion heading = travel.sqrMagnitude > 0.001f ? Quaternion.LookRotation(travel) : Quaternion.identity;
            Vector3 point = Vector3.Lerp(effect.From, effect.To, t);
            Particle(7, point, new Vector3(0.15f, 0.15f, 1.65f), heading);
            Particle(11, point + heading * Vector3.forward * 0.63f, new Vector3(0.24f, 0.24f, 0.19f), heading);
            // The extra 45° roll turns this piece diagonally relative to the others.
            Particle(8, point + heading * Vector3.forward * 0.96f, new Vector3(0.27f, 0.27f, 0.6f), heading * Quaternion.Euler(0f, 0f, 45f));
            for (int i = 0; i < 4; i++)
            {
                // Four pieces 90° apart around the forward axis, 0.64 behind the point.
                Quaternion spoke = heading * Quaternion.Euler(0f, 0f, i * 90);
                Particle(12, point - heading * Vector3.forward * 0.64f + spoke * Vector3.up * 0.12f, new Vector3(0.045f, 0.3f, 0.42f), spoke);
            }
        }

        private void DrawGarrisonStakeImpact(BattleEffect effect, float t)
        {
            // Dropping y keeps the heading horizontal, so the spray fans out level whatever the
            // throw angle.
            Vector3 outward = effect.To - effect.From; outward.y = 0f;
            Quaternion heading = outward.sqrMagnitude > 0.001f ? Quaternion.LookRotation(outward) : Quaternion.identity;
            float fade = 1f - t;
            for (int i = 0; i < 10; i++)
            {
                float angle = i * 2.4f;
                Vector3 direction = heading * new Vector3(Mathf.Sin(angle), Mathf.Cos(angle) * 0.55f, 0.5f + i * 0.05f);
                // Fragments move outward by 0.12 + 1.4t and fall by 0.65t², so they curve
                // downward. They also shrink with fade.
                Vector3 point = effect.To + direction * (0.12f + t * 1.4f) - Vector3.up * t * t * 0.65f;
                Particle(i % 3 == 0 ? 8 : 7, point, new Vector3(0.09f, 0.065f, 0.23f) * fade, heading * Quaternion.Euler(i * 31f, t * 480f, i * 47f));
            }
            for (int i = 0; i < 4; i++)
                Particle(6, effect.To + heading * new Vector3((i - 1.5f) * t * 0.24f, t * 0.35f, 0.2f + t * 0.5f), Vector3.one * (0.18f + t * 0.3f) * fade);
            // A flash during the first 22% shrinks linearly from 0.32 to 0.
            if (t < 0.22f) Particle(12, effect.To, Vector3.one * 0.32f * (1f - t / 0.22f));
        }

        public int LastDetailedGraveRises { get; private set; }

        /// <summary>
        /// Must run each frame before DrawGraveEmergence. It clears the matching part and rank
        /// lists so they stay the same length.
        /// </summary>
        private void BeginGraveRiseFrame()
        {
            LastDetailedGraveRises = 0;
            foreach (var list in graveParts) list.Clear();
            foreach (var list in graveRanks) list.Clear();
        }

        /// <summary>
        /// Returns false when no grave-rise visuals were drawn for this enemy, and true otherwise.
        /// The check that GraveRiseUntil is after GraveRiseStartedAt keeps total positive for the
        /// division below.
        /// </summary>
        private bool DrawGraveEmergence(EnemyState enemy, float scale, float elapsed)
        {
            if (!enemy.Alive || enemy.Kind != EnemyKind.Skeleton || enemy.GraveRiseUntil <= elapsed ||
                enemy.GraveRiseUntil <= enemy.GraveRiseStartedAt) return false;
            float total = enemy.GraveRiseUntil - enemy.GraveRiseStartedAt;
            float t = Mathf.Clamp01((elapsed - enemy.GraveRiseStartedAt) / total);
            Vector3 point = enemy.GraveRisePosition;
            Quaternion rotation = Quaternion.Euler(0f, enemy.Facing, 0f);
            // Over the detail cap, one whole model is drawn instead, rising from −1.55·scale to 0
            // as t goes 0→1.
            if (LastDetailedGraveRises >= MaxDetailedGraveRises)
            {
                AddModel(FriendlyCount + 14, enemy.Star, point + Vector3.up * Mathf.Lerp(-1.55f, 0f, t) * scale,
                    rotation, scale, new Vector4(0f, 0f, 0f, 1f), default(Vector4), true);
                return true;
            }
            LastDetailedGraveRises++;
            EnsureGraveRiseMeshes();
            // Star 1 maps to rank 0, star 2 to rank 1, star 3 or more to rank 2, and anything
            // below 1 to rank 0. The rank picks graveMaterials.
            int rank = Mathf.Clamp(enemy.Star - 1, 0, 2);
            Matrix4x4 root = Matrix4x4.TRS(point, rotation, Vector3.one * scale);
            // Smoothstep over a window: 0 before from and 1 after to. For example, Lift(0.19,
            // 0.96, 0.575) = 0.5.
            static float Lift(float from, float to, float value) =>
                Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(from, to, value));
            float emerge = Lift(0.19f, 0.96f, t);
            // Forward pitch is 18° until t = 0.22, rises to 32° by 0.58, holds until 0.66, then
            // eases back to 0 by t = 1. It is applied about a pivot 0.55 up.
            float partialEmerge = t < 0.66f
                ? Mathf.Lerp(18f, 32f, Lift(0.22f, 0.58f, t))
                : Mathf.Lerp(32f, 0f, Lift(0.66f, 1f, t));
            float rise = Mathf.Lerp(-1.34f, 0f, emerge);
            float shellStrength = Lift(0.52f, 0.98f, t);
            // sin(shell·π) peaks at 1 mid-window and is 0 again from t = 0.98, so the lean happens
            // only in the middle of the rise.
            float leanStrength = Mathf.Sin(shellStrength * Mathf.PI);
            Matrix4x4 body = root * Matrix4x4.Translate(Vector3.up * rise) *
                             Pivot(new Vector3(0f, 0.55f, 0f), Quaternion.Euler(partialEmerge, 0f, 0f));
            // Part 6 is drawn at ground level at full size for the whole rise, always with rank 0.
            AddGravePart(6, root * Matrix4x4.TRS(new Vector3(0f, 0.025f, 0f), Quaternion.identity, new Vector3(1f, 1f, 1f)), 0);

            if (t > 0.22f)
            {
                AddGravePart(0, body, rank);
                AddGravePart(3, body * Pivot(new Vector3(-0.17f, 0.42f, 0f), Quaternion.Euler(-58f * leanStrength, 0f, -5f * leanStrength)), rank);
                AddGravePart(4, body * Pivot(new Vector3(0.17f, 0.42f, 0f), Quaternion.Euler(-43f * leanStrength, 0f, 5f * leanStrength)), rank);
            }
            float stand = Lift(0.7f, 0.97f, t);
            // Parts 1 and 2 appear at t = 0.74, tilted back toward −72° and −59.8°, and straighten
            // as stand reaches 1 at t = 0.97.
            if (t >= 0.74f)
            {
                float backX = (1f - stand) * -72f;
                AddGravePart(1, body * Pivot(new Vector3(-0.28f, 1.05f, 0f), Quaternion.Euler(backX, 0f, 0f)), rank);
                AddGravePart(2, body * Pivot(new Vector3(0.28f, 1.05f, 0f), Quaternion.Euler(backX * 0.83f, 0f, 0f)), rank);
            }

            if (t < 0.74f)
            {
                float full = Lift(0f, 0.12f, t);
                float spread = Lift(0.17f, 0.42f, t);
                // vanish drops to 0 over t = 0.68–0.74. The zero-scale matrices that result are
                // then skipped by AddGravePart.
                float vanish = 1f - Lift(0.68f, 0.74f, t);
                Vector3 frontSocket = new Vector3(-0.36f, 0.045f + (1f - spread) * 0.085f, 0.58f);
                float frontPitch = Mathf.Lerp(-78f, 2f, spread);
                AddGravePart(5, root * Matrix4x4.TRS(frontSocket, Quaternion.Euler(frontPitch, -9f, 0f), Vector3.one * (full * vanish)), rank);
                if (t > 0.29f)
                {
                    float full2 = Lift(0.29f, 0.42f, t);
                    float spread2 = Lift(0.36f, 0.55f, t);
                    Vector3 backSocket = new Vector3(0.37f, 0.055f, 0.48f);
                    float backPitch = Mathf.Lerp(-68f, 0f, spread2);
                    AddGravePart(5, root * Matrix4x4.TRS(backSocket, Quaternion.Euler(backPitch, 11f, 0f), Vector3.one * (full2 * vanish)), rank);
                }
            }

            if (t < 0.54f)
            {
                for (int burst = 0; burst < 5; burst++)
                {
                    // Five bursts start 0.055 apart, and each lasts 0.24 of t. The last one runs
                    // from t = 0.22 to 0.46, so nothing is lost by stopping at 0.54.
                    float local = Mathf.Clamp01((t - burst * 0.055f) / 0.24f);
                    if (local <= 0f || local >= 1f) continue;
                    Vector3 ash = new Vector3(Mathf.Sin(burst * 2.4f) * (0.42f + local * 0.26f), Mathf.Sin(local * Mathf.PI) * 0.26f, Mathf.Cos(burst * 2.4f) * (0.5f + local * 0.25f));
                    Particle(11, point + rotation * (ash * scale), Vector3.one * (0.07f * (1f - local) * scale), rotation * Quaternion.Euler(local * 100f, burst * 33f, 0f));
                }
            }
            return true;
        }

        /// <summary>
        /// Rotates about pivot instead of the origin. Reading right to left, it moves pivot to the
        /// origin, rotates, then moves it back.
        /// </summary>
        private static Matrix4x4 Pivot(Vector3 pivot, Quaternion rotation) =>
            Matrix4x4.Translate(pivot) * Matrix4x4.Rotate(rotation) * Matrix4x4.Translate(-pivot);

        private void AddGravePart(int part, Matrix4x4 matrix, int rank)
        {
            // Skips matrices scaled to almost nothing; for uniform scale that is below about
            // 0.00058. graveParts and graveRanks are parallel lists, so they are always added to
            // together.
            if (matrix.lossyScale.sqrMagnitude < 0.000001f) return;
            graveParts[part].Add(matrix); graveRanks[part].Add(rank);
        }

        /// <summary>
        /// Each part is split by rank: matching matrices are gathered into buffer and each
        /// non-empty pair gets one instanced draw with shadows on.
        /// </summary>
        private void DrawGraveRiseVisuals()
        {
            if (graveMeshes == null) return;
            for (int part = 0; part < graveParts.Length; part++)
                for (int rank = 0; rank < 3; rank++)
                {
                    int count = 0;
                    for (int i = 0; i < graveParts[part].Count; i++)
                        if (graveRanks[part][i] == rank) buffer[count++] = graveParts[part][i];
                    if (count == 0) continue;
                    var batch = new RenderParams(graveMaterials[rank]) { shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On, receiveShadows = true };
                    Graphics.RenderMeshInstanced(in batch, graveMeshes[part], 0, buffer, count);
                    LastDrawCalls++; LastInstances += count; LastSubmittedTriangles += (long)graveMeshes[part].GetIndexCount(0) / 3L * count;
                }
        }
    }
}
