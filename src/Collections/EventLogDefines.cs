namespace SelbeRia.Collections
{
    /// <summary>
    /// Setting names and the field names and values of EventLogCollector's requests.
    /// </summary>
    public static class Json
    {
        public const string WebApiUrl = "eventLogApiUrl";
        public const string HOSTID = "hostId";
        public const string ApiName = "ApiName";
        public const string EVENT_API = "GetEventLogPolicy";
        public const string EVENT_RESULT_API = "SendEventLogResult";
        public const string DeviceGuid = "DeviceGuid";
        public const string MachineName = "MachineName";
        public const string DebugField = "Debug";
        public const bool DEBUG = false;
        public const string VersionField = "Version";
        public const string VERSION = "1.0";
        public const string ResultData = "ResultData";
        public const string CollectConfig = "CollectConfig";
        public const string SENDTIME = "SendTime";
        public const string TYPE = "Type";
        public const string PROCNAME = "ProcessName";
    }

    /// <summary>
    /// File names of the event collection: its send-time log in the temp folder, the mode file,
    /// and the export program with the files it reads and writes in the agent's folder.
    /// </summary>
    public static class LogDefine
    {
        public const string EVENT = "EventCollectLog.json";
        public const string MODE = "EventLogMode.txt";
        public const string USE = "use";
        public const string END = "EventLogCollector ctor";
        public const string EVENTEX = "EventExporter.exe";
        public const string EVENTOP = "EventExporterConfig.json";
        public const string EVENTCOLLECT = "EventExporterOutput.json";
        public const string EVENTERR = "EventExporterError.json";
        public const string VERSNO = "1.0.0.0";
    }

    public static class ThreadName
    {
        public const string EVENTLOGCOLLECTOR = "EventLogCollector";
    }
}
