/*
 * Value-type record of one deployed squad: its kind, owner, star level, ground position on X and
 * Z, and whether it is alive. All of it is set through the single constructor.
 */
namespace Pritanor {
    /// <summary>A deployed squad as formation synergies see it.</summary>
    public struct FormationMember {
        public int SquadId;
        public UnitKind Kind;
        public int Owner;
        public int Star;
        public float X;
        public float Z;
        public bool Alive;
        public FormationMember(int squadId, UnitKind kind, int owner, int star, float x, float z, bool alive) {
            SquadId = squadId; Kind = kind; Owner = owner; Star = star; X = x; Z = z; Alive = alive;
        }
    }
}
