using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SelbeRia
{
    /// <summary>
    /// One collection of device details, as DeviceInfoCollector gathers it and DeviceInfo reports it.
    /// </summary>
    public class DeviceInfoData
    {
        public string Hostname { get; set; }
        public string IP { get; set; }
        public JArray MACList { get; set; }
        public string MACAddress { get; set; }
        public string OS { get; set; }
        public string UserName { get; set; }
        public string ExternalIp { get; set; }
        public List<int> Ports { get; set; }
        public DomainInfoData DomainInfo { get; set; }
    }

    public class DomainInfoData
    {
        public string DomainName { get; set; }
    }

    public class MacInfo
    {
        public string MACAddress { get; set; }
        public string PNPDeviceID { get; set; }
        public string Manufacturer { get; set; }
    }
}
