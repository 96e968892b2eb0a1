/*
 * Stand-in for UnboundLib with the members KillCam looks up by name: client-side mod registration,
 * menu entries (the host presses them by name), and the game-mode manager whose hooks run as the
 * game stand-in's match reaches each moment, with a handler reading that match's own scores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace UnboundLib
{
    public static class Unbound
    {
        /// <summary>The registered menu entries by their text.</summary>
        public static readonly Dictionary<string, UnityAction> Menus = new Dictionary<string, UnityAction>();

        public static void RegisterClientSideMod(string modGuid)
        {
            Console.WriteLine($"[Info   : UnboundLib] {modGuid} is client-side");
        }

        public static void RegisterMenu(string name, UnityAction buttonAction, Action<GameObject> guiAction, GameObject parent, bool showInPauseMenu)
        {
            Menus[name] = buttonAction;
            Console.WriteLine($"[Info   : UnboundLib] Menu entry '{name}' registered");
        }
    }
}

namespace UnboundLib.GameModes
{
    public sealed class TeamScore
    {
        public int points;
        public int rounds;
    }

    public interface IGameModeHandler
    {
        Dictionary<string, object> Settings { get; }
        TeamScore GetTeamScore(int teamID);
    }

    public static class GameModeManager
    {
        private static readonly Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>> Hooks =
            new Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>>();

        static GameModeManager()
        {
            GM_ArmsRace.HookReached += RunHooks;
        }

        public static IGameModeHandler CurrentHandler { get; } = new ArmsRaceHandler();

        public static void AddHook(string key, Func<IGameModeHandler, IEnumerator> action)
        {
            if (!Hooks.TryGetValue(key, out List<Func<IGameModeHandler, IEnumerator>> list)) Hooks[key] = list = new List<Func<IGameModeHandler, IEnumerator>>();
            list.Add(action);
        }

        /// <summary>Runs each hook of the moment to its end before the match goes on.</summary>
        private static void RunHooks(string key)
        {
            if (!Hooks.TryGetValue(key, out List<Func<IGameModeHandler, IEnumerator>> list)) return;
            foreach (Func<IGameModeHandler, IEnumerator> hook in list.ToArray())
            {
                IEnumerator routine = hook(CurrentHandler);
                while (routine.MoveNext()) { }
            }
        }

        private sealed class ArmsRaceHandler : IGameModeHandler
        {
            public Dictionary<string, object> Settings => new Dictionary<string, object>
            {
                { "pointsToWinRound", GM_ArmsRace.instance.pointsToWinRound },
                { "roundsToWinGame", GM_ArmsRace.instance.roundsToWinGame }
            };

            public TeamScore GetTeamScore(int teamID)
            {
                GM_ArmsRace mode = GM_ArmsRace.instance;
                return teamID == 0
                    ? new TeamScore { points = mode.p1Points, rounds = mode.p1Rounds }
                    : new TeamScore { points = mode.p2Points, rounds = mode.p2Rounds };
            }
        }
    }
}
