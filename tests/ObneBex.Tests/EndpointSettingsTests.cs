using System;
using System.Linq;
using Xunit;

namespace ObneBex.Tests
{
    public class EndpointSettingsTests
    {
        [Fact]
        public void EndpointsComeFromTheDeveloperOverrides()
        {
            Environment.SetEnvironmentVariable("RCZ_ALLOW_ENDPOINT_OVERRIDES", "true");
            Environment.SetEnvironmentVariable("RCZ_SERVER_ADDRESS", "127.0.0.1");
            Environment.SetEnvironmentVariable("RCZ_TEXT_PORT", "40111");
            Environment.SetEnvironmentVariable("RCZ_VOICE_PORT", "40112");
            Environment.SetEnvironmentVariable("RCZ_FILE_SERVER_BASE_URL", "https://127.0.0.1:40113");

            NetworkEndpointSettings settings = NetworkEndpointSettings.Current;

            Assert.Equal("127.0.0.1", settings.ServerAddress);
            Assert.Equal(40111, settings.TextPort);
            Assert.Equal(40112, settings.VoicePort);
            Assert.Equal("https://127.0.0.1:40113/upload", settings.GetFileUploadUrlCandidates().First());
            Assert.Equal("https://127.0.0.1:40113/downloads/update.json", settings.GetUpdateManifestUrlCandidates().First());
        }
    }
}
