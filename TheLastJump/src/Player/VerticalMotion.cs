/*
 * Computes vertical and launch speeds under constant gravity. VerticalMotion is started by TakeOff
 * or Dive, or set back with Restore. Each Step call then advances it and returns the height change
 * for that step. Knockback derives a launch velocity from the feet position relative to x = 0 and
 * z = 0.
 */
using TheLastJump.Bootstrap;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TheLastJump.Player {
public struct VerticalMotion {
	public float Speed { get; private set; }
	bool _canShorten;

	internal void Restore(float speed, bool held) {
		Speed = speed;
		// Shortening is allowed again only while the key is held and the body is still rising.
		_canShorten = held && speed > 0f;
	}

	public void TakeOff(PlayerSettings settings) {
		// This speed peaks exactly at JumpHeight: g = 20 and JumpHeight 2.5 give sqrt(100) = 10.
		Speed = Mathf.Sqrt(2f * settings.Gravity * settings.JumpHeight);
		_canShorten = true;
	}

	// The assisted dive first rises by DiveLift, then falls to the landing clearance below.
	// Its duration solves the displacement v0 t - gt² / 2 = -clearance, and the horizontal
	// speed covers DiveDistance in that time.
	internal float Dive(PlayerSettings settings, float clearance) {
		// With g = 20, DiveLift 0.9 gives 6; clearance 1.6 gives (6 + sqrt(36 + 64)) / 20 = 0.8 s,
		// so a DiveDistance of 8 returns 10.
		Speed = Mathf.Sqrt(2f * settings.Gravity * settings.DiveLift);
		_canShorten = false;
		var seconds = (Speed + Mathf.Sqrt(Speed * Speed + 2f * settings.Gravity * clearance))
			/ settings.Gravity;
		return settings.DiveDistance / seconds;
	}

	// Apply at most one swept step with constant gravity. An early release scales the
	// rising speed by sqrt(TapHeight / JumpHeight); taking it once keeps a released
	// key useful without letting held-key timing control the landing point.
	public float Step(PlayerSettings settings, bool held, float seconds) {
		if (_canShorten && !held) {
			// With TapHeight 1.6 and JumpHeight 2.5 the ratio is 0.8, so a speed of 10 becomes 8
			// and the rise left from take-off shrinks to 64 / 40 = 1.6.
			var ratio = Mathf.Sqrt(settings.TapHeight / settings.JumpHeight);
			Speed *= ratio;
			_canShorten = false;
		}
		// Taken before the speed update, this is the exact constant-gravity distance for the step
		// whatever its length.
		var displacement = (Speed - .5f * settings.Gravity * seconds) * seconds;
		Speed -= settings.Gravity * seconds;
		// Reaching the apex ends the chance to shorten.
		if (Speed <= 0f) _canShorten = false;
		return displacement;
	}
}

public static class Knockback {
	public static Vector3 LaunchVelocity(PlayerSettings settings, Vector3 feet,
		float halfWidth, float gravity) {
		// side runs from 0 at x = 0 to 1 at |x| of at least halfWidth and picks the distance
		// between CentreDistance and EdgeDistance.
		var side = Mathf.Clamp01(Mathf.Abs(feet.x) / halfWidth);
		var distance = Mathf.Lerp(settings.CentreDistance, settings.EdgeDistance, side);
		// Points away from x = 0 and along +z, or -z when z is zero or less; normalising keeps the
		// horizontal speed at distance / seconds.
		var direction = new Vector3(feet.x / halfWidth, 0f, feet.z > 0f ? 1f : -1f).normalized;
		var seconds = settings.FlightSeconds;
		// The lift brings the feet back to height zero after the flight time.
		var lift = .5f * gravity * seconds - feet.y / seconds;
		return direction * (distance / seconds) + Vector3.up * lift;
	}
}

}
