using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SelbeRia.Helpers;
using Xunit;

namespace SelbeRia.Tests
{
    /// <summary>
    /// The device's own data, through WMI (the stand-in's repository), the registry and the
    /// network adapters.
    /// </summary>
    [Collection("agent")]
    public class DeviceTests
    {
        private readonly Agent _agent;

        public DeviceTests(Agent agent)
        {
            _agent = agent;
            agent.Reset();
        }

        /// <summary>
        /// The adapter that DNSHelper works on: up, Ethernet or wireless, with an IPv4 gateway.
        /// </summary>
        public static string AdapterId()
        {
            return NetworkInterface.GetAllNetworkInterfaces().First(a => a.OperationalStatus == OperationalStatus.Up
                && (a.NetworkInterfaceType == NetworkInterfaceType.Ethernet || a.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                && a.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork)).Id;
        }

        public static JToken RepositoryAdapter()
        {
            return JObject.Parse(File.ReadAllText(Agent.WmiPath))["root\\cimv2"]["Win32_NetworkAdapterConfiguration"][0];
        }

        [Fact]
        public void DeviceInfoCollectorReportsTheDeviceAndKeepsACopy()
        {
            TcpListener listener = Enumerable.Range(15000, 1000).Select(port => new TcpListener(IPAddress.Loopback, port))
                .First(l => { try { l.Start(); return true; } catch (SocketException) { return false; } });
            File.WriteAllText(Path.Combine(_agent.Root, "dordeto_company.txt"), "  Acme Corp \n");
            try
            {
                DeviceInfoData collected = new DeviceInfoCollector().CollectData();
                Assert.Equal("example.local", collected.DomainInfo.DomainName);

                new DeviceInfoCollector().Collect();
                JObject report = _agent.Reported("deviceInfo");
                Assert.Equal("alice", report["username"]);
                Assert.Equal("Microsoft Windows 10 Pro", report["os"]);
                Assert.Equal(new JArray("00:1a:2b:3c:4d:5e"), report["maclist"]);
                Assert.Equal("00:1a:2b:3c:4d:5e", report["mac"]);
                Assert.Contains(((IPEndPoint)listener.LocalEndpoint).Port, report["ports"].Select(p => (int)p));
                Assert.Equal("acme corp", report["company"]);
                Assert.Equal(_agent.Settings()["guiId"], report["device_guid"]);

                JObject copy = JObject.Parse(Crypto.Decrypt(File.ReadAllText(Path.Combine(_agent.Root, "Recent_DeviceInfo.txt"))));
                Assert.Equal(_agent.Posted("deviceInfo").Last()["moduleData"], copy["moduleData"]);

                // An adapter without a PNPDeviceID is still reported by its manufacturer.
                Agent.EditWmi(repository => ((JObject)repository["root\\cimv2"]["Win32_NetworkAdapter"][0]).Remove("PNPDeviceID"));
                Assert.Equal(new JArray("00:1a:2b:3c:4d:5e"), new DeviceInfoCollector().CollectData().MACList);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void DeviceInfoIsNotSentWithoutAUserOrAServer()
        {
            // No explorer.exe: no user, so nothing is sent.
            Agent.EditWmi(repository => ((JArray)repository["root\\cimv2"]["Win32_Process"]).Clear());
            new DeviceInfoCollector().Collect();
            Assert.Empty(_agent.Posted("deviceInfo"));

            // The server down: no copy is kept.
            _agent.Reset();
            JObject settings = _agent.Settings();
            settings["defenseURL"] = "http://127.0.0.1:1/api";
            _agent.UseSettings(settings);
            new DeviceInfoCollector().Collect();
            Assert.False(File.Exists(Path.Combine(_agent.Root, "Recent_DeviceInfo.txt")));
        }

        [Fact]
        public void DeviceInfoFallsBackToLoopbackWithoutAnAdapter()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("unshare", "-n csharp -r:SelbeRia.exe -r:Newtonsoft.Json.dll -e 'Console.WriteLine(\"IP=\" + new SelbeRia.DeviceInfoCollector().CollectData().IP)'");
            startInfo.WorkingDirectory = Agent.BinPath;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Contains("IP=127.0.0.1\n", output);
            }
        }

        [Fact]
        public void DnsHelperBacksUpSetsAndRestoresTheAdaptersDns()
        {
            string adapter = AdapterId();
            // A static address: DNS changes leave DHCP off.
            Agent.EditWmi(repository =>
            {
                JToken configuration = repository["root\\cimv2"]["Win32_NetworkAdapterConfiguration"][0];
                configuration["SettingID"] = adapter;
                configuration["DHCPEnabled"] = false;
            });
            string[] current = NetworkInterface.GetAllNetworkInterfaces().Single(a => a.Id == adapter).GetIPProperties().DnsAddresses
                .Where(x => x.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x)).Select(x => x.ToString()).ToArray();
            string backupPath = Path.Combine(_agent.Root, "DNS.json");
            string key = adapter.Replace("}", "").Replace("{", "").Replace("-", "").ToLower();

            DNSHelper.Backup();
            Assert.Equal(new JArray(current), JObject.Parse(File.ReadAllText(backupPath))["network"][key]);

            DNSHelper.SetDNS(new[] { "9.9.9.9", "149.112.112.112" }, "test: ");
            Assert.Equal(new JArray("9.9.9.9", "149.112.112.112"), RepositoryAdapter()["DNSServerSearchOrder"]);
            Assert.False((bool)RepositoryAdapter()["DHCPEnabled"]);

            // A backup that differs from what the adapter reports is set back on it.
            File.WriteAllText(backupPath, new JObject { { "network", new JObject { { key, new JArray("192.0.2.53") } } } }.ToString());
            DNSHelper.RestoreDNS();
            Assert.Equal(new JArray("192.0.2.53"), RepositoryAdapter()["DNSServerSearchOrder"]);
        }

        [Fact]
        public void RegWMIHelperReadsAndWritesTheRegistry()
        {
            const uint HKEY_CURRENT_USER = 0x80000001;
            string path = @"SOFTWARE\SelbeRiaTests\" + Guid.NewGuid().ToString("N");
            try
            {
                RegWMIHelper.CreateRegKey(HKEY_CURRENT_USER, path + @"\child");
                RegWMIHelper.SetRegStringValue(HKEY_CURRENT_USER, path, "Name", "value");
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path, true))
                {
                    key.SetValue("Count", unchecked((int)0xFFFFFFFF), RegistryValueKind.DWord);
                    key.SetValue("Bytes", new byte[] { 1, 2, 3 }, RegistryValueKind.Binary);
                }

                Assert.Equal("value", RegWMIHelper.GetRegStringValue(HKEY_CURRENT_USER, path, "Name"));
                Assert.Equal(4294967295L, RegWMIHelper.GetRegLongValue(HKEY_CURRENT_USER, path, "Count"));
                Assert.Equal(new byte[] { 1, 2, 3 }, RegWMIHelper.GetRegBytesValue(HKEY_CURRENT_USER, path, "Bytes"));
                Assert.Equal(new[] { "child" }, RegWMIHelper.GetRegKeys(HKEY_CURRENT_USER, path));
                Assert.Equal(new[] { "Bytes", "Count", "Name" }, RegWMIHelper.GetRegKeyValueNames(HKEY_CURRENT_USER, path).OrderBy(n => n));

                // A value of another type, or missing, reads as null or 0.
                Assert.Null(RegWMIHelper.GetRegStringValue(HKEY_CURRENT_USER, path, "Count"));
                Assert.Equal(0L, RegWMIHelper.GetRegLongValue(HKEY_CURRENT_USER, path, "Missing"));
                Assert.Empty(RegWMIHelper.GetRegKeys(HKEY_CURRENT_USER, path + @"\missing"));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\SelbeRiaTests");
            }
        }
    }
}
