/*
 * Tracks combat involving the local player through Harmony patches on damage and death methods,
 * feeding counters on StatsLogger.Stats. Both OnDamaged prefixes share SpawnOnDamaged. Hits taken
 * by the local player overwrite LastAttackedPlayer with the attacker or with a cause inferred from
 * the hit's point and direction, and hits the local player deals are cached per victim in
 * RecentlyAttackedByPlayer. The Character.OnDeath prefix turns a cached entry into a kill and
 * removes it, while the Player.OnDeath postfix turns LastAttackedPlayer into a death, clears it
 * and saves the stats file.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimStatsLogger
{
    [HarmonyPatch]
    public static class DamageAndHits
    {
        /// <summary>
        /// Cause of damage to the local player when the hit has no attacker. Unknown is the first
        /// member and therefore the default value, which Targets built for attacker hits also keep.
        /// </summary>
        public enum DeathTypes
        {
            Unknown,
            FallDamage,
            Drowning,
            EdgeOfTheWorld
        }

        /// <summary>
        /// One recorded hit. For attacker hits Character is set and Weapon may be null; for
        /// environmental hits Character stays null and DeathType names the cause. Time is stamped
        /// when the Target is built and refreshed on later hits to the same victim.
        /// </summary>
        public class Target
        {
            public Character Character;
            public HitData Hit;
            public ItemDrop.ItemData Weapon;
            public DeathTypes DeathType;
            public DateTime Time = DateTime.Now;
        }

        /// <summary>
        /// Cleanup timestamps, intervals and TTLs for the attack caches, which StatsLogger.Update
        /// prunes; TTLSecondsAtkByPlayer is also the TTL for collected remote hits.
        /// </summary>
        public static DateTime LastCleanupAtkPlayer = DateTime.Now;
        public static readonly int IntervalSecondsAtkPlayer = 60; // every 1 min
        public static readonly int TTLSecondsAtkPlayer = 30; // for 30s
        public static DateTime LastCleanupAtkByPlayer = DateTime.Now;
        public static readonly int IntervalSecondsAtkByPlayer = 60; // every 1 min
        public static readonly int TTLSecondsAtkByPlayer = 30; // for 30s


        /// <summary>
        /// Keyed by Unity instance ID, so an entry is matched to the object while it exists; an
        /// entry stays until that character's OnDeath removes it or StatsLogger.Update prunes it.
        /// </summary>
        public static Dictionary<int, Target> RecentlyAttackedByPlayer = new Dictionary<int, Target>();

        /// <summary>
        /// The latest thing that damaged the local player. It is replaced on every such hit, so a
        /// death is blamed on the last hit, and PlayerOnDeath resets it to null.
        /// </summary>
        public static Target LastAttackedPlayer = null;

        // Who cause dmg to who
        public static void SpawnOnDamaged<TypeOfObject>(Character __instance, HitData hit)
        {
            // TypeOfObject only tells which patch made the call and decides whether the attacker's
            // weapon is read. A local-player victim always returns from this block, so the
            // attacker-side branch below only handles hits on other characters.
            if (StatsLogger.IsLocalPlayer(__instance)) // Local player takes dmg
            {
                // Did a player cause dmg?
                Character attacker = hit.GetAttacker();
                if (attacker != null) // Attacker exist
                {
                    ItemDrop.ItemData weapon = null;
                    // The weapon is read only when the Humanoid patch made the call, and only from
                    // an attacker that is a Humanoid; any other attacker's weapon stays unknown.
                    if (typeof(TypeOfObject) == typeof(Humanoid))
                    {
                        weapon = (attacker as Humanoid)?.GetCurrentWeapon();
                    }

                    LastAttackedPlayer = new Target
                    {
                        Character = attacker,
                        Hit = hit,
                        Weapon = weapon
                    };

                    // Track
                    StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.TakingHits, attacker, weapon, 1);
                    StatsLogger.Stats.UpdateTotal(Settings.LogActions.TakingHits, 1);

                    // Track
                    StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.DamageTaken, attacker, weapon, hit.GetTotalDamage());
                    // As a prefix this runs before the original OnDamaged, so the recorded amount
                    // is the hit's total as received.
                    StatsLogger.Stats.UpdateTotal(Settings.LogActions.DamageTaken, hit.GetTotalDamage());

                    StatsLogger.Stats.UpdateSingle(Settings.LogActions.Time, Settings.StringDetailsTime.LastDamageTaken.ToString(), 0, false, true);
                    return;
                } // No attacker

                // Some other dmg?
                FieldInfo lastGroundPointInfo = typeof(Character).GetField("m_lastGroundPoint", StatsLogger.Flags);
                Vector3 lastGroundPoint = (Vector3)lastGroundPointInfo.GetValue(__instance);


                FieldInfo lastGroundNormalInfo = typeof(Character).GetField("m_lastGroundNormal", StatsLogger.Flags);
                Vector3 lastGroundNormal = (Vector3)lastGroundNormalInfo.GetValue(__instance);

                // Fall damage!
                if (hit.m_point == lastGroundPoint && hit.m_dir == lastGroundNormal)
                {
                    LastAttackedPlayer = new Target
                    {
                        DeathType = DeathTypes.FallDamage,
                        Hit = hit,
                    };

                    StatsLogger.Stats.UpdateSingle(Settings.LogActions.DamageTaken, Settings.StringDetailsMisc.Gravity.ToString(), hit.GetTotalDamage());
                    StatsLogger.Stats.UpdateTotal(Settings.LogActions.DamageTaken, hit.GetTotalDamage());
                }
                // Drowning?
                else if (hit.m_point == __instance.GetCenterPoint() && hit.m_dir == Vector3.down)
                {
                    LastAttackedPlayer = new Target
                    {
                        DeathType = DeathTypes.Drowning,
                        Hit = hit,
                    };

                    StatsLogger.Stats.UpdateSingle(Settings.LogActions.DamageTaken, Settings.StringDetailsMisc.Drowning.ToString(), hit.GetTotalDamage());
                    StatsLogger.Stats.UpdateTotal(Settings.LogActions.DamageTaken, hit.GetTotalDamage());
                }
                // Edge of the world?
                else if (hit.m_point == Vector3.zero && hit.m_dir == Vector3.zero)
                {
                    LastAttackedPlayer = new Target
                    {
                        DeathType = DeathTypes.EdgeOfTheWorld,
                        Hit = hit,
                    };

                    StatsLogger.Stats.UpdateSingle(Settings.LogActions.DamageTaken, Settings.StringDetailsMisc.EdgeOfTheWorld.ToString(), hit.GetTotalDamage());
                    StatsLogger.Stats.UpdateTotal(Settings.LogActions.DamageTaken, hit.GetTotalDamage());
                }
                // Unknown?
                else
                {
                    // Unmatched hits are still added to the DamageTaken total under Unknown, so
                    // the total includes every attacker-less hit on the local player.
                    LastAttackedPlayer = new Target
                    {
                        DeathType = DeathTypes.Unknown,
                        Hit = hit,
                    };

                    StatsLogger.Stats.UpdateSingle(Settings.LogActions.DamageTaken, Settings.StringDetailsMisc.Unknown.ToString(), hit.GetTotalDamage());
                    StatsLogger.Stats.UpdateTotal(Settings.LogActions.DamageTaken, hit.GetTotalDamage());
                }

                // The LastDamageTaken time entry is stamped after the cause is chosen, just as the
                // attacker branch does before its return.
                StatsLogger.Stats.UpdateSingle(Settings.LogActions.Time, Settings.StringDetailsTime.LastDamageTaken.ToString(), 0, false, true);
                return;
            }

            // From here __instance is someone other than the local player, and only hits whose
            // attacker is the local player are counted.
            if (hit.HaveAttacker()) // Being attacked
            {
                Character attacker = hit.GetAttacker();

                // Did the local player cause dmg?
                if (attacker != null) // Attacker exist
                {
                    if (StatsLogger.IsLocalPlayer(attacker))
                    {
                        // The weapon comes from Player.m_localPlayer in both patches, so here it
                        // is known even when the Character patch made the call.
                        ItemDrop.ItemData weapon = Player.m_localPlayer.GetCurrentWeapon();

                        // Refresh storage
                        if (!RecentlyAttackedByPlayer.ContainsKey(__instance.GetInstanceID()))
                        {
                            RecentlyAttackedByPlayer.Add(__instance.GetInstanceID(), new Target
                            {
                                Character = __instance,
                                Hit = hit,
                                Weapon = weapon
                            });
                        }
                        else
                        {
                            RecentlyAttackedByPlayer[__instance.GetInstanceID()].Time = DateTime.Now;
                            RecentlyAttackedByPlayer[__instance.GetInstanceID()].Hit = hit;
                            RecentlyAttackedByPlayer[__instance.GetInstanceID()].Weapon = weapon;
                        }

                        StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.Attacks, __instance, weapon, 1);
                        StatsLogger.Stats.UpdateTotal(Settings.LogActions.Attacks, 1);

                        StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.DamageDone, __instance, weapon, hit.GetTotalDamage());
                        StatsLogger.Stats.UpdateTotal(Settings.LogActions.DamageDone, hit.GetTotalDamage());
                    }
                }
            }
        }

        /// <summary>
        /// Both OnDamaged prefixes route through SpawnOnDamaged; the type argument is their only
        /// difference.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "OnDamaged")]
        private static void HumanoidOnDamaged(ref Humanoid __instance, HitData hit)
        {
            SpawnOnDamaged<Humanoid>(__instance, hit);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "OnDamaged")]
        private static void CharacterOnDamaged(ref Character __instance, HitData hit)
        {
            SpawnOnDamaged<Character>(__instance, hit);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static void CharacterOnDeath(Character __instance)
        {
            // Only victims still cached count as kills, i.e. hit by the local player and not yet
            // pruned. Removing the entry means a second OnDeath for the same instance ID adds
            // nothing.
            if (RecentlyAttackedByPlayer.ContainsKey(__instance.GetInstanceID()))
            {
                ItemDrop.ItemData weapon = RecentlyAttackedByPlayer[__instance.GetInstanceID()].Weapon;
                StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.Kills, __instance, weapon, 1);
                StatsLogger.Stats.UpdateTotal(Settings.LogActions.Kills, 1);
                RecentlyAttackedByPlayer.Remove(__instance.GetInstanceID());
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static void PlayerOnDeath(Player __instance)
        {
            // This postfix runs on any player's death, but only the local player's death is
            // counted.
            if (!StatsLogger.IsLocalPlayer(__instance))
            {
                return;
            }

            if (LastAttackedPlayer != null)
            {
                // Character is a Unity object, so this check is also false once the attacker has
                // been destroyed. Such a death then goes through the DeathType chain and, with
                // DeathType left at its default, counts as Unknown.
                if (LastAttackedPlayer.Character != null)
                {
                    ItemDrop.ItemData weapon = LastAttackedPlayer.Weapon;
                    StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.Deaths, LastAttackedPlayer.Character, weapon, 1);
                }
                else
                {
                    if (LastAttackedPlayer.DeathType == DeathTypes.FallDamage)
                    {
                        StatsLogger.Stats.UpdateSingle(Settings.LogActions.Deaths, Settings.StringDetailsMisc.Gravity.ToString(), 1);
                    }
                    else if (LastAttackedPlayer.DeathType == DeathTypes.Drowning)
                    {
                        StatsLogger.Stats.UpdateSingle(Settings.LogActions.Deaths, Settings.StringDetailsMisc.Drowning.ToString(), 1);
                    }
                    else if (LastAttackedPlayer.DeathType == DeathTypes.EdgeOfTheWorld)
                    {
                        StatsLogger.Stats.UpdateSingle(Settings.LogActions.Deaths, Settings.StringDetailsMisc.EdgeOfTheWorld.ToString(), 1);
                    }
                    else
                    {
                        StatsLogger.Stats.UpdateSingle(Settings.LogActions.Deaths, Settings.StringDetailsMisc.Unknown.ToString(), 1);
                    }
                }
            }
            else
            {
                DebugLogger.LogWarning("No 'LastAttackedPlayer', this should not be possible.");
                // With no recorded hit, the death is still counted, under Unknown.
                StatsLogger.Stats.UpdateSingle(Settings.LogActions.Deaths, Settings.StringDetailsMisc.Unknown.ToString(), 1);
            }

            StatsLogger.Stats.UpdateSingle(Settings.LogActions.Time, Settings.StringDetailsTime.LastDeath.ToString(), 0, false, true);
            // Total deaths rise by one whichever branch ran above.
            StatsLogger.Stats.UpdateTotal(Settings.LogActions.Deaths, 1);
            // Cleared so that a later death cannot reuse this hit.
            LastAttackedPlayer = null;

            // Stats are written to the character's file on every local death.
            StatsLogger.Stats.SaveFile(Player.m_localPlayer.GetPlayerName());
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Raven), "Damage")]
        private static void RavenDamage(ref Raven __instance, HitData hit)
        {
            if (hit.HaveAttacker()) // Being attacked
            {
                Character attacker = hit.GetAttacker();

                if (attacker != null) // Attacker exist
                {
                    if (StatsLogger.IsLocalPlayer(attacker))
                    {
                        // Hits on a Raven by the local player count as Dismissed under the raven's
                        // m_name; as a postfix, this runs after the original Damage.
                        StatsLogger.Stats.UpdateSingle(Settings.LogActions.Dismissed, __instance.m_name, 1);
                    }
                }
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Damage(ref Character __instance, HitData hit, ZNetView ___m_nview)
        {
            if (hit.HaveAttacker()) // Being attacked
            {
                Character attacker = hit.GetAttacker();

                // Hits on characters whose network view is not owned here are queued in
                // LocalHitCollector instead of being counted. Each carries the ZDO uid, the weapon
                // held when the hit was made and the 30 s TTLSecondsAtkByPlayer.
                if (StatsLogger.IsLocalPlayer(attacker) && !StatsLogger.IsLocalOwner(___m_nview))
                {
                    LocalHitCollector.Hits.Add(new LocalHitCollector.LocalHit
                    {
                        Hit = hit,
                        Target = __instance,
                        Weapon = ((Humanoid)attacker).GetCurrentWeapon(),
                        Type = __instance.GetType(),
                        UID = ___m_nview.GetZDO().m_uid,
                        TTL = TTLSecondsAtkByPlayer
                    });
                }
            }
        }
    }
}
