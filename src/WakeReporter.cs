/*
 * Turns enemy wake-ups and scout screams into alerts naming the player held responsible. Both
 * entry points check the config, skip any enemy already reported in the last 60 seconds, and pick
 * a player: the AI's own player target first, otherwise the nearest player within a configured
 * distance. The enemy's display name is then added to that player's pending batch. A batch is
 * flushed once no new event has reached it for BatchWindow seconds, which Tick and each new wake
 * check. Publish shows a timed banner and, on the host only, sends a chat message that starts with
 * an invisible marker. OnChatMessageDisplayed spots that marker in incoming chat and shows the
 * banner on the machine displaying it.
 */
using System;
using System.Collections.Generic;
using Agents;
using BepInEx.Logging;
using Enemies;
using GameData;
using Il2CppInterop.Runtime;
using Player;
using SNetwork;
using SNetwork.SNetStructs;
using UnityEngine;

namespace SleeperAlert;

internal static class WakeReporter
{
    /// <summary>
    /// A zero-width space is invisible in chat but lets OnChatMessageDisplayed tell this mod's
    /// broadcasts apart from ordinary messages.
    /// </summary>
    private const string Marker = "\u200B";

    /// <summary>
    /// Maps an enemy's GlobalID to the Time.time of its last report, for the 60-second duplicate
    /// check in HandleWake.
    /// </summary>
    private static readonly Dictionary<ushort, float> ReportedAt = new();
    /// <summary>
    /// Starting at -100 means Time.time minus this is at least 100 before the first Publish, so the
    /// 3-second banner suppression cannot trigger yet.
    /// </summary>
    private static float _lastFlushTime = -100f;

    /// <summary>
    /// Gathers the enemy names charged to one player until that player has been quiet for
    /// BatchWindow seconds.
    /// </summary>
    private sealed class PendingBatch
    {
        public ulong PlayerKey;
        public string PlayerName = string.Empty;
        public readonly List<string> EnemyNames = new();
        /// <summary>
        /// Holds the time of the newest event, not the first, so a steady run of wakes keeps
        /// pushing the flush back.
        /// </summary>
        public float LastEventTime;
    }

    private static readonly Dictionary<ulong, PendingBatch> Batches = new();

    // 怪物数据块名前缀 -> (中文名, 英文名)。
    // 顺序即匹配优先级,更具体的前缀写在前面。
    private static readonly (string Prefix, string Zh, string En)[] EnemyNameTable =
    {
        ("Striker_Big_Bullrush", "冲撞大前锋", "Bullrush Big Striker"),
        ("Striker_Big_Shadow", "暗影大前锋", "Shadow Big Striker"),
        ("Striker_Big_nightmare", "梦魇大前锋", "Nightmare Big Striker"),
        ("Striker_Big", "大前锋", "Big Striker"),
        ("Striker_Boss", "前锋首领", "Striker Boss"),
        ("Striker_Child_Nightmare", "梦魇幼体前锋", "Nightmare Child Striker"),
        ("Striker_Child", "幼体前锋", "Child Striker"),
        ("Striker_Bullrush", "冲撞前锋", "Bullrush Striker"),
        ("Striker_Wave_Fast", "疾速前锋", "Fast Striker"),
        ("Striker_Berserk", "狂暴前锋", "Berserk Striker"),
        ("Striker", "前锋", "Striker"),
        ("Shooter_Big_RapidFire", "速射巨型射手", "Rapid Fire Big Shooter"),
        ("Shooter_Big_Infection", "感染巨型射手", "Infected Big Shooter"),
        ("Shooter_Big", "巨型射手", "Big Shooter"),
        ("Shooter", "射手", "Shooter"),
        ("Scout_Bullrush", "冲撞侦察兵", "Bullrush Scout"),
        ("Scout_zoomer", "疾行侦察兵", "Zoomer Scout"),
        ("Scout_nightmare", "梦魇侦察兵", "Nightmare Scout"),
        ("Scout_Shadow", "暗影侦察兵", "Shadow Scout"),
        ("Scout", "侦察兵", "Scout"),
        ("Birther_Boss", "母体首领", "Birther Boss"),
        ("Birther", "母体", "Birther"),
        ("MegaMother", "巨母体", "Mega Mother"),
        ("Cocoon", "虫茧", "Cocoon"),
        ("Shadow", "暗影", "Shadow"),
        ("Tank_Boss", "坦克首领", "Tank Boss"),
        ("Tank", "坦克", "Tank"),
        ("Flyer_Big", "巨型飞虫", "Big Flyer"),
        ("Flyer", "飞虫", "Flyer"),
        ("SquidBoss_Big_Complex", "巨型触手怪", "Big Squid"),
        ("SquidBoss_Big", "巨型触手怪", "Big Squid"),
        ("SquidBoss_VS", "触手怪", "Squid"),
        ("Squidward", "触手怪", "Squid"),
        ("Pouncer", "扑袭者", "Pouncer")
    };

    // ES_HibernateWakeUp.DoWakeup 的沉睡惊醒路径触达时直接上报。
    // 此方法本身属于 AI 状态机入口,本就处于主线程。
    public static void OnSleeperWakeUp(ES_HibernateWakeUp state, bool isPropagatedWakeup)
    {
        // When disabled, nothing is recorded, not even the duplicate-check timestamp.
        if (!SleeperAlertPlugin.Enabled.Value)
        {
            return;
        }

        // Skipped propagated wakes never enter ReportedAt, so a later direct wake of the same
        // enemy is still reported.
        if (isPropagatedWakeup && SleeperAlertPlugin.SkipPropagatedWakes.Value)
        {
            return;
        }

        // 只需时间戳用来做去重;分批窗口本来按秒计,游戏暂停了也没关系
        var now = Time.time;
        var ai = state.m_ai;
        if (ai == null)
        {
            return;
        }

        var agent = ai.Agent;
        if (agent == null)
        {
            return;
        }

        HandleWake(ai, agent, now);
    }

    // ES_ScoutScream.DoStartScream 负责委派唤醒其他沉睡者。
    public static void OnScoutScream(ES_ScoutScream state)
    {
        // Screams get no propagated-wake filter. They share ReportedAt with wake-ups, so a scout's
        // scream and its own wake within 60 seconds produce one report.
        if (!SleeperAlertPlugin.Enabled.Value)
        {
            return;
        }

        var now = Time.time;
        var ai = state.m_ai;
        if (ai == null)
        {
            return;
        }

        var agent = ai.Agent;
        if (agent == null)
        {
            return;
        }

        HandleWake(ai, agent, now);
    }

    private static void HandleWake(EnemyAI ai, Agent agent, float now)
    {
        var enemyGlobalId = agent.GlobalID;

        // 同一个沉睡者本轮惊醒只计一次
        if (ReportedAt.TryGetValue(enemyGlobalId, out var lastReport) && (now - lastReport) < 60f)
        {
            return;
        }

        // The timestamp is stored before the culprit is found, so a wake with no player to blame
        // still uses up the window. For example, a wake at t=10 blocks one at t=40, and one at
        // t=70 is reported because 70-10 is not below 60.
        ReportedAt[enemyGlobalId] = now;

        // 没有这个清理,记录会随每个会话泄漏
        if (ReportedAt.Count > 1024)
        {
            // The whole map is cleared at once, so enemies reported in the last 60 seconds can be
            // reported again afterwards.
            ReportedAt.Clear();
        }

        // With no player target and no player in range, the event is dropped entirely.
        var culprit = ResolveCulprit(ai, agent);
        if (culprit == null)
        {
            return;
        }

        var playerName = ResolvePlayerName(culprit);
        var enemyName = ResolveEnemyName(agent);
        if (string.IsNullOrWhiteSpace(playerName) || string.IsNullOrWhiteSpace(enemyName))
        {
            return;
        }

        AddToBatch(GetStablePlayerKey(culprit), playerName, enemyName, now);
        // The batch just touched has LastEventTime equal to now, so it cannot flush here unless
        // BatchWindow is zero or less.
        FlushExpiredBatches(now);
    }

    public static void Tick()
    {
        if (!SleeperAlertPlugin.Enabled.Value)
        {
            return;
        }

        // Without this call, a finished batch would only flush when some later wake arrives.
        FlushExpiredBatches(Time.time);
    }

    /// <summary>
    ///     优先用平台账号 Lookup;没有平台账号(试玩账号)时退回该玩家
    ///     agent 的 GlobalID —— 同属一个玩家,仍然能把连击并成一条。
    /// </summary>
    internal static ulong GetStablePlayerKey(PlayerAgent player)
    {
        try
        {
            // A Lookup of 0 counts as having no platform account.
            if (player.Owner != null && player.Owner.Lookup != 0UL)
            {
                return player.Owner.Lookup;
            }
        }
        catch (Exception ex)
        {
            SleeperAlertPlugin.PluginLog?.LogWarning($"[SleeperAlert] 获取玩家标识失败: {ex.Message}");
        }

        // Lookup values and GlobalID fallbacks share one Batches dictionary as keys.
        return player.GlobalID;
    }

    private static void AddToBatch(ulong key, string playerName, string enemyName, float now)
    {
        if (!Batches.TryGetValue(key, out var batch))
        {
            batch = new PendingBatch
            {
                PlayerKey = key,
                PlayerName = playerName
            };
            Batches[key] = batch;
        }

        batch.EnemyNames.Add(enemyName);
        // The name is overwritten on every event, so the flushed message uses the most recently
        // resolved name.
        batch.PlayerName = playerName;
        batch.LastEventTime = now;
    }

    private static void FlushExpiredBatches(float now)
    {
        List<PendingBatch>? expired = null;
        // Expired batches are collected first and removed afterwards, because removing from a
        // Dictionary while enumerating it throws InvalidOperationException.
        foreach (var kvp in Batches)
        {
            // With BatchWindow 3 and the last event at 10.0, a check at 12.9 keeps the batch and
            // one at 13.0 flushes it.
            if (now - kvp.Value.LastEventTime >= SleeperAlertPlugin.BatchWindow.Value)
            {
                // The list is created only when needed, so the usual call with nothing expired
                // allocates nothing.
                expired ??= new List<PendingBatch>();
                expired.Add(kvp.Value);
            }
        }

        if (expired == null)
        {
            return;
        }

        foreach (var batch in expired)
        {
            // Removing before flushing means that if FlushBatch throws, the batch is gone rather
            // than retried on every later call.
            Batches.Remove(batch.PlayerKey);
            FlushBatch(batch);
        }
    }

    private static void FlushBatch(PendingBatch batch)
    {
        var summary = BuildSummary(batch.EnemyNames);
        if (string.IsNullOrWhiteSpace(summary))
        {
            return;
        }

        var format = Messages.UseEnglish
            ? SleeperAlertPlugin.MessageFormatEn.Value
            : SleeperAlertPlugin.MessageFormat.Value;
        // Plain text replacement: a template without {player} or {enemy} is sent exactly as
        // written, and every occurrence of each placeholder is replaced.
        var message = format
            .Replace("{player}", batch.PlayerName)
            .Replace("{enemy}", summary);
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        Publish(message);
    }

    internal static void Publish(string message)
    {
        // Recorded so OnChatMessageDisplayed can skip a second banner when the host's own
        // broadcast comes back through chat.
        _lastFlushTime = Time.time;

        ShowBanner(message);
        SendChatBroadcast(message);
        SleeperAlertPlugin.PluginLog?.LogDebug($"[SleeperAlert] {message}");
    }

    private static string? BuildSummary(List<string> enemyNames)
    {
        if (enemyNames.Count == 0)
        {
            return null;
        }

        // ordered keeps names in first-seen order while counts tallies them. For example, Striker,
        // Striker, Shooter becomes "2 Strikers, Shooter" in English and "2只前锋、射手" in Chinese.
        var ordered = new List<string>();
        var counts = new Dictionary<string, int>();
        foreach (var name in enemyNames)
        {
            if (!counts.ContainsKey(name))
            {
                counts[name] = 0;
                ordered.Add(name);
            }

            counts[name]++;
        }

        var en = Messages.UseEnglish;
        var parts = new List<string>();
        foreach (var name in ordered)
        {
            var count = counts[name];
            if (count > 1)
            {
                parts.Add(en ? $"{count} {Pluralize(name)}" : $"{count}只{name}");
            }
            else
            {
                parts.Add(name);
            }
        }

        return string.Join(en ? ", " : "、", parts);
    }

    private static string Pluralize(string name)
    {
        // Adds an s unless the name already ends in s, ignoring case: "Big Striker" becomes "Big
        // Strikers".
        return name.EndsWith("s", StringComparison.OrdinalIgnoreCase)
            ? name
            : name + "s";
    }

    private static PlayerAgent? ResolveCulprit(EnemyAI ai, Agent agent)
    {
        // 追根溯源:优先问 AI 自己的目标。哪个玩家离它近只是兜底,
        // 别的玩家引发的惊醒不该被归给路过的那个人。
        try
        {
            // Any exception while reading the target falls through to the nearest-player lookup
            // below.
            var target = ai.Target.m_agent;
            // Targets that are not players are ignored here, so the nearest-player rule decides
            // instead.
            if (target != null && target.Type == AgentType.Player)
            {
                var asPlayer = target.TryCast<PlayerAgent>();
                if (asPlayer != null)
                {
                    return asPlayer;
                }
            }
        }
        catch (Exception ex)
        {
            SleeperAlertPlugin.PluginLog?.LogWarning($"[SleeperAlert] 读取 AI 目标失败,改用最近玩家: {ex.Message}");
        }

        // Succeeds only if a player is within NearestFallbackDistance of the enemy; otherwise null
        // is returned and the wake is not reported.
        return PlayerManager.TryGetCloseEnoughPlayerAgent(
            agent.Position,
            SleeperAlertPlugin.NearestFallbackDistance.Value,
            out var nearest)
            ? nearest
            : null;
    }

    private static string ResolveEnemyName(Agent agent)
    {
        try
        {
            var enemy = agent.TryCast<EnemyAgent>();
            if (enemy == null)
            {
                // Agents that do not cast to EnemyAgent get the generic localized name.
                return Messages.T("沉睡者", "Sleeper");
            }

            var data = enemy.EnemyData;

            var name = data?.name;
            if (!string.IsNullOrWhiteSpace(name))
            {
                // The first matching prefix wins: "Striker_Child_Nightmare" matches its own row
                // before "Striker_Child". A name like "Scout_Shadow..." resolves to Shadow Scout,
                // because the Scout rows come before "Shadow".
                foreach (var entry in EnemyNameTable)
                {
                    if (name!.StartsWith(entry.Prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        return Messages.T(entry.Zh, entry.En);
                    }
                }

                SleeperAlertPlugin.PluginLog?.LogDebug(
                    $"[SleeperAlert] 未收录的敌人数据块名: {name} (pid={data?.persistentID}),请反馈给作者");
                // Datablock names not in the table are shown exactly as they are.
                return name!;
            }
        }
        catch (Exception ex)
        {
            SleeperAlertPlugin.PluginLog?.LogWarning($"[SleeperAlert] 获取怪物名失败: {ex.Message}");
        }

        // Reached on an exception or when the datablock name is missing or blank.
        return Messages.T("沉睡者", "Sleeper");
    }

    internal static string ResolvePlayerName(PlayerAgent player)
    {
        try
        {
            // Sources are tried in order: NickName, then GetName(), then PlayerName, then the
            // "Player_<GlobalID>" fallback.
            if (player.Owner != null && !string.IsNullOrWhiteSpace(player.Owner.NickName))
            {
                return player.Owner.NickName;
            }

            if (player.Owner != null && !string.IsNullOrWhiteSpace(player.Owner.GetName()))
            {
                return player.Owner.GetName()!;
            }

            if (!string.IsNullOrWhiteSpace(player.PlayerName))
            {
                return player.PlayerName;
            }
        }
        catch (Exception ex)
        {
            SleeperAlertPlugin.PluginLog?.LogWarning($"[SleeperAlert] 获取玩家名失败: {ex.Message}");
        }

        return $"Player_{player.GlobalID}";
    }

    private static void ShowBanner(string message)
    {
        if (!SleeperAlertPlugin.ShowBanner.Value)
        {
            return;
        }

        try
        {
            var layer = GuiManager.InteractionLayer;
            // If InteractionLayer is null, no banner is shown and nothing is logged.
            layer?.SetTimedMessage(message, SleeperAlertPlugin.BannerDuration.Value, ePUIMessageStyle.Message, 10);
        }
        catch (Exception ex)
        {
            SleeperAlertPlugin.PluginLog?.LogWarning($"[SleeperAlert] 横幅显示失败: {ex.Message}");
        }
    }

    private static void SendChatBroadcast(string message)
    {
        // 单机开此开关只会把消息再写进自己的聊天框,是设计意图。
        if (!SleeperAlertPlugin.ShowChat.Value)
        {
            return;
        }

        try
        {
            // 只由房主广播,避免每个客户端各发一次造成重复公屏
            if (!SNet.IsMaster)
            {
                // Non-host clients return here and get their banner through OnChatMessageDisplayed
                // when the host's message arrives.
                return;
            }

            var localPlayer = PlayerManager.GetLocalPlayerAgent();
            if (localPlayer == null)
            {
                return;
            }

            var chatManager = PlayerChatManager.Current;
            if (chatManager == null)
            {
                return;
            }

            // 零宽字符用来让 OnChatMessageDisplayed 认出本 Mod 发出的消息。
            // 消息长度默认上限 50,超长截断。
            var markedMessage = Marker + message;
            // An engine limit is used only if it lies between 1 and 511; otherwise 50 stays. A
            // limit of 0 therefore gives 50.
            var max = 50;
            try
            {
                var sliderLimit = PlayerChatManager.CHAT_MESSAGE_MAX_LENGTH;
                if (sliderLimit > 0 && sliderLimit < 512)
                {
                    max = sliderLimit;
                }
            }
            catch (Exception)
            {
                // 取不到上限时沿用默认 50
            }

            // The marker counts toward the limit, so at most max-1 characters of the alert itself
            // survive.
            if (markedMessage.Length > max)
            {
                markedMessage = markedMessage.Substring(0, max);
            }

            // The message is sent as coming from the local player; toPlayer is left at its
            // default.
            var packet = new PlayerChatManager.pChatMessage
            {
                fromPlayer = new pPlayer
                {
                    lookup = localPlayer.Owner.Lookup,
                    IsBot = localPlayer.Owner.IsBot
                },
                toPlayer = default,
                message = new pString50 { data = markedMessage }
            };

            try
            {
                chatManager.m_sendChatMessage.Ask(packet);
            }
            catch (Exception ex)
            {
                // 联网发送失败时退化为只在本地显示。
                SleeperAlertPlugin.PluginLog?.LogWarning($"[SleeperAlert] 联网聊天发送失败,退化为本地显示: {ex.Message}");
                // The local copy also starts with the marker, so it passes the check in
                // OnChatMessageDisplayed.
                PlayerChatManager.PostChatMessageLocaly(localPlayer.Owner, markedMessage, null);
            }
        }
        catch (Exception ex)
        {
            SleeperAlertPlugin.PluginLog?.LogWarning($"[SleeperAlert] 聊天消息发送失败: {ex.Message}");
        }
    }

    public static void OnChatMessageDisplayed(string message)
    {
        try
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            if (!SleeperAlertPlugin.ShowBanner.Value)
            {
                return;
            }

            // An ordinal comparison is required, because culture-sensitive comparison ignores
            // zero-width characters and would match every message.
            if (!message.StartsWith(Marker, StringComparison.Ordinal))
            {
                return;
            }

            // 房主刚在 Publish 里显示过横幅,短时间内不再重复显示
            if (Time.time - _lastFlushTime < 3f)
            {
                return;
            }

            // 去掉标记后显示横幅
            ShowBanner(message.Substring(Marker.Length));
        }
        catch (Exception ex)
        {
            SleeperAlertPlugin.PluginLog?.LogWarning($"[SleeperAlert] 处理联网横幅失败: {ex.Message}");
        }
    }
}
