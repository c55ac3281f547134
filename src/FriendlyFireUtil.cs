/*
 * Reads a player's health for the explosion snapshot; if the read throws, it logs a warning and
 * returns 0, which makes the later damage difference clamp to zero.
 */
using Agents;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;

namespace SleeperAlert
{
    internal static class FriendlyFireUtil
    {
        public static float SafeHealth(Dam_PlayerDamageBase damageBase)
        {
            try { return damageBase.Health; }
            catch (System.Exception e)
            {
                SleeperAlertPlugin.PluginLog?.LogWarning("[SleeperAlert] 读取血量失败: " + e.Message);
                return 0f;
            }
        }
    }
}
