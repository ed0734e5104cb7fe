/*
 * Keeps one player's keyboard and gamepad choices as arrays of control names that run parallel to
 * fixed default tables. The gamepad table starts at command 4 because movement stays on the left
 * stick. Menus change slots through TryAssign or Reset and read labels through Label. They persist
 * the Keyboard and Pad codes, which TryParse turns back into a new instance. CreateMap then clones
 * the "Player" map of an action asset and overrides each authored default binding whose effective
 * control differs. A null slot stands for its default unless another slot already holds that
 * control.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace TheLastJump.Player {

// A small table decouples the menu from concrete InputSystem fields.
internal sealed class FieldBindings {
	/// <summary>
	/// Commands 0 to 3 are movement and have no button slot, so button slot i belongs to command i
	/// + 4; Label and Assign both apply this offset.
	/// </summary>
	const int FirstButton = 4;

	/// <summary>
	/// Indexed by command: slot 5 is sprint, which CreateMap handles separately, and the last slot
	/// is the power-up default that the constructor leaves unassigned.
	/// </summary>
	static readonly string[] DefaultKeys =
		{ "w", "a", "s", "d", "space", "shift", "e", "tab", "m", "q" };

	/// <summary>
	/// Indexed by command minus FirstButton, so these six cover the commands from Springen to
	/// Power-up aktivieren.
	/// </summary>
	static readonly string[] DefaultButtons =
		{ "buttonSouth", "leftShoulder", "buttonWest", "select", "buttonEast", "buttonNorth" };

	/// <summary>
	/// German menu names in command order, used only to name the holder of a conflicting control.
	/// </summary>
	static readonly string[] Commands =
		{ "Vorwärts", "Nach links", "Rückwärts", "Nach rechts", "Springen",
			"Sprinten", "Bär ansprechen", "Rangliste", "Zum Hauptmenü", "Power-up aktivieren" };

	static readonly Dictionary<string, string> Keys = BuildKeys();

	/// <summary>
	/// Gamepad controls that may be bound, keyed by control name; Start and the d-pad are absent,
	/// so TryAssign refuses them and Read rejects saved codes naming them.
	/// </summary>
	static readonly Dictionary<string, string> Buttons = new() {
		["buttonSouth"] = "A",
		["buttonEast"] = "B",
		["buttonWest"] = "X",
		["buttonNorth"] = "Y",
		["leftShoulder"] = "LB",
		["rightShoulder"] = "RB",
		["leftTrigger"] = "LT",
		["rightTrigger"] = "RT",
		["leftStickPress"] = "L3",
		["rightStickPress"] = "R3",
		["select"] = "Ansicht",
	};

	readonly string[] _keys;
	readonly string[] _buttons;

	/// <summary>
	/// Starts from the defaults with the last slot of each table null, so the power-up follows its
	/// default until the player picks one.
	/// </summary>
	internal FieldBindings() {
		_keys = (string[])DefaultKeys.Clone();
		_buttons = (string[])DefaultButtons.Clone();
		_keys[^1] = null;
		_buttons[^1] = null;
	}

	/// <summary>
	/// Saved codes are empty while every other slot is default and the last is null. Otherwise they
	/// are the slots joined by dots, dropping the last when it is null.
	/// </summary>
	internal string Keyboard => Encode(_keys, DefaultKeys);
	internal string Pad => Encode(_buttons, DefaultButtons);
	/// <summary>
	/// True only when "c" is stored in a keyboard slot; a null slot that resolves to C does not
	/// count.
	/// </summary>
	internal bool CopyWithControl => System.Array.IndexOf(_keys, "c") >= 0;

	/// <summary>
	/// Both codes must read, otherwise out is null; a fresh instance is filled so that a code one
	/// slot short keeps the null last slot.
	/// </summary>
	internal static bool TryParse(string keyboard, string pad, out FieldBindings bindings) {
		bindings = new();
		if (Read(keyboard, bindings._keys, Keys) && Read(pad, bindings._buttons, Buttons))
			return true;
		bindings = null;
		return false;
	}

	/// <summary>
	/// Accepted codes have either every slot or all but the last, each a known control name used
	/// once; e.g. with ten key slots "w.a.s.d.space.shift.e.tab.m" keeps the power-up null.
	/// </summary>
	static bool Read(string code, string[] target, Dictionary<string, string> labels) {
		// An empty code means all defaults and leaves target as constructed.
		if (code == string.Empty) return true;
		if (code == null || code.Length > target.Length * 16) return false;
		var parts = code.Split('.');
		if (parts.Length != target.Length - 1 && parts.Length != target.Length)
			return false;
		for (int i = 0; i < parts.Length; i++)
			if (!labels.ContainsKey(parts[i]) || System.Array.IndexOf(parts, parts[i], 0, i) >= 0)
				return false;
		// Copies only after every part passed, so a rejected code leaves target unchanged.
		System.Array.Copy(parts, target, parts.Length);
		return true;
	}

	/// <summary>
	/// Example: defaults except tab set to "q", with the last slot null, give
	/// "w.a.s.d.space.shift.e.q.m"; once the last slot holds a name, all slots are written.
	/// </summary>
	static string Encode(string[] current, string[] defaults) {
		var last = current.Length - 1;
		if (current[last] != null)
			return string.Join(".", current);
		for (int i = 0; i < last; i++)
			if (current[i] != defaults[i])
				return string.Join(".", current, 0, last);
		return string.Empty;
	}

	/// <summary>
	/// A stored name wins; for null, the default is taken and, while another slot holds it,
	/// replaced by that slot's default. Example: power-up null and Rangliste set to "q" go q, found
	/// at slot 7, then "tab", which no slot holds, so the power-up uses Tab.
	/// </summary>
	static string Effective(string[] current, string[] defaults, int index) {
		if (current[index] != null) return current[index];
		var code = defaults[index];
		int conflict;
		while ((conflict = System.Array.IndexOf(current, code)) >= 0)
			code = defaults[conflict];
		return code;
	}

	/// <summary>
	/// Movement on a pad always reads as the left stick; other commands use the German label of the
	/// effective control.
	/// </summary>
	internal string Label(FieldCommand command, bool pad = false) {
		var index = (int)command;
		if (pad) {
			return index < FirstButton
				? "L-Stick" : Buttons[Effective(_buttons, DefaultButtons, index - FirstButton)];
		}
		var code = Effective(_keys, DefaultKeys, index);
		var fallback = Keys[code];
		if (fallback.Length == 1 || code.StartsWith("OEM", System.StringComparison.Ordinal)) {
			// Physical label, so an AZERTY W appears as Z while WASD remains in place.
			var displayed = UnityEngine.InputSystem.Keyboard.current
				?.TryGetChildControl<KeyControl>(code)?.displayName;
			// Only a single visible character replaces the table label; a missing keyboard, a
			// missing control or a longer name keeps the fallback.
			if (displayed?.Length == 1 && !char.IsWhiteSpace(displayed[0]))
				return displayed.ToUpperInvariant();
		}
		return fallback;
	}

	/// <summary>
	/// Turns the control the player just pressed into a slot name, or reports a German error when
	/// it cannot be bound.
	/// </summary>
	internal bool TryAssign(FieldCommand command, bool pad, InputControl control,
		out string error) {
		string code = null;
		// A gamepad control qualifies only as a button whose parent is the device itself, which
		// excludes nested buttons such as the d-pad directions.
		if (pad && control is ButtonControl && control.device is Gamepad
			&& control.parent == control.device) {
			code = control.name;
		}
		else if (!pad && control?.device is UnityEngine.InputSystem.Keyboard keyboard) {
			// Either Shift key, or the combined shift control, becomes the single "shift" name,
			// which as a path is the combined Shift control.
			if (control == keyboard.leftShiftKey || control == keyboard.rightShiftKey
				|| control == keyboard.shiftKey)
				code = "shift";
			else if (control is KeyControl)
				code = control.name;
		}
		// Controls missing from the label tables, such as Esc or Start, are refused here.
		if (code == null || !(pad ? Buttons : Keys).ContainsKey(code)) {
			error = pad
				? "Wähle eine freie Gamepad-Taste. Start und Steuerkreuz sind fest belegt."
				: "Wähle eine freie Taste. Esc bleibt für die Pause reserviert.";
			return false;
		}
		return Assign(command, pad, code, out error);
	}

	/// <summary>
	/// Restores the default control, or for Power clears the slot so Effective picks its default or
	/// the next free one.
	/// </summary>
	internal bool Reset(FieldCommand command, bool pad, out string error) {
		return Assign(command, pad, null, out error);
	}

	bool Assign(FieldCommand command, bool pad, string code, out string error) {
		var first = pad ? FirstButton : 0;
		var index = (int)command - first;
		var current = pad ? _buttons : _keys;
		if (index < 0 || index >= current.Length) {
			error = pad && (int)command < FirstButton
				? "Die Bewegung ist fest auf dem linken Stick." : "Unbekannte Aktion.";
			return false;
		}
		if (command == FieldCommand.Power && code == null) {
			current[index] = null;
			error = string.Empty;
			return true;
		}
		// A reset of any other command resolves to its default before the conflict check, so
		// resetting fails while another slot holds that default.
		code ??= (pad ? DefaultButtons : DefaultKeys)[index];
		// Only stored names are compared, so a null slot never blocks; Effective moves it to
		// another default instead.
		var conflict = System.Array.IndexOf(current, code);
		if (conflict >= 0 && conflict != index) {
			// Adding first turns the slot index back into a command index for Commands.
			error = "Diese Taste ist schon für „" + Commands[conflict + first] + "“ belegt.";
			return false;
		}
		current[index] = code;
		error = string.Empty;
		return true;
	}

	/// <summary>
	/// Works on a clone of the asset's "Player" map and throws if that map is missing; slots whose
	/// effective control equals the default stay as authored.
	/// </summary>
	internal InputActionMap CreateMap(InputActionAsset actions) {
		var map = actions.FindActionMap("Player", true).Clone();
		for (int i = 0; i < _keys.Length; i++) {
			var key = Effective(_keys, DefaultKeys, i);
			if (key == DefaultKeys[i]) continue;
			var replacement = "<Keyboard>/" + key;
			// Shift owns two asset bindings, but its action still has one logical row.
			if (i == (int)FieldCommand.Sprint) {
				Replace(map, "<Keyboard>/leftShift", replacement);
				// An empty override path leaves the right Shift binding with no control, so only
				// the chosen key triggers sprint.
				Replace(map, "<Keyboard>/rightShift", string.Empty);
				continue;
			}
			Replace(map, "<Keyboard>/" + DefaultKeys[i], replacement);
		}
		for (int i = 0; i < _buttons.Length; i++) {
			var button = Effective(_buttons, DefaultButtons, i);
			if (button != DefaultButtons[i])
				Replace(map, "<Gamepad>/" + DefaultButtons[i], "<Gamepad>/" + button);
		}
		return map;
	}

	// Exactly one authored row changes, so a stale helper cannot silently do extra work.
	static void Replace(InputActionMap map, string original, string replacement) {
		// ApplyBindingOverride returns how many bindings matched original; any count but one
		// throws, and map creation stops there.
		var binding = new InputBinding { path = original, overridePath = replacement };
		if (map.ApplyBindingOverride(binding) != 1)
			throw new System.InvalidOperationException(
				"Expected one Player binding for " + original + ".");
	}

	/// <summary>
	/// Holds the keyboard control names that may be bound, with their German labels. The loops add
	/// letters, both digit rows, F1 to F24 and OEM1 to OEM5, and Add throws on a repeated name.
	/// </summary>
	static Dictionary<string, string> BuildKeys() {
		var keys = new Dictionary<string, string> {
			["space"] = "Leertaste",
			["shift"] = "Shift",
			["tab"] = "Tab",
			["enter"] = "Enter",
			["leftCtrl"] = "Strg L",
			["rightCtrl"] = "Strg R",
			["leftAlt"] = "Alt",
			["rightAlt"] = "Alt Gr",
			["upArrow"] = "Hoch",
			["leftArrow"] = "Links",
			["downArrow"] = "Runter",
			["rightArrow"] = "Rechts",
			["backspace"] = "Rück",
			["delete"] = "Entf",
			["insert"] = "Einfg",
			["home"] = "Pos 1",
			["end"] = "Ende",
			["pageUp"] = "Bild hoch",
			["pageDown"] = "Bild ab",
			["backquote"] = "`",
			["quote"] = "'",
			["semicolon"] = ";",
			["comma"] = ",",
			["period"] = ".",
			["slash"] = "/",
			["backslash"] = "\\",
			["leftBracket"] = "[",
			["rightBracket"] = "]",
			["minus"] = "-",
			["equals"] = "=",
			["numpadEnter"] = "Num Enter",
			["numpadDivide"] = "Num /",
			["numpadMultiply"] = "Num *",
			["numpadPlus"] = "Num +",
			["numpadMinus"] = "Num -",
			["numpadPeriod"] = "Num .",
			["numpadEquals"] = "Num =",
		};
		for (char letter = 'a'; letter <= 'z'; letter++)
			keys.Add(letter.ToString(), char.ToUpperInvariant(letter).ToString());
		for (int i = 0; i <= 9; i++) {
			keys.Add(i.ToString(), i.ToString());
			keys.Add("numpad" + i, "Num " + i);
		}
		for (int i = 1; i <= 24; i++)
			keys.Add("f" + i, "F" + i);
		for (int i = 1; i <= 5; i++)
			keys.Add("OEM" + i, "OEM " + i);
		return keys;
	}
}
}
