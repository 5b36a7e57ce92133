namespace Plugin.App.Models.Vtb
{
	/// <summary>
	/// Тип идентификатора гостя в запросе чекина ВТБ
	/// </summary>
	public enum CheckinIdentifierType
	{
		/// <summary>
		/// Телефон
		/// </summary>
		Phone,

		/// <summary>
		/// Карта
		/// </summary>
		Card
	}
}
