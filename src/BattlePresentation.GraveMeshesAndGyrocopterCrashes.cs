/*
 * Builds and caches seven grave-rise meshes and three tinted palette materials: five skeleton
 * pieces are cut out of one existing skeleton mesh by axis-aligned planes, and a hand and a soil
 * mound are assembled from boxes. The same assets are released later with play-mode or edit-mode
 * destruction. A downed gyrocopter gets a precomputed crash arc: rotation, fall curve and the
 * ground-contact moment are solved once. Each frame the crash draws its falling or grounded model,
 * then exhaust, impact, wreckage and smoke particles, with detail limited per frame. The rest
 * draws holy-blade lights, lightning and other legendary effects, tempest areas, legendary auras
 * and orc airship warnings and rotors from particles and beam segments.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    /// <summary>
    /// Plays the authoritative simulation state entirely through Unity meshes and materials.
    /// </summary>
    public sealed partial class BattlePresentation
    {
        /// <summary>
        /// Runs its full build only on the first call, or the first call after
        /// ReleaseGraveRiseVisuals. Slots 0–4 receive skeleton pieces, slot 5 the hand and slot 6
        /// the soil, and later lookups depend on that order.
        /// </summary>
        void EnsureGraveRiseMeshes()
        {
            // The null check is the only cache flag, so graveMeshes stays null until the whole
            // build below has run.
            if (graveMeshes != null) return;
            graveMeshes = new Mesh[7];
            graveMaterials = new Material[3];
            for (int i = 0; i < 3; i++)
            {
                Material material = new Material(Resources.Load<Material>("Art/PaletteShader"))
                {
                    name = "Grave emergence shared army palette " + (i + 1),
                    enableInstancing = true
                };
                material.SetTexture("_BaseMap", Resources.Load<Texture2D>("Art/palette"));
                // Index 0 keeps the palette untinted, index 1 gets a cool tint and index 2 a warm
                // tint. All three share the same shader and palette texture.
                material.SetColor("_BaseColor", i == 2 ? new Color(1f, 0.86f, 0.55f)
                                              : i == 1 ? new Color(0.84f, 0.93f, 1f)
                                              : Color.white);
                graveMaterials[i] = material;
            }
            // Everything is cut from one existing skeleton mesh, so its vertices, UVs and triangle
            // winding carry into every piece.
            Mesh skeleton = meshes[FriendlyCount + 14];
            Vector3[] vertices = skeleton.vertices;
            Vector2[] uvs = skeleton.uv;
            int[] triangles = skeleton.triangles;
            GraveGeometry[] parts = new GraveGeometry[5];
            for (int i = 0; i < parts.Length; i++)
                parts[i] = new GraveGeometry();
            for (int i = 0; i < triangles.Length; i += 3)
            {
                int a = triangles[i];
                int b = triangles[i + 1];
                int c = triangles[i + 2];
                Vector3 center = (vertices[a] + vertices[b] + vertices[c]) / 3f;
                // A triangle whose first vertex falls in UV column 13 of a 32-column palette and
                // whose center lies below 0.6 goes whole into the torso piece. No plane cuts it,
                // even though a leg plane would otherwise split it.
                if (Mathf.FloorToInt(uvs[a].x * 32f) == 13 && center.y < 0.6f)
                {
                    parts[0].Triangle(vertices[a], vertices[b], vertices[c], uvs[a], uvs[b], uvs[c]);
                    continue;
                }
                List<GraveVertex> polygon = new List<GraveVertex>(3)
                {
                    new GraveVertex(vertices[a], uvs[a]),
                    new GraveVertex(vertices[b], uvs[b]),
                    new GraveVertex(vertices[c], uvs[c])
                };
                // The first cut is at y = 0.42. Below it, the cut at x = 0 gives the left leg (x ≤
                // 0) and the right leg (x ≥ 0). Above it, a second cut at y = 1.14 separates a
                // middle band from the top.
                List<GraveVertex> lower = ClipGravePolygon(polygon, 1, 0.42f, false);
                List<GraveVertex> upper = ClipGravePolygon(polygon, 1, 0.42f, true);
                AddGravePolygon(parts[3], ClipGravePolygon(lower, 0, 0f, false));
                AddGravePolygon(parts[4], ClipGravePolygon(lower, 0, 0f, true));
                List<GraveVertex> middle = ClipGravePolygon(upper, 1, 1.14f, false);
                List<GraveVertex> top = ClipGravePolygon(upper, 1, 1.14f, true);
                // In the middle band, x ≤ -0.29 becomes the shield arm, x ≥ 0.29 the sword arm,
                // and the strip between goes to the torso. The top band uses a wider limit of
                // ±0.36.
                AddGravePolygon(parts[1], ClipGravePolygon(middle, 0, -0.29f, false));
                AddGravePolygon(parts[2], ClipGravePolygon(middle, 0, 0.29f, true));
                AddGravePolygon(parts[0],
                                ClipGravePolygon(ClipGravePolygon(middle, 0, -0.29f, true), 0, 0.29f, false));
                AddGravePolygon(parts[0],
                                ClipGravePolygon(ClipGravePolygon(top, 0, -0.36f, true), 0, 0.36f, false));
                AddGravePolygon(parts[1], ClipGravePolygon(top, 0, -0.36f, false));
                AddGravePolygon(parts[2], ClipGravePolygon(top, 0, 0.36f, true));
            }
            string[] names =
            {
                "Actual skeleton torso and skull", "Actual skeleton shield arm",
                "Actual skeleton sword arm", "Actual skeleton left leg", "Actual skeleton right leg"
            };
            // The five slots follow the parts indices: 0 torso and skull, 1 shield arm, 2 sword
            // arm, 3 left leg, 4 right leg.
            for (int i = 0; i < 5; i++)
                graveMeshes[i] = parts[i].Create(names[i]);

            GraveGeometry hand = new GraveGeometry();
            hand.Box(new Vector3(0f, 0f, 0f), new Vector3(0.22f, 0.085f, 0.2f), 20, 0f);
            hand.Box(new Vector3(0f, -0.012f, -0.17f), new Vector3(0.075f, 0.065f, 0.23f), 20, 0f);
            for (int i = 0; i < 4; i++)
            {
                // The four finger centers are spaced evenly and symmetrically: -0.081, -0.027,
                // 0.027 and 0.081. The outer two (i = 0 and 3) are 0.16 long and the inner two
                // 0.21.
                float x = -0.081f + i * 0.054f;
                float length = i == 0 || i == 3 ? 0.16f : 0.21f;
                hand.Box(new Vector3(x, 0.018f, 0.13f), new Vector3(0.038f, 0.047f, length), 20, 0f);
                // Each fingertip box sits just past the midpoint of its finger (0.53 of its length
                // forward from z = 0.13), so longer fingers put their tips further out.
                hand.Box(new Vector3(x, -0.025f, 0.13f + length * 0.53f),
                         new Vector3(0.036f, 0.088f, 0.043f), 20, 0f);
            }
            // This single box is offset to the negative-x side and yawed -27 degrees, away from
            // the four parallel fingers.
            hand.Box(new Vector3(-0.145f, -0.008f, 0.013f), new Vector3(0.14f, 0.058f, 0.049f), 20, -27f);
            graveMeshes[5] = hand.Create("Skeletal palm, wrist and five grasping fingers");

            GraveGeometry soil = new GraveGeometry();
            // A flat slab 1.1 by 1.7 forms the base. Eleven clods follow around it.
            soil.Box(new Vector3(0f, 0.007f, 0f), new Vector3(1.1f, 0.035f, 1.7f), 12, 0f);
            for (int i = 0; i < 11; i++)
            {
                // The clods sit on an ellipse with half-widths 0.62 in x and 0.92 in z, about 32.7
                // degrees apart. Each is yawed to its own angle, and those with i = 0, 3, 6, 9
                // pass 10 rather than 12 as the third argument.
                float angle = i * Mathf.PI * 2f / 11f;
                soil.Box(new Vector3(Mathf.Sin(angle) * 0.62f, 0.035f, Mathf.Cos(angle) * 0.92f),
                         new Vector3(0.22f, 0.095f, 0.3f), i % 3 == 0 ? 10 : 12, angle * Mathf.Rad2Deg);
            }
            graveMeshes[6] = soil.Create("Disturbed grave soil and broken sod rim");
        }

        /// <summary>
        /// Sutherland–Hodgman clip of a polygon against one axis-aligned plane. It keeps the part
        /// with Position[axis] ≥ plane when greater is true, and ≤ plane otherwise. A convex input
        /// stays convex, so the clips can be chained, and an empty input returns an empty list.
        /// </summary>
        static List<GraveVertex> ClipGravePolygon(List<GraveVertex> source, int axis, float plane,
                                                  bool greater)
        {
            List<GraveVertex> result = new List<GraveVertex>(5);
            if (source.Count == 0) return result;
            GraveVertex previous = source[source.Count - 1];
            float previousSide = previous.Position[axis] - plane;
            // Negating the signed distance lets one test, side ≥ 0 meaning keep, serve both
            // directions of the plane.
            if (!greater) previousSide = -previousSide;
            foreach (GraveVertex current in source)
            {
                float side = current.Position[axis] - plane;
                if (!greater) side = -side;
                // When consecutive vertices lie on opposite sides, an interpolated vertex is
                // emitted on the plane before the current vertex is considered. Position and UV
                // are interpolated together so the palette mapping stays continuous across the
                // cut.
                if ((previousSide >= 0f) != (side >= 0f))
                {
                    // Example: previous y = 0.2, current y = 0.6, plane 0.42, greater. The sides
                    // are -0.22 and 0.18, so cut = -0.22 / -0.4 = 0.55, and the new vertex lands
                    // at y = 0.2 + 0.4 × 0.55 = 0.42. The divisor cannot be zero because the two
                    // sides differ in sign.
                    float cut = previousSide / (previousSide - side);
                    result.Add(new GraveVertex(
                        Vector3.LerpUnclamped(previous.Position, current.Position, cut),
                        Vector2.LerpUnclamped(previous.Uv, current.Uv, cut)));
                }
                // A vertex exactly on the plane (side 0) counts as kept by both the ≤ and ≥ clips,
                // so shared edges appear in both neighbouring pieces.
                if (side >= 0f) result.Add(current);
                previous = current;
                previousSide = side;
            }
            return result;
        }

        /// <summary>
        /// Fan-triangulates from vertex 0. This is valid because the clipped polygons are convex.
        /// Polygons with fewer than three vertices add nothing.
        /// </summary>
        static void AddGravePolygon(GraveGeometry target, List<GraveVertex> polygon)
        {
            for (int i = 1; i < polygon.Count - 1; i++)
            {
                GraveVertex a = polygon[0];
                GraveVertex b = polygon[i];
                GraveVertex c = polygon[i + 1];
                // Slivers from cuts that graze a vertex have almost no area (squared cross product
                // under 1e-10) and are skipped.
                if (Vector3.Cross(b.Position - a.Position, c.Position - a.Position).sqrMagnitude < 1e-10f)
                    continue;
                target.Triangle(a.Position, b.Position, c.Position, a.Uv, b.Uv, c.Uv);
            }
        }

        /// <summary>
        /// Destroys every cached grave mesh and material, then nulls both arrays so the next
        /// EnsureGraveRiseMeshes rebuilds them from scratch.
        /// </summary>
        void ReleaseGraveRiseVisuals()
        {
            if (graveMeshes != null)
            {
                foreach (Mesh mesh in graveMeshes)
                    DestroyGraveAsset(mesh);
            }
            if (graveMaterials != null)
            {
                foreach (Material material in graveMaterials)
                    DestroyGraveAsset(material);
            }
            graveMeshes = null;
            graveMaterials = null;
            BeginGraveRiseFrame();
        }

        static void DestroyGraveAsset(UnityEngine.Object asset)
        {
            // Unity's object truth test is false for both null and already-destroyed objects, so
            // array slots in either state are skipped.
            if (!asset) return;
            // Object.Destroy is deferred and only valid while playing. Edit-mode teardown needs
            // DestroyImmediate to actually free the asset.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(asset);
                return;
            }
            UnityEngine.Object.DestroyImmediate(asset);
        }

        /// <summary>
        /// Counts the crashes that drew their full particle detail this frame. DrawGyrocopterCrash
        /// stops adding detail once it reaches MaxDetailedGyrocopterCrashes, and
        /// BeginGyrocopterCrashFrame zeroes it.
        /// </summary>
        public int LastDetailedGyrocopterCrashes { get; private set; }

        void BeginGyrocopterCrashFrame()
        {
            LastDetailedGyrocopterCrashes = 0;
        }

        /// <summary>
        /// Drops every precomputed crash path and zeroes the per-frame detail counter. downedPoses
        /// is left untouched.
        /// </summary>
        void ResetGyrocopterCrashes()
        {
            gyrocopterCrashes.Clear();
            BeginGyrocopterCrashFrame();
        }

        float GyrocopterFloor(Vector3 point)
        {
            // Without a lighting terrain, the ground is treated as flat at height 0.
            return lightingTerrain != null ? lightingTerrain.GroundHeight(point) : 0f;
        }

        static Quaternion GyrocopterCrashRotation(float facing, float sign, float phase)
        {
            // Pitch eases in quadratically to 24°. Yaw turns sign × 155 × phase² away from the
            // heading, and roll smoothsteps to sign × 78°. At phase 1 the result is (24, facing +
            // sign·155, sign·78), and sign mirrors both spin and roll.
            return Quaternion.Euler(Mathf.Lerp(0f, 24f, phase * phase),
                                    facing + sign * (155f * phase * phase),
                                    sign * Mathf.Lerp(0f, 78f, Mathf.SmoothStep(0f, 1f, phase)));
        }

        float GyrocopterSupportHeight(Quaternion rotation, float scale)
        {
            Vector3 extents = meshes[20].bounds.extents * scale;
            // Projects the scaled half-size of the model's bounds onto world up for the given
            // rotation. This gives how far the lowest box corner lies below the center. Example:
            // with no rotation it is just extents.y, and rolled 90° it becomes extents.x.
            return Mathf.Abs((rotation * Vector3.right).y) * extents.x +
                   Mathf.Abs((rotation * Vector3.up).y) * extents.y +
                   Mathf.Abs((rotation * Vector3.forward).y) * extents.z;
        }

        static Vector3 GyrocopterFallCenter(GyrocopterCrash crash, float phase)
        {
            Vector3 center = Vector3.Lerp(crash.StartCenter, crash.EndCenter,
                                          Mathf.SmoothStep(0f, 1f, phase));
            // Horizontal travel follows a smoothstep, but height follows phase², so the drop
            // accelerates like a fall. At phase 0.5 the craft is halfway across but has lost only
            // a quarter of its height.
            center.y = Mathf.Lerp(crash.StartCenter.y, crash.EndCenter.y, phase * phase);
            return center;
        }

        /// <summary>
        /// Solves the whole crash once, when the member is first seen downed. It fixes a start and
        /// end center, then finds the first of 32 sampled phases where the falling box touches the
        /// ground. That phase becomes ImpactAge, and the sampled center and rotation become the
        /// resting pose.
        /// </summary>
        GyrocopterCrash CreateGyrocopterCrash(DownedPose downed, int id, float scale)
        {
            GyrocopterCrash crash = new GyrocopterCrash
            {
                Facing = downed.Facing,
                Sign = id % 2 == 0 ? 1 : -1,
                ImpactAge = GyrocopterCrashFallSeconds
            };
            Quaternion heading = Quaternion.Euler(0f, downed.Facing, 0f);
            // The path is tracked for the mesh's bounds center, not its origin, so rotation during
            // the fall pivots around the body.
            crash.StartCenter = downed.Position + heading * (meshes[20].bounds.center * scale);
            crash.ImpactRotation = GyrocopterCrashRotation(crash.Facing, crash.Sign, 1f);
            // The landing point is 3.2 units forward along the heading and 1.25 to the chosen
            // side. Its height is the terrain plus the support height of the final rotation plus a
            // 0.04 clearance.
            crash.EndCenter = crash.StartCenter + heading * new Vector3(crash.Sign * 1.25f, 0f, 3.2f);
            crash.EndCenter.y = GyrocopterFloor(crash.EndCenter) +
                GyrocopterSupportHeight(crash.ImpactRotation, scale) + 0.04f;
            crash.ImpactCenter = crash.EndCenter;
            for (int step = 1; step <= 32; step++)
            {
                float phase = step / 32f;
                Vector3 center = GyrocopterFallCenter(crash, phase);
                Quaternion rotation = GyrocopterCrashRotation(crash.Facing, crash.Sign, phase);
                float rest = GyrocopterFloor(center) + GyrocopterSupportHeight(rotation, scale) + 0.04f;
                // Sampling continues while the body is still more than 0.001 above its resting
                // height. At step 32 the loop stops regardless, so impact always resolves, at
                // phase 1 at the latest. A sample that dips below the ground is lifted to rest
                // height.
                if (center.y > rest + 0.001f && step < 32) continue;
                center.y = rest;
                crash.ImpactCenter = center;
                crash.ImpactRotation = rotation;
                crash.ImpactAge = phase * GyrocopterCrashFallSeconds;
                break;
            }
            return crash;
        }

        /// <summary>
        /// Draws one downed gyrocopter. It registers the pose on first sight, then either replays
        /// the precomputed fall or shows a static wreck. Detail particles are added only for
        /// visible crashes under the per-frame cap. Once GyrocopterCrashLifetime has passed since
        /// downing, nothing more is drawn.
        /// </summary>
        void DrawGyrocopterCrash(SquadState squad, MemberCombatState member, float elapsed, float scale,
                                 Vector4 appearance)
        {
            DownedPose pose;
            if (!downedPoses.TryGetValue(member.Id, out pose))
            {
                pose = new DownedPose
                {
                    Position = PresentationPosition(member.Id, member.Position),
                    Facing = PresentationFacing(member.Id, member.Facing),
                    Time = elapsed
                };
                downedPoses[member.Id] = pose;
                // A crash path is created only while fewer than MaxGyrocopterCrashes are stored.
                // Members past the cap still get a pose and use the static wreck below.
                if (gyrocopterCrashes.Count < MaxGyrocopterCrashes)
                    gyrocopterCrashes[member.Id] = CreateGyrocopterCrash(pose, member.Id, scale);
            }
            // Clamped at zero so a pose timestamp ahead of elapsed cannot give negative phases.
            float since = Mathf.Max(0f, elapsed - pose.Time);
            if (since >= GyrocopterCrashLifetime)
            {
                // Removing the crash entry frees room under the cap. The downedPoses entry stays,
                // so the member is not re-registered.
                gyrocopterCrashes.Remove(member.Id);
                return;
            }
            // Fade is 1 until the final second of the lifetime, then falls linearly to 0. For
            // example, 0.25 s before the end the model is drawn at a quarter scale.
            float fade = Mathf.Clamp01(GyrocopterCrashLifetime - since);
            float crashScale = scale * fade;
            GyrocopterCrash crash;
            if (!gyrocopterCrashes.TryGetValue(member.Id, out crash))
            {
                // Without a crash path, the wreck is placed straight at its resting height, tilted
                // 24° and 78°, with no fall or spin. Subtracting the rotated bounds center puts
                // the mesh's center on the computed rest point.
                Quaternion fallbackRotation = Quaternion.Euler(24f, pose.Facing, 78f);
                Vector3 fallback = pose.Position;
                fallback.y = GyrocopterFloor(fallback) +
                    GyrocopterSupportHeight(fallbackRotation, crashScale) + 0.04f;
                fallback -= fallbackRotation * (meshes[20].bounds.center * crashScale);
                AddModel(20, squad.Star, fallback, fallbackRotation, crashScale,
                         new Vector4(0f, 0f, 0f, -1f), appearance, false);
                return;
            }
            bool grounded = since >= crash.ImpactAge;
            float phase = Mathf.Clamp01(since / GyrocopterCrashFallSeconds);
            Quaternion rotation = grounded
                ? crash.ImpactRotation
                : GyrocopterCrashRotation(crash.Facing, crash.Sign, phase);
            Vector3 current = grounded ? crash.ImpactCenter : GyrocopterFallCenter(crash, phase);
            // While grounded, the height is recomputed every frame because crashScale shrinks
            // during the fade. That changes the support height and keeps the wreck sitting on the
            // ground.
            if (grounded)
            {
                current.y = GyrocopterFloor(current) +
                    GyrocopterSupportHeight(rotation, crashScale) + 0.04f;
            }
            // Converts the tracked body center back to the model origin that AddModel expects.
            Vector3 drawPoint = current -
                rotation * (meshes[20].bounds.center * crashScale);
            float visualTime = Mathf.Min(since, crash.ImpactAge);
            // This is the integral of a rate falling linearly from 30 to 0 over
            // GyrocopterCrashFallSeconds, plus a per-id offset from 0 to 16. It stops growing at
            // impact because visualTime is capped at ImpactAge. Over the full fall time T it adds
            // 15 × T.
            float balanceLoss = member.Id % 17 + 30f *
                (visualTime - 0.5f * visualTime * visualTime / GyrocopterCrashFallSeconds);
            AddModel(20, squad.Star, drawPoint, rotation, crashScale,
                     new Vector4(0f, 0f, balanceLoss, -1f), appearance, false);
            // Only crashes that pass Visible and fit under MaxDetailedGyrocopterCrashes get
            // particles. The counter rises only for those that draw them.
            if (!Visible(current, 5f) || LastDetailedGyrocopterCrashes >= MaxDetailedGyrocopterCrashes)
                return;
            LastDetailedGyrocopterCrashes++;
            if (!grounded)
            {
                for (int i = 0; i < 8; i++)
                {
                    // Each of the eight puffs samples the path 0.085 s further in the past, so
                    // together they trail behind the craft. Older puffs sit higher and grow
                    // larger.
                    float age = Mathf.Max(0f, since - i * 0.085f);
                    Vector3 exhaust = GyrocopterFallCenter(
                        crash, Mathf.Clamp01(age / GyrocopterCrashFallSeconds)) +
                        new Vector3(Mathf.Sin(member.Id + i * 2.1f) * 0.11f,
                                    0.45f + i * 0.1f,
                                    Mathf.Cos(member.Id + i) * 0.09f);
                    Particle(i < 2 ? 7 : 11, exhaust, Vector3.one * (0.18f + i * 0.038f) * scale,
                             null);
                }
                return;
            }
            float impactAge = since - crash.ImpactAge;
            Vector3 impact = crash.ImpactCenter;
            // Impact effects use the stored impact point, raised 0.1 above the current ground, so
            // they stay put while the wreck is redrawn.
            impact.y = GyrocopterFloor(impact) + 0.1f;
            if (impactAge < 0.6f)
            {
                // blast runs from 0 to 1 over the first 0.6 s after impact. The flash shrinks from
                // 1.4 to 0, and the pieces fly out from 0.3 to 2.5 units while arcing up and back
                // down.
                float blast = impactAge / 0.6f;
                Particle(10, impact + Vector3.up * 0.55f, Vector3.one * (1.4f * (1f - blast)) * scale,
                         null);
                // The 2.39996 rad step spreads the twelve pieces around the impact without
                // repeating a direction.
                for (int i = 0; i < 12; i++)
                {
                    float angle = i * 2.39996f;
                    Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) *
                                      (0.3f + blast * 2.2f);
                    outward.y = 0.2f + Mathf.Sin(blast * Mathf.PI) * (0.5f + (i % 3) * 0.22f);
                    Particle(i % 3 == 0 ? 5 : 7, impact + outward,
                             new Vector3(0.3f, 0.24f, 0.36f) * (1f - blast * 0.7f) * scale,
                             Quaternion.Euler(i * 31, blast * 220f, i * 17));
                }
            }
            for (int i = 0; i < 6; i++)
            {
                float angle = i * 2.39996f + member.Id;
                Vector3 wreckage = impact + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) *
                                   (0.45f + Mathf.Min(1f, impactAge * 1.6f) * (1f + i * 0.13f));
                wreckage.y = GyrocopterFloor(wreckage) + 0.06f +
                             Mathf.Max(0f, Mathf.Sin(Mathf.Clamp01(impactAge / 0.85f) * Mathf.PI)) *
                             (0.5f + i * 0.07f);
                Particle(i % 2 == 0 ? 11 : 8, wreckage,
                         new Vector3(0.12f, 0.08f, 0.32f) * scale * fade,
                         Quaternion.Euler(impactAge < 0.85f ? impactAge * 220f : 24f,
                                          i * 57, 32f));
            }
            // For 3.5 s after impact, five smoke puffs rise 1.8 units and restart every 1/0.7 ≈
            // 1.43 s. Their 0.2 offsets stagger the loops, and the whole column shrinks to nothing
            // as impactAge nears 3.5.
            if (impactAge < 3.5f)
            {
                for (int i = 0; i < 5; i++)
                {
                    float age = Mathf.Repeat(impactAge * 0.7f + i * 0.2f, 1f);
                    Particle(11, impact + new Vector3(Mathf.Sin(i * 2.1f + impactAge) * 0.24f,
                                                     0.55f + age * 1.8f,
                                                     Mathf.Cos(i) * 0.2f),
                             Vector3.one * (0.24f + age * 0.3f) * (1f - impactAge / 3.5f) * scale,
                             null);
                }
            }
        }
        /// <summary>
        /// On first use, locates the blade's center on the flail mesh and caches it. Each call then
        /// swings that center about a fixed wrist pivot according to motion.y, adds a small bob
        /// from motion.x and motion.z, and submits the world-space light point to nightLights.
        /// </summary>
        void DrawHolyBladeLight(int id, Vector3 point, Quaternion turn, float scale, Vector4 motion,
                                float ignition)
        {
            if (!holyBladeLocated)
            {
                // The flag is set before the search, so the scan runs once even if it finds no
                // matching vertices.
                holyBladeLocated = true;
                Mesh flail = meshes[16];
                Vector3[] vertices = flail.vertices;
                Vector2[] uvs = flail.uv;
                Vector2[] meshData = flail.uv2;
                int count = 0;
                Vector3 sum = Vector3.zero;
                // The loop takes the shortest of the three vertex arrays so a mesh with a missing
                // or shorter uv or uv2 channel cannot index out of range.
                int indexCount = Mathf.Min(vertices.Length, meshData.Length, uvs.Length);
                for (int i = 0; i < indexCount; i++)
                {
                    int primitive = Mathf.FloorToInt(uvs[i].x * 32f);
                    if (Mathf.RoundToInt(meshData[i].x) != 2) continue;
                    if (primitive != 3 && primitive != 25) continue;
                    sum += vertices[i];
                    count++;
                }
                // The center is the average of the vertices whose uv2.x rounds to 2 and whose
                // 32-column UV slot is 3 or 25. A fixed point is used when none match.
                holyBladeCenter = count > 0 ? sum / count : new Vector3(-0.46f, 1.92f, 0.62f);
            }
            float phase = Mathf.Clamp01(1f - motion.y);
            float ignitionTwitch = 0f;
            if (motion.y > 0f)
            {
                // The twitch has three smoothstepped segments: down to -0.85 by phase 0.30, up to
                // 1.5 by 0.56, and back to 0 at 1. Example: at phase 0.43 the middle segment is at
                // (0.13/0.26) = 0.5, which smoothsteps to 0.5, giving -0.85 + 2.35 × 0.5 = 0.325.
                // When motion.y ≤ 0 the twitch is 0.
                ignitionTwitch = phase < 0.30f
                    ? Mathf.Lerp(0f, -0.85f, Mathf.SmoothStep(0f, 1f, phase / 0.30f))
                    : phase < 0.56f
                        ? Mathf.Lerp(-0.85f, 1.5f, Mathf.SmoothStep(0f, 1f, (phase - 0.30f) / 0.26f))
                        : Mathf.Lerp(1.5f, 0f, Mathf.SmoothStep(0f, 1f, (phase - 0.56f) / 0.44f));
            }
            Vector3 wristPivot = new Vector3(-0.28f, 1.67f, 0f);
            // The twitch value is treated as radians, scaled by 0.95 and converted to degrees, and
            // rotates the blade center about local x around the wrist pivot.
            Vector3 swungCenter = wristPivot +
                Quaternion.AngleAxis(ignitionTwitch * 0.95f * Mathf.Rad2Deg, Vector3.right) *
                    (holyBladeCenter - wristPivot);
            swungCenter.y += Mathf.Abs(Mathf.Sin((Time.time * 9f + motion.z) * 2f)) * motion.x * 0.028f;
            nightLights.AddHolyBlade(lightingTerrain, point, point + turn * swungCenter * scale,
                                     id, ignition);
        }
        /// <summary>
        /// Draws a straight beam as one particle stretched along local z to the segment length,
        /// centered on the midpoint and aimed with LookRotation.
        /// </summary>
        void LegendaryBeam(int color, Vector3 from, Vector3 to, float width)
        {
            Vector3 segment = to - from;
            // Segments shorter than 0.01 are skipped, which also keeps LookRotation from receiving
            // a near-zero direction.
            if (segment.sqrMagnitude < 0.0001f) return;
            Particle(color, (from + to) * 0.5f, new Vector3(width, width, segment.magnitude),
                     Quaternion.LookRotation(segment));
        }

        /// <summary>
        /// Splits the bolt into seven segments. Each segment is drawn twice: a wide outer beam and
        /// a thin core at a third of its width.
        /// </summary>
        void Lightning(Vector3 from, Vector3 to, float width, int seed, float phase)
        {
            Vector3 across = Vector3.Cross((to - from).normalized, Vector3.up);
            // For a near-vertical bolt the cross product with up collapses, so world right is used
            // as the sideways axis.
            if (across.sqrMagnitude < 0.01f) across = Vector3.right;
            Vector3 previous = from;
            for (int step = 1; step <= 7; step++)
            {
                float fraction = step / 7f;
                Vector3 point = Vector3.Lerp(from, to, fraction);
                // Interior points are jittered sideways by up to 0.32 and vertically by up to
                // 0.16. The final point is left alone so the bolt ends exactly at `to`.
                if (step < 7)
                {
                    point += across * (Mathf.Sin((seed * 0.31f) + step * 7.13f + phase) * 0.32f) +
                             Vector3.up * (Mathf.Sin(step * 3.8f + seed) * 0.16f);
                }
                LegendaryBeam(step % 3 == 0 ? 9 : 4, previous, point, width * 1.8f);
                LegendaryBeam(8, previous, point, width * 0.6f);
                previous = point;
            }
        }

        void DrawLegendaryEffect(BattleEffect effect, float t, CanyonTerrain map)
        {
            float fade = Mathf.Clamp01(1f - t);
            // Beam width grows by 0.018 per source star, on top of a 0.075 base.
            float width = 0.075f + 0.018f * effect.SourceStar;
            if (effect.SourceKind == (int)UnitKind.TempestArchon)
            {
                if (effect.Type == 0)
                {
                    // Flooring t × 4 changes the bolt's jitter pattern in four discrete jumps over
                    // the effect, rather than continuously.
                    Lightning(effect.From, effect.To, width * fade, effect.Id,
                              Mathf.Floor(t * 4f) * 1.8f);
                }
                else
                {
                    // The ring grows to effect.Size along a smoothstep while its 24 ground dashes,
                    // placed every 15°, fade out.
                    float radius = effect.Size * Mathf.SmoothStep(0f, 1f, t);
                    for (int i = 0; i < 24; i++)
                    {
                        float angle = i * Mathf.PI / 12f;
                        Vector3 point = effect.To + new Vector3(Mathf.Cos(angle) * radius, 0f,
                                                               Mathf.Sin(angle) * radius);
                        point.y = map.GroundHeight(point) + 0.12f;
                        Particle(i % 3 == 0 ? 8 : 9, point,
                                 new Vector3(0.11f, 0.04f, 0.46f) * fade,
                                 Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f));
                    }
                }
                return;
            }
            if (effect.Type == 0)
            {
                // The fan is oriented by the flattened From→To direction. With From and To nearly
                // above each other it falls back to no rotation.
                Vector3 backward = effect.To - effect.From;
                backward.y = 0f;
                Quaternion facing = backward.sqrMagnitude > 0.01f
                                    ? Quaternion.LookRotation(backward)
                                    : Quaternion.identity;
                for (int i = 0; i < 9; i++)
                {
                    float side = Mathf.Lerp(-1.1f, 1.1f, i / 8f);
                    // The nine particles span ±1.1 rad around the target and sit up to 0.5 beyond
                    // it along that direction. They rise and fall once over t through sin(t·π).
                    Particle(i % 3 == 0 ? 13 : 6, effect.To + facing *
                             new Vector3(Mathf.Sin(side) * 1.2f,
                                         0.25f + Mathf.Sin(t * Mathf.PI) * 0.35f,
                                         Mathf.Cos(side) * 0.5f),
                             new Vector3(0.16f, 0.18f, 0.22f) * fade, null);
                }
            }
            else
            {
                // The spokes ease out to full reach by t ≈ 0.56 (1/1.8) and then hold. Each post
                // gets a short tip pointing back toward the center, and the posts shorten as they
                // fade.
                float arc = Mathf.Sin(Mathf.Clamp01(t * 1.8f) * Mathf.PI * 0.5f);
                for (int i = 0; i < 16; i++)
                {
                    float angle = i * Mathf.PI / 8f;
                    Vector3 target = effect.To + new Vector3(Mathf.Cos(angle) * effect.Size, 0f,
                                                            Mathf.Sin(angle) * effect.Size);
                    Vector3 bottom = Vector3.Lerp(effect.To, target, arc);
                    bottom.y = map.GroundHeight(bottom) + 0.06f;
                    Vector3 top = bottom + Vector3.up * (0.35f + 0.48f * fade);
                    LegendaryBeam(6, bottom, top, 0.2f * fade);
                    LegendaryBeam(13, top, top + (effect.To - bottom).normalized * 0.45f,
                                  0.1f * fade);
                }
            }
        }

        void DrawTempestArea(BattleArea area, float elapsed, CanyonTerrain map)
        {
            // The area stays at full size until 0.6 s before ExpiresAt, then shrinks linearly.
            // With 0.3 s left it is drawn at half size, and past expiry at zero.
            float fade = Mathf.Clamp01((area.ExpiresAt - elapsed) / 0.6f);
            for (int i = 0; i < 24; i++)
            {
                float angle = i * Mathf.PI / 12f;
                Vector3 p = area.Position + new Vector3(Mathf.Cos(angle) * area.Radius, 0f,
                                                       Mathf.Sin(angle) * area.Radius);
                p.y = map.GroundHeight(p) + 0.1f;
                Particle(i % 4 == 0 ? 8 : 9, p, new Vector3(0.1f, 0.035f, 0.42f) * fade,
                         Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f));
            }
            for (int i = 0; i < 8; i++)
            {
                // Eight markers circle at 60% of the radius and 3.4 units up, turning with global
                // Time.time at 0.65 rad/s, independent of the area's own clock.
                float angle = i * Mathf.PI * 0.25f + Time.time * 0.65f;
                Vector3 p = area.Position + new Vector3(Mathf.Cos(angle) * area.Radius * 0.6f,
                                                       3.4f, Mathf.Sin(angle) * area.Radius * 0.6f);
                Particle(4, p, new Vector3(0.1f, 0.23f, 0.1f) * fade,
                         Quaternion.Euler(0f, 0f, 45f));
            }
        }

        void DrawLegendaryPresence(SquadState squad, MemberCombatState member, Vector3 point,
                                   Quaternion facing, float scale, float elapsed)
        {
            // A null member is still drawn, and only a member that exists and is dead is skipped.
            if (member != null && !member.Alive) return;
            if (squad.Kind == UnitKind.TempestArchon)
            {
                for (int i = 0; i < 4; i++)
                {
                    float angle = Time.time * 0.9f + i * Mathf.PI * 0.5f;
                    Vector3 local = new Vector3(Mathf.Cos(angle) * 0.62f, 1.65f,
                                               Mathf.Sin(angle) * 0.62f);
                    Particle(i % 2 == 0 ? 4 : 9, point + facing * local * scale,
                             new Vector3(0.095f, 0.2f, 0.095f) * scale,
                             Quaternion.Euler(0f, 0f, 45f));
                }
                return;
            }
            // The shield ring appears only while shield health remains and ShieldUntil is still
            // ahead of elapsed. It sits in world axes around the point rather than following
            // facing.
            if (member != null && member.ShieldHealth > 0f && member.ShieldUntil > elapsed)
            {
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * Mathf.PI * 0.25f;
                    Vector3 spark = point + new Vector3(Mathf.Cos(angle) * 1.25f, 0.35f,
                                                       Mathf.Sin(angle) * 1.25f) * scale;
                    Particle(13, spark, new Vector3(0.15f, 0.45f, 0.09f) * scale,
                             Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f));
                }
            }
        }
        void DrawOrcAirshipWarning(EnemyState ship, CanyonTerrain map, float clock)
        {
            if (ship.CreaturePhase == 3) return;
            // Phase 3 shows nothing. Phase 0 shows the warning only once the ship is within 70
            // flat units of its telegraph point, while phases 1 and 2 always show it.
            if (ship.CreaturePhase == 0 &&
                BattleSimulation.FlatDistance(ship.Position, ship.TelegraphPosition) > 70f)
                return;
            GroundThreat(ship.TelegraphPosition, 4f, 5, 28);
            if (ship.CreaturePhase == 1)
            {
                // Progress assumes a 4 s phase and stays at 0 while 4 s or more remain. Example:
                // with 1 s left, progress is 0.75 and the inner ring has shrunk from 4 to 4 - 3.4
                // × 0.75 = 1.45.
                float progress = Mathf.Clamp01(1f - (ship.CreaturePhaseUntil - clock) / 4f);
                GroundThreat(ship.TelegraphPosition, Mathf.Lerp(4f, 0.6f, progress), 6, 20);
            }
        }
        void DrawOrcAirshipDetails(EnemyState ship, Vector3 shown, float facing, float scale,
                                   float clock)
        {
            Quaternion turn = AirshipBodyTurn(ship, facing, clock);
            for (int sign = -1; sign <= 1; sign += 2)
            {
                Vector3 rotor = shown + turn * new Vector3(sign * 3.05f, 1.45f, 0f) * scale;
                // Each rotor is two crossed bars under one shared spin. The ±45° offset keeps the
                // left and right rotors' blades out of line with each other.
                Quaternion spin = turn * Quaternion.Euler(0f, 0f,
                                                          AirshipPropellerAngle(ship, clock, 650f) +
                                                          sign * 45f);
                Particle(8, rotor, new Vector3(1.9f, 0.14f, 0.16f) * scale, spin);
                Particle(8, rotor, new Vector3(0.14f, 1.9f, 0.16f) * scale, spin);
                Particle(11, rotor, Vector3.one * 0.32f * scale, turn);
            }
            // Strain ramps from 0 to 1 over the last 4 s of phase 1, is 1 in phase 2 and 0
            // otherwise. It spreads the two side pieces apart by up to 0.44 and tilts them up to
            // 55° in mirrored directions.
            float strain = ship.CreaturePhase == 1
                ? Mathf.Clamp01(1f - (ship.CreaturePhaseUntil - clock) / 4f)
                : ship.CreaturePhase == 2 ? 1f : 0f;
            foreach (int side in new[] { -1, 1 })
            {
                Particle(11, shown + turn * new Vector3(side * (0.4f + strain * 0.44f), 0.23f, 0f) * scale,
                         new Vector3(0.78f, 0.12f, 1.4f) * scale,
                         turn * Quaternion.Euler(0f, 0f, -side * strain * 55f));
            }
            DrawAirshipDamage(ship, shown, turn, scale, clock);
        }
    }
}
