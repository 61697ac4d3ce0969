/*
 * Standing and sitting minutes over one period.
 */
namespace SitStand
{
    public class Pair
    {
        public Pair(double minutesStanding, double minutesSitting)
        {
            MinutesStanding = minutesStanding;
            MinutesSitting = minutesSitting;
        }

        public double MinutesStanding { get; private set; }

        public double MinutesSitting { get; private set; }
    }
}
