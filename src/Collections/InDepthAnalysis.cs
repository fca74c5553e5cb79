using System;
using System.Management;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Reports the running processes with their parents and command lines.
    /// </summary>
    public class InDepthAnalysis
    {
        private Thread _thread;

        public void Collect()
        {
            _thread = new Thread(new ThreadStart(ThreadCollection));
            _thread.Name = "InDepthAnalysis";
            _thread.IsBackground = true;
            _thread.Start();
        }

        private void ThreadCollection()
        {
            AVLog.Log(LogSource.InDepthAnalysis, "Collect start", false);
            try
            {
                string deviceGuid = SettingsProvider.GetInstance().GetDeviceGuid();
                if (String.IsNullOrEmpty(deviceGuid))
                {
                    AVLog.Log(LogSource.InDepthAnalysis, "Device GUID Empty", false);
                    Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.InDepth);
                    return;
                }

                JArray processes = new JArray();
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessId, ParentProcessId, Name, ExecutablePath, CommandLine FROM Win32_Process"))
                {
                    foreach (ManagementObject process in searcher.Get())
                    {
                        processes.Add(new JObject
                        {
                            { "ProcessId", new JValue(process["ProcessId"]) },
                            { "ParentProcessId", new JValue(process["ParentProcessId"]) },
                            { "Name", new JValue(process["Name"]) },
                            { "ExecutablePath", new JValue(process["ExecutablePath"]) },
                            { "CommandLine", new JValue(process["CommandLine"]) }
                        });
                    }
                }
                AVLog.Log(LogSource.InDepthAnalysis, $"Processes found {processes.Count}", false);

                JObject data = new JObject { { "device_guid", deviceGuid }, { "processes", processes } };
                ModuleRequests.Report(LogSource.InDepthAnalysis, "inDepthAnalysis", data);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.InDepthAnalysis, "Collect Exception", false);
                AVLog.Log(LogSource.InDepthAnalysis, ex.Message ?? "", false);
                AVLog.Log(LogSource.InDepthAnalysis, ex.StackTrace ?? "", false);
            }
            Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.InDepth);
            AVLog.Log(LogSource.InDepthAnalysis, "Collect End", false);
        }
    }
}
