// Stand-in for the engine (Unity screen and displays): Screen keeps the window's mode, size, position and monitor; the desktop holds one 1920×1080 display unless the host sets another layout.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct RefreshRate : IEquatable<RefreshRate>
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
        public bool Equals(RefreshRate o) => numerator == o.numerator && denominator == o.denominator;
        public override bool Equals(object o) => o is RefreshRate r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(numerator, denominator);
    }

    public struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
    }

    public struct RectInt : IEquatable<RectInt>
    {
        public int x, y, width, height;
        public RectInt(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Equals(RectInt o) => x == o.x && y == o.y && width == o.width && height == o.height;
        public override bool Equals(object o) => o is RectInt r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
    }

    public struct DisplayInfo : IEquatable<DisplayInfo>
    {
        public ulong handle;
        public int width, height;
        public RefreshRate refreshRate;
        public RectInt workArea;
        public string name;
        /// <summary>The full-screen sizes the monitor offers.</summary>
        public Resolution[] resolutions;

        /// <summary>The desktop's monitors in layout order; the host may replace them. Starts with one 1920×1080, 60 Hz display.</summary>
        public static readonly List<DisplayInfo> Desktop = new()
        {
            new DisplayInfo
            {
                handle = 1, width = 1920, height = 1080, name = "Display 1",
                refreshRate = new RefreshRate { numerator = 60, denominator = 1 },
                workArea = new RectInt(0, 0, 1920, 1080),
                resolutions = new[] { new Resolution { width = 1920, height = 1080, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } } }
            }
        };

        public static void GetLayout(List<DisplayInfo> layout) { layout.Clear(); layout.AddRange(Desktop); }

        public bool Equals(DisplayInfo o) => handle == o.handle && width == o.width && height == o.height
            && refreshRate.Equals(o.refreshRate) && workArea.Equals(o.workArea) && name == o.name;
        public override bool Equals(object o) => o is DisplayInfo d && Equals(d);
        public override int GetHashCode() => HashCode.Combine(handle, width, height, name);
    }

    public static class Screen
    {
        static int _monitor;
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Vector2Int mainWindowPosition { get; private set; }
        public static RefreshRate refreshRate { get; private set; } = new RefreshRate { numerator = 60, denominator = 1 };

        /// <summary>The monitor holding the window; default when the desktop no longer has it.</summary>
        public static DisplayInfo mainWindowDisplayInfo =>
            _monitor < DisplayInfo.Desktop.Count ? DisplayInfo.Desktop[_monitor] : default;

        public static void SetResolution(int width, int height, FullScreenMode mode) =>
            SetResolution(width, height, mode, mainWindowDisplayInfo.refreshRate);

        public static void SetResolution(int width, int height, FullScreenMode mode, RefreshRate rate)
        {
            // The new size, mode and rate show in Screen at once, whereas Unity applies a
            // resolution change only when the current frame ends.
            Screen.width = width; Screen.height = height; fullScreenMode = mode; refreshRate = rate;
        }

        /// <summary>Moves the window onto a desktop monitor; a monitor not in the layout leaves it where it is.</summary>
        public static AsyncOperation MoveMainWindowTo(ref DisplayInfo display, Vector2Int position)
        {
            int index = DisplayInfo.Desktop.IndexOf(display);
            if (index >= 0) { _monitor = index; mainWindowPosition = position; }
            var operation = new AsyncOperation();
            // The returned operation is already done, so awaiting it resumes at once, while in
            // Unity the window move completes later.
            operation.Finish();
            return operation;
        }
    }

    public static class AsyncOperationAwaiting
    {
        /// <summary>Lets an AsyncOperation be awaited; it resumes once the operation completes.</summary>
        public static TaskAwaiter GetAwaiter(this AsyncOperation operation)
        {
            if (operation.isDone) return Task.CompletedTask.GetAwaiter();
            var done = new TaskCompletionSource();
            operation.completed += _ => done.TrySetResult();
            return done.Task.GetAwaiter();
        }
    }
}
