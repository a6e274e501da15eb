/*
 * Runs the statslogger console command through Host.Run and checks both the text it prints and the
 * key=value lines it writes to settings.cfg in Host.DataDir. Boolean settings accept true or false
 * in any letter case and show the current value when no value is given. Any other value is
 * rejected, and the saved setting stays as it was. Reset needs a warning first, then the character
 * name in lower case.
 */
using System.IO;
using Xunit;

namespace StatsLoggerTests
{
    /// <summary>
    /// Jobs 5 to 12: the statslogger command, run through the game's console.
    /// </summary>
    public class CommandTests
    {
        /// <summary>
        /// Reads the settings file back line by line so a test can look for an exact key=value
        /// line.
        /// </summary>
        private static string[] SavedSettings() => File.ReadAllLines(Path.Combine(Host.DataDir, "settings.cfg"));

        [Fact]
        public void NoSubcommandShowsUsageAndSettings()
        {
            Host.Start();

            string output = Host.Run("statslogger");

            Assert.Contains("statslogger cooldown <color=#6666ff>[minutes:int]", output);
            Assert.Contains("Announce Stats Milestones with Effect:", output);
        }

        [Theory]
        [InlineData("chat", "Announce Stats Milestones in Chatbox (Local)", "announcechat")]
        [InlineData("console", "Announce Stats Milestones in Console", "announceconsole")]
        [InlineData("effect", "Announce Stats Milestones with Effect", "announceeffect")]
        [InlineData("hidedeaths", "Hide Player Death Stats", "hidedeathstats")]
        public void BoolSettingIsShownSetAndSaved(string word, string label, string key)
        {
            Host.Start();

            // TRUE in capitals is accepted and saved as lower-case true, so the value is parsed
            // without regard to case.
            Assert.Contains("[Console] " + label + ": <color=green>ON", Host.Run("statslogger " + word + " TRUE"));
            Assert.Contains(key + "=true", SavedSettings());
            Assert.Contains(label + ": <color=red>OFF", Host.Run("statslogger " + word + " false"));
            Assert.Contains(label + ": <color=red>OFF", Host.Run("statslogger " + word));
            // A rejected value leaves the setting as it was, so the saved line is still the false
            // set two runs earlier.
            Assert.Contains("Error:</color> Invalid value 'yes' for '" + label + "'", Host.Run("statslogger " + word + " yes"));
            Assert.Contains(key + "=false", SavedSettings());
        }

        [Fact]
        public void AnnounceShowsOrSetsAllThree()
        {
            Host.Start();
            // Chat is switched off first so that announce true has something to turn back on. The
            // saved announcechat=true then shows that announce sets all three flags.
            Host.Run("statslogger chat false");

            Assert.Contains("Announce Stats Milestones: <color=green>ON", Host.Run("statslogger announce true"));
            string output = Host.Run("statslogger announce");

            Assert.Contains("Chatbox (Local): <color=green>ON", output);
            Assert.Contains("in Console: <color=green>ON", output);
            Assert.Contains("with Effect: <color=green>ON", output);
            Assert.Contains("announcechat=true", SavedSettings());
            Assert.Contains("Invalid value '1' for 'Announce Stats Milestones'", Host.Run("statslogger announce 1"));
        }

        [Fact]
        public void CooldownTakesWholeMinutesFromZero()
        {
            Host.Start();

            // Cooldown takes whole minutes from zero up. 0 is accepted, while -1 and 2.5 are
            // rejected and leave the 0 in place, as both the bare command and the saved
            // announceinterval=0 show.
            Assert.Contains("Cooldown: <color=green>0<", Host.Run("statslogger cooldown 0"));
            Assert.Contains("Invalid value '-1'", Host.Run("statslogger cooldown -1"));
            Assert.Contains("Invalid value '2.5'", Host.Run("statslogger cooldown 2.5"));
            Assert.Contains("Cooldown: <color=green>0<", Host.Run("statslogger cooldown"));
            Assert.Contains("announceinterval=0", SavedSettings());
        }

        [Fact]
        public void ResetWarnsThenClearsWithTheNameInLowerCase()
        {
            Player player = Host.Spawn();
            player.OnJump();

            // The first reset only prints the warning, so the jump counted above must survive
            // until the confirming reset.
            Assert.Contains("WARNING!", Host.Run("statslogger reset"));
            // The name in its own letter case does not confirm the reset, so the jump is still
            // counted.
            Assert.DoesNotContain("have been reset", Host.Run("statslogger reset " + player.GetPlayerName()));
            Assert.Equal(1f, Host.Stat("total||jumps"));

            // The warning is given again before the lower-case name confirms the reset and clears
            // total jumps to 0.
            Host.Run("statslogger reset");
            Assert.Contains("have been reset", Host.Run("statslogger reset " + player.GetPlayerName().ToLower()));
            Assert.Equal(0f, Host.Stat("total||jumps"));
        }

        [Fact]
        public void ResetWithoutPlayerIsRefused()
        {
            Host.Start();
            // Without a local player there is no character whose stats could be reset.
            Player.m_localPlayer = null;

            Assert.Contains("Not logged in with any character.", Host.Run("statslogger reset"));
        }

        [Fact]
        public void RetailPrintsTheGamesOwnStatistics()
        {
            Player player = Host.Spawn();
            player.OnJump();
            player.OnJump();

            // retail prints the game's own statistics, here two jumps, rather than the plugin's
            // counters.
            Assert.Contains("[Console] Jumps: 2", Host.Run("statslogger retail"));
        }

        [Fact]
        public void DebugTogglesPerUpdateLines()
        {
            Player player = Host.Spawn();

            // The debug subcommand flips a flag and prints its new state. While the flag is on,
            // each stat update prints a [STATS] line with its key and value.
            Assert.Contains("(True)", Host.Run("statslogger debug"));
            Assert.Contains("[STATS] total||jumps: 1", Host.Capture(player.OnJump));
            Assert.Contains("(False)", Host.Run("statslogger debug"));
            Assert.DoesNotContain("[STATS] total||jumps", Host.Capture(player.OnJump));
        }

        [Fact]
        public void UnknownSubcommandIsNamed()
        {
            Host.Start();

            // The whole input line is echoed in the error.
            Assert.Contains("Error:</color> 'statslogger inckills false' is not a recognized command", Host.Run("statslogger inckills false"));
        }
    }
}
