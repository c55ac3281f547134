using System;
using System.IO;
using BepInEx;
using SleeperAlert;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SleeperAlert.Tests;

/// <summary>
/// Plays the loader once per test run: a fresh config folder holding one value a user wrote, then
/// Load(). Show runs game calls and returns what the plug-in printed (banners, chat lines).
/// </summary>
internal static class Host
{
    public static readonly string ConfigFile;
    public static readonly string LoadOutput;

    static Host()
    {
        var folder = Directory.CreateTempSubdirectory("sleeperalert-").FullName;
        ConfigFile = Path.Combine(folder, "SleeperAlert.cfg");
        File.WriteAllText(ConfigFile, "[Display]\nBannerDuration = 7\n");
        Paths.ConfigPath = folder;
        PlayerChatManager.Current = new PlayerChatManager();
        LoadOutput = Show(() => new SleeperAlertPlugin().Load());
    }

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
