/*
 * Checks the view models against real data and settings. It covers the history page's title and
 * stats for each period, the setup page's goal choices and slider text, the connection page's
 * flags with a USB desk, and the schedule's reminder texts. The pages that need a running worker
 * are built on TestProgram.
 */
using System;
using System.Linq;
using SitStand.Properties;
using SitStand.Utils;
using SitStand.ViewModels;
using Xunit;

namespace SitStand.Tests
{
    public class ViewModelTests
    {
        [Fact]
        public void HistoryGivesEachPeriodItsTextAndStats()
        {
            TestFolder.Reset();
            var data = new DataManager();
            var settings = new SettingsManager(new NullLogger());
            var now = DateTime.Now;
            // Ten standing minutes and 58 sitting seconds just before now, plus an hour of
            // standing a year ago that every period leaves out.
            data.CreateActivity(ActivityCategory.Standing, now.AddMinutes(-11), now.AddMinutes(-1), 80, 0);
            data.CreateActivity(ActivityCategory.Sitting, now.AddMinutes(-1), now.AddSeconds(-1), 80, 0);
            data.CreateActivity(ActivityCategory.Standing, now.AddYears(-1), now.AddYears(-1).AddHours(1), 80, 0);

            var history = new HistoryPageViewModel(data, settings);
            // Indexed by the HistoryMode value, so the array order follows the enum: day, week,
            // month, year.
            var texts = new[]
            {
                Resource.YourDailyStats,
                Resource.YourWeeklyStats,
                string.Format(Resource.YourMonthlyStats, DateHandler.GetMonthName()),
                string.Format(Resource.YourYearlyStats, DateHandler.GetYear())
            };
            foreach (HistoryMode mode in Enum.GetValues(typeof(HistoryMode)))
            {
                history.HistoryMode = mode;
                Assert.Equal(texts[(int)mode], history.HistoryPeriodText);
                // Setting the mode on the page also stores it in the settings.
                Assert.Equal(mode, settings.HistoryMode);
                Assert.Equal(10, history.StandingMinutes);
                // 80 kg times 10 minutes times 0.0054 is 4.32, rounded to 4.
                Assert.Equal((int)Math.Round(80 * 10 * 0.0054), history.CaloriesBurned);
                Assert.Equal(1, history.StandingSessionCount);
                Assert.Equal(10, history.NumberToResize);
            }
        }

        [Fact]
        public void SetupSliderTextFollowsTheMode()
        {
            using (var program = new TestProgram())
            {
                var setup = new SetupPageViewModel(program.Settings, program.Worker);
                // Two stand-ups split the hourly goal into two sessions.
                setup.StandUps = 2;

                setup.ActivityMode = ActivityMode.Time;
                // Choice 3 is the 20-minute time goal, so each of the two sessions is 10 minutes.
                setup.Goal = 3;
                Assert.Equal(string.Format(Resource.SliderText, 10), setup.SliderText);

                // 150 kcal over an 8-hour day at 80 kg asks for 43.4 standing minutes an hour.
                setup.ActivityMode = ActivityMode.Calories;
                // The hourly figure halved for two stand-ups is about 21.7, shown as 22.
                Assert.Equal(string.Format(Resource.SliderText, 150 / 8.0 / (80 * 0.0054) / 2), setup.SliderText);
                // Assumes the English resource text.
                Assert.Equal("22 minutes per session", setup.SliderText);
            }
        }

        [Fact]
        public void SetupGoalChoosesTheGoalOfTheMode()
        {
            using (var program = new TestProgram())
            {
                var setup = new SetupPageViewModel(program.Settings, program.Worker);

                setup.ActivityMode = ActivityMode.Time;
                // The default 20-minute time goal shows as choice 3; choice 5 sets 40 minutes and
                // leaves calories at 150.
                Assert.Equal(3, setup.Goal);
                setup.Goal = 5;
                Assert.Equal(40, setup.TimeGoal);
                Assert.Equal(150, setup.CaloriesGoal);

                setup.ActivityMode = ActivityMode.Calories;
                // The default 150 kcal also shows as choice 3; choice 1 sets 50 kcal and leaves
                // the time goal at 40.
                Assert.Equal(3, setup.Goal);
                setup.Goal = 1;
                Assert.Equal(50, setup.CaloriesGoal);
                Assert.Equal(40, setup.TimeGoal);
                Assert.Equal("50", setup.Checkbox1GoalText);

                // 6 lies past the choices and reads back as 1.
                setup.Goal = 6;
                Assert.Equal(1, setup.Goal);
            }
        }

        [Fact]
        public void ConnectionPageListsTheDesksAndTheUsbConnection()
        {
            using (var program = new TestProgram())
            {
                var connection = new ConnectionPageViewModel(program.Worker, program.Settings);
                // The one USB desk is listed; the page shows it connected over USB and Bluetooth
                // as unavailable, with no prompt to connect it.
                Assert.Single(connection.BLEList);
                Assert.False(connection.ShowNoDeskFound);
                Assert.True(connection.ShowConnectedUSB);
                Assert.True(connection.ShowBluetoothNotAvailableWhileUSB);
                Assert.False(connection.ShowConnectBluetooth);
            }
        }

        [Fact]
        public void ReminderMessagePromptsTheNextActivity()
        {
            using (var program = new TestProgram())
            {
                // The nine StandingMessage and nine SittingMessage resource strings.
                var standingMessages = Enumerable.Range(1, 9).Select(i => Resource.ResourceManager.GetString("StandingMessage" + i)).ToList();
                var sittingMessages = Enumerable.Range(1, 9).Select(i => Resource.ResourceManager.GetString("SittingMessage" + i)).ToList();

                // GetMessage takes the current activity and returns a message for the other one,
                // so sitting yields a standing prompt.
                Assert.Contains(program.Schedule.GetMessage(ActivityCategory.Sitting), standingMessages);
                Assert.Contains(program.Schedule.GetMessage(ActivityCategory.Standing), sittingMessages);
            }
        }
    }
}
