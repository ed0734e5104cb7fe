/*
 * Phases of a round, from roaming through play to gathering.
 */
namespace TheLastJump.GameModes;
public enum RoundState
{
    Roaming,
    Countdown,
    Running,
    Finished,
    Gathering,
    Lobby = Roaming
}
