/*
 * Checks when a stat change is announced and where it goes by capturing output around game calls,
 * and how the stats list names and formats its entries. AnnouncingTo gives each announcement test
 * a fresh host with a zero cooldown and only the chosen outputs on. ConsoleAnnouncements then
 * pulls the announced values for one stat name out of the captured text, in order.
 */
using System.Linq;
using System.Text.RegularExpressions;
using ValheimStatsLogger;
using Xunit;

namespace StatsLoggerTests
{
    /// <summary>
    /// Jobs 28 and 29: milestone announcements as stats change in play, and the stats list.
    /// </summary>
    public class AnnounceTests
    {
        /// <summary>
        /// announce and hidedeaths are set to false and cooldown to 0 before any output is switched
        /// on, so a test sees only the outputs it names, with nothing held back.
        /// </summary>
        private static Player AnnouncingTo(params string[] outputs)
        {
            Host.Start();
            Host.Run("statslogger announce false");
            Host.Run("statslogger hidedeaths false");
            Host.Run("statslogger cooldown 0");
            foreach (string output in outputs)
            {
                Host.Run("statslogger " + output + " true");
            }
            return Host.Spawn();
        }

        /// <summary>
        /// Matches the purple [STATS] console lines for one stat name and returns the text after
        /// its colon, such as 1 for Total Jumps: 1.
        /// </summary>
        private static string[] ConsoleAnnouncements(string output, string name) =>
            Regex.Matches(output, @"\[Console\] <color=purple>\[STATS\]</color> " + Regex.Escape(name) + ": (.*)").Select(match => match.Groups[1].Value.Trim()).ToArray();

        [Fact]
        public void MilestoneIsAnnouncedOnTheConsole()
        {
            Player player = AnnouncingTo("console");

            string output = Host.Capture(player.OnJump);

            Assert.Equal(new[] { "1" }, ConsoleAnnouncements(output, "Total Jumps"));
        }

        [Theory]
        [InlineData("chat", "[Chat] <color=purple>[STATS]</color> Total Jumps: 1")]
        [InlineData("effect", "[MessageHud] (icon) Character Stats: Total Jumps: 1")]
        public void EachOutputSwitchSendsOnlyItsOwn(string output, string line)
        {
            Player player = AnnouncingTo(output);

            string shown = Host.Capture(player.OnJump);

            // Of all lines that mention Total Jumps, exactly one must appear and in the expected
            // format, so no other output sent it.
            Assert.Equal(new[] { line }, shown.Split('\n').Select(l => l.Trim()).Where(l => l.Contains("Total Jumps")).ToArray());
            // Only the effect output plays the player's level up effect, which the EffectList
            // writes as a line.
            Assert.Equal(output == "effect", shown.Contains("[Effect] level up at"));
        }

        [Fact]
        public void CooldownHoldsBackTheNextMilestone()
        {
            Player player = AnnouncingTo("console");
            // This first jump is announced; the cooldown is set only after it.
            Host.Capture(player.OnJump);
            Host.Run("statslogger cooldown 5");

            // Nine more jumps reach 10 and pass the 5 and 10 milestones, but no frames run inside
            // the capture, so the 5-second cooldown holds both back.
            string output = Host.Capture(() =>
            {
                for (int i = 0; i < 9; i++)
                {
                    player.OnJump();
                }
            });

            Assert.Empty(ConsoleAnnouncements(output, "Total Jumps"));
        }

        [Fact]
        public void AboveOneHundredOnlyPowersOfTenOrHugeStepsAreAnnounced()
        {
            Player player = AnnouncingTo("console");
            Inventory inventory = player.GetInventory();

            string jumps = Host.Capture(() =>
            {
                for (int i = 0; i < 1001; i++)
                {
                    player.OnJump();
                }
            });
            string crafts = Host.Capture(() =>
            {
                foreach (int stack in new[] { 150, 1000, 5 })
                {
                    inventory.AddItem("$item_arrow_wood", stack, 1, 0, 0, player.GetPlayerName(), false);
                }
            });

            // Up to 100 the milestones are 1, 5, 10, 25, 50, 75 and 100; beyond that only 1000 is
            // reached within 1001 jumps.
            Assert.Equal(new[] { "1", "5", "10", "25", "50", "75", "100", "1000" }, ConsoleAnnouncements(jumps, "Total Jumps"));
            // Crafts grow by whole stacks: 0 to 150 passes 100 and shows 150, 150 to 1150 passes
            // 1000 and shows 1150, and 1155 passes no milestone.
            Assert.Equal(new[] { "150", "1150" }, ConsoleAnnouncements(crafts, "Total Crafted"));
        }

        [Fact]
        public void HiddenDeathStatsAreNotAnnounced()
        {
            Player player = AnnouncingTo("console");
            Host.Run("statslogger hidedeaths true");
            Host.Save();

            string output = Host.Capture(() =>
            {
                Host.Frames(6, 1f);
                // A 500 hit kills the 100-health player; the death still counts as 1 below, and
                // only its announcements are hidden.
                player.Damage(Host.Hit(ZNetScene.Spawn<Humanoid>("Skeleton"), 500f));
            });

            Assert.Single(ConsoleAnnouncements(output, "LastDamageTaken Time"));
            Assert.Empty(ConsoleAnnouncements(output, "LastDeath Time"));
            Assert.Empty(ConsoleAnnouncements(output, "Total Deaths"));
            Assert.Equal(1f, Host.Stat("total||deaths"));
        }

        [Fact]
        public void DurationsShowWholeHoursMinutesAndSeconds()
        {
            Player player = Host.Spawn();
            player.m_seman.AddStatusEffect(new StatusEffect { m_name = "$se_rested_name" });
            string[] shown = new[] { 59.75f, 30.25f, 1710f }.Select(seconds =>
            {
                Host.Frames(1, seconds);
                Host.Save();
                return StatsLogger.Stats.GetStatsList().Find(entry => entry.Name == "single|target:$se_rested_name|statuseffect").GetFormattedAmount();
            }).ToArray();

            // The totals after each save are 59.75, 90 and 1800 seconds; the part of a second is
            // dropped rather than rounded, giving 00:00:59 first.
            Assert.Equal(new[] { "00:00:59", "00:01:30", "00:30:00" }, shown);
        }

        [Fact]
        public void StatsListHasPrettyNamesAndAmounts()
        {
            Player player = Host.Spawn();
            player.m_rightItem = Host.Item("Club");
            Character wolf = ZNetScene.Spawn<Character>("Wolf");
            wolf.m_name = "Wolf";
            wolf.m_level = 2;
            wolf.m_health = 10f;
            // 12.34 against 10 health kills the level 2 wolf, yet all 12.34 counts as damage done
            // and shows as 12.3; the Club in the right hand names the weapon in the kill stats.
            wolf.Damage(Host.Hit(player, 12.34f));

            var list = StatsLogger.Stats.GetStatsList().ToDictionary(entry => entry.GetPrettyName(), entry => entry.GetFormattedAmount());

            Assert.Equal("1", list["Total Kills"]);
            Assert.Equal("1", list["Wolf (Level 2) with Club Kills"]);
            Assert.Equal("1", list["Club Kills"]);
            Assert.Equal("12.3", list["Wolf DamageDone"]);
            // A fresh Settings has no stats information loaded, so its list is empty and it says
            // so in the output.
            Assert.Contains("StatsInformation not loaded", Host.Capture(() => Assert.Empty(new Settings().GetStatsList())));
        }
    }
}
