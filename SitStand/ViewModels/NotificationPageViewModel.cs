/*
 * Backs the notification shown when a new activity starts. NewActivity stores the next category
 * and its length, and the message, detail, unit and visibility getters format them according to
 * the activity mode. It also shows the first table's height and error codes, attaching height and
 * error handlers to tables as they connect and detaching them on removal. A new error text shows
 * the error panel in place of the detail text and starts a five-second timer; its time-out,
 * handled on the creating thread, clears the panel.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using SitStand.Annotations;
using SitStand.Properties;
using SitStand.Utils;

namespace SitStand.ViewModels
{
    public class NotificationPageViewModel : INotifyPropertyChanged
    {
        private readonly IScheduleManager _scheduleManager;

        private readonly ISettingsManager _settingsManager;

        private readonly ITableManager _tableManager;

        /// <summary>
        /// Length of the announced activity; every minute and calorie figure is derived from it.
        /// </summary>
        private TimeSpan _activityLength = new TimeSpan();

        private readonly Timer _errorTimeOutTimer;

        /// <summary>
        /// Formatted height without its unit, which the TableHeight getter appends; null until a
        /// table is seen.
        /// </summary>
        private string _tableHeight;

        private readonly TableHeightChangedDelegate _tableHeightChangedDelegate;

        private readonly TableErrorCodeChangedDelegate _tableErrorCodeChangedDelegate;

        private readonly TableConnectedDelegate _tableConnectedDel;

        private readonly TableRemovedDelegate _tableRemovedDel;

        /// <summary>
        /// Category last passed to NewActivity; holds the enum's default value until then.
        /// </summary>
        private ActivityCategory _newActivity;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A null schedule or settings manager throws. If a table already exists, its height and
        /// error handlers are attached and its height cached; later tables go through
        /// TableConnectedHandler.
        /// </summary>
        public NotificationPageViewModel(IScheduleManager scheduleManager, ISettingsManager settingsManager, ITableManager tableManager)
        {
            if (scheduleManager == null)
                throw new ArgumentNullException("scheduleManager");
            if (settingsManager == null)
                throw new ArgumentNullException("settingsManager");
            _scheduleManager = scheduleManager;
            _settingsManager = settingsManager;
            _tableManager = tableManager;
            // The error panel starts hidden, so the detail text shows.
            ErrorMessageVisibility = Visibility.Collapsed;
            _errorTimeOutTimer = new Timer(5000);
            // The time-out elapses on a pool thread; it is handled on the thread that built this view model.
            var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            _errorTimeOutTimer.Elapsed += (o, args) => dispatcher.BeginInvoke(new Action(() => HandleErrorTimeOut(o, args)));
            _tableHeightChangedDelegate = TableHeightChanged;
            _tableErrorCodeChangedDelegate = TableErrorCodeChanged;
            _tableConnectedDel = TableConnectedHandler;
            _tableRemovedDel = TableRemovedHandler;
            if(_tableManager.AnyTables())
            {
                _tableManager.GetTables().First().TableHeightChangedDelegate += _tableHeightChangedDelegate;
                _tableManager.GetTables().First().TableErrorCodeChangedDelegate += _tableErrorCodeChangedDelegate;
                _tableHeight = MetricsCalculator.TableheightFormatter(_tableManager.GetTables().First().TableHeight).ToString();
            }
            _tableManager.TableConnected += _tableConnectedDel;
            _tableManager.TableRemoved += _tableRemovedDel;
        }

        /// <summary>
        /// Stores the new activity and raises every bound property so all texts and visibilities
        /// are re-read together.
        /// </summary>
        public void NewActivity(ActivityCategory newActivity, TimeSpan activityLength)
        {
            _newActivity = newActivity;
            _activityLength = activityLength;
            OnPropertyChanged("Message");
            OnPropertyChanged("DetailMessage1");
            OnPropertyChanged("DetailMessage2");
            OnPropertyChanged("ErrorText1");
            OnPropertyChanged("ErrorText2");
            OnPropertyChanged("ErrorMessageVisibility");
            OnPropertyChanged("DetailMessageVisibility");
            OnPropertyChanged("StandMemoryVisibility");
            OnPropertyChanged("SitMemoryVisibility");
            OnPropertyChanged("NextSessionLength");
            OnPropertyChanged("NextSessionUnit");
        }

        #region Properties

        public string Message
        {
            get { return _scheduleManager.GetMessage(_newActivity); }
        }

        public string ErrorHeader
        {
            get
            {
                return Resource.ResourceManager.GetString("ErrorHeader");
            }
        }

        /// <summary>
        /// Only in Calories mode: standing minutes go into the standing message, sitting minutes
        /// into the sitting message; F0 rounds, so 12.6 minutes shows as 13. Time mode or any other
        /// category gives an empty string.
        /// </summary>
        public string DetailMessage1
        {
            get
            {
                if (_settingsManager.ActivityMode == ActivityMode.Calories)
                {
                    if(_newActivity == ActivityCategory.Standing)
                    {
                        return string.Format(Resource.NotificationDetailMessage1, _activityLength.TotalMinutes.ToString("F0"));
                    }else if(_newActivity == ActivityCategory.Sitting)
                    {
                        return string.Format(Resource.NotificationSittingmemory, _activityLength.TotalMinutes.ToString("F0"));
                    }
                }
                return "";
            }
        }

        /// <summary>
        /// Calories for a standing session, from the stored weight and its minutes via
        /// CaloriesCalculator, rounded to whole calories; empty in any other case.
        /// </summary>
        public string DetailMessage2
        {
            get
            {
                if (_settingsManager.ActivityMode == ActivityMode.Calories
                    && _newActivity == ActivityCategory.Standing)
                {
                    double calories = CaloriesCalculator.GetCalories(_settingsManager.WeightInKg, _activityLength.TotalMinutes);
                    return string.Format(Resource.NotificationDetailMessage2, calories.ToString("F0"));
                }
                return "";
            }
        }

        public string ErrorText1 { get; set; }

        public string ErrorText2 { get; set; }

        public string TableHeightLabel
        {
            get
            {
                return Resource.ResourceManager.GetString("TableHeightLabel");
            }
        }

        /// <summary>
        /// Appends cm or an inch mark by region; with no height cached only the unit remains.
        /// </summary>
        public string TableHeight
        {
            get
            {
                return _tableHeight + (RegionInfo.CurrentRegion.IsMetric ? " cm" : "\"");
            }
            set
            {
                _tableHeight = value;
            }
        }

        public Visibility ErrorMessageVisibility { get; set; }

        /// <summary>
        /// Inverse of the error panel, so the detail text and error text take turns in the same
        /// place.
        /// </summary>
        public Visibility DetailMessageVisibility
        {
            get
            {
                return ErrorMessageVisibility == Visibility.Visible
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
        }

        /// <summary>
        /// For Standing or Sitting exactly one of the stand and sit panels shows; any other
        /// category hides both.
        /// </summary>
        public Visibility StandMemoryVisibility
        {
            get
            {
                return _newActivity == ActivityCategory.Standing
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        public Visibility SitMemoryVisibility
        {
            get
            {
                return _newActivity == ActivityCategory.Sitting
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Time mode always gives minutes; in Calories mode a standing session gives its calories
        /// and anything else its minutes, matching NextSessionUnit branch for branch.
        /// </summary>
        public string NextSessionLength
        {
            get
            {
                if (_settingsManager.ActivityMode == ActivityMode.Time)
                {
                    return NextSessionLengthMin();
                }
                if (_newActivity == ActivityCategory.Standing)
                {
                    return CaloriesCalculator.GetCalories(_settingsManager.WeightInKg, _activityLength.TotalMinutes).ToString("F0");
                }
                return NextSessionLengthMin();
            }
        }

        private string NextSessionLengthMin()
        {
            return _activityLength.TotalMinutes.ToString("F0");
        }

        public string NextSessionUnit
        {
            get
            {
                if (_settingsManager.ActivityMode == ActivityMode.Time)
                {
                    return Resource.Mins;
                }
                if (_newActivity == ActivityCategory.Standing)
                {
                    return Resource.CaloriesCheckbox;
                }
                return Resource.Mins;
            }
        }

        #endregion

        /// <summary>
        /// Runs on the UI thread five seconds after the last new error text: hides the error panel,
        /// clears both texts and raises their changes so the detail text returns.
        /// </summary>
        public void HandleErrorTimeOut(object o, ElapsedEventArgs args)
        {
            ErrorMessageVisibility = Visibility.Collapsed;
            _errorTimeOutTimer.Stop();
            ErrorText1 = "";
            ErrorText2 = "";
            OnPropertyChanged("ErrorText1");
            OnPropertyChanged("ErrorText2");
            OnPropertyChanged("ErrorMessageVisibility");
            OnPropertyChanged("DetailMessageVisibility");
        }

        /// <summary>
        /// Re-reads the first table's height whichever table raised the event, storing it through
        /// both the field and the setter.
        /// </summary>
        private void TableHeightChanged(ITable t)
        {
            TableHeight =
                _tableHeight =
                MetricsCalculator.TableheightFormatter(_tableManager.GetTables().First().TableHeight).ToString();
            OnPropertyChanged("TableHeight");
        }

        private void TableErrorCodeChanged(ITable t)
        {
            UpdateErrorCode(t);
            OnPropertyChanged("ErrorText1");
            OnPropertyChanged("ErrorText2");
            OnPropertyChanged("ErrorMessageVisibility");
            OnPropertyChanged("DetailMessageVisibility");
        }

        /// <summary>
        /// Both error slots are handled alike: a non-empty text that differs from the one shown
        /// restarts the five-second countdown, makes the error panel visible and replaces the text.
        /// Empty or repeated texts change nothing, so the previous text stays until the time-out.
        /// </summary>
        private void UpdateErrorCode(ITable t)
        {
            string text = t.ErrorCodeHandler.GetErrorCodeInStringForIndex(0);
            if(text != ErrorText1 && text != "")
            {
                _errorTimeOutTimer.Stop();
                _errorTimeOutTimer.Start();
                ErrorMessageVisibility = Visibility.Visible;
                ErrorText1 = text;
            }
            text = t.ErrorCodeHandler.GetErrorCodeInStringForIndex(1);
            if (text != ErrorText2 && text != "")
            {
                _errorTimeOutTimer.Stop();
                _errorTimeOutTimer.Start();
                ErrorMessageVisibility = Visibility.Visible;
                ErrorText2 = text;
            }
        }

        /// <summary>
        /// Subscribes to the new table, caches the first table's height, and picks up any error
        /// already reported before raising the changes.
        /// </summary>
        private void TableConnectedHandler(ITable t)
        {
            t.TableHeightChangedDelegate += _tableHeightChangedDelegate;
            t.TableErrorCodeChangedDelegate += _tableErrorCodeChangedDelegate;
            TableHeight =
                _tableHeight =
                MetricsCalculator.TableheightFormatter(_tableManager.GetTables().First().TableHeight).ToString();
            UpdateErrorCode(t);
            OnPropertyChanged("TableHeight");
            OnPropertyChanged("ErrorText1");
            OnPropertyChanged("ErrorText2");
            OnPropertyChanged("ErrorMessageVisibility");
            OnPropertyChanged("DetailMessageVisibility");
        }

        /// <summary>
        /// Detaches from the removed table and clears the height and error texts; the error panel's
        /// visibility is left as it is and is collapsed only by the time-out.
        /// </summary>
        private void TableRemovedHandler(ITable t)
        {
            t.TableHeightChangedDelegate -= _tableHeightChangedDelegate;
            t.TableErrorCodeChangedDelegate -= _tableErrorCodeChangedDelegate;
            TableHeight = "";
            ErrorText1 = "";
            ErrorText2 = "";
            OnPropertyChanged("TableHeight");
            OnPropertyChanged("ErrorText1");
            OnPropertyChanged("ErrorText2");
            OnPropertyChanged("ErrorMessageVisibility");
        }

        /// <summary>
        /// The handler is copied to a local so an unsubscribe between the null check and the call
        /// cannot leave it null.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
