using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Reports each network adapter with its addresses, gateways and DNS servers.
    /// </summary>
    public class NetworkAdapterTrackingCollector
    {
        private Thread _thread;

        public void Collect()
        {
            _thread = new Thread(new ThreadStart(ThreadCollection));
            _thread.Name = "NetworkAdapterTrackingCollector";
            _thread.IsBackground = true;
            _thread.Start();
        }

        private void ThreadCollection()
        {
            AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Collect start", false);
            try
            {
                string deviceGuid = SettingsProvider.GetInstance().GetDeviceGuid();
                if (String.IsNullOrEmpty(deviceGuid))
                {
                    AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Device GUID Empty", false);
                    Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.NetworkAdapter);
                    return;
                }

                JArray adapters = new JArray();
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    IPInterfaceProperties properties = adapter.GetIPProperties();
                    adapters.Add(new JObject
                    {
                        { "id", adapter.Id },
                        { "name", adapter.Name },
                        { "description", adapter.Description },
                        { "type", adapter.NetworkInterfaceType.ToString() },
                        { "status", adapter.OperationalStatus.ToString() },
                        { "mac", adapter.GetPhysicalAddress().ToString() },
                        { "ipv4", new JArray(properties.UnicastAddresses.Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork).Select(x => x.Address.ToString())) },
                        { "gateways", new JArray(properties.GatewayAddresses.Select(x => x.Address.ToString())) },
                        { "dns", new JArray(properties.DnsAddresses.Select(x => x.ToString())) }
                    });
                }
                AVLog.Log(LogSource.NetworkAdapterTrackingCollector, $"Network adapters found {adapters.Count}", false);

                JObject data = new JObject { { "device_guid", deviceGuid }, { "adapters", adapters } };
                ModuleRequests.Report(LogSource.NetworkAdapterTrackingCollector, "networkAdapters", data);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Collect Exception", false);
                AVLog.Log(LogSource.NetworkAdapterTrackingCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.NetworkAdapterTrackingCollector, ex.StackTrace ?? "", false);
            }
            Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.NetworkAdapter);
            AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Collect End", false);
        }
    }
}
