/*
 * Stores sit and stand activities in a local SQLite database and answers questions about them over
 * time windows. The constructor makes sure the folder, the database file and the schema exist, and
 * that the stored model version matches. Each query opens its own connection through Execute and
 * reads rows into Activity objects. FilterActivities then clips those results to the requested
 * window. Standing calories, standing and sitting minutes, and per-day goal counts all reuse that
 * fetch-and-clip path. Creating or updating an activity recomputes today's totals and raises
 * TodaysActivitiesChangedEvent with them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Data.SQLite;
using SitStand.Utils;

namespace SitStand
{
    public class DataManager : IDataManager
    {
        public static string AppDatabaseName
        {
            get
            {
                return "SitStand";
            }
        }

        /// <summary>
        /// Folder under the user's roaming application data, named after
        /// ApplicationManager.AppName; the database file sits directly inside it.
        /// </summary>
        public static string AppDatabaseDirectory
        {
            get
            {
                return String.Format("{0}{1}{2}", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Path.DirectorySeparatorChar, ApplicationManager.AppName);
            }
        }

        public static string AppDatabaseFile
        {
            get
            {
                return String.Format("{0}{1}{2}.db", AppDatabaseDirectory, Path.DirectorySeparatorChar, AppDatabaseName);
            }
        }

        public static string ConnectionString
        {
            get
            {
                // foreign keys=True turns on SQLite foreign key enforcement for every connection
                // opened with this string, since SQLite leaves it off per connection by default.
                return String.Format("Data Source = {0}; foreign keys=True", AppDatabaseFile);
            }
        }

        /// <summary>
        /// Version this code expects; the constructor compares it with the FeatureVersion stored
        /// for the Model feature in the Versions table.
        /// </summary>
        private string _modelVersion = "1.0";
        /// <summary>
        /// Name of the embedded resource holding the schema script that CreateSchema runs.
        /// </summary>
        private string _schemaResource = "SitStand.schema10.sql";
        private readonly object _lockObject = new object();
        /// <summary>
        /// While true, GetLastestActivity reports no activity at all. It starts true,
        /// ResetActivities sets it back, and CreateActivity and UpdateActivity clear it.
        /// </summary>
        private bool _resetActivities = true;


        public DataManager()
        {
            if (!Directory.Exists(AppDatabaseDirectory))
            {
                Directory.CreateDirectory(AppDatabaseDirectory);
            }

            // Database does not exist, new blank with schema added
            if (!File.Exists(AppDatabaseFile))
            {
                SQLiteConnection.CreateFile(AppDatabaseFile);
                // A new empty file gets the schema straight away, then falls through to the same
                // version check as an existing file.
                this.CreateSchema();
            }

            // Check schema version, if no versions table do one just create the latest schema
            try
            {
                string modelVersion = this.GetModelVersion();
                // A mismatch throws ModelVersionException out of the constructor, so no
                // DataManager is built over another model version. A missing Model row surfaces as
                // DatabaseException from GetModelVersion and is not caught here either.
                if (!_modelVersion.Equals(modelVersion))
                {
                    throw new ModelVersionException(String.Format("Database model version mismatch, database is version {0}, application is version {1}", modelVersion, _modelVersion));
                }
            }
            catch (UnknownTableException)
            {
                // An existing file with no Versions table gets the schema script run against it;
                // the version is not re-checked afterwards.
                this.CreateSchema();
            }
        }

        /// <summary>
        /// Opens a fresh connection for each call and closes it in finally, so it is released
        /// whether the query returns or throws. Nothing is shared between calls, so the result must
        /// be fully built before the lambda returns.
        /// </summary>
        private static T Execute<T>(Func<SQLiteConnection, T> query)
        {
            SQLiteConnection conn = null;

            try
            {
                conn = new SQLiteConnection(ConnectionString);
                conn.Open();
                return query(conn);
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                }
            }
        }

        private static void Execute(Action<SQLiteConnection> query)
        {
            // Wraps the action in the generic overload with a dummy result, so both share the same
            // open and close handling.
            Execute<int>(conn =>
            {
                query(conn);
                return 0;
            });
        }

        public event TodaysActivitiesChangedDelegate TodaysActivitiesChangedEvent;

        /// <summary>
        /// Raised with today's standing calories and today's standing and sitting minutes; nothing
        /// happens when no handler is attached.
        /// </summary>
        private void OnTodaysActivitiesConsumptionChanged(double todaysCalorieConsumption, double standingMinutes, double sittingMinutes)
        {
            if (TodaysActivitiesChangedEvent != null)
            {
                TodaysActivitiesChangedEvent(todaysCalorieConsumption, standingMinutes, sittingMinutes);
            }
        }

        public string GetModelVersion()
        {
            return Execute(conn =>
            {
                // COUNT(1) comes back as Int64. A zero count, or any other type, means the
                // Versions table is missing, which the constructor treats as the cue to create the
                // schema.
                using (var cmd = new SQLiteCommand("SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name='Versions';", conn))
                {
                    var result = cmd.ExecuteScalar();
                    if (!(result is Int64) || (Int64)result == 0)
                    {
                        throw new UnknownTableException("Versions table does not exist");
                    }
                }

                using (var cmd = new SQLiteCommand("SELECT FeatureVersion FROM Versions WHERE Feature = 'Model'", conn))
                {
                    var result = cmd.ExecuteScalar();
                    // A missing row gives null from ExecuteScalar and a non-text value fails this
                    // check; both end in DatabaseException.
                    if (result is String)
                    {
                        return (String)result;
                    }

                    throw new DatabaseException("Error getting model version");
                }
            });
        }

        private void CreateSchema()
        {
            Execute(conn =>
            {
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT SQLITE_VERSION()", conn))
                {
                    String version = Convert.ToString(cmd.ExecuteScalar());
                }

                string sql;
                // The whole script is read from the assembly's embedded resource and sent as one
                // command text, so every statement in it runs on this connection.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(_schemaResource))
                {
                    StreamReader reader = new StreamReader(stream);
                    sql = reader.ReadToEnd();
                    reader.Close();
                }

                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.ExecuteNonQuery();
                }
            });
        }

        public void ResetActivities()
        {
            _resetActivities = true;
        }

        public Activity GetLastestActivity()
        {
            // Until an activity has been created or updated since construction or the last
            // ResetActivities, no latest activity is reported, even if rows exist.
            if (_resetActivities)
            {
                return null;
            }

            return Execute(conn =>
            {
                // Newest by StartTime; only the first row is read.
                using (var cmd = new SQLiteCommand("SELECT * FROM Activity ORDER BY StartTime DESC LIMIT 1", conn))
                {
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            reader.Read();
                            // Columns are read by position from SELECT *, so the table's column
                            // order must be id, category, start, end, weight, calories. A NULL end
                            // becomes DateTime's default value and a NULL calories becomes 0.
                            return new Activity(reader.GetInt32(0), (ActivityCategory)reader.GetInt32(1), reader.GetDateTime(2), !reader.IsDBNull(3) ? reader.GetDateTime(3) : new DateTime(), reader.GetDouble(4), !reader.IsDBNull(5) ? reader.GetDouble(5) : 0);
                        }
                    }
                }

                return null;
            });
        }

        public Activity CreateActivity(ActivityCategory category, DateTime startTime, DateTime endTime, double weight, double calories)
        {
            // The flag is cleared before the range check, so it stays cleared even when the check
            // throws.
            _resetActivities = false;

            // Equal start and end times pass; only an end strictly before the start is rejected.
            if (endTime < startTime)
            {
                throw new ArgumentException("endTime should be after startTime");
            }

            long lastInsertedId = 0;
            Execute(conn =>
            {
                using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO Activity(ActivityCategoryId, startTime, endTime, weight, calories) VALUES(:activityCategoryId, :startTime, :endTime, :weight, :calories)", conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter(":activityCategoryId", category));
                    cmd.Parameters.Add(new SQLiteParameter(":startTime", startTime));
                    cmd.Parameters.Add(new SQLiteParameter(":endTime", endTime));
                    cmd.Parameters.Add(new SQLiteParameter(":weight", weight));
                    cmd.Parameters.Add(new SQLiteParameter(":calories", calories));
                    cmd.ExecuteNonQuery();
                }

                // last_insert_rowid is tracked per connection, so it has to run on the same
                // connection as the INSERT, before Execute closes it.
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT last_insert_rowid()", conn))
                {
                    var result = cmd.ExecuteScalar();
                    if (result is Int64)
                    {
                        lastInsertedId = (Int64)result;
                    }
                    else
                    {
                        throw new DatabaseException("Error getting last inserted Id");
                    }
                }
            });

            // Today's window runs from local midnight to the next midnight, so at 14:30 it is
            // 00:00 today to 00:00 tomorrow. Activities crossing either midnight count only for
            // their part inside it. The activities are fetched once for the minutes and again for
            // the calories.
            Pair minutes = GetStandingSittingMinutes(GetActivities(DateTime.Now.Date, DateTime.Now.AddDays(1).Date), DateTime.Now.Date, DateTime.Now.AddDays(1).Date);
            OnTodaysActivitiesConsumptionChanged(GetCalorieConsumption(GetActivities(DateTime.Now.Date, DateTime.Now.AddDays(1).Date), DateTime.Now.Date, DateTime.Now.AddDays(1).Date), minutes.MinutesStanding, minutes.MinutesSitting);
            return new Activity(lastInsertedId, category, startTime, endTime, weight, calories);
        }

        public Activity UpdateActivity(Activity activity)
        {
            _resetActivities = false;

            if (activity.EndTime < activity.StartTime)
            {
                throw new ArgumentException("endTime should be after startTime");
            }

            return Execute(conn =>
            {
                using (SQLiteCommand cmd = new SQLiteCommand("UPDATE Activity SET ActivityCategoryId = :activityCategoryId, startTime = :startTime, endTime = :endTime, weight = :weight, calories = :calories WHERE ID = :Id", conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter(":Id", activity.Id));
                    cmd.Parameters.Add(new SQLiteParameter(":activityCategoryId", activity.ActivityCategory));
                    cmd.Parameters.Add(new SQLiteParameter(":startTime", activity.StartTime));
                    cmd.Parameters.Add(new SQLiteParameter(":endTime", activity.EndTime));
                    cmd.Parameters.Add(new SQLiteParameter(":weight", activity.Weight));
                    cmd.Parameters.Add(new SQLiteParameter(":calories", activity.Calories));
                    // Exactly one row must change; an Id with no row gives 0 and throws
                    // DatabaseException.
                    int result = cmd.ExecuteNonQuery();
                    if (result != 1)
                    {
                        throw new DatabaseException("Exception while updating activity with Id " + activity.Id);
                    }

                    // The totals are recomputed while this call's connection is still open, so
                    // GetActivities opens a second connection alongside it.
                    Pair minutes = GetStandingSittingMinutes(GetActivities(DateTime.Now.Date, DateTime.Now.AddDays(1).Date), DateTime.Now.Date, DateTime.Now.AddDays(1).Date);
                    OnTodaysActivitiesConsumptionChanged(GetCalorieConsumption(GetActivities(DateTime.Now.Date, DateTime.Now.AddDays(1).Date), DateTime.Now.Date, DateTime.Now.AddDays(1).Date), minutes.MinutesStanding, minutes.MinutesSitting);
                    // Returns a new Activity built from the passed values, not one re-read from
                    // the database.
                    return new Activity(activity.Id, activity.ActivityCategory, activity.StartTime, activity.EndTime, activity.Weight, activity.Calories);
                }
            });
        }

        private List<Activity> FilterActivities(List<Activity> activities, DateTime from, DateTime to)
        {
            return activities.Where(a =>
            {
                // Keeps an activity that lies wholly inside the window, straddles from, or
                // straddles to, and orders the result by StartTime. For a window 00:00 to 24:00,
                // 23:30 to 00:30 the next day is kept by the third test and one spanning the whole
                // day by the second. One ending exactly at 00:00 passes none of them.
                if ((a.StartTime >= from && a.EndTime <= to) || (a.StartTime < from && a.EndTime > from) || (a.StartTime < to && a.EndTime > to))
                {
                    return true;
                }

                return false;
            }).OrderBy(a => a.StartTime).ToList();
        }


        public List<Activity> GetActivities(DateTime from, DateTime to)
        {
            if (to < from)
            {
                throw new ArgumentException("to should be after from");
            }

            return Execute(conn =>
            {
                List<Activity> activities = new List<Activity>();

                // Both branches require EndTime after from's midnight, so the SQL keeps every row
                // ending after that point whatever its start. The to bound is applied only by
                // FilterActivities afterwards.
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM Activity WHERE (StartTime >= :from AND EndTime > :from) OR (StartTime < :from AND EndTime > :from)", conn))
                {
                    // The time of day in from is dropped here, but FilterActivities later uses the
                    // full from value.
                    cmd.Parameters.Add(new SQLiteParameter(":from", from.Date));

                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            activities.Add(new Activity(
                                reader.GetInt32(0),
                                (ActivityCategory)reader.GetInt32(1),
                                reader.GetDateTime(2),
                                !reader.IsDBNull(3) ? reader.GetDateTime(3) : new DateTime(),
                                reader.GetDouble(4),
                                !reader.IsDBNull(5) ? reader.GetDouble(5) : 0));
                        }
                    }
                }

                return FilterActivities(activities, from, to);
            });
        }

        public double GetCalorieConsumption(DateTime from, DateTime to)
        {
            List<Activity> activities = this.GetActivities(from, to);
            return this.GetCalorieConsumption(activities, from, to);
        }

        private double GetCalorieConsumption(List<Activity> activities, DateTime from, DateTime to)
        {
            // Only standing activities count, each clipped to the window before conversion. One
            // from 23:30 yesterday to 00:20, with from at 00:00, contributes the calories for 20
            // minutes at its own stored weight.
            IEnumerable<Activity> standingActivities = activities.Where(a => a.ActivityCategory == ActivityCategory.Standing);
            return standingActivities.Select(a =>
            {
                var startDate = a.StartTime < from ? from : a.StartTime;
                var endDate = a.EndTime > to ? to : a.EndTime;
                double minutes = endDate.Subtract(startDate).TotalMinutes;

                return CaloriesCalculator.GetCalories(a.Weight, minutes);
            }).Sum();
        }

        public Pair GetStandingSittingMinutes(DateTime from, DateTime to)
        {
            List<Activity> activities = this.GetActivities(from, to);
            return GetStandingSittingMinutes(activities, from, to);
        }

        private Pair GetStandingSittingMinutes(List<Activity> activities, DateTime from, DateTime to)
        {
            // Only the part of each activity inside the range counts.
            double standing = activities.Where(a => a.ActivityCategory == ActivityCategory.Standing).Select(x => (x.EndTime > to ? to : x.EndTime).Subtract(x.StartTime < from ? from : x.StartTime).TotalMinutes).Sum();
            // Sitting minutes use the same clipping; for a window of 09:00 to 10:00, sitting from
            // 08:40 to 09:25 adds 25 minutes.
            double sitting = activities.Where(a => a.ActivityCategory == ActivityCategory.Sitting).Select(x => (x.EndTime > to ? to : x.EndTime).Subtract(x.StartTime < from ? from : x.StartTime).TotalMinutes).Sum();

            return new Pair(standing, sitting);
        }

        public int GetStandingSessionCount(DateTime from, DateTime to)
        {
            // Counts every standing activity that overlaps the window, including ones only partly
            // inside it.
            return this.GetActivities(from, to).Count(a => a.ActivityCategory == ActivityCategory.Standing);
        }

        public int GetCaloriesGoalsMet(DateTime from, DateTime to, int caloriesGoal)
        {
            // Activities for the whole range are fetched once, and each day is then filtered in
            // memory rather than queried again.
            var activities = this.GetActivities(from, to);
            return this.GetGoalsMet(from, to, (a, b) =>
            {
                    // A day counts only if its calories strictly exceed the goal; an equal value
                    // does not.
                    return this.GetCalorieConsumption(this.FilterActivities(activities, a, b), a, b) > caloriesGoal;
            });
        }

        public int GetTimeGoalsMet(DateTime from, DateTime to, int timeGoal)
        {
            var activities = this.GetActivities(from, to);
            return this.GetGoalsMet(from, to, (a, b) =>
            {
                // The day's standing minutes must be strictly greater than timeGoal for the day to
                // count.
                return this.GetStandingSittingMinutes(this.FilterActivities(activities, a, b), a, b).MinutesStanding > timeGoal;
            });
        }

        private int GetGoalsMet(DateTime from, DateTime to, Func<DateTime, DateTime, bool> goalsMetFunc)
        {
            int goalsMet = 0;
            // Walks whole days from from's midnight up to, but not including, to's midnight. From
            // Monday 15:00 to Thursday 09:00 it checks Monday, Tuesday and Wednesday; the same
            // calendar day for both gives 0.
            for (DateTime value = from.Date; value < to.Date; value = value.AddDays(1))
            {
                if (goalsMetFunc(value, value.AddDays(1).Date))
                {
                    goalsMet += 1;
                }
            }

            return goalsMet;
        }
    }
}
