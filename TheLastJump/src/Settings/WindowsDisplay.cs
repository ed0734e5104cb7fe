/*
 * Applies a display choice to the Windows player and can undo the most recent one. Apply records
 * the monitor, layout index, position, mode, size and frame-rate settings, then changes the frame
 * rate. It changes the resolution only when the mode or size differs. Restore puts the recorded
 * values back, or opens a smaller window when the old monitor or exclusive size is gone. Static
 * fields keep the frame rate from before any override, so repeated Apply and Restore calls return
 * to it. A static revision lets a later Apply cancel a pending window move.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TheLastJump.Settings
{
    [Unity.Scripting.LifecycleManagement.AutoStaticsCleanup]
    internal sealed class WindowsDisplay : IDisplayOutput
    {
        /// <summary>
        /// Target rate and vSync from before the active frame-rate override; null while no override
        /// is active.
        /// </summary>
        static (int Target, int Sync)? _originalRate;
        /// <summary>
        /// Incremented by each Apply; a delayed position restore runs only while its captured value
        /// still matches.
        /// </summary>
        static int _revision;
        readonly List<DisplayInfo> _layout = new List<DisplayInfo>();
        (int Target, int Sync)? _previousOverride;
        (int Target, int Sync) _beforeRate;
        Vector2Int _beforeSize;
        Vector2Int _beforePosition;
        DisplayInfo _beforeMonitor;
        FullScreenMode _beforeMode;
        int _beforeIndex;
        /// <summary>
        /// Set by Apply when it changed the resolution; without it, Restore leaves size and
        /// position alone.
        /// </summary>
        bool _resize;

        public bool Available
        {
            get
            {
                return !Application.isBatchMode && Application.platform == RuntimePlatform.WindowsPlayer;
            }
        }

        public DisplayChoice Current
        {
            get
            {
                WindowMode mode = Screen.fullScreenMode == FullScreenMode.ExclusiveFullScreen
                    ? WindowMode.Exclusive
                    : Screen.fullScreenMode == FullScreenMode.FullScreenWindow
                        ? WindowMode.Borderless
                        : WindowMode.Windowed;
                // A target frame rate counts only while vSync is off; with vSync on, the choice
                // reports 0.
                int rate = QualitySettings.vSyncCount == 0 ? Application.targetFrameRate : 0;
                return new DisplayChoice(mode, Screen.width, Screen.height, rate);
            }
        }

        /// <summary>
        /// Lists distinct sizes for a mode, sorted by width then height. Exclusive gets every
        /// listed monitor resolution. Windowed gets those that fit the work area plus the current
        /// window size, or four fifths of the work area if none fit, e.g. 1920 by 1040 gives 1536
        /// by 832. An unknown monitor size gives an empty array.
        /// </summary>
        public Vector2Int[] Resolutions(WindowMode mode)
        {
            DisplayInfo display = Screen.mainWindowDisplayInfo;
            if (display.width <= 0 || display.height <= 0) return new Vector2Int[0];
            if (mode == WindowMode.Borderless)
            {
                // A full-screen window has one size, which is the monitor's
                // own size.
                return new[] { new Vector2Int(display.width, display.height) };
            }
            var sizes = new List<Vector2Int>();
            void Include(int width, int height)
            {
                if (width <= 0 || height <= 0) return;
                if (mode == WindowMode.Windowed
                    && (width > display.workArea.width || height > display.workArea.height)) return;
                var size = new Vector2Int(width, height);
                if (!sizes.Contains(size)) sizes.Add(size);
            }
            foreach (Resolution resolution in display.resolutions) Include(resolution.width, resolution.height);
            if (mode == WindowMode.Windowed)
            {
                if (Current.Mode == WindowMode.Windowed) Include(Screen.width, Screen.height);
                if (sizes.Count == 0) Include(display.workArea.width * 4 / 5, display.workArea.height * 4 / 5);
            }
            sizes.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
            return sizes.ToArray();
        }

        /// <summary>
        /// Index in the current desktop layout, or -1 when the display is not in it.
        /// </summary>
        int MonitorIndex(DisplayInfo display)
        {
            _layout.Clear();
            DisplayInfo.GetLayout(_layout);
            return _layout.IndexOf(display);
        }

        public bool SameMonitor
        {
            get
            {
                DisplayInfo current = Screen.mainWindowDisplayInfo;
                if (current.Equals(_beforeMonitor)) return true;
                // Around exclusive full screen, match the monitor by its name
                // and its place in the desktop layout.
                if ((_beforeMode == FullScreenMode.ExclusiveFullScreen
                        || Screen.fullScreenMode == FullScreenMode.ExclusiveFullScreen)
                    && _beforeIndex >= 0 && current.name == _beforeMonitor.name)
                {
                    return MonitorIndex(current) == _beforeIndex;
                }
                return false;
            }
        }

        /// <summary>
        /// Throws outside the Windows player and records everything Restore needs before changing
        /// anything. A nonzero frame rate turns vSync off and saves the original rate only if no
        /// override is active, so chained choices keep it. A zero rate ends an active override.
        /// Example: a windowed 1280 by 720 player choosing windowed 1280 by 720 changes no
        /// resolution, while 1600 by 900 does.
        /// </summary>
        public void Apply(DisplayChoice choice)
        {
            if (!Available)
            {
                throw new InvalidOperationException("The Windows player display is unavailable.");
            }
            _revision++;
            _beforeMonitor = Screen.mainWindowDisplayInfo;
            _beforeIndex = MonitorIndex(_beforeMonitor);
            _beforePosition = Screen.mainWindowPosition;
            _beforeMode = Screen.fullScreenMode;
            _beforeSize = new Vector2Int(Screen.width, Screen.height);
            _beforeRate = (Application.targetFrameRate, QualitySettings.vSyncCount);
            // Lets Restore return the static override to its state before this call.
            _previousOverride = _originalRate;
            if (choice.FrameRate != 0)
            {
                _originalRate = _originalRate ?? _beforeRate;
                SetRate((choice.FrameRate, 0));
            }
            else if (_originalRate != null)
            {
                SetRate(_originalRate.Value);
                _originalRate = null;
            }
            // A mode other than the three known ones keeps the current mode, and
            // default(WindowMode) also skips the resize.
            FullScreenMode mode = choice.Mode == WindowMode.Exclusive
                ? FullScreenMode.ExclusiveFullScreen
                : choice.Mode == WindowMode.Borderless
                    ? FullScreenMode.FullScreenWindow
                    : choice.Mode == WindowMode.Windowed
                        ? FullScreenMode.Windowed
                        : _beforeMode;
            _resize = choice.Mode != default(WindowMode)
                && (mode != _beforeMode
                    || choice.Width != _beforeSize.x
                    || choice.Height != _beforeSize.y);
            if (_resize) Screen.SetResolution(choice.Width, choice.Height, mode);
        }

        static void SetRate((int Target, int Sync) rate)
        {
            if (QualitySettings.vSyncCount != rate.Sync) QualitySettings.vSyncCount = rate.Sync;
            if (Application.targetFrameRate != rate.Target) Application.targetFrameRate = rate.Target;
        }

        /// <summary>
        /// Restores the frame rate even when no resize happened; returns false when unavailable or
        /// when it fell back to a window.
        /// </summary>
        public bool Restore()
        {
            if (!Available) return false;
            _originalRate = _previousOverride;
            SetRate(_beforeRate);
            if (!_resize) return true;
            bool exclusive = _beforeMode == FullScreenMode.ExclusiveFullScreen;
            if (!SameMonitor || exclusive
                && Array.IndexOf(Resolutions(WindowMode.Exclusive), _beforeSize) < 0)
            {
                // A missing mode or changed monitor falls back to a window of
                // four fifths of the monitor's work area.
                DisplayInfo monitor = Screen.mainWindowDisplayInfo;
                // A zero work area falls back to the full monitor size.
                int width = monitor.workArea.width > 0 ? monitor.workArea.width : monitor.width;
                int height = monitor.workArea.height > 0 ? monitor.workArea.height : monitor.height;
                if (width > 0 && height > 0) Screen.SetResolution(width * 4 / 5, height * 4 / 5, FullScreenMode.Windowed);
                return false;
            }
            Screen.SetResolution(
                _beforeSize.x, _beforeSize.y, _beforeMode, _beforeMonitor.refreshRate);

            // Only a windowed player gets its former position back, one frame
            // after the size is restored.
            if (_beforeMode == FullScreenMode.Windowed) RestorePosition(_revision, _beforePosition);
            return true;
        }

        /// <summary>
        /// Waits one frame. It then moves the window only if no later Apply ran, the player is
        /// still windowed on the same monitor and the window is not already in place.
        /// </summary>
        async void RestorePosition(int revision, Vector2Int position)
        {
            CancellationToken abort = Application.exitCancellationToken;
            try
            {
                await Awaitable.NextFrameAsync(abort);
                if (revision != _revision || !SameMonitor
                    || Screen.fullScreenMode != FullScreenMode.Windowed
                    || Screen.mainWindowPosition == position) return;
                DisplayInfo monitor = Screen.mainWindowDisplayInfo;
                await Screen.MoveMainWindowTo(ref monitor, position);
            }
            catch (OperationCanceledException) when (abort.IsCancellationRequested)
            {
                // Application exit beat the one-shot restoration.
            }
        }
    }
}
