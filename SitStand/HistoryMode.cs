/*
 * Selects the period length used when showing history.
 */
namespace SitStand
{
	public enum HistoryMode
	{
		Day = 0,
		Week = 1,
		Month = 2,
		Year = 3
	}
}
