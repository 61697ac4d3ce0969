/*
 * Code-behind for the history page. Four buttons switch the view model between day, week, month
 * and year modes and highlight the active button. The summary value text blocks are resized to
 * follow the scale that a hidden Viewbox applies. Close and CSV export are passed on to the
 * application manager and the view model.
 */
using SitStand.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Resource = SitStand.Properties.Resource;


namespace SitStand
{
    /// <summary>
    /// Interaction logic for HistoryPage.xaml
    /// </summary>
    public partial class HistoryPage
    {
        private HistoryPageViewModel _historyPageViewModel;

        /// <summary>
        /// The parameterless constructor takes its managers from the ApplicationManager singleton.
        /// </summary>
        public HistoryPage() : this(ApplicationManager.Instance.DataManager, ApplicationManager.Instance.SettingsManager)
        {
        }

        public HistoryPage(IDataManager dataManager, ISettingsManager settingsManager)
        {
            // DataContext is assigned before InitializeComponent. ChangeFontSize must run after
            // it, because it reads DummyViewbox and the value text blocks that InitializeComponent
            // creates.
            _historyPageViewModel = new HistoryPageViewModel(dataManager, settingsManager);
            DataContext = _historyPageViewModel;

            InitializeComponent();
            ChangeFontSize();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Closing is handled by the application manager, not by this page.
            ApplicationManager.Instance.HideHistory();
        }
        /// <summary>
        /// Each mode button gives itself the highlight brush and the other three the normal brush,
        /// sets the matching mode, then recomputes the value font sizes.
        /// </summary>
        private void dayButton_Click(object sender, RoutedEventArgs e)
        {
            dayButton.Foreground = (Brush)FindResource("ButtonTextHoverDark");
            weekButton.Foreground = (Brush)FindResource("ButtonTextNormal");
            monthButton.Foreground = (Brush)FindResource("ButtonTextNormal");
            yearButton.Foreground = (Brush)FindResource("ButtonTextNormal");
            _historyPageViewModel.HistoryMode = HistoryMode.Day;
            ChangeFontSize();
        }

        private void WeekButton_OnClick(object sender, RoutedEventArgs e)
        {
            dayButton.Foreground = (Brush)FindResource("ButtonTextNormal");
            weekButton.Foreground = (Brush)FindResource("ButtonTextHoverDark");
            monthButton.Foreground = (Brush)FindResource("ButtonTextNormal");
            yearButton.Foreground = (Brush)FindResource("ButtonTextNormal");
            _historyPageViewModel.HistoryMode = HistoryMode.Week;
            ChangeFontSize();
        }

        private void MonthButton_OnClick(object sender, RoutedEventArgs e)
        {
            dayButton.Foreground = (Brush)FindResource("ButtonTextNormal");
            weekButton.Foreground = (Brush)FindResource("ButtonTextNormal");
            monthButton.Foreground = (Brush)FindResource("ButtonTextHoverDark");
            yearButton.Foreground = (Brush)FindResource("ButtonTextNormal");
            _historyPageViewModel.HistoryMode = HistoryMode.Month;
            ChangeFontSize();
        }

        private void YearButton_OnClick(object sender, RoutedEventArgs e)
        {
            dayButton.Foreground = (Brush)FindResource("ButtonTextNormal");
            weekButton.Foreground = (Brush)FindResource("ButtonTextNormal");
            monthButton.Foreground = (Brush)FindResource("ButtonTextNormal");
            yearButton.Foreground = (Brush)FindResource("ButtonTextHoverDark");
            _historyPageViewModel.HistoryMode = HistoryMode.Year;
            ChangeFontSize();
        }



        /// <summary>
        /// A Viewbox's first visual child holds its current scale in its Transform, and the four
        /// value text blocks take a size derived from that scale. Above a scale of 1 the size is
        /// capped at 30. Otherwise it is 30 × scale × 0.95, rounded with Math.Round's default
        /// to-even rule. For example, 0.8 gives 22.8, which rounds to 23, and exactly 1 gives 28.5,
        /// which rounds to 28.
        /// </summary>
        public void ChangeFontSize()
        {
            var containerVisual = VisualTreeHelper.GetChild(DummyViewbox, 0) as ContainerVisual;
            var scaleTransform = containerVisual.Transform as ScaleTransform;
            // If the transform is not a ScaleTransform, the current font sizes are left unchanged.
            if (scaleTransform != null)
            {
                var size = (scaleTransform.ScaleX > 1) ? 30 : Math.Round(30 * scaleTransform.ScaleX * 0.95);
                MinValueTextBlock.FontSize = size;
                CalValueTextBlock.FontSize = size;
                StandsValueTextBlock.FontSize = size;
                GoalsValueTextBlock.FontSize = size;
            }

        }

        private void ExportButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The export name is the AppName resource, a space, then the localized export file
            // name.
            _historyPageViewModel.ExportToCSV((string)Application.Current.Resources["AppName"] + " " + Resource.CalvoroExportFileName);
        }

        /// <summary>
        /// Handles the Viewbox's Loaded event, so the sizes are computed once its child and
        /// transform exist.
        /// </summary>
        private void ViewBoxIsLoaded(object sender, RoutedEventArgs e)
        {
            ChangeFontSize();
        }
    }

}
