using System;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;
using ValheimStatsLogger;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StatsLoggerTests
{
    /// <summary>
    /// The host's part, as the game does it: the loader loads the plug-in once, the world comes up,
    /// players spawn and load their profile, the console runs commands and the engine runs frames.
    /// The plug-in's files go to a temporary folder.
    /// </summary>
    public static class Host
    {
        public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "statslogger-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string DataDir = Path.Combine(ConfigHome, "selvevo", "ValheimStatsLogger");
        public static string LoadOutput;
        public static string SettingsAtStart;
        private static int s_players;

        [ModuleInitializer]
        internal static void PointConfigHome()
        {
            Directory.CreateDirectory(ConfigHome);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        }

        public static void Start()
        {
            if (LoadOutput == null)
            {
                // Settings as a user left them: two values off their defaults, one unreadable, one
                // unknown line, and the hidden log level.
                Directory.CreateDirectory(DataDir);
                File.WriteAllLines(Path.Combine(DataDir, "settings.cfg"), new[] { "announcechat=true", "announceconsole=maybe", "announceinterval=7", "hidedeathstats=true", "loglevel=Default", "not a setting" });
                LoadOutput = Capture(() =>
                {
                    PluginLoader.Load(typeof(StatsLogger).Assembly);
                    Game.StartWorld(1);
                });
                SettingsAtStart = Run("statslogger");
            }
        }

        /// <summary>
        /// A new local player with a name of its own, its profile loaded.
        /// </summary>
        public static Player Spawn(string name = null)
        {
            Start();
            Player player = Game.instance.SpawnPlayer(name ?? "Viking" + ++s_players);
            Game.instance.GetPlayerProfile().LoadPlayerData(player);
            return player;
        }

        public static string Capture(Action action)
        {
            TextWriter old = System.Console.Out;
            StringWriter writer = new StringWriter();
            System.Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(old);
            }
            return writer.ToString();
        }

        public static string Run(string line) => Capture(() => global::Console.instance.TryRunCommand(line));

        public static void Frames(int count, float deltaTime)
        {
            for (int i = 0; i < count; i++)
            {
                EngineLoop.RunFrame(deltaTime);
            }
        }

        /// <summary>
        /// The game saves the profile, which flushes and saves the stats.
        /// </summary>
        public static void Save() => Capture(() => Game.instance.SavePlayerProfile(false));

        public static ItemDrop.ItemData Item(string name, int stack = 1) => new ItemDrop.ItemData { m_shared = { m_name = name }, m_stack = stack };

        public static float Stat(string name) => StatsLogger.Stats.GetStatsList().Find(entry => entry.Name == name)?.Amount ?? 0f;

        public static HitData Hit(Character attacker, float damage, Vector3 point = default)
        {
            HitData hit = new HitData { m_damage = damage, m_point = point };
            hit.SetAttacker(attacker);
            return hit;
        }
    }
}
