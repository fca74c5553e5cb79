// Stand-in for the collector programs that ship beside the agent: the event export program
// (EventExporter.exe), FileAnalyzer.exe and Thor64.exe. Copied into the agent's folder under
// those names, it acts as the program it is named. Each reads the config its collector writes
// (the last argument) and writes the files named there: what it was asked to do and with what
// input, its state, and the error file for a policy it cannot use. There is no engine behind it:
// it finds no events, detections or matches.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace CollectorStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string name = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
            JObject config = JObject.Parse(File.ReadAllText(args[args.Length - 1]));
            Console.WriteLine(name + " stand-in, config " + args[args.Length - 1]);
            switch (name)
            {
                case "EventExporter":
                    return ExportEvents(config);
                case "FileAnalyzer":
                    return AnalyzeFile(config);
                case "Thor64":
                    return Scan(config);
                default:
                    Console.WriteLine("Copy this program as EventExporter.exe, FileAnalyzer.exe or Thor64.exe");
                    return 2;
            }
        }

        /// <summary>
        /// The policy names the event logs to export in CollectType; one that names none, or
        /// names them in another form, is a policy it cannot use.
        /// </summary>
        private static int ExportEvents(JObject config)
        {
            JArray logs = config["Policy"]?["CollectType"] as JArray;
            if (logs == null || logs.Count == 0 || logs.Any(log => log.Type != JTokenType.String))
            {
                JObject error = new JObject { { "error", "the policy names no event logs to export" }, { "policy", config["Policy"] } };
                File.WriteAllText((string)config["ErrorPath"], error.ToString());
                return 1;
            }
            JObject output = new JObject { { "program", "EventExporter" }, { "input", config }, { "logs", logs }, { "events", new JArray() } };
            File.WriteAllText((string)config["OutputPath"], output.ToString());
            return 0;
        }

        /// <summary>
        /// Inspects the schedule's file: whether it exists and its size.
        /// </summary>
        private static int AnalyzeFile(JObject config)
        {
            string path = config["schedules"]?["file"]?["path"]?.ToString();
            if (string.IsNullOrEmpty(path))
            {
                File.WriteAllText((string)config["state_path"], new JObject { { "status", "failed" }, { "message", "the schedule names no file path" } }.ToString());
                return 1;
            }
            JObject file = new JObject { { "path", path }, { "exists", File.Exists(path) }, { "size", File.Exists(path) ? new FileInfo(path).Length : 0 } };
            JObject upload = new JObject { { "program", "FileAnalyzer" }, { "action", config["action"] }, { "input", config["schedules"] }, { "file", file }, { "detections", new JArray() } };
            File.WriteAllText((string)config["upload_path"], upload.ToString());
            File.WriteAllText((string)config["state_path"], new JObject { { "status", "done" }, { "file", path } }.ToString());
            return 0;
        }

        /// <summary>
        /// Lists the signature files in ThorDataDirectory and writes an empty result table.
        /// </summary>
        private static int Scan(JObject config)
        {
            string dataDirectory = (string)config["ThorDataDirectory"];
            JObject output = new JObject { { "program", "Thor64" }, { "input", config } };
            if (!Directory.Exists(dataDirectory))
            {
                output.Add("error", "no signature data in " + dataDirectory);
                File.WriteAllText((string)config["OutputFile"], output.ToString());
                return 1;
            }
            output.Add("signatures", new JArray(Directory.GetFiles(dataDirectory, "*", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(file => file)));
            output.Add("matches", 0);
            File.WriteAllText((string)config["ResultsFile"], "Rule,Score,Path" + Environment.NewLine);
            File.WriteAllText((string)config["OutputFile"], output.ToString());
            return 0;
        }
    }
}
