/*
 * Decides when to prompt the user to switch between sitting and standing. UpdateGoals turns the
 * settings into target minutes per sitting and per standing session, and runs again whenever
 * settings change. Each change to today's activities in the data manager calls UpdateSchedule with
 * the latest stored activity. UpdateSchedule compares that activity's length with its target and
 * raises ShowMessageEvent with the next activity and its length. Snoozing and skipping share
 * _lengthForNextMessage as the elapsed length at which the next prompt may fire, and the schedule
 * state is updated under _lockObject.
 */
using System;
using System.Linq;
using SitStand.Utils;

namespace SitStand
{
    public class ScheduleManager : IScheduleManager
    {
        private const double CalConstant = 0.0054;

        private readonly object _lockObject = new object();
        private readonly IIdleTime _idleTime;
        private readonly ISettingsManager _settingsManager;
        private readonly ITableManager _tableManager;
        private readonly IDataManager _dataManager;
        /// <summary>
        /// Target length of one standing session, and below of one sitting session, in minutes, set
        /// by UpdateGoals.
        /// </summary>
        private double _standingMinPerSession;
        private double _sittingMinPerSession;
        /// <summary>
        /// Standing minutes wanted per hour; sitting gets the rest of the 60.
        /// </summary>
        private double _standingMinPerHour;
        /// <summary>
        /// Set once the first prompt for an overrun session has fired; later prompts then repeat
        /// every SnoozeMinutes.
        /// </summary>
        private bool _snoozing;
        /// <summary>
        /// Set by SkipNextMessage; while set, prompts wait until the session passes
        /// _lengthForNextMessage.
        /// </summary>
        private bool _skipNextMessage;
        /// <summary>
        /// Elapsed session length, in whole minutes, that must be passed before the next prompt
        /// while snoozing or skipping.
        /// </summary>
        private TimeSpan _lengthForNextMessage;

        public event ScheduleChangedDelegate ScheduleChangedEvent;

        public event ShowMessageDelegate ShowMessageEvent;

        public ScheduleManager(IIdleTime idleTime, ISettingsManager settingsManager, ITableManager tableManager, IDataManager dataManager)
        {
            if (idleTime == null)
            {
                throw new ArgumentNullException("idleTime");
            }

            if (settingsManager == null)
            {
                throw new ArgumentNullException("settingsManager");
            }

            if (tableManager == null)
            {
                throw new ArgumentNullException("tableManager");
            }

            if (dataManager == null)
            {
                throw new ArgumentNullException("dataManager");
            }

            _idleTime = idleTime;
            _settingsManager = settingsManager;
            _tableManager = tableManager;
            _dataManager = dataManager;

            // The event's totals are ignored; the schedule is driven by the latest activity
            // instead, which is null until one has been created or updated.
            _dataManager.TodaysActivitiesChangedEvent += (double consumption, double minutes, double sittingMinutes) => 
            {
                this.UpdateSchedule(_dataManager.GetLastestActivity());
            };

            _settingsManager.SettingsChangedEvent += () =>
            {
                this.UpdateGoals();
            };

            // Runs last so the session targets are set before the first schedule update.
            this.UpdateGoals();
        }

        private void OnScheduleChanged(DateTime timeToNextMessage)
        {
            if (ScheduleChangedEvent != null)
            {
                ScheduleChangedEvent(timeToNextMessage);
            }
        }

        private void OnShowMessage(ActivityCategory nextActivity, TimeSpan activityLength)
        {
            if (ShowMessageEvent != null)
            {
                ShowMessageEvent(nextActivity, activityLength);
            }
        }


        public void UpdateGoals()
        {
            lock (_lockObject)
            {
                if (_settingsManager.ActivityMode == ActivityMode.Calories)
                {
                    // In calories mode the standing minutes per hour come from weight, calorie
                    // goal and working hours; otherwise GoalTime is taken directly as minutes per
                    // hour.
                    _standingMinPerHour = CaloriesCalculator.GetMinutesPerHour(_settingsManager.WeightInKg, _settingsManager.GoalCalories, _settingsManager.AverageWorkingDayHours);
                }
                else
                {
                    _standingMinPerHour = _settingsManager.GoalTime;
                }

                _standingMinPerSession = CaloriesCalculator.GetMinutesPerSession(_standingMinPerHour, _settingsManager.StandUps);
                // Sitting fills the rest of each hour, so a 15 minute standing goal leaves 45
                // sitting minutes to split across StandUps sessions.
                _sittingMinPerSession = CaloriesCalculator.GetMinutesPerSession(60.0 - _standingMinPerHour, _settingsManager.StandUps);

                // Snooze and skip state is cleared so the new targets apply from the next update.
                _snoozing = false;
                _skipNextMessage = false;
                _lengthForNextMessage = new TimeSpan();
            }
        }
        
        public bool IsIdle()
        {
            lock (_lockObject)
            {
                DateTime? lastInput = _idleTime.GetLastInputInfo();
                // No last input time means the user is not treated as idle.
                if (!lastInput.HasValue)
                {
                    return false;
                }

                // With IdleMinutes at 5 and last input at 10:00, the user counts as idle from just
                // after 10:05.
                if (lastInput.Value.AddMinutes(_settingsManager.IdleMinutes) < DateTime.Now)
                {
                    return true;
                }

                return false;
            }
        }

        public TimeSpan CurrentSessionElapsed
        {
            get
            {
                // Zero when no table is known or no latest activity is reported; otherwise the
                // stored start-to-end length of the latest activity.
                if (_tableManager.GetTables() != null && _tableManager.GetTables().Any())
                {
                    Activity lastestActivity = _dataManager.GetLastestActivity();
                    if (lastestActivity != null)
                    {
                        return lastestActivity.EndTime - lastestActivity.StartTime;
                    }

                    return new TimeSpan();
                }

                return new TimeSpan();
            }
        }

        public TimeSpan CurrentSessionLength
        {
            get
            {
                if (_tableManager.GetTables() != null && _tableManager.GetTables().Any())
                {
                    Activity lastestActivity = _dataManager.GetLastestActivity();
                    if (lastestActivity != null)
                    {
                        if (lastestActivity.ActivityCategory == ActivityCategory.Sitting)
                        {
                            // The per-session target is truncated to whole minutes, so 7.5 gives
                            // 7.
                            return new TimeSpan(0, (int)_sittingMinPerSession, 0);
                        }
                        else
                        {
                            return new TimeSpan(0, (int)_standingMinPerSession, 0);
                        }
                    }

                    return new TimeSpan();
                }

                return new TimeSpan();
            }
        }

        public void UpdateSchedule(Activity latestActivity)
        {
            lock (_lockObject)
            {
                // IsIdle takes _lockObject again, which is allowed because C# locks are re-entrant
                // on the same thread. Nothing is prompted while the user is idle, when there are
                // no tables, or when there is no latest activity.
                if (this.IsIdle() || _tableManager.GetTables() == null || !_tableManager.GetTables().Any() || latestActivity == null)
                {
                    return;
                }

                // Elapsed is measured to the stored end time, not the current clock, so it only
                // grows as the activity is updated.
                TimeSpan currentSessionElapsed = latestActivity.EndTime - latestActivity.StartTime;

                    if (latestActivity.ActivityCategory == ActivityCategory.Sitting && currentSessionElapsed.TotalMinutes > _sittingMinPerSession)
                    {
                        // A target of 60 minutes or more means no switch is wanted, so no prompt
                        // is raised.
                        if (_sittingMinPerSession >= 60)
                        {
                            return;
                        }

                        // A pending skip waits for the extended length, then clears itself and
                        // prompts once.
                        if (_skipNextMessage)
                        {
                            if (currentSessionElapsed > _lengthForNextMessage)
                            {
                                _skipNextMessage = false;
                                OnShowMessage(ActivityCategory.Standing, new TimeSpan(0, (int)_standingMinPerSession, 0));
                            }
                        }
                        else if (_snoozing)
                        {
                            if (currentSessionElapsed > _lengthForNextMessage)
                            {
                                // Later prompts fire each time the threshold is passed and move it
                                // on by SnoozeMinutes, so with SnoozeMinutes 5 a prompt at 50.2
                                // sets 55.
                                _lengthForNextMessage = new TimeSpan(0, (int)(Math.Round(currentSessionElapsed.TotalMinutes) + _settingsManager.SnoozeMinutes), 0);
                                OnShowMessage(ActivityCategory.Standing, new TimeSpan(0, (int)_standingMinPerSession, 0));
                            }
                        }
                        else
                        {
                            _snoozing = true;
                            // First prompt for this overrun: with a target of 45 and SnoozeMinutes
                            // 5, elapsed 45.4 rounds to 45 and sets the next threshold to 50.
                            // Math.Round sends halves to the even number, so 44.5 gives 44.
                            _lengthForNextMessage = new TimeSpan(0, (int)(Math.Round(currentSessionElapsed.TotalMinutes) + _settingsManager.SnoozeMinutes), 0);
                            OnShowMessage(ActivityCategory.Standing, new TimeSpan(0, (int)_standingMinPerSession, 0));
                        }
                    }
                    else if (latestActivity.ActivityCategory == ActivityCategory.Standing && currentSessionElapsed.TotalMinutes > _standingMinPerSession)
                    {
                        // Mirrors the sitting branch with the roles swapped, prompting to sit for
                        // the sitting target length.
                        if (_standingMinPerSession >= 60)
                        {
                            return;
                        }

                        if (_skipNextMessage)
                        {
                            if (currentSessionElapsed > _lengthForNextMessage)
                            {
                                _skipNextMessage = false;
                                OnShowMessage(ActivityCategory.Sitting, new TimeSpan(0, (int)_sittingMinPerSession, 0));
                            }
                        }
                        else if (_snoozing)
                        {
                            if (currentSessionElapsed > _lengthForNextMessage)
                            {
                                _lengthForNextMessage = new TimeSpan(0, (int)(Math.Round(currentSessionElapsed.TotalMinutes) + _settingsManager.SnoozeMinutes), 0);
                                OnShowMessage(ActivityCategory.Sitting, new TimeSpan(0, (int)_sittingMinPerSession, 0));
                            }
                        }
                        else
                        {
                            _snoozing = true;
                            _lengthForNextMessage = new TimeSpan(0, (int)(Math.Round(currentSessionElapsed.TotalMinutes) + _settingsManager.SnoozeMinutes), 0);
                            OnShowMessage(ActivityCategory.Sitting, new TimeSpan(0, (int)_sittingMinPerSession, 0));
                        }
                    }
                    else
                    {
                        // Within target, snoozing ends. Unless a skip is pending, the threshold
                        // becomes the minutes left, so a target of 45 with 30.4 elapsed gives 15.
                        _snoozing = false;
                        double numberOfMinutes = latestActivity.ActivityCategory == ActivityCategory.Sitting ? _sittingMinPerSession : _standingMinPerSession;
                        if (!_skipNextMessage)
                        {
                            _lengthForNextMessage = new TimeSpan(0, (int)Math.Round(numberOfMinutes - currentSessionElapsed.TotalMinutes), 0);
                        }
                    }
            }
        }

        public void SkipNextMessage()
        {
            lock (_lockObject)
            {
                Activity latestActivity = _dataManager.GetLastestActivity();
                if (latestActivity != null)
                {
                    TimeSpan currentSessionElapsed = latestActivity.EndTime - latestActivity.StartTime;
                    _skipNextMessage = true;
                    // The threshold is pushed one full sit-and-stand cycle past the current
                    // length, so 40 minutes elapsed with targets 45 and 15 gives 100. Nothing
                    // changes when no latest activity is reported.
                    _lengthForNextMessage = new TimeSpan(0, (int)(Math.Round(currentSessionElapsed.TotalMinutes) + (_sittingMinPerSession + _standingMinPerSession)), 0);
                }
            }
        }

        public string GetMessage(ActivityCategory newActivity)
        {
            // Seeded from the clock ticks truncated to int; Next(1, 10) excludes the upper bound,
            // so index runs from 1 to 9.
            Random rnd = new Random((int)DateTime.Now.Ticks);
            int index = rnd.Next(1, 10);

            // new activity is passed in as new activity, not the old (e.g if you've been standing, and next activity is sitting,
            // this parameter will have a value of Sitting
            if (newActivity == ActivityCategory.Sitting)
            {
                // The key's prefix is the opposite of the parameter. GetString returns null if
                // that numbered key is absent.
                return Properties.Resource.ResourceManager.GetString("StandingMessage" + index);
            }
            else
            {
                return Properties.Resource.ResourceManager.GetString("SittingMessage" + index);
            }
        }
    }
}
