/*
 * Plays the round's sound effects through the attached AudioSource, fades a looping ambience
 * source, and passes music to MeadowMusic, with each volume scaled at Awake by the player's
 * percentage options. Pausing pauses all three sources and freezes the ambience fade, music
 * updates and trick sounds. Power cues come from comparing each snapshot with the previous one,
 * and guest cues replay the same public sound methods.
 */
using TheLastJump.Bootstrap;
using TheLastJump.GameModes;
using TheLastJump.Networking;
using TheLastJump.PowerUps;
using UnityEngine;

namespace TheLastJump.Audio
{
    [RequireComponent(typeof(AudioSource))]
    public sealed class AudioManager : MonoBehaviour
    {
        [SerializeField] AudioClip _jump, _landing, _hit, _point, _count, _go, _finish;
        // Alternates, swapped in on every other use.
        [SerializeField] AudioClip _jumpAlt, _landingAlt, _honeyImpact;
        [SerializeField] AudioClip _swing, _leftStep, _rightStep;
        [SerializeField] AudioClip _collect, _shield, _block, _hurry, _double;
        [SerializeField] AudioSource _valley;
        [SerializeField] AudioSource _musicSource;
        [SerializeField] AudioClip[] _exploration;
        [SerializeField] AudioClip _roundMusic;
        MeadowMusic _music;
        AudioSource _effects;
        [SerializeField, Range(0, 1)] float _volume = 0.65f;
        [SerializeField, Range(0, 1)] float _ambienceVolume = 0.34f;
        [SerializeField, Range(0, 1)] float _musicVolume = 0.2f;
        bool _inRound, _paused;
        PowerStatus _previous;
        bool _hadPowers, _boosted, _nextJumpAlt, _nextLandingAlt;
        const float JumpGain = 0.19f, LandingGain = 0.24f, PointGain = 0.225f;

        void Awake()
        {
            _effects = GetComponent<AudioSource>();
            // Options are percentages: Effects 50 halves the source volume.
            _effects.volume *= SceneFlow.Options.Effects * 0.01f;
            _ambienceVolume *= SceneFlow.Options.Ambience * 0.01f;
            _valley.volume = 0;
            _valley.Play();
            _music = new MeadowMusic(_musicSource, _exploration, _roundMusic,
                _musicVolume * SceneFlow.Options.Music * 0.01f);
        }

        void Update()
        {
            if (_paused) return;
            // Ambience drops to half during a round and moves 0.48 per second, so a fade from 0.34
            // to 0.17 takes about 0.35 s.
            float target = _ambienceVolume * (_inRound ? 0.5f : 1f);
            _valley.volume = Mathf.MoveTowards(_valley.volume, target, Time.deltaTime * 0.48f);
        }

        internal void PresentMusic(RoundState state, double clock)
        {
            if (!_paused) _music.Present(state, clock, Time.deltaTime);
        }

        internal void SetPaused(bool paused)
        {
            // Repeated calls with the same value do nothing, so sources are never paused or
            // unpaused twice.
            if (_paused == paused) return;
            _paused = paused;
            if (paused)
            {
                _effects.Pause();
                _valley.Pause();
                _musicSource.Pause();
            }
            else
            {
                _effects.UnPause();
                _valley.UnPause();
                _musicSource.UnPause();
            }
        }

        internal void Footstep(bool right, float speed)
        {
            // Gain is 0 at speed 0.1 or less and 1 at speed 5 or more; speed 2.55 gives 0.5.
            float gain = Mathf.InverseLerp(0.1f, 5f, speed);
            _effects.PlayOneShot(right ? _rightStep : _leftStep, _volume * 0.45f * gain);
        }

        internal void Swing(float distance)
        {
            // Closer is louder: gain is 1 at distance 2 or less and 0 at 28 or more, in which case
            // nothing plays; distance 15 gives 0.5.
            float gain = Mathf.InverseLerp(28f, 2f, distance);
            if (gain > 0f) _effects.PlayOneShot(_swing, _volume * 0.1f * gain);
        }

        internal void PresentPowers(PowerSnapshot powers, int slot)
        {
            var status = powers[slot];
            bool boost = powers.TurboLeft > 0;
            // Sounds play only when powers were active on this call and the previous one, so the
            // first active snapshot just records a baseline. The baseline also updates while
            // paused, so changes that happen during a pause stay silent.
            if (powers.Active && _hadPowers && !_paused)
            {
                bool collected = status.PickupId != 0 && status.PickupId != _previous.PickupId;
                if (collected) _effects.PlayOneShot(_collect, _volume * 0.8f);
                if (status.Shield != _previous.Shield)
                    _effects.PlayOneShot(status.Shield ? _shield : _block, _volume);
                if (status.DoubleLeft > 0 && _previous.DoubleLeft == 0)
                    _effects.PlayOneShot(_double, _volume);
                if (boost && !_boosted) _effects.PlayOneShot(_hurry, _volume);
            }
            _boosted = boost;
            _previous = status;
            _hadPowers = powers.Active;
        }

        internal void Trick(PowerUpKind kind, bool impact, float distance)
        {
            // Tricks 20 units away or more are silent; closer ones fade from gain 0 at 20 to gain
            // 1 at 2.
            if (_paused || distance >= 20) return;
            // A non-impact uses the collect clip whatever the kind.
            var clip = !impact ? _collect : kind switch
            {
                PowerUpKind.Apple or PowerUpKind.Thunder => _block,
                PowerUpKind.Swap or PowerUpKind.Reverse => _double,
                PowerUpKind.Honey => _honeyImpact,
                _ => _swing,
            };
            float gain = impact ? 0.68f : 0.45f;
            _effects.PlayOneShot(clip, _volume * gain * Mathf.InverseLerp(20, 2, distance));
        }

        internal void PresentGuest(in GuestCues cues)
        {
            _inRound = cues.InRound;
            if (cues.Round == RoundCue.Count) Count();
            if (cues.Round == RoundCue.Start) BeginRound();
            if (cues.Jump) Jump();
            if (cues.Land) Land();
            if (cues.SwingDistance.HasValue) Swing(cues.SwingDistance.Value);
            // A hit takes precedence, so no point sound plays on the same tick.
            if (cues.Hit.HasValue) Hit();
            else if (cues.Point) Score();
            if (cues.Round == RoundCue.Finish) EndRound();
        }

        public void Jump()
        {
            // The two jump clips alternate on each call, and the landing clips do the same.
            _effects.PlayOneShot(_nextJumpAlt ? _jumpAlt : _jump, _volume * JumpGain);
            _nextJumpAlt = !_nextJumpAlt;
        }

        public void Land()
        {
            _effects.PlayOneShot(_nextLandingAlt ? _landingAlt : _landing, _volume * LandingGain);
            _nextLandingAlt = !_nextLandingAlt;
        }

        public void Hit() => _effects.PlayOneShot(_hit, _volume);

        public void Score() => _effects.PlayOneShot(_point, _volume * PointGain);

        public void Count()
        {
            _inRound = true;
            _effects.PlayOneShot(_count, _volume);
        }

        public void BeginRound() => _effects.PlayOneShot(_go, _volume);

        public void EndRound()
        {
            _inRound = false;
            _effects.PlayOneShot(_finish, _volume);
        }
    }
}
