/*
 * Weight units, the calories that standing burns over sitting, and the standing minutes that a
 * calorie goal asks for.
 */
using System;

namespace SitStand.Utils
{
    public static class CaloriesCalculator
    {
        public const double Kg2Lbs = 2.20462262;
        public const double Lbs2Kg = 1 / Kg2Lbs;

        /// <summary>
        /// Extra kcal that standing burns over sitting, per kg of body weight and minute.
        /// </summary>
        private const double CalConstant = 0.0054;

        public static double GetCalories(double weightKg, double minutes)
        {
            return weightKg * minutes * CalConstant;
        }

        /// <summary>
        /// Standing minutes per hour that reach goalCalories over the working day, within 0-60.
        /// </summary>
        public static double GetMinutesPerHour(double weightKg, double goalCalories, double workingDayHours)
        {
            double minutesPerHour = goalCalories / workingDayHours / (weightKg * CalConstant);
            return Math.Max(0, Math.Min(60, minutesPerHour));
        }

        /// <summary>
        /// The minutes of one session when the given minutes of an hour are split into standUps sessions.
        /// </summary>
        public static double GetMinutesPerSession(double minutesPerHour, int standUps)
        {
            return minutesPerHour / standUps;
        }
    }
}
