/*
 * Bootstraps the mod once per process by building the config, initializing compatibility, applying
 * Harmony patches and creating one persistent controller host. A sceneLoaded handler repeats the
 * host check after every scene change and asks the recorder to reattach its camera.
 */
using BepInEx;
using HarmonyLib;
using KillCam.Patches;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace KillCam
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class KillCamPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.ralsatia.rounds.killcam";
        public const string PluginName = "KillCam";
        public const string PluginVersion = "1.0.0";

        private static bool _bootstrapped;
        private static Harmony _harmony;

        internal static BepInEx.Logging.ManualLogSource Log { get; private set; }
        internal static KillCamConfig ModConfig { get; private set; }

        private void Awake()
        {
            // The static guard means a second Awake cannot apply the patches or subscribe the
            // sceneLoaded handler a second time.
            if (_bootstrapped) return;
            _bootstrapped = true;

            Log = Logger;
            // ModConfig must be set before EnsureControllerAlive runs, because that method passes
            // it to Initialize.
            ModConfig = new KillCamConfig(Config);
            RoundsCompat.EnsureInit();

            _harmony = new Harmony(PluginGuid);
            GameHooks.ApplyAll(_harmony);

            EnsureControllerAlive();
            SceneManager.sceneLoaded += OnSceneLoaded;
            Log.LogInfo($"{PluginName} {PluginVersion} initialized.");
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            EnsureControllerAlive();
            KillCamController.Instance?.Recorder?.EnsureCameraAttached();
        }

        private static void EnsureControllerAlive()
        {
            // A live Instance means a host already exists, so returning here avoids a duplicate
            // controller.
            if (KillCamController.Instance != null) return;

            var host = new GameObject("KillCam_RuntimeHost");
            // HideAndDontSave keeps the host out of the hierarchy and scene saves, and
            // DontDestroyOnLoad keeps it alive across scene loads.
            host.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(host);

            var controller = host.AddComponent<KillCamController>();
            controller.Initialize(ModConfig);
        }
    }
}
