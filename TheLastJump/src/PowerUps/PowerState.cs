/*
 * Stages of the power-up kinds in enum order: kinds up to Stage1 act on their holder alone, and
 * every later kind is a trick cast through TrickField.
 */
namespace TheLastJump.PowerUps;
internal static class PowerState
{
    internal const PowerUpKind Stage1 = PowerUpKind.DoublePoints;
}
