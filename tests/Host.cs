using System;
using System.IO;
using System.Text.RegularExpressions;
using Agents;
using BepInEx;
using Enemies;
using GameData;
using Player;
using SNetwork;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SleeperAlert.Tests;

/// <summary>
/// Plays the loader once per test run (a fresh config folder holding one value a user wrote, then
/// Load()) and the game for each test: a level, enemies, hits and frames. Show returns what the
/// plug-in printed through the stand-ins: [banner ...] and [chat] lines.
/// </summary>
internal static class Host
{
    public static readonly string ConfigFile;
    public static readonly string LoadOutput;
    private static ushort _nextEnemyId = 1000;

    static Host()
    {
        var folder = Directory.CreateTempSubdirectory("sleeperalert-").FullName;
        ConfigFile = Path.Combine(folder, "SleeperAlert.cfg");
        File.WriteAllText(ConfigFile, "[Display]\nBannerDuration = 7\n");
        Paths.ConfigPath = folder;
        PlayerChatManager.Current = new PlayerChatManager();
        LoadOutput = Show(() => new SleeperAlertPlugin().Load());
    }

    /// <summary>
    /// A new level hosted by this machine, the clock well past every window of the last test, and
    /// the settings as the config file gives them.
    /// </summary>
    public static void Reset()
    {
        Time.time += 1000f;
        SNet.IsMaster = true;
        SleeperAlertPlugin.ShowBanner.Value = true;
        SleeperAlertPlugin.ShowChat.Value = true;
        SleeperAlertPlugin.SkipPropagatedWakes.Value = false;
        SleeperAlertPlugin.Language.Value = "zh";
        PlayerChatManager.CHAT_MESSAGE_MAX_LENGTH = 50;
        PlayerManager.PlayerAgentsInLevel.Clear();
        PlayerManager.LocalPlayerAgent = JoinPlayer("Local", 1, 1000f);
    }

    public static PlayerAgent JoinPlayer(string name, ushort id, float x = 0f)
    {
        var player = new PlayerAgent
        {
            GlobalID = id, Position = new Vector3(x, 0f, 0f), Owner = new SNet_Player { Lookup = id, NickName = name }
        };
        PlayerManager.PlayerAgentsInLevel.Add(player);
        return player;
    }

    public static EnemyAI Enemy(string datablock, Agent target, float x = 0f) => new()
    {
        Agent = new EnemyAgent
        {
            GlobalID = _nextEnemyId++, Position = new Vector3(x, 0f, 0f), EnemyData = new EnemyDataBlock { name = datablock }
        },
        Target = new AgentTarget { m_agent = target }
    };

    public static void Wake(string datablock, Agent target, float x = 0f) =>
        new ES_HibernateWakeUp { m_ai = Enemy(datablock, target, x) }.DoWakeup(false, 0, 0f, false);

    public static void Hurt(PlayerAgent victim, float damage, Agent source) =>
        new Dam_PlayerDamageBase { Owner = victim, Health = 200f, HealthMax = 200f }.AddHealth(-damage, source);

    /// <summary>
    /// Frames pass beyond BatchWindow: the clock moves and the chat manager's Update runs.
    /// </summary>
    public static void FramesPass()
    {
        Time.time += 5f;
        PlayerChatManager.Current.Update();
    }

    public static int Count(string shown, string text) => Regex.Matches(shown, Regex.Escape(text)).Count;

    public static string Show(Action gameCalls)
    {
        var printed = new StringWriter();
        var console = Console.Out;
        Console.SetOut(printed);
        try
        {
            gameCalls();
        }
        finally
        {
            Console.SetOut(console);
        }

        return printed.ToString();
    }
}
