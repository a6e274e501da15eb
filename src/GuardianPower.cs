/*
 * Records each successful guardian power use by the local player, both under the power's
 * status-effect name and in a running total. A postfix on Player.ActivateGuardianPower counts a
 * call only when its result is true. A transpiler on the same method changes the constant loaded
 * before the final ret from 0 to 1, so the path ending at that ret reports true and reaches the
 * counter. If the IL does not end in that pattern, the transpiler only logs and leaves the method
 * unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using static ValheimStatsLogger.StatsLogger;

namespace ValheimStatsLogger
{
    [HarmonyPatch]
    public static class GuardianPower
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.ActivateGuardianPower))]
        private static void PlayerUsePower(ref Player __instance, StatusEffect ___m_guardianSE, bool __result)
        {
            // Player methods also run for other players' characters, so only the local player's
            // uses are counted.
            if (!IsLocalPlayer(__instance)) return;
            if (__result)
            {
                // Harmony fills ___m_guardianSE from the player's private m_guardianSE field, and
                // its m_name is the per-power key.
                Stats.UpdateSingle(Settings.LogActions.UsedPower, ___m_guardianSE.m_name, 1);
                Stats.UpdateTotal(Settings.LogActions.UsedPower, 1);
            }
        }

        [HarmonyPatch(typeof(Player))]
        [HarmonyPatch(nameof(Player.ActivateGuardianPower))]
        public static class Player_ActivateGuardianPower_ReturnFix
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
                if (codes.Count > 2)
                {
                    if (codes[codes.Count - 1].opcode == OpCodes.Ret)
                    {
                        // Only the last two instructions are checked, and a ret preceded by
                        // ldc.i4.0 means the method's final exit returns false.
                        if (codes[codes.Count - 2].opcode == OpCodes.Ldc_I4_0)
                        {
                            // Changing the opcode in place keeps any labels on this instruction,
                            // so branches that jump to it still land on the new constant.
                            codes[codes.Count - 2].opcode = OpCodes.Ldc_I4_1;
                            DebugLogger.Log($"{typeof(Player_ActivateGuardianPower_ReturnFix)} applied.");
                        }
                        else DebugLogger.LogWarning($"{typeof(Player_ActivateGuardianPower_ReturnFix)} failed: Return value is not as expected. ({codes[codes.Count - 2].opcode})");
                    }
                    else DebugLogger.LogError($"{typeof(Player_ActivateGuardianPower_ReturnFix)} failed: No last return found. ({codes[codes.Count - 1].opcode})");
                }
                else DebugLogger.LogError($"{typeof(Player_ActivateGuardianPower_ReturnFix)} failed: Not enough Code Instructions. ({codes.Count})");

                // The list is returned whether or not the patch matched, so a failed match leaves
                // the method as it was.
                return codes.AsEnumerable();
            }
        }
    }
}
