/*
 * Thin wrapper over Unity's Debug logging: each message is prefixed and routed to Log, LogWarning
 * or LogError by level. A message is dropped when Enabled is false or its level is below
 * MinLogLevel.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimStatsLogger
{
    public static class DebugLogger
    {
        public static bool Enabled = true;
        public static string Prefix = "";

        public enum LogTypes
        {
            Default,
            Warning,
            Error
        }

        /// <summary>
        /// Levels compare by declaration order, so with Warning as the threshold plain Log calls
        /// are dropped.
        /// </summary>
        public static LogTypes MinLogLevel = LogTypes.Warning;

        public static void Log(string str)
        {
            Log(str, LogTypes.Default);
        }
        public static void LogWarning(string str)
        {
            Log(str, LogTypes.Warning);
        }
        public static void LogError(string str)
        {
            Log(str, LogTypes.Error);
        }

        private static void Log(string str, LogTypes type = LogTypes.Default)
        {
            if (Enabled)
            {
                if (type < MinLogLevel)
                {
                    return;
                }

                // The space is added even when Prefix is empty.
                str = Prefix + " " + str;

                switch (type)
                {
                    case LogTypes.Default:
                        Debug.Log(str);
                        break;
                    case LogTypes.Warning:
                        Debug.LogWarning(str);
                        break;
                    case LogTypes.Error:
                        Debug.LogError(str);
                        break;
                }
            }
        }
    }
}
