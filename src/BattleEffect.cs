using System;
using UnityEngine;

namespace Pritanor {
    /// <summary>
    /// A visual event of the battle. Type 0 is a shot or trail from From to To, 1 an impact or burst
    /// at To, 2 an enemy's death (the Victim fields); SourceKind is a UnitKind index, or FriendlyCount
    /// + EnemyKind for enemy sources.
    /// </summary>
    [Serializable]
    public sealed class BattleEffect {
        public int Id;
        public int Type;
        public Vector3 From;
        public Vector3 To;
        public Color Color;
        public float Life;
        public float MaxLife;
        public float Size;
        public bool Explosion;
        public bool IsAbility;
        public int SequenceIndex;
        public int SourceKind = -1;
        public int SourceStar = 1;
        public Vector3 LaunchVelocity;
        public int VictimKind = -1;
        public int VictimStar;
        public float VictimScale = 1f;
        public float VictimFacing;
    }
}
