/*
 * Turns airship deaths reported by the battle simulation into crash visuals. Each death becomes an
 * AirshipCrash that tilts and glides from its death point to a resting pose nearby. On reaching
 * the ground it splits into cached mesh sections that are flung outward and bounced with a small
 * fixed-step physics loop. DrawAirshipCrashes drives this every frame and clears
 * airshipFragmentDraws first, so DrawAirshipFragmentMeshes must run after it to submit that
 * frame's pieces. Crash lists, the per-model section cache and the seen-death set are shared
 * fields, reset on a new wave or a clock rewind. Damage fire on live airships and arrow pins on
 * bodies and corpses are drawn here too.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattlePresentation
    {
        /// <summary>
        /// Invoked once per crash, when its wreck first breaks apart, with the ground point under
        /// crash.End and true for the war airship model.
        /// </summary>
        public Action<Vector3, bool> AirshipGroundImpact;
        /// <summary>
        /// When a new death arrives with this many crashes active, the oldest crash (index 0) is
        /// dropped to make room.
        /// </summary>
        public const int MaxAirshipCrashes = 8;
        /// <summary>
        /// Seconds after Born at which a crash is removed; during its last second the crash shrinks
        /// linearly to nothing.
        /// </summary>
        public const float AirshipCrashLifetime = 14f;
        /// <summary>
        /// Crash time runs on its own clock: it advances by simulation time while the battle runs
        /// and by real frame time while it is paused, so wrecks keep settling on a paused battle.
        /// </summary>
        float airshipCrashClock;
        BodyArrowLayout[] bodyArrowLayouts;
        public const int MaxAcidStatusMembers = 96;
        int acidStatusMembers;
        public const int MaxDarkArmyAccents = 96;
        public const int MaxFrostStatusEnemies = 192;
        public const int MaxFrostStatusFriendlies = 192;
        public const int MaxFrostGroundAreas = 24;
        Mesh[] frostMeshes;
        Material frostMaterial;
        public const int MaxDetailedGraveRises = 32;
        Mesh[] graveMeshes;
        Material[] graveMaterials;
        public const float GyrocopterCrashFallSeconds = 1.7f;
        public const float GyrocopterCrashLifetime = 7f;
        public const int MaxGyrocopterCrashes = 32;
        public const int MaxDetailedGyrocopterCrashes = 12;
        Vector3 holyBladeCenter;
        bool holyBladeLocated;

        public const int MaxShieldArrowShaftsPerFrame = 256;
        bool shieldArrowLayoutReady;
        Bounds shieldArrowFace;
        int shieldArrowShafts;

        public const int MaxShieldwallDetails = 96;
        public const int MaxShieldwallCastCrests = 32;
        bool vanguardShieldReady;
        Bounds vanguardShieldFace;
        int shieldwallDetails, shieldwallCrests;

        /// <summary>
        /// Indexed by model: enemy models sit at FriendlyCount + (int)EnemyKind, as the crash code
        /// computes.
        /// </summary>
        readonly Mesh[] meshes;
        readonly List<Matrix4x4>[] groups;
        readonly List<Vector4>[] motionGroups;
        readonly List<Vector4>[] ownerGroups;
        readonly Vector4[] rigInfo;
        OnlineCoordinator snapshotView;
        ReplicaPresentationBuffer replicaView;
        readonly Material[] rankMaterials;
        readonly Material paletteMaterial;
        readonly Mesh cube;
        readonly Material[] particleMaterials;
        Camera viewCamera;
        bool frustumReady;
        bool fadeAllies;
        public const float AlliedOpacity = 0.38f;
        public const int MaxBurnVisualEnemies = 192;
        public const int MaxDetailedSapperEffects = 96;
        public const int MaxShadowStepEffects = 24;
        public const int MaxDetailedSiegeEffects = 96;
        public const int MaxDetailedSupportEffects = 96;
        readonly Material ghostGood, ghostBad;
        CanyonTerrain lightingTerrain;
        int enemyTorchBearers;
        public const int MaxEnemyTorchBearers = 32;
        int friendlyTorchBearers;
        public const int MaxFriendlyTorchBearers = 128;
        /// <summary>
        /// Holds the fragment draws collected by the latest DrawAirshipCrashes call; that call
        /// clears the list before refilling it.
        /// </summary>
        public IReadOnlyList<AirshipFragmentDraw> AirshipFragments => airshipFragmentDraws;
        /// <summary>
        /// Splits a model's mesh into at most 18 loose pieces and caches them per model. Triangles
        /// are sorted by centroid into a 3×3 grid over the mesh bounds in x and z, in two layers
        /// split at 46% of the height; upper-layer pieces are flagged Balloon. Each piece gets its
        /// own vertices recentred on its bounds centre, so it can be moved on its own, and grid
        /// cells with no triangles yield no piece.
        /// </summary>
        AirshipSection[] AirshipSections(int model)
        {
            if (airshipSections.TryGetValue(model, out AirshipSection[] existing)) return existing;
            Mesh source = meshes[model];
            Vector3[] vertices = source.vertices, normals = source.normals;
            Vector2[] uvs = source.uv;
            int[] triangles = source.triangles;
            Bounds b = source.bounds;
            var buckets = new List<int>[18];
            for (int i = 0; i < buckets.Length; i++) buckets[i] = new List<int>();
            // Example: bounds y from 0 to 10 puts the seam at 4.6, so a triangle whose centroid
            // sits at y 5 goes to buckets 9 to 17.
            float seam = b.min.y + b.size.y * 0.46f;
            for (int i = 0; i < triangles.Length; i += 3)
            {
                Vector3 c = (vertices[triangles[i]] + vertices[triangles[i + 1]] + vertices[triangles[i + 2]]) / 3f;
                // InverseLerp gives 0 to 1, times 3 gives column 0 to 2; the clamp keeps a
                // centroid lying exactly on max.x, which would give 3, in column 2.
                int x = Mathf.Clamp((int)(Mathf.InverseLerp(b.min.x, b.max.x, c.x) * 3), 0, 2);
                int z = Mathf.Clamp((int)(Mathf.InverseLerp(b.min.z, b.max.z, c.z) * 3), 0, 2);
                // Bucket index is x + 3z, plus 9 above the seam; for example x 2, z 1 above the
                // seam gives 14.
                List<int> bucket = buckets[x + z * 3 + (c.y > seam ? 9 : 0)];
                bucket.Add(triangles[i]); bucket.Add(triangles[i + 1]); bucket.Add(triangles[i + 2]);
            }
            var sections = new List<AirshipSection>(18);
            for (int group = 0; group < buckets.Length; group++)
            {
                List<int> bucket = buckets[group];
                if (bucket.Count == 0) continue;
                // Every triangle corner gets its own vertex, so index i simply points at position
                // i.
                var local = new Vector3[bucket.Count]; var normal = new Vector3[bucket.Count]; var uv = new Vector2[bucket.Count]; var indices = new int[bucket.Count];
                var sectionBounds = new Bounds(vertices[bucket[0]], Vector3.zero);
                foreach (int source_index in bucket) sectionBounds.Encapsulate(vertices[source_index]);
                for (int i = 0; i < bucket.Count; i++)
                {
                    int source_index = bucket[i];
                    local[i] = vertices[source_index] - sectionBounds.center; indices[i] = i;
                    // When the source's normals or uvs don't match its vertex count, up and zero
                    // are used instead.
                    normal[i] = normals.Length == vertices.Length ? normals[source_index] : Vector3.up;
                    uv[i] = uvs.Length == vertices.Length ? uvs[source_index] : Vector2.zero;
                }
                // 32-bit indices are used because unshared vertices in a large bucket can exceed
                // the 65535 a 16-bit index can address.
                var part = new Mesh { name = source.name + " broken section " + group, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, vertices = local, normals = normal, uv = uv, triangles = indices }; part.RecalculateBounds();
                // Center stays in source mesh space so BreakAirshipOnGround can place each piece
                // relative to the hull centre.
                sections.Add(new AirshipSection { Mesh = part, Center = sectionBounds.center, Balloon = group >= 9 });
            }
            AirshipSection[] result = sections.ToArray(); airshipSections.Add(model, result); return result;
        }

        /// <summary>
        /// Runs on the first frame after impact. It creates one debris entry per section at the
        /// wreck's rest pose, flings each outward from the hull centre with an upward kick, then
        /// raises AirshipGroundImpact.
        /// </summary>
        void BreakAirshipOnGround(AirshipCrash crash)
        {
            crash.Debris = new List<AirshipDebris>(18);
            int i = 0;
            foreach (AirshipSection section in AirshipSections(crash.Model))
            {
                // 2.39996 radians is the golden angle, which spreads successive fallback
                // directions evenly; the seed term varies them per crash.
                float angle = i * 2.39996f + crash.Seed * .37f;
                // Offset of the section from the mesh centre, scaled and turned into the rest
                // pose; adding it to End gives the piece's world spot.
                Vector3 originFromHull = crash.Rest * ((section.Center - meshes[crash.Model].bounds.center) * crash.Scale);
                Vector3 outward = new Vector3(originFromHull.x, 0, originFromHull.z);
                // Sections whose horizontal offset is under one unit would get an unstable
                // direction, so they use the golden-angle direction instead.
                if (outward.sqrMagnitude < 1f) outward = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
                // Speed varies by index: horizontal 4 to 8.2 and vertical 4, 6 or 8; for example i
                // = 5 gives 4 + 1×1.4 = 5.4 outward and 4 + 2×2 = 8 up.
                crash.Debris.Add(new AirshipDebris { Section = section, Position = crash.End + originFromHull,
                    Rotation = crash.Rest, Velocity = outward.normalized * (4 + i % 4 * 1.4f) + Vector3.up * (4 + i % 3 * 2),
                    Spin = new Vector3(45 + i % 4 * 31, 25 + i % 5 * 17, 60 - i % 3 * 50) });
                i++;
            }
            // The event gets the terrain height under the wreck, or 0 when there is no terrain.
            Vector3 ground = crash.End; ground.y = lightingTerrain != null ? lightingTerrain.GroundHeight(ground) : 0;
            AirshipGroundImpact?.Invoke(ground, crash.Model == FriendlyCount + (int)EnemyKind.OrcWarAirship);
        }

        /// <summary>
        /// impact is seconds since landing. Debris physics runs whether or not the crash is
        /// visible, so pieces are in the right place when it comes into view; only drawing and
        /// particles depend on visible.
        /// </summary>
        void DrawBrokenAirship(AirshipCrash crash, float impact, float delta, float fade, bool visible)
        {
            if (crash.Debris == null) BreakAirshipOnGround(crash);
            int fragmentIndex = 0;
            foreach (AirshipDebris fragment in crash.Debris)
            {
                // Balloon pieces flatten from full height to 24% over the first 2.2 s after
                // impact; hull pieces keep full height.
                float upward = fragment.Section.Balloon ? Mathf.Lerp(1f, .24f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(impact / 2.2f))) : 1f;
                Vector3 scale = new Vector3(1f, upward, 1f) * crash.Scale;
                // Frame time is capped at 0.25 s and split into 1/30 s substeps, so a long hitch
                // runs at most 8 substeps and moves pieces only 0.25 s.
                float remaining = Mathf.Min(delta, .25f);
                while (remaining > 0f)
                {
                    float dt = Mathf.Min(remaining, 1f / 30f); remaining -= dt;
                    fragment.Velocity += Vector3.down * 16f * dt;
                    fragment.Position += fragment.Velocity * dt;
                    fragment.Rotation = Quaternion.Euler(fragment.Spin * dt) * fragment.Rotation;
                    Vector3 ext = Vector3.Scale(fragment.Section.Mesh.bounds.extents, scale);
                    // Half-height of the rotated, scaled box: each axis's vertical component times
                    // its extent, summed, so the lowest corner rests just above the terrain.
                    float support = Mathf.Abs((fragment.Rotation * Vector3.right).y) * ext.x + Mathf.Abs((fragment.Rotation * Vector3.up).y) * ext.y + Mathf.Abs((fragment.Rotation * Vector3.forward).y) * ext.z;
                    float floor = (lightingTerrain != null ? lightingTerrain.GroundHeight(fragment.Position) : 0f) + support + .04f;
                    if (fragment.Position.y <= floor)
                    {
                        fragment.Position.y = floor; fragment.Bounces++;
                        // Each contact keeps 70% of horizontal speed; the first two rebound with
                        // 22% of vertical speed, the third kills vertical speed, and from the
                        // fourth the piece stops moving and spinning.
                        fragment.Velocity = new Vector3(fragment.Velocity.x * .7f, fragment.Bounces < 3 ? Mathf.Abs(fragment.Velocity.y) * .22f : 0f, fragment.Velocity.z * .7f);
                        fragment.Spin *= .45f; if (fragment.Bounces > 3) { fragment.Velocity = Vector3.zero; fragment.Spin = Vector3.zero; }
                    }
                }
                // fade shrinks every piece during the crash's last second.
                if (visible) airshipFragmentDraws.Add(new AirshipFragmentDraw { Mesh = fragment.Section.Mesh, Star = crash.Star,
                    Matrix = Matrix4x4.TRS(fragment.Position, fragment.Rotation, scale * fade) });
                // fragmentIndex advances only for visible crashes, and it is already incremented
                // when the dust loop reads it; pieces 0, 3, 6 and so on raise dust.
                if (visible && fragmentIndex++ % 3 == 0)
                {
                    Vector3 dust = fragment.Position;
                    dust.y = (lightingTerrain != null ? lightingTerrain.GroundHeight(dust) : 0f) + .25f;
                    for (int puff = 0; puff < 4; puff++)
                    {
                        // Four puffs a quarter cycle apart rise up to 1.8 units and shrink as t
                        // wraps round.
                        float t = Mathf.Repeat(impact * 1.2f + puff * .25f + fragmentIndex * .13f, 1f);
                        Particle(puff == 0 ? 10 : 5, dust + Vector3.up * (.4f + t * 1.8f), new Vector3(.65f, 1.6f, .65f) * (1f - t) * fade,
                            Quaternion.Euler(0, fragmentIndex * 35, Mathf.Sin(impact * 9f + puff) * 16f));
                    }
                }
            }
            if (!visible) return;
            Vector3 impactCenter = crash.End; impactCenter.y = (lightingTerrain != null ? lightingTerrain.GroundHeight(impactCenter) : 0f) + .14f;
            // The war airship's burst is full size; other airships get 65%.
            float impactScale = crash.Model == FriendlyCount + (int)EnemyKind.OrcWarAirship ? 1f : .65f;
            // The flash grows in base size from 8 while its multiplier falls to zero over the
            // first 0.55 s.
            float flash = Mathf.Clamp01(1f - impact / .55f);
            Particle(12, impactCenter + Vector3.up * 4f, Vector3.one * (8f + impact * 12f) * flash * impactScale, null);
            for (int spark = 0; spark < 24; spark++)
            {
                float radial = spark * 2.39996f; Vector3 direction = new Vector3(Mathf.Sin(radial), 0, Mathf.Cos(radial));
                // expand reaches 1 at 2.8 s; glow ramps up within 0.125 s and then falls as expand
                // grows; smoke reaches full at 0.9 s.
                float expand = Mathf.Clamp01(impact / 2.8f), glow = Mathf.Clamp01(impact * 8f) * (1f - expand), smoke = Mathf.Clamp01(impact / .9f);
                Vector3 p = impactCenter + direction * (3f + smoke * 8f) * impactScale + Vector3.up * (3f + smoke * (6 + spark % 4)) * impactScale;
                Particle(impact < 1.15f ? spark % 3 == 0 ? 10 : 5 : 11, p, Vector3.one * (3f + glow * 4.5f) * glow * impactScale,
                    Quaternion.Euler(spark * 37, expand * 70, 15f));
                if (impact < 1.5f)
                {
                    // The shock ring spreads to 15 units (times impactScale) over 1.5 s, hugging the
                    // terrain.
                    float ring = impact / 1.5f; Vector3 shock = impactCenter + direction * ring * 15 * impactScale;
                    shock.y = (lightingTerrain != null ? lightingTerrain.GroundHeight(shock) : 0f) + .3f;
                    Particle(spark % 3 == 0 ? 6 : 11, shock, new Vector3(2.2f, .9f, 2.2f) * (1 - ring) * impactScale, Quaternion.Euler(0, radial * Mathf.Rad2Deg, 0));
                }
                // Embers follow a parabola, height impact×(8+k) − 4×impact² floored at 0.2; for k
                // 0 at impact 1 that is 4, and they shrink away by 3 s.
                if (impact < 3f)
                {
                    Vector3 ember = impactCenter + direction * impact * (3 + spark % 5) * impactScale + Vector3.up * Mathf.Max(.2f, impact * (8 + spark % 4) - 4 * impact * impact);
                    Particle(spark % 3 == 0 ? 8 : 10, ember, Vector3.one * .22f * (1 - impact / 3) * impactScale, null);
                }
            }
            // Nine flat patches on a 3×3 grid 2.8 units apart cover the impact area and fade with
            // the crash.
            for (int cap = 0; cap < 9; cap++)
            {
                Vector3 p = impactCenter + new Vector3((cap % 3 - 1) * 2.8f, 0, (cap / 3 - 1) * 2.8f) * impactScale;
                p.y = (lightingTerrain != null ? lightingTerrain.GroundHeight(p) : 0) + .07f;
                Particle(11, p, new Vector3(3.5f, .05f, 3.5f) * impactScale * fade, Quaternion.Euler(0, cap * 23, 0));
            }
        }

        /// <summary>
        /// Submits each collected fragment as its own draw, with motion, owner and rig properties
        /// zeroed, and adds it to the frame counters. It must run after DrawAirshipCrashes in the
        /// same frame.
        /// </summary>
        void DrawAirshipFragmentMeshes()
        {
            foreach (AirshipFragmentDraw fragment in airshipFragmentDraws)
            {
                motionProperties.Clear();
                motionProperties.SetVector(MotionId, Vector4.zero);
                motionProperties.SetVector(OwnerId, Vector4.zero);
                motionProperties.SetVector(RigId, Vector4.zero);
                // The star picks the rank material: star 1 or lower uses index 0, and star 3 or
                // higher uses index 2.
                var fragmentParams = new RenderParams(rankMaterials[Mathf.Clamp(fragment.Star - 1, 0, 2)])
                {
                    matProps = motionProperties,
                    shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    receiveShadows = true
                };
                Graphics.RenderMesh(in fragmentParams, fragment.Mesh, 0, fragment.Matrix);
                LastDrawCalls++;
                LastInstances++;
                LastSubmittedTriangles += fragment.Mesh.GetIndexCount(0) / 3;
            }
        }

        /// <summary>
        /// Clears crash state and destroys every cached section mesh, so AirshipSections rebuilds
        /// them on next use.
        /// </summary>
        void ReleaseAirshipFragments()
        {
            ResetAirshipCrashes();
            foreach (AirshipSection[] sections in airshipSections.Values)
                foreach (AirshipSection section in sections)
                {
                    // Destroy is for play mode; outside play mode Unity requires DestroyImmediate.
                    if (Application.isPlaying) UnityEngine.Object.Destroy(section.Mesh); else UnityEngine.Object.DestroyImmediate(section.Mesh);
                }
            airshipSections.Clear();
        }

        
        public int AirshipCrashCount => airshipCrashes.Count;

        static bool IsAirship(EnemyKind kind) =>
            kind == EnemyKind.OrcAirship || kind == EnemyKind.OrcWarAirship;

        /// <summary>
        /// Wave −1 and clock −1 mark the tracking as empty; DrawAirshipCrashes resets again and
        /// sets both when it next sees a wave number.
        /// </summary>
        void ResetAirshipCrashes()
        {
            airshipCrashes.Clear();
            airshipFragmentDraws.Clear();
            seenAirshipDeaths.Clear();
            recentAirshipDeaths.Clear();
            airshipCrashWave = -1;
            lastAirshipSimulationClock = -1f;
            airshipCrashClock = 0f;
        }

        /// <summary>
        /// Damage is 0 at 75% health or more and reaches 1 at zero health; for example 30/100 gives
        /// (0.75 − 0.3)/0.75 = 0.6. The result is the facing yaw plus a pitch wobble of up to 3°
        /// and a roll of 3° to 7°, both times damage, rolling to a side chosen by Id parity.
        /// </summary>
        public static Quaternion AirshipBodyTurn(EnemyState ship, float facing, float clock)
        {
            float damage = Mathf.Clamp01((.75f - ship.Health / Mathf.Max(1f, ship.MaxHealth)) / .75f);
            float side = ship.Id % 2 == 0 ? 1 : -1;
            return Quaternion.Euler(0, facing, 0) * Quaternion.Euler(
                Mathf.Sin(clock * 1.7f + ship.Id) * damage * 3, 0, side * damage * (5 + Mathf.Sin(clock * 2.2f) * 2));
        }

        /// <summary>
        /// At full health the angle is clock × speed; lower health slows it to as little as 45% and
        /// adds a jitter of up to 26° at zero health.
        /// </summary>
        static float AirshipPropellerAngle(EnemyState ship, float clock, float speed)
        {
            float working = Mathf.Clamp01(ship.Health / Mathf.Max(1f, ship.MaxHealth));
            return clock * speed * Mathf.Lerp(.45f, 1, working) + Mathf.Sin(clock * 23) * (1 - working) * 26f;
        }

        /// <summary>
        /// Below 75% health one fire burns, below 50% two, below 25% three; smoke and embers join
        /// below 50%, and tumbling pieces below 25%. Mount points are in model space, turned and
        /// scaled into world space.
        /// </summary>
        void DrawAirshipDamage(EnemyState ship, Vector3 shown, Quaternion turn, float scale, float clock)
        {
            float health = ship.Health / Mathf.Max(1f, ship.MaxHealth);
            if (health >= .75f) return;
            int fires = health < .25f ? 3 : health < .5f ? 2 : 1;
            for (int fire = 0; fire < fires; fire++)
            {
                // Mounts alternate sides at x ±2.25 and step back 1.7 per fire, so z is 1.9, 0.2
                // and −1.5.
                Vector3 mount = new Vector3(fire % 2 == 0 ? 2.25f : -2.25f, 3.2f, 1.9f - fire * 1.7f);
                for (int flame = 0; flame < 7; flame++)
                {
                    // Seven flames per fire are spaced over one cycle; as age runs 0 to 1 a flame
                    // rises 6 units, trails back 1.8 and shrinks away.
                    float age = Mathf.Repeat(clock * (.42f + fire * .05f) + flame / 7f, 1);
                    Vector3 position = shown + turn * (mount + new Vector3(Mathf.Sin(flame * 2 + clock) * age * .4f, age * 6, -age * 1.8f)) * scale;
                    Particle(flame < 2 ? 6 : 11, position, Vector3.one * (.32f + age * 1.3f) * (1 - age) * scale, Quaternion.Euler(flame * 37, clock * 24, 20));
                }
                if (health < .5f)
                {
                    for (int smoke = 0; smoke < 4; smoke++)
                    {
                        float age = Mathf.Repeat(clock * 1.6f + smoke * .25f + fire * .17f, 1);
                        Vector3 position = shown + turn * (mount + new Vector3(Mathf.Sin(smoke * 3 + clock * 5) * .13f, age * 1.6f, 0)) * scale;
                        Particle(smoke == 0 ? 10 : 5, position, new Vector3(.28f * (1 - age), .7f * (1 - age), .22f * (1 - age)) * scale,
                            turn * Quaternion.Euler(0, 0, Mathf.Sin(clock * 9 + smoke) * 15));
                    }
                    float ember = Mathf.Repeat(clock * .8f + fire * .3f, 1);
                    Particle(10, shown + turn * (mount + new Vector3(.3f, ember * 3, -ember)) * scale, Vector3.one * .07f * (1 - ember) * scale, null);
                }
            }
            if (health < .25f)
            {
                for (int ring = 0; ring < 3; ring++)
                {
                    float yaw = Mathf.Repeat(clock * .22f + ring / 3f, 1);
                    Vector3 position = shown + turn * new Vector3(1.5f + yaw * .8f, 2.5f - yaw * yaw * 5, 1 - ring) * scale;
                    Particle(8, position, new Vector3(.35f, .08f, .6f) * (1 - yaw) * scale, Quaternion.Euler(yaw * 280, ring * 80, yaw * 190));
                }
            }
        }

        /// <summary>
        /// Estimates the depth of the hull's lowest point below its centre from the rotated, scaled
        /// bounding box; it is cheap but can overstate the depth.
        /// </summary>
        float AirshipSupport(int model, Quaternion turn, float scale)
        {
            Vector3 extents = meshes[model].bounds.extents * scale;
            return Mathf.Abs((turn * Vector3.right).y) * extents.x + Mathf.Abs((turn * Vector3.up).y) * extents.y + Mathf.Abs((turn * Vector3.forward).y) * extents.z;
        }

        /// <summary>
        /// Exact depth of the lowest vertex below the mesh centre under the given turn and scale.
        /// It walks every vertex, and the crash code calls it once when each crash is created.
        /// </summary>
        float AirshipMeshSupport(int model, Quaternion turn, float scale)
        {
            Mesh source = meshes[model]; Vector3 centre = source.bounds.center; float support = 0; // pivot-origin rendering
            foreach (Vector3 vertex in source.vertices) support = Mathf.Max(support, -(turn * ((vertex - centre) * scale)).y);
            return support;
        }

        /// <summary>
        /// Horizontal travel eases in and out while height follows progress squared, so the drop
        /// starts slowly and speeds up; at half of Fall the ship is halfway across but has dropped
        /// only a quarter.
        /// </summary>
        Vector3 AirshipCrashCenter(AirshipCrash crash, float age)
        {
            float linear = Mathf.Clamp01(age / crash.Fall),
                falling = Mathf.SmoothStep(0f, 1f, linear);
            Vector3 a = Vector3.Lerp(crash.Start, crash.End, falling);
            a.y = Mathf.Lerp(crash.Start.y, crash.End.y, linear * linear);
            return a;
        }

        /// <summary>
        /// Spawns crashes from new airship death effects, then ages, draws or removes each one. A
        /// new wave number, or the clock going back by more than 0.1 s, resets everything. An
        /// idleDelta of zero or more replaces Time.unscaledDeltaTime as the paused step.
        /// </summary>
        void DrawAirshipCrashes(BattleSimulation battle, float clock, float idleDelta = -1f)
        {
            airshipFragmentDraws.Clear();
            if (airshipCrashWave != battle.WaveNumber || clock < lastAirshipSimulationClock - .1f)
            {
                ResetAirshipCrashes();
                airshipCrashWave = battle.WaveNumber;
                airshipCrashClock = clock;
                lastAirshipSimulationClock = clock;
            }
            float simulatedDelta = Mathf.Max(0, clock - lastAirshipSimulationClock);
            lastAirshipSimulationClock = clock;
            airshipCrashClock += battle.Running ? simulatedDelta : Mathf.Max(simulatedDelta, idleDelta >= 0 ? idleDelta : Time.unscaledDeltaTime);
            clock = airshipCrashClock;
            foreach (BattleEffect effect in battle.Effects)
            {
                // seenAirshipDeaths.Add fails for an id already handled, so each effect spawns at
                // most one crash even when it is reported on later frames.
                if (effect.Type != 2 || !IsAirship((EnemyKind)effect.VictimKind) ||
                    !seenAirshipDeaths.Add(effect.Id)) continue;
                recentAirshipDeaths.Enqueue(effect.Id);
                // Only the latest 128 ids are remembered; when the queue exceeds that, the oldest
                // id is forgotten.
                if (recentAirshipDeaths.Count > 128)
                    seenAirshipDeaths.Remove(recentAirshipDeaths.Dequeue());
                if (airshipCrashes.Count >= MaxAirshipCrashes) airshipCrashes.RemoveAt(0);
                EnemyKind kind = (EnemyKind)effect.VictimKind;
                float crashScale = EnemyBodyScale(kind) * BattleSimulation.EnemyVisualScale(effect.VictimStar) *
                    Mathf.Max(1, effect.VictimScale);
                // Born is set back by the time the effect has already lived, so a crash first seen
                // late starts partway through its fall.
                var crash = new AirshipCrash
                {
                    Model = FriendlyCount + effect.VictimKind, Star = effect.VictimStar, Seed = effect.Id,
                    Facing = effect.VictimFacing, Scale = crashScale, Born = clock - Mathf.Max(0, effect.MaxLife - effect.Life),
                    Fall = kind == EnemyKind.OrcWarAirship ? 5f : 4f
                };
                Quaternion wreckMotion = Quaternion.Euler(0, crash.Facing, 0);
                // The rest pose is pitched 18° and rolled 28° about the ship's facing.
                crash.Rest = wreckMotion * Quaternion.Euler(18, 0, 28);
                // Start is the world position of the mesh centre: the effect point plus the
                // turned, scaled bounds-centre offset.
                crash.Start = effect.From + wreckMotion * (meshes[crash.Model].bounds.center * crashScale);
                // The wreck glides 3.5 units right and 5.5 forward in the ship's own frame.
                crash.End = crash.Start + wreckMotion * new Vector3(3.5f, 0, 5.5f);
                float groundY = lightingTerrain != null ? lightingTerrain.GroundHeight(crash.End) : 0;
                crash.RestSupport = AirshipMeshSupport(crash.Model, crash.Rest, crashScale);
                // End height puts the exact lowest vertex of the rest pose 0.08 above the ground.
                crash.End.y = groundY + crash.RestSupport + .08f;
                airshipCrashes.Add(crash);
            }
            // Crashes are walked backwards so RemoveAt skips no entry.
            for (int i = airshipCrashes.Count - 1; i >= 0; i--)
            {
                AirshipCrash crash = airshipCrashes[i];
                float age = clock - crash.Born;
                if (age >= AirshipCrashLifetime) { airshipCrashes.RemoveAt(i); continue; }
                float fallProgress = Mathf.Clamp01(age / crash.Fall);
                // fade stays 1 until 13 s, then falls linearly to 0 at 14 s.
                float fade = Mathf.Clamp01(AirshipCrashLifetime - age);
                float scale = crash.Scale * fade;
                Quaternion turn = Quaternion.Slerp(Quaternion.Euler(0, crash.Facing, 0), crash.Rest, Mathf.SmoothStep(0f, 1f, fallProgress));
                Vector3 center = AirshipCrashCenter(crash, age);
                // Steer the exact mesh support downward; a hand-tuned altitude cannot cover every damaged model pitch.
                float visSupport = Mathf.Lerp(AirshipSupport(crash.Model, turn, scale), crash.RestSupport * fade,
                    Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.7f, 1f, fallProgress)));
                // This only ever raises the centre, so the hull never sinks into rising terrain on
                // the way down.
                if (lightingTerrain != null) center.y = Mathf.Max(center.y, lightingTerrain.GroundHeight(center) + visSupport + .08f);
                // Once the fall time has passed, the centre is pinned to the ground at the rest
                // support.
                if (age >= crash.Fall) center.y = (lightingTerrain != null ? lightingTerrain.GroundHeight(center) : 0) + crash.RestSupport * fade + .08f;
                // Meshes are drawn about their pivot, so the turned, scaled bounds-centre offset
                // is subtracted from the world centre.
                Vector3 drawCenter = center - turn * (meshes[crash.Model].bounds.center * scale);
                float impact = age - crash.Fall, delta = Mathf.Max(0, age - crash.LastAge);
                crash.LastAge = age;
                bool impactVisible = Visible(center, 28f) && FogOfWarPresentation.IsVisible(center);
                // From impact on, debris replaces the intact hull; delta is capped at impact so
                // the first step adds no time from before landing.
                if (impact >= 0f) { DrawBrokenAirship(crash, impact, Mathf.Min(delta, impact), fade, impactVisible); continue; }
                if (!impactVisible) continue;
                AddModel(crash.Model, crash.Star, drawCenter, turn, scale, Vector4.zero, Vector4.zero, false);
                for (int side = -1; side <= 1; side += 2)
                {
                    bool warAirship = crash.Model == FriendlyCount + (int)EnemyKind.OrcWarAirship;
                    Vector3 wingTip = drawCenter + turn * new Vector3(side * 3.05f, warAirship ? 2.2f : 1.45f,
                        warAirship ? -3.3f : 0f) * scale;
                    // roll = 400 × (v − v²/(2·Fall)), a spin that slows to a stop at Fall; with
                    // Fall 4, landing gives 400 × 2 = 800°.
                    float visuallyFalling = Mathf.Min(age, crash.Fall), roll = 400f * (visuallyFalling - .5f * visuallyFalling * visuallyFalling / crash.Fall);
                    Particle(8, wingTip, new Vector3(2, .15f, .18f) * scale, turn * Quaternion.Euler(0, 0, roll));
                    Particle(8, wingTip, new Vector3(.15f, 2, .18f) * scale, turn * Quaternion.Euler(0, 0, roll));
                }
                for (int smoke = 0; smoke < 12; smoke++)
                {
                    float age01 = Mathf.Repeat(age * .4f + smoke / 12f, 1);
                    Vector3 p = center + new Vector3(Mathf.Sin(smoke * 2.4f) * 3, 2 + age01 * 8, Mathf.Cos(smoke * 2.4f) * 3);
                    Particle(smoke < 3 ? 5 : 11, p, Vector3.one * (.8f + age01 * 2) * (1 - age01) * fade, Quaternion.Euler(smoke * 31, age * 19, 20));
                }
                for (int spark = 0; spark < 12; spark++)
                {
                    float angle = spark * 2.39996f;
                    // Sparks spread outward from End by 2 to 5 units over 5 s.
                    Vector3 ground = crash.End + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * Mathf.Clamp01(age / 5) * (2 + spark % 4);
                    float sampledGround = lightingTerrain != null ? lightingTerrain.GroundHeight(ground) : 0;
                    // Sparks drop from Start height at a quadratic rate that differs per spark,
                    // but never go below 0.15 above the ground.
                    ground.y = Mathf.Max(sampledGround + .15f, crash.Start.y - age * age * (.4f + spark * .055f));
                    Particle(spark % 3 == 0 ? 11 : 8, ground, new Vector3(.45f, .15f, .85f) * fade,
                        Quaternion.Euler(age < 5f ? age * 90 : 20, spark * 43, 35));
                }
            }
        }

        /// <summary>
        /// Draws pins only for live enemies that carry at least one embedded arrow; the pins are
        /// timed by Time.time.
        /// </summary>
        void DrawBodyArrows(EnemyState enemy, Vector3 position, Quaternion turn, float scale, float elapsed, Vector4 motion)
        {
            if (!enemy.Alive || enemy.EmbeddedBodyArrowCount <= 0) return;
            DrawBodyArrowPins(enemy.Kind, enemy.EmbeddedBodyArrowCount, enemy.BodyArrowYaw0, enemy.BodyArrowYaw1, position,
                turn, scale, motion, Time.time);
        }

        /// <summary>
        /// Skips expired bodies and any model outside the enemy range, then recovers the enemy kind
        /// as model minus FriendlyCount. Phalanx corpses also get their shield arrows, drawn with
        /// elapsed − 1 as the first time argument.
        /// </summary>
        void DrawCorpseArrows(DestructionPhysics.Body body, float scale, float elapsed)
        {
            if (body.Life <= 0 || body.Model < FriendlyCount || body.Model >= meshes.Length) return;
            EnemyKind kind = (EnemyKind)(body.Model - FriendlyCount);
            DrawBodyArrowPins(kind, body.EmbeddedBodyArrows, body.BodyArrowYaw0, body.BodyArrowYaw1, body.Position,
                body.Rotation, scale, Vector4.zero, Time.time);
            if (kind == EnemyKind.Phalanx && body.EmbeddedShieldArrows > 0)
                DrawShieldArrowPins(body.Id, body.EmbeddedShieldArrows, elapsed - 1f, body.Position, body.Rotation, scale, body.ShieldMotion, elapsed);
        }
    }
}
