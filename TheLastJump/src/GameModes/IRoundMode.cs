/*
 * Contract for a round mode driven by elapsed time and by jump, hit and missed-turn events.
 */
namespace TheLastJump.GameModes;
public interface IRoundMode
{
    RoundState State { get; }
    bool TryStart(bool atMeetingPoint);
    void Advance(double seconds);
    int HandleSuccessfulJump();
    void HandlePlayerHit();
    void HandleMissedTurn();
}
