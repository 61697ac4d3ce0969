/*
 * One sitting or standing period as stored in the Activity table.
 */
using System;

namespace SitStand
{
    public class Activity
    {
        public Activity(long id, ActivityCategory activityCategory, DateTime startTime, DateTime endTime, double weight, double calories)
        {
            Id = id;
            ActivityCategory = activityCategory;
            StartTime = startTime;
            EndTime = endTime;
            Weight = weight;
            Calories = calories;
        }

        public long Id { get; private set; }

        public ActivityCategory ActivityCategory { get; private set; }

        public DateTime StartTime { get; private set; }

        public DateTime EndTime { get; set; }

        public double Weight { get; private set; }

        public double Calories { get; private set; }
    }
}
