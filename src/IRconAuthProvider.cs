/*
 * Declares a check of an RCON password against the endpoint it came from.
 */
using System.Net;

namespace RCONPlugin
{
    public interface IRconAuthProvider
    {
        bool Validate(string password, IPEndPoint source);
    }
}
