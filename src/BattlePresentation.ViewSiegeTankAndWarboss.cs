/*
 * Turns battle state into per-frame visuals and exposes view statistics. It holds commander view
 * settings (local owner, ally fading, hovered and selected squad) that decide tint opacity and
 * rank display. It culls models against six view planes while counting culled models and
 * triangles. It builds telegraphs, projectiles and impact bursts for siege tank, undead, warboss
 * and charge enemies out of small Particle calls and GroundThreat rings. It also clears and
 * releases this shared presentation state between battles.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Pritanor
{
public sealed partial class BattlePresentation
{
    public void SetSnapshotView(OnlineCoordinator coordinator)
    {
        // Only stores the coordinator; none of the methods below read it.
        snapshotView = coordinator;
    }

    /// <summary>
    /// With no replica view, such as right after ResetForFreshSetup, the caller's fallback comes
    /// back unchanged; otherwise the replica is sampled at unscaled time, so Time.timeScale does
    /// not shift the sampled moment.
    /// </summary>
    public Vector3 PresentationPosition(int actorId, Vector3 fallback)
    {
        return replicaView == null
            ? fallback
            : replicaView.Position(actorId, fallback, Time.unscaledTime);
    }

    /// <summary>
    /// Facing counterpart of PresentationPosition, with the same fallback rule and unscaled-time
    /// sampling.
    /// </summary>
    private float PresentationFacing(int actorId, float fallback)
    {
        return replicaView == null
            ? fallback
            : replicaView.Facing(actorId, fallback, Time.unscaledTime);
    }
    public int LastCulledModels { get; private set; }
    public long LastSubmittedTriangles { get; private set; }
    /// <summary>
    /// ModelVisible adds to this for every model it tests, before deciding whether the model is
    /// culled.
    /// </summary>
    public long LastUnculledModelTriangles { get; private set; }

    /// <summary>
    /// The -1 defaults match no squad unless a squad id of -1 is later compared.
    /// </summary>
    public void SetCommanderView(
        int localOwner,
        bool fadeAllies,
        int hoveredSquadId = -1,
        int selectedSquadId = -1,
        UnityEngine.Camera viewCamera = null)
    {
        this.localOwner = localOwner;
        this.fadeAllies = fadeAllies;
        hoveredSquad = hoveredSquadId;
        selectedSquad = selectedSquadId;
        this.viewCamera = viewCamera;
    }

    /// <summary>
    /// Returns the owner colour in xyz and opacity in w. Owner is clamped into 0..3, so owner 7
    /// uses colour 3 and owner -2 uses colour 0. Fading needs fadeAllies, a non-negative
    /// localOwner, a different owner, and a squad that is neither hovered nor selected. Example:
    /// localOwner 0, owner 2, squad 5 hovered gives w = 1; with squad 6 instead, w = AlliedOpacity.
    /// </summary>
    public UnityEngine.Vector4 CommanderAppearance(int owner, int squadId)
    {
        UnityEngine.Color ownerColor = ValeguardGame.OwnerColors[
            UnityEngine.Mathf.Clamp(owner, 0, 3)];
        bool ally = fadeAllies
            && localOwner >= 0
            && owner != localOwner
            && squadId != hoveredSquad
            && squadId != selectedSquad;
        return new UnityEngine.Vector4(
            ownerColor.r, ownerColor.g, ownerColor.b,
            ally ? AlliedOpacity : 1f);
    }

    public bool ShowSquadRank(int squadId)
    {
        // Ranks show only for the hovered or selected squad.
        return squadId == hoveredSquad || squadId == selectedSquad;
    }

    /// <summary>
    /// Sphere test against the frustum planes. Before the planes are ready, everything counts as
    /// visible. A sphere is rejected only when its centre lies more than radius behind a plane, so
    /// some spheres just outside a frustum corner still pass.
    /// </summary>
    private bool Visible(UnityEngine.Vector3 center, float radius)
    {
        if (!frustumReady)
        {
            return true;
        }
        for (int index = 0; index < 6; index++)
        {
            if (viewPlanes[index].GetDistanceToPoint(center) < -radius)
            {
                return false;
            }
        }
        return true;
    }

    private bool ModelVisible(
        int model, int star, UnityEngine.Vector3 point, float scale)
    {
        var mesh = RankMesh(model, star);
        LastUnculledModelTriangles += (long)(
            mesh.GetIndexCount(0) / 3u);
        // Radius adds the bounds centre offset to the extents length, scales it, then adds 3 units
        // of margin. Example: extents 1, centre offset 0.5, scale 2 gives (1 + 0.5) * 2 + 3 = 6.
        float radius = (mesh.bounds.extents.magnitude
            + mesh.bounds.center.magnitude) * scale + 3.0f;
        bool visible = Visible(point, radius);
        if (!visible)
        {
            LastCulledModels++;
        }
        return visible;
    }
    /// <summary>
    /// SourceKind values are compared against offsets from this count, such as FriendlyCount + 12
    /// and FriendlyCount + 20.
    /// </summary>
    public static int FriendlyCount { get { return ValeguardGame.ModelNames.Length; } }
    public int LastInstances { get; private set; }
    public int LastDrawCalls { get; private set; }
    public int LoadedModels { get; private set; }
    /// <summary>
    /// Draws only while ChannelUntil is still ahead of clock. It places a 32-marker ring of radius
    /// 3.3 around the target, then a dotted line from the tank's raised front to the target.
    /// </summary>
    private void DrawTimberSiegeWarning(
        EnemyState tank, CanyonTerrain map, float clock)
    {
        if (tank.ChannelUntil <= clock)
        {
            return;
        }
        const float radius = 3.3f;
        for (int index = 0; index < 32; index++)
        {
            float angle = index * Mathf.PI * 2f / 32f;
            Vector3 point = tank.TelegraphPosition + new Vector3(
                Mathf.Sin(angle) * radius, 0.13f,
                Mathf.Cos(angle) * radius);
            // Each ring marker is snapped to the terrain plus 0.13, so the ring follows slopes
            // instead of staying at the target's height.
            point.y = map.GroundHeight(point) + 0.13f;
            Particle(5, point,
                new Vector3(0.18f, 0.045f, 0.32f),
                Quaternion.Euler(0f, angle * Mathf.Rad2Deg, 0f));
        }
        // The direction is flattened. Under 0.1 units of horizontal distance it falls back to
        // world forward, so normalising never yields a zero vector.
        Vector3 direction = tank.TelegraphPosition - tank.Position;
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.01f)
        {
            direction = Vector3.forward;
        }
        direction.Normalize();
        // The same scale product sizes the body, so the line's start moves with a bigger star or
        // contract scale. ContractScale is floored at 1.
        float visualScale = EnemyBodyScale(tank.Kind)
            * BattleSimulation.EnemyVisualScale(tank.Star)
            * Mathf.Max(1f, tank.ContractScale);
        Vector3 origin = tank.Position
            + Vector3.up * (2.66f * visualScale)
            + direction * (1.7f * visualScale);
        Vector3 forward = tank.TelegraphPosition - origin;
        // Indices 1..8 over 9 skip both ends, putting eight dots strictly between origin and
        // target.
        for (int index = 1; index < 9; index++)
        {
            Particle(10, Vector3.Lerp(origin, tank.TelegraphPosition,
                index / 9f),
                new Vector3(0.055f, 0.055f, 0.4f),
                Quaternion.LookRotation(forward));
        }
    }

    /// <summary>
    /// Type 0 is the shell in flight and type 1 the impact. Any other type draws nothing. t runs
    /// 0..1 in the formulas below.
    /// </summary>
    private void DrawTimberSiegeProjectile(
        BattleEffect effect, float t)
    {
        if (effect.Type == 0)
        {
            var position = BattleSimulation.TimberSiegeShellPosition(
                effect.From, effect.To, t);
            Particle(11, position, Vector3.one * 0.65f,
                Quaternion.Euler(t * 220f, t * 160f, 25f));
            Particle(10, position, Vector3.one * 0.22f);
            // Smoke puffs sample the same arc at earlier progress, 0.035 per step and clamped at
            // 0, so early in flight they bunch at the launch point. The first two use particle 5,
            // the rest particle 6, and each later puff is larger.
            for (int trail = 1; trail <= 5; trail++)
            {
                float age = Mathf.Max(0f, t - trail * 0.035f);
                var smoke = BattleSimulation.TimberSiegeShellPosition(
                    effect.From, effect.To, age);
                Particle(trail < 3 ? 5 : 6, smoke,
                    Vector3.one * (0.19f + trail * 0.025f));
            }
            // t * MaxLife is treated as elapsed time, so the flash fades out over 0.22 of it.
            // Example: MaxLife 1.1 and t 0.1 give 1 - 0.11 / 0.22 = 0.5.
            float muzzle = Mathf.Clamp01(
                1f - t * effect.MaxLife / 0.22f);
            if (muzzle > 0f)
            {
                Particle(10, effect.From,
                    Vector3.one * (1.6f * muzzle));
                Particle(12, effect.From,
                    Vector3.one * (0.8f * muzzle));
            }
        }
        else if (effect.Type == 1)
        {
            float radius = effect.Size;
            for (int index = 0; index < 16; index++)
            {
                // A 2.39996-radian step scatters the 16 debris pieces around the circle without
                // lining up. index % 3 stacks them into three heights.
                float angle = index * 2.39996f;
                Vector3 offset = new Vector3(
                    Mathf.Sin(angle), 0.25f + index % 3 * 0.35f,
                    Mathf.Cos(angle));
                Particle(index % 4 == 0 ? 10 : index % 3 == 0 ? 5 : 11,
                    effect.To + offset * t * radius,
                    Vector3.one * (0.32f * (1f - t)),
                    Quaternion.Euler(index * 22f, t * 160f, 32f));
            }
            // The 24-marker ground ring grows to Size as t reaches 1 while its markers shrink
            // away.
            for (int index = 0; index < 24; index++)
            {
                float angle = index * Mathf.PI * 2f / 24f;
                Particle(5, effect.To + new Vector3(
                    Mathf.Sin(angle), 0.05f, Mathf.Cos(angle)) * t * radius,
                    new Vector3(0.25f, 0.06f, 0.38f) * (1f - t),
                    Quaternion.Euler(0f, angle * Mathf.Rad2Deg, 0f));
            }
        }
    }

    /// <summary>
    /// Progress is 0 until 1.2 before ChannelUntil and 1 at it. The outer ring stays at 3.6 while
    /// the inner one closes in. Example: 0.6 left gives progress 0.5 and an inner radius of 1.925.
    /// </summary>
    private void DrawUndeadWindup(EnemyState giant, float elapsed)
    {
        float progress = Mathf.Clamp01(
            1f - (giant.ChannelUntil - elapsed) / 1.2f);
        GroundThreat(giant.TelegraphPosition, 3.6f, 8, 20);
        GroundThreat(giant.TelegraphPosition,
            Mathf.Lerp(3.6f, 0.25f, progress), 12, 12);
    }

    private void DrawUndeadEffect(BattleEffect effect, float t)
    {
        // This SourceKind gets an arrow for type 0 and a small hit burst otherwise. Every other
        // source falls through to the bone eruption.
        if (effect.SourceKind == FriendlyCount + 20)
        {
            if (effect.Type == 0)
            {
                var position = EnemyProjectilePosition(
                    effect, t, EnemyKind.SkeletonArcher);
                // Samples 0.02 either side, clamped into 0..1, give the travel tangent used to
                // orient the arrow. At either end the difference is one-sided.
                var previous = EnemyProjectilePosition(
                    effect, Mathf.Max(0f, t - 0.02f),
                    EnemyKind.SkeletonArcher);
                var ahead = EnemyProjectilePosition(
                    effect, Mathf.Min(1f, t + 0.02f),
                    EnemyKind.SkeletonArcher);
                Quaternion rotation = Quaternion.LookRotation(
                    (ahead - previous).normalized);
                Particle(6, position,
                    new Vector3(0.055f, 0.055f, 0.92f), rotation);
                Particle(12, position + rotation * Vector3.forward * 0.5f,
                    new Vector3(0.13f, 0.045f, 0.20f), rotation);
                Particle(4, position - rotation * Vector3.forward * 0.34f,
                    new Vector3(0.20f, 0.04f, 0.19f), rotation);
            }
            else
            {
                for (int burst = 0; burst < 4; burst++)
                {
                    Particle(4, effect.To + new Vector3(
                        Mathf.Sin(burst * 2.4f), 0.35f,
                        Mathf.Cos(burst * 2.4f)) * t * 0.4f,
                        Vector3.one * 0.08f * (1f - t));
                }
            }
            return;
        }
        // Bones spiral out to 0.9 of Size and rise on a sine that peaks at t = 0.5 and falls back
        // to ground height at t = 1.
        GroundThreat(effect.To, Mathf.Lerp(0.4f, effect.Size, t), 8, 20);
        for (int bone = 0; bone < 14; bone++)
        {
            float angle = bone * 2.39996f;
            Vector3 point = effect.To + new Vector3(
                Mathf.Cos(angle), 0f, Mathf.Sin(angle))
                * effect.Size * t * 0.9f;
            point.y += Mathf.Sin(t * Mathf.PI) * (0.5f + bone % 3 * 0.2f);
            Particle(bone % 3 == 0 ? 12 : 11, point,
                Vector3.one * (0.18f * (1f - t)),
                Quaternion.Euler(t * 170f, bone * 31f, t * 240f));
        }
    }

    private static bool WarbossCombatEffect(BattleEffect fx)
    {
        // && binds tighter than ||, so this is two separate cases: sequences 41 or 42 from
        // FriendlyCount + 12, or 43 or 44 from FriendlyCount itself.
        return fx.SourceKind == FriendlyCount + 12
            && (fx.SequenceIndex == 41 || fx.SequenceIndex == 42)
            || fx.SourceKind == FriendlyCount
            && (fx.SequenceIndex == 43 || fx.SequenceIndex == 44);
    }

    /// <summary>
    /// body and motion belong to the caller and are changed in place. The 12-unit ground ring is
    /// drawn in every phase. Phase 2 eases motion.y from 0.7 to 0 over the last 0.5 before
    /// CreaturePhaseUntil. Phase 1 is the windup, and any other phase adds nothing more.
    /// </summary>
    private void DrawWarbossActor(
        EnemyState enemy, Vector3 shown, float elapsed,
        ref Vector3 body, ref Vector4 motion)
    {
        GroundThreat(shown, 12f, 10, 24);
        if (enemy.CreaturePhase == 2)
        {
            motion.x = 0f;
            motion.y = Mathf.Lerp(0.7f, 0f, Mathf.Clamp01(
                1f - (enemy.CreaturePhaseUntil - elapsed) / 0.5f));
            return;
        }
        if (enemy.CreaturePhase != 1)
        {
            return;
        }
        // wind climbs from 0 to 1 over the last 1.1 before CreaturePhaseUntil. It drives motion.y
        // from 1 to 0.7, lowers the body by up to 0.1, and widens the fan strokes from 0.08 to
        // 0.12.
        float wind = Mathf.Clamp01(1f - (enemy.CreaturePhaseUntil - elapsed)
            / 1.1f);
        motion.x = 0f;
        motion.y = Mathf.Lerp(1f, 0.7f, wind);
        body.y -= 0.1f * wind;
        DrawCleaveFan(enemy.CreatureFrom, enemy.CreatureTo,
            5.5f, 10,
            0.08f + 0.04f * wind);
        Quaternion warbossPose = Quaternion.Euler(
            0f, enemy.AttackFacing, 0f);
        // Four particles stack upward at a fixed offset in the AttackFacing frame and grow with
        // wind.
        for (int index = 0; index < 4; index++)
        {
            Particle(index % 2 == 0 ? 10 : 12,
                shown + warbossPose * new Vector3(
                    0.65f,
                    1.6f + index * 0.17f, -0.28f),
                Vector3.one * (0.06f + 0.04f * wind));
        }
    }

    /// <summary>
    /// Motion is set in place before the direction check, so a zero-length charge still gets its
    /// pose values but draws nothing. Phase 1 marks the lane, and other phases draw a trail behind
    /// the shown position.
    /// </summary>
    private void DrawCommandChargeActor(
        EnemyState enemy, Vector3 shown, float elapsed,
        ref Vector3 body, ref Vector4 motion)
    {
        motion.y = 0.76f;
        motion.x = enemy.CreaturePhase == 2 ? 1 : 0;
        motion.w = 0f;
        Vector3 direction = enemy.CreatureTo - enemy.CreatureFrom;
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.001f)
        {
            return;
        }
        direction.Normalize();
        var rotation = Quaternion.LookRotation(direction);
        if (enemy.CreaturePhase == 1)
        {
            // Markers sit at 1/7 through 7/7, so the start point is skipped and the last marker
            // lands on the target. Without lightingTerrain they float 0.1 above the interpolated
            // height.
            for (int lane = 1; lane <= 7; lane++)
            {
                Vector3 point = Vector3.Lerp(enemy.CreatureFrom,
                    enemy.CreatureTo, lane / 7f);
                point.y = lightingTerrain != null
                    ? lightingTerrain.GroundHeight(point) + 0.10f
                    : point.y + 0.10f;
                Particle(10, point, new Vector3(0.14f, 0.035f, 0.3f),
                    rotation);
            }
            GroundThreat(enemy.CreatureTo, 0.7f,
                10, 8);
            return;
        }
        for (int trail = 0; trail < 5; trail++)
        {
            Particle(7, shown - direction * (trail * 0.28f)
                + Vector3.up * (0.12f + trail * 0.035f),
                Vector3.one * (0.22f - trail * 0.025f));
        }
    }
    /// <summary>
    /// Draws an arc of 25 strokes from -60 to +60 degrees in 5-degree steps at radius, then two
    /// edge lines of 6 strokes each. Nothing is drawn if aim is horizontally within about 0.03 of
    /// origin.
    /// </summary>
    private void DrawCleaveFan(
        Vector3 origin, Vector3 aim, float radius, int color, float width)
    {
        Vector3 forward = aim - origin;
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.001f)
        {
            return;
        }
        var rotation = Quaternion.LookRotation(forward);
        for (int angle = -60; angle <= 60; angle += 5)
        {
            Vector3 point = origin + rotation * (
                Quaternion.Euler(0f, angle, 0f)
                * Vector3.forward * radius);
            point.y = lightingTerrain != null
                ? lightingTerrain.GroundHeight(point) + 0.10f
                : origin.y + 0.10f;
            Particle(color, point, new Vector3(width, 0.03f, 0.23f),
                rotation * Quaternion.Euler(0f, angle + 90f, 0f));
        }
        for (int side = -1; side <= 1; side += 2)
        {
            for (int step = 1; step <= 6; step++)
            {
                Vector3 point = origin + rotation * (
                    Quaternion.Euler(0f, side * 60f, 0f) * Vector3.forward
                    * (radius * step / 6f));
                point.y = lightingTerrain != null
                    ? lightingTerrain.GroundHeight(point) + 0.10f
                    : origin.y + 0.10f;
                Particle(color, point, new Vector3(width, 0.03f, 0.25f),
                    rotation * Quaternion.Euler(0f, side * 60f, 0f));
            }
        }
    }
    private void DrawWarbossCombatEffect(BattleEffect fx, float t)
    {
        // Sequences 41 and 43 draw nothing here. 44 is a spark burst. Anything else is the
        // sweeping arc.
        if (fx.SequenceIndex == 41 || fx.SequenceIndex == 43)
        {
            return;
        }
        if (fx.SequenceIndex == 44)
        {
            for (int spark = 0; spark < 9; spark++)
            {
                // Nine sparks spread out to a radius equal to t and arc upward, peaking at t =
                // 0.5. A floor of 0.02 keeps them visible at the end.
                float angle = spark * 2.399f;
                Particle(spark % 3 == 0 ? 10 : 7,
                    fx.To + new Vector3(
                    Mathf.Cos(angle) * t, Mathf.Sin(t * Mathf.PI) * 0.5f,
                    Mathf.Sin(angle) * t), Vector3.one * (0.15f * (1f - t) + 0.02f));
            }
            return;
        }
        Vector3 direction = fx.To - fx.From;
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.001f)
        {
            return;
        }
        var rotation = Quaternion.LookRotation(direction);
        for (int segment = 0; segment < 24; segment++)
        {
            // Dividing by 23 puts segment 0 at -60 and segment 23 at +60, so both edges of the
            // 120-degree arc are drawn. The arc radius grows from 0.55 to 1.0 of Size.
            float angle = -60f
                + segment * 120f / 23f;
            Vector3 outward = rotation * (
                Quaternion.Euler(0f, angle, 0f) * Vector3.forward);
            Vector3 point = fx.From + outward * (fx.Size * (0.55f + 0.45f * t));
            point.y = lightingTerrain != null
                ? lightingTerrain.GroundHeight(point) + 0.15f
                : fx.From.y + 0.15f;
            Particle(7, point + Vector3.up * (
                Mathf.Sin(t * Mathf.PI) * (0.4f + segment % 3 * 0.14f)),
                new Vector3(0.22f, 0.18f, 0.35f) * (1f - t * 0.75f),
                rotation * Quaternion.Euler(0f, angle, 0f));
            // During the first half only, 18 streaks at 0.82 of Size trace a partial arc that
            // fades with t.
            if (t < 0.5f && segment < 18)
            {
                Particle(segment % 4 == 0 ? 12 : 10,
                    fx.From + outward * (fx.Size * 0.82f)
                    + Vector3.up * (0.65f + 0.35f * Mathf.Sin(t * Mathf.PI)),
                    new Vector3(0.09f, 0.06f, 0.42f) * (1f - t),
                    rotation * Quaternion.Euler(0f, angle + 90f, 0f));
            }
        }
    }
    /// <summary>
    /// These three properties read through to nightLights without caching.
    /// </summary>
    public float FriendlyNightStrength { get { return nightLights.Strength; } }
    public int LastTorchPools { get { return nightLights.Count; } }
    public int LastTorchPointLights { get { return nightLights.ActivePointLights; } }
    /// <summary>
    /// Disposes night lights and ground scars and releases the frost, grave rise and airship
    /// fragment visuals.
    /// </summary>
    public void ReleaseNightLighting()
    {
        nightLights.Dispose();
        ReleaseFrostVisuals();
        ReleaseGraveRiseVisuals();
        ReleaseAirshipFragments();
        groundScars.Dispose();
    }

    /// <summary>
    /// Clears per-battle presentation state: motion tracks, poses, facings, crash state, the
    /// replica view, hover and selection, torch counts, and every instance and particle group. It
    /// then opens fresh frost and grave rise frames and resets destruction and scars.
    /// </summary>
    public void ResetForFreshSetup()
    {
        motionWave = -1;
        motionTracks.Clear();
        downedPoses.Clear();
        shownFacings.Clear();
        ResetGyrocopterCrashes();
        ResetAirshipCrashes();
        // With the replica cleared, PresentationPosition and PresentationFacing return their
        // fallbacks until a new replica view is set.
        replicaView = null;
        selectedSquad = hoveredSquad = -1;
        ghostInstances.Clear();
        torchCohorts.Clear();
        friendlyTorchBearers = 0;
        enemyTorchBearers = 0;
        foreach (var group in groups)
        {
            group.Clear();
        }
        foreach (var group in motionGroups)
        {
            group.Clear();
        }
        foreach (var group in ownerGroups)
        {
            group.Clear();
        }
        foreach (var group in particles)
        {
            group.Clear();
        }
        BeginFrostFrame();
        BeginGraveRiseFrame();
        destruction.ResetForFreshSetup();
        groundScars.Reset();
    }
}
}
