using System;

namespace Pritanor {
    /// <summary>
    /// One owned squad. Slot -1 is the shop bench, -2 army staging, 0 or more a map post; a
    /// free-placed squad keeps its slot id and stands at X/Y/Z.
    /// </summary>
    [Serializable]
    public sealed class SquadState {
        public int Id, Owner;
        public UnitKind Kind;
        public int Star, Slot;
        public TargetPriority Priority;
        public bool FreePlaced;
        public float X, Y, Z;

        public SquadState(int id, int owner, UnitKind kind, int star, int slot, TargetPriority priority) {
            Id = id; Owner = owner; Kind = kind; Star = star; Slot = slot; Priority = priority;
        }
        public SquadState Copy() => (SquadState)MemberwiseClone();
        public void ClearPlacement() { FreePlaced = false; X = Y = Z = 0f; }
    }
}
