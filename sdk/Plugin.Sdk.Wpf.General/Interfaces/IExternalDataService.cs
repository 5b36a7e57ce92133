using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api.Data.Orders;

namespace Plugin.Sdk.Interfaces
{
	/// <summary>Внешние данные заказа iiko с копией в кэше по <see cref="ExternalDataCacheOptions"/>.</summary>
	public interface IExternalDataService
	{
		/// <summary>Параметры записи по умолчанию.</summary>
		ExternalDataCacheOptions DefaultExternalDataCacheOptions { get; set; }

		/// <summary>Значение по ключу: из заказа iiko, иначе (нет значения или iiko отказал) из кэша; null, если нет.</summary>
		string TryGetOrderExternalData(string key, IOrder order);

		/// <summary>Записать значение; false, если iiko его не принял (копия в кэше остаётся).</summary>
		bool SetOrderExternalData(string key, string value, IOrder order, ExternalDataCacheOptions options = null);

		/// <summary>Удалить значение из заказа и кэша; false, если iiko отказал.</summary>
		bool DeleteOrderExternalData(string key, IOrder order);
	}
}
