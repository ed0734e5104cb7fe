/*
 * Seam between power-up effects and the arena, addressed by player slot; RunnerAt returns false
 * when it has no runner to give.
 */
using UnityEngine;
namespace TheLastJump.PowerUps;
/// The arena as the catalogue sees it: where a runner stands,
/// how far to the ground under it, send a thing for it.
internal interface ITrickArena
{
    bool RunnerAt(int slot, out TrickRunner runner);
    float FootClearance(int slot);
    void Toss(int slot, Vector2 direction, float distance);
    void Exchange(int first, int second);
}
