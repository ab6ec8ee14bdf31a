/*
 * Combat rule tables. They give the damage school a friendly unit deals, the defense class and
 * base armor an enemy has, how those combine into a damage multiplier, and the labels and tooltip
 * texts for each school and class. Callers look up school, defense and armor here, pass them with
 * a pierce value to DamageMultiplier, and use the text methods for display.
 */
using System;

namespace Pritanor
{
    public static class CombatMatchups
    {
        /// <summary>
        /// Only these two kinds return true. Sapper and DwarfGyrocopter also deal Siege damage but
        /// are not listed.
        /// </summary>
        public static bool BypassesPhalanxShields(UnitKind kind)
        {
            return kind == UnitKind.MortarBattery || kind == UnitKind.BombardCannon;
        }
        /// <summary>
        /// The ability flag only switches Ranger and the Paladin group to Magic, and rifle only
        /// affects ScoutBrigade. Any kind not listed deals Steel.
        /// </summary>
        public static DamageSchool FriendlySchool(UnitKind kind, bool ability = false, bool rifle = false)
        {
            switch (kind)
            {
                case UnitKind.FrostMage: case UnitKind.Alchemist: case UnitKind.Geomancer:
                case UnitKind.AetherColossus: case UnitKind.BattleCleric: case UnitKind.TempestArchon:
                    return DamageSchool.Magic;
                case UnitKind.Ranger: return ability ? DamageSchool.Magic : DamageSchool.Piercing;
                case UnitKind.DwarfEngineer: case UnitKind.Arbalest: case UnitKind.WindrunnerSentinel:
                case UnitKind.WyrmBane: return DamageSchool.Piercing;
                case UnitKind.BombardCannon: case UnitKind.MortarBattery: case UnitKind.Sapper:
                case UnitKind.DwarfGyrocopter: return DamageSchool.Siege;
                case UnitKind.ScoutBrigade: return rifle ? DamageSchool.Piercing : DamageSchool.Steel;
                case UnitKind.Paladin: case UnitKind.SunTemplar: case UnitKind.DawnKnight:
                case UnitKind.IronrootAncient: return ability ? DamageSchool.Magic : DamageSchool.Steel;
                default: return DamageSchool.Steel;
            }
        }

        /// <summary>
        /// Every kind listed as Armored here has non-zero armor in BaseArmor, and every other kind
        /// gets 0 there, so the two tables need to change together.
        /// </summary>
        public static DefenseClass EnemyDefense(EnemyKind kind)
        {
            switch (kind)
            {
                case EnemyKind.FrostDrake: case EnemyKind.Skeleton: case EnemyKind.OrcShaman:
                case EnemyKind.ShadowAssassin: case EnemyKind.SkeletonArcher:
                    return DefenseClass.Warded;
                case EnemyKind.Troll: case EnemyKind.Ram: case EnemyKind.Phalanx: case EnemyKind.Charger:
                case EnemyKind.Wurm: case EnemyKind.Warboss:
                case EnemyKind.OrcBrute: case EnemyKind.TimberSiegeTank: case EnemyKind.DeathKnight:
                case EnemyKind.SkeletonGiant: case EnemyKind.OrcWarAirship:
                    return DefenseClass.Armored;
                default: return DefenseClass.Unarmored;
            }
        }

        public static float BaseArmor(EnemyKind kind)
        {
            switch (kind)
            {
                case EnemyKind.Ram: return 0.50f;
                case EnemyKind.DeathKnight: return 0.35f;
                case EnemyKind.SkeletonGiant: return 0.25f;
                case EnemyKind.TimberSiegeTank: return 0.55f;
                case EnemyKind.OrcWarAirship: return 0.25f;
                case EnemyKind.Troll: case EnemyKind.Phalanx: case EnemyKind.Wurm: return 0.20f;
                case EnemyKind.Charger: return 0.25f;
                case EnemyKind.Warboss: return 0.30f;
                case EnemyKind.OrcBrute: return 0.28f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Magic skips armor and uses fixed factors. Other schools lose armor × (1 − pierce), with
        /// armor capped to 0..0.8 and pierce to 0..1, then gain a warded bonus. Example: Ram has
        /// armor 0.5; Steel with pierce 0.4 clears 0.3, giving 0.7. Skeleton is Warded with armor
        /// 0, so Siege gives 1.1. Siege is reduced by armor like any physical school unless the
        /// caller passes pierce 1.
        /// </summary>
        public static float DamageMultiplier(DamageSchool school, DefenseClass defense, float armor, float pierce)
        {
            if (school == DamageSchool.Magic)
                return defense == DefenseClass.Warded ? 0.7f : defense == DefenseClass.Armored ? 1.2f : 1f;
            float cleared = Math.Max(0f, Math.Min(0.8f, armor)) * (1f - Math.Max(0f, Math.Min(1f, pierce)));
            return (1f - cleared) * (defense == DefenseClass.Warded ? (school == DamageSchool.Siege ? 1.1f : 1.15f) : 1f);
        }

        /// <summary>
        /// Any value other than Steel, Siege or Piercing is labelled Magic.
        /// </summary>
        public static string DamageLabel(DamageSchool school)
        {
            switch (school)
            {
                case DamageSchool.Steel: return "Steel";
                case DamageSchool.Siege: return "Siege";
                case DamageSchool.Piercing: return "Piercing";
                default: return "Magic";
            }
        }

        public static string DefenseLabel(DefenseClass defense)
        {
            switch (defense)
            {
                case DefenseClass.Warded: return "Magic ward";
                case DefenseClass.Armored: return "Armored";
                default: return "Unarmored";
            }
        }

        /// <summary>
        /// The percentages in these texts restate the constants in DamageMultiplier (1.2, 0.7,
        /// 1.15, 1.1). Changing one without the other makes the tooltips disagree with the damage
        /// actually dealt.
        /// </summary>
        public static string AttackHint(DamageSchool school)
        {
            switch (school)
            {
                case DamageSchool.Magic:
                    return "Bypasses physical armor and deals 20% extra to armored enemies. Magic wards reduce damage by 30%.";
                case DamageSchool.Piercing:
                    return "Armor penetration cuts through physical defenses. Deals 15% extra to warded enemies; frontal shield walls still block shots.";
                case DamageSchool.Siege:
                    return "Mortar shells and cannonballs ignore armor, frontal shields, shield HP and nearby Phalanx cover. Light bombs retain their armor-penetration limits and can be blocked. Melee, magic and stuns open the canopy.";
                default:
                    return "Physical weapon damage can glance off armor. Deals 15% extra to warded enemies; use armor shred or magic against heavy protection.";
            }
        }

        /// <summary>
        /// Unknown classes fall to the unarmored text, matching the default in DefenseLabel.
        /// </summary>
        public static string DefenseHint(DefenseClass defense)
        {
            switch (defense)
            {
                case DefenseClass.Armored:
                    return "Magic deals 20% extra and bypasses physical armor. Piercing weapons and armor shred help steel and siege attacks.";
                case DefenseClass.Warded:
                    return "Takes 30% less magic damage, but 15% extra steel/piercing and 10% extra siege damage.";
                default:
                    return "No armor or magic ward. Control, reach and splash coverage matter more than damage school.";
            }
        }
    }
}
