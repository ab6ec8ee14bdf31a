namespace Pritanor {
    /// <summary>
    /// One circle of a commander's territory on the valley floor. The seed is the opening border
    /// around the home (before the war flag stands) or the command area around the flag; SquadId
    /// is -1 for it and the squad's id for a circle around a deployed squad.
    /// </summary>
    public struct InfluenceCircle {
        public float X, Z, Radius;
        public int SquadId;
        public bool IsSeed;
    }
}
