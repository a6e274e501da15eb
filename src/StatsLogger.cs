/*
 * Runs as a BepInEx plugin that collects per-character gameplay statistics for Valheim. Awake
 * applies the Harmony patches, loads settings and starts the UI. Update then runs each frame. It
 * prunes time-limited tracking entries held in static state on DamageAndHits, Structures and
 * LocalHitCollector, and adds the frame's delta time to counters in the shared Settings instance
 * for every state the local player is in. The static helpers convert Unix timestamps, build random
 * strings and test whether an object, character or inventory belongs to the local player.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimStatsLogger
{
    /// <summary>
    /// Plugin entry point; GUID, DisplayName and Version feed the BepInPlugin attribute, and GUID
    /// is also used as the Harmony id and the debug log prefix.
    /// </summary>
    [BepInPlugin(GUID, DisplayName, Version)]
    public class StatsLogger : BaseUnityPlugin
    {
        public const String GUID = "de.selvevo.statslogger";
        public const String DisplayName = "Stats Logger (by selvevo)";
        public const String Version = "1.2.2";
        public const String Description = "Stats Logging for your Characters!";
        /// <summary>
        /// Covers public and non-public members, static and instance, so reflection can reach
        /// private game fields such as m_seman.
        /// </summary>
        public const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Single shared statistics store used by the whole plugin; Update writes to it every
        /// frame.
        /// </summary>
        public static Settings Stats = new Settings();
        public static bool Debugging = false;

        /// <summary>
        /// Picks each of length characters independently and uniformly from chars via the shared
        /// RNG, so characters may repeat; length 0 gives an empty string.
        /// </summary>
        public static string RandomString(int length, string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789")
        {
            return new string(Enumerable.Repeat(chars, length)
              .Select(s => s[RNG.Next(s.Length)]).ToArray());
        }
        /// <summary>
        /// Adds whole or fractional seconds to the UTC epoch, e.g. 86400 gives 1970-01-02 00:00
        /// UTC, then converts to local time only when asked.
        /// </summary>
        public static DateTime UnixTimeStampToDateTime(ulong unixTimeStamp, bool outputAsLocalTime = false)
        {
            DateTime unixStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            if (outputAsLocalTime)
            {
                unixStart = unixStart.AddSeconds(unixTimeStamp).ToLocalTime();
            }
            else
            {
                unixStart = unixStart.AddSeconds(unixTimeStamp).ToUniversalTime();
            }
            return unixStart;
        }
        /// <summary>
        /// Inverse of UnixTimeStampToDateTime; the value is first normalised to UTC and the cast
        /// drops fractional seconds, so 12.9 seconds after the epoch yields 12.
        /// </summary>
        public static ulong DateTimeToUnixTimeStamp(DateTime dateTime)
        {
            var timeSpan = dateTime.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return (ulong)timeSpan.TotalSeconds;
        }
        private static System.Random RNG = new System.Random();

        /// <summary>
        /// Sets the log prefix before patching so messages from patched methods carry it, then
        /// loads saved stats before the UI is initialised.
        /// </summary>
        private void Awake()
        {
            DebugLogger.Prefix = GUID;
            var harmony = new Harmony(GUID);
            // Applies every Harmony patch class in this assembly.
            harmony.PatchAll();

            Stats.LoadSettings();

            UserInterface.Init();
        }

        /// <summary>
        /// Runs once per frame: first the periodic cleanups of tracking collections, then time
        /// accounting for the local player.
        /// </summary>
        private void Update()
        {
            // Sweeps at most once per interval rather than every frame; an entry is removed on the
            // first sweep after its Time is older than the TTL.
            if (DamageAndHits.LastCleanupAtkByPlayer < DateTime.Now.AddSeconds(-DamageAndHits.IntervalSecondsAtkByPlayer))
            {
                DamageAndHits.LastCleanupAtkByPlayer = DateTime.Now;
                if (DamageAndHits.RecentlyAttackedByPlayer.Count > 0)
                {
                    // Keys are copied into a list first because removing from a dictionary while
                    // enumerating its Keys throws.
                    List<int> old = (
                        from key in DamageAndHits.RecentlyAttackedByPlayer.Keys
                        where DamageAndHits.RecentlyAttackedByPlayer[key].Time < DateTime.Now.AddSeconds(-DamageAndHits.TTLSecondsAtkByPlayer)
                        select key).ToList();
                    foreach (int uid in old)
                    {
                        DebugLogger.Log(String.Format("[DamageAndHits.RecentlyAttackedByPlayer] REM {0}", uid));
                        DamageAndHits.RecentlyAttackedByPlayer.Remove(uid);
                    }
                }
            }
            if (DamageAndHits.LastCleanupAtkPlayer < DateTime.Now.AddSeconds(-DamageAndHits.IntervalSecondsAtkPlayer))
            {
                DamageAndHits.LastCleanupAtkPlayer = DateTime.Now;
                // Tracks only a single last attacker, so expiry simply clears it.
                if (DamageAndHits.LastAttackedPlayer != null)
                {
                    if (DamageAndHits.LastAttackedPlayer.Time < DateTime.Now.AddSeconds(-DamageAndHits.TTLSecondsAtkPlayer))
                    {
                        // Uses the entry's character name when Character tests true, otherwise
                        // "unknown".
                        DebugLogger.Log("[DamageAndHits.LastAttackedPlayer] REM " + (DamageAndHits.LastAttackedPlayer.Character ? DamageAndHits.LastAttackedPlayer.Character.m_name : "unknown"));
                        DamageAndHits.LastAttackedPlayer = null;
                    }
                }
            }
            // Same interval-and-TTL sweep as above, applied to structures hit by the player.
            if (Structures.LastCleanup < DateTime.Now.AddSeconds(-Structures.IntervalSeconds))
            {
                Structures.LastCleanup = DateTime.Now;
                if (Structures.LastAttackedByPlayer.Count > 0)
                {
                    List<int> old = (
                        from key in Structures.LastAttackedByPlayer.Keys
                        where Structures.LastAttackedByPlayer[key].Time < DateTime.Now.AddSeconds(-Structures.TTLSeconds)
                        select key).ToList();
                    foreach (int uid in old)
                    {
                        DebugLogger.Log(String.Format("[Structures.LastAttackedByPlayer] REM {0}", uid));
                        Structures.LastAttackedByPlayer.Remove(uid);
                    }
                }
            }
            // Unlike the other sweeps, each hit carries its own TTL, so hits added together can
            // expire at different times.
            if (LocalHitCollector.LastCleanup < DateTime.Now.AddSeconds(-LocalHitCollector.IntervalSeconds))
            {
                if (LocalHitCollector.Hits.Count > 0)
                {
                    // Materialised to a list so Hits can be modified in the loop below.
                    List<LocalHitCollector.LocalHit> old = (
                        from item in LocalHitCollector.Hits
                        where item.Time < DateTime.Now.AddSeconds(-item.TTL)
                        select item).ToList();
                    foreach (LocalHitCollector.LocalHit item in old)
                    {
                        DebugLogger.Log(String.Format("[LocalHitCollector.Hits] REM {0}", item.UID.ID));
                        LocalHitCollector.Hits.Remove(item);
                    }
                }
            }

            // Time accounting needs a local player; in menus or while loading nothing is counted.
            if (Player.m_localPlayer != null)
            {
                // Receives the player's name so the stats apply to the current character.
                Stats.AutoSave(Player.m_localPlayer.GetPlayerName());

                // Frame duration in seconds, added to every matching counter below, e.g. at 60 FPS
                // about 0.0167 per frame.
                float dT = Time.deltaTime;
                Stats.BurstUpdate(dT);

                // The states are checked independently, so one frame can add dT to several
                // counters at once, such as Running and Encumbered.
                if (ShipTriggers.IsShipping)
                {
                    Stats.UpdateSingle(action: Settings.LogActions.Time, key: Settings.StringDetailsTime.Shipping.ToString(), value: dT, doSave: true);
                }
                if (Player.m_localPlayer.IsSwimming())
                {
                    Stats.UpdateSingle(action: Settings.LogActions.Time, key: Settings.StringDetailsTime.Swimming.ToString(), value: dT, doSave: true);
                }
                if (Player.m_localPlayer.IsSneaking())
                {
                    Stats.UpdateSingle(action: Settings.LogActions.Time, key: Settings.StringDetailsTime.Sneaking.ToString(), value: dT, doSave: true);
                }
                if (Player.m_localPlayer.IsCrouching())
                {
                    Stats.UpdateSingle(action: Settings.LogActions.Time, key: Settings.StringDetailsTime.Crouching.ToString(), value: dT, doSave: true);
                }
                if (Player.m_localPlayer.IsSitting())
                {
                    Stats.UpdateSingle(action: Settings.LogActions.Time, key: Settings.StringDetailsTime.Sitting.ToString(), value: dT, doSave: true);
                }
                if (Player.m_localPlayer.IsSafeInHome())
                {
                    Stats.UpdateSingle(action: Settings.LogActions.Time, key: Settings.StringDetailsTime.SafeAtHome.ToString(), value: dT, doSave: true);
                }
                if (Player.m_localPlayer.IsPVPEnabled())
                {
                    Stats.UpdateSingle(action: Settings.LogActions.Time, key: Settings.StringDetailsTime.PvPModeEnabled.ToString(), value: dT, doSave: true);
                }
                if (Player.m_localPlayer.IsRunning())
                {
                    Stats.UpdateSingle(action: Settings.LogActions.Time, key: Settings.StringDetailsTime.Running.ToString(), value: dT, doSave: true);
                }
                if (Player.m_localPlayer.InBed())
                {
                    Stats.UpdateSingle(action: Settings.LogActions.Time, key: Settings.StringDetailsTime.Sleeping.ToString(), value: dT, doSave: true);
                }
                if (VagonCheck.IsVagoning)
                {
                    Stats.UpdateSingle(action: Settings.LogActions.Time, key: Settings.StringDetailsTime.Carting.ToString(), value: dT, doSave: true);
                }
                if (Player.m_localPlayer.IsEncumbered())
                {
                    Stats.UpdateSingle(action: Settings.LogActions.Time, key: Settings.StringDetailsTime.Encumbered.ToString(), value: dT, doSave: true);
                }
                if (Player.m_localPlayer.InShelter())
                {
                    Stats.UpdateSingle(action: Settings.LogActions.Time, key: Settings.StringDetailsTime.Sheltered.ToString(), value: dT, doSave: true);
                }
                if (Player.m_localPlayer.InInterior())
                {
                    Stats.UpdateSingle(action: Settings.LogActions.Time, key: Settings.StringDetailsTime.Inside.ToString(), value: dT, doSave: true);
                }
                if (Player.m_localPlayer.InPlaceMode())
                {
                    Stats.UpdateSingle(action: Settings.LogActions.Time, key: Settings.StringDetailsTime.Building.ToString(), value: dT, doSave: true);
                }

                // Biome time accumulates under the current biome's enum name, so each biome gets
                // its own counter.
                Stats.UpdateSingle(action: Settings.LogActions.Biome, key: Player.m_localPlayer.GetCurrentBiome().ToString(), value: dT, doSave: true);
                // LastDeath and LastDamageTaken grow on every frame, whatever the player's state.
                Stats.UpdateSingle(action: Settings.LogActions.Time, key: Settings.StringDetailsTime.LastDeath.ToString(), value: dT, doSave: true);
                Stats.UpdateSingle(action: Settings.LogActions.Time, key: Settings.StringDetailsTime.LastDamageTaken.ToString(), value: dT, doSave: true);
                // The status effect manager is read by reflection with Flags, which includes
                // non-public instance fields.
                SEMan seman = (SEMan)typeof(Player).GetField("m_seman", Flags).GetValue(Player.m_localPlayer);
                List<StatusEffect> statusEffects = seman.GetStatusEffects();
                // Each active effect adds dT under its m_name, so effects that share a name share
                // one counter.
                foreach (StatusEffect statusEffect in statusEffects)
                {
                    Stats.UpdateSingle(action: Settings.LogActions.StatusEffect, key: statusEffect.m_name, value: dT, doSave: true);
                }

                // Total play time grows by dT once per frame, whatever the states matched above.
                Stats.UpdateTotal(Settings.LogActions.Time, dT, doSave: true);
            }
        }

        /// <summary>
        /// Returns false when there is no local player, no view, no ZDO or no owner. Otherwise it
        /// returns true when this client owns the ZDO, or when the owner id equals the local
        /// player's ZDOID user id.
        /// </summary>
        public static bool IsLocalOwner(ZNetView nw)
        {
            if (Player.m_localPlayer == null)
            {
                return false;
            }
            ZDOID zdoid = Player.m_localPlayer.GetZDOID();
            if (nw == null)
            {
                return false;
            }
            ZDO zdo = nw.GetZDO();
            if (zdo == null)
            {
                return false;
            }
            if (!zdo.HasOwner())
            {
                return false;
            }
            if (zdo.IsOwner())
            {
                return true;
            }
            return zdoid.UserID == zdo.GetOwner();
        }

        /// <summary>
        /// Compares Unity instance ids, so it matches the exact local player object, not another
        /// character with the same name.
        /// </summary>
        public static bool IsLocalPlayer(Character character)
        {
            if (Player.m_localPlayer == null)
            {
                return false;
            }
            if (character == null)
            {
                return false;
            }
            return Player.m_localPlayer.GetInstanceID() == character.GetInstanceID();
        }

        /// <summary>
        /// Returns true only when the given inventory equals the local player's own inventory. Any
        /// null along the way gives false.
        /// </summary>
        public static bool IsLocalPlayerInventory(Inventory inventory)
        {
            if (Player.m_localPlayer == null)
            {
                return false;
            }
            if (inventory == null)
            {
                return false;
            }

            Inventory player = Player.m_localPlayer.GetInventory();
            if (player == null)
            {
                return false;
            }

            return player.Equals(inventory);
        }
    }
}
