/*
 * Writes log messages to log4net. The constructor calls XmlConfigurator.Configure() once, which
 * loads the logging setup from the application configuration file. Each call fetches the logger
 * named after the origin type, so output can be filtered or routed per class.
 */
using System;

using log4net;
using log4net.Config;

namespace SitStand
{
    public class Log4NetLogger : ILogger
    {
        public Log4NetLogger()
        {
            XmlConfigurator.Configure();
        }

        #region Public

        public void Info(Type origin, string msg)
        {
            // LogManager caches loggers by name, so looking one up on every call reuses the same
            // instance.
            var logger = LogManager.GetLogger(origin);
            logger.Info(msg);
        }

        public void Error(Type origin, string msg, Exception e)
        {
            var logger = LogManager.GetLogger(origin);
            logger.Error(msg, e);
        }

        public void Warn(Type origin, string msg)
        {
            var logger = LogManager.GetLogger(origin);
            logger.Warn(msg);
        }

        public void Warn(Type origin, string msg, Exception e)
        {
            var logger = LogManager.GetLogger(origin);
            logger.Warn(msg, e);
        }

        #endregion

    }
}
