/*
 * Ties the stats file to the player profile lifecycle. After a profile loads its player data, the
 * stats stored under the local player's name are loaded, and before the game saves the profile,
 * they are written under that name. Both steps are skipped while no local player exists.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimStatsLogger
{
    [HarmonyPatch]
    public static class LoadAndSave
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.LoadPlayerData))]
        private static void PlayerLoaded(ref PlayerProfile __instance)
        {
            DebugLogger.Log("PlayerProfile: LoadPlayerData");
            if (Player.m_localPlayer != null)
            {
                StatsLogger.Stats.LoadFile(Player.m_localPlayer.GetPlayerName());
                DebugLogger.Log("PLAYERSTATS ARE LOADED");
            }
        }

        /// <summary>
        /// As a prefix, this writes the stats file before the profile save itself runs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Game), nameof(Game.SavePlayerProfile))]
        private static void PlayerSaved(ref Game __instance)
        {
            DebugLogger.Log("Game: SavePlayerProfile");
            if (Player.m_localPlayer != null)
            {
                StatsLogger.Stats.SaveFile(Player.m_localPlayer.GetPlayerName());
                DebugLogger.Log("PLAYERSTATS ARE SAVED");
            }
        }
    }
}
