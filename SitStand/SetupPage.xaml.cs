/*
 * Runs the settings page: it hosts a SetupPageDetails page in its Frame, and both pages share one
 * SetupPageViewModel, so edits on either page land in the object that Save persists. On
 * construction it chooses the activity mode, first from the stored settings and then from the
 * "DefaultMode" application resource. It also wires the up and down buttons so that holding one
 * moves the first table and releasing it stops the table. The three memory slots open one at a
 * time; each save stores the first table's actuator position and closes the slot again.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SitStand.Properties;
using SitStand.ViewModels;
using Application = System.Windows.Application;
using Page = System.Windows.Controls.Page;

namespace SitStand
{
    /// <summary>
    /// Interaction logic for SetupPage.xaml
    /// </summary>
    public partial class SetupPage : Page
    {
        /// <summary>
        /// Only the constructor's null check guards this field; memory saves write the table
        /// positions into it.
        /// </summary>
        private readonly SettingsManager _settingsManager;
        private readonly SetupPageDetails _setupPageDetails;
        /// <summary>
        /// Shared with _setupPageDetails and set as DataContext, so SaveButton_OnClick's cast of
        /// DataContext reaches this same instance.
        /// </summary>
        private SetupPageViewModel _setupPageViewModel;

        /// <summary>
        /// Takes every collaborator from the ApplicationManager singleton and lets the other
        /// constructor build the view model.
        /// </summary>
        public SetupPage()
            : this(ApplicationManager.Instance.SettingsManager, ApplicationManager.Instance.ScheduleManager, ApplicationManager.Instance.TableManager)
        {
        }

        /// <summary>
        /// Only settingsManager is null-checked here; when setupPageViewModel is null, a new one is
        /// built from settingsManager and tableManager.
        /// </summary>
        public SetupPage(SettingsManager settingsManager, IScheduleManager scheduleManager, ITableManager tableManager, SetupPageViewModel setupPageViewModel = null)
        {
            if (settingsManager == null) throw new ArgumentNullException("settingsManager");
            _settingsManager = settingsManager;

            // The view model and DataContext are set before InitializeComponent, so bindings
            // created while loading the markup already find their source.
            _setupPageViewModel = setupPageViewModel ?? new SetupPageViewModel(settingsManager, tableManager);
            _setupPageDetails = new SetupPageDetails(_setupPageViewModel);
            DataContext = _setupPageViewModel;

            InitializeComponent();

            // Frame is a named markup element, so it can only be filled after InitializeComponent
            // has run.
            Frame.Content = _setupPageDetails;

            // A stored mode wins; otherwise the resource string chooses, "1" for time and "2" for
            // calories. Any other value leaves both the view model's mode and the button styling
            // untouched. Example: a stored mode that is neither Time nor Calories, with
            // DefaultMode "2", ends in calories mode.
            if (_settingsManager.ActivityMode == ActivityMode.Time)
            {
                SetTimeMode();
            }
            else if (_settingsManager.ActivityMode == ActivityMode.Calories)
            {
                SetCaloriesMode();
            }
            else if ("1" == (string)Application.Current.Resources["DefaultMode"])
            {
                SetTimeMode();
            }
            else if ("2" == (string)Application.Current.Resources["DefaultMode"])
            {
                SetCaloriesMode();
            }

            // When the table reports a disconnect, every memory slot is closed and all three
            // memory buttons are shown again. Dispatcher.Invoke runs the change on the UI thread,
            // so the handler also works if the event comes from another thread.
            _setupPageViewModel.PropertyChanged += (sender, args) =>
                                                   {
                                                       if (args.PropertyName == "TableConnected" && !_setupPageViewModel.TableConnected)
                                                       {
                                                           Application.Current.Dispatcher.Invoke(
                                                               () =>
                                                                   {
                                                                       MemoryButton1Container.Visibility =
                                                                           MemoryButton2Container.Visibility =
                                                                           MemoryButton3Container.Visibility =
                                                                           Visibility.Collapsed;
                                                                       MemoryButton1.Visibility =
                                                                           MemoryButton2.Visibility =
                                                                           MemoryButton3.Visibility =
                                                                           Visibility.Visible;
                                                                   });
                                                       }
                                                   };

            // A value-changed hook on IsPressed fires on both press and release, so one handler
            // can start movement while a button is held and stop it when the button is let go.
            var dpd = DependencyPropertyDescriptor.FromProperty(ButtonBase.IsPressedProperty, typeof(Button));
            dpd.AddValueChanged(UpButton1, ButtonPropertyChanged);
            dpd.AddValueChanged(UpButton2, ButtonPropertyChanged);
            dpd.AddValueChanged(UpButton3, ButtonPropertyChanged);
            dpd.AddValueChanged(DownButton1, ButtonPropertyChanged);
            dpd.AddValueChanged(DownButton2, ButtonPropertyChanged);
            dpd.AddValueChanged(DownButton3, ButtonPropertyChanged);

            SetLink();
            SetVersionNumber();
        }

        /// <summary>
        /// Hides the link controls whose URL resource is blank or missing, then picks the link
        /// texts by the first two letters of the current culture name. Example: "fr-CA" becomes
        /// "fr". A name shorter than two characters, such as the invariant culture's empty name, is
        /// not trimmed and falls to the default English resources.
        /// </summary>
        private void SetLink()
        {
            if (string.IsNullOrWhiteSpace((string)Application.Current.Resources["InfoUrl"]))
            {
                InfoLabel.Visibility = Visibility.Hidden;
            }

            if (string.IsNullOrWhiteSpace((string)Application.Current.Resources["VideoUrl"]))
            {
                MovingIsLivingButton.Visibility = Visibility.Hidden;
            }

            string culture = Thread.CurrentThread.CurrentCulture.ToString();
            if (culture.Length > 1)
            {
                culture = culture.Substring(0, 2);
            }
            switch (culture)
            {
                case "de":
                    InfoLabel.Content = (string)Application.Current.Resources["InfoLinkTextDE"];
                    MovingIsLivingButton.Content = (string)Application.Current.Resources["VideoLinkTextDE"];
                    break;
                case "es":
                    InfoLabel.Content = "Pulse para más información";
                    MovingIsLivingButton.Content = "Mover es vivir";
                    break;
                case "fr":
                    InfoLabel.Content = "Cliquer pour plus d'informations";
                    MovingIsLivingButton.Content = "Le Mouvement c'est la Vie";
                    break;
                case "it":
                    InfoLabel.Content = "Clicca per maggiori informazioni";
                    MovingIsLivingButton.Content = "Il movimento è vita";
                    break;
                // Japanese prefers resource texts and uses built-in strings only when a resource
                // is missing.
                case "ja":
                    if (Application.Current.Resources["InfoLinkTextJA"] != null)
                    {
                        InfoLabel.Content = (string)Application.Current.Resources["InfoLinkTextJA"];
                    }
                    else
                    {
                        InfoLabel.Content = "詳細";
                    }
                    if (Application.Current.Resources["VideoLinkTextJA"] != null)
                    {
                        MovingIsLivingButton.Content = (string)Application.Current.Resources["VideoLinkTextJA"];
                    }
                    else
                    {
                        MovingIsLivingButton.Content = "体を動かそう";
                    }
                    break;

                case "ko":
                    InfoLabel.Content = "추가 정보";
                    MovingIsLivingButton.Content = "관련 사이트";
                    break;

                case "zh":
                    InfoLabel.Content = "点击获取更多信息";
                    MovingIsLivingButton.Content = "移动即生活";
                    break;
                default:
                    InfoLabel.Content = (string)Application.Current.Resources["InfoLinkTextEN"];
                    MovingIsLivingButton.Content = (string)Application.Current.Resources["VideoLinkTextEN"];
                    break;
            }
        }

        private void SetVersionNumber()
        {
            // The version text comes only from the "VersionNumber" application resource.
            VersionLabel.Content = "Ver: " + (string)Application.Current.Resources["VersionNumber"];
        }

        /// <summary>
        /// Persists through the shared view model before the settings view is hidden.
        /// </summary>
        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            ((SetupPageViewModel)DataContext).Save();
            ApplicationManager.Instance.HideSettings();
        }

        private void CaloriesModeCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SetCaloriesMode();
        }

        private void ErgonomyModeCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SetTimeMode();
        }

        /// <summary>
        /// Records the mode in the view model and highlights TimeButton. The two underline strokes
        /// are swapped, so the calories line takes LineColor and the time line blends into the
        /// background. SetCaloriesMode is the mirror image of this method.
        /// </summary>
        private void SetTimeMode()
        {
            _setupPageViewModel.ActivityMode = ActivityMode.Time;

            TimeButton.Content = Resource.Time;
            TimeButton.Foreground = (System.Windows.Media.Brush)FindResource("ButtonTextHover");
            CaloriesButton.Foreground = (System.Windows.Media.Brush)FindResource("LabelColor");
            CaloriesButton.Content = Resource.Calories;
            shortLineCalories.Stroke = (System.Windows.Media.Brush)FindResource("LineColor");
            shortLineTime.Stroke = (System.Windows.Media.Brush)FindResource("BackgroundColor");
        }

        private void SetCaloriesMode()
        {
            _setupPageViewModel.ActivityMode = ActivityMode.Calories;

            CaloriesButton.Content = Resource.Calories;
            CaloriesButton.Foreground = (System.Windows.Media.Brush)FindResource("ButtonTextHover");
            TimeButton.Foreground = (System.Windows.Media.Brush)FindResource("LabelColor");
            TimeButton.Content = Resource.Time;
            shortLineTime.Stroke = (System.Windows.Media.Brush)FindResource("LineColor");
            shortLineCalories.Stroke = (System.Windows.Media.Brush)FindResource("BackgroundColor");
        }

        /// <summary>
        /// At most one memory slot is open at a time: the clicked button gives way to its
        /// container, and the other two slots are reset to their plain buttons. The other two click
        /// handlers follow the same pattern.
        /// </summary>
        private void MemoryButton1_OnClick(object sender, RoutedEventArgs e)
        {
            MemoryButton1.Visibility = Visibility.Collapsed;
            MemoryButton1Container.Visibility = Visibility.Visible;
            MemoryButton2.Visibility = Visibility.Visible;
            MemoryButton2Container.Visibility = Visibility.Collapsed;
            MemoryButton3.Visibility = Visibility.Visible;
            MemoryButton3Container.Visibility = Visibility.Collapsed;
        }

        private void MemoryButton2_OnClick(object sender, RoutedEventArgs e)
        {
            MemoryButton1.Visibility = Visibility.Visible;
            MemoryButton1Container.Visibility = Visibility.Collapsed;
            MemoryButton2.Visibility = Visibility.Collapsed;
            MemoryButton2Container.Visibility = Visibility.Visible;
            MemoryButton3.Visibility = Visibility.Visible;
            MemoryButton3Container.Visibility = Visibility.Collapsed;
        }

        private void MemoryButton3_OnClick(object sender, RoutedEventArgs e)
        {
            MemoryButton1.Visibility = Visibility.Visible;
            MemoryButton1Container.Visibility = Visibility.Collapsed;
            MemoryButton2.Visibility = Visibility.Visible;
            MemoryButton2Container.Visibility = Visibility.Collapsed;
            MemoryButton3.Visibility = Visibility.Collapsed;
            MemoryButton3Container.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Called on every press or release of any of the six buttons. Up takes priority over down,
        /// and when no button is pressed the table is told to stop. Only the first table is driven;
        /// a null or empty table list makes the event do nothing.
        /// </summary>
        private void ButtonPropertyChanged(object sender, EventArgs e)
        {
            var applicationManager = ApplicationManager.Instance;
            if (applicationManager.ApplicationWorker.GetTables() == null)
            {
                return;
            }

            var tables = applicationManager.ApplicationWorker.GetTables();
            if (!tables.Any())
            {
                return;
            }

            if (UpButton1.IsPressed || UpButton2.IsPressed || UpButton3.IsPressed)
            {
                tables[0].MoveUp();
            }
            else if (DownButton1.IsPressed || DownButton2.IsPressed || DownButton3.IsPressed)
            {
                tables[0].MoveDown();
            }
            else
            {
                tables[0].MoveStop();
            }
        }

        /// <summary>
        /// With no tables the slot stays open and nothing is stored; otherwise the first table's
        /// current ActuatorPosition goes to slot 1 and the slot closes. Slots 2 and 3 work the same
        /// way.
        /// </summary>
        private void MemoryButton1Save_OnClick(object sender, RoutedEventArgs e)
        {
            if (ApplicationManager.Instance.ApplicationWorker.GetTables().Any())
            {
                _settingsManager.TableMemoryPosition1 = ApplicationManager.Instance.ApplicationWorker.GetTables()[0].ActuatorPosition;
                MemoryButton1.Visibility = Visibility.Visible;
                MemoryButton1Container.Visibility = Visibility.Collapsed;
            }
        }

        private void MemoryButton2Save_OnClick(object sender, RoutedEventArgs e)
        {
            if (ApplicationManager.Instance.ApplicationWorker.GetTables().Any())
            {
                _settingsManager.TableMemoryPosition2 = ApplicationManager.Instance.ApplicationWorker.GetTables()[0].ActuatorPosition;
                MemoryButton2.Visibility = Visibility.Visible;
                MemoryButton2Container.Visibility = Visibility.Collapsed;
            }
        }

        private void MemoryButton3Save_OnClick(object sender, RoutedEventArgs e)
        {
            if (ApplicationManager.Instance.ApplicationWorker.GetTables().Any())
            {
                _settingsManager.TableMemoryPosition3 = ApplicationManager.Instance.ApplicationWorker.GetTables()[0].ActuatorPosition;
                MemoryButton3.Visibility = Visibility.Visible;
                MemoryButton3Container.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// This handler opens the "VideoUrl" resource, while InfoLabel_Click opens "InfoUrl";
        /// SetLink hides either control when its URL is blank.
        /// </summary>
        private void InfoLink_OnClick(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo((string)Application.Current.Resources["VideoUrl"]));
        }

        private void InfoLabel_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo((string)Application.Current.Resources["InfoUrl"]));
        }

        /// <summary>
        /// Hands off to ApplicationManager to show the connection view.
        /// </summary>
        private void ConnectionButton_OnClick(object sender, RoutedEventArgs e)
        {
            ApplicationManager.Instance.ShowConnection();
        }
    }
}
