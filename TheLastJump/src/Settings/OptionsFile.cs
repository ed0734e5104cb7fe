/*
 * Loads and saves player options as JSON in one file, with format checks, version upgrades and a
 * guard against overwriting changes made elsewhere. LoadAsync reads the file off the calling
 * thread and hands the text to Decode. Decode rejects malformed or unexpected content, upgrades
 * older versions step by step to PlayerOptions.CurrentVersion and validates the result. A load
 * that allows saving keeps the exact text read as a snapshot. SaveAsync writes through Commit only
 * while the file still holds that snapshot, so saving needs such a load first. A semaphore makes
 * loads and saves run one at a time.
 */
using System;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TheLastJump.Player;
using UnityEngine;

namespace TheLastJump.Settings
{
    internal sealed class OptionsFile : IOptionsStore
    {
        /// <summary>
        /// Made absolute once, so later changes to the process's current directory don't move the
        /// file; the temp and .bak names are built from it.
        /// </summary>
        readonly string _path;
        /// <summary>
        /// No byte order mark is written, and invalid bytes throw DecoderFallbackException on
        /// reading, which callers turn into Invalid or Protected instead of replacing characters.
        /// </summary>
        readonly UTF8Encoding _utf8 = new UTF8Encoding(false, true);
        readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// True only after a load whose result allows saving, and until a save finds the file
        /// changed; while false, SaveAsync returns Protected.
        /// </summary>
        bool _canSave;
        /// <summary>
        /// The exact text last read or written, untrimmed, compared with the file before each
        /// commit; null means no file is expected to exist.
        /// </summary>
        string _snapshot;

        public OptionsFile(string fullPath)
        {
            _path = System.IO.Path.GetFullPath(fullPath);
        }

        public async Task<OptionsLoad> LoadAsync(CancellationToken cancellationToken = default)
        {
            // The wait sits before try, so a cancelled wait never releases a slot it did not take.
            await _gate.WaitAsync(cancellationToken);
            try
            {
                // Blocked first, so any failure or cancellation below leaves saving blocked.
                _canSave = false;
                string text = await Task.Run(ReadCurrent, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                var load = text == null
                    ? new OptionsLoad(OptionsLoadStatus.Missing, null)
                    : Decode(text.Trim());
                _canSave = load.CanSave;
                // The raw text, not the trimmed one, is kept because Commit compares it with what
                // ReadCurrent returns.
                _snapshot = load.CanSave ? text : null;
                return load;
            }
            catch (DecoderFallbackException)
            {
                return new OptionsLoad(OptionsLoadStatus.Invalid, null);
            }
            catch (Exception error) when (IsStorageError(error))
            {
                // Only the types IsStorageError lists become ReadError; anything else, including
                // cancellation, propagates after the gate is released.
                return new OptionsLoad(OptionsLoadStatus.ReadError, null);
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task<OptionsSaveStatus> SaveAsync(
            PlayerOptions options,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (options == null || !options.IsValid) return OptionsSaveStatus.Invalid;
            // Indented JSON; HasExactFields trims whitespace around each name and value, so it
            // reads back as the same pairs.
            string json = JsonUtility.ToJson(options, true);
            await _gate.WaitAsync(cancellationToken);
            try
            {
                if (!_canSave) return OptionsSaveStatus.Protected;
                bool committed = await Task.Run(() => Commit(json, cancellationToken), cancellationToken);
                if (!committed)
                {
                    // The file changed since the snapshot, so every later save stays Protected
                    // until a new load.
                    _canSave = false;
                    return OptionsSaveStatus.Protected;
                }
                _snapshot = json;
                return OptionsSaveStatus.Saved;
            }
            catch (DecoderFallbackException)
            {
                // Commit re-reads the file, and bytes that no longer decode mean another writer
                // changed it.
                _canSave = false;
                return OptionsSaveStatus.Protected;
            }
            catch (Exception error) when (IsStorageError(error))
            {
                return OptionsSaveStatus.WriteError;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Expects trimmed text. A newer version is reported before any field check; then
        /// HasExactFields runs, then the upgrade steps fall through in order, so a version 1 file
        /// passes all four, and IsValid judges the upgraded result. Example: a version 4 file with
        /// Ambience 0 and Effects 0 gets Music 0; with Effects 40 it gets Music 100.
        /// </summary>
        internal static OptionsLoad Decode(string json)
        {
            if (json.Length < 2 || json[0] != '{' || json[json.Length - 1] != '}')
            {
                return new OptionsLoad(OptionsLoadStatus.Invalid, null);
            }
            PlayerOptions options;
            try
            {
                options = JsonUtility.FromJson<PlayerOptions>(json);
            }
            catch (ArgumentException)
            {
                return new OptionsLoad(OptionsLoadStatus.Invalid, null);
            }
            if (options != null && options.Version > PlayerOptions.CurrentVersion)
            {
                return new OptionsLoad(OptionsLoadStatus.NewerVersion, null);
            }
            if (options == null || !HasExactFields(json, options))
            {
                return new OptionsLoad(OptionsLoadStatus.Invalid, null);
            }
            if (options.Version == 1)
            {
                options.ReducedEffects = false;
                options.Version = 2;
            }
            if (options.Version == 2)
            {
                // Version 2 files carry no graphics or display fields, so these get fresh values;
                // Display = default zeroes mode, size and frame rate.
                options.Graphics = new GraphicsOptions();
                options.Display = default;
                options.Version = 3;
            }
            if (options.Version == 3)
            {
                options.Keyboard = string.Empty;
                options.Pad = string.Empty;
                options.Version = 4;
            }
            if (options.Version == 4)
            {
                options.Music = options.Ambience == 0 && options.Effects == 0 ? 0 : 100;
                options.Version = 5;
            }
            if (!options.IsValid)
            {
                return new OptionsLoad(OptionsLoadStatus.Invalid, null);
            }
            return new OptionsLoad(OptionsLoadStatus.Loaded, options);
        }

        /// <summary>
        /// Builds the set of name:value pairs JsonUtility writes for the parsed options and drops
        /// those the file's version never had. Each pair in the file must then remove exactly one
        /// entry, with none left over, so unknown, duplicated or missing fields fail, and so does a
        /// value written differently from its re-serialized form. Example: for version 1,
        /// ReducedEffects must be absent, so its parsed false is dropped; a file containing it, or
        /// holding true, fails.
        /// </summary>
        static bool HasExactFields(string json, PlayerOptions options)
        {
            var expected = new System.Collections.Generic.HashSet<string>(
                JsonUtility.ToJson(options)
                    .Trim('{', '}')
                    .Split(','));
            if (options.Version == 1)
            {
                if (options.ReducedEffects || !expected.Remove("\"ReducedEffects\":false")) return false;
            }
            if (options.Version >= 1 && options.Version <= 4)
            {
                expected.RemoveWhere(pair => pair.StartsWith("\"Music\":", StringComparison.Ordinal));
            }
            if (options.Version is 1 or 2 or 3)
            {
                // Version 3 introduced display preferences and version 4 adds
                // both control-layout texts, while every earlier member stays
                // exactly as released.
                expected.RemoveWhere(pair =>
                {
                    int colon = pair.IndexOf(':');
                    if (colon < 0) return false;
                    string name = pair.Substring(0, colon).Trim('"');
                    if (name == "Keyboard" || name == "Pad") return true;
                    if (options.Version == 3) return false;
                    switch (name)
                    {
                        case "Shadows":
                        case "Textures":
                        case "Distance":
                        case "AntiAliasing":
                        case "VisualEffects":
                        case "ScreenMode":
                        case "Width":
                        case "Height":
                        case "FrameRate":
                            return true;
                        default:
                            return false;
                    }
                });
            }
            // Names keep their quotes and both sides are trimmed, so indented output from
            // SaveAsync matches the compact expected pairs.
            foreach (string raw in json.Substring(1, json.Length - 2).Split(','))
            {
                int colon = raw.IndexOf(':');
                if (colon < 0) return false;
                string name = raw.Substring(0, colon).Trim();
                string value = raw.Substring(colon + 1).Trim();
                if (!expected.Remove(name + ":" + value)) return false;
            }
            return expected.Count == 0;
        }

        /// <summary>
        /// A missing file or directory gives null, the same value as an empty snapshot; other I/O
        /// errors propagate to the callers' handlers.
        /// </summary>
        string ReadCurrent()
        {
            try
            {
                return System.IO.File.ReadAllText(_path, _utf8);
            }
            catch (System.IO.FileNotFoundException)
            {
                return null;
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the text to a uniquely named temp file beside the target, checks that the target
        /// still holds the snapshot, then moves or replaces it in one step. It returns false, and
        /// deletes the temp file, if another instance saved after this one loaded.
        /// </summary>
        bool Commit(string json, CancellationToken cancellationToken)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path));
            string temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            bool needsCleanup = false;
            try
            {
                using (var stream = new System.IO.FileStream(
                    temp,
                    System.IO.FileMode.CreateNew,
                    System.IO.FileAccess.Write,
                    System.IO.FileShare.None))
                {
                    // Set only after CreateNew succeeded, so the finally block never deletes a
                    // file this call did not create.
                    needsCleanup = true;
                    byte[] bytes = _utf8.GetBytes(json);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                // Optimistic concurrency is the cross-process guard: another
                // instance may replace the exact character stream this session
                // decoded while the file is being prepared.
                if (ReadCurrent() != _snapshot) return false;
                cancellationToken.ThrowIfCancellationRequested();
                // No snapshot means no file was read; Move throws if one has appeared since, and
                // SaveAsync reports that as WriteError.
                if (_snapshot == null)
                {
                    System.IO.File.Move(temp, _path);
                }
                else
                {
                    System.IO.File.Replace(temp, _path, _path + ".bak");
                }
                needsCleanup = false;
                return true;
            }
            finally
            {
                if (needsCleanup) System.IO.File.Delete(temp);
            }
        }

        static bool IsStorageError(Exception error)
        {
            return error is System.IO.IOException
                || error is UnauthorizedAccessException
                || error is SecurityException
                || error is NotSupportedException;
        }
    }

    /// <summary>
    /// JsonUtility serializes these public fields, and Decode's exact-field check expects this
    /// exact set, so adding or renaming a field needs a new version and upgrade step.
    /// </summary>
    [Serializable]
    internal sealed class PlayerOptions
    {
        public const int CurrentVersion = 5;

        public int Version = CurrentVersion;
        public int Effects = 100;
        public int Ambience = 100;
        public int Music = 100;
        public int Look = 100;
        public int Hud = 100;
        public bool InvertY;
        public bool ShowControls = true;
        public bool ReducedEffects;
        public int Shadows = GraphicsOptions.High;
        public int Textures = GraphicsOptions.High;
        public int AntiAliasing = GraphicsOptions.High;
        public int VisualEffects = GraphicsOptions.High;
        public int Distance = GraphicsOptions.High;
        public int ScreenMode;
        public int Width;
        public int Height;
        public int FrameRate;
        public string Keyboard = string.Empty;
        public string Pad = string.Empty;

        /// <summary>
        /// Throws when the stored texts don't parse; options that pass IsValid always parse.
        /// </summary>
        internal FieldBindings Bindings
        {
            get
            {
                FieldBindings bindings;
                if (!FieldBindings.TryParse(Keyboard, Pad, out bindings))
                    throw new InvalidOperationException("Invalid control bindings.");
                return bindings;
            }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                Keyboard = value.Keyboard;
                Pad = value.Pad;
            }
        }

        /// <summary>
        /// Each get builds a new object, so changes to it take effect only when assigned back;
        /// VisualEffects maps to GraphicsOptions.Effects, not to the audio Effects.
        /// </summary>
        public GraphicsOptions Graphics
        {
            get
            {
                var resolved = new GraphicsOptions
                {
                    Shadows = Shadows,
                    Textures = Textures,
                    AntiAliasing = AntiAliasing,
                    Effects = VisualEffects,
                    Distance = Distance
                };
                resolved.RefreshPreset();
                return resolved;
            }
            set
            {
                Shadows = value.Shadows;
                Textures = value.Textures;
                AntiAliasing = value.AntiAliasing;
                VisualEffects = value.Effects;
                Distance = value.Distance;
            }
        }

        public DisplayChoice Display
        {
            get { return new DisplayChoice((WindowMode)ScreenMode, Width, Height, FrameRate); }
            set
            {
                ScreenMode = (int)value.Mode;
                Width = value.Width;
                Height = value.Height;
                FrameRate = value.FrameRate;
            }
        }

        /// <summary>
        /// Version must already equal CurrentVersion, so older data is invalid until Decode
        /// upgrades it; Effects, Ambience and Music range 0 to 100, Look 25 to 200, Hud 85 to 120.
        /// </summary>
        public bool IsValid
        {
            get
            {
                FieldBindings restored;
                return Version == CurrentVersion
                    && Effects >= 0 && Effects <= 100
                    && Ambience >= 0 && Ambience <= 100
                    && Music >= 0 && Music <= 100
                    && Look >= 25 && Look <= 200
                    && Hud >= 85 && Hud <= 120
                    && Graphics.IsValid
                    && Display.IsValid
                    && FieldBindings.TryParse(Keyboard, Pad, out restored);
            }
        }
    }
}
