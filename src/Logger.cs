using System;
using System.IO;
using AgentStorage;

/// <summary>
/// The agent's log. Every line goes to the console; a line asked for the file also goes to the
/// day's file in the temp folder's "logs" folder, and WriteError lines go to the day's file in the
/// named folder under the temp folder. Lines from the collector threads are written one at a time.
/// </summary>
public static class Logger
{
    private static readonly object _lock = new object();

    public static void Log2(string message, bool logToFile)
    {
        Write(logToFile ? "logs" : null, message);
    }

    public static void WriteEvent(string source, string message, bool logToFile)
    {
        Log2(source + " : " + message, logToFile);
    }

    public static void WriteError(string folder, string message)
    {
        Write(folder, message);
    }

    private static void Write(string folder, string message)
    {
        string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message;
        lock (_lock)
        {
            Console.WriteLine(line);
            // Before the temp folder is set, or when the file cannot be written, the line stays
            // on the console only.
            if (folder != null && AgentPaths.GetTempPath() != null)
            {
                try
                {
                    string folderPath = Path.Combine(AgentPaths.GetTempPath(), folder);
                    Directory.CreateDirectory(folderPath);
                    File.AppendAllText(Path.Combine(folderPath, DateTime.Now.ToString("yyyyMMdd") + ".log"), line + Environment.NewLine);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Logger could not write to " + folder + ": " + ex.Message);
                }
            }
        }
    }
}
