namespace Pritanor {
    /// <summary>A squad member's body in the friendly spatial grid.</summary>
    public sealed class FriendlyBody {
        public DefenderState Squad;
        public MemberCombatState Member;
        public float Radius;
    }
}
