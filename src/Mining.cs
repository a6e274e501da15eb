using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using static ValheimStatsLogger.StatsLogger;

namespace ValheimStatsLogger
{
    /// <summary>
    /// Rock mining counters; MineRock5 needs both the buffered path and a transpiler.
    /// </summary>
    [HarmonyPatch]
    public static class Mining
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(MineRock), nameof(MineRock.RPC_Hit))]
        private static void TestMine(ref MineRock __instance, HitData hit)
        {
            // Logging only; a hit without an attacker logs an empty name.
            DebugLogger.Log($"MineRock {__instance.m_name} {hit.GetAttacker()?.m_name} {hit.GetTotalDamage()}");
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
        private static void Damage(ref MineRock5 __instance, HitData hit, ZNetView ___m_nview)
        {
            if (hit.HaveAttacker())
            {
                Character a = hit.GetAttacker();
                // Hits on rocks the local client owns are counted directly by the transpiler
                // below; only foreign-owned ones are buffered for the damage text and destruction
                // path.
                if (IsLocalPlayer(a) && !IsLocalOwner(___m_nview))
                    LocalHitCollector.Hits.Add(new LocalHitCollector.LocalHit() { Hit = hit, Target = __instance, Weapon = ((Player)a).GetCurrentWeapon(), Type = __instance.GetType(), UID = ___m_nview.GetZDO().m_uid });
            }
        }

        // This is only for own Hit/Mine counting. The reason for not using the Hit ones. Is the Kill/Destroy verification that goes right after. If its not our target. It will get a kill immediately. Since needs to count until its destroyed.
        // MineRockArea and MineRock5Area are dealt with inside MineRock.SpawnMineDrops

        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.DamageArea))]
        public static class MineRock5_DamageArea_DamageAndDestroy
        {
            /// <summary>
            /// Damage is counted after SaveHealth, and the rock destruction just before the last
            /// "ldc.i4.1; ret", returning true.
            /// </summary>
            private static MethodInfo miSaveHealth = AccessTools.Method(typeof(MineRock5), nameof(MineRock5.SaveHealth));
            private static MethodInfo miDamageTrigger = AccessTools.Method(typeof(MineRock5_DamageArea_DamageAndDestroy), nameof(MineRock5_DamageArea_DamageAndDestroy.DamageTrigger));
            private static MethodInfo miDestroyTrigger = AccessTools.Method(typeof(MineRock5_DamageArea_DamageAndDestroy), nameof(MineRock5_DamageArea_DamageAndDestroy.DestroyTrigger));
            private static int Inserts = 2;

            [HarmonyTranspiler]
            public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                // Damage
                // 513	052F	ldarg.0
                // 514	0530	ldarg.2
                // 515	0531	call	instance int32 ValheimStatsLogger.Mining/MineRock5_DamageArea_DamageAndDestroy::DamageTrigger(class MineRock5, class HitData)
                // 516	0536	ldloc.2
                // 517	0537	ldfld	float32 HitData::m_damage
                // 518	053C	call	instance void MineRock5::SaveHealth(float32)         

                // Destroy
                // 551	05FF	ldarg.0
                // 552	0600	ldarg.2
                // 553	0601	call	instance int32 ValheimStatsLogger.Mining/MineRock5_DamageArea_DamageAndDestroy::DestroyTrigger(class MineRock5, class HitData)
                // 554	0606      ldc.i4.1
                // 555	0607	ret              

                int applied = 0;
                List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
                for (int i = 0; i < codes.Count; i++)
                {
                    if (codes[i].opcode == OpCodes.Call && (MethodInfo)codes[i].operand == miSaveHealth)
                    {
                        // Inserted in reverse at i + 1, giving "ldarg.0; ldarg.2; call
                        // DamageTrigger" after SaveHealth. i is not advanced; the loop steps over
                        // the new calls, which do not match.
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Call, miDamageTrigger));
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_2));
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
                        DebugLogger.Log($"{typeof(MineRock5_DamageArea_DamageAndDestroy)} [MineRock5 DamageArea {miDamageTrigger.Name}] applied.");
                        applied++;
                    }
                    // For i = 0 this would index -1; it relies on the method never starting with
                    // ret.
                    if (codes[i].opcode == OpCodes.Ret && codes[i - 1].opcode == OpCodes.Ldc_I4_1)
                    {
                        // Inserted at i - 1, right before ldc.i4.1, in reverse to keep the order;
                        // branches to ldc.i4.1 are moved onto the first new call. i += 3 moves
                        // back onto the ret.
                        codes.Insert(i - 1, new CodeInstruction(OpCodes.Call, miDestroyTrigger));
                        codes.Insert(i - 1, new CodeInstruction(OpCodes.Ldarg_2));
                        codes.Insert(i - 1, new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(codes[i + 1]));
                        i += 3;
                        DebugLogger.Log($"{typeof(MineRock5_DamageArea_DamageAndDestroy)} [MineRock5 DamageArea {miDestroyTrigger.Name}] applied.");
                        applied++;
                    }
                }
                // Two inserts are expected, one damage and one destroy; any other count is logged.
                if (applied == 0)
                    DebugLogger.LogError($"{typeof(MineRock5_DamageArea_DamageAndDestroy)} [MineRock5 DamageArea] failed.");
                else if (applied != Inserts)
                    DebugLogger.LogWarning($"{typeof(MineRock5_DamageArea_DamageAndDestroy)} [MineRock5 DamageArea] applied {applied}/{Inserts}.");
                return codes.AsEnumerable();
            }

            public static void DamageTrigger(MineRock5 target, HitData hit)
            {
                // Environmental damage without an attacker, and other players' hits, are not
                // counted.
                if (!hit.HaveAttacker())
                    return;
                Character a = hit.GetAttacker();
                if (!IsLocalPlayer(a))
                    return;

                // Takes the attacker's current weapon at the time of the call, which is assumed to
                // be the one used.
                ItemDrop.ItemData weapon = ((Player)a).GetCurrentWeapon();
                float dmg = hit.GetTotalDamage();

                Stats.UpdateCombinedSingle(Settings.LogActions.RockAttacks, target, weapon);
                Stats.UpdateCombinedSingle(Settings.LogActions.RockDamageDone, target, weapon, dmg);
                Stats.UpdateTotal(Settings.LogActions.RockAttacks, 1);
                Stats.UpdateTotal(Settings.LogActions.RockDamageDone, dmg);
            }

            public static void DestroyTrigger(MineRock5 target, HitData hit)
            {
                if (!hit.HaveAttacker())
                    return;
                Character a = hit.GetAttacker();
                if (!IsLocalPlayer(a))
                    return;

                ItemDrop.ItemData weapon = ((Player)a).GetCurrentWeapon();

                Stats.UpdateCombinedSingle(Settings.LogActions.RocksMined, target, weapon);
                Stats.UpdateTotal(Settings.LogActions.RocksMined, 1);
            }
        }
    }
}
