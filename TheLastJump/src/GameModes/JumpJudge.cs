/*
 * Judges one player's rope jumps in a ScoreChase round. A RopePass built from the rope shape and
 * the player capsule checks the feet's motion against consecutive rope poses, and the result
 * becomes a hit, a successful jump or a missed turn on the game.
 */
using TheLastJump.Rope;
using UnityEngine;

namespace TheLastJump.GameModes
{
    /// <summary>
    /// Adapts authored rope shape, feet-clearance tolerance and player capsule.
    /// The kinematic owns sampling and line-of-motion crossing.
    /// </summary>
    public sealed class JumpJudge
    {
        readonly ScoreChase _game;
        readonly int _slot;
        readonly RopePass _pass;

        public JumpJudge(ScoreChase game, int slot, RopeSettings rope, float playerHeight, float playerRadius)
            : this(game, slot, rope, playerHeight, playerRadius, 0f) { }

        internal JumpJudge(ScoreChase game, int slot, RopeSettings rope, float playerHeight,
                           float playerRadius, float standingOffset)
        {
            _game = game;
            _slot = slot;
            _pass = new RopePass(rope.Shape, rope.ClearanceTolerance, playerHeight, playerRadius,
                                 standingOffset);
        }

        /// <summary>Whether the feet are within reach of the rope's outermost path.</summary>
        public bool InReach(Vector3 feet) => _pass.InReach(feet);

        /// <summary>
        /// Resolve the closed acceptance interval from the same pose sequence the
        /// renderer would draw over the current rendered fixed-step window.
        /// </summary>
        public PassResult Resolve(
            Vector3 from, Vector3 to, bool inControl, RopePose before, RopePose after)
        {
            if (_game.State != RoundState.Running || !_game.CanCompete(_slot))
                return PassResult.None;

            // wholeBefore records the pass index before evaluation, and wholeAfter is the last
            // pass the after pose has completed.
            long wholeBefore = _pass.LastPass;
            var result = inControl ? _pass.Evaluate(from, to, before, after) : PassResult.None;
            long wholeAfter = after.PassIndex - 1;
            // A missed turn is reported when a pass completed within this window and neither the
            // earlier record nor this evaluation marked it. For example, with before.PassIndex 5
            // and after.PassIndex 6, a LastPass that stays at 4 reports a miss.
            if (wholeAfter >= before.PassIndex && wholeBefore != wholeAfter && _pass.LastPass != wholeAfter)
                _game.HandleMissedTurn(_slot);

            // A hit that TakeHit refuses is reported as no result.
            if (result == PassResult.Hit && !_game.TakeHit(_slot)) result = PassResult.None;
            else if (result == PassResult.Cleared) _game.HandleSuccessfulJump(_slot);
            return result;
        }
    }
}
