/*
 * Backs the main page: it tracks today's standing, sitting and calorie totals against the
 * configured goal, the current sit/stand session, the desk's height and its error codes, and which
 * of the content, error or no-desk panels is shown. New totals arrive from the data manager's
 * event and setting changes from the settings manager, and both end in Update, which moves the
 * large ring and raises change notifications so bound getters are re-read. A one-second dispatcher
 * timer copies session progress from the schedule manager into the small ring. Error texts are
 * read from the first table and kept for five seconds by a timer whose time-out is handled back on
 * the creating thread. Dispose drops the subscriptions and stops both timers.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using SitStand.Annotations;
using SitStand.Properties;
using SitStand.Utils;

namespace SitStand.ViewModels
{
    public class MainPageViewModel : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Large ring for today's goal; Update sets its Maximum to 100, so its Value is a
        /// percentage.
        /// </summary>
        private RadialProgressViewModel _radialProgress = new RadialProgressViewModel(75);

        /// <summary>
        /// Small ring for the current session: Timer_tick sets its Maximum to the session length in
        /// seconds and its Value to the elapsed seconds, through the two session properties.
        /// </summary>
        private RadialProgressViewModel _smallRadialProgress = new RadialProgressViewModel(52);

        private readonly ISettingsManager _settingsManager;

        private readonly IDataManager _dataManager;

        private readonly IScheduleManager _scheduleManager;

        private readonly ITableManager _tableManager;

        /// <summary>
        /// Clears shown error texts five seconds after the last new one; the ErrorText getters
        /// restart it and ErrorVisibility starts it.
        /// </summary>
        private readonly Timer _errorTimeOutTimer;

        /// <summary>
        /// Today's totals, loaded in the constructor and replaced by TodaysActivitiesUpdated;
        /// GoalPercentage reads the calorie and standing totals from these fields.
        /// </summary>
        private double _todaysCalorieConsumption;

        private double _standingMinutes;

        private double _sittingMinutes;

        /// <summary>
        /// Last error-panel visibility: the ErrorVisibility getter sets it Visible while the first
        /// table reports errors, and HandleErrorTimeOut sets it back to Collapsed.
        /// </summary>
        private Visibility _errorVisibility;

        /// <summary>
        /// Last non-empty error text shown for index 0, kept after the table stops reporting it
        /// until the time-out replaces it.
        /// </summary>
        private string _errorText1;

        private string _errorText2;

        /// <summary>
        /// Handlers are held in fields so Dispose and TableRemovedHandler remove the same delegates
        /// that were added.
        /// </summary>
        private SettingsChangedDelegate _settingsDelegate;

        private TodaysActivitiesChangedDelegate _activitiesDel;

        private TableHeightChangedDelegate _tableHeightChangedDelegate;

        private TableConnectedDelegate _connectedDel;

        private TableRemovedDelegate _removedDel;

        private int _currentSessionSecondsElapsed;

        private int _currentSessionSeconds;

        private DispatcherTimer _dispatcherTimer;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A null manager throws before any subscription is made. Today's totals cover midnight
        /// today to midnight tomorrow. Only the first table, if one exists, gets the height handler
        /// here; tables connected later get it from TableConnectedHandler.
        /// </summary>
        public MainPageViewModel([NotNull] ISettingsManager settingsManager, IDataManager dataManager, IScheduleManager scheduleManager, ITableManager tableManager)
        {
            if (settingsManager == null)
                throw new ArgumentNullException("settingsManager");
            if (dataManager == null)
                throw new ArgumentNullException("dataManager");
            if (scheduleManager == null)
                throw new ArgumentNullException("scheduleManager");
            if (tableManager == null)
                throw new ArgumentNullException("tableManager");
            _settingsManager = settingsManager;
            _dataManager = dataManager;
            _scheduleManager = scheduleManager;
            _tableManager = tableManager;
            _activitiesDel = TodaysActivitiesUpdated;
            _settingsDelegate = Update;
            _dataManager.TodaysActivitiesChangedEvent += _activitiesDel;
            _settingsManager.SettingsChangedEvent += _settingsDelegate;
            _tableHeightChangedDelegate = TableHeightChanged;
            _connectedDel = TableConnectedHandler;
            _removedDel = TableRemovedHandler;

            _todaysCalorieConsumption = _dataManager.GetCalorieConsumption(DateTime.Now.Date, DateTime.Now.AddDays(1).Date);
            Pair standingSitting = _dataManager.GetStandingSittingMinutes(DateTime.Now.Date, DateTime.Now.AddDays(1).Date);
            _standingMinutes = standingSitting.MinutesStanding;
            _sittingMinutes = standingSitting.MinutesSitting;
            if (_tableManager.GetTables().Any())
                _tableManager.GetTables().First().TableHeightChangedDelegate += _tableHeightChangedDelegate;

            // No PropertyChanged handler can be attached yet, so in effect this only sets the
            // large ring from the totals just loaded.
            Update();
            _errorVisibility = Visibility.Collapsed;
            _errorTimeOutTimer = new Timer(5000);
            // The time-out elapses on a pool thread; it is handled on the thread that built this view model.
            var dispatcher = Dispatcher.CurrentDispatcher;
            _errorTimeOutTimer.Elapsed += (o, args) => dispatcher.BeginInvoke(new Action(() => HandleErrorTimeOut(o, args)));

            // Ticks on the dispatcher thread, so Timer_tick can set bound properties directly.
            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Tick += Timer_tick;
            _dispatcherTimer.Interval = new TimeSpan(0, 0, 1); // fire every second
            _dispatcherTimer.Start();

            // The small ring starts empty until the first tick that finds settings configured and
            // a table present.
            _smallRadialProgress.Maximum = 100;
            _smallRadialProgress.Value = 0;

            // Connection events are subscribed last, after the height handler they attach has been
            // created.
            _tableManager.TableConnected += _connectedDel;
            _tableManager.TableRemoved += _removedDel;
        }

        /// <summary>
        /// Attaches the height handler to the newly connected table and refreshes the panel
        /// visibilities, which depend on whether any table exists.
        /// </summary>
        private void TableConnectedHandler(ITable t)
        {
            t.TableHeightChangedDelegate += _tableHeightChangedDelegate;
            OnPropertyChanged("ContentVisibility");
            OnPropertyChanged("NoDeskVisibility");
            OnPropertyChanged("NoDeskWin7Visibility");
        }

        /// <summary>
        /// Detaches the handler from the removed table so its height changes no longer reach this
        /// view model, then refreshes the panel visibilities.
        /// </summary>
        private void TableRemovedHandler(ITable t)
        {
            t.TableHeightChangedDelegate -= _tableHeightChangedDelegate;
            OnPropertyChanged("ContentVisibility");
            OnPropertyChanged("NoDeskVisibility");
            OnPropertyChanged("NoDeskWin7Visibility");
        }

        /// <summary>
        /// Called by the data manager with today's new totals; the standing and calorie values feed
        /// GoalPercentage, and Update then redraws the ring and refreshes bindings.
        /// </summary>
        private void TodaysActivitiesUpdated(double todaysCalorieConsumption, double standingMinutes, double sittingMinutes)
        {
            _sittingMinutes = sittingMinutes;
            _standingMinutes = standingMinutes;
            _todaysCalorieConsumption = todaysCalorieConsumption;
            Update();
        }

        /// <summary>
        /// The table argument is not used because TableHeight always reads the first table.
        /// </summary>
        private void TableHeightChanged(ITable t)
        {
            OnPropertyChanged("TableHeight");
        }

        /// <summary>
        /// Recomputes the large ring and raises a notification for every bound text and visibility;
        /// as bindings re-read them, the ErrorText and ErrorVisibility getters may start the error
        /// timer.
        /// </summary>
        private void Update()
        {
            _radialProgress.Maximum = 100;
            _radialProgress.Value = GoalPercentage;
            OnPropertyChanged("GoalPercentageText");
            OnPropertyChanged("GoalCheckboxText");
            OnPropertyChanged("Goal");
            OnPropertyChanged("CurrentSession");
            OnPropertyChanged("ErrorText1");
            OnPropertyChanged("ErrorText2");
            OnPropertyChanged("TableHeight");
            OnPropertyChanged("ErrorVisibility");
            OnPropertyChanged("ContentVisibility");
            OnPropertyChanged("NoDeskVisibility");
            OnPropertyChanged("NoDeskWin7Visibility");
        }

        /// <summary>
        /// Runs once a second. Without configured settings or a table, the small ring keeps its
        /// last values. Example: 90.4 s elapsed of an 1800 s session gives Value 90 and Maximum
        /// 1800, a ring 18 degrees long.
        /// </summary>
        private void Timer_tick(object sender, EventArgs e)
        {
            if (!_settingsManager.IsConfigured()
                || !_tableManager.GetTables().Any())
                return;
            CurrentSessionSecondsElapsed = (int)Math.Round(_scheduleManager.CurrentSessionElapsed.TotalSeconds);
            CurrentSessionSeconds = (int)Math.Round(_scheduleManager.CurrentSessionLength.TotalSeconds);
        }

        #region Properties

        public RadialProgressViewModel RadialProgress
        {
            get
            {
                return _radialProgress;
            }
        }

        public RadialProgressViewModel SmallRadialProgress
        {
            get
            {
                return _smallRadialProgress;
            }
        }

        public int CurrentSessionSecondsElapsed
        {
            get
            {
                return _currentSessionSecondsElapsed;
            }
            // Setting the elapsed seconds also moves the small ring and raises the two properties
            // derived from it.
            set
            {
               _currentSessionSecondsElapsed = value;
                SmallRadialProgress.Value = value;
                OnPropertyChanged("CurrentSessionSecondsElapsed");
                OnPropertyChanged("CurrentSessionMinutesElapsed");
                OnPropertyChanged("CurrentSessionGoalElapsed");
            }
        }

        /// <summary>
        /// Header text: the current-session label when a table exists, otherwise a prompt to
        /// connect one.
        /// </summary>
        public string CurrentSession
        {
            get
            {
                return (_tableManager.GetTables().Any()
                    ? Resource.CurrentSession
                    : Resource.ConnectTable);
            }
        }

        /// <summary>
        /// Reads the first table's error text at index 0. A new non-empty text restarts the
        /// five-second timer and is cached; an empty text leaves the cached one, so a message stays
        /// until the time-out. With no table the result is empty and the cache is untouched.
        /// </summary>
        public string ErrorText1
        {
             get
             {
                 if(_tableManager.GetTables().Any())
                 {
                     string text = _tableManager.GetTables().First().ErrorCodeHandler.GetErrorCodeInStringForIndex(0);
                     if(text != _errorText1 && text != "")
                     {
                         // Stopping before starting restarts the countdown from this new text.
                         _errorTimeOutTimer.Stop();
                         _errorTimeOutTimer.Start();
                         _errorText1 = text;
                     }
                     return _errorText1;
                 }
                 else
                 {
                     return "";
                 }
             }
            set
            {
                _errorText1 = value;
            }
        }

        /// <summary>
        /// Same as ErrorText1 for the table's second error index, sharing the one time-out timer.
        /// </summary>
        public string ErrorText2
        {
            get
            {
                if(_tableManager.GetTables().Any())
                {
                    string text = _tableManager.GetTables().First().ErrorCodeHandler.GetErrorCodeInStringForIndex(1);
                    if(text != _errorText2 && text != "")
                    {
                        _errorTimeOutTimer.Stop();
                        _errorTimeOutTimer.Start();
                        _errorText2 = text;
                    }
                    return _errorText2;
                }
                else
                {
                    return "";
                }
            }
            set
            {
                _errorText2 = value;
            }
        }

        /// <summary>
        /// Formats the first table's height with MetricsCalculator and appends cm or inches,
        /// depending on whether the current region is metric; it is empty when no table is
        /// connected. It reads the application-wide table manager, not the injected one.
        /// </summary>
        public string TableHeight
        {
            get
            {
                if(ApplicationManager.Instance.TableManager.GetTables().Any())
                {
                    return MetricsCalculator.TableheightFormatter(ApplicationManager.Instance.TableManager.GetTables().First().TableHeight).ToString() + (System.Globalization.RegionInfo.CurrentRegion.IsMetric ? " cm" : " inches");
                }
                return "";
            }
        }

        /// <summary>
        /// Reports 0 while settings are not configured, whatever the last tick stored.
        /// </summary>
        public int CurrentSessionSeconds
        {
            get
            {
                if(!_settingsManager.IsConfigured())
                {
                    return 0;
                }
                return _currentSessionSeconds;
            }
            // The session length also becomes the small ring's Maximum.
            set
            {
                _currentSessionSeconds = value;
                SmallRadialProgress.Maximum = value;
                OnPropertyChanged("CurrentSessionSeconds");
            }
        }

        /// <summary>
        /// Integer division truncates: 125 seconds gives 2.
        /// </summary>
        public int CurrentSessionMinutesElapsed
        {
            get
            {
                return CurrentSessionSecondsElapsed / 60;
            }
        }

        /// <summary>
        /// Queried afresh from the data manager for today on each read: rounded standing minutes in
        /// Time mode, otherwise rounded calories. Math.Round rounds halves to even, so 12.5 gives
        /// 12.
        /// </summary>
        public int CurrentSessionGoalElapsed
        {
            get
            {
                if (_settingsManager.ActivityMode == ActivityMode.Time)
                {
                    return (int)Math.Round(_dataManager.GetStandingSittingMinutes(DateTime.Now.Date, DateTime.Now.AddDays(1).Date).MinutesStanding);
                }
                return (int)Math.Round(_dataManager.GetCalorieConsumption(DateTime.Now.Date, DateTime.Now.AddDays(1).Date));
            }
        }

        /// <summary>
        /// F0 rounds to a whole number, so 24.6 shows as 25.
        /// </summary>
        public string GoalPercentageText
        {
            get
            {
                return GoalPercentage.ToString("F0");
            }
        }

        /// <summary>
        /// Percent of today's goal, capped at 100 and 0 until settings are configured. In Time mode
        /// the goal is GoalTime times AverageWorkingDayHours: with 10 and 8 the goal is 80, so 20
        /// standing minutes give 25. A zero goal makes the ratio infinite, which the cap turns into
        /// 100, or NaN when the total is zero too.
        /// </summary>
        public double GoalPercentage
        {
            get
            {
                if (!_settingsManager.IsConfigured())
                {
                    return 0;
                }
                if (_settingsManager.ActivityMode == ActivityMode.Time)
                {
                    double goalTime = GoalTime();
                    return Math.Min((_standingMinutes/goalTime)*100, 100);
                }
                double goalCalories = GoalCalories();

                return Math.Min((_todaysCalorieConsumption/goalCalories)*100, 100);
            }
        }

        private double GoalCalories()
        {
            return _settingsManager.GoalCalories;
        }

        /// <summary>
        /// The same product that Goal shows, kept as a double here.
        /// </summary>
        private double GoalTime()
        {
            return _settingsManager.GoalTime * _settingsManager.AverageWorkingDayHours;
        }

        /// <summary>
        /// Goal unit label, following the activity mode.
        /// </summary>
        public string GoalCheckboxText
        {
            get
            {
                if(_settingsManager.ActivityMode == ActivityMode.Time)
                {
                    return Resource.TimeCheckbox;
                }
                else
                {
                    return Resource.CaloriesCheckbox;
                }
            }
        }

        /// <summary>
        /// Goal in goal units, 0 until configured; in Time mode the product is truncated, so 40.8
        /// shows as 40.
        /// </summary>
        public int Goal
        {
            get
            {
                if(!_settingsManager.IsConfigured())
                {
                    return 0;
                }
                else
                {
                    if (_settingsManager.ActivityMode == ActivityMode.Time)
                    {
                        return (int)(_settingsManager.GoalTime*_settingsManager.AverageWorkingDayHours);
                    }
                    else
                    {
                        return _settingsManager.GoalCalories;
                    }
                }
            }
        }

        /// <summary>
        /// While the first table reports errors, the panel is made Visible and the time-out timer
        /// is started. Otherwise the stored value is returned, so the panel stays up until
        /// HandleErrorTimeOut collapses it.
        /// </summary>
        public Visibility ErrorVisibility
        {
            get
            {
                if (ApplicationManager.Instance.TableManager.GetTables().Any())
                {
                    if(ApplicationManager.Instance.TableManager.GetTables().First().ErrorCodeHandler.ErrorsArePresent)
                    {
                        _errorVisibility = Visibility.Visible;
                        _errorTimeOutTimer.Start();
                        return _errorVisibility;
                    }
                }
                return _errorVisibility;
            }
            set
            {
                _errorVisibility = value;
            }
        }

        /// <summary>
        /// Main content is shown only when the error panel and both no-desk panels are collapsed.
        /// </summary>
        public Visibility ContentVisibility
        {
            get
            {
                if(ErrorVisibility == Visibility.Collapsed
                    && NoDeskVisibility == Visibility.Collapsed
                    && NoDeskWin7Visibility == Visibility.Collapsed)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// No-desk panel for OS version 6.2 and later, shown when no table exists and no error is
        /// shown.
        /// </summary>
        public Visibility NoDeskVisibility
        {
            get
            {
                if(Environment.OSVersion.Version.Major > 6 ||
                    (Environment.OSVersion.Version.Major >= 6 && Environment.OSVersion.Version.Minor >= 2))
                {
                    if(!ApplicationManager.Instance.TableManager.GetTables().Any()
                        && ErrorVisibility == Visibility.Collapsed)
                    {
                        return Visibility.Visible;
                    }
                }
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Counterpart for versions below 6.2; the two version tests split all versions, so at most
        /// one no-desk panel is visible.
        /// </summary>
        public Visibility NoDeskWin7Visibility
        {
            get
            {
                if(Environment.OSVersion.Version.Major <= 6)
                {
                    if(Environment.OSVersion.Version.Major < 6
                        || Environment.OSVersion.Version.Minor < 2)
                    {
                        if (!ApplicationManager.Instance.TableManager.GetTables().Any()
                            && ErrorVisibility == Visibility.Collapsed)
                        {
                            return Visibility.Visible;
                        }
                    }
                }
                return Visibility.Collapsed;
            }
        }

        #endregion

        /// <summary>
        /// Undoes the subscriptions from the constructor and the connection handlers, stops the
        /// one-second ticks and disposes the error timer. The height handler is removed from every
        /// current table, not just the first.
        /// </summary>
        public void Dispose()
        {
            _dataManager.TodaysActivitiesChangedEvent -= _activitiesDel;
            _settingsManager.SettingsChangedEvent -= _settingsDelegate;
            _dispatcherTimer.Stop();
            _errorTimeOutTimer.Dispose();
            _tableManager.TableConnected -= _connectedDel;
            _tableManager.TableRemoved -= _removedDel;
            foreach (ITable t in _tableManager.GetTables())
            {
                t.TableHeightChangedDelegate -= _tableHeightChangedDelegate;
            }
        }

        /// <summary>
        /// Runs on the UI thread five seconds after the last new error text. It collapses the
        /// panel, clears the texts, then reloads them from the first table so an error still
        /// reported replaces the stale one, and Update re-raises everything bound.
        /// </summary>
        public void HandleErrorTimeOut(object o, ElapsedEventArgs args)
        {
            ErrorVisibility = Visibility.Collapsed;
            ErrorText1 = "";
            ErrorText2 = "";
            if(_tableManager.GetTables().Any())
            {
                ErrorText1 = _tableManager.GetTables().First().ErrorCodeHandler.GetErrorCodeInStringForIndex(0);
                ErrorText2 = _tableManager.GetTables().First().ErrorCodeHandler.GetErrorCodeInStringForIndex(1);
            }
            Update();
            _errorTimeOutTimer.Stop();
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
