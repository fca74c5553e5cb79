using System;
using System.IO;

namespace SelbeRia.Tests
{
    /// <summary>
    /// A fresh folder under the system's temp folder for one test.
    /// </summary>
    public static class TestFolder
    {
        public static readonly string BinPath = AppDomain.CurrentDomain.BaseDirectory;

        public static string Create()
        {
            string folder = Path.Combine(Path.GetTempPath(), "selberia-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
