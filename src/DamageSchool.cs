/*
 * Names the four schools of damage an attack can deal.
 */
namespace Pritanor {
    public enum DamageSchool { Steel, Piercing, Magic, Siege }
}
