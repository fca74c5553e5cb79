/*
 * Gathers a snapshot of the machine (host name, domain, first IPv4 address, physical MAC
 * addresses, OS caption, the owner of an explorer.exe process, listening ports and the external
 * address) and posts it to the server configured as defenseURL. Collect runs ThreadCollection,
 * which calls CollectData, stores the result in the DeviceInfo singleton, then calls Send, which
 * reads that stored data back. Only after the server reports success does WriteToFile save an
 * encrypted copy to Recent_DeviceInfo.txt. Every stage catches and logs its own exceptions, so
 * failures do not reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using AgentStorage;
using Newtonsoft.Json.Linq;

namespace SelbeRia
{
	public class DeviceInfoCollector
	{
		private Thread thread;

		public DeviceInfoCollector()
		{
			Console.WriteLine("DeviceInfoCollector ctor");
		}

		/// <summary>
		/// Runs the whole collect-and-send cycle on the caller's thread and returns when it is
		/// done.
		/// </summary>
		public void Collect()
		{
			ThreadCollection();
		}

		public void ThreadCollection()
		{
			AVLog.Log(LogSource.DeviceInfoCollector, "ThreadCollection called", false);
			try
			{
				DeviceInfoData deviceInfoData = CollectData();
				// A missing user name stops the cycle before anything is stored or sent. This also
				// covers a CollectData failure that happened before UserName was set, because its
				// catch returns the partly filled object.
				if (deviceInfoData == null || string.IsNullOrWhiteSpace(deviceInfoData.UserName))
				{
					AVLog.Log(LogSource.DeviceInfoCollector, "device userName is null", false);
					return;
				}
				// Send reads the data back from the DeviceInfo singleton, so SetData must run
				// before it.
				DeviceInfo.GetInstance().SetData(deviceInfoData);
				Send();
			}
			catch (Exception ex)
			{
				AVLog.Log(LogSource.DeviceInfoCollector, "Error Collect device info", false);
				AVLog.Log(LogSource.DeviceInfoCollector, ex.Message ?? "", false);
				AVLog.Log(LogSource.DeviceInfoCollector, ex.StackTrace ?? "", false);
			}
			AVLog.Log(LogSource.DeviceInfoCollector, "ThreadCollection terminated", false);
		}

		/// <summary>
		/// Fills the fields one after another. If any step throws, the catch returns the object
		/// with only the fields set before that step. For example, a WMI failure on the OS query
		/// leaves UserName, Ports and ExternalIp unset.
		/// </summary>
		public DeviceInfoData CollectData()
		{
			AVLog.Log(LogSource.DeviceInfoCollector, "CollectData called", true);
			Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
			DeviceInfoData deviceInfoData = new DeviceInfoData();
			try
			{
				deviceInfoData.Hostname = Environment.MachineName;
				using (ManagementObjectSearcher computerSystemSearcher = new ManagementObjectSearcher(new SelectQuery("Win32_ComputerSystem")))
				{
					foreach (ManagementObject managementObject in computerSystemSearcher.Get())
					{
						// Only the first system that reports domain membership sets DomainInfo,
						// and the loop stops there; on a workgroup machine DomainInfo stays null.
						if ((bool)managementObject["PartOfDomain"])
						{
							deviceInfoData.DomainInfo = new DomainInfoData();
							deviceInfoData.DomainInfo.DomainName = managementObject["Domain"].ToString();
							break;
						}
					}
				}
				// Takes the unicast address list of the first interface that is up and not
				// loopback, in the order the OS returns them. Only that one interface is searched
				// for an IPv4 address.
				UnicastIPAddressInformationCollection unicastIPAddressInformationCollection = NetworkInterface.GetAllNetworkInterfaces().Where((NetworkInterface nic) => nic != null && nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback).Select((NetworkInterface nic) => nic.GetIPProperties().UnicastAddresses)
					.FirstOrDefault();
				UnicastIPAddressInformation unicastIPAddressInformation = unicastIPAddressInformationCollection?.Where((UnicastIPAddressInformation xx) => xx != null && xx.Address != null && xx.Address.AddressFamily == AddressFamily.InterNetwork)?.FirstOrDefault();
				deviceInfoData.IP = unicastIPAddressInformation?.Address?.ToString() ?? "127.0.0.1";
				deviceInfoData.MACList = GetMacAdress();
				// The first entry of the MAC list becomes the primary MAC, or an empty string when
				// the list is empty.
				deviceInfoData.MACAddress = ((deviceInfoData.MACList.Count > 0) ? deviceInfoData.MACList[0].ToString() : "");
				object caption = (from xx in new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem").Get().Cast<ManagementObject>()
					select xx.GetPropertyValue("Caption")).FirstOrDefault();
				// Falls back to ".NET" when the OS query returns no row.
				deviceInfoData.OS = caption?.ToString() ?? ".NET";
				string processName = "explorer.exe";
				string userName = null;
				ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(new ObjectQuery("Select * from Win32_Process Where Name = \"" + processName + "\""));
				foreach (ManagementObject item in managementObjectSearcher.Get())
				{
					string[] owner = new string[2];
					// GetOwner fills the array with the owner's user name and domain; only the
					// user part is kept.
					item.InvokeMethod("GetOwner", owner);
					// Only the first matching process is used; with none running, or no owner
					// read, UserName stays null and ThreadCollection stops.
					userName = owner[0]?.ToString();
					break;
				}
				deviceInfoData.UserName = userName;
				List<int> ports = new List<int>();
				IPGlobalProperties iPGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
				iPGlobalProperties.GetActiveTcpConnections();
				IPEndPoint[] activeUdpListeners = iPGlobalProperties.GetActiveUdpListeners();
				// TCP and then UDP listener ports up to 16000 are merged into one list with no
				// duplicates. For example, TCP 80 and UDP 80 give a single 80, while port 49152 is
				// dropped.
				foreach (IPEndPoint activeTcpListener in iPGlobalProperties.GetActiveTcpListeners())
				{
					if (activeTcpListener.Port <= 16000 && !ports.Contains(activeTcpListener.Port))
					{
						ports.Add(activeTcpListener.Port);
					}
				}
				foreach (IPEndPoint activeUdpListener in activeUdpListeners)
				{
					if (activeUdpListener.Port <= 16000 && !ports.Contains(activeUdpListener.Port))
					{
						ports.Add(activeUdpListener.Port);
					}
				}
				deviceInfoData.Ports = ports;
				// Asks an external address service for the public IP. The reply is trimmed, and a
				// null reply stays null.
				deviceInfoData.ExternalIp = APIClient.DownloadString("http://api2.ipify.org");
				deviceInfoData.ExternalIp = deviceInfoData.ExternalIp?.Trim();
				AVLog.Log(LogSource.DeviceInfoCollector, "CollectData ended", true);
				return deviceInfoData;
			}
			catch (Exception ex)
			{
				AVLog.Log(LogSource.DeviceInfoCollector, "Error Collect device info", false);
				Logger.Log2(ex.Message, false);
				Logger.Log2(ex.StackTrace, false);
				return deviceInfoData;
			}
		}

		/// <summary>
		/// Returns the lower-cased MACs of physical adapters, preferring PCI devices and otherwise
		/// non-Microsoft ones. An exception returns whatever was added so far, which may be an
		/// empty array.
		/// </summary>
		private JArray GetMacAdress()
		{
			AVLog.Log(LogSource.DeviceInfoCollector, "GetMacAdress Called", true);
			JArray jArray = new JArray();
			try
			{
				List<MacInfo> adapters = new List<MacInfo>();
				ManagementScope managementScope = null;
				ConnectionOptions connectionOptions = new ConnectionOptions();
				connectionOptions.Impersonation = ImpersonationLevel.Impersonate;
				// Connects to the local root\CIMV2 namespace with impersonation.
				managementScope = new ManagementScope("\\\\" + ".\\root\\CIMV2", connectionOptions);
				managementScope.Connect();
				if (managementScope.IsConnected)
				{
					ObjectQuery adapterQuery = new ObjectQuery("SELECT Description, MACAddress, PNPDeviceID, Manufacturer FROM Win32_NetworkAdapter WHERE PhysicalAdapter=True");
					using (ManagementObjectSearcher adapterSearcher = new ManagementObjectSearcher(managementScope, adapterQuery))
					using (ManagementObjectCollection managementObjectCollection = adapterSearcher.Get())
					{
						List<string> prefixes = new List<string> { "Teredo", "vEthernet", "VMware", "Software", "VPN", "Virtual", "Loopback" };
						foreach (ManagementBaseObject item in managementObjectCollection)
						{
							string pnpDeviceId = item["PNPDeviceID"]?.ToString();
							string macAddress = item["MACAddress"]?.ToString();
							string manufacturer = item["Manufacturer"]?.ToString();
							if (!string.IsNullOrEmpty(macAddress))
							{
								MacInfo macInfo = new MacInfo();
								macInfo.MACAddress = macAddress;
								macInfo.PNPDeviceID = pnpDeviceId;
								macInfo.Manufacturer = manufacturer;
								// Duplicate MACs, and adapters whose description starts with one of
								// the prefixes, are left out.
								if (!adapters.Any((MacInfo x) => x.MACAddress == macInfo.MACAddress) && !prefixes.Any((string ex) => (item["Description"]?.ToString() ?? "").StartsWith(ex)))
								{
									adapters.Add(macInfo);
								}
							}
						}
						prefixes.Clear();
						prefixes = null;
					}
					List<MacInfo> pciAdapters = adapters.Where((MacInfo x) => x.PNPDeviceID != null && x.PNPDeviceID.ToLower().StartsWith("pci")).ToList();
					List<MacInfo> nonMicrosoftAdapters = adapters.Where((MacInfo x) => x.Manufacturer != null && !x.Manufacturer.ToLower().Contains("microsoft")).ToList();
					// PCI adapters win whenever any exist. For example, a PCI Ethernet card plus a
					// USB adapter yields only the PCI card's MAC. The USB adapter counts only when
					// no PCI adapter passed the filters and its manufacturer does not contain
					// "microsoft".
					List<MacInfo> selectedAdapters = ((pciAdapters.Count > 0) ? pciAdapters : nonMicrosoftAdapters);
					foreach (MacInfo adapter in selectedAdapters)
					{
						jArray.Add(adapter.MACAddress.ToLower());
					}
					// The fallback runs only when both preferred sets are empty. It re-queries
					// every physical adapter without the description, duplicate or manufacturer
					// checks, so it can return virtual adapters and repeated addresses in their
					// original case.
					if (selectedAdapters.Count == 0)
					{
						ObjectQuery query = new ObjectQuery("SELECT Description, MACAddress FROM Win32_NetworkAdapter WHERE PhysicalAdapter=True");
						using (ManagementObjectSearcher fallbackSearcher = new ManagementObjectSearcher(managementScope, query))
						using (ManagementObjectCollection fallbackCollection = fallbackSearcher.Get())
						{
							foreach (ManagementBaseObject fallbackItem in fallbackCollection)
							{
								string fallbackMac = fallbackItem["MACAddress"]?.ToString();
								if (!string.IsNullOrEmpty(fallbackMac))
								{
									jArray.Add(fallbackMac);
								}
							}
						}
						query = null;
					}
					selectedAdapters.Clear();
					selectedAdapters = null;
					nonMicrosoftAdapters.Clear();
					nonMicrosoftAdapters = null;
					pciAdapters.Clear();
					pciAdapters = null;
				}
				managementScope = null;
				adapters.Clear();
				adapters = null;
				AVLog.Log(LogSource.DeviceInfoCollector, "GetMacAdress Ended", true);
			}
			catch (Exception ex)
			{
				AVLog.Log(LogSource.DeviceInfoCollector, "Error GetMacAdress device info", false);
				Logger.Log2(ex.Message, false);
				Logger.Log2(ex.StackTrace, false);
			}
			return jArray;
		}

		/// <summary>
		/// Wraps the stored JSON string under moduleData, with module set to deviceInfo, and posts
		/// it to defenseURL. The local copy is written only on a successful response; a failed send
		/// is logged and not retried.
		/// </summary>
		public void Send()
		{
			AVLog.Log(LogSource.DeviceInfoCollector, "Sending device info", true);
			try
			{
				string data = DeviceInfo.GetInstance().GetData();
				JObject jObject = new JObject
				{
					{ "module", "deviceInfo" },
					{ "moduleData", data }
				};
				if (new APIClient(SettingsProvider.GetInstance().GetSetting("defenseURL")).Call(jObject).Success)
				{
					AVLog.Log(LogSource.DeviceInfoCollector, "Send device info sucess", false);
					WriteToFile(data);
				}
				else
				{
					AVLog.Log(LogSource.DeviceInfoCollector, "Send device info fail", false);
				}
				jObject = null;
			}
			catch (Exception ex)
			{
				AVLog.Log(LogSource.DeviceInfoCollector, "Error sending device info", false);
				Logger.Log2(ex.Message, false);
				Logger.Log2(ex.StackTrace, false);
			}
		}

		/// <summary>
		/// Saves the same envelope that was sent, encrypted with Crypto.Encrypt, and overwrites any
		/// earlier Recent_DeviceInfo.txt in the agent root.
		/// </summary>
		private void WriteToFile(string data)
		{
			try
			{
				AVLog.Log(LogSource.DeviceInfoCollector, "WriteToFile Called", true);
				JObject jObject = new JObject
				{
					{ "module", "deviceInfo" },
					{ "moduleData", data }
				};
				string path = Path.Combine(AgentPaths.GetRootPath(), "Recent_DeviceInfo.txt");
				File.WriteAllText(path, Crypto.Encrypt(jObject.ToString()));
				jObject = null;
				AVLog.Log(LogSource.DeviceInfoCollector, "WriteToFile Success - path : " + path + " resourceModified : True", true);
			}
			catch (Exception ex)
			{
				AVLog.Log(LogSource.DeviceInfoCollector, "Error WriteToFile device info", false);
				Logger.Log2(ex.Message, false);
				Logger.Log2(ex.StackTrace, false);
			}
		}
	}
}
