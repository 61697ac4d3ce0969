/*
 * Lists the two postures tracked, numbered from one rather than zero.
 */
namespace SitStand
{
	public enum ActivityCategory
	{
		Standing = 1,
		Sitting = 2
	}
}
