/*
 * Host program: does the engine's part for the game and no more. It registers the scenes
 * "MainMenu" and "GameScene" as code that builds their objects and assets and sets their
 * serialized fields, runs SceneFlow's [RuntimeInitializeOnLoadMethod], then runs the player loop
 * at 60 frames a second of game time. Typed lines become input (see the README's command list);
 * there is no renderer, so after each line it prints what the screen would show. Meshes, sounds,
 * sprites and animation clips are blank placeholders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using TheLastJump.Audio;
using TheLastJump.Bootstrap;
using TheLastJump.CameraRig;
using TheLastJump.Characters;
using TheLastJump.Player;
using TheLastJump.PowerUps;
using TheLastJump.Rope;
using TheLastJump.UI;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.UIElements;
using RoundSettings = TheLastJump.GameModes.RoundSettings;

/// <summary>
/// Each builder is only registered here and runs later, when the game loads that scene by name; the
/// menu's builder runs for the first time through the load two lines below.
/// </summary>
static class Program
{
    /// <summary>
    /// Fixed game-time step for every tick. Game time moves in whole steps of this size however
    /// fast the host loop runs, so 1 second of game time is 60 ticks.
    /// </summary>
    const float Frame = 1f / 60f;
    /// <summary>
    /// Folder of .uxml layouts next to the built executable; Layout joins file names onto it.
    /// </summary>
    static readonly string Layouts = Path.Combine(AppContext.BaseDirectory, "UI");
    /// <summary>
    /// One PanelSettings shared by the main menu's document and, through _menuPanel, by the meadow
    /// session.
    /// </summary>
    static readonly PanelSettings Panel = ScriptableObject.CreateInstance<PanelSettings>();
    static readonly Font Sans = new("Sans");
    /// <summary>
    /// The last screen text that was printed. Show compares against it to print only changes.
    /// </summary>
    static string _shown;

    static int Main()
    {
        SceneManager.Register("MainMenu", BuildMenu);
        SceneManager.Register("GameScene", BuildMeadow);
        PlayerLoop.Start(typeof(SceneFlow).Assembly);
        // The load queued here completes during the ticks of Run(0.1f), which is Math.Round(0.1 /
        // (1/60)) = 6 frames, so the first Show already sees the built menu.
        SceneManager.LoadSceneAsync("MainMenu");
        Run(0.1f);
        Show();
        // Lines are read on their own thread. Offline the game moves only by typed lines; online it runs
        // on in real time between them, so two started programs keep talking to each other.
        var typed = new BlockingCollection<string>();
        // Console.ReadLine blocks, so it runs on a background thread that cannot keep the process
        // alive. At end of input CompleteAdding is called, and once the queued lines are taken,
        // typed.IsCompleted ends the loop below.
        new Thread(() => { for (string l; (l = Console.ReadLine()) != null;) typed.Add(l); typed.CompleteAdding(); }) { IsBackground = true }.Start();
        // Real time since the last handled line. Together with ran it paces the online frames
        // between lines.
        var idle = Stopwatch.StartNew();
        // Game seconds already ticked since the last handled line.
        double ran = 0;
        while (!Application.exitCancellationToken.IsCancellationRequested && !typed.IsCompleted)
        {
            // The timeout is how long to wait for a line. Online it is 1 ms so frames can be
            // ticked almost on time; offline it is 50 ms and only sets how often the exit token is
            // checked.
            if (!typed.TryTake(out var line, SceneFlow.Connection.Online ? 1 : 50))
            {
                // Ticks one frame whenever real time is a frame ahead of game time. For example,
                // 0.05 s after a line, ran steps 0, 1/60 and 2/60, giving 3 ticks. After a stall
                // the loop catches up one frame per pass.
                if (SceneFlow.Connection.Online && idle.Elapsed.TotalSeconds >= ran + Frame) { ran += Frame; PlayerLoop.Tick(Frame); }
                continue;
            }
            // The line is cut into at most three words, and the third keeps the rest with its
            // spaces, so "type name hello world" gives the value "hello world". Errors such as a
            // missing word or an unreadable number are printed with "!" and the loop goes on.
            try { Do(line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception e) { Console.WriteLine("! " + e.Message); }
            if (!Application.exitCancellationToken.IsCancellationRequested) Show();
            // Do already ticked frames for the command through Run, so real-time pacing starts
            // again from the end of the line.
            idle.Restart();
            ran = 0;
        }
        Console.WriteLine("(Programm beendet)");
        return 0;
    }

    // Offline, commands run as fast as the machine allows; online, frames keep pace with real time,
    // as the other program's do.
    static void Run(float seconds)
    {
        var clock = Stopwatch.StartNew();
        // At least one frame always runs, so "wait 0" still ticks once; "hold space 0.5" runs
        // Math.Round(0.5 * 60) = 30 frames here. A pending quit stops the loop early.
        for (int i = 0, n = Math.Max(1, (int)Math.Round(seconds / Frame)); i < n && !Application.exitCancellationToken.IsCancellationRequested; i++)
        {
            PlayerLoop.Tick(Frame);
            // Sleeps until real time reaches (i + 1) frames since the call began. A machine that
            // falls behind does not sleep and ticks frames back to back until it catches up.
            if (SceneFlow.Connection.Online)
                while (clock.Elapsed.TotalSeconds < (i + 1) * Frame) Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Parsed with the invariant culture, so "0.5" reads the same on every machine; a comma counts
    /// as a group separator, so "0,5" reads as 5.
    /// </summary>
    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    static void Do(string[] word)
    {
        // A blank line does nothing and ticks no frame.
        if (word.Length == 0) return;
        switch (word[0])
        {
            case "click":
                // Takes the first visible button in document order whose name matches; hidden
                // subtrees are never searched.
                var button = Visible().OfType<UnityEngine.UIElements.Button>().FirstOrDefault(b => b.name == word[1]);
                // "click window-mode ‹": the unnamed button with that text beside the named one.
                if (word.Length > 2) button = button?.parent.Children().OfType<UnityEngine.UIElements.Button>().FirstOrDefault(b => b.text == word[2]);
                // Reports when no such button is shown or when Click returns false.
                if (button == null || !button.Click()) Console.WriteLine($"! kein klickbares Element '{word[1]}'");
                break;
            // Control ticks one frame while the key is down and Run ticks another, so a press is
            // held for two frames before the release; the frame after the switch then lets the
            // game see the release.
            case "press": Control(word[1], 1f); Run(Frame); Control(word[1], 0f); break;
            // Stays held across later commands until "up" releases it.
            case "down": Control(word[1], 1f); break;
            case "up": Control(word[1], 0f); break;
            // Held for the given seconds plus the frame Control adds before the release.
            case "hold": Control(word[1], 1f); Run(Number(word[2])); Control(word[1], 0f); break;
            case "type":
                // Only a visible TextField or SliderInt with that name counts. A slider takes the
                // number cut to an int, so 3.7 gives 3.
                var field = Visible().FirstOrDefault(f => f.name == word[1] && f is TextField or SliderInt);
                // Without a third word the field is emptied.
                if (field is TextField text) text.value = word.Length > 2 ? word[2] : "";
                else if (field is SliderInt slider) slider.value = (int)Number(word[2]);
                else Console.WriteLine($"! kein Eingabefeld '{word[1]}'");
                break;
            case "mouse":
                // The third word holds everything after x, so only its first word is the y value:
                // "mouse 10 -4 x" moves by (10, -4).
                var by = word[2].Split(' ');
                Mouse.current.Move(new Vector2(Number(word[1]), Number(by[0])));
                break;
            case "scroll": Mouse.current.Scroll(new Vector2(0f, Number(word[1]))); break;
            // wait, quit and unknown words return early and skip the extra frame below.
            case "wait": Run(Number(word[1])); return;
            case "quit": Application.Quit(); return;
            default: Console.WriteLine("! unbekannter Befehl: " + word[0]); return;
        }
        // Every other command ticks one more frame so the game reacts to it before the screen is
        // read.
        Run(Frame);
    }

    // A key name ("space", "e", "escape") or a mouse button ("leftButton", "rightButton").
    // Several keys joined by '+' ("w+d") change together.
    static void Control(string names, float value)
    {
        // Each name is looked up on its own. If a later name is unknown, the exception stops the
        // loop, and the keys set before it keep their new value.
        foreach (var name in names.Split('+'))
        {
            // The keyboard is asked first, so a name that exists on both devices goes to the
            // keyboard.
            InputDevice device = Keyboard.current.TryGetChildControl(name) != null ? Keyboard.current : Mouse.current;
            if (device.TryGetChildControl(name) == null) throw new ArgumentException($"keine Taste '{name}'");
            device.Set(name, value);
        }
        // The engine reads input once per frame; a press and its release need a frame between them.
        if (value > 0f) Run(Frame);
    }

    /// <summary>
    /// Elements of every active UIDocument that has a root. A parent comes before its children, and
    /// an element that is not displayed hides its whole subtree.
    /// </summary>
    static IEnumerable<VisualElement> Visible()
    {
        IEnumerable<VisualElement> Walk(VisualElement e) =>
            e.displayedInHierarchy ? e.Children().SelectMany(Walk).Prepend(e) : Enumerable.Empty<VisualElement>();
        return UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None)
            .Where(d => d.isActiveAndEnabled && d.rootVisualElement != null)
            .SelectMany(d => Walk(d.rootVisualElement));
    }

    // Prints the visible UI Toolkit elements and overlay uGUI texts, only when they changed.
    static void Show()
    {
        // A load the game started (a scene, or the options menu's as the menu comes back) finishes before the screen is read.
        for (var waited = Stopwatch.StartNew(); PlayerLoop.Pending && waited.Elapsed.TotalSeconds < 2;) { Thread.Sleep(1); Run(Frame); }
        // One line per element: buttons as [name] text, labels as name: text, sliders as name =
        // value and text fields with quoted values. Disabled elements get a marker.
        var lines = new List<string>();
        foreach (var e in Visible())
        {
            string name = e.name ?? "";
            string off = e.enabledInHierarchy ? "" : " (gesperrt)";
            // Button is checked before TextElement because UI Toolkit buttons are text elements
            // and would otherwise print as plain labels.
            switch (e)
            {
                case UnityEngine.UIElements.Button b: lines.Add($"[{name}] {b.text}{off}"); break;
                // Empty texts are skipped. An unnamed label would start with ": ", and TrimStart
                // removes it, so a nameless "Ready" prints as "Ready".
                case TextElement t when t.text.Length > 0: lines.Add($"{name}: {t.text}".TrimStart(' ', ':')); break;
                case SliderInt s: lines.Add($"{name} = {s.value}{off}"); break;
                case TextField f: lines.Add($"{name}: \"{f.value}\"{off}"); break;
            }
        }
        // uGUI labels come after the UI Toolkit lines, each prefixed with "| ".
        foreach (var text in UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Text>(FindObjectsSortMode.None))
        {
            var canvas = text.canvas;
            // Only labels on active screen-space canvases with text count. World-space canvases
            // and empty texts are left out.
            if (canvas == null || canvas.renderMode == RenderMode.WorldSpace || !canvas.isActiveAndEnabled || text.text.Length == 0) continue;
            bool faded = false;
            // A label is hidden when any CanvasGroup from it up to the root has alpha at or below
            // 0.
            for (var t = text.transform; t != null; t = t.parent) faded |= t.GetComponent<CanvasGroup>() is { alpha: <= 0f };
            if (faded) continue;
            // With rich text on, tags such as <b> are stripped so only the visible words print.
            // Line breaks are joined with " / ".
            var shown = text.supportRichText ? Regex.Replace(text.text, "<[^>]*>", "") : text.text;
            lines.Add("| " + shown.Replace("\n", " / "));
        }
        // The rope's middle: 0° hangs at the feet, 180° is overhead.
        var rope = UnityEngine.Object.FindObjectsByType<RopeView>(FindObjectsSortMode.None).FirstOrDefault();
        if (rope != null && rope.Swing != Vector2.zero)
            lines.Add($"| Seil {(Mathf.Atan2(-rope.Swing.x, -rope.Swing.y) * Mathf.Rad2Deg + 360f) % 360f:0}°");
        // The compass arrow and the floating power-up badges: up means ahead of the camera.
        var bearing = GameObject.Find("Bearing");
        // Found by the name BuildMeadow gives the compass needle, so the menu scene has no arrow
        // line. The needle's z rotation goes through Arrow.
        if (bearing != null) lines.Add("| Pfeil " + Arrow(bearing.transform.localRotation.eulerAngles.z));
        var courier = GameObject.Find("Courier");
        // Badges are the mesh objects whose names start with "Badge ". Each prints its mesh name,
        // the arrow to it and its whole-metre distance on the ground plane.
        foreach (var badge in GameObject.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None).Where(m => m.name.StartsWith("Badge ")))
        {
            // Height is dropped so the distance and the angle are both measured flat.
            var to = badge.transform.position - courier.transform.position;
            to.y = 0f;
            // Camera.main finds the rig that BuildMeadow tags MainCamera; its forward is flattened
            // so camera pitch does not change the angle.
            var ahead = Vector3.ProjectOnPlane(Camera.main.transform.forward, Vector3.up);
            // SignedAngle about up is positive to the right, while Arrow counts counter-clockwise,
            // hence the minus. A badge straight to the right gives +90, then -90, which prints →.
            lines.Add($"| Power-up {badge.sharedMesh.name} {Arrow(-Vector3.SignedAngle(ahead, to, Vector3.up))} {to.magnitude:0} m");
        }
        var screen = $"== {SceneManager.GetActiveScene().name} ==\n" + string.Join("\n", lines);
        // An identical screen, scene name included, prints only a short marker.
        if (screen == _shown) { Console.WriteLine("(unverändert)"); return; }
        _shown = screen;
        Console.WriteLine(screen);
    }

    /// <summary>
    /// The index is the angle in steps of 45°, counter-clockwise from up. Adding 16 keeps it
    /// positive for angles down to -720. For example, 90 gives 18 % 8 = 2 (←), -90 gives 14 % 8 = 6
    /// (→), and 350 rounds to 24 % 8 = 0 (↑).
    /// </summary>
    static char Arrow(float degrees) => "↑↖←↙↓↘→↗"[(int)Math.Round(degrees / 45f + 16) % 8];

    /// <summary>
    /// Writes serialized fields by name, as the engine would when loading a scene. Returns the
    /// target so that adding a component and filling it fit in one expression.
    /// </summary>
    static T Set<T>(T target, params (string Field, object Value)[] fields)
    {
        foreach (var (name, value) in fields)
        {
            FieldInfo field = null;
            // Walks up the base types because GetField with NonPublic does not return private
            // fields declared on a base class.
            for (var type = target.GetType(); field == null && type != null; type = type.BaseType)
                field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // A misspelled or renamed field fails at scene build instead of leaving a default
            // value. A value of the wrong type makes SetValue throw.
            if (field == null) throw new MissingFieldException(target.GetType().Name, name);
            field.SetValue(target, value);
        }
        return target;
    }

    static GameObject Node(string name, Transform parent = null, bool rect = false)
    {
        var go = new GameObject(name);
        // A node without a parent starts inactive, so its components' Awake and OnEnable wait
        // until Set has filled their fields; children inherit this. Each builder activates its
        // roots at the end.
        if (parent == null) go.SetActive(false);
        // Added before parenting, so the node is a UI rect under a canvas.
        if (rect) go.AddComponent<RectTransform>();
        // False keeps the node's local position, rotation and scale as they are.
        go.transform.SetParent(parent, false);
        return go;
    }

    static VisualTreeAsset Layout(string file) => VisualTreeAsset.FromFile(Path.Combine(Layouts, file));

    static void BuildMenu()
    {
        var root = Node("Main Menu");
        // SceneFlow sits on the same root as the menu, so _flow is filled before the root is
        // activated.
        var flow = root.AddComponent<SceneFlow>();
        var document = root.AddComponent<UIDocument>();
        document.panelSettings = Panel;
        document.visualTreeAsset = Layout("MainMenu.uxml");
        Set(root.AddComponent<MainMenu>(), ("_flow", flow));
        // Activated last, after every field is set.
        root.SetActive(true);
    }

    // A blank model: an empty mesh with a plain material.
    static GameObject Model(string name, Transform parent = null)
    {
        var go = Node(name, parent);
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        go.AddComponent<MeshRenderer>().sharedMaterial = Plain();
        return go;
    }

    /// <summary>
    /// A material with no shader; only its identity matters here.
    /// </summary>
    static Material Plain() => new((Shader)null);

    /// <summary>
    /// A blank clip of 4410 mono samples at 44100 Hz, which is 0.1 s long.
    /// </summary>
    static AudioClip Clip(string name) => AudioClip.Create(name, 4410, 1, 44100, false);

    static Sprite Icon(string name)
    {
        // A 1×1 texture named after the power-up, cut into a sprite with its pivot in the centre.
        var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false, false) { name = name };
        return Sprite.Create(texture, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
    }

    static Text Label(string name, Transform parent)
    {
        // A RectTransform node, so the label can sit under the HUD canvas.
        var text = Node(name, parent, true).AddComponent<Text>();
        text.font = Sans;
        text.fontSize = 24;
        return text;
    }

    static void BuildMeadow()
    {
        // Scene Flow is activated at once, before anything below is built.
        var flow = Node("Scene Flow").AddComponent<SceneFlow>();
        flow.gameObject.SetActive(true);
        var round = ScriptableObject.CreateInstance<RoundSettings>();
        var rope = ScriptableObject.CreateInstance<RopeSettings>();
        var power = ScriptableObject.CreateInstance<PowerUpSettings>();
        // This root is never activated, so the models made under it stay inactive.
        var models = Node("Power-up models").transform;
        // Badge is a nested type that is not public, so the array is made and filled through
        // reflection.
        var badgeType = typeof(PowerUpSettings).GetNestedType("Badge", BindingFlags.NonPublic);
        var badges = Array.CreateInstance(badgeType, 11);
        // Kinds 1 to 11 fill slots 0 to 10 (slot = kind - 1). Kind 0 gets no badge.
        for (int kind = 1; kind <= 11; kind++)
        {
            var name = ((PowerUpKind)kind).ToString();
            badges.SetValue(Set(Activator.CreateInstance(badgeType), ("Kind", (PowerUpKind)kind),
                ("Model", Model(name, models)), ("Icon", Icon(name))), kind - 1);
        }
        // Fills the power-up settings' fields by name. Each model is a blank mesh under the
        // inactive models root, and Telegraph is a plain material.
        Set(power, ("_badges", badges), ("RollingApple", Model("Rolling apple", models)), ("HoneyPot", Model("Honey pot", models)),
            ("BreezeCloud", Model("Breeze cloud", models)), ("ThunderCap", Model("Thunder cap", models)),
            ("LeafPile", Model("Leaf pile", models)), ("AutumnLeaf", Model("Autumn leaf", models)),
            ("Telegraph", Plain()));

        // Input: the Player map with the default bindings FieldBindings overrides.
        var actions = ScriptableObject.CreateInstance<InputActionAsset>();
        // A fresh action asset holding the single "Player" map, which FieldInput gets through
        // _actions.
        var map = actions.AddActionMap("Player");
        // Move combines W, A, S and D into one 2D vector; the gamepad's left stick is added to the
        // same action next.
        map.AddAction("Move").AddCompositeBinding("2DVector")
            .With("Up", "<Keyboard>/w").With("Left", "<Keyboard>/a").With("Down", "<Keyboard>/s").With("Right", "<Keyboard>/d");
        map.FindAction("Move").AddBinding("<Gamepad>/leftStick");
        // Adds a button action with every binding path given.
        void Button(string name, params string[] paths)
        {
            var action = map.AddAction(name, InputActionType.Button);
            foreach (var path in paths) action.AddBinding(path);
        }
        Button("Jump", "<Keyboard>/space", "<Gamepad>/buttonSouth");
        Button("Sprint", "<Keyboard>/leftShift", "<Keyboard>/rightShift", "<Gamepad>/leftShoulder");
        Button("StartRound", "<Keyboard>/e", "<Gamepad>/buttonWest");
        Button("Pause", "<Keyboard>/escape", "<Gamepad>/start");
        Button("ReturnToMenu", "<Keyboard>/m", "<Gamepad>/buttonEast");
        Button("Stats", "<Keyboard>/tab", "<Gamepad>/select");
        Button("UsePowerUp", "<Keyboard>/q", "<Gamepad>/buttonNorth");
        // The look and wheel actions are value actions that read a control directly instead of
        // being pressed.
        map.AddAction("MouseLook", InputActionType.Value, "<Mouse>/delta");
        map.AddAction("StickLook", InputActionType.Value, "<Gamepad>/rightStick");
        map.AddAction("Wheel", InputActionType.Value, "<Mouse>/scroll/y");
        // Zoom is a 1D axis built from the d-pad: down gives negative, up gives positive.
        map.AddAction("Zoom").AddCompositeBinding("1DAxis")
            .With("negative", "<Gamepad>/dpad/down").With("positive", "<Gamepad>/dpad/up");

        // The courier: motor and input, with both bodies under it.
        var courier = Node("Courier");
        var input = Set(courier.AddComponent<FieldInput>(), ("_actions", actions));
        // The motor gets a new PlayerSettings instance, so the default values declared in that
        // class apply.
        var player = Set(courier.AddComponent<PlayerMotor>(),
            ("_settings", ScriptableObject.CreateInstance<PlayerSettings>()), ("_input", input));
        var audioRoot = Node("Audio");
        var audio = audioRoot.AddComponent<AudioManager>();
        foreach (var clip in new[] { "_jump", "_landing", "_hit", "_point", "_count", "_go", "_finish", "_jumpAlt", "_landingAlt",
            "_honeyImpact", "_swing", "_leftStep", "_rightStep", "_collect", "_shield", "_block", "_hurry", "_double", "_roundMusic" })
            Set(audio, (clip, (object)Clip(clip.TrimStart('_'))));
        Set(audio, ("_valley", Node("Valley", audioRoot.transform).AddComponent<AudioSource>()),
            ("_musicSource", Node("Music", audioRoot.transform).AddComponent<AudioSource>()),
            ("_exploration", (object)new[] { Clip("exploration") }));
        // One controller with eleven named one-second clips, shared by both bodies.
        var controller = new RuntimeAnimatorController();
        controller.animationClips = "Locomotion Rise Fall Land Dive DiveLand Knockback Recover Survey Greeting Brake".Split(' ')
            .Select(n => new AnimationClip { name = n, length = 1f }).ToArray();
        // Builds a character body under the courier: an Animator, a Hips bone with a RightUpperArm
        // child, one skinned mesh and six plain surface materials. Its CourierAnimator reads the
        // shared motor and plays on the shared AudioManager.
        GameObject Body(string name)
        {
            var body = Node(name, courier.transform);
            var animator = body.AddComponent<Animator>();
            animator.runtimeAnimatorController = controller;
            var hips = Node("Hips", body.transform);
            Node("RightUpperArm", hips.transform);
            var skin = Node("Body", body.transform).AddComponent<SkinnedMeshRenderer>();
            var surfaces = Enumerable.Range(0, 6).Select(_ => Plain()).ToArray();
            Set(body.AddComponent<CourierAnimator>(), ("_motor", player), ("_animator", animator), ("_audio", audio));
            Set(body.AddComponent<CourierColours>(), ("_parts", new[] { skin }), ("_surfaces", surfaces));
            return body;
        }
        var milla = Body("Milla");
        var fenn = Body("Fenn");

        // Camera rig: the main camera with a Cinemachine camera and a global volume.
        var rig = Node("Camera");
        // The tag is what makes Camera.main return this camera; Show uses it to orient the badge
        // arrows.
        rig.tag = "MainCamera";
        var view = rig.AddComponent<Camera>();
        rig.AddComponent<CinemachineBrain>();
        var follow = Node("Follow camera", rig.transform).AddComponent<CinemachineCamera>();
        var volume = Node("Global volume", rig.transform).AddComponent<Volume>();
        volume.sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>();
        // The camera script gets the input, the motor and the three components built just above.
        Set(rig.AddComponent<MeadowCamera>(), ("_input", input), ("_player", player), ("_follow", follow), ("_view", view), ("_volume", volume));

        // HUD: an overlay canvas with the score panel, clock, banner, compass and control card.
        var canvasObject = Node("HUD", null, true);
        // A screen-space overlay canvas, so Show prints its labels. The scaler lays it out against
        // 1920×1080.
        canvasObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        canvasObject.AddComponent<CanvasScaler>().referenceResolution = new Vector2(1920f, 1080f);
        var hud = canvasObject.transform;
        var scorePanel = Node("Score panel", hud, true);
        scorePanel.AddComponent<Image>();
        var bannerPanel = Node("Banner panel", hud, true);
        var compass = Node("Compass", hud, true);
        var card = Node("Controls card", hud, true).AddComponent<CanvasGroup>();
        // ControlGuide.Row is a nested type that is not public. Ten rows are made, each with an
        // Action label and a Key label on a capped image.
        var rows = Array.CreateInstance(typeof(ControlGuide).GetNestedType("Row", BindingFlags.NonPublic), 10);
        for (int i = 0; i < rows.Length; i++)
        {
            var row = Node("Row " + i, card.transform, true);
            var cap = Node("Cap", row.transform, true);
            cap.AddComponent<Image>();
            rows.SetValue(Set(Activator.CreateInstance(rows.GetType().GetElementType()),
                ("Action", Label("Action", row.transform)), ("Key", Label("Key", cap.transform))), i);
        }
        // A single prompt shaped like a row: an action label plus a key label on its own cap. The
        // CanvasGroup lets ControlGuide fade it, which Show's alpha check respects.
        var prompt = Node("Prompt", hud, true).AddComponent<CanvasGroup>();
        var promptCap = Node("Cap", prompt.transform, true);
        promptCap.AddComponent<Image>();
        var guide = Set(Node("Guide", hud, true).AddComponent<ControlGuide>(), ("_card", card), ("_prompt", prompt), ("_rows", rows),
            ("_action", Label("Action", prompt.transform)), ("_key", Label("Key", promptCap.transform)));
        var board = Node("Standings board");
        // The board is a root object 6 m along z; it is activated in the loop at the end.
        board.transform.position = new Vector3(0f, 0f, 6f);
        // The node named "Bearing" under the compass is the one Show finds by name to print the
        // arrow.
        var meadowHud = Set(Node("Readout", hud, true).AddComponent<MeadowHud>(),
            ("_score", Label("Score", scorePanel.transform)), ("_clock", Label("Clock", scorePanel.transform)),
            ("_combo", Label("Combo", scorePanel.transform)), ("_banner", Label("Banner", bannerPanel.transform)),
            ("_distance", Label("Distance", compass.transform)), ("_bearing", (RectTransform)Node("Bearing", compass.transform, true).transform),
            ("_player", courier.transform), ("_pivot", rig.transform), ("_scorePanel", scorePanel), ("_compass", compass),
            ("_bannerPanel", bannerPanel), ("_guide", guide), ("_board", board.transform));

        // The rope is a blank model carrying a RopeView, whose Swing Show prints as an angle.
        var cord = Model("Rope").AddComponent<RopeView>();
        var feedback = Set(Model("Feedback").AddComponent<MeadowFeedback>(), ("_camera", rig.transform));
        var session = Node("Meadow session");
        // Receives every object built above and is the last object activated below.
        Set(session.AddComponent<MeadowSession>(), ("_flow", flow), ("_round", round), ("_rope", rope), ("_power", power),
            ("_menuPanel", Panel), ("_rulesLayout", Layout("RoundMenu.uxml")),
            ("_ghostTemplate", Plain()), ("_cord", cord), ("_player", player),
            ("_input", input), ("_milla", milla), ("_fenn", fenn), ("_hud", meadowHud), ("_audio", audio), ("_feedback", feedback));
        // Awake order as the scene holds them: the camera first, as the session looks it up.
        foreach (var go in new[] { rig, audioRoot, courier, canvasObject, board, cord.gameObject, feedback.gameObject, session })
            go.SetActive(true);
    }
}
