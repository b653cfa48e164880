/*
 * Exercises TelnetClient, WebRconClient and UDPlogger against peers built inline on loopback: a
 * TcpListener that plays a line-based console, an HttpListener that accepts a WebSocket, and a
 * UdpClient that sends one log packet. Each test records the client's events in a
 * TaskCompletionSource or ConcurrentQueue, drives the peer, then awaits those records under the
 * shared Timeout so that a hang fails the test instead of stalling it. Besides the data path, each
 * test checks how its client reacts when the connection or listener ends: a peer close, a reset,
 * an explicit Disconnect, an aborted response or a Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RCONPlugin;
using Xunit;

namespace RCONPlugin.Tests
{
    // Each test stands in for the game server with a few lines on 127.0.0.1.
    public class PeerClientTests
    {
        /// <summary>
        /// Every wait on a peer or an event is bounded by this, so a missing reply fails after five
        /// seconds.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        [Fact]
        public async Task Telnet_SendsLinesReceivesLinesAndEndsWithTheConsole()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for
            // each Connect.
            TcpListener console = new TcpListener(IPAddress.Loopback, 0);
            console.Start();
            // LoginFormat is a composite format string: with the password "s3cret" it yields the
            // line "login s3cret", which the peer checks first.
            TelnetClient client = new TelnetClient { LoginFormat = "login {0}" };
            ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
            TaskCompletionSource<bool> disconnected = new TaskCompletionSource<bool>();
            client.RConDataRecieved += (s, p) => lines.Enqueue(p.Body);
            // TrySetResult does not throw if the event is raised again after the source has
            // completed.
            client.RConDisconnected += (s, e) => disconnected.TrySetResult(true);

            Assert.True(await client.Connect("127.0.0.1", ((IPEndPoint)console.LocalEndpoint).Port));
            using (TcpClient peer = await console.AcceptTcpClientAsync().WaitAsync(Timeout))
            using (StreamReader reader = new StreamReader(peer.GetStream()))
            {
                await client.Login("s3cret");
                await client.SendMessage("listplayers");
                Assert.Equal("login s3cret", await reader.ReadLineAsync().WaitAsync(Timeout));
                Assert.Equal("listplayers", await reader.ReadLineAsync().WaitAsync(Timeout));
                // Two lines go out in one write, and the client must split them into two events;
                // leaving the using block then closes the peer's connection.
                peer.GetStream().Write(Encoding.UTF8.GetBytes("2 players\nalice\n"));
            }

            Assert.True(await disconnected.Task.WaitAsync(Timeout));
            Assert.Equal(new[] { "2 players", "alice" }, lines);
            Assert.False(client.Connected);

            // The same client object connects again after the peer closed it, and again after an
            // explicit Disconnect.
            Assert.True(await client.Connect("127.0.0.1", ((IPEndPoint)console.LocalEndpoint).Port));
            using TcpClient second = await console.AcceptTcpClientAsync().WaitAsync(Timeout);
            client.Disconnect();
            Assert.True(await client.Connect("127.0.0.1", ((IPEndPoint)console.LocalEndpoint).Port));
            using TcpClient third = await console.AcceptTcpClientAsync().WaitAsync(Timeout);
            // If the end of the earlier read loop reset the client's state, Connected would
            // already read false here.
            await Task.Delay(300); // the first read loop ends
            Assert.True(client.Connected);
            // A fresh source, so that only a disconnect of the third connection can complete it.
            disconnected = new TaskCompletionSource<bool>();
            // Linger on with a zero timeout makes Close send a TCP reset, so the client must take
            // a read error, not only an end of stream, as a disconnect.
            third.LingerState = new LingerOption(true, 0);
            third.Client.Close(); // a reset, not a shutdown
            Assert.True(await disconnected.Task.WaitAsync(Timeout));
            console.Stop();
        }

        [Fact]
        public async Task WebRcon_ConnectsWithThePasswordAndExchangesJson()
        {
            // HttpListener needs a fixed port in its prefix, so it cannot use port 0 the way
            // TcpListener does.
            int port = SourceRconTests.FreePort();
            using HttpListener listener = new HttpListener();
            // Only requests under the /secret/ path reach this listener, so a connection arrives
            // only when the client builds its URL from the password "secret".
            listener.Prefixes.Add($"http://127.0.0.1:{port}/secret/");
            listener.Start();
            WebRconClient client = new WebRconClient();
            TaskCompletionSource<IRconPacket> received = new TaskCompletionSource<IRconPacket>();
            TaskCompletionSource<WebRconPacket> dataReceived = new TaskCompletionSource<WebRconPacket>();
            TaskCompletionSource<bool> disconnected = new TaskCompletionSource<bool>();
            client.RConDataRecieved += (s, p) => received.TrySetResult(p);
            // The typed DataRecieved event carries the WebRconPacket, whose Identifier the generic
            // event does not expose.
            client.DataRecieved += (s, p) => dataReceived.TrySetResult(p);
            client.RConDisconnected += (s, e) => disconnected.TrySetResult(true);

            Assert.False(await client.Connect("127.0.0.1", port)); // no password yet
            // Login is awaited before any WebSocket exists; the connection is opened by the
            // Connect that follows.
            await client.Login("secret");
            // Not awaited yet, since it can only complete once the listener below accepts the
            // WebSocket.
            Task<bool> connecting = client.Connect("127.0.0.1", port);
            WebSocket peer = (await (await listener.GetContextAsync().WaitAsync(Timeout)).AcceptWebSocketAsync(null)).WebSocket;
            Assert.True(await connecting.WaitAsync(Timeout));

            await client.SendMessage("status");
            byte[] buffer = new byte[4096];
            WebSocketReceiveResult result = await peer.ReceiveAsync(buffer, CancellationToken.None).WaitAsync(Timeout);
            // Contains is used because the JSON frame may hold other properties around Message.
            Assert.Contains("\"Message\":\"status\"", Encoding.UTF8.GetString(buffer, 0, result.Count));

            // Message becomes the Body of the generic packet and Identifier, 7 here, stays on the
            // WebRconPacket.
            await peer.SendAsync(Encoding.UTF8.GetBytes("{\"Message\":\"2 players\",\"Identifier\":7}"), WebSocketMessageType.Text, true, CancellationToken.None);
            Assert.Equal("2 players", (await received.Task.WaitAsync(Timeout)).Body);
            Assert.Equal(7, (await dataReceived.Task.WaitAsync(Timeout)).Identifier);

            // The peer waits for the client's next frame and then closes its own output, so a
            // close that Disconnect starts gets an answer.
            Task closing = peer.ReceiveAsync(buffer, CancellationToken.None).ContinueWith(t => peer.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None)).Unwrap();
            // Disconnect is synchronous; running it on the pool lets WaitAsync fail the test if it
            // never returns.
            await Task.Run(client.Disconnect).WaitAsync(Timeout);
            Assert.True(await disconnected.Task.WaitAsync(Timeout));
            Assert.False(client.Connected);
            await closing.WaitAsync(Timeout);

            connecting = client.Connect("127.0.0.1", port);
            HttpListenerContext context = await listener.GetContextAsync().WaitAsync(Timeout);
            await context.AcceptWebSocketAsync(null);
            Assert.True(await connecting.WaitAsync(Timeout));
            // Started before the abort, so any reconnect attempt would complete it within the
            // delay.
            Task<HttpListenerContext> next = listener.GetContextAsync();
            context.Response.Abort(); // the connection breaks
            await Task.Delay(1500);
            Assert.False(next.IsCompleted); // no reconnect without AutoReconnect
        }

        [Fact]
        public async Task UdpLogger_GivesEachLogLineAndStopsOnDispose()
        {
            // The port is not chosen here; ListeningPort gives it once Listen has run.
            UDPlogger logger = new UDPlogger(IPAddress.Any);
            TaskCompletionSource<string> message = new TaskCompletionSource<string>();
            logger.MessageReceived += (s, line) => message.TrySetResult(line);
            await Task.Run(logger.Listen); // as a caller without a synchronization context starts it

            using (UdpClient server = new UdpClient())
            {
                // Latin1 maps each character to one byte, so "\xff" gives 0xFF; the packet is four
                // 0xFF bytes, "RL ", the log line, a newline and a NUL, and the assertion below
                // shows all but the line itself removed.
                byte[] packet = Encoding.Latin1.GetBytes("\xff\xff\xff\xffRL 12/10/2026 - 10:00:00: \"alice\" connected\n\0");
                await server.SendAsync(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, logger.ListeningPort));
            }
            Assert.Equal("12/10/2026 - 10:00:00: \"alice\" connected", await message.Task.WaitAsync(Timeout));

            logger.Dispose();
            await Task.Delay(300); // a receive that failed on Dispose would end the process here
        }
    }
}
