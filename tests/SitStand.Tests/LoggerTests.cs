/*
 * Writes one error through Log4NetLogger, then reads the log file the app config names, expecting
 * the level, logger type, unique message and exception text.
 */
using System;
using System.IO;
using Xunit;

namespace SitStand.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void MessagesGoToTheLogFileOfTheAppConfig()
        {
            var logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Calvoro", "Calvoro.log");
            var message = "logged " + Guid.NewGuid();

            new Log4NetLogger().Error(typeof(LoggerTests), message, new InvalidOperationException("the cause"));
            // Shutdown flushes and closes the appenders so the whole file can be read.
            log4net.LogManager.Shutdown();

            var logged = File.ReadAllText(logFile);
            Assert.Contains("ERROR SitStand.Tests.LoggerTests - " + message, logged);
            Assert.Contains("the cause", logged);
        }
    }
}
