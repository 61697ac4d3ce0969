/*
 * Exports history totals as a two-line, semicolon-separated file at a path the user picks.
 * ExportHistoryToCsv makes sure the export folder exists and queries five totals from the data
 * manager over a fixed range ending at the start of tomorrow. It then shows a save dialog in that
 * folder and writes one header row and one value row. It returns false only when writing the rows
 * fails; a cancelled dialog also returns true.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SitStand
{
    public class ExportManager
    {
        private readonly IDataManager _dataManager;
        private readonly ISettingsManager _settingsManager;
        private readonly ILogger _logger;

        public ExportManager(IDataManager dataManager, ISettingsManager settingsManager)
        {
            if (settingsManager == null)
                throw new ArgumentNullException("settingsManager");

            if (dataManager == null)
                throw new ArgumentNullException("dataManager");

            this._dataManager = dataManager;
            this._settingsManager = settingsManager;
            // The logger is created here rather than passed in, unlike the two managers.
            _logger = new Log4NetLogger();
        }

        public static string ExportFolderDirectory
        {
            // Recomputed on each read as the AppName folder under the user's Documents.
            get { return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), ApplicationManager.AppName); }
        }

        /// <summary>
        /// exportFileName is a format string: a {0} in it becomes today's date in yyyy-MM-dd form
        /// in the suggested file name.
        /// </summary>
        public bool ExportHistoryToCsv(string exportFileName)
        {
            // First ensure folder existance
            if (!Directory.Exists(ExportFolderDirectory))
            {
                Directory.CreateDirectory(ExportFolderDirectory);
            }

            DateTime fromTime;
            DateTime toTime;

            // Setup date range (from 2013 to the start of tomorrow)
            toTime = DateTime.Now.AddDays(1).Date;
            fromTime = new DateTime(2013, 1, 1);

            // Query data
            var standingTime = (int)Math.Round(_dataManager.GetStandingSittingMinutes(fromTime, toTime).MinutesStanding);
            var calories = (int)Math.Round(_dataManager.GetCalorieConsumption(fromTime, toTime));
            var sessionCount = _dataManager.GetStandingSessionCount(fromTime, toTime);
            // The time goal threshold is GoalTime times AverageWorkingDayHours, truncated by the
            // int cast when it has a fraction; for example, 0.5 and 7.5 give 3.75, which is passed
            // as 3.
            var timeGoalWeek = _dataManager.GetTimeGoalsMet(fromTime, toTime, (int)(this._settingsManager.GoalTime * this._settingsManager.AverageWorkingDayHours));
            var caloriesGoalWeek = _dataManager.GetCaloriesGoalsMet(fromTime, toTime, this._settingsManager.GoalCalories);
            
            // Prepare save dialog
            var sfd = new SaveFileDialog();
            sfd.DefaultExt = ".csv";
            sfd.Filter = "Comma separated file (.csv)|*.csv";
            sfd.InitialDirectory = ExportFolderDirectory;
            sfd.FileName = string.Format(exportFileName, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

            // Show save file dialog
            var result = sfd.ShowDialog();
            // ShowDialog returns a nullable bool; false or null means the dialog was cancelled, so
            // nothing is written and the method still returns true.
            if (result == true)
            {
                var fileName = sfd.FileName;
                
                // Start writing to file
                using (var writer = new StreamWriter(fileName, false))
                {
                    var headerData = new string[]
                    {
                        "Standing minutes",
                        "Calories burned",
                        "Standing session count",
                        "Time goals met",
                        "Calories goals met",
                    };
                    var exportData = new int[]
                    {
                        standingTime,
                        calories,
                        sessionCount,
                        timeGoalWeek,
                        caloriesGoalWeek,
                    };

                    try
                    {
                        // Header
                        var destinationColumnCount = headerData.Count();

                        for (int i = 0; i < destinationColumnCount; i++)
                        {
                            writer.Write(headerData[i]);
                            if (i < destinationColumnCount - 1)
                            {
                                // Fields are separated by semicolons, with none after the last
                                // field.
                                writer.Write(";");
                            }
                        }
                        writer.Write(writer.NewLine);

                        // Data
                        for (int row = 0; row < destinationColumnCount; row++)
                        {
                            writer.Write(exportData[row].ToString());
                            if (row < destinationColumnCount - 1)
                            {
                                writer.Write(";");
                            }
                        }
                        writer.Write(writer.NewLine);
                        writer.Close();
                    }
                    catch (Exception ex)
                    {
                        // Only failures while writing the rows are caught; exceptions from the
                        // queries, the dialog or opening the file reach the caller.
                        _logger.Warn(typeof(SettingsManager), "Exception while creating CSV export file", ex);
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
