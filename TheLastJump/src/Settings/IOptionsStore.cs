/*
 * Cancellable asynchronous loading and saving of player options, each reporting a status.
 */
using System.Threading;
using System.Threading.Tasks;
namespace TheLastJump.Settings;
internal interface IOptionsStore
{
    Task<OptionsLoad> LoadAsync(CancellationToken cancellationToken = default);
    Task<OptionsSaveStatus> SaveAsync(
        PlayerOptions options,
        CancellationToken cancellationToken = default);
}
