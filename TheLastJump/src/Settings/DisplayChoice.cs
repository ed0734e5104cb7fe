/*
 * Immutable requested display made of window mode, size and frame rate, with a validity check and
 * value equality over all four fields.
 */
using System;
using UnityEngine;

namespace TheLastJump.Settings
{
    internal readonly struct DisplayChoice : IEquatable<DisplayChoice>
    {
        public readonly WindowMode Mode;
        public readonly int Width;
        public readonly int Height;
        public readonly int FrameRate;
        public DisplayChoice(WindowMode mode, int width, int height, int frameRate)
        {
            Mode = mode; Width = width; Height = height; FrameRate = frameRate;
        }

        /// <summary>
        /// The frame rate must be one the options view cycles through. Keep must carry a 0 × 0
        /// size, and the other modes a positive size; for example, Keep at 1920 × 1080 is invalid.
        /// </summary>
        public bool IsValid => FrameRate switch
        {
            -1 or 0 or 30 or 60 or 120 or 144 => true,
            _ => false
        } && (Mode == WindowMode.Keep
            ? Width == 0 && Height == 0
            : Mode is WindowMode.Windowed or WindowMode.Borderless or WindowMode.Exclusive
                && Width > 0 && Height > 0);

        /// <summary>
        /// The all-default value equals only another all-default choice, which
        /// DisplayPreview.TryApplySaved treats as nothing saved.
        /// </summary>
        public bool Equals(DisplayChoice other) => Mode == other.Mode
            && Width == other.Width && Height == other.Height && FrameRate == other.FrameRate;
        public override bool Equals(object obj) => obj is DisplayChoice other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Mode, Width, Height, FrameRate);
    }
}
