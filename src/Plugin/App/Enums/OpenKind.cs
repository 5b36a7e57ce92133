/*
 * Loyalty window open modes; WithoutActionChoice opens it without the action-choice dialog.
 */
namespace Plugin.App.Enums
{
	public enum OpenKind
	{
		Default = 0,
		WithoutActionChoice = 1,
	}
}
