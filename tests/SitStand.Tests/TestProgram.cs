using System;
using System.IO;
using System.Threading;
using Xunit;

// The tests share one data folder, so none of them run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SitStand.Tests
{
    /// <summary>
    /// The tests' own data folder; SettingsManager reads the app name once, so it is set before any use.
    /// </summary>
    public static class TestFolder
    {
        static TestFolder()
        {
            ApplicationManager.AppName = "SitStand.Tests";
        }

        public static void Reset()
        {
            if (Directory.Exists(DataManager.AppDatabaseDirectory))
            {
                Directory.Delete(DataManager.AppDatabaseDirectory, true);
            }
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            var deadline = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>
    /// The core wired as ApplicationManager wires it, on the desk stand-in, with a second Usb2Lin in the
    /// Bluetooth slot (Bluetooth2Lin needs WPF's dispatcher) and short worker intervals.
    /// </summary>
    public sealed class TestProgram : IDisposable
    {
        public readonly DataManager Data;
        public readonly SettingsManager Settings;
        public readonly ApplicationWorker Worker;
        public readonly ScheduleManager Schedule;
        public ITable Table;

        public TestProgram(Action<SettingsManager> configure = null)
        {
            TestFolder.Reset();
            var logger = new NullLogger();
            Data = new DataManager();
            Settings = new SettingsManager(logger);
            configure?.Invoke(Settings);

            Worker = new ApplicationWorker(new Usb2Lin(logger), new Usb2Lin(logger), logger, Data, null, Settings, t => Table = t, null, 50, 50);
            Schedule = new ScheduleManager(new IdleTime(), Settings, Worker, Data);
            Worker.SetScheduleManager(Schedule);
            Worker.Run();

            TestFolder.WaitFor(() => Table != null && Table.IsInitialized() && Table.IsPositionValid(), "the desk");
        }

        /// <summary>
        /// Holds a memory button until the desk stands at mm, then lets it go.
        /// </summary>
        public void MoveTo(int mm)
        {
            Table.MoveToPosition(mm);
            TestFolder.WaitFor(() => Table.ActuatorPosition == mm, "the desk at " + mm + " mm");
            Table.MoveStop();
        }

        public void Dispose()
        {
            Table.MoveStop();
            Worker.Dispose();
            // The data loop ends after its current pass.
            Thread.Sleep(150);
        }
    }
}
