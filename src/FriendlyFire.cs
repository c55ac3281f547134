/*
 * Turns damage to players into batched friendly-fire announcements. A prefix on AddHealth reports
 * negative health changes together with their source agent. A prefix/postfix pair on
 * ReceiveExplosionDamage measures the health lost across that call. Both paths feed AddToBatch,
 * which sums damage per attacker–victim pair. A batch is published once no new hit has arrived for
 * BatchWindow seconds, which is checked on every new hit and on every Tick.
 */
using Agents;
using Enemies;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SleeperAlert
{
    /// <summary>
    /// 友伤(Friendly Fire)播报。
    ///
    /// 归因规则:
    ///   AddHealth(负向) ← sourceAgent 为 PlayerAgent 且不是自己 => 友伤;怪物造成的不算
    ///   ReceiveExplosionDamage 前后血量差 ← 只记武器类别,无攻击者
    ///     ⇒ 一律播报为「爆炸物」,自己炸自己也会播
    /// </summary>
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.AddHealth))]
    internal static class AddHealthFriendlyFirePatch
    {
        /// <summary>
        /// Runs before the health change, so addHealth is still the requested delta, and damage
        /// arrives negative: -5 means 5 points.
        /// </summary>
        private static void Prefix(Dam_PlayerDamageBase __instance, float addHealth, Agent sourceAgent)
        {
            FriendlyFireReporter.OnHealthReduced(__instance, sourceAgent, addHealth);
        }
    }

    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveExplosionDamage))]
    internal static class ExplosionFriendlyFirePatch
    {
        /// <summary>
        /// Harmony carries __state from this prefix to the postfix of the same call, so the value
        /// read here is the health before the explosion.
        /// </summary>
        private static void Prefix(Dam_PlayerDamageBase __instance, ref DamageSnapshot __state)
        {
            __state = new DamageSnapshot { HealthBefore = FriendlyFireUtil.SafeHealth(__instance) };
        }

        private static void Postfix(Dam_PlayerDamageBase __instance, pExplosionDamageData data, DamageSnapshot __state)
        {
            FriendlyFireReporter.OnExplosionDamaged(__instance, data.gearCategoryId, __state);
        }
    }

    internal static class FriendlyFireReporter
    {
        // 低于此值的伤害不播报。
        // 爆炸:爆炸没有玩家数据,需按血量差估算。
        private const float MinDamage = 0.01f;
        /// <summary>
        /// Agent-label keys always have bit 63 set and explosion keys never do, because
        /// gearCategoryId is a uint, so the two kinds never collide inside a pair key.
        /// </summary>
        private const ulong AgentLabelKeyFlag = 1UL << 63;
        private const ulong ExplosionKeyFlag = 1UL << 62;

        /// <summary>
        /// Open batches are keyed "attackerKey|victimKey", and an entry is removed only when it is
        /// flushed.
        /// </summary>
        private static readonly Dictionary<string, FfBatch> Batches = new Dictionary<string, FfBatch>();

        private sealed class FfBatch
        {
            public string AttackerName;
            public string VictimName;
            public float Damage;
            public float VictimHealthMax;
            public float LastEventTime;
        }

        // 贴 AddHealth Prefix 即可:sourceAgent 原生就是攻击者,无需猜测。
        public static void OnHealthReduced(Dam_PlayerDamageBase victimDamage, Agent sourceAgent, float addHealth)
        {
            if (!SleeperAlertPlugin.FriendlyFireEnabled.Value) return;
            // 不低于 -0.01 的变化(回血或极小伤害)一律不算
            if (addHealth >= -MinDamage) return;
            if (sourceAgent == null) return;
            try
            {
                if (sourceAgent.Type == AgentType.Player)
                {
                    var attackerPlayer = sourceAgent.TryCast<PlayerAgent>();
                    if (attackerPlayer == null) return;
                    AddToBatch(victimDamage, WakeReporter.ResolvePlayerName(attackerPlayer),
                        WakeReporter.GetStablePlayerKey(attackerPlayer), -addHealth, Time.time);
                }
                else
                {
                    // 怪物造成的伤害不视为友伤
                    if (sourceAgent.Type == AgentType.Enemy) return;
                    // Decoys, sentry guns and any other non-enemy source get a label, plus a key
                    // made from the flag and the agent's GlobalID, so each such agent batches
                    // separately.
                    AddToBatch(victimDamage, LabelForSourceAgent(sourceAgent),
                        AgentLabelKeyFlag | sourceAgent.GlobalID, -addHealth, Time.time);
                }
            }
            catch (Exception e)
            {
                SleeperAlertPlugin.PluginLog?.LogWarning("[SleeperAlert] 友伤检测出错: " + e.Message);
            }
        }

        public static void OnExplosionDamaged(Dam_PlayerDamageBase victimDamage, uint gearCategoryId, DamageSnapshot snapshot)
        {
            if (!SleeperAlertPlugin.FriendlyFireEnabled.Value) return;
            if (!SleeperAlertPlugin.ReportExplosions.Value) return;
            try
            {
                // Damage is the health lost across the explosion call, clamped at 0: 80 before and
                // 65 after gives 15. If SafeHealth failed and returned 0, the difference clamps to
                // 0 and is dropped below.
                float damage = Math.Max(0f, snapshot.HealthBefore - victimDamage.Health);
                if (damage < MinDamage) return;
                // Combining the flag with the gear category means hits from one category of
                // explosive on one victim share a batch.
                AddToBatch(victimDamage, Messages.T("爆炸物", "Explosion"),
                    ExplosionKeyFlag | gearCategoryId, damage, Time.time);
            }
            catch (Exception e)
            {
                SleeperAlertPlugin.PluginLog?.LogWarning("[SleeperAlert] 爆炸友伤检测出错: " + e.Message);
            }
        }

        private static string LabelForSourceAgent(Agent sourceAgent)
        {
            switch (sourceAgent.Type)
            {
                case AgentType.Decoy:
                    return Messages.T("诱饵", "Decoy");
                case AgentType.SentryGun:
                    return Messages.T("哨戒炮", "Sentry Gun");
                default:
                    return Messages.T("未知来源", "Unknown");
            }
        }

        private static void AddToBatch(Dam_PlayerDamageBase victimDamage, string attackerName, ulong attackerKey, float damage, float now)
        {
            if (damage < MinDamage) return;
            // 目标必须为玩家
            Agent victimAgent = victimDamage.GetBaseAgent();
            if (victimAgent == null || victimAgent.Type != AgentType.Player) return;
            var victimPlayer = victimAgent.TryCast<PlayerAgent>();
            if (victimPlayer == null) return;
            ulong victimKey = WakeReporter.GetStablePlayerKey(victimPlayer);
            // A player who hits themselves produces equal keys, so that damage is skipped.
            if (attackerKey == victimKey) return;   // 自伤不算友伤

            string pairKey = attackerKey + "|" + victimKey;
            if (!Batches.TryGetValue(pairKey, out FfBatch batch))
            {
                batch = new FfBatch();
                Batches[pairKey] = batch;
            }
            // Name and max health are overwritten on each hit while Damage accumulates, so hits of
            // 10 and 15 inside the window flush as one report of 25.
            batch.AttackerName = attackerName;
            batch.VictimName = WakeReporter.ResolvePlayerName(victimPlayer);
            batch.Damage += damage;
            batch.VictimHealthMax = victimDamage.HealthMax;
            batch.LastEventTime = now;
            // This runs after LastEventTime was set to now, so the batch just updated stays open
            // unless BatchWindow is 0 or less.
            FlushExpiredBatches(now);
        }

        public static void Tick()
        {
            if (!SleeperAlertPlugin.FriendlyFireEnabled.Value) return;
            // Called every frame from UpdateTickPatch, so batches flush even when no further
            // damage arrives.
            FlushExpiredBatches(Time.time);
        }

        private static void FlushExpiredBatches(float now)
        {
            List<KeyValuePair<string, FfBatch>> expired = null;
            foreach (var kv in Batches)
            {
                // A batch expires BatchWindow seconds after its last hit: with the default 2.5,
                // hits at 10.0 and 11.0 flush at the first check at or after 13.5.
                if (now - kv.Value.LastEventTime >= SleeperAlertPlugin.BatchWindow.Value)
                {
                    // Expired entries are collected first because removing from a Dictionary while
                    // enumerating it throws.
                    expired ??= new List<KeyValuePair<string, FfBatch>>();
                    expired.Add(kv);
                }
            }
            if (expired == null) return;
            foreach (var kv in expired)
            {
                Batches.Remove(kv.Key);
                FlushBatch(kv.Value);
            }
        }

        private static void FlushBatch(FfBatch batch)
        {
            try
            {
                // Gives the damage as a percent of the victim's max health, so 25 of 100 prints
                // "25". When max health is 0 or less, the raw damage is used instead.
                float percent = batch.VictimHealthMax > 0f
                    ? batch.Damage / batch.VictimHealthMax * 100f
                    : batch.Damage;
                string template = Messages.UseEnglish ? SleeperAlertPlugin.FriendlyFireFormatEn.Value : SleeperAlertPlugin.FriendlyFireFormat.Value;
                string message = template
                    .Replace("{attacker}", batch.AttackerName)
                    .Replace("{victim}", batch.VictimName)
                    .Replace("{percent}", percent.ToString("0.#"))
                    .Replace("{damage}", batch.Damage.ToString("0.#"));
                if (string.IsNullOrWhiteSpace(message)) return;
                WakeReporter.Publish(message);
            }
            catch (Exception e)
            {
                SleeperAlertPlugin.PluginLog?.LogWarning("[SleeperAlert] 友伤播报失败: " + e.Message);
            }
        }
    }
}
