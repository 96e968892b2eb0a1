/*
 * Coordinates kill replays by owning the combat tracker, frame recorder, GIF exporter and audio
 * cue objects, and by holding the replay overlay state that other components read and change
 * through its public members. Nothing runs until Initialize supplies the config, because Update
 * returns early while Config is null. Each frame, Update handles hotkeys, decides whether the
 * recorder should capture, fires any pending post-kill capture, advances the playback cursor and
 * eases the overlay fade, in that order. A death does not capture at once: it queues a pending
 * capture that fires after a clamped tail delay, so footage from just after the kill lands in the
 * clip.
 */
using System;
using UnityEngine;

namespace KillCam
{
    public sealed class KillCamController : MonoBehaviour
    {
        /// <summary>
        /// Set by Initialize and cleared in OnDestroy, but only while it still refers to this
        /// instance.
        /// </summary>
        public static KillCamController Instance { get; private set; }

        public KillCamConfig Config { get; private set; }
        public CombatTracker Combat { get; private set; }
        public FrameBufferRecorder Recorder { get; private set; }
        public GifExporter Exporter { get; private set; }
        public BroadcastAudio Audio { get; private set; }

        // Active replay state
        public ReplayClip ActiveClip { get; private set; }
        public bool IsOverlayVisible { get; private set; }
        public bool IsSettingsOpen { get; set; }
        public bool IsPaused { get; private set; }
        public bool IsScrubbing { get; set; }

        public ReplayViewMode ViewMode { get; private set; } = ReplayViewMode.PictureInPicture;
        public PlaybackSpeedMode SpeedMode { get; private set; }

        // Playback cursor expressed in continuous float frame index
        public float PlaybackCursor { get; private set; }
        /// <summary>
        /// Eased toward 1 while the overlay is visible with a clip, and toward 0 otherwise, by
        /// UpdateAutoHideAndFade.
        /// </summary>
        public float OverlayFadeAlpha { get; private set; }
        public string ToastMessage { get; private set; }
        public bool ToastIsError { get; private set; }
        public bool ToastOfferOpenFolder { get; private set; }
        /// <summary>
        /// Measured on the unscaled clock, as Time.unscaledTime plus the toast duration.
        /// </summary>
        public float ToastExpireTime { get; private set; }

        /// <summary>
        /// Refreshed only while playback is actually advancing, so it keeps its last value while
        /// paused, scrubbing or hidden.
        /// </summary>
        public float CurrentEffectiveSpeed { get; private set; } = 1f;

        /// <summary>
        /// At most one kill waits for its tail at a time; NotifyPlayerDied fills these fields and
        /// UpdatePendingTailCapture consumes them.
        /// </summary>
        private bool _pendingCapture;
        private float _pendingCaptureTriggerTime;
        private KillEventMetadata _pendingMeta;
        private bool _pendingForceOpen;
        private ReplayViewMode _pendingDesiredMode;

        private bool _wasBattleOngoing;
        /// <summary>
        /// Lets the auto-hide on a new fight spare a replay opened less than 1.25 seconds earlier.
        /// </summary>
        private float _lastReplayOpenedTime;
        private float _cameraCheckTimer;

        private KillCamOverlayUI _overlayUi;

        /// <summary>
        /// Recorder is built before Exporter because the exporter takes it. An existing overlay
        /// component on this object is reused rather than duplicated.
        /// </summary>
        public void Initialize(KillCamConfig config)
        {
            Instance = this;
            Config = config;
            SpeedMode = config.DefaultSpeed.Value;

            Combat = new CombatTracker();
            Recorder = new FrameBufferRecorder(config);
            Exporter = new GifExporter(config, Recorder);
            Audio = new BroadcastAudio();
            Audio.Initialize(gameObject);

            _overlayUi = gameObject.GetComponent<KillCamOverlayUI>() ?? gameObject.AddComponent<KillCamOverlayUI>();
            _overlayUi.Bind(this);
        }

        private bool _unboundIntegrated;

        /// <summary>
        /// The flag keeps integration to a single run; the settings toggle and the lifecycle hook
        /// handed over here are the same ones the hotkey and NotifyLifecycleEvent use.
        /// </summary>
        private void Start()
        {
            if (_unboundIntegrated)
                return;

            _unboundIntegrated = true;
            RoundsCompat.TryIntegrateUnboundLib(
                KillCamPlugin.PluginGuid,
                () => IsSettingsOpen = !IsSettingsOpen,
                NotifyLifecycleEvent);
        }

        /// <summary>
        /// Releases the recorder and audio, and clears Instance only if no other controller has
        /// replaced it.
        /// </summary>
        private void OnDestroy()
        {
            Recorder?.Dispose();
            Audio?.Dispose();
            if (Instance == this) { Instance = null; }
        }

        private void OnApplicationQuit()
        {
            Recorder?.Dispose();
        }

        private void Update()
        {
            if (Config == null) { return; }

            // Unscaled time keeps this check, and all timing below, running while the game's time
            // scale is slowed or paused.
            _cameraCheckTimer += Time.unscaledDeltaTime;
            // The recorder's camera attachment is re-checked about every 0.45 seconds rather than
            // every frame.
            if (_cameraCheckTimer >= 0.45f)
            {
                _cameraCheckTimer = 0f;
                Recorder?.EnsureCameraAttached();
            }

            // Because the tail capture runs before the cursor update, a clip swapped in this frame
            // starts advancing in the same frame.
            HandleHotkeys();
            UpdateRecordingState();
            UpdatePendingTailCapture();
            UpdatePlaybackCursor();
            UpdateAutoHideAndFade();
        }

        private void HandleHotkeys()
        {
            if (Input.GetKeyDown(Config.SettingsKey.Value))
            {
                IsSettingsOpen = !IsSettingsOpen;
            }

            if (Input.GetKeyDown(Config.ReplayToggleKey.Value))
            {
                ToggleLastKillCam();
            }

            if (Input.GetKeyDown(Config.InstantClipKey.Value))
            {
                CaptureInstantClipNow();
            }

            if (Input.GetKeyDown(Config.SaveGifKey.Value))
            {
                if (ActiveClip != null)
                {
                    StartGifExport();
                }
                else
                {
                    ShowToast("No KillCam clip captured yet.", true);
                }
            }

            // Space closes the replay only in Theater view and only while no battle is running.
            if (IsOverlayVisible && ViewMode == ReplayViewMode.Theater && !RoundsCompat.IsBattleOngoing() && Input.GetKeyDown(KeyCode.Space))
            {
                DismissOverlay();
            }
        }

        private void UpdateRecordingState()
        {
            if (!Config.Enabled.Value)
            {
                Recorder.SetRecordingActive(false);
                return;
            }

            bool paused = RoundsCompat.IsEscapeMenuOpen();
            bool inMatch = RoundsCompat.IsInMatch();
            bool cardOpen = RoundsCompat.IsCardPickOpen();
            bool battle = RoundsCompat.IsBattleOngoing();

            // Recording needs a match and a closed escape menu. A pending capture always records,
            // so the kill's tail is kept even during a card pick or with the overlay open.
            // Otherwise it records during battle, or outside battle when neither a card pick nor
            // the overlay is showing.
            bool record = inMatch && !paused && (_pendingCapture || (!cardOpen && (battle || !IsOverlayVisible)));
            Recorder.SetRecordingActive(record);

            // Treats only the rising edge of a battle outside a card pick as a new fight;
            // _wasBattleOngoing holds the previous frame's value.
            if (battle && !_wasBattleOngoing && !cardOpen)
            {
                OnNewFightStarted();
            }

            _wasBattleOngoing = battle;
        }

        private void OnNewFightStarted()
        {
            // While a kill still waits for its tail, the point and live buffer are kept so the
            // queued capture still has its footage.
            if (!_pendingCapture)
            {
                Combat.ResetPoint();
                Recorder.ClearLiveBuffer();
            }

            // The 1.25 second grace stops a replay that just opened from being closed by a fight
            // starting at almost the same moment.
            if (Config.AutoHideOnNextFight.Value && IsOverlayVisible && Time.unscaledTime - _lastReplayOpenedTime > 1.25f)
            {
                DismissOverlay();
            }
        }

        private void UpdatePendingTailCapture()
        {
            if (!_pendingCapture) { return; }

            if (Time.unscaledTime >= _pendingCaptureTriggerTime)
            {
                // The pending flag is cleared before any check, so a null meta or a failed capture
                // never fires again.
                _pendingCapture = false;
                KillEventMetadata meta = _pendingMeta;
                ReplayViewMode desired = _pendingDesiredMode;
                bool forceOpen = _pendingForceOpen;
                _pendingMeta = null;

                if (meta == null) { return; }

                // A null clip leaves the previous ActiveClip and the overlay state untouched.
                ReplayClip clip = Recorder.CaptureAndSwapClip(meta, meta.ImpactRealtime);
                if (clip != null)
                {
                    ActiveClip = clip;
                    PlaybackCursor = 0f;
                    IsPaused = false;
                    SpeedMode = Config.DefaultSpeed.Value;

                    // Without forceOpen the new clip is only stored, and the replay toggle key can
                    // open it later.
                    if (forceOpen)
                    {
                        ViewMode = desired;
                        IsOverlayVisible = true;
                        _lastReplayOpenedTime = Time.unscaledTime;
                        Audio.PlayTriggerCue(Config);
                    }
                }
            }
        }

        private void UpdatePlaybackCursor()
        {
            // A clip of zero or one frame has nothing to play, so the cursor is left alone.
            if (!IsOverlayVisible || ActiveClip == null || ActiveClip.FrameCount <= 1) { return; }
            if (IsPaused || IsScrubbing) { return; }

            float speed = ActiveClip.EvaluatePlaybackSpeed(PlaybackCursor, SpeedMode);
            CurrentEffectiveSpeed = speed;

            // The cursor advances in frames: at 30 fps capture, speed 0.5 and a 0.016 s frame it
            // moves 30 × 0.5 × 0.016 = 0.24 frames.
            PlaybackCursor += Time.unscaledDeltaTime * ActiveClip.CaptureFps * speed;

            // At the last frame the cursor either wraps to 0 when looping is on, or is pinned to
            // the last frame and playback pauses.
            if (PlaybackCursor >= ActiveClip.FrameCount - 1)
            {
                if (Config.LoopReplay.Value)
                {
                    PlaybackCursor = 0f;
                }
                else
                {
                    PlaybackCursor = ActiveClip.FrameCount - 1;
                    IsPaused = true;
                }
            }
        }

        private void UpdateAutoHideAndFade()
        {
            float target = IsOverlayVisible && ActiveClip != null ? 1f : 0f;
            // Fading in runs at 8 per second (about 0.125 s to full) and fading out at 10 per
            // second (0.1 s).
            float speed = OverlayFadeAlpha < target ? 8.0f : 10.0f;
            OverlayFadeAlpha = Mathf.MoveTowards(OverlayFadeAlpha, target, Time.unscaledDeltaTime * speed);
        }

        public ReplayViewMode GetEffectiveViewMode()
        {
            // The stored ViewMode is not changed, so Theater comes back once the local player
            // finishes picking a card.
            if (ViewMode == ReplayViewMode.Theater && Config.AutoDockDuringCardPick.Value && RoundsCompat.IsLocalPlayerPickingCard())
            {
                return ReplayViewMode.PictureInPicture;
            }
            return ViewMode;
        }

        // ================= EVENT HOOKS =================

        public void NotifyDamage(HealthHandler target, Vector2 damage, Vector2 hitPos, Player attacker)
        {
            // Damage is ignored while disabled; otherwise the tracker records it, and
            // BuildKillMetadata later draws on that record.
            if (!Config.Enabled.Value) { return; }
            Combat?.RecordDamage(target, damage, hitPos, attacker);
        }

        public void NotifyPlayerDied(HealthHandler victimHandler)
        {
            if (!Config.Enabled.Value || victimHandler == null) { return; }

            var meta = Combat.BuildKillMetadata(victimHandler);
            bool shouldOpen = ShouldTriggerAutoOverlay(meta, RoundsCompat.GetPlayerFromHealthHandler(victimHandler), out ReplayViewMode desired);

            // A newer death replaces the queued one unless the queued kill decides the match, or
            // decides the round while the new one does not decide the match. For example, a
            // round-deciding kill queued first survives an ordinary kill that follows, but not a
            // match-deciding one.
            if (_pendingCapture && _pendingMeta != null)
            {
                if (_pendingMeta.IsMatchDecider || (_pendingMeta.IsRoundDecider && !meta.IsMatchDecider))
                {
                    return;
                }
            }

            _pendingMeta = meta;
            _pendingCapture = true;
            _pendingForceOpen = shouldOpen;
            _pendingDesiredMode = desired;
            // The tail delay is clamped to 0.2–1.25 seconds; a setting of 2 gives 1.25. Each
            // replacing death restarts the delay from its own time.
            _pendingCaptureTriggerTime = Time.unscaledTime + Mathf.Clamp(Config.PostKillTailSeconds.Value, 0.2f, 1.25f);
        }

        public void NotifyLifecycleEvent(string hookName)
        {
            switch (hookName)
            {
                case "GameStart":
                case "PointStart":
                case "BattleStart":
                    // GameStart resets the whole match and hides the overlay; PointStart and
                    // BattleStart take the same path as a fresh fight.
                    if (hookName == "GameStart")
                    {
                        Combat?.ResetMatch();
                        Recorder?.ClearLiveBuffer();
                        DismissOverlay();
                    }
                    else
                    {
                        OnNewFightStarted();
                    }
                    break;

                case "GameEnd":
                    // A GameEnd arriving while a kill waits for its tail upgrades that kill to the
                    // match decider, puts the badge first without adding it twice, and may force
                    // it open in Theater.
                    if (_pendingCapture && _pendingMeta != null)
                    {
                        _pendingMeta.IsMatchDecider = true;
                        if (!_pendingMeta.Badges.Contains("FINAL KILL"))
                        {
                            _pendingMeta.Badges.Insert(0, "FINAL KILL");
                        }

                        if (Config.Trigger.Value != TriggerMode.ManualOnly && Config.PreferTheaterOnRoundWin.Value)
                        {
                            _pendingForceOpen = true;
                            _pendingDesiredMode = ReplayViewMode.Theater;
                        }
                    }
                    break;
            }
        }

        private bool ShouldTriggerAutoOverlay(KillEventMetadata meta, Player victim, out ReplayViewMode mode)
        {
            // The mode is Theater for deciding kills when preferred, even when the method returns
            // false, so callers that store it get the same value.
            mode = ReplayViewMode.PictureInPicture;
            TriggerMode trig = Config.Trigger.Value;
            if (trig == TriggerMode.ManualOnly) { return false; }

            bool decider = meta.IsRoundDecider || meta.IsMatchDecider;
            if (decider && Config.PreferTheaterOnRoundWin.Value)
            {
                mode = ReplayViewMode.Theater;
            }

            switch (trig)
            {
                case TriggerMode.EveryKill: return true;
                case TriggerMode.FinalAndRoundEndsOnly: return decider;
                case TriggerMode.LocalPlayerDeathsOnly: return meta.IsLocalVictim;
                case TriggerMode.SmartAuto:
                default:
                    // Smart mode opens for deciding kills or the local player's death, and
                    // otherwise only once one team or none remains alive. The victim is not yet
                    // marked dead while the death prefix runs, so it is left out of the count.
                    if (decider || meta.IsLocalVictim) { return true; }
                    int teamsAlive = RoundsCompat.CountAliveTeams(victim);
                    return teamsAlive <= 1;
            }
        }

        // ================= PUBLIC ACTIONS & API =================

        public void ToggleLastKillCam()
        {
            // Reopening replays the stored clip from the start and keeps the current view and
            // speed modes.
            if (IsOverlayVisible)
            {
                DismissOverlay();
                return;
            }

            if (ActiveClip == null)
            {
                ShowToast("No KillCam clip recorded yet — press " + Config.InstantClipKey.Value.ToString() + " to clip live.", true);
                return;
            }

            PlaybackCursor = 0f;
            IsPaused = false;
            IsOverlayVisible = true;
            _lastReplayOpenedTime = Time.unscaledTime;
            Audio.PlayTriggerCue(Config);
        }

        public void CaptureInstantClipNow()
        {
            if (!Config.Enabled.Value)
            {
                ShowToast("KillCam is disabled in settings.", true);
                return;
            }

            // Capturing is refused while a GIF export is running.
            if (Exporter.IsExporting)
            {
                ShowToast("Wait for current GIF export to finish.", true);
                return;
            }

            // The impact time is set 0.35 seconds before now, and the victim name field holds the
            // local clock time of the clip.
            var meta = new KillEventMetadata
            {
                IsManualClip = true,
                KillerName = "HIGHLIGHT",
                VictimName = DateTime.Now.ToString("HH:mm:ss"),
                KillerColor = new Color(0.24f, 0.85f, 0.96f, 1f),
                VictimColor = new Color(0.85f, 0.9f, 0.96f, 1f),
                ImpactRealtime = Time.unscaledTime - 0.35f,
                CapturedUtc = DateTime.UtcNow
            };
            meta.Badges.Add("INSTANT CLIP");

            ReplayClip clip = Recorder.CaptureAndSwapClip(meta, meta.ImpactRealtime);
            if (clip == null)
            {
                ShowToast("Not enough footage buffered yet.", true);
                return;
            }

            ActiveClip = clip;
            PlaybackCursor = 0f;
            IsPaused = false;
            SpeedMode = PlaybackSpeedMode.Normal;
            // A live battle gets the smaller picture-in-picture view; between fights the clip
            // opens in Theater.
            ViewMode = RoundsCompat.IsBattleOngoing() ? ReplayViewMode.PictureInPicture : ReplayViewMode.Theater;
            IsOverlayVisible = true;
            _lastReplayOpenedTime = Time.unscaledTime;

            Audio.PlayShutterCue(Config);
            ShowToast("Captured instant highlight clip!");
        }

        /// <summary>
        /// The clip is kept, so the toggle key can reopen it; scrubbing is cleared so playback is
        /// not left frozen on reopen.
        /// </summary>
        public void DismissOverlay()
        {
            IsOverlayVisible = false;
            IsScrubbing = false;
        }

        public void TogglePause()
        {
            IsPaused = !IsPaused;
            // Resuming from the last frame restarts from frame 0 instead of pausing again at once.
            if (!IsPaused && ActiveClip != null && PlaybackCursor >= (ActiveClip.FrameCount - 1))
            {
                PlaybackCursor = 0f;
            }
        }

        public void RestartPlayback()
        {
            PlaybackCursor = 0f;
            IsPaused = false;
        }

        public void SetCursorNormalized(float t)
        {
            if (ActiveClip == null || ActiveClip.FrameCount <= 1) { return; }
            // t is clamped to 0–1 and mapped onto frame indexes: t = 0.5 on a 61-frame clip gives
            // cursor 30.
            PlaybackCursor = Mathf.Clamp01(t) * (ActiveClip.FrameCount - 1);
        }

        public void CycleSpeedMode()
        {
            // The cycle runs AutoRamp, Quarter, Half, Normal, then back to AutoRamp; any other
            // mode also goes to AutoRamp.
            switch (SpeedMode)
            {
                case PlaybackSpeedMode.AutoRamp: SpeedMode = PlaybackSpeedMode.Quarter; break;
                case PlaybackSpeedMode.Quarter: SpeedMode = PlaybackSpeedMode.Half; break;
                case PlaybackSpeedMode.Half: SpeedMode = PlaybackSpeedMode.Normal; break;
                default: SpeedMode = PlaybackSpeedMode.AutoRamp; break;
            }
        }

        public void ToggleViewMode()
        {
            ViewMode = ViewMode == ReplayViewMode.Theater ? ReplayViewMode.PictureInPicture : ReplayViewMode.Theater;
        }

        // ================= OUTPUT & SAVES =================

        public void StartGifExport()
        {
            if (ActiveClip == null)
            {
                ShowToast("No active clip to export.", true);
                return;
            }

            if (Exporter.IsExporting)
            {
                ShowToast("GIF export already in progress...");
                return;
            }

            Audio.PlayShutterCue(Config);
            ShowToast("Encoding animated GIF...");

            // The export runs as a coroutine on this component with the current speed mode, and
            // reports back through the success and failure callbacks.
            StartCoroutine(Exporter.ExportClipToGifCoroutine(
                ActiveClip,
                SpeedMode,
                (path, size) => {
                    float mb = size / (1024f * 1024f);
                    // Sizes of 1 MB or more show two decimals in MB; smaller ones show whole KB,
                    // so 512,000 bytes reads "500 KB".
                    string sizeLog = mb >= 1f ? $"{mb:0.00} MB" : $"{size / 1024f:0} KB";
                    ShowToast($"Saved GIF ({sizeLog}) — ready to share!", false, true);
                },
                (err) => {
                    ShowToast($"GIF export failed: {err}", true);
                }
            ));
        }

        public void SaveImpactSnapshotPng()
        {
            if (ActiveClip == null) { return; }

            // The fractional cursor is rounded to the nearest frame, so 12.6 saves frame 13.
            int idx = Mathf.RoundToInt(PlaybackCursor);
            if (Exporter.SaveCurrentFramePng(ActiveClip, idx, out string outPath, out string error))
            {
                Audio.PlayShutterCue(Config);
                ShowToast("Saved PNG frame to KillCam_Clips/", false, true);
            }
            else
            {
                ShowToast($"PNG save failed: {error}", true);
            }
        }

        public void ShowToast(string message, bool isError = false, bool offerFolder = false, float duration = 4.2f)
        {
            // A new toast replaces any toast still showing; the default lasts 4.2 seconds.
            ToastMessage = message;
            ToastIsError = isError;
            ToastOfferOpenFolder = offerFolder;
            ToastExpireTime = Time.unscaledTime + duration;
        }
    }
}
