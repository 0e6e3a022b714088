/*
 * Exercises the client services behind rooms, social lists, chat sending, moderation logging and
 * uploads, each through its public entry point. Blocked users, invites and private-window setup
 * are pure text rules, checked directly. The send test pairs a real loopback socket with
 * ServerWriterSynchronization to show that a message goes out only while its writer is still the
 * current one. The audit test reads back the day file that the trail appends to, and the upload
 * tests run FileUploadCoordinator against a local HttpListener that records the request and
 * answers in the pipe-separated OK format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObneBex.Services;
using ObneBex.Services.FileTransfer;
using ObneBex.Services.Networking;
using ObneBex.Services.Rooms;
using ObneBex.Services.Social;
using Xunit;

namespace ObneBex.Tests
{
    public class BlockedUsersSettingsTests
    {
        [Fact]
        public void BlockedUsersRoundTripThroughTheSettingsText()
        {
            // Blank and null names are dropped, the later "alice" merges into "Alice" regardless
            // of case, and the rest is sorted without regard to case into one comma-separated line
            // that Parse splits back into the same list.
            string value = BlockedUserSettingsFormat.Serialize(new[] { "zed", "Alice", "bob", "alice", " ", null });

            Assert.Equal("Alice,bob,zed", value);
            Assert.Equal(new List<string> { "Alice", "bob", "zed" }, BlockedUserSettingsFormat.Parse(value));
        }
    }

    public class RoomWorkflowTests
    {
        [Fact]
        public void InviteBuildsTheInvitePacketOrIsRefused()
        {
            RoomWorkflowCoordinator coordinator = new RoomWorkflowCoordinator(new RoomWorkflowState());

            // The name is trimmed into the INVITE packet, and on success the error comes back as
            // an empty string, not null.
            Assert.True(coordinator.TryBuildInviteCommand(" bob ", true, out string command, out string error));
            Assert.Equal("INVITE|bob", command);
            Assert.Equal(string.Empty, error);

            // Refused without a connection or a name.
            Assert.False(coordinator.TryBuildInviteCommand("bob", false, out command, out error));
            // On refusal the out command is reset to an empty string rather than keeping the
            // packet from the earlier successful call.
            Assert.Equal(string.Empty, command);
            Assert.Equal("You are not connected.", error);

            Assert.False(coordinator.TryBuildInviteCommand("  ", true, out command, out error));
            Assert.Equal("Enter a username to invite.", error);
        }

        [Fact]
        public void PrivateAndPublicInvitesAreParsed()
        {
            RoomWorkflowCoordinator coordinator = new RoomWorkflowCoordinator(new RoomWorkflowState());

            // The password takes every field after the room name, pipes included, so "pw|x" stays
            // whole.
            Assert.True(coordinator.TryParsePrivateInvite("PRIVATEINVITE|alice|Den|pw|x", out RoomInvite privateInvite));
            Assert.Equal("alice", privateInvite.FromUser);
            Assert.Equal("Den", privateInvite.RoomName);
            Assert.Equal("pw|x", privateInvite.Password);
            Assert.True(privateInvite.IsPrivate);

            Assert.True(coordinator.TryParsePublicInvite("ROOMINVITE|alice|Lobby 2", out RoomInvite publicInvite));
            Assert.Equal("Lobby 2", publicInvite.RoomName);
            Assert.False(publicInvite.IsPrivate);

            // A public invite with no room-name field is refused.
            Assert.False(coordinator.TryParsePublicInvite("ROOMINVITE|alice", out publicInvite));
        }

        [Fact]
        public void PrivateWindowConfigurationKeepsTheCredentialsAndNamesABlankRoom()
        {
            RoomWorkflowState state = new RoomWorkflowState();
            RoomWorkflowCoordinator coordinator = new RoomWorkflowCoordinator(state);

            // A blank room name falls back to the user's own private room.
            PrivateRoomWindowConfiguration plan = coordinator.ConfigurePrivateWindow(" bob ", "  ", " secret ");

            // The plan's values are trimmed, and the same password is also stored on the shared
            // RoomWorkflowState along with both private-window flags.
            Assert.Equal("bob", plan.Username);
            Assert.Equal("bob Private Room", plan.RoomName);
            Assert.Equal("secret", plan.Password);
            Assert.True(state.IsPrivateRoomWindowInstance);
            Assert.True(state.PrivateRoomEnabled);
            Assert.Equal("secret", state.PrivateRoomPassword);
        }
    }

    public class PublicChatSendTests
    {
        [Fact]
        public async Task RoomMessageGoesOutAsOneMsgLineButNotOnAReplacedConnection()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // The accept is started before connecting, so the pending accept pairs with this
                // client's connection.
                Task<TcpClient> accept = listener.AcceptTcpClientAsync();
                using (TcpClient client = new TcpClient())
                {
                    await client.ConnectAsync(IPAddress.Loopback, port);
                    using (TcpClient peer = await accept)
                    using (StreamReader peerReader = new StreamReader(peer.GetStream(), new UTF8Encoding(false)))
                    {
                        // AutoFlush pushes each line to the socket at once, so the peer can read
                        // it without a later flush.
                        StreamWriter messageWriter = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
                        StreamWriter currentWriter = messageWriter;

                        // SendMessage -> SendServerPacketAsync: sent only while this writer is the current one.
                        await ServerWriterSynchronization.SendAsync(
                            messageWriter, "MSG|hello room", () => ReferenceEquals(messageWriter, currentWriter), CancellationToken.None);
                        // WaitAsync bounds each read at five seconds, so a lost line fails the
                        // test instead of hanging it.
                        Assert.Equal("MSG|hello room", await peerReader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5)));

                        // A reconnect replaced the writer: the message is refused and nothing reaches the old socket.
                        currentWriter = new StreamWriter(Stream.Null);
                        // The predicate now compares against a different writer, so SendAsync
                        // refuses with an IOException.
                        await Assert.ThrowsAsync<IOException>(() => ServerWriterSynchronization.SendAsync(
                            messageWriter, "MSG|too late", () => ReferenceEquals(messageWriter, currentWriter), CancellationToken.None));
                        client.Close();
                        // After the client closes, the peer reads null, meaning end of stream with
                        // no pending line, which proves "MSG|too late" never reached the socket.
                        Assert.Null(await peerReader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5)));
                    }
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }

    public class ModerationAuditTrailTests
    {
        [Fact]
        public void AnEventIsWrittenAsOneTabSeparatedLine()
        {
            // A random marker picks this run's line out of a day file that other runs may already
            // have appended to.
            string marker = "target" + Guid.NewGuid().ToString("N").Substring(0, 8);

            // The file is named by the UTC day, which may turn between the write and the read.
            DateTime before = DateTime.UtcNow;
            // The reason carries a line break and a tab; the assertions below expect both to
            // become spaces, so the event stays one tab-separated line.
            ObneBex.Services.Moderation.ModerationAuditTrail.Record("ARMED", 7, "KICK", "Lobby", marker, "PENDING", "line\nbreak\tand tab");
            DateTime after = DateTime.UtcNow;

            string line = null;
            foreach (DateTime day in new[] { before, after })
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "Moderation",
                    "moderation_" + day.ToString("yyyyMMdd") + ".audit");
                // Checking both dates covers a write and a read that straddle UTC midnight, and
                // only the first file with a match is used.
                if (line == null && File.Exists(path))
                    line = Array.Find(File.ReadAllLines(path), l => l.Contains("target=" + marker));
            }
            Assert.NotNull(line);
            Assert.Contains("\tstage=ARMED\tgeneration=7\taction=KICK\troom=Lobby\t", line);
            Assert.Contains("\tresult=PENDING\treason=line break and tab", line);
        }
    }

    public class FileUploadCoordinatorTests
    {
        /// <summary>
        /// Starts an HTTP listener on a free loopback port, trying again when another socket took
        /// the port between the probe and the start.
        /// </summary>
        private static HttpListener StartLoopbackListener(out int port)
        {
            // A throwaway TcpListener asks the OS for a free port, and the HttpListener then binds
            // to it; something else may take that port in between.
            for (int attempt = 0; ; attempt++)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();

                HttpListener listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                try
                {
                    // Start throws HttpListenerException when the port was taken; attempts 0
                    // through 19 retry with a fresh port, and the 21st failure propagates out of
                    // the loop.
                    listener.Start();
                    return listener;
                }
                catch (HttpListenerException) when (attempt < 20)
                {
                    listener.Close();
                }
            }
        }

        private static string CreateTempFile(int size)
        {
            string path = Path.Combine(Path.GetTempPath(), "rcz-upload-" + Guid.NewGuid().ToString("N") + ".png");
            byte[] data = new byte[size];
            // The fixed seed of 7 makes the file content the same on every run.
            new Random(7).NextBytes(data);
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public async Task UploadPostsTheFileWithProgressAndReturnsThePublishedUrl()
        {
            string path = CreateTempFile(300000);
            byte[] received = null;
            NameValueHeaders headers = null;
            int port;

            using (HttpListener listener = StartLoopbackListener(out port))
            {
                string endpoint = "http://127.0.0.1:" + port + "/upload";
                Task server = Task.Run(async () =>
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    // Headers are copied out of the request so the test thread can still read them
                    // after the response is closed.
                    headers = new NameValueHeaders(context.Request);
                    using (MemoryStream body = new MemoryStream())
                    {
                        await context.Request.InputStream.CopyToAsync(body);
                        received = body.ToArray();
                    }

                    // The reply fields are OK, share type, name, URL and size; the assertions
                    // below expect the URL field to come back as result.Url.
                    byte[] reply = Encoding.UTF8.GetBytes("OK|image|shot.png|https://files.example/u/shot.png|300000");
                    context.Response.StatusCode = 200;
                    await context.Response.OutputStream.WriteAsync(reply, 0, reply.Length);
                    context.Response.Close();
                });

                // Progress reports are posted to the thread pool, so the last one may arrive after
                // the upload returns.
                ManualResetEventSlim fullySent = new ManualResetEventSlim(false);
                int shown = 0;
                int hidden = 0;
                // The 1 MiB limit leaves room for the 300000-byte file; the first and third
                // callbacks are counted, and the second sets the event once a report covers all
                // 300000 bytes at 100 percent.
                FileUploadCoordinator coordinator = new FileUploadCoordinator(
                    TimeSpan.FromSeconds(30),
                    1024 * 1024,
                    name => Interlocked.Increment(ref shown),
                    info => { if (info.BytesSent == 300000 && info.Percent == 100) fullySent.Set(); },
                    () => Interlocked.Increment(ref hidden),
                    () => "alice",
                    () => "upload-token-0123456789abcdef");
                // The candidate list is pointed at the local endpoint, so the upload never leaves
                // this machine.
                coordinator.UploadUrlCandidates = () => new[] { endpoint };

                FileUploadResult result = await coordinator.UploadAsync(path, "image");
                await server;

                Assert.True(result.Success, result.ErrorMessage);
                Assert.Equal("https://files.example/u/shot.png", result.Url);
                Assert.Equal(Path.GetFileName(path), result.OriginalFileName);
                Assert.Equal(300000L, result.SizeBytes);
                Assert.Equal("image", result.ShareType);
                // The body must equal the file byte for byte, so the request carries the raw file
                // contents.
                Assert.Equal(File.ReadAllBytes(path), received);
                Assert.Equal("alice", headers.Get("X-RCZ-Username"));
                Assert.Equal("upload-token-0123456789abcdef", headers.Get("X-RCZ-Upload-Token"));
                Assert.Equal("image", headers.Get("X-File-Type"));
                Assert.True(fullySent.Wait(TimeSpan.FromSeconds(5)), "No progress report for the whole file.");
                // The first and third callbacks each ran exactly once for a single upload.
                Assert.Equal(1, shown);
                Assert.Equal(1, hidden);
                Assert.False(coordinator.IsUploading);
            }

            File.Delete(path);
        }

        [Fact]
        public async Task AnOversizeFileIsRefusedWithoutARequest()
        {
            string path = CreateTempFile(4096);
            bool contacted = false;
            // The 1024-byte limit is below the 4096-byte file, and this refusal path runs with all
            // three callbacks null.
            FileUploadCoordinator coordinator = new FileUploadCoordinator(
                TimeSpan.FromSeconds(5), 1024, null, null, null, () => "alice", () => "token");
            // The flag records whether endpoints were ever requested; it stays false, which shows
            // the size check comes before any network work.
            coordinator.UploadUrlCandidates = () => { contacted = true; return new string[0]; };

            FileUploadResult result = await coordinator.UploadAsync(path, "file");

            Assert.False(result.Success);
            Assert.False(string.IsNullOrWhiteSpace(result.ErrorMessage));
            Assert.False(contacted);
            File.Delete(path);
        }

        private sealed class NameValueHeaders
        {
            /// <summary>
            /// Case-insensitive keys match how HTTP header names compare, so Get finds a header
            /// however the client capitalized it.
            /// </summary>
            private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            internal NameValueHeaders(HttpListenerRequest request)
            {
                foreach (string key in request.Headers.AllKeys)
                    values[key] = request.Headers[key];
            }

            internal string Get(string name)
            {
                string value;
                // A missing header yields null, which Assert.Equal reports as a mismatch rather
                // than an exception.
                return values.TryGetValue(name, out value) ? value : null;
            }
        }
    }
}
