/*
 * Exercises DataManager against an empty database for each test. Activities are created, updated
 * and read back by time range. They are summed into minutes, calories and sessions, counted
 * against daily goals, and refused when times run backwards. Each test starts from NewDataManager,
 * which deletes the data folder so the constructor builds a new database; the last test instead
 * rewrites the stored model version and builds a second DataManager on the same files.
 */
using System;
using System.Data.SQLite;
using System.Linq;
using Xunit;

namespace SitStand.Tests
{
    public class DataManagerTests
    {
        /// <summary>
        /// A fixed day keeps the expected ranges independent of when the tests run; only the event
        /// check uses the clock, since it needs an activity dated today.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2026, 3, 2);

        private static DataManager NewDataManager()
        {
            TestFolder.Reset();
            return new DataManager();
        }

        [Fact]
        public void ActivitiesAreCreatedUpdatedAndReadBack()
        {
            var data = NewDataManager();
            var created = data.CreateActivity(ActivityCategory.Standing, Day.AddHours(9), Day.AddHours(9.5), 80, 0);
            created.EndTime = Day.AddHours(10);
            data.UpdateActivity(created);

            var read = data.GetActivities(Day, Day.AddDays(1)).Single();
            Assert.Equal(created.Id, read.Id);
            Assert.Equal(ActivityCategory.Standing, read.ActivityCategory);
            Assert.Equal(Day.AddHours(9), read.StartTime);
            Assert.Equal(Day.AddHours(10), read.EndTime);
            Assert.Equal(80, read.Weight);
            // The one stored activity is also the latest; after ResetActivities no latest activity
            // is left.
            Assert.Equal(created.Id, data.GetLastestActivity().Id);

            data.ResetActivities();
            Assert.Null(data.GetLastestActivity());
        }

        [Fact]
        public void MinutesCaloriesAndSessionsOfADay()
        {
            var data = NewDataManager();
            double standingMinutes = -1, sittingMinutes = -1;
            // The handler receives calories, standing and sitting minutes; the -1 starting values
            // show whether it ran.
            data.TodaysActivitiesChangedEvent += (calories, standing, sitting) => { standingMinutes = standing; sittingMinutes = sitting; };
            var now = DateTime.Now;
            // Starts one tick after today's midnight and lasts one minute, so the event reports 1
            // standing and 0 sitting minutes.
            data.CreateActivity(ActivityCategory.Standing, now.Date.AddTicks(1), now.Date.AddTicks(1).AddMinutes(1), 80, 0);
            Assert.Equal(1, standingMinutes, 3);
            Assert.Equal(0, sittingMinutes, 3);

            data.CreateActivity(ActivityCategory.Standing, Day.AddHours(9), Day.AddHours(9.5), 80, 0);
            data.CreateActivity(ActivityCategory.Sitting, Day.AddHours(9.5), Day.AddHours(10.5), 80, 0);
            // Dated the day before, so it must fall outside the Day to Day+1 range queried below.
            data.CreateActivity(ActivityCategory.Standing, Day.AddDays(-1).AddHours(9), Day.AddDays(-1).AddHours(10), 80, 0);

            var minutes = data.GetStandingSittingMinutes(Day, Day.AddDays(1));
            Assert.Equal(30, minutes.MinutesStanding, 6);
            Assert.Equal(60, minutes.MinutesSitting, 6);
            // 80 kg for 30 standing minutes at 0.0054 gives 12.96; the hour of sitting and the
            // previous day's standing add nothing.
            Assert.Equal(80 * 30 * 0.0054, data.GetCalorieConsumption(Day, Day.AddDays(1)), 6);
            Assert.Equal(1, data.GetStandingSessionCount(Day, Day.AddDays(1)));
        }

        [Fact]
        public void GoalsMetPerDayOverARange()
        {
            var data = NewDataManager();
            data.CreateActivity(ActivityCategory.Standing, Day.AddHours(8), Day.AddHours(10), 80, 0);
            data.CreateActivity(ActivityCategory.Standing, Day.AddDays(1).AddHours(8), Day.AddDays(1).AddHours(9), 80, 0);

            // Day has 120 standing minutes, the next day 60, the third none: a goal of 50 is met
            // on two days, a goal of 100 on one.
            Assert.Equal(2, data.GetTimeGoalsMet(Day, Day.AddDays(3), 50));
            Assert.Equal(1, data.GetTimeGoalsMet(Day, Day.AddDays(3), 100));
            // 80 kg standing 120 minutes burns 51.84 kcal over sitting, 60 minutes 25.92.
            Assert.Equal(1, data.GetCaloriesGoalsMet(Day, Day.AddDays(3), 50));
            // Starting the range a day later leaves only the shorter day, which stays under 50
            // kcal.
            Assert.Equal(0, data.GetCaloriesGoalsMet(Day.AddDays(1), Day.AddDays(3), 50));
        }

        [Fact]
        public void AnEndBeforeTheStartIsRefused()
        {
            var data = NewDataManager();
            // Creating, updating and querying all reject an end before the start with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => data.CreateActivity(ActivityCategory.Sitting, Day.AddHours(2), Day.AddHours(1), 80, 0));

            var activity = data.CreateActivity(ActivityCategory.Sitting, Day.AddHours(1), Day.AddHours(2), 80, 0);
            activity.EndTime = Day;
            Assert.Throws<ArgumentException>(() => data.UpdateActivity(activity));
            Assert.Throws<ArgumentException>(() => data.GetActivities(Day.AddDays(1), Day));
        }

        [Fact]
        public void ADatabaseOfAnotherModelVersionIsRefused()
        {
            // Builds the database, then changes the Model row of its Versions table, so a second
            // DataManager on the same folder finds a version it refuses.
            NewDataManager();
            using (var conn = new SQLiteConnection(DataManager.ConnectionString))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("UPDATE Versions SET FeatureVersion = '2.0' WHERE Feature = 'Model'", conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }

            Assert.Throws<ModelVersionException>(() => new DataManager());
        }
    }
}
