/*
 * Installs Harmony patches that pass game events on to KillCamController. ApplyAll patches the
 * damage entry point, the death RPC and the ArmsRace game start and game over methods. Each patch
 * is attempted on its own, so a missing target only logs and the other patches still apply. The
 * prefixes and postfixes catch their own exceptions, so the patched game methods always go on to
 * run.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace KillCam.Patches
{
    internal static class GameHooks
    {
        public static void ApplyAll(Harmony harmony)
        {
            PatchDoDamage(harmony);
            PatchDie(harmony);
            PatchGameLifecycle(harmony);
        }

        private static void PatchDoDamage(Harmony harmony)
        {
            try
            {
                // Patch the first DoDamage overload that starts with two Vector2 parameters.
                MethodInfo target = null;
                // Takes the first overload with at least five parameters whose first two are
                // Vector2; GetMethods returns methods in no guaranteed order, so which qualifying
                // overload wins is not fixed.
                foreach (MethodInfo m in typeof(HealthHandler).GetMethods(
                             BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.Name != "DoDamage")
                    {
                        continue;
                    }

                    ParameterInfo[] p = m.GetParameters();
                    if (p.Length >= 5 && p[0].ParameterType == typeof(Vector2) &&
                        p[1].ParameterType == typeof(Vector2))
                    {
                        target = m;
                        break;
                    }
                }

                // When no overload matches, nothing is patched and nothing is logged.
                if (target != null)
                {
                    MethodInfo prefix = typeof(GameHooks).GetMethod(
                        nameof(DoDamage_Prefix),
                        BindingFlags.NonPublic | BindingFlags.Static);
                    harmony.Patch(target, prefix: new HarmonyMethod(prefix));
                    KillCamPlugin.Log?.LogInfo($"Patched HealthHandler.DoDamage ({target.GetParameters().Length} params).");
                }
            }
            catch (Exception ex)
            {
                KillCamPlugin.Log?.LogWarning("Failed to patch HealthHandler.DoDamage: " + ex.Message);
            }
        }

        private static void PatchDie(Harmony harmony)
        {
            try
            {
                // Targets only the overload with a single Vector2 parameter; AccessTools returns
                // null when it is absent, and death then stays unpatched.
                MethodInfo target = AccessTools.Method(typeof(HealthHandler), "RPCA_Die",
                    new[] { typeof(Vector2) });
                if (target != null)
                {
                    MethodInfo prefix = typeof(GameHooks).GetMethod(
                        nameof(RPCA_Die_Prefix),
                        BindingFlags.NonPublic | BindingFlags.Static);
                    harmony.Patch(target, prefix: new HarmonyMethod(prefix));
                    KillCamPlugin.Log?.LogInfo("Patched HealthHandler.RPCA_Die.");
                }
            }
            catch (Exception ex)
            {
                KillCamPlugin.Log?.LogWarning("Failed to patch HealthHandler.RPCA_Die: " + ex.Message);
            }
        }

        private static void PatchGameLifecycle(Harmony harmony)
        {
            // Optional: game start / game over boundaries.
            TryPatchPostfix(harmony, typeof(GM_ArmsRace), "DoStartGame", nameof(ArmsRace_StartGame_Postfix));
            TryPatchPostfix(harmony, typeof(GM_ArmsRace), "GameOver", nameof(ArmsRace_GameOver_Postfix));
        }

        private static void TryPatchPostfix(Harmony harmony, Type type, string methodName, string postfixName)
        {
            try
            {
                // A missing method returns silently; an exception during patching is logged as a
                // warning.
                MethodInfo target = AccessTools.Method(type, methodName);
                if (target == null)
                {
                    return;
                }

                MethodInfo postfix = typeof(GameHooks).GetMethod(postfixName, BindingFlags.NonPublic | BindingFlags.Static);
                harmony.Patch(target, postfix: new HarmonyMethod(postfix));
            }
            catch (Exception ex)
            {
                KillCamPlugin.Log?.LogWarning($"Optional patch {type.Name}.{methodName} skipped: {ex.Message}");
            }
        }

        /// <summary>
        /// Harmony binds arguments by parameter name, so damage, position and damagingPlayer must
        /// match the target's parameter names; __instance is the handler being damaged. Returning
        /// void lets the original always run.
        /// </summary>
        private static void DoDamage_Prefix(
            HealthHandler __instance,
            Vector2 damage,
            Vector2 position,
            Player damagingPlayer)
        {
            try
            {
                KillCamController.Instance?.NotifyDamage(__instance, damage, position, damagingPlayer);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Skips the notification when the character is already dead, so a repeated death RPC
        /// reports only once; returning void lets the original still run.
        /// </summary>
        private static void RPCA_Die_Prefix(HealthHandler __instance)
        {
            try
            {
                CharacterData data = RoundsCompat.GetDataFromHealthHandler(__instance);
                if (data != null && data.dead)
                {
                    return;
                }

                KillCamController.Instance?.NotifyPlayerDied(__instance);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both postfixes send the same GameStart and GameEnd names that the UnboundLib hook bridge
        /// uses.
        /// </summary>
        private static void ArmsRace_StartGame_Postfix()
        {
            try
            {
                KillCamController.Instance?.NotifyLifecycleEvent("GameStart");
            }
            catch
            {
            }
        }

        private static void ArmsRace_GameOver_Postfix()
        {
            try
            {
                KillCamController.Instance?.NotifyLifecycleEvent("GameEnd");
            }
            catch
            {
            }
        }
    }
}
