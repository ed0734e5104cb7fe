/*
 * Load outcomes, separating missing, invalid and newer-version data.
 */
namespace TheLastJump.Settings;
internal enum OptionsLoadStatus
{
    ReadError,
    Missing,
    Loaded,
    Invalid,
    NewerVersion
}
