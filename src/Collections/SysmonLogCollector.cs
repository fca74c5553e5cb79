/*
 * Runs a background pass that, when a boolean setting enables it, fetches configuration items for
 * this device from an API and, for each item, installs, reinstalls, reconfigures or starts a
 * service-backed executable, then hands a JSON request file to a separate tool process.
 * LoadSettings compares the wanted executable name, folder, driver name and service option with a
 * JSON state file from the last install. DetermineActions turns that comparison and live service
 * status into three flags, which ApplyConfiguration acts on. Because serviceExePath, exeFilePath
 * and the flags are rewritten per item, each loop pass must run FindServiceExecutable, then
 * DetermineActions, then ApplyConfiguration.
 */
using AgentStorage;
using SelbeRia;
using JsonTools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProcessActions;
using StringChecks;
using StringDecoder;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace SelbeRia.Collections
{
    public class SysmonLogCollector
    {
        /// <summary>
        /// Background thread started by Collect; it runs ThreadCollection once and is not joined
        /// anywhere here.
        /// </summary>
        private Thread task;

        /// <summary>
        /// Wanted executable name from settings, or a fixed default; hashed by LoadSettings and
        /// written into the state file by SaveInstallState.
        /// </summary>
        private string exeName;

        private string installFolder;

        private string driverName;

        private string serviceOption;

        /// <summary>
        /// Executable name recorded by the last install. It stays null when there is no state file,
        /// and DetermineActions treats null as nothing installed.
        /// </summary>
        private string installedExeName;

        private string installedFolder;

        private string installedDriverName;

        private string installedServiceOption;

        /// <summary>
        /// Temp subfolder holding the install state file; Uninstall deletes it recursively, which
        /// also removes that state.
        /// </summary>
        private string workFolder;

        private string configFilePath;

        /// <summary>
        /// Install path built from installFolder and exeName, replaced per item by a service
        /// executable path when one is found on the machine.
        /// </summary>
        private string exeFilePath;

        private string stateFilePath;

        /// <summary>
        /// Set true when the current settings hash differs from the saved one; no shown code sets
        /// it back to false.
        /// </summary>
        private bool settingsChanged;

        /// <summary>
        /// Executable path of a matching service found on the machine for the current item, or
        /// null; it selects which branch DetermineActions and ApplyConfiguration take.
        /// </summary>
        private string serviceExePath;

        /// <summary>
        /// Set by DetermineActions, read by ApplyConfiguration; at most one of the three flags is
        /// true after DetermineActions returns normally.
        /// </summary>
        private bool needsInstall;

        private bool needsReinstall;

        private bool needsConfigUpdate;

        private bool isRun;

        public SysmonLogCollector()
        {
            // The work folder and the state file inside it live under the agent's temp path, so
            // they are separate from the install folder.
            workFolder = Path.Combine(AgentPaths.GetTempPath(), StringTable.Get(417450305 ^ 417430697));
            string runFlagPath = Path.Combine(AgentPaths.GetRootPath(), StringTable.Get(-1747479013 ^ -1747471095));
            // True only when the flag file exists and its trimmed, lower-cased text equals a fixed
            // string; a missing file gives false without reading.
            isRun = File.Exists(runFlagPath) && File.ReadAllText(runFlagPath).Trim().ToLower() == StringTable.Get(-1292155333 ^ -1292147437);
            Console.WriteLine(StringTable.Get(721874764 ^ 721836358));
        }

        public void Collect()
        {
            // Returns at once; the pass runs on its own thread and, as a background thread, does
            // not keep the process alive on exit.
            task = new Thread(new ThreadStart(ThreadCollection));
            task.Name = StringTable.Get(64742021 ^ 64705729);
            task.IsBackground = true;
            task.Start();
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-796964603 ^ -796917893), false);
            try
            {
                // Must run first: it fills installedExeName, stateFilePath, configFilePath and
                // settingsChanged, which both the disabled branch and DetermineActions read.
                LoadSettings();
                bool enabled;
                // A missing or unparsable setting counts as disabled, the same as an explicit
                // false.
                if (!bool.TryParse(SettingsProvider.GetInstance().GetSetting(StringTable.Get(1303733069 >> 6 ^ 20341585)), out enabled) || !enabled)
                {
                    AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(~342308785 ^ -342327468), false);
                    // Removal is tried only when the last install recorded an executable name;
                    // with no state file there is nothing known to remove.
                    if (!string.IsNullOrEmpty(installedExeName) && !string.IsNullOrEmpty(workFolder))
                    {
                        Uninstall(installedExeName, workFolder);
                    }

                    Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.SysmonLog);
                    return;
                }

                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(706507885 ^ 706497241), true);
                string deviceGuid = SettingsProvider.GetInstance().GetDeviceGuid();
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(1107066158 ^ 1107051062) + deviceGuid + StringTable.Get(-2146934484 ^ -2146929390), false);
                // An empty or null device id stops the pass before any API call, because the
                // request is keyed on it.
                if (string.IsNullOrEmpty(deviceGuid))
                {
                    AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(unchecked(-690193828 + 1462924934) ^ 772722572), false);
                    Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.SysmonLog);
                    return;
                }

                JArray configurations = RequestConfigurations(deviceGuid);
                // Null covers a failed call, a blank response, a non-array body and an exception
                // inside RequestConfigurations; all end the pass the same way.
                if (configurations == null || configurations.Count == 0)
                {
                    AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(unchecked(1104229673 + 491350251) ^ 1595595166), false);
                    Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.SysmonLog);
                    return;
                }

                AVLog.Log(LogSource.SysmonLogCollector, string.Format(StringTable.Get(unchecked(-(1259243507)) ^ -1259259325), configurations.Count), false);
                string downloadFolder = Path.Combine(AgentPaths.GetTempPath(), StringTable.Get(1749689729 ^ 1749720337));
                // The download folder is removed with its contents before any item is processed,
                // so files from an earlier pass are not reused.
                if (Directory.Exists(downloadFolder))
                {
                    Directory.Delete(downloadFolder, true);
                }

                foreach (JToken token in configurations)
                {
                    // Each item has its own try, so a failing item is logged and the loop goes on
                    // to the next one.
                    try
                    {
                        // Tokens that are not JSON objects are skipped without a log entry.
                        JObject item = token as JObject;
                        if (item != null)
                        {
                            string name = JsonHelper.GetString(item, StringTable.Get(unchecked(-573564538 - 1488645677) ^ -2062201187));
                            JObject configuration = JsonHelper.GetObject(item, StringTable.Get(-1178954711 ^ -1178937689));
                            if (configuration != null)
                            {
                                // Null when this item has never stored a version; the log line
                                // then shows a fixed placeholder in its place.
                                string savedVersion = ReadSavedVersion(name);
                                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(511004883 << 6 ^ -1655421842) + name + StringTable.Get(unchecked(-1836662190 - 144302825) ^ -1980995669) + (savedVersion ?? StringTable.Get(~-2054451545 ^ 2054437732)) + StringTable.Get(-534607720 ^ -534607430), true);
                                // A service found on the machine overrides the install path for
                                // this item only; an item that finds none uses the install path.
                                serviceExePath = FindServiceExecutable(configuration[StringTable.Get(unchecked(-759404689 + -1685287900) ^ 1850231679)]?.ToString());
                                if (!StringChecker.IsNullOrEmpty(serviceExePath))
                                {
                                    exeFilePath = serviceExePath;
                                }
                                else
                                {
                                    exeFilePath = Path.Combine(installFolder, exeName);
                                }

                                // Must follow the exeFilePath choice above, since DetermineActions
                                // branches on serviceExePath, which that step just set for this
                                // item.
                                DetermineActions();
                                ApplyConfiguration(configuration, name, savedVersion);
                                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(~1117084213 ^ -1117119240), true);
                                // Four fixed paths under the agent root: the tool to run, the
                                // request it reads, and two files it can write.
                                string toolPath = Path.Combine(AgentPaths.GetRootPath(), StringTable.Get(1904511305 >> 4 ^ 119015568));
                                string requestPath = Path.Combine(AgentPaths.GetRootPath(), StringTable.Get(~157278241 ^ -157243734));
                                string outputPath = Path.Combine(AgentPaths.GetRootPath(), StringTable.Get(707735211 ^ 707762047));
                                string resultPath = Path.Combine(AgentPaths.GetRootPath(), StringTable.Get(646008213 ^ 646051749));
                                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-796964603 ^ -796980897) + toolPath, true);
                                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(unchecked(-(-997395160)) ^ 997416848) + requestPath, true);
                                ProcessStartInfo toolStart = new ProcessStartInfo(toolPath);
                                // The request, output and result files are deleted before the run,
                                // so a result left by an earlier pass is not logged as this one's.
                                if (File.Exists(requestPath))
                                {
                                    File.Delete(requestPath);
                                }

                                if (File.Exists(outputPath))
                                {
                                    File.Delete(outputPath);
                                }

                                if (File.Exists(resultPath))
                                {
                                    File.Delete(resultPath);
                                }

                                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(unchecked(-(-1300058681)) ^ 1300042067) + outputPath, true);
                                // The request carries the output and result paths, one setting,
                                // one value taken from the item's configuration and a true flag;
                                // it is written on a single line.
                                JObject request = new JObject();
                                request.Add(StringTable.Get(-565927775 ^ -565910933), StringTable.Get(1311207328 ^ 1443226812 ^ 404894106));
                                request.Add(StringTable.Get(unchecked(-(1259243507)) ^ -1259259161), outputPath);
                                request.Add(StringTable.Get(-1292155333 ^ -1292168231), SettingsProvider.GetInstance().GetSetting(StringTable.Get(~1117084213 ^ -1117084446)));
                                request.Add(StringTable.Get(unchecked(-(-997395160)) ^ 997437536), configuration[StringTable.Get(unchecked(1104229673 + 491350251) ^ 1595595954)]);
                                request.Add(StringTable.Get(-1503538084 ^ -1503553726), resultPath);
                                request.Add(StringTable.Get(-1221940345 ^ -1221924735), true);
                                File.WriteAllText(requestPath, request.ToString(Formatting.None));
                                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(796261778 ^ 796215138), true);
                                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(1303733069 >> 6 ^ 20353413), true);
                                // The request path is placed between two fixed strings to form the
                                // tool's argument line.
                                toolStart.Arguments = StringTable.Get(-1849559240 ^ -1849559526) + requestPath + StringTable.Get(~157278241 ^ -157278468);
                                toolStart.UseShellExecute = false;
                                toolStart.CreateNoWindow = true;
                                // Called with the tool and request paths just before a new tool
                                // process is started.
                                ProcessHelper.KillMatchingProcesses(toolPath, requestPath);
                                Process tool = Process.Start(toolStart);
                                // Blocks this collection thread with no timeout until the tool
                                // exits.
                                tool.WaitForExit();
                                tool.Dispose();
                                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(~1117084213 ^ -1117065368), false);
                                // The result file is only read to be logged, and only when the
                                // tool created it.
                                if (File.Exists(resultPath))
                                {
                                    string result = File.ReadAllText(resultPath);
                                    AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-656526695 ^ -656513973), true);
                                    AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-134785797 ^ -134806547) + result, true);
                                }
                            }
                            else
                            {
                                // An item without a configuration object is turned into an
                                // exception so the per-item catch logs it with the item's name.
                                throw new Exception(StringTable.Get(-482976454 ^ -482941436) + name + StringTable.Get(-1891905531 ^ -1891905241));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-2146934484 ^ -2146903414), false);
                        AVLog.Log(LogSource.SysmonLogCollector, ex.Message ?? "", false);
                        AVLog.Log(LogSource.SysmonLogCollector, ex.StackTrace ?? "", false);
                    }
                }

                // Clearing the array drops the parsed items once every one has been handled.
                configurations.Clear();
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-item try, such as the download folder deletion;
                // the scheduler is still told below.
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-565927775 ^ -565961539), false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.StackTrace ?? "", false);
            }

            // The early returns above make this same call before they leave.
            Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.SysmonLog);
            AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(unchecked(-(302616796)) ^ -302591158), false);
        }

        /// <summary>
        /// Sends one API request with five fields, among them the device id and machine name, and
        /// parses the reply as a JSON array. Returns null when the call fails, the result is blank
        /// or whitespace, the body is not an array, or anything throws.
        /// </summary>
        private JArray RequestConfigurations(string deviceGuid)
        {
            JArray configurations = null;
            try
            {
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-58227525 ^ -738204096 ^ 796450365), true);
                // The API client is built from a setting value, read fresh on each call.
                APIClient client = new APIClient(SettingsProvider.GetInstance().GetSetting(StringTable.Get(-580024575 ^ -1287755143 ^ 1850993744)));
                JObject request = new JObject
                {
                    { StringTable.Get(unchecked(1933824233 + -1857714145) ^ 76111648), StringTable.Get(721874764 ^ 721858054) },
                    { StringTable.Get(1904511305 >> 4 ^ 119067410), deviceGuid },
                    { StringTable.Get(-811078420 << 6 ^ -369413210), Environment.MachineName },
                    { StringTable.Get(1579189969 ^ 1579206565), StringTable.Get(368449086 ^ 368464238) },
                    { StringTable.Get(728159016 ^ 728142508), StringTable.Get(~157278241 ^ -157244700) }
                };
                ApiResult response = client.Call(request);
                if (response.Success && !string.IsNullOrWhiteSpace(response.Result))
                {
                    try
                    {
                        // A parse failure is swallowed here, leaving configurations null without
                        // its own log entry.
                        configurations = JArray.Parse(response.Result);
                    }
                    catch
                    {
                    }
                }

                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(511004883 << 6 ^ -1655404118), false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-1198005159 << 6 ^ 637119394), false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.StackTrace ?? "", false);
            }

            return configurations;
        }

        /// <summary>
        /// Reads the version last stored for an item from a file named after the item plus a fixed
        /// suffix. Returns null when the file is missing. The text is returned untrimmed, and
        /// ApplyConfiguration compares it exactly, so stray whitespace in the file counts as a
        /// different version.
        /// </summary>
        private string ReadSavedVersion(string name)
        {
            string version = null;
            string versionPath = Path.Combine(AgentPaths.GetTempPath(), StringTable.Get(-1891905531 ^ -1891932691), name + StringTable.Get(unchecked(-(-1090615167)) ^ 1090636095));
            if (File.Exists(versionPath))
            {
                version = File.ReadAllText(versionPath);
            }

            return version;
        }

        /// <summary>
        /// Creates the version folder when needed and overwrites the item's version file;
        /// ReadSavedVersion reads the same path on later passes.
        /// </summary>
        private void SaveVersion(string name, string version)
        {
            if (!Directory.Exists(Path.Combine(AgentPaths.GetTempPath(), StringTable.Get(1215391707 >> 1 ^ 607651333))))
            {
                Directory.CreateDirectory(Path.Combine(AgentPaths.GetTempPath(), StringTable.Get(unchecked(-(302616796)) ^ -302589236)));
            }

            File.WriteAllText(Path.Combine(AgentPaths.GetTempPath(), StringTable.Get(-1728931499 << 5 ^ 508796744), name + StringTable.Get(-1948837455 ^ -1948801039)), version);
        }

        /// <summary>
        /// Returns the parsed object, or null when the file is missing; a read or parse failure is
        /// logged and also gives null.
        /// </summary>
        private JObject ReadJsonFile(string path)
        {
            JObject content = null;
            try
            {
                if (File.Exists(path))
                {
                    content = JObject.Parse(File.ReadAllText(path));
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-1099995521 ^ -1099966431), false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.StackTrace ?? "", false);
            }

            return content;
        }

        /// <summary>
        /// Records the current wanted values so the next LoadSettings derives the same hash from
        /// the state file and does not flag a change. ApplyConfiguration calls it only right after
        /// InstallService.
        /// </summary>
        private void SaveInstallState(string path)
        {
            try
            {
                JObject state = new JObject();
                state[StringTable.Get(-945412407 ^ 1993817403 ^ -1317952176)] = exeName;
                state[StringTable.Get(unchecked(-1836662190 - 144302825) ^ -1980997215)] = installFolder;
                state[StringTable.Get(544474608 ^ 544520986)] = driverName;
                state[StringTable.Get(-1378160340 ^ -1378202054)] = serviceOption;
                // Creates the state file's folder first, since the work folder may have been
                // deleted by Uninstall.
                new FileInfo(path).Directory.Create();
                File.WriteAllText(path, state.ToString(Formatting.Indented));
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(unchecked(-(-997395160)) ^ 997438856), false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Resolves the four install settings, builds the state, config and executable paths, and
        /// decides whether settings changed since the last install by comparing two hashes.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(~1048023780 ^ -1047997801), true);
                stateFilePath = Path.Combine(workFolder, StringTable.Get(1942780531 ^ 1942799755));
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(706507885 ^ 706524239) + stateFilePath + StringTable.Get(796261778 ^ 796256684), true);
                // Each of the four settings falls back to a fixed default when the provider
                // returns null; an empty string is kept as is.
                exeName = SettingsProvider.GetInstance().GetSetting(StringTable.Get(unchecked(-573564538 - 1488645677) ^ -2062182917)) ?? StringTable.Get(1709021750 ^ 1709005500);
                // Environment variables in the folder, whether from settings or the default, are
                // expanded before use in paths.
                installFolder = SettingsProvider.GetInstance().GetSetting(StringTable.Get(~342308785 ^ -342329722)) != null ? Environment.ExpandEnvironmentVariables(SettingsProvider.GetInstance().GetSetting(StringTable.Get(283232150 ^ 283212126))) : Environment.ExpandEnvironmentVariables(StringTable.Get(unchecked(1354638050 - -1142354513) ^ -1797925473));
                driverName = SettingsProvider.GetInstance().GetSetting(StringTable.Get(728159016 ^ 728133058)) ?? StringTable.Get(-1099995521 ^ -1099979115);
                serviceOption = SettingsProvider.GetInstance().GetSetting(StringTable.Get(880365456 ^ 880406662)) ?? StringTable.Get(1579189969 ^ 1579173845);
                // XOR of four string hashes. XOR does not depend on order, so two fields that swap
                // values give the same hash; the comparison below checks only the combined number.
                int currentHash = exeName.GetHashCode() ^ installFolder.GetHashCode() ^ driverName.GetHashCode() ^ serviceOption.GetHashCode();
                // With no state file the saved hash stays -1, so any current hash other than -1
                // marks the settings as changed.
                int savedHash = -1;
                JObject state = ReadJsonFile(stateFilePath);
                if (state != null)
                {
                    // Stored values are trimmed but the current ones are not, so a setting with a
                    // trailing space hashes differently from what was saved.
                    installedExeName = state[StringTable.Get(-216534610 ^ -216576244)]?.ToString().Trim();
                    installedFolder = state[StringTable.Get(-565927775 ^ -565961111)]?.ToString().Trim();
                    installedDriverName = state[StringTable.Get(707735211 ^ 707760193)]?.ToString().Trim();
                    installedServiceOption = state[StringTable.Get(-1654605837 ^ -1654650651)]?.ToString().Trim();
                    savedHash = installedExeName.GetHashCode() ^ installedFolder.GetHashCode() ^ installedDriverName.GetHashCode() ^ installedServiceOption.GetHashCode();
                }

                if (savedHash != currentHash)
                {
                    settingsChanged = true;
                }

                // The config file always sits in the install folder under a fixed name, even when
                // a service found on the machine later supplies exeFilePath.
                configFilePath = Path.Combine(installFolder, StringTable.Get(1749689729 ^ 1749738707));
                exeFilePath = Path.Combine(installFolder, exeName);
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(1911791680 ^ 1911775530), false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-1292155333 ^ -1292138517), false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Looks for an installed service whose name matches a fixed candidate or the item-supplied
        /// one, then asks WMI for that service's record and returns one of its properties as a
        /// string. Returns null when no service matches, WMI returns nothing, or an error is
        /// logged.
        /// </summary>
        private string FindServiceExecutable(string serviceName)
        {
            string executablePath = null;
            try
            {
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-796964603 ^ -796947709), true);
                // The fixed candidate is always present; the item-supplied name is added only when
                // non-empty.
                List<string> names = new List<string> { StringTable.Get(-178732396 ^ -178782164) };
                if (!StringChecker.IsNullOrEmpty(serviceName))
                {
                    names.Add(serviceName);
                }

                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(1579189969 ^ 1579172889) + string.Join(StringTable.Get(-1083422308 ^ -1083419634), names) + StringTable.Get(unchecked(-(1259243507)) ^ -1259243217), true);
                ServiceController found = null;
                ServiceController[] services = ServiceController.GetServices();
                // The loop does not stop on a match, so when several services match, the last one
                // in the returned list wins.
                for (int i = 0; i < services.Length; i++)
                {
                    ServiceNameMatcher matcher = new ServiceNameMatcher();
                    matcher.Service = services[i];
                    if (names.Any(matcher.MatchesName))
                    {
                        found = matcher.Service;
                    }
                }

                if (found != null)
                {
                    AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(862136153 ^ 862184485) + found.ServiceName + StringTable.Get(840229656 ^ 840229434), true);
                    // The query string is built by putting the found service name between two
                    // fixed strings; only the first result is read.
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(StringTable.Get(2035244457 ^ 2035259831) + found.ServiceName + StringTable.Get(1680846385 ^ 1680843609)))
                    {
                        ManagementObject service = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
                        if (service != null)
                        {
                            executablePath = service[StringTable.Get(-482976454 ^ -482960962)].ToString();
                        }
                    }
                }

                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(1999349202 ^ 1999331658) + executablePath + StringTable.Get(unchecked(-179896351 + -537565794) ^ -717462435), false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-2033516514 ^ -2033466074), false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.StackTrace ?? "", false);
            }

            return executablePath;
        }

        /// <summary>
        /// Reports whether any service's name equals the file name without extension, compared
        /// case-insensitively; for example "drv.sys" matches a service named "DRV". The query runs
        /// only for the matcher's side effect on Matched.
        /// </summary>
        private bool ServiceExists(string fileName)
        {
            ExactServiceMatcher matcher = new ExactServiceMatcher();
            matcher.ServiceFile = fileName;
            matcher.Matched = false;
            try
            {
                // FirstOrDefault stops at the first service the matcher accepts, leaving Matched
                // true; when none match, Matched holds the last false, or the initial false for an
                // empty list.
                ServiceController.GetServices().ToList().Where(matcher.MatchesService).FirstOrDefault();
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(unchecked(2144607623 + 1002698059) ^ -1147611324), false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.StackTrace ?? "", false);
            }

            return matcher.Matched;
        }

        /// <summary>
        /// True only when a service named like the file without its extension is found and its
        /// status is exactly Running; StartPending or Paused count as false.
        /// </summary>
        private bool IsServiceRunning(string fileName)
        {
            RunningServiceMatcher matcher = new RunningServiceMatcher();
            matcher.ServiceFileName = fileName;
            matcher.IsRunning = false;
            try
            {
                ServiceController service = ServiceController.GetServices().ToList().Where(matcher.MatchesFileName).FirstOrDefault();
                // The matcher's field served as the match result during the search, so it is reset
                // here and set again only from the service status.
                matcher.IsRunning = false;
                if (service != null && service.Status == ServiceControllerStatus.Running)
                {
                    matcher.IsRunning = true;
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(~1048023780 ^ -1048008501), false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.StackTrace ?? "", false);
            }

            return matcher.IsRunning;
        }

        /// <summary>
        /// Starts the service named like the executable file without extension, only if it exists
        /// and is not already running.
        /// </summary>
        private void StartService(string executablePath)
        {
            ServiceStartMatcher matcher = new ServiceStartMatcher();
            matcher.ServiceExecutable = executablePath;
            try
            {
                ServiceController service = ServiceController.GetServices().ToList().Where(matcher.MatchesStartTarget).FirstOrDefault();
                if (service != null && service.Status != ServiceControllerStatus.Running)
                {
                    try
                    {
                        service.Start();
                        // Waits up to 10 seconds; a timeout or start failure is caught by the
                        // inner handler and logged, so the caller continues.
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10d));
                    }
                    catch (Exception ex)
                    {
                        AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(1107066158 ^ 1107082024), false);
                        AVLog.Log(LogSource.SysmonLogCollector, ex.Message ?? "", false);
                        AVLog.Log(LogSource.SysmonLogCollector, ex.StackTrace ?? "", false);
                    }
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-811078420 << 6 ^ -369361560), false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Copies with overwrite, creating the target folder first. The exception is rethrown so
        /// ApplyConfiguration stops before StartService and SaveVersion.
        /// </summary>
        private void CopyFile(string sourcePath, string targetPath)
        {
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(targetPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                }

                File.Copy(sourcePath, targetPath, true);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-1810106874 ^ -1810157400), false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.StackTrace ?? "", false);
                throw;
            }
        }

        /// <summary>
        /// Sets the three action flags for the current item. When a service was found on the
        /// machine, only a config update is possible, and only when it is not running. Otherwise
        /// the order is install, then reinstall, then config update; for example, an installed
        /// driver that exists with unchanged settings but is stopped gives only needsConfigUpdate.
        /// </summary>
        private void DetermineActions()
        {
            try
            {
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(1590872588 ^ 1590824162), true);
                if (!StringChecker.IsNullOrEmpty(serviceExePath))
                {
                    bool running = IsServiceRunning(serviceExePath);
                    AVLog.Log(LogSource.SysmonLogCollector, string.Format(StringTable.Get(unchecked(-(302616796)) ^ -302602058), serviceExePath, running), true);
                    // All flags are cleared per item so values from the previous item do not carry
                    // over.
                    needsInstall = false;
                    needsReinstall = false;
                    needsConfigUpdate = false;
                    if (!running)
                    {
                        needsConfigUpdate = true;
                    }

                    AVLog.Log(LogSource.SysmonLogCollector, string.Format(StringTable.Get(1215391707 >> 1 ^ 607681495), needsConfigUpdate), false);
                }
                else
                {
                    // With no recorded driver name both checks are skipped as false, which leads
                    // to needsInstall below.
                    bool running = !StringChecker.IsNullOrEmpty(installedDriverName) ? IsServiceRunning(installedDriverName) : false;
                    bool exists = !StringChecker.IsNullOrEmpty(installedDriverName) ? ServiceExists(installedDriverName) : false;
                    AVLog.Log(LogSource.SysmonLogCollector, string.Format(StringTable.Get(1443549159 ^ 1443497823), installedDriverName, running), true);
                    AVLog.Log(LogSource.SysmonLogCollector, string.Format(StringTable.Get(~-53183027 ^ 53169014), installedDriverName, exists), true);
                    needsInstall = false;
                    needsReinstall = false;
                    needsConfigUpdate = false;
                    // A missing state file or a driver service that no longer exists both force a
                    // fresh install, even when settings also changed.
                    if (installedExeName == null || !exists)
                    {
                        needsInstall = true;
                    }
                    else if (settingsChanged)
                    {
                        needsReinstall = true;
                    }
                    else if (!running)
                    {
                        needsConfigUpdate = true;
                    }

                    AVLog.Log(LogSource.SysmonLogCollector, string.Format(StringTable.Get(-1810106874 ^ -1810153508), needsInstall), false);
                    AVLog.Log(LogSource.SysmonLogCollector, string.Format(StringTable.Get(-1099995521 ^ -1099977689), needsReinstall), false);
                    AVLog.Log(LogSource.SysmonLogCollector, string.Format(StringTable.Get(unchecked(-1745008066 - -1536930759) ^ -208128449), needsConfigUpdate), false);
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(1215391707 >> 1 ^ 607680825), false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Acts on the flags from DetermineActions plus a version check. For example, item version
        /// "3" against saved "2" sets versionChanged; a missing item version never does, and a null
        /// saved version against "3" does. When nothing applies, no file is written and the version
        /// is not saved.
        /// </summary>
        private void ApplyConfiguration(JObject configuration, string name, string savedVersion)
        {
            try
            {
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-1239497180 ^ -1239544570), false);
                string version = configuration[StringTable.Get(1911791680 ^ 1911778280)]?.ToString();
                bool versionChanged = version != null ? !version.Equals(savedVersion) : false;
                if (needsInstall || needsReinstall || needsConfigUpdate || versionChanged)
                {
                    // WriteConfigFile rethrows, so a failed write skips everything below,
                    // including SaveVersion, and the next pass tries again.
                    WriteConfigFile(configFilePath, JsonHelper.GetString(configuration, StringTable.Get(1849127405 ^ 1849145943)));
                    AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-1013145453 ^ -1013159049) + configFilePath + StringTable.Get(~-538513157 ^ 538512934), true);
                    if (!StringChecker.IsNullOrEmpty(serviceExePath))
                    {
                        AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(unchecked(1933824233 + -1857714145) ^ 76125512) + serviceExePath + StringTable.Get(-1766271140 ^ -1766271362), true);
                        // In the found-service branch only config update or version change lead to
                        // an update, because DetermineActions never sets the install flags there.
                        if (File.Exists(exeFilePath) && File.Exists(configFilePath) && (needsConfigUpdate || versionChanged))
                        {
                            AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-394703474 ^ -394690240), true);
                            UpdateConfiguration(exeFilePath, configFilePath);
                            AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-1577364323 ^ -1577346641), true);
                        }
                    }
                    else
                    {
                        // The executable is copied from the agent root on every run of this
                        // branch, before the flag is even checked.
                        CopyFile(Path.Combine(AgentPaths.GetRootPath(), StringTable.Get(-482976454 ^ -482963286)), exeFilePath);
                        AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-1503538084 ^ -1503585860) + exeFilePath + StringTable.Get(-1947352511 ^ -1947352221), true);
                        // No action runs unless both the executable and the config file are
                        // present after the copy and write.
                        if (File.Exists(exeFilePath) && File.Exists(configFilePath))
                        {
                            if (needsInstall)
                            {
                                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(~-819772011 ^ 819754040), true);
                                InstallService(exeFilePath, configFilePath, exeName, serviceOption);
                                SaveInstallState(stateFilePath);
                                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-284417047 << 3 ^ 2019676670), true);
                            }
                            else if (needsReinstall)
                            {
                                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(unchecked(-(302616796)) ^ -302604240), true);
                                // Reinstall removes the previously recorded executable and work
                                // folder first, then installs with the current values and records
                                // them.
                                Uninstall(installedExeName, workFolder);
                                InstallService(exeFilePath, configFilePath, exeName, serviceOption);
                                SaveInstallState(stateFilePath);
                                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-580024575 ^ -1287755143 ^ 1850941964), true);
                            }
                            else if (needsConfigUpdate)
                            {
                                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(~342308785 ^ -342358912), true);
                                UpdateConfiguration(exeFilePath, configFilePath);
                                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-1591819753 >> 2 ^ -397967945), true);
                            }
                            else if (versionChanged)
                            {
                                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(2051837751 ^ 2051817703), true);
                                UpdateConfiguration(exeFilePath, configFilePath);
                                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(~-819772011 ^ 819751508), true);
                            }

                            AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-313419337 ^ -313439983), false);
                        }
                    }

                    // Runs in both branches whenever any flag or version change applied, even when
                    // the file checks above skipped every action.
                    StartService(exeFilePath);
                    // Saving the version last means an exception from the copy or config write
                    // leaves the old version on disk, so the item is handled again next pass.
                    SaveVersion(name, version);
                    AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(707735211 ^ 707788689), false);
                }
                else
                {
                    AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-1178954711 ^ -1178974827), false);
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-58227525 ^ -738204096 ^ 796438697), false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Runs the executable with arguments built around the config path, echoes its output to
        /// the console, waits for exit, then applies the service start option. Does nothing when
        /// the executable file is missing.
        /// </summary>
        private void InstallService(string executablePath, string configPath, string serviceExe, string option)
        {
            try
            {
                if (File.Exists(executablePath))
                {
                    // The executable path is placed between two fixed strings to form the file
                    // name to start.
                    ProcessStartInfo startInfo = new ProcessStartInfo(StringTable.Get(-945412407 ^ 1993817403 ^ -1317987632) + executablePath + StringTable.Get(-1178954711 ^ -1178954485));
                    startInfo.Arguments = StringTable.Get(1590872588 ^ 1590827160) + configPath + StringTable.Get(707735211 ^ 707735433);
                    startInfo.CreateNoWindow = true;
                    startInfo.UseShellExecute = false;
                    startInfo.RedirectStandardOutput = true;
                    StringBuilder output = new StringBuilder();
                    Process process = Process.Start(startInfo);
                    // Output is read to the end before WaitForExit, which avoids the child
                    // blocking on a full redirected output buffer.
                    while (!process.StandardOutput.EndOfStream)
                    {
                        string line = process.StandardOutput.ReadLine();
                        output.AppendLine(line);
                        Console.WriteLine(line);
                    }

                    process.WaitForExit();
                    // Runs after the install process exits, since the service it configures is
                    // created by that install.
                    ConfigureService(serviceExe, option);
                    process.Dispose();
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(381731371 ^ 381685907), false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// When an option is set, derives a service name from the executable name and runs a fixed
        /// external program with arguments that combine that name and the option, waiting for it to
        /// finish. An empty option only logs.
        /// </summary>
        private void ConfigureService(string serviceExe, string option)
        {
            try
            {
                if (!StringChecker.IsNullOrEmpty(option))
                {
                    // The name is lower-cased and a fixed substring is removed from it.
                    string serviceName = serviceExe?.ToLower()?.Replace(StringTable.Get(1911791680 ^ 1911780010), "");
                    ProcessStartInfo startInfo = new ProcessStartInfo(StringTable.Get(-2030753020 ^ -2030700046));
                    startInfo.Arguments = StringTable.Get(-1747479013 ^ -1747499747) + serviceName + StringTable.Get(-58227525 ^ -738204096 ^ 796439011) + option + StringTable.Get(~1048023780 ^ -1048024007);
                    startInfo.CreateNoWindow = true;
                    startInfo.UseShellExecute = false;
                    Process process = Process.Start(startInfo);
                    process.WaitForExit();
                    process.Dispose();
                    AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(1203087423 ^ 1203075845) + option + StringTable.Get(~1117084213 ^ -1117083486), true);
                }
                else
                {
                    AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(1911791680 ^ 1911780318), false);
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-945412407 ^ 1993817403 ^ -1317941250), false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Looks for the recorded executable under the Windows folder, runs it with fixed
        /// arguments, waits, then deletes that file and the given folder with its contents. If the
        /// file is absent, nothing is run and the folder is kept.
        /// </summary>
        private void Uninstall(string installedExe, string folder)
        {
            try
            {
                string installedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), installedExe);
                installedPath = Environment.ExpandEnvironmentVariables(installedPath);
                if (File.Exists(installedPath))
                {
                    Process process = Process.Start(new ProcessStartInfo(StringTable.Get(1680846385 ^ 1680846611) + installedPath + StringTable.Get(unchecked(-211095763 + 1420561370) ^ 1209465381)) { Arguments = StringTable.Get(~1117084213 ^ -1117097594), CreateNoWindow = true, UseShellExecute = false });
                    process.WaitForExit();
                    File.Delete(installedPath);
                    // Deleting the work folder removes the install state file, so the next
                    // LoadSettings finds no state and DetermineActions chooses a fresh install.
                    Directory.Delete(folder, true);
                    process.Dispose();
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-1981345032 ^ 203940931 ^ -2051005733), false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Creates the target folder if missing, then replaces the file with the given content.
        /// Null or empty content leaves any existing file untouched; errors are logged and rethrown
        /// to the caller.
        /// </summary>
        private void WriteConfigFile(string path, string content)
        {
            try
            {
                FileInfo file = new FileInfo(path);
                if (!Directory.Exists(file.Directory.FullName))
                {
                    file.Directory.Create();
                }

                if (!string.IsNullOrEmpty(content))
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }

                    File.WriteAllText(path, content);
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-945412407 ^ 1993817403 ^ -1317941406), false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.StackTrace ?? "", false);
                throw;
            }
        }

        /// <summary>
        /// Looks under the Windows folder for a file with the same name as the executable and, if
        /// found, runs it with arguments built around the config path, echoing its output. Does
        /// nothing when that file is absent.
        /// </summary>
        private void UpdateConfiguration(string executablePath, string configPath)
        {
            try
            {
                string installedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), Path.GetFileName(executablePath));
                installedPath = Environment.ExpandEnvironmentVariables(installedPath);
                if (File.Exists(installedPath))
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo(StringTable.Get(unchecked(-(-1300058681)) ^ 1300058907) + installedPath + StringTable.Get(-289573425 ^ 243252563 ^ -524105282));
                    startInfo.Arguments = StringTable.Get(112767326 >> 1 ^ 56396923) + configPath + StringTable.Get(-1766271140 ^ -1766271362);
                    startInfo.CreateNoWindow = true;
                    startInfo.UseShellExecute = false;
                    startInfo.RedirectStandardOutput = true;
                    StringBuilder output = new StringBuilder();
                    Process process = Process.Start(startInfo);
                    // Output is drained before waiting for exit, as in InstallService, so a full
                    // output buffer cannot stall the child.
                    while (!process.StandardOutput.EndOfStream)
                    {
                        string line = process.StandardOutput.ReadLine();
                        output.AppendLine(line);
                        Console.WriteLine(line);
                    }

                    process.WaitForExit();
                    process.Dispose();
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(unchecked(-211095763 + 1420561370) ^ 1209413607), false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, ex.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Holds one service at a time for FindServiceExecutable's candidate-name test.
        /// </summary>
        private sealed class ServiceNameMatcher
        {
            public ServiceController Service;

            internal bool MatchesName(string name)
            {
                // Case-insensitive: candidate "abc" matches services "ABC" and "abcXyz" but not
                // "xabc".
                return name.ToLower().Equals(Service.ServiceName.ToLower()) || Service.ServiceName.ToLower().StartsWith(name.ToLower());
            }
        }

        /// <summary>
        /// Records in Matched the result of the most recent comparison; ServiceExists returns that
        /// field after its query.
        /// </summary>
        private sealed class ExactServiceMatcher
        {
            public bool Matched;

            public string ServiceFile;

            internal bool MatchesService(ServiceController service)
            {
                try
                {
                    // Compares the service name with the file name without extension, ignoring
                    // case; a failure is logged and Matched keeps its previous value.
                    Matched = service.ServiceName.ToLower() == Path.GetFileNameWithoutExtension(ServiceFile).ToLower();
                }
                catch (Exception ex)
                {
                    AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(unchecked(-1745008066 - -1536930759) ^ -208134797), false);
                    AVLog.Log(LogSource.SysmonLogCollector, ex.Message ?? "", false);
                    AVLog.Log(LogSource.SysmonLogCollector, ex.StackTrace ?? "", false);
                }

                return Matched;
            }
        }

        /// <summary>
        /// Used by IsServiceRunning to find the service; the IsRunning field holds whether the name
        /// matched, not the service status.
        /// </summary>
        private sealed class RunningServiceMatcher
        {
            public bool IsRunning;

            public string ServiceFileName;

            internal bool MatchesFileName(ServiceController service)
            {
                try
                {
                    // A match here only means the names agree; IsServiceRunning resets the field
                    // and sets it from the service's status.
                    IsRunning = service.ServiceName.ToLower() == Path.GetFileNameWithoutExtension(ServiceFileName).ToLower();
                }
                catch (Exception ex)
                {
                    AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(1709021750 ^ 1709013498), false);
                    AVLog.Log(LogSource.SysmonLogCollector, ex.Message ?? "", false);
                    AVLog.Log(LogSource.SysmonLogCollector, ex.StackTrace ?? "", false);
                }

                return IsRunning;
            }
        }

        /// <summary>
        /// Used by StartService; it keeps no state between calls, unlike the two matchers above.
        /// </summary>
        private sealed class ServiceStartMatcher
        {
            public string ServiceExecutable;

            internal bool MatchesStartTarget(ServiceController service)
            {
                bool matches = false;
                try
                {
                    // A null or failing path comparison is logged and treated as no match.
                    matches = service.ServiceName.ToLower() == Path.GetFileNameWithoutExtension(ServiceExecutable).ToLower();
                }
                catch (Exception ex)
                {
                    AVLog.Log(LogSource.SysmonLogCollector, StringTable.Get(-534607720 ^ -534614906), false);
                    AVLog.Log(LogSource.SysmonLogCollector, ex.Message ?? "", false);
                    AVLog.Log(LogSource.SysmonLogCollector, ex.StackTrace ?? "", false);
                }

                return matches;
            }
        }
    }
}
