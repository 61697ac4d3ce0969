/*
 * Supplies the setup page's slider caption with calorie-based text. In time mode it estimates the
 * calories burned per session from weight, time goal and stand-ups. Otherwise it turns the calorie
 * goal into minutes per session over the average working day.
 */
using System;
using System.Windows;
using SitStand.Properties;
using SitStand.Utils;
using SitStand.ViewModels;

namespace SitStand.AlveLia.ViewModels
{
    public class AlveliaSetupPageViewModel : SetupPageViewModel
    {
        /// <summary>
        /// Held so the calorie branch of SliderText can read AverageWorkingDayHours.
        /// </summary>
        private readonly SettingsManager _settingsManager;

        public AlveliaSetupPageViewModel(SettingsManager settingsManager, ITableManager tableManager)
            : base(settingsManager, tableManager)
        {
            // This check runs only after the base constructor has already received the argument,
            // so a null reaches the base first.
            if (settingsManager == null) throw new ArgumentNullException("settingsManager");
            _settingsManager = settingsManager;
        }

        public override string SliderText
        {
            get
            {
                // Time mode: minutes per session come from TimeGoal and StandUps, then calories
                // for that weight, rounded to a whole number with Math.Round's default
                // round-half-to-even.
                if (ActivityMode == ActivityMode.Time)
                {
                    return string.Format(Resource.SliderTextCalories,
                        Math.Round(CaloriesCalculator.GetCalories(
                        WeightInKg(),
                        CaloriesCalculator.GetMinutesPerSession(TimeGoal, StandUps)
                        )));
                    
                }
                else
                {
                    // Any other mode is treated as a calorie goal. The goal becomes standing
                    // minutes per hour over the working day, which are then split into minutes per
                    // session and formatted without rounding.
                    var minutesPerHour = CaloriesCalculator.GetMinutesPerHour(WeightInKg(), CaloriesGoal, _settingsManager.AverageWorkingDayHours);
                    return string.Format(Resource.SliderText, CaloriesCalculator.GetMinutesPerSession(minutesPerHour, StandUps));
                }
            }
        }
    }
}
