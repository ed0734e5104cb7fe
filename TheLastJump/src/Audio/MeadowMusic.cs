/*
 * Drives one AudioSource from a per-frame call that receives the round state, a shared clock and
 * the frame time. Outside a round it plays valley clips once each, in turn, with pauses between
 * them. During countdown it fades to silence. While running it fades out any other clip, then
 * starts the looping round clip at the clock's position. A stopped source has no clip and zero
 * volume.
 */
using TheLastJump.GameModes;
using UnityEngine;
namespace TheLastJump.Audio;
internal sealed class MeadowMusic
{
    private readonly AudioSource _output;
    private readonly AudioClip[] _valley;
    private readonly AudioClip _round;
    private readonly float _level;
    /// <summary>
    /// Index of the next valley clip; wraps modulo the array length.
    /// </summary>
    private int _next;
    /// <summary>
    /// Seconds before the next valley clip may start; counts down only while no clip is set.
    /// </summary>
    private float _rest;
    /// <summary>
    /// Set once the current valley clip has been seen playing, so a clip not yet started is not
    /// mistaken for one that has ended.
    /// </summary>
    private bool _heard;
    internal MeadowMusic(AudioSource output, AudioClip[] valley, AudioClip round, float level)
    {
        _output = output;
        _valley = valley;
        _round = round;
        _level = level;
        _output.volume = 0f;
    }
    internal void Present(RoundState state, double clock, float delta)
    {
        // A zero level or a paused frame leaves the source untouched.
        if (_level <= 0f || delta <= 0f)
            return;
        if (state == RoundState.Countdown)
        {
            FadeOut(delta, 0.86f);
            return;
        }
        if (state == RoundState.Running)
        {
            if (_output.clip != _round)
            {
                // The old clip must fade to silence first; the round clip starts on the frame that
                // fade ends, once its data is loaded.
                if (_output.clip && !FadeOut(delta, 0.16f))
                    return;
                if (_round.loadState != AudioDataLoadState.Loaded)
                    return;
                Play(_round, true, clock);
            }
            FadeIn(0.73f, delta, 0.46f);
            return;
        }
        if (_output.clip == _round)
        {
            // After the round clip fades out, the first valley clip waits 0.86 s.
            if (FadeOut(delta, 0.52f))
                _rest = 0.86f;
            return;
        }
        if (_output.clip)
        {
            if (_output.isPlaying)
                _heard = true;
            // A clip that has been heard and has now stopped has ended: clear it and pause 1.10 s.
            if (!_heard || _output.isPlaying)
            {
                FadeIn(1f, delta, 1.15f);
                return;
            }
            Stop();
            _rest = 1.10f;
        }
        _rest -= delta;
        if (_rest > 0f || _valley[_next].loadState != AudioDataLoadState.Loaded)
            return;
        Play(_valley[_next], false, 0d);
        _next = (_next + 1) % _valley.Length;
    }
    private void Play(AudioClip clip, bool loop, double clock)
    {
        _heard = false;
        _output.clip = clip;
        _output.loop = loop;
        // Clock 130 with a 60 s clip starts playback at 10 s, so sources sharing the clock play
        // the same point; valley clips pass 0 and start from the beginning.
        if (clock > 0.15 && clip.length > 0f)
            _output.time = (float)(clock % clip.length);
        _output.Play();
    }
    private void FadeIn(float scale, float delta, float seconds)
    {
        float target = _level * scale;
        // The step is target*delta/seconds, so a ramp from silence takes about `seconds` at any
        // scale.
        _output.volume = Mathf.MoveTowards(
            _output.volume,
            target,
            target * delta / seconds);
    }
    private bool FadeOut(float delta, float seconds)
    {
        if (!_output.clip)
            return true;
        // The step scales with full `_level`, so a lower starting volume reaches zero sooner;
        // returns true only once the source is silent and stopped.
        _output.volume = Mathf.MoveTowards(
            _output.volume,
            0f,
            _level * delta / seconds);
        if (_output.volume > 0f)
            return false;
        Stop();
        return true;
    }
    private void Stop()
    {
        _output.Stop();
        _output.clip = null;
        _output.volume = 0f;
    }
}
