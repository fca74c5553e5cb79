/*
 * Lazily creates one SettingsProvider that loads encrypted JSON settings from Defaults.dat in the
 * agent root and serves values by key. The static constructor sets the config path before
 * GetInstance can build the instance. LoadConfig keeps defenseURL in step with a plain-text
 * agent_params file. GetDeviceGuid reads guiId from the settings and falls back to the encrypted
 * Info.dat.
 */
using System;
using System.IO;
using AgentStorage;
using Newtonsoft.Json.Linq;

namespace SelbeRia
{
	public class SettingsProvider
	{
		private static SettingsProvider instance;

		private static JObject sett;

		private static string CONFIG_PATH;

		private SettingsProvider()
		{
			LoadConfig();
		}

		/// <summary>
		/// The first call creates the instance and so loads the config; later calls reuse it.
		/// </summary>
		public static SettingsProvider GetInstance()
		{
			if (instance == null)
			{
				instance = new SettingsProvider();
			}
			return instance;
		}

		public string GetSetting(string name)
		{
			// Returns null for a missing key. If LoadConfig failed before parsing, sett is null
			// and the lookup throws NullReferenceException.
			return sett[name]?.ToString();
		}

		public void LoadConfig()
		{
			try
			{
				// A failure while reading, decrypting or parsing leaves sett null. A failure in
				// the agent_params steps keeps the parsed settings.
				sett = JObject.Parse(Crypto.Decrypt(File.ReadAllText(CONFIG_PATH)));
				string text = Path.Combine(AgentPaths.GetRootPath(), "agent_params");
				// The address is saved to agent_params only when that file is missing and the
				// configured address is a valid URL.
				if (!File.Exists(text) && StringChecks.StringChecker.IsValidURL(sett["defenseURL"]?.ToString()))
				{
					File.WriteAllText(text, sett["defenseURL"]?.ToString());
				}
				// A configured URL that is not valid is replaced by the file contents when
				// agent_params exists.
				if (!StringChecks.StringChecker.IsValidURL(sett["defenseURL"]?.ToString()) && File.Exists(text))
				{
					sett["defenseURL"] = File.ReadAllText(text);
				}
			}
			catch (Exception ex)
			{
				AVLog.Log(LogSource.SettingsProvider, "Error loading configuration", false);
				AVLog.Log(LogSource.SettingsProvider, ex.Message ?? "", false);
				AVLog.Log(LogSource.SettingsProvider, ex.StackTrace ?? "", false);
			}
		}

		public string GetDeviceGuid()
		{
			string deviceGuid = "";
			try
			{
				deviceGuid = sett["guiId"]?.ToString();
				// A null or empty guiId falls back to decrypting Info.dat. If that file is
				// missing, the result stays null or empty, and an exception returns the value read
				// so far.
				if (string.IsNullOrEmpty(deviceGuid))
				{
					string path = Path.Combine(AgentPaths.GetRootPath(), "Info.dat");
					if (File.Exists(path))
					{
						deviceGuid = Crypto.Decrypt(File.ReadAllText(path));
					}
				}
				AVLog.Log(LogSource.SettingsProvider, "GetDeviceGuid Called - Guid : " + deviceGuid + " resourceModified : False", false);
			}
			catch (Exception ex)
			{
				AVLog.Log(LogSource.SettingsProvider, "Error GetDeviceGuid", false);
				AVLog.Log(LogSource.SettingsProvider, ex.Message ?? "", false);
				AVLog.Log(LogSource.SettingsProvider, ex.StackTrace ?? "", false);
			}
			return deviceGuid;
		}

		static SettingsProvider()
		{
			CONFIG_PATH = Path.Combine(AgentPaths.GetRootPath(), "Defaults.dat");
		}
	}
}
