/*
 * Each frame Update copies the motor's render pose onto this model and passes its movement state,
 * ground speed and vertical speed to Present. Present asks SelectMotion for a target animator
 * state and transitions only when that choice changes. SelectMotion uses _motionAge as a hold
 * timer so landings, brakes and idle gestures finish before the next motion. It also counts still
 * time in _idleTime toward alternating Survey and Greeting. LateUpdate reads the Locomotion phase
 * and the damped Speed parameter to emit one footstep per new footfall index on local couriers.
 * CreateDisplay makes a disabled copy with no motor or audio, which animates only through direct
 * calls to Present and HoldPose.
 */
using TheLastJump.Audio;
using TheLastJump.Player;
using UnityEngine;

namespace TheLastJump.Characters
{
    /// <summary>Maps simulated courier state to the shipped clips; remote couriers use their already-smoothed states.</summary>
    public sealed class CourierAnimator : MonoBehaviour
    {
        [SerializeField] PlayerMotor _motor;
        [SerializeField] Animator _animator;
        [SerializeField] AudioManager _audio;
        static readonly int Speed = Animator.StringToHash("Speed");
        static readonly int Stride = Animator.StringToHash("Stride");
        static readonly int RightLead = Animator.StringToHash("RightLead");
        static readonly int Survey = Animator.StringToHash("Base Layer.Survey");
        static readonly int Greeting = Animator.StringToHash("Base Layer.Greeting");
        static readonly int Brake = Animator.StringToHash("Base Layer.Brake");
        static readonly int Locomotion = Animator.StringToHash("Base Layer.Locomotion");
        static readonly int Rise = Animator.StringToHash("Base Layer.Rise");
        static readonly int Fall = Animator.StringToHash("Base Layer.Fall");
        static readonly int Land = Animator.StringToHash("Base Layer.Land");
        static readonly int Dive = Animator.StringToHash("Base Layer.Dive");
        static readonly int DiveLand = Animator.StringToHash("Base Layer.DiveLand");
        static readonly int Knockback = Animator.StringToHash("Base Layer.Knockback");
        static readonly int Recover = Animator.StringToHash("Base Layer.Recover");
        /// <summary>
        /// Hash of the last requested animator state; 0 means none yet, so the next Present always
        /// transitions.
        /// </summary>
        int _current;
        /// <summary>
        /// Seconds since _current was chosen; reset on every transition and read by the hold
        /// windows in SelectMotion.
        /// </summary>
        float _motionAge;
        /// <summary>
        /// Seconds spent standing still on the ground; set negative after a gesture to delay the
        /// next one.
        /// </summary>
        float _idleTime;
        /// <summary>
        /// Speed from the previous Present, used to detect a running stop.
        /// </summary>
        float _previousSpeed;
        bool _waveNext;
        /// <summary>
        /// -1 means no footfall has been counted, so LateUpdate records the next index without
        /// playing a sound.
        /// </summary>
        int _lastFootfall = -1;

        void Update()
        {
            // A zero delta, such as when paused, leaves every timer and parameter untouched.
            if (Time.deltaTime <= 0f) return;

            var pose = _motor.RenderPose;
            transform.SetPositionAndRotation(pose.position, pose.rotation);
            Present(_motor.State, _motor.GroundSpeed, _motor.VerticalSpeed, Time.deltaTime);
        }

        /// <summary>Creates a model-only copy for the countdown and menu; controllers remain on the course copy.</summary>
        internal CourierAnimator CreateDisplay(Transform parent)
        {
            var display = Instantiate(this, parent, false);
            display.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            // Disabling stops Update and LateUpdate, which would otherwise dereference the motor
            // and audio cleared below.
            display.enabled = false;
            display._motor = null;
            display._audio = null;
            // Without root motion the clips cannot move the copy away from its parent's origin.
            display._animator.applyRootMotion = false;
            // Instantiate copies the source's active flag, so the copy is activated explicitly.
            display.gameObject.SetActive(true);
            return display;
        }

        /// <summary>The countdown freezes the exact model pose, including while the last clip is crossfading.</summary>
        internal void HoldPose(bool hold)
        {
            // Speed zero stops animator evaluation entirely, so a crossfade in progress freezes
            // mid-blend; 1 resumes it.
            _animator.speed = hold ? 0f : 1f;
        }

        /// <summary>
        /// With snap, timers reset, Speed is set undamped and the chosen state plays at time zero
        /// with no blend; otherwise Speed is damped over 0.045 s and a crossfade is used.
        /// </summary>
        internal void Present(MovementState state, float speed, float vertical, float seconds,
            bool snap = false)
        {
            if (snap)
            {
                // Clearing _current makes SelectMotion choose from scratch and ensures the
                // comparison below never skips the Play.
                _current = 0;
                _idleTime = _motionAge = _previousSpeed = 0f;
                _animator.SetFloat(Speed, speed);
            }
            else
            {
                _motionAge += seconds;
                _animator.SetFloat(Speed, speed, .045f, seconds);
            }
            int next = SelectMotion(state, speed, vertical, seconds);
            _previousSpeed = speed;
            if (next == _current) return;

            // True only on takeoff from a grounded motion, not when switching between Rise and
            // Fall.
            bool leave = (next == Rise || next == Fall) && _current != Rise && _current != Fall;
            if (leave || next == Brake)
            {
                // Hold the current footfall in a halting; start with it only when leaving still or idle.
                bool kept = _current == Locomotion &&
                    Mathf.Repeat(_animator.GetCurrentAnimatorStateInfo(0).normalizedTime, 1f) < .5f;
                // For example, leaving Locomotion at normalized time 2.3 repeats to 0.3, so kept
                // is true: Brake gets RightLead true and a takeoff gets false.
                _animator.SetBool(RightLead, next == Brake ? kept : !kept);
                // Stride maps speed 0.6–4.2 onto 0–1, so speed 2.4 gives 0.5; it is set only on
                // takeoff.
                if (leave) _animator.SetFloat(Stride, Mathf.InverseLerp(.6f, 4.2f, speed));
            }
            _motionAge = 0f;
            _current = next;
            if (snap)
            {
                _animator.Play(next, 0, 0f);
            }
            else
            {
                // Knockback, airborne starts and landings blend in 35 ms, idle gestures in 140 ms
                // and everything else in 70 ms; each crossfade starts its target at time zero.
                float transition = next == Knockback || next == Rise || next == Fall ||
                    next == Land || next == DiveLand ? .035f :
                    next == Survey || next == Greeting ? .14f : .07f;
                _animator.CrossFadeInFixedTime(next, transition, 0, 0f);
            }
        }

        int SelectMotion(MovementState state, float speed, float vertical, float seconds)
        {
            // Any airborne or hit state, or speed above 0.1, restarts the idle count.
            if (state != MovementState.Grounded || speed > .1f) _idleTime = 0f;
            switch (state)
            {
                case MovementState.Knockback:
                    return Knockback;
                case MovementState.Recovery:
                    return Recover;
                // This guarded case must come before the plain Jumping case to take effect.
                case MovementState.Jumping when _current == Dive && vertical <= 0f && _motionAge < .72f:
                    // A dive that turns into a fall keeps its pose for a short while.
                    return Dive;
                case MovementState.Jumping:
                    return vertical > 0f ? Rise : Fall;
                case MovementState.Diving:
                    return Dive;
                default:
                    // Touchdown from a dive always passes through DiveLand, held 0.18 s when
                    // moving faster than 0.2 and 0.32 s otherwise.
                    if (_current == Dive) return DiveLand;
                    if (_current == DiveLand && _motionAge < (speed > .2f ? .18f : .32f)) return DiveLand;
                    // Rise or Fall likewise becomes Land, held 0.12 s or 0.18 s.
                    if (_current == Rise || _current == Fall) return Land;
                    if (_current == Land && _motionAge < (speed > .2f ? .12f : .18f)) return Land;
                    if (speed > .1f) return Locomotion;
                    // A running stop holds for the time it takes an animation frame to reveal the wind-down.
                    if (_current == Locomotion && _previousSpeed >= 4f) return Brake;
                    if (_current == Brake && _motionAge < .24f) return Brake;
                    // Gestures run for fixed times and do not advance _idleTime, so idle counting
                    // resumes from its negative offset afterwards.
                    if (_current == Survey && _motionAge < 2.24f) return Survey;
                    if (_current == Greeting && _motionAge < 2.04f) return Greeting;
                    _idleTime += seconds;
                    // Under 5.5 s of stillness the model stays in the Locomotion state.
                    if (_idleTime < 5.5f) return Locomotion;
                    var p = transform.position;
                    // Example: at x 2, z 1 the offset is Repeat(1.7, 2.5) = 1.7, so the next
                    // gesture needs 7.2 s of stillness; the delay varies with position by up to
                    // 2.5 s.
                    _idleTime = -Mathf.Repeat(p.x * .7f + p.z * .3f, 2.5f);
                    _waveNext = !_waveNext;
                    return _waveNext ? Survey : Greeting;
            }
        }

        /// <summary>Measured from the clip's real strides: fast running must not out-run the plant by ignoring speed.</summary>
        internal static int FootfallIndex(float phase, float speed)
        {
            // The offset shrinks with speed across four linear bands, from 0.234 at speed 1.6 or
            // below to 0.038 at 20.75 or above. Each clip loop gives two indices: phase 1.3 at
            // speed 5.2 gives floor((1.3 + 0.088) × 2) = 2.
            float offset = speed < 5.2f ? Mathf.Lerp(.234f, .088f, Mathf.InverseLerp(1.6f, 5.2f, speed)) :
                speed < 8.3f ? Mathf.Lerp(.088f, .07f, Mathf.InverseLerp(5.2f, 8.3f, speed)) :
                speed < 13f ? Mathf.Lerp(.07f, .055f, Mathf.InverseLerp(8.3f, 13f, speed)) :
                Mathf.Lerp(.055f, .038f, Mathf.InverseLerp(13f, 20.75f, speed));
            return Mathf.FloorToInt((phase + offset) * 2f);
        }

        /// <summary>Emits footfalls in animation time, independent of render framing; only local bodies emit them.</summary>
        void LateUpdate()
        {
            // Any frame failing these checks resets the count, so re-entering Locomotion records
            // its first index silently.
            if (Time.deltaTime <= 0f) return;
            var info = _animator.GetCurrentAnimatorStateInfo(0);
            if (!_motor.IsLocal || !_motor.Grounded || _motor.GroundSpeed <= .1f ||
                info.fullPathHash != Locomotion || _current != Locomotion)
            {
                _lastFootfall = -1;
                return;
            }
            int footfall = FootfallIndex(info.normalizedTime,
                _animator.GetFloat(Speed));
            // normalizedTime keeps growing across loops, so only a higher index marks a new
            // footfall.
            if (footfall <= _lastFootfall) return;
            // The flag passed is whether the index is odd, which alternates on each footfall.
            if (_lastFootfall >= 0) _audio.Footstep((footfall & 1) != 0, _motor.GroundSpeed);
            _lastFootfall = footfall;
        }
    }
}
