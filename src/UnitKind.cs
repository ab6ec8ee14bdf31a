namespace Pritanor {
    /// <summary>Friendly squad kinds; each value is the kind's index in CouncilModel.Definitions.</summary>
    public enum UnitKind {
        ShieldInfantry, Ranger, BombardCannon, FrostMage, DwarfEngineer, Paladin, Arbalest, Alchemist, MortarBattery, WindrunnerSentinel,
        Geomancer, WyrmBane, AetherColossus, SunTemplar, Sapper, Oathblade, DawnKnight, Pikeman, BattleCleric, ScoutBrigade,
        DwarfGyrocopter, IronrootAncient, TempestArchon
    }
}
