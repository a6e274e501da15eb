/*
 * Adds a statslogger console command when the game's terminal initialises, and sends each use of
 * it to help output, a settings change or a stats action. The handler reads and writes the shared
 * settings on StatsLogger.Stats. Every setter that parses a valid value calls SaveSettings right
 * after, while the debug toggle only flips its flag. Reset needs two calls in a row, linked
 * through Stats.ResetFlag, and the retail action only reads the game's own profile stats.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimStatsLogger
{
    /// <summary>
    /// Only a container: the nested AddCommands class carries the Harmony patch that creates the
    /// command.
    /// </summary>
    class ConsoleAndChat
    {
        /// <summary>
        /// Its Postfix runs after the original InitTerminal has finished, so the command is created
        /// once the terminal has set itself up.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        class AddCommands
        {
            /// <summary>
            /// __instance is the terminal being initialised but is not used; every reply goes to
            /// args.Context instead.
            /// </summary>
            static void Postfix(Terminal __instance)
            {
                // The command object is not stored here; the lambda is the handler that receives
                // the typed arguments on each use.
                new Terminal.ConsoleCommand("statslogger", "<color=red>[MOD]</color> " + StatsLogger.Description, (args) =>
                {
                    // Args[0] is the command word, so a length of 1 means no arguments: print
                    // usage and the current settings. The other branches are tried in the order
                    // written, and the first keyword found anywhere among the arguments wins; for
                    // example, 'statslogger chat debug' toggles debug output rather than reading
                    // the chat setting.
                    if (args.Args.Length == 1)
                    {
                        args.Context.AddString($"<color=purple>{StatsLogger.DisplayName}</color> [{StatsLogger.Version}]");
                        args.Context.AddString(StatsLogger.Description);
                        args.Context.AddString("");
                        args.Context.AddString("statslogger chat <color=#66ff66>[value:bool]</color> <color=#666666>(Announce Milestones in the Chatbox, this is LOCAL to the player only.)</color>");
                        args.Context.AddString("statslogger console <color=#66ff66>[value:bool]</color> <color=#666666>(Announce Milestones in the Console.)</color>");
                        args.Context.AddString("statslogger effect <color=#66ff66>[value:bool]</color> <color=#666666>(Announce Milestones with a level up effect.)</color>");
                        args.Context.AddString("statslogger cooldown <color=#6666ff>[minutes:int]</color> <color=#666666>(Announce Milestones only every <n> minutes so you don't get spammed.)</color>");
                        args.Context.AddString("statslogger retail <color=#666666>(Outputs the Stats tracked by Valheim: Kills, Deaths, Crafts, Builds and MANY MORE!)</color>");
                        args.Context.AddString("statslogger reset <color=#666666>(Reset all stats on the current character.)</color>");
                        args.Context.AddString("statslogger hidedeaths <color=#66ff66>[value:bool]</color> <color=#666666>(Hides any Player Death related stats.)</color>");
                        args.Context.AddString("");
                        args.Context.AddString("<color=orange>EXAMPLE:</color> statslogger chat false");
                        args.Context.AddString("<color=orange>EXAMPLE:</color> statslogger cooldown 5");
                        args.Context.AddString("<color=orange>EXAMPLE:</color> statslogger inckills false");
                        args.Context.AddString("");
                        args.Context.AddString("Announce Stats Milestones in Chatbox (Local): " + (StatsLogger.Stats.AnnounceChat ? "<color=green>ON</color>" : "<color=red>OFF</color>"));
                        args.Context.AddString("Announce Stats Milestones in Console: " + (StatsLogger.Stats.AnnounceConsole ? "<color=green>ON</color>" : "<color=red>OFF</color>"));
                        args.Context.AddString("Announce Stats Milestones with Effect: " + (StatsLogger.Stats.AnnounceEffect ? "<color=green>ON</color>" : "<color=red>OFF</color>"));
                        // The cooldown is shown as the stored minute count; 0 can appear because
                        // the cooldown setter accepts any non-negative integer.
                        args.Context.AddString(string.Format("Announce Stats Milestones Cooldown: <color=green>{0}</color>", StatsLogger.Stats.AnnounceIntervalMinutes));
                        args.Context.AddString("Hide Player Death Stats: " + (StatsLogger.Stats.HideDeathStats ? "<color=green>ON</color>" : "<color=red>OFF</color>"));
                    }
                    else if (args.HasArgumentAnywhere("debug"))
                    {
                        // This toggles rather than sets, so each 'statslogger debug' flips the
                        // flag; no SaveSettings call follows, unlike the other setters.
                        StatsLogger.Stats.DebugMessagesInUnityConsole = !StatsLogger.Stats.DebugMessagesInUnityConsole;
                        args.Context.AddString(string.Format("Debug output in UnityConsole. ({0})", StatsLogger.Stats.DebugMessagesInUnityConsole));
                    }
                    else if (args.HasArgumentAnywhere("announce"))
                    {
                        // Setters take exactly 'statslogger <keyword> <value>', and the value is
                        // always read from Args[2]; any other argument count only prints the
                        // current flags.
                        if (args.Args.Length == 3)
                        {
                            // bool.TryParse accepts 'true' or 'false' in any letter case, so
                            // 'TRUE' works, but '1' or 'on' is reported as invalid and nothing is
                            // changed or saved.
                            if (bool.TryParse(args.Args[2], out bool value))
                            {
                                // The announce keyword sets the chat, console and effect channels
                                // together to the same value.
                                StatsLogger.Stats.AnnounceChat = value;
                                StatsLogger.Stats.AnnounceConsole = value;
                                StatsLogger.Stats.AnnounceEffect = value;

                                args.Context.AddString("Announce Stats Milestones: " + (value ? "<color=green>ON</color>" : "<color=red>OFF</color>"));
                                StatsLogger.Stats.SaveSettings();
                            }
                            else
                            {
                                args.Context.AddString("<color=red>Error:</color> Invalid value '" + args.Args[2] + "' for 'Announce Stats Milestones'");
                            }
                        }
                        else
                        {
                            args.Context.AddString("Announce Stats Milestones in Chatbox (Local): " + (StatsLogger.Stats.AnnounceChat ? "<color=green>ON</color>" : "<color=red>OFF</color>"));
                            args.Context.AddString("Announce Stats Milestones in Console: " + (StatsLogger.Stats.AnnounceConsole ? "<color=green>ON</color>" : "<color=red>OFF</color>"));
                            args.Context.AddString("Announce Stats Milestones with Effect: " + (StatsLogger.Stats.AnnounceEffect ? "<color=green>ON</color>" : "<color=red>OFF</color>"));
                        }
                    }
                    else if (args.HasArgumentAnywhere("reset"))
                    {
                        // Reset needs a loaded character, because both the confirmation text and
                        // the data to reset are keyed by the local player's name.
                        if (Player.m_localPlayer != null)
                        {
                            // This is a two-step confirmation: the first 'statslogger reset' only
                            // arms ResetFlag and prints the warning, and the next reset call acts
                            // on it.
                            if (StatsLogger.Stats.ResetFlag)
                            {
                                // The confirmation must contain the character's name, passed here
                                // in lowercase; ResetData and the reply use the name unchanged.
                                if (args.HasArgumentAnywhere(Player.m_localPlayer.GetPlayerName().ToLower()))
                                {
                                    StatsLogger.Stats.ResetData(Player.m_localPlayer.GetPlayerName());
                                    args.Context.AddString("All StatsLogger Stats have been reset for '" + Player.m_localPlayer.GetPlayerName() + "'.");
                                }
                                // The flag is cleared whether or not the name matched, so a wrong
                                // or missing name cancels the reset and the next 'statslogger
                                // reset' starts over with the warning.
                                StatsLogger.Stats.ResetFlag = false;
                            }
                            else
                            {
                                StatsLogger.Stats.ResetFlag = true;
                                args.Context.AddString("<color=red>WARNING!</color> Do you want to reset ALL stats logged by the StatsLogger Mod for this Character? Type '/statslogger reset " + Player.m_localPlayer.GetPlayerName() + "' to confirm.");
                            }
                        }
                        else
                        {
                            args.Context.AddString("<color=red>Not logged in with any character.</color>");
                        }
                    }
                    else if (args.HasArgumentAnywhere("retail"))
                    {
                        // Output appears only when a game and a profile with stats exist;
                        // otherwise this branch prints nothing at all.
                        if (Game.instance != null)
                        {
                            PlayerProfile currentProfile = Game.instance.GetPlayerProfile();
                            if (currentProfile != null && currentProfile.m_playerStats != null)
                            {
                                // Every key/value pair of the profile's own stats is printed
                                // unfiltered, in the collection's enumeration order;
                                // HideDeathStats is not consulted here.
                                foreach (var stat in currentProfile.m_playerStats.m_stats)
                                {
                                    args.Context.AddString($"{stat.Key}: {stat.Value}");
                                }
                            }
                        }
                    }
                    else if (args.HasArgumentAnywhere("hidedeaths"))
                    {
                        if (args.Args.Length == 3)
                        {
                            if (bool.TryParse(args.Args[2], out bool value))
                            {
                                StatsLogger.Stats.HideDeathStats = value;
                                args.Context.AddString("Hide Player Death Stats: " + (StatsLogger.Stats.HideDeathStats ? "<color=green>ON</color>" : "<color=red>OFF</color>"));
                                StatsLogger.Stats.SaveSettings();
                            }
                            else
                            {
                                args.Context.AddString("<color=red>Error:</color> Invalid value '" + args.Args[2] + "' for 'Hide Player Death Stats'");
                            }
                        }
                        else
                        {
                            args.Context.AddString("Hide Player Death Stats: " + (StatsLogger.Stats.HideDeathStats ? "<color=green>ON</color>" : "<color=red>OFF</color>"));
                        }
                    }
                    else if (args.HasArgumentAnywhere("chat"))
                    {
                        // This follows the same pattern as the other boolean setters but changes
                        // only the chat flag, which announce also sets.
                        if (args.Args.Length == 3)
                        {
                            if (bool.TryParse(args.Args[2], out bool value))
                            {
                                StatsLogger.Stats.AnnounceChat = value;

                                args.Context.AddString("Announce Stats Milestones in Chatbox (Local): " + (StatsLogger.Stats.AnnounceChat ? "<color=green>ON</color>" : "<color=red>OFF</color>"));
                                StatsLogger.Stats.SaveSettings();
                            }
                            else
                            {
                                args.Context.AddString("<color=red>Error:</color> Invalid value '" + args.Args[2] + "' for 'Announce Stats Milestones in Chatbox (Local)'");
                            }
                        }
                        else
                        {
                            args.Context.AddString("Announce Stats Milestones in Chatbox (Local): " + (StatsLogger.Stats.AnnounceChat ? "<color=green>ON</color>" : "<color=red>OFF</color>"));
                        }
                    }
                    else if (args.HasArgumentAnywhere("console"))
                    {
                        if (args.Args.Length == 3)
                        {
                            if (bool.TryParse(args.Args[2], out bool value))
                            {
                                StatsLogger.Stats.AnnounceConsole = value;

                                args.Context.AddString("Announce Stats Milestones in Console: " + (StatsLogger.Stats.AnnounceConsole ? "<color=green>ON</color>" : "<color=red>OFF</color>"));
                                StatsLogger.Stats.SaveSettings();
                            }
                            else
                            {
                                args.Context.AddString("<color=red>Error:</color> Invalid value '" + args.Args[2] + "' for 'Announce Stats Milestones in Console'");
                            }
                        }
                        else
                        {
                            args.Context.AddString("Announce Stats Milestones in Console: " + (StatsLogger.Stats.AnnounceConsole ? "<color=green>ON</color>" : "<color=red>OFF</color>"));
                        }
                    }
                    else if (args.HasArgumentAnywhere("effect"))
                    {
                        if (args.Args.Length == 3)
                        {
                            if (bool.TryParse(args.Args[2], out bool value))
                            {
                                StatsLogger.Stats.AnnounceEffect = value;

                                args.Context.AddString("Announce Stats Milestones with Effect: " + (StatsLogger.Stats.AnnounceEffect ? "<color=green>ON</color>" : "<color=red>OFF</color>"));
                                StatsLogger.Stats.SaveSettings();
                            }
                            else
                            {
                                args.Context.AddString("<color=red>Error:</color> Invalid value '" + args.Args[2] + "' for 'Announce Stats Milestones with Effect'");
                            }
                        }
                        else
                        {
                            args.Context.AddString("Announce Stats Milestones with Effect: " + (StatsLogger.Stats.AnnounceEffect ? "<color=green>ON</color>" : "<color=red>OFF</color>"));
                        }
                    }
                    else if (args.HasArgumentAnywhere("cooldown"))
                    {
                        if (args.Args.Length == 3)
                        {
                            // Accepts 0 and any positive int. Negative numbers, non-numbers and
                            // values beyond int range fail the check and nothing is saved; for
                            // example, '5' stores 5, while '-1' and '2.5' print the error.
                            if (int.TryParse(args.Args[2], out int value) && value >= 0)
                            {
                                StatsLogger.Stats.AnnounceIntervalMinutes = value;

                                args.Context.AddString(string.Format("Announce Stats Milestones Cooldown: <color=green>{0}</color>", StatsLogger.Stats.AnnounceIntervalMinutes));
                                StatsLogger.Stats.SaveSettings();
                            }
                            else
                            {
                                args.Context.AddString("<color=red>Error:</color> Invalid value '" + args.Args[2] + "' for 'Announce Stats Milestones Cooldown'");
                            }
                        }
                        else
                        {
                            args.Context.AddString(string.Format("Announce Stats Milestones Cooldown: <color=green>{0}</color>", StatsLogger.Stats.AnnounceIntervalMinutes));
                        }
                    }
                    else
                    {
                        // Reached only when none of the keywords appears, e.g. 'statslogger foo';
                        // FullLine echoes the whole typed line back.
                        args.Context.AddString("<color=red>Error:</color> '" + args.FullLine + "' is not a recognized command for StatsLogger! Type 'statslogger' to see a list of valid commands.");
                    }
                });
            }
        }
    }
}
