/*
 * Checks ReapersIceConfiguration.Load. Load takes STUN URLs and an ICE gathering timeout from
 * environment variables and adds any TURN servers set at runtime. The variables are process-wide
 * and the TURN settings persist, so the test saves them first and restores or clears them in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObneBex.Services.Camera;
using ObneBex.Services.Camera.Sipsorcery;
using Xunit;

namespace ObneBex.Tests
{
    public class ConferenceCallsTests
    {
        [Fact]
        public void IceConfigurationKeepsSafeStunAndTurnUrlsAndClampsTheTimeout()
        {
            string previousStun = Environment.GetEnvironmentVariable("RCZ_WEBRTC_STUN_URLS");
            string previousTimeout = Environment.GetEnvironmentVariable("RCZ_WEBRTC_ICE_GATHERING_TIMEOUT_MS");
            try
            {
                // The URLs are separated by semicolons, commas and a newline. The http URL and the
                // one containing a pipe are dropped, and the two valid stun URLs are kept in
                // order.
                Environment.SetEnvironmentVariable("RCZ_WEBRTC_STUN_URLS",
                    "stun:stun-a.test.invalid:3478; http://web.test.invalid, stun:bad|pipe.test.invalid\nstun:stun-b.test.invalid:3478");
                // A timeout of 999 is raised to the 4000 ms minimum.
                Environment.SetEnvironmentVariable("RCZ_WEBRTC_ICE_GATHERING_TIMEOUT_MS", "999");
                // Only the turns: entry is kept from the TURN list, where it carries the username;
                // the stun: entry is dropped.
                ReapersIceConfiguration.SetRuntimeTurnConfiguration(
                    "turns:turn.test.invalid:5349,stun:not-turn.test.invalid", "user", "secret", DateTime.UtcNow.AddHours(1));

                ReapersIceConfiguration configuration = ReapersIceConfiguration.Load();
                List<string> urls = configuration.IceServers.Select(server => server.urls).ToList();
                Assert.Equal(new[] { "stun:stun-a.test.invalid:3478", "stun:stun-b.test.invalid:3478", "turns:turn.test.invalid:5349" }, urls);
                Assert.True(configuration.TurnConfigured);
                Assert.Equal("user", configuration.IceServers[2].username);
                Assert.Equal(4000, configuration.GatheringTimeoutMilliseconds);
                Assert.Contains("TURN=configured", configuration.Summary);

                ReapersIceConfiguration.ClearRuntimeTurnConfiguration();
                Environment.SetEnvironmentVariable("RCZ_WEBRTC_STUN_URLS", "http://only-bad.test.invalid");
                Environment.SetEnvironmentVariable("RCZ_WEBRTC_ICE_GATHERING_TIMEOUT_MS", "not a number");
                // With no usable STUN URL, Load falls back to one default stun URL. A timeout that
                // cannot be parsed becomes 12000 ms.
                ReapersIceConfiguration fallback = ReapersIceConfiguration.Load();
                Assert.Single(fallback.IceServers);
                Assert.StartsWith("stun:", fallback.IceServers[0].urls);
                Assert.False(fallback.TurnConfigured);
                Assert.Equal(12000, fallback.GatheringTimeoutMilliseconds);

                // A plain turn: URL with an expiry only 30 seconds away is refused with
                // ArgumentException.
                Assert.Throws<ArgumentException>(() => ReapersIceConfiguration.SetRuntimeTurnConfiguration(
                    "turn:turn.test.invalid", "user", "secret", DateTime.UtcNow.AddSeconds(30)));
            }
            finally
            {
                // The runtime TURN settings outlive this test, so they are cleared here to keep
                // them from affecting other tests.
                ReapersIceConfiguration.ClearRuntimeTurnConfiguration();
                Environment.SetEnvironmentVariable("RCZ_WEBRTC_STUN_URLS", previousStun);
                Environment.SetEnvironmentVariable("RCZ_WEBRTC_ICE_GATHERING_TIMEOUT_MS", previousTimeout);
            }
        }
    }
}
