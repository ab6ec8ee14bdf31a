using System.Collections.Generic;
using UnityEngine;

namespace Pritanor {
    /// <summary>
    /// The bodies of fallen squads and enemies, tumbling and fading where they fell. Each enemy and
    /// squad member that dies in the battle leaves one body: it topples, drops to the ground (a flyer
    /// falls from the sky), bounces, settles and lies there until its Life runs out. An enemy keeps
    /// its model and the arrows stuck in it; a fallen soldier drops a piece of gear in the owner's
    /// colour (the soldier's own fall is drawn with the squad). Airships and gyrocopters crash in
    /// their own way and leave no body here. Outside combat and defeat the field shows no battle, so
    /// the bodies are cleared.
    /// </summary>
    public sealed class DestructionPhysics {
        const int MaxBodies = 384;
        const float EnemyBodyLife = 8f, GearLife = 5f, Gravity = 16f, ToppleSeconds = .55f;

        public sealed class Body {
            public int Id;
            /// <summary>The model index: enemies at BattlePresentation.FriendlyCount and above.</summary>
            public int Model;
            public int Star;
            /// <summary>The particle colour slot a body drawn as a particle takes.</summary>
            public int Color;
            public Vector3 Position;
            public Quaternion Rotation;
            public float Size;
            public float Life;
            public Vector4 ShieldMotion;
            public int EmbeddedBodyArrows;
            public int EmbeddedShieldArrows;
            public float BodyArrowYaw0;
            public float BodyArrowYaw1;
            internal Vector3 Velocity;
            internal float Yaw, Pitch, Roll, Rest, Topple;
        }

        readonly List<Body> bodies = new List<Body>();
        readonly HashSet<int> fallen = new HashSet<int>();
        int wave = -1;
        float lastElapsed;

        public IEnumerable<Body> Bodies => bodies;

        public void Update(CouncilModel model, CanyonTerrain map, BattleSimulation battle, float dt) {
            if (model.Phase != Phase.Combat && model.Phase != Phase.Defeat) { bodies.Clear(); return; }
            // Enemy and member ids hold within a wave; a new wave or a fresh battle starts over.
            if (battle.WaveNumber != wave || battle.Elapsed < lastElapsed) { fallen.Clear(); wave = battle.WaveNumber; }
            lastElapsed = battle.Elapsed;
            foreach (EnemyState enemy in battle.Enemies) {
                // Enemies are keyed -Id - 1, apart from the members' non-negative ids.
                if (enemy.Alive || enemy.Kind == EnemyKind.OrcAirship || enemy.Kind == EnemyKind.OrcWarAirship || !fallen.Add(-enemy.Id - 1)) continue;
                float size = BattlePresentation.EnemyBodyScale(enemy.Kind) * BattleSimulation.EnemyVisualScale(enemy.Star) * Mathf.Max(1f, enemy.ContractScale);
                Add(new Body {
                    Id = enemy.Id, Model = BattlePresentation.FriendlyCount + (int)enemy.Kind, Star = enemy.Star, Color = 11,
                    Position = enemy.Position, Size = size, Life = EnemyBodyLife, ShieldMotion = new Vector4(0f, 0f, enemy.Id % 997 * .73f, 1f),
                    EmbeddedBodyArrows = enemy.EmbeddedBodyArrowCount, EmbeddedShieldArrows = enemy.EmbeddedArrowCount,
                    BodyArrowYaw0 = enemy.BodyArrowYaw0, BodyArrowYaw1 = enemy.BodyArrowYaw1,
                    Velocity = enemy.KnockbackVelocity + Vector3.up * 1.5f, Yaw = enemy.Facing,
                    Pitch = -80f, Roll = enemy.Id % 2 == 0 ? 12f : -12f, Rest = .3f * size });
            }
            foreach (DefenderState defender in battle.Defenders) {
                if (defender.Squad.Kind == UnitKind.DwarfGyrocopter) continue;
                float size = .3f * BattlePresentation.FriendlyScale(defender.Squad.Star);
                foreach (MemberCombatState member in defender.Members) {
                    // A soldier restored to the ranks may fall again.
                    if (member.Alive) { fallen.Remove(member.Id); continue; }
                    if (!fallen.Add(member.Id)) continue;
                    Quaternion facing = Quaternion.Euler(0f, member.Facing, 0f);
                    Add(new Body {
                        Id = member.Id, Model = (int)defender.Squad.Kind, Star = defender.Squad.Star, Color = Mathf.Clamp(defender.Squad.Owner, 0, 3),
                        Position = member.Position + Vector3.up * size * 3f, Size = size, Life = GearLife, ShieldMotion = new Vector4(0f, 0f, 0f, 1f),
                        Velocity = facing * new Vector3(member.Id % 2 == 0 ? 1.2f : -1.2f, 3f, -.8f), Yaw = member.Facing,
                        Pitch = 90f + member.Id % 4 * 45f, Roll = 30f + member.Id % 3 * 40f, Rest = .5f * size });
                }
            }
            // Steps longer than a quarter second are cut short, so a hitch cannot carry a body
            // through the ground.
            float step = Mathf.Min(dt, .25f);
            for (int i = bodies.Count - 1; i >= 0; i--) {
                Body body = bodies[i];
                body.Life -= dt;
                if (body.Life <= 0f) { bodies.RemoveAt(i); continue; }
                body.Topple = Mathf.Min(1f, body.Topple + step / ToppleSeconds);
                float lean = Mathf.SmoothStep(0f, 1f, body.Topple);
                body.Velocity += Vector3.down * Gravity * step;
                body.Position += body.Velocity * step;
                float ground = map.GroundHeight(body.Position) + body.Rest * lean;
                if (body.Position.y <= ground) {
                    body.Position.y = ground;
                    // A landing keeps a third of the fall as a bounce and half the slide; a slow
                    // landing settles the body.
                    body.Velocity = body.Velocity.y < -1.5f
                        ? new Vector3(body.Velocity.x * .5f, -body.Velocity.y * .3f, body.Velocity.z * .5f) : Vector3.zero;
                }
                body.Rotation = Quaternion.Euler(0f, body.Yaw, 0f) * Quaternion.Euler(body.Pitch * lean, 0f, body.Roll * lean);
            }
        }

        void Add(Body body) {
            // The oldest body gives way.
            if (bodies.Count >= MaxBodies) bodies.RemoveAt(0);
            body.Rotation = Quaternion.Euler(0f, body.Yaw, 0f);
            bodies.Add(body);
        }

        public void ResetForFreshSetup() {
            bodies.Clear();
            fallen.Clear();
            wave = -1;
            lastElapsed = 0f;
        }
    }
}
