/*
 * Reads one player's gameplay input through a copy of the Player map that Awake builds from the
 * saved bindings. Performed callbacks from any action in the map update UsingGamepad. Jump and
 * power-up presses are latched until a caller takes them with ConsumeJump or ConsumePower. Other
 * states are polled on demand, and while MenuOpen is set, look, wheel, zoom and power-up input
 * read as zero or false.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using TheLastJump.Bootstrap;

namespace TheLastJump.Player {

// One immutable gameplay action catches a button's initial change even when a faster
// FixedUpdate misses it. Holds and analogue axes are read directly; mouse motion stays raw
// so its explicit speed setting remains the only response scaling.
public sealed class FieldInput : MonoBehaviour {
	[SerializeField]
	InputActionAsset _actions;

	InputActionMap _map;
	InputAction _move;
	InputAction _jump;
	InputAction _sprint;
	InputAction _start;
	InputAction _pause;
	InputAction _menu;
	InputAction _stats;
	InputAction _power;
	InputAction _mouse;
	InputAction _stick;
	InputAction _wheel;
	InputAction _zoom;
	/// <summary>
	/// Set by callbacks; cleared by the Consume methods and OnDisable, and for the power-up also by
	/// opening the menu.
	/// </summary>
	bool _jumpQueued;
	bool _powerQueued;
	bool _menuOpen;
	/// <summary>
	/// Read once in Awake, so binding changes apply only to a component created afterwards.
	/// </summary>
	bool _copyWithControl;

	public Vector2 Move => _move.ReadValue<Vector2>();
	internal bool PowerHeld => !MenuOpen && _power.IsPressed();

	public bool JumpHeld => _jump.IsPressed();
	public bool Sprint => _sprint.IsPressed();
	public bool StartPressed => _start.WasPressedThisFrame();
	public bool PausePressed => _pause.WasPressedThisFrame();
	public bool MenuPressed => _menu.WasPressedThisFrame();
	public bool ShowStats => _stats.IsPressed();
	internal bool MenuOpen {
		get => _menuOpen;
		set {
			_menuOpen = value;
			// Opening the menu drops a queued power-up so a press from before cannot fire after
			// closing; a queued jump is kept.
			if (value) _powerQueued = false;
		}
	}

	/// <summary>
	/// C alone copies unless C is stored as a key binding, in which case Ctrl must be held too.
	/// </summary>
	internal bool CopyPressed =>
		Keyboard.current != null && Keyboard.current.cKey.wasPressedThisFrame
		&& (!_copyWithControl || Keyboard.current.ctrlKey.isPressed);
	/// <summary>The camera pans while the right mouse button is held.</summary>
	internal bool Panning => !MenuOpen && Mouse.current != null && Mouse.current.rightButton.isPressed;
	public Vector2 MouseDelta => MenuOpen ? default : _mouse.ReadValue<Vector2>();
	public Vector2 Stick => MenuOpen ? default : _stick.ReadValue<Vector2>();
	public float Wheel => MenuOpen ? 0f : _wheel.ReadValue<float>();
	public float Zoom => MenuOpen ? 0f : _zoom.ReadValue<float>();
	public bool UsingGamepad { get; private set; }

	void Awake() {
		// The committed asset remains untouched; overrides apply to a cloned map.
		var bindings = SceneFlow.Options.Bindings;
		_copyWithControl = bindings.CopyWithControl;
		_map = bindings.CreateMap(_actions);
		_move = _map.FindAction("Move", true);
		_jump = _map.FindAction("Jump", true);
		_sprint = _map.FindAction("Sprint", true);
		_start = _map.FindAction("StartRound", true);
		_pause = _map.FindAction("Pause", true);
		_menu = _map.FindAction("ReturnToMenu", true);
		_stats = _map.FindAction("Stats", true);
		_power = _map.FindAction("UsePowerUp", true);
		_mouse = _map.FindAction("MouseLook", true);
		_stick = _map.FindAction("StickLook", true);
		_wheel = _map.FindAction("Wheel", true);
		_zoom = _map.FindAction("Zoom", true);
	}

	void OnEnable() {
		_map.actionTriggered += OnAction;
		_map.Enable();
	}

	void OnDisable() {
		_map.actionTriggered -= OnAction;
		_map.Disable();
		// Clearing here keeps a press from before disabling from firing once the map is enabled
		// again.
		_jumpQueued = false;
		_powerQueued = false;
	}

	void OnDestroy() {
		// _map is still null when Awake did not assign it.
		_map?.Dispose();
	}

	void OnAction(InputAction.CallbackContext context) {
		// Only the performed phase counts, so started and canceled callbacks neither queue presses
		// nor switch the device flag.
		if (!context.performed) return;
		UsingGamepad = context.control.device is Gamepad;
		if (context.action == _jump) _jumpQueued = true;
		if (context.action == _power && !MenuOpen) _powerQueued = true;
	}

	/// <summary>
	/// Several presses between two calls collapse into one true, and the next call returns false.
	/// </summary>
	public bool ConsumeJump() {
		var pressed = _jumpQueued;
		_jumpQueued = false;
		return pressed;
	}

	internal bool ConsumePower() {
		var pressed = _powerQueued;
		_powerQueued = false;
		return pressed;
	}
}

internal readonly struct MovementInput {
	public readonly Vector2 Direction;
	public readonly bool Sprint;
	public readonly bool Pressed;
	public readonly bool Held;

	public MovementInput(Vector2 direction, bool sprint, bool pressed, bool held) {
		// Clamping keeps shorter analogue input but cuts diagonals, e.g. (1, 1) becomes about
		// (0.71, 0.71).
		Direction = Vector2.ClampMagnitude(direction, 1f);
		Sprint = sprint;
		Pressed = pressed;
		Held = held;
	}
}
}
