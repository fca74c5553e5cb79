/*
 * Records each active adapter's IPv4 DNS servers in a JSON file under the root path, and later
 * applies a given server list or restores the recorded one through WMI. Adapters count when they
 * are up, Ethernet or Wi-Fi, and have an IPv4 gateway; the file keys each by its Id with braces
 * and hyphens removed and lowercased. SetDNS and RestoreDNS skip an adapter whose current list
 * already equals the target, write the list through SetDnsOrder, and on success re-register DNS
 * and renew DHCP where it is enabled. Because Backup never replaces an entry once written, the
 * first list recorded for an adapter survives later SetDNS calls.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using AgentStorage;
using System.Threading;

namespace SelbeRia
{

    public static class DNSHelper
    {
        /// <summary>
        /// 保存原始DNS
        /// </summary>
        public static void Backup()
        {
            // Any failure, such as invalid JSON, ends the whole backup silently with nothing
            // logged.
            try
            {
                List<NetworkInterface> networkInterfaces = GetNetworkInterfaces();
                // AgentPaths root path must already be set for this path to resolve.
                string backupFilePath = Path.Combine(AgentPaths.GetRootPath(), "DNS.json");
                if (!File.Exists(backupFilePath))
                {
                    // A missing file is seeded with an empty object so the parse below yields a
                    // JObject to fill.
                    File.WriteAllText(backupFilePath, "{}");
                }

                string fileData = File.ReadAllText(backupFilePath);
                JObject jo = null;
                if (!string.IsNullOrWhiteSpace(fileData))
                {
                    jo = JObject.Parse(fileData);
                }

                foreach (NetworkInterface networkInterface in networkInterfaces)
                {
                    // An Id such as "{AB-CD}" becomes the key "abcd", the same form RestoreDNS
                    // looks up.
                    string ethid = networkInterface.Id.Replace("}", "").Replace("{", "").Replace("-", "").ToLower();
                    if (jo["network"] == null)
                    {
                        jo["network"] = new JObject();
                    }
                    JObject network = (JObject)jo["network"];
                    if (network != null)
                    {
                        // An existing entry is kept unchanged, so a list recorded before a DNS
                        // change is not overwritten by the changed servers.
                        JArray dnsServers = (JArray)network[ethid];
                        if (dnsServers == null)
                        {
                            dnsServers = new JArray();
                            // Only IPv4 addresses that are neither Any nor loopback are stored,
                            // the same filter DnsChanged applies when comparing.
                            foreach (IPAddress dnsAddr in networkInterface.GetIPProperties().DnsAddresses.Where(x =>
                                     x != IPAddress.Any && x.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x)))
                            {
                                dnsServers.Add(dnsAddr.ToString());
                            }
                        }

                        ((JObject)jo["network"]).Remove(ethid);
                        ((JObject)jo["network"]).Add(ethid, dnsServers);
                    }
                }

                // The whole object is written back, so entries for adapters that are not active
                // now are kept as well.
                File.WriteAllText(backupFilePath, jo.ToString());

                Logger.Log2("DNSHelper.Backup()", false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Adapters that are down, of another type, or have no IPv4 gateway are ignored by backup,
        /// set and restore alike.
        /// </summary>
        private static List<NetworkInterface> GetNetworkInterfaces()
            => NetworkInterface.GetAllNetworkInterfaces().Where(a =>
                    a.OperationalStatus == OperationalStatus.Up &&
                    (a.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                     a.NetworkInterfaceType == NetworkInterfaceType.Ethernet) &&
                    a.GetIPProperties().GatewayAddresses.Any(g =>
                        g.Address.AddressFamily == AddressFamily.InterNetwork)).ToList();

        private static string EscapeWql(string value)
        {
            // Doubles backslashes and escapes single quotes so the Id stays inside the quoted WQL
            // string literal.
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// 設定DNS
        /// </summary>
        /// <param name="dnsValues">DNS陣列</param>
        /// <param name="reason">原因</param>
        public static void SetDNS(string[] dnsValues, string reason)
        {
            try
            {
                List<NetworkInterface> networkInterfaces = GetNetworkInterfaces();

                foreach (NetworkInterface networkInterface in networkInterfaces)
                {
                    // An adapter already using exactly these servers in the same order is left
                    // alone, with no WMI calls and no log entry.
                    if (!DnsChanged(networkInterface, dnsValues)) continue;

                    try
                    {
                        ManagementObjectSearcher mos = new ManagementObjectSearcher(
                            "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE SettingID='" +
                            EscapeWql(networkInterface.Id) + "'");

                        foreach (ManagementObject mo in mos.Get())
                        {
                            // SetDnsOrder runs its own query for the same Id; the outer object
                            // here is used only for the follow-up calls.
                            uint returnValue = SetDnsOrder(networkInterface.Id, dnsValues);
                            // returns 0 = DNS order changed
                            // returns 1 = Reboot is required to change DNS order
                            if (returnValue == 0 || returnValue == 1)
                            {
                                mo.InvokeMethod("SetDynamicDNSRegistration", null);
                                // The one-second pauses separate the registration and DHCP calls;
                                // RestoreDNS waits 100 ms instead.
                                Thread.Sleep(1000);
                                // DHCP is renewed only on an adapter that already uses it; a
                                // static address stays as it is.
                                if (true.Equals(mo["DHCPEnabled"]))
                                {
                                    mo.InvokeMethod("EnableDHCP", null);
                                }
                                Thread.Sleep(1000);
                                Logger.Log2(
                                    reason + "Change DNS:" + networkInterface.Id + "=" + String.Join(",", dnsValues),
                                    false);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 設定DNS，可參考這裡。
        /// https://social.msdn.microsoft.com/Forums/en-US/8d15112b-e830-496e-a060-e8f084054c63/setdnsserversearchorder-in-winforms?forum=netfxnetcom
        /// </summary>
        /// <param name="id"></param>
        /// <param name="dnsValues"></param>
        public static UInt32 SetDnsOrder(string id, string[] dnsValues)
        {
            // MaxValue is returned when no configuration matches or none yields parameters, and
            // callers treat it as failure because it is neither 0 nor 1.
            UInt32 result = UInt32.MaxValue;
            ManagementObjectSearcher query = new ManagementObjectSearcher(
                @"SELECT * FROM Win32_NetworkAdapterConfiguration WHERE SettingID='" + EscapeWql(id) + "'");

            foreach (ManagementObject mo in query.Get())
            {
                ManagementBaseObject objNewDNS = mo.GetMethodParameters("SetDNSServerSearchOrder");
                if (objNewDNS == null) continue;
                objNewDNS["DNSServerSearchOrder"] = dnsValues;
                // If several configurations match the Id, the last call's return value is the one
                // returned.
                result = (uint)mo.InvokeMethod("SetDNSServerSearchOrder", objNewDNS, null)["ReturnValue"];
            }

            return result;
        }


        /// <summary>
        /// 還原DNS
        /// </summary>
        public static void RestoreDNS()
        {
            try
            {
                List<NetworkInterface> networkInterfaces = GetNetworkInterfaces();

                JObject jo = null;
                string backupFilePath = Path.Combine(AgentPaths.GetRootPath(), "DNS.json");

                if (File.Exists(backupFilePath))
                {
                    // Without a backup file jo stays null, and every adapter is skipped.
                    jo = JObject.Parse(File.ReadAllText(backupFilePath));
                }

                foreach (NetworkInterface networkInterface in networkInterfaces)
                {
                    string ethid = networkInterface.Id.Replace("}", "").Replace("{", "").Replace("-", "").ToLower();
                    if (jo != null)
                    {
                        // A missing or null "network" key leaves nothing to restore.
                        if (jo["network"] == null || jo["network"].Type == JTokenType.Null)
                        {
                            continue;
                        }
                        JArray backupDns = (JArray)jo["network"][ethid];
                        if (backupDns == null)
                        {
                            // An adapter with no recorded entry keeps its current servers.
                            continue;
                        }
                        List<string> dnsServers = new List<string>();
                        foreach (var dns in backupDns)
                        {
                            // Non-string items in the recorded array are ignored.
                            if (dns.Type == JTokenType.String)
                            {
                                dnsServers.Add(dns.ToString());
                            }
                        }

                        // An entry recorded with no servers yields an empty list, which is written
                        // only if the adapter currently has some.
                        if (DnsChanged(networkInterface, dnsServers.ToArray()))
                        {
                            ManagementObjectSearcher mos = new ManagementObjectSearcher(
                                "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE SettingID='" +
                                EscapeWql(networkInterface.Id) + "'");

                            foreach (ManagementObject mo in mos.Get())
                            {
                                uint returnValue = SetDnsOrder(networkInterface.Id, dnsServers.ToArray());
                                // returns 0 = DNS order changed
                                // returns 1 = Reboot is required to change DNS order
                                if (returnValue == 0 || returnValue == 1)
                                {
                                    mo.InvokeMethod("SetDynamicDNSRegistration", null);
                                    Thread.Sleep(100);
                                    if (true.Equals(mo["DHCPEnabled"]))
                                    {
                                        mo.InvokeMethod("EnableDHCP", null);
                                    }
                                    Thread.Sleep(100);
                                    Logger.Log2("Restore DNS:" + networkInterface.Id + "=" +
                                                           String.Join(",", dnsServers), false);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static bool DnsChanged(NetworkInterface networkInterface, string[] dnsValues)
        {
            bool result = false;
            // Uses the same address filter as Backup, so both sides hold the same kind of
            // addresses.
            var dnsAddresses = networkInterface.GetIPProperties().DnsAddresses.Where(x =>
                x != IPAddress.Any && x.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x)).Select(x => x.ToString()).ToList();
            string[] networkDns = dnsAddresses.ToArray();

            // The comparison is ordered and exact on strings: a target of "a,b" against a current
            // "b,a" counts as changed.
            if (dnsValues.Length != networkDns.Length)
            {
                return true;
            }

            for (int i = 0; i < dnsValues.Length; i++)
            {
                if (dnsValues[i] != networkDns[i])
                {
                    return true;
                }
            }

            return result;
        }
    }
}
