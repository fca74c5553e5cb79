using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using AgentStorage;
using JsonTools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProcessActions;

namespace SelbeRia.Collections
{
    public class ThorAnalysisCollector
    {
        private Thread collectionThread;
        private string DateFilePath;
        private bool isDevMode;

        public ThorAnalysisCollector()
        {
            DateFilePath = Path.Combine(AgentPaths.GetTempPath(), "ThorUpdate", "ThorMap.txt");
            string filePath = Path.Combine(AgentPaths.GetRootPath(), "devMode.txt");
            isDevMode = File.Exists(filePath) && File.ReadAllText(filePath).Trim().ToLower() == "true";
            Console.WriteLine("###### CALL ######");
        }

        public void Collect()
        {
            this.collectionThread = new Thread(new ThreadStart(ThreadCollection));
            this.collectionThread.Name = "ThorAnalysisCollector_ThreadCollection";
            this.collectionThread.IsBackground = true;
            this.collectionThread.Start();
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.ThorAnalysisCollector, "Entered ThreadCollection", false);
            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Entered Try", true);
                // Step 1 : Get Server Components
                string agentGuid = SettingsProvider.GetInstance().GetDeviceGuid();
                AVLog.Log(LogSource.ThorAnalysisCollector, "agentGuid: " + agentGuid + ".", false);
                if (string.IsNullOrEmpty(agentGuid))
                {
                    AVLog.Log(LogSource.ThorAnalysisCollector, "agentGuid not found", false);
                    Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.Thor);
                    return;
                }
                AVLog.Log(LogSource.ThorAnalysisCollector, "Calling Get Server Components", true);
                string serverUrl = SettingsProvider.GetInstance().GetSetting("agentServerUrl");
                JObject inputObject = new JObject();
                inputObject.Add("Action", "GetServerComponents");
                inputObject.Add("AgentGuid", agentGuid);

                JArray serverComponentsArray = null;

                ApiResult serverResult = new APIClient(serverUrl).Call(inputObject);
                if (serverResult.Success && !string.IsNullOrWhiteSpace(serverResult.Result))
                {
                    try
                    {
                        serverComponentsArray = JArray.Parse(serverResult.Result);
                    }
                    catch
                    {

                    }
                }

                if (serverComponentsArray == null || serverComponentsArray.Count == 0)
                {
                    AVLog.Log(LogSource.ThorAnalysisCollector, "Server Componenets is empty", false);
                    Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.Thor);
                    return;
                }
                AVLog.Log(LogSource.ThorAnalysisCollector, string.Format("{0} Server Components Received.", serverComponentsArray.Count), false);

                // Step 2 : Call Component Update

                foreach (JToken serverComponent in serverComponentsArray)
                {
                    try
                    {
                        JObject componentObj = serverComponent as JObject;
                        if (componentObj != null)
                        {
                            string identifier = componentObj?["Identifier"]?.ToString();
                            if (string.Equals(identifier, "ThorUpdate") && new string[] { "Any", "CompressedSignature" }.Any(e => e.Equals(componentObj?["CollectorType"]?.ToString())))
                            {
                                JObject collectionInfo = JsonHelper.GetObject(componentObj, "ComponentInfo");
                                string collectionInterval = collectionInfo == null ? null : JsonHelper.GetString(collectionInfo, "CollectionInterval");
                                Scheduler.Instance.SetCollectionInterval(Scheduler.CollectionType.Thor, collectionInterval);
                                AVLog.Log(LogSource.ThorAnalysisCollector, "Called Component Update For " + identifier + ".", true);
                                JObject componentUpdateObject = JsonHelper.GetObject(componentObj, "ComponentInfo");

                                if (componentUpdateObject == null)
                                {
                                    AVLog.Log(LogSource.ThorAnalysisCollector, "Component Update of " + identifier + " is empty.", false);
                                    continue;
                                }

                                if (!this.HasExpired(identifier, componentUpdateObject["ValidTimeframe"]?.ToString(), componentUpdateObject["ValidTimeWindow"]?.ToString()))
                                {
                                    AVLog.Log(LogSource.ThorAnalysisCollector, "Folder of " + identifier + " is not expired yet.", false);
                                    continue;
                                }
                                else
                                {
                                    inputObject = new JObject();
                                    inputObject.Add("Action", "GetComponentData");
                                    inputObject.Add("AgentGuid", JsonHelper.GetString(componentObj, "AgentComponentId"));
                                    ApiResult componentUpdateDataResult = new APIClient(serverUrl).Call(inputObject);

                                    JObject componentData = new JObject();
                                    if (componentUpdateDataResult.Success && !string.IsNullOrWhiteSpace(componentUpdateDataResult.Result))
                                    {
                                        try
                                        {
                                            componentData = JObject.Parse(componentUpdateDataResult.Result);
                                        }
                                        catch
                                        {

                                        }
                                    }

                                    if (componentData == null || JsonHelper.GetString(componentData, "ComponentUpdateData") == null || JsonHelper.GetString(componentData, "ComponentVersion") == null)
                                    {
                                        AVLog.Log(LogSource.ThorAnalysisCollector, "Component data is empty for " + identifier + ".", false);
                                        continue;
                                    }

                                    string signatureType = componentData["signatureType"]?.ToString();
                                    string deviceGuid = SettingsProvider.GetInstance().GetSetting("DeviceGuid");

                                    string action = signatureType == "Any" ? "CustomAction" : "DownloadAction";
                                    string customAction = signatureType == "Any" ? "GetLinuxRecords" : "GetMacRecords";
                                    string folderName = signatureType == "Any" ? "LinuxRecords" : "MacRecords";

                                    string updateFile = this.GetUpdateFileFromServer(serverUrl, action);

                                    if (StringChecks.StringChecker.IsBlank(updateFile) && !StringChecks.StringChecker.IsBlank(deviceGuid))
                                    {
                                        updateFile = this.GetUpdateFileFromApi(deviceGuid, customAction);
                                    }

                                    if (StringChecks.StringChecker.IsBlank(updateFile))
                                    {
                                        AVLog.Log(LogSource.ThorAnalysisCollector, "UpdateFile is empty.", false);
                                        continue;
                                    }

                                    string componentsDir = Path.Combine(AgentPaths.GetTempPath(), "ThorUpdate");
                                    string thorUpdateDir = Path.Combine(componentsDir, "Components", customAction, updateFile);

                                    if (!IsWithinDirectory(Path.Combine(componentsDir, "Components", customAction), thorUpdateDir))
                                    {
                                        AVLog.Log(LogSource.ThorAnalysisCollector, "UpdateFile " + updateFile + " is not a valid folder name.", false);
                                        continue;
                                    }

                                    try
                                    {
                                        DirectoryInfo parentDirectory = new DirectoryInfo(Path.Combine(componentsDir, customAction));
                                        parentDirectory.Delete(true);
                                    }
                                    catch { }

                                    if (!this.IsUpdateFileCurrent(thorUpdateDir, folderName, updateFile))
                                    {
                                        // Clean Old Dir
                                        if (Directory.Exists(thorUpdateDir))
                                        {
                                            foreach (string dir in Directory.GetDirectories(thorUpdateDir))
                                            {
                                                try
                                                {
                                                    Directory.Delete(dir, true);
                                                }
                                                catch
                                                {

                                                }
                                            }
                                            try
                                            {
                                                Directory.Delete(thorUpdateDir, true);
                                            }
                                            catch
                                            {

                                            }
                                        }

                                        // Extract Update
                                        Directory.CreateDirectory(Path.Combine(AgentPaths.GetTempPath(), "Collector"));
                                        string updateZipFilePath = this.DownloadComponentUsingServerUrl(serverUrl, Path.Combine(AgentPaths.GetTempPath(), "Collector"), action, updateFile);
                                        if (StringChecks.StringChecker.IsBlank(updateZipFilePath))
                                        {
                                            updateZipFilePath = this.DownloadComponentUsingApiServerUrl(deviceGuid, Path.Combine(AgentPaths.GetTempPath(), "Collector"), customAction, updateFile);
                                        }

                                        if (StringChecks.StringChecker.IsBlank(updateZipFilePath))
                                        {
                                            AVLog.Log(LogSource.ThorAnalysisCollector, "Component DB Zip is NULL. Skipping Extraction and Result Version save.", false);
                                            continue;
                                        }

                                        try
                                        {
                                            DirectoryInfo cmpThorUpdateDirectory = new DirectoryInfo(thorUpdateDir);
                                            cmpThorUpdateDirectory.Create();

                                            ZipFile.ExtractToDirectory(updateZipFilePath, thorUpdateDir);
                                            AVLog.Log(LogSource.ThorAnalysisCollector, "Extraction of DB Zip successfull to " + thorUpdateDir + ".", false);
                                        }
                                        catch (Exception ex)
                                        {
                                            AVLog.Log(LogSource.ThorAnalysisCollector, "Extraction of DB Zip to " + thorUpdateDir + " failed.", false);
                                            AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                                            AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
                                            continue;
                                        }

                                        try
                                        {
                                            File.Delete(updateZipFilePath);
                                        }
                                        catch { }

                                        // Save Version
                                        this.SaveUpdateFileVersion(thorUpdateDir, action, updateFile);
                                    }

                                    try
                                    {
                                        DirectoryInfo cmpThorUpdateDirectory = new DirectoryInfo(thorUpdateDir);

                                        // Clean Up Result and ResultVersion Files
                                        foreach (FileInfo fileInfo in cmpThorUpdateDirectory.GetFiles("Result*").ToList())
                                        {
                                            fileInfo.Delete();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        AVLog.Log(LogSource.ThorAnalysisCollector, "Cleanup of Results and Version Files failed.", false);
                                        AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                                        AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
                                    }

                                    try
                                    {
                                        string updateFileBase64 = JsonHelper.GetString(componentData, "ComponentUpdateData");
                                        byte[] updateFileBytes = Convert.FromBase64String(updateFileBase64);
                                        string componentVersionPath = Path.Combine(thorUpdateDir, JsonHelper.GetString(componentData, "ComponentVersion"));
                                        if (!IsWithinDirectory(thorUpdateDir, componentVersionPath))
                                        {
                                            throw new IOException("ComponentVersion is not a valid file name.");
                                        }
                                        File.WriteAllBytes(componentVersionPath, updateFileBytes);
                                    }
                                    catch (Exception ex)
                                    {
                                        AVLog.Log(LogSource.ThorAnalysisCollector, "Saving of Update DB ZIP to " + thorUpdateDir + " failed.", false);
                                        AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                                        AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
                                        continue;
                                    }


                                    // Execute Thor
                                    string thorExe = Path.Combine(AgentPaths.GetRootPath(), "Thor64.exe");
                                    string resultCsv = Path.Combine(AgentPaths.GetRootPath(), "ThorResults.csv");
                                    string thorInputFile = Path.Combine(AgentPaths.GetRootPath(), "ThorInput.json");
                                    string thorOutPutFile = Path.Combine(AgentPaths.GetRootPath(), "ThorOutput.json");

                                    AVLog.Log(LogSource.ThorAnalysisCollector, "Thor EXE File Path : " + thorExe, true);
                                    AVLog.Log(LogSource.ThorAnalysisCollector, "Thor Input File : " + thorInputFile, true);

                                    ProcessStartInfo processStartInfo = new ProcessStartInfo(thorExe);

                                    if (File.Exists(thorInputFile))
                                    {
                                        File.Delete(thorInputFile);
                                    }

                                    if (File.Exists(resultCsv))
                                    {
                                        File.Delete(resultCsv);
                                    }

                                    if (File.Exists(thorOutPutFile))
                                    {
                                        File.Delete(thorOutPutFile);
                                    }

                                    AVLog.Log(LogSource.ThorAnalysisCollector, "Thor Output File : " + resultCsv, true);

                                    JObject thorInputObject = new JObject();
                                    thorInputObject.Add("Identifier", componentObj["Identifier"]);
                                    thorInputObject.Add("CollectorName", JsonHelper.GetString(componentObj, "CollectorName"));
                                    thorInputObject.Add("CollectorVersion", JsonHelper.GetString(componentObj, "CollectorVersion"));
                                    thorInputObject.Add("CollectorType", JsonHelper.GetString(componentObj, "CollectorType"));
                                    thorInputObject.Add("CollectorQuery", JsonHelper.GetString(componentObj, "CollectorQuery"));
                                    thorInputObject.Add("LookbackDays", JsonHelper.GetObject(componentObj, "LookbackDays"));

                                    JObject thorInput = new JObject();
                                    thorInput.Add("DeviceName", "Agent");
                                    thorInput.Add("IPAddress", DeviceInfo.GetInstance().GetIPAddress());
                                    thorInput.Add("ThorDataDirectory", Path.Combine(thorUpdateDir, folderName));
                                    thorInput.Add("OutputFile", thorOutPutFile);
                                    thorInput.Add("ResultsFile", resultCsv);
                                    thorInput.Add("Environment", SettingsProvider.GetInstance().GetSetting("agentServerUrl"));
                                    thorInput.Add("ThorCollectorDirective", thorInputObject);
                                    thorInput.Add("ScriptExecutionPath", "resdll.dll");
                                    File.WriteAllText(thorInputFile, thorInput.ToString(Formatting.None));

                                    AVLog.Log(LogSource.ThorAnalysisCollector, "Triggering Thor", true);
                                    AVLog.Log(LogSource.ThorAnalysisCollector, "Execute Process Arguments : ${thorInputFile}", true);

                                    processStartInfo.Arguments = $"\"{thorInputFile}\"";
                                    processStartInfo.UseShellExecute = false;
                                    processStartInfo.CreateNoWindow = true;
                                    ProcessHelper.KillMatchingProcesses(thorExe, thorInputFile);
                                    // Running Thor
                                    Process process = Process.Start(processStartInfo);

                                    process.WaitForExit();
                                    AVLog.Log(LogSource.ThorAnalysisCollector, "Thor Process Completed.", true);
                                    if (File.Exists(thorOutPutFile))
                                    {
                                        string outputFileContent = File.ReadAllText(thorOutPutFile);

                                        AVLog.Log(LogSource.ThorAnalysisCollector, "Output File : ${outputMapPath}", true);
                                        AVLog.Log(LogSource.ThorAnalysisCollector, "Output : " + outputFileContent, true);
                                    }

                                    process.Dispose();
                                    thorInput = null;
                                    thorInputObject = null;
                                    componentObj = null;

                                    this.SaveCollectionDate(identifier);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AVLog.Log(LogSource.ThorAnalysisCollector, "Preperation and Execution Thor Collection Process failed.", false);
                        AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                        AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
                    }
                }

                if (serverComponentsArray != null)
                {
                    serverComponentsArray.Clear();
                    serverComponentsArray = null;
                }
                serverResult = null;
                inputObject = null;
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Thor Collection Process failed.", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
            }
            Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.Thor);
            AVLog.Log(LogSource.ThorAnalysisCollector, "End ThreadCollection", false);
        }

        private static bool IsWithinDirectory(string baseDir, string path)
        {
            string fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        private bool HasExpired(string cmpIdentifier, string validTimeframe, string timeWindow)
        {
            bool isExpired = false;

            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "export DateFilePath : " + validTimeframe + ".", false);
                string dateString = this.GetLastUsedDate(cmpIdentifier);

                AVLog.Log(LogSource.ThorAnalysisCollector, "previousExecutionDate : " + dateString + ".", false);
                if (!StringChecks.StringChecker.IsBlank(validTimeframe) && !StringChecks.StringChecker.IsBlank(dateString))
                {
                    DateTime cmpFolderLastUsedDateTime = DateTime.Parse(dateString);

                    if (validTimeframe.Equals("EveryMonth"))
                    {
                        isExpired = DateTime.Now > cmpFolderLastUsedDateTime.AddDays(30);
                    }
                    else if (validTimeframe.Equals("EveryWeek"))
                    {
                        isExpired = DateTime.Now > cmpFolderLastUsedDateTime.AddDays(7);
                    }
                    else if (validTimeframe.Equals("EveryDay"))
                    {
                        isExpired = DateTime.Now > cmpFolderLastUsedDateTime.AddDays(1);
                    }
                    else
                    {
                        isExpired = true;
                    }
                }
                else
                {
                    isExpired = true;
                }

                AVLog.Log(LogSource.ThorAnalysisCollector, $"Expiration Check {isExpired}", false);

                if (isExpired)
                {
                    if (!StringChecks.StringChecker.IsBlank(timeWindow))
                    {
                        try
                        {
                            string[] timeFrameArray = timeWindow.Split('-');

                            if (timeFrameArray.Length == 2)
                            {
                                DateTime startTime = DateTime.ParseExact(timeFrameArray[0], "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                                DateTime endTime = DateTime.ParseExact(timeFrameArray[1], "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

                                isExpired = startTime <= endTime ? DateTime.Now >= startTime && DateTime.Now <= endTime : DateTime.Now >= startTime || DateTime.Now <= endTime;
                            }
                            else
                            {
                                throw new Exception("Invalid ValidTimeframe Value");
                            }
                        }
                        catch (Exception ex)
                        {
                            isExpired = false;
                            AVLog.Log(LogSource.ThorAnalysisCollector, "Parsing of Time Frame Expiry value failed for " + timeWindow + ".", false);
                            AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                            AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
                        }
                    }

                    AVLog.Log(LogSource.ThorAnalysisCollector, $"Time Frame Expiry Check {isExpired}", false);
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "HasExpired failed.", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
            }
            return isExpired;
        }

        private string GetLastUsedDate(string cmpIdentifier)
        {
            string fileDate = null;

            try
            {
                if (File.Exists(DateFilePath))
                {
                    JToken cmpIdentifierToken = (JsonConvert.DeserializeObject(File.ReadAllText(DateFilePath)) as JObject)[cmpIdentifier];

                    if (cmpIdentifierToken != null)
                    {
                        JToken collectionDateToken = cmpIdentifierToken["CollectionDate"];
                        fileDate = collectionDateToken != null ? DateTimeExt.ToJSONTime(((DateTime)collectionDateToken).ToUniversalTime()) : fileDate;
                    }
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "GetFolderLastUsedDate failed.", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
            }

            return fileDate;
        }

        private void SaveCollectionDate(string cmpString)
        {
            try
            {
                string fileDate = DateTimeExt.ToJSONTime(DateTime.Now.ToUniversalTime());

                if (!File.Exists(DateFilePath))
                {
                    Directory.CreateDirectory(AgentPaths.GetTempPath());
                    JObject lastUsedDateObject = new JObject
                    {
                        { "CollectionDate", fileDate }
                    };

                    JObject cmpObject = new JObject
                    {
                        { cmpString, lastUsedDateObject }
                    };


                    File.WriteAllText(DateFilePath, cmpObject.ToString());

                    lastUsedDateObject = null;
                    cmpObject = null;
                }
                else
                {
                    JObject mapObject = JsonConvert.DeserializeObject(File.ReadAllText(DateFilePath)) as JObject;
                    JToken lastUsedDateToken = mapObject[cmpString];

                    if (lastUsedDateToken != null)
                    {
                        JToken collectionDateToken = lastUsedDateToken["CollectionDate"];
                        if (collectionDateToken != null)
                        {
                            collectionDateToken.Replace(fileDate);
                        }
                    }
                    else
                    {
                        JObject lastUsedDateObject = new JObject
                        {
                            { "CollectionDate", fileDate }
                        };

                        mapObject.Add(cmpString, lastUsedDateObject);

                        lastUsedDateObject = null;
                    }

                    File.WriteAllText(DateFilePath, mapObject.ToString());

                    mapObject = null;
                    lastUsedDateToken = null;
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "SaveCollectionDate failed.", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
            }
        }

        private string GetUpdateFileFromServer(string serverUrl, string action)
        {
            string updateFile = null;

            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Fetching GetUpdateComponentDirPath", true);

                Uri uri = new Uri(serverUrl);

                string getComponentDownloadFileName = uri.Scheme + "://" + uri.Authority + "/" + action;

                AVLog.Log(LogSource.ThorAnalysisCollector, "getComponentDownloFileName  : " + getComponentDownloadFileName + ".", true);

                JObject result = null;
                string response = APIClient.DownloadString(getComponentDownloadFileName);

                if (!string.IsNullOrWhiteSpace(response))
                {
                    try
                    {
                        AVLog.Log(LogSource.ThorAnalysisCollector, "Download Response : " + response + ".", true);
                        result = JObject.Parse(response);
                    }
                    catch
                    {

                    }
                }

                updateFile = result?["updateFile"]?.ToString();

                result = null;

                AVLog.Log(LogSource.ThorAnalysisCollector, "GetUpdateComponentDirPath : " + updateFile + ".", false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Fetching Update Component Directory Path failed.", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
                updateFile = null;
            }
            return updateFile;
        }

        private string GetUpdateFileFromApi(string deviceGuid, string action)
        {
            string updateFile = null;

            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Fetching GetUpdateComponentDirPath from API Server", true);

                string apiUpdateInfoUrl = deviceGuid + "/" + action + "/thor";

                AVLog.Log(LogSource.ThorAnalysisCollector, "URL : " + apiUpdateInfoUrl + ".", true);

                updateFile = APIClient.DownloadString(apiUpdateInfoUrl);

                AVLog.Log(LogSource.ThorAnalysisCollector, "Response : " + updateFile + ".", false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Fetching Component Directory Path from API Server failed.", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
                updateFile = null;
            }
            return updateFile;
        }

        private bool IsUpdateFileCurrent(string updateDirPath, string folderName, string updateFile)
        {
            bool cmpDbFileCheckFlag = false;
            try
            {
                string updateFileVersion = null;
                string updateVersionFilePath = Path.Combine(updateDirPath, "ResultVersion.txt");
                if (File.Exists(updateVersionFilePath))
                {
                    updateFileVersion = File.ReadAllText(updateVersionFilePath);
                }
                else
                {
                    string updateFilePath = Path.Combine(updateDirPath, folderName);
                    if (File.Exists(updateFilePath))
                    {
                        updateFileVersion = FileVersionInfo.GetVersionInfo(updateFilePath)?.FileVersion;
                    }
                }

                cmpDbFileCheckFlag = updateFileVersion == updateFile;
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Checking DB Version Failed.", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
                cmpDbFileCheckFlag = false;
            }

            return cmpDbFileCheckFlag;
        }

        private void SaveUpdateFileVersion(string updateDirPath, string folderName, string updateFile)
        {
            try
            {
                string updateVersionFilePath = Path.Combine(updateDirPath, "ResultVersion.txt");
                Directory.CreateDirectory(updateDirPath);
                File.WriteAllText(updateVersionFilePath, updateFile);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "SaveUpdateFileVersionInFile failed.", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
            }
        }

        private string DownloadComponentUsingServerUrl(string serverUrl, string dataPathProviderCollectorDir, string side, string updateFile)
        {
            string updateFilePath = null;

            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "DownloadComponentUsingServerUrl called", true);
                Uri uri = new Uri(serverUrl);

                string hostUrl = uri.Scheme + "://" + uri.Authority;
                string updateFileDownloadUrl = hostUrl + "/download/" + side + "/" + updateFile;

                AVLog.Log(LogSource.ThorAnalysisCollector, "updateFileDownloadUrl : " + updateFileDownloadUrl + ".", true);

                byte[] updateFileBytes = APIClient.DownloadBytes(updateFileDownloadUrl);

                if (updateFileBytes != null && updateFileBytes.Length != 0)
                {
                    updateFilePath = Path.Combine(dataPathProviderCollectorDir, "update.zip");
                    File.WriteAllBytes(Path.Combine(dataPathProviderCollectorDir, "update.zip"), updateFileBytes);
                }
                else
                {
                    AVLog.Log(LogSource.ThorAnalysisCollector, "Download of Update from Update Server failed.", false);
                }
                AVLog.Log(LogSource.ThorAnalysisCollector, "updateFileLocation : " + updateFilePath + ".", false);

            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "DownloadComponentUsingServerUrl failed.", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
                updateFilePath = null;
            }
            return updateFilePath;
        }

        private string DownloadComponentUsingApiServerUrl(string apiServerUrl, string targetDir, string side, string updateFile)
        {
            string updateFilePath = null;
            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "DownloadComponentUsingAPIServerUrl Called", true);
                string downloadUrl = apiServerUrl + "/download/" + side + "/" + side.ToLower() + "/" + updateFile;
                AVLog.Log(LogSource.ThorAnalysisCollector, "Download Update Using API URL : " + downloadUrl + ".", true);
                byte[] updateFileBytes = APIClient.DownloadBytes(downloadUrl);
                if (updateFileBytes != null && updateFileBytes.Length != 0)
                {
                    updateFilePath = Path.Combine(targetDir, "update.zip");
                    File.WriteAllBytes(Path.Combine(targetDir, "update.zip"), updateFileBytes);
                }
                else
                {
                    AVLog.Log(LogSource.ThorAnalysisCollector, "DownloadComponentUsingAPIServerUrl failed at DownloadBytes", false);
                }
                AVLog.Log(LogSource.ThorAnalysisCollector, "Update Folder Location : " + updateFilePath + ".", false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "DownloadComponentUsingAPIServerUrl failed", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
                updateFilePath = null;
            }
            return updateFilePath;
        }
    }
}
