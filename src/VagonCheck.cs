/*
 * After each Vagon.AttachTo or Vagon.Detach, asks that cart whether the local player is attached
 * and stores the answer in one shared flag, which is false when there is no local player.
 */
using HarmonyLib;

namespace ValheimStatsLogger
{
    /// <summary>
    /// Tracks whether the local player is pulling a cart.
    /// </summary>
    [HarmonyPatch]
    public static class VagonCheck
    {
        /// <summary>
        /// Holds the answer from the latest attach or detach on any cart, whichever cart that was.
        /// </summary>
        public static bool IsVagoning = false;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Vagon), nameof(Vagon.AttachTo))]
        private static void Attach(ref Vagon __instance)
        {
            IsVagoning = Player.m_localPlayer != null && __instance.IsAttached(Player.m_localPlayer);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Vagon), nameof(Vagon.Detach))]
        private static void Detach(ref Vagon __instance)
        {
            IsVagoning = Player.m_localPlayer != null && __instance.IsAttached(Player.m_localPlayer);
        }
    }
}
