using System;
using System.Threading;
using Newtonsoft.Json.Linq;
using SelbeRia.Helpers;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Reports Office's macro security: the VBAWarnings value of each Office version and
    /// application of the user, where it is set.
    /// </summary>
    public class MacroInfoCollector
    {
        private const uint HKEY_CURRENT_USER = 0x80000001;

        private Thread _thread;

        public void Collect()
        {
            _thread = new Thread(new ThreadStart(ThreadCollection));
            _thread.Name = "MacroInfoCollector";
            _thread.IsBackground = true;
            _thread.Start();
        }

        private void ThreadCollection()
        {
            AVLog.Log(LogSource.MacroInfoCollector, "Collect start", false);
            try
            {
                string deviceGuid = SettingsProvider.GetInstance().GetDeviceGuid();
                if (String.IsNullOrEmpty(deviceGuid))
                {
                    AVLog.Log(LogSource.MacroInfoCollector, "Device GUID Empty", false);
                    Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.Macro);
                    return;
                }

                JArray macros = new JArray();
                foreach (string version in RegWMIHelper.GetRegKeys(HKEY_CURRENT_USER, @"SOFTWARE\Microsoft\Office"))
                {
                    foreach (string application in new string[] { "Word", "Excel", "PowerPoint", "Access", "Outlook" })
                    {
                        string securityKey = @"SOFTWARE\Microsoft\Office\" + version + @"\" + application + @"\Security";
                        if (RegWMIHelper.GetRegKeyValueNames(HKEY_CURRENT_USER, securityKey).Contains("VBAWarnings"))
                        {
                            macros.Add(new JObject
                            {
                                { "version", version },
                                { "application", application },
                                { "VBAWarnings", RegWMIHelper.GetRegLongValue(HKEY_CURRENT_USER, securityKey, "VBAWarnings") }
                            });
                        }
                    }
                }
                AVLog.Log(LogSource.MacroInfoCollector, $"Macro settings found {macros.Count}", false);

                JObject data = new JObject { { "device_guid", deviceGuid }, { "macros", macros } };
                ModuleRequests.Report(LogSource.MacroInfoCollector, "macroInfo", data);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.MacroInfoCollector, "Collect Exception", false);
                AVLog.Log(LogSource.MacroInfoCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.MacroInfoCollector, ex.StackTrace ?? "", false);
            }
            Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.Macro);
            AVLog.Log(LogSource.MacroInfoCollector, "Collect End", false);
        }
    }
}
