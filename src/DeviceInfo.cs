/*
 * Holds one process-wide device record and turns it, along with a device GUID and a company label,
 * into a JSON string. Callers get the shared object from GetInstance, store a record with SetData,
 * then call GetData or the single-field getters. Before any record is set, GetData fills in
 * placeholder values and the getters return null.
 */
using System;
using Newtonsoft.Json.Linq;
using AgentStorage;
namespace SelbeRia
{
    public class DeviceInfo
    {
        private static DeviceInfo instance;
        /// <summary>
        /// Static, so every caller sees the same record. It stays null until SetData receives a
        /// non-null value.
        /// </summary>
        private static DeviceInfoData data;
        public static DeviceInfo GetInstance()
        {
            if (instance == null)
            {
                instance = new DeviceInfo();
            }
            return instance;
        }
        public void SetData(DeviceInfoData newData)
        {
            // A null argument is ignored and the earlier record is kept, so a stored record can't
            // be cleared.
            if (newData != null)
            {
                data = newData;
            }
        }
        public string GetData()
        {
            AVLog.Log(LogSource.DeviceInfoCollector, "Entering GetData", logToFile: true);
            Newtonsoft.Json.Linq.JObject jObject = new Newtonsoft.Json.Linq.JObject();
            try
            {
                // Each missing field gets a placeholder; for example, a null Hostname becomes
                // "Unknown". The maclist field has no fallback.
                jObject.Add("hostname", data?.Hostname ?? "Unknown");
                jObject.Add("ip", data?.IP ?? "0.0.0.0");
                jObject.Add("maclist", data?.MACList);
                jObject.Add("mac", data?.MACAddress ?? "00:00:00:00:00:00");
                jObject.Add("os", data?.OS ?? "Unknown");
                jObject.Add("username", data?.UserName ?? "Unknown");
                jObject.Add("external_ip", data?.ExternalIp ?? "0.0.0.0");
                jObject.Add("device_guid", SettingsProvider.GetInstance().GetDeviceGuid());
                jObject.Add("company", GetCompany());
                Newtonsoft.Json.Linq.JArray jArray = new Newtonsoft.Json.Linq.JArray();
                // A missing or empty Ports list gives an empty array. Ports 80 and 443 give
                // [80,443].
                if (data != null && data.Ports != null && data.Ports.Count > 0)
                {
                    foreach (int port in data.Ports)
                    {
                        jArray.Add(port);
                    }
                }
                jObject.Add("ports", jArray);
                jArray = null;
                // The logged copy is compact, while the returned string at the end uses the
                // default indented formatting.
                AVLog.Log(LogSource.DeviceInfoCollector, "Yielding return string: " + jObject.ToString(Newtonsoft.Json.Formatting.None), logToFile: true);
            }
            catch (Exception ex)
            {
                // If an exception is thrown, whatever properties were added so far are still
                // returned as a partial object.
                AVLog.Log(LogSource.DeviceInfoCollector, "Exception occurred", logToFile: false);
                Logger.Log2(ex.Message, false);
                Logger.Log2(ex.StackTrace, false);
            }
            return jObject.ToString();
        }
        private string GetCompany()
        {
            string result = null;
            try
            {
                string path = System.IO.Path.Combine(AgentPaths.GetRootPath(), "dordeto_company.txt");
                string content = null;
                try
                {
                    // Read failures such as a missing file are swallowed, so content stays null
                    // and the "null" branch runs.
                    content = System.IO.File.ReadAllText(path);
                }
                catch
                {
                }
                if (!string.IsNullOrWhiteSpace(content))
                {
                    // For example, "  Sales Dept\n" becomes "sales dept".
                    result = content.Trim().ToLower();
                }
                else
                {
                    // This is the literal text "null", not a null reference. A real null comes
                    // back only if the outer catch runs.
                    result = "null";
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.DeviceInfoCollector, "Exception occurred", logToFile: false);
                Logger.Log2(ex.Message, false);
                Logger.Log2(ex.StackTrace, false);
            }
            return result;
        }
        public string GetIPAddress()
        {
            // The getters return raw fields without GetData's placeholders, so they give null
            // before SetData.
            string result = null;
            if (data != null)
            {
                result = data.IP;
            }
            return result;
        }
        public string GetMACAddress()
        {
            string result = null;
            if (data != null)
            {
                result = data.MACAddress;
            }
            return result;
        }
        public string GetExternalIPAddress()
        {
            string result = null;
            if (data != null)
            {
                result = data.ExternalIp;
            }
            return result;
        }
        public string GetHostname()
        {
            string result = null;
            if (data != null)
            {
                result = data.Hostname;
            }
            return result;
        }
    }
}
