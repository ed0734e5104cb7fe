/*
 * Serializable graphics choices: four presets set every detail level at once, and any other
 * combination counts as Custom.
 */
using System;

namespace TheLastJump.Settings
{
    [Serializable]
    internal sealed class GraphicsOptions
    {
        public const int Low = 0, Medium = 1, High = 2, Ultra = 3, Custom = 4;
        public int Preset = High;
        public int Shadows = High, Textures = High, AntiAliasing = High;
        public int Effects = High, Distance = High;

        /// <summary>
        /// Besides the ranges, the stored preset must agree with the details, so Custom with all
        /// values at High is invalid.
        /// </summary>
        public bool IsValid => Shadows is >= Low and <= High && Textures is >= Low and <= High
            && AntiAliasing is >= Low and <= High && Effects is >= Low and <= Ultra
            && Distance is >= Low and <= Ultra && Preset == MatchingPreset();

        public void SetPreset(int preset)
        {
            if (preset is < Low or > Ultra)
                throw new ArgumentOutOfRangeException(nameof(preset));
            // Effects and distance have four levels and take the preset directly, while the
            // three-level settings cap at High. Ultra (3) gives 3, 3 and 2, 2, 2.
            Preset = Effects = Distance = preset;
            Shadows = Textures = AntiAliasing = Math.Min(preset, High);
        }

        public void RefreshPreset() => Preset = MatchingPreset();

        int MatchingPreset()
        {
            // Reverses SetPreset: all values 1 gives Medium, and any mismatch gives Custom.
            var shared = Math.Min(Effects, High);
            return Effects == Distance && Shadows == shared && Textures == shared
                && AntiAliasing == shared ? Effects : Custom;
        }
    }
}
