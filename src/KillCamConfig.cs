/*
 * Declares every user setting as a BepInEx config entry, all bound in one constructor and grouped
 * into numbered sections for general behavior, recording, playback, display, audio, export and
 * hotkeys. Other code reads current values through each entry's Value, and GetRecordingSpec turns
 * the quality preset into a capture height and frame rate.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace KillCam
{
    /// <summary>
    /// The entries are exposed as read-only properties but stay live, so a value changed at runtime
    /// is seen by every reader.
    /// </summary>
    public sealed class KillCamConfig
    {
        public ConfigEntry<bool> Enabled { get; }
        public ConfigEntry<TriggerMode> Trigger { get; }
        public ConfigEntry<QualityPreset> Quality { get; }
        public ConfigEntry<float> ClipDurationSeconds { get; }
        public ConfigEntry<float> PostKillTailSeconds { get; }
        public ConfigEntry<PlaybackSpeedMode> DefaultSpeed { get; }
        public ConfigEntry<bool> PreferTheaterOnRoundWin { get; }
        public ConfigEntry<bool> AutoDockDuringCardPick { get; }
        public ConfigEntry<bool> AutoHideOnNextFight { get; }
        public ConfigEntry<bool> LoopReplay { get; }
        public ConfigEntry<PipCorner> Corner { get; }
        public ConfigEntry<float> PipScale { get; }
        public ConfigEntry<bool> ShowTelemetryBar { get; }
        public ConfigEntry<bool> ShowScanlines { get; }
        public ConfigEntry<bool> EnableAudioCues { get; }
        public ConfigEntry<float> AudioVolume { get; }
        public ConfigEntry<int> GifExportWidth { get; }
        public ConfigEntry<int> GifExportFps { get; }
        public ConfigEntry<KeyCode> ReplayToggleKey { get; }
        public ConfigEntry<KeyCode> InstantClipKey { get; }
        public ConfigEntry<KeyCode> SaveGifKey { get; }
        public ConfigEntry<KeyCode> SettingsKey { get; }

        /// <summary>
        /// Bind returns the value already stored in the config file when the key exists and
        /// otherwise creates it with the given default, so these defaults apply only to new keys.
        /// </summary>
        public KillCamConfig(ConfigFile cfg)
        {
            Enabled = cfg.Bind("1. General", "Enabled", true,
                "Master switch for KillCam recording and replay.");
            Trigger = cfg.Bind("1. General", "TriggerMode", TriggerMode.SmartAuto,
                "When KillCam opens automatically: SmartAuto (PiP on kills/deaths, Theater on round/match winners), FinalAndRoundEndsOnly, EveryKill, LocalPlayerDeathsOnly, or ManualOnly.");
            PreferTheaterOnRoundWin = cfg.Bind("1. General", "PreferTheaterOnRoundWin", true,
                "Use centered Broadcast Theater mode on round-deciding and match-winning kills (automatically docks to PiP while you pick cards).");
            AutoDockDuringCardPick = cfg.Bind("1. General", "AutoDockDuringCardPick", true,
                "Automatically dock Theater mode into a corner PiP window whenever you are actively picking a card.");
            AutoHideOnNextFight = cfg.Bind("1. General", "AutoHideOnNextFight", true,
                "Automatically close the replay overlay when the next live fight begins.");
            LoopReplay = cfg.Bind("1. General", "LoopReplay", true,
                "Loop the active KillCam replay until dismissed or the next round starts.");

            Quality = cfg.Bind("2. Recording", "QualityPreset", QualityPreset.Balanced,
                "Recording resolution and framerate preset. Performance (360p 20fps), Balanced (432p 24fps), Crisp (540p 24fps), HighDef (720p 30fps).");
            // BepInEx keeps entries that have an AcceptableValueRange inside that range. Entries
            // without one, such as the enums and keys, accept any value of their type.
            ClipDurationSeconds = cfg.Bind("2. Recording", "ClipDurationSeconds", 3.5f,
                new ConfigDescription("Total replay clip duration in seconds.",
                    new AcceptableValueRange<float>(2f, 6f)));
            PostKillTailSeconds = cfg.Bind("2. Recording", "PostKillTailSeconds", 0.55f,
                new ConfigDescription("Seconds recorded after the lethal hit so death explosions and knockback are captured.",
                    new AcceptableValueRange<float>(0.2f, 1.25f)));

            DefaultSpeed = cfg.Bind("3. Playback", "DefaultSpeedMode", PlaybackSpeedMode.AutoRamp,
                "Playback speed mode. AutoRamp plays real-time lead-up then smoothly drops to 0.35x slow-motion across the impact moment.");

            Corner = cfg.Bind("4. Display", "PipCorner", PipCorner.TopRight,
                "Screen corner used for Picture-in-Picture mode.");
            PipScale = cfg.Bind("4. Display", "PipScale", 0.30f,
                new ConfigDescription("Width of the PiP window as a fraction of screen width.",
                    new AcceptableValueRange<float>(0.20f, 0.45f)));
            ShowTelemetryBar = cfg.Bind("4. Display", "ShowTelemetryBar", true,
                "Display kill tags, lethal hit damage, distance, and killer card info on the replay HUD.");
            ShowScanlines = cfg.Bind("4. Display", "ShowScanlines", true,
                "Render subtle broadcast vignette and scanlines over replay playback.");

            EnableAudioCues = cfg.Bind("5. Audio", "EnableAudioCues", true,
                "Play a subtle broadcast rewind cue when KillCam triggers.");
            AudioVolume = cfg.Bind("5. Audio", "AudioVolume", 0.25f,
                new ConfigDescription("Volume of KillCam audio cues.",
                    new AcceptableValueRange<float>(0f, 1f)));

            // The exporter clamps width and frame rate to these same ranges again and rounds the
            // width down to even, so 481 exports at 480.
            GifExportWidth = cfg.Bind("6. Export", "GifExportWidth", 480,
                new ConfigDescription("Horizontal pixel width for exported animated GIFs (aspect ratio preserved).",
                    new AcceptableValueRange<int>(320, 720)));
            // A lower rate raises the exporter's frame stride: a 24 fps recording exported at 12
            // fps keeps every second frame.
            GifExportFps = cfg.Bind("6. Export", "GifExportFps", 14,
                new ConfigDescription("Target frame rate for exported animated GIFs (lower = smaller Discord file size).",
                    new AcceptableValueRange<int>(8, 24)));

            // Each hotkey is a single Unity KeyCode with no modifier.
            ReplayToggleKey = cfg.Bind("7. Hotkeys", "ReplayToggleKey", KeyCode.F9,
                "Toggle or replay the last captured KillCam clip at any time.");
            InstantClipKey = cfg.Bind("7. Hotkeys", "InstantClipKey", KeyCode.F10,
                "Capture the last few seconds right now as an on-demand highlight clip.");
            SaveGifKey = cfg.Bind("7. Hotkeys", "SaveGifKey", KeyCode.F8,
                "Export the active KillCam clip as an animated GIF ready to share.");
            SettingsKey = cfg.Bind("7. Hotkeys", "SettingsKey", KeyCode.F7,
                "Open or close the in-game KillCam settings panel.");
        }

        /// <summary>
        /// Maps the current quality preset to a capture height and frame rate. The preset is read
        /// at call time, so a change takes effect on the next call.
        /// </summary>
        public void GetRecordingSpec(out int targetHeight, out int fps)
        {
            switch (Quality.Value)
            {
                case QualityPreset.Performance:
                    targetHeight = 360;
                    fps = 20;
                    break;
                case QualityPreset.Crisp:
                    targetHeight = 540;
                    fps = 24;
                    break;
                case QualityPreset.HighDef:
                    targetHeight = 720;
                    fps = 30;
                    break;
                // Balanced and any other value fall through to 432 pixels at 24 fps, so an
                // unrecognized preset still yields a valid spec.
                default:
                    targetHeight = 432;
                    fps = 24;
                    break;
            }
        }
    }
}
