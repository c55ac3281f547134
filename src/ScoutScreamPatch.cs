/*
 * A Harmony postfix on the scout's start-scream state passes the screaming instance to
 * WakeReporter after the game's method runs, and logs exceptions as warnings so they stay out of
 * the game's code.
 */
using Enemies;
using HarmonyLib;
using System;

namespace SleeperAlert
{
    /// <summary>
    /// 贴在 ES_ScoutScream.DoStartScream 上,Scout 尖叫时交给 WakeReporter 处理。
    /// </summary>
    [HarmonyPatch(typeof(ES_ScoutScream), nameof(ES_ScoutScream.DoStartScream))]
    internal static class ScoutScreamPatch
    {
        private static void Postfix(ES_ScoutScream __instance)
        {
            try
            {
                WakeReporter.OnScoutScream(__instance);
            }
            catch (Exception e)
            {
                SleeperAlertPlugin.PluginLog?.LogWarning("[SleeperAlert] 处理哨兵尖叫出错: " + e);
            }
        }
    }
}
