/*
 * Code-behind for the notification page, which lets the user move the desk and then hides itself.
 * A DispatcherTimer hides the notification window after the configured number of seconds. The
 * timer starts on construction and whenever the page becomes visible, and stops when the page is
 * hidden. Desk buttons are watched through IsPressed: while a button moves the desk the timer is
 * stopped, and on release it restarts with a fixed five-second interval. Snooze only hides the
 * window, while cancel also tells the schedule manager to skip the next message.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using SitStand.ViewModels;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;
using System.Windows.Threading;

namespace SitStand.Pages
{
    /// <summary>
    /// Interaction logic for NotificationPage.xaml
    /// </summary>
    public partial class NotificationPage
    {
        private DispatcherTimer _dispatcherTimer;
        private ISettingsManager _settingsManager;


        public NotificationPage(ISettingsManager settingsManager, NotificationPageViewModel viewModel)
        {
            // The settings manager is required because the timer interval is read from it here and
            // again on each visibility change.
            if (settingsManager == null)
            {
                throw new ArgumentNullException("settingsManager");
            }
            _settingsManager = settingsManager;

            // The view model is supplied by the caller, already given the activity to show, rather
            // than created here.
            DataContext = viewModel;

            InitializeComponent();
            var isPressedPropertyDescriptor = DependencyPropertyDescriptor.FromProperty(ButtonBase.IsPressedProperty, typeof(System.Windows.Controls.Button));
            isPressedPropertyDescriptor.AddValueChanged(UpButton, ButtonPropertyChanged);
            isPressedPropertyDescriptor.AddValueChanged(DownButton, ButtonPropertyChanged);
            isPressedPropertyDescriptor.AddValueChanged(SitMemoryButton, ButtonPropertyChanged);
            isPressedPropertyDescriptor.AddValueChanged(StandMemoryButton, ButtonPropertyChanged);
            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Tick += DispatcherTimer_Tick;
            // The setting is cast to int to fit TimeSpan's whole-seconds argument; a value of 30
            // gives a 00:00:30 countdown.
            _dispatcherTimer.Interval = new TimeSpan(0, 0, (int)_settingsManager.NotificationVisibleSeconds);
            _dispatcherTimer.Start();
        }
        /// <summary>
        /// The timer is stopped after hiding, so it does not fire again until it is restarted.
        /// </summary>
        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            ApplicationManager.Instance.HideNotificationWindow();
            _dispatcherTimer.Stop();
        }

        private void ButtonPropertyChanged(object sender, EventArgs e)
        {
            if (ApplicationManager.Instance.ApplicationWorker.GetTables() != null)
            {
                IReadOnlyList<ITable> tables = ApplicationManager.Instance.ApplicationWorker.GetTables();
                if (tables.Any())
                {
                    // Each move branch stops the timer so the window stays open while the desk
                    // moves. Setting Interval on a stopped DispatcherTimer does not start it, so
                    // the five seconds only take effect at the restart in the release branch.
                    if (UpButton.IsPressed)
                    {
                        tables[0].MoveUp();
                        _dispatcherTimer.Stop();
                        _dispatcherTimer.Interval = new TimeSpan(0, 0, 5);
                    }
                    else if (DownButton.IsPressed)
                    {
                        tables[0].MoveDown();
                        _dispatcherTimer.Stop();
                        _dispatcherTimer.Interval = new TimeSpan(0, 0, 5);
                    }
                    else if (SitMemoryButton.IsPressed && ApplicationManager.Instance.SettingsManager.TableMemoryPosition1 >= 0)
                    {
                        // SitMemoryButton uses memory position 1 and StandMemoryButton position 2.
                        // If the stored value is negative, the branch is skipped and the stop
                        // branch runs, which also restarts the countdown.
                        tables[0].MoveToPosition((int)ApplicationManager.Instance.SettingsManager.TableMemoryPosition1);
                        _dispatcherTimer.Stop();
                        _dispatcherTimer.Interval = new TimeSpan(0, 0, 5);
                    }
                    else if (StandMemoryButton.IsPressed && ApplicationManager.Instance.SettingsManager.TableMemoryPosition2 >= 0)
                    {
                        tables[0].MoveToPosition((int)ApplicationManager.Instance.SettingsManager.TableMemoryPosition2);
                        _dispatcherTimer.Stop();
                        _dispatcherTimer.Interval = new TimeSpan(0, 0, 5);
                    }
                    else
                    {
                        // Reached on any release: the desk stops and the countdown restarts at
                        // five seconds. As a result, the window hides five seconds after the last
                        // release rather than after the configured time.
                        tables[0].MoveStop();
                        _dispatcherTimer.Stop();
                        _dispatcherTimer.Interval = new TimeSpan(0, 0, 5);
                        _dispatcherTimer.Start();
                    }
                }
            }
        }
        private void SnoozeButton_OnClick(object sender, RoutedEventArgs e)
        {
            ApplicationManager.Instance.HideNotificationWindow();
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The skip is registered with the schedule manager before the window is hidden.
            ApplicationManager.Instance.ScheduleManager.SkipNextMessage();
            ApplicationManager.Instance.HideNotificationWindow();
        }

        private void OnErrorClicked(object sender, RoutedEventArgs e)
        {
            // Opens the ErrorUrl application resource through the shell.
            Process.Start(new ProcessStartInfo((string)Application.Current.Resources["ErrorUrl"]));
        }

        /// <summary>
        /// Becoming visible resets the interval to the configured seconds, replacing any
        /// five-second value left by an earlier button release. Becoming hidden stops the
        /// countdown.
        /// </summary>
        private void NotificationPage_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                _dispatcherTimer.Interval = new TimeSpan(0, 0, (int)_settingsManager.NotificationVisibleSeconds);
                _dispatcherTimer.Start();
            }
            else
            {
                _dispatcherTimer.Stop();
            }
        }
    }
}
