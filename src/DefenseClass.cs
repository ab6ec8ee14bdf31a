/*
 * Names the three defence classes a target can have.
 */
namespace Pritanor {
    public enum DefenseClass { Unarmored, Armored, Warded }
}
