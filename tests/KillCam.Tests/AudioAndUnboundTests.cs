/*
 * Run scripted host sessions through frames, a battle and the Kill hit, then check the log and
 * screen for KillCam's audio cues and, with --unbound, for its UnboundLib registration and
 * round-dependent titles. Each test builds its own HostSession from config text or command-line
 * options and disposes it with using.
 */
namespace KillCam.Tests;

public class AudioAndUnboundTests
{
    private const string Kill = "hit 1 2 100";

    [Fact]
    public void TriggerCuePlaysAtTheConfiguredVolumeUnlessCuesAreOff()
    {
        using (var host = new HostSession(config: "[5. Audio]\nAudioVolume = 0.6\n"))
        {
            host.Do("frames 30", "start", "battle", "frames 60", Kill, "frames 40");
            Assert.Contains("[Audio] PlayOneShot KillCam_Trigger (5292 samples, 22050 Hz) at volume 0.6\n", host.Log);
        }

        // The KILLCAM check shows the replay still opens with cues off, so the missing PlayOneShot
        // in the text Quit returns is down to the setting.
        using var quiet = new HostSession(config: "[5. Audio]\nEnableAudioCues = false\n");
        quiet.Do("frames 30", "start", "battle", "frames 60", Kill, "frames 40", "key F10", "frames 1");
        Assert.Contains("KILLCAM", quiet.ScreenText);
        Assert.DoesNotContain("PlayOneShot", quiet.Quit());
    }

    [Fact]
    public void ShutterCuePlaysForInstantClipsAndPngsAtMostOfTheVolume()
    {
        using var host = new HostSession(config: "[5. Audio]\nAudioVolume = 0.6\n");
        host.Do("frames 200", "key F10", "frames 2");
        host.Do(host.ClickOn("PNG"), "frames 1");
        string shutter = "[Audio] PlayOneShot KillCam_Shutter (1984 samples, 22050 Hz) at volume 0.51\n";
        // Splitting on the line and subtracting one counts its occurrences: one shutter for the
        // F10 instant clip and one for the PNG, each at 0.51, which is 0.85 of the configured 0.6.
        Assert.Equal(2, host.Log.Split(shutter).Length - 1);
    }

    [Fact]
    public void UnboundLibRegistersTheModAndItsMenuAndScoresFromItsGameMode()
    {
        using var host = new HostSession("--unbound --points 1 --rounds 2");
        host.Do("frames 30", "menu KillCam", "frames 1");
        Assert.Contains("[Info   : KillCam] Registered as client-side mod with UnboundLib.", host.Log);
        Assert.Contains("[Info   : KillCam] Hooked UnboundLib GameModeManager lifecycle events.", host.Log);
        Assert.Contains("KILLCAM SETTINGS  (F7)", host.ScreenText);

        host.Do("key F7", "start", "battle", "frames 60", Kill, "frames 40");
        Assert.Contains("Label (224.8, 57.2, 752.4, 34) ROUND KILLCAM   PLAYER 1 ▸ PLAYER 2", host.Screen);
        Assert.Contains("Label (212.8, 104.2, 112.8, 20) ROUND DECIDER", host.Screen);
        host.Do("battle", "frames 60", Kill, "frames 40");
        Assert.Contains("Label (224.8, 57.2, 752.4, 34) FINAL KILLCAM   PLAYER 1 ▸ PLAYER 2", host.Screen);
        Assert.Contains("Label (212.8, 104.2, 90, 20) FINAL KILL", host.Screen);
    }
}
