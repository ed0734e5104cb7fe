/*
 * Draws one frame of the trick timeline from a PowerSnapshot. It finds a foot transform for each
 * player slot, draws courier effects and reversal arrows, then shows the local aim preview. For
 * each cast it plays a sound when the cast enters its warning or active phase, then draws it
 * through TrickMarks, TrickScenery and CourierEffects. Calls to the brush and the props are
 * bracketed by Begin at the start and by End and Draw at the end.
 */
using System;
using System.Collections.Generic;
using TheLastJump.Audio;
using TheLastJump.Bootstrap;
using TheLastJump.Networking;
using TheLastJump.Player;
using UnityEngine;

namespace TheLastJump.PowerUps
{
    // Reads the authoritative timeline and draws it.
    internal sealed class TrickView : IDisposable
    {
        readonly TrickTuning _tuning; readonly PlayerMotor _player; readonly TrickBrush _brush; readonly TrickMarks _marks; readonly TrickScenery _props; readonly CourierEffects _couriers; readonly AudioManager _audio;
        /// <summary>
        /// _audible keeps last frame's sound bits for each owner slot, and _feet keeps the slots'
        /// foot transforms, which are null for absent players.
        /// </summary>
        readonly int[] _audible = new int[12]; readonly Transform[] _feet = new Transform[12];
        internal TrickView(Transform parent, PowerUpSettings settings, PlayerMotor player, AudioManager audio, bool reducedEffects)
        {
            _tuning = settings.Tricks; _player = player; _audio = audio; _brush = new TrickBrush(parent, settings.Telegraph); _marks = new TrickMarks(_brush, _tuning);
            _props = new TrickScenery(parent, settings, _brush, reducedEffects); _couriers = new CourierEffects(_brush, _props, Camera.main.transform, reducedEffects);
        }
        internal void Present(PowerSnapshot powers, TrickAiming aim, bool menu, int slot, MeadowParty party, MeadowGuest viewer, float ahead)
        {
            // Begin must come before any drawing, because the pool and brush are rewound here and
            // flushed only at the end.
            _brush.Begin(); _props.Begin(); Span<int> audible = stackalloc int[12]; audible.Clear();
            if (!powers.Active) _couriers.Clear();
            else
            {
                for (int i = 0; i < party.Capacity; i++)
                {
                    // The local slot uses its own motor; other slots use party motors only when
                    // there is no viewer, and otherwise the viewer's remote transforms.
                    PlayerMotor motor = i == slot ? _player : viewer == null ? party[i]?.Motor : null;
                    Transform foot = motor ? motor.transform : viewer?.Remote(i); _feet[i] = foot;
                    if (!foot) { _couriers.Forget(i); continue; }
                    Pose pose = motor ? motor.RenderPose : new Pose(foot.position, foot.rotation);
                    _couriers.Show(i, pose, powers[i], Time.time);
                    if (powers.Tricks.Players[i].Reversed > 0) _props.Opposite(pose.position, Time.time, true);
                }
                // The preview shows only when the aimed trick matches the power the local player
                // holds.
                if (!menu && aim.Active && aim.HasTarget && aim.Preview.Kind == powers[slot].Held)
                {
                    int target = aim.Preview.Target;
                    if (target < 0) _marks.Warn(aim.Preview, true); else if (_feet[target]) _marks.AimAt(TrickRules.Flat(_feet[target].position));
                }
                for (int i = 0; i < powers.Tricks.Count; i++)
                {
                    // The cast is a copy, so the age extrapolation of at most 0.1 s does not
                    // change the snapshot.
                    TrickCast cast = powers.Tricks.Casts[i]; cast.Age += Mathf.Clamp(ahead, 0, .1f); float time = cast.ActiveTime(_tuning);
                    // Bit kind marks the warning phase and that bit shifted by 13 marks the active
                    // phase. A sound plays only for a bit missing last frame, so each phase of
                    // each kind sounds once per owner.
                    int seen = 1 << (byte)cast.Kind; if (time >= 0) seen <<= 13; audible[cast.Owner] |= seen;
                    if ((_audible[cast.Owner] & seen) == 0)
                    {
                        Vector2 origin = TrickRules.Throw(cast.Kind) ? cast.Origin + cast.Vector : cast.Origin;
                        // Volume distance is zero when the local player casts or is targeted;
                        // throws measure from the landing point.
                        _audio.Trick(cast.Kind, time >= 0, cast.Target == slot || cast.Owner == slot ? 0 : (TrickRules.Flat(_player.transform.position) - origin).magnitude);
                    }
                    Render(in cast, time); if (_feet[cast.Owner]) _couriers.Cast(in cast);
                }
            }
            // This frame's bits become the reference for the next frame, then unused props are
            // hidden and the brush is drawn.
            audible.CopyTo(_audible); _props.End(); _brush.Draw();
        }
        void Render(in TrickCast cast, float time)
        {
            // A cast past its duration draws nothing.
            float duration = TrickRules.Duration(cast.Kind, _tuning); if (time > duration) return;
            // preview is the fraction of the warning elapsed, from 0 to 1. fade falls from 1 to 0
            // over the last 0.25 s, so a duration of 5 at time 4.9 gives 0.4.
            float preview = Mathf.Clamp01(cast.Age / TrickRules.Warning(cast.Kind, _tuning)), fade = Mathf.Clamp01((duration - time) * 4);
            // Ground warnings are drawn only for area tricks, and only during the warning.
            if (time < 0 && cast.Target < 0) _marks.Warn(cast, false);
            // A single-target cast is skipped while its target has no foot transform.
            if (cast.Target >= 0 && !_feet[cast.Target]) return;
            switch (cast.Kind)
            {
                case PowerUpKind.Whirlwind: if (time >= 0) _props.Whirlwind(cast.Origin, time / duration); break;
                case PowerUpKind.Apple:
                {
                    // During the warning the apple sits at the start and grows in with a
                    // smoothstep of preview.
                    float distance = Mathf.Max(0, time) * _tuning.AppleSpeed; if (time >= 0) _marks.Rolling(cast, distance);
                    _props.Apple(cast, distance, time < 0 ? Mathf.SmoothStep(0,1,preview) : 1); break;
                }
                case PowerUpKind.Honey:
                    // The honey pot flies through the warning, then becomes a pool at the landing
                    // point that fades out.
                    if (time < 0) _props.Throw(cast, preview); else _marks.HoneyPool(cast.Origin + cast.Vector, fade); break;
                case PowerUpKind.Swap:
                    // The target sparkles with an intensity that grows through the warning; the
                    // caster also sparkles once the swap is active.
                    _props.Sparkles(_feet[cast.Target].position, cast.Age, preview); if (time >= 0 && _feet[cast.Owner]) _props.Sparkles(_feet[cast.Owner].position, cast.Age, fade); break;
                // Cloud scale grows from 0.3 to 1 through the warning and shrinks over the last
                // 0.25 s.
                case PowerUpKind.Gust: _props.Cloud(_feet[cast.Target].position, cast.Vector, cast.Age, Mathf.Min(.3f + .7f * preview, fade)); break;
                case PowerUpKind.Reverse:
                {
                    if (time < 0) _props.Throw(cast, preview);
                    else
                    {
                        // The ring grows from 25 to 100 percent of ReverseRadius over the
                        // duration.
                        Vector2 point = cast.Origin + cast.Vector; _brush.Ring(point, _tuning.ReverseRadius * (.25f + .75f * time / duration), .21f, new Color(.73f,.31f,1,fade));
                    }
                    break;
                }
                case PowerUpKind.Thunder:
                    _props.Mushroom(cast.Origin, cast.Age, time); if (time >= 0) _marks.Wave(cast.Origin, time * _tuning.ThunderSpeed); break;
                case PowerUpKind.Leaves:
                    // Each leaf cast has three pools, each drawn with its own index j.
                    for (int j = 0; j < 3; j++) { Vector2 point = TrickRules.LeafCentre(cast, j, _tuning); if (time >= 0) _marks.LeavesAt(point, fade); _props.LeafRain(point, preview, time, j, fade); }
                    break;
            }
        }
        public void Dispose() { _brush.Dispose(); _props.Dispose(); }
    }
}
