/*
 * An ILogger that discards every message. It fills the place of a logger where one is required but
 * no output is wanted, as in Table's constructor, which rejects null.
 */
using System;

namespace SitStand
{
    public class NullLogger : ILogger
    {
        public NullLogger()
        {
            
        }

        #region Public

        public void Info(Type origin, string msg)
        { }

        public void Error(Type origin, string msg, Exception e)
        { }

        public void Warn(Type origin, string msg)
        { }

        public void Warn(Type origin, string msg, Exception e)
        { }

        #endregion
    }
}
