/*
 * Check-in kinds, with zero kept for a kind that is unknown.
 */
namespace Plugin.App.Enums
{
	public enum CheckInType
	{
		Unknown = 0,
		Card = 1,
		Phone = 2,
	}
}
