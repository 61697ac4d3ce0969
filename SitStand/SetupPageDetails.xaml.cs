/*
 * Manages the goal and body details page, which edits the same SetupPageViewModel as the page that
 * hosts it. Five checkboxes act as a single-choice group for the goal: checking one stores its
 * number in the view model and clears the others, and clicking a checked box keeps it checked.
 * When the focus leaves, an unreadable weight is replaced with a default, and the table height is
 * committed to the view model before the table offset is recalculated.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using SitStand.ViewModels;
using SitStand.Utils;

namespace SitStand
{
    /// <summary>
    /// Interaction logic for SetupPageDetails.xaml
    /// </summary>
    public partial class SetupPageDetails : Page
    {
        private SetupPageViewModel _viewModel;

        /// <summary>
        /// Throws on a null view model. After loading the markup it runs the slider handler once,
        /// with null args, so that the checkbox matching the stored goal starts checked.
        /// </summary>
        public SetupPageDetails(SetupPageViewModel viewModel)
        {
            if (viewModel == null) throw new ArgumentNullException("viewModel");
            _viewModel = viewModel;
            DataContext = viewModel;

            InitializeComponent();
            GoalSlider_OnValueChanged(GoalSlider, null);
        }

        /// <summary>
        /// Reads the goal from the view model rather than from the slider or its event args, which
        /// is why it accepts a null argument. A goal outside 1 to 5 checks no box.
        /// </summary>
        private void GoalSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            switch (_viewModel.Goal)
            {
                case 1:
                    GoalCheckbox1.IsChecked = true;
                    break;
                case 2:
                    GoalCheckbox2.IsChecked = true;
                    break;
                case 3:
                    GoalCheckbox3.IsChecked = true;
                    break;
                case 4:
                    GoalCheckbox4.IsChecked = true;
                    break;
                case 5:
                    GoalCheckbox5.IsChecked = true;
                    break;
            }
        }

        /// <summary>
        /// Unchecking the other boxes raises their Unchecked events, not Checked, so this does not
        /// loop back into the other Checked handlers. The other four handlers follow the same
        /// pattern with their own numbers.
        /// </summary>
        private void GoalCheckbox1_Checked(object sender, RoutedEventArgs e)
        {
            _viewModel.Goal = 1;

            GoalCheckbox2.IsChecked = false;
            GoalCheckbox3.IsChecked = false;
            GoalCheckbox4.IsChecked = false;
            GoalCheckbox5.IsChecked = false;
        }

        private void GoalCheckbox2_Checked(object sender, RoutedEventArgs e)
        {
            _viewModel.Goal = 2;

            GoalCheckbox1.IsChecked = false;
            GoalCheckbox3.IsChecked = false;
            GoalCheckbox4.IsChecked = false;
            GoalCheckbox5.IsChecked = false;
        }

        private void GoalCheckbox3_Checked(object sender, RoutedEventArgs e)
        {
            _viewModel.Goal = 3;

            GoalCheckbox1.IsChecked = false;
            GoalCheckbox2.IsChecked = false;
            GoalCheckbox4.IsChecked = false;
            GoalCheckbox5.IsChecked = false;
        }

        private void GoalCheckbox4_Checked(object sender, RoutedEventArgs e)
        {
            _viewModel.Goal = 4;

            GoalCheckbox1.IsChecked = false;
            GoalCheckbox2.IsChecked = false;
            GoalCheckbox3.IsChecked = false;
            GoalCheckbox5.IsChecked = false;
        }

        private void GoalCheckbox5_Checked(object sender, RoutedEventArgs e)
        {
            _viewModel.Goal = 5;

            GoalCheckbox1.IsChecked = false;
            GoalCheckbox2.IsChecked = false;
            GoalCheckbox3.IsChecked = false;
            GoalCheckbox4.IsChecked = false;
        }


        /// <summary>
        /// A click has already toggled the box by the time this runs, so a checked box that was
        /// clicked now reads false and is set back to true. This means a goal can never be cleared,
        /// and re-checking runs GoalCheckbox1_Checked again with the same goal. A null,
        /// indeterminate state is left unchanged.
        /// </summary>
        private void GoalCheckbox1_OnClick(object sender, RoutedEventArgs e)
        {
            if (GoalCheckbox1.IsChecked.HasValue && !GoalCheckbox1.IsChecked.Value)
            {
                GoalCheckbox1.IsChecked = true;
            }
        }

        private void GoalCheckbox2_OnClick(object sender, RoutedEventArgs e)
        {
            if (GoalCheckbox2.IsChecked.HasValue && !GoalCheckbox2.IsChecked.Value)
            {
                GoalCheckbox2.IsChecked = true;
            }
        }

        private void GoalCheckbox3_OnClick(object sender, RoutedEventArgs e)
        {
            if (GoalCheckbox3.IsChecked.HasValue && !GoalCheckbox3.IsChecked.Value)
            {
                GoalCheckbox3.IsChecked = true;
            }
        }

        private void GoalCheckbox4_OnClick(object sender, RoutedEventArgs e)
        {
            if (GoalCheckbox4.IsChecked.HasValue && !GoalCheckbox4.IsChecked.Value)
            {
                GoalCheckbox4.IsChecked = true;
            }
        }

        private void GoalCheckbox5_OnClick(object sender, RoutedEventArgs e)
        {
            if (GoalCheckbox5.IsChecked.HasValue && !GoalCheckbox5.IsChecked.Value)
            {
                GoalCheckbox5.IsChecked = true;
            }
        }

        /// <summary>
        /// Empty or unparsable text, read under the current culture, is replaced with the default
        /// weight. The default is in kilograms in metric regions and converted to pounds elsewhere,
        /// and "F0" rounds it to a whole number, so 154.3 would show as 154. Valid input is left as
        /// typed.
        /// </summary>
        private void WeightTextbox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            double inputWeight = 0.0;
            if (string.IsNullOrEmpty(WeightTextBox.Text) || !double.TryParse(WeightTextBox.Text, out inputWeight))
            {
                WeightTextBox.Text = (RegionInfo.CurrentRegion.IsMetric ? SettingsManager.DefaultWeightInKg : CaloriesCalculator.Kg2Lbs * SettingsManager.DefaultWeightInKg).ToString("F0");
            }
        }

        private void TableHeightTextbox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            // Forcing UpdateSource writes the typed height into the view model now, so
            // SetTableOffset sees the new value whatever the binding's own update timing is.
            var bindingExp = TablePositionTextBox.GetBindingExpression(TextBox.TextProperty);
            if (bindingExp != null)
            {
                bindingExp.UpdateSource();
            }
            
            _viewModel.SetTableOffset();
        }        
    }
}
