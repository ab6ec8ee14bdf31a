/*
 * Queues the battle's per-frame visuals: falling boss debris, boss warning circles, spell-area
 * effects and player squads with their members and banners. Effects go out through Particle, and
 * unit bodies go through AddModel. AddModel appends a transform, a motion vector and an owner
 * appearance to parallel lists keyed by model and rank. DrawAnimated later flushes one of those
 * keys with instanced draws. Motion, ShownFacing and DrawSquad keep per-id dictionaries
 * (motionTracks, shownFacings, downedPoses) across frames, so smoothing, hurt flashes and death
 * poses depend on being fed the same ids frame after frame.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Pritanor.Platform;
using System.Collections.Generic;

namespace Pritanor {
public sealed partial class BattlePresentation
{
    void BossFallingChunk(Vector3 ground, float progress, bool ice) {
        // The chunk falls linearly from 14.6 above the ground at progress 0
        // to 0.6 at progress 1.
        var at = ground + Vector3.up * ((1f - progress) * 14f + 0.6f);
        // Chunks outside the visibility test with a 3-unit margin are skipped before any particle
        // is queued.
        if (!Visible(at, 3f)) return;
        // The tumble grows with progress; at progress 0.5 the chunk is pitched 90° and yawed 120°.
        var chunk = Quaternion.Euler(progress * 180f, progress * 240f, 25f);
        // The ice variant uses a taller, narrower body than the rock variant.
        Particle(ice ? 4 : 11, at, new Vector3(ice ? 0.65f : 1.05f, ice ? 1.55f : 1.15f, ice ? 0.65f : 1.05f), chunk);
        Particle(ice ? 12 : 5, at + chunk * Vector3.up * 0.28f, new Vector3(0.2f, ice ? 1.05f : 0.8f, 0.22f), chunk);
        // Three trailing blocks sit 0.6, 1.2 and 1.8 above the chunk and shrink to 0.185, 0.15 and
        // 0.115.
        for (int i = 1; i <= 3; i++) Particle(ice ? 4 : 10, at + Vector3.up * i * 0.6f, Vector3.one * (0.22f - i * 0.035f), chunk);
    }
    /// <summary>
    /// Draws a ground ring of 40 dashes plus a centre cross; pulse scales every dash so the ring
    /// can throb.
    /// </summary>
    void BossCircle(CanyonTerrain map, Vector3 center, float radius, int color, float pulse, bool aftershock) {
        if (!Visible(center, radius + 2f)) return;
        for (int i = 0; i < 40; i++) {
            // Each dash sits at a 9° step, so 40 steps close the circle.
            float a = i * Mathf.PI / 20f;
            var point = center + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
            // Dashes follow the terrain rather than the centre's height, so the ring hugs slopes.
            point.y = map.GroundHeight(point) + 0.13f;
            // The dash length πr/20 equals the arc between neighbours plus 0.03, so dashes just
            // touch. Rotating by -a turns the local z axis onto the circle's tangent.
            Particle(color, point, new Vector3(0.12f, 0.035f, Mathf.PI * radius / 20f + 0.03f) * pulse, Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f));
        }
        center.y = map.GroundHeight(center) + 0.16f;
        // An aftershock marks the centre cross with colour 10 in place of the ring colour.
        Particle(aftershock ? 10 : color, center, new Vector3(0.12f, 0.04f, 0.9f)); Particle(aftershock ? 10 : color, center, new Vector3(0.9f, 0.04f, 0.12f));
    }
    void DrawSpellAreas(BattleSimulation battle, CanyonTerrain map) { int count = 0; Camera camera = Camera.main; foreach (var area in battle.Areas) {
        // Expired areas, areas with no pulses left and fogged areas are never drawn.
        if (area.ExpiresAt <= battle.Elapsed || area.PulsesLeft <= 0 || !FogOfWarPresentation.IsVisible(area.Position)) continue;
        // Areas whose viewport point is behind the camera or more than 12% outside the screen are
        // skipped, and they do not count toward the cap.
        if (camera != null) { var screen = camera.WorldToViewportPoint(area.Position); if (screen.z < 0 || screen.x < -0.12f || screen.x > 1.12f || screen.y < -0.12f || screen.y > 1.12f) continue; }
        // At most 96 areas are drawn; reaching the 97th ends the whole pass, not just this area.
        if (count++ >= 96) return;
        if (area.SourceKind == 22) { DrawTempestArea(area, battle.Elapsed, map); continue; }
        bool wardstones = area.SourceKind == 7, murkUnguent = area.SourceKind == 10, stormGrove = area.SourceKind == 8;
        bool verdant = area.SourceKind == 3 && area.Interval > 0f;
        // The pulse swings between 0.7 and 1.0, and its phase is offset by the area id so
        // neighbouring areas do not throb together.
        int ring = stormGrove ? 5 : wardstones ? 13 : murkUnguent ? 9 : 4; float pulse = 0.85f + 0.15f * Mathf.Sin(Time.time * 4f + area.Id);
        // The outer ring uses 16 dashes at 22.5° steps, each lifted 0.11 above the terrain.
        for (int i = 0; i < 16; i++) { float a = i * Mathf.PI / 8f; var point = area.Position + new Vector3(Mathf.Cos(a) * area.Radius, 0.11f, Mathf.Sin(a) * area.Radius); point.y = map.GroundHeight(point) + 0.11f; Particle(ring, point, new Vector3(0.13f, 0.035f, 0.38f) * pulse, Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f)); }
        if (stormGrove) {
            for (int i = 0; i < 18; i++) {
                // 2.39996 rad is the golden angle. Paired with the square-root distance it
                // scatters the 18 sprouts evenly over the disc.
                float a = i * 2.39996f;
                // The sprouts fill out to 85% of the radius; the first sits at about 0.14 of the
                // radius (sqrt(0.5/18)·0.85).
                float distance = area.Radius * Mathf.Sqrt((i + 0.5f) / 18f) * 0.85f;
                var ground = area.Position + new Vector3(Mathf.Cos(a) * distance, 0f, Mathf.Sin(a) * distance);
                ground.y = map.GroundHeight(ground) + 0.10f;
                // Stalk height loops from 0.16 to 0.5 every 2/3 s, staggered by i so the sprouts
                // do not rise in step.
                float rise = 0.16f + Mathf.Repeat(Time.time * 1.5f + i * 0.317f, 1f) * 0.34f;
                Particle(11, ground, new Vector3(0.38f, 0.035f, 0.33f));
                // The stalk is centred at half its height so its base stays on the ground.
                Particle(i % 3 == 0 ? 10 : 5, ground + Vector3.up * rise * 0.5f, new Vector3(0.16f, rise, 0.13f) * pulse);
            }
        } else if (verdant) {
            for (int i = 0; i < 24; i++) {
                // Each mote's cycle runs from 0 to 1 in about 1.47 s, offset by index and area id.
                float cycle = Mathf.Repeat(Time.time * 0.68f + i * 0.38197f + area.Id * 0.13f, 1f);
                // The spiral turns over time, with three different speeds chosen by i % 3.
                float a = i * 2.39996f - Time.time * (0.8f + i % 3 * 0.12f);
                float distance = area.Radius * Mathf.Sqrt((i + 0.5f) / 24f) * 0.94f;
                var p = area.Position + new Vector3(Mathf.Cos(a) * distance, 0.16f + (1f - cycle) * 2.7f, Mathf.Sin(a) * distance);
                // This replaces the y set above with a terrain-relative height that falls from
                // 2.86 to 0.16 as the cycle goes from 0 to 1.
                p.y = map.GroundHeight(p) + 0.16f + (1f - cycle) * 2.7f;
                Particle(i % 4 == 0 ? 8 : 4, p, new Vector3(0.075f, 0.16f, 0.075f), Quaternion.Euler(18f, a * Mathf.Rad2Deg, 25f));
            }
        } else if (wardstones) {
            // The floor plate is turned 45° and spans 1.22 times the radius on each side.
            Particle(13, area.Position + Vector3.up * 0.06f, new Vector3(area.Radius * 1.22f, 0.028f, area.Radius * 1.22f), Quaternion.Euler(0f, 45f, 0f));
            // Five motes rise 0.6 at 58% of the radius and shrink from 0.125 to 0.025 as they
            // climb.
            for (int i = 0; i < 5; i++) { float rise = Mathf.Repeat(Time.time * 0.65f + i * 0.21f + area.Id * 0.13f, 1f); float a = i * 2.39996f + area.Id; Particle(13, area.Position + new Vector3(Mathf.Cos(a) * area.Radius * 0.58f, 0.12f + rise * 0.6f, Mathf.Sin(a) * area.Radius * 0.58f), Vector3.one * (0.1f * (1f - rise) + 0.025f)); }
        } else Particle(ring, area.Position + Vector3.up * 0.14f, new Vector3(0.8f, 0.06f, 0.8f), Quaternion.Euler(0f, Time.time * 45f, 0f));
    } }
    void DrawSquad(SquadState s, Vector3 position, float facing, float health, MemberCombatState[] members = null, float elapsed = 0f) {
        // Support kinds fall into a fixed slight tilt when downed and get a wider torch light
        // pool.
        bool support = s.Kind == UnitKind.BombardCannon || s.Kind == UnitKind.MortarBattery || s.Kind == UnitKind.WyrmBane || s.Kind == UnitKind.AetherColossus || s.Kind == UnitKind.DwarfGyrocopter || s.Kind == UnitKind.IronrootAncient;
        int members_n = CouncilModel.MemberCount(s.Kind, s.Star);
        float scale = FriendlyScale(s.Star);
        var rotation = Quaternion.Euler(0f, facing, 0f);
        var owner = CommanderAppearance(s.Owner, s.Id);
        bool showRank = ShowSquadRank(s.Id);
        // Only this member index can carry a torch, and only while the shared torch budget allows
        // it.
        int torchMember = FirstTorchBearer(members);
        for (int i = 0; i < members_n; i++) {
            var point = rotation * BattleSimulation.MemberOffset(i, members_n, s.Kind);
            // A null or short members array leaves a member untracked; it is then drawn at its
            // formation offset.
            MemberCombatState state = members != null && i < members.Length ? members[i] : null;
            if (state != null && state.Health <= 0f) {
                if (s.Kind == UnitKind.DwarfGyrocopter) {
                    DrawGyrocopterCrash(s, state, elapsed, scale, owner);
                    continue;
                }
                // The death pose is stored the first frame a member is seen dead, so the fall
                // animates from that moment and position.
                if (!downedPoses.TryGetValue(state.Id, out var pose)) { pose = new DownedPose { Position = state.Position, Facing = state.Facing, Time = Time.time }; downedPoses[state.Id] = pose; }
                // The fall eases in over 0.48 s.
                float progress = Mathf.SmoothStep(0f, 1f, (Time.time - pose.Time) / 0.48f);
                // Non-support members pitch up to 82° and roll -12° as they fall; support kinds
                // stay at a constant 12° and 7°.
                var fallen = Quaternion.Euler(0f, pose.Facing, 0f) * Quaternion.Euler(support ? 12f : 82f * progress, 0f, support ? 7f : -12f * progress);
                // The body shifts up 0.14 and back 0.3 along its stored facing while it falls.
                var sinkPoint = pose.Position + Vector3.up * (0.14f * progress) + Quaternion.Euler(0f, pose.Facing, 0f) * Vector3.back * (0.3f * progress);
                AddModel((int)s.Kind, s.Star, sinkPoint, fallen, scale, Vector4.zero, owner);
                continue;
            }
            if (state != null) {
                // Once a member is alive again, its cached pose and crash entries are cleared, so
                // a later death starts a fresh animation.
                downedPoses.Remove(state.Id);
                if (s.Kind == UnitKind.DwarfGyrocopter) gyrocopterCrashes.Remove(state.Id);
            }
            var memberPoint = state != null ? PresentationPosition(state.Id, state.Position) : position + point;
            // During a lunge the member slides between the stored points; with 0.14 s left of a
            // 0.28 s lunge, smoothstep(0.5) puts it halfway.
            if (state != null && state.LungeUntil > elapsed) memberPoint = Vector3.Lerp(state.LungeFrom, state.LungeTo, Mathf.SmoothStep(0f, 1f, 1f - (state.LungeUntil - elapsed) / (s.Kind == UnitKind.ScoutBrigade ? 0.42f : s.Kind == UnitKind.DawnKnight ? 0.4f : 0.28f)));
            // Untracked formation points are snapped to the terrain, and the gyrocopter flies 7
            // units higher.
            if (state == null && lightingTerrain != null) memberPoint.y = lightingTerrain.GroundHeight(memberPoint) + 0.02f + (s.Kind == UnitKind.DwarfGyrocopter ? 7 : 0);
            // Culling happens here, so AddModel below is told the model is already visible.
            if (!ModelVisible((int)s.Kind, s.Star, memberPoint, scale)) continue;
            // During a committed attack the facing snaps to its target; otherwise ShownFacing
            // turns it gradually.
            var itemRotation = state != null
                ? Quaternion.Euler(0f, ShownFacing(state.Id, PresentationFacing(state.Id, state.Facing), state.AttackUntil > elapsed, Time.deltaTime), 0f)
                : rotation;
            // This value is the window Motion divides the remaining attack time by, so a longer
            // window makes the attack ramp read more slowly.
            float movementScale = s.Kind == UnitKind.IronrootAncient ? 0.8f : s.Kind == UnitKind.TempestArchon ? 0.5f : s.Kind == UnitKind.ScoutBrigade && state != null && state.RifleAttackUntil > elapsed ? 0.45f : s.Kind == UnitKind.MortarBattery ? 1.1f : s.Kind == UnitKind.BombardCannon ? 0.5f : s.Kind == UnitKind.BattleCleric ? 0.65f : s.Kind == UnitKind.Sapper ? 0.75f : CouncilModel.Definitions[(int)s.Kind].IsMelee ? 0.6f : 0.45f;
            // Untracked members get an idle motion whose phase seed comes from the squad id and
            // member index.
            var motion = state == null
                ? new Vector4(0f, 0f, (s.Id * 10 + i) % 73 * 0.37f, 1f)
                : Motion(state.Id, memberPoint, state.AttackUntil, elapsed, state.Health / Mathf.Max(1f, state.MaxHealth), movementScale);
            if (state != null && s.Kind == UnitKind.ScoutBrigade) {
                // Scout w codes are 10 for rifle fire, 11 for melee and 12 for reload; during a
                // reload, y is the fraction left of 6 s.
                if (state.RifleAttackUntil > elapsed) motion.w = 10f; else if (state.AttackUntil > elapsed) motion.w = 11f; else if (state.RifleReloadUntil > elapsed) { motion.w = 12f; motion.y = Mathf.Clamp01((state.RifleReloadUntil - elapsed) / 6f); }
            }
            // The flare stays at 1 while more than 5 s of empowerment remain and fades to 0 by
            // 4.55 s remaining; w becomes 20 plus the flare.
            if (state != null && s.Kind == UnitKind.DawnKnight && state.HolyEmpowerUntil > elapsed) { float flare = Mathf.Clamp01((state.HolyEmpowerUntil - elapsed - 4.55f) / 0.45f); motion.w = 20f + flare; DrawHolyBladeLight(state.Id, memberPoint, itemRotation, scale, motion, flare); }
            // Eight shield plates orbit 0.46 from a point 0.8 above the member, alternating
            // colours 10 and 4.
            if (state != null && state.OverclockUntil > elapsed && state.OverclockShield > 0f) { var core = memberPoint + Vector3.up * 0.8f * scale; for (int ring = 0; ring < 8; ring++) { float angle = ring * Mathf.PI / 4f + Time.time; Particle(ring % 2 == 0 ? 10 : 4, core + itemRotation * new Vector3(Mathf.Cos(angle) * 0.46f, Mathf.Sin(angle) * 0.46f, -0.18f), new Vector3(0.11f, 0.16f, 0.07f), itemRotation * Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg)); } }
            // The order of these w writes matters: the shield adds 2 to whatever mode is already
            // set, while the cast and parry lines below replace w outright.
            if (state != null && s.Kind == UnitKind.ShieldInfantry && state.ShieldHealth > 0f && state.ShieldUntil > elapsed) motion.w += 2f;
            if (state != null && (s.Kind == UnitKind.IronrootAncient || s.Kind == UnitKind.TempestArchon) && state.CastUntil > elapsed) motion.w = 40f;
            // The parry mode runs from 6 down to 5 over the last 0.32 s.
            if (state != null && s.Kind == UnitKind.Oathblade && state.ParryUntil > elapsed) motion.w = 5f + Mathf.Clamp01((state.ParryUntil - elapsed) / 0.32f);
            AddModel((int)s.Kind, s.Star, memberPoint, itemRotation, scale, motion, owner, true);
            if (state != null && s.Kind == UnitKind.ShieldInfantry) DrawVanguardShieldwall(state, memberPoint, itemRotation, scale, motion, elapsed);
            if (s.Kind == UnitKind.IronrootAncient || s.Kind == UnitKind.TempestArchon) DrawLegendaryPresence(s, state, memberPoint, itemRotation, scale, elapsed);
            if (state != null) DrawFear(state, memberPoint, scale, elapsed);
            // The local player's members get two angled chevrons on the ground behind them; the
            // owner is clamped to colours 0 to 3.
            if (s.Owner == localOwner) { var marker = memberPoint; marker.y = lightingTerrain != null ? lightingTerrain.GroundHeight(memberPoint) + 0.08f : memberPoint.y + 0.08f; Particle(Mathf.Clamp(s.Owner, 0, 3), marker + new Vector3(-0.18f, 0f, -0.28f), new Vector3(0.085f,0.025f,0.4f), Quaternion.Euler(0,-40,0)); Particle(Mathf.Clamp(s.Owner, 0, 3), marker + new Vector3(0.18f, 0f, -0.28f), new Vector3(0.085f,0.025f,0.4f), Quaternion.Euler(0,40,0)); }
            // Carried torches are capped by MaxFriendlyTorchBearers across everything that shares
            // friendlyTorchBearers.
            if (i == torchMember && nightLights.TorchStrength > 0.005f && friendlyTorchBearers < MaxFriendlyTorchBearers) { friendlyTorchBearers++; DrawCarriedTorch(memberPoint, itemRotation, meshes[(int)s.Kind].bounds.max.y, scale, s.Id * 10 + i); nightLights.AddPool(lightingTerrain, memberPoint, support ? 3.1f : 2.7f); }
            // Rank-2 and rank-3 members get shoulder gems, and rank 3 adds a crest; these follow
            // the member's rotation and scale.
            if (s.Star >= 2) { int gem = s.Star == 3 ? 10 : 8; Particle(gem, memberPoint + itemRotation * new Vector3(-0.35f, 1.03f, 0f) * scale, new Vector3(0.22f, 0.11f, 0.2f) * scale, itemRotation); Particle(gem, memberPoint + itemRotation * new Vector3(0.35f, 1.03f, 0f) * scale, new Vector3(0.22f, 0.11f, 0.2f) * scale, itemRotation); if (s.Star == 3) Particle(10, memberPoint + itemRotation * new Vector3(0f, 1.48f, 0.01f) * scale, new Vector3(0.16f, 0.19f, 0.31f), itemRotation); }
            if (state != null && state.CastUntil > elapsed && (s.Kind == UnitKind.Ranger || s.Kind == UnitKind.WindrunnerSentinel)) DrawArcherCast(s.Kind, memberPoint, itemRotation, scale, state.CastUntil - elapsed);
            else if (state != null && state.CastUntil > elapsed && s.Kind != UnitKind.ShieldInfantry) for (int ring = 0; ring < 6; ring++) { float angle = ring * Mathf.PI / 3f + Time.time * 3f; int color = s.Kind == UnitKind.Ranger || s.Kind == UnitKind.Oathblade || s.Kind == UnitKind.DawnKnight ? 10 : s.Kind == UnitKind.ShieldInfantry || s.Kind == UnitKind.FrostMage ? 4 : s.Kind == UnitKind.Alchemist ? 13 : 9; Particle(color, memberPoint + new Vector3(Mathf.Cos(angle)*0.55f,0.3f,Mathf.Sin(angle)*0.55f), Vector3.one*0.12f); }
            if (state != null) DrawFriendlyFrost(state, memberPoint, scale);
        }

        // Banner colour uses the owner clamped to 0 to 3, the same as the chevrons.
        int flag = Mathf.Clamp(s.Owner, 0, 3);
        // A destroyed squad leaves a fallen banner on the ground; a gyrocopter squad leaves
        // nothing here.
        if (health <= 0f) {
            if (s.Kind == UnitKind.DwarfGyrocopter) return;
            Particle(flag, position + Vector3.up * 0.12f, new Vector3(1.8f, 0.07f, 0.08f), Quaternion.Euler(0f, 35f, 0f));
            Particle(flag, position + new Vector3(0.65f, 0.12f, 0.12f), new Vector3(0.6f, 0.05f, 0.38f));
            return;
        }
        Particle(flag, position + new Vector3(-1.1f, 1.05f, 0f), new Vector3(0.055f, 2.1f, 0.055f));
        Particle(flag, position + new Vector3(-0.8f, 1.83f, 0f), new Vector3(0.6f, 0.38f, 0.06f));
        // Rank diamonds are centred over the banner; at rank 3 they sit at x -0.18, 0 and 0.18.
        if (showRank) for (int i = 0; i < s.Star; i++) Particle(s.Star == 1 ? 7 : s.Star == 2 ? 8 : 10, position + new Vector3((i - (s.Star - 1) * 0.5f) * 0.18f, 3.1f, 0f), Vector3.one * 0.12f, Quaternion.Euler(0f, 0f, 45f));
        if (s.Star >= 2) { int gem = s.Star == 2 ? 8 : 10; Particle(gem, position + new Vector3(-0.36f, 1.7f, 0f), new Vector3(0.22f, 0.14f, 0.24f)); Particle(gem, position + new Vector3(0.36f, 1.7f, 0f), new Vector3(0.22f, 0.14f, 0.24f)); }
        // Rank-3 squads with rank shown also get a ring of 36 markers with radius 3.5.
        if (s.Star == 3 && showRank) for (int i = 0; i < 36; i++) { float a = i * Mathf.PI / 18f; Particle(10, position + new Vector3(Mathf.Cos(a) * 3.5f, 0.12f, Mathf.Sin(a) * 3.5f), new Vector3(0.22f,0.04f,0.22f)); }
    }
    /// <summary>
    /// Ranks 0 and 1 share the 0.88 scale, and any rank of 3 or more uses 1.34.
    /// </summary>
    public static float FriendlyScale(int star) => star >= 3 ? 1.34f : star == 2 ? 1.08f : 0.88f;
    public static float EnemyBodyScale(EnemyKind kind) => kind switch {
        EnemyKind.OrcWarAirship => 1.35f,
        EnemyKind.OrcAirship => 1f,
        EnemyKind.OrcCatapult => 1f,
        EnemyKind.SkeletonGiant => 1.28f,
        EnemyKind.DeathKnight => 1.12f,
        EnemyKind.Warboss => 1.18f,
        EnemyKind.TimberSiegeTank => 1.45f,
        EnemyKind.FrostDrake => 2.1f,
        EnemyKind.Wurm => 1.42f,
        EnemyKind.Ram => 1.45f,
        EnemyKind.Troll => 1.75f,
        EnemyKind.Skitterer or EnemyKind.Parasite => 0.62f,
        _ => 0.95f,
    };
    /// <summary>
    /// The height is the top of the ranked mesh times the body scale, plus 0.15.
    /// </summary>
    public float HeadHeight(UnitKind kind, int star) => RankMesh((int)kind, star).bounds.max.y * FriendlyScale(star) + 0.15f;
    /// <summary>
    /// Enemy meshes follow the friendly ones, so the model index is offset by FriendlyCount; both
    /// the kind scale and the rank scale apply.
    /// </summary>
    public float HeadHeight(EnemyKind kind, int star) => RankMesh(FriendlyCount + (int)kind, star).bounds.max.y * EnemyBodyScale(kind) * BattleSimulation.EnemyVisualScale(star) + 0.15f;
    /// <summary>
    /// Unknown, dead and full-health ids return 0. Otherwise the value is 1 for 0.6 s after the
    /// last hit and then fades over 0.35 s; at 0.775 s it is (0.95-0.775)/0.35 = 0.5.
    /// </summary>
    public float DamageVisibility(int id) { if (!motionTracks.TryGetValue(id, out var track) || track.Health <= 0f || track.Health >= 0.999f) return 0f; const float window = 0.35f; return Mathf.Clamp01((window + 0.6f - (Time.time - track.LastDamage)) / window); }
    public bool RecentlyDamaged(int id) { return DamageVisibility(id) > 0f; }
    /// <summary>
    /// Friendly models map to rig styles by kind, falling back to melee, class or ranged; models
    /// from FriendlyCount up are enemies, and unlisted enemies get style 0.
    /// </summary>
    static float RigStyle(int model) { if (model < FriendlyCount) { var def=CouncilModel.Definitions[model]; if (def.Kind==UnitKind.Oathblade) return 7; if (def.Kind==UnitKind.DawnKnight) return 8; if (def.Kind==UnitKind.WyrmBane) return 5; if (def.Kind==UnitKind.Sapper) return 13; if (def.Kind==UnitKind.Pikeman) return 15; if (def.Kind==UnitKind.BattleCleric) return 16; if (def.Kind==UnitKind.MortarBattery) return 17; if (def.Kind==UnitKind.ScoutBrigade) return 18; if (def.Kind==UnitKind.DwarfGyrocopter) return 19; if (def.Kind==UnitKind.AetherColossus) return 9; if (def.Kind==UnitKind.IronrootAncient) return 23; if (def.Kind==UnitKind.TempestArchon) return 24; return def.IsMelee ? 0 : def.Class=="Artillery" ? 5 : def.Class=="Arcanist" ? 2 : 1; } var e=(EnemyKind)(model-FriendlyCount); return e==EnemyKind.Wolf||e==EnemyKind.Charger ? 3 : e==EnemyKind.Skitterer||e==EnemyKind.Parasite ? 3 : e==EnemyKind.Harpy || e==EnemyKind.FrostDrake ? 4 : e==EnemyKind.Ram ? 5 : e==EnemyKind.Wurm ? 6 : e==EnemyKind.HuskCarrier ? 9 : e==EnemyKind.Phalanx ? 22 : e==EnemyKind.OrcBrute ? 11 : e==EnemyKind.Troll ? 12 : e==EnemyKind.ShadowAssassin ? 14 : e==EnemyKind.DeathKnight ? 21 : e==EnemyKind.SkeletonArcher ? 25 : e==EnemyKind.SkeletonGiant ? 26 : e==EnemyKind.TimberSiegeTank ? 20 : e==EnemyKind.OrcCatapult ? 27 : e==EnemyKind.OrcAirship || e==EnemyKind.OrcWarAirship ? 20 : e==EnemyKind.BlightHurler || e==EnemyKind.OrcShaman ? 2 : 0; }
    /// <summary>
    /// The shown facing turns at 420° per second, and dt is clamped to 0.1 so one frame turns at
    /// most 42°. New ids stop being cached once 6500 are stored, and uncached ids simply return a
    /// step from the target.
    /// </summary>
    float ShownFacing(int id,float target,bool committedAttack,float dt){if(!shownFacings.TryGetValue(id,out float current))current=target;float next=committedAttack?target:Mathf.MoveTowardsAngle(current,target,420f*Mathf.Clamp(dt,0f,.1f));if(shownFacings.Count<6500||shownFacings.ContainsKey(id))shownFacings[id]=next;return next;}
    Vector4 Motion(int id, Vector3 point, float attackUntil, float elapsed, float health, float duration = 0.45f) {
        // A new track starts at the current health with no recent damage, so a first sighting
        // never flashes as hurt.
        if (!motionTracks.TryGetValue(id, out var track)) track = new MotionTrack { Position = point, Health = health, LastDamage = -1000f };
        // A health drop of more than 0.001 starts a 0.3 s hurt window and stamps the damage time
        // that DamageVisibility reads.
        if (health < track.Health - 0.001f) { track.HurtUntil = Time.time + 0.3f; track.LastDamage = Time.time; }
        track.Health = health;
        // A move of more than 0.02 units (0.0004 squared) keeps the walking state alive for
        // another 0.18 s.
        if ((point - track.Position).sqrMagnitude > 0.0004f) track.MovingUntil = Time.time + 0.18f;
        track.Position = point;
        // The walk blend eases toward 1 or 0 at 8 per second, reaching full in 0.125 s.
        track.Blend = Mathf.MoveTowards(track.Blend,Time.time<track.MovingUntil?1f:0f,Time.deltaTime*8f);
        motionTracks[id] = track;
        // The vector packs walk blend, remaining attack fraction, a phase seed from id % 997, and
        // 1 plus the hurt flash (so from 1 to 2).
        return new Vector4(track.Blend, Mathf.Clamp01((attackUntil-elapsed)/duration), id%997*0.73f,1f+Mathf.Clamp01((track.HurtUntil-Time.time)/0.3f));
    }
    /// <summary>
    /// The group key is model*3 plus the rank clamped to 1..3, minus 1, so rank 0 shares rank 1's
    /// group. All three lists receive one entry each, which keeps them index-aligned.
    /// </summary>
    void AddModel(int model, int star, Vector3 point, Quaternion rotation, float scale, Vector4 motion, Vector4 ownerAppearance = default, bool alreadyVisible = false) { if (!alreadyVisible && !ModelVisible(model, star, point, scale)) return; int id = model*3+Mathf.Clamp(star,1,3)-1; groups[id].Add(Matrix4x4.TRS(point,rotation,Vector3.one*scale)); motionGroups[id].Add(motion); ownerGroups[id].Add(ownerAppearance); }
    /// <summary>
    /// Instances go out in batches of 1023, which is the DrawMeshInstanced limit. Model 15 gets its
    /// rig vector from its mesh bounds. The counters accumulate instances, draw calls and triangles
    /// for each batch.
    /// </summary>
    void DrawAnimated(int group) { var items=groups[group]; if(items.Count==0) return; var motions=motionGroups[group]; var owners=ownerGroups[group]; int model=group/3; var mesh=RankMesh(model, group%3+1); var rig=rigInfo[model]; if(model==15) { var bounds=mesh.bounds; rig=new Vector4(bounds.max.y, Mathf.Max(0.2f, bounds.extents.x), bounds.size.z, 7f); } for(int start=0;start<items.Count;start+=1023){int count=Mathf.Min(1023,items.Count-start); items.CopyTo(start,buffer,0,count); motions.CopyTo(start,motionBuffer,0,count); owners.CopyTo(start,ownerBuffer,0,count); motionProperties.Clear(); motionProperties.SetVectorArray(MotionId,motionBuffer); motionProperties.SetVectorArray(OwnerId,ownerBuffer); motionProperties.SetVector(RigId,rig); motionProperties.SetFloat(TorchId, TorchFillForModel(model, nightLights.Strength, nightLights.TorchStrength)); Graphics.DrawMeshInstanced(mesh,0,rankMaterials[group%3],buffer,count,motionProperties,ShadowCastingMode.On,true);LastInstances+=count;LastDrawCalls++;LastSubmittedTriangles+=mesh.GetIndexCount(0)/3*(long)count;}}
    public static bool CanCarryEnemyTorch(EnemyKind kind) => kind == EnemyKind.Orc || kind == EnemyKind.Phalanx || kind == EnemyKind.OrcBrute || kind == EnemyKind.OrcShaman || kind == EnemyKind.Warboss;
    /// <summary>
    /// Friendly models take the full friendly light strength, torch-capable enemies take 22% of the
    /// torch strength, and all other enemies take 0.
    /// </summary>
    public static float TorchFillForModel(int model, float friendlyStrength, float torchStrength) => model < FriendlyCount ? friendlyStrength : CanCarryEnemyTorch((EnemyKind)(model - FriendlyCount)) ? torchStrength * 0.22f : 0f;
}
}
