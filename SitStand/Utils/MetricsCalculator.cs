/*
 * Desk heights: mm to the cm or inches of the user's region, and back.
 */
using System;
using System.Globalization;

namespace SitStand.Utils
{
    public static class MetricsCalculator
    {
        public const double Cm2Mm = 10;
        public const double Inches2Mm = 25.4;

        /// <summary>
        /// A height in mm as whole cm, or as inches to one decimal where the region is not metric.
        /// </summary>
        public static double TableheightFormatter(double mm)
        {
            if (RegionInfo.CurrentRegion.IsMetric)
            {
                return Math.Round(mm / Cm2Mm);
            }

            return Math.Round(mm / Inches2Mm, 1);
        }
    }
}
