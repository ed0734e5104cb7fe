/*
 * Drives the options screen, built on UI Toolkit elements queried by name. The constructor wires
 * the handlers and leaves the main panel disabled. LoadAsync must finish first, because it sets
 * Selected and then enables the panel. Open copies Selected into the controls. Save reads the
 * controls back into a pending draft. If the display changed, the draft goes through DisplayDialog
 * before Persist writes it to the store. The _saving flag locks Save and Back until that run ends.
 * Dispose cancels the shared lifetime token so that late load or save results are ignored.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TheLastJump.Settings;
using UnityEngine;
using UnityEngine.UIElements;

namespace TheLastJump.UI {
    internal sealed class OptionsMenu : IDisposable {
        /// <summary>
        /// Shown beside the load warning when the store reports that saving is not allowed.
        /// </summary>
        const string ProtectedNotice = "Die Einstellungsdatei bleibt unverändert. Speichern ist gesperrt.";
        /// <summary>
        /// Used when a save returns Protected; Persist then keeps Save disabled.
        /// </summary>
        const string ChangedNotice = "Die Datei wurde außerhalb des Spiels geändert. Öffne das Hauptmenü erneut.";
        /// <summary>
        /// Used for any other unsuccessful save status, and Save stays enabled so the player can
        /// retry.
        /// </summary>
        const string SaveError = "Speichern fehlgeschlagen. Prüfe den Speicherplatz und die Schreibrechte.";
        readonly IOptionsStore _store;
        readonly VisualElement _main, _form, _gamePage, _videoPage, _bindingPage;
        readonly Button _gameTab, _videoTab, _bindingTab;
        readonly VideoOptionsView _video;
        readonly BindingOptionsView _bindings;
        readonly DisplayDialog _dialog;
        readonly DisplayPreview _screen;
        readonly Button _open, _save, _back, _defaults, _invert, _controls, _reduced;
        readonly SliderInt _effects, _ambience, _music, _look, _hud;
        readonly Label _warning, _message;
        readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
        /// <summary>
        /// _saving is true from Save until the display change is rejected or Persist gets a result.
        /// </summary>
        bool _saving, _disposed;
        /// <summary>
        /// Holds the last loaded or successfully saved options; Open and a rejected display change
        /// revert the controls to it.
        /// </summary>
        public PlayerOptions Selected { get; private set; }
        /// <summary>
        /// The draft waits here between Save and the dialog's answer, and it is cleared as soon as
        /// Persist takes it or the change is rejected.
        /// </summary>
        PlayerOptions _pending;

        public OptionsMenu(VisualElement root, IOptionsStore store, DisplayPreview screen) {
            _store = store;
            _screen = screen;
            // The dialog reports its outcome through FinishDisplay.
            _dialog = new DisplayDialog(root, screen, FinishDisplay);
            _gamePage = root.Q("game-options");
            _videoPage = root.Q("video-options");
            _bindingPage = root.Q("binding-options");
            _gameTab = root.Q<Button>("game-tab");
            _videoTab = root.Q<Button>("video-tab");
            _bindingTab = root.Q<Button>("binding-tab");
            _video = new VideoOptionsView(_videoPage, screen);
            _bindings = new BindingOptionsView(root);
            _gameTab.clicked += Game;
            _videoTab.clicked += Video;
            _bindingTab.clicked += Controls;
            _main = root.Q("postcard");
            _form = root.Q("preferences");
            _warning = _main.Q<Label>("file-warning");
            _message = _form.Q<Label>("file-message");
            _open = _main.Q<Button>("options");
            _back = _form.Q<Button>("back");
            _save = _form.Q<Button>("apply");
            _defaults = _form.Q<Button>("revert");
            _invert = _form.Q<Button>("invert-y");
            _controls = _form.Q<Button>("show-controls");
            _reduced = _form.Q<Button>("reduced-effects");
            _effects = _form.Q<SliderInt>("effects");
            _ambience = _form.Q<SliderInt>("ambience");
            _music = _form.Q<SliderInt>("music");
            _look = _form.Q<SliderInt>("look");
            _hud = _form.Q<SliderInt>("hud");
            _open.clicked += Open;
            _back.clicked += Back;
            _save.clicked += Save;
            _defaults.clicked += Defaults;
            _invert.clicked += ToggleInvert;
            _controls.clicked += ToggleControls;
            _reduced.clicked += ToggleReduced;
            _form.RegisterCallback<NavigationCancelEvent>(Cancel);
            _form.RegisterCallback<ChangeEvent<int>>(UpdateValue);
            // Stays disabled until LoadAsync has set Selected, so Open cannot run against a null
            // Selected.
            _main.SetEnabled(false);
        }

        public async Task LoadAsync() {
            OptionsLoad result = await _store.LoadAsync(_lifetime.Token);
            // If the menu was disposed during the await, nothing in the UI is touched.
            if (_disposed) return;
            Selected = result.Options;
            // A failed restore only shows the error; loading still goes on and the menu is
            // enabled.
            if (_screen.Available && !_screen.TryApplySaved(Selected.Display, out string restoreError)) {
                Show(_warning, restoreError);
            }
            _main.SetEnabled(true);
            // Save stays disabled when the store forbids saving, and both labels explain that
            // defaults are in use.
            _save.SetEnabled(result.CanSave);
            if (!result.CanSave) {
                string reason = result.Status == OptionsLoadStatus.NewerVersion
                    ? "Die Einstellungen sind für eine neuere Spielversion."
                    : "Die Einstellungen konnten nicht geladen werden.";
                Show(_warning, reason + " Es gelten die Standardwerte.");
                Show(_message, ProtectedNotice);
            }
        }

        /// <summary>
        /// Forwards the current time to the dialog and a tick to the bindings view; the owner must
        /// call it regularly.
        /// </summary>
        public void Tick(double now) {
            _dialog.Tick(now);
            _bindings.Tick();
        }

        void Game() => ChangePage(_gameTab);
        void Video() => ChangePage(_videoTab);
        void Controls() => ChangePage(_bindingTab);

        /// <summary>
        /// Exactly one page is visible and one tab is marked chosen; for example, passing _videoTab
        /// hides the game and binding pages.
        /// </summary>
        void ChangePage(Button tab) {
            _gamePage.EnableInClassList("hidden", tab != _gameTab);
            _videoPage.EnableInClassList("hidden", tab != _videoTab);
            _bindingPage.EnableInClassList("hidden", tab != _bindingTab);
            _gameTab.EnableInClassList("chosen", tab == _gameTab);
            _videoTab.EnableInClassList("chosen", tab == _videoTab);
            _bindingTab.EnableInClassList("chosen", tab == _bindingTab);
        }

        /// <summary>
        /// Registered on the form, so any bubbling int change reaches it, but only sliders update a
        /// label. A slider named "music" at 75 writes "75 %" into "music-value".
        /// </summary>
        void UpdateValue(ChangeEvent<int> change) {
            if (change.target is SliderInt slider) _form.Q<Label>(slider.name + "-value").text = slider.value + " %";
        }

        static void Show(Label label, string message) {
            label.text = message;
            label.RemoveFromClassList("hidden");
        }

        /// <summary>
        /// A toggle's state lives only in the "chosen" class, which Save reads back.
        /// </summary>
        static void Switch(Button button, bool enabled) {
            button.text = enabled ? "Ein" : "Aus";
            button.EnableInClassList("chosen", enabled);
        }

        void ToggleInvert() => Switch(_invert, !_invert.ClassListContains("chosen"));
        void ToggleControls() => Switch(_controls, !_controls.ClassListContains("chosen"));
        void ToggleReduced() => Switch(_reduced, !_reduced.ClassListContains("chosen"));

        void Fill(PlayerOptions data) {
            _video.Fill(data);
            _bindings.Fill(data.Bindings);
            // Setting values without notify raises no ChangeEvent, so the loop below writes the
            // percentage labels itself.
            _effects.SetValueWithoutNotify(data.Effects);
            _ambience.SetValueWithoutNotify(data.Ambience);
            _music.SetValueWithoutNotify(data.Music);
            _look.SetValueWithoutNotify(data.Look);
            _hud.SetValueWithoutNotify(data.Hud);
            foreach (SliderInt slider in new[] { _effects, _ambience, _music, _look, _hud })
                _form.Q<Label>(slider.name + "-value").text = slider.value + " %";
            Switch(_invert, data.InvertY);
            Switch(_controls, data.ShowControls);
            Switch(_reduced, data.ReducedEffects);
        }

        void Open() {
            // Refilling from Selected on each open drops unsaved edits from the last visit.
            Fill(Selected);
            Game();
            _main.AddToClassList("hidden");
            _form.RemoveFromClassList("hidden");
            _effects.Focus();
        }

        /// <summary>
        /// Only resets the controls; nothing is stored until Save.
        /// </summary>
        void Defaults() => Fill(new PlayerOptions());

        void Back() {
            // While a save or display confirmation is running, the form cannot be left.
            if (_saving) return;
            _form.AddToClassList("hidden");
            _main.RemoveFromClassList("hidden");
            _open.Focus();
        }

        void Cancel(NavigationCancelEvent evt) {
            // Stops the cancel event before leaving so it goes no further up the tree.
            evt.StopPropagation();
            Back();
        }

        void Save() {
            if (_saving) return;
            // When no display is available, the previous display is kept, so the comparison below
            // finds no change and no dialog opens.
            _pending = new PlayerOptions {
                Effects = _effects.value,
                Ambience = _ambience.value,
                Music = _music.value,
                Look = _look.value,
                Hud = _hud.value,
                InvertY = _invert.ClassListContains("chosen"),
                ShowControls = _controls.ClassListContains("chosen"),
                ReducedEffects = _reduced.ClassListContains("chosen"),
                Bindings = _bindings.Draft,
                Graphics = _video.Graphics,
                Display = _screen.Available ? _video.Display : Selected.Display,
            };
            // Setting the flag before branching blocks repeat clicks while the dialog or the store
            // is busy.
            _saving = true;
            _form.SetEnabled(false);
            // A changed display must be confirmed first; the dialog later calls FinishDisplay.
            if (!_pending.Display.Equals(Selected.Display)) {
                _dialog.Open(_pending.Display);
            } else {
                Persist();
            }
        }

        /// <summary>
        /// Accepted goes on to Persist. A rejection clears the draft, unlocks the form, puts the
        /// video view back to the saved display, and shows any message.
        /// </summary>
        void FinishDisplay(bool accepted, string message) {
            if (accepted) {
                Persist();
                return;
            }
            _pending = null;
            _saving = false;
            _form.SetEnabled(true);
            _video.SetDisplay(Selected.Display);
            if (!string.IsNullOrEmpty(message)) Show(_message, message);
            _videoTab.Focus();
        }

        /// <summary>
        /// Takes the draft and clears _pending before awaiting, so a new Save starts from a clean
        /// state.
        /// </summary>
        async void Persist() {
            PlayerOptions draft = _pending;
            _pending = null;
            OptionsSaveStatus status;
            try {
                status = await _store.SaveAsync(draft, _lifetime.Token);
            } catch (OperationCanceledException) when (_disposed) {
                return;
            }
            if (_disposed) return;
            _saving = false;
            _form.SetEnabled(true);
            // The screen learns whether the save succeeded before the menu reacts.
            _screen.FinishSave(status == OptionsSaveStatus.Saved);
            if (status == OptionsSaveStatus.Saved) {
                // Selected changes only on a successful save, and the menu then closes through
                // Back.
                Selected = draft;
                _warning.AddToClassList("hidden");
                _message.AddToClassList("hidden");
                Back();
                return;
            }
            // Protected means the file changed outside the game, so saving stays locked. Any
            // screen restore message is appended to the notice.
            bool stale = status == OptionsSaveStatus.Protected;
            string message = stale ? ChangedNotice : SaveError;
            if (_screen.RestoreMessage != null) message += " " + _screen.RestoreMessage;
            Show(_message, message);
            _save.SetEnabled(!stale);
            _back.Focus();
        }

        /// <summary>
        /// _disposed is set first so pending awaits return without touching the UI, and then the
        /// token is cancelled.
        /// </summary>
        public void Dispose() {
            _disposed = true;
            _lifetime.Cancel();
            _lifetime.Dispose();
            _dialog.Dispose();
            _video.Dispose();
            _bindings.Dispose();
            _gameTab.clicked -= Game;
            _videoTab.clicked -= Video;
            _bindingTab.clicked -= Controls;
            _open.clicked -= Open;
            _back.clicked -= Back;
            _save.clicked -= Save;
            _defaults.clicked -= Defaults;
            _invert.clicked -= ToggleInvert;
            _controls.clicked -= ToggleControls;
            _reduced.clicked -= ToggleReduced;
            _form.UnregisterCallback<NavigationCancelEvent>(Cancel);
            _form.UnregisterCallback<ChangeEvent<int>>(UpdateValue);
        }
    }
}
