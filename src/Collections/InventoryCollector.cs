using System;
using System.Threading;
using Newtonsoft.Json.Linq;
using SelbeRia.Helpers;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Reports the installed software: each uninstall entry of the machine, 64-bit and 32-bit,
    /// that has a DisplayName.
    /// </summary>
    public class InventoryCollector
    {
        private const uint HKEY_LOCAL_MACHINE = 0x80000002;

        private Thread _thread;

        public void Collect()
        {
            _thread = new Thread(new ThreadStart(ThreadCollection));
            _thread.Name = "InventoryCollector";
            _thread.IsBackground = true;
            _thread.Start();
        }

        private void ThreadCollection()
        {
            AVLog.Log(LogSource.InventoryCollector, "Collect start", false);
            try
            {
                string deviceGuid = SettingsProvider.GetInstance().GetDeviceGuid();
                if (String.IsNullOrEmpty(deviceGuid))
                {
                    AVLog.Log(LogSource.InventoryCollector, "Device GUID Empty", false);
                    Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.Inventory);
                    return;
                }

                JArray software = new JArray();
                foreach (string uninstallPath in new string[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                {
                    foreach (string subKey in RegWMIHelper.GetRegKeys(HKEY_LOCAL_MACHINE, uninstallPath))
                    {
                        string keyPath = uninstallPath + @"\" + subKey;
                        string displayName = RegWMIHelper.GetRegStringValue(HKEY_LOCAL_MACHINE, keyPath, "DisplayName");
                        if (String.IsNullOrEmpty(displayName))
                        {
                            continue;
                        }
                        software.Add(new JObject
                        {
                            { "DisplayName", displayName },
                            { "DisplayVersion", RegWMIHelper.GetRegStringValue(HKEY_LOCAL_MACHINE, keyPath, "DisplayVersion") },
                            { "Publisher", RegWMIHelper.GetRegStringValue(HKEY_LOCAL_MACHINE, keyPath, "Publisher") }
                        });
                    }
                }
                AVLog.Log(LogSource.InventoryCollector, $"Software found {software.Count}", false);

                JObject data = new JObject { { "device_guid", deviceGuid }, { "software", software } };
                ModuleRequests.Report(LogSource.InventoryCollector, "inventory", data);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.InventoryCollector, "Collect Exception", false);
                AVLog.Log(LogSource.InventoryCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.InventoryCollector, ex.StackTrace ?? "", false);
            }
            Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.Inventory);
            AVLog.Log(LogSource.InventoryCollector, "Collect End", false);
        }
    }
}
