/*
 * Runs a background file-analysis pass: it asks a cloud API for an array of schedule entries, and
 * for each entry that is due it launches the external analyzer executable once per listed file and
 * waits for it. Each launch gets a newly written JSON config that names its own collect, state and
 * upload paths, and any old config, upload or state file with the same name is deleted first.
 * Whether an entry is due depends on the last local run time, kept per schedule name in a JSON
 * file in the agent temp folder, and on an optional month-to-day window from the settings. The
 * worker thread reports completion to the Scheduler before it ends, and an exception in one entry
 * only skips that entry.
 */
using AgentStorage;
using JsonUtilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProcessActions;
using StringChecks;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;

namespace SelbeRia.Collections
{
    /// <summary>
    /// The only state kept between runs is the last-run record on disk, so the due checks still
    /// work after a restart.
    /// </summary>
    public class FileAnalysisCollector
    {
        private Thread _thread;
        /// <summary>
        /// JSON file that maps each schedule name to an object holding its last run time;
        /// _getLastDataForRunCheck reads it and _setLastDataForRunCheck rewrites it whole.
        /// </summary>
        private string _lastcollectionpath = null;
        private bool _debug = false;

        public FileAnalysisCollector()
        {
            _lastcollectionpath = Path.Combine(AgentPaths.GetTempPath(), "fileanalysis_lastrun.json");
            var debugpath = Path.Combine(AgentPaths.GetRootPath(), "debug.txt");
            // True only when debug.txt exists under the root path and its text, trimmed and
            // lower-cased, is exactly "true"; " TRUE " counts, "yes" does not.
            _debug = File.Exists(debugpath) && File.ReadAllText(debugpath).Trim().ToLower() == "true";

            Console.WriteLine("File Analysis Started");
        }

        public void Collect()
        {
            // Each call starts a new thread, and the field keeps only the latest one. IsBackground
            // lets the process exit without waiting for a running collection, which may be blocked
            // waiting on the analyzer.
            _thread = new Thread(new ThreadStart(_collect));
            _thread.Name = "FileAnalysisCollector";
            _thread.IsBackground = true;
            _thread.Start();
        }

        void _collect()
        {
            AVLog.Log(LogSource.FileAnalysisCollector, "FileAnalysisCollector.Collect", false);

            try
            {
                AVLog.Log(LogSource.FileAnalysisCollector, "Entered FileAnalysisCollector.Collect", true);

                // A null or empty guid ends the run before any network call.
                string deviceguid = SettingsProvider.GetInstance().GetDeviceGuid();

                AVLog.Log(LogSource.FileAnalysisCollector, "Device GUID [" + deviceguid + "]", false);

                if (String.IsNullOrEmpty(deviceguid))
                {
                    AVLog.Log(LogSource.FileAnalysisCollector, "Aborting, no device guid", false);
                    Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.FileAnalysis);
                    return;
                }

                AVLog.Log(LogSource.FileAnalysisCollector, "\tCollecting file process data", true);

                // The same setting serves as the request URL here and as upload_url in each
                // analyzer config.
                string cloudApiUrl = SettingsProvider.GetInstance().GetSetting("fileanalysis_cloud_api_url");

                JObject PackageData = new JObject();
                PackageData.Add("panel_package", "file_analysis_process");
                PackageData.Add("panel_deviceguid", deviceguid);
                PackageData.Add("panel_objecttype", "machine");
                PackageData.Add("panel_objectname", "files");

                JArray outputJson = null;

                APIClient oAPICall = new APIClient(cloudApiUrl);

                ApiResult oApiCallResults = oAPICall.Call(PackageData);
                // Only a successful call with a non-blank body is parsed. A body that is not a
                // JSON array leaves outputJson null, so a parse failure, a failed call and an
                // empty array all end the run the same way below.
                if ((oApiCallResults.Success == true) && (string.IsNullOrWhiteSpace(oApiCallResults.Result) == false))
                {
                    try
                    {
                        outputJson = JArray.Parse(oApiCallResults.Result);
                    }
                    catch (Exception lException)
                    {
                        outputJson = null;
                    }
                }

                if ((outputJson == null) || (outputJson.Count == 0))
                {
                    AVLog.Log(LogSource.FileAnalysisCollector, "Unable to get file process collect data from cloud", false);
                    Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.FileAnalysis);
                    return;
                }
                else
                {
                    AVLog.Log(LogSource.FileAnalysisCollector, string.Format("Received file process data {0}", outputJson.Count), false);
                }

                // Each array element is one schedule entry. Any exception inside an entry is
                // logged by the inner catch and the loop moves on, so one bad entry does not stop
                // the others.
                foreach (JToken jToken in outputJson)
                {
                    try
                    {
                        // Elements that are not objects, such as strings or numbers, are skipped
                        // without a log line.
                        JObject localOutputJson = jToken as JObject;
                        if (localOutputJson == null)
                        {
                            continue;
                        }

                        JObject msettings = JsonHelper.getObject(localOutputJson, "settings");

                        Scheduler oScheduler = Scheduler.Instance;
                        // The interval is passed to the Scheduler for every object entry, before
                        // the settings check, with null when the entry has no settings. With
                        // several entries these calls happen in array order.
                        oScheduler.SetCollectionInterval(Scheduler.CollectionType.FileAnalysis, msettings == null ? null : JsonHelper.getValueString(msettings, "fileanalysis_collect_interval"));

                        string schedulename = JsonHelper.getValueString(localOutputJson, "fileanalysis_unique_name");
                        AVLog.Log(LogSource.FileAnalysisCollector, "Current Schedule \"" + schedulename + "\"", true);

                        if (msettings == null)
                        {
                            AVLog.Log(LogSource.FileAnalysisCollector, "No settings found, skipping this execcheck for Schedule \"" + schedulename + "\"", false);
                            continue;
                        }

                        // The due check reads the settings keys CollectionInterval and
                        // LastCollection, not the key passed to the Scheduler above; a missing key
                        // becomes a null string here.
                        if (!_hasIntervalReached(schedulename, msettings["CollectionInterval"]?.ToString(), msettings["LastCollection"]?.ToString()))
                        {
                            AVLog.Log(LogSource.FileAnalysisCollector, "Interval not reached, skipping this execcheck for Schedule \"" + schedulename + "\"", false);
                            continue;
                        }

                        JArray jState = new JArray();

                        // files must be a JSON array. Any other type, or a missing key, leaves
                        // jState empty, and the entry is skipped below.
                        if (msettings["files"] != null && msettings["files"].Type == JTokenType.Array)
                            jState = (JArray)msettings["files"];

                        if (jState == null || jState.Count == 0)
                        {
                            AVLog.Log(LogSource.FileAnalysisCollector, "No Files found, skipping this execcheck for Schedule \"" + schedulename + "\"", false);
                            continue;
                        }

                        // collectPath is shared by every file and schedule, while the config,
                        // upload and state paths are named per file after its unique_name.
                        string collectorPath = Path.Combine(AgentPaths.GetRootPath(), "FileAnalyzer.exe");
                        string collectPath = Path.Combine(AgentPaths.GetRootPath(), "fanalysis-collect.json");

                        // Cast throws on an element that is not a JSON object; the inner catch
                        // then drops the rest of this entry's files and its last-run update.
                        foreach (JObject jFile in jState.Cast<JObject>())
                        {
                            string configPath = Path.Combine(AgentPaths.GetRootPath(), "fanalysis-config-" + JsonHelper.getValueString(jFile, "unique_name") + "-current.json");
                            string uploadPath = Path.Combine(AgentPaths.GetRootPath(), "fanalysis-data-" + JsonHelper.getValueString(jFile, "unique_name") + ".json");
                            string statePath = Path.Combine(AgentPaths.GetRootPath(), "fanalysis-status-" + JsonHelper.getValueString(jFile, "unique_name") + ".json");
                            AVLog.Log(LogSource.FileAnalysisCollector, "Collector Path " + collectorPath, true);
                            AVLog.Log(LogSource.FileAnalysisCollector, "Collect Path " + collectPath, true);
                            AVLog.Log(LogSource.FileAnalysisCollector, "Config Path " + configPath, true);

                            ProcessStartInfo startinfo = new ProcessStartInfo(collectorPath);
                            // Old config, upload and state files are removed before the launch, so
                            // the state log read after exit and the upload file come only from
                            // this run.
                            if (File.Exists(configPath))
                            {
                                File.Delete(configPath);
                            }

                            if (File.Exists(uploadPath))
                            {
                                File.Delete(uploadPath);
                            }

                            if (File.Exists(statePath))
                            {
                                File.Delete(statePath);
                            }

                            AVLog.Log(LogSource.FileAnalysisCollector, "Collecting, Path=" + uploadPath, true);

                            // action_type is copied as the raw token and the other three values as
                            // strings, all from the schedule entry rather than the file, and then
                            // the single file object is nested in, so each analyzer run sees
                            // exactly one file.
                            JObject json = new JObject();

                            json.Add("action_type", localOutputJson["action_type"]);
                            json.Add("unique_name", JsonHelper.getValueString(localOutputJson, "unique_name"));
                            json.Add("inspection_limits", JsonHelper.getValueString(localOutputJson, "inspection_limits"));
                            json.Add("detection_limits", JsonHelper.getValueString(localOutputJson, "detection_limits"));
                            json.Add("file", jFile);

                            // agent_version is a fixed string, and debug comes from the
                            // fileanalysis_debug_enable setting, not from the _debug field.
                            JObject config = new JObject();
                            config.Add("agent_version", "1.0.0.0");
                            config.Add("panel_deviceguid", deviceguid);
                            config.Add("device_hostname", System.Environment.MachineName);

                            config.Add("collect_path", collectPath);
                            config.Add("state_path", statePath);
                            config.Add("upload_path", uploadPath);

                            config.Add("upload_url", SettingsProvider.GetInstance().GetSetting("fileanalysis_cloud_api_url"));
                            config.Add("schedules", json);
                            config.Add("debug", SettingsProvider.GetInstance().GetSetting("fileanalysis_debug_enable"));
                            config.Add("action", "inspect");

                            // Formatting.None writes the config on one line. The file must exist
                            // before the analyzer starts, because its path is the only argument.
                            File.WriteAllText(configPath, config.ToString(Formatting.None));
                            AVLog.Log(LogSource.FileAnalysisCollector, "\tParsed Schedule", true);

                            AVLog.Log(LogSource.FileAnalysisCollector, "\tStarting File Analyzer", true);

                            // Now set the settings and start the app
                            startinfo.Arguments = "\"" + configPath + "\"";
                            // With UseShellExecute off and CreateNoWindow on, the analyzer runs
                            // directly with no console window.
                            startinfo.UseShellExecute = false;
                            startinfo.CreateNoWindow = true;
                            // This runs before Start, so whatever it ends cannot overlap the new
                            // process for this config.
                            ProcessHelper.KillMatchingProcesses(collectorPath, configPath);

                            Process file_analyzer = Process.Start(startinfo);
                            // WaitForExit has no timeout, so files run one after another and the
                            // collection does not move on until this analyzer exits.
                            file_analyzer.WaitForExit();

                            AVLog.Log(LogSource.FileAnalysisCollector, "File Analyzer Done", true);
                            // The state file is only logged; its content does not change the flow.
                            if (File.Exists(statePath))
                            {
                                string logdata = File.ReadAllText(statePath);
                                AVLog.Log(LogSource.FileAnalysisCollector, "state data", true);
                                AVLog.Log(LogSource.FileAnalysisCollector, "\t" + logdata, true);
                            }

                            file_analyzer.Dispose();

                            config = null;
                            json = null;
                        }

                        // The last-run time is recorded once per entry, and only after all its
                        // files ran without an exception, so an entry that failed is due again on
                        // the next run.
                        _setLastDataForRunCheck(schedulename);
                    }
                    catch (Exception er)
                    {
                        AVLog.Log(LogSource.FileAnalysisCollector, "Exception Occured error in the inner loop", false);
                        AVLog.Log(LogSource.FileAnalysisCollector, er.Message ?? "", false);
                        AVLog.Log(LogSource.FileAnalysisCollector, er.StackTrace ?? "", false);
                    }
                }

                if (outputJson != null)
                {
                    outputJson.Clear();
                    outputJson = null;
                }

                oApiCallResults = null;
                PackageData = null;

            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.FileAnalysisCollector, "Exception Occured", false);
                AVLog.Log(LogSource.FileAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.FileAnalysisCollector, e.StackTrace ?? "", false);
            }

            // This runs on every exit path except the early returns at the top, which make the
            // same call before they return.
            Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.FileAnalysis);

            AVLog.Log(LogSource.FileAnalysisCollector, "FileAnalysisCollector.Collect exited", false);
        }

        /// <summary>
        /// Returns whether a schedule should run now. With a recorded last run, "monthly" needs
        /// more than 30 days, "weekly" more than 7 and "daily" more than 1, and any other value is
        /// due at once; no record also counts as due. Example: with "weekly" and a last run 7 days
        /// and 1 minute ago, reached is true; at exactly 7 days it is still false, because the
        /// comparison is strict.
        /// </summary>
        private bool _hasIntervalReached(string uniquename, string interval, string lastcollection)
        {
            bool reached = false;

            try
            {
                AVLog.Log(LogSource.FileAnalysisCollector, "\t\tChecking if update interval has been reached, interval \"" + interval + "\"", true);
                string checkdata = _getLastDataForRunCheck(uniquename);
                AVLog.Log(LogSource.FileAnalysisCollector, "\t\tCheck data \"" + checkdata + "\"", true);

                if (!StringChecker.IsJSONNullOrEmpty(checkdata))
                {
                    // A stored value that DateTime.Parse cannot read ends up in the outer catch,
                    // which returns false.
                    DateTime ldt = DateTime.Parse(checkdata);

                    // A null interval throws here at Equals. The outer catch logs it and the
                    // method returns false, so the schedule is skipped.
                    if (interval.Equals("monthly"))
                        reached = DateTime.Now > ldt.AddDays(30);
                    else  if (interval.Equals("weekly"))
                        reached = DateTime.Now > ldt.AddDays(7);
                    else  if (interval.Equals("daily"))
                        reached = DateTime.Now > ldt.AddDays(1);
                    else
                        reached = true;
                }
                else
                {
                    reached = true;
                }

                AVLog.Log(LogSource.FileAnalysisCollector, String.Format("\tInterval reached = {0}", reached), false);

                // A due schedule can still be vetoed by lastcollection, a window in the form
                // yyyyMM-yyyyMMdd. It stays due only while now lies between the first day of the
                // start month and the start of the end day.
                if (reached)
                {
                    //if lastcollected explicty, it will be something like 201709-20170921 (start-end) and should be covered by the schedule
                    if (!StringChecker.IsJSONNullOrEmpty(lastcollection))
                    {
                        try
                        {
                            string[] dates = lastcollection.Split('-');
                            // Any split result other than two parts, such as a value with two
                            // hyphens, is thrown and caught below, which sets reached to false.
                            if (dates.Length == 2)
                            {
                                DateTime fromDate = DateTime.ParseExact(dates[0], "yyyyMM", CultureInfo.InvariantCulture);
                                // toDate is midnight at the start of its day, so the end day
                                // itself is outside the window after 00:00.
                                DateTime toDate = DateTime.ParseExact(dates[1], "yyyyMMdd", CultureInfo.InvariantCulture);

                                reached = DateTime.Now >= fromDate && DateTime.Now <= toDate;
                            }
                            else
                            {
                                throw new Exception("Date Format is invalid, we shouldnt be here");
                            }
                        }
                        catch (Exception e)
                        {
                            reached = false;
                            AVLog.Log(LogSource.FileAnalysisCollector, "Exception when parsing 'Lastcollected' date, settings schedule will be skipped, date = \"" + lastcollection + "\"", false);
                            AVLog.Log(LogSource.FileAnalysisCollector, e.Message ?? "", false);
                            AVLog.Log(LogSource.FileAnalysisCollector, e.StackTrace ?? "", false);
                        }
                    }

                    AVLog.Log(LogSource.FileAnalysisCollector, string.Format("\t\tCombined interval Result = {0}", reached), false);
                }

            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.FileAnalysisCollector, "Exception Occured while checking if file needs to be analyzed", false);
                AVLog.Log(LogSource.FileAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.FileAnalysisCollector, e.StackTrace ?? "", false);
            }

            return reached;
        }

        /// <summary>
        /// Returns the stored last run for one schedule, converted to UTC and formatted by
        /// ToJSONTime. It returns null when the file, the schedule entry or its
        /// DORDETOFileAnalysisLastRunTime key is missing. A file whose content is not a JSON object
        /// makes jObj null, the indexer then throws, and the catch returns null, which the caller
        /// treats as due.
        /// </summary>
        private string _getLastDataForRunCheck(string unique_name) {

            string lastdate = null;

            try
            {
                if (File.Exists(_lastcollectionpath))
                {
                    JObject jObj = JsonConvert.DeserializeObject(File.ReadAllText(_lastcollectionpath)) as JObject;
                    JToken jtoken = jObj[unique_name];
                    if (jtoken != null)
                    {
                        JToken jruntime = jtoken["DORDETOFileAnalysisLastRunTime"];
                        lastdate = jruntime != null ? ((DateTime)jruntime).ToUniversalTime().ToJSONTime() : lastdate;
                    }
                    jtoken = null;
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.FileAnalysisCollector, "Error occured while reading the last collection logs", false);
                AVLog.Log(LogSource.FileAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.FileAnalysisCollector, e.StackTrace ?? "", false);
            }

            return lastdate;
        }


        /// <summary>
        /// Stamps the current UTC time for one schedule. On first use it creates the file with a
        /// single entry; otherwise it reads, updates and rewrites the whole file. An existing entry
        /// without the time key is left as it is, though the file is still rewritten. Errors are
        /// logged and swallowed, so a failed write only means the schedule is due again.
        /// </summary>
        private void _setLastDataForRunCheck(string unique_name)
        {

            try
            {
                string lastdate = DateTime.Now.ToUniversalTime().ToJSONTime();

                //create new file
                if (!File.Exists(_lastcollectionpath))
                {
                    // The record file sits in the temp folder, so that folder is created before
                    // the first write.
                    Directory.CreateDirectory(AgentPaths.GetTempPath());
                    JObject pair = new JObject(){{ "DORDETOFileAnalysisLastRunTime", lastdate }};
                    JObject result = new JObject(){{unique_name, pair}};

                    File.WriteAllText(_lastcollectionpath, result.ToString());

                    pair = null;
                    result = null;
                }
                else 
                {
                    JObject resultfile = JsonConvert.DeserializeObject(File.ReadAllText(_lastcollectionpath)) as JObject;

                    //if unique name doesnt exits, update
                    JToken jtoken = resultfile[unique_name];
                    if (jtoken != null)
                    {
                        JToken jruntime = jtoken["DORDETOFileAnalysisLastRunTime"];
                        if (jruntime != null)
                        {
                            // Replace swaps the token in place inside resultfile, so the rewrite
                            // below carries the new time.
                            jruntime.Replace(lastdate);
                        }
                    }
                    else
                    {
                        JObject pair = new JObject(){{ "DORDETOFileAnalysisLastRunTime", lastdate }};
                        resultfile.Add(unique_name, pair);
                        pair = null;
                    }

                    File.WriteAllText(_lastcollectionpath, resultfile.ToString());

                    resultfile = null;
                    jtoken = null;
                }

            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.FileAnalysisCollector, "Error occured while logging the last collection logs", false);
                AVLog.Log(LogSource.FileAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.FileAnalysisCollector, e.StackTrace ?? "", false);
            }
        }
    }
}
