using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SelbeRia;
using Xunit;

namespace SelbeRia.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The agent started as its README starts it: Main's service under mono-service, with
        /// settings that hold no registration key.
        /// </summary>
        [Fact]
        public void ServiceTakesUnregisteredPathAndAnswersPauseContinueAndStop()
        {
            string folder = Agent.NewFolder();
            foreach (string file in new[] { "SelbeRia.exe", "Newtonsoft.Json.dll", "Windows.StandIn.dll" })
            {
                File.Copy(Path.Combine(Agent.BinPath, file), Path.Combine(folder, file));
            }
            File.WriteAllText(Path.Combine(folder, "Defaults.dat"), Crypto.Encrypt("{ \"defenseURL\": \"http://127.0.0.1:1/api\" }"));

            List<string> lines = new List<string>();
            ProcessStartInfo startInfo = new ProcessStartInfo("mono-service", $"--no-daemon -l:{folder}/service.lock -d:{folder} SelbeRia.exe");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using (Process host = Process.Start(startInfo))
            {
                host.OutputDataReceived += (sender, e) => { lock (lines) { if (e.Data != null) lines.Add(e.Data); } };
                host.BeginOutputReadLine();
                Func<string, int, bool> seen = (text, count) => Agent.WaitFor(() => { lock (lines) { return lines.Count(l => l.Contains(text)) >= count; } }, 15);
                try
                {
                    Assert.True(seen("Scheduler is stopping..", 1), "the unregistered path stops the scheduler");
                    lock (lines)
                    {
                        string log = string.Join("\n", lines);
                        Assert.Contains("Scheduler initializing...", log);
                        Assert.Contains("isRegistered is false", log);
                        Assert.Contains("Service starting thread!", log);
                        Assert.DoesNotContain("Check Files Ready Initialized!", log);
                    }

                    Signal(host, "USR1");
                    Assert.True(seen("Scheduler is stopping..", 2), "pause stops the scheduler");
                    Signal(host, "USR2");
                    Assert.True(seen("Scheduler initializing...", 2), "continue builds a new scheduler");
                    Assert.True(seen("Scheduler is stopping..", 3), "the new scheduler takes the unregistered path too");
                    Signal(host, "TERM");
                    Assert.True(host.WaitForExit(10000), "TERM ends the host");
                }
                finally
                {
                    if (!host.HasExited)
                    {
                        host.Kill();
                    }
                    Directory.Delete(folder, true);
                }
            }
        }

        private static void Signal(Process process, string signal)
        {
            Process.Start("kill", $"-{signal} {process.Id}").WaitForExit();
        }
    }
}
