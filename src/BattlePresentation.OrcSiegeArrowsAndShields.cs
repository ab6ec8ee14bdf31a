using System;
using UnityEngine;
using UnityEngine.Rendering;
#if UNITY_EDITOR
using UnityEditor;
#endif

namespace Pritanor
{
    public sealed partial class BattlePresentation
    {
        private void DrawAirDropRopes(EnemyState troop, Vector3 shown, float clock)
        {
            if (troop.CreaturePhaseUntil <= clock) return;
            Vector3 from = troop.CreatureFrom + Vector3.up * 0.2f;
            Vector3 to = shown + Vector3.up * 1.3f;
            Vector3 vector = to - from; float length = vector.magnitude;
            if (length < 0.1f) return;
            Particle(8, (from + to) * 0.5f, new Vector3(0.045f, 0.045f, length), Quaternion.LookRotation(vector));
            Particle(11, shown + Vector3.up * 0.8f, new Vector3(0.72f, 0.1f, 0.4f), Quaternion.Euler(0f, troop.Facing, 0f));
        }
        private void DrawOrcAirshipBurst(BattleEffect effect)
        {
            float p = 1f - effect.Life / Mathf.Max(0.01f, effect.MaxLife); if (effect.Size < 5f) return;
            for (int i = 0; i < 18; i++)
            {
                float a = i * 2.39996f; Vector3 point = effect.To + new Vector3(Mathf.Cos(a), 0.2f + i % 3 * 0.3f, Mathf.Sin(a)) * p * 5f;
                Particle(i % 3 == 0 ? 5 : 11, point, Vector3.one * (.5f + Mathf.Sin(p * Mathf.PI)) * (1f - p), Quaternion.Euler(i * 21, p * 170f, i * 32));
            }
        }
        private void DrawOrcCatapultWarning(EnemyState enemy, CanyonTerrain map, float clock)
        {
            if (enemy.CreaturePhase != 1 || enemy.ChannelUntil <= clock) return;
            GroundThreat(enemy.TelegraphPosition, 4f, 5, 32);
            float p = Mathf.Clamp01(1f - (enemy.ChannelUntil - clock) / 2.2f);
            GroundThreat(enemy.TelegraphPosition, Mathf.Lerp(4f, .4f, p), 6, 16);
        }
        private void DrawOrcCatapultLoad(EnemyState enemy, Vector3 shown, float facing, float scale, float clock, ref Vector4 motion)
        {
            float angle = BattleSimulation.OrcCatapultArmAngle(enemy, clock);
            motion.y = angle * Mathf.Deg2Rad;
            // Hide the generic squad at the catapult so only the readable
            // siege engine and its crew occupy the clearing.
            if (enemy.CreaturePhase > 0) motion.x = 0f;
            if (enemy.CreaturePhase != 1) return;
            Vector3 cup = BattleSimulation.OrcCatapultCup(shown, facing, scale, motion.y * Mathf.Rad2Deg);
            DrawCatapultStone(cup, 0.7f * scale, Quaternion.Euler(12f, facing + 18f, 24f));
        }
        private void DrawCatapultStone(Vector3 point, float size, Quaternion rotation)
        {
            Particle(11, point, new Vector3(0.92f, .78f, 1f) * size, rotation);
            Particle(6, point + rotation * new Vector3(-.2f, .18f, .1f) * size, new Vector3(.58f, .4f, .73f) * size, rotation * Quaternion.Euler(15, 24, 12));
            Particle(8, point + rotation * new Vector3(.2f, .16f, -.15f) * size, new Vector3(.35f, .32f, .44f) * size, rotation * Quaternion.Euler(-12, 10, 16));
        }
        private void DrawOrcCatapultProjectile(BattleEffect effect, float t)
        {
            if (effect.Type == 0)
            {
                Vector3 stone = BattleSimulation.OrcCatapultStonePosition(effect.From, effect.To, t);
                DrawCatapultStone(stone, 0.74f, Quaternion.Euler(t * 340f, 25f + t * 180f, 35f));
                for (int i = 1; i <= 4; i++)
                {
                    Vector3 point = BattleSimulation.OrcCatapultStonePosition(effect.From, effect.To, Mathf.Max(0f, t - i * 0.018f));
                    Particle(6, point, new Vector3(0.075f, .09f, .12f) * (1f - i * 0.12f), Quaternion.Euler(i * 37, t * 130f, 16f));
                }
                GroundThreat(effect.To, 4f, 5, 24);
            }
            else if (effect.Type == 1)
            {
                for (int i = 0; i < 16; i++)
                {
                    float a = i * 2.39996f;
                    Vector3 point = effect.To + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * effect.Size * t * (0.5f + (i % 3) * 0.23f);
                    point.y += Mathf.Sin(t * Mathf.PI) * (0.8f + (i % 4) * 0.35f);
                    Particle(i % 3 == 0 ? 8 : 11, point, Vector3.one * (0.27f * (1f - t) + 0.025f), Quaternion.Euler(i * 23 + t * 340f, i * 48, 35));
                }
                for (int ring = 0; ring < 20; ring++)
                {
                    float a = ring * Mathf.PI / 10f;
                    Vector3 p = effect.To + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * effect.Size * t;
                    p.y = lightingTerrain != null ? lightingTerrain.GroundHeight(p) + 0.13f : effect.To.y + 0.13f;
                    Particle(6, p, new Vector3(0.45f, .12f, .7f) * (1f - t), Quaternion.Euler(0, -a * Mathf.Rad2Deg, 0));
                }
                for (int puff = 0; puff < 9; puff++)
                {
                    float a = puff * 2.39996f;
                    Vector3 point = effect.To + new Vector3(Mathf.Cos(a) * t * 1.8f, 0.25f + t * (0.8f + (puff % 3) * 0.25f), Mathf.Sin(a) * t * 1.8f);
                    Particle(puff % 3 == 0 ? 7 : 6, point, Vector3.one * (0.35f + t * 0.7f) * (1f - t), Quaternion.Euler(20f, puff * 37f, t * 45f));
                }
            }
        }
        private void DrawWarAirshipWarning(EnemyState ship, CanyonTerrain map, float clock)
        {
            if (ship.CreaturePhase != 1 && ship.CreaturePhase != 2) return;
            bool bombard = BattleSimulation.WarAirshipBombard(ship);
            float radius = bombard ? 5.5f : 3.3f;
            for (int i = 0; i < (bombard ? 1 : 3); i++)
            {
                Vector3 p = BattleSimulation.WarAirshipMark(ship, i, map);
                GroundThreat(p, radius, 5, 32);
                if (ship.CreaturePhase == 1)
                {
                    float progress = Mathf.Clamp01(1f - (ship.CreaturePhaseUntil - clock) / 2.6f);
                    GroundThreat(p, Mathf.Lerp(radius, 0.45f, progress), 10, 24);
                }
            }
        }
        private void DrawWarAirshipDetails(EnemyState ship, Vector3 shown, float facing, float scale, float clock)
        {
            Quaternion bodyTurn = AirshipBodyTurn(ship, facing, clock);
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 rotorPoint = shown + bodyTurn * new Vector3(side * 3.05f, 2.2f, -3.3f) * scale;
                Particle(11, rotorPoint, new Vector3(.4f, .4f, .55f) * scale, bodyTurn);
                Vector3 side0 = bodyTurn * new Vector3(side * 1.25f, 0f, 0f) * scale;
                Particle(8, rotorPoint - side0 * 0.5f, new Vector3(1.4f, .18f, .18f) * scale, bodyTurn);
                Quaternion blades = bodyTurn * Quaternion.Euler(0, 0, AirshipPropellerAngle(ship, clock, 450f) + side * 45);
                Particle(8, rotorPoint, new Vector3(2.1f, .15f, .18f) * scale, blades);
                Particle(8, rotorPoint, new Vector3(.15f, 2.1f, .18f) * scale, blades);
                for (int smoke = 0; smoke < 4; smoke++)
                {
                    float rise = Mathf.Repeat(clock * 0.45f + smoke * 0.25f, 1f);
                    Vector3 puff = shown + bodyTurn * new Vector3(side * 0.7f, 2.4f + rise * 2.8f, -2.5f - rise) * scale;
                    Particle(11, puff, Vector3.one * (0.22f + rise * 0.48f) * (1f - rise) * scale, Quaternion.Euler(smoke * 25f, clock * 18f, 20f));
                }
            }
            DrawAirshipDamage(ship, shown, bodyTurn, scale, clock);
        }
        private void DrawWarAirshipEffect(BattleEffect effect, float t)
        {
            if (effect.SequenceIndex == 9) { DrawOrcAirshipBurst(effect); return; }
            if (effect.Type == 0)
            {
                Vector3 shell = BattleSimulation.WarAirshipShellPosition(effect.From, effect.To, t);
                float size = effect.IsAbility ? .9f : .55f;
                Particle(11, shell, Vector3.one * size, Quaternion.Euler(t * 250f, t * 160f, 20f));
                for (int i = 1; i <= 5; i++)
                {
                    Vector3 old = BattleSimulation.WarAirshipShellPosition(effect.From, effect.To, Mathf.Max(0f, t - i * 0.025f));
                    Particle(i < 3 ? 5 : 6, old, Vector3.one * (0.13f + i * 0.05f), Quaternion.Euler(i * 17, t * 80f, 20f));
                }
                float flash = Mathf.Clamp01(1f - t * effect.MaxLife / 0.25f);
                if (flash > 0f)
                {
                    Vector3 direction = (effect.To - effect.From).normalized;
                    Particle(10, effect.From + direction * .4f, new Vector3(1.1f, 1.1f, 2.4f) * flash, Quaternion.LookRotation(direction));
                    Particle(5, effect.From + direction * .8f, Vector3.one * 2f * flash);
                    Particle(12, effect.From, Vector3.one * .85f * flash);
                }
                GroundThreat(effect.To, effect.Size, 5, 32);
                return;
            }
            DrawTimberSiegeProjectile(effect, t);
            if (effect.Type != 1) return;

            for (int i = 0; i < 12; i++)
            {
                float a = i * 2.39996f;
                Vector3 outward = new Vector3(Mathf.Cos(a), .35f + (i % 3) * .3f, Mathf.Sin(a));
                Particle(i < 4 ? 5 : 11, effect.To + outward * t * effect.Size * .7f, Vector3.one * (.5f + t) * Mathf.Max(0f, 1f - t), Quaternion.Euler(i * 37f, t * 160f, 25f));
            }
        }
        private void DrawRangerArrow(BattleEffect effect, float t, CanyonTerrain map)
        {
            bool parabola = effect.SequenceIndex == 41;
            Vector3 trajectory = effect.To - effect.From;
            if (parabola) trajectory += Vector3.up * (4f * effect.LaunchVelocity.x * (1f - 2f * t));
            else trajectory += Vector3.down * Mathf.Max(.7f, trajectory.magnitude * .18f);
            Quaternion turn = trajectory.sqrMagnitude > .0001f ? Quaternion.LookRotation(trajectory) : Quaternion.identity;
            if (parabola)
            {
                var supplied = effect.LaunchVelocity;
                Vector3 point = BattleSimulation.RangerArrowPoint(effect.From, effect.To, supplied.x, t);
                RangerArrowModel(point, turn, 1f);
                if (effect.IsAbility)
                {
                    Particle(10, point + turn * Vector3.forward * .5f, new Vector3(.11f, .13f, .34f), turn);
                    for (int trail = 1; trail <= 3; trail++)
                    {
                        float old = Mathf.Max(0f, t - trail * .035f);
                        Vector3 oldPoint = BattleSimulation.RangerArrowPoint(effect.From, effect.To, supplied.x, old);
                        Particle(trail == 1 ? 10 : 5, oldPoint, new Vector3(.055f, .055f, .22f) * (1f - trail * .16f), turn);
                    }
                }
                return;
            }
            bool volley = effect.SequenceIndex == 42;
            float settled = Mathf.Clamp01((1f - t) * 3f);
            bool stuck = effect.To.y <= map.GroundHeight(effect.To) + .25f;
            if (!volley && stuck) RangerArrowModel(effect.To - turn * Vector3.forward * .34f, turn, settled);
            int miss = volley ? 5 : stuck ? 3 : 0;
            for (int i = 0; i < miss; i++)
            {
                float a = i * 2.39996f;
                Vector3 outward = new Vector3(Mathf.Cos(a), .4f, Mathf.Sin(a)) * t * (volley ? .45f : .25f);
                Particle(
                    effect.IsAbility && volley ? (i % 2 == 0 ? 10 : 5) : volley ? 8 : 6,
                    effect.To + outward,
                    new Vector3(.03f, .03f, volley ? .13f : .065f) * (1f - t),
                    Quaternion.Euler(i * 37, t * 260f, i * 53)
                );
            }
        }
        private void DrawArcherCast(UnitKind kind, Vector3 point, Quaternion turn, float scale, float remaining)
        {
            bool longbow = kind == UnitKind.Ranger;
            Vector3 hand = point + turn * new Vector3(longbow ? -.58f : -.68f, longbow ? .94f : 1.13f, .4f) * scale;
            float t = Mathf.Clamp01(remaining / .16f);
            Particle(longbow ? 5 : 4, hand, new Vector3(.065f, .08f, .33f) * scale * t, turn);
            Particle(longbow ? 10 : 12, hand + turn * new Vector3(0, .055f, .18f) * scale, new Vector3(.04f, .12f, .2f) * scale * t, turn * Quaternion.Euler(-18, 0, 0));
        }
        private void RangerArrowModel(Vector3 point, Quaternion turn, float scale)
        {
            Particle(6, point, new Vector3(.037f, .037f, 1.05f) * scale, turn);
            Particle(8, point + turn * Vector3.forward * .55f, new Vector3(.1f, .06f, .22f) * scale, turn);
            Particle(12, point - turn * Vector3.forward * .41f, new Vector3(.19f, .025f, .22f) * scale, turn);
            Particle(12, point - turn * Vector3.forward * .41f, new Vector3(.025f, .19f, .22f) * scale, turn);
        }
        private void EnsureShieldArrowFace()
        {
            if (shieldArrowLayoutReady) return;
            shieldArrowLayoutReady = true;
            Mesh mesh = meshes[FriendlyCount + 8];
            Vector3[] vertices = mesh.vertices; Vector2[] tags = mesh.uv2;
            float front = float.MinValue;
            for (int i = 0; i < vertices.Length && i < tags.Length; i++)
                if (Mathf.RoundToInt(tags[i].x) == 3) front = Mathf.Max(front, vertices[i].z);
            bool found = false;
            for (int i = 0; i < vertices.Length && i < tags.Length; i++)
            {
                if (Mathf.RoundToInt(tags[i].x) != 3 || vertices[i].z < front - 0.22f) continue;
                if (!found) { shieldArrowFace = new Bounds(vertices[i], Vector3.zero); found = true; }
                else shieldArrowFace.Encapsulate(vertices[i]);
            }
            if (!found) shieldArrowFace = new Bounds(new Vector3(0.48f, 0.81f, 0.57f), new Vector3(0.6f, 1.12f, 0.08f));
        }
        public static Vector3 EmbeddedShieldPose(Vector3 point, Vector4 motion)
        {
            float raised = Mathf.Abs(motion.w) >= 2.5f ? 1f : 0f;
            float brace = EmbeddedShieldAttackBrace(motion);
            Vector3 pivot = new Vector3(0.36f, 1.02f, 0f);
            return EmbeddedShieldRotation(motion) * (point - pivot) + pivot
                + new Vector3(0f, 0.65f * raised + 0.1f * brace, -0.02f * raised + 0.05f * brace);
        }
        private static float EmbeddedShieldAttackBrace(Vector4 motion)
        {
            if (motion.y <= 0f || Mathf.Abs(motion.w) >= 2.5f) return 0f;
            float progress = Mathf.Clamp01(1f - motion.y);
            float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(progress / 0.22f));
            float fall = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((progress - 0.76f) / 0.24f));
            return rise * (1f - fall);
        }
        public static Quaternion EmbeddedShieldRotation(Vector4 motion)
        {
            float raised = Mathf.Abs(motion.w) >= 2.5f ? 1f : 0f;
            return Quaternion.Euler((-1.35f * raised - 0.12f * EmbeddedShieldAttackBrace(motion)) * Mathf.Rad2Deg, 0f, 0f);
        }

        private void DrawShieldArrows(EnemyState enemy, Vector3 bodyPosition, Quaternion bodyTurn, float scale, Vector4 motion, float elapsed)
        {
            if (enemy.Kind != EnemyKind.Phalanx || !enemy.Alive || enemy.EmbeddedArrowCount <= 0) return;
            DrawShieldArrowPins(enemy.Id, enemy.EmbeddedArrowCount, enemy.LastArrowEmbedAt, bodyPosition, bodyTurn, scale, motion, elapsed);
        }

        private void DrawShieldArrowPins(int id, int arrowCount, float impactAt, Vector3 bodyPosition, Quaternion bodyTurn, float scale, Vector4 motion, float elapsed)
        {
            // Cap embedded shafts per frame even if every attacker converges on one target.
            if (shieldArrowFrame != Time.frameCount) { shieldArrowFrame = Time.frameCount; shieldArrowShafts = 0; }
            EnsureShieldArrowFace();
            int shown = Mathf.Min(8, arrowCount);
            Quaternion stance = EmbeddedShieldRotation(motion);
            float impactElapsed = elapsed - impactAt;
            for (int i = 0; i < shown && shieldArrowShafts < MaxShieldArrowShaftsPerFrame; i++)
            {
                float u = 0.2f + (i % 3) * 0.29f;
                float v = 0.18f + (i / 3) * 0.29f;
                float yaw = Mathf.Sin(id * 1.71f + i * 2.4f) * 0.035f;
                Vector3 local = new Vector3(
                    Mathf.Lerp(shieldArrowFace.min.x, shieldArrowFace.max.x, u),
                    Mathf.Lerp(shieldArrowFace.min.y, shieldArrowFace.max.y, v),
                    shieldArrowFace.max.z - 0.09f);
                // A genuine new arrow gives the newest pin a damped quiver.
                float tremble = i == shown - 1 && impactElapsed >= 0f && impactElapsed < 0.3f
                    ? Mathf.Sin(impactElapsed * 73f) * (1f - impactElapsed / 0.3f) * 5f
                    : 0f;
                Quaternion loose = Quaternion.Euler(-10f + (i % 3) * 8f + tremble, (i % 3 - 1) * 13f + yaw * 100f, 0f);
                Vector3 direction = loose * Vector3.forward;
                float length = 0.62f + (i % 3) * 0.065f;
                Vector3 poseLocal = EmbeddedShieldPose(local + direction * (length * 0.5f - 0.035f), motion);
                Quaternion orientation = bodyTurn * stance * loose;
                Vector3 center = bodyPosition + bodyTurn * poseLocal * scale;
                Particle(6, center, new Vector3(0.036f, 0.036f, length) * scale, orientation);
                Vector3 head = center + orientation * Vector3.forward * (length * 0.5f - 0.07f) * scale;
                Particle(12, head, new Vector3(0.15f, 0.027f, 0.18f) * scale, orientation);
                Particle(12, head, new Vector3(0.027f, 0.15f, 0.18f) * scale, orientation);
                shieldArrowShafts++;
            }
        }
        private void EnsureVanguardShieldFace()
        {
            if (vanguardShieldReady) return;
            vanguardShieldReady = true;
            Mesh mesh = meshes[0];
            Vector3[] vertices = mesh.vertices; Vector2[] uv = mesh.uv;
            float height = rigInfo[0].x; float newestFront = float.MinValue;
            for (int i = 0; i < vertices.Length && i < uv.Length; i++)
                if (VanguardShieldVertex(vertices[i], uv[i], height)) newestFront = Mathf.Max(newestFront, vertices[i].z);
            bool found = false;
            for (int i = 0; i < vertices.Length && i < uv.Length; i++)
            {
                if (!VanguardShieldVertex(vertices[i], uv[i], height) || vertices[i].z < newestFront - 0.2f) continue;
                if (!found) { vanguardShieldFace = new Bounds(vertices[i], Vector3.zero); found = true; }
                else vanguardShieldFace.Encapsulate(vertices[i]);
            }
            // If the mesh lacks these buffers, fall back to a fixed face.
            if (!found) vanguardShieldFace = new Bounds(new Vector3(0.47f, 0.86f, 0.40f), new Vector3(0.64f, 1.02f, 0.1f));
        }
        // Only the kite silhouette in the black shield emblem; its separate
        // material properly excludes the white shield boss on that face.
        private static bool VanguardShieldVertex(Vector3 point, Vector2 uv, float h)
        {
            int s = Mathf.FloorToInt(uv.x * 32f);
            return point.x > h * 0.11f && point.z > h * 0.15f && point.y < h * 0.76f && point.y > h * 0.22f
                && (s == 2 || s == 3 || s == 5 || s == 6 || s == 9);
        }
        public static Vector3 VanguardShieldwallPose(Vector3 point, float height, Vector4 motion, float clock)
        {
            float progress = Mathf.Clamp01(1f - motion.y);
            float pulse = motion.y > 0f ? Mathf.Sin(progress * Mathf.PI) : 0f;
            float twist = motion.y <= 0f ? 0f : progress < 0.3f
                ? Mathf.Lerp(0f, -0.85f, Mathf.SmoothStep(0f, 1f, progress / 0.3f))
                : progress < 0.56f
                    ? Mathf.Lerp(-0.85f, 1.5f, Mathf.SmoothStep(0f, 1f, (progress - 0.3f) / 0.26f))
                    : Mathf.Lerp(1.5f, 0f, Mathf.SmoothStep(0f, 1f, (progress - 0.56f) / 0.44f));
            Vector3 pivot = new Vector3(height * 0.25f, height * 0.66f, 0f);
            // Tip the old vertical pavise onto its inner rear rest and turn it
            // sideways. The body half is hidden behind the squad, leaving the
            // mounted outer ward's printed front to protect the training post.
            point = Quaternion.Euler(-64.74423f, 0f, 0f) * (point - pivot) + pivot;
            point = Quaternion.Euler(0f, twist * 0.06f * Mathf.Rad2Deg, 0f) * point;
            float brace = Mathf.Max(0f, Mathf.Abs(motion.w) - 3f);
            point.z += pulse * 0.24f - brace * 0.10f;
            point.y += Mathf.Abs(Mathf.Sin(clock * 9f + motion.z)) * motion.x * 0.035f;
            return point;
        }
        private void DrawVanguardShieldwall(MemberCombatState member, Vector3 position, Quaternion turn, float scale, Vector4 motion, float elapsed)
        {
            if (!member.Alive) return;
            bool guarding = member.ShieldwallHealth > 0f && member.ShieldUntil > elapsed;
            bool casting = member.CastUntil > elapsed;
            if (!guarding && !casting) return;
            if (shieldwallFrame != Time.frameCount) { shieldwallFrame = Time.frameCount; shieldwallDetails = shieldwallCrests = 0; }

            // Cap the number of shield walls drawn per frame.
            if (shieldwallDetails >= MaxShieldwallDetails) return;
            shieldwallDetails++;
            EnsureVanguardShieldFace();
            float mh = rigInfo[0].x;
            if (guarding)
            {
                Vector3 min = vanguardShieldFace.min, max = vanguardShieldFace.max;
                // The outline sits just in front of the shield face.
                float face = max.z + 0.025f;
                float width = (casting ? 0.065f : 0.042f) * scale;
                for (int corner = 0; corner < 4; corner++)
                {
                    Vector3 a = new Vector3(corner == 0 || corner == 3 ? min.x : max.x, corner < 2 ? min.y : max.y, face);
                    int next = (corner + 1) % 4;
                    Vector3 b = new Vector3(next == 0 || next == 3 ? min.x : max.x, next < 2 ? min.y : max.y, face);
                    a = position + turn * VanguardShieldwallPose(a, mh, motion, Time.time) * scale;
                    b = position + turn * VanguardShieldwallPose(b, mh, motion, Time.time) * scale;
                    ShieldwallLine((casting && corner % 2 == 0) ? 8 : 4, a, b, width);
                }
            }
            if (!casting || shieldwallCrests >= MaxShieldwallCastCrests) return;
            shieldwallCrests++;
            Vector3 center = position + Vector3.up * (mh + 0.31f) * scale;
            Quaternion camera = Camera.main ? Camera.main.transform.rotation : turn;
            for (int corner = 0; corner < 5; corner++)
            {
                Vector3 a = ShieldwallCrestCorner(corner), b = ShieldwallCrestCorner((corner + 1) % 5);
                ShieldwallLine(4, center + camera * a * scale, center + camera * b * scale, 0.035f * scale);
            }
        }
        private static Vector3 ShieldwallCrestCorner(int corner)
        {
            switch (corner)
            {
                case 0: return new Vector3(-0.17f, .17f, 0);
                case 1: return new Vector3(.17f, .17f, 0);
                case 2: return new Vector3(.15f, -.05f, 0);
                case 3: return new Vector3(0, -.2f, 0);
                default: return new Vector3(-.15f, -.05f, 0);
            }
        }
        private void ShieldwallLine(int color, Vector3 a, Vector3 b, float width)
        {
            Vector3 v = b - a; if (v.sqrMagnitude < 0.00001f) return;
            Particle(color, (a + b) * 0.5f, new Vector3(width, width, v.magnitude), Quaternion.FromToRotation(Vector3.forward, v));
        }
    }
}
