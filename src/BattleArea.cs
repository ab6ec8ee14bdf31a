using System;
using UnityEngine;

namespace Pritanor {
    /// <summary>A queued or pulsing ground area cast by a squad member: each pulse damages, stuns and slows what stands in it.</summary>
    [Serializable]
    public sealed class BattleArea {
        public int Id;
        public Vector3 Position;
        public float Radius;
        public float Damage;
        public float Stun;
        public float NextPulseAt;
        public float Interval;
        public int PulsesLeft;
        public float SlowSeconds;
        public float SlowFraction;
        public float ExpiresAt;
        public int OwnerSquad;
        public int OwnerMember;
        public int SourceKind;
        [NonSerialized] public DefenderState Source;
        [NonSerialized] public MemberCombatState Member;
    }
}
