/*
 * Save outcomes: saved, write failure, protected, or invalid options.
 */
namespace TheLastJump.Settings;
internal enum OptionsSaveStatus
{
    WriteError,
    Saved,
    Protected,
    Invalid
}
