/*
 * Backs the setup page, holding weight, stand-ups, table height and an activity goal, and writes
 * them to the settings manager on Save. Weight and height are entered in metric or imperial units
 * according to the current region and converted for storage. A goal is chosen by an index from 1
 * to 5 into one of two fixed lists, time or calories, picked by ActivityMode; switching the mode
 * maps the current goal back to its index. The view model follows table connect and remove events,
 * and the height changes of each connected table, to keep the connection flags and the shown
 * height current. SliderText derives a minutes-per-session figure from the goal, the stand-ups
 * and, in calorie mode, the weight.
 */
using SitStand.Annotations;
using SitStand.Utils;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace SitStand.ViewModels
{
    public class SetupPageViewModel : INotifyPropertyChanged
    {
        private const double _snoozeMinutes = 10d;
        private readonly SettingsManager _settingsManager;
        private readonly ITableManager _tableManager;
        /// <summary>
        /// Indexes 0 to 4 of both lists match Goal values 1 to 5 and Checkbox1 to Checkbox5.
        /// </summary>
        private readonly int[] _caloriesGoals = { 50, 100, 150, 200, 250 };
        private readonly int[] _timeGoals = { 10, 15, 20, 30, 40 };

        /// <summary>
        /// Held in the region's unit: kilograms when the region is metric, pounds otherwise.
        /// </summary>
        private double _weight;
        private int _standUps;
        /// <summary>
        /// Filled either from user input, which the TableHeight setter converts to millimetres, or
        /// from the height a table reports.
        /// </summary>
        private double _userInputTableHeight;
        private ActivityMode _ActivityMode;
        private TableConnectedDelegate _connectedDel;
        private TableRemovedDelegate _removedDel;
        private TableHeightChangedDelegate _tableHeightChangedDelegate;
        private IConnection2Lin _currentConnection2Lin;
        private int _timeGoal;
        private int _caloriesGoal;
        /// <summary>
        /// Stays 0 until Goal or ActivityMode is set; 0 is outside the 1 to 5 range the Goal setter
        /// accepts.
        /// </summary>
        private int _goal;
        private bool _initconnection = true;

        public SetupPageViewModel(SettingsManager settingsManager, ITableManager tableManager)
        {
            if (settingsManager == null) throw new ArgumentNullException("settingsManager");
            if (tableManager == null) throw new ArgumentNullException("tableManager");

            _settingsManager = settingsManager;
            _tableManager = tableManager;

            // Settings hold kilograms, so a non-metric region converts to pounds, for example 70
            // kg × Kg2Lbs.
            _weight = (System.Globalization.RegionInfo.CurrentRegion.IsMetric)
                ? _settingsManager.WeightInKg
                : _settingsManager.WeightInKg * CaloriesCalculator.Kg2Lbs;

            // These fields are assigned directly, so the StandUps range check does not apply to
            // the stored setting.
            _standUps = _settingsManager.StandUps;
            _timeGoal = _settingsManager.GoalTime;
            _caloriesGoal = _settingsManager.GoalCalories;

            _tableHeightChangedDelegate = TableHeightChanged;
            _connectedDel = TableConnectedHandler;
            _removedDel = TableRemovedHandler;

            // Only the first table's height is copied and watched for changes.
            if (_tableManager.GetTables().Any())
            {
                _userInputTableHeight = Math.Round(_tableManager.GetTables().First().TableHeight);
                _tableManager.GetTables().First().TableHeightChangedDelegate += _tableHeightChangedDelegate;
            }

            if (_tableManager.GetTables() != null && _tableManager.GetTables().Any())
            {
                _currentConnection2Lin = _tableManager.GetTables()[0].Connection2Lin;
            }

            _tableManager.TableConnected += _connectedDel;
            _tableManager.TableRemoved += _removedDel;
        }

        private void TableConnectedHandler(ITable t)
        {
            // The newly connected table's height changes will now update the shown height.
            t.TableHeightChangedDelegate += _tableHeightChangedDelegate;
            _currentConnection2Lin = t.Connection2Lin;
            OnPropertyChanged("TableConnected");
            OnPropertyChanged("VisibleWhenTableConnected");
            OnPropertyChanged("VisibleWhenTableDisconnected");
            OnPropertyChanged("ShowSetConnection");
            OnPropertyChanged("ShowConnected");
            OnPropertyChanged("ShowDisConnected");
        }

        private void TableRemovedHandler(ITable t)
        {
            // The removed table's handler is detached whether or not it is the tracked connection.
            t.TableHeightChangedDelegate -= _tableHeightChangedDelegate;
            if (ReferenceEquals(_currentConnection2Lin, t.Connection2Lin))
            {
                _currentConnection2Lin = null;
            }
            OnPropertyChanged("TableConnected");
            OnPropertyChanged("VisibleWhenTableConnected");
            OnPropertyChanged("VisibleWhenTableDisconnected");
            OnPropertyChanged("ShowSetConnection");
            OnPropertyChanged("ShowConnected");
            OnPropertyChanged("ShowDisConnected");
        }

        private void TableHeightChanged(ITable t)
        {
            // Any height the user typed is replaced by the table's current height.
            _userInputTableHeight = t.TableHeight;
            OnPropertyChanged("TableHeight");
        }

        public int TimeGoal
        {
            get
            {
                return _timeGoal;
            }
            set
            {
                _timeGoal = value;
                OnPropertyChanged("TimeGoal");
                OnPropertyChanged("SliderText");
            }
        }

        public int CaloriesGoal
        {
            get
            {
                return _caloriesGoal;
            }
            set
            {
                _caloriesGoal = value;
                OnPropertyChanged("CaloriesGoal");
                OnPropertyChanged("SliderText");
            }
        }

        public ActivityMode ActivityMode
        {
            get
            {
                return _ActivityMode;
            }
            set
            {
                _ActivityMode = value;
                if (_ActivityMode == ActivityMode.Time)
                {
                    // IndexOf returns 0 for a value not in the list, so Goal becomes 1 and its
                    // setter replaces the goal; for example, a TimeGoal of 25 becomes 10.
                    Goal = IndexOf(TimeGoal, _timeGoals) + 1;
                }
                else
                {
                    Goal = IndexOf(CaloriesGoal, _caloriesGoals) + 1;
                }

                OnPropertyChanged("ActivityMode");
                OnPropertyChanged("SliderText");
                OnPropertyChanged("HeaderText");
                OnPropertyChanged("CheckboxText");
                OnPropertyChanged("Checkbox1GoalText");
                OnPropertyChanged("Checkbox2GoalText");
                OnPropertyChanged("Checkbox3GoalText");
                OnPropertyChanged("Checkbox4GoalText");
                OnPropertyChanged("Checkbox5GoalText");
            }
        }

        /// <summary>
        /// A linear search; a miss returns 0, the same as a match at the first position.
        /// </summary>
        private static int IndexOf(int goal, int[] goals)
        {
            var index = 0;
            foreach (int g in goals)
            {
                if (g == goal)
                {
                    return index;
                }
                index++;
            }
            return 0;
        }

        public string HeaderText
        {
            get
            {
                if (_ActivityMode == ActivityMode.Time)
                {
                    return Properties.Resource.SetupEnergyHeader;
                }

                return Properties.Resource.SetupCaloriesHeader;
            }
        }

        /// <summary>
        /// In time mode TimeGoal is used directly; in calorie mode the calorie goal is first turned
        /// into minutes per hour using the weight in kilograms and the working-day hours, then
        /// divided into sessions by StandUps.
        /// </summary>
        public virtual string SliderText
        {
            get
            {
                if (_ActivityMode == ActivityMode.Time)
                {
                    return string.Format(Properties.Resource.SliderText,
                        CaloriesCalculator.GetMinutesPerSession(TimeGoal, StandUps));
                }
                double timeGoal = CaloriesCalculator.GetMinutesPerHour(WeightInKg(), CaloriesGoal,
                    _settingsManager.AverageWorkingDayHours);
                return string.Format(Properties.Resource.SliderText,
                    CaloriesCalculator.GetMinutesPerSession(timeGoal, StandUps));
            }
        }

        public double Weight
        {
            get
            {
                // Returned in the region's unit and rounded to a whole number.
                if (!System.Globalization.RegionInfo.CurrentRegion.IsMetric)
                {
                    return WeightInLbs();
                }

                return WeightInKg();
            }
            set
            {
                // The value is read in the region's unit, and zero or negative input is stored as
                // 0.
                if (value <= 0) _weight = 0;
                else _weight = value;
                OnPropertyChanged("Weight");
                OnPropertyChanged("SliderText");
                OnPropertyChanged("Goal");
            }
        }

        public int StandUps
        {
            get { return _standUps; }
            set
            {
                // Only 1 to 6 are accepted; anything else, such as 0 or 7, becomes 1.
                if (0 < value && value < 7)
                {
                    _standUps = value;
                }
                else
                {
                    _standUps = 1;
                }
                OnPropertyChanged("SliderText");
            }
        }

        public double TableHeight
        {
            get
            {
                // Presence is checked on the application-wide table manager, while heights come
                // from the injected one.
                if (SitStand.ApplicationManager.Instance.TableManager.GetTables().Any())
                {
                    if (_userInputTableHeight.Equals(_tableManager.GetTables().First().TableHeight))
                    {
                        return MetricsCalculator.TableheightFormatter(_tableManager.GetTables().First().TableHeight);
                    }
                    else
                    {
                        return MetricsCalculator.TableheightFormatter(_userInputTableHeight);
                    }
                }
                else
                {
                    // 0 is returned when no table is present, whatever the user entered.
                    return 0;
                }
            }

            set
            {
                // Zero or negative input is ignored without raising a notification.
                if (value <= 0) return;
                // For example, 75 in a metric region is stored as 75 × Cm2Mm.
                _userInputTableHeight = value *
                                        (System.Globalization.RegionInfo.CurrentRegion.IsMetric
                                            ? MetricsCalculator.Cm2Mm
                                            : MetricsCalculator.Inches2Mm);
                OnPropertyChanged("TableHeight");
            }
        }

        public void SetTableOffset()
        {
            _settingsManager.SetTableOffset(_userInputTableHeight);
        }

        protected double WeightInKg()
        {
            // Rounded to whole kilograms; Math.Round sends halves to the even neighbour.
            return Math.Round((System.Globalization.RegionInfo.CurrentRegion.IsMetric
                ? _weight
                : _weight * CaloriesCalculator.Lbs2Kg));
        }

        protected double WeightInLbs()
        {
            return Math.Round((System.Globalization.RegionInfo.CurrentRegion.IsMetric
                ? _weight * CaloriesCalculator.Kg2Lbs
                : _weight));
        }

        public bool TableConnected
        {
            get { return (_currentConnection2Lin != null); }
        }

        public bool InitConnection
        {
            get { return _initconnection; }
        }

        public bool ShowSetConnection
        {
            get
            {  
                // Version 6.2 is Windows 8, so these three panels appear only on Windows 8 or
                // later.
                return (Environment.OSVersion.Version.Major > 6 || (Environment.OSVersion.Version.Major >= 6 && Environment.OSVersion.Version.Minor >= 2)) && (!TableConnected && InitConnection);
            }
        }

        public bool ShowConnected
        {
            get
            {
                return (Environment.OSVersion.Version.Major > 6 || (Environment.OSVersion.Version.Major >= 6 && Environment.OSVersion.Version.Minor >= 2)) && TableConnected;
            }
        }

        public bool ShowDisConnected
        {
            get
            {
                return (Environment.OSVersion.Version.Major > 6 || (Environment.OSVersion.Version.Major >= 6 && Environment.OSVersion.Version.Minor >= 2)) && (!TableConnected && !InitConnection);
            }
        }

        public Visibility VisibleWhenTableConnected
        {
            get
            {
                if (TableConnected)
                {
                    return Visibility.Visible;
                }

                // Hidden rather than Collapsed, so the element keeps its layout space.
                return Visibility.Hidden;
            }
        }

        public Visibility VisibleWhenTableDisconnected
        {
            get
            {
                if (!TableConnected)
                {
                    return Visibility.Visible;
                }

                return Visibility.Hidden;
            }
        }

        /// <summary>
        /// Weight is stored in kilograms whatever the region, the snooze is always set to 10
        /// minutes, and the settings manager's Save runs after every value has been assigned.
        /// </summary>
        public void Save()
        {
            _settingsManager.WeightInKg = WeightInKg();
            _settingsManager.StandUps = StandUps;
            _settingsManager.SetTableOffset(_userInputTableHeight);
            _settingsManager.ActivityMode = _ActivityMode;
            _settingsManager.SnoozeMinutes = _snoozeMinutes;
            _settingsManager.GoalTime = TimeGoal;
            _settingsManager.GoalCalories = CaloriesGoal;
            _settingsManager.Save();
        }

        public string Checkbox1GoalText
        {
            get
            {
                if (_ActivityMode == ActivityMode.Time)
                {
                    // Each checkbox label shows the entry at its own position in the list for the
                    // current mode.
                    return _timeGoals[0].ToString();
                }
                return _caloriesGoals[0].ToString();
            }
        }

        public string Checkbox2GoalText
        {
            get
            {
                if (_ActivityMode == ActivityMode.Time)
                {
                    return _timeGoals[1].ToString();
                }
                return _caloriesGoals[1].ToString();
            }
        }

        public string Checkbox3GoalText
        {
            get
            {
                if (_ActivityMode == ActivityMode.Time)
                {
                    return _timeGoals[2].ToString();
                }
                return _caloriesGoals[2].ToString();
            }
        }

        public string Checkbox4GoalText
        {
            get
            {
                if (_ActivityMode == ActivityMode.Time)
                {
                    return _timeGoals[3].ToString();
                }
                return _caloriesGoals[3].ToString();
            }
        }

        public string Checkbox5GoalText
        {
            get
            {
                if (_ActivityMode == ActivityMode.Time)
                {
                    return _timeGoals[4].ToString();
                }
                return _caloriesGoals[4].ToString();
            }
        }

        public string CheckboxText
        {
            get
            {
                if (_ActivityMode == ActivityMode.Time)
                {
                    return Properties.Resource.TimeCheckbox;
                }

                return Properties.Resource.CaloriesCheckbox;
            }
        }

        public int Goal
        {
            get
            {
                return _goal;
            }
            set
            {
                // A value outside 1 to 5 is ignored without a notification. Otherwise only the
                // current mode's goal is changed, and that change has already raised SliderText.
                if (value >= 1 && value <= 5)
                {
                    if (_ActivityMode == ActivityMode.Time)
                    {
                        TimeGoal = _timeGoals[value - 1];
                    }
                    else
                    {
                        CaloriesGoal = _caloriesGoals[value - 1];
                    }
                    _goal = value;
                    OnPropertyChanged("Goal");
                }
            }
        }

        public string WeightUnit
        {
            get
            {
                // The region check matches the one used by Weight and WeightInKg, so the label
                // agrees with the number shown.
                if (!System.Globalization.RegionInfo.CurrentRegion.IsMetric)
                {
                    return Properties.Resource.Lbs;
                }
                return Properties.Resource.Kg;
            }
        }

        public string HeightUnit
        {
            get
            {
                // The unit here matches the conversion the TableHeight setter applies.
                if (!System.Globalization.RegionInfo.CurrentRegion.IsMetric)
                {
                    return Properties.Resource.Inches;
                }
                return Properties.Resource.Centimeter;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When called with no argument from a property, CallerMemberName supplies that property's
        /// name.
        /// </summary>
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
