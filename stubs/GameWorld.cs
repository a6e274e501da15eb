// Stand-in for the game itself (Game, PlayerProfile, PlayerStats, Terminal, Console, Chat,
// MessageHud, DamageText), which can't be had here: the world comes up with Game.StartWorld, the
// local player is spawned into it, and what the console, the chat, the HUD and the damage text
// would show is written to standard output.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    private PlayerProfile m_playerProfile = new PlayerProfile("");

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Brings up the world of this client: its networked objects, the game, the console, the chat,
    /// the HUD and the damage text.
    /// </summary>
    public static void StartWorld(long myID)
    {
        new ZDOMan(myID);
        GameObject go = new GameObject("_GameMain");
        go.AddComponent<Game>();
        go.AddComponent<Console>();
        go.AddComponent<Chat>();
        go.AddComponent<MessageHud>();
        go.AddComponent<DamageText>();
    }

    /// <summary>
    /// Spawns the local player of the named profile; the profile's data is not loaded yet.
    /// </summary>
    public Player SpawnPlayer(string name)
    {
        m_playerProfile = new PlayerProfile(name);
        Player.m_localPlayer = ZNetScene.Spawn<Player>("Player");
        return Player.m_localPlayer;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerProfile(bool setLogoutPoint)
    {
        Debug.Log("Saved profile " + m_playerProfile.GetName());
    }
}

public class PlayerProfile
{
    public PlayerStats m_playerStats = new PlayerStats();
    private readonly string m_playerName;

    public PlayerProfile(string name)
    {
        m_playerName = name;
    }

    public string GetName() => m_playerName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadPlayerData(Player player)
    {
        player.SetPlayerName(m_playerName);
    }
}

public class PlayerStats
{
    public Dictionary<string, float> m_stats = new Dictionary<string, float>();

    public void Add(string stat)
    {
        m_stats[stat] = m_stats.GetValueOrDefault(stat) + 1f;
    }
}

public delegate void ConsoleEvent(ConsoleEventArgs args);

public class ConsoleEventArgs
{
    public string[] Args;
    public string FullLine;
    public Terminal Context;

    /// <summary>
    /// Exact and case-sensitive.
    /// </summary>
    public bool HasArgumentAnywhere(string word) => System.Array.IndexOf(Args, word) >= 0;
}

public class Terminal : MonoBehaviour
{
    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        public readonly ConsoleEvent Action;

        /// <summary>
        /// A command registers itself under its name.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            Action = action;
            commands[command] = this;
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool s_initialized;

    /// <summary>
    /// Registers the built-in commands, once.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void InitTerminal()
    {
        if (s_initialized)
        {
            return;
        }
        s_initialized = true;
        new ConsoleCommand("help", "Shows the commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values)
            {
                args.Context.AddString(command.Command + " - " + command.Description);
            }
        });
    }

    public void TryRunCommand(string line)
    {
        string[] args = line.Split(' ');
        if (commands.TryGetValue(args[0], out ConsoleCommand command))
        {
            command.Action(new ConsoleEventArgs { Args = args, FullLine = line, Context = this });
        }
        else
        {
            AddString("Unknown command: " + args[0]);
        }
    }

    public void AddString(string text)
    {
        System.Console.WriteLine($"[{GetType().Name}] {text}");
    }
}

public class Console : Terminal
{
    public static Console instance;

    private void Awake()
    {
        instance = this;
        InitTerminal();
    }
}

public class Chat : Terminal
{
    public static Chat instance;

    private void Awake()
    {
        instance = this;
        InitTerminal();
    }
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    private void Awake()
    {
        instance = this;
    }

    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        System.Console.WriteLine($"[MessageHud] {(icon ? "(icon) " : "")}{topic}: {description}");
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal }

    public static DamageText instance;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInworldText(TextType type, Vector3 pos, float distance, float dmg, bool mySelf)
    {
        System.Console.WriteLine($"[DamageText] {dmg} at {pos}");
    }
}
