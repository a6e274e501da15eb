/*
 * Checks the per-character .dat stats file as profiles load and save, covering conversion,
 * recovery and backups, and also checks settings.cfg. A stats file starts with a 32-bit version
 * number followed by a body. WriteFile builds such files by hand so that older or broken layouts
 * can be fed to the loader. A file that can't be used is moved aside under a name with a
 * five-character suffix, and the stats start empty.
 */
using System;
using System.IO;
using System.Reflection;
using ValheimStatsLogger;
using Xunit;

namespace StatsLoggerTests
{
    /// <summary>
    /// Jobs 2 to 4: the character's stats file as the game loads and saves the profile, and the
    /// settings file.
    /// </summary>
    public class ProfileFileTests
    {
        private static string FileOf(string name) => Path.Combine(Host.DataDir, name + ".dat");

        /// <summary>
        /// Writes the version first, then lets the caller write the body, and returns the file's
        /// path.
        /// </summary>
        private static string WriteFile(string name, int version, Action<BinaryWriter> body)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(FileOf(name))))
            {
                writer.Write(version);
                body(writer);
            }
            return FileOf(name);
        }

        [Fact]
        public void SavedStatsLoadAgainWithTheProfile()
        {
            Player player = Host.Spawn();
            player.OnJump();
            player.OnJump();
            Host.Save();

            // Spawning again under the same name loads the saved file.
            Host.Spawn(player.GetPlayerName());

            Assert.Equal(2f, Host.Stat("total||jumps"));
        }

        [Fact]
        public void NoFileGivesEmptyStats()
        {
            Host.Spawn();

            Assert.Empty(StatsLogger.Stats.GetStatsList());
        }

        [Fact]
        public void Version1FileIsConvertedAndKept()
        {
            string file = WriteFile("Olaf", 1, writer =>
            {
                // The version 1 layout written here is the name and an entry count, then for each
                // entry the key, two timestamps as text and the value.
                writer.Write("Olaf");
                writer.Write(1);
                writer.Write("total||jumps");
                writer.Write("2024-03-01 10:00:00");
                writer.Write("2024-03-02 11:30:00");
                writer.Write(4f);
            });

            Host.Spawn("Olaf");

            Assert.Equal(4f, Host.Stat("total||jumps"));
            // The second timestamp becomes LastLogged; the original file is kept aside, and the
            // file is rewritten with version 2.
            Assert.Equal(new DateTime(2024, 3, 2, 11, 30, 0), StatsLogger.Stats.GetStatsList()[0].LastLogged);
            Assert.Single(Directory.GetFiles(Host.DataDir, "Olaf.dat.v1-?????"));
            using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
            {
                Assert.Equal(2, reader.ReadInt32());
            }
        }

        [Fact]
        public void UnknownVersionIsMovedAsideWithEmptyStats()
        {
            string file = WriteFile("Sigrid", 9, writer => writer.Write("Sigrid"));

            Host.Spawn("Sigrid");

            Assert.Empty(StatsLogger.Stats.GetStatsList());
            Assert.False(File.Exists(file));
            Assert.Single(Directory.GetFiles(Host.DataDir, "Sigrid.dat.v9-?????"));
        }

        [Fact]
        public void UnreadableFileIsMovedAsideWithEmptyStats()
        {
            // A version 2 header with a one-byte body can't be read, so the file goes to a fkt
            // name instead.
            string file = WriteFile("Bjorn", 2, writer => writer.Write((byte)3));

            Host.Spawn("Bjorn");

            Assert.Empty(StatsLogger.Stats.GetStatsList());
            Assert.False(File.Exists(file));
            Assert.Single(Directory.GetFiles(Host.DataDir, "Bjorn.dat.fkt-?????"));
        }

        [Fact]
        public void EachSaveKeepsTheOldFileInThreeRotatingBackups()
        {
            Player player = Host.Spawn();
            string file = FileOf(player.GetPlayerName());
            // Four saves with a change each leave exactly three backups, bkp1 to bkp3, and no
            // bkp4.
            for (int i = 0; i < 4; i++)
            {
                player.OnJump();
                Host.Save();
            }

            Assert.All(new[] { 1, 2, 3 }, n => Assert.True(File.Exists(file + ".bkp" + n)));
            Assert.False(File.Exists(file + ".bkp4"));
        }

        [Fact]
        public void AutosaveWritesTheFileAfterFifteenMinutesWithChanges()
        {
            Player player = Host.Spawn();
            string file = FileOf(player.GetPlayerName());
            player.OnJump();
            // One frame after a change does not save yet.
            Host.Frames(1, 0.1f);
            Assert.False(File.Exists(file));

            // LastSave is private to Settings, so reflection sets it to 16 minutes back, past the
            // 15-minute autosave age.
            typeof(Settings).GetField("LastSave", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(StatsLogger.Stats, DateTime.Now.AddMinutes(-16));
            Host.Frames(1, 0.1f);
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void SettingsAreReadAtStartAndWrittenByCommands()
        {
            Host.Start();
            Assert.Contains("Chatbox (Local): <color=green>ON", Host.SettingsAtStart);
            Assert.Contains("in Console: <color=green>ON", Host.SettingsAtStart);
            // These values come from the settings file read at start, as captured by
            // Host.SettingsAtStart.
            Assert.Contains("Cooldown: <color=green>7<", Host.SettingsAtStart);
            Assert.Contains("Hide Player Death Stats: <color=green>ON", Host.SettingsAtStart);
            Assert.Equal(DebugLogger.LogTypes.Default, DebugLogger.MinLogLevel);

            Host.Run("statslogger cooldown 12");

            string[] lines = File.ReadAllLines(Path.Combine(Host.DataDir, "settings.cfg"));
            Assert.Contains("announceinterval=12", lines);
            // Saving after a command writes every setting, including the log level the command did
            // not touch.
            Assert.Contains("loglevel=Default", lines);
        }
    }
}
