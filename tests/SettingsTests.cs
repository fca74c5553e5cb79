using System.IO;
using AgentStorage;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SelbeRia.Tests
{
    [Collection("agent")]
    public class SettingsTests
    {
        private readonly Agent _agent;

        public SettingsTests(Agent agent)
        {
            _agent = agent;
            agent.Reset();
        }

        [Fact]
        public void SettingsComeFromDefaultsDatWithTheAgentParamsRule()
        {
            string agentParams = Path.Combine(_agent.Root, "agent_params");
            string url = _agent.ServerUrl + "/api";
            Assert.Equal("host-0001", SettingsProvider.GetInstance().GetSetting("hostId"));
            Assert.Null(SettingsProvider.GetInstance().GetSetting("missing"));

            // A valid URL is saved when agent_params is missing...
            Assert.Equal(url, File.ReadAllText(agentParams));
            JObject settings = _agent.Settings();
            settings["defenseURL"] = "http://127.0.0.1:9/api";
            _agent.UseSettings(settings);
            Assert.Equal("http://127.0.0.1:9/api", SettingsProvider.GetInstance().GetSetting("defenseURL"));
            Assert.Equal(url, File.ReadAllText(agentParams));

            // ...and used when the configured URL is not valid.
            settings["defenseURL"] = "";
            _agent.UseSettings(settings);
            Assert.Equal(url, SettingsProvider.GetInstance().GetSetting("defenseURL"));

            File.Delete(agentParams);
            _agent.UseSettings(settings);
            Assert.False(File.Exists(agentParams));
        }

        [Fact]
        public void DeviceGuidComesFromSettingsOrInfoDat()
        {
            Assert.Equal(_agent.Settings()["guiId"], SettingsProvider.GetInstance().GetDeviceGuid());

            JObject settings = _agent.Settings();
            settings.Remove("guiId");
            _agent.UseSettings(settings);
            Assert.Equal("", SettingsProvider.GetInstance().GetDeviceGuid() ?? "");

            File.WriteAllText(Path.Combine(_agent.Root, "Info.dat"), Crypto.Encrypt("guid-from-info-dat"));
            Assert.Equal("guid-from-info-dat", SettingsProvider.GetInstance().GetDeviceGuid());
        }

        [Fact]
        public void ClearTempFilesEmptiesTheErrorLogFolder()
        {
            string folder = Path.Combine(AgentPaths.GetTempPath(), "EEE_EagLe_EEE");
            Logger.WriteError("EEE_EagLe_EEE", "an error");
            Directory.CreateDirectory(Path.Combine(folder, "kept"));
            Assert.NotEmpty(Directory.GetFiles(folder));

            AgentPaths.ClearTempFiles();
            Assert.Empty(Directory.GetFiles(folder));
            Assert.True(Directory.Exists(Path.Combine(folder, "kept")));
        }
    }
}
