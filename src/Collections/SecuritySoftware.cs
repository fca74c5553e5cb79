using System;
using System.Management;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Reports the security products that Windows' Security Center knows.
    /// </summary>
    public class SecuritySoftware
    {
        private Thread _thread;

        public void Collect()
        {
            _thread = new Thread(new ThreadStart(ThreadCollection));
            _thread.Name = "SecuritySoftware";
            _thread.IsBackground = true;
            _thread.Start();
        }

        private void ThreadCollection()
        {
            AVLog.Log(LogSource.SecuritySoftware, "Collect start", false);
            try
            {
                string deviceGuid = SettingsProvider.GetInstance().GetDeviceGuid();
                if (String.IsNullOrEmpty(deviceGuid))
                {
                    AVLog.Log(LogSource.SecuritySoftware, "Device GUID Empty", false);
                    Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.SecuritySoftware);
                    return;
                }

                JArray products = new JArray();
                ConnectionOptions connectionOptions = new ConnectionOptions();
                connectionOptions.Impersonation = ImpersonationLevel.Impersonate;
                ManagementScope scope = new ManagementScope(@"\\.\root\SecurityCenter2", connectionOptions);
                scope.Connect();
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT displayName, productState, pathToSignedProductExe FROM AntiVirusProduct")))
                {
                    foreach (ManagementBaseObject product in searcher.Get())
                    {
                        products.Add(new JObject
                        {
                            { "displayName", new JValue(product["displayName"]) },
                            { "productState", new JValue(product["productState"]) },
                            { "pathToSignedProductExe", new JValue(product["pathToSignedProductExe"]) }
                        });
                    }
                }
                AVLog.Log(LogSource.SecuritySoftware, $"Security products found {products.Count}", false);

                JObject data = new JObject { { "device_guid", deviceGuid }, { "products", products } };
                ModuleRequests.Report(LogSource.SecuritySoftware, "securitySoftware", data);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SecuritySoftware, "Collect Exception", false);
                AVLog.Log(LogSource.SecuritySoftware, ex.Message ?? "", false);
                AVLog.Log(LogSource.SecuritySoftware, ex.StackTrace ?? "", false);
            }
            Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.SecuritySoftware);
            AVLog.Log(LogSource.SecuritySoftware, "Collect End", false);
        }
    }
}
