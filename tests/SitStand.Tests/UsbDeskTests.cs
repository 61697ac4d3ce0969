/*
 * Runs the program wired by TestProgram against the USB desk and checks it end to end. The desk
 * must be found and its height read, and it must move and stop. The worker must record sitting and
 * standing from the desk height and close the activity when the user is idle. The schedule must
 * raise stand-up reminders that snooze and skip hold back. Checks use TestFolder.WaitFor because
 * the worker updates the desk and the data on its own loop.
 */
using System;
using System.Linq;
using System.Threading;
using SitStand.Utils;
using Xunit;

namespace SitStand.Tests
{
    public class UsbDeskTests
    {
        [Fact]
        public void DeskIsFoundConnectedAndItsHeightRead()
        {
            using (var program = new TestProgram())
            {
                // The worker knows exactly one desk, the same one it handed to TestProgram.
                Assert.Same(program.Table, program.Worker.GetTables().Single());
                Assert.IsType<Usb2Lin>(program.Table.Connection2Lin);
                Assert.NotNull(program.Table.TableController);
                Assert.NotNull(program.Table.ErrorCodeHandler);

                // The height is the actuator position plus the desk's offset, once the worker has
                // read both.
                TestFolder.WaitFor(() => program.Table.TableHeight.Equals(program.Table.ActuatorPosition + program.Table.TableOffset), "the height");
                // Holds only in a metric region, where the formatter gives whole cm; elsewhere it
                // returns inches.
                Assert.Equal(Math.Round(program.Table.TableHeight / 10), MetricsCalculator.TableheightFormatter(program.Table.TableHeight));
            }
        }

        [Fact]
        public void DeskMovesUpStopsAndGoesToPosition()
        {
            using (var program = new TestProgram())
            {
                program.MoveTo(200);

                program.Table.MoveUp();
                TestFolder.WaitFor(() => program.Table.ActuatorPosition > 220, "the desk moving up");
                program.Table.MoveStop();
                // The low 16 bits of the status must not change in the 200 ms after MoveStop.
                uint stopped = program.Table.Connection2Lin.ReadStatus() & 0xFFFF;
                Thread.Sleep(200);
                Assert.Equal(stopped, program.Table.Connection2Lin.ReadStatus() & 0xFFFF);

                // After MoveTo lets go at 150, the position must still read 150 200 ms later.
                program.MoveTo(150);
                Thread.Sleep(200);
                Assert.Equal(150, program.Table.ActuatorPosition);
            }
        }

        [Fact]
        public void SittingThenStandingIsRecordedAcrossTheMidpoint()
        {
            using (var program = new TestProgram(settings =>
            {
                // Memory positions 150 and 250 are saved before the worker starts; 160 and 240 lie
                // on either side of 200, midway between them.
                settings.TableMemoryPosition1 = 150;
                settings.TableMemoryPosition2 = 250;
                settings.Save();
            }))
            {
                program.MoveTo(160);
                // Each wait ends when the latest activity has the category for the new height.
                TestFolder.WaitFor(() => program.Data.GetLastestActivity()?.ActivityCategory == ActivityCategory.Sitting, "a sitting activity");
                program.MoveTo(240);
                TestFolder.WaitFor(() => program.Data.GetLastestActivity()?.ActivityCategory == ActivityCategory.Standing, "a standing activity");

                var activities = program.Data.GetActivities(DateTime.Today, DateTime.Now.AddMinutes(1));
                Assert.Equal(new[] { ActivityCategory.Sitting, ActivityCategory.Standing }, activities.Select(a => a.ActivityCategory).ToArray());
                // The sitting activity ends no later than the standing one starts.
                Assert.True(activities[0].EndTime <= activities[1].StartTime);
            }
        }

        [Fact]
        public void IdleUserClosesTheActivity()
        {
            // Saving the defaults marks the settings configured, as SettingsManagerTests shows,
            // before the worker starts.
            using (var program = new TestProgram(settings => settings.Save()))
            {
                TestFolder.WaitFor(() => program.Data.GetLastestActivity() != null, "an activity");
                // With zero idle minutes the user counts as idle at once, and the worker closes
                // the open activity, so none is latest.
                program.Settings.IdleMinutes = 0;

                TestFolder.WaitFor(() => program.Data.GetLastestActivity() == null, "the worker to go idle");
                // The closed activity is today's only one, and its end time must not move over 200
                // ms.
                var end = program.Data.GetActivities(DateTime.Today, DateTime.Now.AddMinutes(1)).Single().EndTime;
                Thread.Sleep(200);
                Assert.Equal(end, program.Data.GetActivities(DateTime.Today, DateTime.Now.AddMinutes(1)).Single().EndTime);
            }
        }

        [Fact]
        public void LongSittingRaisesAReminderThatSnoozeAndSkipHoldBack()
        {
            using (var program = new TestProgram())
            {
                var reminders = new System.Collections.Generic.List<Tuple<ActivityCategory, TimeSpan>>();
                program.Schedule.ShowMessageEvent += (next, length) => reminders.Add(Tuple.Create(next, length));
                // Defaults: 20 standing minutes an hour in one stand-up, so sessions of 20 and 40 minutes.
                var start = DateTime.Now.AddHours(-3);
                // Three hours back, so every end time set below lies in the past; 30 minutes is
                // within the 40-minute sitting session, so there is no reminder yet.
                var sitting = program.Data.CreateActivity(ActivityCategory.Sitting, start, start.AddMinutes(30), 80, 0);
                Assert.Empty(reminders);

                // Moves the sitting activity's end and returns the count of reminders so far; it
                // captures sitting and start, so the reassignments further down make it update the
                // second activity.
                Func<int, int> sitFor = minutes =>
                {
                    sitting.EndTime = start.AddMinutes(minutes);
                    program.Data.UpdateActivity(sitting);
                    return reminders.Count;
                };
                // 45 minutes passes the 40-minute limit, giving one reminder to stand for 20
                // minutes.
                Assert.Equal(1, sitFor(45));
                Assert.Equal(Tuple.Create(ActivityCategory.Standing, TimeSpan.FromMinutes(20)), reminders[0]);
                Assert.Equal(1, sitFor(50));   // snoozed for 10 minutes
                // 56 is past 45 plus the 10-minute snooze.
                Assert.Equal(2, sitFor(56));

                // The second reminder came at 56, and an hour on is 116, so 100 stays quiet and
                // 117 fires.
                program.Schedule.SkipNextMessage();
                Assert.Equal(2, sitFor(100));  // skipped: the next comes a full hour on
                Assert.Equal(3, sitFor(117));

                // A skip taken early in a session still holds after updates that come before its limit.
                start = start.AddMinutes(120);
                // A new 10-minute sitting activity two hours later, with a skip taken at once.
                sitting = program.Data.CreateActivity(ActivityCategory.Sitting, start, start.AddMinutes(10), 80, 0);
                program.Schedule.SkipNextMessage();
                Assert.Equal(3, sitFor(20));
                // 45 would pass the 40-minute limit; the skip holds it back, and the next reminder
                // comes only at 71.
                Assert.Equal(3, sitFor(45));
                Assert.Equal(4, sitFor(71));
            }
        }
    }
}
