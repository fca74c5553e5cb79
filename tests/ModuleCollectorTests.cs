using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SelbeRia.Autoruns;
using SelbeRia.Collections;
using Xunit;

namespace SelbeRia.Tests
{
    /// <summary>
    /// The collectors that report a module to the defense server, behind the registration check.
    /// </summary>
    [Collection("agent")]
    public class ModuleCollectorTests
    {
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\SelbeRiaTestApp";
        private const string OfficeKey = @"SOFTWARE\Microsoft\Office\16.0\Word\Security";
        private const string UacKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        private const string FirewallKey = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\PublicProfile";

        private readonly Agent _agent;

        public ModuleCollectorTests(Agent agent)
        {
            _agent = agent;
            agent.Reset();
        }

        [Fact]
        public void SettingsCollectorWritesTheServersSettingsOverDefaultsDat()
        {
            _agent.Respond("settings", "{ \"generalCollectionIntervalInMinutes\": \"15\", \"RegistrationKey\": \"from-server\" }");
            new SettingsCollector().Collect();

            JObject saved = JObject.Parse(Crypto.Decrypt(File.ReadAllText(Path.Combine(_agent.Root, "Defaults.dat"))));
            Assert.Equal("15", saved["generalCollectionIntervalInMinutes"]);
            Assert.Equal(_agent.Settings()["guiId"], saved["guiId"]);
            Assert.Null(saved["RegistrationKey"]);
            Assert.Equal("15", SettingsProvider.GetInstance().GetSetting("generalCollectionIntervalInMinutes"));
        }

        [Fact]
        public void CollectorsStopWithoutADeviceGuid()
        {
            JObject settings = _agent.Settings();
            settings.Remove("guiId");
            _agent.UseSettings(settings);
            new SettingsCollector().Collect();
            object[][] collections =
            {
                new object[] { Scheduler.CollectionType.Autoruns, new AutorunsCollector(), "ThreadCollection" },
                new object[] { Scheduler.CollectionType.Inventory, new InventoryCollector(), "ThreadCollection" },
                new object[] { Scheduler.CollectionType.SecuritySoftware, new SecuritySoftware(), "ThreadCollection" },
                new object[] { Scheduler.CollectionType.NetworkAdapter, new NetworkAdapterTrackingCollector(), "ThreadCollection" },
                new object[] { Scheduler.CollectionType.SecurityControl, new SecurityControlCollector(), "ThreadCollection" },
                new object[] { Scheduler.CollectionType.Macro, new MacroInfoCollector(), "ThreadCollection" },
                new object[] { Scheduler.CollectionType.InDepth, new InDepthAnalysis(), "ThreadCollection" },
                new object[] { Scheduler.CollectionType.GenericArtifacts, new GenericArtifactsCollector(), "ThreadCollection" },
                new object[] { Scheduler.CollectionType.RemediationJob, new RemediationJobs(), "ThreadCollection" },
                new object[] { Scheduler.CollectionType.EventLog, new EventLogCollector(), "ThreadCollection" },
                new object[] { Scheduler.CollectionType.Thor, new ThorAnalysisCollector(), "ThreadCollection" },
                new object[] { Scheduler.CollectionType.FileAnalysis, new FileAnalysisCollector(), "_collect" }
            };
            foreach (object[] collection in collections)
            {
                Assert.True(Agent.Finishes((Scheduler.CollectionType)collection[0], () => Agent.Call(collection[1], (string)collection[2]), 0), collection[1].GetType().Name);
            }
            Assert.False(File.Exists(Path.Combine(_agent.ServerFolder, "requests.log")));
        }

        [Fact]
        public void AnswersThatAreNotJsonChangeNothing()
        {
            string defaults = File.ReadAllText(Path.Combine(_agent.Root, "Defaults.dat"));
            _agent.Respond("settings", "<html>busy</html>");
            new SettingsCollector().Collect();
            Assert.Equal(defaults, File.ReadAllText(Path.Combine(_agent.Root, "Defaults.dat")));

            _agent.Respond("remediationJobs", "{ \"id\": 1, \"action\": \"isolate\" }");
            Assert.True(Agent.Finishes(Scheduler.CollectionType.RemediationJob, () => new RemediationJobs().Collect()));
            Assert.Empty(_agent.Reported("remediationResult")["jobs"]);
        }

        [Fact]
        public void AutorunsCollectorReportsTheRunKeys()
        {
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                run.SetValue("SelbeRiaTest", @"C:\Tools\updater.exe /quiet");
            }
            try
            {
                Assert.True(Agent.Finishes(Scheduler.CollectionType.Autoruns, () => new AutorunsCollector().Collect()));
                JToken entry = _agent.Reported("autoruns")["autoruns"].Single(e => (string)e["name"] == "SelbeRiaTest");
                Assert.Equal(@"HKCU\" + RunKey, entry["key"]);
                Assert.Equal(@"C:\Tools\updater.exe /quiet", entry["command"]);
            }
            finally
            {
                Registry.CurrentUser.OpenSubKey(RunKey, true).DeleteValue("SelbeRiaTest");
            }
        }

        [Fact]
        public void InventoryCollectorReportsInstalledSoftwareWithADisplayName()
        {
            using (RegistryKey app = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                app.SetValue("DisplayName", "SelbeRia Test App");
                app.SetValue("DisplayVersion", "1.2.3");
                app.SetValue("Publisher", "Example Ltd");
            }
            Registry.LocalMachine.CreateSubKey(UninstallKey + "Unnamed").Dispose();
            try
            {
                Assert.True(Agent.Finishes(Scheduler.CollectionType.Inventory, () => new InventoryCollector().Collect()));
                JArray software = (JArray)_agent.Reported("inventory")["software"];
                JToken app = software.Single(s => (string)s["DisplayName"] == "SelbeRia Test App");
                Assert.Equal("1.2.3", app["DisplayVersion"]);
                Assert.Equal("Example Ltd", app["Publisher"]);
                Assert.DoesNotContain(software, s => s["DisplayName"].Type == JTokenType.Null);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(UninstallKey);
                Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + "Unnamed");
            }
        }

        [Fact]
        public void SecuritySoftwareReportsTheSecurityCenterProducts()
        {
            Assert.True(Agent.Finishes(Scheduler.CollectionType.SecuritySoftware, () => new SecuritySoftware().Collect()));
            JToken product = _agent.Reported("securitySoftware")["products"].Single();
            Assert.Equal("Windows Defender", product["displayName"]);
            Assert.Equal(397568, (int)product["productState"]);
        }

        [Fact]
        public void NetworkAdapterTrackingReportsEachAdapter()
        {
            Assert.True(Agent.Finishes(Scheduler.CollectionType.NetworkAdapter, () => new NetworkAdapterTrackingCollector().Collect()));
            JArray adapters = (JArray)_agent.Reported("networkAdapters")["adapters"];
            Assert.Equal(NetworkInterface.GetAllNetworkInterfaces().Select(n => n.Id).OrderBy(id => id), adapters.Select(a => (string)a["id"]).OrderBy(id => id));
            Assert.Contains(adapters, a => a["ipv4"].Any(ip => (string)ip == "127.0.0.1"));
        }

        [Fact]
        public void SecurityControlReportsUacFirewallAndDefender()
        {
            using (RegistryKey uac = Registry.LocalMachine.CreateSubKey(UacKey))
            {
                uac.SetValue("EnableLUA", 1);
            }
            using (RegistryKey firewall = Registry.LocalMachine.CreateSubKey(FirewallKey))
            {
                firewall.SetValue("EnableFirewall", 1);
            }
            try
            {
                Assert.True(Agent.Finishes(Scheduler.CollectionType.SecurityControl, () => new SecurityControlCollector().Collect()));
                JObject data = _agent.Reported("securityControl");
                Assert.Equal(1, (int)data["EnableLUA"]);
                Assert.Equal(1, (int)data["EnableFirewall"]["PublicProfile"]);
                Assert.Equal(0, (int)data["EnableFirewall"]["DomainProfile"]);
                Assert.Equal(0, (int)data["DisableAntiSpyware"]);
            }
            finally
            {
                Registry.LocalMachine.OpenSubKey(UacKey, true).DeleteValue("EnableLUA");
                Registry.LocalMachine.OpenSubKey(FirewallKey, true).DeleteValue("EnableFirewall");
            }
        }

        [Fact]
        public void MacroInfoReportsVbaWarningsWhereSet()
        {
            using (RegistryKey security = Registry.CurrentUser.CreateSubKey(OfficeKey))
            {
                security.SetValue("VBAWarnings", 2);
            }
            try
            {
                Assert.True(Agent.Finishes(Scheduler.CollectionType.Macro, () => new MacroInfoCollector().Collect()));
                JToken macro = _agent.Reported("macroInfo")["macros"].Single();
                Assert.Equal("16.0", macro["version"]);
                Assert.Equal("Word", macro["application"]);
                Assert.Equal(2, (int)macro["VBAWarnings"]);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Office\16.0");
            }
        }

        [Fact]
        public void InDepthAnalysisReportsTheRunningProcesses()
        {
            Assert.True(Agent.Finishes(Scheduler.CollectionType.InDepth, () => new InDepthAnalysis().Collect()));
            JToken process = _agent.Reported("inDepthAnalysis")["processes"].Single();
            Assert.Equal("explorer.exe", process["Name"]);
            Assert.Equal(4120, (int)process["ProcessId"]);
            Assert.Equal(4080, (int)process["ParentProcessId"]);
        }

        [Fact]
        public void GenericArtifactsCollectorReportsTheFilesAndValuesAskedFor()
        {
            string file = Path.Combine(_agent.Root, "artifact.txt");
            File.WriteAllText(file, "artifact");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\SelbeRiaTests"))
            {
                key.SetValue("Marker", "marked");
            }
            _agent.Respond("genericArtifacts", new JArray(
                new JObject { { "path", file } },
                new JObject { { "path", file + ".missing" } },
                new JObject { { "hive", "HKCU" }, { "key", @"SOFTWARE\SelbeRiaTests" }, { "value", "Marker" } }).ToString());
            try
            {
                Assert.True(Agent.Finishes(Scheduler.CollectionType.GenericArtifacts, () => new GenericArtifactsCollector().Collect()));
                JArray artifacts = (JArray)_agent.Reported("genericArtifactsResult")["artifacts"];
                Assert.Equal(3, artifacts.Count);
                string sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("artifact"))).Replace("-", "").ToLower();
                Assert.Equal(sha256, artifacts[0]["sha256"]);
                Assert.Equal(8, (int)artifacts[0]["size"]);
                Assert.False((bool)artifacts[1]["exists"]);
                Assert.Equal("marked", artifacts[2]["data"]);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\SelbeRiaTests");
            }
        }

        [Fact]
        public void RemediationJobsRunEachJobAndReportItsOutcome()
        {
            Process target = Process.Start(new ProcessStartInfo("sleep", "300") { UseShellExecute = false });
            Agent.EditWmi(repository =>
            {
                repository["root\\cimv2"]["Win32_NetworkAdapterConfiguration"][0]["SettingID"] = DeviceTests.AdapterId();
                ((JArray)repository["root\\cimv2"]["Win32_Process"]).Add(new JObject
                {
                    { "ProcessId", target.Id }, { "Name", "sleep" }, { "ExecutablePath", "/usr/bin/sleep" }, { "CommandLine", "sleep 300 /tmp/payload.dat" }
                });
            });
            _agent.Respond("remediationJobs", new JArray(
                new JObject { { "id", 1 }, { "action", "isolate" }, { "dns", new JArray("127.0.0.1") }, { "reason", "job 1: " } },
                new JObject { { "id", 2 }, { "action", "killProcess" }, { "path", "/usr/bin/sleep" }, { "argument", "/tmp/payload.dat" } },
                new JObject { { "id", 3 }, { "action", "reboot" } }).ToString());
            try
            {
                Assert.True(Agent.Finishes(Scheduler.CollectionType.RemediationJob, () => new RemediationJobs().Collect()));
                JArray jobs = (JArray)_agent.Reported("remediationResult")["jobs"];
                Assert.Equal(new[] { "done", "done", "unknown action" }, jobs.Select(j => (string)j["outcome"]));
                Assert.Equal(new JArray("127.0.0.1"), DeviceTests.RepositoryAdapter()["DNSServerSearchOrder"]);
                Assert.True(File.Exists(Path.Combine(_agent.Root, "DNS.json")));
                Assert.True(target.WaitForExit(5000));
            }
            finally
            {
                if (!target.HasExited)
                {
                    target.Kill();
                }
            }
        }
    }
}
