using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using JsonTools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SelbeRia.Helpers;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Asks the server which files and registry values to collect, and reports for each file
    /// whether it exists, its size, last write time and SHA-256, and for each registry value its
    /// text.
    /// </summary>
    public class GenericArtifactsCollector
    {
        private Thread _thread;

        public void Collect()
        {
            _thread = new Thread(new ThreadStart(ThreadCollection));
            _thread.Name = "GenericArtifactsCollector";
            _thread.IsBackground = true;
            _thread.Start();
        }

        private void ThreadCollection()
        {
            AVLog.Log(LogSource.GenericArtifactsCollector, "Collect start", false);
            try
            {
                string deviceGuid = SettingsProvider.GetInstance().GetDeviceGuid();
                if (String.IsNullOrEmpty(deviceGuid))
                {
                    AVLog.Log(LogSource.GenericArtifactsCollector, "Device GUID Empty", false);
                    Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.GenericArtifacts);
                    return;
                }

                JArray artifacts = ModuleRequests.Ask("genericArtifacts", deviceGuid) as JArray;
                AVLog.Log(LogSource.GenericArtifactsCollector, $"Artifacts requested {artifacts?.Count ?? 0}", false);

                JArray results = new JArray();
                foreach (JObject artifact in (artifacts ?? new JArray()).OfType<JObject>())
                {
                    try
                    {
                        string path = JsonHelper.GetString(artifact, "path");
                        if (path != null)
                        {
                            JObject fileResult = new JObject { { "path", path }, { "exists", File.Exists(path) } };
                            if (File.Exists(path))
                            {
                                FileInfo fileInfo = new FileInfo(path);
                                fileResult.Add("size", fileInfo.Length);
                                fileResult.Add("lastWriteTime", fileInfo.LastWriteTimeUtc.ToJSONTime());
                                using (SHA256 sha256 = SHA256.Create())
                                using (FileStream stream = File.OpenRead(path))
                                {
                                    fileResult.Add("sha256", BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLower());
                                }
                            }
                            results.Add(fileResult);
                        }
                        else
                        {
                            string hive = JsonHelper.GetString(artifact, "hive");
                            string key = JsonHelper.GetString(artifact, "key");
                            string value = JsonHelper.GetString(artifact, "value");
                            results.Add(new JObject
                            {
                                { "hive", hive },
                                { "key", key },
                                { "value", value },
                                { "data", RegWMIHelper.GetRegStringValue(GetHiveRoot(hive), key, value) }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        AVLog.Log(LogSource.GenericArtifactsCollector, "Artifact Exception " + artifact.ToString(Formatting.None), false);
                        AVLog.Log(LogSource.GenericArtifactsCollector, ex.Message ?? "", false);
                        AVLog.Log(LogSource.GenericArtifactsCollector, ex.StackTrace ?? "", false);
                    }
                }

                JObject data = new JObject { { "device_guid", deviceGuid }, { "artifacts", results } };
                ModuleRequests.Report(LogSource.GenericArtifactsCollector, "genericArtifactsResult", data);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.GenericArtifactsCollector, "Collect Exception", false);
                AVLog.Log(LogSource.GenericArtifactsCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.GenericArtifactsCollector, ex.StackTrace ?? "", false);
            }
            Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.GenericArtifacts);
            AVLog.Log(LogSource.GenericArtifactsCollector, "Collect End", false);
        }

        /// <summary>
        /// The StdRegProv root of a hive named in short or long form; an unknown name gives 0,
        /// which no hive has, so its value reads as null.
        /// </summary>
        private static uint GetHiveRoot(string hive)
        {
            switch (hive?.ToUpper())
            {
                case "HKCR":
                case "HKEY_CLASSES_ROOT":
                    return 0x80000000;
                case "HKCU":
                case "HKEY_CURRENT_USER":
                    return 0x80000001;
                case "HKLM":
                case "HKEY_LOCAL_MACHINE":
                    return 0x80000002;
                case "HKU":
                case "HKEY_USERS":
                    return 0x80000003;
                default:
                    return 0;
            }
        }
    }
}
