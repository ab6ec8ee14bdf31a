/*
 * Holds one unit type's fixed stats, assigned once in the constructor and read-only afterwards;
 * its mana cost and ability name are looked up from two static tables by the numeric value of
 * Kind.
 */
namespace Pritanor {
    /// <summary>
    /// One entry of CouncilModel.Definitions. Description and role are taken but not kept.
    /// </summary>
    public sealed class UnitDef {
        /// <summary>
        /// Kind also indexes ManaCosts and AbilityNames, so its value must be below their 23
        /// entries or those properties throw IndexOutOfRangeException.
        /// </summary>
        public readonly UnitKind Kind;
        public readonly string Name, Faction, Class;
        public readonly int Cost, MinLevel;
        public readonly float Health, Damage, Range, AttackInterval, MoveSpeed, AggroRadius, SplashRadius, ArmorPierce, HealSuppression;
        public readonly bool CanTargetAir, IsMelee, Siege;

        /// <summary>
        /// Parameters do not follow field order: canTargetAir and isMelee come after description
        /// and role, then armorPierce, healSuppression and siege, so misordered positional
        /// arguments of the same type still compile.
        /// </summary>
        public UnitDef(UnitKind kind, string name, string faction, string unitClass, int cost, int minLevel, float health, float damage, float range, float attackInterval,
            float moveSpeed, float aggroRadius, float splashRadius, string description, string role, bool canTargetAir, bool isMelee, float armorPierce, float healSuppression, bool siege) {
            Kind = kind; Name = name; Faction = faction; Class = unitClass; Cost = cost; MinLevel = minLevel; Health = health; Damage = damage; Range = range;
            AttackInterval = attackInterval; MoveSpeed = moveSpeed; AggroRadius = aggroRadius; SplashRadius = splashRadius; CanTargetAir = canTargetAir; IsMelee = isMelee;
            ArmorPierce = armorPierce; HealSuppression = healSuppression; Siege = siege;
        }

        /// <summary>Mana a member gathers (10 per basic attack) before it casts its ability.</summary>
        public float ManaCost => ManaCosts[(int)Kind];
        /// <summary>
        /// Uses the same index as ManaCost, so both tables must list kinds in one UnitKind order.
        /// </summary>
        public string AbilityName => AbilityNames[(int)Kind];

        // Indexed by UnitKind. Fast attackers need more attacks per cast; slow siege pieces fewer.
        static readonly float[] ManaCosts = {
            60, 60, 40, 50, 70, 70, 50, 60, 40, 100, 50, 40, 50, 70, 40, 60, 80, 60, 60, 60, 80, 80, 60 };
        static readonly string[] AbilityNames = {
            "Shieldwall", "Volley", "Heavy Cannonball", "Ice Shard", "Overclock", "Holy Barrier", "Heavy Bolt", "Corrosive Flask",
            "Mortar Barrage", "Arrow Torrent", "Earth Burst", "Dragonfall", "Arcane Blast", "Radiant Cleave", "Blast Mine", "Sword Lunge",
            "Holy Blade", "Pike Thrust", "Healing Prayer", "Flanking Charge", "Bombing Run", "Ironroot Bastion", "Tempest Storm" };
    }
}
