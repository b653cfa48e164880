/*
 * Keeps one TCP connection to an RCON server, reads length-prefixed packets on a background task
 * and matches replies to requests by packet ID. Connect opens the socket and starts ReadSocket,
 * and its task is kept in reading. SendMessage and SendMismatchedMessage subscribe a one-shot
 * handler to DataRecieved before writing, then wait for a matching reply or for that task to end.
 * When a read fails on a socket that Disconnect did not replace, the loop resets the socket,
 * raises RConDisconnected and, if AutoReconnect is set, starts a new Connect to the last host and
 * port.
 */
using Newtonsoft.Json;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using ModuleShared;

namespace RCONPlugin
{
    public class SourceRconClient : IRconClient
    {
        /// <summary>
        /// Replaced by a fresh TcpClient after every close. ReadSocket compares its saved reference
        /// against this field to tell whether Disconnect or a new Connect has swapped it.
        /// </summary>
        private TcpClient client = new TcpClient();
        public bool Connected => client.Connected;
        public string Password { private get; set; } = "";
        public string Host { get; set; } = "";
        public int Port { get; set; } = 7777;

        public bool AutoReconnect { get; set; }

        private Stream stream;

        public event EventHandler<SourceRconPacket> DataRecieved;
        public event EventHandler<IRconPacket> RConDataRecieved;
        public event EventHandler<SourceRconPacket> ExecCommand;
        public event EventHandler<SourceRconPacket> Response;
        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler<EventArgs> RConDisconnected;

        /// <summary>
        /// Maps a pending request ID to its reply handler so the handler can unsubscribe itself. It
        /// is recreated on every Connect, which drops entries left from the previous connection.
        /// </summary>
        private ConcurrentDictionary<int, EventHandler<SourceRconPacket>> PacketQueue;
        private bool Disconnecting;
        private bool UseSSL;
        private string lastHost;
        private int lastPort;
        private Task reading;

        /// <summary>
        /// Stores the flag and endpoint, then defers to the two-argument overload. UseSSL is only
        /// carried over to the Connect call made by Reconnect.
        /// </summary>
        public Task<bool> Connect(string hostname, int port, bool useSSL = false)
        {
            UseSSL = useSSL;
            Host = hostname;
            Port = port;
            return Connect(hostname, port);
        }

        public Task<bool> Connect()
        {
            return Connect(Host, Port);
        }

        /// <summary>
        /// Allows one Connect at a time. Every exit path of Connect releases it, including the
        /// finally block after the read loop starts.
        /// </summary>
        private SemaphoreSlim ConnectSemaphore = new SemaphoreSlim(1, 1);

        public async Task<bool> Connect(string hostname, int port)
        {
            if (ConnectSemaphore.CurrentCount == 0)
            {
                Utilities.DefaultLogger.Debug("RCON Waiting for semaphore...");
            }
            await ConnectSemaphore.WaitAsync();
            lastHost = hostname;
            lastPort = port;
            Disconnecting = false;
            PacketQueue = new ConcurrentDictionary<int, EventHandler<SourceRconPacket>>();

            Utilities.DefaultLogger.Debug($"Source RCON connecting to {hostname}:{port}...");
            try
            {
                await client.ConnectAsync(hostname, port);
            }
            catch
            {
                ConnectSemaphore.Release();
                return false;
            }

            if (!client.Connected)
            {
                ConnectSemaphore.Release();
                return false;
            }

            stream = client.GetStream();

            stream.ReadTimeout = 10000;
            stream.WriteTimeout = 10000;

            try
            {
                // The task is stored so that senders can stop waiting when the read loop ends. It
                // is not awaited here, so Connect returns while reading continues.
                reading = ReadSocket();
            }
            catch { return false; }
            finally
            {
                ConnectSemaphore.Release();
            }
            return true;
        }

        /// <summary>
        /// Clears AutoReconnect even when already disconnected. The client is swapped before
        /// RConDisconnected is raised, so a read loop still running on the old socket sees the
        /// change and returns without reconnecting.
        /// </summary>
        public void Disconnect()
        {
            AutoReconnect = false;
            if (client.Connected)
            {
                Disconnecting = true;

                try
                {
                    client.Close();
                    client = new TcpClient();
                }
                catch
                {
                    //disconnect ungracefully
                }

                RConDisconnected?.InvokeSafe(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Disconnect clears AutoReconnect, so the flag is restored afterwards. The Connect task is
        /// not awaited, so this returns before the new connection exists, and a failed attempt is
        /// not retried here.
        /// </summary>
        private void Reconnect()
        {
            if (!Disconnecting && AutoReconnect)
            {
                Disconnect();
                AutoReconnect = true; // Disconnect cleared it
                Disconnecting = false;

                Utilities.DefaultLogger.Info("RCON disconnected mid-session, reconneting...");
                Connect(lastHost, lastPort, UseSSL);
            }
        }

        private const int MaxPacketLen = 0x40000; // 262144 Bytes

        private async Task ReadSocket()
        {
            if (stream == null)
            {
                return;
            }
            // Remembers which socket this loop belongs to. After a failed read, if client no
            // longer refers to it, another caller has taken over and this loop must not reset or
            // reconnect.
            TcpClient readingClient = client;
            while (client.Connected)
            {
                if (stream == null) return;
                //read a packet every time we can
                byte[] packetLen = new byte[4];
                try
                {
                    // The four-byte prefix is the body length in host byte order. It counts the
                    // ID, the type and both terminators, but not the prefix itself.
                    await stream.ReadAtLeastAsync(packetLen, 4, false);
                }
                catch (ObjectDisposedException)
                {
                    //socket already closed, nothing to do
                    return;
                }
                catch
                {
                    //invalid read, possibly terminated socket
                    if (client != readingClient)
                    {
                        return; // Disconnect closed it, and may have connected anew
                    }
                    client.Close();
                    client = new TcpClient();
                    RConDisconnected?.InvokeSafe(this, EventArgs.Empty);

                    Reconnect();

                    return;
                }
                int PacketBodyLength = BitConverter.ToInt32(packetLen, 0);
                // A length outside 0 to 262144 resets the socket and ends the loop without raising
                // RConDisconnected or reconnecting.
                if (PacketBodyLength > MaxPacketLen || PacketBodyLength < 0) //max length documented by steam
                {
                    client.Close();
                    client = new TcpClient();
                    return;
                }

                byte[] data = new byte[PacketBodyLength];
                try
                {
                    if (await stream.ReadAtLeastAsync(data, PacketBodyLength, false) < PacketBodyLength)
                    {
                        break; // the stream ended inside the packet
                    }
                }
                catch
                {
                    //invalid read, possibly terminated socket
                    if (client != readingClient)
                    {
                        return; // Disconnect closed it, and may have connected anew
                    }
                    client.Close();
                    client = new TcpClient();
                    RConDisconnected?.InvokeSafe(this, EventArgs.Empty);
                    Reconnect();

                    return;
                }

                if (data.Length == 0) break;

                if (SourceRconPacket.TryParse(data, out SourceRconPacket packet))
                {
                    if (packet == null)
                    {
                        return;
                    }
                    // DataRecieved is raised first, so the reply handlers registered by
                    // SendMessage see every parsed packet. The auth response shares type 2 with
                    // command execution, so it also raises ExecCommand.
                    DataRecieved?.InvokeSafe(this, packet);
                    RConDataRecieved?.InvokeSafe(this, packet);

                    if (packet.Type == SourceRconPacket.PacketType.Response_Value)
                    {
                        Response?.InvokeSafe(this, packet);
                    }

                    if (packet.Type == SourceRconPacket.PacketType.ExecCommandOrAuthResponse)
                    {
                        ExecCommand?.InvokeSafe(this, packet);
                    }
                }
            }

            // Reached when the socket stops being connected, a body is cut short or a zero-length
            // packet arrives. No reconnect is attempted from here.
            RConDisconnected?.InvokeSafe(this, EventArgs.Empty);
            client.Close();
            client = new TcpClient();
        }

        public async Task SendMessage(string Message)
        {
            await SendPacket(new SourceRconPacket(SourceRconPacket.PacketType.ExecCommandOrAuthResponse, Message ?? ""));
        }

        /// <summary>
        /// Does nothing when not connected. On a write failure the stream is closed and Error is
        /// raised, but client is not reset.
        /// </summary>
        public async Task SendPacket(SourceRconPacket data)
        {
            if (!client.Connected)
            {
                return;
            }
            byte[] bytes = data.GetBytes();
            if (stream != null)
            {
                try
                {
                    await stream.WriteAsync(bytes, 0, bytes.Length);
                    await stream.FlushAsync();
                }
                catch (Exception e)
                {
                    stream.Close();
                    Error?.InvokeSafe(this, new ErrorEventArgs(e));
                }
            }
        }

        /// <summary>
        /// Because the method is async void, callers cannot await it or observe its exceptions.
        /// With ignoreResponse set, no reply handler is registered.
        /// </summary>
        public async void PostMessage(SourceRconPacket data)
        {
            await SendMessage(data, true);
        }

        /// <summary>
        /// The handler is subscribed before the packet is written, so a reply that arrives during
        /// SendPacket is not missed. It completes on the first packet with a matching ID, whatever
        /// its type, and then removes itself through PacketQueue. The method returns null when not
        /// connected, when ignoreResponse is set, or when the read loop ends first.
        /// </summary>
        public async Task<SourceRconPacket> SendMessage(SourceRconPacket data, bool ignoreResponse = false)
        {
            if (!Connected)
            {
                return null;
            }

            TaskCompletionSource<SourceRconPacket> tcs = new TaskCompletionSource<SourceRconPacket>();

            if (!ignoreResponse)
            {
                EventHandler<SourceRconPacket> handler = (s, e) =>
                {
                    if (e.ID == data.ID)
                    {
                        PacketQueue.TryRemove(data.ID, out EventHandler<SourceRconPacket> removed);
                        DataRecieved -= removed;
                        tcs.TrySetResult(e);
                    }
                };

                PacketQueue.TryAdd(data.ID, handler);
                DataRecieved += handler;
            }

            await SendPacket(data);

            if (ignoreResponse)
            {
                return null;
            }

            await Task.WhenAny(tcs.Task, reading); // the connection can end before the response comes
            return tcs.Task.IsCompleted ? tcs.Task.Result : null;
        }



        /// <summary>
        /// Same flow as SendMessage, but it also accepts a reply carrying AlternateID and throws
        /// instead of returning null when not connected.
        /// </summary>
        public async Task<SourceRconPacket> SendMismatchedMessage(SourceRconPacket data, int AlternateID)
        {
            if (!Connected)
            {
                throw new InvalidOperationException("Can't send a message while not connected");
            }

            TaskCompletionSource<SourceRconPacket> tcs = new TaskCompletionSource<SourceRconPacket>();

            EventHandler<SourceRconPacket> handler = (s, e) =>
            {
                if (e.ID == data.ID || e.ID == AlternateID)
                {
                    PacketQueue.TryRemove(data.ID, out EventHandler<SourceRconPacket> removed);
                    DataRecieved -= removed;
                    tcs.TrySetResult(e);
                }
            };

            PacketQueue.TryAdd(data.ID, handler);
            DataRecieved += handler;

            await SendPacket(data);

            await Task.WhenAny(tcs.Task, reading); // the connection can end before the response comes
            return tcs.Task.IsCompleted ? tcs.Task.Result : null;
        }

        public Task<bool> Login()
        {
            return Login(Password);
        }

        public async Task<bool> Login(string password)
        {
            if (!Connected)
            {
                return false;
            }
            // The initializer sets ID to 0 after the constructor has already advanced the shared
            // counter.
            SourceRconPacket loginPacket = new SourceRconPacket { Type = SourceRconPacket.PacketType.Auth, Body = password, ID = 0 };
            //AlternateID is -1 as Source's authentication covers a broken implementation in it's own protocol
            SourceRconPacket response = await SendMismatchedMessage(loginPacket, -1);
            // A reply with ID -1 completes the wait but yields false, and so does a null reply;
            // the result is true only when the reply echoes ID 0.
            return response?.ID == loginPacket.ID;
        }
    }
}
