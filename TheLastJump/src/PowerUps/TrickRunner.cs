/*
 * Holds an immutable snapshot of a player for tricks: current and previous ground-plane positions,
 * movement state and team.
 */
using TheLastJump.Player;
using UnityEngine;

namespace TheLastJump.PowerUps
{
    readonly struct TrickRunner
    {
        internal readonly Vector2 Position, Previous;
        internal readonly MovementState State;
        internal readonly int Team;

        /// <summary>
        /// This relies on the enum order: every state up to `Running` counts as able to move, plus
        /// `Diving`.
        /// </summary>
        internal bool CanMove => State <= MovementState.Running ||
            State == MovementState.Diving;

        internal TrickRunner(
            Vector2 position, Vector2 previous, MovementState state, int team)
        {
            Position = position;
            Previous = previous;
            State = state;
            Team = team;
        }
    }
}
