using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SelbeRia.Collections;
using Xunit;

namespace SelbeRia.Tests
{
    /// <summary>
    /// The collectors that run a collector program, behind the registration check: the Scheduler
    /// is constructed and the collector called, as checkFilesReady would.
    /// </summary>
    [Collection("agent")]
    public class CollectorTests
    {
        private readonly Agent _agent;

        public CollectorTests(Agent agent)
        {
            _agent = agent;
            agent.Reset();
        }

        private string InRoot(string file)
        {
            return Path.Combine(_agent.Root, file);
        }

        [Fact]
        public void EventLogCollectorRunsTheExportProgramForItsPolicy()
        {
            Assert.True(Agent.Finishes(Scheduler.CollectionType.EventLog, () => new EventLogCollector().Collect()));

            JObject request = _agent.Posted(Json.EVENT_API).Single();
            Assert.Equal(_agent.Settings()["guiId"], request[Json.DeviceGuid]);
            JObject output = JObject.Parse(File.ReadAllText(InRoot(LogDefine.EVENTCOLLECT)));
            Assert.Equal("host-0001", output["input"]["HostId"]);
            Assert.Equal(new JArray("Security", "System"), output["logs"]);
            Assert.False(File.Exists(InRoot(LogDefine.EVENTERR)));
        }

        [Fact]
        public void EventLogCollectorErrorPaths()
        {
            // A policy the program cannot use: the program writes the error file.
            _agent.Respond(Json.EVENT_API, "[ { \"CollectPolicyID\": \"empty\", \"CollectData\": { \"CollectType\": [] } } ]");
            Assert.True(Agent.Finishes(Scheduler.CollectionType.EventLog, () => new EventLogCollector().ThreadCollection(), 0));
            Assert.Contains("no event logs", File.ReadAllText(InRoot(LogDefine.EVENTERR)));
            Assert.False(File.Exists(InRoot(LogDefine.EVENTCOLLECT)));

            // A CollectType that is not a list skips that policy; the later policies still run.
            string good = "{ \"CollectPolicyID\": \"good\", \"CollectData\": { \"CollectType\": [ \"System\" ] } }";
            _agent.Respond(Json.EVENT_API, "[ { \"CollectPolicyID\": \"bad\", \"CollectData\": { \"CollectType\": \"System\" } }, " + good + " ]");
            Assert.True(Agent.Finishes(Scheduler.CollectionType.EventLog, () => new EventLogCollector().ThreadCollection(), 0));
            Assert.Equal(new JArray("System"), JObject.Parse(File.ReadAllText(InRoot(LogDefine.EVENTCOLLECT)))["logs"]);
            File.Delete(InRoot(LogDefine.EVENTCOLLECT));

            // An answer that is not JSON, and a server that is down: no policy, and the
            // collection still reports finished, so the Scheduler runs it again.
            _agent.Respond(Json.EVENT_API, "<html>busy</html>");
            Assert.True(Agent.Finishes(Scheduler.CollectionType.EventLog, () => new EventLogCollector().ThreadCollection(), 0));
            JObject settings = _agent.Settings();
            settings[Json.WebApiUrl] = "http://127.0.0.1:1/eventlog";
            _agent.UseSettings(settings);
            Assert.True(Agent.Finishes(Scheduler.CollectionType.EventLog, () => new EventLogCollector().ThreadCollection(), 0));
            Assert.False(File.Exists(InRoot(LogDefine.EVENTCOLLECT)));
        }

        [Fact]
        public void FileAnalysisCollectorRunsTheAnalyzerOnceADay()
        {
            Assert.True(Agent.Finishes(Scheduler.CollectionType.FileAnalysis, () => new FileAnalysisCollector().Collect()));

            Assert.Equal("done", JObject.Parse(File.ReadAllText(InRoot("fanalysis-status-hosts.json")))["status"]);
            JObject upload = JObject.Parse(File.ReadAllText(InRoot("fanalysis-data-hosts.json")));
            Assert.Equal("/etc/hosts", upload["file"]["path"]);
            Assert.Equal(File.Exists("/etc/hosts"), (bool)upload["file"]["exists"]);
            Assert.Equal(_agent.Settings()["guiId"], JObject.Parse(File.ReadAllText(InRoot("fanalysis-config-hosts-current.json")))["panel_deviceguid"]);

            // The run is recorded, so the daily schedule is not due again today.
            File.Delete(InRoot("fanalysis-status-hosts.json"));
            Assert.True(Agent.Finishes(Scheduler.CollectionType.FileAnalysis, () => new FileAnalysisCollector().Collect()));
            Assert.False(File.Exists(InRoot("fanalysis-status-hosts.json")));
        }

        [Fact]
        public void FileAnalysisIntervalAndLastCollectionWindow()
        {
            FileAnalysisCollector collector = new FileAnalysisCollector();
            Func<string, string, bool> reached = (interval, window) => (bool)Agent.Call(collector, "_hasIntervalReached", "schedule", interval, window);

            Assert.True(reached("monthly", null));
            Agent.Call(collector, "_setLastDataForRunCheck", "schedule");
            Assert.False(reached("daily", null));
            Assert.True(reached("hourly", null));
            Assert.False(reached(null, null));

            string lastRun = DateTime.UtcNow.AddDays(-2).ToJSONTime();
            File.WriteAllText(Path.Combine(_agent.Root, "temp", "fileanalysis_lastrun.json"), "{ \"schedule\": { \"DORDETOFileAnalysisLastRunTime\": \"" + lastRun + "\" } }");
            Assert.True(reached("daily", null));
            Assert.False(reached("weekly", null));

            Assert.True(reached("daily", DateTime.Now.ToString("yyyyMM") + "-" + DateTime.Now.AddYears(1).ToString("yyyyMMdd")));
            Assert.False(reached("daily", "201709-20170921"));
            Assert.False(reached("daily", "20170921"));
        }

        [Fact]
        public void ThorCollectorDownloadsTheUpdateAndRunsThor()
        {
            Assert.True(Agent.Finishes(Scheduler.CollectionType.Thor, () => new ThorAnalysisCollector().Collect()));

            Assert.Equal("component-thor-0001", _agent.Posted("GetComponentData").Single()["AgentGuid"]);
            string updateFolder = Path.Combine(_agent.Root, "temp", "ThorUpdate", "Components", "GetLinuxRecords", "signatures-2026.12.01");
            Assert.Equal("thor component 1.0", File.ReadAllText(Path.Combine(updateFolder, "component-1.0.txt")));
            JObject output = JObject.Parse(File.ReadAllText(InRoot("ThorOutput.json")));
            Assert.Equal(Path.Combine(updateFolder, "LinuxRecords"), output["input"]["ThorDataDirectory"]);
            Assert.Equal(new JArray("example.yar"), output["signatures"]);
            Assert.True(File.Exists(InRoot("ThorResults.csv")));

            // The run is recorded, so the EveryDay component is not run again today.
            File.Delete(InRoot("ThorOutput.json"));
            Assert.True(Agent.Finishes(Scheduler.CollectionType.Thor, () => new ThorAnalysisCollector().Collect()));
            Assert.False(File.Exists(InRoot("ThorOutput.json")));
        }

        [Fact]
        public void ThorExpiryAndTimeWindow()
        {
            ThorAnalysisCollector collector = new ThorAnalysisCollector();
            Func<string, string, bool> expired = (timeframe, window) => (bool)Agent.Call(collector, "HasExpired", "ThorUpdate", timeframe, window);

            Assert.True(expired("EveryDay", null));
            Directory.CreateDirectory(Path.Combine(_agent.Root, "temp", "ThorUpdate"));
            Agent.Call(collector, "SaveCollectionDate", "ThorUpdate");
            Assert.False(expired("EveryDay", null));
            Assert.True(expired("Always", null));

            string lastRun = DateTime.UtcNow.AddDays(-8).ToJSONTime();
            File.WriteAllText(Path.Combine(_agent.Root, "temp", "ThorUpdate", "ThorMap.txt"), "{ \"ThorUpdate\": { \"CollectionDate\": \"" + lastRun + "\" } }");
            Assert.True(expired("EveryWeek", null));
            Assert.False(expired("EveryMonth", null));

            Assert.True(expired("EveryWeek", "00:00:00-23:59:59"));
            Assert.False(expired("EveryWeek", DateTime.Now.Hour < 12 ? "13:00:00-14:00:00" : "01:00:00-02:00:00"));
            Assert.False(expired("EveryWeek", "01:00-02:00"));
            Assert.True(expired("EveryWeek", DateTime.Now.AddMinutes(-1).ToString("HH:mm:ss") + "-" + DateTime.Now.AddMinutes(-2).ToString("HH:mm:ss")));
        }

        [Fact]
        public void SysmonCollectorTakesItsDisabledPath()
        {
            Assert.True(Agent.Finishes(Scheduler.CollectionType.SysmonLog, () => new SysmonLogCollector().ThreadCollection(), 0));
            Assert.False(File.Exists(Path.Combine(_agent.ServerFolder, "requests.log")));
        }
    }
}
