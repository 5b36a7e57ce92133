/*
 * Tag category names, with zero kept for an unknown category.
 */
namespace Plugin.App.Enums
{
	public enum TagCategoryName
	{
		Unknown = 0,
		Visible = 1,
		Manual = 2,
		FromLocalConfig = 3,
	}
}
