/*
 * Talks to a WebSocket RCON endpoint using JSON text messages. Login only stores the password, and
 * Connect puts that password in the URI path, so Login must be called before Connect. Connect
 * starts a receive loop that is not awaited; it deserializes each completed message into a
 * WebRconPacket and raises both data events. On a receive error the loop retries the connection
 * after one second if AutoReconnect is set and no Disconnect is in progress. Outgoing text is
 * wrapped in a WebRconPacket carrying an identifier taken from a counter shared by all packets.
 */
using Newtonsoft.Json;
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;

namespace RCONPlugin
{
    public class WebRconClient : IRconClient
    {
        /// <summary>
        /// Set by Disconnect so the receive loop's error path stops instead of reconnecting; a
        /// successful Connect clears it.
        /// </summary>
        bool ShuttingDown;
        public bool Connected => WebSocketClient?.State == WebSocketState.Open;
        public bool AutoReconnect { get; set; }
        private string Password;
        private ClientWebSocket WebSocketClient;
        public event EventHandler<IRconPacket> RConDataRecieved;
        public event EventHandler<WebRconPacket> DataRecieved;
        public event EventHandler<EventArgs> RConDisconnected;
        public string LastHostname { get; private set; }
        public int LastPort { get; private set; }

        /// <summary>
        /// Fire-and-forget on the thread pool: the connect result is not observed, and a successful
        /// connect starts its own receive loop.
        /// </summary>
        private void Reconnect() => Task.Run(() => Connect(LastHostname, LastPort));

        public async Task<bool> Connect(string hostname, int port)
        {
            // Without a stored password no connection is attempted and false is returned.
            if (Password == null) return false;
            LastHostname = hostname;
            LastPort = port;
            WebSocketClient = new ClientWebSocket();
            var uri = new UriBuilder("ws", hostname, port, Password).Uri;
            try
            {
                await WebSocketClient.ConnectAsync(uri, CancellationToken.None);
                ShuttingDown = false;
                RecieveFromSocket();
                return true;
            }
            catch { return false; }
        }
        public async void RecieveFromSocket()
        {
            while (WebSocketClient.State == WebSocketState.Open)
            {
                // A fresh 65535-byte buffer is made on every pass, and only a receive that ends a
                // message is decoded and processed.
                var buffer = WebSocket.CreateClientBuffer(65535, 65535);
                try
                {
                    var data = await WebSocketClient.ReceiveAsync(buffer, CancellationToken.None);
                    if (data.EndOfMessage)
                    {
                        var dataReceived = Encoding.UTF8.GetString(buffer.Array, 0, data.Count);
                        if (!string.IsNullOrWhiteSpace(dataReceived))
                            ProcessMessage(dataReceived);
                    }
                }
                catch
                {
                    // A receive error ends the loop when Disconnect is in progress or
                    // AutoReconnect is off; otherwise it waits one second and starts a reconnect.
                    if (ShuttingDown || !AutoReconnect) break;
                    await Task.Delay(1000);
                    Reconnect();
                }
            }
            // Raised once the loop leaves, whether it stopped on a break or because the socket is
            // no longer open.
            RConDisconnected?.InvokeSafe(this, EventArgs.Empty);
        }
        private void ProcessMessage(string data)
        {
            try
            {
                // Text that is not valid JSON for a WebRconPacket is ignored, and no event is
                // raised for it.
                var packet = JsonConvert.DeserializeObject<WebRconPacket>(data);
                RConDataRecieved?.InvokeSafe(this, packet);
                DataRecieved?.InvokeSafe(this, packet);
            }
            catch
            {
            }
        }
        public void Disconnect()
        {
            if (!Connected || ShuttingDown)
                return;
            ShuttingDown = true;
            try
            {
                WebSocketClient.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).UnwrapTask();
            }
            catch
            {

            }
            // Abort forces the socket down when the close handshake has not finished.
            if (WebSocketClient.State != WebSocketState.Closed)
            {
                WebSocketClient.Abort();
                ShuttingDown = false;
            }
            RConDisconnected?.InvokeSafe(this, EventArgs.Empty);
        }

        public Task<bool> Login(string password)
        {
            // Only stores the password for the next Connect; nothing is sent, and the result is
            // always true.
            Password = password;
            return Task.FromResult(true);
        }

        public async Task SendMessage(string Message)
        {
            if (!Connected)
                return;
            var arraysegment = new ArraySegment<byte>((new WebRconPacket { Body = Message }).GetBytes());
            await WebSocketClient.SendAsync(arraysegment, WebSocketMessageType.Text, true, CancellationToken.None);
        }
    }

    public class WebRconPacket : IRconPacket
    {
        /// <summary>
        /// Static, so identifiers rise across every client and packet; each new instance takes the
        /// next value, including instances created during deserialization before the JSON sets
        /// Identifier.
        /// </summary>
        private static int LastIdentifier = 1;

        /// <summary>
        /// Serialized and parsed under the JSON name "Message".
        /// </summary>
        [JsonProperty("Message")]
        public string Body { get; set; }

        public string Name { get; set; } = "WebRcon";

        public string Type { get; set; }
        public int Identifier { get; set; } = LastIdentifier++;

        public byte[] GetBytes()
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this));
        }

        public override string ToString()
        {
            return Body;
        }
    }
}
