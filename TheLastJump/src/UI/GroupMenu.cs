/*
 * Switches a UI Toolkit screen between its main panel and a group form where the player picks
 * hosting or joining. ConnectionChoice checks the input, and only a valid choice is passed to the
 * connect callback. Host mode steps through the addresses from ConnectionChoice.HostAddresses,
 * with index 0 meaning this PC only; join mode takes a code typed in or pasted from the clipboard.
 * In browser mode the host tab is hidden and never wired, the form opens straight in join mode and
 * the paste button stays hidden. Open fills _addresses and _index, which Cycle and host connects
 * read, so it must run before them.
 */
using System;
using TheLastJump.Networking;
using UnityEngine;
using UnityEngine.UIElements;

namespace TheLastJump.UI
{
    internal sealed class GroupMenu : IDisposable
    {
        private readonly Action<ConnectionChoice> _connect;
        private readonly VisualElement _main, _form;
        private readonly Button _open, _host, _join, _hostAddress, _paste, _back, _start;
        private readonly TextField _joinCode;
        private readonly Label _notice, _error, _scope, _hint;
        private readonly bool _browser;
        /// <summary>
        /// Stays null until Open runs outside browser mode; browser mode never selects hosting, so
        /// it is never read there.
        /// </summary>
        private string[] _addresses;
        private int _index;
        private bool _hosting;

        internal GroupMenu(VisualElement root, Action<ConnectionChoice> connect, string notice, bool browser = false)
        {
            _connect = connect;
            _browser = browser;
            _main = root.Q("postcard");
            _form = root.Q("group-menu");
            _open = _main.Q<Button>("multiplayer");
            _notice = _main.Q<Label>("group-notice");
            _host = _form.Q<Button>("host-tab");
            _join = _form.Q<Button>("join-tab");
            _hostAddress = _form.Q<Button>("host-address");
            _joinCode = _form.Q<TextField>("join-code");
            _paste = _form.Q<Button>("paste-code");
            _scope = _form.Q<Label>("group-scope");
            _hint = _form.Q<Label>("group-hint");
            _error = _form.Q<Label>("group-error");
            _back = _form.Q<Button>("group-back");
            _start = _form.Q<Button>("group-start");
            _notice.text = notice;
            // The notice is hidden when it is null or empty.
            _notice.EnableInClassList("hidden", string.IsNullOrEmpty(notice));
            _host.parent.EnableInClassList("hidden", browser);
            _open.RemoveFromClassList("hidden");
            _open.clicked += Open;
            if (!browser) _host.clicked += Host;
            _join.clicked += Join;
            _back.clicked += Back;
            _start.clicked += Connect;
            _hostAddress.clicked += NextAddress;
            _hostAddress.RegisterCallback<NavigationMoveEvent>(MoveAddress);
            _paste.clicked += Paste;
            _joinCode.RegisterValueChangedCallback(Edited);
            _joinCode.RegisterCallback<GeometryChangedEvent>(FocusCode);
            // Registered in the trickle-down phase, so the form handles cancel before the focused
            // child sees it.
            _form.RegisterCallback<NavigationCancelEvent>(Cancel, TrickleDown.TrickleDown);
        }

        private void Open()
        {
            // Clears the code without firing Edited.
            _joinCode.SetValueWithoutNotify(string.Empty);
            _notice.AddToClassList("hidden");
            _main.AddToClassList("hidden");
            _form.RemoveFromClassList("hidden");
            if (_browser)
            {
                Join();
                return;
            }
            _addresses = ConnectionChoice.HostAddresses();
            _index = 0;
            // The address button is clickable only with more than one address, and its arrow is
            // hidden when there is exactly one.
            _hostAddress.SetEnabled(_addresses.Length > 1);
            _hostAddress.Q("address-arrow").EnableInClassList("hidden", _addresses.Length == 1);
            Host();
            _host.Focus();
        }

        private void Host() => SelectRole(true);

        private void Join() => SelectRole(false);

        private void SelectRole(bool host)
        {
            _hosting = host;
            _host.EnableInClassList("chosen", host);
            _join.EnableInClassList("chosen", !host);
            _hostAddress.EnableInClassList("hidden", !host);
            _joinCode.EnableInClassList("hidden", host);
            // Paste shows only in join mode outside the browser.
            _paste.EnableInClassList("hidden", host || _browser);
            _form.Q<Label>("address-label").text = host ? "Deine lokale Adresse" : "Lobbycode";
            _form.Q<Label>("group-action").text = host
                ? "Auf der Wiese das Menü mit dem Lobbycode öffnen"
                : "Lobbycode einfügen";
            _form.Q<Label>("group-key").text = host ? "Esc" : "Strg + V";
            _start.text = host ? "Wiese öffnen" : "Gruppe beitreten";
            ShowConnection();
        }

        private void FocusCode(GeometryChangedEvent evt)
        {
            if (_hosting) return;
            // Focuses the code field only when it changes from zero width to a laid-out width,
            // that is, when the join field first appears.
            if (evt.newRect.width > 0f && !(evt.oldRect.width > 0f)) _joinCode.Focus();
        }

        private void NextAddress() => Cycle(1);

        private void MoveAddress(NavigationMoveEvent evt)
        {
            // Left and right cycle the address; any other direction returns early and keeps
            // default navigation.
            if (evt.direction == NavigationMoveEvent.Direction.Left) Cycle(-1);
            else if (evt.direction == NavigationMoveEvent.Direction.Right) Cycle(1);
            else return;
            evt.StopPropagation();
        }

        private void Cycle(int step)
        {
            // Adding the length keeps a step back non-negative: index 0, step -1, 3 addresses
            // gives (0 - 1 + 3) % 3 = 2.
            _index = (_index + step + _addresses.Length) % _addresses.Length;
            ShowConnection();
        }

        private void ShowConnection()
        {
            // Any shown error is cleared whenever the role or address changes.
            _error.AddToClassList("hidden");
            if (!_hosting)
            {
                _scope.text = _browser ? "Windows und Browser zusammen" : "Am selben PC, im LAN oder per VPN";
                _hint.text = _browser
                    ? "Der Host öffnet die Gruppe mit der Windows-Version für Crossplay. Ihr könnt am selben PC, im LAN oder per VPN spielen."
                    : "Den Lobbycode erhältst du von der Person, die die Gruppe eröffnet hat.";
                return;
            }
            _hostAddress.text = _addresses[_index];
            if (_index == 0)
            {
                _scope.text = "Nur auf diesem PC";
                _hint.text = "Gäste können im Browser oder in einem zweiten Spielfenster beitreten. " +
                             (_addresses.Length > 1 ? "Für LAN oder VPN wechsle oben die Adresse." : "Keine LAN- oder VPN-Adresse gefunden.");
            }
            else
            {
                _scope.text = "Im privaten Netzwerk (LAN oder VPN)";
                _hint.text = "Teile den Lobbycode nur mit deiner Gruppe im selben Netzwerk. Er gilt für Windows und die Webversion.";
            }
        }

        private void Edited(ChangeEvent<string> evt) => _error.AddToClassList("hidden");

        private void Paste()
        {
            // Only a code that TryJoin accepts is put in the field, as the choice's Code; setting
            // the value fires Edited as well.
            if (!ConnectionChoice.TryJoin(GUIUtility.systemCopyBuffer, out ConnectionChoice choice, out _))
            {
                ShowError("Die Zwischenablage enthält keinen gültigen Lobbycode.");
                return;
            }
            _joinCode.value = choice.Code;
            _error.AddToClassList("hidden");
            _joinCode.Focus();
        }

        private void ShowError(string message)
        {
            _error.text = message;
            _error.RemoveFromClassList("hidden");
        }

        private void Connect()
        {
            // Hosting checks the selected address and joining the typed code; either failure shows
            // its message.
            if (!(_hosting ? ConnectionChoice.TryHost(_addresses[_index], out ConnectionChoice choice, out string message)
                : ConnectionChoice.TryJoin(_joinCode.value, out choice, out message)))
            {
                ShowError(message);
                return;
            }
            if (_browser && Application.absoluteURL.StartsWith("https:", StringComparison.OrdinalIgnoreCase) &&
                choice.Address != "127.0.0.1")
            {
                ShowError("Öffne für LAN oder VPN die lokale Webversion. Dieser Host bietet keine verschlüsselte Verbindung an.");
                return;
            }
            // The form is disabled so a second connect can't start; nothing here enables it again.
            _form.SetEnabled(false);
            _connect(choice);
        }

        private void Cancel(NavigationCancelEvent evt)
        {
            evt.StopPropagation();
            Back();
        }

        private void Back()
        {
            // Back does not show the notice again after Open hid it.
            _form.AddToClassList("hidden");
            _main.RemoveFromClassList("hidden");
            _open.Focus();
        }

        public void Dispose()
        {
            _open.clicked -= Open;
            if (!_browser) _host.clicked -= Host;
            _join.clicked -= Join;
            _back.clicked -= Back;
            _start.clicked -= Connect;
            _hostAddress.clicked -= NextAddress;
            _hostAddress.UnregisterCallback<NavigationMoveEvent>(MoveAddress);
            _paste.clicked -= Paste;
            _joinCode.UnregisterValueChangedCallback(Edited);
            _joinCode.UnregisterCallback<GeometryChangedEvent>(FocusCode);
            _form.UnregisterCallback<NavigationCancelEvent>(Cancel, TrickleDown.TrickleDown);
        }
    }
}
