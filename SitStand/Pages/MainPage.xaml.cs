/*
 * Code-behind for the main page, which moves the first connected desk with press-and-hold buttons.
 * The handler watches each button's IsPressed property instead of using Click, so the same handler
 * runs both on press and on release. A pressed memory button sends the desk to a stored position,
 * and up or down moves it. Any change with no qualifying button pressed stops the desk. The other
 * handlers show and hide the settings, history and connection views.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SitStand.ViewModels;

namespace SitStand.Pages
{
    /// <summary>
    /// Interaction logic for MainPage.xaml
    /// </summary>
    public partial class MainPage
    {

        public MainPage() : this(ApplicationManager.Instance.SettingsManager, ApplicationManager.Instance.DataManager,ApplicationManager.Instance.ScheduleManager, ApplicationManager.Instance.TableManager)
        {
        }

        public MainPage(ISettingsManager settingsManager, IDataManager dataManager, IScheduleManager scheduleManager, ITableManager tableManager)
        {
            DataContext = new MainPageViewModel(settingsManager, dataManager, scheduleManager, tableManager);
            InitializeComponent();
            // AddValueChanged on the IsPressed descriptor lets one handler observe all five
            // buttons; the property turns true on press and false on release.
            var isPressedPropertyDescriptor = DependencyPropertyDescriptor.FromProperty(ButtonBase.IsPressedProperty, typeof(Button));
            isPressedPropertyDescriptor.AddValueChanged(UpButton, ButtonPropertyChanged);
            isPressedPropertyDescriptor.AddValueChanged(DownButton, ButtonPropertyChanged);
            isPressedPropertyDescriptor.AddValueChanged(MemoryButton1, ButtonPropertyChanged);
            isPressedPropertyDescriptor.AddValueChanged(MemoryButton2, ButtonPropertyChanged);
            isPressedPropertyDescriptor.AddValueChanged(MemoryButton3, ButtonPropertyChanged);
        }

        private void ButtonPropertyChanged(object sender, EventArgs e)
        {
            // The table list is fetched again after the null check, and only the first table in it
            // receives commands.
            if (ApplicationManager.Instance.ApplicationWorker.GetTables() != null)
            {
                IReadOnlyList<ITable> tables = ApplicationManager.Instance.ApplicationWorker.GetTables();
                if (tables.Any())
                {
                    // Memory buttons are tested before up and down. Each acts only when its stored
                    // position is zero or more. With TableMemoryPosition1 at -1, pressing
                    // MemoryButton1 alone falls through to MoveStop, and the value is cast to int
                    // before use.
                    if (MemoryButton1.IsPressed && ApplicationManager.Instance.SettingsManager.TableMemoryPosition1 >= 0)
                    {
                        tables[0].MoveToPosition((int)ApplicationManager.Instance.SettingsManager.TableMemoryPosition1);
                    }
                    else if (MemoryButton2.IsPressed && ApplicationManager.Instance.SettingsManager.TableMemoryPosition2 >= 0)
                    {
                        tables[0].MoveToPosition((int)ApplicationManager.Instance.SettingsManager.TableMemoryPosition2);
                    }
                    else if (MemoryButton3.IsPressed && ApplicationManager.Instance.SettingsManager.TableMemoryPosition3 >= 0)
                    {
                        tables[0].MoveToPosition((int)ApplicationManager.Instance.SettingsManager.TableMemoryPosition3);
                    }
                    else if (UpButton.IsPressed)
                    {
                        tables[0].MoveUp();
                    }
                    else if (DownButton.IsPressed)
                    {
                        tables[0].MoveDown();
                    }
                    else
                    {
                        // Every release ends up here, because IsPressed returning to false raises
                        // the same event; this is what halts the desk when a hold ends.
                        tables[0].MoveStop();
                    }
                }
            }
        }

        private void SettingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Opening settings also hides history.
            ApplicationManager.Instance.ShowSettings();
            ApplicationManager.Instance.HideHistory();
        }

        private void HistoryButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Opening history also hides settings.
            ApplicationManager.Instance.ShowHistory();
            ApplicationManager.Instance.HideSettings();
        }

        private void OnErrorClicked(object sender, RoutedEventArgs e)
        {
            // Opens the ErrorUrl application resource through the shell.
            Process.Start(new ProcessStartInfo((string)Application.Current.Resources["ErrorUrl"]));
        }

        private void ConnectToDeskButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The connection view is opened together with settings, and history is hidden.
            ApplicationManager.Instance.ShowSettings();
            ApplicationManager.Instance.ShowConnection();
            ApplicationManager.Instance.HideHistory();
        }
    }
}
