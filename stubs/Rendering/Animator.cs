// Stand-in for the engine (Unity Mecanim): the Animator keeps parameters and a current state whose clock runs on game time; no pose is evaluated.
// States are the controller's clips ("Base Layer." + clip name); the first clip is the entry state. Humanoid bones are
// the descendants named after HumanBodyBones (e.g. "RightUpperArm").
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones { Hips = 0, RightUpperArm = 14 }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
    }

    public sealed class Animator : Behaviour
    {
        RuntimeAnimatorController _controller;
        Dictionary<int, (int Full, float Length)> _states = new();
        Dictionary<int, float> _floats = new(), _velocities = new();
        Dictionary<int, bool> _bools = new();
        (int Full, float Length) _state, _next;
        double _stateTime, _nextTime, _fadeLeft, _last = double.NaN;

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set
            {
                _controller = value; _states.Clear(); _state = _next = default; _stateTime = _fadeLeft = 0;
                if (!value) return;
                foreach (var clip in value.animationClips)
                {
                    var entry = (StringToHash("Base Layer." + clip.name), clip.length);
                    _states[entry.Item1] = _states[StringToHash(clip.name)] = entry;
                    if (_state.Full == 0) _state = entry;
                }
            }
        }

        /// <summary>CRC-32 of the name, as the engine hashes state and parameter names.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return (int)~crc;
        }

        /// <summary>Advances the state clocks by the game time since the last look, scaled by speed; a crossfade finishes after its duration.</summary>
        void Advance()
        {
            double now = Time.timeAsDouble, dt = double.IsNaN(_last) || now < _last ? 0 : now - _last;
            _last = double.IsNaN(_last) ? now : System.Math.Max(_last, now);
            if (!isActiveAndEnabled || dt <= 0) return;
            dt *= speed;
            _stateTime += dt;
            if (_next.Full == 0) return;
            _nextTime += dt; _fadeLeft -= dt;
            if (_fadeLeft <= 0) { _state = _next; _stateTime = _nextTime; _next = default; }
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer)
        {
            // The layer argument is ignored because this stub keeps a single state clock for every
            // layer.
            Advance();
            return new AnimatorStateInfo
            {
                fullPathHash = _state.Full, length = _state.Length,
                normalizedTime = _state.Length > 0 ? (float)(_stateTime / _state.Length) : 0f
            };
        }

        public void Play(int stateHash, int layer, float normalizedTime)
        {
            Advance();
            if (!_states.TryGetValue(stateHash, out var state)) { Debug.LogWarning("Animator.GotoState: State could not be found"); return; }
            _state = state; _stateTime = normalizedTime * state.Length; _next = default;
        }

        public void CrossFadeInFixedTime(int stateHash, float fixedTransitionDuration, int layer, float fixedTimeOffset)
        {
            Advance();
            if (!_states.TryGetValue(stateHash, out var state)) { Debug.LogWarning("Animator.GotoState: State could not be found"); return; }
            _next = state; _nextTime = fixedTimeOffset; _fadeLeft = fixedTransitionDuration;
            if (_fadeLeft <= 0) { _state = _next; _stateTime = _nextTime; _next = default; }
        }

        public void SetFloat(int id, float value) { _floats[id] = value; _velocities[id] = 0f; }
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            float velocity = _velocities.GetValueOrDefault(id);
            _floats[id] = Mathf.SmoothDamp(GetFloat(id), value, ref velocity, dampTime, Mathf.Infinity, deltaTime);
            _velocities[id] = velocity;
        }
        public float GetFloat(int id) => _floats.GetValueOrDefault(id);
        public void SetBool(int id, bool value) => _bools[id] = value;

        /// <summary>
        /// Counts as humanoid whenever some descendant is named Hips, whereas Unity decides this
        /// from the avatar.
        /// </summary>
        public bool isHuman => GetBoneTransform(HumanBodyBones.Hips) != null;

        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            Transform Find(Transform t) { foreach (Transform c in t) { var f = c.name == bone.ToString() ? c : Find(c); if (f) return f; } return null; }
            return Find(transform);
        }

        internal override void OnCloned(Component source)
        {
            _states = new(_states); _floats = new(_floats); _velocities = new(_velocities); _bools = new(_bools);
        }
    }
}
