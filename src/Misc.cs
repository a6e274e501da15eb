/*
 * Counts simple local-player actions: jumps, teleports and sleeps as totals, plus placed build
 * pieces under each piece's name. Each postfix first ignores calls made for other players.
 * Placement and teleport count only when the game method returned true.
 */
using HarmonyLib;
using UnityEngine;
using static ValheimStatsLogger.StatsLogger;

namespace ValheimStatsLogger
{
    [HarmonyPatch]
    public static class Misc
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        private static void PlayerPlacePiece(ref Player __instance, Piece piece, bool __result)
        {
            if (!IsLocalPlayer(__instance)) return;
            if (__result)
            {
                Stats.UpdateSingle(Settings.LogActions.Built, piece.m_name, 1);
                Stats.UpdateTotal(Settings.LogActions.Built, 1);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnJump))]
        private static void PlayerJump(ref Player __instance)
        {
            if (!IsLocalPlayer(__instance)) return;
            // Every OnJump call counts, since there is no result to check.
            Stats.UpdateTotal(Settings.LogActions.Jumps, 1);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
        private static void PlayerTeleport(ref Player __instance, bool __result)
        {
            if (!IsLocalPlayer(__instance)) return;
            if (__result)
                Stats.UpdateTotal(Settings.LogActions.Teleported, 1);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.SetSleeping))]
        private static void PlayerSleep(ref Player __instance, bool sleep)
        {
            if (!IsLocalPlayer(__instance)) return;
            // Only entering sleep counts, because the same method is called with false on waking.
            if (sleep)
                Stats.UpdateTotal(Settings.LogActions.Sleeps, 1);
        }
    }
}
