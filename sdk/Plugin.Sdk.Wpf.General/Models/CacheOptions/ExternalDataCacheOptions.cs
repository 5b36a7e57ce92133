using Resto.Front.Api;

namespace Plugin.Sdk.Models.CacheOptions
{
	/// <summary>Где, кроме заказа iiko, хранить внешние данные заказа.</summary>
	public enum CacheType
	{
		/// <summary>Только в заказе iiko.</summary>
		None,

		/// <summary>Ещё и в памяти.</summary>
		Memory,

		/// <summary>Ещё и в файле в папке конфигураций.</summary>
		File
	}

	/// <summary>Параметры записи внешних данных заказа.</summary>
	public sealed class ExternalDataCacheOptions
	{
		/// <summary>Где держать копию значения.</summary>
		public CacheType CacheType { get; set; }

		/// <summary>Данные видны другим плагинам.</summary>
		public bool IsPublic { get; set; }

		/// <summary>Сервис операций, через который писать (например, из контекста события); иначе основной.</summary>
		public IOperationService OperationService { get; set; }
	}
}
