namespace Plugin
{
	public static class Constants
	{
		public const string CommentProductArtickle = "13579024680135790123";

		public const string SailPlayToIikoOrderItemDictionaryKey = "SailPlayToIikoOrderItemDictionary";

		/// <summary>
		/// Cache key for the last shown screen's type name; written on every screen change, even
		/// when the plugin is disabled.
		/// </summary>
		public const string IikoCurrentScreenKey = "current-iiko-screen";

		public const string BrandKey = "brand-key";

		/// <summary>
		/// Префикс ключа кэша для сигнатур категорий в корзине
		/// </summary>
		public const string SailPlayBasketCategoryFingerprintKeyPrefix = "sp-bs-cat-sig:";

		/// <summary>
		/// Префикс ключа кэша для сигнатур товаров в корзине
		/// </summary>
		public const string SailPlayBasketProductFingerprintKeyPrefix = "sp-bs-prd-sig:";
	}
}
