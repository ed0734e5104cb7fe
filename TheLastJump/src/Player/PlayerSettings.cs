/*
 * Holds the courier's tuned jump, dive and knockback values as an asset. VerticalMotion reads the
 * gravity, heights and dive values, and Knockback the launch distances and flight time.
 */
using UnityEngine;

namespace TheLastJump.Player {
[CreateAssetMenu(menuName = "The Last Jump/Player settings")]
public sealed class PlayerSettings : ScriptableObject {
	[Header("Jump in metres and metres per second squared")]
	[Min(1f)] public float Gravity = 20f;
	[Min(.1f)] public float JumpHeight = 2.5f;
	[Min(.1f)] public float TapHeight = 1.6f;
	[Header("Assisted dive")]
	[Min(0f)] public float DiveLift = .9f;
	[Min(0f)] public float DiveDistance = 8f;
	[Header("Rope knockback")]
	[Min(0f)] public float CentreDistance = 9f;
	[Min(0f)] public float EdgeDistance = 5f;
	[Min(.1f)] public float FlightSeconds = 1.1f;
}
}
