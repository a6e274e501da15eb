/*
 * Tracks the local player's ranged attacks. A prefix on Attack's private FireProjectileBurst
 * counts each burst once, keyed by ammo and weapon. A prefix on Projectile.OnHit only resolves and
 * logs what a projectile struck and adds no stats.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using static ValheimStatsLogger.StatsLogger;

namespace ValheimStatsLogger
{
    [HarmonyPatch]
    public static class Projectiles
    {
        /// <summary>
        /// Nothing in the plug-in fills it.
        /// </summary>
        public static Dictionary<int, Target> FiredProjectiles = new Dictionary<int, Target>();

        /// <summary>
        /// Holds a struck object and collider, the item involved, and a timestamp set when the
        /// entry is created.
        /// </summary>
        public class Target
        {
            public GameObject Object;
            public Collider Collider;
            public ItemDrop.ItemData Item;
            public DateTime Time = DateTime.Now;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        private static void AttackFireProjectileBurst(ref Attack __instance, ItemDrop.ItemData ___m_ammoItem, ItemDrop.ItemData ___m_weapon, Humanoid ___m_character)
        {
            // The three-underscore parameters are private Attack fields that Harmony injects, and
            // m_character is the attacker checked here.
            if (!IsLocalPlayer(___m_character)) return;
            DebugLogger.Log($"[DEBUG]: {___m_weapon.m_shared.m_name} using {___m_ammoItem?.m_shared?.m_name} x{__instance?.m_projectiles}");

            // Counting is per burst rather than per projectile, so a burst with m_projectiles set
            // to 3 still adds 1.
            Stats.UpdateCombinedSingle(Settings.LogActions.ProjectilesFired, ___m_ammoItem, ___m_weapon);
            Stats.UpdateTotal(Settings.LogActions.ProjectilesFired, 1);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        private static void ProjectileOnHit(ref Projectile __instance, Collider collider, Character ___m_owner, ItemDrop.ItemData ___m_spawnItem)
        {
            if (!IsLocalPlayer(___m_owner)) return;
            // Only projectiles that spawn something on hit or came from an item are inspected.
            if (__instance.m_spawnOnHit != null || ___m_spawnItem != null)
            {
                // Unity's implicit bool conversion on the collider is false for null or destroyed
                // colliders, so FindHitObject only runs on a live one.
                GameObject go = collider ? Projectile.FindHitObject(collider) : null;
                if (go != null)
                    DebugLogger.Log($"[DEBUG] {___m_spawnItem?.m_shared.m_name} {go.GetType()}");
            }
        }
    }
}
