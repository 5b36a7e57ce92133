// Стенд вместо сервера iikoWaiter: то, что плагин отвечает на запросы iikoWaiter.
using System;
using Server.IikoWaiter.Models;

namespace Server.IikoWaiter.Interfaces
{
	/// <summary>Обработчик запросов внешней лояльности от iikoWaiter (реализует плагин).</summary>
	public interface IIikoWaiterIntegrationService
	{
		/// <summary>Снять гостя с заказа.</summary>
		void CancelCheckIn(Guid orderId);

		/// <summary>Привязать гостя к заказу по телефону или карте.</summary>
		CheckinResponse CheckIn(Guid orderId, CheckinRequest request);

		/// <summary>Лояльность гостя заказа (null — гостя нет).</summary>
		LoyaltyResponse GetLoyalty(Guid orderId);

		/// <summary>Сколько можно оплатить бонусами и депозитом.</summary>
		PaymentLimitsResponse GetPaymentLimits(Guid orderId);
	}
}
