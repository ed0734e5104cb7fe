/*
 * Outcome of a join request: accepted, or refused for one of three reasons.
 */
namespace TheLastJump.Networking;
internal enum JoinResult
{
    Accepted,
    Full,
    AlreadyPresent,
    UnknownCourier
}
