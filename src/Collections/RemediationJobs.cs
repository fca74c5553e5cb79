using System;
using System.Linq;
using System.Threading;
using JsonTools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProcessActions;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Asks the server for pending remediation jobs, runs each (isolate the device by its DNS
    /// servers, release it, or end a process) and reports each job's outcome.
    /// </summary>
    public class RemediationJobs
    {
        private Thread _thread;

        public void Collect()
        {
            _thread = new Thread(new ThreadStart(ThreadCollection));
            _thread.Name = "RemediationJobs";
            _thread.IsBackground = true;
            _thread.Start();
        }

        private void ThreadCollection()
        {
            AVLog.Log(LogSource.RemediationJobs, "Collect start", false);
            try
            {
                string deviceGuid = SettingsProvider.GetInstance().GetDeviceGuid();
                if (String.IsNullOrEmpty(deviceGuid))
                {
                    AVLog.Log(LogSource.RemediationJobs, "Device GUID Empty", false);
                    Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.RemediationJob);
                    return;
                }

                JArray jobs = ModuleRequests.Ask("remediationJobs", deviceGuid) as JArray;
                AVLog.Log(LogSource.RemediationJobs, $"Remediation jobs received {jobs?.Count ?? 0}", false);

                JArray results = new JArray();
                foreach (JObject job in (jobs ?? new JArray()).OfType<JObject>())
                {
                    string action = JsonHelper.GetString(job, "action");
                    string outcome = "done";
                    try
                    {
                        switch (action)
                        {
                            case "isolate":
                                DNSHelper.Backup();
                                DNSHelper.SetDNS((job["dns"] as JArray)?.Select(x => x.ToString()).ToArray(), JsonHelper.GetString(job, "reason"));
                                break;
                            case "release":
                                DNSHelper.RestoreDNS();
                                break;
                            case "killProcess":
                                ProcessHelper.KillMatchingProcesses(JsonHelper.GetString(job, "path"), JsonHelper.GetString(job, "argument"));
                                break;
                            default:
                                outcome = "unknown action";
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        outcome = "failed: " + ex.Message;
                        AVLog.Log(LogSource.RemediationJobs, "Job Exception " + job.ToString(Formatting.None), false);
                        AVLog.Log(LogSource.RemediationJobs, ex.Message ?? "", false);
                        AVLog.Log(LogSource.RemediationJobs, ex.StackTrace ?? "", false);
                    }
                    AVLog.Log(LogSource.RemediationJobs, "Job " + JsonHelper.GetString(job, "id") + " " + action + " : " + outcome, false);
                    results.Add(new JObject { { "id", job["id"] }, { "action", action }, { "outcome", outcome } });
                }

                JObject data = new JObject { { "device_guid", deviceGuid }, { "jobs", results } };
                ModuleRequests.Report(LogSource.RemediationJobs, "remediationResult", data);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.RemediationJobs, "Collect Exception", false);
                AVLog.Log(LogSource.RemediationJobs, ex.Message ?? "", false);
                AVLog.Log(LogSource.RemediationJobs, ex.StackTrace ?? "", false);
            }
            Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.RemediationJob);
            AVLog.Log(LogSource.RemediationJobs, "Collect End", false);
        }
    }
}
