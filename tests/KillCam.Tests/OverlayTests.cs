/*
 * Drives the replay overlay and the settings drawer through the host's key, click and drag
 * commands, and checks each result in the screen's control list and in the saved config.
 * Coordinates come from the listed rects, so a layout change breaks the asserts.
 */
namespace KillCam.Tests;

public class OverlayTests
{
    /// <summary>
    /// Returns the last word of the single screen line naming a KillCam_Slot_ texture, which is the
    /// frame the player shows. Single throws if there is no such line or more than one.
    /// </summary>
    private static string VideoFrame(HostSession host) => host.Screen.Single(l => l.Contains("KillCam_Slot_")).Split(' ').Last();

    [Fact]
    public void HotkeysWithoutAClipAnswerWithToasts()
    {
        using var host = new HostSession();
        host.Do("key F9", "frames 1");
        Assert.Contains("No KillCam clip recorded yet — press F10 to clip live.", host.ScreenText);
        host.Do("key F8", "frames 1");
        Assert.Contains("No KillCam clip captured yet.", host.ScreenText);
        host.Do("key F10", "frames 1");
        Assert.Contains("Not enough footage buffered yet.", host.ScreenText);
    }

    [Fact]
    public void ReplayWindowControlsDriveThePlayback()
    {
        using var host = new HostSession();
        host.Do("frames 30", "start", "battle", "frames 120", "hit 1 2 100", "frames 40");
        // Closes the replay that the hit opened, so that F9 opens it again from its first slot.
        host.Do(host.ClickOn("X"), "frames 10");
        Assert.DoesNotContain("KILLCAM", host.ScreenText);
        host.Do("key F9", "frames 1");
        Assert.Equal("KillCam_Slot_0", VideoFrame(host));

        host.Do("frames 20", host.ClickOn("PAUSE"), "frames 1");
        string held = VideoFrame(host);
        host.Do("frames 30");
        // While paused, thirty more frames leave the shown slot unchanged.
        Assert.Equal(held, VideoFrame(host));
        Assert.Contains("Label (1129, 17, 96, 26) PAUSED", host.Screen);
        Assert.Contains("Button (884, 285, 44, 20) PLAY", host.Screen);

        foreach (string next in new[] { "0.25x", "0.50x", "1.00x", "RAMP" })
        {
            // The prefix "Button (932, 285, 56, 20) " is 26 characters long, so Substring(26)
            // yields the speed button's current label to click. Each click must move the label one
            // step along the cycle, ending on RAMP.
            string current = host.Screen.Single(l => l.StartsWith("Button (932, 285, 56, 20)")).Substring(26);
            host.Do(host.ClickOn(current), "frames 1");
            Assert.Contains($"Button (932, 285, 56, 20) {next}", host.Screen);
        }

        host.Do(host.ClickOn("EXPAND"), "frames 1");
        Assert.Contains("Button (274.8, 636.8, 82, 24) AUTO RAMP", host.Screen);
        host.Do(host.ClickOn("PiP"), "frames 1");
        Assert.Contains("Button (992, 285, 54, 20) EXPAND", host.Screen);

        Assert.Contains("Texture (884, 271, 368, 10) ", host.Screen);
        // Drags to the middle of the 368-wide track at 884, which is 884 + 184 = 1068. The 4-wide
        // handle is then drawn centred there, at 1066.
        host.Do(FormattableString.Invariant($"drag 890 276 {884 + 368 / 2} 276"), "frames 1");
        Assert.Contains("Texture (1066, 269, 4, 14) ", host.Screen);

        host.Do(host.ClickOn("OPT"), "frames 1");
        Assert.Contains("KILLCAM SETTINGS  (F7)", host.ScreenText);
    }

    [Fact]
    public void SettingsDrawerChangesAreSavedAndReachTheRecorder()
    {
        using var host = new HostSession();
        // Label rects are 26 high, so the click lands 13 down, mid-row, and 260 right of the
        // label, on that row's control.
        string Row(string label)
        {
            (float x, float y, _, _) = host.RectOf(label, "Label");
            return FormattableString.Invariant($"click {x + 260} {y + 13}");
        }
        string Cfg() => File.ReadAllText(host.ConfigPath);

        host.Do("frames 30", "key F7", "frames 1");
        host.Do(host.ClickOn("REPLAY (F9)"), "frames 1");
        Assert.Contains("No KillCam clip recorded yet — press F10 to clip live.", host.ScreenText);

        // Each click must both change the button and be written to the config at once, with no
        // save step in between.
        host.Do(Row("Loop Replay"), "frames 1");
        Assert.Contains("Button (659, 391.5, 147, 22) OFF", host.Screen);
        Assert.Contains("LoopReplay = false\n", Cfg());
        host.Do(Row("Trigger Mode"), "frames 1");
        Assert.Contains("TriggerMode = FinalAndRoundEndsOnly\n", Cfg());
        host.Do(Row("Recording Quality"), "frames 1", Row("Recording Quality"), "frames 1");
        Assert.Contains("Button (659, 235.5, 147, 22) HighDef", host.Screen);
        Assert.Contains("QualityPreset = HighDef\n", Cfg());

        (float x, float y, float w, float h) = host.RectOf("3.5", "Slider");
        // Dragging left by 0.3 of the slider's width moves the clip length from 3.5 down to 2.5.
        float from = x + w * 0.375f, to = x + w * 0.075f;
        host.Do(FormattableString.Invariant($"drag {from} {y + 7} {to} {y + 7}"), "frames 1");
        Assert.Contains("Label (474, 467.5, 185, 26) Clip Length (2.5s)", host.Screen);
        Assert.Contains("ClipDurationSeconds = 2.5\n", Cfg());

        host.Do("frames 200", host.ClickOn("CLIP (F10)"), "frames 2");
        // A 2.5 s clip at 30 fps is 75 frames, which shows that both the new length and the
        // HighDef rate reached the recorder.
        Assert.Contains("CLIP 75 frames @ 30 fps   Press F8 to export GIF", host.ScreenText);
        host.Do(host.ClickOn("OPEN CLIPS"), "frames 1");
        // The opener is a child process found through the stubs folder on PATH, and its line can
        // arrive late, so frames run until it appears.
        Assert.True(host.WaitFor("[xdg-open] " + host.ClipsDir));
        host.Do(host.ClickOn("X"), "frames 1");
        Assert.DoesNotContain("KILLCAM SETTINGS  (F7)", host.ScreenText);
        host.Do("key F7", "frames 1");
        Assert.Contains("KILLCAM SETTINGS  (F7)", host.ScreenText);
    }
}
