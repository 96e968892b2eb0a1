/*
 * Draws the replay overlay with Unity's immediate-mode GUI on every OnGUI pass. It reads all
 * playback state from the bound controller and writes user actions back to it. OnGUI builds the
 * shared textures and styles on first use, then draws the replay window, the settings drawer and
 * the toast in that order, so each later element sits on top. The replay window stacks a header,
 * the video, an optional telemetry strip and a control row holding a draggable progress bar and
 * buttons, each sized differently for Theater and PiP. Styles are shared between these draw
 * methods, so any method that changes alignment or font size sets it again before use.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace KillCam
{
    /// <summary>
    /// A MonoBehaviour whose OnGUI runs for every GUI event while it is enabled. Apart from cached
    /// styles and textures it keeps no state, and reads everything else from the controller.
    /// </summary>
    public sealed class KillCamOverlayUI : MonoBehaviour
    {
        /// <summary>
        /// Set by Bind. While it is null, or its Config is null, OnGUI draws nothing.
        /// </summary>
        private KillCamController _ctrl;

        // Textures — cheap baked 1x1 / scanline overlays.
        private Texture2D _texPanelBg, _texHeaderBg, _texControlBg, _texWhite;
        private Texture2D _texBtnIdle, _texBtnHover, _texBtnActive, _texBtnAccent;
        private Texture2D _texScanlines, _texVignette;

        /// <summary>
        /// Styles are built from GUI.skin, which is only usable inside OnGUI, so they are created
        /// there on first draw.
        /// </summary>
        private GUIStyle _styleTitle, _styleSubtle, _styleNames, _styleBadge;
        private GUIStyle _styleBtn, _styleBtnAccent, _styleToast;
        private GUIStyle _styleSettingsLabel, _styleSettingsHeader;
        /// <summary>
        /// Set once the styles exist. EnsureStyles also checks three of the textures, so the whole
        /// set is rebuilt if they were destroyed.
        /// </summary>
        private bool _stylesBuilt;

        /// <summary>
        /// Must be called before anything can be drawn, because every piece of replay state comes
        /// from this controller.
        /// </summary>
        public void Bind(KillCamController controller) => _ctrl = controller;

        /// <summary>
        /// The textures use HideAndDontSave, so scene changes and unused-asset unloading never free
        /// them; they are released here instead.
        /// </summary>
        private void OnDestroy()
        {
            DestroyTex(ref _texPanelBg);
            DestroyTex(ref _texHeaderBg);
            DestroyTex(ref _texControlBg);
            DestroyTex(ref _texWhite);
            DestroyTex(ref _texBtnIdle);
            DestroyTex(ref _texBtnHover);
            DestroyTex(ref _texBtnActive);
            DestroyTex(ref _texBtnAccent);
            DestroyTex(ref _texScanlines);
            DestroyTex(ref _texVignette);
        }

        /// <summary>
        /// Takes the field by ref so it is nulled after destruction, which lets EnsureStyles see
        /// the gap and rebuild.
        /// </summary>
        private static void DestroyTex(ref Texture2D tex)
        {
            if (tex != null) { UnityEngine.Object.Destroy(tex); tex = null; }
        }

        private void EnsureStyles()
        {
            if (_stylesBuilt && _texPanelBg != null && _texBtnAccent != null && _texScanlines != null) return;
            _stylesBuilt = true;

            // Each solid texture is 1x1 and stretched by DrawTexture. _texWhite is tinted through
            // GUI.color to paint every flat bar, border, dot and badge.
            _texPanelBg = MakeSolid(new Color(0.06f, 0.07f, 0.10f, 0.94f));
            _texHeaderBg = MakeSolid(new Color(0.09f, 0.10f, 0.14f, 0.98f));
            _texControlBg = MakeSolid(new Color(0.05f, 0.06f, 0.08f, 0.96f));
            _texWhite = MakeSolid(Color.white);
            _texBtnIdle = MakeSolid(new Color(0.15f, 0.17f, 0.23f, 0.95f));
            _texBtnHover = MakeSolid(new Color(0.24f, 0.28f, 0.37f, 0.98f));
            _texBtnActive = MakeSolid(new Color(0.88f, 0.24f, 0.28f, 0.96f));
            _texBtnAccent = MakeSolid(new Color(0.84f, 0.22f, 0.26f, 0.96f));
            _texScanlines = BuildScanlinesTexture();
            _texVignette = BuildVignetteTexture();

            _styleTitle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, richText = true };
            _styleTitle.normal.textColor = Color.white;

            _styleSubtle = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleRight, richText = true };
            _styleSubtle.normal.textColor = new Color(0.75f, 0.80f, 0.88f, 0.95f);

            _styleNames = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, richText = true };
            _styleNames.normal.textColor = Color.white;

            _styleBadge = new GUIStyle(GUI.skin.label) { fontSize = 10, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 2, 2) };
            _styleBadge.normal.textColor = Color.white;

            _styleBtn = new GUIStyle(GUI.skin.button) { fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 2, 2), margin = new RectOffset(2, 2, 2, 2) };
            _styleBtn.normal.background = _texBtnIdle;
            _styleBtn.normal.textColor = new Color(0.92f, 0.95f, 1.0f, 1f);
            _styleBtn.hover.background = _texBtnHover;
            _styleBtn.hover.textColor = Color.white;
            _styleBtn.active.background = _texBtnActive;
            _styleBtn.active.textColor = Color.white;

            // Copy of the base button, so it keeps the hover and active looks and only the idle
            // background differs.
            _styleBtnAccent = new GUIStyle(_styleBtn);
            _styleBtnAccent.normal.background = _texBtnAccent;

            _styleToast = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, richText = true };
            _styleToast.normal.textColor = Color.white;

            _styleSettingsHeader = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            _styleSettingsHeader.normal.textColor = Color.white;

            _styleSettingsLabel = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleLeft };
            _styleSettingsLabel.normal.textColor = new Color(0.86f, 0.90f, 0.96f, 1f);
        }

        private void OnGUI()
        {
            if (_ctrl == null || _ctrl.Config == null) return;
            EnsureStyles();
            // A lower depth draws above OnGUI output from components with a higher depth, keeping
            // the overlay over other game GUI.
            GUI.depth = -200;

            // Skipped once the fade is nearly transparent, so a fading overlay stops drawing just
            // before its alpha reaches zero.
            if (_ctrl.OverlayFadeAlpha > 0.01f && _ctrl.ActiveClip != null)
                DrawKillCamFrame(_ctrl.ActiveClip);

            if (_ctrl.IsSettingsOpen)
                DrawSettingsDrawer();

            // Drawn last so a notice stays above the replay window and the drawer. It also appears
            // when no clip is active.
            DrawToastNotification();
        }

        // ------------------------------------------------------------------
        // Main KillCam window — respects the effective ViewMode (Theater / PiP).
        // ------------------------------------------------------------------

        private void DrawKillCamFrame(ReplayClip clip)
        {
            // Saved so the tints set below can be undone at the end and do not leak into the
            // drawer, the toast or other GUI.
            Color prevColor = GUI.color;
            float a = _ctrl.OverlayFadeAlpha;
            bool isTheater = _ctrl.GetEffectiveViewMode() == ReplayViewMode.Theater;

            float sw = Screen.width, sh = Screen.height;
            // Clamped to 1.0–2.5 so portrait or very wide captures still fit the layout. A
            // 1280x720 clip gives 1.78, and a 720x1280 clip is treated as 1.0. Max(1, Height)
            // avoids a division by zero.
            float clipAspect = Mathf.Clamp((float)clip.Width / Math.Max(1, clip.Height), 1.0f, 2.5f);

            float headerH = isTheater ? 34f : 26f;
            // The telemetry strip appears only in Theater mode, even when the setting is on.
            float footerH = _ctrl.Config.ShowTelemetryBar.Value && isTheater ? 26f : 0f;
            float controlH = isTheater ? 46f : 38f;
            float pad = isTheater ? 6f : 4f;

            float videoW;
            if (isTheater)
            {
                // Theater mode sizes the window relative to the screen.
                videoW = Mathf.Clamp(sw * 0.68f, 520f, 1180f);
                // Example for Theater on a 1920x1080 screen with a 1.78 clip: 1920×0.68 = 1305.6
                // is clamped to 1180. 1180/1.78 ≈ 664 is under the 756 height cap, so the video is
                // 1180x664. Had the height passed the cap, the width would shrink to keep the
                // aspect.
                float maxH = sh * 0.70f;
                if (videoW / clipAspect > maxH) videoW = maxH * clipAspect;
            }
            else
            {
                // PipScale is held to 0.2–0.45 of the screen width whatever the config stores. At
                // 0.3 on a 1920-wide screen the width is 576, inside the 290–640 range, which
                // gives a 324-high video under the 388.8 cap.
                float scale = Mathf.Clamp(_ctrl.Config.PipScale.Value, 0.2f, 0.45f);
                videoW = Mathf.Clamp(sw * scale, 290f, 640f);
                float maxH = sh * 0.36f;
                if (videoW / clipAspect > maxH) videoW = maxH * clipAspect;
            }
            float videoH = videoW / clipAspect;

            float totalW = videoW + pad * 2f;
            // Header, video, footer and controls stack vertically with one pad on each side. The
            // Theater example above totals 34+664+26+46+12 = 782 px.
            float totalH = headerH + videoH + footerH + controlH + pad * 2f;

            Rect win;
            if (isTheater)
            {
                // Dim the world around the theater window.
                GUI.color = new Color(0f, 0f, 0f, 0.48f * a);
                GUI.DrawTexture(new Rect(0, 0, sw, sh), _texWhite);

                win = new Rect((sw - totalW) * 0.5f, (sh - totalH) * 0.5f, totalW, totalH);
            }
            else
            {
                // PiP windows sit 16 px in from the chosen corner. Left corners fix x at 16, while
                // right corners subtract the window width from the screen width. The vertical
                // choice works the same way using the top corners.
                float x = (_ctrl.Config.Corner.Value == PipCorner.TopLeft || _ctrl.Config.Corner.Value == PipCorner.BottomLeft)
                    ? 16f
                    : sw - totalW - 16f;
                float y = (_ctrl.Config.Corner.Value == PipCorner.TopLeft || _ctrl.Config.Corner.Value == PipCorner.TopRight)
                    ? 16f
                    : sh - totalH - 16f;
                win = new Rect(x, y, totalW, totalH);
            }

            // Match-deciding kills use a fixed gold accent instead of the killer's colour. The
            // accent colours the border, the header stripe, the banner title and the progress
            // fill.
            Color accent = clip.Meta.IsMatchDecider ? new Color(1.0f, 0.78f, 0.18f, 1f) : clip.Meta.KillerColor;

            // Accent border
            GUI.color = new Color(accent.r, accent.g, accent.b, 0.92f * a);
            // The accent rectangle is 2 px larger on every side and the panel is drawn over it,
            // leaving a 2 px coloured frame.
            GUI.DrawTexture(new Rect(win.x - 2, win.y - 2, win.width + 4, win.height + 4), _texWhite);
            GUI.color = new Color(1f, 1f, 1f, a);
            GUI.DrawTexture(win, _texPanelBg);

            // Header
            Rect header = new Rect(win.x, win.y, win.width, headerH);
            GUI.DrawTexture(header, _texHeaderBg);
            GUI.color = new Color(accent.r, accent.g, accent.b, a);
            GUI.DrawTexture(new Rect(header.x, header.y, header.width, 3f), _texWhite);

            // The dot's alpha swings between 0.45 and 1.0, repeating about every 0.75 s. Unscaled
            // time keeps it pulsing when the game's time scale is slowed or stopped.
            float pulse = 0.45f + 0.55f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 4.2f));
            GUI.color = new Color(0.96f, 0.20f, 0.24f, pulse * a);
            float dot = isTheater ? 10f : 8f;
            GUI.DrawTexture(new Rect(header.x + 10f, header.y + (header.height - dot) * 0.5f + 1f, dot, dot), _texWhite);
            GUI.color = new Color(1f, 1f, 1f, a);

            // The title style is shared by both modes, so its font size is set on every draw.
            _styleTitle.fontSize = isTheater ? 13 : 11;
            float titleX = header.x + 26f;

            // The banner title uses the accent, which may be gold. killerNameHex keeps the
            // killer's own colour for the name itself.
            string accentHex = ColorUtility.ToHtmlStringRGB(accent);
            string killerNameHex = ColorUtility.ToHtmlStringRGB(clip.Meta.KillerColor);
            string victimHex = ColorUtility.ToHtmlStringRGB(clip.Meta.VictimColor);

            string eventString;
            // Cases are checked in order: manual clips, self-knockouts, hazard or ring-out, then a
            // plain killer ▸ victim line. A clip flagged both manual and self-kill shows the
            // manual form.
            if (clip.Meta.IsManualClip)
                eventString = $"<color=#{accentHex}>{clip.Meta.PrimaryBannerTitle}</color>  <color=#AAB4C4>// {clip.Meta.VictimName}</color>";
            else if (clip.Meta.IsSelfKill)
                eventString = $"<color=#{accentHex}>{clip.Meta.PrimaryBannerTitle}</color>  <color=#{victimHex}>{clip.Meta.VictimName}</color> <color=#9AA4B2>(SELF-KO)</color>";
            else if (clip.Meta.IsHazardOrRingOut)
                eventString = $"<color=#{accentHex}>{clip.Meta.PrimaryBannerTitle}</color>  <color=#{victimHex}>{clip.Meta.VictimName}</color> <color=#9AA4B2>RING-OUT</color>";
            else
                eventString = $"<color=#{accentHex}>{clip.Meta.PrimaryBannerTitle}</color>   <color=#{killerNameHex}>{clip.Meta.KillerName}</color> <color=#8A95A8>▸</color> <color=#{victimHex}>{clip.Meta.VictimName}</color>";

            // The width leaves 130 px at the right for the speed label and the close button.
            GUI.Label(new Rect(titleX, header.y + 1f, header.width - 130f, header.height), eventString, _styleTitle);

            bool nearImpact = clip.IsInImpactWindow(_ctrl.PlaybackCursor);
            // PAUSED overrides every other state. The red slow-mo text shows only in AutoRamp mode
            // while the cursor is inside the clip's impact window.
            string speedStr = _ctrl.IsPaused ? "PAUSED"
                : (nearImpact && _ctrl.SpeedMode == PlaybackSpeedMode.AutoRamp)
                    ? $"<color=#FF5555>SLOW-MO {_ctrl.CurrentEffectiveSpeed:0.00}x</color>"
                    : $"{_ctrl.CurrentEffectiveSpeed:0.00}x";
            GUI.Label(new Rect(header.xMax - 135f, header.y + 1f, 96f, header.height), speedStr, _styleSubtle);

            // The speed label ends 39 px from the right edge, so this 24 px close button fits
            // beside it.
            Rect closeRect = new Rect(header.xMax - 30f, header.y + 4f, 24f, header.height - 8f);
            if (GUI.Button(closeRect, "X", _styleBtn))
                _ctrl.DismissOverlay();

            // Video
            Rect videoRect = new Rect(win.x + pad, header.yMax + pad, videoW, videoH);
            // The fractional cursor is rounded to the nearest frame and clamped to the clip. A
            // cursor of 12.6 shows frame 13, and a cursor past the end shows the last frame.
            int fIdx = Mathf.Clamp(Mathf.RoundToInt(_ctrl.PlaybackCursor), 0, clip.FrameCount - 1);
            RenderTexture currentFrame = clip.Frames[fIdx];
            // A frame that is null or whose render texture is not created is skipped, leaving the
            // panel background visible.
            if (currentFrame != null && currentFrame.IsCreated())
            {
                GUI.color = new Color(1, 1, 1, a);
                GUI.DrawTexture(videoRect, currentFrame, ScaleMode.StretchToFill, false);
            }

            // This one setting controls both the scanline layer and the vignette layer.
            if (_ctrl.Config.ShowScanlines.Value)
            {
                GUI.color = new Color(1, 1, 1, 0.22f * a);
                GUI.DrawTexture(videoRect, _texScanlines, ScaleMode.StretchToFill, true);
                GUI.color = new Color(1, 1, 1, 0.45f * a);
                GUI.DrawTexture(videoRect, _texVignette, ScaleMode.StretchToFill, true);
            }

            // Thin red bars mark the top and bottom of the video while the impact window plays.
            // They are hidden while paused.
            if (nearImpact && !_ctrl.IsPaused)
            {
                GUI.color = new Color(1f, 0.22f, 0.24f, 0.4f * a);
                GUI.DrawTexture(new Rect(videoRect.x, videoRect.y, videoRect.width, 3f), _texWhite);
                GUI.DrawTexture(new Rect(videoRect.x, videoRect.yMax - 3f, videoRect.width, 3f), _texWhite);
            }

            DrawKillBadges(videoRect, clip, a, isTheater);

            GUI.color = new Color(1f, 1f, 1f, 0.65f * a);
            // _styleSubtle is shared with the header speed label, so its alignment changes only
            // for this label and is restored right after.
            _styleSubtle.alignment = TextAnchor.LowerRight;
            GUI.Label(new Rect(videoRect.xMax - 120f, videoRect.yMax - 22f, 112f, 18f), "KILLCAM", _styleSubtle);
            _styleSubtle.alignment = TextAnchor.MiddleRight;

            float after = videoRect.yMax + pad;

            // after tracks the next free y position and moves past the telemetry strip only when
            // the strip exists.
            if (footerH > 0f)
            {
                Rect footer = new Rect(win.x + pad, after, videoW, footerH);
                GUI.color = new Color(1f, 1f, 1f, a);
                GUI.DrawTexture(footer, _texHeaderBg);
                DrawTelemetryStrip(footer, clip);
                after = footer.yMax;
            }

            Rect controlRect = new Rect(win.x + pad, after, videoW, controlH);
            GUI.color = new Color(1f, 1f, 1f, a);
            GUI.DrawTexture(controlRect, _texControlBg);
            DrawScrubberAndControls(controlRect, clip, isTheater, accent);

            GUI.color = prevColor;
        }

        /// <summary>
        /// Badges are laid left to right along the top of the video. The loop stops at the first
        /// badge that would reach past 10 px from the right edge, so any later badge is dropped
        /// even if it is shorter.
        /// </summary>
        private void DrawKillBadges(Rect videoRect, ReplayClip clip, float alpha, bool isTheater)
        {
            if (clip.Meta.Badges == null || clip.Meta.Badges.Count == 0)
                return;

            float badgeH = isTheater ? 20f : 17f;
            float currentX = videoRect.x + 8f;
            float badgeY = videoRect.y + 8f;
            _styleBadge.fontSize = isTheater ? 10 : 9;

            foreach (string badge in clip.Meta.Badges)
            {
                // The width is estimated from character count, not measured text. In Theater
                // "CLUTCH" gets 6×7.6+14 = 59.6 px, and every badge gets at least 54 px.
                float badgeW = Mathf.Max(54f, badge.Length * (isTheater ? 7.6f : 6.6f) + 14f);
                if (currentX + badgeW > videoRect.xMax - 10f)
                    break;

                Color c = GetBadgeColor(badge);
                // Badge fills use 90% of the current fade alpha, with white text drawn on top.
                GUI.color = new Color(c.r, c.g, c.b, 0.9f * alpha);
                GUI.DrawTexture(new Rect(currentX, badgeY, badgeW, badgeH), _texWhite);
                GUI.color = new Color(1f, 1f, 1f, alpha);
                GUI.Label(new Rect(currentX, badgeY, badgeW, badgeH), badge, _styleBadge);
                currentX += badgeW + 5f;
            }
        }

        /// <summary>
        /// Only exact, case-sensitive string matches get a colour; any other text gets the default
        /// slate colour.
        /// </summary>
        private static Color GetBadgeColor(string badge)
        {
            switch (badge)
            {
                case "FINAL KILL":
                    return new Color(0.88f, 0.62f, 0.10f, 1f);
                case "ROUND DECIDER":
                    return new Color(0.84f, 0.24f, 0.24f, 1f);
                case "OVERKILL":
                    return new Color(0.76f, 0.16f, 0.56f, 1f);
                case "LONGSHOT":
                    return new Color(0.16f, 0.58f, 0.86f, 1f);
                case "CLUTCH":
                    return new Color(0.18f, 0.68f, 0.42f, 1f);
                case "REVENGE":
                    return new Color(0.82f, 0.36f, 0.14f, 1f);
                case "INSTANT CLIP":
                    return new Color(0.12f, 0.60f, 0.72f, 1f);
                default:
                    return new Color(0.30f, 0.34f, 0.44f, 1f);
            }
        }

        /// <summary>
        /// Builds one rich-text line. Each field is appended only when its condition holds, so
        /// fields that don't apply are left out instead of shown as zero.
        /// </summary>
        private void DrawTelemetryStrip(Rect rect, ReplayClip clip)
        {
            KillEventMetadata meta = clip.Meta;
            string line = "";
            if (!meta.IsManualClip)
            {
                // Damage shows only above 0.5, rounded to a whole number.
                if (meta.LethalDamage > 0.5f)
                    line += $"<color=#FF7878>DMG</color> <b>{meta.LethalDamage:0}</b>   ";
                // Distance and killer health are left out for self-knockouts and ring-outs. A
                // health fraction of 0.374 shows as 37%.
                if (meta.DistanceMeters > 0.2f && !meta.IsSelfKill && !meta.IsHazardOrRingOut)
                    line += $"<color=#6CC4FF>DIST</color> <b>{meta.DistanceMeters:0.0}m</b>   ";
                if (!meta.IsSelfKill && !meta.IsHazardOrRingOut)
                    line += $"<color=#6EE7A0>KILLER HP</color> <b>{Mathf.RoundToInt(meta.KillerHealthFraction * 100f)}%</b>   ";
                if (!string.IsNullOrEmpty(meta.KillerLatestCard))
                    line += $"<color=#F8C555>LAST CARD</color> <b>" + meta.KillerLatestCard + "</b>";
            }
            else
            {
                // Manual clips replace the kill fields with the frame count, the capture rate and
                // the configured GIF key.
                line = $"<color=#6CC4FF>CLIP</color> {clip.FrameCount} frames @ {clip.CaptureFps:0} fps   <color=#9AA4B2>Press {_ctrl.Config.SaveGifKey.Value} to export GIF</color>";
            }

            _styleNames.fontSize = 11;
            GUI.Label(new Rect(rect.x + 8f, rect.y, rect.width - 16f, rect.height), line, _styleNames);
        }

        /// <summary>
        /// Draws the progress bar from back to front: track, impact hot zone, progress fill, impact
        /// marker, then thumb. It then handles mouse input on the bar and lays out the button row.
        /// </summary>
        private void DrawScrubberAndControls(Rect controlRect, ReplayClip clip, bool isTheater, Color accent)
        {
            float scrubberH = 10f;
            Rect scrubRect = new Rect(controlRect.x + 8f, controlRect.y + 5f, controlRect.width - 16f, scrubberH);
            // The hit area reaches 4 px above and below the 10 px bar, making the bar easier to
            // grab.
            Rect scrubHitArea = new Rect(scrubRect.x, scrubRect.y - 4f, scrubRect.width, scrubberH + 8f);
            // The bar and the buttons fade with the rest of the window.
            float a = _ctrl.OverlayFadeAlpha;

            GUI.color = new Color(0.18f, 0.21f, 0.28f, 0.95f * a);
            GUI.DrawTexture(scrubRect, _texWhite);

            if (!clip.Meta.IsManualClip && clip.FrameCount > 1)
            {
                float impactNorm = clip.NormalizedImpactPosition;
                // The hot zone's half-width is 0.45 s as a fraction of the clip length, clamped to
                // 0.04–0.2. A 6 s clip (180 frames at 30 fps) gives 0.075. Clips shorter than 1 s
                // use 1 s in the divisor.
                float safeRadius = Mathf.Clamp(0.45f / Math.Max(1f, (clip.FrameCount / clip.CaptureFps)), 0.04f, 0.2f);
                float hotStart = Mathf.Clamp01(impactNorm - safeRadius);
                // The zone reaches less far after the impact than before it. With the impact at
                // 0.7 and a radius of 0.075 it spans 0.625 to about 0.749.
                float hotEnd = Mathf.Clamp01(impactNorm + safeRadius * 0.65f);

                GUI.color = new Color(0.95f, 0.24f, 0.28f, 0.35f * a);
                GUI.DrawTexture(new Rect(scrubRect.x + scrubRect.width * hotStart, scrubRect.y, scrubRect.width * (hotEnd - hotStart), scrubberH), _texWhite);
            }

            // Maps the frame cursor to 0–1 over the last frame index, so cursor 45 in a 91-frame
            // clip gives 0.5. A single-frame clip stays at 0, avoiding a division by zero.
            float normCursor = clip.FrameCount <= 1 ? 0f : Mathf.Clamp01(_ctrl.PlaybackCursor / (clip.FrameCount - 1));

            GUI.color = new Color(accent.r, accent.g, accent.b, a);
            GUI.DrawTexture(new Rect(scrubRect.x, scrubRect.y, scrubRect.width * normCursor, scrubberH), _texWhite);

            if (!clip.Meta.IsManualClip)
            {
                float impactPx = scrubRect.x + scrubRect.width * clip.NormalizedImpactPosition;
                GUI.color = new Color(1f, 0.25f, 0.25f, a);
                GUI.DrawTexture(new Rect(impactPx - 1.5f, scrubRect.y - 2, 3f, scrubberH + 4f), _texWhite);
            }

            float thumbX = scrubRect.x + scrubRect.width * normCursor;
            GUI.color = new Color(1f, 1f, 1f, a);
            GUI.DrawTexture(new Rect(thumbX - 2f, scrubRect.y - 2f, 4f, scrubberH + 4f), _texWhite);

            // A left press inside the hit area starts scrubbing and jumps the cursor there. Drags
            // then follow the mouse anywhere on screen until release. Each handled event is
            // consumed so other controls don't also act on it.
            Event e = Event.current;
            if (e != null)
            {
                if (e.type == EventType.MouseDown && e.button == 0 && scrubHitArea.Contains(e.mousePosition))
                {
                    _ctrl.IsScrubbing = true;
                    // The value can fall below 0 or above 1 when the mouse is beyond the ends of
                    // the bar.
                    _ctrl.SetCursorNormalized((e.mousePosition.x - scrubRect.x) / scrubRect.width);
                    e.Use();
                }
                else if (e.type == EventType.MouseDrag && _ctrl.IsScrubbing)
                {
                    _ctrl.SetCursorNormalized((e.mousePosition.x - scrubRect.x) / scrubRect.width);
                    e.Use();
                }
                else if (e.type == EventType.MouseUp && _ctrl.IsScrubbing)
                {
                    _ctrl.IsScrubbing = false;
                    e.Use();
                }
            }
            GUI.color = new Color(1f, 1f, 1f, a);

            // ------- Buttons -------
            float rowY = scrubRect.yMax + 4f;
            // The row fills what remains of the control area below the bar, with a 20 px minimum.
            // Theater gives 46−22 = 24 px, and PiP's 38−22 = 16 is raised to 20.
            float rowH = Mathf.Max(20f, controlRect.yMax - rowY - 3f);
            // The left-hand buttons advance cursorX rightward. After them cursorX restarts at the
            // right edge and steps leftward.
            float cursorX = controlRect.x + 8f;

            _styleBtn.fontSize = isTheater ? 11 : 10;

            // Play/Pause
            float playW = isTheater ? 58f : 44f;
            if (GUI.Button(new Rect(cursorX, rowY, playW, rowH), _ctrl.IsPaused ? "PLAY" : "PAUSE", _styleBtn))
                _ctrl.TogglePause();
            cursorX += playW + 4f;

            // Speed preset
            float speedW = isTheater ? 82f : 56f;
            string speedLabel = FormatSpeedButton(_ctrl.SpeedMode, isTheater);
            if (GUI.Button(new Rect(cursorX, rowY, speedW, rowH), speedLabel, _styleBtn))
                _ctrl.CycleSpeedMode();
            cursorX += speedW + 4f;

            // View mode toggle (PiP <-> Expand)
            float viewW = isTheater ? 66f : 54f;
            if (GUI.Button(new Rect(cursorX, rowY, viewW, rowH), isTheater ? "PiP" : "EXPAND", _styleBtn))
                _ctrl.ToggleViewMode();
            // At PiP's 290 px minimum width the left group ends 170 px in and the GIF button
            // starts 112 px from the right, leaving an 8 px gap between them.
            cursorX = controlRect.xMax - 8f;

            // Right-aligned: OPT, PNG (Theater only), GIF.
            float optW = isTheater ? 34f : 28f;
            cursorX -= optW;
            if (GUI.Button(new Rect(cursorX, rowY, optW, rowH), "OPT", _styleBtn))
                _ctrl.IsSettingsOpen = !_ctrl.IsSettingsOpen;
            cursorX -= 4f;

            // The impact PNG button exists only in Theater mode.
            if (isTheater)
            {
                float snapW = 46f;
                cursorX -= snapW;
                if (GUI.Button(new Rect(cursorX, rowY, snapW, rowH), "PNG", _styleBtn))
                    _ctrl.SaveImpactSnapshotPng();
                cursorX -= 4f;
            }

            float gifW = isTheater ? 92f : 72f;
            cursorX -= gifW;
            // During an export the label shows progress, so 0.42 reads as "GIF 42%".
            string gifLabel = _ctrl.Exporter.IsExporting ? $"GIF {Mathf.RoundToInt(_ctrl.Exporter.Progress * 100f)}%" : (isTheater ? "SAVE GIF" : "GIF");
            // The button is still drawn and clickable during an export, but the IsExporting check
            // after it makes such a click do nothing.
            if (GUI.Button(new Rect(cursorX, rowY, gifW, rowH), gifLabel, _styleBtnAccent) && !_ctrl.Exporter.IsExporting)
                _ctrl.StartGifExport();
        }

        /// <summary>
        /// wide is true in Theater mode, where AutoRamp gets its longer label. Any other mode shows
        /// 1.00x.
        /// </summary>
        private static string FormatSpeedButton(PlaybackSpeedMode mode, bool wide)
        {
            switch (mode)
            {
                case PlaybackSpeedMode.AutoRamp: return wide ? "AUTO RAMP" : "RAMP";
                case PlaybackSpeedMode.Quarter: return "0.25x";
                case PlaybackSpeedMode.Half: return "0.50x";
                default: return "1.00x";
            }
        }

        // ------------------------------------------------------------------
        // Toast
        // ------------------------------------------------------------------

        private void DrawToastNotification()
        {
            // Nothing is drawn when there is no message or the message has expired.
            if (string.IsNullOrEmpty(_ctrl.ToastMessage) || Time.unscaledTime > _ctrl.ToastExpireTime)
                return;

            // Opacity stays full until the last 0.4 s before expiry, then falls linearly; with 0.2
            // s left it is 0.5.
            float a = Mathf.Clamp01((_ctrl.ToastExpireTime - Time.unscaledTime) * 2.5f);
            // The wider box makes room for the folder button, and the message area is narrowed by
            // 110 px to stay clear of it.
            float w = _ctrl.ToastOfferOpenFolder ? 420f : 330f;
            float h = 36f;
            Rect t = new Rect((Screen.width - w) * 0.5f, 18f, w, h);

            Color prev = GUI.color;
            // The left edge bar is red for errors and green otherwise.
            Color bar = _ctrl.ToastIsError ? new Color(0.92f, 0.25f, 0.25f, a) : new Color(0.22f, 0.82f, 0.55f, a);
            GUI.color = new Color(1f, 1f, 1f, a);
            GUI.DrawTexture(t, _texPanelBg);
            GUI.color = bar;
            GUI.DrawTexture(new Rect(t.x, t.y, 4f, t.height), _texWhite);
            GUI.color = new Color(1f, 1f, 1f, a);

            float msgW = _ctrl.ToastOfferOpenFolder ? t.width - 110f : t.width - 20f;
            GUI.Label(new Rect(t.x + 12f, t.y, msgW, t.height), _ctrl.ToastMessage, _styleToast);
            if (_ctrl.ToastOfferOpenFolder)
            {
                // Shown only when the controller asks for it; a click opens the clips folder
                // through the exporter.
                if (GUI.Button(new Rect(t.xMax - 94f, t.y + 6f, 86f, 24f), "OPEN FOLDER", _styleBtn))
                    _ctrl.Exporter.OpenClipsFolder();
            }
            GUI.color = prev;
        }

        // ------------------------------------------------------------------
        // Settings drawer
        // ------------------------------------------------------------------

        private void DrawSettingsDrawer()
        {
            KillCamConfig cfg = _ctrl.Config;
            // A fixed 360x445 window centred on the screen. Rows start 44 px down: eleven 26 px
            // rows, the slider row, the button row and the hotkey line end about 412 px down,
            // inside the window.
            Rect win = new Rect((Screen.width - 360f) * 0.5f, (Screen.height - 445f) * 0.5f, 360f, 445f);

            GUI.color = new Color(0.24f, 0.67f, 1f, 0.95f);
            GUI.DrawTexture(new Rect(win.x - 2, win.y - 2, win.width + 4, win.height + 4), _texWhite);
            GUI.color = Color.white;
            GUI.DrawTexture(win, _texPanelBg);
            GUI.DrawTexture(new Rect(win.x, win.y, win.width, 34f), _texHeaderBg);
            GUI.Label(new Rect(win.x + 12, win.y + 4, 260, 26), "KILLCAM SETTINGS  (F7)", _styleSettingsHeader);

            if (GUI.Button(new Rect(win.xMax - 32, win.y + 6, 24, 22), "X", _styleBtn))
                _ctrl.IsSettingsOpen = false;

            float x0 = win.x + 14f, y = win.y + 44f;
            float rowH = 26f, labelW = 185f;
            // Controls fill the space to the right of the 185 px labels, keeping a 14 px right
            // margin: 360−185−28 = 147 px wide.
            float ctrlX = x0 + labelW, ctrlW = win.width - labelW - 28f;

            DrawToggleRow("Enable KillCam", cfg.Enabled, x0, ref y, labelW, ctrlX, ctrlW, rowH);
            DrawEnumCycleRow("Trigger Mode", cfg.Trigger, x0, ref y, labelW, ctrlX, ctrlW, rowH);

            // Quality and clip length are the only rows followed by a call asking the recorder to
            // reapply its settings.
            if (DrawEnumCycleRow("Recording Quality", cfg.Quality, x0, ref y, labelW, ctrlX, ctrlW, rowH))
                _ctrl.Recorder.ApplySettingsIfChanged();

            DrawEnumCycleRow("Default Speed", cfg.DefaultSpeed, x0, ref y, labelW, ctrlX, ctrlW, rowH);
            DrawEnumCycleRow("PiP Corner", cfg.Corner, x0, ref y, labelW, ctrlX, ctrlW, rowH);
            DrawToggleRow("Theater on Round Win", cfg.PreferTheaterOnRoundWin, x0, ref y, labelW, ctrlX, ctrlW, rowH);
            DrawToggleRow("Auto-Dock on Card Pick", cfg.AutoDockDuringCardPick, x0, ref y, labelW, ctrlX, ctrlW, rowH);
            DrawToggleRow("Auto-Hide Next Fight", cfg.AutoHideOnNextFight, x0, ref y, labelW, ctrlX, ctrlW, rowH);
            DrawToggleRow("Loop Replay", cfg.LoopReplay, x0, ref y, labelW, ctrlX, ctrlW, rowH);
            DrawToggleRow("Telemetry Bar", cfg.ShowTelemetryBar, x0, ref y, labelW, ctrlX, ctrlW, rowH);
            DrawToggleRow("Audio Cues", cfg.EnableAudioCues, x0, ref y, labelW, ctrlX, ctrlW, rowH);

            GUI.Label(new Rect(x0, y, labelW, rowH), $"Clip Length ({cfg.ClipDurationSeconds.Value:0.0}s)", _styleSettingsLabel);
            float newDur = GUI.HorizontalSlider(new Rect(ctrlX, y + 7f, ctrlW, 14f), cfg.ClipDurationSeconds.Value, 2.0f, 6.0f);
            // Snaps to 0.5 s steps, so a slider value of 3.3 becomes round(6.6)/2 = 3.5.
            newDur = Mathf.Round(newDur * 2f) * 0.5f;
            // Writing only when the snapped value moves keeps the config and the recorder from
            // being updated on every GUI event.
            if (Mathf.Abs(newDur - cfg.ClipDurationSeconds.Value) > 0.01f)
            {
                cfg.ClipDurationSeconds.Value = newDur;
                _ctrl.Recorder.ApplySettingsIfChanged();
            }
            y += rowH + 4f;

            // Three equal buttons with 4 px gaps: (360−36)/3 = 108 px each, spanning 332 px from
            // the 14 px left margin.
            float btnW = (win.width - 36f) / 3f;
            if (GUI.Button(new Rect(x0, y, btnW, 26f), "REPLAY (F9)", _styleBtn))
                _ctrl.ToggleLastKillCam();
            if (GUI.Button(new Rect(x0 + (btnW + 4f), y, btnW, 26f), "CLIP (F10)", _styleBtn))
                _ctrl.CaptureInstantClipNow();
            if (GUI.Button(new Rect(x0 + ((btnW + 4f) * 2f), y, btnW, 26f), "OPEN CLIPS", _styleBtn))
                _ctrl.Exporter.OpenClipsFolder();
            y += 32f;

            // Centred only for this line, then restored for the header speed label, which uses the
            // same style.
            _styleSubtle.alignment = TextAnchor.MiddleCenter;
            GUI.Label(new Rect(win.x + 8f, y, win.width - 16f, 20f),
                "Hotkeys: F9 Replay  |  F10 Clip  |  F8 Save GIF  |  F7 Settings", _styleSubtle);
            _styleSubtle.alignment = TextAnchor.MiddleRight;
        }

        /// <summary>
        /// Flips the setting on a click and moves y down one row. The ON state uses the accent
        /// button style.
        /// </summary>
        private void DrawToggleRow(string label, ConfigEntry<bool> entry, float x, ref float y,
            float labelW, float ctrlX, float ctrlW, float rowH)
        {
            GUI.Label(new Rect(x, y, labelW, rowH), label, _styleSettingsLabel);
            if (GUI.Button(new Rect(ctrlX, y + 2, ctrlW, rowH - 4), entry.Value ? "ON" : "OFF", entry.Value ? _styleBtnAccent : _styleBtn))
                entry.Value = !entry.Value;
            y += rowH;
        }

        /// <summary>
        /// Moves to the next enum value on a click, wrapping from the last value to the first, and
        /// returns true only on the GUI pass where the value changed. If the current value is not
        /// in the list, IndexOf gives −1 and the cycle lands on the first value.
        /// </summary>
        private bool DrawEnumCycleRow<T>(string label, ConfigEntry<T> entry, float x, ref float y,
            float labelW, float ctrlX, float ctrlW, float rowH) where T : struct, Enum
        {
            bool changed = false;
            GUI.Label(new Rect(x, y, labelW, rowH), label, _styleSettingsLabel);
            if (GUI.Button(new Rect(ctrlX, y + 2, ctrlW, rowH - 4), entry.Value.ToString(), _styleBtn))
            {
                T[] vals = (T[])Enum.GetValues(typeof(T));
                int idx = Array.IndexOf(vals, entry.Value);
                entry.Value = vals[(idx + 1) % vals.Length];
                changed = true;
            }
            y += rowH;
            return changed;
        }

        // ------------------------------------------------------------------
        // Texture factories — built once, destroyed with the component.
        // ------------------------------------------------------------------

        private static Texture2D MakeSolid(Color c)
        {
            // No mipmaps. HideAndDontSave keeps the texture out of the scene and out of asset
            // unloading, so it lives until OnDestroy frees it.
            var t = new Texture2D(1, 1, TextureFormat.ARGB32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        // Subtle 4-row scanline texture, stretched over the video rect.
        private static Texture2D BuildScanlinesTexture()
        {
            // Row 0 is 35% black and rows 1–3 are clear. Point filtering keeps the band edges hard
            // instead of blending them.
            var tex = new Texture2D(2, 4, TextureFormat.ARGB32, false);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Point;
            tex.hideFlags = HideFlags.HideAndDontSave;
            Color soft = new Color(0f, 0f, 0f, 0.35f);
            Color clear = new Color(0f, 0f, 0f, 0f);
            for (int x = 0; x < 2; x++)
            {
                tex.SetPixel(x, 0, soft);
                tex.SetPixel(x, 1, clear);
                tex.SetPixel(x, 2, clear);
                tex.SetPixel(x, 3, clear);
            }
            tex.Apply();
            return tex;
        }

        // Cheap radial vignette overlay — darkens the corners of the replay frame.
        private static Texture2D BuildVignetteTexture()
        {
            // Each pixel's alpha grows with its distance from the centre in −1..1 coordinates.
            // Pixels stay clear out to 0.72, then follow a squared ramp. An edge midpoint
            // (distance 1) gets about 0.16, and a corner (distance 1.41, clamped to 1) gets 0.85.
            const int size = 64;
            var tex = new Texture2D(size, size, TextureFormat.ARGB32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            // Bilinear filtering smooths the 64 px gradient when it is stretched over a large
            // video rect.
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;
            for (int y = 0; y < size; y++)
            {
                float ny = (y / (float)(size - 1)) * 2f - 1f;
                for (int x = 0; x < size; x++)
                {
                    float nx = (x / (float)(size - 1)) * 2f - 1f;
                    float d = Mathf.Sqrt(nx * nx + ny * ny);
                    float a = Mathf.Clamp01((d - 0.72f) / 0.65f);
                    tex.SetPixel(x, y, new Color(0f, 0f, 0f, a * a * 0.85f));
                }
            }
            tex.Apply();
            return tex;
        }
    }
}
