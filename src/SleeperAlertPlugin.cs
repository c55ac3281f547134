/*
 * Plugin entry point. Load records the instance, binds every setting into a dedicated config file,
 * then applies the Harmony patches one class at a time. The settings are static ConfigEntry fields
 * that the patches and reporters read through .Value while running. UpdateTickPatch drives batch
 * flushing for both the wake and the friendly-fire reporters from the chat manager's per-frame
 * Update.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Enemies;
using HarmonyLib;
using System;
using UnityEngine;

namespace SleeperAlert
{
    /// <summary>
    /// 在游戏里检测哪个玩家把休眠怪弄醒了、谁对队友造成了友伤,并进行播报。
    /// </summary>
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    [BepInProcess("GTFO.exe")]
    public class SleeperAlertPlugin : BasePlugin
    {
        /// <summary>
        /// Set at the start of Load; before that, Instance and PluginLog are null, which is why
        /// callers log through PluginLog?.
        /// </summary>
        internal static SleeperAlertPlugin Instance { get; private set; }
        internal static ManualLogSource PluginLog => Instance?.Log;

        internal static ConfigFile ModConfig;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> ShowBanner;
        internal static ConfigEntry<bool> ShowChat;
        internal static ConfigEntry<float> BannerDuration;
        internal static ConfigEntry<bool> SkipPropagatedWakes;
        internal static ConfigEntry<float> NearestFallbackDistance;
        internal static ConfigEntry<float> BatchWindow;
        internal static ConfigEntry<string> MessageFormat;
        // 友伤播报
        internal static ConfigEntry<bool> FriendlyFireEnabled;
        internal static ConfigEntry<bool> ReportExplosions;
        internal static ConfigEntry<string> FriendlyFireFormat;
        // 播报语言(v1.5.2)
        internal static ConfigEntry<string> Language;
        internal static ConfigEntry<string> MessageFormatEn;
        internal static ConfigEntry<string> FriendlyFireFormatEn;

        private Harmony _harmony;

        public override void Load()
        {
            Instance = this;

            // Writes to its own file under the BepInEx config folder; the true argument saves the
            // file on creation, so the defaults appear on disk.
            ModConfig = new ConfigFile(
                System.IO.Path.Combine(Paths.ConfigPath, "SleeperAlert.cfg"),
                true);

            Enabled = ModConfig.Bind("General", "Enabled", true,
                "是否启用本插件(总开关,修改后重启游戏生效)");
            ShowBanner = ModConfig.Bind("Display", "ShowBanner", true,
                "在屏幕中央显示黄色横幅播报");
            ShowChat = ModConfig.Bind("Display", "ShowChat", true,
                "在聊天框发一条文字播报");
            BannerDuration = ModConfig.Bind("Display", "BannerDuration", 5f,
                "横幅显示时长(秒)");
            SkipPropagatedWakes = ModConfig.Bind("Behavior", "SkipPropagatedWakes", false,
                "是否跳过连锁惊醒(如 Scout 尖叫引发的后续惊醒)。默认 false=播报连锁惊醒,和聚合计数配合不会刷屏");
            NearestFallbackDistance = ModConfig.Bind("Behavior", "NearestFallbackDistance", 15f,
                "无法确定元凶时,归因给距离怪物该范围内的最近玩家(米)");
            // Shared with FriendlyFireReporter, which uses the same window to decide when a
            // friendly-fire batch expires.
            BatchWindow = ModConfig.Bind("Behavior", "BatchWindow", 2.5f,
                "聚合窗口(秒):同一玩家在该时间内惊醒的多只怪会合并成一条播报,同名怪物显示只数");
            MessageFormat = ModConfig.Bind("Display", "MessageFormat", "⚠ {player} 惊醒了{enemy}!",
                "中文播报模板,{player}=玩家名,{enemy}=怪物名(多只时会自动变成\"2只前锋、1只射手\"这种形式)");
            MessageFormatEn = ModConfig.Bind("Display", "MessageFormat_EN", "⚠ {player} woke up {enemy}!",
                "English wake message template ({player}=player, {enemy}=enemy name, e.g. \"2 Strikers\")");
            // AcceptableValueList limits Language to "zh" or "en", while Messages.UseEnglish
            // itself only checks for an "en" prefix.
            Language = ModConfig.Bind("Display", "Language", "zh",
                new ConfigDescription("播报语言 / message language: zh = 中文, en = English",
                    new AcceptableValueList<string>("zh", "en")));
            FriendlyFireEnabled = ModConfig.Bind("General", "FriendlyFireEnabled", true,
                "友伤播报开关(玩家对玩家造成伤害时播报)");
            ReportExplosions = ModConfig.Bind("General", "ReportExplosions", true,
                "爆炸伤害播报。爆炸数据不含攻击者,只能按\"爆炸物\"播报(自己炸自己也会报);不想看可关闭");
            FriendlyFireFormat = ModConfig.Bind("Display", "FriendlyFireFormat",
                "⚠ {attacker} 对 {victim} 造成了 {percent}% 友伤!",
                "中文友伤播报模板,{attacker}=攻击者,{victim}=受害者,{percent}=占受害者血量的百分比,{damage}=伤害点数");
            FriendlyFireFormatEn = ModConfig.Bind("Display", "FriendlyFireFormat_EN",
                "⚠ {attacker} dealt {percent}% friendly fire to {victim}!",
                "English friendly fire template ({attacker}, {victim}, {percent}, {damage})");

            // Patches are applied only after every entry is bound, because patched methods read
            // these entries through .Value and an unbound static entry would still be null. Each
            // class is listed explicitly, so a patch class missing from this list is never
            // applied.
            _harmony = new Harmony(MyPluginInfo.PLUGIN_GUID);
            _harmony.PatchAll(typeof(WakeUpPatch));
            _harmony.PatchAll(typeof(ChatMessagePatch));
            _harmony.PatchAll(typeof(UpdateTickPatch));
            _harmony.PatchAll(typeof(AddHealthFriendlyFirePatch));
            _harmony.PatchAll(typeof(ExplosionFriendlyFirePatch));
            _harmony.PatchAll(typeof(ScoutScreamPatch));

            Log.LogInfo("SleeperAlert v1.5.2 已加载。");
        }
    }

    /// <summary>
    /// 贴在 PlayerChatManager.Update 上,每帧检查并冲刷到期的惊醒/友伤播报批次。
    /// </summary>
    [HarmonyPatch(typeof(PlayerChatManager), nameof(PlayerChatManager.Update))]
    internal static class UpdateTickPatch
    {
        /// <summary>
        /// Runs after each chat manager Update, giving both reporters a per-frame chance to flush
        /// expired batches. An exception from WakeReporter.Tick skips FriendlyFireReporter.Tick for
        /// that frame.
        /// </summary>
        private static void Postfix()
        {
            try
            {
                WakeReporter.Tick();
                FriendlyFireReporter.Tick();
            }
            catch (Exception e)
            {
                SleeperAlertPlugin.PluginLog?.LogWarning("[SleeperAlert] 批次冲刷检查出错: " + e);
            }
        }
    }
}
