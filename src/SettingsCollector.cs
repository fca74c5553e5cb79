using System;
using System.IO;
using AgentStorage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SelbeRia.Collections;

namespace SelbeRia
{
    /// <summary>
    /// Asks the server for this device's settings and writes them over those in Defaults.dat, so
    /// that the intervals the Scheduler reads next take effect. Runs on the caller's thread.
    /// </summary>
    public class SettingsCollector
    {
        public void Collect()
        {
            AVLog.Log(LogSource.SettingsCollector, "Collect start", false);
            try
            {
                string deviceGuid = SettingsProvider.GetInstance().GetDeviceGuid();
                if (String.IsNullOrEmpty(deviceGuid))
                {
                    AVLog.Log(LogSource.SettingsCollector, "Device GUID Empty", false);
                    return;
                }

                JObject settings = ModuleRequests.Ask("settings", deviceGuid) as JObject;
                if (settings == null)
                {
                    AVLog.Log(LogSource.SettingsCollector, "No settings received", false);
                    return;
                }

                string configPath = Path.Combine(AgentPaths.GetRootPath(), "Defaults.dat");
                JObject config = JObject.Parse(Crypto.Decrypt(File.ReadAllText(configPath)));
                foreach (JProperty setting in settings.Properties())
                {
                    // The registration key is a licence check and never comes from the server.
                    if (setting.Name == "RegistrationKey")
                    {
                        continue;
                    }
                    config[setting.Name] = setting.Value;
                }
                File.WriteAllText(configPath, Crypto.Encrypt(config.ToString(Formatting.None)));
                SettingsProvider.GetInstance().LoadConfig();
                AVLog.Log(LogSource.SettingsCollector, "Settings updated", false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SettingsCollector, "Collect Exception", false);
                AVLog.Log(LogSource.SettingsCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.SettingsCollector, ex.StackTrace ?? "", false);
            }
            AVLog.Log(LogSource.SettingsCollector, "Collect End", false);
        }
    }
}
