/*
 * Confirms and credits hits that damage patches buffer in the shared Hits list. When the game
 * draws in-world damage text, Damaged matches the text position against each buffered hit point,
 * marks the first unconfirmed match as registered, and adds attack and damage stats chosen by
 * target type. When a ZDO is destroyed, Destroyed finds a registered hit with that ZDOID, removes
 * it, and credits a kill, a felled tree, a destroyed object or structure, or a mined rock. Damage
 * text must therefore arrive before the destroy for a kill to count.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using static ValheimStatsLogger.StatsLogger;

namespace ValheimStatsLogger
{
    [HarmonyPatch]
    public class LocalHitCollector
    {
        /// <summary>
        /// Holds one buffered hit. UID matches destroys, Target and Weapon form the stat keys,
        /// Hit.m_point is matched against damage-text positions, and Type selects the stat
        /// category.
        /// </summary>
        public class LocalHit
        {
            public ZDOID UID;
            public object Target;
            public ItemDrop.ItemData Weapon;
            public HitData Hit;
            public Type Type;
            /// <summary>
            /// Stays false until Damaged sees matching damage text, and Destroyed ignores hits that
            /// are still false.
            /// </summary>
            public bool HitRegistered = false;
            /// <summary>
            /// StatsLogger.Update removes the hit once it is older than TTL seconds, counted from
            /// Time.
            /// </summary>
            public float TTL = 5f;
            /// <summary>
            /// Damaged resets this to the moment of confirmation, so the expiry window restarts
            /// from there.
            /// </summary>
            public DateTime Time = DateTime.Now;
        }
        /// <summary>
        /// This static list is shared by the damage prefixes that add entries and by the two
        /// handlers below that read and remove them.
        /// </summary>
        public static List<LocalHit> Hits = new List<LocalHit>();

        // Cleanup
        public static DateTime LastCleanup = DateTime.Now;
        public static readonly int IntervalSeconds = 10;


        [HarmonyPrefix]
        [HarmonyPatch(typeof(DamageText), nameof(DamageText.AddInworldText))]
        private static void Damaged(ref DamageText __instance, DamageText.TextType type, Vector3 pos, float distance, float dmg, bool mySelf)
        {
            // Don't need to record on non own hits.
            // Dont need to collect any zero hits.
            if (Hits.Count <= 0)
                return;

            // Vector3.Equals compares components exactly. Only the first unconfirmed hit at the
            // point is taken, so two hits at one point are confirmed one damage text at a time, in
            // list order.
            LocalHit lh = null;
            foreach (LocalHit f in Hits)
            {
                if (f.Hit.m_point.Equals(pos) && !f.HitRegistered)
                {
                    lh = f;
                    DebugLogger.Log($"[LocalHitCollector] HIT FOUND: {lh.Type}");
                    break;
                }
            }

            if (lh != null)
            {
                // Should never happen, but since it gets a zero at times.
                if (dmg <= 0f)
                {
                    // A matched hit with zero or negative damage is dropped entirely, so it adds
                    // no stats and cannot later earn a kill.
                    Hits.Remove(lh);
                    return;
                }

                // Hit confirmed
                // Kept in the list after confirmation because Destroyed needs it to credit the
                // kill.
                lh.HitRegistered = true; // Dont wanna remove it as we need it for DestroyZDO
                lh.Time = DateTime.Now;

                // Types are compared exactly, not by inheritance, so a target whose runtime type
                // is none of those listed records nothing.
                Type t = lh.Type;

                DebugLogger.Log($"[LocalHitCollector] HIT REGISTERED: {t} {dmg}");

                if (t == typeof(Character) ||
                    t == typeof(Humanoid) ||
                    t == typeof(Player))
                {
                    // Only these three types reach the cast to Character. A damage text of 12.5
                    // adds 1 attack and 12.5 damage, both per target and weapon and in the totals.
                    Stats.UpdateCombinedSingle(Settings.LogActions.Attacks, (Character)lh.Target, lh.Weapon);
                    Stats.UpdateTotal(Settings.LogActions.Attacks, 1);
                    Stats.UpdateCombinedSingle(Settings.LogActions.DamageDone, (Character)lh.Target, lh.Weapon, dmg);
                    Stats.UpdateTotal(Settings.LogActions.DamageDone, dmg);
                }
                else if (t == typeof(TreeBase))
                {
                    Stats.UpdateCombinedSingle(Settings.LogActions.TreeAttacks, lh.Target, lh.Weapon);
                    Stats.UpdateTotal(Settings.LogActions.TreeAttacks, 1);
                    Stats.UpdateCombinedSingle(Settings.LogActions.TreeDamageDone, lh.Target, lh.Weapon, dmg);
                    Stats.UpdateTotal(Settings.LogActions.TreeDamageDone, dmg);
                }
                else if (t == typeof(TreeLog))
                {
                    // TreeLog and Destructible targets share the object counters.
                    Stats.UpdateCombinedSingle(Settings.LogActions.ObjectAttacks, lh.Target, lh.Weapon);
                    Stats.UpdateTotal(Settings.LogActions.ObjectAttacks, 1);
                    Stats.UpdateCombinedSingle(Settings.LogActions.ObjectDamageDone, lh.Target, lh.Weapon, dmg);
                    Stats.UpdateTotal(Settings.LogActions.ObjectDamageDone, dmg);
                }
                else if (t == typeof(WearNTear))
                {
                    Stats.UpdateCombinedSingle(Settings.LogActions.StructureAttacks, lh.Target, lh.Weapon);
                    Stats.UpdateTotal(Settings.LogActions.StructureAttacks, 1);
                    Stats.UpdateCombinedSingle(Settings.LogActions.StructureDamageDone, lh.Target, lh.Weapon, dmg);
                    Stats.UpdateTotal(Settings.LogActions.StructureDamageDone, dmg);
                }
                else if (t == typeof(Destructible))
                {
                    Stats.UpdateCombinedSingle(Settings.LogActions.ObjectAttacks, lh.Target, lh.Weapon);
                    Stats.UpdateTotal(Settings.LogActions.ObjectAttacks, 1);
                    Stats.UpdateCombinedSingle(Settings.LogActions.ObjectDamageDone, lh.Target, lh.Weapon, dmg);
                    Stats.UpdateTotal(Settings.LogActions.ObjectDamageDone, dmg);
                }
                else if (t == typeof(MineRock5))
                {
                    Stats.UpdateCombinedSingle(Settings.LogActions.RockAttacks, lh.Target, lh.Weapon);
                    Stats.UpdateCombinedSingle(Settings.LogActions.RockDamageDone, lh.Target, lh.Weapon, dmg);
                    Stats.UpdateTotal(Settings.LogActions.RockAttacks, 1);
                    Stats.UpdateTotal(Settings.LogActions.RockDamageDone, dmg);
                }
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO))]
        private static void Destroyed(ZDOID uid)
        {
            // The early return skips the search for every destroyed ZDO while nothing is buffered.
            if (Hits.Count <= 0)
                return;

            // Same Target can be hit multiple times. Buffer it until we find destroyed ZDO and count the kill for the attacker.
            // Unconfirmed hits earn no kill, so a blow that did no damage cannot count as the
            // destroying one.
            LocalHit lh = Hits.Find(item => item.UID == uid && item.HitRegistered);

            if (lh != null)
            {
                DebugLogger.Log($"[LocalHitCollector] ZDO DESTROYED: {lh.Type}");
                // The hit is removed before crediting, so it cannot credit a second destroy, while
                // other registered hits on the same UID stay in the list.
                Hits.Remove(lh);

                Type t = lh.Type;
                if (t == typeof(Character) ||
                    t == typeof(Humanoid) ||
                    t == typeof(Player))
                {
                    Stats.UpdateCombinedSingle(Settings.LogActions.Kills, (Character)lh.Target, lh.Weapon);
                    Stats.UpdateTotal(Settings.LogActions.Kills, 1);
                }
                else if (t == typeof(TreeBase))
                {
                    Stats.UpdateCombinedSingle(Settings.LogActions.TreesCut, lh.Target, lh.Weapon);
                    Stats.UpdateTotal(Settings.LogActions.TreesCut, 1);
                }
                else if (t == typeof(TreeLog))
                {
                    Stats.UpdateCombinedSingle(Settings.LogActions.ObjectsDestroyed, lh.Target, lh.Weapon);
                    Stats.UpdateTotal(Settings.LogActions.ObjectsDestroyed, 1);
                }
                else if (t == typeof(WearNTear))
                {
                    Stats.UpdateCombinedSingle(Settings.LogActions.StructuresDestroyed, lh.Target, lh.Weapon);
                    Stats.UpdateTotal(Settings.LogActions.StructuresDestroyed, 1);
                }
                else if (t == typeof(Destructible))
                {
                    Stats.UpdateCombinedSingle(Settings.LogActions.ObjectsDestroyed, lh.Target, lh.Weapon);
                    Stats.UpdateTotal(Settings.LogActions.ObjectsDestroyed, 1);
                }
                else if (t == typeof(MineRock5))
                {
                    Stats.UpdateCombinedSingle(Settings.LogActions.RocksMined, lh.Target, lh.Weapon);
                    Stats.UpdateTotal(Settings.LogActions.RocksMined, 1);
                }
            }
        }
    }
}
