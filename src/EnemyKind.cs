namespace Pritanor {
    /// <summary>Enemy kinds; each value is the kind's index in BattlePresentation.EnemyNames.</summary>
    public enum EnemyKind {
        Orc, Wolf, Troll, Ram, Skitterer, Harpy, HuskCarrier, Parasite, Phalanx, Charger, Wurm, BlightHurler, Warboss, FrostDrake,
        Skeleton, OrcBrute, OrcShaman, ShadowAssassin, TimberSiegeTank, DeathKnight, SkeletonArcher, SkeletonGiant, OrcCatapult,
        OrcAirship, OrcWarAirship
    }
}
