/*
 * Declares a sealed service type that has no members.
 */
namespace Plugin.App.Services.SailPlay
{
	public sealed class SailPlayOrderSenderService
	{
	}
}
