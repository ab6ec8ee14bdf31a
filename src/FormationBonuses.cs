namespace Pritanor {
    /// <summary>What a squad's neighbours and ground give it in combat.</summary>
    public sealed class FormationBonuses {
        public float BasicAttackMana;
        public float MeleeDamageMultiplier = 1f;
        public float SplashMultiplier = 1f;
    }
}
