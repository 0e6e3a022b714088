/*
 * Checks the client side of the chat protocol, using real loopback sockets where a connection is
 * needed and plain calls for the rules. It covers the HELLO exchange in ClientProtocolHandshake,
 * how each kind of server reply becomes either success or its own exception, and
 * ServerPacketTrustPolicy's limits on inbound packets, outbound packets and log previews.
 * HandshakeAgainst stands up a one-connection listener whose reply each test chooses, so every
 * handshake case runs the same client code.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObneBex.Services.Networking;
using Xunit;

namespace ObneBex.Tests
{
    public class NetworkingTests
    {
        /// <summary>
        /// Runs the client's HELLO handshake against a listener on loopback that answers with
        /// the given line, and returns the line the listener received.
        /// </summary>
        private static async Task<string> HandshakeAgainst(string reply, Func<Task> assertClient = null)
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint, so tests
            // running side by side do not collide.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // The peer runs on its own task so that it can accept while the client connects on
                // this one; it reads exactly one line, the client's HELLO.
                Task<string> server = Task.Run(async () =>
                {
                    using (TcpClient peer = await listener.AcceptTcpClientAsync())
                    using (StreamReader peerReader = new StreamReader(peer.GetStream(), new UTF8Encoding(false)))
                    using (StreamWriter peerWriter = new StreamWriter(peer.GetStream(), new UTF8Encoding(false)) { AutoFlush = true })
                    {
                        string hello = await peerReader.ReadLineAsync();
                        // A null reply sends nothing, so disposing the peer closes the connection
                        // and the client reads end of stream; the refusal test expects that
                        // silence to surface as an IOException.
                        if (reply != null)
                            await peerWriter.WriteLineAsync(reply);
                        return hello;
                    }
                });

                using (TcpClient client = new TcpClient())
                {
                    await client.ConnectAsync(IPAddress.Loopback, port);
                    StreamReader reader = new StreamReader(client.GetStream(), new UTF8Encoding(false));
                    StreamWriter writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false));
                    await ClientProtocolHandshake.PerformAsync(reader, writer, 5000, CancellationToken.None);
                }

                // This line is reached only when the handshake succeeded; the line the server read
                // comes back so that the caller can compare the exact HELLO text.
                return await server;
            }
            finally
            {
                // Stopping the listener in finally frees the port whether the handshake passed or
                // threw.
                listener.Stop();
            }
        }

        [Fact]
        public async Task HelloHandshakeIsAcceptedByServerOk()
        {
            string hello = await HandshakeAgainst("HELLOOK|welcome");

            Assert.Equal(
                "HELLO|" + ClientProtocolHandshake.ClientVersion + "|" + ClientProtocolHandshake.ReleaseChannel + "|" + ClientProtocolHandshake.Capabilities,
                hello);
        }

        [Fact]
        public async Task HelloHandshakeRefusalsRaiseTheirOwnErrors()
        {
            // Each refusal keyword maps to its own exception: UPDATEREQUIRED carries its version
            // field, JOINERR uses the server's text as the message, and both an unknown reply and
            // silence become an IOException.
            ClientUpdateRequiredException update = await Assert.ThrowsAsync<ClientUpdateRequiredException>(() => HandshakeAgainst("UPDATEREQUIRED|9.9.9"));
            Assert.Equal("9.9.9", update.MinimumVersion);

            InvalidOperationException join = await Assert.ThrowsAsync<InvalidOperationException>(() => HandshakeAgainst("JOINERR|Server is full"));
            Assert.Equal("Server is full", join.Message);

            await Assert.ThrowsAsync<IOException>(() => HandshakeAgainst("WHO|are you"));
            await Assert.ThrowsAsync<IOException>(() => HandshakeAgainst(null));
        }

        [Fact]
        public void PacketTrustRules()
        {
            string reason;
            Assert.True(ServerPacketTrustPolicy.TryValidateInbound("MSG|alice|hello\tthere", out reason));
            // 512 pipe characters pass while 513 fail on the field count, so the limit sits
            // exactly between the two.
            Assert.True(ServerPacketTrustPolicy.TryValidateInbound(new string('|', 512), out reason));

            Assert.False(ServerPacketTrustPolicy.TryValidateInbound("   ", out reason));
            Assert.False(ServerPacketTrustPolicy.TryValidateInbound(new string('|', 513), out reason));
            Assert.Equal("packet contains too many fields", reason);
            // A single embedded NUL character is enough to reject a packet that is otherwise well
            // formed.
            Assert.False(ServerPacketTrustPolicy.TryValidateInbound("MSG|a\0b", out reason));
            Assert.False(ServerPacketTrustPolicy.TryValidateInbound(new string('x', ServerPacketTrustPolicy.MaximumInboundCharacters + 1), out reason));

            // An outbound packet may not split into two lines.
            Assert.True(ServerPacketTrustPolicy.TryValidateOutbound("SAY|hello", out reason));
            Assert.False(ServerPacketTrustPolicy.TryValidateOutbound("SAY|hello\nQUIT|", out reason));
            Assert.Equal("outbound packet contains a line break", reason);

            // A refused packet is logged as one short line.
            string preview = ServerPacketTrustPolicy.GetSafeLogPreview("A\r\nB" + new string('x', 400));

            Assert.DoesNotContain("\n", preview);
            // The carriage return and the line feed each show up as a question mark, and the
            // 400-character tail is cut off and marked with an ellipsis.
            Assert.StartsWith("A??B", preview);
            Assert.EndsWith("...", preview);
            Assert.Equal("<empty>", ServerPacketTrustPolicy.GetSafeLogPreview(string.Empty));
        }
    }
}
