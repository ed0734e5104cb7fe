/*
 * Power-up types stored in one byte, with None as the first value.
 */
namespace TheLastJump.PowerUps;
public enum PowerUpKind : byte
{
    None,
    Shield,
    Turbo,
    DoublePoints,
    Whirlwind,
    Apple,
    Honey,
    Swap,
    Gust,
    Reverse,
    Thunder,
    Leaves
}
