/*
 * Holds the chosen courier, connection choice, player options and a one-shot notice in static
 * properties that outlive scene loads, and starts asynchronous loads of the game or menu scene.
 * Each instance allows only one load at a time: once _loading is set, further enter, return and
 * load requests are ignored.
 */
using TheLastJump.Networking;
using TheLastJump.Settings;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TheLastJump.Bootstrap
{
    [Unity.Scripting.LifecycleManagement.AutoStaticsCleanup]
    public sealed class SceneFlow : MonoBehaviour
    {
        AsyncOperation _loading;
        static string _notice;

        public static Courier Selected { get; private set; }
        internal static ConnectionChoice Connection { get; private set; }
        internal static PlayerOptions Options { get; set; } = new PlayerOptions();

        /// <summary>
        /// Resets the statics at subsystem registration so values do not carry over between play
        /// sessions when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetSelection()
        {
            Selected = Courier.Milla;
            Connection = default;
            _notice = null;
            Options = new PlayerOptions();
        }

        public void EnterMeadow(Courier courier)
        {
            EnterMeadow(courier, default);
        }

        internal void EnterMeadow(Courier courier, ConnectionChoice connection)
        {
            if (_loading != null) return;
            Selected = courier;
            Connection = connection;
            _notice = null;
            Load("GameScene");
        }

        public void ReturnToMenu() { ReturnToMenu(null); }

        internal void ReturnToMenu(string notice)
        {
            if (_loading != null) return;
            Connection = default;
            _notice = notice;
            Load("MainMenu");
        }

        /// <summary>
        /// The notice can be read once; later calls return null until ReturnToMenu sets it again.
        /// </summary>
        internal static string TakeNotice()
        {
            string notice = _notice;
            _notice = null;
            return notice;
        }

        void Load(string scene)
        {
            if (_loading != null) return;
            // Throws when the scene is not in the build settings, rather than starting a load.
            if (!Application.CanStreamedLevelBeLoaded(scene))
                throw new System.InvalidOperationException($"Scene '{scene}' is missing from the build.");
            _loading = SceneManager.LoadSceneAsync(scene);
        }
    }
}
