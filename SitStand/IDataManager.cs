/*
 * Stores and queries the user's sitting and standing activities. Activities are created, updated
 * and read back, and calorie totals, minutes, standing session counts and met goals are computed
 * over a from-to time range. Subscribers to TodaysActivitiesChangedEvent receive calories plus
 * standing and sitting minutes as three numbers.
 */
using System;
using System.Collections.Generic;

namespace SitStand
{
	public delegate void TodaysActivitiesChangedDelegate(double calorieConsumption, double standingMinutes,
		double sittingMinutes);

	public interface IDataManager
	{
		event TodaysActivitiesChangedDelegate TodaysActivitiesChangedEvent;

		void ResetActivities();

		string GetModelVersion();

		Activity GetLastestActivity();

		Activity CreateActivity(ActivityCategory category, DateTime startTime, DateTime endTime, double weight,
			double calories);

		Activity UpdateActivity(Activity activity);

		double GetCalorieConsumption(DateTime from, DateTime to);

		Pair GetStandingSittingMinutes(DateTime from, DateTime to);

		List<Activity> GetActivities(DateTime from, DateTime to);

		int GetStandingSessionCount(DateTime from, DateTime to);

		int GetCaloriesGoalsMet(DateTime from, DateTime to, int caloriesGoal);

		int GetTimeGoalsMet(DateTime from, DateTime to, int caloriesGoal);
	}
}
