using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelbeRia.Collections
{
    /// <summary>
    /// The collectors' calls to the defense server (the defenseURL setting), in the form that
    /// DeviceInfoCollector.Send uses: the module's name and its data as JSON text.
    /// </summary>
    internal static class ModuleRequests
    {
        internal static ApiResult Call(string module, JObject data)
        {
            JObject request = new JObject { { "module", module }, { "moduleData", data.ToString(Formatting.None) } };
            return new APIClient(SettingsProvider.GetInstance().GetSetting("defenseURL")).Call(request);
        }

        internal static void Report(LogSource source, string module, JObject data)
        {
            if (Call(module, data).Success)
            {
                AVLog.Log(source, "Send " + module + " success", false);
            }
            else
            {
                AVLog.Log(source, "Send " + module + " fail", false);
            }
        }

        /// <summary>
        /// Asks for this device's data of a module: the answer as JSON, or null when the call
        /// fails or the answer is not JSON.
        /// </summary>
        internal static JToken Ask(string module, string deviceGuid)
        {
            ApiResult response = Call(module, new JObject { { "device_guid", deviceGuid } });
            try
            {
                return response.Success ? JToken.Parse(response.Result) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
