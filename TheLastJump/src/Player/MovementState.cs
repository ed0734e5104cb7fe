/*
 * Player movement states, and the commands a player can issue for moving, round control, stats,
 * menus and power-ups.
 */
global using RunnerState = TheLastJump.Player.MovementState;
using TheLastJump.Rope;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.UI;
namespace TheLastJump.Player;
public enum MovementState
{
    Grounded,
    Jumping,
    Knockback,
    Recovery,
    Diving,
    // Other names callers use for the same values.
    Running = Grounded, Airborne = Jumping, Rising = Jumping, Landing = Recovery
}
internal enum FieldCommand
{
    Up,
    Left,
    Down,
    Right,
    Jump,
    Sprint,
    StartRound,
    Stats,
    ReturnToMenu,
    Power
}
