using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using AgentStorage;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SelbeRia.Tests
{
    [CollectionDefinition("agent")]
    public class AgentCollection : ICollectionFixture<Agent>
    {
    }

    /// <summary>
    /// The agent as the tests run it in this process: its folder with the collector programs
    /// beside it, the example's settings pointed at a defense server stand-in, and the example's
    /// WMI repository. Reset puts all of it back before each test.
    /// </summary>
    public sealed class Agent : IDisposable
    {
        public static readonly string BinPath = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Example = Path.Combine(BinPath, "example");
        public static readonly string WmiPath = Path.Combine(BinPath, "WmiRepository.json");

        private static readonly Dictionary<Scheduler.CollectionType, string> Waiters = new Dictionary<Scheduler.CollectionType, string>
        {
            { Scheduler.CollectionType.Inventory, "_inventoryWaiter" },
            { Scheduler.CollectionType.Autoruns, "_autorunsCollectWaiter" },
            { Scheduler.CollectionType.SecuritySoftware, "_secuitySoftwareWaiter" },
            { Scheduler.CollectionType.FileAnalysis, "_fileAnalysisCollectWaiter" },
            { Scheduler.CollectionType.Thor, "_thorAnalysisCollectWaiter" },
            { Scheduler.CollectionType.NetworkAdapter, "_networkAdapterTrackerCollectWaiter" },
            { Scheduler.CollectionType.SecurityControl, "_securityControllerCollectWaiter" },
            { Scheduler.CollectionType.RemediationJob, "_remediationJobCollectWaiter" },
            { Scheduler.CollectionType.GenericArtifacts, "_genericArtifactsCollectWaiter" },
            { Scheduler.CollectionType.SysmonLog, "_sysmonLogCollectWaiter" },
            { Scheduler.CollectionType.EventLog, "_eventLogCollectWaiter" },
            { Scheduler.CollectionType.InDepth, "_inDepthAnalysisCollectWaiter" },
            { Scheduler.CollectionType.Macro, "_macroScriptCollectWaiter" }
        };

        public readonly string Root;
        public readonly string ServerFolder;
        public readonly string ServerUrl;
        private readonly Process _server;

        public Agent()
        {
            string folder = NewFolder();
            // The agent's folder name holds a space, as an install path may.
            Root = Path.Combine(folder, "agent folder");
            ServerFolder = Path.Combine(folder, "server");
            Directory.CreateDirectory(Root);
            AgentPaths.SetRootPath(Root);
            AgentPaths.SetTempPath(Path.Combine(Root, "temp"));
            foreach (string program in new[] { "EventExporter", "FileAnalyzer", "Thor64" })
            {
                File.Copy(Path.Combine(BinPath, "CollectorStandIn.exe"), Path.Combine(Root, program + ".exe"));
            }
            File.Copy(Path.Combine(BinPath, "Newtonsoft.Json.dll"), Path.Combine(Root, "Newtonsoft.Json.dll"));

            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            ServerUrl = "http://127.0.0.1:" + port;
            Reset();
            _server = Process.Start(new ProcessStartInfo("mono", $"{Path.Combine(BinPath, "DefenseServer.exe")} {port} {ServerFolder}") { UseShellExecute = false, RedirectStandardOutput = true });
            _server.BeginOutputReadLine();
            Assert.True(WaitFor(() => { try { return APIClient.DownloadString(ServerUrl + "/") == "127.0.0.1"; } catch (WebException) { return false; } }), "the server stand-in answers");
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "selberia-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The example's settings with their URLs at this server stand-in, as Defaults.dat gets
        /// them; the agent's own files from earlier tests are removed and a Scheduler built.
        /// </summary>
        public void Reset()
        {
            Directory.CreateDirectory(ServerFolder);
            foreach (string file in Directory.GetFiles(ServerFolder, "*", SearchOption.AllDirectories))
            {
                File.Delete(file);
            }
            foreach (string file in Directory.GetFiles(Path.Combine(Example, "server"), "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(ServerFolder, file.Substring(Path.Combine(Example, "server").Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            File.Copy(Path.Combine(Example, "WmiRepository.json"), WmiPath, true);
            foreach (string file in Directory.GetFiles(Root).Where(f => !f.EndsWith(".exe") && !f.EndsWith(".dll")))
            {
                File.Delete(file);
            }
            if (Directory.Exists(AgentPaths.GetTempPath()))
            {
                Directory.Delete(AgentPaths.GetTempPath(), true);
            }
            UseSettings(Settings());
            new Scheduler();
        }

        public JObject Settings()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(Example, "agent-settings.json")).Replace("http://127.0.0.1:18080", ServerUrl));
        }

        public void UseSettings(JObject settings)
        {
            File.WriteAllText(Path.Combine(Root, "Defaults.dat"), Crypto.Encrypt(settings.ToString()));
            SettingsProvider.GetInstance().LoadConfig();
        }

        public void Respond(string kind, string body)
        {
            File.WriteAllText(Path.Combine(ServerFolder, kind + ".json"), body);
        }

        /// <summary>
        /// The request bodies the server received whose naming field is kind.
        /// </summary>
        public List<JObject> Posted(string kind)
        {
            string log = Path.Combine(ServerFolder, "requests.log");
            return (File.Exists(log) ? File.ReadAllLines(log) : new string[0]).Select(JObject.Parse)
                .Where(r => new[] { "ApiName", "panel_package", "Action", "module" }.Any(n => r[n]?.ToString() == kind)).ToList();
        }

        /// <summary>
        /// The data of the last report of a module.
        /// </summary>
        public JObject Reported(string module)
        {
            return JObject.Parse(Posted(module).Last()["moduleData"].ToString());
        }

        public static void EditWmi(Action<JObject> edit)
        {
            JObject repository = JObject.Parse(File.ReadAllText(WmiPath));
            edit(repository);
            File.WriteAllText(WmiPath, repository.ToString());
        }

        /// <summary>
        /// Runs a collection as the Scheduler does and tells whether it called CollectionFinished
        /// for its type; a synchronous run that returns early is seen at once.
        /// </summary>
        public static bool Finishes(Scheduler.CollectionType type, Action collect, int seconds = 30)
        {
            FieldInfo waiter = typeof(Scheduler).GetField(Waiters[type], BindingFlags.NonPublic | BindingFlags.Instance);
            waiter.SetValue(Scheduler.Instance, false);
            collect();
            return WaitFor(() => (bool)waiter.GetValue(Scheduler.Instance), seconds);
        }

        public static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        public static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            for (int i = 0; i < seconds * 10 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        public void Dispose()
        {
            if (!_server.HasExited)
            {
                _server.Kill();
            }
            Directory.Delete(Path.GetDirectoryName(Root), true);
        }
    }
}
