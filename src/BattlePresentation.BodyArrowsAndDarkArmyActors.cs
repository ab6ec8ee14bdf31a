/*
 * Draws enemy-side battle visuals: arrows stuck in enemy bodies, telegraph rings, windup and leap
 * poses, acid status and impact bursts, all built from Particle calls with color indices and
 * scaled boxes. For arrow pins, DrawBodyArrowPins first gets a cached contact point on the mesh
 * torso from BodyArrowContact, which ray casts with ArrowTriangleDistance. It then runs that point
 * through BodyArrowPoint, which mirrors the rig's animated deformation so the arrow follows the
 * body. DrawDarkArmyActor sends each enemy kind to its own pose and telegraph code and may rewrite
 * the caller's body offset and motion vector through ref parameters. Arrow shafts and acid members
 * each have a per-frame budget that resets when Time.frameCount changes.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Pritanor
{
    public sealed partial class BattlePresentation
    {
        void DrawBodyArrowPins(EnemyKind kind, int arrows, float yaw0, float yaw1,
                               Vector3 position, Quaternion turn, float scale,
                               Vector4 motion, float clock)
        {
            // Zero or negative arrows, or zero scale, draw nothing and use none of the frame
            // budget.
            if (arrows <= 0 || scale <= 0f) return;
            // The shaft counter is shared by every enemy drawn in the frame, so it is reset only
            // on the first call of a new frame.
            if (shieldArrowFrame != Time.frameCount)
            {
                shieldArrowFrame = Time.frameCount;
                shieldArrowShafts = 0;
            }
            // At most two pins are shown per enemy; with one arrow only pin 0 and yaw0 are used.
            int pinCount = Mathf.Min(2, arrows);
            for (int pin = 0; pin < pinCount && shieldArrowShafts < MaxShieldArrowShaftsPerFrame;
                 pin++)
            {
                float yaw = pin == 0 ? yaw0 : yaw1;
                if (!float.IsFinite(yaw)) yaw = 0f;
                // Yaw snaps to one of 16 sectors of 22.5 degrees so contacts can be cached, e.g.
                // yaw 100 gives 4.44, rounding to sector 4 (90 degrees), and yaw 355 rounds to 16,
                // which wraps to sector 0.
                int sector = Mathf.RoundToInt(Mathf.Repeat(yaw, 360f) / 22.5f) % 16;
                // The -14 degree pitch tilts the outward ray slightly upward.
                Quaternion direction = Quaternion.Euler(-14f, sector * 22.5f, 0f);
                Vector3 outward = direction * Vector3.forward;
                Vector3 contact = BodyArrowContact(kind, pin, sector, outward);
                Vector3 shaft = BodyArrowPoint(kind, contact, motion, clock);
                // The shaft and side axes come from finite differences: points 0.01 along outward
                // and along the sector's up axis are deformed too, so the arrow's orientation
                // follows any bending or twisting that BodyArrowPoint applies.
                Vector3 shaftDir = (BodyArrowPoint(kind, contact + outward * .01f,
                                                   motion, clock) - shaft).normalized;
                Vector3 sideDir = (BodyArrowPoint(kind, contact + direction * Vector3.up * .01f,
                                                  motion, clock) - shaft).normalized;
                direction = Quaternion.LookRotation(shaftDir, sideDir);
                Quaternion shaftRotation = turn * direction;
                // The shaft center sits 0.18 out along the deformed direction, so its 0.52 long
                // box pokes out of the surface rather than being centered on it.
                Vector3 shaftPosition = position + turn * (shaft + shaftDir * .18f) * scale;
                Particle(6, shaftPosition, new Vector3(.029f, .029f, .52f) * scale,
                         shaftRotation);
                // Two crossed flat boxes share one point 0.2 forward along the shaft, giving a
                // head that reads from both sides.
                Vector3 head = shaftPosition + shaftRotation * Vector3.forward * .2f * scale;
                Particle(12, head,
                         new Vector3(.115f, .023f, .14f) * scale, shaftRotation);
                Particle(12, head,
                         new Vector3(.023f, .115f, .14f) * scale, shaftRotation);
                // The budget counts pins, not the three particles each pin draws.
                shieldArrowShafts++;
            }
        }

        /// <summary>
        /// Reproduces the rig animation in mesh space for point p, so a point on the static mesh
        /// lands where the animated body shows it. rigInfo x is top height, y is spread and w is a
        /// rig id matched against half-integer windows. Before this is called, bodyArrowLayouts
        /// must hold an entry for kind, which BodyArrowContact creates.
        /// </summary>
        Vector3 BodyArrowPoint(EnemyKind kind, Vector3 p, Vector4 motion,
                               float clock)
        {
            int renderer = FriendlyCount + (int)kind;
            float rigId = rigInfo[renderer].w;
            float topY = Mathf.Max(.1f, rigInfo[renderer].x);
            // motion.x is swing strength, motion.z a per-enemy phase offset, and motion.y an
            // attack countdown that turns into progress 1 - motion.y.
            float phase = clock * 9f + motion.z, swing = motion.x;
            float progress = Mathf.Clamp01(1f - motion.y);
            // pulse rises from 0 to 1 at progress 0.5 and falls back to 0, and it stays 0 when no
            // attack is running.
            float pulse = motion.y > 0f ? Mathf.Sin(progress * Mathf.PI) : 0f;
            // overhead dips to -0.85 by progress 0.3, swings up to 1.5 by 0.56 and settles to 0 at
            // 1; e.g. progress 0.43 is halfway through the middle segment, so the value is
            // Lerp(-0.85, 1.5, 0.5) = 0.325.
            float overhead =
                motion.y <= 0f ? 0f :
                progress < .3f ?
                    Mathf.Lerp(0f, -.85f, ArrowSmooth(0f, .30f, progress)) :
                progress < .56f ?
                    Mathf.Lerp(-.85f, 1.5f,
                               ArrowSmooth(.30f, .56f, progress)) :
                    Mathf.Lerp(1.5f, 0f,
                               ArrowSmooth(.56f, 1f, progress));
            bool authoredTorso =
                bodyArrowLayouts[(int)kind].AuthoredTorso;
            // Authored-torso rigs are tested first, so rig id 5 with an authored torso only bobs
            // and never reaches the lean further down. Rig id 0 without one falls through to the
            // centaur branch.
            if (authoredTorso && (rigId < .5f || (rigId > 10.5f && rigId < 11.5f)))
            {
                bool orc = rigId > 10.5f;
                Vector3 waistPivot = Vector3.up * topY * (orc ? .24f : .3f);
                // The body pitches about a waist pivot at 24% or 30% of top height, so the point
                // is shifted to the pivot, turned and shifted back.
                p = ArrowTurnX(p - waistPivot, pulse * (orc ? .1f : .06f)) +
                    waistPivot;
                p = ArrowTurnY(p, orc ? 0f : overhead * .06f);
                p += new Vector3(0f,
                                 Mathf.Abs(Mathf.Sin(phase)) * swing * .035f,
                                 pulse * (orc ? .18f : .24f));
            }
            else if (authoredTorso && rigId > 21.5f && rigId < 22.5f)
            {
            }
            else if (authoredTorso && rigId > 20.5f && rigId < 21.5f)
            {
                p.y += Mathf.Abs(Mathf.Sin(phase)) * swing * .020f;
            }
            else if (authoredTorso && rigId > 13.5f && rigId < 14.5f)
            {
                // Same three-segment curve as overhead but peaking at 0.88, then divided by 0.88
                // and clamped, giving 0 to 1 with the early dip cut to 0; at progress 0.52 the
                // blend is exactly 1.
                float blend = Mathf.Clamp01((motion.y <= 0f ? 0f :
                    progress < .28f ? Mathf.Lerp(0f, -.32f, ArrowSmooth(0f, .28f, progress)) :
                    progress < .52f ? Mathf.Lerp(-.32f, .88f, ArrowSmooth(.28f, .52f, progress)) :
                    Mathf.Lerp(.88f, 0f, ArrowSmooth(.52f, 1f, progress))) / .88f);
                Vector3 trigPivot = Vector3.up * topY * .35f;
                p = ArrowTurnX(p - trigPivot, blend * .18f) + trigPivot;
                p += new Vector3(0f, Mathf.Abs(Mathf.Sin(phase)) * swing * .03f,
                                 blend * .18f);
            }
            else if (authoredTorso && rigId > 19.5f && rigId < 20.5f)
            {
                p.y += Mathf.Abs(Mathf.Sin(phase * .55f)) * swing * .025f;
            }
            else if (authoredTorso && rigId > 4.5f && rigId < 5.5f)
            {
                p.y += Mathf.Abs(Mathf.Sin(phase * .7f)) * swing * .020f;
            }
            else if (rigId > 11.5f && rigId < 12.5f)
            {
                // The sign of motion.w picks the animation style here: negative pitches at the
                // waist, otherwise the body twists with overhead.
                if (motion.w < 0f)
                {
                    Vector3 waist = Vector3.up * topY * .27f;
                    p = ArrowTurnX(p - waist, pulse * .14f) + waist;
                }
                else
                {
                    p = ArrowTurnY(p, overhead * .10f);
                }
                p += new Vector3(0f, Mathf.Abs(Mathf.Sin(phase * .72f)) * swing * .025f,
                                 pulse * .15f);
            }
            else if (rigId < 2.5f || (rigId > 8.5f && rigId < 10.5f))
            {
                // Rig ids 0, 9 and 10 count as centaur; ids 1 and 2 take the same bob but lean
                // backward with pulse.
                bool centaur = rigId < .5f || rigId > 8.5f;
                float absSwing = Mathf.Abs(motion.w);
                // motion.w magnitude encodes extra energy, minus 1 and minus 2 more from 2.5
                // upward: w = 2 gives energy 1 (z shifts by -0.1), w = 3 gives 0, w = 4 gives 1.
                float refinement = absSwing >= 2.5f ? 1f : 0f;
                float energy = Mathf.Max(0f, absSwing - 1f - refinement * 2f);
                if (centaur)
                {
                    p = ArrowTurnY(p, rigId > 8.5f && rigId < 9.5f ?
                        pulse * .035f : overhead * .06f);
                }
                p += new Vector3(0f, Mathf.Abs(Mathf.Sin(phase)) * swing * .035f,
                                 pulse * (centaur ? .24f : -.07f) - energy * .1f);
            }
            else if (rigId < 3.5f)
            {
                // Weight is 1 below 28% of top height and 0 above 57%, so only low points follow
                // the rotation.
                float upper = 1f - ArrowSmooth(topY * .28f, topY * .57f, p.y);
                // Adding PI flips the sine for points whose x and z share a sign, so diagonal
                // quadrants swing in opposite directions.
                float weapon = Mathf.Sin(phase + (p.x * p.z > 0f ?
                    Mathf.PI : 0f)) * swing * .65f;
                Vector3 weaponPivot = new Vector3(p.x, topY * .5f, p.z);
                p = Vector3.Lerp(p, ArrowTurnX(p - weaponPivot, weapon) + weaponPivot,
                                 upper);
                p += new Vector3(0f, Mathf.Abs(Mathf.Sin(phase)) * swing * .05f,
                                 pulse * .22f);
            }
            else if (rigId < 4.5f)
            {
                float spread = Mathf.Max(.15f, rigInfo[renderer].y);
                // Weight grows with distance from the center line between 20% and 72% of spread,
                // so outer points follow the shoulder rotation and central ones do not.
                float lateral = ArrowSmooth(spread * .2f, spread * .72f,
                                            Mathf.Abs(p.x));
                // The side sign mirrors the rotation, and clamp01(motion.w) scales it, so zero or
                // negative w holds the shoulders still.
                float shoulder = Mathf.Sin(clock * 6f + motion.z) *
                    (p.x < 0f ? -1f : 1f) * .55f * Mathf.Clamp01(motion.w);
                Vector3 shoulderPivot = Vector3.up * topY * .6f;
                p = Vector3.Lerp(p, ArrowTurnZ(p - shoulderPivot, shoulder) + shoulderPivot,
                                 lateral);
                p.y += Mathf.Sin(clock * 3f + motion.z) * .07f *
                    Mathf.Clamp01(motion.w);
                // The lift hits the band between 45% and 70% of height and fades where the lateral
                // weight is high.
                float battleLift = pulse * ArrowSmooth(topY * .45f, topY * .7f, p.y) *
                                   (1f - lateral);
                p.z += battleLift * .25f;
                p.y -= battleLift * .1f;
            }
            else if (rigId < 5.5f)
            {
                p.z -= pulse * .24f * ArrowSmooth(topY * .25f, topY * .55f, p.y);
                p.y -= pulse * .07f;
                p.y += Mathf.Abs(Mathf.Sin(phase)) * swing * .025f;
            }
            else
            {
                // Any rig id not matched above gets a sideways wave travelling along z plus a lean
                // weighted by height.
                p.x += Mathf.Sin(p.z * 3f + phase) * swing * .11f;
                float upper = pulse * ArrowSmooth(topY * .35f, topY * .75f, p.y);
                p.z += upper * .34f;
                p.y -= upper * .12f;
            }
            return p;
        }

        /// <summary>
        /// Smoothstep between from and to: value 0.365 on 0.3 to 0.56 gives t = 0.25 and returns
        /// 0.15625. Values outside the range clamp to 0 or 1.
        /// </summary>
        static float ArrowSmooth(float from, float to, float value)
        {
            float t = Mathf.Clamp01((value - from) / (to - from));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Rotates p about the X axis by angle in radians, turning +Y toward +Z.
        /// </summary>
        static Vector3 ArrowTurnX(Vector3 p, float angle)
        {
            float sine = Mathf.Sin(angle), cosine = Mathf.Cos(angle);
            return new Vector3(p.x, p.y * cosine - p.z * sine,
                               p.y * sine + p.z * cosine);
        }

        /// <summary>
        /// Rotates p about the Y axis by angle in radians, turning +Z toward +X as Unity yaw does.
        /// </summary>
        static Vector3 ArrowTurnY(Vector3 p, float angle)
        {
            float sine = Mathf.Sin(angle), cosine = Mathf.Cos(angle);
            return new Vector3(p.x * cosine + p.z * sine, p.y,
                               -p.x * sine + p.z * cosine);
        }

        /// <summary>
        /// Rotates p about the Z axis by angle in radians, turning +X toward +Y.
        /// </summary>
        static Vector3 ArrowTurnZ(Vector3 p, float angle)
        {
            float sine = Mathf.Sin(angle), cosine = Mathf.Cos(angle);
            return new Vector3(p.x * cosine - p.y * sine,
                               p.x * sine + p.y * cosine, p.z);
        }

        /// <summary>
        /// Returns the mesh-space point where an arrow for this pin and sector meets the body. Mesh
        /// data and torso bounds are extracted once per kind, and each of the 32 pin-sector results
        /// is cached after its first ray cast, including fallbacks.
        /// </summary>
        Vector3 BodyArrowContact(EnemyKind kind, int pin, int sector,
                                 Vector3 outward)
        {
            int renderer = FriendlyCount + (int)kind;
            // Kinds with no enemy mesh get a fixed point and no layout.
            if (renderer < FriendlyCount || renderer >= meshes.Length)
                return Vector3.up;
            if (bodyArrowLayouts == null)
                bodyArrowLayouts = new BodyArrowLayout[meshes.Length - FriendlyCount];
            BodyArrowLayout layout = bodyArrowLayouts[(int)kind];
            if (layout == null)
            {
                Mesh mesh = meshes[renderer];
                layout = new BodyArrowLayout
                {
                    Vertices = mesh.vertices,
                    Groups = mesh.uv2,
                    Triangles = mesh.triangles,
                    Torso = mesh.bounds
                };
                bool haveTorso = false; Bounds torso = default;
                for (int i = 0; i < layout.Vertices.Length &&
                                i < layout.Groups.Length; i++)
                {
                    // Vertices whose second UV x rounds to 1 form the torso group; its bounds
                    // replace the whole-mesh bounds only if it spans more than 0.05 in height.
                    if (Mathf.RoundToInt(layout.Groups[i].x) != 1) continue;
                    if (!haveTorso)
                    {
                        torso = new Bounds(layout.Vertices[i], Vector3.zero);
                        haveTorso = true;
                    }
                    else torso.Encapsulate(layout.Vertices[i]);
                }
                if (haveTorso && torso.size.y > .05f)
                {
                    layout.Torso = torso;
                    layout.AuthoredTorso = true;
                }
                bodyArrowLayouts[(int)kind] = layout;
            }
            // Pin 0 uses indices 0 to 15 and pin 1 uses 16 to 31, e.g. pin 1 sector 4 is slot 20.
            int cacheIndex = pin * 16 + sector;
            if (layout.Ready[cacheIndex]) return layout.Contacts[cacheIndex];

            Vector3 center = layout.Torso.center;
            // The two pins are aimed at 38% and 57% of torso height so they do not overlap.
            center.y = Mathf.Lerp(layout.Torso.min.y, layout.Torso.max.y,
                                  pin == 0 ? .38f : .57f);
            // Starting one unit beyond the bounds diagonal puts the origin outside the mesh, so
            // the first hit along the inward ray is the outer surface.
            float probe = layout.Torso.size.magnitude + 1f;
            Vector3 origin = center + outward * probe;
            float nearest = float.MaxValue;
            // Misses are retried once 9% of torso height higher and then 9% below the original
            // height (the second offset is from the raised origin).
            for (int attempt = 0; attempt < 3 && nearest == float.MaxValue; attempt++)
            {
                if (attempt > 0)
                    origin.y += layout.Torso.size.y *
                        (attempt == 1 ? .09f : -.18f);
                for (int tri = 0; tri < layout.Triangles.Length; tri += 3)
                {
                    int a = layout.Triangles[tri], b = layout.Triangles[tri + 1],
                        c = layout.Triangles[tri + 2];
                    // With an authored torso only triangles whose three corners are all group 1
                    // can be hit, so arrows never land on limbs or gear.
                    if (layout.AuthoredTorso &&
                        (Mathf.RoundToInt(layout.Groups[a].x) != 1 ||
                        Mathf.RoundToInt(layout.Groups[b].x) != 1 ||
                        Mathf.RoundToInt(layout.Groups[c].x) != 1)) continue;
                    if (ArrowTriangleDistance(origin, -outward, layout.Vertices[a],
                            layout.Vertices[b], layout.Vertices[c], out float distance))
                        nearest = Mathf.Min(nearest, distance);
                }
            }
            // If no attempt hits, the torso center is cached as the contact and never recast.
            layout.Contacts[cacheIndex] = nearest < float.MaxValue ?
                origin - outward * nearest : center;
            layout.Ready[cacheIndex] = true;
            return layout.Contacts[cacheIndex];
        }

        /// <summary>
        /// Möller–Trumbore ray-triangle test: finds barycentric u and v and the distance along
        /// direction. Near-parallel rays (|det| under 1e-6) and hits behind the origin fail, while
        /// both faces count because det keeps its sign.
        /// </summary>
        static bool ArrowTriangleDistance(Vector3 from, Vector3 direction,
                                          Vector3 a, Vector3 b, Vector3 c,
                                          out float distance)
        {
            distance = 0f;
            Vector3 edgeA = b - a, edgeB = c - a;
            Vector3 p = Vector3.Cross(direction, edgeB);
            float det = Vector3.Dot(edgeA, p);
            if (Mathf.Abs(det) < .000001f) return false;
            float inv = 1f / det;
            Vector3 t = from - a;
            float u = Vector3.Dot(t, p) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(t, edgeA);
            float v = Vector3.Dot(direction, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            distance = Vector3.Dot(edgeB, q) * inv;
            return distance >= 0f;
        }

        /// <summary>
        /// Windup and leap visuals for wolves and, through the non-wolf path, other predator kinds.
        /// Phase 0 draws nothing, and phases above 1 only affect wolves.
        /// </summary>
        void DrawPredatorActor(EnemyState e, Vector3 shown, float elapsed,
                               ref Vector3 body, ref Vector4 motion)
        {
            if (e.CreaturePhase == 0) return;
            bool wolf = e.Kind == EnemyKind.Wolf;
            Quaternion turn = Quaternion.Euler(0f, e.Facing, 0f);
            if (e.CreaturePhase == 1)
            {
                float duration = wolf ? .6f : .25f;
                // charge goes from 0 to 1 as the phase end nears: a wolf with 0.3 s left gives 1 -
                // 0.3/0.6 = 0.5.
                float charge = Mathf.Clamp01(1f - (e.CreaturePhaseUntil - elapsed) / duration);
                // Zeroing swing stops the walk bob; motion.y 0.7 means progress 0.3 in
                // BodyArrowPoint, the bottom of the overhead dip.
                motion.x = 0f; motion.y = wolf ? .7f : .5f;
                body.y -= wolf ? charge * .14f : 0f;
                GroundThreat(e.CreatureTo, wolf ? 1.35f : 1.2f,
                             wolf ? 10 : 13, 12);
                // Wolves get four streaks alternating left and right behind the body that lengthen
                // with charge; others get five rising particles spaced by the golden angle.
                if (wolf)
                    for (int i = 0; i < 4; i++)
                        Particle(6, shown + turn * new Vector3(i % 2 == 0 ? -.2f : .2f, .05f,
                             -.15f - i * .14f), new Vector3(.07f, .035f, .18f + charge * .13f), turn);
                else for (int i = 0; i < 5; i++)
                {
                    float a = i * 2.39996f;
                    Particle(13, shown + new Vector3(Mathf.Cos(a) * .22f,
                        .22f + charge * .22f, Mathf.Sin(a) * .22f), Vector3.one * (.1f + charge * .1f));
                }
                return;
            }
            // Leap streak behind the wolf; motion.y 0.4 puts BodyArrowPoint past the peak at
            // progress 0.6.
            if (wolf && e.CreaturePhase == 2)
            {
                motion.x = 0f; motion.y = .4f;
                for (int i = 0; i < 3; i++)
                    Particle(6, shown + turn * new Vector3(0f, .1f, -.4f - i * .2f),
                             new Vector3(.05f, .035f, .23f), turn);
            }
            else if (wolf && e.CreaturePhase == 3) { motion.x = 0f; motion.y = .18f; }
        }

        /// <summary>
        /// Only type 1 effects draw here, and t acts as 0 to 1 progress, with sizes shrinking
        /// toward their minimum at 1.
        /// </summary>
        void DrawPredatorEffect(BattleEffect fx, float t)
        {
            if (fx.Type != 1) return;
            if (fx.SourceKind == FriendlyCount + 1)
            {
                // The slash is oriented by the horizontal From to To direction; a near-zero sweep
                // falls back to identity rather than calling LookRotation on zero.
                Vector3 sweep = fx.To - fx.From; sweep.y = 0f;
                Quaternion rotation = sweep.sqrMagnitude > .001f ?
                    Quaternion.LookRotation(sweep) : Quaternion.identity;
                // Only sequence step 1 adds the three slanted streaks.
                if (fx.SequenceIndex == 1)
                    for (int i = 0; i < 3; i++)
                        Particle(i == 1 ? 12 : 10, fx.To + rotation *
                            new Vector3((i - 1) * .17f, (t - .5f) * .35f, 0f),
                            new Vector3(.04f, .38f * (1f - t) + .03f, .04f),
                            rotation * Quaternion.Euler(0f, 0f, -25f));
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * 2.39996f;
                    // Eight particles spread outward to radius 0.8 and arc up and back down once
                    // over the effect.
                    Particle(6, fx.To + new Vector3(Mathf.Cos(angle) * t * .8f,
                        -.5f + Mathf.Sin(t * Mathf.PI) * .18f,
                        Mathf.Sin(angle) * t * .8f),
                        Vector3.one * (.08f * (1f - t) + .015f));
                }
                return;
            }
            // Sixteen particles expand from 20% to 95% of fx.Size, rising in four height tiers
            // (0.25 to 0.61) set by i mod 4.
            for (int i = 0; i < 16; i++)
            {
                float angle = i * 2.39996f;
                float radius = fx.Size * Mathf.Lerp(.2f, .95f, t);
                float y = Mathf.Sin(t * Mathf.PI) * (.25f + i % 4 * .12f);
                Particle(13, fx.To + new Vector3(Mathf.Cos(angle) * radius,
                    y + .04f, Mathf.Sin(angle) * radius),
                    Vector3.one * (.13f * (1f - t) + .035f),
                    Quaternion.Euler(t * 160f, i * 30f, 20f));
            }
            // A fixed ring at 58% of Size flattens over time; i = 0, 3 and 6 use color 11.
            for (int i = 0; i < 8; i++)
            {
                float angle = i * 2.39996f, radius = fx.Size * .58f;
                Particle(i % 3 == 0 ? 11 : 13, fx.To + new Vector3(
                    Mathf.Cos(angle) * radius, .015f, Mathf.Sin(angle) * radius),
                    new Vector3(.28f, .025f, .20f) * (1f - t * .7f),
                    Quaternion.Euler(0f, i * 37f, 0f));
            }
        }

        void DrawParasiteAcid(MemberCombatState member, Vector3 point, float scale,
                              float elapsed)
        {
            // Expired, dead or off-screen members draw nothing and do not use the budget.
            if (member.AcidUntil <= elapsed || !member.Alive ||
                !Visible(point, 2f)) return;
            if (acidStatusFrame != Time.frameCount)
            {
                acidStatusFrame = Time.frameCount;
                acidStatusMembers = 0;
            }
            // Post-increment counts every visible member, so only the first MaxAcidStatusMembers
            // of a frame draw.
            if (acidStatusMembers++ >= MaxAcidStatusMembers) return;
            // Acid fades over its last 0.4 s: 0.2 s left gives life 0.5.
            float life = Mathf.Clamp01((member.AcidUntil - elapsed) / .4f);
            for (int i = 0; i < 6; i++)
            {
                // Offsetting by member Id keeps neighbouring members' drops out of step.
                float angle = i * 2.39996f + member.Id * .7f;
                float rise = Mathf.Repeat(elapsed * .8f + i * .31f, 1f);
                Particle(13, point + new Vector3(Mathf.Cos(angle) * .25f,
                    (1f - rise) * .85f + .08f, Mathf.Sin(angle) * .25f) * scale,
                    new Vector3(.055f, .11f, .055f) * scale * life);
            }
            Particle(13, point + Vector3.up * .025f,
                new Vector3(.52f, .025f, .45f) * scale * life);
        }

        /// <summary>
        /// True for warboss effects or any effect from the enemy kinds at offsets 1, 4, 6, 7 and
        /// 19.
        /// </summary>
        static bool DarkArmyEffect(BattleEffect fx)
        {
            return WarbossCombatEffect(fx) ||
                fx.SourceKind == FriendlyCount + 4 ||
                fx.SourceKind == FriendlyCount + 6 ||
                fx.SourceKind == FriendlyCount + 19 ||
                fx.SourceKind == FriendlyCount + 1 ||
                fx.SourceKind == FriendlyCount + 7;
        }

        /// <summary>
        /// Sends each enemy to its visual; the first matching case returns, so e.g. a channelling
        /// troll shows only its ring.
        /// </summary>
        void DrawDarkArmyActor(EnemyState e, Vector3 shown, float elapsed,
                               ref Vector3 body, ref Vector4 motion)
        {
            if (e.Kind == EnemyKind.Wolf || e.Kind == EnemyKind.Parasite)
            {
                DrawPredatorActor(e, shown, elapsed, ref body, ref motion);
                return;
            }
            if (e.Kind == EnemyKind.Warboss)
            {
                DrawWarbossActor(e, shown, elapsed, ref body, ref motion);
                return;
            }
            if (e.Kind == EnemyKind.Charger && e.CreaturePhase > 0)
            {
                DrawCommandChargeActor(e, shown, elapsed, ref body, ref motion);
                return;
            }
            // The ring shows only while channelling with mana below 0.5.
            if (e.Kind == EnemyKind.Troll && e.ChannelUntil > elapsed &&
                e.Mana < .5f)
            {
                GroundThreat(e.TelegraphPosition, 4.8f, 10, 28);
                return;
            }
            if (e.Kind == EnemyKind.Phalanx &&
                BattleSimulation.PhalanxCanopyActive(e, elapsed))
            {
                GroundThreat(shown, 5.5f, 12, 14);
                return;
            }
            if (e.Kind == EnemyKind.Skitterer)
            {
                if (e.CreaturePhase == 1)
                {
                    // Crouch grows over 0.65 s before the phase ends and lowers the body by up to
                    // 0.14.
                    float crouch = Mathf.Clamp01(1f -
                        (e.CreaturePhaseUntil - elapsed) / .65f);
                    body.y -= .14f * crouch;
                    motion.x = 0f; motion.y = .7f;
                    GroundThreat(e.CreatureTo, 1.65f, 13, 12);
                    for (int i = 0; i < 3; i++)
                        Particle(13, shown + new Vector3((i - 1) * .15f,
                            .35f + crouch * .1f, 0f), Vector3.one *
                            (.075f + .035f * crouch));
                    return;
                }
                if (e.CreaturePhase == 2)
                {
                    motion.x = 0f; motion.y = .4f;
                    Particle(13, shown + Vector3.up * .18f, Vector3.one * .16f);
                    return;
                }
            }
            else
            {
                if (e.Kind == EnemyKind.HuskCarrier && e.CreaturePhase == 1)
                {
                    float charge = Mathf.Clamp01(1f -
                        (e.CreaturePhaseUntil - elapsed) / .75f);
                    motion.x = 0f; motion.y = Mathf.Lerp(.98f, .48f, charge);
                    Quaternion tilt = Quaternion.Euler(0f, e.Facing, 0f);
                    DrawBroodBundle(shown + tilt * new Vector3(-.35f,
                        1.35f + charge * .9f, .15f - charge * .4f), .5f, elapsed);
                    GroundThreat(e.CreatureTo, 1.5f, 13, 12);
                    return;
                }
                // Death knights always show a radius-5 ring; the coil then takes priority over the
                // channel telegraph.
                if (e.Kind == EnemyKind.DeathKnight)
                {
                    GroundThreat(shown, 5f, 9, 24);
                    if (e.DeathCoilUntil > elapsed)
                    {
                        motion.x = 0f; motion.y = .65f; motion.w = 30f;
                        Vector3 hand = shown + Quaternion.Euler(0f, e.Facing, 0f) *
                            new Vector3(-.5f, 1.65f, .5f);
                        // The hand glow grows from 0.16 to 0.26 over the coil's final 0.8 s.
                        float coilPulse = .16f + .1f * Mathf.Clamp01(1f -
                            (e.DeathCoilUntil - elapsed) / .8f);
                        Particle(9, hand, Vector3.one * coilPulse * 2f);
                        Particle(12, hand, Vector3.one * coilPulse);
                        for (int i = 0; i < 6; i++)
                        {
                            float a = elapsed * 7f + i * Mathf.PI / 3f;
                            Particle(13, hand + new Vector3(
                                Mathf.Cos(a) * .4f, Mathf.Sin(a) * .4f, 0f),
                                Vector3.one * .06f);
                        }
                        return;
                    }
                    if (e.ChannelUntil > elapsed)
                        GroundThreat(e.TelegraphPosition, 1.65f, 9, 12);
                }
            }
        }

        /// <summary>
        /// Draws a ring of segments flat dashes at radius around center, each dash turned by -angle
        /// so its long axis runs tangent to the circle; 12 segments space them 30 degrees apart,
        /// and zero segments draws nothing.
        /// </summary>
        void GroundThreat(Vector3 center, float radius, int color, int segments)
        {
            // The cull radius is one unit larger than the ring so edge dashes still show.
            if (!Visible(center, radius + 1f)) return;
            for (int i = 0; i < segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                var p = center + new Vector3(Mathf.Cos(angle) * radius, 0f,
                                             Mathf.Sin(angle) * radius);
                // Without terrain the dashes sit 0.1 above center height.
                p.y = lightingTerrain != null ?
                    lightingTerrain.GroundHeight(p) + .1f : center.y + .1f;
                Particle(color, p, new Vector3(.08f, .028f, .2f),
                         Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f));
            }
        }

        /// <summary>
        /// Yaw plus a leap pitch; airship kinds use their own turn.
        /// </summary>
        static Quaternion DarkArmyBodyTurn(EnemyState e, float angle, float elapsed)
        {
            if (IsAirship(e.Kind)) return AirshipBodyTurn(e, angle, elapsed);
            float pitch = 0f;
            if (e.Kind == EnemyKind.Skitterer && e.CreaturePhase == 2)
            {
                float alpha = Mathf.Clamp01(1f - (e.CreaturePhaseUntil - elapsed) / .42f);
                // Pitch sweeps from -25 to +25 degrees over the 0.42 s phase, level halfway;
                // wolves use 18 degrees over 0.4 s.
                pitch = -25f * Mathf.Cos(alpha * Mathf.PI);
            }
            if (e.Kind == EnemyKind.Wolf && e.CreaturePhase == 2)
            {
                float alpha = Mathf.Clamp01(1f - (e.CreaturePhaseUntil - elapsed) / .4f);
                pitch = -18f * Mathf.Cos(alpha * Mathf.PI);
            }
            // Pitch is applied after yaw, in the body's own frame.
            return Quaternion.Euler(0f, angle, 0f) * Quaternion.Euler(pitch, 0f, 0f);
        }

        /// <summary>
        /// A bundle tumbling at 80 degrees per second with five orbiting pieces; size scales the
        /// core and orbit but not the pieces.
        /// </summary>
        void DrawBroodBundle(Vector3 center, float size, float time)
        {
            Particle(7, center, new Vector3(1f, .8f, .9f) * size,
                     Quaternion.Euler(12f, time * 80f, 18f));
            for (int i = 0; i < 5; i++)
            {
                float angle = i * 2.39996f + time * 2f;
                var pos = center + new Vector3(Mathf.Cos(angle) * size * .55f,
                    Mathf.Sin(angle * 1.7f) * size * .35f,
                    Mathf.Sin(angle) * size * .55f);
                Particle(i % 2 == 0 ? 13 : 11, pos, new Vector3(.11f, .09f, .32f),
                         Quaternion.Euler(20f, angle * Mathf.Rad2Deg,
                            Mathf.Sin(time * 9f + i) * 30f));
            }
        }
    }
}
