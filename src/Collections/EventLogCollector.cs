/*
 * Runs event-log collection on a background thread. It asks the web API for the device's
 * collection policies. For each policy it writes a JSON option file and runs an external
 * extraction program that reads that file, then waits for the program to exit before starting the
 * next policy. The class also has helpers: one pair reads and writes a per-key send timestamp in a
 * JSON file in the temp folder, one builds a text filter expression from a config object, and one
 * turns event records into JSON and posts them back to the API.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Xml.XPath;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AgentStorage;
using JsonTools;
using ProcessActions;

namespace SelbeRia.Collections
{
    /// <summary>
    /// 이벤트뷰어 수집 클래스
    /// </summary>
    public class EventLogCollector 
    {
        /// <summary>
        /// 데이터 수집 스레드
        /// </summary>
        private Thread _thread;

        private static EventLogCollector instance;

        #region 수집 파일
        /// <summary>
        /// Path of a JSON file in the agent temp folder. It maps each key to an object holding a
        /// send timestamp. GetTempDateTime reads it and SetTempTime writes it.
        /// </summary>
        private string CollectLogFile;
        /// <summary>
        /// Set once in the constructor. When true, SendItems writes a copy of each payload it sends
        /// under the SuccessCollectItems folder.
        /// </summary>
        private bool IsUseCollectLog;
        /// <summary>
        /// Number of hours subtracted from the current time to get the default start time in
        /// GetTempDateTime. When it is 0, the default start time is simply the current time.
        /// </summary>
        private int CollectMaxHour;
        #endregion


        static EventLogCollector()
        {
        }

        public EventLogCollector()
        {
            this.CollectLogFile = System.IO.Path.Combine(AgentPaths.GetTempPath(), LogDefine.EVENT);
            string logFile = System.IO.Path.Combine(AgentPaths.GetRootPath(), LogDefine.MODE);
            // True only when the mode file exists in the root path and its text, trimmed and
            // lower-cased, equals LogDefine.USE. The File.Exists check short-circuits, so a
            // missing file leaves this false and ReadAllText is never attempted.
            this.IsUseCollectLog = System.IO.File.Exists(logFile) && System.IO.File.ReadAllText(logFile).Trim().ToLower() == LogDefine.USE;
            Console.WriteLine(LogDefine.END);
        }

        /// <summary>
        /// 수집 시작
        /// </summary>
        public void Collect()
        {
            // Each call creates and starts a new thread and overwrites _thread. The thread is a
            // background thread, so it does not keep the process alive. Two overlapping calls
            // would run two passes that use the same fixed option, output and error file paths.
            this._thread = new Thread(new ThreadStart(ThreadCollection));
            this._thread.Name = ThreadName.EVENTLOGCOLLECTOR;
            this._thread.IsBackground = true;
            this._thread.Start();
        }

        /// <summary>
        /// 이벤트뷰어 수집 및 전송
        /// </summary>
        public void ThreadCollection()
        {
            // Runs on the collector thread. Both early returns below tell the Scheduler first;
            // every other path, including the outer catch, reaches the call at the end.
            AVLog.Log(LogSource.EventLogCollector, "Collect start", false);
            try
            {
                AVLog.Log(LogSource.EventLogCollector, "Get Setting Value Start", true);
                // 설정 값으로 부터 장치 GUID 를 얻는다.
                string deviceGuid = SettingsProvider.GetInstance().GetDeviceGuid();
                AVLog.Log(LogSource.EventLogCollector, "DeviceGuid : " + deviceGuid, false);
                if (String.IsNullOrEmpty(deviceGuid))
                {
                    AVLog.Log(LogSource.EventLogCollector, "Device GUID Empty", false);
                    Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.EventLog);
                    return;
                }

                // 정책 조회하며 장치 GUID 로 수집 정책을 조회한다.
                JArray jArray = this.GetCollectItems(deviceGuid);
                // Null stands for any failure in GetCollectItems: request error, unsuccessful
                // result, blank body or a body that is not a JSON array. It is handled the same
                // way as an empty policy list.
                if (jArray == null || jArray.Count == 0)
                {
                    AVLog.Log(LogSource.EventLogCollector, "Collect JArray Null or Count 0", false);
                    Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.EventLog);
                    return;
                }
                AVLog.Log(LogSource.EventLogCollector, $"Collect Item Count {jArray.Count}", false);

                // 비우기
                string deleteLogPath = System.IO.Path.Combine(AgentPaths.GetTempPath(), "SuccessCollectItems");
                // SendItems saves payload copies in this folder. It is cleared once at the start
                // of every pass that has at least one policy.
                if (Directory.Exists(deleteLogPath))
                {
                    Directory.Delete(deleteLogPath, true);
                }
    
                foreach (JToken item in jArray)
                {
                    // Any exception, including the invalid CollectType throw below, ends only this
                    // policy; the remaining policies still run in this pass.
                    try
                    {
                        // 수집 정책 하나씩 검사
                        if (item is JObject jObject)
                        {
                            if (jObject is JObject policyItem)
                            {
                                string policyId = JsonHelper.GetString(policyItem, "CollectPolicyID");
                                AVLog.Log(LogSource.EventLogCollector, $"Collect Item PolicyId {policyId}", true);

                                // CollectData is copied unchanged into the Policy field of the
                                // option file. It is accepted only when its CollectType property
                                // is a JSON array; any other shape reaches the throw below and
                                // ends only this policy.
                                JObject config = JsonHelper.GetObject(policyItem, "CollectData");

                                // 설정 값 쪼개기
                                if (config != null && config["CollectType"] != null && config["CollectType"].Type == JTokenType.Array)
                                {
                                    // 옵션 설정에 지정한 실행 파일, 저장 경로, 수집 문자열
                                    string eventExprogramPath = Path.Combine(AgentPaths.GetRootPath(), LogDefine.EVENTEX);
                                    string eventExprogramOption = Path.Combine(AgentPaths.GetRootPath(), LogDefine.EVENTOP);
                                    string collectFilePath = Path.Combine(AgentPaths.GetRootPath(), LogDefine.EVENTCOLLECT);
                                    // 오류 정보를 저장할 경로
                                    string collectErrPath = Path.Combine(AgentPaths.GetRootPath(), LogDefine.EVENTERR);

                                    AVLog.Log(LogSource.EventLogCollector, $"Process Start Path {eventExprogramPath}", true);

                                    // 추출 프로그램 실행 때 필요한 파일
                                    AVLog.Log(LogSource.EventLogCollector, $"Policy Config Path {eventExprogramOption}", true);
                                    // The option, output and error files left by an earlier policy
                                    // or pass are deleted before the new option file is written.
                                    // This way the error-file check after the run only sees what
                                    // this run wrote.
                                    if (File.Exists(eventExprogramOption))
                                    {
                                        File.Delete(eventExprogramOption);
                                    }
                                    if (File.Exists(collectFilePath))
                                    {
                                        File.Delete(collectFilePath);
                                    }
                                    if (File.Exists(collectErrPath))
                                    {
                                        File.Delete(collectErrPath);
                                    }
                                    AVLog.Log(LogSource.EventLogCollector, $"Policy Setting Path {collectFilePath}", true);

                                    JObject saveConfig = new JObject();
                                    saveConfig.Add("AgentVersion", LogDefine.VERSNO);                                           // 에이전트 버전
                                    // The extraction program is told where to write its results
                                    // and its errors through these two paths inside the option
                                    // file itself. The command line carries only the option file
                                    // path.
                                    saveConfig.Add("OutputPath", collectFilePath);                                              // 수집 결과 저장 경로
                                    saveConfig.Add("HostId", SettingsProvider.GetInstance().GetSetting(Json.HOSTID));           // 호스트 ID
                                    saveConfig.Add("ErrorPath", collectErrPath);                                                // 오류 정보 저장 경로
                                    saveConfig.Add("UserVerbose", true);                                                        // 에이전트 테스트 모드 체크
                                    saveConfig.Add("Policy", config);                                                           // 정책 정보


                                    // 실행파일 설정 정보
                                    File.WriteAllText(eventExprogramOption, saveConfig.ToString(Newtonsoft.Json.Formatting.None));
                                    AVLog.Log(LogSource.EventLogCollector, "--------------------", true);
                                    AVLog.Log(LogSource.EventLogCollector, "execute event process", true);

                                    // 프로세스 실행
                                    ProcessStartInfo psi = new ProcessStartInfo(eventExprogramPath);
                                    // The option path is wrapped in quotes so that a root path
                                    // containing spaces stays a single argument.
                                    psi.Arguments = $"--config \"{eventExprogramOption}\"";
                                    psi.UseShellExecute = false;
                                    psi.CreateNoWindow = true;

                                    ProcessHelper.KillMatchingProcesses(eventExprogramPath, eventExprogramOption);

                                    Process process = Process.Start(psi);
                                    // WaitForExit has no timeout, so this thread blocks until the
                                    // extractor ends and policies run strictly one after another.
                                    // If the executable is missing, Process.Start throws and the
                                    // per-policy catch logs it.
                                    process.WaitForExit();
                                    process.Dispose();

                                    AVLog.Log(LogSource.EventLogCollector, "Event Ex Process Finished", false);

                                    // 오류가 있으면 오류 파일의 내용을 출력
                                    if (File.Exists(collectErrPath))
                                    {
                                        string err = File.ReadAllText(collectErrPath);
                                        AVLog.Log(LogSource.EventLogCollector, "--------------------", true);
                                        AVLog.Log(LogSource.EventLogCollector, $"error log {err}", true);
                                    }

                                }
                                else
                                {
                                    throw new Exception($"Invalid Collect Type {policyId}");
                                }

                            }

                        }
                    }
                    catch (EventLogNotFoundException eventNotFoundExc)
                    {
                        // 수집중인 스레드에서 파일을 지우고 다시 만들었을 때 >> 경로를 찾을 수 없음.
                        AVLog.Log(LogSource.EventLogCollector, "EventLogCollector _ Collect _ EventLogNotFoundException", false);
                        AVLog.Log(LogSource.EventLogCollector, eventNotFoundExc.Message ?? "", false);
                        AVLog.Log(LogSource.EventLogCollector, eventNotFoundExc.StackTrace ?? "", false);
                    }
                    catch (Exception policyExc)
                    {
                        AVLog.Log(LogSource.EventLogCollector, "EventLogCollector _ Collect _ Policy Exception", false);
                        AVLog.Log(LogSource.EventLogCollector, policyExc.Message ?? "", false);
                        AVLog.Log(LogSource.EventLogCollector, policyExc.StackTrace ?? "", false);
                    }
                }
                jArray?.Clear();
                jArray = null;

            }

            catch (Exception ex)
            {
                AVLog.Log(LogSource.EventLogCollector, "Collect Exception", false);
                AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "", false);

            }

            // Reached after a normal pass and after the outer catch.
            Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.EventLog);
            AVLog.Log(LogSource.EventLogCollector, "Collect End", false);
        }

        /// <summary>
        /// 수집정책을 가져오는 함수
        /// </summary>
        /// <param name="deviceGuid"></param>
        /// <returns></returns>
        private JArray GetCollectItems(string deviceGuid)
        {
            // Stays null unless the call succeeds, the body is not blank and the body parses as a
            // JSON array.
            JArray jarrResult = null;
            try
            {
                AVLog.Log(LogSource.EventLogCollector, "GetCollectItems Begin", true);

                // A new client is built on every call from the current WebApiUrl setting, so a
                // changed setting takes effect on the next pass.
                APIClient ws = new APIClient(SettingsProvider.GetInstance().GetSetting(Json.WebApiUrl));
                // The request names the event-policy API and identifies the device by its GUID and
                // the machine name, along with the debug and version fields.
                JObject args = new JObject
                {
                    { Json.ApiName, Json.EVENT_API },
                    { Json.DeviceGuid, deviceGuid },
                    { Json.MachineName, Environment.MachineName },
                    { Json.DebugField, Json.DEBUG },
                    { Json.VersionField, Json.VERSION },
                };

                ApiResult response = ws.Call(args);
                if (response.Success && !String.IsNullOrWhiteSpace(response.Result))
                {
                    try
                    {
                        // A body that is not a JSON array makes this throw. The empty catch
                        // swallows it without logging, and null is returned.
                        jarrResult = JArray.Parse(response.Result);
                    }
                    catch (Exception)
                    {
                    }
                }
                args = null;
                AVLog.Log(LogSource.EventLogCollector, "GetCollectItems End", true);
            }

            catch (Exception ex)
            {
                AVLog.Log(LogSource.EventLogCollector, "GetCollectItems Exception", false);
                AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "", false);
            }

            return jarrResult;

        }


        /// <summary>
        /// 수집 정책 아이템을 편성해서 전송하는 함수
        /// </summary>
        /// <param name="logEntries"></param>
        /// <param name="config"></param>
        /// <param name="policyId"></param>
        /// <returns></returns>
        private int SendItems(List<EventRecord> logEntries, JObject config, string policyId)
        {
            // Ends as 1 when the API reports success and -1 when it reports failure or any
            // exception is thrown. Every path overwrites the starting 0, including an exception
            // after a successful send.
            int result = 0;
            try
            {
                JArray jArray = new JArray();
                EventRecord logEntry;

                for (int i = 0; i < logEntries.Count; i++)
                {
                    logEntry = logEntries[i];

                    if (logEntry != null)
                    {
                        // Each non-null record is turned into its event XML, then converted XML to
                        // JSON. Only the top-level Event property is kept, so each array element
                        // is the event's own content. Null entries are skipped without error.
                        XDocument doc = XDocument.Parse(logEntry.ToXml());
                        jArray.Add(((JObject)JsonConvert.DeserializeObject(JsonConvert.SerializeXNode(doc)))["Event"]);
                    }
                }

                JObject sendResult = new JObject
                {
                    { Json.ApiName, Json.EVENT_RESULT_API },
                    { Json.ResultData, jArray },
                    { Json.CollectConfig, config },
                    { Json.VersionField, Json.VERSION }
                };
                // The copy is for local inspection only. Any failure while saving it is logged and
                // does not stop the send below.
                if (this.IsUseCollectLog)
                {
                    try
                    {
                        // The folder is recreated on every call, so at most one saved payload
                        // exists at a time: the one from the latest call.
                        if (Directory.Exists(Path.Combine(AgentPaths.GetTempPath(), "SuccessCollectItems")))
                        {
                            Directory.Delete(Path.Combine(AgentPaths.GetTempPath(), "SuccessCollectItems"), true);
                        }
                        Directory.CreateDirectory(Path.Combine(AgentPaths.GetTempPath(), "SuccessCollectItems"));
                        string jsonResult = JsonConvert.SerializeObject(sendResult, Newtonsoft.Json.Formatting.None, new JsonSerializerSettings{ReferenceLoopHandling = ReferenceLoopHandling.Ignore});
                        // The file name is the policy ID, an underscore and the local time as
                        // yyyyMMdd_HHmmss. Two calls for the same policy within one second write
                        // to the same name.
                        File.WriteAllText(Path.Combine(AgentPaths.GetTempPath(), "SuccessCollectItems", policyId + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json"), jsonResult);
                    }
                    catch (Exception exx)
                    {
                        AVLog.Log(LogSource.EventLogCollector, "SuccessCollectItems Log Exception", false);
                        AVLog.Log(LogSource.EventLogCollector, exx.Message ?? "", false);
                        AVLog.Log(LogSource.EventLogCollector, exx.StackTrace ?? "", false);
                    }
                }

                APIClient eventResultClient = new APIClient(SettingsProvider.GetInstance().GetSetting(Json.WebApiUrl));
                ApiResult resultItems = eventResultClient.Call(sendResult);
                if (!resultItems.Success)
                {
                    result = -1;
                    AVLog.Log(LogSource.EventLogCollector, "SendCollectResult Fail", false);
                    AVLog.Log(LogSource.EventLogCollector, "SendCollectResult Result : " + (resultItems.Result ?? resultItems.Raw), false);
                }
                else
                {
                    result = 1;
                    AVLog.Log(LogSource.EventLogCollector, String.Format("Send Count {0}", jArray.Count), false);
                }

                resultItems = null;
                sendResult = null;
                jArray.Clear();
                jArray = null;

                // This empties the caller's own list. It only happens when the try block gets this
                // far; an earlier exception leaves the list untouched.
                logEntries.Clear();
                logEntries = null;
            }
            catch (Exception ex)
            {
                result = -1;
                AVLog.Log(LogSource.EventLogCollector, "SendCollectEventLog Exception", false);
                AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "", false);
            }

            return result;
        }


        /// <summary>
        /// 저장경로를 읽어오는 함수
        /// </summary>
        /// <param name="keyItem"></param>
        /// <returns></returns>
        private string GetTempDateTime(string keyItem)
        {
            string timeFile;
            // Default start point. For example, with CollectMaxHour set to 24 it is 24 hours
            // before now, converted to UTC and formatted by ToJSONTime. This value is returned
            // whenever no stored time can be read.
            var subTime = DateTime.Now.AddHours((-1 * this.CollectMaxHour));
            timeFile = DateTimeExt.ToJSONTime(subTime.ToUniversalTime());

            try
            {

                if (File.Exists(this.CollectLogFile))
                {
                    // Content that is not a JSON object becomes null through the as cast. Indexing
                    // it then throws into the catch, and the default time is returned.
                    JObject logJObject = JsonConvert.DeserializeObject(File.ReadAllText(this.CollectLogFile)) as JObject;
                    var logJToken = logJObject[keyItem];
                    if (logJToken != null)
                    {
                        // Reads the SendTime entry under the given key. A missing key or a missing
                        // entry keeps the default time.
                        var readTime = logJToken["SendTime"];
                        if (readTime != null)
                        {
                            // The stored value is converted to DateTime and normalized to UTC
                            // before formatting. A value that cannot be converted throws, and the
                            // catch falls back to the default.
                            timeFile = DateTimeExt.ToJSONTime(((DateTime)readTime).ToUniversalTime());
                        }
                    }

                }
            }
            catch (Exception exTemp)
            {
                AVLog.Log(LogSource.EventLogCollector, "EventLogCollector _ getTempDateTime_ Exception", false);
                AVLog.Log(LogSource.EventLogCollector, exTemp.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, exTemp.StackTrace ?? "", false);
            }
            return timeFile;
        }

        /// <summary>
        /// 갱신경로를 작성하는 함수
        /// </summary>
        /// <param name="keyItem"></param>
        private void SetTempTime(string keyItem)
        {
            try
            {
                // The stored time is the current moment in UTC, formatted the same way
                // GetTempDateTime returns its times.
                string date = DateTimeExt.ToJSONTime(DateTime.Now.ToUniversalTime());
                if (!File.Exists(this.CollectLogFile))
                {
                    // Makes sure the temp folder exists before the first write, since the
                    // constructor puts CollectLogFile in that folder.
                    Directory.CreateDirectory(AgentPaths.GetTempPath());

                    var innerJobj = new JObject { { Json.SENDTIME, date } };
                    var jobj = new JObject { { keyItem, innerJobj } };
                    File.WriteAllText(this.CollectLogFile, jobj.ToString());
                    innerJobj = null;
                    jobj = null;
                }
                else
                {
                    // File content that is not a JSON object gives null here. The next line then
                    // throws, the catch logs it, and the file is left untouched.
                    JObject logJObj = JsonConvert.DeserializeObject(File.ReadAllText(this.CollectLogFile)) as JObject;
                    var logJToken = logJObj[keyItem];
                    // A key that exists but has no SENDTIME entry is left unchanged. The file is
                    // still rewritten below.
                    if (logJToken != null)
                    {
                        var readTime = logJToken[Json.SENDTIME];
                        if (readTime != null)
                        {
                            readTime.Replace(date);
                        }
                    }
                    else
                    {
                        var innerJobj = new JObject { { Json.SENDTIME, date } };
                        logJObj.Add(keyItem, innerJobj);
                        innerJobj = null;
                    }

                    // The whole object is written back in indented form, replacing the previous
                    // file content, so entries for other keys are kept.
                    File.WriteAllText(this.CollectLogFile, logJObj.ToString());
                    logJObj = null;
                    logJToken = null;
                }
            }
            catch (Exception exTemp)
            {
                AVLog.Log(LogSource.EventLogCollector, "EventLogCollector _ SetTempTime_ Exception", false);
                AVLog.Log(LogSource.EventLogCollector, exTemp.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, exTemp.StackTrace ?? "", false);
            }
        }


        /// <summary>
        /// 일시에 대한 문자열 평가식을 만드는 함수
        /// </summary>
        /// <param name="configItem"></param>
        /// <param name="prefix"></param>
        /// <returns></returns>
        private string MakeContainValue(JObject configItem, string prefix = "")
        {
            string resultString = "";
            // Counts the terms written so far so that " and " goes before every term except the
            // first. Keys equal to Json.TYPE are skipped before they are counted.
            int cnt = 1;

            try
            {
                foreach (KeyValuePair<string, JToken> item in configItem)
                {
                    if (item.Key == Json.TYPE)
                    {
                        continue;
                    }

                    if (cnt != 1)
                    {
                        resultString += " and ";
                    }

                    // Non-array values open a key=' term and close it with the quote appended
                    // after the value. Arrays build their own quoting inside parentheses instead.
                    if (item.Value.Type.ToString() != "Array")
                    {
                        resultString = resultString + item.Key + "='";

                        // The prefix is added, as a dot followed by the prefix, only right after a
                        // key equal to Json.PROCNAME and only when the prefix is not empty.
                        if (item.Key == Json.PROCNAME)
                        {
                            resultString += !string.IsNullOrEmpty(prefix) ? "." + prefix + "" : "";
                        }
                    }

                    if (item.Value is JObject)
                    {
                        // A nested object is processed by a recursive call without a prefix. Its
                        // whole result is placed between this key's opening =' and the closing
                        // quote.
                        resultString += MakeContainValue(item.Value as JObject);
                    }
                    else if (item.Value.Type.ToString() == "Array")
                    {
                        resultString += "(";

                        // The array's compact JSON text has its double quotes removed and is split
                        // on commas. Each piece becomes its own key=' term, and the terms are
                        // joined with ' or '.
                        var arrValue = item.Value.ToString(Newtonsoft.Json.Formatting.None).Replace("\"", "").Replace("\"", "").Split(',');

                        for (int j = 0; j < arrValue.Length; j++)
                        {
                            resultString = resultString + item.Key + "='" + arrValue[j];

                            if (j < arrValue.Length - 1)
                            {
                                resultString += "' or ";
                            }
                        }

                        resultString += "')";
                    }
                    else
                    {
                        resultString = resultString + "= " + item.Value;
                    }

                    if (item.Value.Type.ToString() != "Array")
                    {
                        resultString += "'";
                    }

                    cnt++;
                }
            }
            catch (Exception exTemp)
            {
                // If an exception is thrown, the string built up to that point is returned, not an
                // empty one.
                AVLog.Log(LogSource.EventLogCollector, "EventLogCollector _ MakeContainsValue_ Exception", false);
                AVLog.Log(LogSource.EventLogCollector, exTemp.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, exTemp.StackTrace ?? "", false);

            }

            return resultString;
        }
    }
}
