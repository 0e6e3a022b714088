/*
 * Drives the account and connection logic directly, without any window. Session tests push an
 * AccountSessionStateMachine through its phases and read back what it allows at each step. Socket
 * tests each bind their own loopback TcpListener and call TemporaryTcpRequestCoordinator or
 * ServerWriterSynchronization against it, to check what reaches the wire, what never does, and how
 * long a stalled or silent peer can hold the caller. The lifecycle test runs a reset through
 * ConnectionSessionLifecycleCoordinator and checks that it makes earlier work tickets stale. The
 * last two tests route sample lines through GeneralServerPacketRouter and save, load and purge
 * AccountCredentialStore in a throwaway folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObneBex.Services.Auth;
using ObneBex.Services.Lifetime;
using ObneBex.Services.Networking;
using ObneBex.Services.Session;
using Xunit;

namespace ObneBex.Tests
{
    /// <summary>
    /// Account and connection logic beneath the windows: the account session state machine, the
    /// temporary account-request socket, the packet router and the remembered-login store.
    /// </summary>
    public class AccountConnectionTests
    {
        /// <summary>
        /// The refresh gate needs a restored credential and lets only one refresh run at a time;
        /// only CompleteTokenRefresh opens it again.
        /// </summary>
        [Fact]
        public void TokenRefreshRunsOnceUntilCompletedAndNeedsACredential()
        {
            AccountSessionStateMachine session = new AccountSessionStateMachine();

            // A refusal for a missing credential does not mark a refresh as running, because the
            // next call, which has a credential, succeeds.
            Assert.False(session.TryBeginTokenRefresh(false, "no restored credential"));
            Assert.True(session.TryBeginTokenRefresh(hasRestoredCredential: true, reason: "token rejected"));
            // A second refresh cannot start on top of the running one.
            Assert.False(session.TryBeginTokenRefresh(true, "second rejection"));
            // CanRefreshToken reports the same gate from outside, so it is false for as long as
            // the refresh is in flight.
            Assert.False(session.CanRefreshToken());
            // While refreshing, the LOGIN reply is accepted whatever the phase.
            Assert.True(session.CanAcceptLoginResult());

            // Without this call, every later token rejection would be refused a refresh.
            session.CompleteTokenRefresh("refresh finished");
            Assert.True(session.CanRefreshToken());
            // The gate can be used again after completion, so each rejection can get its own
            // refresh in turn.
            Assert.True(session.TryBeginTokenRefresh(true, "next rejection"));
        }

        [Fact]
        public void PasswordSignInHandshakeAndSignOut()
        {
            // A new machine starts signed out.
            AccountSessionStateMachine session = new AccountSessionStateMachine();
            Assert.Equal(AccountSessionPhase.SignedOut, session.Phase);

            // With this flag set, the connection-boundary reset later in the test is expected to
            // return to AuthenticatingPassword.
            session.IsLocallyVerified = true;
            session.TransitionTo(AccountSessionPhase.AuthenticatingPassword, "credentials submitted");
            Assert.True(session.CanAcceptLoginResult());

            // The packet ConnectToServer sends decides the phase.
            session.PrepareForConnectionHandshake("TOKEN_LOGIN|bob|token|HOME_BOB", "test");
            // The leading keyword of the handshake packet picks the phase: TOKEN_LOGIN gives
            // AuthenticatingToken, LOGIN gives AuthenticatingPassword and JOIN gives JoiningRoom.
            // Each call replaces the phase set by the one before.
            Assert.Equal(AccountSessionPhase.AuthenticatingToken, session.Phase);
            // A token error reply is accepted only in a phase that expects one, and
            // AuthenticatingToken is such a phase.
            Assert.True(session.CanAcceptTokenError());
            session.PrepareForConnectionHandshake("LOGIN|bob|pw|HOME_BOB", "test");
            Assert.Equal(AccountSessionPhase.AuthenticatingPassword, session.Phase);
            session.PrepareForConnectionHandshake("JOIN|bob|Lobby", "test");
            Assert.Equal(AccountSessionPhase.JoiningRoom, session.Phase);

            // A dropped connection keeps a locally verified login for the next LOGIN.
            session.TransitionTo(AccountSessionPhase.Authenticated, "LOGINOK");
            // From Authenticated, a dropped connection falls back to AuthenticatingPassword, so
            // the reconnect can send LOGIN again without asking the user.
            session.ResetForConnectionBoundary("network failure");
            Assert.Equal(AccountSessionPhase.AuthenticatingPassword, session.Phase);

            // Signing out blocks refreshes and then clears everything.
            session.SessionToken = "abc";
            session.TransitionTo(AccountSessionPhase.SigningOut, "user signed out");
            // In SigningOut, a token rejection starts no refresh.
            Assert.False(session.CanRefreshToken());
            session.ResetForConnectionBoundary("disconnect during sign-out");
            // A connection reset during sign-out leaves the phase at SigningOut, so a disconnect
            // cannot restart password authentication.
            Assert.Equal(AccountSessionPhase.SigningOut, session.Phase);
            session.ResetForSignOut();
            Assert.Equal(AccountSessionPhase.SignedOut, session.Phase);
            // The cleared token is an empty string, not null.
            Assert.Equal("", session.SessionToken);
            Assert.False(session.IsLocallyVerified);
            // After the full sign-out reset, a late LOGIN reply is no longer accepted.
            Assert.False(session.CanAcceptLoginResult());
        }

        [Fact]
        public async Task TemporaryRequestStartsTlsBeforeAnyRequestText()
        {
            // Port 0 lets the operating system choose a free port, and the port actually bound is
            // read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // The fake server accepts one connection, returns the bytes from its first read of
                // up to 4096 bytes, and then closes. It never answers a handshake.
                Task<byte[]> server = Task.Run(async () =>
                {
                    using (TcpClient peer = await listener.AcceptTcpClientAsync())
                    {
                        NetworkStream stream = peer.GetStream();
                        byte[] buffer = new byte[4096];
                        int read = await stream.ReadAsync(buffer, 0, buffer.Length);
                        // Not a TLS server: the connection is dropped after the first record.
                        byte[] received = new byte[read];
                        Array.Copy(buffer, received, read);
                        return received;
                    }
                });

                // Any exception is accepted because the call fails during the handshake with a
                // plain TCP peer. The test cares only about the bytes that were sent.
                await Assert.ThrowsAnyAsync<Exception>(() =>
                    TemporaryTcpRequestCoordinator.SendLineAndReadLineAsync(
                        "127.0.0.1",
                        port,
                        "ACCOUNTSTATUS|bob",
                        5000,
                        5000,
                        CancellationToken.None));

                // The request has already failed at this point, so the server task has finished
                // its read or seen the connection close.
                byte[] first = await server;
                // A TLS record header is five bytes, so more than five bytes means at least part
                // of a record body arrived too.
                Assert.True(first.Length > 5);
                // 0x16 is a TLS handshake record: the ClientHello comes before any protocol line.
                Assert.Equal(0x16, first[0]);
                // Decoding as ASCII lets the test confirm that neither the request line nor a
                // HELLO| greeting went out in plain text before the handshake.
                string asText = Encoding.ASCII.GetString(first);
                Assert.DoesNotContain("ACCOUNTSTATUS", asText);
                Assert.DoesNotContain("HELLO|", asText);
            }
            finally
            {
                // Stopping in finally releases the port even when an assertion fails.
                listener.Stop();
            }
        }

        [Fact]
        public async Task TemporaryRequestWithALineBreakNeverConnects()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // A line break would let one request carry a second protocol line, so the request
                // is expected to be rejected with InvalidDataException.
                await Assert.ThrowsAsync<InvalidDataException>(() =>
                    TemporaryTcpRequestCoordinator.SendLineAndReadLineAsync(
                        "127.0.0.1",
                        port,
                        "VERIFYEMAIL|bob|123\nQUIT|",
                        5000,
                        5000,
                        CancellationToken.None));
                // The listener never calls accept, so a connection attempt would show up as
                // pending. False proves that validation happened before any connect.
                Assert.False(listener.Pending());
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public async Task TemporaryRequestTimesOutWhenTheServerStaysSilent()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Keeping the accepted socket in a field stops it from being collected or closed, so
            // the server stays connected but silent and the client can only end by its own
            // timeout.
            TcpClient held = null;
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                Task accept = Task.Run(async () => { held = await listener.AcceptTcpClientAsync(); });

                // With both limits at 1500 ms, the silent server must produce a TimeoutException,
                // not a socket error.
                await Assert.ThrowsAsync<TimeoutException>(() =>
                    TemporaryTcpRequestCoordinator.SendLineAndReadLineAsync(
                        "127.0.0.1",
                        port,
                        "RESENDVERIFY|bob|bob@example.com",
                        1500,
                        1500,
                        CancellationToken.None));
                // Awaiting the accept makes sure held is assigned before finally disposes it.
                await accept;
            }
            finally
            {
                if (held != null)
                    held.Dispose();
                listener.Stop();
            }
        }

        [Fact]
        public void ConnectionLossResetStalesTheOldLoopAndKeepsTheLoginForTheReconnect()
        {
            ConnectionSessionLifecycleCoordinator lifecycle = new ConnectionSessionLifecycleCoordinator();
            AccountSessionStateMachine session = new AccountSessionStateMachine();
            session.IsLocallyVerified = true;
            session.TransitionTo(AccountSessionPhase.Authenticated, "LOGINOK");
            // Work tickets are checked against this generation number, and the test raises it
            // itself later on to model a reconnect.
            int connectionGeneration = 1;

            // ReceiveLoop captures its ticket; while it is current, the loop's end starts recovery.
            ConnectionSessionWorkTicket receiveTicket = lifecycle.CaptureWorkTicket(connectionGeneration);
            Assert.True(lifecycle.IsCurrentWorkTicket(receiveTicket, connectionGeneration));

            // BeginAutomaticNetworkRecovery -> DisconnectFromServer(NetworkFailure) -> one reset.
            List<string> ran = new List<string>();
            // The starting value is true, so a false result proves that the first step saw the
            // ticket already stale.
            bool ticketCurrentDuringReset = true;
            // This stays null until the nested Execute returns, so false proves the nested call
            // ran and was refused.
            bool? nestedReset = null;
            // Execute runs its steps in order. Because the ticket is already stale inside the
            // first step, captured tickets are invalidated before any step runs.
            bool executed = lifecycle.Execute(ConnectionSessionResetKind.NetworkFailure, "TCP receive loop ended unexpectedly", new[]
            {
                new ConnectionSessionResetStep("stopping room voice", () =>
                {
                    ticketCurrentDuringReset = lifecycle.IsCurrentWorkTicket(receiveTicket, connectionGeneration);
                    // This throw checks that one failing step does not stop the reset.
                    throw new InvalidOperationException("audio device gone");
                }),
                new ConnectionSessionResetStep("closing the text connection", () =>
                {
                    ran.Add("close");
                    // The closed socket ends the loop again; that second reset joins the running one.
                    nestedReset = lifecycle.Execute(ConnectionSessionResetKind.NetworkFailure, "loop ended during reset",
                        new[] { new ConnectionSessionResetStep("closing again", () => ran.Add("nested")) });
                }),
                new ConnectionSessionResetStep("resetting the account session boundary",
                    () => session.ResetForConnectionBoundary("NetworkFailure: TCP receive loop ended unexpectedly"))
            });

            // Execute returns true for the reset that actually ran, even though one of its steps
            // threw.
            Assert.True(executed);
            Assert.False(ticketCurrentDuringReset);
            Assert.False(nestedReset);
            // A failed step does not stop the later ones; the login is kept for the next LOGIN.
            Assert.Equal(new[] { "close" }, ran);
            Assert.Equal(AccountSessionPhase.AuthenticatingPassword, session.Phase);
            // A late line or end from the old loop is ignored, so it starts no second recovery.
            Assert.False(lifecycle.IsCurrentWorkTicket(receiveTicket, connectionGeneration));

            // The reconnect's ConnectToServer starts a new connection generation and loop.
            connectionGeneration++;
            // A ticket captured under the new generation is current. The old one stays stale, both
            // because of the reset and because the generation has moved on.
            ConnectionSessionWorkTicket reconnectedTicket = lifecycle.CaptureWorkTicket(connectionGeneration);
            Assert.True(lifecycle.IsCurrentWorkTicket(reconnectedTicket, connectionGeneration));
            Assert.False(lifecycle.IsCurrentWorkTicket(receiveTicket, connectionGeneration));
        }

        [Fact]
        public async Task QuitOnAStalledConnectionGivesUpWithinItsBound()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            // Small buffers on both ends, so a server that stops reading stalls the writer quickly.
            listener.Server.ReceiveBufferSize = 4096;
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                Task<TcpClient> accept = listener.AcceptTcpClientAsync();
                TcpClient client = new TcpClient { SendBufferSize = 4096 };
                await client.ConnectAsync(IPAddress.Loopback, port);
                using (TcpClient peer = await accept)
                {
                    // AutoFlush sends each write to the socket immediately, and
                    // UTF8Encoding(false) keeps a byte-order mark out of the first packet.
                    StreamWriter writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
                    // The send helper is given this check for whether the connection is still the
                    // one in use; here it simply follows client.Connected.
                    Func<bool> stillCurrent = () => client.Connected;

                    // An earlier large packet the server never reads keeps the writer busy.
                    Task stalled = ServerWriterSynchronization.SendAsync(writer, "MSG|" + new string('x', 1000000), stillCurrent, CancellationToken.None);
                    await Task.Delay(200);
                    // Still unfinished after 200 ms, which confirms the writer is stalled.
                    Assert.False(stalled.IsCompleted);

                    // SendQuitToServer: QUIT| with a 350 ms cancellation and a 400 ms wait.
                    Stopwatch watch = Stopwatch.StartNew();
                    Task quit;
                    using (CancellationTokenSource cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(350)))
                    {
                        // QUIT is queued behind the stalled send, and its token cancels on its own
                        // after 350 ms.
                        quit = ServerWriterSynchronization.SendAsync(writer, "QUIT|", stillCurrent, cancellation.Token);
                        try
                        {
                            // Wait gives up after 400 ms and then cancels explicitly. If the task
                            // ends earlier, Wait throws AggregateException, and the catch requires
                            // cancellation as its cause.
                            if (!quit.Wait(400))
                                cancellation.Cancel();
                        }
                        catch (AggregateException ex)
                        {
                            Assert.IsAssignableFrom<OperationCanceledException>(ex.GetBaseException());
                        }
                    }

                    // QUIT must end as cancelled, not with another fault, and within five seconds.
                    await Assert.ThrowsAnyAsync<OperationCanceledException>(() => quit.WaitAsync(TimeSpan.FromSeconds(5)));
                    // The whole QUIT path must stay under two seconds, which bounds how long a
                    // stalled connection can delay shutdown.
                    Assert.True(watch.Elapsed < TimeSpan.FromSeconds(2), "QUIT held shutdown for " + watch.Elapsed);

                    // Closing the socket ends the stalled send too.
                    client.Dispose();
                    // WaitAsync throws TimeoutException if the stalled send is still running after
                    // ten seconds, so any other exception proves that the close ended it.
                    Exception stallEnd = await Record.ExceptionAsync(() => stalled.WaitAsync(TimeSpan.FromSeconds(10)));
                    Assert.NotNull(stallEnd);
                    Assert.IsNotType<TimeoutException>(stallEnd);
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// Each line must reach exactly one handler, picked by its leading keyword. PVCODEC goes to
        /// roomChat, ROLEOK to roomActions, and an unknown keyword to fallback.
        /// </summary>
        [Theory]
        [InlineData("LOGINOK|bob|Member|tok|2030-01-01T00:00:00Z", "auth")]
        [InlineData("ROLE|bob|Admin", "social")]
        [InlineData("MSG|alice: hi", "roomChat")]
        [InlineData("PVCODEC|alice|OPUS", "roomChat")]
        [InlineData("ROLEOK|alice", "roomActions")]
        [InlineData("PMFROM|alice|hi", "privateMessages")]
        [InlineData("NOSUCHPACKET|x", "fallback")]
        public void GeneralPacketsReachTheirFamily(string line, string family)
        {
            List<string> seen = new List<string>();
            // The handlers are passed in this order: auth, social, roomChat, roomActions,
            // privateMessages, fallback. Each one only records its family name.
            GeneralServerPacketRouter router = new GeneralServerPacketRouter(
                l => seen.Add("auth"),
                l => seen.Add("social"),
                l => seen.Add("roomChat"),
                l => seen.Add("roomActions"),
                l => seen.Add("privateMessages"),
                l => seen.Add("fallback"));

            router.Route(line);

            // Comparing with a one-element array proves that exactly one handler ran, and which
            // one.
            Assert.Equal(new[] { family }, seen);
        }

        [Fact]
        public void RememberedLoginIsKeptOnlyProtectedAndDroppedOnRequest()
        {
            // The GUID in "N" format gives each run its own folder, so runs cannot see each
            // other's files.
            string folder = Path.Combine(Path.GetTempPath(), "obnebex-credentials-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // Both delegates turn null into an empty string and trim the value.
                AccountCredentialStore store = new AccountCredentialStore(folder, v => (v ?? "").Trim(), v => (v ?? "").Trim());
                // The expiry is written in the round-trip "o" format and set seven days ahead, so
                // the token has not expired when it is loaded.
                string expires = DateTime.UtcNow.AddDays(7).ToString("o");

                store.Save("bob", "remembered-token", expires, true, true);
                AccountCredentialSnapshot remembered = store.Load();
                Assert.Equal("bob", remembered.Username);
                // The token is kept only where DPAPI can protect it, which this test treats as
                // Windows.
                if (OperatingSystem.IsWindows())
                {
                    Assert.True(remembered.RememberToken);
                    Assert.Equal("remembered-token", remembered.Token);
                }
                else
                {
                    // Without DPAPI the token cannot be protected, so it is not kept at all.
                    Assert.False(remembered.RememberToken);
                }

                // On either platform, no file in the folder may contain the token in plain text.
                foreach (string file in Directory.GetFiles(folder))
                {
                    Assert.DoesNotContain("remembered-token", File.ReadAllText(file));
                }

                // Sign-out keeps the username but drops the token.
                store.Save("bob", "", expires, true, false);
                AccountCredentialSnapshot signedOut = store.Load();
                Assert.Equal("bob", signedOut.Username);
                Assert.False(signedOut.RememberToken);
                Assert.True(string.IsNullOrEmpty(signedOut.Token));

                // Account deletion removes everything.
                store.Purge();
                AccountCredentialSnapshot purged = store.Load();
                Assert.True(string.IsNullOrEmpty(purged.Token));
                Assert.False(File.Exists(Path.Combine(folder, "auth.dat")));
            }
            finally
            {
                // The recursive delete removes whatever files the store left behind.
                Directory.Delete(folder, true);
            }
        }
    }
}
