using System.IO;
using System.Linq;
using Agents;
using Player;
using SNetwork;
using UnityEngine;
using Xunit;

namespace SleeperAlert.Tests;

public class JobTests
{
    [Fact]
    public void LoadWritesSettingsKeepsUserValueAndPatchesTheGame()
    {
        var cfg = File.ReadAllText(Host.ConfigFile);
        foreach (var key in new[] { "Enabled", "ShowBanner", "ShowChat", "BannerDuration", "SkipPropagatedWakes",
                     "NearestFallbackDistance", "BatchWindow", "MessageFormat", "MessageFormat_EN", "Language",
                     "FriendlyFireEnabled", "ReportExplosions", "FriendlyFireFormat", "FriendlyFireFormat_EN" })
        {
            Assert.Contains($"\n{key} = ", cfg);
        }

        Assert.Contains("BannerDuration = 7", cfg);
        Assert.Contains("已加载", Host.LoadOutput);

        // A hit between two players goes through the patched AddHealth and is reported.
        SNet.IsMaster = true;
        var shooter = new PlayerAgent { GlobalID = 901, Owner = new SNet_Player { Lookup = 9001, NickName = "Shooter" } };
        var victim = new PlayerAgent { GlobalID = 902, Owner = new SNet_Player { Lookup = 9002, NickName = "Victim" } };
        Time.time = 10000f;
        var shown = Host.Show(() =>
        {
            new Dam_PlayerDamageBase { Owner = victim, Health = 100f, HealthMax = 100f }.AddHealth(-10f, shooter);
            Time.time += 5f;
            PlayerChatManager.Current.Update();
        });
        Assert.Contains("[banner 7s] ⚠ Shooter 对 Victim 造成了 10% 友伤!", shown);
    }
}
