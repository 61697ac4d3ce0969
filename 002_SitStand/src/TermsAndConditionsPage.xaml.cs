namespace SitStand
{
    using System.Windows;

    /// <summary>
    /// Interaction logic for TermsAndConditionsPage.xaml
    /// </summary>
    public partial class TermsAndConditionsPage
    {
        private readonly ISettingsManager settingsManager;

        public TermsAndConditionsPage(ISettingsManager _settingsManager)
        {
            InitializeComponent();
            settingsManager = _settingsManager;
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            ApplicationManager.Instance.HideTermsAndCondition();
        }

        private void IAgreeButton_OnClick(object sender, RoutedEventArgs e)
        {
            settingsManager.HasAcceptedTerms = true;
            settingsManager.Save();
            ApplicationManager.Instance.HideTermsAndCondition();
        }
    }
}
