/*
 * One bit per trick power-up, Whirlwind to Leaves, so any combination fits in one byte.
 */
using System;
namespace TheLastJump.GameModes;
[Flags] internal enum TrickSet : byte
{
    None = 0,
    Whirlwind = 1 << 0,
    Apple = 1 << 1,
    Honey = 1 << 2,
    Swap = 1 << 3,
    Gust = 1 << 4,
    Reverse = 1 << 5,
    Thunder = 1 << 6,
    Leaves = 1 << 7,
    /// <summary>
    /// All sets all eight bits, which is 255.
    /// </summary>
    All = Whirlwind | Apple | Honey | Swap | Gust | Reverse | Thunder | Leaves
}
