/*
 * Contract for an RCON console client that connects, logs in, sends text messages and reports
 * received packets and disconnection through events.
 */
using System;
using System.Threading.Tasks;

namespace RCONPlugin
{
    public interface IRconClient
    {
        Task<bool> Connect(string hostname, int port);
        bool Connected { get; }
        bool AutoReconnect { get; set; }
        void Disconnect();
        Task<bool> Login(string password);
        event EventHandler<IRconPacket> RConDataRecieved;
        event EventHandler<EventArgs> RConDisconnected;
        Task SendMessage(string Message);
    }

    public interface IRconPacket
    {
        string Body { get; set; }

        /// <summary>
        /// Returns the packet's encoding for the wire, which differs per client type.
        /// </summary>
        byte[] GetBytes();
    }
}
