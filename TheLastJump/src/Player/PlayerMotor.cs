/*
 * Moves one courier through its CharacterController, one fixed step per Simulate call. On the
 * ground and while jumping the input steers at run or sprint speed; a press on the ground takes
 * off, a press in the air starts the assisted dive. Knockback, Toss and Shove fling the courier
 * out of control until it lands and recovers. The ground is the deck MeadowPlane.Surface finds,
 * or a collider top the controller lands on. RenderPose interpolates between the last two steps.
 */
using TheLastJump.Networking;
using UnityEngine;

namespace TheLastJump.Player {
[RequireComponent(typeof(CharacterController))]
public sealed class PlayerMotor : MonoBehaviour {
	[SerializeField] PlayerSettings _settings;
	[SerializeField] FieldInput _input;
	[SerializeField, Min(0f)] float _runSpeed = 5f, _sprintSpeed = 8f, _recoverySeconds = .6f;
	/// <summary>
	/// Share of a contact push taken by a courier that did not move into it.
	/// </summary>
	[SerializeField, Range(0f, .5f)] float _idlePushShare = .2f;

	CharacterController _controller;
	VerticalMotion _vertical;
	Vector3 _velocity, _from;
	float _recovery;
	bool _guest;

	public MovementState State { get; private set; }
	public bool Grounded => State is MovementState.Grounded or MovementState.Recovery;
	public bool InControl => State is MovementState.Grounded or MovementState.Jumping or MovementState.Diving;
	/// <summary>
	/// False only for the copies CreateGuest makes for other players.
	/// </summary>
	public bool IsLocal => !_guest;
	public bool DivingThisStep { get; private set; }
	public bool TookOff { get; private set; }
	public bool Landed { get; private set; }
	public float GroundSpeed => _velocity.magnitude;
	public float VerticalSpeed => _vertical.Speed;
	public float Radius => Controller.radius;
	public float Height => Controller.height;
	public float IdlePushShare => _idlePushShare;
	// Shown between the previous and the current step by the time elapsed since the last one.
	public Pose RenderPose => new(Vector3.Lerp(_from, transform.position,
		(float)((Time.timeAsDouble - Time.fixedTimeAsDouble) / Time.fixedDeltaTime)), transform.rotation);
	CharacterController Controller => _controller ??= GetComponent<CharacterController>();

	void Awake() => _from = transform.position;

	internal MovementInput ReadInput() =>
		new(_input.Move, _input.Sprint, _input.ConsumeJump(), _input.JumpHeld);

	internal void Simulate(float seconds, MovementInput input, float speed = 1f, Vector2 wind = default) {
		_from = transform.position;
		TookOff = Landed = false;
		if (State == MovementState.Recovery && (_recovery -= seconds) <= 0f) State = MovementState.Grounded;
		if (State <= MovementState.Jumping) {
			var move = input.Direction * ((input.Sprint ? _sprintSpeed : _runSpeed) * speed);
			_velocity = new Vector3(move.x, 0f, move.y);
			if (move.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(_velocity);
			if (input.Pressed && State == MovementState.Grounded) {
				_vertical.TakeOff(_settings);
				State = MovementState.Jumping;
				TookOff = true;
			} else if (input.Pressed) {
				// The dive keeps the facing and falls to the ground below.
				_velocity = transform.forward * _vertical.Dive(_settings, Clearance());
				State = MovementState.Diving;
			}
		}
		DivingThisStep = State == MovementState.Diving;
		var drift = InControl ? new Vector3(wind.x, 0f, wind.y) : Vector3.zero;
		// Grounded couriers follow the deck; everyone else moves under gravity.
		var rise = Grounded ? -Gap() : _vertical.Step(_settings, input.Held, seconds);
		var below = (Controller.Move((_velocity + drift) * seconds + Vector3.up * rise) & CollisionFlags.Below) != 0;
		var gap = Gap();
		if (Grounded) {
			// Walking off a deck edge starts a fall.
			if (gap > Controller.stepOffset && !below) { State = MovementState.Jumping; _vertical.Restore(0f, false); }
		} else if (_vertical.Speed <= 0f && (below || gap <= 0f)) {
			if (gap < 0f) Controller.Move(Vector3.up * -gap);
			Landed = true;
			if (State == MovementState.Knockback) {
				State = MovementState.Recovery;
				_recovery = _recoverySeconds;
				_velocity = Vector3.zero;
			} else State = MovementState.Grounded;
			_vertical.Restore(0f, false);
		}
	}

	internal void Nudge(Vector3 offset) => Controller.Move(offset);

	/// <summary>
	/// Takes the host's frame. A snap also restarts the render interpolation at the new place.
	/// </summary>
	internal void FollowHost(in MotionFrame frame, bool snap, bool held) {
		_from = snap ? frame.Position : transform.position;
		Place(frame.Position, Quaternion.Euler(0f, frame.Yaw, 0f));
		State = frame.State;
		_velocity = transform.forward * frame.GroundSpeed;
		_vertical.Restore(frame.VerticalSpeed, held);
	}

	internal PlayerMotor CreateGuest(Transform parent, Vector3 spawn, Quaternion facing) {
		var guest = Instantiate(this, parent);
		guest._guest = true;
		guest.FollowHost(new MotionFrame(0d, spawn, facing.eulerAngles.y, MovementState.Grounded, 0f, 0f), true, false);
		return guest;
	}

	public Vector3 FindGround(Vector2 flat) => new(flat.x, MeadowPlane.Surface(new Vector3(flat.x, 0f, flat.y)), flat.y);

	public float Clearance() => MeadowPlane.AboveGround(transform.position).y;

	float Gap() => transform.position.y - MeadowPlane.Surface(transform.position);

	/// <summary>
	/// Flings the courier distance metres along the unit direction, landing after FlightSeconds.
	/// </summary>
	public void Toss(Vector2 direction, float distance) {
		var seconds = _settings.FlightSeconds;
		Fling(new Vector3(direction.x, 0f, direction.y) * (distance / seconds)
			+ Vector3.up * (.5f * _settings.Gravity * seconds - Clearance() / seconds));
	}

	/// <summary>
	/// Moves to the partner's feet; the grounded state follows the place taken.
	/// </summary>
	public void PlaceAfterSwap(Vector3 feet, bool grounded) {
		_from = feet;
		Place(feet, transform.rotation);
		if (grounded == Grounded) return;
		State = grounded ? MovementState.Grounded : MovementState.Jumping;
		_vertical.Restore(0f, false);
	}

	// A diver's shove is the mildest rope knockback, along the diver's facing.
	public void Shove(Vector3 direction) => Toss(new Vector2(direction.x, direction.z).normalized, _settings.EdgeDistance);

	public void Launch(float halfWidth) =>
		Fling(Knockback.LaunchVelocity(_settings, transform.position, halfWidth, _settings.Gravity));

	void Fling(Vector3 velocity) {
		State = MovementState.Knockback;
		_velocity = new Vector3(velocity.x, 0f, velocity.z);
		_vertical.Restore(velocity.y, false);
	}

	void Place(Vector3 feet, Quaternion facing) {
		// The controller is switched off so it cannot undo the teleport.
		Controller.enabled = false;
		transform.SetPositionAndRotation(feet, facing);
		Controller.enabled = true;
	}
}
}
