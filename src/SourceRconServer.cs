/*
 * Listens for RCON clients over TCP. Each connection's read loop runs on the thread that completes
 * its accept, after the next accept has been queued. Every connection gets an RconClientSession
 * kept in Sessions by ID. HandlePacket lets only Auth and Upgrade_Connection through before login,
 * raises CommandExecuted for commands, and on an accepted upgrade swaps the loop's read stream,
 * through a ref parameter, for a TLS stream. A session that has not authenticated one second after
 * creation is closed by its own timer thread.
 */
using Newtonsoft.Json;

using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Linq;

using ModuleShared;

namespace RCONPlugin
{
    public class SourceRconServer : IRconServer
    {
        public IPAddress IPBinding { get; set; }
        public int Port { get; set; }
        public string Password { get; set; }
        public bool ConformantMode { get; set; }
        public bool EnableRCONS { get; set; }
        public bool RequireSecureConnection { get; set; }

        public string RCONSCertificatePath { get; set; } = "";
        public string RCONSCertificatePassword { get; set; } = "";

        public event EventHandler<SourceRconPacket> DataRecieved;
        public event EventHandler<SourceRconPacket> RConDataRecieved;

        public event EventHandler<CommandExecEventArgs> CommandExecuted;

        public event EventHandler<SessionEventArgs> AuthenticationFailure;
        public event EventHandler<SessionEventArgs> AuthenticationSuccess;

        public IRconAuthProvider AuthProvider { get; set; }

        /// <summary>
        /// Keyed by ClientID. An entry is added when a client is accepted and removed in the
        /// finally block of its read loop.
        /// </summary>
        private readonly ConcurrentDictionary<int, RconClientSession> Sessions;

        public class SessionEventArgs : EventArgs
        {
            public RconClientSession Session { get; private set; }
            public SessionEventArgs(RconClientSession Session)
            {
                this.Session = Session;
            }
        }

        public class CommandExecEventArgs : EventArgs
        {
            public SourceRconPacket Packet { get; private set; }
            public RconClientSession Session { get; private set; }
            public CommandExecEventArgs(SourceRconPacket Packet, RconClientSession Session)
            {
                this.Packet = Packet;
                this.Session = Session;
            }
        }

        public SourceRconServer()
        {
            Sessions = new ConcurrentDictionary<int, RconClientSession>();
            IPBinding = IPAddress.Any;
            Port = 27015;
        }

        private TcpListener tcp;

        private bool listening;

        public void Start()
        {
            if (RequireSecureConnection && !EnableRCONS)
            {
                throw new InvalidOperationException("RCONS must be enabled to require a secure connection.");
            }

            if (listening)
            {
                return;
            }
            tcp = new TcpListener(IPBinding, Port);
            try
            {
                // If starting the listener throws, the error is only logged and listening stays
                // false, so Start can be called again.
                tcp.Start();
                listening = true;
                WaitNextClient();
            }
            catch (Exception e)
            {
                Utilities.DefaultLogger.Error($"Unable to start RCON server : {e.Message}");
            }
        }


        private void WaitNextClient()
        {
            // The listener is passed as state so that HandleNextClient can tell whether the
            // callback belongs to the current listener.
            tcp.BeginAcceptTcpClient(HandleNextClient, tcp);
        }

        public void Broadcast(SourceRconPacket packet)
        {
            // Only authenticated sessions receive the packet. The writes happen one after another,
            // and a session whose write fails closes only its own client.
            Sessions.Values.Where(s => s.Authenticated).ForEach(s =>
            {
                s.SendPacket(packet);
            });
        }

        private const int MaxPacketLen = 0x40000; // 262144 Bytes
        /// <summary>
        /// A session is ended once AuthAttempts exceeds this value, which happens on the sixth
        /// failed login.
        /// </summary>
        private const int MaxFailedAttempts = 5;

        private void HandleNextClient(IAsyncResult result)
        {
            TcpClient client;
            // EndAcceptTcpClient throws once the listener is stopped. The filter swallows that
            // only when listening is off or the callback came from an older listener; any other
            // accept failure propagates.
            try
            {
                client = (result.AsyncState as TcpListener).EndAcceptTcpClient(result);
            }
            catch (Exception) when (!listening || result.AsyncState != tcp)
            {
                return; // the listener was stopped
            }

            NetworkStream originalStream = client.GetStream();
            // stream is what the loop reads from and may become a TLS stream. originalStream stays
            // the plain socket stream given to the session.
            Stream stream = originalStream;

            // The next accept is queued before this client is served, because the loop below
            // blocks this thread for the whole connection.
            WaitNextClient();

            RconClientSession session;
            bool added;
            // Each new session draws a new ClientID, so the loop repeats only when Sessions
            // already holds that ID. Each session built here also starts its own login timer.
            do
            {
                session = new RconClientSession(originalStream, client, client.Client.RemoteEndPoint as IPEndPoint);
                added = Sessions.TryAdd(session.ClientID, session);
            }
            while (!added);

            try
            {
                while (client.Connected && listening)
                {
                    byte[] packetLen = new byte[4];
                    try
                    {
                        if (!ReadExactly(stream, packetLen, 4))
                        {
                            break;
                        }
                    }
                    catch
                    {
                        break;
                    }
                    int PacketBodyLength = BitConverter.ToInt32(packetLen, 0);
                    // An out-of-range length closes the socket. The return still runs the finally
                    // block, which ends the session and removes it.
                    if (PacketBodyLength > MaxPacketLen || PacketBodyLength < 0) //max length documented by steam
                    {
                        client.Close();
                        return;
                    }

                    byte[] data = new byte[PacketBodyLength];
                    if (!ReadExactly(stream, data, PacketBodyLength))
                    {
                        break;
                    }

                    if (data.Length == 0) return;

                    if (ConformantMode)
                    {
                        stream.ReadByte();
                    }

                    // stream is passed by ref, so after an accepted upgrade every later read goes
                    // through the TLS stream.
                    if (SourceRconPacket.TryParse(data, out SourceRconPacket packet))
                    {
                        DataRecieved?.InvokeSafe(this, packet);
                        RConDataRecieved?.InvokeSafe(this, packet);
                        HandlePacket(packet, session, ref stream);

                        // Only authenticated sessions update the timestamp, and this includes the
                        // successful Auth packet itself.
                        if (session.Authenticated)
                        {
                            session.LastPacketRecieved = DateTime.UtcNow;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failed body reads and failed TLS handshakes land here and are only logged before
                // cleanup.
                Utilities.DefaultLogger.WriteExceptionDebug(e);
            }
            finally
            {
                session.End();
                Sessions.TryRemove(session.ClientID, out session);

                if (client.Connected)
                {
                    client.Close();
                }
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until count bytes have
        /// arrived. It returns false if the stream reports end of data first.
        /// </summary>
        private static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read <= 0)
                {
                    return false;
                }
                offset += read;
            }
            return true;
        }

        private void HandlePacket(SourceRconPacket packet, RconClientSession session, ref Stream ReadStream)
        {
            // Before login, any type except Auth and Upgrade_Connection closes the client. The
            // loop then stops at its next connected check or failed read.
            if (packet.Type != SourceRconPacket.PacketType.Auth && packet.Type != SourceRconPacket.PacketType.Upgrade_Connection)
            {
                if (!session.Authenticated)
                {
                    //end the session on any packet type but auth or upgrade if not authenticated
                    session.End();
                    return;
                }
            }

            // Types not listed here, such as Response_Value, are ignored.
            switch (packet.Type)
            {
                case SourceRconPacket.PacketType.Auth:
                    // With RequireSecureConnection set, an Auth packet sent before a TLS upgrade
                    // ends the session instead of being checked.
                    if (RequireSecureConnection && !session.IsSecure)
                    {
                        session.End();
                        return;
                    }
                    HandleLogin(packet, session);
                    break;

                case SourceRconPacket.PacketType.ExecCommandOrAuthResponse:
                    HandleExecCommand(packet, session);
                    break;

                case SourceRconPacket.PacketType.Upgrade_Connection:
                    if (!EnableRCONS)
                    {
                        break;
                    }
                    ReadStream = UpgradeConnection(session, ReadStream);
                    break;
            }
        }

        private Stream UpgradeConnection(RconClientSession session, Stream OriginalStream)
        {
            // leaveInnerStreamOpen is true, so disposing the SslStream does not close the socket
            // stream.
            SslStream CryptoStream = new SslStream(OriginalStream, true);
            X509Certificate certificate = new X509Certificate(RCONSCertificatePath, RCONSCertificatePassword);
            // Upgrade writes Upgrade_Accepted on the plain stream and only then switches the
            // session's writes to TLS. As a result, the acceptance goes out unencrypted before the
            // handshake, and every later reply is encrypted.
            session.Upgrade(CryptoStream);
            // Blocks this read loop until the handshake completes. A failure throws and ends the
            // connection through the loop's catch and finally blocks.
            CryptoStream.AuthenticateAsServer(certificate);

            return CryptoStream;
        }

        private void HandleExecCommand(SourceRconPacket packet, RconClientSession session)
        {
            CommandExecuted?.InvokeSafe(this, new CommandExecEventArgs(packet, session));
        }

        private void HandleLogin(SourceRconPacket packet, RconClientSession session)
        {
            // When AuthProvider is set, its result alone decides; only without a provider is the
            // body compared with Password.
            if (AuthProvider?.Validate(packet.Body, session.RemoteEndpoint) ?? packet.Body == Password)
            {
                session.AuthAttempts = 0;
                session.Authenticated = true;
                // A success sends two replies with the request's ID: an empty type 2 auth
                // response, then a Response_Value greeting.
                session.ReplyWithAuthResponse(packet, "No text body");
                session.ReplyToPacket(packet, $"Welcome User {packet.ID}");
                AuthenticationSuccess?.InvokeSafe(this, new SessionEventArgs(session));
            }
            else
            {
                session.AuthAttempts++;
                // A failure replies with ID -1, which the client's Login accepts as its alternate
                // ID and reports as false.
                session.SendPacket(new SourceRconPacket
                {
                    Type = SourceRconPacket.PacketType.Response_Value,
                    ID = -1,
                    Body = ""
                });
                AuthenticationFailure?.InvokeSafe(this, new SessionEventArgs(session));
                if (session.AuthAttempts > MaxFailedAttempts)
                {
                    session.End();
                }
            }
        }

        public void Stop()
        {
            if (!listening)
            {
                return;
            }
            listening = false;
            // Stopping the listener makes the pending accept callback throw, and the filter
            // absorbs it. Existing loops test listening only at the top, so they exit after their
            // current read returns.
            tcp.Stop();
        }

        public class RconClientSession
        {
            private static volatile int LastClientID;

            /// <summary>
            /// Volatile because the timer thread started in the constructor reads it while the read
            /// loop's thread sets it.
            /// </summary>
            private volatile bool _Authenticated;

            public bool Authenticated
            {
                get => _Authenticated;
                set => _Authenticated = value;
            }

            private NetworkStream OriginalStream { get; set; }
            private Stream WriteStream { get; set; }
            private TcpClient Client { get; set; }

            public int ClientID { get; private set; }

            public bool IsSecure { get; private set; }

            public int AuthAttempts { get; set; }

            public DateTime ConnectTime { get; private set; }
            public DateTime LastPacketRecieved { get; set; }

            public TimeSpan SessionLength => DateTime.UtcNow.Subtract(ConnectTime);
            public TimeSpan TimeSinceLastActivity => DateTime.UtcNow.Subtract(LastPacketRecieved);

            public IPEndPoint RemoteEndpoint { get; private set; }

            public RconClientSession(NetworkStream stream, TcpClient client, IPEndPoint endpoint)
            {
                OriginalStream = stream;
                Client = client;
                RemoteEndpoint = endpoint;

                WriteStream = OriginalStream;

                ClientID = LastClientID++;
                ConnectTime = DateTime.UtcNow;

                // Any TLS upgrade and the login must both finish within this one second, or the
                // client is closed.
                new Thread(() =>
                {
                    Thread.Sleep(1000);
                    if (!Authenticated)
                    {
                        End();
                    }
                }).Start();
            }

            /// <summary>
            /// Writes synchronously through WriteStream, which is the TLS stream after an upgrade.
            /// A failed write is logged and closes the client.
            /// </summary>
            public void SendPacket(SourceRconPacket Packet)
            {
                byte[] Data = Packet.GetBytes();

                try
                {
                    WriteStream.Write(Data, 0, Data.Length);
                }
                catch (Exception e)
                {
                    Utilities.DefaultLogger.Error($"Unable to write RCON packet : {e}");
                    Client.Close();
                }
            }

            public void ReplyToPacket(SourceRconPacket ReplyTo, string Body)
            {
                SourceRconPacket Packet = new SourceRconPacket
                {
                    ID = ReplyTo.ID,
                    Type = SourceRconPacket.PacketType.Response_Value,
                    Body = Body
                };
                SendPacket(Packet);
            }

            internal void ReplyWithAuthResponse(SourceRconPacket ReplyTo, string Body)
            {
                SourceRconPacket Packet = new SourceRconPacket
                {
                    ID = ReplyTo.ID,
                    Type = SourceRconPacket.PacketType.ExecCommandOrAuthResponse,
                    Body = null
                };
                SendPacket(Packet);
            }

            /// <summary>
            /// Only closes the TCP client; removal from Sessions happens when the read loop's
            /// finally block runs.
            /// </summary>
            internal void End()
            {
                Client.Close();
            }

            internal void Upgrade(Stream CryptoStream)
            {
                // Uses ID 0 and goes out on the plain stream, before WriteStream is switched.
                SendPacket(new SourceRconPacket { Type = SourceRconPacket.PacketType.Upgrade_Accepted, ID = 0, Body = "" });
                WriteStream = CryptoStream;
                IsSecure = true;
            }
        }
    }
}
