using System.Collections.Generic;
using UnityEngine;

namespace Pritanor {
    /// <summary>
    /// Recent battle frames received from the host, interpolated for drawing. Each frame is placed
    /// on the local clock at its arrival and shown Delay seconds later, so the asked time normally
    /// falls between two received frames; past the newest frame the newest is held.
    /// </summary>
    public sealed class ReplicaPresentationBuffer {
        const int Capacity = 8;
        const float Delay = 0.15f;
        readonly List<Frame> frames = new List<Frame>();

        sealed class Frame {
            public float At, Elapsed;
            public readonly Dictionary<int, (Vector3 Position, float Facing)> Actors = new Dictionary<int, (Vector3, float)>();
        }

        /// <summary>Adds a frame received at the given time; a battle clock that runs back (a new battle) drops the older frames.</summary>
        public void Add(float receivedAt, BattleSnapshot snapshot) {
            if (frames.Count > 0 && snapshot.Elapsed < frames[frames.Count - 1].Elapsed) frames.Clear();
            if (frames.Count == Capacity) frames.RemoveAt(0);
            var frame = new Frame { At = receivedAt, Elapsed = snapshot.Elapsed };
            // Actors are keyed as BattlePresentation asks for them: an enemy by -Id - 1, with the facing
            // it shows (its attack facing while winding up), a soldier by its member id.
            foreach (EnemyState enemy in snapshot.Enemies)
                frame.Actors[-enemy.Id - 1] = (enemy.Position, enemy.AttackUntil > snapshot.Elapsed ? enemy.AttackFacing : enemy.Facing);
            foreach (DefenderState defender in snapshot.Defenders)
                if (defender.Members != null) foreach (MemberCombatState member in defender.Members) frame.Actors[member.Id] = (member.Position, member.Facing);
            frames.Add(frame);
        }

        public float Elapsed(float now) {
            Sample(now, out Frame from, out Frame to, out float t);
            return from == null ? 0f : Mathf.Lerp(from.Elapsed, to.Elapsed, t);
        }

        public Vector3 Position(int actorId, Vector3 fallback, float now) {
            Sample(now, out Frame from, out Frame to, out float t);
            if (from == null) return fallback;
            bool inFrom = from.Actors.TryGetValue(actorId, out var a), inTo = to.Actors.TryGetValue(actorId, out var b);
            return inFrom && inTo ? Vector3.Lerp(a.Position, b.Position, t) : inTo ? b.Position : inFrom ? a.Position : fallback;
        }

        public float Facing(int actorId, float fallback, float now) {
            Sample(now, out Frame from, out Frame to, out float t);
            if (from == null) return fallback;
            bool inFrom = from.Actors.TryGetValue(actorId, out var a), inTo = to.Actors.TryGetValue(actorId, out var b);
            return inFrom && inTo ? a.Facing + Mathf.DeltaAngle(a.Facing, b.Facing) * t : inTo ? b.Facing : inFrom ? a.Facing : fallback;
        }

        // The frames on either side of now - Delay and the blend between them; null with no frames.
        void Sample(float now, out Frame from, out Frame to, out float t) {
            from = to = null; t = 0f;
            if (frames.Count == 0) return;
            float at = now - Delay;
            int next = 0;
            while (next < frames.Count && frames[next].At < at) next++;
            if (next == 0 || next == frames.Count) { from = to = frames[next == 0 ? 0 : frames.Count - 1]; return; }
            from = frames[next - 1]; to = frames[next];
            t = Mathf.InverseLerp(from.At, to.At, at);
        }
    }
}
