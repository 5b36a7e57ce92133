using System.Collections.Generic;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using PreferenceItem = Plugin.App.Models.SailPlay.PreferenceItem;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Сервис лояльности SailPlay для заказа
	/// </summary>
	public interface ILoyaltySailPlayService
	{
		/// <summary>
		/// Добавить или обновить оплату баллами и скидку SailPlay
		/// </summary>
		void AddOrUpdatePayments(IOrder order, IOperationService operationService);

		/// <summary>
		/// Максимум баллов к списанию
		/// </summary>
		decimal GetPointsMax(IOrder order, int? forceRequestTimeout = null);

		/// <summary>
		/// Запомнить баллы к списанию
		/// </summary>
		void AddProvisionalPoints(decimal points, IOrder order);

		/// <summary>
		/// Баллы к списанию
		/// </summary>
		decimal GetProvisionalPoints(IOrder order);

		/// <summary>
		/// Сбросить баллы к списанию
		/// </summary>
		void ClearProvisionalPoints(IOrder order);

		/// <summary>
		/// Предпочтения гостя
		/// </summary>
		List<PreferenceItem> GetPreference(KeyValuePair<UserIdParam, object> userIdParam);

		/// <summary>
		/// Параметры расчёта заказа
		/// </summary>
		Dictionary<CalcParam, object> GetCalcParameters(IOrder order, decimal? requestedPointsAmount = null);

		/// <summary>
		/// Расчёт заказа в SailPlay
		/// </summary>
		CalcData GetCalc(IOrder order, decimal? points = null, int? calculatationTimeoutInMilliseconds = null);

		/// <summary>
		/// Удалить покупку в SailPlay
		/// </summary>
		DeletedPurchaseResponceContent DeleteOrder(IOrder order);

		/// <summary>
		/// Отправить покупку в SailPlay
		/// </summary>
		PurchaseResponceContent SendOrder(IOrder order);
	}
}
