using System.IO;
using AgentStorage;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SelbeRia.Tests
{
    [Collection("agent")]
    public class SchedulerTests
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\DORDETOAgentTest";
        private const string Uninstall32Key = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        private readonly Agent _agent;

        public SchedulerTests(Agent agent)
        {
            _agent = agent;
            agent.Reset();
        }

        [Fact]
        public void SetCollectionIntervalAndCollectionFinished()
        {
            Scheduler scheduler = Scheduler.Instance;
            scheduler.SetCollectionInterval(Scheduler.CollectionType.Inventory, "25");
            Assert.Equal(25, Agent.Field(scheduler, "_inventoryCollectionInterval"));
            foreach (string unparsed in new[] { null, "", "ten", "1.5" })
            {
                scheduler.SetCollectionInterval(Scheduler.CollectionType.Inventory, unparsed);
                Assert.Equal(10, Agent.Field(scheduler, "_inventoryCollectionInterval"));
            }

            Assert.True(Agent.Finishes(Scheduler.CollectionType.Inventory, () => scheduler.CollectionFinished(Scheduler.CollectionType.Inventory), 0));
            Assert.False(Agent.Finishes(Scheduler.CollectionType.Inventory, () => scheduler.CollectionFinished(Scheduler.CollectionType.General), 0));
        }

        [Fact]
        public void ConstructionCleansUpUpdateArtifacts()
        {
            string rollout = Path.Combine(Path.GetDirectoryName(AgentPaths.GetRootPath()), "rollout");
            string rollback = Path.Combine(rollout, "rollback.txt");
            Directory.CreateDirectory(rollout);
            File.WriteAllText(Path.Combine(rollout, "complete.info"), "1");
            File.WriteAllText(rollback, "");
            Registry.LocalMachine.CreateSubKey(Uninstall32Key).Dispose();
            using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                entry.SetValue("DisplayName", "DORDETOAgent");
                entry.SetValue("UninstallString", "\"C:\\Program Files\\DORDETO\\innounp.exe\" /x");
            }
            try
            {
                // The agent's uninstall entry: its uninstaller is renamed, and the rollback file kept.
                new Scheduler();
                Assert.Equal("\"C:\\Program Files\\DORDETO\\unins000.exe\" /x", Registry.LocalMachine.OpenSubKey(UninstallKey).GetValue("UninstallString"));
                Assert.True(File.Exists(rollback));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(UninstallKey);
            }

            // An update that did not complete keeps its rollback file; a completed one without the
            // uninstall entry loses it.
            File.WriteAllText(Path.Combine(rollout, "complete.info"), "1\n");
            new Scheduler();
            Assert.True(File.Exists(rollback));
            File.WriteAllText(Path.Combine(rollout, "complete.info"), "1");
            new Scheduler();
            Assert.False(File.Exists(rollback));
        }

        [Fact]
        public void ChangeCurrentServerRotatesThroughTheServersAndWraps()
        {
            JObject settings = _agent.Settings();
            settings["Appserver_URL"] = "http://main:80/app/service";
            settings["DatacollectionServers"] = "second:80,,http://third:80,http://fourth:80/app/service";
            _agent.UseSettings(settings);
            DataCollectionServers.CurrentServer = "";

            DataCollectionServers.ChangeCurrentServer();
            Assert.Equal("http://second:80/app/service", DataCollectionServers.CurrentServer);
            DataCollectionServers.ChangeCurrentServer();
            Assert.Equal("http://third:80/app/service", DataCollectionServers.CurrentServer);
            DataCollectionServers.ChangeCurrentServer();
            Assert.Equal("http://fourth:80/app/service", DataCollectionServers.CurrentServer);
            DataCollectionServers.ChangeCurrentServer();
            Assert.Equal("http://main:80/app/service", DataCollectionServers.CurrentServer);

            settings["DatacollectionServers"] = "";
            _agent.UseSettings(settings);
            DataCollectionServers.ChangeCurrentServer();
            Assert.Equal("http://main:80/app/service", DataCollectionServers.CurrentServer);
        }
    }
}
