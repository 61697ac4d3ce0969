/*
 * Selects which daily goal is tracked: calories, time or none.
 */
namespace SitStand
{
	public enum ActivityMode
	{
		None = 0,
		Calories = 1,
		Time = 2
	}
}
