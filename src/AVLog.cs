namespace SelbeRia
{
    public enum LogSource
    {
        SettingsProvider,
        DeviceInfoCollector,
        SettingsCollector,
        EventLogCollector,
        FileAnalysisCollector,
        ThorAnalysisCollector,
        SysmonLogCollector,
        AutorunsCollector,
        InventoryCollector,
        SecuritySoftware,
        NetworkAdapterTrackingCollector,
        SecurityControlCollector,
        MacroInfoCollector,
        InDepthAnalysis,
        GenericArtifactsCollector,
        RemediationJobs
    }

    /// <summary>
    /// Log lines of the agent's parts, each marked with its source; logToFile also writes the line
    /// to the log file (see Logger).
    /// </summary>
    public static class AVLog
    {
        public static void Log(LogSource source, string message, bool logToFile)
        {
            Logger.Log2("[" + source + "] " + message, logToFile);
        }
    }
}
