using System;
using System.Net;
using System.Threading.Tasks;
using RCONPlugin;

namespace RconExample
{
    // Starts a Source RCON server on 127.0.0.1:27015 (password "changeme"), logs a client in
    // with the first argument and sends each further argument as a command.
    public static class Program
    {
        /// <summary>
        /// Returns 1 when login fails and 0 after all commands have been sent.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            SourceRconServer server = new SourceRconServer { IPBinding = IPAddress.Loopback, Port = 27015, Password = "changeme" };
            // The reply reuses the request's packet ID, which is what the client's SendMessage
            // waits for.
            server.CommandExecuted += (s, e) => e.Session.ReplyToPacket(e.Packet, $"ran: {e.Packet.Body}");
            server.Start();

            SourceRconClient client = new SourceRconClient();
            await client.Connect("127.0.0.1", 27015);
            // With no arguments the password is empty, which does not match "changeme", so login
            // fails.
            bool loggedIn = await client.Login(args.Length > 0 ? args[0] : "");
            Console.WriteLine(loggedIn ? "Login succeeded" : "Login failed");
            if (!loggedIn)
            {
                return 1;
            }

            // Index 0 is the password, so commands start at index 1.
            for (int i = 1; i < args.Length; i++)
            {
                SourceRconPacket reply = await client.SendMessage(new SourceRconPacket(args[i]));
                Console.WriteLine(reply.Body);
            }

            client.Disconnect();
            server.Stop();
            return 0;
        }
    }
}
