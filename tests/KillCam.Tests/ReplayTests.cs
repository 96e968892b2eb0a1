/*
 * Checks recording, kill-triggered replays, badges and trigger modes by running the host with game
 * commands and matching its screen and log. The last test builds a ReplayClip directly and checks
 * its speed curve without a host.
 */
using KillCam;
using UnityEngine;

namespace KillCam.Tests;

public class ReplayTests
{
    /// <summary>
    /// Joins the screen lines that begin with the given kind, so a single Contains can search every
    /// control of that kind.
    /// </summary>
    private static string Lines(string[] screen, string kind) => string.Join("\n", screen.Where(l => l.StartsWith(kind)));

    [Fact]
    public void RecordingFillsTheRingFromTheGameCamera()
    {
        using var host = new HostSession();
        host.Do("frames 300", "key F10", "frames 1");
        Assert.Contains("Label (212.8, 591.8, 854.4, 26) CLIP 84 frames @ 20 fps   Press F8 to export GIF", host.Screen);
        Assert.Contains(host.Screen, l => l.StartsWith("Texture (204.8, 96.2, 870.4, 489.6) KillCam_Slot_"));
    }

    [Fact]
    public void RecordingStopsUnderTheEscapeMenuOrWhenDisabledAndFollowsANewCamera()
    {
        using (var host = new HostSession())
        {
            // Esc is pressed before the battle, so nothing is buffered under the menu and F10
            // finds too little footage. After the menu closes and the scene changes, sixty frames
            // are enough for a clip.
            host.Do("frames 30", "esc", "battle", "frames 120", "key F10", "frames 1");
            Assert.Contains("Not enough footage buffered yet.", host.ScreenText);
            host.Do("esc", "scene Arena", "frames 60", "key F10", "frames 1");
            Assert.Contains("Captured instant highlight clip!", host.ScreenText);
        }

        using var disabled = new HostSession(config: "[1. General]\nEnabled = false\n");
        disabled.Do("frames 30", "battle", "frames 120", "key F7", "frames 1");
        // Nothing was buffered during the 120 disabled frames. Turning the plugin on right before
        // F10 therefore still leaves too little footage.
        disabled.Do(disabled.ClickOn("OFF"), "frames 1", "key F10", "frames 1");
        Assert.Contains("Not enough footage buffered yet.", disabled.ScreenText);
    }

    [Fact]
    public void AKnockoutOpensItsReplayInTheCornerAfterTheTail()
    {
        using var host = new HostSession();
        host.Do("start", "battle", "frames 120", "hit 1 2 60", "frames 30", "hit 1 2 60", "frames 30");
        // Right after the knockout no trigger sound has played yet; the replay only opens once
        // thirty more frames have run.
        Assert.DoesNotContain("KillCam_Trigger", host.Log);
        host.Do("frames 30");
        Assert.Contains("[Audio] PlayOneShot KillCam_Trigger", host.Log);
        Assert.Contains("Texture (872, 16, 392, 288) ", host.Screen);
        Assert.Contains("Label (898, 17, 262, 26) KILLCAM   PLAYER 1 ▸ PLAYER 2", host.Screen);
        Assert.Equal("Label (884, 54, 66.8, 17) LONGSHOT", host.Screen.Single(l => l.StartsWith("Label (884, 54")));
    }

    [Fact]
    public void PlaybackRampsIntoSlowMotionStopsAtTheEndAndHidesOnTheNextFight()
    {
        // With looping off, playback must slow to 0.35x, then halt on PAUSED at the end and stay
        // there.
        using var host = new HostSession(config: "[1. General]\nLoopReplay = false\n");
        host.Do("frames 30", "start", "battle", "frames 120", "hit 1 2 100", "frames 40");
        Assert.Contains("Label (1129, 17, 96, 26) 1.00x", host.Screen);
        Assert.True(host.WaitFor("SLOW-MO 0.35x"));
        Assert.True(host.WaitFor("Label (1129, 17, 96, 26) PAUSED"));
        host.Do("frames 60");
        Assert.Contains("PAUSED", host.ScreenText);
        host.Do("battle", "frames 10");
        Assert.DoesNotContain("KILLCAM", host.ScreenText);
    }

    [Fact]
    public void TheaterDocksDuringTheLocalCardPickAndSpaceClosesItBetweenFights()
    {
        // With one point per round, the first kill ends the round and opens the large ROUND
        // KILLCAM theater. A local card pick moves it into the corner.
        using var host = new HostSession("--points 1");
        host.Do("frames 30", "start", "battle", "frames 60", "hit 1 2 100", "frames 40");
        Assert.Contains("Label (224.8, 57.2, 752.4, 34) ROUND KILLCAM   PLAYER 1 ▸ PLAYER 2", host.Screen);
        host.Do("pick 1", "frames 1");
        Assert.Contains("Label (898, 17, 262, 26) ROUND KILLCAM   PLAYER 1 ▸ PLAYER 2", host.Screen);
        host.Do("pick off", "frames 1");
        Assert.Contains("PiP", Lines(host.Screen, "Button"));
        host.Do("key Space", "frames 10");
        Assert.DoesNotContain("KILLCAM", host.ScreenText);
    }

    [Fact]
    public void KillsEarnTheirBadgesAndDecidersTheirBanners()
    {
        using var host = new HostSession();
        string Kill(params string[] commands)
        {
            // Runs one fight with the given commands, then returns every label's text after its
            // rect, joined with " | ", so badges and banners can be matched in their drawn order.
            host.Do(new[] { "battle", "frames 60" }.Concat(commands).Append("frames 40").ToArray());
            return string.Join(" | ", host.Screen.Where(l => l.StartsWith("Label")).Select(l => l.Substring(l.IndexOf(')') + 2)));
        }

        host.Do("frames 30", "start");
        Assert.Contains("1.00x | POINT BLANK | KILLCAM", Kill("move 1 -8 0", "move 2 -6 0", "hit 1 2 100"));
        Assert.StartsWith("ROUND KILLCAM  PLAYER 2 RING-OUT | 1.00x | ROUND DECIDER | RING-OUT | KILLCAM", Kill("fall 2"));
        Assert.StartsWith("KILLCAM  PLAYER 2 (SELF-KO) | 1.00x | SELF-KO | KILLCAM", Kill("hit 2 2 100"));
        // Player 2 now takes out player 1, the player who knocked it out earlier, with 150 damage,
        // which earns OVERKILL and REVENGE.
        Assert.Contains("1.00x | OVERKILL | LONGSHOT | REVENGE | KILLCAM", Kill("hit 2 1 150"));
        // The hit of 80 that player 1 takes first leaves the killer at 20% HP, and the stats line
        // reports it together with the last card.
        Assert.EndsWith("1.00x | ROUND DECIDER | LONGSHOT | CLUTCH | KILLCAM | DMG 100   DIST 20.0m   KILLER HP 20%   LAST CARD Big Bullet",
            Kill("card 1 Big Bullet", "hit 2 1 80", "hit 1 2 100"));

        // One point and one round make the first kill end the match, so its replay is titled
        // FINAL.
        using var final = new HostSession("--points 1 --rounds 1");
        final.Do("frames 30", "start", "battle", "frames 60", "hit 1 2 100", "frames 40");
        Assert.Contains("FINAL KILLCAM   PLAYER 1 ▸ PLAYER 2", final.ScreenText);
        Assert.Contains("FINAL KILL", Lines(final.Screen, "Label (212.8, 104.2"));
    }

    [Theory]
    [InlineData("SmartAuto", "abc")]
    [InlineData("EveryKill", "abc")]
    [InlineData("FinalAndRoundEndsOnly", "c")]
    [InlineData("LocalPlayerDeathsOnly", "b")]
    [InlineData("ManualOnly", "")]
    public void TriggerModeDecidesWhichKillsOpenAReplay(string mode, string opened)
    {
        // a: player 1 knocks out player 2; b: player 2 knocks out the local player 1; c: player 1
        // wins the round.
        using var host = new HostSession(config: $"[1. General]\nTriggerMode = {mode}\n");
        host.Do("frames 30", "start");
        foreach (string kill in new[] { "hit 1 2 100", "hit 2 1 100", "hit 1 2 100" }) host.Do("battle", "frames 60", kill, "frames 40");
        // Splitting on the battle-start line and skipping the first piece leaves one log piece per
        // fight, in order. Fight i adds "abc"[i] if its piece holds the trigger sound.
        string[] fights = host.Quit().Split("[Game] Battle started").Skip(1).ToArray();
        Assert.Equal(opened, string.Concat(fights.Select((f, i) => f.Contains("KillCam_Trigger") ? "abc"[i].ToString() : "")));
    }

    [Fact]
    public void AutoRampSpeedCurveSlowsAroundTheImpact()
    {
        // The clip has 97 frames with its impact at frame 72, recorded at 24 fps. At() turns
        // seconds from the impact into a frame, so -0.65 s is frame 72 - 15.6 = 56.4.
        var clip = new ReplayClip(new RenderTexture[97], new float[97], 97, 72, 768, 432, 24f, new KillEventMetadata());
        float At(float seconds) => clip.EvaluatePlaybackSpeed(72 + seconds * 24f, PlaybackSpeedMode.AutoRamp);
        Assert.Equal(1f, At(-1f));
        Assert.Equal(0.675f, At(-0.65f), 3);
        Assert.Equal(0.35f, At(0f));
        Assert.Equal(0.5f, At(0.425f), 3);
        // The speed falls from 1 at one second before the impact to 0.35 at the impact, then rises
        // only to 0.65 one second after it.
        Assert.Equal(0.65f, At(1f));
        Assert.Equal(0.25f, clip.EvaluatePlaybackSpeed(72, PlaybackSpeedMode.Quarter));
        Assert.True(clip.IsInImpactWindow(72 - 0.5f * 24f) && !clip.IsInImpactWindow(72 + 0.3f * 24f));
        Assert.Equal(24, clip.ComputeGifFrameDelayCentiseconds(72, 2, PlaybackSpeedMode.AutoRamp));
        // Two frames at 24 fps last about 8.3 cs, which is why frame 0, at speed 1, gets 8. At the
        // impact the speed is 0.35, which stretches the delay to about 24.
        Assert.Equal(8, clip.ComputeGifFrameDelayCentiseconds(0, 2, PlaybackSpeedMode.AutoRamp));

        var manual = new ReplayClip(new RenderTexture[97], new float[97], 97, 72, 768, 432, 24f, new KillEventMetadata { IsManualClip = true });
        // A manual clip has no impact, so AutoRamp gives a flat 0.75 and no impact window.
        Assert.Equal(0.75f, manual.EvaluatePlaybackSpeed(72, PlaybackSpeedMode.AutoRamp));
        Assert.False(manual.IsInImpactWindow(72));
    }
}
