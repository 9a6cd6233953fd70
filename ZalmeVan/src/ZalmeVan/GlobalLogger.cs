using System;

namespace ZalmeVan
{
    /// <summary>
    /// Static bridge so code without a model instance can write to the model's debug log.
    /// </summary>
    public static class GlobalLogger
    {
        public static bool ExtendedLogEnabled { get; set; }
        public static Action<string, string> GlobalDebugLog;
        public static void LogDebug(string sender, string msg,  bool extendedLog = false) // Static helper using the 'Server' instances
        {
            // Extended entries are dropped unless ExtendedLogEnabled is set; normal entries always
            // pass.
            if (!extendedLog || ExtendedLogEnabled) // If set to log extended, make sure the extendedLog logic is enabled
                GlobalDebugLog?.Invoke(sender, msg);
        }
    }
}
