using System;
using System.Threading;
using Newtonsoft.Json.Linq;
using SelbeRia.Collections;
using SelbeRia.Helpers;

namespace SelbeRia.Autoruns
{
    /// <summary>
    /// Reports the autostart entries: every value of the Run and RunOnce keys of the machine and
    /// of the user.
    /// </summary>
    public class AutorunsCollector
    {
        private const uint HKEY_CURRENT_USER = 0x80000001;
        private const uint HKEY_LOCAL_MACHINE = 0x80000002;

        private Thread _thread;

        public void Collect()
        {
            _thread = new Thread(new ThreadStart(ThreadCollection));
            _thread.Name = "AutorunsCollector";
            _thread.IsBackground = true;
            _thread.Start();
        }

        private void ThreadCollection()
        {
            AVLog.Log(LogSource.AutorunsCollector, "Collect start", false);
            try
            {
                string deviceGuid = SettingsProvider.GetInstance().GetDeviceGuid();
                if (String.IsNullOrEmpty(deviceGuid))
                {
                    AVLog.Log(LogSource.AutorunsCollector, "Device GUID Empty", false);
                    Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.Autoruns);
                    return;
                }

                JArray autoruns = new JArray();
                foreach (uint hive in new uint[] { HKEY_LOCAL_MACHINE, HKEY_CURRENT_USER })
                {
                    foreach (string key in new string[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce" })
                    {
                        string keyName = (hive == HKEY_LOCAL_MACHINE ? @"HKLM\" : @"HKCU\") + key;
                        foreach (string name in RegWMIHelper.GetRegKeyValueNames(hive, key))
                        {
                            autoruns.Add(new JObject
                            {
                                { "key", keyName },
                                { "name", name },
                                { "command", RegWMIHelper.GetRegStringValue(hive, key, name) }
                            });
                        }
                    }
                }
                AVLog.Log(LogSource.AutorunsCollector, $"Autoruns found {autoruns.Count}", false);

                JObject data = new JObject { { "device_guid", deviceGuid }, { "autoruns", autoruns } };
                ModuleRequests.Report(LogSource.AutorunsCollector, "autoruns", data);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.AutorunsCollector, "Collect Exception", false);
                AVLog.Log(LogSource.AutorunsCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.AutorunsCollector, ex.StackTrace ?? "", false);
            }
            Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.Autoruns);
            AVLog.Log(LogSource.AutorunsCollector, "Collect End", false);
        }
    }
}
