using System;
using UnityEngine;

namespace Pritanor {
    /// <summary>One garrison site: unlocked by wave, built, defended, upgraded (level 0..2) or fallen.</summary>
    [Serializable]
    public sealed class ForwardOutpostState {
        public int Id;
        public string Name;
        public Vector3 Position;
        public int UnlockWave;
        public bool Built, Destroyed;
        public float Health, MaxHealth;
        public int UpgradeLevel;
    }
}
