using System;
using Resto.Front.Api.Data.Assortment;

namespace Plugin.Sdk.Interfaces
{
	/// <summary>Локальный кэш терминала (ключ — значение), переживает перезапуск.</summary>
	public interface ILocalCacheService
	{
		/// <summary>Значение по ключу или значение по умолчанию.</summary>
		T Get<T>(string key);

		/// <summary>Записать значение.</summary>
		void Insert<T>(string key, T value);
	}

	/// <summary>Номенклатура iiko.</summary>
	public interface IAssortmentService
	{
		/// <summary>Продукт по артикулу или id; null, если нет.</summary>
		IProduct GetProductByIdentifier(string skuOrNumber);
	}

	/// <summary>Устройство (терминал) в терминальном сервисе.</summary>
	public interface IDeviceService
	{
		/// <summary>Идентификатор устройства; Guid.Empty, если неизвестен.</summary>
		Guid TryGetDeviceGuid();
	}
}
