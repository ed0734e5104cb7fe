// Stand-in for the engine (Unity audio): AudioClip holds its samples and AudioSource keeps its playback state on the unscaled clock; no sound is output.
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public AudioDataLoadState loadState { get; private set; }

        /// <summary>
        /// The stream flag is ignored: every sample is kept in memory.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                _data = new float[lengthSamples * channels], loadState = AudioDataLoadState.Loaded };

        /// <summary>Data is interleaved by channel; offsets count sample frames.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        AudioClip _clip;
        bool _playing, _paused;
        /// <summary>Playback position at _since, on the unscaled clock.</summary>
        double _position, _since;
        static double Now => Time.unscaledTimeAsDouble;

        public float volume { get; set; } = 1f;
        public bool loop { get; set; }

        /// <summary>Assigning a clip stops the source and rewinds it.</summary>
        public AudioClip clip { get => _clip; set { _clip = value; _playing = _paused = false; _position = 0; } }

        double Raw => _playing && !_paused ? _position + (Now - _since) : _position;

        /// <summary>A clip that reached its end without looping stops and rewinds.</summary>
        void Settle()
        {
            if (!_playing || loop || !_clip || Raw < _clip.length) return;
            _playing = _paused = false;
            _position = 0;
        }

        public float time
        {
            get { Settle(); double p = Raw; return (float)(loop && _clip && _clip.length > 0 ? p % _clip.length : p); }
            set { _position = _clip ? Mathf.Clamp(value, 0f, _clip.length) : 0; _since = Now; }
        }

        public bool isPlaying { get { Settle(); return _playing && !_paused && _clip; } }

        public void Play()
        {
            if (_playing) _position = 0;
            _playing = true; _paused = false; _since = Now;
        }

        public void Stop() { _playing = _paused = false; _position = 0; }
        public void Pause() { if (_paused) return; _position = Raw; _paused = true; }
        public void UnPause() { if (!_paused) return; _paused = false; _since = Now; }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            // Nothing is played or tracked here, so time and isPlaying never reflect the one-shot
            // clip, which Unity would mix in on top of the source's own clip.
            if (!clip) Debug.LogError("PlayOneShot was called with a null AudioClip.");
        }
    }
}
