namespace Pritanor {
    /// <summary>One scheduled enemy. MarchRoute and MarchGroup stay negative unless an arrangement pass sets them.</summary>
    public sealed class EnemySpawn {
        public EnemyKind Kind;
        public int Star;
        public int MarchRoute = -1;
        public int MarchGroup = -1;
        public int MarchRow = -1;
        public EnemySpawn(EnemyKind kind, int star) { Kind = kind; Star = star; }
    }
}
