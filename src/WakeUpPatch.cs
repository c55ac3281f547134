/*
 * Harmony postfix on ES_HibernateWakeUp.DoWakeup that passes each wake-up and its propagated flag
 * to WakeReporter.
 */
using System;
using Enemies;
using HarmonyLib;

namespace SleeperAlert;

// 惊醒:沉睡状态机经 ES_HibernateWakeUp.DoWakeup 醒来。
[HarmonyPatch(typeof(ES_HibernateWakeUp), nameof(ES_HibernateWakeUp.DoWakeup))]
internal static class WakeUpPatch
{
    private static void Postfix(ES_HibernateWakeUp __instance, bool turn, int index, float delay,
        bool isPropagatedWakeup)
    {
        try
        {
            // Exceptions are caught and logged so that a reporting error does not escape into the
            // game's wake-up call.
            WakeReporter.OnSleeperWakeUp(__instance, isPropagatedWakeup);
        }
        catch (Exception ex)
        {
            SleeperAlertPlugin.PluginLog?.LogWarning($"[SleeperAlert] 处理惊醒事件时出错: {ex}");
        }
    }
}
