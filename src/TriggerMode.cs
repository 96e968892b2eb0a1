/*
 * Declares the replay trigger choices as a plain enum with no logic.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace KillCam
{
    /// <summary>
    /// Members take implicit values 0 to 4 in declaration order, so reordering changes them.
    /// </summary>
    public enum TriggerMode
    {
        SmartAuto,
        FinalAndRoundEndsOnly,
        EveryKill,
        LocalPlayerDeathsOnly,
        ManualOnly
    }
}
