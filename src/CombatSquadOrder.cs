namespace Pritanor {
    /// <summary>A squad's standing order in combat; squads hold their posts.</summary>
    public enum CombatSquadOrder { Hold }
}
