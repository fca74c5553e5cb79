using System;
using System.Threading;
using Newtonsoft.Json.Linq;
using SelbeRia.Helpers;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Reports the state of Windows' own controls: UAC, the firewall's three profiles and
    /// Defender, each as its DWORD.
    /// </summary>
    public class SecurityControlCollector
    {
        private const uint HKEY_LOCAL_MACHINE = 0x80000002;

        private Thread _thread;

        public void Collect()
        {
            _thread = new Thread(new ThreadStart(ThreadCollection));
            _thread.Name = "SecurityControlCollector";
            _thread.IsBackground = true;
            _thread.Start();
        }

        private void ThreadCollection()
        {
            AVLog.Log(LogSource.SecurityControlCollector, "Collect start", false);
            try
            {
                string deviceGuid = SettingsProvider.GetInstance().GetDeviceGuid();
                if (String.IsNullOrEmpty(deviceGuid))
                {
                    AVLog.Log(LogSource.SecurityControlCollector, "Device GUID Empty", false);
                    Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.SecurityControl);
                    return;
                }

                JObject firewall = new JObject();
                foreach (string profile in new string[] { "DomainProfile", "StandardProfile", "PublicProfile" })
                {
                    firewall.Add(profile, RegWMIHelper.GetRegLongValue(HKEY_LOCAL_MACHINE, @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + profile, "EnableFirewall"));
                }

                JObject data = new JObject
                {
                    { "device_guid", deviceGuid },
                    { "EnableLUA", RegWMIHelper.GetRegLongValue(HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA") },
                    { "EnableFirewall", firewall },
                    { "DisableAntiSpyware", RegWMIHelper.GetRegLongValue(HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Windows Defender", "DisableAntiSpyware") }
                };
                ModuleRequests.Report(LogSource.SecurityControlCollector, "securityControl", data);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SecurityControlCollector, "Collect Exception", false);
                AVLog.Log(LogSource.SecurityControlCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.SecurityControlCollector, ex.StackTrace ?? "", false);
            }
            Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.SecurityControl);
            AVLog.Log(LogSource.SecurityControlCollector, "Collect End", false);
        }
    }
}
