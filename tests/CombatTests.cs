/*
 * Drives the plugin's combat counting through the game's own Damage calls and checks the resulting
 * stat keys, read back with Host.Stat. Keys have the shape scope|tags|name: single entries carry
 * target, level and weapon tags, and total entries carry none. Each test spawns the local player
 * with Host.Spawn, builds attackers and targets with the helpers at the top, and deals hits built
 * by Host.Hit. Creatures another client owns take a second path. The hit is held in
 * LocalHitCollector until a damage text at the same point confirms it, and destroying the ZDO
 * credits the kill.
 */
using System;
using UnityEngine;
using ValheimStatsLogger;
using Xunit;

namespace StatsLoggerTests
{
    /// <summary>
    /// Jobs 14 to 17 and 22: fighting, damage taken, deaths, hits on targets another client owns,
    /// ravens; through the game's damage flow.
    /// </summary>
    public class CombatTests
    {
        /// <summary>
        /// Spawns any Character subtype by prefab name and sets m_name and m_health directly, so
        /// the caller fixes the target tag and how many hits a kill needs; health defaults to 100.
        /// </summary>
        private static T Creature<T>(string name, float health = 100f) where T : Character
        {
            T creature = ZNetScene.Spawn<T>(name);
            creature.m_name = name;
            creature.m_health = health;
            return creature;
        }

        /// <summary>
        /// A Humanoid holding a Sword in its right hand, used as a non-player attacker so the
        /// weapon tag reads Sword rather than Unknown.
        /// </summary>
        private static Humanoid Skeleton()
        {
            Humanoid skeleton = Creature<Humanoid>("Skeleton");
            skeleton.m_rightItem = Host.Item("Sword");
            return skeleton;
        }

        /// <summary>
        /// Lets the time since the last damage and the last death grow, and flushes it.
        /// </summary>
        private static void LetTimePass() => Host.Frames(3, 2f);

        [Fact]
        public void PlayerHitsAndKillsACreature()
        {
            Player player = Host.Spawn();
            player.m_rightItem = Host.Item("Club");
            Character wolf = Creature<Character>("Wolf", 30f);
            wolf.m_level = 2;

            // The wolf has 30 health: the first 20 leaves 10 and the second kills it. Damage done
            // is summed from the hit values, 20 + 20 = 40, not capped at the 10 health that was
            // left.
            wolf.Damage(Host.Hit(player, 20f));
            wolf.Damage(Host.Hit(player, 20f));

            // The attacks and kills keys carry the level tag, while the damagedone key carries
            // only target and weapon.
            Assert.Equal(2f, Host.Stat("single|target:Wolf,level:2,weapon:Club|attacks"));
            Assert.Equal(40f, Host.Stat("single|target:Wolf,weapon:Club|damagedone"));
            Assert.Equal(40f, Host.Stat("total||damagedone"));
            Assert.Equal(1f, Host.Stat("single|target:Wolf,level:2,weapon:Club|kills"));
            Assert.Equal(1f, Host.Stat("total||kills"));
        }

        [Fact]
        public void OthersHitsAndKillsCountNothing()
        {
            Host.Spawn();
            Character wolf = Creature<Character>("Wolf", 30f);

            // The attacker is a Skeleton, not the local player, so neither the hit nor the kill
            // may create any stat entry.
            wolf.Damage(Host.Hit(Skeleton(), 50f));

            Assert.Empty(StatsLogger.Stats.GetStatsList());
        }

        [Fact]
        public void DamageTakenPerAttackerAndWeaponResetsTimeSinceDamage()
        {
            Player player = Host.Spawn();
            // The time since the last damage only grows while frames pass, so it must be above
            // zero before the hits for the reset to 0 below to be visible.
            LetTimePass();
            Assert.True(Host.Stat("single|target:LastDamageTaken|time") > 0f);

            player.Damage(Host.Hit(Skeleton(), 10f));
            player.Damage(Host.Hit(Creature<Character>("Wolf"), 5f));

            // The wolf holds nothing in its right hand, so its weapon tag is Unknown; damage taken
            // is also summed under a key with the target alone, giving 10 + 5 = 15 in total.
            Assert.Equal(10f, Host.Stat("single|target:Skeleton,level:1,weapon:Sword|damagetaken"));
            Assert.Equal(1f, Host.Stat("single|target:Wolf,level:1,weapon:Unknown|takinghits"));
            Assert.Equal(5f, Host.Stat("single|target:Wolf|damagetaken"));
            Assert.Equal(15f, Host.Stat("total||damagetaken"));
            Assert.Equal(0f, Host.Stat("single|target:LastDamageTaken|time"));
        }

        [Theory]
        [InlineData("Gravity")]
        [InlineData("Drowning")]
        [InlineData("EdgeOfTheWorld")]
        [InlineData("Unknown")]
        public void DamageAndDeathWithoutAttackerGoToTheirCause(string cause)
        {
            Player player = Host.Spawn();
            player.transform.position = new Vector3(3f, 0f, 4f);
            player.m_lastGroundPoint = new Vector3(3f, 8f, 4f);
            // No attacker is set, so the cause comes from the hit alone. It is matched against the
            // player's last ground point and normal, its center point with a downward direction,
            // or a zero point and direction; anything else falls to Unknown.
            HitData hit = new HitData { m_damage = 60f, m_point = new Vector3(1f, 1f, 1f), m_dir = Vector3.up };
            if (cause == "Gravity")
            {
                hit.m_point = player.m_lastGroundPoint;
                hit.m_dir = player.m_lastGroundNormal;
            }
            else if (cause == "Drowning")
            {
                hit.m_point = player.GetCenterPoint();
                hit.m_dir = Vector3.down;
            }
            else if (cause == "EdgeOfTheWorld")
            {
                hit.m_point = Vector3.zero;
                hit.m_dir = Vector3.zero;
            }

            player.Damage(hit);
            // The same 60 hit is dealt twice, so 60 + 60 = 120 is taken, yet only one death is
            // counted across the two hits, credited to the same cause.
            Host.Capture(() => player.Damage(hit));

            Assert.Equal(120f, Host.Stat("single|target:" + cause + "|damagetaken"));
            Assert.Equal(1f, Host.Stat("single|target:" + cause + "|deaths"));
            Assert.Equal(1f, Host.Stat("total||deaths"));
        }

        [Fact]
        public void DeathPerKillerResetsTimeSinceDeathAndSaves()
        {
            Player player = Host.Spawn();
            LetTimePass();
            Assert.True(Host.Stat("single|target:LastDeath|time") > 0f);

            // 150 damage from the Skeleton kills the player. The death is filed under the killer's
            // target, level and weapon tags, and it also writes the character's .dat file into
            // Host.DataDir.
            Host.Capture(() => player.Damage(Host.Hit(Skeleton(), 150f)));

            Assert.Equal(1f, Host.Stat("single|target:Skeleton,level:1,weapon:Sword|deaths"));
            Assert.Equal(1f, Host.Stat("total||deaths"));
            Assert.Equal(0f, Host.Stat("single|target:LastDeath|time"));
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(Host.DataDir, player.GetPlayerName() + ".dat")));
        }

        [Fact]
        public void DeathWithNoPreviousHitIsUnknown()
        {
            Player player = Host.Spawn();
            // Clearing the remembered last attacker leaves the death from zero health with no hit
            // to credit, so it falls to Unknown.
            DamageAndHits.LastAttackedPlayer = null;

            Host.Capture(() => player.SetHealth(0f));

            Assert.Equal(1f, Host.Stat("single|target:Unknown|deaths"));
            Assert.Equal(1f, Host.Stat("total||deaths"));
        }

        [Fact]
        public void HitOnCreatureAnotherClientOwnsIsConfirmedThenCredited()
        {
            Player player = Host.Spawn();
            player.m_rightItem = Host.Item("Bow");
            Character boar = Creature<Character>("Boar");
            ZDO zdo = boar.GetComponent<ZNetView>().GetZDO();
            // Owner 2 marks the boar as owned by another client. The local Damage call then leaves
            // its health unchanged, and the hit is only remembered together with its point.
            zdo.SetOwner(2);
            Vector3 point = new Vector3(7f, 1f, 2f);

            // The two hits land at different points, and only the one whose point matches the
            // damage text below gets confirmed.
            boar.Damage(Host.Hit(player, 15f, new Vector3(1f, 1f, 1f)));
            boar.Damage(Host.Hit(player, 15f, point));
            Assert.Equal(100f, boar.m_health);
            Assert.Equal(0f, Host.Stat("total||attacks"));

            // A damage text at the stored point confirms that hit, giving one attack, with damage
            // taken from the text's 12 rather than the hit's 15.
            Host.Capture(() => DamageText.instance.AddInworldText(DamageText.TextType.Normal, point, 10f, 12f, false));
            Assert.Equal(1f, Host.Stat("single|target:Boar,level:1,weapon:Bow|attacks"));
            Assert.Equal(12f, Host.Stat("total||damagedone"));

            // Destroying the boar's ZDO credits the confirmed attacker with the kill, keyed by
            // target and weapon only. It also removes the object, which Unity's null check then
            // reports as false.
            ZDOMan.instance.HandleDestroyedZDO(zdo.m_uid);
            Assert.Equal(1f, Host.Stat("single|target:Boar,weapon:Bow|kills"));
            Assert.False(boar);
        }

        [Fact]
        public void ZeroDamageTextOrNoTextEarnsNoKill()
        {
            Player player = Host.Spawn();
            Character neck = Creature<Character>("Neck");
            Character deer = Creature<Character>("Deer");
            neck.GetComponent<ZNetView>().GetZDO().SetOwner(2);
            deer.GetComponent<ZNetView>().GetZDO().SetOwner(2);
            Vector3 point = new Vector3(1f, 2f, 3f);

            neck.Damage(Host.Hit(player, 15f, point));
            // A text showing 0 damage confirms nothing, and no text appears at the deer's hit
            // point. Neither record therefore earns an attack or a kill when the ZDOs are
            // destroyed.
            Host.Capture(() => DamageText.instance.AddInworldText(DamageText.TextType.Normal, point, 10f, 0f, false));
            deer.Damage(Host.Hit(player, 15f, new Vector3(9f, 9f, 9f)));
            Host.Capture(() =>
            {
                ZDOMan.instance.HandleDestroyedZDO(neck.GetComponent<ZNetView>().GetZDO().m_uid);
                ZDOMan.instance.HandleDestroyedZDO(deer.GetComponent<ZNetView>().GetZDO().m_uid);
            });

            Assert.Equal(0f, Host.Stat("total||attacks"));
            Assert.Equal(0f, Host.Stat("total||kills"));
            // The neck's pending record must be gone from the list afterwards, not left waiting.
            Assert.DoesNotContain(LocalHitCollector.Hits, hit => (object)hit.Target == neck);
        }

        [Fact]
        public void ExpiredHitRecordsArePrunedByUpdate()
        {
            Player player = Host.Spawn();
            Character wolf = Creature<Character>("Wolf");
            Character boar = Creature<Character>("Boar");
            boar.GetComponent<ZNetView>().GetZDO().SetOwner(2);
            wolf.Damage(Host.Hit(player, 10f));
            boar.Damage(Host.Hit(player, 10f));
            player.Damage(Host.Hit(Skeleton(), 10f));

            // Records dated 31 seconds back count as expired, and setting every cleanup timestamp
            // to DateTime.MinValue makes each cleanup due on the next frame.
            DateTime old = DateTime.Now.AddSeconds(-31);
            DamageAndHits.RecentlyAttackedByPlayer[wolf.GetInstanceID()].Time = old;
            DamageAndHits.LastAttackedPlayer.Time = old;
            LocalHitCollector.Hits.Find(hit => (object)hit.Target == boar).Time = old;
            DamageAndHits.LastCleanupAtkByPlayer = DamageAndHits.LastCleanupAtkPlayer = LocalHitCollector.LastCleanup = DateTime.MinValue;
            Host.Frames(1, 0.1f);

            Assert.False(DamageAndHits.RecentlyAttackedByPlayer.ContainsKey(wolf.GetInstanceID()));
            Assert.Null(DamageAndHits.LastAttackedPlayer);
            Assert.DoesNotContain(LocalHitCollector.Hits, hit => (object)hit.Target == boar);
            // With the wolf's record pruned, the player no longer gets the kill when the Skeleton
            // finishes it.
            wolf.Damage(Host.Hit(Skeleton(), 100f));
            Assert.Equal(0f, Host.Stat("total||kills"));
        }

        [Fact]
        public void RavenHitByThePlayerIsDismissed()
        {
            Player player = Host.Spawn();
            Raven raven = new GameObject("Raven").AddComponent<Raven>();
            raven.m_name = "$raven_hugin";

            // A raven hit by another attacker records nothing.
            new GameObject("Raven").AddComponent<Raven>().Damage(Host.Hit(Skeleton(), 1f));
            raven.Damage(Host.Hit(player, 1f));

            // Only the player's hit on a Raven counts, as dismissed under the raven's m_name, and
            // it is the only entry in the list.
            Assert.Equal(1f, Host.Stat("single|target:$raven_hugin|dismissed"));
            Assert.Single(StatsLogger.Stats.GetStatsList());
        }
    }
}
