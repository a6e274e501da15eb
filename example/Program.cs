// The host's part, as the game does it: the mod loader loads the plug-in (its Awake applies the
// patches before the console exists), the world comes up, the local player named by the first
// argument spawns and the game loads its profile; then each line of standard input runs as a game
// console command, with one engine frame per line, and at the end of input the game saves the
// profile.
using System.Diagnostics;
using BepInEx;
using UnityEngine;
using ValheimStatsLogger;

if (args.Length == 0)
{
    System.Console.Error.WriteLine("usage: dotnet run --project example -- <player name> < commands");
    return 1;
}

PluginLoader.Load(typeof(StatsLogger).Assembly);
Game.StartWorld(1);
Player player = Game.instance.SpawnPlayer(args[0]);
Game.instance.GetPlayerProfile().LoadPlayerData(player);

Stopwatch clock = Stopwatch.StartNew();
string line;
while ((line = System.Console.ReadLine()) != null)
{
    Console.instance.TryRunCommand(line);
    EngineLoop.RunFrame((float)clock.Elapsed.TotalSeconds);
    clock.Restart();
}
Game.instance.SavePlayerProfile(false);
return 0;
