/*
 * Drives the title screen held in a UIDocument. On enable it hooks four buttons, re-marks the last
 * chosen character, and builds the options and group menus. It then awaits loading the saved
 * options before focusing Play. Update feeds real time to the options menu, and OnDisable disposes
 * both menus and unhooks the buttons. The solo and group paths both copy the chosen options into
 * SceneFlow.Options before entering the meadow, with the group path also passing a connection
 * choice.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using TheLastJump.Bootstrap;
using TheLastJump.Networking;
using TheLastJump.Settings;

namespace TheLastJump.UI;

[RequireComponent(typeof(UIDocument))]
public sealed class MainMenu : MonoBehaviour
{
    [SerializeField] private SceneFlow _flow;
    private Button _milla;
    private Button _fenn;
    private Button _play;
    private Button _exit;
    private Courier _selected;
    private OptionsMenu _options;
    private GroupMenu _group;

    /// <summary>
    /// async void: an exception from LoadAsync that the filter below does not catch escapes this
    /// handler instead of reaching a caller.
    /// </summary>
    private async void OnEnable()
    {
        var root = GetComponent<UIDocument>().rootVisualElement;
        _milla = root.Q<Button>("milla");
        _fenn = root.Q<Button>("fenn");
        _play = root.Q<Button>("play");
        _exit = root.Q<Button>("exit");
        _milla.clicked += ChooseMilla;
        _fenn.clicked += ChooseFenn;
        _play.clicked += Play;
        _exit.clicked += Exit;
        Select(SceneFlow.Selected);
        var path = Path.Combine(Application.persistentDataPath, "options.json");
        var options = new OptionsMenu(root, new OptionsFile(path), new DisplayPreview());
        _options = options;
        // The last argument tells the group menu whether the build is running as WebGL.
        _group = new GroupMenu(root, EnterGroup, SceneFlow.TakeNotice(),
            Application.platform == RuntimePlatform.WebGLPlayer);
        // A cancellation is swallowed only when this menu has since been replaced or disabled.
        // Otherwise it propagates.
        try { await options.LoadAsync(); }
        catch (System.OperationCanceledException) when (!ReferenceEquals(_options, options)) { return; }
        // Only the newest menu may take focus. If OnDisable ran while LoadAsync
        // was still returning, _play.Focus would target a disposed element.
        if (ReferenceEquals(_options, options)) _play.Focus();
    }

    private void Update()
    {
        // Real time keeps ticking when Time.timeScale is changed.
        _options?.Tick(Time.realtimeSinceStartupAsDouble);
    }

    private void OnDisable()
    {
        var options = _options;
        // The field is cleared before Dispose so the reference check in OnEnable sees that this
        // menu is gone.
        _options = null;
        options?.Dispose();
        _group?.Dispose();
        _group = null;
        _milla.clicked -= ChooseMilla;
        _fenn.clicked -= ChooseFenn;
        _play.clicked -= Play;
        _exit.clicked -= Exit;
    }

    private void ChooseMilla() => Select(Courier.Milla);
    private void ChooseFenn() => Select(Courier.Fenn);

    private void Select(Courier selection)
    {
        _selected = selection;
        _milla.EnableInClassList("chosen", selection == Courier.Milla);
        _fenn.EnableInClassList("chosen", selection == Courier.Fenn);
    }

    private void Play()
    {
        SceneFlow.Options = _options.Selected;
        _flow.EnterMeadow(_selected);
        // Disabling the button's parent disables its siblings too, so no second click can start
        // another session.
        _play.parent.SetEnabled(false);
    }

    private void EnterGroup(ConnectionChoice connection)
    {
        SceneFlow.Options = _options.Selected;
        _flow.EnterMeadow(_selected, connection);
    }

    private static void Exit() => Application.Quit();
}
