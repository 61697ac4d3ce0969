using System;

namespace SitStand
{
    public class ConnectionException : Exception
    {
        public ConnectionException(string msg) : base(msg)
        {
        }
    }
}
