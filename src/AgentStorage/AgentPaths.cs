/*
 * Holds four process-wide directory paths in static fields, each read and written through a
 * Get/Set pair, and empties one temp subfolder. The paths start as null and are set by the caller
 * before use; DNSHelper reads the root path to place its backup file. ClearTempFiles joins the
 * temp path with a fixed folder name and deletes each file in it, logging and skipping any file
 * that cannot be deleted.
 */
using System;
using System.IO;

namespace AgentStorage
{
    class AgentPaths
    {
        #region FilePath
        private static string _appDir;
        private static string _backupDir;
        private static string _settingsDir;
        private static string _tempDir;
        public static string GetRootPath()
        {
            return _appDir;
        }
        public static void SetRootPath(string value)
        {
            _appDir = value;
        }
        public static string GetBackupPath()
        {
            return _backupDir;
        }
        public static void SetBackupPath(string value)
        {
            _backupDir = value;
        }
        public static string GetSettingsPath()
        {
            return _settingsDir;
        }
        public static void SetSettingsPath(string value)
        {
            _settingsDir = value;
        }
        public static string GetTempPath()
        {
            return _tempDir;
        }
        public static void SetTempPath(string value)
        {
            _tempDir = value;
        }
        public static void ClearTempFiles()
        {
            // The temp path has to be set first, since Path.Combine throws on a null first
            // argument.
            string eeelog = Path.Combine(GetTempPath(), "EEE_EagLe_EEE");
            if (Directory.Exists(eeelog))
            {
                // Directory.GetFiles lists only the top level, so subfolders and their contents
                // stay in place.
                foreach (string file in Directory.GetFiles(eeelog))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        // The message names the folder rather than the file; after logging, the
                        // loop goes on with the next file.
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
