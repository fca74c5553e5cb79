using System;
using System.Diagnostics;
using System.Management;

namespace ProcessActions
{
    public static class ProcessHelper
    {
        /// <summary>
        /// Ends every running process of the program at programPath whose command line names
        /// argumentPath, as WMI's Win32_Process lists them. Failures are logged, not thrown.
        /// </summary>
        public static void KillMatchingProcesses(string programPath, string argumentPath)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessId, ExecutablePath, CommandLine FROM Win32_Process"))
                {
                    foreach (ManagementObject process in searcher.Get())
                    {
                        string executablePath = process["ExecutablePath"]?.ToString();
                        string commandLine = process["CommandLine"]?.ToString();
                        if (string.Equals(executablePath, programPath, StringComparison.OrdinalIgnoreCase) && commandLine != null && commandLine.IndexOf(argumentPath, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            try
                            {
                                Process.GetProcessById(Convert.ToInt32(process["ProcessId"])).Kill();
                                Logger.Log2("KillMatchingProcesses ended process " + process["ProcessId"] + " : " + commandLine, false);
                            }
                            catch (Exception ex)
                            {
                                Logger.Log2("KillMatchingProcesses could not end process " + process["ProcessId"], false);
                                Logger.Log2(ex.Message ?? "", false);
                                Logger.Log2(ex.StackTrace ?? "", false);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log2("KillMatchingProcesses failed", false);
                Logger.Log2(ex.Message ?? "", false);
                Logger.Log2(ex.StackTrace ?? "", false);
            }
        }
    }
}
