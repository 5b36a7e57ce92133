using Clients.SailPlay.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Сервис скидки SailPlay в заказе
	/// </summary>
	public interface IOrderDiscountService
	{
		/// <summary>
		/// Имя скидки SailPlay
		/// </summary>
		string DiscountName { get; }

		/// <summary>
		/// Скидка SailPlay по расчёту корзины
		/// </summary>
		decimal GetSailPlayDiscount(IOrder order, CartData cart);

		/// <summary>
		/// Скидка заказа
		/// </summary>
		decimal GetOrderDiscount(IOrder order);

		/// <summary>
		/// Применённая к заказу скидка SailPlay
		/// </summary>
		IAppliedDiscountItem GetAppliedSailPlayDiscount(IOrder order);

		/// <summary>
		/// Удалить скидку SailPlay
		/// </summary>
		void DeleteDiscount(IOrder order, IOperationService operationService);

		/// <summary>
		/// Обновить скидку SailPlay
		/// </summary>
		void UpdateDiscount(IOrder order, CartData cartData, IOperationService operationService, bool fullRefresh = false);
	}
}
