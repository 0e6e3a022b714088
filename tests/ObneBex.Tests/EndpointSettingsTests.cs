using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

namespace ObneBex.Tests
{
    public class EndpointSettingsTests
    {
        /// <summary>
        /// The endpoint settings are read once per process, so the overrides are set before any test
        /// runs: whatever a test reaches through NetworkEndpointSettings stays on this machine.
        /// </summary>
        [ModuleInitializer]
        internal static void PointEndpointsAtLoopback()
        {
            Environment.SetEnvironmentVariable("RCZ_ALLOW_ENDPOINT_OVERRIDES", "true");
            Environment.SetEnvironmentVariable("RCZ_SERVER_ADDRESS", "127.0.0.1");
            Environment.SetEnvironmentVariable("RCZ_TEXT_TLS_SERVER_NAME", "127.0.0.1");
            Environment.SetEnvironmentVariable("RCZ_TEXT_PORT", "40111");
            Environment.SetEnvironmentVariable("RCZ_VOICE_PORT", "40112");
            Environment.SetEnvironmentVariable("RCZ_FILE_SERVER_BASE_URL", "https://127.0.0.1:40113");
        }

        [Fact]
        public void EndpointsComeFromTheDeveloperOverrides()
        {
            NetworkEndpointSettings settings = NetworkEndpointSettings.Current;

            Assert.Equal("127.0.0.1", settings.ServerAddress);
            Assert.Equal(40111, settings.TextPort);
            Assert.Equal(40112, settings.VoicePort);
            Assert.Equal("https://127.0.0.1:40113/upload", settings.GetFileUploadUrlCandidates().First());
            Assert.Equal("https://127.0.0.1:40113/downloads/update.json", settings.GetUpdateManifestUrlCandidates().First());
        }
    }
}
