/*
 * After a chat message is shown locally, a Harmony postfix passes only its text to WakeReporter
 * and logs any exception as a warning, so the error stays out of the game's chat code.
 */
using HarmonyLib;
using SNetwork;
using System;

namespace SleeperAlert
{
    // 本地聊天消息显示时触发。
    [HarmonyPatch(typeof(PlayerChatManager), nameof(PlayerChatManager.PostChatMessageLocaly))]
    internal static class ChatMessagePatch
    {
        private static void Postfix(SNet_Player fromPlayer, string message, SNet_Player toPlayer)
        {
            try
            {
                WakeReporter.OnChatMessageDisplayed(message);
            }
            catch (Exception e)
            {
                SleeperAlertPlugin.PluginLog?.LogWarning("[SleeperAlert] 处理聊天消息时出错: " + e);
            }
        }
    }
}
