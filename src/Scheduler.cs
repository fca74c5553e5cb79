/*
 * Runs the agent's periodic collection loop. Construction records the singleton, uses the stored
 * registration key to decide whether to run in executable mode, and tidies leftovers of an earlier
 * update through the registry and a rollout folder. In executable mode, Start fixes the root path
 * from the running process and launches a background thread that prepares working directories,
 * then loops while _run is set. Each pass advances one counter per collection type and starts a
 * collector once its counter reaches the matching interval field, then resets that counter to
 * zero. Most types also need a ready flag, which is cleared when the collection starts and set
 * again only by CollectionFinished; Stop clears _run and signals the optional wait handle.
 */
using AgentStorage;
using SelbeRia.Autoruns;
using SelbeRia.Collections;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace SelbeRia
{
    /// <summary>
    /// Only one instance is meant to be in use: each constructor call overwrites the static
    /// _instance, and SetCollectionInterval writes through Instance rather than through this.
    /// </summary>
    public class Scheduler
    {
        /// <summary>
        /// Names a collection for SetCollectionInterval and CollectionFinished; General has an
        /// interval but no ready flag.
        /// </summary>
        public enum CollectionType
        {
            General,
            Inventory,
            Autoruns,
            SecuritySoftware,
            FileAnalysis,
            Thor,
            NetworkAdapter,
            SecurityControl,
            RemediationJob,
            GenericArtifacts,
            SysmonLog,
            EventLog,
            InDepth,
            Macro
        }

        #region Singleton
        /// <summary>
        /// Set by every constructor call, so Instance returns the most recently constructed
        /// scheduler, or null before any exists.
        /// </summary>
        private static Scheduler _instance;
        public static Scheduler Instance
        {

            get
            {
                return _instance;
            }
        }
        #endregion

        #region private members
        /// <summary>
        /// Optional handle supplied by the caller; Stop signals it, and nothing in this class waits
        /// on it.
        /// </summary>
        private AutoResetEvent _waiter;
        private Thread _watcher = null;
        /// <summary>
        /// Loop condition of the watcher thread; Start sets it in executable mode and Stop clears
        /// it, after which the loop ends at its next check, up to one sleep period later.
        /// </summary>
        private bool _run = false;
        private string _processPath = string.Empty;

        /// <summary>
        /// Shortens each loop pass from 60 to 10 seconds; an attached debugger turns it on, and so
        /// does a -debug argument when the product is registered.
        /// </summary>
        private bool _debug = false;
        /// <summary>
        /// True only when a registration key exists; it decides whether Start runs the collection
        /// loop at all.
        /// </summary>
        private bool _isExe = false;

        /// <summary>
        /// Intervals count loop passes, which equal minutes only outside debug mode; with debug on,
        /// a value of 10 runs a collection roughly every 100 seconds plus collector time.
        /// </summary>
        private int _generalCollectionInterval = 10; // Minute(s)
        private int _sysmonLogCollectionInterval = 10; // Minute(s)
        private int _eventLogCollectionInterval = 10; // Minute(s)
        private int _inDepthAnalsysisCollectionInterval = 10; // Minute(s)
        private int _macroScriptCollectionInterval = 10; // Minute(s)
        private int _autorunsCollectionInterval = 10; // Minute(s)
        private int _inventoryCollectionInterval = 10; // Minute(s)
        private int _securitySoftwareCollectionInterval = 10; // Minute(s)
        private int _fileAnalysisCollectionInterval = 10; // Minute(s)
        private int _thorAnalysisCollectionInterval = 10; // Minute(s)
        private int _networkAdapterTrackerCollectionInterval = 10; // Minute(s)
        private int _securityControllerCollectionInterval = 10; // Minute(s)
        private int _remediationJobsInterval = 10;
        private int _genericArtifactsCollectionInterval = 10;

        /// <summary>
        /// Ready flags: true means the collection may start; the loop clears a flag when it starts
        /// that collection, and only CollectionFinished sets it back.
        /// </summary>
        private bool _thorAnalysisCollectWaiter = true;
        private bool _eventLogCollectWaiter = true;
        private bool _sysmonLogCollectWaiter = true;
        private bool _inDepthAnalysisCollectWaiter = true;
        private bool _macroScriptCollectWaiter = true;
        private bool _securityControllerCollectWaiter = true;
        private bool _networkAdapterTrackerCollectWaiter = true;
        private bool _inventoryWaiter = true;
        private bool _autorunsCollectWaiter = true;
        private bool _secuitySoftwareWaiter = true;
        private bool _fileAnalysisCollectWaiter = true;
        private bool _remediationJobCollectWaiter = true;
        private bool _genericArtifactsCollectWaiter = true; 
        #endregion

        /// <summary>
        /// Neither this overload nor the next supplies a wait handle, so Stop then has nothing to
        /// signal.
        /// </summary>
        public Scheduler() : this(null, false)
        {
        }

        public Scheduler(bool debug) : this(null, debug)
        {
        }

        /// <summary>
        /// _instance is set before any other step can read Instance, and the debug flag taken from
        /// the argument can only be switched on by the later checks, never off.
        /// </summary>
        public Scheduler(AutoResetEvent waiter, bool debug)
        {
            Logger.Log2("Scheduler initializing...", true);

            _debug = debug;
            _instance = this;
            _waiter = waiter;

            if (Debugger.IsAttached)
            {
                _debug = true;
            }

            // With no registration key, the scheduler stays in non-executable mode, where Start
            // collects nothing and schedules a stop instead.
            if (IsProductRegistered())
            {
                _isExe = true;

                // The -debug switch counts only for a registered product, and the comparison is
                // exact, so -Debug or --debug does not match.
                string[] arguments = Environment.GetCommandLineArgs();

                foreach (string argument in arguments.ToList())
                {
                    if (argument == "-debug")
                    {
                        _debug = true;
                        break;
                    }
                }

                Logger.Log2("isExe is true", true);
            }
            else
            {
                _isExe = false;
                // In the unregistered case this message is written only when the outer SelbeRia
                // instance already exists.
                if (SelbeRia.Instance != null)
                {
                    Logger.Log2("isExe is false", false);
                }
            }

            // Cleanup old update artifacts
            ClearUpdateArtifacts();
            // Runs after ClearUpdateArtifacts; both catch their own exceptions, the first silently
            // and this one with logging, so construction goes on if either fails.
            CheckUpdateArtifacts();

            Logger.Log2("Scheduler Initialized!", false);
        }

        /// <summary>
        /// A null or empty RegistrationKey counts as unregistered; any other value counts as
        /// registered, with no further check.
        /// </summary>
        private bool IsProductRegistered()
        {
            bool result = true;
            string productID = SettingsProvider.GetInstance().GetSetting("RegistrationKey");
            if (String.IsNullOrEmpty(productID))
            {
                result = false;
                Logger.Log2("isRegistered is false", false);
                Logger.Log2("isExe is false", false);
            }
            return result;
        }


        #region private methods

        public void Start()
        {
            try
            {
                Logger.WriteEvent("Scheduler -> Start", "Starting up the scheduler!", true);

                if (_isExe)
                {
                    // The root path must be set before the thread starts, because checkFilesReady
                    // builds its backup and settings paths from it.
                    _processPath = Process.GetCurrentProcess().MainModule.FileName;
                    AgentPaths.SetRootPath(Path.GetDirectoryName(_processPath));

                    _run = true;

                    _watcher = new Thread(new ThreadStart(checkFilesReady));
                    // As a background thread it does not keep the process alive once the
                    // foreground threads end.
                    _watcher.IsBackground = true;
                    _watcher.Start();

                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("== Press any key to stop InstaIR Agent ==");
                    Logger.WriteEvent("Scheduler -> Start", "Check Files Ready Initialized!", false);
                }
                else
                {
                    Logger.WriteEvent("Scheduler -> Start", "Service starting thread!", false);

                    // Unregistered: a separate thread waits two seconds and then calls Stop on the
                    // outer SelbeRia instance, so Start returns at once without starting any
                    // collection.
                    new Thread(() =>
                    {
                        Thread.Sleep(2000);
                        SelbeRia.Instance.Stop();
                    }).Start();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged as three events and not rethrown, so a caller cannot tell
                // from Start whether the loop began.
                Logger.WriteEvent("Scheduler -> Start", "An exception occurred", false);
                Logger.WriteEvent("Scheduler -> Start", ex.Message ?? "", false);
                Logger.WriteEvent("Scheduler -> Start", ex.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Does not wait for the watcher thread; a collector already running keeps going, and the
        /// loop exits at its next _run check.
        /// </summary>
        public void Stop()
        {
            _run = false;

            if (_waiter != null)
            {
                _waiter.Set();
                _waiter.Set();
            }

            Logger.WriteEvent("Scheduler -> Stop", "Scheduler is stopping..", false);
        }

        /// <summary>
        /// Body of the watcher thread. The local counters start at 10, the same as every default
        /// interval, so on the first pass each collection whose ready flag is set runs at once.
        /// </summary>
        private void checkFilesReady()
        {

            Logger.WriteEvent("Scheduler -> checkFilesReady","filereadycheck second thread started successfully", true);

            int generalCollectInterval = 10;
            int sysmonLogCollectInterval = 10;
            int eventLogCollectInterval = 10;
            int inDepthAnalysisCollectInterval = 10;
            int macroScriptCollectInterval = 10;
            int autorunCollectInterval = 10;
            int inventoryCollectInterval = 10;
            int securitySoftwareCollectInterval = 10;
            int fileAnalysisCollectInterval = 10;
            int thorAnalysisCollectInterval = 10;
            int networkAdapterTrackerCollectInterval = 10;
            int securityControlCollectInterval = 10;
            int remediationCollectInterval = 10;
            int genericArtifactCollectInterval = 10;

            try
            {
                Logger.WriteEvent("Scheduler -> checkFilesReady", "Checking directories", true);

                // The backup and settings paths are rebuilt from the root path each time the
                // thread starts; the temp path comes from AgentPaths itself.
                AgentPaths.SetBackupPath(Path.Combine(AgentPaths.GetRootPath(), "uploaded"));
                AgentPaths.SetSettingsPath(Path.Combine(AgentPaths.GetRootPath(), "logs"));

                if (!Directory.Exists(AgentPaths.GetBackupPath()))
                {
                    Directory.CreateDirectory(AgentPaths.GetBackupPath());
                }

                if (!Directory.Exists(AgentPaths.GetSettingsPath()))
                {
                    Directory.CreateDirectory(AgentPaths.GetSettingsPath());
                }

                if (!Directory.Exists(AgentPaths.GetTempPath()))
                {
                    Directory.CreateDirectory(AgentPaths.GetTempPath());
                }

                if (!Directory.Exists(Path.Combine(AgentPaths.GetTempPath(), "logs")))
                {
                    Directory.CreateDirectory(Path.Combine(AgentPaths.GetTempPath(), "logs"));
                }

                Logger.WriteEvent("Scheduler -> checkFilesReady", "All directories check and created", false);
            }
            catch (Exception ex)
            {
                // If creating the directories fails, the error is logged and the loop still
                // starts, so collectors may run without these folders.
                Logger.WriteEvent("Scheduler -> checkFilesReady", "An exception occurred", false);
                Logger.WriteEvent("Scheduler -> checkFilesReady", ex.Message ?? "", false);
                Logger.WriteEvent("Scheduler -> checkFilesReady", ex.StackTrace ?? "", false);
            }

            while (_run)
            {
                Logger.WriteEvent("Scheduler -> checkFilesReady","Running...", true);

                // A full blocking garbage collection and a finalizer wait happen at the start of
                // every pass, before any collector runs.
                GC.Collect();
                GC.WaitForPendingFinalizers();

                Logger.WriteEvent("Scheduler -> checkFilesReady", "Garbage collection done", false);

                #region system info collection
                // General collection has no ready flag, so it runs whenever its counter is due,
                // whatever CollectionFinished has or has not reported.
                if (generalCollectInterval >= _generalCollectionInterval)
                {
                    SettingsCollector setColl = new SettingsCollector();
                    setColl.Collect();

                    DeviceInfoCollector deviceInfo = new DeviceInfoCollector();
                    deviceInfo.Collect();

                    Logger.WriteEvent("Scheduler -> checkFilesReady", "Printing Syncing Started", true);

                    AgentPaths.ClearTempFiles();

                    Logger.WriteEvent("Scheduler -> checkFilesReady", "Printing Syncing Done", false);

                    // Reads generalCollectionIntervalInMinutes after the run, so a changed setting
                    // affects the next wait and not the current one.
                    UpdateCollectionsInterval();

                    // Reset to 0 here and incremented at the end of this same pass, so with an
                    // interval of 15 the next run comes on the 15th following pass.
                    generalCollectInterval = 0;

                    Logger.WriteEvent("Scheduler -> checkFilesReady", $"General Collection having {_generalCollectionInterval} as IntervalTime", false);


                }
                #endregion

                #region sysmon log collection
                // Runs only when the counter is due and the previous sysmon run has been reported
                // finished; if CollectionFinished(SysmonLog) never arrives, this collection does
                // not start again.
                if (sysmonLogCollectInterval >= _sysmonLogCollectionInterval && _sysmonLogCollectWaiter)
                {
                    _sysmonLogCollectWaiter = false;

                    global::SelbeRia.Collections.SysmonLogCollector sysmonLogCls = new global::SelbeRia.Collections.SysmonLogCollector();
                    sysmonLogCls.Collect();

                    // The interval is reloaded from settings after each run; a missing or
                    // unparsable value falls back to 10.
                    SetCollectionInterval(CollectionType.SysmonLog, SettingsProvider.GetInstance().GetSetting("sysmonLogCollectionIntervalInMinutes"));

                    sysmonLogCollectInterval = 0;
                }
                #endregion

                #region eventlog collection
                if (eventLogCollectInterval >= _eventLogCollectionInterval && _eventLogCollectWaiter)
                {
                    _eventLogCollectWaiter = false;

                    EventLogCollector eventLogCls = new EventLogCollector();
                    eventLogCls.Collect();

                    SetCollectionInterval(CollectionType.EventLog, SettingsProvider.GetInstance().GetSetting("eventLogCollectionIntervalInMinutes"));

                    eventLogCollectInterval = 0;
                }
                #endregion

                #region in depth analysis
                if (inDepthAnalysisCollectInterval >= _inDepthAnalsysisCollectionInterval && _inDepthAnalysisCollectWaiter)
                {
                    _inDepthAnalysisCollectWaiter = false;

                    global::SelbeRia.Collections.InDepthAnalysis inDepthCls = new InDepthAnalysis();
                    inDepthCls.Collect();

                    SetCollectionInterval(CollectionType.InDepth, SettingsProvider.GetInstance().GetSetting("inDepthAnalysisCollectionIntervalInMinutes"));

                    inDepthAnalysisCollectInterval = 0;
                }
                #endregion

                #region macro info collection
                if (macroScriptCollectInterval >= _macroScriptCollectionInterval && _macroScriptCollectWaiter)
                {
                    _macroScriptCollectWaiter = false;

                    global::SelbeRia.Collections.MacroInfoCollector collectMacro = new global::SelbeRia.Collections.MacroInfoCollector();
                    collectMacro.Collect();

                    SetCollectionInterval(CollectionType.Macro, SettingsProvider.GetInstance().GetSetting("macroScriptCollectionIntervalInMinutes"));

                    macroScriptCollectInterval = 0;
                }
                #endregion
               

                #region Autoruns Collection
                // This block and the ones after it, apart from remediation, do not reload their
                // interval from settings; they keep the field's current value, which is 10 unless
                // SetCollectionInterval has been called for that type.
                if (autorunCollectInterval >= _autorunsCollectionInterval && _autorunsCollectWaiter)
                {
                    _autorunsCollectWaiter = false;

                    AutorunsCollector autoruns = new AutorunsCollector();
                    autoruns.Collect();

                    autorunCollectInterval = 0;
                }
                #endregion

                #region Inventory Collection
                if (inventoryCollectInterval >= _inventoryCollectionInterval && _inventoryWaiter)
                {
                    _inventoryWaiter = false;

                    InventoryCollector inventory = new InventoryCollector();
                    inventory.Collect();

                    inventoryCollectInterval = 0;
                }
                #endregion

                #region Security Software
                if (securitySoftwareCollectInterval >= _securitySoftwareCollectionInterval && _secuitySoftwareWaiter)
                {
                    _secuitySoftwareWaiter = false;

                    global::SelbeRia.Collections.SecuritySoftware ssCollect = new global::SelbeRia.Collections.SecuritySoftware();
                    ssCollect.Collect();

                    securitySoftwareCollectInterval = 0;
                }
                #endregion

                #region File Analysis
                if (fileAnalysisCollectInterval >= _fileAnalysisCollectionInterval && _fileAnalysisCollectWaiter)
                {
                    _fileAnalysisCollectWaiter = false;

                    global::SelbeRia.Collections.FileAnalysisCollector fileAnalysisCollect = new global::SelbeRia.Collections.FileAnalysisCollector();
                    fileAnalysisCollect.Collect();

                    fileAnalysisCollectInterval = 0;
                }
                #endregion

                #region Thor Analysis
                if (thorAnalysisCollectInterval >= _thorAnalysisCollectionInterval && _thorAnalysisCollectWaiter)
                {
                    _thorAnalysisCollectWaiter = false;

                    global::SelbeRia.Collections.ThorAnalysisCollector thorCollect = new global::SelbeRia.Collections.ThorAnalysisCollector();
                    thorCollect.Collect();

                    thorAnalysisCollectInterval = 0;
                }
                #endregion

                #region Network Adapter Tracking
                if (networkAdapterTrackerCollectInterval >= _networkAdapterTrackerCollectionInterval && _networkAdapterTrackerCollectWaiter)
                {
                    _networkAdapterTrackerCollectWaiter = false;

                    global::SelbeRia.Collections.NetworkAdapterTrackingCollector networkAdapterTrackerCollect = new global::SelbeRia.Collections.NetworkAdapterTrackingCollector();
                    networkAdapterTrackerCollect.Collect();

                    networkAdapterTrackerCollectInterval = 0;
                }
                #endregion

                #region Security Control
                if (securityControlCollectInterval >= _securityControllerCollectionInterval && _securityControllerCollectWaiter)
                {
                    _securityControllerCollectWaiter = false;

                    global::SelbeRia.Collections.SecurityControlCollector securityControlCollect = new global::SelbeRia.Collections.SecurityControlCollector();
                    securityControlCollect.Collect();

                    securityControlCollectInterval = 0;
                }
                #endregion

                #region Remediation Job
                // remediationJobsIntervalInMinutes is reloaded after each run, as the log and
                // analysis blocks above reload theirs.
                if (remediationCollectInterval >= _remediationJobsInterval && _remediationJobCollectWaiter)
                {
                    _remediationJobCollectWaiter = false;

                    global::SelbeRia.Collections.RemediationJobs remediationJobs = new RemediationJobs();
                    remediationJobs.Collect();

                    SetCollectionInterval(CollectionType.RemediationJob, SettingsProvider.GetInstance().GetSetting("remediationJobsIntervalInMinutes"));

                    remediationCollectInterval = 0;
                }
                #endregion

                #region Generic Artifacts
                if (genericArtifactCollectInterval >= _genericArtifactsCollectionInterval && _genericArtifactsCollectWaiter)
                {
                    _genericArtifactsCollectWaiter = false;

                    global::SelbeRia.Collections.GenericArtifactsCollector genericArtifacts = new GenericArtifactsCollector();
                    genericArtifacts.Collect();

                    genericArtifactCollectInterval = 0;
                }
                #endregion

                // Time between passes: 60 s normally, 10 s in debug. Collector time adds to each
                // pass, so the intervals are lower bounds.
                int sleepTime = 60000;
                if (_debug)
                {
                    sleepTime = 10000;
                }

                // Every counter advances once per pass, including those held back by a cleared
                // ready flag, so a held-back collection runs on the first pass after its flag
                // returns.
                generalCollectInterval++;
                sysmonLogCollectInterval++;
                eventLogCollectInterval++;
                inDepthAnalysisCollectInterval++;
                macroScriptCollectInterval++;
                securityControlCollectInterval++;
                networkAdapterTrackerCollectInterval++;
                securitySoftwareCollectInterval++;
                remediationCollectInterval++;
                autorunCollectInterval++;
                inventoryCollectInterval++;
                thorAnalysisCollectInterval++;
                fileAnalysisCollectInterval++;
                genericArtifactCollectInterval++;

                // Stop takes effect only after this sleep ends and _run is checked again.
                Thread.Sleep(sleepTime);
            }

        }

        /// <summary>
        /// Parses with int.TryParse, so a null, empty, non-numeric or out-of-range string becomes
        /// 10. Zero or a negative number is kept, and then the counter test passes on every pass.
        /// </summary>
        public void SetCollectionInterval( CollectionType collectionType, string intervalAsString)
        {
            int intervalAsInt = 0;
            if (!int.TryParse(intervalAsString, out intervalAsInt))
            {
                intervalAsInt = 10; //Default is 10 minutes
            }

            switch (collectionType)
            {
                case CollectionType.General:
                    // Writes go through the static Instance, so they reach the most recently
                    // constructed scheduler even when called on another object.
                    Instance._generalCollectionInterval = intervalAsInt;
                    break;
                case CollectionType.Inventory:
                    Instance._inventoryCollectionInterval = intervalAsInt;
                    break;
                case CollectionType.Autoruns:
                    Instance._autorunsCollectionInterval = intervalAsInt;
                    break;
                case CollectionType.SecuritySoftware:
                    Instance._securitySoftwareCollectionInterval = intervalAsInt;
                    break;
                case CollectionType.FileAnalysis:
                    Instance._fileAnalysisCollectionInterval = intervalAsInt;
                    break;
                case CollectionType.Thor:
                    Instance._thorAnalysisCollectionInterval = intervalAsInt;
                    break;
                case CollectionType.NetworkAdapter:
                    Instance._networkAdapterTrackerCollectionInterval = intervalAsInt;
                    break;
                case CollectionType.SecurityControl:
                    Instance._securityControllerCollectionInterval = intervalAsInt;
                    break;
                case CollectionType.RemediationJob:
                    Instance._remediationJobsInterval = intervalAsInt;
                    break;
                case CollectionType.GenericArtifacts:
                    Instance._genericArtifactsCollectionInterval = intervalAsInt;
                    break;
                case CollectionType.SysmonLog:
                    Instance._sysmonLogCollectionInterval = intervalAsInt;
                    break;
                case CollectionType.EventLog:
                    Instance._eventLogCollectionInterval = intervalAsInt;
                    break;
                case CollectionType.InDepth:
                    Instance._inDepthAnalsysisCollectionInterval = intervalAsInt;
                    break;
                case CollectionType.Macro:
                    Instance._macroScriptCollectionInterval = intervalAsInt;
                    break;
                default:
                    break;
            }
            // Logs the raw string, so after a fallback to 10 the log shows the original text
            // rather than the value in use.
            Logger.WriteEvent("Scheduler - SetCollectionInterval", $"Interval collection time of {collectionType}:{intervalAsString}", false);
        }

        /// <summary>
        /// Called when a collection completes, to set its ready flag back; the loop never sets
        /// these flags itself. General has no flag, and repeated calls just leave a flag true.
        /// </summary>
        public void CollectionFinished(CollectionType collectionType)
        {

            switch (collectionType)
            {
                case CollectionType.General:
                    {
                        break;
                    }
                case CollectionType.Inventory:
                    {
                        _inventoryWaiter = true;
                        break;
                    }
                case CollectionType.Autoruns:
                    {
                        _autorunsCollectWaiter = true;
                        break;
                    }
                case CollectionType.SecuritySoftware:
                    {
                        _secuitySoftwareWaiter = true;
                        break;
                    }
                case CollectionType.FileAnalysis:
                    {
                        _fileAnalysisCollectWaiter = true;
                        break;
                    }
                case CollectionType.Thor:
                    {
                        _thorAnalysisCollectWaiter = true;
                        break;
                    }
                case CollectionType.NetworkAdapter:
                    {
                        _networkAdapterTrackerCollectWaiter = true;
                        break;
                    }
                case CollectionType.SecurityControl:
                    {
                        _securityControllerCollectWaiter = true;
                        break;
                    }
                case CollectionType.RemediationJob:
                    {
                        _remediationJobCollectWaiter = true;
                        break;
                    }
                case CollectionType.GenericArtifacts:
                    {
                        _genericArtifactsCollectWaiter = true;
                        break;
                    }
                case CollectionType.SysmonLog:
                    {
                        _sysmonLogCollectWaiter = true;
                        break;
                    }
                case CollectionType.EventLog:
                    {
                        _eventLogCollectWaiter = true;
                        break;
                    }
                case CollectionType.InDepth:
                    {
                        _inDepthAnalysisCollectWaiter = true;
                        break;
                    }
                case CollectionType.Macro:
                    {
                        _macroScriptCollectWaiter = true;
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// Reloads only the General interval; other types are reloaded in their own loop blocks or
        /// not at all.
        /// </summary>
        private void UpdateCollectionsInterval()
        {
            SetCollectionInterval(CollectionType.General, SettingsProvider.GetInstance().GetSetting("generalCollectionIntervalInMinutes"));
        }

        /// <summary>
        /// Finds the agent's uninstall entry, searching the 32-bit registry view first and then the
        /// 64-bit one, and rewrites its UninstallString to name one executable in place of another.
        /// Keys are opened writable, so without write rights to HKLM the open throws and the
        /// exception is only logged.
        /// </summary>
        private void CheckUpdateArtifacts()
        {
            Logger.WriteEvent("Scheduler -> CheckUpdateArtifacts", "starting cleanup", false);

            string valueName = "DisplayName";
            string[] subKeys = { @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall" };
            string applicationName = "DORDETOAgent";

            //First find the uninstall key path where the agent is installed
            try
            {

            
                foreach (string path in subKeys)
                {
                    RegistryKey registryHive = null;
                    // The Wow6432Node path is read through the 32-bit view and the plain path
                    // through the 64-bit view.
                    if (path.Contains(@"Wow6432Node"))
                    {
                        registryHive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    }
                    else
                    {
                        registryHive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    }

                    RegistryKey uninstallSubKeyHandle = registryHive.OpenSubKey(path, true);
                    // A view without the uninstall key is skipped.
                    if (uninstallSubKeyHandle == null)
                    {
                        continue;
                    }
                    string[] subKeyNames = uninstallSubKeyHandle.GetSubKeyNames();
                    RegistryKey softwareKeyHandle = null;
                    foreach (string subKeyName in subKeyNames)
                    {
                        RegistryKey sofwareKeyNameHandle = uninstallSubKeyHandle.OpenSubKey(subKeyName, true);
                        // The DisplayName match is culture-sensitive and case-sensitive; an entry
                        // without a DisplayName compares as an empty string and never matches.
                        if (String.Equals(applicationName, sofwareKeyNameHandle.GetValue(valueName, string.Empty).ToString(), StringComparison.CurrentCulture))
                        {
                            softwareKeyHandle = sofwareKeyNameHandle;
                            break;
                        }
                    }

                    if (softwareKeyHandle != null)
                    {
                        //Now check for values
                        foreach (var softwareKeyValueName in softwareKeyHandle.GetValueNames())
                        {
                            if (softwareKeyValueName == "UninstallString")
                            {
                                string uninstallString = softwareKeyHandle.GetValue(softwareKeyValueName).ToString();
                                Logger.WriteEvent("Scheduler -> CheckUpdateArtifacts", "uninstall string: " + uninstallString + ".", false);

                                if (uninstallString.Contains("innounp.exe"))
                                {
                                    softwareKeyHandle.SetValue("UninstallString", uninstallString.Replace("innounp.exe", "unins000.exe"));
                                    Logger.WriteEvent("Scheduler -> CheckUpdateArtifacts", "new uninstall string: " + uninstallString.Replace("innounp.exe", "unins000.exe") + ".", false);
                                }
                                else
                                {
                                    Logger.WriteEvent("Scheduler -> CheckUpdateArtifacts", "old uninstall string contains unins000.exe, no change require", false);
                                }
                                // Only the UninstallString value is examined; the remaining value
                                // names are skipped once it is found.
                                break;
                            }
                        }
                        // Stops after the first view that holds the entry, so the 64-bit view is
                        // not searched when the 32-bit one matched.
                        break;
                    }

                    if (softwareKeyHandle != null)
                    {
                        softwareKeyHandle.Dispose();
                        softwareKeyHandle = null;
                    }
                    if (uninstallSubKeyHandle != null)
                    {
                        uninstallSubKeyHandle.Dispose();
                        uninstallSubKeyHandle = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteEvent("Scheduler -> CheckUpdateArtifacts", "An exception occurred", false);
                Logger.WriteEvent("Scheduler -> CheckUpdateArtifacts", ex.Message ?? "", false);
                Logger.WriteEvent("Scheduler -> CheckUpdateArtifacts", ex.StackTrace ?? "", false);
            }
        }

        private void ClearUpdateArtifacts()
        {
            // Every exception in this method is swallowed without logging, so a failed read or
            // delete leaves no trace.
            try
            {

                // GetDirectoryName of the root path gives its parent, so the rollout folder sits
                // beside the root folder, not inside it.
                string rolloutsPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(AgentPaths.GetRootPath()), "rollout");
                string completeFilePath = System.IO.Path.Combine(rolloutsPath, "complete.info");
                string completeFileContent = "";
                if (File.Exists(completeFilePath))
                {
                    completeFileContent = File.ReadAllText(completeFilePath);
                }

                // Goes on only when complete.info holds exactly 1; a missing file, other content,
                // or 1 followed by a newline returns at once.
                if (String.IsNullOrEmpty(completeFileContent) || completeFileContent != "1")
                {
                    return;
                }

                // When neither registry view has an uninstall entry for the agent, rollback.txt is
                // deleted; if an entry exists, the file stays.
                var oldUninstallRegistryKeyValue = RetrieveRegistryKeyValue("DORDETOAgent");
                if (oldUninstallRegistryKeyValue == null)
                {
                    string rollBackPath = System.IO.Path.Combine(rolloutsPath, "rollback.txt");
                    if (System.IO.File.Exists(rollBackPath))
                    {
                        System.IO.File.Delete(rollBackPath);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns every value of the first uninstall key whose DisplayName equals displayName, as
        /// strings keyed by value name, plus Path holding the key's full name; returns null when
        /// neither view has a match.
        /// </summary>
        private JObject RetrieveRegistryKeyValue(string displayName)
        {
            string[] subKeys = { @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall" };
            string keyValue = "DisplayName";
            JObject result = null;
            try
            {
                foreach (string path in subKeys)
                {
                    RegistryKey registryHive = null;

                    if (path.Contains("Wow6432Node"))
                    {
                        registryHive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    }
                    else
                    {
                        registryHive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    }
                    // The uninstall key is opened writable even though this method only reads, so
                    // it needs the same rights as CheckUpdateArtifacts.
                    RegistryKey uninstallSubKeyHandle = registryHive.OpenSubKey(path, true);
                    if (uninstallSubKeyHandle == null)
                    {
                        continue;
                    }
                    string[] subKeyNames = uninstallSubKeyHandle.GetSubKeyNames();
                    RegistryKey softwareKeyHandle = null;
                    foreach (string subKeyName in subKeyNames)
                    {
                        RegistryKey sofwareKeyNameHandle = uninstallSubKeyHandle.OpenSubKey(subKeyName);
                        if (string.Equals(displayName, sofwareKeyNameHandle.GetValue(keyValue, string.Empty).ToString(), StringComparison.CurrentCulture))
                        {
                            softwareKeyHandle = sofwareKeyNameHandle;
                            break;
                        }
                    }

                    //Now check for values
                    if (softwareKeyHandle != null)
                    {
                        result = new JObject();
                        foreach (var softwareKeyValueName in softwareKeyHandle.GetValueNames())
                        {
                            // ToString turns each value into text, so a multi-string value becomes
                            // System.String[] and a binary value becomes System.Byte[] rather than
                            // their contents.
                            result.Add(softwareKeyValueName, softwareKeyHandle.GetValue(softwareKeyValueName).ToString());
                        }

                        // JObject.Add throws on a duplicate name, so a key with its own value
                        // named Path ends in the catch below, and the already assigned, partly
                        // filled object is returned.
                        result.Add("Path", softwareKeyHandle.ToString());

                        break;
                    }
                    if (softwareKeyHandle != null)
                    {
                        softwareKeyHandle.Dispose();
                        softwareKeyHandle = null;
                    }
                    if (uninstallSubKeyHandle != null)
                    {
                        uninstallSubKeyHandle.Dispose();
                        uninstallSubKeyHandle = null;
                    }
                }
            }
            catch (Exception)
            {
            }

            // Because exceptions are swallowed, null means either no match or a failure before any
            // match.
            return result;
        }

        #endregion
    }
}
