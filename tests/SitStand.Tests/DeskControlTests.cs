/*
 * Checks TableController and ErrorCodeHandler. The controller test records, through a proxy
 * ITable, which Send methods each PulseCommand calls. It shows that a pending command is repeated
 * on every pulse until a stop or a change of direction sends a single MoveStop. The error test
 * feeds 64-byte reports to an ErrorCodeHandler bound to a real Table and follows the indexed list
 * of shown errors as codes are added and cleared.
 */
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace SitStand.Tests
{
    public class DeskControlTests
    {
        /// <summary>
        /// Records the messages that TableController sends to its table.
        /// </summary>
        public class RecordingTable : DispatchProxy
        {
            public readonly List<string> Sent = new List<string>();

            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                // Only Send methods are recorded, with Send and Message cut from the name, so
                // SendMoveUpMessage appears as MoveUp; every call returns null.
                if (targetMethod.Name.StartsWith("Send"))
                {
                    Sent.Add(targetMethod.Name.Replace("Send", "").Replace("Message", ""));
                }
                return null;
            }
        }

        [Fact]
        public void PulseCommandStartsRepeatsAndStops()
        {
            var table = DispatchProxy.Create<ITable, RecordingTable>();
            var sent = ((RecordingTable)(object)table).Sent;
            var controller = new TableController(table);

            // With no command pending, a pulse sends nothing.
            controller.PulseCommand();
            Assert.Empty(sent);

            controller.MoveUp();
            controller.PulseCommand();
            controller.PulseCommand();
            Assert.Equal(new[] { "MoveUp", "MoveUp" }, sent);

            // A change of direction stops, and the desk stays stopped.
            controller.MoveDown();
            controller.PulseCommand();
            controller.PulseCommand();
            Assert.Equal(new[] { "MoveUp", "MoveUp", "MoveStop" }, sent);

            sent.Clear();
            // A negative target is ignored, so the pulse that follows sends nothing.
            controller.MoveToPosition(-1);
            controller.PulseCommand();
            Assert.Empty(sent);
            controller.MoveToPosition(700);
            controller.PulseCommand();
            controller.PulseCommand();
            // Stop sends one MoveStop, and the pulses after it stay silent.
            controller.Stop();
            controller.PulseCommand();
            controller.PulseCommand();
            Assert.Equal(new[] { "MoveToPosition", "MoveToPosition", "MoveStop" }, sent);
        }

        [Fact]
        public void ErrorReportsSetAndClearTheDeskErrors()
        {
            TestFolder.Reset();
            var table = new Table(new Usb2Lin(new NullLogger()), "desk", new NullLogger(), new SettingsManager(new NullLogger()));
            // Constructing the handler registers it on the table, as the next assertion checks.
            var handler = new ErrorCodeHandler(table);
            Assert.Same(handler, table.ErrorCodeHandler);
            var report = new byte[64];
            // An all-zero report changes nothing, so HandleErrorCode returns false and index 0
            // reads empty.
            Assert.False(handler.HandleErrorCode(report));
            Assert.False(handler.ErrorsArePresent);
            Assert.Equal("", handler.GetErrorCodeInStringForIndex(0));

            // With byte 32 at 1 and byte 34 at 12, the handler reports a change and shows code 12
            // with the desk error text at index 0.
            report[32] = 1;
            report[34] = 12;
            Assert.True(handler.HandleErrorCode(report));
            Assert.True(handler.ErrorsArePresent);
            Assert.Equal("12", handler.ErrorCode);
            Assert.Equal(Properties.Resource.DeskError, handler.ErrorText);
            Assert.Equal("E12: " + Properties.Resource.DeskError, handler.GetErrorCodeInStringForIndex(0));
            Assert.Equal("", handler.GetErrorCodeInStringForIndex(1));
            // The same report again is no change and returns false.
            Assert.False(handler.HandleErrorCode(report));

            report[34] = 14;
            // A different code is added after the first one, at index 1.
            Assert.True(handler.HandleErrorCode(report));
            Assert.StartsWith("E14", handler.GetErrorCodeInStringForIndex(1));

            // A failed status read is no report: the errors stay shown.
            table.Initialize();
            table.Connection2Lin.PollError();
            Assert.True(handler.ErrorsArePresent);

            // An all-zero report clears the errors, which counts as a change, and leaves the code
            // and text empty.
            Assert.True(handler.HandleErrorCode(new byte[64]));
            Assert.False(handler.ErrorsArePresent);
            Assert.Equal("", handler.ErrorCode);
            Assert.Equal("", handler.ErrorText);
        }
    }
}
