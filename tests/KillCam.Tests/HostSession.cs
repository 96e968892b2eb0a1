/*
 * Runs the host program in its own process, as the README starts it, on a fresh game folder,
 * sends it commands and reads its log and the controls each `screen` lists.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace KillCam.Tests;

public sealed class HostSession : IDisposable
{
    private static readonly string Root = FindRoot(AppContext.BaseDirectory);
    private readonly Process _process;
    private readonly StringBuilder _log = new();
    private readonly bool _ownsGameDir;

    /// <summary>Starts the host; a config text given here is put in place before it starts.</summary>
    public HostSession(string args = "", string? config = null, string? gameDir = null)
    {
        _ownsGameDir = gameDir == null;
        GameDir = gameDir ?? Directory.CreateTempSubdirectory("killcam-").FullName;
        if (config != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            File.WriteAllText(ConfigPath, config);
        }
        string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        psi.ArgumentList.Add(Path.Combine(Root, "stubs", "Host", "bin", configuration, "net10.0", "KillCamHost.dll"));
        foreach (string a in $"--game-dir {GameDir} {args}".Split(' ', StringSplitOptions.RemoveEmptyEntries)) psi.ArgumentList.Add(a);
        psi.Environment["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        _process = Process.Start(psi)!;
    }

    public string GameDir { get; }
    public string ConfigPath => Path.Combine(GameDir, "BepInEx", "config", "com.ralsatia.rounds.killcam.cfg");
    public string ClipsDir => Path.Combine(GameDir, "BepInEx", "KillCam_Clips");
    public string Log => _log.ToString();
    public string[] Screen { get; private set; } = [];
    public string ScreenText => string.Join("\n", Screen);

    /// <summary>Runs the commands, then a `screen`, and reads all output up to that screen.</summary>
    public string[] Do(params string[] commands)
    {
        foreach (string c in commands.Append("screen")) _process.StandardInput.WriteLine(c);
        string line;
        while (!(line = ReadLine()).StartsWith("[Screen] ")) _log.AppendLine(line);
        var screen = new List<string>();
        for (int count = int.Parse(line.Split(' ')[1]); screen.Count < count;)
        {
            // The file opener, a child process, may write its line in the middle of a screen.
            line = ReadLine();
            if (line.StartsWith('[')) _log.AppendLine(line);
            else screen.Add(line);
        }
        return Screen = screen.ToArray();
    }

    /// <summary>Runs frames, a screen at a time, until the screen or the log shows the text.</summary>
    public bool WaitFor(string text, int maxFrames = 1200)
    {
        for (int n = 0; n < maxFrames; n += 10)
        {
            if (ScreenText.Contains(text) || Log.Contains(text)) return true;
            Do("frames 10");
        }
        return false;
    }

    /// <summary>The click command for the topmost control of that kind whose text is exactly this.</summary>
    public string ClickOn(string text, string kind = "Button")
    {
        (float x, float y, float w, float h) = RectOf(text, kind);
        return FormattableString.Invariant($"click {x + w / 2} {y + h / 2}");
    }

    /// <summary>The rect of the topmost (last drawn) control of that kind with exactly this text.</summary>
    public (float X, float Y, float W, float H) RectOf(string text, string kind = "Button")
    {
        foreach (string line in Screen.Reverse())
        {
            var m = Regex.Match(line, @"^(\w+) \(([-\d.]+), ([-\d.]+), ([-\d.]+), ([-\d.]+)\) ?(.*)$");
            if (m.Groups[1].Value == kind && m.Groups[6].Value == text)
            {
                float F(int g) => float.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
                return (F(2), F(3), F(4), F(5));
            }
        }
        throw new InvalidOperationException($"No {kind} '{text}' on screen:\n{ScreenText}");
    }

    /// <summary>Quits the host and returns its whole log.</summary>
    public string Quit()
    {
        _process.StandardInput.WriteLine("quit");
        _log.Append(_process.StandardOutput.ReadToEnd());
        _process.WaitForExit();
        return Log;
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(true);
        _process.Dispose();
        if (_ownsGameDir) Directory.Delete(GameDir, true);
    }

    private string ReadLine()
    {
        string? line = _process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(90)).Result;
        return line ?? throw new InvalidOperationException("The host stopped:\n" + Log);
    }

    private static string FindRoot(string dir)
    {
        while (!Directory.Exists(Path.Combine(dir, "stubs", "Host"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}
