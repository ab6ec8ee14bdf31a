/*
 * Builds one frame of battle visuals. It first resets the per-frame instance buckets and counters
 * and, when the wave changes, the cached motion and facing state. During combat or defeat it draws
 * defenders and each visible enemy with per-kind motion overrides and overlays; otherwise it draws
 * the deployed squads at their map positions. It then walks battle effects under per-family
 * budgets, draws debris, frozen ground, boss telegraphs, spell areas and the placement ghost, and
 * finally flushes every batch and tallies draw statistics. DrawBossTelegraphs marks the ground
 * under an active bounty boss's pending cast.
 */
using UnityEngine;
namespace Pritanor
{
public sealed partial class BattlePresentation
{
        /// <summary>
        /// Must run once per frame: it clears every bucket at the start and flushes them at the
        /// end. A non-null preview draws a placement ghost at previewPoint, and previewValid picks
        /// the good or bad ghost material and ring colour.
        /// </summary>
        public void Render(CouncilModel model, CanyonTerrain map, BattleSimulation battle, SquadState preview = null,
            Vector3 previewPoint = default, bool previewValid = true)
        {
            // A started snapshot view that is not the host runs on the replicated timeline; in
            // every other case replicaView is null and the local battle clock is used.
            replicaView = snapshotView != null && snapshotView.Started && !snapshotView.IsHost
                ? snapshotView.Presentation : null;
            // Every "Until" and "At" field below is compared against this clock. For example,
            // AttackUntil > elapsed means the attack wind-up is still showing.
            float elapsed = replicaView != null
                ? replicaView.Elapsed(Time.unscaledTime) : battle.Elapsed;
            // These statistics are zeroed so that they describe only this frame.
            LastSubmittedTriangles = LastUnculledModelTriangles = 0;
            LastCulledModels = 0;
            Camera camera = viewCamera != null ? viewCamera : Camera.main;
            // viewPlanes is refreshed only when culling is enabled and a camera exists; otherwise
            // it keeps whatever it last held.
            frustumReady = EnableCameraCulling && camera != null;
            if (frustumReady) GeometryUtility.CalculateFrustumPlanes(camera, viewPlanes);
            lightingTerrain = map;
            // Opens the light frame before any AddPool call in the enemy loop below.
            nightLights.BeginFrame(model.Wave, Time.unscaledDeltaTime);
            int whirlwindRings = 0;
            torchCohorts.Clear();
            friendlyTorchBearers = enemyTorchBearers = 0;
            // Buckets are cleared before anything is added, so that last frame's instances are not
            // drawn again by the flushes at the end.
            for (int i = 0; i < groups.Length; i++) groups[i].Clear();
            for (int i = 0; i < motionGroups.Length; i++) motionGroups[i].Clear();
            for (int i = 0; i < ownerGroups.Length; i++) ownerGroups[i].Clear();
            for (int i = 0; i < particles.Length; i++) particles[i].Clear();
            // Each of these begin hooks pairs with a draw at the end of Render: DrawFrostVisuals,
            // DrawGraveRiseVisuals and DrawAirshipFragmentMeshes.
            BeginFrostFrame();
            BeginGraveRiseFrame();
            BeginGyrocopterCrashFrame();
            // On a new wave, cached per-unit motion, downed poses, shown facings and gyrocopter
            // crashes are dropped, so state from the previous wave does not carry into the new
            // one.
            if (motionWave != model.Wave)
            {
                motionWave = model.Wave;
                motionTracks.Clear();
                downedPoses.Clear();
                shownFacings.Clear();
                ResetGyrocopterCrashes();
            }
            // Defeat still counts as tactical, so the battlefield stays drawn after a loss.
            bool tactical = model.Phase == Phase.Combat || model.Phase == Phase.Defeat;
            // Ground scars update every frame. The last argument tells them whether combat is
            // still running.
            groundScars.Update(map, model.Wave, elapsed, battle.Effects, model.Phase == Phase.Combat);
            // Per-frame budgets. Items past a budget are drawn in a cheaper form or skipped.
            int shadowStepEffects = 0;
            int burrowEffects = 0;
            int darkArmyAccents = 0;
            if (tactical)
            {
                // The defender's health is passed as a fraction of its max health.
                foreach (DefenderState defender in battle.Defenders)
                    DrawSquad(defender.Squad, defender.Position, defender.Facing, defender.Health / defender.MaxHealth, defender.Members, elapsed);
                foreach (EnemyState enemy in battle.Enemies)
                {
                    // Dead, shadow-concealed and fogged enemies are skipped before anything else,
                    // including their ground warnings.
                    if (!enemy.Alive || enemy.ShadowConcealed || !FogOfWarPresentation.IsVisible(enemy.Position)) continue;
                    // These warnings run before the ModelVisible test, so they still show when the
                    // body itself is culled.
                    if (enemy.Kind == EnemyKind.TimberSiegeTank) DrawTimberSiegeWarning(enemy, map, elapsed);
                    if (enemy.Kind == EnemyKind.OrcAirship) DrawOrcAirshipWarning(enemy, map, elapsed);
                    if (enemy.Kind == EnemyKind.OrcCatapult) DrawOrcCatapultWarning(enemy, map, elapsed);
                    // Enemy keys are -Id-1, so Id 0 becomes -1 and Id 7 becomes -8.
                    Vector3 enemyBody = PresentationPosition(-enemy.Id - 1, enemy.Position);
                    // Body scale is the kind's base scale times the star scale times the contract
                    // scale. A ContractScale of 0 counts as 1.
                    float enemyScale = EnemyBodyScale(enemy.Kind) * BattleSimulation.EnemyVisualScale(enemy.Star) * Mathf.Max(1, enemy.ContractScale);
                    // Enemy meshes sit after the friendly ones, at FriendlyCount + kind. The enemy
                    // is skipped when it is culled or when DrawGraveEmergence draws it this frame
                    // instead.
                    if (!ModelVisible(FriendlyCount + (int)enemy.Kind, enemy.Star, enemyBody, enemyScale) ||
                        DrawGraveEmergence(enemy, enemyScale, elapsed)) continue;
                    // During a wind-up the body turns to AttackFacing rather than its movement
                    // facing.
                    bool windingUp = enemy.AttackUntil > elapsed;
                    float enemyFacing = ShownFacing(-enemy.Id - 1,
                        PresentationFacing(-enemy.Id - 1, windingUp ? enemy.AttackFacing : enemy.Facing), windingUp, Time.deltaTime);
                    bool whirlwindWindup = enemy.Kind == EnemyKind.Orc && enemy.WhirlwindWindupUntil > elapsed;
                    bool whirlwindActive = enemy.Kind == EnemyKind.Orc && enemy.WhirlwindUntil > elapsed;
                    // The whirlwind spin is 720 degrees per second, counted from 1.5 s before
                    // WhirlwindUntil. For example, at 1 s before the end, 0.5 s has passed and 360
                    // degrees are added.
                    if (whirlwindActive)
                        enemyFacing += Mathf.Max(0f, elapsed - (enemy.WhirlwindUntil - 1.5f)) * 720f;
                    // Siege tanks and catapults do not bob. Other kinds bob by |sin| at 12 rad/s
                    // for wolves and 8 rad/s for the rest, phase-shifted by Id, up to 0.07 units
                    // high.
                    float patrol = (enemy.Kind == EnemyKind.TimberSiegeTank || enemy.Kind == EnemyKind.OrcCatapult)
                        ? 0f : Mathf.Abs(Mathf.Sin(Time.time * (enemy.Kind == EnemyKind.Wolf ? 12f : 8f) + enemy.Id)) * 0.07f;
                    if (enemy.Burrowed)
                    {
                        // The first 96 burrowed enemies get a full trail and the rest a flat
                        // stripe. Burrowed enemies skip every overlay below, including frost.
                        if (burrowEffects++ < 96) DrawBurrowTrail(enemy, map);
                        else Particle(11, enemy.Position + Vector3.up * 0.06f, new Vector3(0.08f, 0.03f, 0.65f), Quaternion.Euler(0f, enemy.Facing, 0f));
                    }
                    else
                    {
                        // The clearance handed to Motion is chosen per kind. A troll with Mana
                        // under 0.5 uses 2.05 and otherwise 0.95.
                        float enemyClearance = enemy.Kind == EnemyKind.SkeletonGiant ? 1.95f :
                            enemy.Kind == EnemyKind.SkeletonArcher ? 1.2f :
                            enemy.Kind == EnemyKind.DeathKnight ? 1.15f :
                            enemy.Kind == EnemyKind.Troll ? (enemy.Mana < 0.5f ? 2.05f : 0.95f) :
                            enemy.Kind == EnemyKind.Charger ? 0.75f :
                            enemy.Kind == EnemyKind.OrcShaman ? 0.7f : 0.6f;
                        // Health is divided by at least 1, so a zero MaxHealth cannot divide by
                        // zero. The overrides below rewrite fields of this vector in order, so a
                        // later override wins over an earlier one.
                        Vector4 enemyMotion = Motion(-enemy.Id - 1, enemyBody, enemy.AttackUntil, elapsed,
                            enemy.Health / Mathf.Max(1, enemy.MaxHealth), enemyClearance);
                        if (enemy.Kind == EnemyKind.TimberSiegeTank && enemy.ChannelUntil > elapsed)
                        {
                            enemyMotion.x = 0f;
                            enemyMotion.y = 0f;
                        }
                        if (enemy.Kind == EnemyKind.OrcCatapult)
                            DrawOrcCatapultLoad(enemy, enemyBody, enemyFacing, enemyScale, elapsed, ref enemyMotion);
                        // A low-mana troll's attack flips the sign of w, and an axe-throwing orc's
                        // attack forces w to 20.
                        if (enemy.Kind == EnemyKind.Troll && enemy.Mana < 0.5f && enemy.AttackUntil > elapsed) enemyMotion.w = -enemyMotion.w;
                        if (enemy.Kind == EnemyKind.Orc && enemy.ThrowsAxes && enemy.AttackUntil > elapsed) enemyMotion.w = 20f;
                        if (enemy.Kind == EnemyKind.OrcShaman && enemy.ChannelUntil > elapsed)
                        {
                            enemyMotion.x = 0f;
                            enemyMotion.y = 0.55f;
                        }
                        // The canopy adds 2 after the overrides above, so it stacks on top of
                        // them.
                        if (BattleSimulation.PhalanxCanopyActive(enemy, elapsed)) enemyMotion.w += 2f;
                        if (whirlwindWindup) enemyMotion.y = 0.72f;
                        if (whirlwindActive)
                        {
                            enemyMotion.x = 0f;
                            enemyMotion.y = 0.43f;
                        }
                        // Airships hold their height and do not bob.
                        Vector3 drawOrigin = IsAirship(enemy.Kind) ? enemyBody
                            : enemyBody + Vector3.up * patrol;
                        // For both airship kinds, motion is zeroed and their details are drawn
                        // separately.
                        if (enemy.Kind == EnemyKind.OrcWarAirship)
                        {
                            enemyMotion = Vector4.zero;
                            DrawWarAirshipDetails(enemy, enemyBody, enemyFacing, enemyScale, elapsed);
                            DrawWarAirshipWarning(enemy, map, elapsed);
                        }
                        if (enemy.Kind == EnemyKind.OrcAirship)
                        {
                            enemyMotion = Vector4.zero;
                            DrawOrcAirshipDetails(enemy, enemyBody, enemyFacing, enemyScale, elapsed);
                        }
                        // At creature phase 9 the enemy hangs still while its drop ropes are
                        // drawn.
                        if (enemy.CreaturePhase == 9)
                        {
                            enemyMotion = Vector4.zero;
                            DrawAirDropRopes(enemy, enemyBody, elapsed);
                        }
                        // darkArmyAccents is one shared budget of 96 for both the giant windup
                        // and the dark army actor pass. Once it runs out, those enemies draw with
                        // their plain motion.
                        if (enemy.Kind == EnemyKind.SkeletonGiant && enemy.ChannelUntil > elapsed && darkArmyAccents < MaxDarkArmyAccents)
                        {
                            ++darkArmyAccents;
                            DrawUndeadWindup(enemy, elapsed);
                            enemyMotion.x = 0f;
                        }
                        // DrawDarkArmyActor can move drawOrigin and rewrite enemyMotion through
                        // ref, so it must run before AddModel.
                        if (darkArmyAccents < MaxDarkArmyAccents && (enemy.Kind == EnemyKind.DeathKnight || enemy.Kind == EnemyKind.Warboss || (enemy.Kind == EnemyKind.Troll && enemy.ChannelUntil > elapsed && enemy.Mana < .5f) ||
                            BattleSimulation.PhalanxCanopyActive(enemy, elapsed) || enemy.CreaturePhase > 0))
                        {
                            ++darkArmyAccents;
                            DrawDarkArmyActor(enemy, enemyBody, elapsed, ref drawOrigin, ref enemyMotion);
                        }
                        // A wurm rises over 0.7 s after EmergedAt, sunk by the unrisen share of
                        // its mesh height. At 0.35 s, emerge is 0.5 and the body sits half its
                        // height low. An EmergedAt of 0 skips this.
                        if (enemy.Kind == EnemyKind.Wurm)
                        {
                            float emerge = Mathf.Clamp01((elapsed - enemy.EmergedAt) / .7f);
                            if (enemy.EmergedAt > 0f && emerge < 1f)
                            {
                                drawOrigin.y -= (1f - emerge) * meshes[FriendlyCount + (int)enemy.Kind].bounds.size.y * enemyScale;
                                DrawWurmEruption(enemy.Position, emerge);
                            }
                        }
                        // The body, shield arrows and body arrows all use the same turn and
                        // origin, so the attachments stay on the mesh.
                        AddModel(FriendlyCount + (int)enemy.Kind, enemy.Star, drawOrigin, DarkArmyBodyTurn(enemy, enemyFacing, elapsed), enemyScale, enemyMotion, default, true);
                        DrawShieldArrows(enemy, drawOrigin, DarkArmyBodyTurn(enemy, enemyFacing, elapsed), enemyScale, enemyMotion, elapsed);
                        DrawBodyArrows(enemy, drawOrigin, DarkArmyBodyTurn(enemy, enemyFacing, elapsed), enemyScale, elapsed, enemyMotion);
                        // The torch sits at the top of the mesh bounds, and the enemy adds a light
                        // pool of radius 2.7.
                        if (RegisterEnemyTorch(enemy))
                        {
                            DrawCarriedTorch(enemyBody, Quaternion.Euler(0f, enemyFacing, 0f), meshes[FriendlyCount + (int)enemy.Kind].bounds.max.y, enemyScale, enemy.Id);
                            nightLights.AddPool(map, enemyBody, 2.7f);
                        }
                        // Four bars sit at 45, 135, 225 and 315 degrees on a radius of 0.32,
                        // turned by the camera rotation so that they face the viewer, 0.55 above
                        // the top of the mesh, around a centre dot.
                        if (enemy.WeakpointUntil > elapsed)
                        {
                            float height = meshes[FriendlyCount + (int)enemy.Kind].bounds.max.y * enemyScale + .55f;
                            Quaternion cameraRotation = camera != null ? camera.transform.rotation : Quaternion.identity;
                            Vector3 center = enemyBody + Vector3.up * height;
                            for (int ring = 0; ring < 4; ring++)
                            {
                                float a = ring * Mathf.PI * .5f + Mathf.PI * .25f;
                                Vector3 offset = cameraRotation * new Vector3(Mathf.Cos(a) * .32f, Mathf.Sin(a) * .32f, 0f);
                                Particle(10, center + offset, new Vector3(.1f, .24f, .05f), cameraRotation * Quaternion.Euler(0f, 0f, -ring * 90 - 45));
                            }
                            Particle(12, center, new Vector3(.09f, .09f, .05f), cameraRotation);
                        }
                        // A contract enemy gets a diamond spinning at 30 degrees per second above
                        // its head, plus 16 spokes every 22.5 degrees at 0.8 times its scale.
                        if (enemy.ContractWave > 0)
                        {
                            float markerY = meshes[FriendlyCount + (int)enemy.Kind].bounds.max.y * enemyScale + .65f;
                            Particle(10, enemy.Position + Vector3.up * markerY,
                                new Vector3(.52f, .52f, .10f), Quaternion.Euler(0f, Time.time * 30f, 45f));
                            for (int spoke = 0; spoke < 16; spoke++)
                            {
                                float angle = spoke * Mathf.PI / 8f;
                                Particle(10, enemy.Position + new Vector3(Mathf.Sin(angle) * enemyScale * .8f, .15f, Mathf.Cos(angle) * enemyScale * .8f),
                                    new Vector3(.16f, .06f, .32f), Quaternion.Euler(0f, angle * Mathf.Rad2Deg, 0f));
                            }
                        }
                        // Only the first 32 whirlwinding enemies get rings: 16 marks on a radius
                        // of 2.35, shorter in colour 5 during the windup and longer in colour 8
                        // while active. An active whirlwind adds five cuts trailing 17 degrees
                        // apart behind its facing.
                        if (whirlwindWindup || whirlwindActive)
                        {
                            if (whirlwindRings++ < 32)
                            {
                                float radius = 2.35f;
                                for (int mark = 0; mark < 16; mark++)
                                {
                                    float angle = (enemyFacing + mark * 22.5f) * Mathf.Deg2Rad;
                                    Vector3 center = enemy.Position + new Vector3(Mathf.Cos(angle) * radius, .1f, Mathf.Sin(angle) * radius);
                                    Particle(whirlwindWindup ? 5 : 8, center, new Vector3(.1f, .035f, whirlwindWindup ? .27f : .42f),
                                        Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f));
                                }
                                if (whirlwindActive) for (int cut = 0; cut < 5; cut++)
                                {
                                    float angle = (enemyFacing - cut * 17f) * Mathf.Deg2Rad;
                                    Particle(cut < 2 ? 8 : 6,
                                        enemy.Position + new Vector3(Mathf.Sin(angle) * 1.15f, 1f, Mathf.Cos(angle) * 1.15f) * enemyScale,
                                        new Vector3(.06f, .07f, .30f) * enemyScale, Quaternion.Euler(0f, enemyFacing - cut * 17f, 0f));
                                }
                            }
                        }
                        // The pips are centred with a spacing of 0.18. Star 3 gives offsets of
                        // -0.18, 0 and 0.18, in colour 10; star 2 uses colour 8.
                        if (enemy.Star >= 2 && enemy.ContractWave > 0)
                            for (int pip = 0; pip < enemy.Star; pip++)
                                Particle(enemy.Star == 3 ? 10 : 8, enemy.Position + new Vector3((pip - (enemy.Star - 1) * .5f) * .18f, 2.65f * enemyScale, 0f),
                                    Vector3.one * .11f, Quaternion.Euler(0f, 0f, 45f));
                        if (enemy.Enraged) Particle(5, enemy.Position + Vector3.up * 2.4f, Vector3.one * .22f, Quaternion.Euler(0f, 0f, 45f));
                        // Kinds whose channel is already shown above are left out here: tanks,
                        // catapults, creature phases, death knights and giants.
                        if (enemy.ChannelUntil > elapsed && enemy.Kind != EnemyKind.TimberSiegeTank && enemy.Kind != EnemyKind.OrcCatapult &&
                            enemy.CreaturePhase == 0 && enemy.Kind != EnemyKind.DeathKnight && enemy.Kind != EnemyKind.SkeletonGiant)
                        {
                            // Shamans get 8 runes spiralling up at 2.8 rad/s and assassins 8 low
                            // runes at 3 rad/s. A low-mana troll rings its telegraph point with 12
                            // wisps; a troll with more mana shows nothing. Every other kind gets a
                            // flat 5×5 marker.
                            if (enemy.Kind == EnemyKind.OrcShaman)
                                for (int rune = 0; rune < 8; rune++)
                                {
                                    float angle = Time.time * 2.8f + rune * Mathf.PI * .25f;
                                    Particle(13, enemy.Position + new Vector3(Mathf.Cos(angle) * .72f, .65f + rune * .16f, Mathf.Sin(angle) * .72f),
                                        Vector3.one * .12f);
                                }
                            else if (enemy.Kind == EnemyKind.ShadowAssassin)
                                for (int rune = 0; rune < 8; rune++)
                                {
                                    float angle = Time.time * 3f + rune * Mathf.PI * .25f;
                                    Particle(9, enemy.Position + new Vector3(Mathf.Cos(angle) * .52f, .1f + rune * .07f, Mathf.Sin(angle) * .52f),
                                        Vector3.one * .095f);
                                }
                            else if (enemy.Kind == EnemyKind.Troll)
                            {
                                if (enemy.Mana < .5f)
                                    for (int wisp = 0; wisp < 12; wisp++)
                                    {
                                        float angle = wisp * Mathf.PI / 6f;
                                        Particle(7, enemy.TelegraphPosition + new Vector3(Mathf.Cos(angle) * 2.5f, .1f, Mathf.Sin(angle) * 2.5f),
                                            new Vector3(.14f, .035f, .32f), Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f));
                                }
                            }
                            else
                                Particle(4, enemy.TelegraphPosition + Vector3.up * .2f, new Vector3(5f, .05f, 5f));
                        }
                            // Frost is drawn for every visible enemy that is not burrowed, after
                            // all its other overlays.
                            DrawEnemyFrost(enemy, enemyBody, enemyScale, elapsed);
                    }
                }
            }
            else foreach (SquadState squad in model.DeployedSquads())
                DrawSquad(squad, map.GetSquadPosition(squad), 180f, 1f, null, 0f);
            // Burns are drawn only in combat or defeat.
            if (tactical)
                DrawBurns(battle, camera);
            // Effect budgets. Several families share one counter, so the order of the checks below
            // matters.
            int sapperEffects = 0;
            int siegeEffects = 0;
            int supportEffects = 0;
            int darkSiegeEffects = 0;
            int darkProjectileEffects = 0;
            int legendaryEffects = 0;
            int arrowTrajectoryEffects = 0;
            foreach (BattleEffect effect in battle.Effects)
            {
                // Type 2 effects are never drawn here.
                if (effect.Type == 2)
                    continue;
                // Airship effects return before the Visible and fog checks below, so they skip
                // both.
                if (effect.SourceKind == FriendlyCount + 24)
                {
                    DrawWarAirshipEffect(effect, 1f - effect.Life / Mathf.Max(.01f, effect.MaxLife));
                    continue;
                }
                if (effect.SourceKind == FriendlyCount + 23)
                {
                    DrawOrcAirshipBurst(effect);
                    continue;
                }
                // t runs from 0 to 1 as Life falls from MaxLife to 0. Life 0.25 of a MaxLife of 1
                // gives 0.75. The .01 floor keeps a zero MaxLife from dividing by zero.
                float t = 1f - effect.Life / Mathf.Max(.01f, effect.MaxLife);
                // Type 0 effects travel from From to To; every other type stays at To. The culling
                // radius is at least 12.
                Vector3 p = effect.Type == 0 ? Vector3.Lerp(effect.From, effect.To, t) : effect.To;
                if (!Visible(p, Mathf.Max(12f, effect.Size + 4f))) continue;
                // Shadow steps are drawn before the fog test, so they show even inside fog.
                if (effect.SourceKind == FriendlyCount + 17 && effect.Type == 0 && effect.IsAbility)
                {
                    if (shadowStepEffects++ < MaxShadowStepEffects) DrawShadowStep(effect, t);
                    continue;
                }
                Vector3 visiblePoint = effect.Type == 0 ? Vector3.Lerp(effect.From, effect.To, t) : effect.To;
                if (!FogOfWarPresentation.IsVisible(visiblePoint)) continue;
                // Legendary source kinds 21 and 22 share a budget of 72.
                if (effect.SourceKind == 21 || effect.SourceKind == 22)
                {
                    if (legendaryEffects++ < 72) DrawLegendaryEffect(effect, t, map);
                    continue;
                }
                if (DarkArmyEffect(effect))
                {
                    // Dark siege trajectories get a budget of 24, other travelling dark effects
                    // 96, and the rest 96.
                    bool darkTrajectory = effect.Type == 0 && effect.SourceKind == FriendlyCount + 19 && effect.SequenceIndex == 2;
                    if (darkTrajectory ? darkSiegeEffects++ < 24 : effect.Type == 0 ? arrowTrajectoryEffects++ < 96 : darkProjectileEffects++ < 96)
                        DrawDarkArmyEffect(effect, t);
                    continue;
                }
                // The colour index comes from the effect's colour: blue above 0.8 gives 4,
                // otherwise green above 0.65 gives 0, and anything else gives 5. Only the generic
                // projectile and the fallback burst use it.
                int color = effect.Color.b > .8f ? 4 : effect.Color.g > .65f ? 0 : 5;
                // The first matching branch wins. Ranger arrows are only SequenceIndex 41 to 43 of
                // source kind 1.
                if (effect.SourceKind == 1 && effect.SequenceIndex >= 41 && effect.SequenceIndex <= 43) DrawRangerArrow(effect, t, map);
                else if (effect.SourceKind == FriendlyCount + 18) DrawTimberSiegeProjectile(effect, t);
                else if (effect.SourceKind == FriendlyCount + 22) DrawOrcCatapultProjectile(effect, t);
                else if (effect.SourceKind == FriendlyCount + 20 || effect.SourceKind == FriendlyCount + 21)
                {
                    if (siegeEffects++ < MaxDetailedSiegeEffects) DrawUndeadEffect(effect, t);
                }
                else if (effect.SourceKind == 11 && (effect.Type == 0 || effect.Type == 1))
                {
                    if (siegeEffects++ < MaxDetailedSiegeEffects) DrawWyrmBolt(effect, t);
                }
                else if ((effect.SourceKind == 2 || effect.SourceKind == 8 || (effect.SourceKind == 20 && effect.IsAbility)) &&
                    (effect.Type == 0 || (effect.Type == 1 && effect.Explosion)))
                {
                    // Several effect families share the siegeEffects budget of 96. Any one of
                    // them can use it up for the others.
                    if (siegeEffects++ >= MaxDetailedSiegeEffects) continue;
                    if (effect.Type == 0) DrawSiegeFlight(effect, t);
                    else DrawSiegeImpact(effect, t);
                }
                else if (effect.SourceKind == 4 && effect.IsAbility)
                {
                    if (supportEffects++ < MaxDetailedSupportEffects) DrawOverclock(effect, t);
                }
                else if (effect.SourceKind == FriendlyCount &&
                    (effect.Type == 0 || effect.Type == 1))
                {
                    // Once the shared budget is spent, the missile is skipped outright.
                    if (siegeEffects++ >= MaxDetailedSiegeEffects) continue;
                    DrawEnemyMissile(effect, t, EnemyKind.Orc);
                }
                else if ((effect.SourceKind == FriendlyCount + 11 ||
                    (effect.SourceKind == FriendlyCount + 16 && !effect.IsAbility)) &&
                    (effect.Type == 0 || effect.Type == 1))
                {
                    if (siegeEffects++ >= MaxDetailedSiegeEffects) continue;
                    // The enemy kind is recovered by subtracting FriendlyCount. FriendlyCount + 11
                    // gives EnemyKind 11.
                    DrawEnemyMissile(effect, t, (EnemyKind)(effect.SourceKind - FriendlyCount));
                }
                else if (IsHealingEffect(effect))
                {
                    if (supportEffects++ < MaxDetailedSupportEffects) DrawHealing(effect, t);
                }
                else if (effect.SourceKind == 14 &&
                    (effect.Type == 0 || (effect.Type == 1 && effect.Explosion)))
                {
                    if (sapperEffects++ >= MaxDetailedSapperEffects) continue;
                    if (effect.Type == 0) DrawSapperBomb(effect, t);
                    else DrawSapperImpact(effect, t);
                }
                else if (effect.Type == 3 && effect.SourceKind == 15)
                    for (int i = 0; i < 7; i++)
                    {
                        // Seven sparks are spread on a 2.39996 rad step. They expand from 0.05 to
                        // 0.77 and shrink to nothing as t goes from 0 to 1.
                        float a = i * 2.39996f;
                        Vector3 offset = new Vector3(Mathf.Cos(a), Mathf.Sin(a) * .65f, Mathf.Sin(a * .7f)) * (.05f + t * .72f);
                        Particle(i % 3 == 0 ? 10 : 8, effect.From + offset, new Vector3(.035f, .035f, .16f) * (1f - t), Quaternion.Euler(i * 47, t * 240f, i * 31));
                    }
                else if (effect.Type == 0) DrawProjectile(effect, t, color);
                else if (!DrawSpellImpact(effect, t))
                    for (int p2 = 0; p2 < 6; p2++)
                    {
                        // This fallback runs when DrawSpellImpact draws nothing. Six particles
                        // spread out to t times Size, arc up to 0.8 times Size at t = 0.5, and
                        // shrink as t nears 1.
                        float a = p2 * 2.39996f;
                        Vector3 offset = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * t * effect.Size;
                        offset.y = Mathf.Sin(t * Mathf.PI) * effect.Size * .8f;
                        Particle(color, effect.From + offset, Vector3.one * (1f - t) * .25f, Quaternion.Euler(t * 360f, p2 * 50, 30f));
                    }
            }
            DrawAirshipCrashes(battle, elapsed, -1f);
            // Debris advances by scaled deltaTime, so it freezes when game time is paused. Its
            // bodies are drawn only after the update.
            destruction.Update(model, map, battle, Time.deltaTime);
            foreach (DestructionPhysics.Body body in destruction.Bodies)
            {
                if (!FogOfWarPresentation.IsVisible(body.Position)) continue;
                // Debris stays at full size while Life is at least 0.5 and then shrinks linearly.
                // Life 0.25 gives half size.
                float life = body.Size * Mathf.Min(1f, body.Life * 2f);
                // Only indices inside the enemy mesh range draw a mesh with corpse arrows. Any
                // other body becomes a cube in its colour.
                if (body.Model >= FriendlyCount && body.Model < meshes.Length)
                {
                    AddModel(body.Model, body.Star, body.Position, body.Rotation, life, body.ShieldMotion, Vector4.zero, false);
                    DrawCorpseArrows(body, life, elapsed);
                }
                else Particle(body.Color, body.Position, Vector3.one * life, body.Rotation);
            }
            foreach (FrozenArea area in battle.FrozenAreas) DrawFrozenGround(area, map);
            DrawBossTelegraphs(battle, map, elapsed);
            DrawSpellAreas(battle, map);
            // Draw counts are zeroed here rather than at the top, so they count only the ghost and
            // the batch flushes below.
            LastDrawCalls = 0;
            LastInstances = 0;
            // Ghost members use the squad's own offsets turned 180 degrees and sit on the ground
            // plus 0.02. Gyrocopters float 7 units higher.
            if (preview != null)
            {
                ghostInstances.Clear();
                int count = BattleSimulation.MemberCount(preview.Kind, preview.Star);
                float scale = FriendlyScale(preview.Star);
                Quaternion rotation = Quaternion.Euler(0f, 180f, 0f);
                for (int i = 0; i < count; i++)
                {
                    Vector3 point = previewPoint + rotation * BattleSimulation.MemberOffset(i, count, preview.Kind);
                    point.y = map.GroundHeight(point) + .02f +
                        (preview.Kind == UnitKind.DwarfGyrocopter ? 7f : 0f);
                    ghostInstances.Add(Matrix4x4.TRS(point, rotation, Vector3.one * scale));
                }
                // The preview model is rendered with the good or bad ghost material according to
                // previewValid.
                Draw(RankMesh((int)preview.Kind, preview.Star), previewValid ? ghostGood : ghostBad, ghostInstances);
                float radius = CanyonTerrain.FootprintRadius(preview.Kind, preview.Star);
                // The footprint ring has 32 markers, one every 11.25 degrees.
                for (int i = 0; i < 32; i++)
                {
                    float angle = i * Mathf.PI / 16f;
                    Particle(previewValid ? 1 : 5,
                        previewPoint + new Vector3(Mathf.Cos(angle) * radius, .16f, Mathf.Sin(angle) * radius),
                        new Vector3(.18f, .06f, .18f));
                }
            }
            // Point lights are updated after every pool for the frame has been added.
            nightLights.UpdatePointLights(camera, Time.time);
            // Flushes run last, after every bucket for the frame has been filled.
            for (int i = 0; i < groups.Length; i++) DrawAnimated(i);
            for (int i = 0; i < particles.Length; i++) Draw(cube, particleMaterials[i], particles[i]);
            DrawFrostVisuals();
            DrawGraveRiseVisuals();
            DrawAirshipFragmentMeshes();
            // Each scar draw counts as both a call and an instance. Triangles are added only when
            // something was drawn.
            int ruinDraws = groundScars.Draw();
            LastDrawCalls += ruinDraws;
            LastInstances += ruinDraws;
            LastSubmittedTriangles += ruinDraws > 0 ? groundScars.TriangleCount : 0;
            // Night lights add their own draw calls and count one instance per light.
            LastDrawCalls += nightLights.Draw();
            LastInstances += nightLights.Count;
        }
        /// <summary>
        /// Draws only for an active contract with a pending cast or aftershock time. A time of 0
        /// means unset and draws nothing.
        /// </summary>
        void DrawBossTelegraphs(BattleSimulation battle, CanyonTerrain map, float elapsed)
        {
            BountyContractState contract = battle.Contract;
            if (contract == null || contract.Status != BountyContractStatus.Active) return;
            bool castTelegraph = contract.BossCastAt > elapsed && contract.BossCastAt > 0f;
            bool aftershockTelegraph = contract.BossAftershockAt > elapsed && contract.BossAftershockAt > 0f;
            if (!castTelegraph && !aftershockTelegraph) return;
            // Wave 15 uses colour 4 and every other wave colour 5. The pulse swings between 0.7
            // and 1.0 on unscaled time.
            int color = contract.Wave == 15 ? 4 : 5;
            float pulse = .85f + .15f * Mathf.Sin(Time.unscaledTime * 8f);
            // Wave 5 marks a lane from BossOrigin to BossAim instead of circles and returns early.
            if (contract.Wave == 5)
            {
                Vector3 axis = contract.BossAim - contract.BossOrigin;
                axis.y = 0f;
                // When origin and aim nearly coincide, forward falls back to world forward so the
                // lane still has a direction.
                Vector3 forward = axis.sqrMagnitude > .01f ? axis.normalized : Vector3.forward;
                Vector3 side = Vector3.Cross(Vector3.up, forward);
                float radius = BountyContracts.BossRadius(contract.Wave);
                // Edge markers are placed about every 0.65 units, with at least two steps. A
                // 6.5-unit lane gives 10 steps, so 11 markers on each side.
                int steps = Mathf.Max(2, Mathf.CeilToInt(axis.magnitude / .65f));
                for (int index = 0; index <= steps; index++)
                    for (int edge = -1; edge <= 1; edge += 2)
                    {
                        Vector3 point = Vector3.Lerp(contract.BossOrigin, contract.BossAim, index / (float)steps) + side * (edge * radius);
                        point.y = map.GroundHeight(point) + .12f;
                        Particle(color, point, new Vector3(.12f, .035f, .66f), Quaternion.LookRotation(forward));
                    }
                // Each end gets a 17-marker half circle that bulges outward: backward at the
                // origin and forward at the aim.
                for (int end = 0; end < 2; end++)
                {
                    Vector3 center = end == 0 ? contract.BossOrigin : contract.BossAim;
                    for (int step = 0; step <= 16; step++)
                    {
                        float angle = step * Mathf.PI / 16f;
                        Vector3 point = center + side * Mathf.Cos(angle) * radius
                            + forward * Mathf.Sin(angle) * radius * (end == 0 ? -1f : 1f);
                        point.y = map.GroundHeight(point) + .12f;
                        Particle(color, point, new Vector3(.16f, .035f, .30f) * pulse,
                            Quaternion.LookRotation(side * Mathf.Sin(angle) - forward * Mathf.Cos(angle) * (end == 0 ? -1f : 1f)));
                    }
                }
                return;
            }
            // Other waves mark a circle at the aim. Wave 15 and later add two side circles and
            // falling chunks.
            BossCircle(map, contract.BossAim, BountyContracts.BossRadius(contract.Wave), color, pulse, aftershockTelegraph);
            if (contract.Wave >= 15)
            {
                BossCircle(map, contract.BossSideA, BountyContracts.BossRadius(contract.Wave), color, pulse, aftershockTelegraph);
                BossCircle(map, contract.BossSideB, BountyContracts.BossRadius(contract.Wave), color, pulse, aftershockTelegraph);
                if (castTelegraph)
                {
                    // Progress runs from 0 to 1 across the windup. With a 2 s windup and the cast
                    // 0.5 s away, it is 0.75. The .1 floor keeps a zero windup from dividing by
                    // zero.
                    float progress = 1f - Mathf.Clamp01((contract.BossCastAt - elapsed) / Mathf.Max(.1f, BountyContracts.BossWindup(contract.Wave)));
                    BossFallingChunk(contract.BossAim, progress, contract.Wave == 15);
                    BossFallingChunk(contract.BossSideA, progress, contract.Wave == 15);
                    BossFallingChunk(contract.BossSideB, progress, contract.Wave == 15);
                }
            }
        }
    }
}
