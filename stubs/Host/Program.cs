/*
 * Stand-in for the game's executable with the mod loader installed. It lays out a game folder,
 * puts KillCam.dll (and UnboundLib.dll with --unbound) into BepInEx/plugins, loads the plug-ins
 * from there through the loading step, creates the match on a 1280x720 screen, then runs one
 * command a line from standard input until quit or end of input (see README.md).
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public static class Program
{
    public static int Main(string[] args)
    {
        string gameDir = "game";
        int points = 2, rounds = 5;
        bool unbound = false;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--game-dir": gameDir = args[++i]; break;
                case "--points": points = int.Parse(args[++i]); break;
                case "--rounds": rounds = int.Parse(args[++i]); break;
                case "--unbound": unbound = true; break;
                default:
                    Console.Error.WriteLine("usage: KillCamHost [--game-dir DIR] [--points N] [--rounds N] [--unbound]");
                    return 2;
            }
        }

        string bepInEx = Path.Combine(Path.GetFullPath(gameDir), "BepInEx");
        string plugins = Path.Combine(bepInEx, "plugins");
        Directory.CreateDirectory(Path.Combine(bepInEx, "config"));
        Directory.CreateDirectory(plugins);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "KillCam.dll"), Path.Combine(plugins, "KillCam.dll"), true);
        if (unbound) File.Copy(Path.Combine(AppContext.BaseDirectory, "UnboundLib.dll"), Path.Combine(plugins, "UnboundLib.dll"), true);
        else File.Delete(Path.Combine(plugins, "UnboundLib.dll"));

        Screen.SetResolution(1280, 720, false);
        Chainloader.Start(bepInEx);
        Match.Create(points, rounds);

        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            string[] a = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) continue;
            try
            {
                Run(a);
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException)
            {
                Console.WriteLine($"[Host] cannot run '{line}': {ex.Message}");
            }
        }

        EngineLoop.Quit();
        return 0;
    }

    private static void Run(string[] a)
    {
        switch (a[0])
        {
            case "frames":
                for (int n = int.Parse(a[1]); n > 0; n--) EngineLoop.RunFrame();
                break;
            case "key":
                EngineLoop.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), a[1], true));
                break;
            case "click":
                EngineLoop.QueueMouse(EventType.MouseDown, F(a[1]), F(a[2]));
                EngineLoop.QueueMouse(EventType.MouseUp, F(a[1]), F(a[2]));
                break;
            case "drag":
                EngineLoop.QueueMouse(EventType.MouseDown, F(a[1]), F(a[2]));
                EngineLoop.QueueMouse(EventType.MouseDrag, F(a[3]), F(a[4]));
                EngineLoop.QueueMouse(EventType.MouseUp, F(a[3]), F(a[4]));
                break;
            case "screen":
                Console.WriteLine($"[Screen] {EngineLoop.LastScreen.Count} controls");
                foreach (string control in EngineLoop.LastScreen) Console.WriteLine(control);
                break;
            case "start": GM_ArmsRace.instance.DoStartGame(); break;
            case "battle": Match.Battle(); break;
            case "move": Match.Move(int.Parse(a[1]), F(a[2]), F(a[3])); break;
            case "hit": Match.Hit(int.Parse(a[1]), int.Parse(a[2]), F(a[3])); break;
            case "fall": Match.Fall(int.Parse(a[1])); break;
            case "pick": Match.Pick(a[1] == "off" ? (int?)null : int.Parse(a[1])); break;
            case "card": Match.Card(int.Parse(a[1]), string.Join(" ", a.Skip(2))); break;
            case "esc": Match.ToggleEscapeMenu(); break;
            case "scene":
                Match.MakeCamera();
                SceneManager.LoadScene(a[1]);
                break;
            case "online": Match.SetOnline(a.Skip(1).ToArray()); break;
            case "offline": Match.SetOnline(null); break;
            case "menu": PressMenu(string.Join(" ", a.Skip(1))); break;
            default:
                Console.WriteLine($"[Host] unknown command '{a[0]}'");
                break;
        }
    }

    /// <summary>Presses a menu entry registered with the UnboundLib stand-in, when it is loaded.</summary>
    private static void PressMenu(string name)
    {
        Type unbound = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == "UnboundLib")?.GetType("UnboundLib.Unbound");
        var menus = (IDictionary)unbound?.GetField("Menus").GetValue(null);
        if (menus?[name] is UnityAction press) press();
        else Console.WriteLine($"[Host] no menu entry '{name}'");
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
}
