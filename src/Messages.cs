/*
 * Picks the announcement language from the Language setting on every call. A value that starts
 * with "en" after trimming and lowercasing selects English; null, empty or other values, or a read
 * error, give Chinese.
 */
using System;

namespace SleeperAlert
{
    /// <summary>
    /// 播报语言:Language 配置项(zh/en,默认 zh)。en 时使用英文模板与英文文本。
    /// </summary>
    internal static class Messages
    {
        public static bool UseEnglish
        {
            get
            {
                try
                {
                    var v = SleeperAlertPlugin.Language?.Value;
                    return !string.IsNullOrEmpty(v) && v.Trim().ToLowerInvariant().StartsWith("en");
                }
                catch (Exception) { return false; }
            }
        }

        public static string T(string zh, string en) => UseEnglish ? en : zh;
    }
}
