/*
 * Collects the local player's stats for hits on trees, logs and building pieces by patching the
 * game with Harmony. Prefix and postfix patches on the `Damage` methods queue a
 * `LocalHitCollector.LocalHit` when the local player hits an object whose network view the local
 * client does not own. Transpilers on the `RPC_Damage` methods insert calls to static trigger
 * methods at points inside the damage handling, and those triggers add attack, damage and kill
 * counts to `StatsLogger.Stats`. For building pieces, a per-instance dictionary remembers the
 * local player's last hit, so that a later `Destroy` can be credited to the right weapon. All
 * counters are written twice: once per target and weapon, and once as a running total.
 */
namespace ValheimStatsLogger
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Reflection.Emit;
    using BepInEx;
    using UnityEngine;
    using UnityEngine.UI;
    using HarmonyLib;

    /// <summary>
    /// Patches for `TreeBase` and `TreeLog`. They queue remote hits and insert the damage and
    /// destruction counters into `RPC_Damage`.
    /// </summary>
    [HarmonyPatch]
    public static class Trees
    {
        /// <summary>
        /// Runs after `TreeBase.Damage` and only queues hits made by the local player on trees it
        /// does not own. `ZDO.m_uid` identifies the object in the queued hit, so a tree without a
        /// ZDO is skipped instead of throwing.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(TreeBase), "Damage")]
        private static void DamageTree(TreeBase __instance, HitData hit, ZNetView ___m_nview)
        {
            if (hit.HaveAttacker())
            {
                Character attacker = hit.GetAttacker();
                if (StatsLogger.IsLocalPlayer(attacker) && !StatsLogger.IsLocalOwner(___m_nview))
                {
                    ZDO zdo = ___m_nview.GetZDO();
                    if (zdo == null)
                        return;

                    LocalHitCollector.Hits.Add(new LocalHitCollector.LocalHit()
                    {
                        Hit = hit,
                        Target = __instance,
                        Weapon = ((Player)attacker).GetCurrentWeapon(),
                        Type = __instance.GetType(),
                        UID = zdo.m_uid
                    });
                }
            }
        }

        /// <summary>
        /// Same filter as `DamageTree`, but as a prefix on `TreeLog.Damage`. Unlike the tree
        /// version, it reads `GetZDO().m_uid` without a null check.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TreeLog), "Damage")]
        private static void DamageLog(ref TreeLog __instance, ref HitData hit, ZNetView ___m_nview)
        {
            if (hit.HaveAttacker())
            {
                Character attacker = hit.GetAttacker();
                if (StatsLogger.IsLocalPlayer(attacker) && !StatsLogger.IsLocalOwner(___m_nview))
                {
                    LocalHitCollector.Hits.Add(new LocalHitCollector.LocalHit()
                    {
                        Hit = hit,
                        Target = __instance,
                        Weapon = ((Player)attacker).GetCurrentWeapon(),
                        Type = __instance.GetType(),
                        UID = ___m_nview.GetZDO().m_uid
                    });
                }
            }
        }

        /// <summary>
        /// Rewrites `TreeBase.RPC_Damage` so that `DamageTrigger` runs right after `Shake` is
        /// called and `DeathTrigger` runs right after `SpawnLog` is called.
        /// </summary>
        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        public static class TreeBase_RPC_Damage_DamageAndDeath
        {
            [HarmonyTranspiler]
            public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                // Counts the patch sites found. This count is compared with `Inserts` so that a
                // game update that moves or renames the target calls shows up in the log.
                int applied = 0;

                MethodInfo miShake = AccessTools.Method(typeof(TreeBase), "Shake");
                MethodInfo miSpawnLog = AccessTools.Method(typeof(TreeBase), "SpawnLog");
                MethodInfo miDamageTrigger = AccessTools.Method(typeof(TreeBase_RPC_Damage_DamageAndDeath), nameof(TreeBase_RPC_Damage_DamageAndDeath.DamageTrigger));
                MethodInfo miDeathTrigger = AccessTools.Method(typeof(TreeBase_RPC_Damage_DamageAndDeath), nameof(TreeBase_RPC_Damage_DamageAndDeath.DeathTrigger));

                List<CodeInstruction> instructionList = new List<CodeInstruction>(instructions);

                for (int i = 0; i < instructionList.Count; i++)
                {
                    // The three inserts all go to `i + 1`, so each one lands before the previous
                    // one. The final order after the matched call is `Ldarg_0`, `Ldarg_2`, then
                    // the call. That pushes this instance and the method's second parameter as
                    // `(target, hit)`. The loop then steps over the inserted instructions, which
                    // never match the target calls.
                    if (instructionList[i].opcode == OpCodes.Call && (MethodInfo)instructionList[i].operand == miShake)
                    {
                        instructionList.Insert(i + 1, new CodeInstruction(OpCodes.Call, miDamageTrigger));
                        instructionList.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_2)); // hitData
                        instructionList.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0)); // treeBase

                        DebugLogger.Log($"{typeof(TreeBase_RPC_Damage_DamageAndDeath)} [TreeBase RPC_Damage {miDamageTrigger.Name}] applied.");
                        applied++;
                    }

                    // TreeBase.SpawnLog
                    if (instructionList[i].opcode == OpCodes.Call && (MethodInfo)instructionList[i].operand == miSpawnLog)
                    {
                        instructionList.Insert(i + 1, new CodeInstruction(OpCodes.Call, miDeathTrigger));
                        instructionList.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_2)); // hitData
                        instructionList.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0)); // treeBase

                        DebugLogger.Log($"{typeof(TreeBase_RPC_Damage_DamageAndDeath)} [TreeBase RPC_Damage {miDeathTrigger.Name}] applied.");
                        applied++;
                    }
                }

                // Zero matches means neither trigger will ever fire, so this is an error. Any
                // other count different from `Inserts` (for example, `Shake` called twice, giving
                // 3) is only a warning, because the triggers still run.
                if (applied == 0)
                    DebugLogger.LogError($"{typeof(TreeBase_RPC_Damage_DamageAndDeath)} [TreeBase RPC_Damage] failed.");
                else if(applied != Inserts)
                    DebugLogger.LogWarning($"{typeof(TreeBase_RPC_Damage_DamageAndDeath)} [TreeBase RPC_Damage] applied {applied}/{Inserts}.");

                return instructionList.AsEnumerable();
            }

            /// <summary>
            /// Called from inside `RPC_Damage` once per hit that reaches the `Shake` call. For a
            /// hit of 35 total damage from the local player, it adds 1 to `TreeAttacks` and 35 to
            /// `TreeDamageDone`, both for this target and weapon and in the totals.
            /// </summary>
            public static void DamageTrigger(TreeBase target, HitData hit)
            {
                float totalDamage = hit.GetTotalDamage();
                if (hit.HaveAttacker() && StatsLogger.IsLocalPlayer(hit.GetAttacker()))
                {
                    // The cast throws if the local attacker is not a Player. IsLocalPlayer
                    // is assumed to rule that out.
                    var weapon = ((Player)hit.GetAttacker()).GetCurrentWeapon();

                    StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.TreeAttacks, target, weapon, 1);
                    StatsLogger.Stats.UpdateTotal(Settings.LogActions.TreeAttacks, 1);

                    StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.TreeDamageDone, target, weapon, totalDamage);
                    StatsLogger.Stats.UpdateTotal(Settings.LogActions.TreeDamageDone, totalDamage);
                }
            }

            /// <summary>
            /// Runs once the tree has spawned its log and credits one `TreesCut` to the local
            /// player's current weapon. The weapon is read at this moment, not taken from the
            /// earlier hit.
            /// </summary>
            public static void DeathTrigger(TreeBase target, HitData hit)
            {
                if (hit.HaveAttacker() && StatsLogger.IsLocalPlayer(hit.GetAttacker()))
                {
                    var weapon = ((Player)hit.GetAttacker()).GetCurrentWeapon();
                    StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.TreesCut, target, weapon, 1);
                    StatsLogger.Stats.UpdateTotal(Settings.LogActions.TreesCut, 1);
                }
            }

            /// <summary>
            /// The expected number of patch sites: one for `Shake` and one for `SpawnLog`.
            /// </summary>
            private static readonly int Inserts = 2;
        }

        /// <summary>
        /// The same approach for `TreeLog.RPC_Damage`. Damage is hooked after the
        /// `EffectList.Create` call and death after `TreeLog.Destroy`. Logs are counted under the
        /// Object actions, not the Tree ones.
        /// </summary>
        [HarmonyPatch(typeof(TreeLog), "RPC_Damage")]
        public static class TreeLog_RPC_Damage_DamageAndDeath
        {
            [HarmonyTranspiler]
            public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                // Every `callvirt` to `EffectList.Create` in the method matches. If it creates
                // effects in more than one place, damage is counted at each of them and the
                // warning below reports more than 2 applied.
                int applied = 0;

                MethodInfo miCreate = AccessTools.Method(typeof(EffectList), "Create");
                MethodInfo miDestroy = AccessTools.Method(typeof(TreeLog), "Destroy");
                MethodInfo miDamageTrigger = AccessTools.Method(typeof(TreeLog_RPC_Damage_DamageAndDeath), nameof(TreeLog_RPC_Damage_DamageAndDeath.DamageTrigger));
                MethodInfo miDeathTrigger = AccessTools.Method(typeof(TreeLog_RPC_Damage_DamageAndDeath), nameof(TreeLog_RPC_Damage_DamageAndDeath.DeathTrigger));

                List<CodeInstruction> instructionList = new List<CodeInstruction>(instructions);
                
                for (int i = 0; i < instructionList.Count; i++)
                {
                    // EffectList.Create
                    if (instructionList[i].opcode == OpCodes.Callvirt && (MethodInfo)instructionList[i].operand == miCreate)
                    {
                        instructionList.Insert(i + 1, new CodeInstruction(OpCodes.Call, miDamageTrigger));
                        instructionList.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_2)); // hitData
                        instructionList.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0)); // treeLog

                        DebugLogger.Log($"{typeof(TreeLog_RPC_Damage_DamageAndDeath)} [TreeLog RPC_Damage {miDamageTrigger.Name}] applied.");
                        applied++;
                    }

                    // TreeLog.Destroy
                    if (instructionList[i].opcode == OpCodes.Call && (MethodInfo)instructionList[i].operand == miDestroy)
                    {
                        instructionList.Insert(i + 1, new CodeInstruction(OpCodes.Call, miDeathTrigger));
                        instructionList.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_2)); // hitData
                        instructionList.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0)); // treeLog

                        DebugLogger.Log($"{typeof(TreeLog_RPC_Damage_DamageAndDeath)} [TreeLog RPC_Damage {miDeathTrigger.Name}] applied.");
                        applied++;
                    }
                }

                if (applied == 0)
                    DebugLogger.LogError($"{typeof(TreeLog_RPC_Damage_DamageAndDeath)} [TreeLog RPC_Damage] failed.");
                else if (applied != Inserts)
                    DebugLogger.LogWarning($"{typeof(TreeLog_RPC_Damage_DamageAndDeath)} [TreeLog RPC_Damage] applied {applied}/{Inserts}.");

                return instructionList.AsEnumerable();
            }

            /// <summary>
            /// Mirrors the tree `DamageTrigger`. Each hit adds 1 to `ObjectAttacks` and its total
            /// damage to `ObjectDamageDone`.
            /// </summary>
            public static void DamageTrigger(TreeLog target, HitData hit)
            {
                float totalDamage = hit.GetTotalDamage();
                if (hit.HaveAttacker() && StatsLogger.IsLocalPlayer(hit.GetAttacker()))
                {
                    var weapon = ((Player)hit.GetAttacker()).GetCurrentWeapon();

                    StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.ObjectAttacks, target, weapon, 1);
                    StatsLogger.Stats.UpdateTotal(Settings.LogActions.ObjectAttacks, 1);

                    StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.ObjectDamageDone, target, weapon, totalDamage);
                    StatsLogger.Stats.UpdateTotal(Settings.LogActions.ObjectDamageDone, totalDamage);
                }
            }

            /// <summary>
            /// Adds one `ObjectsDestroyed` for the local player when the log's `Destroy` call has
            /// run inside `RPC_Damage`.
            /// </summary>
            public static void DeathTrigger(TreeLog target, HitData hit)
            {
                if (hit.HaveAttacker() && StatsLogger.IsLocalPlayer(hit.GetAttacker()))
                {
                    var weapon = ((Player)hit.GetAttacker()).GetCurrentWeapon();
                    StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.ObjectsDestroyed, target, weapon, 1);
                    StatsLogger.Stats.UpdateTotal(Settings.LogActions.ObjectsDestroyed, 1);
                }
            }

            /// <summary>
            /// One site each is expected for `EffectList.Create` and `TreeLog.Destroy`.
            /// </summary>
            private static readonly int Inserts = 2;
        }
    }

    /// <summary>
    /// Patches for building pieces (`WearNTear`). Destruction is not hooked inside `RPC_Damage`.
    /// Instead it is credited later in `DestroyPieces`, using the last recorded local hit.
    /// </summary>
    [HarmonyPatch]
    public static class Structures
    {
        // Try to attribute destructions to local player.
        public static Dictionary<int, Target> LastAttackedByPlayer = new Dictionary<int, Target>();
        /// <summary>
        /// This timestamp and the interval and TTL values below are not read by the code in this
        /// file.
        /// </summary>
        public static DateTime LastCleanup = DateTime.Now;

        // All damage that gets recv. by owner uses this function.
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        public static class WearNTear_RPC_Damage_Damage
        {
            /// <summary>
            /// Inserts `DamageTrigger(target, hit, dmg)` two instructions after each call to
            /// `WearNTear.ApplyDamage`, so it runs after the instruction that follows that call.
            /// </summary>
            [HarmonyTranspiler]
            public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                int applied = 0;
                MethodInfo miApplyDamage = AccessTools.Method(typeof(WearNTear), "ApplyDamage");
                MethodInfo miDamageTrigger = AccessTools.Method(typeof(WearNTear_RPC_Damage_Damage), nameof(WearNTear_RPC_Damage_Damage.DamageTrigger));
                List<CodeInstruction> instructionList = new List<CodeInstruction>(instructions);

                for (int i = 0; i < instructionList.Count; i++)
                {
                    // WearNTear.ApplyDamage
                    if (instructionList[i].opcode == OpCodes.Call && (MethodInfo)instructionList[i].operand == miApplyDamage)
                    {
                        // Inserting at `i + 2` in reverse order gives `Ldarg_0`, `Ldarg_2`, a copy
                        // of `instructionList[i - 1]`, then the call. The copy re-emits whatever
                        // pushed `ApplyDamage`'s last argument, so the trigger receives the same
                        // damage value. This depends on that argument being loaded by a single
                        // instruction placed just before the call.
                        instructionList.Insert(i + 2, new CodeInstruction(OpCodes.Call, miDamageTrigger));
                        instructionList.Insert(i + 2, instructionList[i - 1]); // float dmg
                        instructionList.Insert(i + 2, new CodeInstruction(OpCodes.Ldarg_2)); // hitData
                        instructionList.Insert(i + 2, new CodeInstruction(OpCodes.Ldarg_0)); // wearNTear

                        DebugLogger.Log($"{typeof(WearNTear_RPC_Damage_Damage)} [WearNTear RPC_Damage {miDamageTrigger.Name}] applied.");
                        applied++;
                    }
                }

                if (applied == 0)
                    DebugLogger.LogError($"{typeof(WearNTear_RPC_Damage_Damage)} [WearNTear RPC_Damage] failed.");
                else if (applied != Inserts)
                    DebugLogger.LogWarning($"{typeof(WearNTear_RPC_Damage_Damage)} [WearNTear RPC_Damage] applied {applied}/{Inserts}.");

                return instructionList.AsEnumerable();
            }

            /// <summary>
            /// Records and counts structure damage. A local player's hit replaces any earlier entry
            /// for this piece with a fresh `Target`, so the entry always holds the latest local
            /// hit. A hit by any other attacker removes the entry, so a piece finished off by
            /// someone else is not credited to the local player. Hits without an attacker leave the
            /// entry unchanged.
            /// </summary>
            public static void DamageTrigger(WearNTear target, HitData hit, float dmg)
            {
                if (hit.HaveAttacker())
                {
                    Character attacker = hit.GetAttacker();
                    if (StatsLogger.IsLocalPlayer(attacker))
                    {
                        var weapon = ((Player)attacker).GetCurrentWeapon();

                        // `Dictionary.Add` throws on a duplicate key, which is why any old entry
                        // is removed first.
                        if (LastAttackedByPlayer.ContainsKey(target.GetInstanceID()))
                            LastAttackedByPlayer.Remove(target.GetInstanceID());
                        LastAttackedByPlayer.Add(target.GetInstanceID(), new Target { Hit = hit, Time = DateTime.Now, Weapon = weapon });

                        StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.StructureAttacks, target, weapon, 1);
                        StatsLogger.Stats.UpdateTotal(Settings.LogActions.StructureAttacks, 1);

                        StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.StructureDamageDone, target, weapon, dmg);
                        StatsLogger.Stats.UpdateTotal(Settings.LogActions.StructureDamageDone, dmg);
                    }
                    else
                    {
                        if (LastAttackedByPlayer.ContainsKey(target.GetInstanceID()))
                            LastAttackedByPlayer.Remove(target.GetInstanceID());
                    }
                }
            }

            private static readonly int Inserts = 1;
        }

        /// <summary>
        /// The local player's last hit on a piece and the weapon used. `Time` defaults to when the
        /// entry is created.
        /// </summary>
        public class Target
        {
            public HitData Hit;
            public ItemDrop.ItemData Weapon;
            public DateTime Time = DateTime.Now;
        }

        public static readonly int IntervalSeconds = 10;
        public static readonly int TTLSeconds = 5;

        /// <summary>
        /// Runs before `WearNTear.Destroy`. If the piece's last recorded attacker was the local
        /// player, it adds one `StructuresDestroyed` for the weapon stored at that hit. It then
        /// removes the entry, so a second `Destroy` for the same instance counts nothing.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "Destroy")]
        private static void DestroyPieces(ref WearNTear __instance, Piece ___m_piece)
        {
            // Entries are keyed by Unity's `GetInstanceID`, so they match only the same live
            // object that `DamageTrigger` recorded.
            if (LastAttackedByPlayer.ContainsKey(__instance.GetInstanceID()))
            {
                ItemDrop.ItemData weapon = LastAttackedByPlayer[__instance.GetInstanceID()].Weapon;

                StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.StructuresDestroyed, __instance, weapon, 1);
                StatsLogger.Stats.UpdateTotal(Settings.LogActions.StructuresDestroyed, 1);

                LastAttackedByPlayer.Remove(__instance.GetInstanceID());
            }
        }

        /// <summary>
        /// Queues the local player's hits on pieces it does not own, like the tree prefixes. Damage
        /// on pieces it does own is counted through the `RPC_Damage` transpiler instead.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "Damage")]
        private static void Damage(ref WearNTear __instance, ref HitData hit, ZNetView ___m_nview)
        {
            if (hit.HaveAttacker())
            {
                Character attacker = hit.GetAttacker();
                if (StatsLogger.IsLocalPlayer(attacker) && !StatsLogger.IsLocalOwner(___m_nview))
                {
                    LocalHitCollector.Hits.Add(new LocalHitCollector.LocalHit()
                    {
                        Hit = hit,
                        Target = __instance,
                        Weapon = ((Player)attacker).GetCurrentWeapon(),
                        Type = __instance.GetType(),
                        UID = ___m_nview.GetZDO().m_uid
                    });
                }
            }
        }
    }
}
