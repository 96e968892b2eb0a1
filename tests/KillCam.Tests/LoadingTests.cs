/*
 * Starts the host on a fresh game folder, opens the settings drawer and reads the plugin's startup
 * log and the config file it writes. Then it edits that file by hand and starts a second host on
 * the same folder to see which edits are kept.
 */
namespace KillCam.Tests;

public class LoadingTests
{
    [Fact]
    public void LoadingStepStartsThePluginAndItsConfigSurvivesARestart()
    {
        using (var host = new HostSession())
        {
            host.Do("frames 30", "key F7", "frames 1");
            string log = host.Quit();
            Assert.Contains("[Info   : KillCam] Patched HealthHandler.DoDamage (5 params).", log);
            Assert.Contains("[Info   : KillCam] Patched HealthHandler.RPCA_Die.", log);
            Assert.Contains("[Info   : KillCam] KillCam 1.0.0 initialized.", log);
            Assert.DoesNotContain("UnboundLib", log);
            Assert.Contains("Label (472, 141.5, 260, 26) KILLCAM SETTINGS  (F7)", host.Screen);
            // Counts the "name = value" lines to check how many settings the config holds.
            Assert.Equal(22, File.ReadAllLines(host.ConfigPath).Count(l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^\w+ = ")));

            string edited = File.ReadAllText(host.ConfigPath)
                .Replace("AudioVolume = 0.25", "AudioVolume = 5")
                .Replace("TriggerMode = SmartAuto", "TriggerMode = EveryKill");
            File.WriteAllText(host.ConfigPath, edited);
            // The second session gets the first one's folder, so it does not own it and leaves it
            // for the outer session to delete.
            using var again = new HostSession(gameDir: host.GameDir);
            again.Do("key F7", "frames 1");
            again.Quit();
            Assert.Contains("Button (659, 209.5, 147, 22) EveryKill", again.Screen);
            string cfg = File.ReadAllText(host.ConfigPath);
            Assert.Contains("TriggerMode = EveryKill\n", cfg);
            // The hand-written AudioVolume of 5 comes back as 1 after the restart, while the
            // TriggerMode edit is kept as written.
            Assert.Contains("AudioVolume = 1\n", cfg);
        }
    }
}
