/*
 * Keeps IsShipping in step with whether the local player is aboard a ship, re-evaluated whenever
 * any ship's trigger collider is entered or exited. Both postfixes compute the same expression, so
 * the most recent trigger event on any ship decides the value.
 */
using HarmonyLib;

namespace ValheimStatsLogger
{
    [HarmonyPatch]
    public static class ShipTriggers
    {
        public static bool IsShipping = false;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), nameof(Ship.OnTriggerEnter))]
        private static void Enter(ref Ship __instance)
        {
            // The value is false while no local player exists.
            IsShipping = Player.m_localPlayer != null && __instance.IsPlayerInBoat(Player.m_localPlayer);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), nameof(Ship.OnTriggerExit))]
        private static void Exit(ref Ship __instance)
        {
            IsShipping = Player.m_localPlayer != null && __instance.IsPlayerInBoat(Player.m_localPlayer);
        }
    }
}
