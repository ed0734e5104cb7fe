/*
 * Pairs a load status with usable options, falling back to new default options when none are
 * passed; saving is allowed only for the Loaded and Missing statuses.
 */
namespace TheLastJump.Settings
{
    internal readonly struct OptionsLoad
    {
        public readonly OptionsLoadStatus Status;
        public readonly PlayerOptions Options;

        public OptionsLoad(OptionsLoadStatus status, PlayerOptions options = null)
        {
            Status = status;
            Options = options ?? new PlayerOptions();
        }

        public bool CanSave =>
            Status is OptionsLoadStatus.Loaded or OptionsLoadStatus.Missing;
    }
}
