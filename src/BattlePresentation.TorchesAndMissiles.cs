/*
 * Draws battle visuals for torches, burrowing, eruptions, overclock streams, enemy missiles,
 * healing, wyrm bolts and siege shots, all inside a partial presentation class. Each Draw method
 * takes a normalized progress t and builds its look from many Particle calls, each with an integer
 * index, a position, a scale and sometimes a rotation. The static position helpers turn an
 * effect's From, To and progress into a point on its flight path. The draw methods reuse these
 * helpers, and DrawSiegeFlight samples its helper several times to get a heading and a tail. The
 * torch methods share nightLights torch strength, the enemyTorchBearers counter and the
 * torchCohorts set.
 */
using System;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattlePresentation
    {
        /// <summary>
        /// Returns the index of the first member that is non-null, alive and not frozen for the
        /// wave. It returns -1 when no slot qualifies, which includes an empty array.
        /// </summary>
        public static int FirstTorchBearer(MemberCombatState[] members)
        {
            if (members == null) return 0;
            for (int slot = 0; slot < members.Length; slot++)
            {
                MemberCombatState member = members[slot];
                if (member != null && member.Alive && !member.FrozenForWave)
                    return slot;
            }
            return -1;
        }
        /// <summary>
        /// Decides whether an enemy gets a torch, and records it if so. The counter only grows when
        /// the enemy passes every gate and its cohort is new, so a true result both grants a torch
        /// and spends one of the MaxEnemyTorchBearers places.
        /// </summary>
        private bool RegisterEnemyTorch(EnemyState enemy)
        {
            // Any one failing gate rejects the enemy before the cohort set is touched: a dead
            // enemy, torchlight strength at or below 0.005, the cap already reached, or a kind
            // that cannot carry a torch.
            if (!enemy.Alive || nightLights.TorchStrength <= 0.005f || enemyTorchBearers >= MaxEnemyTorchBearers ||
                !CanCarryEnemyTorch(enemy.Kind)) return false;
            // The key puts the route in the high 32 bits and (Id - 1) / 24 in the low bits, so ids
            // 1 to 24 on a route share cohort 0 and ids 25 to 48 share cohort 1. Route 2 with id
            // 30 gives (2 << 32) | 1. Ids of zero or below clamp to cohort 0. A false result from
            // Add means that cohort already has a bearer.
            if (!torchCohorts.Add(((long)enemy.Route << 32) |
                                  (uint)(Mathf.Max(0, enemy.Id - 1) / 24))) return false;
            enemyTorchBearers++;
            return true;
        }
        /// <summary>
        /// Draws a torch held in one hand and adds its light. Every part is placed in a leaned
        /// frame built from the bearer's facing, and all offsets are multiplied by scale.
        /// </summary>
        private void DrawCarriedTorch(Vector3 point, Quaternion facing, float height,
            float scale, int id)
        {
            float strength = nightLights.TorchStrength;
            // Torchlight below 0.005 draws nothing and adds no light. This is slightly looser than
            // the 0.005 gate used in RegisterEnemyTorch.
            if (strength < 0.005f) return;
            // Tilts the torch -12° in pitch and 6° in roll relative to the facing, and the flame
            // rises along this leaned up axis instead of world up.
            Quaternion forwardLean = facing * Quaternion.Euler(-12f, 0f, 6f);
            Vector3 flameUp = forwardLean * Vector3.up;
            // The hand sits 0.47 to the side, 0.48 of the body height up and 0.2 forward in the
            // facing frame. With height 2 and scale 1 it sits at (0.47, 0.96, 0.2) before
            // rotation.
            Vector3 hand = point + facing *
                new Vector3(0.47f, height * 0.48f, 0.2f) * scale;
            Vector3 flame = hand + flameUp * 0.57f * scale;
            // Flicker only stretches the heights of the two flame layers. Those layers are also
            // multiplied by strength, so the flame shrinks as torchlight dims while the handle
            // does not.
            float flicker = FriendlyNightIllumination.Flicker(id, Time.time);
            nightLights.AddLight(flame + Vector3.up * 0.15f, id);
            Particle(6, hand + flameUp * 0.27f * scale, new Vector3(0.075f, 0.58f, 0.075f) * scale,
                forwardLean);
            Particle(8, flame - flameUp * 0.055f * scale,
                new Vector3(0.13f, 0.1f, 0.13f) * scale, forwardLean);
            Particle(5, flame + flameUp * 0.085f * scale,
                new Vector3(0.19f, 0.27f * flicker, 0.17f) * scale * strength, forwardLean);
            Particle(10, flame + flameUp * 0.11f * scale,
                new Vector3(0.09f, 0.18f * flicker, 0.095f) * scale * strength, forwardLean);
            // The ember rises from 0.31 to 0.43 above the flame and snaps back each cycle, about
            // every 0.56 s. The id * 0.37 phase keeps different bearers out of step.
            Particle(10, flame + Vector3.up *
                (0.31f + Mathf.Repeat(Time.time * 1.8f + id * 0.37f, 1f) * 0.12f) * scale,
                Vector3.one * 0.045f * scale * strength);
        }
        /// <summary>
        /// Draws a trail of heaving mounds behind a burrowing enemy, plus a ring of slats that
        /// spreads out from its position.
        /// </summary>
        private void DrawBurrowTrail(EnemyState enemy, CanyonTerrain map)
        {
            Vector3 along = enemy.TelegraphPosition - enemy.Position;
            along.y = 0;
            // When the telegraph point is within about 0.03 of the enemy, the direction falls back
            // to the facing yaw so that Normalize never gets a zero vector.
            if (along.sqrMagnitude < 0.001f)
                along = Quaternion.Euler(0, enemy.Facing, 0) * Vector3.forward;
            along.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, along);
            // Seven mounds are spaced 0.45 apart, so the trail reaches 2.7 units behind. Each
            // mound sways sideways by up to 0.12 and is snapped 0.055 above the ground.
            for (int mound = 0; mound < 7; mound++)
            {
                float distance = mound * 0.45f;
                // A phase step of 1.7 per mound keeps the mounds heaving out of step.
                float heave = Mathf.Sin(Time.time * 8 + enemy.Id +
                    mound * 1.7f);
                Vector3 p = enemy.Position - along * distance +
                    side * heave * 0.12f;
                p.y = map.GroundHeight(p) + 0.055f;
                Quaternion rot = Quaternion.LookRotation(along) *
                    Quaternion.Euler(0, ((mound & 1) == 0 ? 1 : -1) * 23, 0);
                Particle(11, p, new Vector3(0.06f, 0.025f, 0.62f), rot);
                Particle(6, p + side * 0.13f + Vector3.up *
                    (0.04f + Mathf.Abs(heave) * 0.14f),
                    new Vector3(0.14f, 0.12f, 0.18f) * (1 - mound * 0.055f), rot);
                Particle(7, p - side * 0.17f + Vector3.up *
                    (0.06f + Mathf.Abs(heave) * 0.11f), Vector3.one * 0.1f);
            }
            // Emerge runs from 0 to 1 about every 1.11 s. Over that time the ten slats, 36° apart,
            // spread from radius 0.35 to 1.45 and shrink to 40% of their size.
            float emerge = Mathf.Repeat(Time.time * 0.9f + enemy.Id * 0.37f, 1);
            for (int slat = 0; slat < 10; slat++)
            {
                float a = slat * Mathf.PI / 5f;
                Vector3 p = enemy.Position + new Vector3(
                    Mathf.Cos(a), 0, Mathf.Sin(a)) * (0.35f + emerge * 1.1f);
                p.y = map.GroundHeight(p) + 0.06f;
                Particle(6, p, new Vector3(0.1f, 0.07f, 0.26f) * (1 - emerge * 0.6f),
                         Quaternion.Euler(0, -a * Mathf.Rad2Deg, 0));
            }
        }
        /// <summary>
        /// Draws a ground ring and a burst of debris spray. Both fade to nothing as t reaches 1.
        /// </summary>
        private void DrawWurmEruption(Vector3 center, float t)
        {
            // The ring grows to its full 4.5 radius by t = 1/3 and holds there. For example, t =
            // 0.2 gives a radius of 2.7.
            float radius = Mathf.Clamp01(t * 3) * 4.5f;
            for (int s = 0; s < 24; s++)
            {
                float a = s * Mathf.PI / 12f;
                Vector3 p = center + new Vector3(
                    Mathf.Cos(a), 0, Mathf.Sin(a)) * radius;
                // Without lightingTerrain the ring stays at the center's height instead of
                // following the ground.
                if (lightingTerrain != null)
                    p.y = lightingTerrain.GroundHeight(p) + 0.08f;
                Particle(s % 3 == 0 ? 7 : 6, p,
                    new Vector3(0.28f, 0.1f, 0.46f) * (1 - t),
                    Quaternion.Euler(0, -a * Mathf.Rad2Deg, 0));
            }
            // Spray pieces step 2.4 rad apart in angle. Their height follows a sine that peaks at
            // t = 0.5, multiplied by 1, 1.45 or 1.9 depending on the piece.
            for (int spray = 0; spray < 22; spray++)
            {
                float a = spray * 2.4f;
                float d = 0.4f + t * (1.2f + spray % 4 * 0.3f);
                Vector3 p = center + new Vector3(Mathf.Cos(a) * d,
                    Mathf.Sin(t * Mathf.PI) * (1 + spray % 3 * 0.45f), Mathf.Sin(a) * d);
                Particle(spray % 3 == 0 ? 7 : 6, p,
                    new Vector3(0.16f, 0.25f, 0.2f) * (1 - t),
                    Quaternion.Euler(t * 260, spray * 37, t * 170));
            }
        }

        /// <summary>
        /// Type 0 adds a looping stream from From to To. Every type draws the orbiting halo at To.
        /// </summary>
        private void DrawOverclock(BattleEffect e, float t)
        {
            if (e.Type == 0)
            {
                Vector3 travel = e.To - e.From;
                Quaternion rotation = travel.sqrMagnitude > 0.001f
                    ? Quaternion.LookRotation(travel) : Quaternion.identity;
                // Offsets of stream / 9 space the nine pieces evenly along the line, and the whole
                // stream loops 1.8 times over t.
                for (int stream = 0; stream < 9; stream++)
                    Particle((stream % 3) == 0 ? 10 : 4, Vector3.Lerp(e.From, e.To,
                        Mathf.Repeat(t * 1.8f + stream / 9f, 1f)),
                        new Vector3(0.075f, 0.075f, 0.25f), rotation);
            }
            Vector3 halo = e.To + Vector3.up * 0.25f;
            // Twelve motes 30° apart circle at radius 0.65 in the world XY plane. They turn 2 rad
            // per unit of t and shrink to half size at t = 1.
            for (int mote = 0; mote < 12; mote++)
            {
                float angle = mote * Mathf.PI / 6f + t * 2;
                Particle((mote % 3) == 0 ? 4 : 10, halo + new Vector3(
                    Mathf.Cos(angle) * 0.65f, Mathf.Sin(angle) * 0.65f, 0),
                    new Vector3(0.13f, 0.2f, 0.09f) * (1 - t * 0.5f),
                    Quaternion.Euler(0, 0, angle * Mathf.Rad2Deg));
            }
        }

        /// <summary>
        /// Gives the flying point of an enemy shot. The arc is a sine bump over the straight line,
        /// so it is zero at both ends and at its highest at t = 0.5. DrawEnemyMissile uses it for
        /// the missile body.
        /// </summary>
        public static Vector3 EnemyProjectilePosition(BattleEffect e,
            float t, EnemyKind kind)
        {
            // Clamping means any progress outside 0..1 returns an endpoint.
            t = Mathf.Clamp01(t);
            // Arc height depends on kind. An archer shot over 10 units rises 1.2, and one over 4
            // units is clamped up to 0.75. A BlightHurler shot over 20 units rises 3.8. An Orc's
            // thrown axe is fixed at 1.1 and every other kind at 0.25.
            float height = kind == EnemyKind.SkeletonArcher
                ? Mathf.Clamp(Vector3.Distance(e.From, e.To) * 0.12f, 0.75f, 3f)
                : kind == EnemyKind.BlightHurler
                    ? Mathf.Clamp(Vector3.Distance(e.From, e.To) * 0.19f, 3f, 7f)
                    : (kind == EnemyKind.Orc ? 1.1f : 0.25f);
            return Vector3.Lerp(e.From, e.To, t) +
                   Vector3.up * Mathf.Sin(t * Mathf.PI) * height;
        }

        /// <summary>
        /// Type 1 draws only an impact burst and returns. Other types draw the flying missile, with
        /// a launch puff at the start.
        /// </summary>
        private void DrawEnemyMissile(BattleEffect e, float t, EnemyKind kind)
        {
            if (e.Type == 1)
            {
                for (int spark = 0; spark < 10; spark++)
                {
                    float angle = spark * 2.4f;
                    // Ten sparks spread from To to a radius of t * max(0.6, Size) while shrinking
                    // to nothing. The sin(2·angle) term scatters them up and down.
                    Vector3 offset = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle * 2) * 0.5f,
                        Mathf.Sin(angle)) * t * Mathf.Max(0.6f, e.Size);
                    Particle(kind == EnemyKind.OrcShaman ? 9 :
                             kind == EnemyKind.Orc ? 8 : 13,
                        e.To + offset, Vector3.one * 0.13f * (1 - t));
                }
                return;
            }
            Vector3 p = EnemyProjectilePosition(e, t, kind);
            Vector3 along = e.To - e.From;
            // The identity fallback avoids calling LookRotation on a zero vector when From equals
            // To.
            Quaternion aim = along.sqrMagnitude > 0.001f
                ? Quaternion.LookRotation(along) : Quaternion.identity;
            if (kind == EnemyKind.Orc)
            {
                // The axe tumbles 1080° in pitch over the flight, which is three turns. The handle
                // and blade pieces are all placed in this spinning frame so they turn together.
                Quaternion spin = aim * Quaternion.Euler(t * 1080, 0, -12);
                Particle(6, p, new Vector3(0.12f, 1.08f, 0.12f), spin);
                Particle(11, p + spin * new Vector3(0, -0.32f, 0),
                    new Vector3(0.17f, 0.3f, 0.17f), spin);
                Particle(8, p + spin * new Vector3(0, 0.33f, 0),
                    new Vector3(0.26f, 0.27f, 0.24f), spin);
                Particle(8, p + spin * new Vector3(-0.22f, 0.33f, 0),
                    new Vector3(0.23f, 0.19f, 0.22f), spin);
                Particle(8, p + spin * new Vector3(0.25f, 0.31f, 0),
                    new Vector3(0.36f, 0.33f, 0.23f), spin);
                Particle(8, p + spin * new Vector3(0.46f, 0.2f, 0),
                    new Vector3(0.23f, 0.49f, 0.24f), spin);
                Particle(12, p + spin * new Vector3(0.59f, 0.2f, 0),
                    new Vector3(0.065f, 0.49f, 0.26f), spin);
                Particle(12, p + spin * new Vector3(0.39f, 0.47f, 0),
                    new Vector3(0.34f, 0.055f, 0.25f), spin);
            }
            else
            {
                // Shamans get a smaller core and tighter beads. The bead radius is scale * 0.6,
                // which is 0.228 for a shaman against 0.432 otherwise.
                int accent = kind == EnemyKind.OrcShaman ? 9 : 13;
                float scale = kind == EnemyKind.OrcShaman ? 0.38f : 0.72f;
                Particle(11, p, Vector3.one * scale,
                    Quaternion.Euler(t * 430, t * 270, 30));
                for (int bead = 0; bead < 8; bead++)
                {
                    // Each bead sits a further 0.14 behind along the aim and is 0.012 smaller.
                    // Together they form a spiralling tail that turns 11 rad per unit of t.
                    float angle = bead * 1.7f + t * 11;
                    Vector3 offset = aim * new Vector3(
                        Mathf.Sin(angle) * scale * 0.6f,
                        Mathf.Cos(angle) * scale * 0.6f,
                        -bead * 0.14f);
                    Particle(accent, p + offset,
                        Vector3.one * (0.16f - bead * 0.012f));
                }
            }
            // The launch puff at From lasts for the first 16% of progress and shrinks linearly. At
            // t = 0.08 it is 0.075 in size.
            if (t < 0.16f)
            {
                for (int burst = 0; burst < 5; burst++)
                    Particle(kind == EnemyKind.Orc ? 7 : 9,
                        e.From + Vector3.up * burst * 0.08f,
                        Vector3.one * 0.15f * (1 - t / 0.16f));
            }
        }

        // ---------------------------------------------------------------------
        // Healing
        // ---------------------------------------------------------------------
        private static bool IsHealingEffect(BattleEffect effect)
        {
            // Source kind 18 counts both types 0 and 1 as healing. Source kind 16 counts type 1
            // only when it is an ability, and type 0 only when green exceeds red by more than
            // 0.12. For example, a colour with r 0.3 and g 0.5 qualifies. Every other source kind
            // returns false.
            if (effect.SourceKind == 18) return effect.Type == 0 || effect.Type == 1;
            return effect.SourceKind == 16 && (
                (effect.Type == 1 && effect.IsAbility) ||
                (effect.Type == 0 && effect.Color.g > effect.Color.r + 0.12f));
        }

        /// <summary>
        /// Type 0 draws a travelling stream with an arrival marker and returns. Any other type
        /// draws the expanding ground burst.
        /// </summary>
        private void DrawHealing(BattleEffect effect, float t)
        {
            float fade = 1f - t;
            if (effect.Type == 0)
            {
                Vector3 travel = effect.To - effect.From;
                Quaternion rotation = travel.sqrMagnitude > 0.001f
                    ? Quaternion.LookRotation(travel) : Quaternion.identity;
                for (int stream = 0; stream < 10; stream++)
                {
                    // Each piece starts 0.06 later than the one before and moves 1.4 times as fast
                    // as t. Piece 0 reaches To at t ≈ 0.71, while piece 9 is only at 86% of the
                    // path when t = 1.
                    float reach = Mathf.Clamp01(t * 1.4f - stream * 0.06f);
                    // Small parallel offsets keep the stream from being one line.
                    float angle = stream * 1.5f + t * 8f;
                    Vector3 offset = rotation * new Vector3(
                        Mathf.Cos(angle) * 0.1f, Mathf.Sin(angle) * 0.1f, 0f);
                    Vector3 position = Vector3.Lerp(effect.From, effect.To, reach) + offset;
                    Particle((stream % 3) == 0 ? 10 : 13, position,
                        new Vector3(0.075f, 0.075f, 0.25f) * (0.35f + 0.65f * fade), rotation);
                }
                // Restoration gathers around the wounded member as the projectile
                // lands.
                float arrival = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.4f, 0.85f, t)) * fade;
                Particle(12, effect.To + Vector3.up * 0.25f,
                    new Vector3(0.09f, 0.65f, 0.09f) * arrival);
                Particle(10, effect.To + Vector3.up * 0.36f,
                    new Vector3(0.42f, 0.09f, 0.09f) * arrival);
                return;
            }
            // Payload: an expanding restoring light over the healed footprint.
            float radius = Mathf.Max(1f, effect.Size);
            // Twenty-four rays 15° apart spread from 25% to 100% of the radius and rise by up to
            // 0.3 at t = 0.5.
            for (int ray = 0; ray < 24; ray++)
            {
                float angle = ray * Mathf.PI / 12f;
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle))
                    * radius * (0.25f + 0.75f * t);
                Vector3 position = effect.To + offset +
                    Vector3.up * (0.13f + Mathf.Sin(t * Mathf.PI) * 0.3f);
                Particle((ray % 3) == 0 ? 10 : 13, position,
                    new Vector3(0.12f, 0.07f, 0.24f) * fade,
                    Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f));
                // Every third sunburst ray also lifts a small lit mote.
                if ((ray % 3) == 0)
                    Particle(12, position + Vector3.up * (0.15f + t * 0.6f),
                        new Vector3(0.06f, 0.23f, 0.06f) * fade);
            }
        }

        // ---------------------------------------------------------------------
        // Wyrmling bolt
        // ---------------------------------------------------------------------
        public static Vector3 WyrmBoltPosition(BattleEffect effect, float progress)
            => Vector3.Lerp(effect.From, effect.To, Mathf.Clamp01(progress));

        /// <summary>
        /// Type 0 draws the bolt in flight. Any other type draws its impact at To. Ability bolts
        /// get a longer lance, a longer trail and orbiting sparks.
        /// </summary>
        private void DrawWyrmBolt(BattleEffect effect, float t)
        {
            Vector3 travel = effect.To - effect.From;
            Quaternion rotation = travel.sqrMagnitude > 0.001f
                ? Quaternion.LookRotation(travel) : Quaternion.identity;
            bool breathAbility = effect.IsAbility;
            float length = breathAbility ? 3.1f : 2.4f;
            if (effect.Type == 0)
            {
                Vector3 head = WyrmBoltPosition(effect, t);
                // The center piece sits 0.48 of the lance length ahead of the head along the
                // travel direction.
                Vector3 center = head + rotation * (Vector3.forward * length * 0.48f);
                Particle(6, head, new Vector3(0.12f, 0.12f, length), rotation);
                Particle(10, head, new Vector3(0.18f, 0.18f, 0.56f), rotation);
                Particle(12, center, new Vector3(0.2f, 0.16f, 0.62f), rotation);
                // Wing/tail ribs on either side of the lance.
                for (int rib = -1; rib <= 1; rib += 2)
                {
                    Particle(8, center + rotation *
                        new Vector3(rib * 0.2f, 0, -0.19f),
                        new Vector3(0.12f, 0.1f, 0.48f),
                        rotation * Quaternion.Euler(0, rib * 32, 0));
                    Particle(10, head + rotation *
                        new Vector3(rib * 0.15f, 0, -length * 0.35f),
                        new Vector3(0.4f, 0.06f, 0.33f), rotation);
                }
                // Trail pieces sit 0.34 apart behind the head, with 9 of them for an ability and 4
                // otherwise. Each is 6.5% narrower than the one before.
                for (int trail = 1; trail <= (breathAbility ? 9 : 4); trail++)
                {
                    Vector3 trailPosition = head - rotation *
                        Vector3.forward * (trail * 0.34f);
                    float width = (breathAbility ? 0.11f : 0.065f) *
                        (1f - trail * 0.065f);
                    Particle((trail % 3) == 0 ? 12 : 10, trailPosition,
                        new Vector3(width, width, 0.5f), rotation);
                }
                // Breath sparks orbit around the bolt as it flies.
                if (breathAbility)
                    for (int spark = 0; spark < 4; spark++)
                    {
                        // The sparks are driven by Time.time instead of t, so they spin at 5 rad/s
                        // whatever the progress.
                        float orbit = spark * Mathf.PI * 0.5f + Time.time * 5;
                        Particle(12, head + rotation * new Vector3(
                            Mathf.Cos(orbit) * 0.25f, Mathf.Sin(orbit) * 0.25f, -0.5f),
                            new Vector3(0.045f, 0.045f, 0.9f), rotation);
                    }
                // This muzzle ring uses age, MaxLife - Life, instead of t. It starts at full size
                // and is gone once 0.16 of life has passed, drawing six spokes 60° apart at radius
                // 0.36 around From.
                float arrival = Mathf.Clamp01(1f - (effect.MaxLife - effect.Life) / 0.16f);
                if (arrival > 0f)
                    for (int burst = 0; burst < 6; burst++)
                    {
                        float angle = burst * Mathf.PI / 3f;
                        Particle(10, effect.From + rotation * new Vector3(
                            Mathf.Cos(angle) * 0.36f, Mathf.Sin(angle) * 0.36f, 0),
                            new Vector3(0.06f, 0.06f, 0.55f) * arrival, rotation);
                    }
            }
            else
            {
                float burnOut = 1f - t;
                // The impact core is pulled back 0.3 from To along the travel direction and
                // shrinks as 1 - t.
                Vector3 burst = effect.To - rotation * Vector3.forward * 0.3f;
                Particle(12, burst, new Vector3(0.12f, 0.12f, 0.95f) * burnOut,
                    rotation);
                for (int ring = 0; ring < 8; ring++)
                {
                    // Eight spokes 45° apart push outward from 0.2 to 1.15 and are each aimed
                    // along their own spoke. The -0.2 z term keeps that vector from ever being
                    // zero.
                    float angle = ring * Mathf.PI / 4f;
                    Vector3 offset = rotation * new Vector3(
                        Mathf.Cos(angle), Mathf.Sin(angle), -0.2f);
                    Particle((ring & 1) == 0 ? 10 : 8,
                        effect.To + offset * (0.2f + t * 0.95f),
                        new Vector3(0.07f, 0.07f, 0.35f) * burnOut,
                        Quaternion.LookRotation(offset));
                }
            }
        }

        // ---------------------------------------------------------------------
        // Siege machine visual identity
        // ---------------------------------------------------------------------
        public static Vector3 SiegeProjectilePosition(BattleEffect effect,
                                                      float progress)
        {
            // Progress is clamped, so any value outside 0..1 returns an endpoint.
            float t = Mathf.Clamp01(progress);
            float distance = Vector3.Distance(effect.From, effect.To);
            bool mortar = effect.SourceKind == 8;
            // SourceKind 20 flies flat. The mortar peaks at a quarter of the distance, clamped to
            // 4.5..10, and the rest peak at 0.18 of it, clamped to 2.2..8. For a distance of 20
            // that is 5 versus 3.6. Both shapes equal 1 at t = 0.5 and 0 at the ends.
            float peak = effect.SourceKind == 20 ? 0 :
                mortar ? Mathf.Clamp(distance * 0.25f, 4.5f, 10f) :
                Mathf.Clamp(distance * 0.18f, 2.2f, 8f);
            return Vector3.Lerp(effect.From, effect.To, t) + Vector3.up * (
                mortar ? Mathf.Sin(t * Mathf.PI) : 4f * t * (1 - t)) * peak;
        }

        /// <summary>
        /// A star of 3 or more maps to 10 and a star of 2 maps to 4. Every other value, including
        /// 1, 0 and negatives, maps to 5.
        /// </summary>
        public static int SiegeStarAccent(int star)
            => star >= 3 ? 10 : star == 2 ? 4 : 5;

        /// <summary>
        /// Draws a siege shot from its source kind: 8 takes the mortar paths and 20 the flat,
        /// launch-free path. The sections run in this order: launch flash, launch dust, projectile
        /// body, then the trailing tail.
        /// </summary>
        private void DrawSiegeFlight(BattleEffect effect, float t)
        {
            bool mortar = effect.SourceKind == 8;
            bool gyrocopter = effect.SourceKind == 20;
            Vector3 position = SiegeProjectilePosition(effect, t);
            // The heading comes from the difference between samples 0.025 either side of t. At the
            // ends the window is clamped, so it becomes one-sided.
            Vector3 motion = SiegeProjectilePosition(effect,
                Mathf.Min(1f, t + 0.025f)) - SiegeProjectilePosition(effect,
                Mathf.Max(0f, t - 0.025f));
            Quaternion flightRotation = motion.sqrMagnitude > 0.001f
                ? Quaternion.LookRotation(motion) : Quaternion.identity;
            int accent = SiegeStarAccent(effect.SourceStar);
            // Age counts in life units. It drives the launch flash and the dust, while t drives
            // the flight path.
            float age = effect.MaxLife - effect.Life;
            // Warmachine round / mortar launch bursts.
            float launch = gyrocopter ? 0 : Mathf.Clamp01(
                1f - age / (mortar ? 0.34f : 0.36f));
            if (launch > 0)
            {
                Vector3 horizontal = effect.To - effect.From;
                horizontal.y = 0;
                Quaternion aim = horizontal.sqrMagnitude > 0.001f
                    ? Quaternion.LookRotation(horizontal) : Quaternion.identity;
                Vector3 launchVector = SiegeProjectilePosition(effect, 0.02f) - effect.From;
                // The mortar flash always points steeply up at -82° pitch whatever the target.
                // Other launches follow the arc's first 2% of travel, and fall back to the flat
                // aim if that is zero.
                Quaternion launchRotation = mortar
                    ? Quaternion.Euler(-82, 0, 0) : launchVector.sqrMagnitude > 0.001f
                        ? Quaternion.LookRotation(launchVector) : aim;
                Particle(accent, effect.From + launchRotation * Vector3.forward * 0.22f,
                    new Vector3(mortar ? 0.52f : 0.78f,
                        mortar ? 0.52f : 0.7f, mortar ? 0.9f : 1.5f) * launch,
                    launchRotation);
                Particle(12, effect.From + launchRotation * Vector3.forward * 0.18f,
                    new Vector3(0.26f, 0.26f, 0.64f) * launch, launchRotation);
                for (int bead = 0; bead < 5; bead++)
                    Particle(accent, effect.From + launchRotation * new Vector3(
                        Mathf.Sin(bead * 2.4f) * 0.32f,
                        Mathf.Cos(bead * 2.4f) * 0.28f, 0.35f),
                        new Vector3(0.09f, 0.09f, 0.58f) * launch, launchRotation);
            }
            // Launch dust lasts 0.48 s of age, rising straight up for a mortar and along the
            // ground toward the target otherwise.
            if (!gyrocopter && age < 0.48f)
            {
                // Landing goes from 0 to 1 over the dust's life. Puff size is (0.16 + 0.36L)(1 -
                // 0.8L), which is 0.16 at the start, about 0.19 at L = 0.5 and 0.104 at the end.
                float landing = age / 0.48f;
                Vector3 horizontal = effect.To - effect.From;
                horizontal.y = 0;
                horizontal = horizontal.sqrMagnitude > 0.001f
                    ? horizontal.normalized : Vector3.forward;
                for (int burst = 0; burst < 4; burst++)
                {
                    Vector3 direction = mortar ? Vector3.up : horizontal;
                    Vector3 sideways = new Vector3(
                        Mathf.Cos(burst * 2.4f), burst * 0.13f,
                        Mathf.Sin(burst * 2.4f));
                    Particle(burst % 2 == 0 ? 6 : 11,
                        effect.From + direction * (0.15f + landing * 0.72f) +
                        Vector3.up * (landing * 0.38f) + sideways *
                        (0.1f + landing * 0.18f),
                        Vector3.one * (0.16f + landing * 0.36f) * (1 - landing * 0.8f),
                        Quaternion.Euler(burst * 39, landing * 100, burst * 27));
                }
            }
            // Mortar and source kind 20 shots use a 0.3 body, and the rest use 0.42.
            float scale = gyrocopter || mortar ? 0.3f : 0.42f;
            Particle(11, position, Vector3.one * scale, flightRotation *
                Quaternion.Euler(t * 360, t * 200, 45));
            Particle(8, position,
                new Vector3(scale * 0.86f, scale * 0.86f, scale * 0.32f), flightRotation);
            if (mortar)
            {
                // Only the mortar gets an extra accent piece, 0.2 behind the body along its
                // motion.
                Particle(accent, position - motion.normalized * 0.2f,
                    Vector3.one * 0.11f);
            }
            // Compact tail along the earlier flight path.
            for (int trail = 1; trail <= 5; trail++)
            {
                // Trail k samples the path at t - k * 0.035 for a mortar or t - k * 0.025
                // otherwise, floored at 0. Early in flight, for example at t = 0.1 with a
                // non-mortar, pieces 4 and 5 both sit at From.
                float older = Mathf.Max(0, t - trail * (mortar ? 0.035f : 0.025f));
                Vector3 olderPosition = SiegeProjectilePosition(effect, older);
                // Only the nearest tail piece uses the star accent. Sizes fall from 0.178 to 0.09.
                Particle(trail < 2 ? accent : 6, olderPosition,
                    Vector3.one * (0.2f - trail * 0.022f),
                    Quaternion.Euler(trail * 37, t * 190, trail * 56));
            }
        }
    }
}
