/*
 * Tests SourceRconServer and SourceRconClient over loopback, plus SourceRconPacket's encoding on
 * its own. StartServer gives a server on a free port whose CommandExecuted handler replies "ran: "
 * plus the command, or 200000 'x' characters for "long"; Login and Run wrap the client calls in
 * assertions bounded by Timeout. Where the wire itself must be shaped, such as a cut packet, a
 * reset or a TLS upgrade, the peer is a raw TcpClient or TcpListener that writes packets with
 * GetBytes and reads them with ReadPacket. Each test stops what it started so later tests get
 * fresh ports.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using RCONPlugin;
using Xunit;

namespace RCONPlugin.Tests
{
    public class SourceRconTests
    {
        /// <summary>
        /// Bounds each wait on a reply, login or event, so a lost packet fails after five seconds.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        static SourceRconTests()
        {
            // Each server session blocks a pool thread on its reads, and a session that has not logged in
            // within a second is ended: with the few threads that a two-core pool starts with, a client's
            // continuation could wait past that.
            ThreadPool.SetMinThreads(32, 32);
        }

        /// <summary>
        /// The port is free only at the moment it is read; nothing reserves it for the server's
        /// later bind.
        /// </summary>
        internal static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static SourceRconServer StartServer()
        {
            SourceRconServer server = new SourceRconServer { IPBinding = IPAddress.Loopback, Port = FreePort(), Password = "changeme" };
            // The 200000-character reply is far larger than the 4096-byte packets of the Source
            // RCON protocol, so "long" checks that a big reply still reaches SendMessage as one
            // body.
            server.CommandExecuted += (s, e) => e.Session.ReplyToPacket(e.Packet, e.Packet.Body == "long" ? new string('x', 200000) : $"ran: {e.Packet.Body}");
            server.Start();
            return server;
        }

        /// <summary>
        /// With expected false the login must be refused, yet the client is still returned so the
        /// caller can disconnect it.
        /// </summary>
        private static async Task<SourceRconClient> Login(SourceRconServer server, string password, bool expected = true)
        {
            SourceRconClient client = new SourceRconClient();
            Assert.True(await client.Connect("127.0.0.1", server.Port));
            Assert.Equal(expected, await client.Login(password).WaitAsync(Timeout));
            return client;
        }

        private static async Task<string> Run(SourceRconClient client, string command)
        {
            return (await client.SendMessage(new SourceRconPacket(command)).WaitAsync(Timeout)).Body;
        }

        /// <summary>
        /// Once set as AuthProvider, this decides logins on its own: "admin" passes and the
        /// server's Password "changeme" no longer does.
        /// </summary>
        private class OnlyAdmin : IRconAuthProvider
        {
            public bool Validate(string password, IPEndPoint source) => password == "admin";
        }

        [Fact]
        public void Packet_RoundTripsAndRefusesShortOrTrailingData()
        {
            SourceRconPacket sent = new SourceRconPacket(SourceRconPacket.PacketType.Auth, "hello");
            byte[] bytes = sent.GetBytes();

            Assert.True(SourceRconPacket.TryParseComplete(bytes, out SourceRconPacket parsed));
            // The tuple compares the ID, type and body in one assertion.
            Assert.Equal((sent.ID, SourceRconPacket.PacketType.Auth, "hello"), (parsed.ID, parsed.Type, parsed.Body));

            // One extra byte makes the data longer than the packet it holds, and TryParseComplete
            // refuses trailing data.
            Array.Resize(ref bytes, bytes.Length + 1);
            Assert.False(SourceRconPacket.TryParseComplete(bytes, out _));
            // From the grown length L+1, removing two bytes gives L-1, one byte short of the
            // packet, which is refused too.
            Array.Resize(ref bytes, bytes.Length - 2);
            Assert.False(SourceRconPacket.TryParseComplete(bytes, out _));
            // Nine zero bytes and, through TryParse, an empty buffer are refused as well.
            Assert.False(SourceRconPacket.TryParseComplete(new byte[9], out _));
            Assert.False(SourceRconPacket.TryParse(new byte[0], out _));
        }

        [Fact]
        public async Task Login_IsDecidedByPasswordOrAuthProvider()
        {
            SourceRconServer server = StartServer();
            SourceRconClient client = await Login(server, "changeme");
            Assert.Equal("ran: status", await Run(client, "status"));
            client.Disconnect();
            (await Login(server, "wrong", false)).Disconnect();

            // The provider is swapped while the server runs and applies to the logins that follow.
            server.AuthProvider = new OnlyAdmin();
            (await Login(server, "admin")).Disconnect();
            (await Login(server, "changeme", false)).Disconnect();
            server.Stop();
        }

        [Fact]
        public async Task Client_RaisesItsEventsAndReceivesBroadcasts()
        {
            SourceRconServer server = StartServer();
            ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
            // A second handler alongside StartServer's reply handler; it only records the order in
            // which commands run.
            server.CommandExecuted += (s, e) => commands.Enqueue(e.Packet.Body);
            SourceRconClient client = new SourceRconClient();
            ConcurrentQueue<string> responses = new ConcurrentQueue<string>();
            ConcurrentQueue<string> received = new ConcurrentQueue<string>();
            TaskCompletionSource<SourceRconPacket> execCommand = new TaskCompletionSource<SourceRconPacket>();
            TaskCompletionSource<bool> broadcast = new TaskCompletionSource<bool>();
            TaskCompletionSource<bool> disconnected = new TaskCompletionSource<bool>();
            client.Response += (s, p) =>
            {
                responses.Enqueue(p.Body);
                if (p.Body == "server restarting")
                {
                    broadcast.TrySetResult(true);
                }
            };
            client.RConDataRecieved += (s, p) => received.Enqueue(p.Body);
            client.ExecCommand += (s, p) => execCommand.TrySetResult(p);
            client.RConDisconnected += (s, e) => disconnected.TrySetResult(true);

            Assert.True(await client.Connect("127.0.0.1", server.Port));
            Assert.True(await client.Login("changeme").WaitAsync(Timeout));
            // Source RCON gives the auth response the same type value as an exec command, so it is
            // raised through ExecCommand.
            Assert.Equal(0, (await execCommand.Task.WaitAsync(Timeout)).ID); // the auth response
            await client.SendMessage("status");
            // PostMessage does not wait for a reply; its reply arrives only through the Response
            // event.
            client.PostMessage(new SourceRconPacket("players"));
            // Awaiting the reply to "ping" gives the earlier "status" and "players" time to run,
            // as the order check below relies on.
            Assert.Equal("ran: ping", await Run(client, "ping"));
            server.Broadcast(new SourceRconPacket(SourceRconPacket.PacketType.Response_Value, "server restarting"));
            Assert.True(await broadcast.Task.WaitAsync(Timeout));
            Assert.Equal(new[] { "status", "players", "ping" }, commands);
            // The welcome line after login, the three command replies and the broadcast, in the
            // order they arrived.
            Assert.Equal(new[] { "Welcome User 0", "ran: status", "ran: players", "ran: ping", "server restarting" }, responses);
            // Six packets arrive in all: the five raised as Response plus the auth response that
            // went to ExecCommand.
            Assert.Equal(6, received.Count);

            client.Disconnect();
            Assert.True(await disconnected.Task.WaitAsync(Timeout));
            Assert.False(client.Connected);
            server.Stop();
        }

        [Fact]
        public async Task CommandBeforeLogin_EndsTheSession()
        {
            SourceRconServer server = StartServer();
            bool executed = false;
            server.CommandExecuted += (s, e) => executed = true;
            SourceRconClient client = new SourceRconClient();
            TaskCompletionSource<bool> disconnected = new TaskCompletionSource<bool>();
            client.RConDisconnected += (s, e) => disconnected.TrySetResult(true);

            Assert.True(await client.Connect("127.0.0.1", server.Port));
            // The server ends a session that sends a command before logging in, and SendMessage
            // then gives null instead of a reply.
            Assert.Null(await client.SendMessage(new SourceRconPacket("status")).WaitAsync(Timeout));
            Assert.True(await disconnected.Task.WaitAsync(Timeout));
            Assert.False(executed);
            server.Stop();
        }

        [Fact]
        public async Task StopThenStart_ListensAgain()
        {
            SourceRconServer server = StartServer();
            server.Stop();
            // Start binds the same port again; the pause gives the stopped listener time to
            // finish.
            await Task.Delay(300);
            server.Start();

            SourceRconClient client = await Login(server, "changeme");
            Assert.Equal("ran: status", await Run(client, "status"));
            client.Disconnect();
            server.Stop();
        }

        [Fact]
        public async Task LongReply_ArrivesWhole()
        {
            SourceRconServer server = StartServer();
            SourceRconClient client = await Login(server, "changeme");

            Assert.Equal(new string('x', 200000), await Run(client, "long"));
            // A short command after the long one shows that the long reply left no bytes behind to
            // be read as the next reply.
            Assert.Equal("ran: status", await Run(client, "status"));
            client.Disconnect();
            server.Stop();
        }

        [Fact]
        public async Task Drops_AreReconnectedToTheLastHostAndPortAndEndAPendingCommand()
        {
            TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            int port = ((IPEndPoint)peer.LocalEndpoint).Port;
            // The peer is a bare TcpListener, so each reset and reconnect can be caused and
            // counted directly.
            SourceRconClient client = new SourceRconClient { AutoReconnect = true };
            int disconnects = 0;
            client.RConDisconnected += (s, e) => Interlocked.Increment(ref disconnects);
            // Returns only once the client sees itself connected and 100 ms more have passed, so a
            // reset never hits a connect still in progress.
            async Task<TcpClient> Accept()
            {
                TcpClient accepted = await peer.AcceptTcpClientAsync().WaitAsync(Timeout);
                SpinWait.SpinUntil(() => client.Connected, Timeout); // the client's side of the connect completes
                await Task.Delay(100);
                return accepted;
            }
            // Resets the connection and then waits for the client to reconnect to the same port.
            Task<TcpClient> ResetAndAccept(TcpClient connection)
            {
                connection.LingerState = new LingerOption(true, 0);
                connection.Client.Close(); // a reset, not a shutdown
                return Accept();
            }

            Assert.True(await client.Connect("127.0.0.1", port));
            TcpClient connection = await ResetAndAccept(await Accept());
            // A length of 14 followed by one byte of the packet, so the client holds a partial
            // packet when the reset comes and must still reconnect.
            connection.GetStream().Write(new byte[] { 14, 0, 0, 0, 1 }); // a packet that the reset cuts
            await Task.Delay(100);
            connection = await ResetAndAccept(connection);
            // Two resets, each raised once as RConDisconnected.
            Assert.Equal(2, disconnects);
            client.Disconnect();
            Assert.True(await client.Connect("127.0.0.1", port));
            connection = await Accept();
            Assert.True(client.Connected);
            // Set again before the next reset, so the reconnect after it does not depend on the
            // value Disconnect left.
            client.AutoReconnect = true;
            connection = await ResetAndAccept(connection);

            Task<SourceRconPacket> pending = client.SendMessage(new SourceRconPacket("status"));
            using (connection)
            {
                SourceRconPacket command = ReadPacket(connection.GetStream());
                // Only the first 16 bytes of a reply with the command's ID go out before the using
                // block closes the connection, leaving the client an incomplete packet.
                connection.GetStream().Write(new SourceRconPacket { ID = command.ID, Body = "ran: status" }.GetBytes(), 0, 16);
            }
            Assert.Null(await pending.WaitAsync(Timeout)); // the reply was cut short
            peer.Stop();
        }

        /// <summary>
        /// Reads the four-byte length prefix, allocates four more bytes than it states, copies the
        /// prefix in and reads the rest: a length of 10 gives a 14-byte buffer; ReadExactly throws
        /// if the stream ends first.
        /// </summary>
        private static SourceRconPacket ReadPacket(Stream stream)
        {
            byte[] length = new byte[4];
            stream.ReadExactly(length);
            byte[] packet = new byte[4 + BitConverter.ToInt32(length, 0)];
            length.CopyTo(packet, 0);
            stream.ReadExactly(packet, 4, packet.Length - 4);
            Assert.True(SourceRconPacket.TryParseComplete(packet, out SourceRconPacket parsed));
            return parsed;
        }

        [Fact]
        public async Task Rcons_UpgradesToTlsAndRefusesPlainLogin()
        {
            // Requiring a secure connection without enabling RCONS and giving a certificate makes
            // Start throw.
            Assert.Throws<InvalidOperationException>(() => new SourceRconServer { RequireSecureConnection = true }.Start());

            string certificatePath = Path.GetTempFileName();
            using (RSA key = RSA.Create(2048))
            {
                // A self-signed certificate valid from a day ago to a day ahead, exported below as
                // a PFX under the password that the server is given.
                CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
                File.WriteAllBytes(certificatePath, certificate.Export(X509ContentType.Pfx, "pfxpass"));
            }
            SourceRconServer server = new SourceRconServer
            {
                IPBinding = IPAddress.Loopback,
                Port = FreePort(),
                Password = "changeme",
                EnableRCONS = true,
                RequireSecureConnection = true,
                RCONSCertificatePath = certificatePath,
                RCONSCertificatePassword = "pfxpass"
            };
            bool secure = false;
            server.CommandExecuted += (s, e) =>
            {
                // Records whether the session running the command has been upgraded to TLS.
                secure = e.Session.IsSecure;
                e.Session.ReplyToPacket(e.Packet, $"ran: {e.Packet.Body}");
            };
            server.Start();

            using (TcpClient tcp = new TcpClient())
            {
                await tcp.ConnectAsync(IPAddress.Loopback, server.Port);
                NetworkStream plain = tcp.GetStream();
                // The upgrade is asked for in plain text, and the reply must be Upgrade_Accepted
                // before TLS starts on the same stream.
                plain.Write(new SourceRconPacket(SourceRconPacket.PacketType.Upgrade_Connection, "").GetBytes());
                Assert.Equal(SourceRconPacket.PacketType.Upgrade_Accepted, ReadPacket(plain).Type);

                using SslStream tls = new SslStream(plain, false, (sender, certificate, chain, errors) => true);
                await tls.AuthenticateAsClientAsync("localhost").WaitAsync(Timeout);
                SourceRconPacket login = new SourceRconPacket(SourceRconPacket.PacketType.Auth, "changeme");
                // Login and command are written back to back without waiting, so the session must
                // handle them in order.
                tls.Write(login.GetBytes());
                tls.Write(new SourceRconPacket("status").GetBytes());
                // Three replies follow: the auth response with the login's ID, a welcome line, and
                // the command's reply.
                Assert.Equal(login.ID, ReadPacket(tls).ID);
                Assert.StartsWith("Welcome", ReadPacket(tls).Body);
                Assert.Equal("ran: status", ReadPacket(tls).Body);
                Assert.True(secure);
            }

            SourceRconClient client = new SourceRconClient();
            TaskCompletionSource<bool> disconnected = new TaskCompletionSource<bool>();
            client.RConDisconnected += (s, e) => disconnected.TrySetResult(true);
            // A plain client that logs in without upgrading must be disconnected by a server that
            // requires TLS, and Login then gives false.
            Assert.True(await client.Connect("127.0.0.1", server.Port));
            Task<bool> plainLogin = client.Login("changeme");
            Assert.True(await disconnected.Task.WaitAsync(Timeout));
            Assert.False(await plainLogin.WaitAsync(Timeout));
            server.Stop();
            File.Delete(certificatePath);
        }
    }
}
