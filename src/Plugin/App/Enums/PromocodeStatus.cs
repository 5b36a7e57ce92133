/*
 * Promocode lookup results: found and usable, not found, or unavailable.
 */
namespace Plugin.App.Enums
{
	public enum PromocodeStatus
	{
		Ok = 0,
		NotFound = 1,
		NotAvailable = 2,
	}
}
