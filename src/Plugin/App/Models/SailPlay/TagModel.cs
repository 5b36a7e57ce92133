using Plugin.App.Enums;
using System.Collections.Generic;

namespace Plugin.App.Models.SailPlay
{
    /// <summary>
    /// Тег, присваиваемый гостю
    /// </summary>
    public class TagModel
    {
        /// <summary>
        /// Значение тэга
        /// </summary>
        public string TagValue { get; set; }

        /// <summary>
        /// Категория тэга
        /// </summary>
        public TagCategoryName TagCategory { get; set; }
    }

    /// <inheritdoc cref="IEqualityComparer{T}"/>
    public class TagModelValueComparer : IEqualityComparer<TagModel>
    {
        /// <summary>
        /// Tags match by value alone, so the same value in different categories counts as a
        /// duplicate.
        /// </summary>
        public bool Equals(TagModel x, TagModel y) => x.TagValue == y.TagValue;

        /// <summary>
        /// Both the tag and its value must be non-null, or hashing throws.
        /// </summary>
        public int GetHashCode(TagModel obj) => obj.TagValue.GetHashCode();
    }
}
