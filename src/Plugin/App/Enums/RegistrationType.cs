/*
 * Two registration kinds, Handle at zero and Auto at one.
 */
namespace Plugin.App.Enums
{
	public enum RegistrationType
	{
		Handle = 0,
		Auto = 1,
	}
}
