/*
 * Serializable plain data for one placed blast mine: its owning squad, world position, blast
 * radius, damage and creation time.
 */
using System;
using UnityEngine;

namespace Pritanor {
    [Serializable]
    public sealed class BlastMine {
        public int Id;
        public int OwnerSquad;
        public Vector3 Position;
        public float Radius;
        public float Damage;
        public float CreatedAt;
    }
}
