using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace Plugin.Sdk.Interfaces
{
	/// <summary>Внешние данные заказа iiko без исключений: ошибки уходят в журнал.</summary>
	public interface ISafeExternalDataService
	{
		/// <summary>Значение по ключу или null.</summary>
		string SafeGetExternalData(string key, IOrder order);

		/// <summary>
		/// Записать значение (null — удалить ключ). <paramref name="withResend"/>: при отказе перечитать заказ и повторить один раз.
		/// Возвращает, удалось ли.
		/// </summary>
		bool SafeSetExternalData(string key, string value, IOrder order, bool withResend = false, ICredentials credentials = null);
	}
}
