/*
 * Each test sets up a level through the Host helpers and checks one rule the plug-in applies
 * before reporting; banner counts are checked as well as texts, since an extra or missing line
 * breaks a rule as surely as wrong words.
 */
using Agents;
using Enemies;
using Player;
using SNetwork;
using UnityEngine;
using Xunit;
using static SleeperAlert.Tests.Host;

namespace SleeperAlert.Tests;

/// <summary>
/// The rules the jobs rest on: who is blamed, which wakes count, enemy names, which hits are
/// friendly fire, and where a report goes.
/// </summary>
public class RuleTests
{
    public RuleTests() => Reset();

    [Fact]
    public void CulpritIsTheTargetElseTheNearestPlayerInRangeElseNobody()
    {
        var near = JoinPlayer("Near", 21, 5f);
        var far = JoinPlayer("Far", 22, 12f);
        var shown = Show(() =>
        {
            // The target wins even when another player is nearer: Far is 12 away, Near 5.
            Wake("Striker_A", far);
            // No target: the nearest player in range of x=0 is Near, 5 away, not Far at 12 or
            // Local at 1000.
            Wake("Shooter_A", null);
            // At x=100 the closest player is Far, 88 away, and this wake yields no banner, so the
            // fallback range is under 88.
            Wake("Tank_A", null, 100f);
            FramesPass();
        });
        Assert.Contains("[banner 7s] ⚠ Far 惊醒了前锋!", shown);
        Assert.Contains("[banner 7s] ⚠ Near 惊醒了射手!", shown);
        Assert.Equal(2, Count(shown, "[banner"));
    }

    [Fact]
    public void RepeatWakeWithinAMinuteAndSkippedPropagatedWakesAreNotReported()
    {
        var ivy = JoinPlayer("Ivy", 23);
        var sleeper = new ES_HibernateWakeUp { m_ai = Enemy("Striker_B", ivy) };
        var shown = Show(() =>
        {
            sleeper.DoWakeup(false, 0, 0f, false);
            FramesPass();
            Time.time += 50f;
            // 55 s after the first wake, inside the minute: not reported.
            sleeper.DoWakeup(false, 0, 0f, false);
            FramesPass();
            Time.time += 10f;
            // 70 s after the first wake but 15 after the second: reported, so the unreported
            // repeat did not restart the minute.
            sleeper.DoWakeup(false, 0, 0f, false);
            FramesPass();
            new ES_HibernateWakeUp { m_ai = Enemy("Shooter_B", ivy) }.DoWakeup(false, 0, 0f, true);
            FramesPass();
            SleeperAlertPlugin.SkipPropagatedWakes.Value = true;
            new ES_HibernateWakeUp { m_ai = Enemy("Tank_B", ivy) }.DoWakeup(false, 0, 0f, true);
            FramesPass();
        });
        Assert.Equal(2, Count(shown, "[banner 7s] ⚠ Ivy 惊醒了前锋!"));
        Assert.Contains("[banner 7s] ⚠ Ivy 惊醒了射手!", shown);
        Assert.DoesNotContain("坦克", shown);
    }

    [Fact]
    public void EnemyNameTakesTheFirstListedPrefixElseTheRawDatablockName()
    {
        var jack = JoinPlayer("Jack", 24);
        var shown = Show(() =>
        {
            // Striker_Big_Bullrush must be tried before Striker_Big and Striker, so the first
            // listed prefix decides; Custom_Sleeper_X matches none and is shown raw.
            Wake("Striker_Big_Bullrush_X", jack);
            Wake("Striker_Big_X", jack);
            Wake("Custom_Sleeper_X", jack);
            FramesPass();
        });
        Assert.Contains("[banner 7s] ⚠ Jack 惊醒了冲撞大前锋、大前锋、Custom_Sleeper_X!", shown);
    }

    [Fact]
    public void FriendlyFireSkipsEnemiesAndSelfLabelsDevicesAndSumsEachPair()
    {
        var kim = JoinPlayer("Kim", 25);
        var leo = JoinPlayer("Leo", 26);
        var max = JoinPlayer("Max", 27);
        var shown = Show(() =>
        {
            // An enemy source and Kim hurting herself give no banner, which the count of four
            // checks.
            Hurt(kim, 10f, new EnemyAgent { GlobalID = 2500 });
            Hurt(kim, 10f, kim);
            Hurt(kim, 10f, leo);
            // Leo's two hits on Kim add up: 10 + 30 = 40 of 200, or 20%.
            Hurt(kim, 30f, leo);
            Hurt(kim, 6f, max);
            // Decoy and sentry hits are named by device: 10 and 20 of 200 give 5% and 10%.
            Hurt(leo, 10f, new Agent { Type = AgentType.Decoy, GlobalID = 2501 });
            Hurt(leo, 20f, new Agent { Type = AgentType.SentryGun, GlobalID = 2502 });
            FramesPass();
        });
        Assert.Contains("[banner 7s] ⚠ Leo 对 Kim 造成了 20% 友伤!", shown);
        Assert.Contains("[banner 7s] ⚠ Max 对 Kim 造成了 3% 友伤!", shown);
        Assert.Contains("[banner 7s] ⚠ 诱饵 对 Leo 造成了 5% 友伤!", shown);
        Assert.Contains("[banner 7s] ⚠ 哨戒炮 对 Leo 造成了 10% 友伤!", shown);
        Assert.Equal(4, Count(shown, "[banner"));
    }

    [Fact]
    public void ChatIsSentByTheHostOnlyCutToTheLimitAndNotEchoedAsASecondBanner()
    {
        var nina = JoinPlayer("Nina", 28);
        // A limit of 10 cuts the chat line to the mark, ⚠, a space, Nina, a space and 惊醒.
        PlayerChatManager.CHAT_MESSAGE_MAX_LENGTH = 10;
        var asHost = Show(() =>
        {
            Wake("Striker_C", nina);
            FramesPass();
            Time.time += 1f;
            // On the host, the marked line coming back through chat must not raise a second
            // banner.
            PlayerChatManager.PostChatMessageLocaly(nina.Owner, "\u200B⚠ Nina 惊醒了前锋!", null);
        });
        Assert.StartsWith("[banner 7s] ⚠ Nina 惊醒了前锋!\n[chat] Local: \u200B⚠ Nina 惊醒\n", asHost);
        Assert.Equal(1, Count(asHost, "[banner"));

        // As a client the same kind of wake gives a banner only; no chat line is sent.
        SNet.IsMaster = false;
        var asClient = Show(() =>
        {
            Wake("Shooter_C", nina);
            FramesPass();
        });
        Assert.Equal("[banner 7s] ⚠ Nina 惊醒了射手!\n", asClient);
    }

    [Fact]
    public void ShowBannerAndShowChatTurnEachOutputOff()
    {
        var olga = JoinPlayer("Olga", 29);
        SleeperAlertPlugin.ShowBanner.Value = false;
        var chatOnly = Show(() =>
        {
            Wake("Striker_D", olga);
            FramesPass();
            Time.time += 5f;
            // With ShowBanner off even a marked chat line gives no banner.
            PlayerChatManager.PostChatMessageLocaly(olga.Owner, "\u200Bmarked", null);
        });
        Assert.DoesNotContain("[banner", chatOnly);
        Assert.Contains("[chat] Local: \u200B⚠ Olga 惊醒了前锋!", chatOnly);

        SleeperAlertPlugin.ShowBanner.Value = true;
        // With ShowChat off the host shows the banner and sends nothing to chat.
        SleeperAlertPlugin.ShowChat.Value = false;
        var bannerOnly = Show(() =>
        {
            Wake("Shooter_D", olga);
            FramesPass();
        });
        Assert.Equal("[banner 7s] ⚠ Olga 惊醒了射手!\n", bannerOnly);
    }
}
