/*
 * Contract for an RCON server that listens on a bound address and port, checks passwords through a
 * settable provider or a fixed password, and reports authentication results, executed commands and
 * received packets through events until stopped.
 */
using System;
using System.Net;
namespace RCONPlugin
{
    public interface IRconServer
    {
        IRconAuthProvider AuthProvider { get; set; }
        IPAddress IPBinding { get; set; }
        string Password { get; set; }
        int Port { get; set; }

        event EventHandler<SourceRconServer.SessionEventArgs> AuthenticationFailure;
        event EventHandler<SourceRconServer.SessionEventArgs> AuthenticationSuccess;
        event EventHandler<SourceRconServer.CommandExecEventArgs> CommandExecuted;
        event EventHandler<SourceRconPacket> DataRecieved;
        event EventHandler<SourceRconPacket> RConDataRecieved;

        void Start();

        void Stop();
    }
}
