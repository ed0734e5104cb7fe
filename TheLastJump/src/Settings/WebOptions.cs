/*
 * Keeps the options in PlayerPrefs under one key, using the file store's decoding and the same
 * snapshot rule. LoadAsync records the stored text and allows saving only after a load that
 * permits it. SaveAsync reads the key again and returns Protected if it no longer matches.
 * Otherwise it backs up the old text and writes compact JSON.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace TheLastJump.Settings
{
    internal sealed class WebOptions : IOptionsStore
    {
        readonly string _key;
        string _snapshot;
        bool _canSave;

        internal WebOptions(string key = "TheLastJump.Options")
        {
            _key = key;
        }

        string Read()
        {
            return PlayerPrefs.HasKey(_key) ? PlayerPrefs.GetString(_key) : null;
        }

        public Task<OptionsLoad> LoadAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Blocked first, so a PlayerPrefsException leaves saving blocked.
            _canSave = false;
            try
            {
                _snapshot = Read();
                var load = _snapshot == null
                    ? new OptionsLoad(OptionsLoadStatus.Missing, null)
                    : OptionsFile.Decode(_snapshot.Trim());
                _canSave = load.CanSave;
                return Task.FromResult(load);
            }
            catch (PlayerPrefsException)
            {
                return Task.FromResult(new OptionsLoad(OptionsLoadStatus.ReadError, null));
            }
        }

        public Task<OptionsSaveStatus> SaveAsync(
            PlayerOptions options,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (options == null || !options.IsValid) return Task.FromResult(OptionsSaveStatus.Invalid);
            try
            {
                // A mismatch means another writer changed the key since the last load or save;
                // saving then stays blocked until the next load.
                if (!_canSave || Read() != _snapshot)
                {
                    _canSave = false;
                    return Task.FromResult(OptionsSaveStatus.Protected);
                }
                string json = JsonUtility.ToJson(options);
                // The previous text goes to the .bak key before it is overwritten.
                if (_snapshot != null) PlayerPrefs.SetString(_key + ".bak", _snapshot);
                PlayerPrefs.SetString(_key, json);
                PlayerPrefs.Save();
                _snapshot = json;
                return Task.FromResult(OptionsSaveStatus.Saved);
            }
            catch (PlayerPrefsException)
            {
                return Task.FromResult(OptionsSaveStatus.WriteError);
            }
        }
    }
}
