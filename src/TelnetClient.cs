/*
 * Connects over TCP to a line-based text console, raises each received line as a packet, and sends
 * each message as UTF-8 followed by a configurable line ending. Connect starts a read loop that is
 * not awaited and runs until the stream ends or a read fails. Both that loop and Disconnect close
 * the TcpClient and replace it with a fresh one, so the same instance can connect again. The file
 * also holds a UDP listener that binds to an OS-chosen port, trims a fixed number of bytes from
 * each datagram and raises the remaining text.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ModuleShared;

namespace RCONPlugin
{
    public class TelnetClient : IRconClient
    {
        /// <summary>
        /// A closed TcpClient cannot connect again, so every close is followed by swapping in a new
        /// instance; the read loop compares references to tell whether its own connection is still
        /// current.
        /// </summary>
        TcpClient Client = new TcpClient();
        Stream stream;
        /// <summary>
        /// {0} is replaced by the password; the default sends the password alone as the login line.
        /// </summary>
        public string LoginFormat = "{0}";
        public string LineEnding = Environment.NewLine;
        public bool Connected => Client.Connected;
        public bool AutoReconnect { get; set; }
        public event EventHandler<IRconPacket> RConDataRecieved;
        public event EventHandler<EventArgs> RConDisconnected;
        public async Task<bool> Connect(string hostname, int port)
        {
            try
            {
                await Client.ConnectAsync(hostname, port);
                stream = Client.GetStream();
                // Not awaited: Connect reports success as soon as the socket opens, while any
                // failure, such as a refused connection or an already connected client, returns
                // false.
                WaitForInput();
                return true;
            }
            catch
            {
                return false;
            }
        }
        async void WaitForInput()
        {
            // Remembers which client this loop reads for, so an error caused by Disconnect, or by
            // a reconnect after it, does not close the newer connection.
            TcpClient readingClient = Client;
            using (StreamReader sr = new StreamReader(stream))
            {
                while (Connected)
                {
                    try
                    {
                        string line = await sr.ReadLineAsync();
                        // A null line means the remote end closed the stream.
                        if (line == null)
                        {
                            Disconnect(); // the console closed the connection
                            break;
                        }
                        RConDataRecieved?.InvokeSafe(this, new TelnetRconPacket(line));
                    }
                    catch
                    {
                        if (Client == readingClient) // else Disconnect closed it, and may have connected anew
                        {
                            Client.Close();
                            Client = new TcpClient();
                            RConDisconnected?.InvokeSafe(this, EventArgs.Empty);
                        }
                        break;
                    }
                }
            }
        }
        public void Disconnect()
        {
            if (Connected)
            {
                Client.Close();
                Client = new TcpClient();
                RConDisconnected?.InvokeSafe(this, EventArgs.Empty);
            }
        }
        public async Task<bool> Login(string password)
        {
            // For example, LoginFormat "login {0}" with password "pw" sends "login pw" plus
            // LineEnding; true is returned without waiting for any reply.
            var loginMessage = string.Format(LoginFormat, password);
            await SendMessage(loginMessage);
            return true;
        }
        public async Task SendMessage(string Message)
        {
            // When not connected the message is dropped without an error.
            if (Connected)
            {
                byte[] toSend = Encoding.UTF8.GetBytes(Message + LineEnding);
                await stream.WriteAsync(toSend, 0, toSend.Length);
            }
        }
    }
    class TelnetRconPacket : IRconPacket
    {
        public TelnetRconPacket()
        {

        }
        public TelnetRconPacket(string Body)
        {
            this.Body = Body;
        }

        public string Body { get; set; }

        public override string ToString()
        {
            return Body;
        }

        public byte[] GetBytes()
        {
            return Encoding.UTF8.GetBytes(Body);
        }
    }
    /// <summary>
    /// Takes the text between a 7-byte header and a 2-byte trailer; a 20-byte datagram yields 11
    /// characters, and anything shorter than 9 bytes yields an empty message.
    /// </summary>
    class LogPacket
    {
        public string Message;
        public LogPacket(byte[] packet)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(packet)))
            {
                reader.ReadBytes(7);
                int messageLength = (int)reader.BaseStream.Length - 9;
                if (messageLength < 0)
                {
                    Message = "";
                    return;
                }
                // ASCII decoding turns each byte above 127 into '?'.
                Message = Encoding.ASCII.GetString(reader.ReadBytes(messageLength));
            }
        }
    }
    public class UDPlogger : IDisposable
    {
        UdpClient listener;
        bool listening;
        public int ListeningPort { get; private set; }
        public System.Net.IPAddress ListeningIP { get; private set; }
        public UDPlogger(System.Net.IPAddress ListenAddress = null)
        {
            // A null address or IPAddress.Any both fall back to loopback, so the listener never
            // binds to all interfaces.
            ListeningIP = ListenAddress ?? System.Net.IPAddress.Loopback;
            ListeningIP = ListeningIP.Equals(System.Net.IPAddress.Any) ? System.Net.IPAddress.Loopback : ListeningIP;
            // Port 0 asks the OS for a free port, which is then read back so callers can learn
            // where to send logs.
            listener = new UdpClient(new System.Net.IPEndPoint(ListeningIP, 0));
            ListeningPort = ((System.Net.IPEndPoint)listener.Client.LocalEndPoint).Port;
        }
        public event EventHandler<string> MessageReceived;
        public async void Listen()
        {
            // Stops a second call from starting a parallel receive loop on the same socket.
            if (listening)
                return;

            listening = true;
            while (listening)
            {
                UdpReceiveResult received;
                try
                {
                    received = await listener.ReceiveAsync();
                }
                catch
                {
                    break; // the logger was disposed
                }
                var message = new LogPacket(received.Buffer);
                // Trim removes surrounding whitespace, including line endings, before subscribers
                // see the text.
                MessageReceived?.InvokeSafe(this, message.Message.Trim());
            }
        }
        bool disposed;
        /// <summary>
        /// Closing the socket makes the pending ReceiveAsync throw, which ends the Listen loop; any
        /// call after the first does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                listener.Close();
                listener = null;
                listening = false;
                ListeningPort = 0;
                ListeningIP = null;
                // Drops all subscribers so no handler runs after disposal.
                MessageReceived = null;
            }
            disposed = true;

        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
