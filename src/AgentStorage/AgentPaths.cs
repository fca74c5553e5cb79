using System;
using System.IO;

namespace AgentStorage
{
    /// <summary>
    /// Static holder for directory paths set at startup. Each getter returns null until its setter
    /// is called.
    /// </summary>
    class AgentPaths
    {
        #region FilePath
        private static string _appDir;
        private static string _appdataDir;
        private static string _logDir;
        private static string _reasondataDir;
        public static string GetRootPath()
        {
            return _appDir;
        }
        public static void SetRootPath(string value)
        {
            _appDir = value;
        }
        /// <summary>
        /// The names don't match the fields: GetBackupPath reads _appdataDir, GetSettingsPath reads
        /// _logDir, and GetTempPath reads _reasondataDir.
        /// </summary>
        public static string GetBackupPath()
        {
            return _appdataDir;
        }
        public static void SetBackupPath(string value)
        {
            _appdataDir = value;
        }
        public static string GetSettingsPath()
        {
            return _logDir;
        }
        public static void SetSettingsPath(string value)
        {
            _logDir = value;
        }
        public static string GetTempPath()
        {
            return _reasondataDir;
        }
        public static void SetTempPath(string value)
        {
            _reasondataDir = value;
        }
        public static void ClearTempFiles()
        {
            // Throws if the temp path was never set, because Path.Combine rejects null.
            string eeelog = Path.Combine(GetTempPath(), "EEE_EagLe_EEE");
            if (Directory.Exists(eeelog))
            {
                // Only files directly in the folder are deleted; subfolders and the folder itself
                // stay.
                foreach (string file in Directory.GetFiles(eeelog))
                {
                    // One locked file is logged and skipped, so the remaining files still get
                    // deleted.
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteError(@"EEE_EagLe_EEE", @"刪除" + eeelog + "時Error");
                        Logger.WriteError(@"EEE_EagLe_EEE", ex.Message ?? "");
                        Logger.WriteError(@"EEE_EagLe_EEE", ex.StackTrace ?? "");
                    }
                }
            }
        }
        #endregion
    }
}
