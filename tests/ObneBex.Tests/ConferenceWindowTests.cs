using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ObneBex.Services.Camera.Window;
using Xunit;

namespace ObneBex.Tests
{
    /// <summary>
    /// The conference window's rules that run without WPF: session state, the participant rows,
    /// and the one-action-at-a-time coordinator. (The paging and command-state controllers take WPF
    /// controls in their constructors, which this test host cannot load.)
    /// </summary>
    public class ConferenceWindowTests
    {
        [Fact]
        public void SessionStateFollowsDeviceTruthAndKeepsPushToTalkConsistent()
        {
            ConferenceWindowSessionState state = new ConferenceWindowSessionState();
            Assert.False(state.IsPrivateCall);
            Assert.Equal(string.Empty, state.PrivateCallTarget);

            state.ConfigurePrivateCall("  bob  ");
            Assert.True(state.IsPrivateCall);
            Assert.Equal("bob", state.PrivateCallTarget);
            state.ConfigurePrivateCall(null);
            Assert.True(state.IsPrivateCall);
            Assert.Equal(string.Empty, state.PrivateCallTarget);

            // Holding push-to-talk opens the microphone; a device update with the microphone off
            // drops the hold.
            state.SetPushToTalkHeld(true);
            Assert.True(state.PushToTalkHeld);
            Assert.True(state.MicrophoneOn);
            state.ApplyDeviceState(false, true);
            Assert.False(state.PushToTalkHeld);
            Assert.False(state.MicrophoneOn);
            Assert.True(state.CameraOn);

            // Turning the microphone off by intent leaves the hold as it is.
            state.SetPushToTalkHeld(true);
            state.SetMicrophone(false);
            Assert.True(state.PushToTalkHeld);

            // Hands-free releases a held push-to-talk.
            state.SetHandsFree(true);
            Assert.True(state.HandsFree);
            Assert.False(state.PushToTalkHeld);

            // The device update leaves screen sharing alone; the media update sets it.
            state.SetScreenSharing(true);
            state.ApplyDeviceState(true, false);
            Assert.True(state.ScreenSharing);
            state.ApplyMediaState(true, false, false);
            Assert.False(state.ScreenSharing);
            Assert.True(state.MicrophoneOn);
            Assert.False(state.CameraOn);
        }

        [Fact]
        public void ParticipantRowsKeepOrderTrimAndNeverStayEmpty()
        {
            ConferenceParticipantViewModel model = new ConferenceParticipantViewModel();
            model.Replace(new[] { "  carol  [CAM / MIC]", "", null, "alice", "  " });
            Assert.Equal(new[] { "carol  [CAM / MIC]", "alice" }, model.Rows);

            model.Replace(null);
            Assert.Equal(new[] { "No active participants" }, model.Rows);
        }

        [Fact]
        public async Task ActionCoordinatorRunsOneActionAtATimeAndReportsFailures()
        {
            List<string> log = new List<string>();
            int refreshes = 0;
            ConferenceActionCoordinator coordinator = new ConferenceActionCoordinator(
                busy => log.Add("busy=" + busy),
                (text, error) => log.Add((error ? "error:" : "status:") + text),
                () => refreshes++);

            TaskCompletionSource<bool> gate = new TaskCompletionSource<bool>();
            bool secondRan = false;
            Task first = coordinator.RunAsync("Working...", () => gate.Task);
            Assert.True(coordinator.IsBusy);

            // A second action while the first runs is dropped, not queued.
            await coordinator.RunAsync("Other...", () => { secondRan = true; return Task.CompletedTask; });
            Assert.False(secondRan);

            gate.SetResult(true);
            await first;
            Assert.False(coordinator.IsBusy);
            Assert.Equal(1, refreshes);
            Assert.Equal(new[] { "busy=True", "status:Working...", "busy=False" }, log);

            log.Clear();
            await coordinator.RunAsync("Failing...", () => throw new InvalidOperationException("device gone"));
            Assert.False(coordinator.IsBusy);
            Assert.Equal(2, refreshes);
            Assert.Contains("error:Conference action failed: device gone", log);
        }
    }
}
