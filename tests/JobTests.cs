using System.IO;
using System.Linq;
using Enemies;
using HarmonyLib;
using SNetwork;
using Xunit;
using static SleeperAlert.Tests.Host;

namespace SleeperAlert.Tests;

/// <summary>
/// One test a job, each through the game's call on a stand-in and so through the real patch.
/// </summary>
public class JobTests
{
    public JobTests() => Reset();

    [Fact]
    public void LoadWritesSettingsKeepsUserValueAndPatchesTheGame()
    {
        // Host's static constructor ran Load() once on a file holding only BannerDuration = 7;
        // Load must have written every other setting while keeping that 7.
        var cfg = File.ReadAllText(ConfigFile);
        foreach (var key in new[] { "Enabled", "ShowBanner", "ShowChat", "BannerDuration", "SkipPropagatedWakes",
                     "NearestFallbackDistance", "BatchWindow", "MessageFormat", "MessageFormat_EN", "Language",
                     "FriendlyFireEnabled", "ReportExplosions", "FriendlyFireFormat", "FriendlyFireFormat_EN" })
        {
            Assert.Contains($"\n{key} = ", cfg);
        }

        Assert.Contains("BannerDuration = 7", cfg);
        Assert.Contains("已加载", LoadOutput);
        // GetAllPatchedMethods covers the whole process, so this also checks that nothing beyond
        // these six game methods is patched.
        Assert.Equal(
            new[] { "AddHealth", "DoStartScream", "DoWakeup", "PostChatMessageLocaly", "ReceiveExplosionDamage", "Update" },
            Harmony.GetAllPatchedMethods().Select(m => m.Name).OrderBy(n => n));
    }

    [Fact]
    public void WakeReportGroupsAPlayersSleepersOnceFramesPassTheWindow()
    {
        var alice = JoinPlayer("Alice", 11);
        var shown = Show(() =>
        {
            Wake("Striker_Hibernate", alice);
            Wake("Shooter_Hibernate", alice);
            Wake("Striker_Hibernate", alice);
            // An Update inside the window prints nothing: the expected output starts with the
            // marker line.
            PlayerChatManager.Current.Update();
            System.Console.WriteLine("-- window passes");
            FramesPass();
        });
        // The two Strikers are counted together and the Shooter follows; as host the same text
        // also goes to chat, sent as Local with the zero-width-space mark in front.
        Assert.Equal("-- window passes\n[banner 7s] ⚠ Alice 惊醒了2只前锋、射手!\n"
                     + "[chat] Local: \u200B⚠ Alice 惊醒了2只前锋、射手!\n", shown);
    }

    [Fact]
    public void ScoutScreamIsReportedForItsTarget()
    {
        var bob = JoinPlayer("Bob", 12);
        var shown = Show(() =>
        {
            new ES_ScoutScream { m_ai = Enemy("Scout_Hibernate", bob) }.DoStartScream();
            FramesPass();
        });
        Assert.Contains("[banner 7s] ⚠ Bob 惊醒了侦察兵!", shown);
    }

    [Fact]
    public void FriendlyFireIsReportedAsAShareOfMaxHealth()
    {
        var carol = JoinPlayer("Carol", 13);
        var dave = JoinPlayer("Dave", 14);
        var shown = Show(() =>
        {
            // The percentage is of the victim's HealthMax: 20 of 80 gives 25%.
            new Dam_PlayerDamageBase { Owner = dave, Health = 80f, HealthMax = 80f }.AddHealth(-20f, carol);
            FramesPass();
        });
        Assert.Contains("[banner 7s] ⚠ Carol 对 Dave 造成了 25% 友伤!", shown);
    }

    [Fact]
    public void ExplosionIsReportedFromTheHealthItTook()
    {
        var erin = JoinPlayer("Erin", 15);
        var shown = Show(() =>
        {
            // Health 50 drops to 0 under the stub's Math.Max, so 50 of 200 is taken: 25%, not 80
            // of 200 (40%).
            new Dam_PlayerDamageBase { Owner = erin, Health = 50f, HealthMax = 200f }
                .ReceiveExplosionDamage(new pExplosionDamageData { gearCategoryId = 3, damage = 80f });
            FramesPass();
        });
        Assert.Contains("[banner 7s] ⚠ 爆炸物 对 Erin 造成了 25% 友伤!", shown);
    }

    [Fact]
    public void ClientShowsTheHostsMarkedChatLineAsABanner()
    {
        SNet.IsMaster = false;
        var frank = JoinPlayer("Frank", 16);
        var shown = Show(() =>
        {
            PlayerChatManager.PostChatMessageLocaly(frank.Owner, "\u200B⚠ Frank 惊醒了坦克!", null);
            // On a client only lines starting with the zero-width-space mark become banners; the
            // plain line gives none.
            PlayerChatManager.PostChatMessageLocaly(frank.Owner, "plain line", null);
        });
        Assert.Contains("[banner 7s] ⚠ Frank 惊醒了坦克!", shown);
        Assert.Equal(1, Count(shown, "[banner"));
    }

    [Fact]
    public void LanguageEnSwitchesTemplatesAndNames()
    {
        SleeperAlertPlugin.Language.Value = "en";
        var gina = JoinPlayer("Gina", 17);
        var hank = JoinPlayer("Hank", 18);
        var shown = Show(() =>
        {
            Wake("Striker_Big_Hibernate", gina);
            Wake("Striker_Big_Hibernate", gina);
            // Hurt gives the victim 200 max health, so 20 damage reads as 10%.
            Hurt(gina, 20f, hank);
            FramesPass();
        });
        Assert.Contains("[banner 7s] ⚠ Gina woke up 2 Big Strikers!", shown);
        Assert.Contains("[banner 7s] ⚠ Hank dealt 10% friendly fire to Gina!", shown);
    }
}
