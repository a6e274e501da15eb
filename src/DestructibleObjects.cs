/*
 * Counts the local player's hits on destructible objects. A prefix on Destructible.Damage queues
 * hits on objects owned by another client into LocalHitCollector. A transpiler on
 * Destructible.RPC_Damage injects a call to DamageTrigger after each EffectList.Create call and to
 * DeathTrigger after each Destroy call, passing the instance and the hit. The triggers then update
 * the object attack, damage and destroyed counters on StatsLogger.Stats.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace ValheimStatsLogger
{
    [HarmonyPatch]
    public static class DestructibleObjects
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Destructible), "Damage")]
        private static void Damage(ref Destructible __instance, HitData hit, ZNetView ___m_nview)
        {
            if (hit.HaveAttacker()) // Being attacked
            {
                Character attacker = hit.GetAttacker();

                // No TTL is set on this queued hit, unlike in the Character.Damage prefix.
                if (StatsLogger.IsLocalPlayer(attacker) && !StatsLogger.IsLocalOwner(___m_nview))
                {
                    LocalHitCollector.Hits.Add(new LocalHitCollector.LocalHit
                    {
                        Hit = hit,
                        Target = __instance,
                        Weapon = ((Humanoid)attacker).GetCurrentWeapon(),
                        Type = __instance.GetType(),
                        UID = ___m_nview.GetZDO().m_uid,
                    });
                }
            }
        }

        [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        public static class Destructible_RPC_Damage_DamageAndDeath
        {
            /// <summary>
            /// These method handles are resolved once, when the class is initialised; the
            /// transpiler compares each instruction's operand against them.
            /// </summary>
            private static MethodInfo miCreate = AccessTools.Method(typeof(EffectList), nameof(EffectList.Create));
            private static MethodInfo miDestroy = AccessTools.Method(typeof(Destructible), "Destroy");

            private static MethodInfo miDamageTrigger = AccessTools.Method(typeof(Destructible_RPC_Damage_DamageAndDeath), nameof(DamageTrigger));
            private static MethodInfo miDeathTrigger = AccessTools.Method(typeof(Destructible_RPC_Damage_DamageAndDeath), nameof(DeathTrigger));

            [HarmonyTranspiler]
            public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                int inserts = 0;

                List<CodeInstruction> list = new List<CodeInstruction>(instructions);
                for (int i = 0; i < list.Count; i++)
                {
                    // Each Insert goes to i + 1 and pushes the earlier ones forward, so the final
                    // order after the matched call is Ldarg_0, Ldarg_2, Call. Ldarg_0 is the
                    // Destructible instance, and argument 2 is passed as the trigger's HitData.
                    // The trigger is void and pops exactly what was pushed, so the stack after
                    // Create, including its return value, stays as the original code expects.
                    if (list[i].opcode == OpCodes.Callvirt && (MethodInfo)list[i].operand == miCreate)
                    {
                        list.Insert(i + 1, new CodeInstruction(OpCodes.Call, miDamageTrigger));
                        list.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_2));
                        list.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
                        DebugLogger.Log($"{typeof(Destructible_RPC_Damage_DamageAndDeath)} [{nameof(Destructible)} RPC_Damage {miDamageTrigger.Name}] applied.");
                        inserts++;
                    }
                    // This tests the same instruction again; after a first match list[i] is still
                    // the Create call, so it cannot also match. The loop later visits the inserted
                    // instructions, which match neither pattern.
                    if (list[i].opcode == OpCodes.Call && (MethodInfo)list[i].operand == miDestroy)
                    {
                        list.Insert(i + 1, new CodeInstruction(OpCodes.Call, miDeathTrigger));
                        list.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_2));
                        list.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
                        DebugLogger.Log($"{typeof(Destructible_RPC_Damage_DamageAndDeath)} [{nameof(Destructible)} RPC_Damage {miDeathTrigger.Name}] applied.");
                        inserts++;
                    }
                }
                // Two injections are expected. None logs an error, and any other count, such as a
                // third match, logs a warning; the modified list is returned either way.
                const int Inserts = 2;
                if (inserts == 0)
                {
                    DebugLogger.LogError($"{typeof(Destructible_RPC_Damage_DamageAndDeath)} [{nameof(Destructible)} RPC_Damage] failed.");
                }
                else if (inserts != Inserts)
                {
                    DebugLogger.LogWarning($"{typeof(Destructible_RPC_Damage_DamageAndDeath)} [{nameof(Destructible)} RPC_Damage] applied {inserts}/{Inserts}.");
                }
                return list.AsEnumerable();
            }

            // This is triggered when a hit is not enough to destroy the object
            public static void DamageTrigger(Destructible target, HitData hit)
            {
                // Runs after every EffectList.Create call in RPC_Damage. The weapon is the
                // attacker's current weapon when the RPC is handled, and the damage is the hit's
                // total as received.
                float damage = hit.GetTotalDamage();
                if (hit.HaveAttacker()) // Being attacked
                {
                    var attacker = hit.GetAttacker();

                    if (StatsLogger.IsLocalPlayer(attacker))
                    {
                        ItemDrop.ItemData weapon = ((Humanoid)attacker).GetCurrentWeapon();

                        StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.ObjectAttacks, target, weapon, 1);
                        StatsLogger.Stats.UpdateTotal(Settings.LogActions.ObjectAttacks, 1);

                        StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.ObjectDamageDone, target, weapon, damage);
                        StatsLogger.Stats.UpdateTotal(Settings.LogActions.ObjectDamageDone, damage);
                    }
                }
            }

            // This is triggered when a hit destroys the object
            public static void DeathTrigger(Destructible target, HitData hit)
            {
                // Runs after each Destroy call in RPC_Damage and counts one destroyed object per
                // call.
                if (hit.HaveAttacker()) // Being attacked
                {
                    var attacker = hit.GetAttacker();

                    if (StatsLogger.IsLocalPlayer(attacker))
                    {
                        ItemDrop.ItemData weapon = ((Humanoid)attacker).GetCurrentWeapon();

                        StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.ObjectsDestroyed, target, weapon, 1);
                        StatsLogger.Stats.UpdateTotal(Settings.LogActions.ObjectsDestroyed, 1);
                    }
                }
            }
        }
    }
}
