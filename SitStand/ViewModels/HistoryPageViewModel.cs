/*
 * Supplies the history page's totals (standing minutes, calories, standing sessions and goals met)
 * for a period that runs from a start date chosen by HistoryMode up to the present. Setting
 * HistoryMode picks the start date and heading text, stores the mode in settings, and recomputes
 * the totals. The data manager's today's-activities event triggers the same recomputation, with
 * the end of the period moved to the current time. NumberToResize holds the largest of the four
 * totals, Dispose detaches the event handler, and CSV export is passed on to an ExportManager
 * built from the same two managers.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using SitStand.Annotations;
using SitStand.Utils;

namespace SitStand.ViewModels
{
    public class HistoryPageViewModel : IDisposable, INotifyPropertyChanged
    {
        private readonly IDataManager _dataManager;
        private readonly ISettingsManager _settingsManager;
        private HistoryMode _historyMode;
        private readonly ExportManager _exportManager;
        /// <summary>
        /// Kept in a field so that Dispose removes the same delegate instance the constructor
        /// added.
        /// </summary>
        private readonly TodaysActivitiesChangedDelegate _activitiesDel;
        private DateTime _from;
        private DateTime _to;

        public HistoryPageViewModel(IDataManager dataManager, ISettingsManager settingsManager)
        {
            if (settingsManager == null) throw new ArgumentNullException("settingsManager");
            if (dataManager == null) throw new ArgumentNullException("dataManager");
            _dataManager = dataManager;
            _settingsManager = settingsManager;
            _exportManager = new ExportManager(dataManager, settingsManager);

            // The three-argument overload matches the event's delegate; it ignores its arguments
            // and reruns the full recomputation.
            _activitiesDel = Update;

            _dataManager.TodaysActivitiesChangedEvent += _activitiesDel;

            // Set through the property, not the field, so that _from and the heading are
            // initialised and the first Update runs here, after the event subscription.
            HistoryMode = _settingsManager.HistoryMode;
        }


        private void Update(double calorieConsumption, double standingMinutes, double sittingMinutes)
        {
            Update();
        }

        private void Update()
        {
            // Only the end moves forward on each update; _from changes only in the HistoryMode
            // setter and keeps the start computed there.
            _to = DateHandler.GetTimeNow();

            // Math.Round rounds halves to even by default, so 2.5 minutes is shown as 2.
            StandingMinutes = (int) Math.Round(_dataManager.GetStandingSittingMinutes(_from, _to).MinutesStanding);
            CaloriesBurned = (int) Math.Round(_dataManager.GetCalorieConsumption(_from, _to));
            StandingSessionCount = _dataManager.GetStandingSessionCount(_from, _to);
            // In time mode the per-day goal is GoalTime multiplied by AverageWorkingDayHours and
            // cast to int, for example 15 × 8 = 120.
            GoalsMet = _settingsManager.ActivityMode == ActivityMode.Time
                ? _dataManager.GetTimeGoalsMet(_from, _to,
                    (int) (_settingsManager.GoalTime*_settingsManager.AverageWorkingDayHours))
                : _dataManager.GetCaloriesGoalsMet(_from, _to, _settingsManager.GoalCalories);

            // Negative results from the data manager are clamped to zero before display.
            if (StandingMinutes < 0) StandingMinutes = 0;
            if (CaloriesBurned < 0) CaloriesBurned = 0;
            if (StandingSessionCount < 0) StandingSessionCount = 0;
            if (GoalsMet < 0) GoalsMet = 0;


            // These properties have private auto setters that raise nothing, so each change is
            // announced here.
            OnPropertyChanged("StandingMinutes");
            OnPropertyChanged("CaloriesBurned");
            OnPropertyChanged("StandingSessionCount");
            OnPropertyChanged("GoalsMet");
            OnPropertyChanged("HistoryPeriodText");

            int[] listOfNumbers = {StandingMinutes, CaloriesBurned, StandingSessionCount, GoalsMet};
            // For example, totals of 45, 120, 3 and 1 give 120.
            NumberToResize = listOfNumbers.Max();
            OnPropertyChanged("NumberToResize");
        }

        public HistoryMode HistoryMode
        {
            get { return _historyMode; }
            set
            {
                // Any value not listed falls back to the weekly start and heading, but the
                // unlisted value is still stored as the mode.
                switch (value)
                {
                    case HistoryMode.Day:
                        _from = DateHandler.GetDateOfToday();
                        HistoryPeriodText = Properties.Resource.YourDailyStats;
                        break;
                    case HistoryMode.Week:
                        _from = DateHandler.GetWeekFrom();
                        HistoryPeriodText = Properties.Resource.YourWeeklyStats;
                        break;
                    case HistoryMode.Month:
                        _from = DateHandler.GetMonthStart();
                        HistoryPeriodText = string.Format(Properties.Resource.YourMonthlyStats, DateHandler.GetMonthName());
                        break;
                    case HistoryMode.Year:
                        _from = DateHandler.GetYearStart();
                        HistoryPeriodText = string.Format(Properties.Resource.YourYearlyStats, DateHandler.GetYear());
                        break;
                    default:
                        _from = DateHandler.GetWeekFrom();
                        HistoryPeriodText = Properties.Resource.YourWeeklyStats;
                        break;
                }
                _historyMode = value;
                // Also written back during construction, where the value has just been read from
                // settings.
                _settingsManager.HistoryMode = value;

                Update();
            }
        }

        public void ExportToCSV(string exportFileName)
        {
            _exportManager.ExportHistoryToCsv(exportFileName);
        }

        public string HistoryPeriodText { get; private set; }

        public int StandingMinutes { get; private set; }

        public int CaloriesBurned { get; private set; }

        public int StandingSessionCount { get; private set; }

        public int GoalsMet { get; private set; }

        public int NumberToResize { get; private set; }

        public void Dispose()
        {
            _dataManager.TodaysActivitiesChangedEvent -= _activitiesDel;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
