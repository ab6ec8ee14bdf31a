using System;
using UnityEngine;

namespace Pritanor {
    /// <summary>A queued or pulsing ground area cast by a squad member.</summary>
    [Serializable]
    public sealed class BattleArea {
        public int Id;
        public Vector3 Position;
        public float Radius;
        public float Damage;
        public float NextPulseAt;
        public float Interval;
        public int PulsesLeft;
        public float ExpiresAt;
        public int OwnerSquad;
        public int OwnerMember;
        public int SourceKind;
    }
}
