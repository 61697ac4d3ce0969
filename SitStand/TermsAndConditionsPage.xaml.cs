/*
 * A terms page records agreement in the settings manager and persists it, then asks the
 * application manager to hide the terms window. Cancel hides the window as well.
 */
namespace SitStand
{
    using System.Windows;

    /// <summary>
    /// Interaction logic for TermsAndConditionsPage.xaml
    /// </summary>
    public partial class TermsAndConditionsPage
    {
        private readonly ISettingsManager _settingsManager;

        public TermsAndConditionsPage(ISettingsManager settingsManager)
        {
            InitializeComponent();
            _settingsManager = settingsManager;
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Cancel leaves HasAcceptedTerms unchanged.
            ApplicationManager.Instance.HideTermsAndCondition();
        }

        private void IAgreeButton_OnClick(object sender, RoutedEventArgs e)
        {
            _settingsManager.HasAcceptedTerms = true;
            // Saving straight after the flag is set makes the acceptance outlast the current
            // session.
            _settingsManager.Save();
            ApplicationManager.Instance.HideTermsAndCondition();
        }
    }
}
